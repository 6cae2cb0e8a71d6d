// Stand-in for the Input System's actions: an action bound to one control path, pressed when its
// control is.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public partial class InputAction : IDisposable
    {
        public partial struct CallbackContext
        {
            public bool performed { get; internal set; }
        }

        readonly ButtonControl control;
        public bool enabled { get; private set; }
        public string name { get; }
        public event Action<CallbackContext> performed;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            // Only "<Mouse>/leftButton" gets a control in this stub, so any other binding never
            // reports a press, unlike the Input System, which resolves every valid control path.
            if (binding == "<Mouse>/leftButton") control = Mouse.current.leftButton;
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;
        public bool WasPressedThisFrame() => enabled && control != null && control.wasPressedThisFrame;
    }
}
