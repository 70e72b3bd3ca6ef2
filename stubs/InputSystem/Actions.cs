// Stand-in for the engine's input system package: actions, action maps, action assets and the per-frame input update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // The input system's state: devices, host changes waiting for the next update, enabled actions.
    internal static class InputRuntime
    {
        internal static int updateCount;
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        internal static readonly List<(InputControl control, float value)> pending = new List<(InputControl, float)>();
        internal static readonly List<InputAction> enabled = new List<InputAction>();
        internal static readonly List<InputAction> initialCheck = new List<InputAction>();

        internal static void Reset()
        {
            updateCount = 0;
            devices.Clear();
            pending.Clear();
            initialCheck.Clear();
            enabled.ToList().ForEach(a => a.Disable(false));
            Gamepad.list.Clear();
            Gamepad.current = null;
            Keyboard.current = new Keyboard();
            devices.Add(Keyboard.current);
        }

        // Applies the host's changes in order; each change updates the actions bound to that control.
        internal static void Update()
        {
            updateCount++;
            // A value action enabled while its control is held reports it one update later (by then
            // the new objects that enabled it have had Start, as in the engine's frame).
            foreach (var action in initialCheck.ToArray())
            {
                if (updateCount - action.enabledAt >= 2)
                {
                    initialCheck.Remove(action);
                    if (action.enabled)
                    {
                        action.Refresh(null);
                    }
                }
            }
            var changes = pending.ToArray();
            pending.Clear();
            foreach (var (control, value) in changes)
            {
                if (control.value == value)
                {
                    continue;
                }
                if (value >= 0.5f && control.value < 0.5f)
                {
                    control.pressedAt = updateCount;
                }
                control.value = value;
                if (control.device is Keyboard keyboard)
                {
                    keyboard.RefreshAnyKey();
                }
                else
                {
                    Gamepad.current = (Gamepad)control.device;
                }
                foreach (var action in enabled.ToArray())
                {
                    if (action.enabled && action.Hears(control))
                    {
                        action.Refresh(control);
                    }
                }
            }
        }
    }

    // Value: also reports a control already held when the action is enabled; Button: only changes.
    public enum InputActionType
    {
        Value,
        Button
    }

    public class InputAction
    {
        // A binding: a device kind and a control path, or a 1D axis of a negative and a positive control.
        internal class Binding
        {
            internal string layout, path, negative, positive;

            internal float Read(InputDevice device, out InputControl control)
            {
                control = null;
                if (device.layout != layout)
                {
                    return 0;
                }
                if (path != null)
                {
                    control = device.Control(path);
                    return control?.value ?? 0;
                }
                InputControl neg = device.Control(negative), pos = device.Control(positive);
                float v = (pos?.value ?? 0) - (neg?.value ?? 0);
                control = v < 0 ? neg : pos;
                return v;
            }

            internal bool Uses(InputControl control)
            {
                string p = control.name.ToLowerInvariant();
                return control.device.layout == layout && (p == path || p == negative || p == positive);
            }
        }

        public struct CallbackContext
        {
            private readonly InputAction action;

            internal CallbackContext(InputAction action, InputControl control)
            {
                this.action = action;
                this.control = control;
            }

            public InputControl control { get; }
            public TValue ReadValue<TValue>() where TValue : struct => action.ReadValue<TValue>();
        }

        internal readonly List<Binding> bindings = new List<Binding>();
        internal InputActionMap actionMap;
        private float value;
        private InputControl valueControl;
        internal int enabledAt;

        internal InputAction(string name, InputActionType type)
        {
            this.name = name;
            this.type = type;
        }

        public InputActionType type { get; }

        public string name { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public TValue ReadValue<TValue>() where TValue : struct => (TValue)(object)value;

        public void Enable()
        {
            if (!enabled)
            {
                enabled = true;
                value = 0;
                InputRuntime.enabled.Add(this);
                if (type == InputActionType.Value)
                {
                    enabledAt = InputRuntime.updateCount;
                    InputRuntime.initialCheck.Add(this);
                }
            }
        }

        public void Disable() => Disable(true);

        // An action in progress is canceled (not when the host resets the world).
        internal void Disable(bool cancel)
        {
            float old = value;
            enabled = false;
            value = 0;
            InputRuntime.enabled.Remove(this);
            if (cancel && old != 0)
            {
                Raise(canceled, valueControl);
            }
        }

        public void Dispose() => Disable();

        // Setup, as the game's hand-written actions wrapper builds its maps.
        public void AddBinding(string path) => bindings.Add(Parse(path, new Binding()));

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            if (composite != "1DAxis")
            {
                throw new NotSupportedException(composite);
            }
            var binding = new Binding();
            bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        public struct CompositeSyntax
        {
            private readonly Binding binding;

            internal CompositeSyntax(Binding binding)
            {
                this.binding = binding;
            }

            public CompositeSyntax With(string part, string path)
            {
                var parsed = Parse(path, new Binding());
                binding.layout = parsed.layout;
                if (part == "Negative")
                {
                    binding.negative = parsed.path;
                }
                else
                {
                    binding.positive = parsed.path;
                }
                return this;
            }
        }

        // "<Keyboard>/upArrow" -> layout "keyboard", path "uparrow".
        private static Binding Parse(string path, Binding binding)
        {
            int close = path.IndexOf('>');
            binding.layout = path.Substring(1, close - 1).ToLowerInvariant();
            binding.path = path.Substring(close + 2).ToLowerInvariant();
            return binding;
        }

        internal bool Hears(InputControl control) => Allowed(control.device) && bindings.Any(b => b.Uses(control));

        private bool Allowed(InputDevice device)
        {
            var only = actionMap?.asset?.devices;
            return only == null || only.Value.Contains(device);
        }

        // The value is the strongest binding on any allowed device; performed on a new non-zero value, canceled on zero.
        internal void Refresh(InputControl control)
        {
            float old = value, best = 0;
            InputControl bestControl = null;
            foreach (var device in InputRuntime.devices)
            {
                if (!Allowed(device))
                {
                    continue;
                }
                foreach (var binding in bindings)
                {
                    float v = binding.Read(device, out var c);
                    if (Math.Abs(v) > Math.Abs(best))
                    {
                        best = v;
                        bestControl = c;
                    }
                }
            }
            value = best;
            control ??= bestControl;
            valueControl = control;
            if (value != 0 && value != old)
            {
                Raise(performed, control);
            }
            else if (value == 0 && old != 0)
            {
                Raise(canceled, control);
            }
        }

        // A handler's exception is logged and the other handlers still run, as in the engine.
        private void Raise(Action<CallbackContext> handlers, InputControl control)
        {
            foreach (Action<CallbackContext> handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    handler(new CallbackContext(this, control));
                }
                catch (Exception e)
                {
                    EngineHost.Report(e, null);
                }
            }
        }
    }

    public class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();

        internal InputActionMap(string name)
        {
            this.name = name;
        }

        public string name { get; }
        internal InputActionAsset asset;
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(list.ToArray());

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            var action = list.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound)
            {
                throw new ArgumentException($"No action '{actionName}' in map '{name}'");
            }
            return action;
        }

        public InputAction AddAction(string actionName, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(actionName, type) { actionMap = this };
            if (binding != null)
            {
                action.AddBinding(binding);
            }
            list.Add(action);
            return action;
        }

        public void Enable() => list.ForEach(a => a.Enable());
        public void Disable() => list.ForEach(a => a.Disable());
    }

    public class InputActionAsset : IEnumerable<InputAction>
    {
        private readonly List<InputActionMap> maps = new List<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(maps.ToArray());

        // Unset (null): the actions hear every device.
        public ReadOnlyArray<InputDevice>? devices { get; set; }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var map = maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound)
            {
                throw new ArgumentException($"No action map '{nameOrId}'");
            }
            return map;
        }

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name) { asset = this };
            maps.Add(map);
            return map;
        }

        public void Enable() => maps.ForEach(m => m.Enable());
        public void Disable() => maps.ForEach(m => m.Disable());

        public IEnumerator<InputAction> GetEnumerator() => maps.SelectMany(m => m.list).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
