/*
 * Runs the local player's match flow on a Fusion network runner. Holding the score input shows a
 * scoreboard built from each active player's PlayerData. Each death becomes a broadcast kill
 * message and a score change, and the client that owns the ship despawns it and respawns it after
 * a countdown. Players are matched by their numeric player id, compared against PlayerRef.PlayerId
 * or InputAuthority. SpawnPlayer stores the nickname in PlayerPrefs, which respawns read back, and
 * registers the ship through SetPlayerObject, which every later score lookup depends on. The
 * countdown, blink and fade coroutines share the countdown text, its container and the black
 * overlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Destructible2D;
using Fusion;
using OverThrust.Global;
using OverThrust.Global.Utilities;
using OverThrust.Network.Player;
using OverThrust.Network.Utilities;
using OverThrust.Network.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace OverThrust.Network.Managers
{
    public class NetworkGameController : NetworkBehaviour
    {
        /// <summary>
        /// Prefab spawned for the local player. It is reassigned from the main menu's
        /// selectedPlayer at each spawn and respawn, so a change of selection applies from the next
        /// respawn.
        /// </summary>
        GameObject playerPrefab;
        [SerializeField] private GameObject startSpecialWeapon;
        [SerializeField] private GameObject explosionPrefab;
        [SerializeField] private GameObject scoreboardPanel;
        [SerializeField] private Transform scoreboardHolder;
        [SerializeField] private GameObject scorePanelPrefab;
        [SerializeField] private Image blackScreen;
        /// <summary>
        /// Set to the dying ship's NetworkPlayerLogic during a respawn; Start clears it.
        /// </summary>
        private NetworkPlayerLogic playerController = null;
        
        [SerializeField] private TMP_Text countDownText;
        [SerializeField] private GameObject countDownUI;
        
        [SerializeField] private Unity.Cinemachine.CinemachineCamera virtualCamera;
        [SerializeField] private Camera mainCam;
        [SerializeField] private NetworkMainMenuManager mainMenu;
        [SerializeField] private NetworkManager nm;
        [SerializeField] private NetworkLevelManager levelManager;

        /// <summary>
        /// True while the score input is held. The input callbacks write it and Update reads it
        /// every frame.
        /// </summary>
        private bool scoreHold = false;

        private PlayerControls inputActions;
        private InputAction scoreAction;
    
        private void Start()
        {
            playerController = null;
        }

        private void Awake()
        {
            // Created in Awake, which Unity runs before OnEnable, so the Network map already
            // exists when OnEnable enables it.
            inputActions = new PlayerControls();
            scoreAction = inputActions.Network.Score;
            // performed sets the hold flag and canceled clears it, so the scoreboard stays up for
            // as long as the input is held.
            scoreAction.performed += OnScorePerformed;
            scoreAction.canceled += OnScoreCanceled;
        }

        private void OnEnable()
        {
            inputActions?.Network.Enable();
        }

        private void OnDisable()
        {
            inputActions?.Network.Disable();
        }

        private void OnDestroy()
        {
            if (scoreAction != null)
            {
                scoreAction.performed -= OnScorePerformed;
                scoreAction.canceled -= OnScoreCanceled;
            }
            inputActions?.Dispose();
        }

        private void OnScorePerformed(InputAction.CallbackContext context)
        {
            scoreHold = true;
        }

        private void OnScoreCanceled(InputAction.CallbackContext context)
        {
            scoreHold = false;
        }

        void Update()
        {

            // Nothing is shown or hidden until a runner is running. While the input is held, the
            // scoreboard is torn down and rebuilt every frame, so it follows score changes frame
            // by frame.
            if (nm && Runner && Runner.IsRunning)
            {
                if (scoreHold == true)
                {
                    scoreboardPanel.SetActive(true);
                    UpdateScoreboard();
                }
                else
                {
                    scoreboardPanel.SetActive(false);
                }
            }
        }
    
        public void UpdateScoreboard()
        {
            if (Runner && Runner.IsRunning)
            {
                // Rows are rebuilt from scratch on each call, one per active player whose
                // registered player object carries PlayerData. A player without a registered
                // object, for example between despawn and respawn, gets no row.
                foreach (Transform child in scoreboardHolder)
                {
                    Destroy(child.gameObject);
                }

                foreach (PlayerRef activePlayerRef in Runner.ActivePlayers)
                {
                    NetworkObject playerObject = Runner.GetPlayerObject(activePlayerRef);

                    if (playerObject != null)
                    {
                        PlayerData playerData = playerObject.GetComponent<PlayerData>();
                        if (playerData != null)
                        {
                            GameObject row = Instantiate(scorePanelPrefab, scoreboardHolder);

                            string playerName = playerData.PlayerName; 
                            int playerScore = playerData.GetScore();
                            
                            row.GetComponent<Scoreboard>().SetStatus(playerName, playerScore.ToString());
                        }
                    }
                }
            }
        }

        
        /// <summary>
        /// Resolves both ids to PlayerData through the registered player objects, then picks one of
        /// three cases: no resolvable shooter, self-kill, or a kill by another player. Only one
        /// score changes per death. The victim loses 1 in the first two cases; the shooter gains 1
        /// in the third, and the victim is unchanged. Example: shooter 2 and victim 5, both active,
        /// gives player 2 +1; shooter 5 and victim 5 gives player 5 -1.
        /// </summary>
        public void UpdateScore(int? shooterActorId, int victimActorId)
        {

            PlayerData shooterData = null;
            PlayerData victimData = null;
            
            var victimPlayerRef = GetPlayerRefFromActorId(victimActorId);
            if (victimPlayerRef.HasValue)
            {
                NetworkObject victimPlayerObject = Runner.GetPlayerObject(victimPlayerRef.Value);
                if (victimPlayerObject != null)
                {
                    victimData = victimPlayerObject.GetComponent<PlayerData>();
                }
            }

            // A shooter id that is given but no longer resolves, because that player is inactive
            // or has no object, leaves shooterData null. The branch below treats that the same as
            // having no shooter.
            if (shooterActorId != null)
            {
                var shooterPlayerRef = GetPlayerRefFromActorId(shooterActorId.Value);
                if (shooterPlayerRef.HasValue)
                {
                    
                    NetworkObject shooterPlayerObject = Runner.GetPlayerObject(shooterPlayerRef.Value);
                    if (shooterPlayerObject != null)
                    {
                        shooterData = shooterPlayerObject.GetComponent<PlayerData>();
                    }
                }
            
            }
            
            // Without victim data, nothing is announced, no score changes and the scoreboard is
            // not refreshed.
            if (victimData == null)
            {
                Debug.LogWarning("Victim with ActorId " + victimActorId + " not found.");
                return;
            }

            string victimName = victimData.PlayerName;
            

            if (shooterActorId == null || shooterData == null)
            {
                
                string[] suicideMessages = {
                    $"{victimName} discovered the hard way that space doesn't forgive mistakes!",
                    $"Oops! {victimName} just took 'fly solo' a little too literally!",
                    $"It seems {victimName} forgot to read the 'How to Stay Alive in Space' manual!",
                    $"{victimName}'s last words were probably 'Watch this!'",
                    $"Gravity: 1, {victimName}: 0.",
                    $"{victimName} found a new way to test the durability of space equipment. Spoiler: It didn't go well.",
                    $"In space, no one can hear {victimName} scream... or crash!",
                    $"{victimName} just learned that what goes up doesn…t always come down gracefully.",
                    $"Houston, we had a problem. Farewell, {victimName}!",
                    $"{victimName} has left the chat... and the spaceship intactness club." 
                };

                // Random.Range with int bounds excludes the upper bound, so the index stays
                // between 0 and Length - 1.
                Utils.SendNotificationToAll(suicideMessages[Random.Range(0, suicideMessages.Length)], Notification.NotificationLevel.KillCam);

                UpdatePlayerScore(victimData, -1); // Victim decreases their score by 1
            }
            else if (shooterActorId == victimActorId)
            {
                // Reached only when the shooter resolved, so the raw ids can be compared; a player
                // hit by their own shot counts as a self-kill.
                string[] suicideMessages = {
                    $"{victimName} just demonstrated the art of self-sabotage!",
                    $"Oops! {victimName} just gave 'self-destruct' a whole new meaning!",
                    $"{victimName} just won the award for 'Most Unfortunate Shot of the Day'!",
                    $"Today's space combat lesson from {victimName}: Check which way the gun is pointing!",
                    $"It looks like {victimName} took 'shooting star' a bit too literally!",
                    $"In a shocking twist, {victimName} became their own worst enemy!",
                    $"History note: {victimName} just rewrote the rules of friendly fire!",
                    $"Pro tip from {victimName}: Don't test weapon functionality while pointing at self!",
                    $"{victimName}'s new strategy: surprise themselves!",
                    $"Space log update: {victimName} needs a refresher course in weapon safety!"
                };
        
                Utils.SendNotificationToAll(suicideMessages[Random.Range(0, suicideMessages.Length)], Notification.NotificationLevel.KillCam);

                UpdatePlayerScore(victimData, -1); // Victim decreases their score by 1
            }
            else
            {
                
                // shooterData is non-null here, since the first branch took every case where it
                // was null.
                string shooterName = shooterData.PlayerName;

                string[] murderMessages =
                {
                    $"In the ultimate game of tag, {shooterName} tagged {victimName}... permanently.",
                    $"Looks like {shooterName} just showed {victimName} how to bite the space dust.",
                    $"Space is vast, but not vast enough for {victimName} to escape {shooterName}.",
                    $"It's a bird! It's a plane! No, it's {shooterName} taking down {victimName}.",
                    $"In the cosmic dance, {shooterName} just stepped on {victimName}'s toes.",
                    $"Spoiler alert: {shooterName} just ended {victimName}'s space odyssey.",
                    $"Hey {victimName}, {shooterName} says 'Better luck next respawn!'",
                    $"This just in: {shooterName} is not on {victimName}'s Christmas card list anymore.",
                    $"In a stunning turn of events, {shooterName} redecorated space with {victimName}.",
                    $"Breaking news: {shooterName} just canceled {victimName}'s spaceflight subscription."
                };

                Utils.SendNotificationToAll(murderMessages[Random.Range(0, murderMessages.Length)], Notification.NotificationLevel.KillCam);

                UpdatePlayerScore(shooterData, 1);
            }

            StartCoroutine(UpdateScoreboardCoroutine());
        }
        
        
        /// <summary>
        /// Linear scan of the runner's active players. It returns null when no active player has
        /// that id, and callers treat that as not found.
        /// </summary>
        private PlayerRef? GetPlayerRefFromActorId(int actorId)
        {
            foreach (PlayerRef playerRef in Runner.ActivePlayers)
            {
                if (playerRef.PlayerId == actorId)
                {
                    return playerRef;
                }
            }
            return null;
        }

        
        public IEnumerator UpdateScoreboardCoroutine()
        {
            yield return new WaitForSeconds(0.1f);
            UpdateScoreboard();
        }
        
        void UpdatePlayerScore(PlayerData playerData, int scoreChange)
        {
            playerData.UpdateScore(scoreChange);
        }

        /// <summary>
        /// Only the client holding input authority over the dead ship starts a respawn, and only
        /// once isAlive is false. On every other client this call only logs.
        /// </summary>
        public void RespawnPlayer(NetworkPlayerHealthLogic deadPlayer, int? shooterPhotonActorID)
        {
            Debug.Log($"Respawning player. Shooter Actor ID: {shooterPhotonActorID}, Dead Player Actor ID: {deadPlayer.Object.InputAuthority.PlayerId}");
            if (deadPlayer.Object.HasInputAuthority && !deadPlayer.isAlive)
            {
                StartCoroutine(RespawnPlayerCoroutine(shooterPhotonActorID, deadPlayer.gameObject));
            }
        }
        
        
        /// <summary>
        /// Checks every NetworkObject in the scene whose input authority has the given id, so each
        /// of that player's objects carrying NetworkPlayerLogic gets the name label.
        /// </summary>
        [Rpc(sources: RpcSources.All, targets: RpcTargets.All)]
        public void RPC_UpdatePlayerName(string name, int actorID)
        {
            foreach (var player in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
            {

                if (player.InputAuthority.PlayerId == actorID)
                {
                    NetworkPlayerLogic playerLogic = player.GetComponent<NetworkPlayerLogic>();
                    if (playerLogic != null)
                    {
                        playerLogic.playerNameText.text = name;
                    }
                }
            }
        }
        
        /// <summary>
        /// Order matters: the score is counted while the old object still exists, because
        /// UpdateScore looks the victim up through its player object. The weapon, movement and
        /// camera cleanup runs before Despawn, and the special weapon and score are saved before the
        /// object is lost.
        /// </summary>
        private IEnumerator RespawnPlayerCoroutine(int? shooterActorId, GameObject player)
        {
            // Only the owning client runs the body; on any other client the coroutine ends at
            // once.
            NetworkObject playerObjectToDeSpawn = player.GetComponent<NetworkObject>();
            
            if (playerObjectToDeSpawn.HasInputAuthority)
            {
                playerPrefab = mainMenu.selectedPlayer;
                UpdateScore(shooterActorId, playerObjectToDeSpawn.InputAuthority.PlayerId);
                // The explosion is credited to the local player, who is the same player whose ship
                // just died here.
                Component explosionSpawned =  Runner.Spawn(explosionPrefab, player.transform.position, Quaternion.identity);
                explosionSpawned.gameObject.SetActive(true);
                NetworkExplosion explosion = explosionSpawned.GetComponent<NetworkExplosion>();
                explosion.shooterActorId = Runner.LocalPlayer.PlayerId;
                explosion.Explode(new ExplosionData(3, 5, 250f));
                playerController = player.GetComponent<NetworkPlayerLogic>();
                playerController.ResetState(); 
                var specialWeapon = player.GetComponent<NetworkWeaponsLogic>().specialWeaponPrefab;
                var score = player.GetComponent<PlayerData>().GetScore();
                player.GetComponent<NetworkWeaponsLogic>().CleanupBeforeDestruction();
                player.GetComponent<NetworkMovementLogic>().CleanupBeforeDestruction();
                player.GetComponent<NetworkPlayerLogic>().RemoveCamera();
                
                Runner.Despawn(playerObjectToDeSpawn);

                // The spawn point is picked before the countdown starts.
                Vector3 spawnPosition = Utils.GetRandomSpawnPosition();

                // The fade to black is not awaited, so it runs alongside the countdown. The fade
                // back is also started without waiting, so the new ship spawns while the screen is
                // still clearing.
                StartCoroutine(FadeToBlack(true, 1f));
                yield return StartCoroutine(CountdownCoroutine());
                StartCoroutine(FadeToBlack(false, 1f));
                
                NetworkObject playerObject = Runner.Spawn(playerPrefab, spawnPosition, Quaternion.identity);
                // Registering the new object lets GetPlayerObject, and through it UpdateScore and
                // UpdateScoreboard, find this player again.
                Runner.SetPlayerObject(Runner.LocalPlayer, playerObject);
                
                playerObject.gameObject.SetActive(true);

                playerObject.GetComponent<NetworkPlayerLogic>().ResetCamera();
                playerObject.GetComponent<NetworkPlayerHealthLogic>().ResetState();
                // The carried-over special weapon is assigned before ResetState runs on the
                // weapons logic.
                playerObject.GetComponent<NetworkWeaponsLogic>().specialWeaponPrefab = specialWeapon;
                playerObject.GetComponent<NetworkWeaponsLogic>().ResetState();
                
                var playerData = playerObject.GetComponent<PlayerData>();
                if (playerData != null)
                {
                    playerData.PlayerName = PlayerPrefs.GetString("PlayerNick");
                    // UpdateScore takes a change, as the +1 and -1 calls through UpdatePlayerScore
                    // show, so the saved total is added onto the new PlayerData.
                    playerData.UpdateScore(score);
                }
            
                // The nickname comes from the PlayerNick key that SpawnPlayer stored.
                RPC_UpdatePlayerName(playerObject, PlayerPrefs.GetString("PlayerNick"));
                
            }
        }
        
        
        /// <summary>
        /// Fusion accepts calls to this overload only from the input authority of the object this
        /// controller sits on. Receivers set the label on the given ship and ignore a null target.
        /// </summary>
        [Rpc(sources: RpcSources.InputAuthority, targets: RpcTargets.All)]
        public void RPC_UpdatePlayerName(NetworkObject targetPlayerObject, string name)
        {
            if (targetPlayerObject != null)
            {
              
                NetworkPlayerLogic playerLogic = targetPlayerObject.GetComponent<NetworkPlayerLogic>();
                if (playerLogic != null)
                {
                    playerLogic.playerNameText.text = name;
                }
                
            }
        }
        
        
        /// <summary>
        /// Hides the text for 0.5 s, then shows 3, 2, 1 and Ready in turn, each growing from scale
        /// 0 to 4 over about one second. The numbers fade as they grow (at 0.5 s: scale 2, alpha
        /// 0.5) and are followed by a 0.25 s gap; Ready stays opaque and then blinks. In total this
        /// takes roughly 0.5 + 3 × 1.25 + 1 + 1 = 6.25 s, a little more because time is counted in
        /// whole frames.
        /// </summary>
        public IEnumerator CountdownCoroutine()
        {
            countDownUI.SetActive(true);

            string[] countdownTexts = new string[] { "3", "2", "1", "Ready" };
            countDownText.color = new Color(countDownText.color.r, countDownText.color.g, countDownText.color.b, 0f);
            yield return new WaitForSeconds(0.5f);

            foreach (string text in countdownTexts)
            {
                countDownText.text = text;
                countDownText.transform.localScale = Vector3.zero;
                countDownText.color = new Color(countDownText.color.r, countDownText.color.g, countDownText.color.b, 1f);
            
                float growDuration = 1.0f;
                float elapsedTime = 0f;

                while (elapsedTime < growDuration)
                {
                    // The loop stops before elapsedTime reaches growDuration, so the last frame's
                    // scale is just under 4.
                    countDownText.transform.localScale = Vector3.Lerp(Vector3.zero, new Vector3(4f, 4f, 4f), elapsedTime / growDuration);

                    float alpha = 1f - (elapsedTime / growDuration);
                    if (text != "Ready")
                    {
                        countDownText.color = new Color(countDownText.color.r, countDownText.color.g, countDownText.color.b, alpha);
                    }
                    else
                    {
                        countDownText.color = new Color(countDownText.color.r, countDownText.color.g, countDownText.color.b, 1f);
                    }

                    elapsedTime += Time.deltaTime;
                    yield return null;
                }

                if (text == "Ready")
                {
                    // BlinkTextCoroutine is also what deactivates countDownUI, so the countdown
                    // container is hidden only through the Ready step.
                    yield return StartCoroutine(BlinkTextCoroutine());
                }
                else
                {
                
                    countDownText.color = new Color(countDownText.color.r, countDownText.color.g, countDownText.color.b, 0f);
                    yield return new WaitForSeconds(0.25f);
                }
            }
        }
        
        /// <summary>
        /// Toggles the text on and off for one second, the gap shrinking linearly from 0.2 s to
        /// 0.05 s; 0.5 s in, the gap is 0.125 s. The text ends enabled and the container inactive.
        /// </summary>
        public IEnumerator BlinkTextCoroutine()
        {
            float blinkDuration = 1f;
            float startTime = Time.time;

            while (Time.time < startTime + blinkDuration)
            {
                countDownText.enabled = !countDownText.enabled;
                
                float elapsedTime = Time.time - startTime;
                float blinkSpeed = Mathf.Lerp(0.2f, 0.05f, elapsedTime / blinkDuration);
                
                yield return new WaitForSeconds(blinkSpeed);
            }

            countDownText.enabled = true;
            countDownUI.SetActive(false);
        }

        /// <summary>
        /// fadeIn true drives the overlay alpha from 0 to 1, to black; false drives it from 1 to 0.
        /// The timer is advanced before the alpha is computed and Lerp clamps, so the last frame,
        /// with the timer past duration, lands on the target. Example: duration 1 with 0.25 s
        /// frames gives 0.25, 0.5, 0.75, 1, then 1 again.
        /// </summary>
        public IEnumerator FadeToBlack(bool fadeIn, float duration)
        {
            float targetAlpha = fadeIn ? 1f : 0f;
            float initialAlpha = fadeIn ? 0f : 1f;


            float timer = 0f;

            while (timer <= duration)
            {
                timer += Time.deltaTime;
                float normalizedTime = timer / duration;
                float alpha = Mathf.Lerp(initialAlpha, targetAlpha, normalizedTime);
                blackScreen.color = new Color(0f, 0f, 0f, alpha);

                yield return null;
            }
            

        }
        
        /// <summary>
        /// First spawn of the local player in a session. It stores the nickname under PlayerNick
        /// for later respawns, runs the countdown behind the overlay, then spawns, registers and
        /// names the ship.
        /// </summary>
        public IEnumerator SpawnPlayer(string playerName)
        {
            playerPrefab = mainMenu.selectedPlayer;
            PlayerPrefs.SetString("PlayerNick", playerName);
            PlayerPrefs.Save();
            
            Vector3 spawnPosition = Utils.GetRandomSpawnPosition();

            blackScreen.gameObject.SetActive(true);
            yield return StartCoroutine(CountdownCoroutine());
            StartCoroutine(FadeToBlack(false, 1f));
            

            FindFirstObjectByType<NetworkManager>().audioListener.enabled = false;
            
            NetworkObject playerObject = Runner.Spawn(playerPrefab, spawnPosition, Quaternion.identity);
            Runner.SetPlayerObject(Runner.LocalPlayer, playerObject);
            Debug.Log("Player object spawned: " + playerObject.name);
            PlayerData playerData = playerObject.GetComponent<PlayerData>();
            if (playerData != null)
            {
                playerData.Initialize(playerName);
            }
            
            playerObject.gameObject.SetActive(true);
            playerObject.GetComponent<NetworkWeaponsLogic>().specialWeaponPrefab = startSpecialWeapon;

            RPC_UpdatePlayerName(playerObject, playerName);
            UpdateScoreboard();
            
            // Replays every recorded level cut through the RPC. Because that RPC targets all
            // clients, clients that already applied a cut receive it again.
            if (levelManager.stampEvents.Count > 0)
            {
                foreach (StampEvent stampEvent in levelManager.stampEvents)
                {
                    levelManager.RPC_SyncDestruction(stampEvent.Position, stampEvent.Scale);
                }
            }
            
        }

    }
}
