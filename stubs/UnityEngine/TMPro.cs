// Stand-in for the Unity engine (TextMeshPro and Font): text components keep their settings and render nothing;
// only the members the project's scripts call.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, Justified = 520, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : Object
    {
        public Font sourceFontFile { get; private set; }
        public static TMP_FontAsset CreateFontAsset(Font font) => font == null ? null : new TMP_FontAsset { name = font.name + " SDF", sourceFontFile = font };
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset s_default;
        /// <summary>
        /// Unity reads the default from the TMP Settings asset; here a font asset is built around a
        /// new Font that carries only a name.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => s_default ? s_default : (s_default = TMP_FontAsset.CreateFontAsset(new Font("LiberationSans")));
    }

    public abstract class TMP_Text : Graphic
    {
        string m_text = "";
        TMP_FontAsset m_font;
        public string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_font ? m_font : (m_font = TMP_Settings.defaultFontAsset); set => m_font = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        /// <summary>
        /// Does nothing here, while TextMeshPro regenerates the text mesh.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
