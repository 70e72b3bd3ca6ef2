/*
 * Builds all input actions in code, at construction, into one InputActionAsset. There are four
 * player maps: their keys come from one layout row per player, and their gamepad bindings are the
 * same for every player. Then come a Menu and a Network map, each wrapped by a typed accessor
 * class. AddAction turns each binding string into either a single-control binding or a 1D axis
 * composite. Enable, Disable and devices act on the whole asset, while MenuActions and
 * NetworkActions switch only their own map. The constructor enables nothing, so a caller must call
 * an Enable before any action reports input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace OverThrust.Global
{
    /// <summary>
    /// The game's input actions, written out by hand: maps Player1 … Player4 with every action once
    /// per device kind (ThrustKeyboard2 and ThrustGamepad2 in map Player2), and the Menu and Network
    /// maps, which are also reachable as properties.
    /// </summary>
    public class PlayerControls : IEnumerable<InputAction>, IDisposable
    {
        // Keyboard keys of each player, in the order: Thrust, Horizontal -/+, Vertical -/+,
        // Fire1 … Fire5, ChangeWeapon -/+. The four blocks share no key.
        private static readonly string[][] keyboardLayouts =
        {
            new[] { "w", "a", "d", "s", "w", "space", "f", "g", "r", "leftShift", "q", "e" },
            new[] { "upArrow", "leftArrow", "rightArrow", "downArrow", "upArrow", "rightCtrl", "rightShift", "enter", "end", "pageDown", "home", "pageUp" },
            new[] { "i", "j", "l", "k", "i", "h", "n", "m", "p", "y", "u", "o" },
            new[] { "numpad8", "numpad4", "numpad6", "numpad5", "numpad8", "numpad0", "numpadEnter", "numpadPlus", "numpadMinus", "numpadPeriod", "numpad7", "numpad9" },
        };

        // Fire1 … Fire5 on every player's gamepad.
        private static readonly string[] gamepadFire = { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "rightShoulder" };

        public PlayerControls()
        {
            asset = new InputActionAsset();
            // p runs from 1 to 4 and selects layout row p - 1, so the map count must match the
            // number of rows in keyboardLayouts.
            for (int p = 1; p <= 4; p++)
            {
                var map = asset.AddActionMap($"Player{p}");
                // Prefixing each key with the keyboard path turns k into full control paths; for
                // example, player 2's k[1] becomes <Keyboard>/leftArrow.
                string[] k = Array.ConvertAll(keyboardLayouts[p - 1], key => "<Keyboard>/" + key);
                AddAction(map, InputActionType.Value, $"ThrustKeyboard{p}", k[0]);
                // Joined with a comma, the two keys become a 1D axis in AddAction: for player 1, a
                // gives -1 and d gives +1.
                AddAction(map, InputActionType.Value, $"HorizontalKeyboard{p}", k[1] + "," + k[2]);
                // Indices 3 and 4 are Vertical's negative and positive keys, so for player 1 s
                // gives -1 and w gives +1; w is also Thrust, so one press drives both actions.
                AddAction(map, InputActionType.Value, $"VerticalKeyboard{p}", k[3] + "," + k[4]);
                for (int f = 1; f <= 5; f++)
                {
                    // Fire f reads k[4 + f], so Fire1 is k[5] and Fire5 is k[9]; for player 1,
                    // Fire3 resolves to g.
                    AddAction(map, InputActionType.Button, $"Fire{f}Keyboard{p}", k[4 + f]);
                }
                AddAction(map, InputActionType.Value, $"ChangeWeaponKeyboard{p}", k[10] + "," + k[11]);

                // These paths name no particular pad, so each map's gamepad actions answer to any
                // gamepad the asset hears unless devices narrows the set.
                AddAction(map, InputActionType.Value, $"ThrustGamepad{p}", "<Gamepad>/rightTrigger");
                AddAction(map, InputActionType.Value, $"HorizontalGamepad{p}", "<Gamepad>/leftStick/x");
                AddAction(map, InputActionType.Value, $"VerticalGamepad{p}", "<Gamepad>/leftStick/y");
                for (int f = 1; f <= 5; f++)
                {
                    AddAction(map, InputActionType.Button, $"Fire{f}Gamepad{p}", "<Gamepad>/" + gamepadFire[f - 1]);
                }
                // This becomes a 1D axis: the left d-pad button gives -1 and the right gives +1.
                AddAction(map, InputActionType.Value, $"ChangeWeaponGamepad{p}", "<Gamepad>/dpad/left,<Gamepad>/dpad/right");
            }

            var menu = asset.AddActionMap("Menu");
            // Escape is bound to both Pause and Back, so one press triggers both while the Menu
            // map is enabled.
            AddAction(menu, InputActionType.Button, "Pause", "<Keyboard>/escape", "<Gamepad>/start");
            AddAction(menu, InputActionType.Button, "Back", "<Keyboard>/escape", "<Gamepad>/buttonEast");
            AddAction(menu, InputActionType.Button, "Toggle", "<Keyboard>/capsLock", "<Gamepad>/buttonNorth");
            // The wrapper keeps only the map; each property looks its action up by name on every
            // read.
            Menu = new MenuActions(menu);

            var network = asset.AddActionMap("Network");
            AddAction(network, InputActionType.Button, "Pause", "<Keyboard>/escape", "<Gamepad>/start");
            AddAction(network, InputActionType.Button, "Score", "<Keyboard>/tab", "<Gamepad>/select");
            // An action may list several bindings, so w, the up arrow and the right trigger all
            // feed Thrust.
            AddAction(network, InputActionType.Value, "Thrust", "<Keyboard>/w", "<Keyboard>/upArrow", "<Gamepad>/rightTrigger");
            AddAction(network, InputActionType.Value, "Horizontal", "<Keyboard>/a,<Keyboard>/d", "<Keyboard>/leftArrow,<Keyboard>/rightArrow", "<Gamepad>/leftStick/x");
            AddAction(network, InputActionType.Button, "Fire1", "<Keyboard>/space", "<Gamepad>/buttonSouth");
            AddAction(network, InputActionType.Button, "Fire2", "<Keyboard>/f", "<Gamepad>/buttonEast");
            AddAction(network, InputActionType.Button, "Fire3", "<Keyboard>/g", "<Gamepad>/buttonWest");
            AddAction(network, InputActionType.Button, "Fire4", "<Keyboard>/r", "<Gamepad>/buttonNorth");
            AddAction(network, InputActionType.Value, "ChangeWeapon", "<Keyboard>/q,<Keyboard>/e", "<Gamepad>/dpad/left,<Gamepad>/dpad/right");
            Network = new NetworkActions(network);
        }

        // A binding "negative,positive" is a 1D axis (-1, 0 or +1); any other is one control.
        private static void AddAction(InputActionMap map, InputActionType type, string name, params string[] bindings)
        {
            var action = map.AddAction(name, type);
            foreach (var binding in bindings)
            {
                string[] parts = binding.Split(',');
                if (parts.Length == 2)
                {
                    // Order matters: the first part binds to Negative and the second to Positive.
                    action.AddCompositeBinding("1DAxis").With("Negative", parts[0]).With("Positive", parts[1]);
                }
                else
                {
                    action.AddBinding(binding);
                }
            }
        }

        public InputActionAsset asset { get; }
        public MenuActions Menu { get; }
        public NetworkActions Network { get; }

        // Unset: every device; set: the actions hear only these devices.
        public ReadOnlyArray<InputDevice>? devices
        {
            get => asset.devices;
            set => asset.devices = value;
        }

        public void Enable() => asset.Enable();
        public void Disable() => asset.Disable();

        public void Dispose()
        {
            // Iterating the asset visits the actions of every map, so each of them is disposed.
            foreach (var action in asset)
            {
                action.Dispose();
            }
        }

        /// <summary>
        /// Delegates to the asset, which yields the actions of all six maps in turn.
        /// </summary>
        public IEnumerator<InputAction> GetEnumerator() => asset.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// One map's actions as properties, with the map's own Enable and Disable.
        /// </summary>
        public abstract class MapActions
        {
            protected readonly InputActionMap map;

            protected MapActions(InputActionMap map)
            {
                this.map = map;
            }

            public void Enable() => map.Enable();
            public void Disable() => map.Disable();
        }

        public class MenuActions : MapActions
        {
            public MenuActions(InputActionMap map) : base(map)
            {
            }

            /// <summary>
            /// Passing true makes FindAction throw when the name is missing, so renaming an action
            /// in the constructor alone fails on the first read instead of returning null.
            /// </summary>
            public InputAction Pause => map.FindAction("Pause", true);
            public InputAction Back => map.FindAction("Back", true);
            public InputAction Toggle => map.FindAction("Toggle", true);
        }

        public class NetworkActions : MapActions
        {
            public NetworkActions(InputActionMap map) : base(map)
            {
            }

            public InputAction Pause => map.FindAction("Pause", true);
            public InputAction Score => map.FindAction("Score", true);
            public InputAction Thrust => map.FindAction("Thrust", true);
            public InputAction Horizontal => map.FindAction("Horizontal", true);
            public InputAction Fire1 => map.FindAction("Fire1", true);
            public InputAction Fire2 => map.FindAction("Fire2", true);
            public InputAction Fire3 => map.FindAction("Fire3", true);
            public InputAction Fire4 => map.FindAction("Fire4", true);
            public InputAction ChangeWeapon => map.FindAction("ChangeWeapon", true);
        }
    }
}
