/*
 * Reads one player's thrust and turn input from a per-player action map and turns it into force
 * and rotation on a 2D rigidbody, while driving the exhaust flame particles. InitializeControls
 * must run before any input arrives: it binds four callbacks that set thrust, turn and gravity
 * scale, and CleanupBeforeDestruction unbinds them and disposes the controls. Update samples speed
 * and a falling flag, and FixedUpdate uses them to pick between a soft cap at maxSpeed and a hard
 * clamp at maxFallVelocity. The thrust callbacks and the pulse coroutine share the flame scales
 * and the isThrusting flag.
 */
using System.Collections;
using System.Collections.Generic;
using OverThrust.Global;
using OverThrust.Local.Managers;
using OverThrust.Local.Utilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace OverThrust.Local.Player {
    public class MovementLogic : MonoBehaviour {
        [Header("General settings")] [HideInInspector]
        public Rigidbody2D rb2d;

        [HideInInspector] public PlayerLogic playerLogic;
        [Tooltip("This affects outside forces that might affect ship, default = 1")]
        public float weightFactor = 1f;

        [Header("Movement settings")] public float maxSpeed;
        public float rotateSpeed;
        public float acceleration;
        /// <summary>
        /// Multiplied by maxSpeed once in Start; for example maxSpeed 10 and fallFactor 1.5 give a
        /// hard cap of 15, and later changes to either have no effect.
        /// </summary>
        [SerializeField] private float fallFactor;
        private float maxFallVelocity;
        /// <summary>
        /// Set from acceleration times the analog input and zeroed on release; FixedUpdate applies
        /// it as a force, and Update reads it for the falling check.
        /// </summary>
        [HideInInspector] public float thrust;
        /// <summary>
        /// Degrees added around z on each physics step, with the input sign inverted.
        /// </summary>
        [HideInInspector] public float turn;
        private float currentVelocity;
        private bool isFalling;
        /// <summary>
        /// Makes Play run once per press and Stop once per release, and tells the pulse coroutine
        /// whether thrust now owns the flames.
        /// </summary>
        private bool isThrusting;
        private bool healingZoneRotationLock;
        [SerializeField] private float healingZoneLockTurnSpeed = 8f;
        [SerializeField] private float healingZoneLockTolerance = 1.5f;

        [Header("Visual settings")] [SerializeField]
        private ParticleSystem[] backFlames;
        /// <summary>
        /// Scales recorded in Start, used by a pulse when a flame's saved height is zero because
        /// StopBackFlames hid it; all three arrays stay null when there are no flames.
        /// </summary>
        private Vector3[] backFlameBaseScales;
        private Vector3[] backFlamePulseRestoreScales;
        private bool[] backFlamePulseWasPlaying;
        private Coroutine backFlamePulseCoroutine;
        
        
        
        private float inputValue;

        private GameController gameController;

        private PlayerControls playerControls;
        private PlayerInput playerInput;
        private string controlScheme;
        
        #region Function Section
        
        /// <summary>
        /// Replaces any earlier controls with a fresh set and selects map "Player{n}" with n =
        /// playerIndex + 1; for index 0 it binds ThrustKeyboard1 and HorizontalKeyboard1 unless the
        /// scheme is Gamepad1. An explicit scheme argument wins over PlayerInput's current one.
        /// </summary>
        public void InitializeControls(int playerIndex, string _controlScheme = "") {

            playerLogic = GetComponent<PlayerLogic>();
            playerInput = GetComponent<PlayerInput>();
            playerInput.enabled = true;

            playerControls?.Dispose();
            playerControls = new PlayerControls();
            playerControls.Enable();

            string actionMapBase = $"Player{playerIndex + 1}";
            
            if (!string.IsNullOrEmpty(_controlScheme))
            {
                controlScheme = _controlScheme;
            }
            else
            {
                controlScheme = playerInput.currentControlScheme;
            }
            string thrustActionBase = $"ThrustKeyboard{playerIndex + 1}";
            string horizontalActionBase = $"HorizontalKeyboard{playerIndex + 1}";
            if (controlScheme == $"Gamepad{playerIndex + 1}")
            {
                thrustActionBase = $"ThrustGamepad{playerIndex + 1}";
                horizontalActionBase = $"HorizontalGamepad{playerIndex + 1}";
            }
            playerControls.asset.FindActionMap(actionMapBase).FindAction(thrustActionBase).performed += OnThrustPerformed;
            playerControls.asset.FindActionMap(actionMapBase).FindAction(thrustActionBase).canceled += OnThrustCanceled;
            playerControls.asset.FindActionMap(actionMapBase).FindAction(horizontalActionBase).performed += OnHorizontalPerformed;
            playerControls.asset.FindActionMap(actionMapBase).FindAction(horizontalActionBase).canceled += OnHorizontalCanceled;

            // Limits the actions to this player's first paired device so another player's device
            // cannot drive this map, which needs PlayerInput to have at least one device.
            playerControls.devices = new ReadOnlyArray<InputDevice>(new InputDevice[] { playerInput.devices[0] });
            playerControls.asset.FindActionMap(actionMapBase, true).Enable();
     
        }

        /// <summary>
        /// Zeroes movement and hides the flames, then rebuilds the map and action names the same
        /// way as InitializeControls, taking the scheme from PlayerInput.
        /// </summary>
        public void CleanupBeforeDestruction(int playerIndex)
        {
            // Reset movement values
            thrust = 0f;
            rb2d.gravityScale = 1f;
            StopBackFlames();
            turn = 0f;

            string actionMapBase = $"Player{playerLogic.playerIndex + 1}";
            controlScheme = playerInput.currentControlScheme;
            string thrustActionBase = $"ThrustKeyboard{playerIndex + 1}";
            string horizontalActionBase = $"HorizontalKeyboard{playerIndex + 1}";
            if (controlScheme == $"Gamepad{playerIndex + 1}")
            {
                thrustActionBase = $"ThrustGamepad{playerIndex + 1}";
                horizontalActionBase = $"HorizontalGamepad{playerIndex + 1}";
            }
            playerInput.DeactivateInput();

            // Clean up all input actions
            playerControls.asset.FindActionMap(actionMapBase).FindAction(thrustActionBase).Dispose();
            playerControls.asset.FindActionMap(actionMapBase).FindAction(horizontalActionBase).Dispose();
            playerControls.asset.FindActionMap(actionMapBase).FindAction(thrustActionBase).performed -= OnThrustPerformed;
            playerControls.asset.FindActionMap(actionMapBase).FindAction(thrustActionBase).canceled -= OnThrustCanceled;
            playerControls.asset.FindActionMap(actionMapBase).FindAction(horizontalActionBase).performed -= OnHorizontalPerformed;
            playerControls.asset.FindActionMap(actionMapBase).FindAction(horizontalActionBase).canceled -= OnHorizontalCanceled;

            // Disable all input
            playerControls.Disable();
            playerControls.Dispose();

        }

        #region Input Callbacks

        /// <summary>
        /// Both handlers are null-conditional because the controls exist only after
        /// InitializeControls.
        /// </summary>
        private void OnEnable()
        {
            playerControls?.Enable();
        }

        private void OnDisable()
        {
            playerControls?.Disable();
        }



        private void OnControlsChanged(PlayerInput pi)
        {
            
           
        }
        
        /// <summary>
        /// inputValue is stored before PlayBackFlames, which reads it for the flame size; for
        /// example acceleration 20 with the trigger at 0.5 pushes with force 10. Gravity is
        /// switched off while thrust is held.
        /// </summary>
        private void OnThrustPerformed(InputAction.CallbackContext context) {
            var thrustInputValue = context.ReadValue<float>();
            inputValue = thrustInputValue;
            thrust = acceleration * thrustInputValue;
            rb2d.gravityScale = 0;
            PlayBackFlames();
        }

        private void OnThrustCanceled(InputAction.CallbackContext context) {
            thrust = 0;
            // Gravity goes back to 1, not to whatever scale the body had before thrusting.
            rb2d.gravityScale = 1;
            StopBackFlames();
        }

        private void OnHorizontalPerformed(InputAction.CallbackContext context) {
            turn = -context.ReadValue<float>() * rotateSpeed;
        }

        private void OnHorizontalCanceled(InputAction.CallbackContext context) {
            turn = 0;
        }

        /// <summary>
        /// The first call of a press starts the particles, and later performed calls from a
        /// changing analog value only rescale them; the scale is uniform, so input 0.5 gives
        /// half-size flames.
        /// </summary>
        private void PlayBackFlames() {
            if (!isThrusting) {
                foreach (var flame in backFlames) {
                    flame.Play();
                    flame.transform.localScale = new Vector3(inputValue, inputValue, inputValue);
                }

                isThrusting = true;
            }
            else {
                foreach (var flame in backFlames) {
                    flame.transform.localScale = new Vector3(inputValue, inputValue, inputValue);
                }
            }
        }

        /// <summary>
        /// Keeps x and z but sets height to zero so the flame is hidden.
        /// </summary>
        private void StopBackFlames() {
            if (isThrusting) {
                foreach (var flame in backFlames) {
                    flame.Stop();
                    var currentScale = flame.transform.localScale;
                    flame.transform.localScale = new Vector3(currentScale.x, 0f, currentScale.z);
                }

                isThrusting = false;
            }
        }

        /// <summary>
        /// StartCoroutine runs the new coroutine up to its first yield before the assignment below,
        /// so inside it backFlamePulseCoroutine still holds the cut-short pulse, or null when none
        /// was running.
        /// </summary>
        public void PulseBackFlames(float scaleMultiplier, float duration)
        {
            if (backFlames == null || backFlames.Length == 0)
            {
                return;
            }

            if (backFlamePulseCoroutine != null)
            {
                StopCoroutine(backFlamePulseCoroutine);
            }

            backFlamePulseCoroutine = StartCoroutine(PulseBackFlamesCoroutine(scaleMultiplier, duration));
        }

        /// <summary>
        /// Enlarges each flame from its saved scale, waits duration seconds of scaled time, then
        /// restores the flames.
        /// </summary>
        private IEnumerator PulseBackFlamesCoroutine(float scaleMultiplier, float duration)
        {
            int flameCount = backFlames.Length;

            for (int i = 0; i < flameCount; i++)
            {
                var flame = backFlames[i];
                if (flame == null)
                {
                    continue;
                }

                // Each flame's playing state and scale are saved so it can be put back after the
                // pulse. Flames that were idle are stopped and hidden again. A pulse cut short by
                // this one has already saved them, from before it enlarged the flames.
                if (backFlamePulseCoroutine == null)
                {
                    backFlamePulseWasPlaying[i] = flame.isPlaying;
                    backFlamePulseRestoreScales[i] = flame.transform.localScale;
                }

                if (!flame.isPlaying)
                {
                    flame.Play();
                }

                var currentScale = backFlamePulseRestoreScales[i];
                // A near-zero saved height means the flame was hidden, so its cached base scale is
                // enlarged instead; base (1,1,1) with multiplier 2 gives (2,2,2).
                if (currentScale.y <= 0.0001f && backFlameBaseScales != null && i < backFlameBaseScales.Length)
                {
                    currentScale = backFlameBaseScales[i];
                }

                flame.transform.localScale = currentScale * scaleMultiplier;
            }

            yield return new WaitForSeconds(duration);

            for (int i = 0; i < flameCount; i++)
            {
                var flame = backFlames[i];
                if (flame == null)
                {
                    continue;
                }

                // Flames that were already playing get back their saved scale.
                if (backFlamePulseWasPlaying[i])
                {
                    flame.transform.localScale = backFlamePulseRestoreScales[i];
                }
                // Idle flames that thrust has started since keep the scale it gave them.
                else if (!isThrusting)
                {
                    flame.Stop();
                    var restoreScale = backFlamePulseRestoreScales[i];
                    flame.transform.localScale = new Vector3(restoreScale.x, 0f, restoreScale.z);
                }
            }

            // Clearing the handle makes the next pulse save fresh state.
            backFlamePulseCoroutine = null;
        }

        #endregion

        // Start is called before the first frame update
        void Start() {
            gameController = FindFirstObjectByType<GameController>();
            rb2d = GetComponent<Rigidbody2D>();
            // Computed once here, so fallFactor and maxSpeed must be set before Start.
            maxFallVelocity = maxSpeed * fallFactor;
            CacheBackFlameScales();
        }

        /// <summary>
        /// Records each flame's scale as of Start; null entries leave a zero vector in the array.
        /// </summary>
        private void CacheBackFlameScales()
        {
            if (backFlames == null || backFlames.Length == 0)
            {
                return;
            }

            int flameCount = backFlames.Length;
            backFlameBaseScales = new Vector3[flameCount];
            backFlamePulseRestoreScales = new Vector3[flameCount];
            backFlamePulseWasPlaying = new bool[flameCount];

            for (int i = 0; i < flameCount; i++)
            {
                var flame = backFlames[i];
                if (flame == null)
                {
                    continue;
                }

                backFlameBaseScales[i] = flame.transform.localScale;
            }
        }


        /// <summary>
        /// Does nothing until Start has assigned rb2d; direction (1,0), magnitude 100 and
        /// weightFactor 0.5 give a force of 50.
        /// </summary>
        public void ApplyExplosionForce(Vector2 forceDirection, float forceMagnitude) {
            if (rb2d != null) {
                rb2d.AddForce(forceDirection * forceMagnitude * weightFactor);
            }
        }


        // Update is called once per frame
        void Update() {
            currentVelocity = rb2d.linearVelocity.magnitude;
            // Falling means moving downward while thrust is held; without thrust the ship is not
            // treated as falling.
            if (rb2d.linearVelocity.y < 0 && thrust > 0) {
                isFalling = true;
            }
        
            else {
                isFalling = false;
            }
        
        }

        /// <summary>
        /// Runs the rotation lock, then the thrust force along the ship's up, then the speed limit,
        /// then the turn.
        /// </summary>
        private void FixedUpdate() {
            
            HealingZone.ApplyRotationLock(healingZoneRotationLock, rb2d, transform, healingZoneLockTurnSpeed, healingZoneLockTolerance);

            rb2d.AddForce(transform.up * thrust);
            
            
            if (!isFalling && currentVelocity > maxSpeed) {
                // Lerp at 0.75 keeps a quarter of the clamped velocity plus three quarters of the
                // current one; at maxSpeed 10 and speed 14 the result is 13, so overspeed decays
                // over several steps instead of stopping at once.
                rb2d.linearVelocity = Vector3.Lerp(Vector2.ClampMagnitude(rb2d.linearVelocity, maxSpeed), rb2d.linearVelocity, 0.75f);   
            }
            else {
                // When falling, or at or below maxSpeed, the velocity is clamped outright to
                // maxFallVelocity.
                rb2d.linearVelocity = Vector3.ClampMagnitude(rb2d.linearVelocity, maxFallVelocity);
            }
            
            
        
            // Applied once per physics step, so the turn rate follows the fixed timestep; turn 3
            // at 50 steps per second is 150 degrees per second.
            transform.Rotate(new Vector3(0, 0, turn));
        }

        /// <summary>
        /// The flag is passed to HealingZone.ApplyRotationLock on every FixedUpdate.
        /// </summary>
        public void SetHealingZoneRotationLock(bool isLocked)
        {
            healingZoneRotationLock = isLocked;
        }
        
       
       

    
        

        #endregion

    }
}
