// Stand-in for the Unity engine's world text and IMGUI text boxes: TextMesh holds its text (the host's
// `tree` shows it), fonts are plain objects, GUI.Box draws nothing but tells the host what it shows.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public partial class Font : Object
    {
        public Material material { get; set; }
    }

    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
    }

    public static partial class Resources
    {
        // The engine's built-in font.
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) ? (T)(Object)new Font { name = path, material = new Material(Shader.Find("HDRP/Unlit")) } : null;
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
    }

    public partial class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public static partial class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static event Action<string> Boxed;
        public static void Box(Rect position, string text, GUIStyle style) => Boxed?.Invoke(text);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => Drawn?.Invoke(image);
    }
}
