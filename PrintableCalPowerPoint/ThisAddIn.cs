using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Tools.Ribbon;
using Pribedex.PrintableCal.Data;
using UI.Wpf.ViewModel;

namespace PrintableCalPowerPoint
{
    /// <summary>
    /// The PowerPoint add-in, as PowerPoint calls it: the start, the panes, the generation and the
    /// dialogs that the three add-ins share (OfficeAddIn). Calendars, mini calendars and legends
    /// are made in a hidden Excel workbook and pasted onto the slide shown, a calendar into a new
    /// presentation when that is chosen (PastingAddIn); a date goes into the text selected.
    /// </summary>
    public partial class ThisAddIn
    {
        private static readonly Dictionary<PasteFormatType, PpPasteDataType> PasteDataTypes = new Dictionary<PasteFormatType, PpPasteDataType>
        {
            [PasteFormatType.ExcelWorksheetObject] = PpPasteDataType.ppPasteOLEObject,
            [PasteFormatType.FormattedText] = PpPasteDataType.ppPasteRTF,
            [PasteFormatType.Picture] = PpPasteDataType.ppPasteEnhancedMetafile,
            [PasteFormatType.Html] = PpPasteDataType.ppPasteHTML
        };

        protected override RibbonBase Ribbon => Globals.Ribbons.PrintableCalRibbon;

        protected override int Hwnd => Application.HWND;

        protected override void InitializeRibbon(ProgramSettings settings, LicensingViewModel license)
        {
            Globals.Ribbons.PrintableCalRibbon.Initialize(settings, license);
        }

        public override void RefreshQuickCalendarMenu()
        {
            Globals.Ribbons.PrintableCalRibbon.RefreshQuickCalendarButton();
        }

        /// <summary>A new presentation, the active one from now on, its slides the paper's size, showing a blank slide.</summary>
        protected override void AddDocument(PaperInfo paper)
        {
            Presentation presentation = Application.Presentations.Add();
            presentation.PageSetup.SlideWidth = paper.Width;
            presentation.PageSetup.SlideHeight = paper.Height;
            presentation.Slides.Add(1, PpSlideLayout.ppLayoutBlank);
            Application.ActiveWindow.View.GotoSlide(1);
        }

        /// <summary>The first sheet goes onto the slide shown, each further one onto a new blank slide after the one before.</summary>
        protected override Slide FirstTarget => Application.ActiveWindow.View.Slide;

        protected override Slide NextTarget(Slide previous)
        {
            return Application.ActivePresentation.Slides.Add(previous.SlideIndex + 1, PpSlideLayout.ppLayoutBlank);
        }

        protected override void PasteSpecial(Slide slide, PasteFormatType format)
        {
            slide.Shapes.PasteSpecial(PasteDataTypes[format]);
        }

        /// <summary>Puts the date in place of the text selected: its long text when that format is chosen, otherwise its short text.</summary>
        public override void InsertDate(DateTime date)
        {
            Application.ActiveWindow.Selection.TextRange.Text = Session.Settings.InsertDateFormat == "Long" ? date.ToLongDateString() : date.ToShortDateString();
        }
    }
}
