// Stand-in for Unity's Input System package (UnityEngine.InputSystem): devices, buttons, actions
// and bindings, only as far as the Daybook plug-in, the example host and the tests use them.
// A host presses a button with ButtonControl.Press(): the button counts as held until Release(),
// wasPressedThisFrame stays true until the end of the frame (UnityHost.Frame), and every enabled
// action bound to it raises performed, as the Input System would for a button action.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class InputDevice { }

    public class InputControl
    {
        internal readonly List<InputAction> actions = new List<InputAction>();
        public InputControl(InputDevice device, string displayName) { this.device = device; this.displayName = displayName; }
        public InputDevice device { get; }
        public string displayName { get; }
    }

    public class ButtonControl : InputControl
    {
        private static readonly List<ButtonControl> pressedThisFrame = new List<ButtonControl>();
        public ButtonControl(InputDevice device, string displayName) : base(device, displayName) { }
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        public void Press()
        {
            isPressed = wasPressedThisFrame = true;
            pressedThisFrame.Add(this);
            // Actions fire at once inside Press, whereas the real Input System queues input and
            // raises performed later, during its input update.
            foreach (InputAction action in actions.ToList()) action.Perform(this);
        }

        public void Release() => isPressed = false;

        internal static void EndFrame()
        {
            foreach (ButtonControl button in pressedThisFrame) button.wasPressedThisFrame = false;
            pressedThisFrame.Clear();
        }
    }

    public class KeyControl : ButtonControl { public KeyControl(InputDevice device, string displayName) : base(device, displayName) { } }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Settable here and holds a keyboard by default, unlike Unity, where Keyboard.current is
        /// read-only and is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();
        public Keyboard() { pageUpKey = new KeyControl(this, "Page Up"); pageDownKey = new KeyControl(this, "Page Down"); }
        public KeyControl pageUpKey { get; }
        public KeyControl pageDownKey { get; }
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            startButton = new ButtonControl(this, "Start");
            buttonWest = new ButtonControl(this, "X");
            rightShoulder = new ButtonControl(this, "RB");
        }
        public ButtonControl startButton { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl rightShoulder { get; }
    }

    public struct InputBinding
    {
        internal InputControl control;
        public string effectivePath { get; internal set; }
        public string effectiveProcessors { get; internal set; }
    }

    public class InputAction
    {
        private readonly List<InputBinding> bound = new List<InputBinding>();
        internal InputAction(InputActionMap map, string name) { actionMap = map; this.name = name; }
        public string name { get; }
        public InputActionMap actionMap { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputControl> controls => bound.Select(b => b.control).ToList();
        public IReadOnlyList<InputBinding> bindings => bound;
        public event Action<CallbackContext> performed;

        public void Enable() => enabled = true;

        public InputAction AddBinding(string path, InputControl control, string processors = null)
        {
            bound.Add(new InputBinding { effectivePath = path, effectiveProcessors = processors, control = control });
            control.actions.Add(this);
            return this;
        }

        public bool IsPressed() => enabled && bound.Any(b => b.control is ButtonControl button && button.isPressed);
        public int GetBindingIndexForControl(InputControl control) => bound.FindIndex(b => b.control == control);
        /// <summary>
        /// Gives the bound control's displayName, unlike Unity, which builds the display string
        /// from the binding's path.
        /// </summary>
        public string GetBindingDisplayString(int bindingIndex) => bound[bindingIndex].control.displayName;

        internal void Perform(InputControl control)
        {
            if (enabled) performed?.Invoke(new CallbackContext(this, control));
        }

        public readonly struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputControl control) { this.action = action; this.control = control; }
            public InputAction action { get; }
            public InputControl control { get; }
            /// <summary>
            /// True for any context made by Perform and false only for a default struct, whereas
            /// Unity reads the action's phase.
            /// </summary>
            public bool performed => action != null;
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> actions = new List<InputAction>();
        public InputActionMap(string name) => this.name = name;
        public string name { get; }
        public InputAction AddAction(string name) { var action = new InputAction(this, name); actions.Add(action); return action; }
        internal InputAction Find(string name) => actions.FirstOrDefault(a => a.name == name);
        internal void Enable() => actions.ForEach(a => a.Enable());
    }

    public class InputActionAsset
    {
        private readonly List<InputActionMap> maps = new List<InputActionMap>();
        public InputActionMap AddActionMap(string name) { var map = new InputActionMap(name); maps.Add(map); return map; }
        public void Enable() => maps.ForEach(m => m.Enable());

        /// <summary>Finds "Map/Action", or "Action" in any map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            string[] parts = actionNameOrId.Split('/');
            InputAction found = parts.Length == 2
                ? maps.FirstOrDefault(m => m.name == parts[0])?.Find(parts[1])
                : maps.Select(m => m.Find(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action named '{actionNameOrId}'.");
            return found;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
