using Fusion;
using OverThrust.Global;
using OverThrust.Network.Weapons;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace OverThrust.Network.Player
{
    /// <summary>
    /// Handles main gun and special weapon firing for the ship that has input authority, and tracks
    /// special ammo on a HUD meter.
    /// </summary>
    public class NetworkWeaponsLogic : NetworkBehaviour
    {
        // Spawn points for ammunition
        [Header("Spawn points")]
        public Transform frontSpawnPoint;
        public Transform rearSpawnPoint;
        public Transform middleSpawnPoint;

        // Settings for weapons
        [Header("Special weapon settings")]
        public float maxAmmoCount;
        /// <summary>
        /// Delay in seconds between special weapon shots, copied from the prefab in
        /// InitializeWeapon.
        /// </summary>
        float fireRate;
        private float ammoCount;
        /// <summary>
        /// Ammo per shot for single-shot weapons, or ammo per second for constant weapons, since
        /// ConsumeAmmoConstantWeapon scales it by deltaTime.
        /// </summary>
        private float ammoConsumption;
        float lastFireTime;
        private int shooterActorId;

        // Prefabs and weapon instances
        [HideInInspector]
        public GameObject specialWeaponPrefab;
        [HideInInspector]
        public NetworkSpecialWeapon weaponInstance;

        // HUD settings
        [Header("HUD settings")]
        [SerializeField]
        private Image weaponMeter;
        [SerializeField]
        private GameObject weaponHUD;

        // Weapon activation state
        [HideInInspector]
        public bool weaponActivated;

        [Header("Main gun settings")]
        public Transform[] mainGunShootPoint;
        [SerializeField]
        private GameObject ammo;
        public float mainDamage;
        public float mainFireRate;
        /// <summary>
        /// Half-width in degrees of the random spread; 5 gives a spread anywhere from -5 to +5
        /// degrees.
        /// </summary>
        public float accuracy = 0f;
        public bool isHyperMode = false;

        private float mainLastFireTime = 0f;
        /// <summary>
        /// Cycles through mainGunShootPoint so that, outside hyper mode, each shot comes from the
        /// next barrel.
        /// </summary>
        private int currentShootPointIndex = 0; // Current shooting point index


        // Factor used for sniper mode to increase projectiles velocity
        public float sniperVelocityFactor;

        // Input controls
        public OverThrust.Global.PlayerControls playerControls;

        // Enum for types of turrets
        public enum TurretType { MachineGun, Shotgun, Sniper };
        public TurretType turretType = TurretType.MachineGun;

        // States for input actions
        private bool isFire1HeldDown = false;
        private bool isFire2HeldDown = false;
        private bool isFire3HeldDown = false;
        private bool isFire4HeldDown = false;

        /// <summary>
        /// Initializes some weapons depending on the type.
        /// </summary>
        public void Start()
        {

            if (Object.HasInputAuthority)
            {
                ammoCount = maxAmmoCount;
                // Cached so every projectile can carry the id of the player who fired it.
                shooterActorId = Object.InputAuthority.PlayerId;
                InitializeWeapon();
                InitializeControls();
            }

            // Only the controlling player sees their own ammo meter.
            if(!Object.HasInputAuthority)
            {
                weaponHUD.SetActive(false);
            }
        }

        public void ResetState()
        {
            ammoCount = maxAmmoCount;
            WeaponMeter();
        }

        /// <summary>
        /// Initializing player's controls using an input system.
        /// </summary>
        public void InitializeControls()
        {
            // Input is only wired up for the input authority; on other clients playerControls
            // stays null, which CleanupBeforeDestruction checks for.
            playerControls = new PlayerControls();
            var actions = playerControls.Network;
            var fire1 = actions.Fire1;
            var fire2 = actions.Fire2;
            var fire3 = actions.Fire3;
            var fire4 = actions.Fire4;
            playerControls.Enable();

            // Subscribing input action callbacks
            fire1.performed += OnFire1Performed;
            fire1.canceled += OnFire1Canceled;
            fire2.performed += OnFire2Performed;
            fire2.canceled += OnFire2Canceled;
            fire3.performed += OnFire3Performed;
            fire3.canceled += OnFire3Canceled;
            fire4.performed += OnFire4Performed;
            fire4.canceled += OnFire4Canceled;

        }

        /// <summary>
        /// Cleans up resources and unsubscribes from input actions before the player object is destroyed.
        /// </summary>
        public void CleanupBeforeDestruction()
        {
            // Unsubscribing before Dispose keeps the callbacks from touching this component once
            // the ship has been destroyed.
            if (playerControls != null)
            {
                var actions = playerControls.Network;
                var fire1 = actions.Fire1;
                var fire2 = actions.Fire2;
                var fire3 = actions.Fire3;
                var fire4 = actions.Fire4;

                fire1.performed -= OnFire1Performed;
                fire1.canceled -= OnFire1Canceled;
                fire2.performed -= OnFire2Performed;
                fire2.canceled -= OnFire2Canceled;
                fire3.performed -= OnFire3Performed;
                fire3.canceled -= OnFire3Canceled;
                fire4.performed -= OnFire4Performed;
                fire4.canceled -= OnFire4Canceled;

                playerControls.Disable();
                playerControls.Dispose();
            }
        }

        /// <summary>
        /// Callback for the event where the primary fire key or button is pressed.
        /// </summary>
        /// <param name="context"></param>
        private void OnFire1Performed(InputAction.CallbackContext context)
        {
            isFire1HeldDown = true;
        }

        /// <summary>
        /// Callback for the event where the secondary fire key or button is pressed.
        /// </summary>
        /// <param name="context"></param>
        private void OnFire2Performed(InputAction.CallbackContext context)
        {
            isFire2HeldDown = true;

        }

        /// <summary>
        /// Callback for the event where the third fire key or button is pressed.
        /// </summary>
        /// <param name="context"></param>
        private void OnFire3Performed(InputAction.CallbackContext context)
        {
            isFire3HeldDown = true;
        }

        /// <summary>
        /// Callback for the event where the fourth fire key or button is pressed.
        /// </summary>
        /// <param name="context"></param>
        private void OnFire4Performed(InputAction.CallbackContext context)
        {
            Debug.Log("Painot nappulaa");
        }

        /// <summary>
        /// Callback for the event where the primary fire key or button is released.
        /// </summary>
        /// <param name="context">Provides data about the triggered input action.</param>
        private void OnFire1Canceled(InputAction.CallbackContext context)
        {
            isFire1HeldDown = false;
        }

        /// <summary>
        /// Callback for the event where the secondary fire key or button is released.
        /// </summary>
        /// <param name="context">Provides data about the triggered input action.</param>
        private void OnFire2Canceled(InputAction.CallbackContext context)
        {
            isFire2HeldDown = false;

        }

        /// <summary>
        /// Callback for the event where the third fire key or button is released.
        /// </summary>
        /// <param name="context">Provides data about the triggered input action.</param>
        private void OnFire3Canceled(InputAction.CallbackContext context)
        {
            isFire3HeldDown = false;
        }

        /// <summary>
        /// Callback for the event where the fourth fire key or button is released.
        /// </summary>
        /// <param name="context">Provides data about the triggered input action.</param>
        private void OnFire4Canceled(InputAction.CallbackContext context)
        {
            Debug.Log("Nappula irti nappulaa");
        }

        /// <summary>
        /// Initializes weapon attributes based on the current special weapon prefab.
        /// </summary>
        public void InitializeWeapon()
        {
            // specialWeaponPrefab must be assigned before this runs; it is read directly with no
            // null check.
            NetworkSpecialWeapon prefabWeapon = specialWeaponPrefab.GetComponent<NetworkSpecialWeapon>();
            if (prefabWeapon != null)
            {
                fireRate = prefabWeapon.fireRate;
                // Starts the cooldown from the prefab's stored value, not from zero.
                lastFireTime = prefabWeapon.lastFireTime;
                ammoConsumption = prefabWeapon.ammoConsumption;
            }

        }

        /// <summary>
        /// Determine the spawn point based on the specified SpawnPointType.
        /// </summary>
        /// <param name="spawnPointType">The type of spawn point to use.</param>
        /// <returns>The Transform component of the selected spawn point or null if the type is invalid.</returns>
        public Transform DetermineSpawnPoint(NetworkSpecialWeapon.SpawnPointType spawnPointType)
        {
            switch (spawnPointType)
            {
                case NetworkSpecialWeapon.SpawnPointType.Front:
                    return frontSpawnPoint;
                case NetworkSpecialWeapon.SpawnPointType.Rear:
                    return rearSpawnPoint;
                case NetworkSpecialWeapon.SpawnPointType.Middle:
                    return middleSpawnPoint;
                default:
                    // Returning null lets single-shot firing skip the shot, but
                    // ActivateConstantWeapon uses the result without checking it.
                    return null;
            }
        }

        /// <summary>
        /// Adds ammunition to the current total, ensuring it does not exceed the maximum allowed.
        /// </summary>
        /// <param name="amount">The amount of ammunition to add to the player's inventory.</param>
        public void RechargeAmmo(float amount)
        {
            ammoCount += amount;
            // Clamps only the upper end; a negative amount lowers ammoCount with no floor.
            ammoCount = Mathf.Min(ammoCount, maxAmmoCount);
            WeaponMeter();
        }

        /// <summary>
        /// Updates the visual representation of the player's ammunition using a colored fill  amount in a UI element.
        /// </summary>
        private void WeaponMeter()
        {
            // Assumes maxAmmoCount is above zero; at zero the fill becomes NaN or infinite.
            weaponMeter.fillAmount = ammoCount / maxAmmoCount;
            float interpVal;

            // Above half, the colour shifts from green at 50% to blue at 100%, so with a max of
            // 100 and 75 ammo, interpVal is 0.5.
            if (ammoCount > maxAmmoCount / 2)
            {
                interpVal = (ammoCount - maxAmmoCount / 2) / (maxAmmoCount / 2);
                weaponMeter.color = Color.Lerp(Color.green, Color.blue, interpVal);
            }
            else
            {
                // Below half, the scale is a tenth of the max, so with a max of 100 and 5 ammo,
                // interpVal is 0.5; the meter is red when empty and Lerp clamps at 1, so anything
                // from 10% to 50% shows green.
                interpVal = ammoCount / (maxAmmoCount / 10);
                weaponMeter.color = Color.Lerp(Color.red, Color.green, interpVal);
            }
        }


        private void Update()
        {
            if (Object.HasInputAuthority)
            {

                // Main gun section
                if (isFire1HeldDown && Time.time > mainLastFireTime + mainFireRate)
                {
                    // Hyper mode fires every barrel at once, and the volley counts as a single
                    // cooldown.
                    if (isHyperMode)
                    {
                        foreach (Transform shootPoint in mainGunShootPoint)
                        {
                            FireFromPoint(shootPoint);
                        }
                    }
                    else
                    {
                        FireFromPoint(mainGunShootPoint[currentShootPointIndex]);
                        currentShootPointIndex = (currentShootPointIndex + 1) % mainGunShootPoint.Length;
                    }
                    mainLastFireTime = Time.time;
                }


                // Special weapon fire section
                NetworkSpecialWeapon weaponComponent = specialWeaponPrefab.GetComponent<NetworkSpecialWeapon>();


                // Secondary fire section
                if (isFire3HeldDown && weaponComponent.hasSecondary && Time.time > lastFireTime + fireRate)
                {
                    // Firing needs at least the ammo one shot costs, so a shot may take the count
                    // to zero; when it runs out, a constant weapon is shut down.
                    if (ammoConsumption > ammoCount)
                    {
                        if (weaponComponent.isConstant && weaponInstance != null)
                        {
                            weaponActivated = false;
                            FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                            weaponInstance.EndConstant();
                        }
                        // This return skips the rest of Update for the frame, including the
                        // fire-button and release checks below.
                        return;
                    }

                    if (weaponInstance != null)
                    {
                        weaponInstance.SecondaryFunction();
                        ammoCount -= ammoConsumption;
                        lastFireTime = Time.time;
                        WeaponMeter();
                    }

                }

                // Main weapon fire section
                if (isFire2HeldDown)
                {

                    // A constant weapon is spawned once when the button is first held, then drains
                    // ammo every frame while held.
                    if (weaponComponent.isConstant && ammoCount > 0)
                    {
                        if (!weaponActivated)
                        {
                            weaponActivated = true;
                            ActivateConstantWeapon(weaponComponent);

                        }
                        ConsumeAmmoConstantWeapon();
                    }
                    else
                    {
                        Transform spawnPoint = DetermineSpawnPoint(weaponComponent.spawnPointType);

                        // Same rule as the secondary fire: a shot is refused when its cost is more
                        // than the ammo left.
                        if (ammoConsumption > ammoCount)
                        {
                            return;
                        }
                        if (spawnPoint != null && Time.time > lastFireTime + fireRate)
                        {                         
                            var obj = Runner.Spawn(specialWeaponPrefab, spawnPoint.position, spawnPoint.rotation, Object.InputAuthority);
                            obj.gameObject.SetActive(true);
                            weaponInstance = obj.GetComponent<NetworkSpecialWeapon>();
                            if (weaponInstance != null)
                            {
                                lastFireTime = Time.time;
                                ammoCount -= ammoConsumption;
                                WeaponMeter();
                                weaponInstance.PlaySoundSequence();
                                weaponInstance.shooterActorId = Object.InputAuthority.PlayerId;
                                weaponInstance.ResetState();
                                // Passes the ship's collider so the weapon can ignore collisions
                                // with its own shooter.
                                weaponInstance.InitializeWithShooter(gameObject.GetComponent<CircleCollider2D>());

                            }

                        }
                    }
                }
                // Main weapon deactivation section if constant
                if (!isFire2HeldDown && weaponComponent.isConstant && weaponInstance != null)
                {
                    weaponActivated = false;
                    FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                    weaponInstance.EndConstant();
                    weaponInstance = null;
                }
            }
        }

        /// <summary>
        /// Activates a constant weapon at a determined spawn point with specified settings and initializes shooter-related data.
        /// </summary>
        /// <param name="weaponSettings">Settings for the weapon to be activated.</param>
        private void ActivateConstantWeapon(NetworkSpecialWeapon weaponSettings)
        {
            Transform spawnPoint = DetermineSpawnPoint(weaponSettings.spawnPointType);
            var obj = Runner.Spawn(specialWeaponPrefab, spawnPoint.position, spawnPoint.rotation, Object.InputAuthority);
            obj.gameObject.SetActive(true);
            weaponInstance = obj.GetComponent<NetworkSpecialWeapon>();
            weaponInstance.PlaySoundSequence();
            weaponInstance.shooterActorId = shooterActorId;
            weaponInstance.ResetState();
        }

        /// <summary>
        /// Consume ammunition over time while a constant-fire weapon is in use; stops the weapon when ammunition is depleted.
        /// </summary>
        private void ConsumeAmmoConstantWeapon()
        {
            // Drains at ammoConsumption per second; at 20 per second and 60 FPS, about 0.33 ammo
            // goes per frame.
            ammoCount -= ammoConsumption * Time.deltaTime;
            WeaponMeter();
            // The weapon stops but weaponInstance is kept, so releasing the button later still
            // runs the clean-up in Update.
            if (ammoCount <= 0)
            {
                weaponActivated = false;
                FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                weaponInstance.EndConstant();
            }
        }

        /// <summary>
        /// Fires ammunition from a specified shooting point with a random spread applied.
        /// </summary>
        /// <param name="shootPoint">The transform of the shooting point from which the ammunition is fired.</param>
        private void FireFromPoint(Transform shootPoint)
        {
            // Adds a random roll about the Z axis to the barrel's aim for spread.
            Quaternion accuracyQuaternion = Quaternion.Euler(0, 0, Random.Range(-accuracy, accuracy));
            Quaternion finalRotation = shootPoint.rotation * accuracyQuaternion;
            var obj = Runner.Spawn(ammo, shootPoint.position, finalRotation, Object.InputAuthority);
            obj.gameObject.SetActive(true);
            NetworkAmmunition ammoInstance = obj.GetComponent<NetworkAmmunition>();
            // The ship's velocity is added to each projectile so shots fired on the move keep pace
            // with the ship.
            Vector3 playerVelocity = GetComponent<Rigidbody2D>().linearVelocity;
            if(ammoInstance != null)
            {
                ammoInstance.ResetState();
                ammoInstance.shooterActorId = shooterActorId;
                ammoInstance.explosionData.MaxDamage = mainDamage;
                if (turretType == TurretType.Sniper)
                {
                    // The speed is multiplied after ResetState, which matters if ResetState
                    // restores the base speed.
                    ammoInstance.speed *= sniperVelocityFactor;
                }
                // Vector3.up under finalRotation is the local forward direction, including the
                // spread.
                Vector3 shootPointDirection = finalRotation * Vector3.up;
                Vector2 adjustedVelocity = playerVelocity + shootPointDirection * ammoInstance.speed;

                ammoInstance.ammoSpeed = adjustedVelocity;

            }
            
        }

        /// <summary>
        /// Handles cleanup tasks when the object is disabled.
        /// </summary>
        private void OnDisable()
        {
            // Stops any running constant weapon and its sound so they don't outlive this
            // component.
            weaponActivated = false;

            if (weaponInstance != null)
            {
                FindFirstObjectByType<AudioManager>().StopEffect(weaponInstance.soundEffect);
                weaponInstance.EndConstant();
            }
        }
    }
}
