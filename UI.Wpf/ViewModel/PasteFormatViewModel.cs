namespace UI.Wpf.ViewModel
{
    using Pribedex.PrintableCal.Data;
    /// <summary>
    ///     Class PasteFormatViewModel.
    /// </summary>
    /// <seealso cref="UI.Wpf.ViewModel.BaseViewModel" />
    public class PasteFormatViewModel : BaseViewModel
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="PasteFormatViewModel" /> class.
        /// </summary>
        /// <param name="type">The type.</param>
        public PasteFormatViewModel(PasteFormatType type)
        {
            Format = type;
        }

        /// <summary>
        ///     Gets the format.
        /// </summary>
        /// <value>The format.</value>
        public PasteFormatType Format { get; }

        /// <summary>
        ///     Converts to string.
        /// </summary>
        /// <returns>A <see cref="T:System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Display text for the format list. Any format not listed here yields an empty string,
            // which shows as a blank entry.
            switch (Format)
            {
                case PasteFormatType.ExcelWorksheetObject:
                    return "Excel Worksheet Object";
                case PasteFormatType.FormattedText:
                    return "Formatted Text (RTF)";
                case PasteFormatType.Picture:
                    return "Picture";
                case PasteFormatType.Html:
                    return "HTML";
            }

            return string.Empty;
        }
    }
}
