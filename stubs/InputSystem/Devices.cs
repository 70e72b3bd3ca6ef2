// Stand-in for the engine's input system package: devices (Keyboard, Gamepad), their controls and ReadOnlyArray.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array ?? Array.Empty<TValue>();
        }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl
    {
        internal float value;
        internal int pressedAt = -1;

        internal InputControl(InputDevice device, string name)
        {
            this.device = device;
            this.name = name;
        }

        public InputDevice device { get; }
        public string name { get; }
    }

    public class ButtonControl : InputControl
    {
        internal ButtonControl(InputDevice device, string name) : base(device, name) { }

        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => pressedAt == InputRuntime.updateCount;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, string name) : base(device, name) { }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9
    }

    public class InputDevice
    {
        // Controls by lower-case path ("w", "leftstick/x"); layout is the device kind in binding paths.
        internal readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>();
        internal readonly string layout;

        internal InputDevice(string layout)
        {
            this.layout = layout;
        }

        internal InputControl Control(string path) => controls.TryGetValue(path, out var c) ? c : null;
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; internal set; }

        internal Keyboard() : base("keyboard")
        {
            foreach (Key key in Enum.GetValues<Key>())
            {
                var control = new KeyControl(this, key.ToString().ToLowerInvariant());
                keys[key] = control;
                controls[control.name] = control;
            }
            anyKey = new ButtonControl(this, "anykey");
        }

        public KeyControl this[Key key] => keys[key];
        public ButtonControl anyKey { get; }

        // anyKey is pressed while some key is down; called after every key change.
        internal void RefreshAnyKey()
        {
            bool down = false;
            foreach (var k in keys.Values)
            {
                down |= k.isPressed;
            }
            if (down && !anyKey.isPressed)
            {
                anyKey.pressedAt = InputRuntime.updateCount;
            }
            anyKey.value = down ? 1 : 0;
        }
    }

    public class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> list = new List<Gamepad>();
        private static readonly string[] controlNames =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "start", "select", "leftStickPress", "rightStickPress",
            "dpad/up", "dpad/down", "dpad/left", "dpad/right", "leftStick/x", "leftStick/y", "rightStick/x", "rightStick/y"
        };

        internal Gamepad() : base("gamepad")
        {
            foreach (var n in controlNames)
            {
                controls[n.ToLowerInvariant()] = new ButtonControl(this, n);
            }
        }

        public static Gamepad current { get; internal set; }
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(list.ToArray());
    }
}
