// Stand-in for TextMesh Pro: text components hold their text and style; font assets know which
// characters they hold (the host game's fonts hold ASCII only). Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class Font : Object
    {
        // The stand-in has no operating-system fonts.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => null;
    }
}

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Left = 257, Center = 514 }

    public partial class TMP_FontAsset : ScriptableObject
    {
        readonly HashSet<char> characters = new HashSet<char>();
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Font sourceFontFile { get; private set; }

        // A font asset holding the printable ASCII characters.
        public static TMP_FontAsset Ascii(string name)
        {
            var f = CreateInstance<TMP_FontAsset>();
            f.name = name;
            for (char c = ' '; c < 127; c++) f.characters.Add(c);
            return f;
        }

        public static TMP_FontAsset CreateFontAsset(Font font) => font == null ? null : Ascii(font.name);
        public bool HasCharacter(char character) => characters.Contains(character);
        // A dynamic atlas can add only what its source font holds: here, nothing new.
        public bool TryAddCharacters(string characters, bool includeFontFeatures = false)
        {
            foreach (char c in characters) if (!HasCharacter(c)) return false;
            return true;
        }
    }

    public partial class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }
}
