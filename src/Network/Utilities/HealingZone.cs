using System.Collections;
using System.Collections.Generic;
using Fusion;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using OverThrust.Global;
using OverThrust.Network.Player;
using OverThrust.Network.Weapons;

namespace OverThrust.Network.Utilities
{
    /// <summary>
    /// Zone that heals and reloads any body inside it and, for the local player, shows a HUD to
    /// scroll through weapons. Lights and particles react to local entries only.
    /// </summary>
    public class HealingZone : NetworkBehaviour
    {
        // External Components
        [SerializeField] private UnityEngine.Rendering.Universal.Light2D light2D;
        [SerializeField] private ParticleSystem particles;
        
        // Properties
        [SerializeField] private float maxIntensity = 1f;
        [SerializeField] private float pulseSpeed = 1f;
        [SerializeField] private float transitionDuration = 0.2f;
        /// <summary>
        /// Counts only input-authority players, since remote players are filtered out on entry and
        /// exit.
        /// </summary>
        private int playersInZone = 0;
        
        // Weapon properties
        [SerializeField] private GameObject[] weapons;
        private Dictionary<NetworkWeaponsLogic, int> playerWeaponIndex;
        private NetworkWeaponsLogic currentPlayer;
        private bool canChangeWeapon;
        private PlayerControls inputActions;
        private InputAction changeWeaponAction;
        [SerializeField] private Transform visualHolder;
        private Image[] weaponImages;
        [SerializeField] private GameObject weaponSelectHud;
        
        // Recharge properties
        public float healingRate = 5f;
        public float ammoRechargeRate = 0.25f;

        // Sets up the initial display for the weapons the player can receive on contact
        private void Start()
        {
            currentPlayer = null;
            playerWeaponIndex = new Dictionary<NetworkWeaponsLogic, int>();
            // The HUD is briefly activated so images can be built and laid out, then hidden until
            // a player enters.
            weaponSelectHud.SetActive(true);
            InitializeWeaponVisuals();
            weaponSelectHud.SetActive(false);
        }
        
        // Fixes instances of the canvas rotation whenever children of the healing zone rotate
        private void Update()
        {
            weaponSelectHud.transform.rotation = Quaternion.identity;
            // Makes sure CycleWeapon finds an index even when the player's weapon is not in the
            // zone's list.
            if (currentPlayer != null && !playerWeaponIndex.ContainsKey(currentPlayer))
            {
                playerWeaponIndex[currentPlayer] = 0;
            }
        }
        
        // Initializes and maps the weapon controls when the object is first created.
        private void Awake()
        {
            inputActions = new PlayerControls();
            changeWeaponAction = inputActions.Network.ChangeWeapon;
            changeWeaponAction.performed += OnChangeWeapon;
        }

        // Enables the player input maps when it's about to become active.
        private new void OnEnable()
        {
            base.OnEnable();
            // Null-conditional because OnEnable may come before Awake's allocation in some
            // lifecycle orders.
            inputActions?.Network.Enable();
        }

        // Disables the player input maps after it's no longer active.
        private new void OnDisable()
        {
            base.OnDisable();
            inputActions?.Network.Disable();
        }

        // Cleans up any necessary components after the healing zone has been destroyed.
        private new void OnDestroy()
        {
            base.OnDestroy();
            if (changeWeaponAction != null)
                changeWeaponAction.performed -= OnChangeWeapon;
            inputActions?.Dispose();
        }

        // Cycles between the weapons a player can obtain in the healing zone.
        private void OnChangeWeapon(InputAction.CallbackContext context)
        {
            // Also guards against currentPlayer being null, since it is set together with this
            // flag.
            if (!canChangeWeapon) return; // Check if the player is in a HealingZone
            
            float scrollValue = context.ReadValue<float>();

            // Cancel out their active weapon
            NetworkWeaponsLogic nwl = currentPlayer.GetComponent<NetworkWeaponsLogic>();
            if (nwl.weaponInstance != null)
            {
                NetworkSpecialWeapon activeWeapon = nwl.weaponInstance;
                // The current weapon is shut down first so its looping sound stops before it is
                // replaced.
                nwl.weaponActivated = false;
                if (activeWeapon.isActiveAndEnabled)
                    activeWeapon.EndConstant();
            }

            // Change their current active weapon
            if (scrollValue > 0) 
            {
                CycleWeapon(currentPlayer, 1); 
            }
            else if (scrollValue < 0) 
            {
                CycleWeapon(currentPlayer, -1);             
            }
        }

        // Recalculates the light-square animation every interval between physics checks
        private void FixedUpdate()
        {
            // Maps the sine from [-1,1] to [0,1], so intensity pulses between 0 and maxIntensity.
            float sinVal = 0.5f * (Mathf.Sin(Time.fixedTime * pulseSpeed) + 1f);
            light2D.intensity = sinVal * maxIntensity;
        }

        // Checks for players and projectiles to handle the healing or weapon recharge events
        private void OnTriggerEnter2D(Collider2D other)
        {
            NetworkMovementLogic nml = other.GetComponent<NetworkMovementLogic>();
            NetworkWeaponsLogic nwl = other.GetComponent<NetworkWeaponsLogic>();
            if (nml != null && nml.Object.HasInputAuthority)
            {
                // Let player cycle the weapons of the Hut
                currentPlayer = nwl;
                canChangeWeapon = true;
                weaponSelectHud.SetActive(true);
                
                SynchronizeWeaponVisuals(nwl);
                playersInZone++;
                
                // Activate and rotate animation if the player is the only one in the zone
                if (playersInZone == 1 && light2D.color != Color.green)
                {
                    particles.Play();
                    float rotationDegree = 5f;
                    nml.StartRotationCoroutine(rotationDegree);
                    // Stops any running fade so two colour coroutines do not fight.
                    StopAllCoroutines();
                    StartCoroutine(ChangeColor(Color.green));
                }
            }
        }
        
        // Constantly checks if players and weapons need healing or recharging
        private void OnTriggerStay2D(Collider2D other)
        {
            // Heal the player if they enter this zone
            NetworkPlayerHealthLogic plc = other.GetComponent<NetworkPlayerHealthLogic>();
            NetworkWeaponsLogic nwl = other.GetComponent<NetworkWeaponsLogic>();
            if (plc != null)
            {
                // Scaled by frame time, so the rates are per second: 5 health and 0.25 ammo each
                // second by default.
                plc.Heal(healingRate * Time.deltaTime);
            }
            
            // Recharge their ammo
            if (nwl != null)
            {
                nwl.RechargeAmmo(ammoRechargeRate * Time.deltaTime); 
            }
        }

        // Checks when a player leaves the zone to stop healing and corresponding animations
        private void OnTriggerExit2D(Collider2D other)
        {
            NetworkMovementLogic nml = other.GetComponent<NetworkMovementLogic>();
            if (nml != null && nml.Object.HasInputAuthority) 
            {
                weaponSelectHud.SetActive(false);
                
                // Reset player's weapon-cycling ability
                currentPlayer = null;
                canChangeWeapon = false;
                
                // Can drop below zero if a local exit arrives without its matching entry.
                playersInZone--;
                
                // Deactivate and unrotate animation if the last player left
                if (playersInZone == 0)
                {
                    particles.Stop();
                    
                    if (nml.RotateTowardsUpCoroutine != null)
                        nml.StopCoroutine(nml.RotateTowardsUpCoroutine);
                        
                    StopAllCoroutines();
                  
                    // StartCoroutine fails on an inactive object, so the fade back is skipped
                    // while disabled.
                    if (!gameObject.activeSelf)
                    {
                        return;
                    }
                    StartCoroutine(ChangeColor(Color.white));
                }
            }
        }
        
        // Sets the player's corresponding weapon on the image holder to be their active weapon
        private void SynchronizeWeaponVisuals(NetworkWeaponsLogic player)
        {
            GameObject playerWeapon = player.specialWeaponPrefab;
            for(int i = 0; i < weapons.Length; i++)
            {
                if(weapons[i] == playerWeapon)
                {
                    // If the weapon is absent from the list, nothing is recorded here and Update
                    // falls back to index 0.
                    playerWeaponIndex[player] = i;
                    UpdateVisualsForSelectedWeapon(i);
                    break;
                }
            }
        }
        
        // Sets up the stored weapons as items on the image holder
        private void InitializeWeaponVisuals()
        {
            weaponImages = new Image[weapons.Length];
            for (int i = 0; i < weapons.Length; i++)
            {
                GameObject weapon = weapons[i];
                Image weaponImage = new GameObject(weapon.name + "_Image").AddComponent<Image>();
                weaponImage.sprite = weapon.GetComponent<NetworkSpecialWeapon>().weaponImage; 
                weaponImage.color = Color.red; 
                weaponImage.transform.SetParent(visualHolder, false);
                weaponImages[i] = weaponImage;
            }
            // Forces the layout now so the images are placed before the HUD is hidden again.
            LayoutRebuilder.ForceRebuildLayoutImmediate(visualHolder.GetComponent<RectTransform>());
        }
        
        // Sets the image of the active weapon to highlighted
        private void UpdateVisualsForSelectedWeapon(int selectedWeaponIndex)
        {
            for (int i = 0; i < weaponImages.Length; i++)
            {
                weaponImages[i].color = (i == selectedWeaponIndex) ? Color.white : Color.red;
            }
        }
        
        // Sets the active weapon to the next one in the image holder based on direction (+1/-1)
        void CycleWeapon(NetworkWeaponsLogic player, int direction)
        {
            // Update the index for the player
            int currentIndex = playerWeaponIndex[player];
            // Adding Length keeps the index non-negative: from 0 going -1 with 3 weapons gives
            // (0-1+3)%3 = 2.
            currentIndex = (currentIndex + direction + weapons.Length) % weapons.Length;
            playerWeaponIndex[player] = currentIndex;

            // Update the player's weapon
            GameObject currentWeapon = weapons[currentIndex];
            UpdateVisualsForSelectedWeapon(playerWeaponIndex[player]);
            player.GetComponent<NetworkWeaponsLogic>().specialWeaponPrefab = currentWeapon;
            player.GetComponent<NetworkWeaponsLogic>().InitializeWeapon();
        }
        
        // Changes the cover of the hut to the desired colour
        private IEnumerator ChangeColor(Color targetColor)
        {
            float time = 0f;
            Color startColor = light2D.color;
            while (time < transitionDuration)
            {
                // With transitionDuration at 0 the loop is skipped and the colour is set at once.
                light2D.color = Color.Lerp(startColor, targetColor, time / transitionDuration);
                time += Time.deltaTime;
                yield return null;
            }
            light2D.color = targetColor;
        }
    }
}
