// Stand-in for TextMesh Pro's TMP_Text, TextMeshProUGUI and their enums (not the real package): text and style as plain data.
using System;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        UpperCase = 16
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        Right = 516
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    public enum FontWeight
    {
        Regular = 400,
        Medium = 500
    }

    public enum TextWrappingModes
    {
        Normal = 1
    }

    /// <summary>
    /// Setting a property here only stores the value; TMP would also mark the text mesh and layout
    /// for rebuilding.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
