/*
 * Runs a player ship's weapons. Input callbacks only record whether Fire1, Fire2 and Fire3 are
 * held, and Update turns those flags into main gun volleys, special weapon shots, constant streams
 * and secondary uses, all limited by cooldowns and the ammo pool. A weapon selection wheel cycles
 * through weapon prefabs and reloads fire rate, cost and last fire time from the chosen prefab
 * through InitializeWeapon. InitializeControls must run before input works and before
 * CleanupBeforeDestruction, since it caches PlayerInput and PlayerLogic and builds the control
 * set. specialWeaponPrefab must be assigned before Start, because Start and every Update read its
 * SpecialWeapon component.
 */
namespace OverThrust.Local.Player
{
    using Local.Weapons;
    using Global;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;
    using System.Collections;
    using OverThrust.Local.Managers;

    /// <summary>
    /// Manages weapon logic, including firing, controls, HUD updates, and initialization.
    /// </summary>
    public class WeaponsLogic : MonoBehaviour
    {
        /// <summary>
        /// DetermineSpawnPoint chooses among these three positions for special weapon instances,
        /// using the weapon's spawn point type.
        /// </summary>
        [Header("Spawn points")]
        public Transform frontSpawnPoint;
        public Transform rearSpawnPoint;
        public Transform middleSpawnPoint;

        [Header("Special weapon settings")]
        public float maxAmmoCount;
        /// <summary>
        /// The minimum number of seconds between special shots and secondary uses. InitializeWeapon
        /// copies it from the selected prefab.
        /// </summary>
        private float fireRate;
        [HideInInspector] public float ammoCount;
        /// <summary>
        /// The cost of each discrete shot or secondary use. For constant weapons it is a cost per
        /// second, because ConsumeAmmoConstantWeapon scales it by Time.deltaTime.
        /// </summary>
        private float ammoConsumption;
        /// <summary>
        /// Fire2 shots and Fire3 secondary uses share this value, so using either one also delays
        /// the other. Each weapon change reloads it from the prefab.
        /// </summary>
        private float lastFireTime;
        /// <summary>
        /// Every spawned bullet and special weapon receives this value. Start adds one to it to
        /// pick the HUD layer.
        /// </summary>
        public int shooterActorId;
        [HideInInspector] public GameObject specialWeaponPrefab;
        /// <summary>
        /// Holds the most recently spawned special weapon. For constant weapons it stays set while
        /// the stream runs and is cleared to null when the stream stops.
        /// </summary>
        [HideInInspector] public SpecialWeapon weaponInstance;

        [Header("HUD settings")]
        [SerializeField] private Image weaponMeter;
        [SerializeField] private GameObject weaponHUD;
        /// <summary>
        /// True while a constant stream is running, so Update spawns the stream only once per
        /// press.
        /// </summary>
        [HideInInspector] public bool weaponActivated = false;

        public GameObject weaponSelectHud;
        public GameObject weaponsCanvas;
        public Transform weaponSelections;
        /// <summary>
        /// The position of the equipped prefab within weapons. SynchronizeWeaponVisuals and
        /// CycleWeapon keep it current.
        /// </summary>
        public int weaponIndex;
        /// <summary>
        /// Built in the same order as weapons, so an index selects the matching icon.
        /// </summary>
        private Image[] weaponImages;
        /// <summary>
        /// The prefabs offered on the selection wheel. Each one needs a SpecialWeapon component,
        /// because its icon is read from there.
        /// </summary>
        [SerializeField] private GameObject[] weapons;
        
        [Header("Main gun settings")]
        public Transform[] mainGunShootPoint;
        [SerializeField] private GameObject ammo;
        public float mainDamage;
        public float mainFireRate;
        /// <summary>
        /// Half the width, in degrees, of the random spread applied around each shoot point's
        /// rotation.
        /// </summary>
        public float accuracy;
        public bool isHyperMode;
        private float mainLastFireTime = 0f;
        private int currentShootPointIndex = 0;
        /// <summary>
        /// Applied to bullet speed only when turretType is Sniper.
        /// </summary>
        public float sniperVelocityFactor;
        public TurretType turretType;

        private PlayerLogic playerLogic;
        private PlayerControls playerControls;
        private PlayerInput playerInput;

        /// <summary>
        /// Input callbacks set these flags and Update reads them, so firing repeats every frame
        /// that a button stays down.
        /// </summary>
        private bool isFire1HeldDown = false;
        private bool isFire2HeldDown = false;
        private bool isFire3HeldDown = false;
        [SerializeField] private GameObject pilot; 
        public GameObject boardCollider;
        /// <summary>
        /// True only while the selection wheel is open. Scroll input is ignored at all other times.
        /// </summary>
        private bool canChangeWeapon = false;

        /// <summary>
        /// Fills ammo, sets the player HUD layer based on shooter info and initializes weapon settings.
        /// </summary>
        void Start()
        {
            ammoCount = maxAmmoCount;
            // Layer names count from one, so actor 0 gets the Player1UI layer.
            SetPlayerHUDLayer(weaponsCanvas, shooterActorId + 1);
            InitializeWeapon();
        }

        /// <summary>
        /// Sets the UI layering after a player's controls are captured.
        /// </summary>
        public void RecaptureInitializing(int playerId)
        {
            SetPlayerHUDLayer(weaponsCanvas, playerId + 1);
        }

        /// <summary>
        /// Sets the UI element's layer to the specified player's layer.
        /// </summary>
        private void SetPlayerHUDLayer(GameObject hud, int playerNumber)
        {
            // NameToLayer returns -1 when no layer has that name, and in that case the HUD keeps
            // its current layer. For example, player number 2 looks up Player2UI.
            int playerLayer = LayerMask.NameToLayer($"Player{playerNumber}UI");

            if (playerLayer != -1)
            {
                hud.layer = playerLayer;
                SetLayerRecursively(hud, playerLayer);
            }
        }

        /// <summary>
        /// Recursively sets a GameObject and its children to a specific layer.
        /// </summary>
        private void SetLayerRecursively(GameObject obj, int layerId)
        {
            obj.layer = layerId;
            // Iterating a Transform yields only its direct children, so the recursion is what
            // reaches deeper descendants.
            foreach (Transform child in obj.transform)
            {
                SetLayerRecursively(child.gameObject, layerId);
            }
        }

        /// <summary>
        /// Activates the weapon selection UI and visuals.
        /// </summary>
        public void ActivateWeaponSelection()
        {
            // The board collider is active after Fire4 is released and until InitializeControls
            // runs. During that time this call closes the wheel instead of opening it.
            if (boardCollider.activeSelf)
            {
                DeactivateWeaponSelection();
                return;
            }

            weaponSelectHud.SetActive(true);
            // The icons are built first so that SynchronizeWeaponVisuals has images to highlight.
            InitializeWeaponVisuals();
            SynchronizeWeaponVisuals();
            canChangeWeapon = true;
        }

        /// <summary>
        /// Input handler for weapon switching using scroll or keys.
        /// </summary>
        private void OnChangeWeapon(InputAction.CallbackContext context)
        {
            // Both performed and canceled call this handler. A value of 0, such as the one read on
            // release, matches neither branch below, so it changes nothing.
            if (canChangeWeapon)
            {
                float scrollValue = context.ReadValue<float>();
                // Ends any running constant stream before the switch, so the old weapon's stream
                // and sound do not carry on.
                if (weaponInstance != null)
                {
                    weaponActivated = false;
                    if (weaponInstance.isActiveAndEnabled)
                    {
                        FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                        weaponInstance.EndConstant();
                    }
                }

                // A positive value moves forward one weapon and a negative value moves back one.
                if (scrollValue > 0)
                {
                    CycleWeapon(1);
                }
                else if (scrollValue < 0)
                {
                    CycleWeapon(-1);
                }
            }
        }
        
        /// <summary>
        /// Updates weapon icon visual based on the current index.
        /// </summary>
        private void SynchronizeWeaponVisuals()
        {
            GameObject currentWeaponPrefab = specialWeaponPrefab;

            // Matches the equipped prefab by reference. If it is not in weapons, weaponIndex and
            // the highlight stay as they were.
            for (int i = 0; i < weapons.Length; i++)
            {
                if (weapons[i] == currentWeaponPrefab)
                {
                    weaponIndex = i;
                    UpdateVisualsForSelectedWeapon(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Instantiates UI images for each weapon in the selection wheel.
        /// </summary>
        private void InitializeWeaponVisuals()
        {
            weaponImages = new Image[weapons.Length];

            for (int i = 0; i < weapons.Length; i++)
            {
                GameObject weaponPrefab = weapons[i];
                GameObject imageObj = new GameObject(weaponPrefab.name + "_Image");
                Image newImage = imageObj.AddComponent<Image>();
                newImage.sprite = weaponPrefab.GetComponent<SpecialWeapon>().weaponImage;
                // Red marks an unselected icon. UpdateVisualsForSelectedWeapon turns the selected
                // one white.
                newImage.color = Color.red;
                // Passing false keeps the image's local layout values instead of preserving its
                // world position.
                imageObj.transform.SetParent(weaponSelections, false);

                weaponImages[i] = newImage;
            }

            // Forces the layout group to place the new icons right away instead of waiting for the
            // next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(weaponSelections.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Highlights the selected weapon in the HUD.
        /// </summary>
        private void UpdateVisualsForSelectedWeapon(int selectedWeaponIndex)
        {
            // Needs weaponImages to be built already. Both callers reach this only after
            // InitializeWeaponVisuals has run.
            for (int i = 0; i < weaponImages.Length; i++)
            {
                weaponImages[i].color = (i == selectedWeaponIndex) ? Color.white : Color.red;
            }
        }
        
        /// <summary>
        /// Cycles through available special weapons.
        /// </summary>
        private void CycleWeapon(int direction)
        {
            int currentIndex = weaponIndex;
            // Adding weapons.Length keeps the sum from going negative before the modulo. With 4
            // weapons, index 0 and direction -1 give (0 - 1 + 4) % 4 = 3, and index 3 with +1
            // wraps to 0.
            currentIndex = (currentIndex + direction + weapons.Length) % weapons.Length;
            weaponIndex = currentIndex;
            GameObject newWeaponPrefab = weapons[currentIndex];

            UpdateVisualsForSelectedWeapon(weaponIndex);
            specialWeaponPrefab = newWeaponPrefab;
            // Reloads fire rate, cost and last fire time from the newly selected prefab.
            InitializeWeapon();
        }

        /// <summary>
        /// Disables weapon selection mode and clears HUD visuals.
        /// </summary>
        public void DeactivateWeaponSelection()
        {
            canChangeWeapon = false;
            // Destroy takes effect at the end of the frame, so the children remain in place while
            // this loop runs.
            foreach (Transform child in weaponSelections)
            {
                Destroy(child.gameObject);
            }
            weaponSelectHud.SetActive(false);
        }

        /// <summary>
        /// Sets up input bindings and control schemes for the player.
        /// </summary>
        public void InitializeControls(int playerIndex, string _controlScheme = "")
        {
            // Hides the board collider again, which also allows ActivateWeaponSelection to open
            // the wheel.
            boardCollider.SetActive(false);
            playerLogic = GetComponent<PlayerLogic>();
            playerInput = GetComponent<PlayerInput>();
            playerInput.enabled = true;
            // Disposes any earlier control set, so initializing again does not leave a second live
            // copy.
            playerControls?.Dispose();
            playerControls = new PlayerControls();
            playerControls.Enable();

            string actionMapName = $"Player{playerIndex + 1}";
            // An empty argument falls back to the scheme PlayerInput is using at this moment.
            string controlScheme = string.IsNullOrEmpty(_controlScheme) ? playerInput.currentControlScheme : _controlScheme;

            // Names count from one. For player index 0 with scheme Gamepad1 this gives
            // Fire1Gamepad1, and any other scheme gets Fire1Keyboard1.
            string fire1Action = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire1Gamepad{playerIndex + 1}" : $"Fire1Keyboard{playerIndex + 1}";
            string fire2Action = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire2Gamepad{playerIndex + 1}" : $"Fire2Keyboard{playerIndex + 1}";
            string fire3Action = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire3Gamepad{playerIndex + 1}" : $"Fire3Keyboard{playerIndex + 1}";
            string fire4Action = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire4Gamepad{playerIndex + 1}" : $"Fire4Keyboard{playerIndex + 1}";
            string fire5Action = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire5Gamepad{playerIndex + 1}" : $"Fire5Keyboard{playerIndex + 1}";
            string changeWeaponAction = controlScheme == $"Gamepad{playerIndex + 1}" ? $"ChangeWeaponGamepad{playerIndex + 1}" : $"ChangeWeaponKeyboard{playerIndex + 1}";

            // The handlers are subscribed as method groups, so the -= lines in
            // CleanupBeforeDestruction remove them.
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire1Action).performed += OnFire1Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire1Action).canceled += OnFire1Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire2Action).performed += OnFire2Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire2Action).canceled += OnFire2Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire3Action).performed += OnFire3Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire3Action).canceled += OnFire3Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire4Action).performed += OnFire4Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire4Action).canceled += OnFire4Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire5Action).performed += OnFire5Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire5Action).canceled += OnFire5Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(changeWeaponAction).performed += OnChangeWeapon;
            playerControls.asset.FindActionMap(actionMapName).FindAction(changeWeaponAction).canceled += OnChangeWeapon;
            
            // Only the first device paired with this PlayerInput drives these actions, so
            // PlayerInput must have at least one device.
            playerControls.devices = new UnityEngine.InputSystem.Utilities.ReadOnlyArray<InputDevice>(
                new[] { playerInput.devices[0] }
            );
            // The true argument makes the lookup throw when the map is missing instead of
            // returning null.
            playerControls.asset.FindActionMap(actionMapName, true).Enable();
        }

        /// <summary>
        /// Unsubscribes inputs to prevent memory leaks.
        /// </summary>
        public void CleanupBeforeDestruction(int playerIndex)
        {
            // Clearing the flags stops Update from firing again before teardown finishes.
            isFire1HeldDown = false;
            isFire2HeldDown = false;
            isFire3HeldDown = false;

            // The map name comes from playerLogic while the action names come from the parameter.
            // Both must describe the same player for the lookups to find the subscribed actions.
            string actionMapName = $"Player{playerLogic.playerIndex + 1}";
            // The scheme is read now, so it must equal the one used in InitializeControls for the
            // same action names to come out.
            string currentControlScheme = playerInput.currentControlScheme;
            // Input is deactivated and the handlers removed before the actions are torn down, so
            // no callback (a held Fire4's release would abandon the ship) arrives while they are
            // being disposed.
            playerInput.DeactivateInput();

            string fire1Action = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire1Gamepad{playerIndex + 1}" : $"Fire1Keyboard{playerIndex + 1}";
            string fire2Action = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire2Gamepad{playerIndex + 1}" : $"Fire2Keyboard{playerIndex + 1}";
            string fire3Action = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire3Gamepad{playerIndex + 1}" : $"Fire3Keyboard{playerIndex + 1}";
            string fire4Action = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire4Gamepad{playerIndex + 1}" : $"Fire4Keyboard{playerIndex + 1}";
            string fire5Action = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire5Gamepad{playerIndex + 1}" : $"Fire5Keyboard{playerIndex + 1}";
            string changeWeaponAction = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"ChangeWeaponGamepad{playerIndex + 1}" : $"ChangeWeaponKeyboard{playerIndex + 1}";

            playerControls.asset.FindActionMap(actionMapName).FindAction(fire1Action).performed -= OnFire1Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire1Action).canceled -= OnFire1Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire2Action).performed -= OnFire2Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire2Action).canceled -= OnFire2Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire3Action).performed -= OnFire3Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire3Action).canceled -= OnFire3Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire4Action).performed -= OnFire4Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire4Action).canceled -= OnFire4Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire5Action).performed -= OnFire5Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire5Action).canceled -= OnFire5Canceled;
            playerControls.asset.FindActionMap(actionMapName).FindAction(changeWeaponAction).performed -= OnChangeWeapon;
            playerControls.asset.FindActionMap(actionMapName).FindAction(changeWeaponAction).canceled -= OnChangeWeapon;
            // Each action is disposed only after its handlers have been removed.
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire1Action).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire2Action).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire3Action).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire4Action).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(fire5Action).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(changeWeaponAction).Dispose();
            // After this, input works again only once InitializeControls builds a new control set.
            playerControls.Disable();
            playerControls.Dispose();
        }

        /// <summary>
        /// Main update loop for handling firing and weapon logic.
        /// </summary>
        void Update()
        {
            // With a rate of 0.2 and the last volley at 10.0, the next volley fires on the first
            // frame after 10.2. At most one volley fires per frame, so any rate shorter than a
            // frame gives one volley per frame.
            if (isFire1HeldDown && (Time.time > mainLastFireTime + mainFireRate))
            {
                if (isHyperMode)
                {
                    // Every point fires in the same volley, and the rotation index does not
                    // advance.
                    foreach (Transform shootPoint in mainGunShootPoint)
                    {
                        FireFromPoint(shootPoint);
                    }
                }
                else
                {
                    FireFromPoint(mainGunShootPoint[currentShootPointIndex]);
                    // The index cycles through the points in turn; with 2 points it goes 0, 1, 0.
                    currentShootPointIndex = (currentShootPointIndex + 1) % mainGunShootPoint.Length;
                }

                mainLastFireTime = Time.time;
            }

            // Read every frame, so a weapon change takes effect on the next frame.
            var weaponSettings = specialWeaponPrefab.GetComponent<SpecialWeapon>();

            if (isFire2HeldDown)
            {
                // The stream spawns on the first frame of a press and drains ammo on each frame
                // after that. A weapon that is not constant, or ammo at 0 or below, takes the
                // discrete-shot path instead.
                if (weaponSettings.isConstant && ammoCount > 0)
                {
                    if (!weaponActivated)
                    {
                        weaponActivated = true;
                        ActivateConstantWeapon(weaponSettings);
                    }

                    ConsumeAmmoConstantWeapon();
                }
                else
                {
                    // An unknown spawn point type gives null, and no shot is fired.
                    Transform spawnPoint = DetermineSpawnPoint(weaponSettings.spawnPointType);
                    if (maxAmmoCount != -1f)
                    {
                        // A shot is refused when its cost is more than the remaining ammo, so the
                        // last partial charge can never be spent. For example, with 10 left and a
                        // cost of 15, nothing fires. The return also skips the Fire3 handling for
                        // this frame.
                        if (ammoConsumption > ammoCount)
                        {
                            return;
                        }
                    }

                    if (spawnPoint != null && (Time.time > lastFireTime + fireRate))
                    {
                        GameObject newWeaponInstance = Instantiate(specialWeaponPrefab, spawnPoint.position, spawnPoint.rotation);
                        // The copy takes on the prefab's active state, so it is switched on
                        // explicitly.
                        newWeaponInstance.SetActive(true);
                        // Overwrites weaponInstance, so a Fire3 secondary acts on the newest shot.
                        weaponInstance = newWeaponInstance.GetComponent<SpecialWeapon>();

                        if (weaponInstance != null)
                        {
                            lastFireTime = Time.time;
                            if (maxAmmoCount != -1f)
                            {
                                // Ammo is deducted only after a successful spawn. With 30 left and
                                // a cost of 10, three shots empty the pool.
                                ammoCount -= ammoConsumption;
                            }
                            WeaponMeter();

                            // The instance gets its sound, owner and reset state before
                            // InitializeWithShooter receives this ship's collider.
                            weaponInstance.PlaySoundSequence();
                            weaponInstance.shooterActorId = shooterActorId;
                            weaponInstance.ResetState();
                            weaponInstance.InitializeWithShooter(gameObject.GetComponent<CircleCollider2D>());
                        }
                    }
                }
            }

            // Releasing Fire2 stops a running stream and clears weaponInstance, so Fire3 has no
            // instance left to act on.
            if (!isFire2HeldDown && weaponSettings.isConstant && weaponInstance != null)
            {
                weaponActivated = false;
                FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                weaponInstance.EndConstant();
                weaponInstance = null;
            }

            // The cooldown uses the same lastFireTime as Fire2 shots.
            if (isFire3HeldDown && weaponSettings.hasSecondary)
            {
                if (Time.time > lastFireTime + fireRate)
                {
                    if (maxAmmoCount != -1f)
                    {
                        // When the cost is more than the ammo that remains, any running constant
                        // stream is stopped and the rest of this frame's Update is skipped.
                        if (ammoConsumption > ammoCount)
                        {
                            if (weaponSettings.isConstant && weaponInstance != null)
                            {
                                weaponActivated = false;
                                FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                                weaponInstance.EndConstant();
                                weaponInstance = null;
                            }
                            return;
                        }
                    }

                    // The secondary acts only on an instance that Fire2 has already spawned. If
                    // there is none, no ammo or cooldown is spent.
                    if (weaponInstance != null)
                    {
                        weaponInstance.SecondaryFunction();
                        if (maxAmmoCount != -1f)
                        {
                            ammoCount -= ammoConsumption;
                        }
                        lastFireTime = Time.time;
                        WeaponMeter();
                    }
                }
            }
        }

        #region Input Handlers

        private void OnFire1Performed(InputAction.CallbackContext context) => isFire1HeldDown = true;
        private void OnFire2Performed(InputAction.CallbackContext context) => isFire2HeldDown = true;
        private void OnFire3Performed(InputAction.CallbackContext context) => isFire3HeldDown = true;
        /// <summary>
        /// Pressing Fire4 or Fire5 does nothing. Fire4 takes effect on release.
        /// </summary>
        private void OnFire4Performed(InputAction.CallbackContext context) { }
        private void OnFire5Performed(InputAction.CallbackContext context) { }
        
        private void OnFire1Canceled(InputAction.CallbackContext context) => isFire1HeldDown = false;
        private void OnFire2Canceled(InputAction.CallbackContext context) => isFire2HeldDown = false;
        private void OnFire3Canceled(InputAction.CallbackContext context) => isFire3HeldDown = false;

        /// <summary>
        /// Releasing Fire4 abandons the ship. It greys the sprite, stops all firing, shows the
        /// board collider and passes the pilot and this ship to GameController.
        /// </summary>
        private void OnFire4Canceled(InputAction.CallbackContext context) {
            gameObject.GetComponent<SpriteRenderer>().color = Color.gray;
            isFire1HeldDown = false;
            isFire2HeldDown = false;
            isFire3HeldDown = false;
            boardCollider.SetActive(true);
            FindFirstObjectByType<GameController>().AbandonShip(playerLogic.playerIndex, pilot, gameObject);
            GetComponent<PlayerLogic>().playerNameText.text = "";
        }
        
        private void OnFire5Canceled(InputAction.CallbackContext context) { }

        /// <summary>
        /// Delays cleanup to the end of frame to ensure safe input handling and destruction.
        /// </summary>
        public IEnumerator DeferredCleanup()
        {
            // Cleanup runs only after this frame's input callbacks and Update have finished.
            yield return new WaitForEndOfFrame();
            CleanupBeforeDestruction(playerLogic.playerIndex);
            // Movement controls are torn down for the same player index.
            GetComponent<MovementLogic>().CleanupBeforeDestruction(playerLogic.playerIndex);
            // One frame later, the wheel is closed if it is open and PlayerInput is disabled.
            yield return null;
            if (canChangeWeapon)
            {
                DeactivateWeaponSelection();
            }
            playerInput.enabled = false;
        }
        
        #endregion

        #region Weapon Logic

        /// <summary>
        /// Resets ammo and HUD display.
        /// </summary>
        public void ResetState()
        {
            ammoCount = maxAmmoCount;
            // Redraws the meter so the HUD matches the refilled pool.
            WeaponMeter();
        }

        /// <summary>
        /// Loads initial weapon settings from the prefab.
        /// </summary>
        public void InitializeWeapon()
        {
            var weaponSettings = specialWeaponPrefab.GetComponent<SpecialWeapon>();
            // A prefab without a SpecialWeapon component leaves the previous fire rate, last fire
            // time and cost in place.
            if (weaponSettings != null)
            {
                fireRate = weaponSettings.fireRate;
                // Copies the prefab's stored time. If it is 0, the new weapon can fire as soon as
                // Time.time passes fireRate.
                lastFireTime = weaponSettings.lastFireTime;
                ammoConsumption = weaponSettings.ammoConsumption;
            }
        }

        /// <summary>
        /// Determines which spawn point to use based on weapon type.
        /// </summary>
        public Transform DetermineSpawnPoint(SpecialWeapon.SpawnPointType spawnPointType)
        {
            // Any other type gives null. Update then skips the discrete shot, but
            // ActivateConstantWeapon needs a non-null point.
            return spawnPointType switch
            {
                SpecialWeapon.SpawnPointType.Front => frontSpawnPoint,
                SpecialWeapon.SpawnPointType.Rear => rearSpawnPoint,
                SpecialWeapon.SpawnPointType.Middle => middleSpawnPoint,
                _ => null,
            };
        }
        
        /// <summary>
        /// Adds ammo and updates HUD.
        /// </summary>
        public void RechargeAmmo(float amount)
        {
            ammoCount += amount;
            // Caps ammo at the maximum. At 90 of 100, a recharge of 25 gives 100.
            ammoCount = Mathf.Min(ammoCount, maxAmmoCount);
            WeaponMeter();
        }
        
        /// <summary>
        /// Shows the weapon meter UI and changes the color based on ammo amount.
        /// </summary>
        private void WeaponMeter()
        {
            // Fill is the share of ammo left. For example, 75 of 100 fills three quarters of the
            // meter.
            weaponMeter.fillAmount = ammoCount / maxAmmoCount;
            if (ammoCount > maxAmmoCount / 2)
            {
                // Above half, the color moves from green at half to blue at full. With a maximum
                // of 100, 75 gives (75 - 50) / 50 = 0.5, halfway between.
                float ratio = (ammoCount - (maxAmmoCount / 2)) / (maxAmmoCount / 2);
                weaponMeter.color = Color.Lerp(Color.green, Color.blue, ratio);
            }
            else
            {
                // At or below half the divisor is a tenth of the maximum, and Lerp clamps the
                // ratio to 1. So the meter turns red only near empty: with a maximum of 100, 5
                // left gives 0.5, and 10 or more is fully green.
                float ratio = ammoCount / (maxAmmoCount / 10);
                weaponMeter.color = Color.Lerp(Color.red, Color.green, ratio);
            }
        }
        
        /// <summary>
        /// Starts a constant weapon stream.
        /// </summary>
        private void ActivateConstantWeapon(SpecialWeapon weaponSettings)
        {
            // This path does not check the spawn point for null, so the weapon's type must map to
            // an assigned point.
            Transform spawnPoint = DetermineSpawnPoint(weaponSettings.spawnPointType);
            GameObject newWeaponInstance = Instantiate(specialWeaponPrefab, spawnPoint.position, spawnPoint.rotation);
            newWeaponInstance.SetActive(true);
            weaponInstance = newWeaponInstance.GetComponent<SpecialWeapon>();

            weaponInstance.PlaySoundSequence();
            weaponInstance.shooterActorId = shooterActorId;
            weaponInstance.ResetState();
        }
        
        /// <summary>
        /// Drains ammo over time.
        /// </summary>
        private void ConsumeAmmoConstantWeapon()
        {
            if (maxAmmoCount != -1f)
            {
                // The cost is per second. At 20 per second and 60 frames per second, each frame
                // takes about 0.33.
                ammoCount -= ammoConsumption * Time.deltaTime;
            }
            WeaponMeter();

            // Once ammo reaches zero or below, the stream stops and weaponActivated is cleared.
            // The ammoCount > 0 check in Update then keeps the stream from restarting.
            if (ammoCount <= 0 && weaponInstance != null)
            {
                weaponActivated = false;
                FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                weaponInstance.EndConstant();
                weaponInstance = null;
            }
        }
        
        /// <summary>
        /// Fires a single main gun bullet from a given transform.
        /// </summary>
        private void FireFromPoint(Transform shootPoint)
        {
            // Adds a random turn around z. With accuracy 5, each bullet turns by a value from -5
            // to 5 degrees.
            Quaternion offset = Quaternion.Euler(0, 0, Random.Range(-accuracy, accuracy));
            Quaternion finalRotation = shootPoint.rotation * offset;

            GameObject newAmmo = Instantiate(ammo, shootPoint.position, finalRotation);
            newAmmo.SetActive(true);
            Ammunation ammoInstance = newAmmo.GetComponent<Ammunation>();
            // The ship's velocity is added to the bullet's, so shots carry the shooter's motion.
            Vector3 currentVelocity = GetComponent<Rigidbody2D>().linearVelocity;
            if (ammoInstance != null)
            {
                ammoInstance.turretType = turretType;
                ammoInstance.ResetState();
                ammoInstance.shooterActorId = shooterActorId;
                ammoInstance.explosionData.MaxDamage = mainDamage;
                if (turretType == TurretType.Sniper)
                {
                    // Sniper shots multiply their speed by the factor. A speed of 10 with a factor
                    // of 2 gives 20.
                    ammoInstance.speed = ammoInstance.speed * sniperVelocityFactor;
                }
                // Rotating up by the final rotation gives the firing direction. For example, a
                // 90-degree z rotation points it along negative x.
                Vector3 forwardDirection = finalRotation * Vector2.up;
                Vector2 finalVelocity = currentVelocity + forwardDirection * ammoInstance.speed;
                ammoInstance.ammoSpeed = finalVelocity;
            }
        }
        #endregion

        private void OnEnable()
        {
            // Enables the control set again only if InitializeControls has already created one.
            playerControls?.Enable();
        }

        /// <summary>
        /// Ensures all firing stops when the player disables this object.
        /// </summary>
        private void OnDisable()
        {
            playerControls?.Disable();
            weaponActivated = false;

            // Stops the sound and ends any constant stream. weaponInstance itself remains set.
            if (weaponInstance != null)
            {
                FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                weaponInstance.EndConstant();
            }
        }
    }
}
