/*
 * Keeps one persistent object that records which input device last performed an action in the UI
 * or player action sets, and other code reads it through GetLastUsedDevice. The first instance
 * claims the static instance and survives scene loads, while later copies destroy themselves.
 * Adding handlers and enabling the actions are tied to OnEnable, and OnDisable reverses them.
 */
using OverThrust.Local;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OverThrust.Global
{
    public class InputTracker : MonoBehaviour
    {
        public static InputTracker instance;
        private DefaultInputActions uiInput;
        private PlayerControls playerControls;
        private InputDevice lastUsedDevice;
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                // Destroy takes effect at the end of the frame, so a duplicate's OnEnable and
                // OnDisable still run. Returning before the action sets are created leaves uiInput
                // null, which is why those methods check it.
                Destroy(gameObject);
                return;
            }

            uiInput = new DefaultInputActions();
            playerControls = new PlayerControls();
        }

        private void SubscribeToActions(DefaultInputActions inputClass)
        {
            foreach (InputAction action in inputClass)
            {
                action.performed += OnActionPerformed;
            }
        }
        private void SubscribeToActions(PlayerControls inputClass)
        {
            foreach (InputAction action in inputClass)
            {
                action.performed += OnActionPerformed;
            }
        }

        private void OnActionPerformed(InputAction.CallbackContext context)
        {
            // Only performed callbacks update this, so the value stays null until the first action
            // completes.
            lastUsedDevice = context.control.device;
        }

        private void OnEnable()
        {
            if (uiInput == null) return;
            // Every action in both sets reports here, so input from any bound device updates the
            // last device; OnDisable removes the handlers, so each enable adds them again.
            SubscribeToActions(uiInput);
            SubscribeToActions(playerControls);
            uiInput.Enable();
            playerControls.Enable();
        }

        private void OnDisable()
        {
            if (uiInput == null) return;
            // Disables the actions before removing the handlers.
            uiInput.Disable();
            playerControls.Disable();
            UnsubscribeFromActions(uiInput);
            UnsubscribeFromActions(playerControls);
        }

        private void UnsubscribeFromActions(DefaultInputActions inputClass)
        {
            foreach (InputAction action in inputClass)
            {
                action.performed -= OnActionPerformed;
            }
        }

        private void UnsubscribeFromActions(PlayerControls inputClass)
        {
            foreach (InputAction action in inputClass)
            {
                action.performed -= OnActionPerformed;
            }
        }

        public InputDevice GetLastUsedDevice()
        {
            // Returns null when no action has been performed yet.
            return lastUsedDevice;
        }
    }
}
