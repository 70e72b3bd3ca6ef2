/*
 * Sits beside a TMP_InputField. Selecting the field pops up the scene's VirtualKeyboard, and the
 * UI Cancel action, taken from this component's own DefaultInputActions instance, ends editing.
 * Cancel is listened to only while the component is enabled.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.EventSystems;

namespace OverThrust.Global
{
    internal class InputFieldActions : MonoBehaviour, ISelectHandler
    {
        private DefaultInputActions actions;

        private InputAction cancelAction;


        private TMP_InputField inputField;

        private void Awake()
        {
            actions = new DefaultInputActions();
            cancelAction = actions.UI.Cancel;
            cancelAction.performed += OnCancelPerformed;
            
            // GetComponent means the input field must be on this same GameObject.
            inputField = GetComponent<TMP_InputField>();
            
        }
        private void OnEnable()
        {
            cancelAction.Enable();
        }
        private void OnDisable()
        {
            cancelAction.Disable();
        }

        private void OnDestroy()
        {
            // Removes the handler added in Awake and frees this object's own action set.
            cancelAction.performed -= OnCancelPerformed;
            actions.Dispose();
        }

        public void OnSelect(BaseEventData eventData)
        {
            // The keyboard is looked up again on every select.
            FindFirstObjectByType<VirtualKeyboard>().PopUp();
        }

        private void OnCancelPerformed(InputAction.CallbackContext context)
        {
            inputField.DeactivateInputField();
        }
    }
}
