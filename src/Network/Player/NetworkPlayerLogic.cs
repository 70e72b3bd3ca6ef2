/*
 * Sets up the locally controlled ship when it starts and keeps its on-screen HUD level. Start
 * caches the sibling components. If this client has input authority, Start also restores full
 * health, stops and levels the rigidbody, zeroes turn and thrust, loads the special weapon's
 * settings and points the scene's Cinemachine camera at the ship. ResetState repeats the physics
 * part of that reset for any copy. ResetCamera and RemoveCamera attach the shared camera to the
 * ship or detach it.
 */
using Unity.Cinemachine;
using Fusion;
using TMPro;
using UnityEngine;

namespace OverThrust.Network.Player
{
    public class NetworkPlayerLogic : NetworkBehaviour
    {
        // Properties for player's ship name and description
        [Header("Ship name settings")]
        public string shipName;
        [TextArea]
        public string description;

        private NetworkWeaponsLogic specialWeapon;
        /// <summary>
        /// Found in the scene rather than on this object, so it is shared by every player and only
        /// the input-authority copy retargets it.
        /// </summary>
        private CinemachineCamera playerCamera;
        [SerializeField] private Canvas hud;

        [SerializeField] public TMP_Text playerNameText;
        private NetworkPlayerHealthLogic healthLogic;
        private NetworkMovementLogic movementLogic;
        Rigidbody2D rb2d;


        /// <summary>
        /// Initializes the player's state and properties at the start of the game, including position, components, and camera.
        /// </summary>
        void Start()
        {
            
            rb2d = GetComponent<Rigidbody2D>();
            specialWeapon = GetComponent<NetworkWeaponsLogic>();
            movementLogic = GetComponent<NetworkMovementLogic>();
            healthLogic = GetComponent<NetworkPlayerHealthLogic>();
            playerCamera = FindFirstObjectByType<CinemachineCamera>();


            // Other clients' copies of this ship skip the reset and leave the shared camera alone.
            if (Object.HasInputAuthority)
            {
                healthLogic.isAlive = true;
                healthLogic.health = healthLogic.maxHealth;
                rb2d.gravityScale = 1;
                rb2d.linearVelocity = Vector2.zero;
                rb2d.angularVelocity = 0f;
                rb2d.rotation = 0f;
                rb2d.bodyType = RigidbodyType2D.Dynamic;
                movementLogic.turn = 0;
                movementLogic.thrust = 0;
                transform.rotation = Quaternion.identity;
                specialWeapon.InitializeWeapon();
                healthLogic.UpdatePlayerHealthProperty(healthLogic.health);
                playerCamera.enabled = true;
                playerCamera.Follow = transform;
                playerCamera.LookAt = transform;
                
            }

        }

        /// <summary>
        /// Fetches its own components, so it works even if Start has not run; health and weapon are
        /// left untouched.
        /// </summary>
        public void ResetState()
        {
            rb2d = GetComponent<Rigidbody2D>();
            movementLogic = GetComponent<NetworkMovementLogic>();
            rb2d.gravityScale = 1f;
            rb2d.linearVelocity = Vector2.zero;
            rb2d.angularVelocity = 0f;
            rb2d.rotation = 0f;
            rb2d.bodyType = RigidbodyType2D.Dynamic;
            movementLogic.turn = 0f;
            movementLogic.thrust = 0f;
            transform.rotation = Quaternion.identity;
        }

        public void ResetCamera()
        {
            if (Object.HasInputAuthority)
            {
                playerCamera = FindFirstObjectByType<CinemachineCamera>();
                playerCamera.enabled = true;
                playerCamera.Follow = transform;
                playerCamera.LookAt = transform;
            }
        }

        /// <summary>
        /// Keeps the camera enabled but clears its targets, so it stops tracking and stays where it
        /// is.
        /// </summary>
        public void RemoveCamera()
        {
            if (Object.HasInputAuthority)
            {
                playerCamera = FindFirstObjectByType<CinemachineCamera>();
                playerCamera.enabled = true;
                playerCamera.Follow = null;
                playerCamera.LookAt = null;
            }
        }
        /// <summary>
        /// Reset in both the physics step and after Update, so the HUD stays level while the ship
        /// rotates.
        /// </summary>
        private void FixedUpdate()
        {


            hud.transform.rotation = Quaternion.identity;
        }
        private void LateUpdate()
        {
            hud.transform.rotation = Quaternion.identity;
        }
    }
}
