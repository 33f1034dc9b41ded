using System.Drawing;

namespace Pribedex.PrintableCal.Interfaces
{
    public enum BorderThicknessType
    {
        Thin,
        Medium,
        Thick,
        ExtraThick,
        Double
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right
    }

    /// <summary>How the items of a calendar or category are drawn.</summary>
    public interface IAppearance
    {
        /// <summary>The calendar or category the appearance belongs to, as the legend names it.</summary>
        string Source { get; set; }
        Color ForeColor { get; set; }
        Color BackgroundColor { get; set; }
        Color BorderColor { get; set; }
        BorderThicknessType BorderThickness { get; set; }
        string FontName { get; set; }
        int FontSize { get; set; }
        bool IsBold { get; set; }
        bool IsItalic { get; set; }
        bool IsUnderline { get; set; }
        HorizontalAlignment HorizontalAlignment { get; set; }
    }
}
