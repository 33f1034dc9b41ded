/*
 * Wraps one paste format type and supplies its display text through ToString.
 */
using Pribedex.PrintableCal.Data;

namespace UI.Wpf.ViewModel
{
    public class PasteFormatViewModel : BaseViewModel
    {
        public PasteFormatViewModel(PasteFormatType type)
        {
            Format = type;
        }

        public PasteFormatType Format { get; }

        public override string ToString()
        {
            switch (Format)
            {
                case PasteFormatType.Excel:
                    return "Excel Worksheet Object";

                case PasteFormatType.RTF:
                    return "Formatted Text (RTF)";

                case PasteFormatType.Image:
                    return "Picture";

                case PasteFormatType.Html:
                    return "HTML";

                // Any enum value not handled above displays as empty text.
                default:
                    return string.Empty;
            }
        }
    }
}
