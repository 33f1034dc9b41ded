using System.Drawing;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// The drawing style of items. A transparent border colour means no border, and a font size
    /// or name left at 0 or empty keeps the template's font.
    /// </summary>
    public class Appearance : IAppearance
    {
        public string Source { get; set; } = "";
        public Color ForeColor { get; set; } = Color.Black;
        public Color BackgroundColor { get; set; } = Color.White;
        public Color BorderColor { get; set; } = Color.Transparent;
        public BorderThicknessType BorderThickness { get; set; }
        public string FontName { get; set; } = "";
        public int FontSize { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsUnderline { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
    }
}
