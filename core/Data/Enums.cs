using System.ComponentModel;

namespace Pribedex.PrintableCal.Data
{
    /// <summary>The add-in a calendar is made in: Excel keeps the workbook; Print pastes the calendar into a document.</summary>
    public enum AddInType
    {
        Excel,
        Print
    }

    /// <summary>How a calendar is pasted into a document.</summary>
    public enum PasteFormatType
    {
        ExcelWorksheetObject,
        FormattedText,
        Picture,
        Html
    }

    /// <summary>What happens to the cell a date is inserted into.</summary>
    public enum ActivateCellType
    {
        Edit,
        Select,
        None
    }

    public enum LegendType
    {
        ByCalendar,
        ByCategory
    }

    /// <summary>The order the months of a mini-calendar fill its grid.</summary>
    public enum MiniCalendarFlow
    {
        LeftToRight = 1,
        TopToBottom = 2
    }

    public enum PaperSize
    {
        [Description("Letter (8.5 x 11 in)")] Letter,
        [Description("Legal (8.5 x 14 in)")] Legal,
        [Description("Tabloid (11 x 17 in)")] Tabloid,
        [Description("A3 (297 x 420 mm)")] A3,
        [Description("A4 (210 x 297 mm)")] A4,
        [Description("A5 (148 x 210 mm)")] A5
    }
}
