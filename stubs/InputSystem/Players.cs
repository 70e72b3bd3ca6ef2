// Stand-in for the engine's input system package: PlayerInput, PlayerInputManager and the package's own UI actions (DefaultInputActions).
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        [SerializeField] private InputActionAsset m_Actions;
        private InputDevice[] pairedDevices = new InputDevice[0];

        public InputActionAsset actions
        {
            get => m_Actions;
            set => m_Actions = value;
        }

        public string currentControlScheme { get; private set; }
        public ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(pairedDevices);
        public Camera camera { get; set; }

        public void DeactivateInput() => m_Actions?.Disable();

        internal void Pair(string controlScheme, InputDevice device)
        {
            currentControlScheme = controlScheme;
            pairedDevices = device != null ? new[] { device } : new InputDevice[0];
        }
    }

    public class PlayerInputManager : MonoBehaviour
    {
        public GameObject playerPrefab;

        // Spawns playerPrefab and pairs the given device and control scheme with its PlayerInput.
        public PlayerInput JoinPlayer(int playerIndex = -1, int splitScreenIndex = -1, string controlScheme = null, InputDevice pairWithDevice = null)
        {
            // playerIndex and splitScreenIndex are ignored here; the package's JoinPlayer assigns
            // both to the new player.
            var playerInput = Instantiate(playerPrefab).GetComponent<PlayerInput>();
            playerInput.Pair(controlScheme, pairWithDevice);
            return playerInput;
        }
    }

    // The package's default UI actions; the game uses the UI map's Cancel.
    public class DefaultInputActions : IEnumerable<InputAction>
    {
        public DefaultInputActions()
        {
            asset = new InputActionAsset();
            // Only the UI map's Cancel exists here; the package's asset also has a Player map and
            // the other UI actions.
            var ui = asset.AddActionMap("UI");
            var cancel = ui.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape");
            cancel.AddBinding("<Gamepad>/buttonEast");
            UI = new UIActions(ui);
        }

        public InputActionAsset asset { get; }
        public UIActions UI { get; }

        public void Enable() => asset.Enable();
        public void Disable() => asset.Disable();
        /// <summary>
        /// Dispose only disables the asset here; the package's generated Dispose destroys it.
        /// </summary>
        public void Dispose() => asset.Disable();

        public IEnumerator<InputAction> GetEnumerator() => asset.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public class UIActions
        {
            private readonly InputActionMap map;

            internal UIActions(InputActionMap map)
            {
                this.map = map;
            }

            public InputAction Cancel => map.FindAction("Cancel");
        }
    }
}
