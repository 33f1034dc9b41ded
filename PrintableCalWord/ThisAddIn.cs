using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Ribbon;
using Pribedex.PrintableCal.Data;
using UI.Wpf.ViewModel;

namespace PrintableCalWord
{
    /// <summary>
    /// The Word add-in, as Word calls it: the start, the panes, the generation and the dialogs that
    /// the three add-ins share (OfficeAddIn). Calendars, mini calendars and legends are made in a
    /// hidden Excel workbook and pasted into the document at the selection, a calendar into a new
    /// document when that is chosen (PastingAddIn); a date is typed there.
    /// </summary>
    public partial class ThisAddIn
    {
        private static readonly Dictionary<PasteFormatType, WdPasteDataType> PasteDataTypes = new Dictionary<PasteFormatType, WdPasteDataType>
        {
            [PasteFormatType.ExcelWorksheetObject] = WdPasteDataType.wdPasteOLEObject,
            [PasteFormatType.FormattedText] = WdPasteDataType.wdPasteRTF,
            [PasteFormatType.Picture] = WdPasteDataType.wdPasteEnhancedMetafile,
            [PasteFormatType.Html] = WdPasteDataType.wdPasteHTML
        };

        protected override RibbonBase Ribbon => Globals.Ribbons.PrintableCalRibbon;

        protected override int Hwnd => Application.ActiveWindow.Hwnd;

        protected override void InitializeRibbon(ProgramSettings settings, LicensingViewModel license)
        {
            Globals.Ribbons.PrintableCalRibbon.Initialize(settings, license);
        }

        public override void RefreshQuickCalendarMenu()
        {
            Globals.Ribbons.PrintableCalRibbon.RefreshQuickCalendarButton();
        }

        /// <summary>A new document, the active one from now on, its page the paper's size.</summary>
        protected override void AddDocument(PaperInfo paper)
        {
            PageSetup page = Application.Documents.Add().PageSetup;
            page.PageWidth = paper.Width;
            page.PageHeight = paper.Height;
        }

        /// <summary>Each sheet goes in at the selection, a page break between sheets.</summary>
        protected override Selection FirstTarget => Application.Selection;

        protected override Selection NextTarget(Selection previous)
        {
            previous.InsertBreak(WdBreakType.wdPageBreak);
            return previous;
        }

        protected override void PasteSpecial(Selection selection, PasteFormatType format)
        {
            selection.PasteSpecial(DataType: PasteDataTypes[format]);
        }

        /// <summary>Types the date at the selection: its long text when that format is chosen, otherwise its short text.</summary>
        public override void InsertDate(DateTime date)
        {
            Application.Selection.TypeText(Session.Settings.InsertDateFormat == "Long" ? date.ToLongDateString() : date.ToShortDateString());
        }
    }
}
