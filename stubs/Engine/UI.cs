// Stand-in for the Unity engine's screen, input, IMGUI and uGUI: nothing is drawn. The host presses keys
// and buttons for one frame; it prints a line when a screen overlay opens.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, while Unity reports the actual screen or window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static partial class Input
    {
        internal static readonly HashSet<int> mouseDown = new HashSet<int>();
        internal static int pressedFrame = -1;
        // Presses a mouse button for the next frame (the host's `click`).
        public static void PressMouse(int button)
        {
            mouseDown.Add(button);
            pressedFrame = Time.frameCount + 1;
            if (button == 0) InputSystem.Mouse.current.leftButton.Press();
        }
        public static bool GetMouseButtonDown(int button) => pressedFrame == Time.frameCount && mouseDown.Contains(button);
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static partial class GUI
    {
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static event Action<Texture> Drawn;
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill) => Drawn?.Invoke(image);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public static event Action<Canvas> Opened;
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        int order;
        public int sortingOrder { get => order; set { order = value; if (renderMode == RenderMode.ScreenSpaceOverlay) Opened?.Invoke(this); } }
    }

    public partial class CanvasRenderer : Component { }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }

}
