// Stand-in of TextMesh Pro's text types (TMPro): they hold text and style and draw nothing.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514, MidlineLeft = 4097 }
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum FontWeight { Regular = 400, Bold = 700 }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        /// <summary>No font asset ships with the stand-in: the scenes give their own.</summary>
        public static TMP_FontAsset defaultFontAsset => null;
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; }
        public float characterSpacing { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float outlineWidth { get; set; }
        public Color outlineColor { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>World-space text, drawn by its mesh renderer in Unity.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }
}
