// Stand-in for Unity's Input System package: keyboard and mouse controls that the host presses for one
// frame (`key NAME`, `click`).
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        internal int pressedFrame = -1, releasedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool isPressed => Time.frameCount >= pressedFrame && Time.frameCount < releasedFrame;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        // Held down during the next frame.
        public void Press() => Hold(1);
        // Held down from the next frame for `frames` frames.
        public void Hold(int frames) { pressedFrame = Time.frameCount + 1; releasedFrame = pressedFrame + frames; }
    }

    public partial class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    public partial class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        // The key by its lower-case name ("f8", "e", "escape"...).
        public KeyControl this[string name] => keys.TryGetValue(name, out var k) ? k : keys[name] = new KeyControl();

        public KeyControl f6Key => this["f6"];
        public KeyControl f7Key => this["f7"];
        public KeyControl f8Key => this["f8"];
    }

    public partial class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }
}
