/*
 * Runs local split-screen rounds: it spawns each player slot through the scene's
 * PlayerInputManager, scores deaths, respawns the dead after an explosion and a countdown, and
 * swaps a player between ship and pilot prefabs on abandoning or capturing a ship. Each join path
 * sets PlayerInputManager.playerPrefab immediately before JoinPlayer. Ship joins then go through
 * InitializePlayer, which names the object, sets up its logic components from the shared
 * startSpecialWeapon field and attaches a camera. Cameras, virtual cameras, black screens,
 * countdown texts and score texts are parallel arrays indexed by player index. Update watches the
 * keyboard for a key sequence that turns on cheats for later spawns.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using OverThrust.Local.Player;
using TMPro;
using OverThrust.Local.Weapons;
using OverThrust.Local.Utilities;
using UnityEngine.UI;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace OverThrust.Local.Managers
{
    public class GameController : MonoBehaviour
    {
        /// <summary>
        /// Prefab that SpawnPlayer puts into a slot once cheats is true.
        /// </summary>
        [SerializeField] private GameObject weltaro;
        private bool cheats;
        /// <summary>
        /// Ship prefab for each player slot, indexed by player index; respawns and captures pick
        /// from it, and SpawnPlayer may overwrite an entry.
        /// </summary>
        [HideInInspector] public GameObject[] playerPrefabs;
        /// <summary>
        /// Scores for up to four players, indexed by player index; AddScore changes them and
        /// mirrors each value to playerScoreText.
        /// </summary>
        private int[] playerScore = new int[4]; 
        /// <summary>
        /// Read by InitializePlayer for the ship it is setting up; respawns and captures overwrite
        /// it just before that call, while SpawnPlayer uses whatever value it already holds.
        /// </summary>
        [SerializeField] public GameObject startSpecialWeapon;
        [SerializeField] private GameObject defaultSpecialWeapon;
        private List<Gamepad> assignedGamepads = new List<Gamepad>();
        [SerializeField] private GameObject explosionprefab;
        [SerializeField] private Image[] blackScreen;
        [SerializeField] TMP_Text[] playerCountDownText;
        /// <summary>
        /// Picks the split-screen layout in UpdateCameraRects; values other than 1 to 4 leave the
        /// camera rects unchanged.
        /// </summary>
        [SerializeField] public int activePlayerCount;
        [SerializeField] private CinemachineCamera[] virtualCameras;
        [SerializeField] private Camera[] cameras;
        [SerializeField] private TMP_Text[] playerScoreText;
        /// <summary>
        /// Key sequence for the cheat; currentIndex counts how many of its characters have been
        /// typed in order.
        /// </summary>
        private char[] password = { 'w', 'e', 'l', 'e', 'h', 'o' };
        private int currentIndex = 0;

        /// <summary>
        /// Advances one character per correct key press, and any other key press sends progress
        /// back to the start. Once all six characters match, cheats is set and the index restarts,
        /// so the sequence can be typed again.
        /// </summary>
        private void Update()
        {
            if (currentIndex < password.Length)
            {
                char targetChar = password[currentIndex];
                Key targetKey = CharToKey(targetChar);

                // Checked before anyKey, so the expected key is not also counted as a wrong press
                // in the same frame.
                if (Keyboard.current[targetKey].wasPressedThisFrame)
                {
                    currentIndex++;

                    if (currentIndex == password.Length)
                    {
                        Debug.Log("Password Entered Successfully!");
                        cheats = true;
                        currentIndex = 0; // Reset for next attempt
                    }
                }
                else if (Keyboard.current.anyKey.wasPressedThisFrame)
                {
                    // Reset if wrong key is pressed
                    currentIndex = 0;
                }
            }
        }
        private Key CharToKey(char c)
        {
            switch (c)
            {
                case 'w': return Key.W;
                case 'e': return Key.E;
                case 'l': return Key.L;
                case 'h': return Key.H;
                case 'o': return Key.O;
                default: return Key.None;
            }
        }

        /// <summary>
        /// Scores and respawns only objects whose health logic already marks them dead; a null
        /// shooterID is scored as a penalty to the dead player.
        /// </summary>
        public void RespawnPlayer(PlayerHealthLogic deadPlayer, int? shooterID, bool isPilot)
        {
            if (!deadPlayer.isAlive)
            {
                AddScore(deadPlayer.playerIndex, shooterID);
                StartCoroutine(RespawnPlayerCoroutine(deadPlayer.gameObject, shooterID, isPilot));
            }
        }

        public void UpdateCameraRects()
        {
            // With 2 players, camera 0 takes the left half and camera 1 the right. With 3 or 4,
            // cameras fill quadrants in reading order from the top left; with 3, camera 3 keeps
            // its previous rect.
            switch (activePlayerCount)
            {
                case 1: 
                    SetRectForAllCameras(new Rect(0, 0, 1, 1));
                    break;

                case 2: 
                    cameras[0].rect = new Rect(0, 0, 0.5f, 1);
                    cameras[1].rect = new Rect(0.5f, 0, 0.5f, 1);
                    break;

                case 3: 
                case 4: 
                    cameras[0].rect = new Rect(0, 0.5f, 0.5f, 0.5f);
                    cameras[1].rect = new Rect(0.5f, 0.5f, 0.5f, 0.5f);
                    cameras[2].rect = new Rect(0, 0, 0.5f, 0.5f);
                    if (activePlayerCount == 4) cameras[3].rect = new Rect(0.5f, 0, 0.5f, 0.5f);
                    break;
            }
        }

        private void SetRectForAllCameras(Rect rect)
        {
            foreach (var cam in cameras)
            {
                cam.rect = rect;
            }
        }

        private void AddScore(int playerId, int? shooterId)
        {
            // Hitting yourself costs one point. Example: player 1 killed by shooter 1 drops from 3
            // to 2; killed by shooter 0, player 0 gains a point and player 1 is unchanged.
            if (shooterId.HasValue && shooterId == playerId)
            {
                playerScore[playerId] -= 1;
                playerScoreText[playerId].text = playerScore[playerId].ToString();
                return;
            }

            if (shooterId.HasValue)
            {
                playerScore[shooterId.Value]++;
                playerScoreText[shooterId.Value].text = playerScore[shooterId.Value].ToString();
            }
            else
            {
                playerScore[playerId] -= 1;
                playerScoreText[playerId].text = playerScore[playerId].ToString();
            }
        }

        /// <summary>
        /// Reads the ship's position, name text, control scheme and first paired device now and
        /// passes them as arguments, so the coroutine does not read them from the ship later.
        /// </summary>
        public void AbandonShip(int playerIndex, GameObject pilot, GameObject ship)
        {
            var position = ship.transform.position;
            var playerName = ship.GetComponent<PlayerLogic>().playerNameText.text;
            var playerInput = ship.GetComponent<PlayerInput>();
            string controlScheme = playerInput.currentControlScheme;
            InputDevice device = playerInput.devices.FirstOrDefault();

            StartCoroutine(AbandonShipCoroutine(playerIndex, pilot, ship, controlScheme, device, playerName, position));
        }

        private IEnumerator AbandonShipCoroutine(int playerIndex, GameObject playerPrefab, GameObject ship, string controlScheme, InputDevice device, string playerName, Vector3 position)
        {
            // Waits for the ship's weapon cleanup coroutine to finish and then one more frame
            // before the pilot joins in the same slot.
            yield return StartCoroutine(ship.GetComponent<WeaponsLogic>().DeferredCleanup());
            yield return null;

            var playerInputManager = FindFirstObjectByType<PlayerInputManager>();
            // playerPrefab is shared by every join, so each path sets it immediately before its
            // own JoinPlayer call.
            playerInputManager.playerPrefab = playerPrefab;

            // Rejoins with the same player index, device and control scheme, so the same
            // controller keeps driving the pilot.
            var newPlayer = playerInputManager.JoinPlayer(playerIndex, pairWithDevice: device, controlScheme: controlScheme);
            newPlayer.transform.position = position;
            newPlayer.GetComponent<PilotControlLogic>().InitializeControls(playerIndex, controlScheme);
            newPlayer.GetComponent<PilotControlLogic>().playerNameText.text = playerName;
        }

        public void CaptureShip(int playerIndex, GameObject ship, GameObject pilot)
        {
            // The prefab comes from the ship's originalIndex, not from the capturing player's
            // index, so the captured ship keeps its own prefab while joining under the capturer's
            // slot.
            var playerPrefab = playerPrefabs[ship.GetComponent<PlayerLogic>().originalIndex];
            var position = ship.transform.position;
            var rotation = ship.transform.rotation;
            var playerName = pilot.GetComponent<PilotControlLogic>().playerNameText.text;
            var weaponsLogic = ship.GetComponent<WeaponsLogic>();
            var healthLogic = ship.GetComponent<PlayerHealthLogic>();
            // Kept for this capture alone; the shared field that InitializePlayer reads is set
            // right before it runs, since another player's respawn may set it meanwhile.
            var specialWeapon = weaponsLogic.specialWeaponPrefab;
            var ammoCount = weaponsLogic.ammoCount;
            var healthCount = healthLogic.health;
            var playerInput = pilot.GetComponent<PlayerInput>();
            string controlScheme = playerInput.currentControlScheme;
            InputDevice device = playerInput.devices.FirstOrDefault();

            // Everything the new ship needs was copied above, because the ship and pilot are
            // destroyed here; Unity removes destroyed objects at the end of the frame.
            StartCoroutine(pilot.GetComponent<PilotControlLogic>().DeferredCleanup());
            Destroy(ship);
            Destroy(pilot);

            StartCoroutine(CaptureShipCoroutine(playerIndex, playerPrefab, position, rotation, controlScheme, device,
                playerName, ammoCount, healthCount, specialWeapon));
        }

        private IEnumerator CaptureShipCoroutine(int playerIndex, GameObject playerPrefab, Vector3 position, Quaternion rotation, string controlScheme,
            InputDevice device, string playerName, float ammoCount, float health, GameObject specialWeapon)
        {
            // One frame lets the destroyed ship and pilot be removed before the replacement joins
            // in the same slot.
            yield return null;

            var playerInputManager = FindFirstObjectByType<PlayerInputManager>();
            playerInputManager.playerPrefab = playerPrefab;

            var newPlayer = playerInputManager.JoinPlayer(playerIndex, pairWithDevice: device, controlScheme: controlScheme);
            // The special weapon is set at once; ammo, health, capture setup and rotation are
            // applied one frame later.
            newPlayer.GetComponent<WeaponsLogic>().specialWeaponPrefab = specialWeapon;
            newPlayer.transform.position = position;
            yield return null;
            newPlayer.GetComponent<WeaponsLogic>().ammoCount = ammoCount;
            newPlayer.GetComponent<PlayerHealthLogic>().health = health;
            newPlayer.GetComponent<WeaponsLogic>().RecaptureInitializing(playerIndex);
            newPlayer.transform.rotation = rotation;

            startSpecialWeapon = specialWeapon;
            InitializePlayer(newPlayer, playerName, playerIndex);
        }

        private IEnumerator RespawnPlayerCoroutine(GameObject player, int? shooterPlayerId, bool isPilot)
        {
            // A ship is recognised by PlayerLogic and a pilot by PilotControlLogic; the index and
            // name come from whichever is present.
            int playerIndex = player.GetComponent<PlayerLogic>()?.playerIndex ?? player.GetComponent<PilotControlLogic>().playerIndex;
            // Respawn takes the slot's ship prefab, so a dead pilot comes back as a ship, and one
            // without WeaponsLogic gets defaultSpecialWeapon.
            var playerPrefab = playerPrefabs[playerIndex];
            string playerName = player.GetComponent<PlayerLogic>()?.playerNameText.text ?? player.GetComponent<PilotControlLogic>().playerNameText.text;
            var specialWeapon = player.GetComponent<WeaponsLogic>()?.specialWeaponPrefab ?? defaultSpecialWeapon;
            var playerInput = player.GetComponent<PlayerInput>();

            string controlScheme = playerInput.currentControlScheme;
            InputDevice device = playerInput.devices.FirstOrDefault();

            Explosion explosionObj = Instantiate(explosionprefab, player.transform.position, Quaternion.identity).GetComponent<Explosion>();
            explosionObj.gameObject.SetActive(true);
            explosionObj.shooterActorId = playerIndex;

            // Components are cleaned up and the camera detached before Destroy; the pilot case
            // passes smaller ExplosionData values than the ship case.
            player.GetComponent<WeaponsLogic>()?.CleanupBeforeDestruction(playerIndex);
            player.GetComponent<MovementLogic>()?.CleanupBeforeDestruction(playerIndex);
            player.GetComponent<PilotControlLogic>()?.CleanupBeforeDestruction();
            RemoveCameraFromPlayer(player, playerIndex);

            if (isPilot)
            {
                explosionObj.Explode(new ExplosionData(1,1,0));
            }
            else
            {
                explosionObj.Explode(new ExplosionData(3,5,250));
            }
            Destroy(player);

            // Fade to black runs alongside the countdown; only the countdown is awaited, and the
            // fade back starts as the new ship joins.
            StartCoroutine(FadeToBlack(true, blackScreen[playerIndex], 1f));
            yield return StartCoroutine(CountdownCoroutine(playerCountDownText[playerIndex]));
            StartCoroutine(FadeToBlack(false, blackScreen[playerIndex], 1f));

            Vector3 randomPosition = Utils.GetRandomSpawnPosition();
            var playerInputManager = FindFirstObjectByType<PlayerInputManager>();
            playerInputManager.playerPrefab = playerPrefab;

            var newPlayer = playerInputManager.JoinPlayer(playerIndex, pairWithDevice: device, controlScheme: controlScheme);
            newPlayer.transform.position = randomPosition;

            // Set only now: another player's death or capture during the countdown sets it too.
            startSpecialWeapon = specialWeapon;
            InitializePlayer(newPlayer, playerName, playerIndex);
        }

        public IEnumerator FadeToBlack(bool fadeIn, Image blackScreen, float duration)
        {
            // Mathf.Lerp clamps its fraction, so the frame on which timer passes duration sets
            // alpha exactly to the target. Example: with duration 1, the loop ends on the first
            // frame that timer exceeds 1, at alpha 1 when fading in.
            float targetAlpha = fadeIn ? 1f : 0f;
            float initialAlpha = fadeIn ? 0f : 1f;
            float timer = 0f;

            while (timer <= duration)
            {
                timer += Time.deltaTime;
                float alpha = Mathf.Lerp(initialAlpha, targetAlpha, timer / duration);
                blackScreen.color = new Color(0f, 0f, 0f, alpha);
                yield return null;
            }
        }

        public IEnumerator CountdownCoroutine(TMP_Text countDown)
        {
            countDown.gameObject.SetActive(true);
            string[] countdownTexts = { "3", "2", "1", "Ready" };

            // After starting hidden and a half-second pause, each of the four texts grows from
            // scale 0 to 4 over one second.
            countDown.color = new Color(countDown.color.r, countDown.color.g, countDown.color.b, 0);

            yield return new WaitForSeconds(0.5f);

            foreach (string text in countdownTexts)
            {
                countDown.text = text;

                countDown.transform.localScale = Vector3.zero;

                countDown.color = new Color(countDown.color.r, countDown.color.g, countDown.color.b, 1);

                float growDuration = 1f;
                float timer = 0f;

                while (timer < growDuration)
                {
                    countDown.transform.localScale = Vector3.Lerp(Vector3.zero, new Vector3(4, 4, 4), timer / growDuration);

                    // Numbers fade out as they grow while Ready stays fully opaque; timer
                    // increases after the yield, so the first frame of each text draws at scale 0.
                    float alpha = 1f - (timer / growDuration);
                    if (text != "Ready")
                    {
                        countDown.color = new Color(countDown.color.r, countDown.color.g, countDown.color.b, alpha);
                    }
                    else
                    {
                        countDown.color = new Color(countDown.color.r, countDown.color.g, countDown.color.b, 1);
                    }

                    yield return null;
                    timer += Time.deltaTime;
                }

                // Ready then blinks for about a second, while each number is hidden for a quarter
                // second. Example: 0.5 + 3 × 1.25 + 1 + 1 gives about 6.25 seconds in all.
                if (text == "Ready")
                {
                    yield return StartCoroutine(BlinkTextCoroutine(countDown));
                }
                else
                {
                    countDown.color = new Color(countDown.color.r, countDown.color.g, countDown.color.b, 0);
                    yield return new WaitForSeconds(0.25f);
                }
            }
        }

        public IEnumerator BlinkTextCoroutine(TMP_Text countDown)
        {
            float blinkDuration = 1f;
            float startTime = Time.time;

            // Toggles visibility with a gap that shrinks from 0.2 to 0.05 seconds across one
            // second, so the blinking speeds up.
            while (Time.time < startTime + blinkDuration)
            {
                countDown.enabled = !countDown.enabled;

                float elapsedTime = Time.time - startTime;
                float blinkRate = Mathf.Lerp(0.2f, 0.05f, elapsedTime / blinkDuration);

                yield return new WaitForSeconds(blinkRate);
            }

            // Leaves the text enabled but its object inactive, ready for CountdownCoroutine to
            // reactivate on the next countdown.
            countDown.enabled = true;
            countDown.gameObject.SetActive(false);
        }

        public void AssignCameraToPlayer(GameObject player, int playerIndex)
        {
            // Activates this slot's camera, gives it to the PlayerInput and makes the slot's
            // virtual camera follow the player, then refreshes the split-screen layout.
            cameras[playerIndex].gameObject.SetActive(true);

            var playerInput = player.GetComponent<PlayerInput>();
            playerInput.camera = cameras[playerIndex];

            var virtualCam = virtualCameras[playerIndex];

            // A ship camera zooms to orthographic size 20, while AssignCameraToPilot uses 10; both
            // start from the current size and take one second.
            StartCoroutine(ChangeSize(virtualCam, virtualCam.Lens.OrthographicSize, 20));

            virtualCam.gameObject.SetActive(true);
            virtualCam.enabled = true;

            virtualCam.Follow = player.transform;

            UpdateCameraRects();
        }

        public void AssignCameraToPilot(GameObject player, int playerIndex)
        {
            cameras[playerIndex].gameObject.SetActive(true);

            var playerInput = player.GetComponent<PlayerInput>();
            playerInput.camera = cameras[playerIndex];

            var virtualCam = virtualCameras[playerIndex];

            StartCoroutine(ChangeSize(virtualCam, virtualCam.Lens.OrthographicSize, 10));

            virtualCam.gameObject.SetActive(true);
            virtualCam.enabled = true;

            virtualCam.Follow = player.transform;

            UpdateCameraRects();
        }

        private IEnumerator ChangeSize(CinemachineCamera playerCamera, float original, float target, float timeToChange = 1f)
        {
            float elapsedTime = 0f;

            while (elapsedTime < timeToChange)
            {
                playerCamera.Lens.OrthographicSize = Mathf.Lerp(original, target, elapsedTime / timeToChange);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // Sets the exact target after the loop, because the last interpolated value is taken
            // before elapsedTime reaches timeToChange.
            playerCamera.Lens.OrthographicSize = target;
        }

        public void RemoveCameraFromPlayer(GameObject player, int playerIndex)
        {
            var playerInput = player.GetComponent<PlayerInput>();
            // Only the virtual camera is turned off; the slot's Camera stays active and keeps its
            // screen area in the layout.
            playerInput.camera = null;

            var virtualCam = virtualCameras[playerIndex];
            virtualCam.gameObject.SetActive(false);
            virtualCam.enabled = false;
            virtualCam.Follow = null;
        }

        public IEnumerator SpawnPlayer(string playerName, int playerIndex)
        {
            Vector3 spawnPosition = Utils.GetRandomSpawnPosition();
            // The countdown and the black screen start together; the fade out begins only once the
            // countdown ends.
            Coroutine countdownCoroutine = StartCoroutine(CountdownCoroutine(playerCountDownText[playerIndex]));
            blackScreen[playerIndex].gameObject.SetActive(true);
            yield return countdownCoroutine;
            StartCoroutine(FadeToBlack(false, blackScreen[playerIndex], 1f));

            var playerInputManager = FindFirstObjectByType<PlayerInputManager>();

            if (cheats)
            {
                // Cheats replace this slot's prefab for good, so later respawns also use weltaro.
                playerPrefabs[playerIndex] = weltaro;
            }
            playerInputManager.playerPrefab = playerPrefabs[playerIndex];

            // Gamepads are handed out first come, first served, and once none is free the player
            // gets the keyboard. Example: playerIndex 1 with a free gamepad uses scheme Gamepad2,
            // otherwise Keyboard2.
            Gamepad gamepad = FindUnassignedGamepad();
            string schemeName = gamepad != null ? $"Gamepad{playerIndex + 1}" : $"Keyboard{playerIndex + 1}";
            var deviceToPair = gamepad != null ? new InputDevice[] { gamepad } : new InputDevice[] { Keyboard.current };

            var playerObj = playerInputManager.JoinPlayer(playerIndex, pairWithDevice: deviceToPair[0], controlScheme: schemeName);
            playerObj.transform.position = spawnPosition;

            InitializePlayer(playerObj, playerName, playerIndex);
            yield return new WaitForEndOfFrame();
            FindFirstObjectByType<PauseMenu>().canPause = true;
        }

        private Gamepad FindUnassignedGamepad()
        {
            foreach (var gamepad in Gamepad.all)
            {
                // A gamepad is recorded as taken when returned and nothing here removes it, so
                // each one goes to a single spawn.
                if (!assignedGamepads.Contains(gamepad))
                {
                    assignedGamepads.Add(gamepad);
                    return gamepad;
                }
            }
            return null;
        }

        /// <summary>
        /// Names the object from name and index, so Red with index 1 becomes Red1, then sets up
        /// movement and weapons for the slot and attaches the ship camera.
        /// </summary>
        private void InitializePlayer(PlayerInput playerObj, string playerName, int playerIndex)
        {
            playerObj.name = playerName + playerIndex.ToString();

            var playerLogic = playerObj.GetComponent<PlayerLogic>();
            playerLogic.playerIndex = playerIndex;
            playerLogic.playerNameText.text = playerName;

            var movementLogic = playerObj.GetComponent<MovementLogic>();
            movementLogic.InitializeControls(playerIndex);

            var weaponLogic = playerObj.GetComponent<WeaponsLogic>();
            // Reads the shared startSpecialWeapon, so callers that need a particular weapon set it
            // just before calling.
            weaponLogic.specialWeaponPrefab = startSpecialWeapon;
            weaponLogic.InitializeControls(playerIndex);
            weaponLogic.shooterActorId = playerIndex;

            AssignCameraToPlayer(playerObj.gameObject, playerIndex);
        }
    }
}
