/*
 * Moves a Rigidbody2D ship from local input and mirrors its engine flames across the network. Only
 * the instance with input authority builds the input bindings. Their callbacks set thrust and turn
 * and send flame RPCs to every instance. Update samples the ship's speed and a falling flag, and
 * FixedUpdate reads them to push the ship along its up axis, cap its speed and turn it. Separate
 * helpers push the ship from explosions and swing it back to upright.
 */
using System.Collections;
using Fusion;
using OverThrust.Global;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OverThrust.Network.Player
{
    public class NetworkMovementLogic : NetworkBehaviour
    {
        [Header("General settings")] [HideInInspector]
        public Rigidbody2D rb2d;


        private NetworkPlayerLogic playerLogic;
        private PlayerInput playerInput;
        private PlayerControls playerControls;

        [Header("Movement settings")] public float maxSpeed;
        public float rotateSpeed;
        public float acceleration;
        /// <summary>
        /// Multiplied by maxSpeed once in Start to give maxFallVelocity, so changing maxSpeed later
        /// does not move that cap.
        /// </summary>
        [SerializeField] private float fallFactor;
        private float maxFallVelocity;

        /// <summary>
        /// Force applied along the ship's up axis each physics step; acceleration times the thrust
        /// input, or 0 once released.
        /// </summary>
        [HideInInspector] public float thrust;
        /// <summary>
        /// Degrees added to the z rotation each physics step; signed, and 0 when no turn is held.
        /// </summary>
        [HideInInspector] public float turn;
        private float currentVelocity;
        private bool isFalling;
        
        /// <summary>
        /// Kept on every instance by the flame RPCs, so a repeated activate only rescales the
        /// flames and a repeated deactivate does nothing.
        /// </summary>
        private bool isThrusting;
        
        [TooltipAttribute("This affects outside forces that might affect ship, default = 1")]
        public float weightFactor = 1f;

        [Header("Visual settings")] [SerializeField]
        private ParticleSystem[] backFlames;

        private float inputValue;

        /// <summary>
        /// Handle of the running upright rotation, kept so a new one can stop it first.
        /// </summary>
        public Coroutine RotateTowardsUpCoroutine;

        private void Start()
        {
            rb2d = GetComponent<Rigidbody2D>();
            maxFallVelocity = maxSpeed * fallFactor;
            // Only the ship this machine controls reads the local keys.
            if (Object.HasInputAuthority)
            {
                InitializeControls();
            }
        }

        /// <summary>
        /// Binding the same handlers twice would make each press fire twice, so this runs once per
        /// ship, from Start on the input authority.
        /// </summary>
        public void InitializeControls()
        {
            playerControls = new PlayerControls();

            playerControls.Network.Thrust.performed += OnThrustPerformed;
            playerControls.Network.Thrust.canceled += OnThrustCanceled;

            playerControls.Network.Horizontal.performed += OnHorizontalPerformed;
            playerControls.Network.Horizontal.canceled += OnHorizontalCanceled;
            playerControls.Enable();
        }

        /// <summary>
        /// Callers must run this before the ship is destroyed; the null check covers instances that
        /// never built controls because they lacked input authority.
        /// </summary>
        public void CleanupBeforeDestruction()
        {
            if (playerControls != null)
            {
                playerControls.Network.Thrust.performed -= OnThrustPerformed;
                playerControls.Network.Thrust.canceled -= OnThrustCanceled;
                playerControls.Network.Horizontal.performed -= OnHorizontalPerformed;
                playerControls.Network.Horizontal.canceled -= OnHorizontalCanceled;
                
                playerControls.Disable();
                playerControls.Dispose();
            }
        }

        private void OnThrustPerformed(InputAction.CallbackContext context)
        {
            float thrustInputValue = context.ReadValue<float>();
            inputValue = thrustInputValue;
            thrust = acceleration * thrustInputValue;

            // Gravity is switched off while thrusting and set back to exactly 1 on release, so any
            // other gravityScale set elsewhere is overwritten.
            rb2d.gravityScale = 0;
            RPC_ActivateBackFlame(inputValue);
        }

        private void OnThrustCanceled(InputAction.CallbackContext context)
        {
            thrust = 0f;
            rb2d.gravityScale = 1;
            RPC_DeactivateBackFlame();
        }

        private void OnHorizontalPerformed(InputAction.CallbackContext context)
        {
            // Negated so a positive axis value turns the ship clockwise: with rotateSpeed 3 and
            // input 1, turn is -3 degrees per physics step.
            turn = -context.ReadValue<float>() * rotateSpeed;
        }

        private void OnHorizontalCanceled(InputAction.CallbackContext context)
        {
            turn = 0f;
        }

        [Rpc(RpcSources.InputAuthority, RpcTargets.All)]
        private void RPC_ActivateBackFlame(float input)
        {
            if (!isThrusting)
            {
                foreach (ParticleSystem fire in backFlames)
                {
                    fire.Play();
                    // Flames scale with input strength, so a half-pressed input of 0.5 gives
                    // half-size flames.
                    fire.transform.localScale = new Vector3(input, input, input);
                }

                isThrusting = true;
            }
            else
            {
                foreach (ParticleSystem fire in backFlames)
                {
                    fire.transform.localScale = new Vector3(input, input, input);
                }
            }
        }

        [Rpc(RpcSources.InputAuthority, RpcTargets.All)]
        private void RPC_DeactivateBackFlame()
        {
            if (isThrusting)
            {
                foreach (ParticleSystem fire in backFlames)
                {
                    fire.Stop();
                    fire.transform.localScale = Vector3.zero;
                }

                isThrusting = false;
            }
        }

        // Sent by the machine whose blast pushes this ship, so any machine may send it.
        [Rpc(RpcSources.All, RpcTargets.All)]
        public void RPC_ApplyExplosionForce(Vector2 forceDirection, float forceMagnitude)
        {
            if (rb2d != null)
            {
                // weightFactor scales the push, so a value of 2 doubles how hard a blast throws
                // the ship.
                rb2d.AddForce(forceDirection * forceMagnitude * weightFactor);
            }
        }

        private void Update()
        {
            if (Object.HasInputAuthority)
            {
                currentVelocity = rb2d.linearVelocity.magnitude;
                // Counts as falling only when moving downward while thrust is held.
                if (rb2d.linearVelocity.y < 0 && thrust > 0)
                {
                    isFalling = true;
                }
                else
                {
                    isFalling = false;
                }
            }
        }

        private void FixedUpdate()
        {
            if (Object.HasInputAuthority)
            {
                rb2d.AddForce(transform.up * thrust);

                // Above maxSpeed and not falling, speed is pulled only a quarter of the way back
                // to the cap each step: at maxSpeed 10 and speed 14 the result is 13, so the ship
                // slows smoothly. In every other case the velocity is clamped hard to
                // maxFallVelocity.
                if (!isFalling && currentVelocity > maxSpeed)
                {
                    rb2d.linearVelocity = Vector3.Lerp(Vector2.ClampMagnitude(rb2d.linearVelocity, maxSpeed),
                        rb2d.linearVelocity, 0.75f);
                }
                else
                {
                    rb2d.linearVelocity = Vector3.ClampMagnitude(rb2d.linearVelocity, maxFallVelocity);
                }

                transform.Rotate(0f, 0f, turn);
            }
        }

        public IEnumerator RotateTowardsUp(float rotationSpeed)
        {
            // Rotation with no z angle, so the ship's up axis points at world up.
            Quaternion targetRotation = Quaternion.LookRotation(Vector3.forward, Vector2.up);

            while (Quaternion.Angle(transform.rotation, targetRotation) > 0.1f)
            {
                // Each frame covers rotationSpeed times deltaTime of the remaining angle, so the
                // turn slows near the end; the loop stops within 0.1 degree and then snaps.
                transform.rotation =
                    Quaternion.Slerp(transform.rotation, targetRotation, rotationSpeed * Time.deltaTime);
                yield return null;
            }

            transform.rotation = targetRotation;
        }

        public void StartRotationCoroutine(float rotationSpeed)
        {
            // Stopping the old run first keeps two coroutines from pulling the rotation at once.
            if (RotateTowardsUpCoroutine != null)
            {
                StopCoroutine(RotateTowardsUpCoroutine);
            }

            RotateTowardsUpCoroutine = StartCoroutine(RotateTowardsUp(rotationSpeed));
        }
    }
}
