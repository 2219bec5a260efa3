// Stand-in for TextMeshPro (no text renderer here): text components keep what is set on them; a font
// asset knows which characters it holds (the default one printable ASCII).
using UnityEngine;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Left = 513 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : ScriptableObject
    {
        public string characters { get; set; } = "";
        /// <summary>
        /// Only this asset's character list is checked and both flags are ignored; TextMeshPro can
        /// also search fallback fonts and add a missing glyph to a dynamic font.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter) => characters.IndexOf(character) >= 0;
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (_default == null)
                {
                    var chars = new System.Text.StringBuilder();
                    for (char c = ' '; c < (char)127; c++) chars.Append(c);
                    _default = new TMP_FontAsset { name = "Default", characters = chars.ToString() };
                }
                return _default;
            }
        }
    }

    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public Color color { get; set; } = Color.white;
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Behaviour
    {
        public TMP_Text textComponent { get; set; }
        public string text { get; set; } = "";
    }
}
