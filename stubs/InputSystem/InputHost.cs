// Stand-in for the engine's input system package: the host's side (press keys, drive gamepads) and the per-frame input update.
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        [ModuleInitializer]
        internal static void InitInput()
        {
            InputRuntime.Reset();
            InputUpdate += InputRuntime.Update;
            Resetting += InputRuntime.Reset;
        }

        // Each change is seen at the next frame's input update.
        public static void PressKey(Key key) => InputRuntime.pending.Add((Keyboard.current[key], 1));
        public static void ReleaseKey(Key key) => InputRuntime.pending.Add((Keyboard.current[key], 0));

        // The keyboard is unplugged (a gamepad-only or touch device): Keyboard.current is null until the next reset.
        public static void RemoveKeyboard()
        {
            InputRuntime.devices.Remove(Keyboard.current);
            Keyboard.current = null;
        }

        // Gamepad number index (0-based), adding gamepads up to it.
        public static Gamepad GetGamepad(int index)
        {
            while (Gamepad.list.Count <= index)
            {
                var pad = new Gamepad();
                Gamepad.list.Add(pad);
                InputRuntime.devices.Add(pad);
                Gamepad.current = pad;
            }
            return Gamepad.list[index];
        }

        // control: buttonSouth/East/West/North, leftShoulder, rightShoulder, leftTrigger, rightTrigger, start, select,
        // leftStickPress, rightStickPress, dpad.up/down/left/right, leftStick.x/y, rightStick.x/y; buttons take 1 or 0.
        public static void SetGamepadControl(int index, string control, float value)
        {
            var c = GetGamepad(index).Control(control.Replace('.', '/').ToLowerInvariant())
                ?? throw new System.ArgumentException("No gamepad control " + control);
            InputRuntime.pending.Add((c, value));
        }
    }
}
