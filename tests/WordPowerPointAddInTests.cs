/*
 * Runs the Word and PowerPoint add-ins against real host instances: Start builds each add-in and
 * runs its start calls, ChooseCalendar fills its session with two calendars and the month
 * template, and each test then calls GenerateCalendar with Paste, Generate, InsertDate,
 * InsertMiniCalendar or InsertLegend and inspects the host's document, slides and shapes. The
 * paste, mini calendar and legend tests also check that the hidden Excel instance ends with no
 * workbooks open. The constructor resets the licence before each test, so results depend on the
 * free edition's one-source limit.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Core;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.UI;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Word = Microsoft.Office.Interop.Word;

namespace Tests
{
    /// <summary>
    /// The Word (009) and PowerPoint (008) add-ins started as their hosts start them, without their
    /// ribbons, and the work beneath their panes driven as the panes drive it: the calendar made in a
    /// hidden Excel workbook and pasted into the document or onto the slide in the format chosen, a
    /// date put in at the selection, a mini calendar and a legend pasted as pictures. The windows
    /// (status, Welcome) can't open here.
    /// </summary>
    public class WordPowerPointAddInTests
    {
        /// <summary>
        /// Serves both as the template style in ChooseCalendar and as DefaultTemplateTitle;
        /// GenerateCalendar finds the file by title and then the template by the file's type, so
        /// this one string must name both.
        /// </summary>
        private const string Month = "Month - Span Multiple Pages";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from cleared user
        /// folders and the free edition.
        /// </summary>
        public WordPowerPointAddInTests()
        {
            UserFolders.Clear();
            // As in a new process: no licence, the free edition in force.
            Licensing.UpdateLicenseType(null, "");
        }

        [Theory]
        [InlineData(PasteFormatType.ExcelWorksheetObject)]
        [InlineData(PasteFormatType.FormattedText)]
        [InlineData(PasteFormatType.Picture)]
        [InlineData(PasteFormatType.Html)]
        public void WordPastesTheCalendarFromAHiddenWorkbookAtTheSelection(PasteFormatType format)
        {
            // A new Word instance per test, so documents from one test never reach another.
            var word = new Word.Application();
            PrintableCalWord.ThisAddIn addIn = Start(word);
            ChooseCalendar(addIn.Session, format);
            // Typed before the paste, so the check that the text starts with it shows the calendar
            // goes after the selection rather than over it.
            word.Selection.TypeText("Calendar: ");

            // With a null target, GenerateCalendar returns the new workbook opened from the
            // template file; it would return null had the file failed its rules.
            Excel.Workbook workbook = addIn.Session.GenerateCalendar(addIn.ExcelApplication, null, new Status());
            Assert.False(addIn.ExcelApplication.Visible);
            // The format passed is the one ChooseCalendar stored in the settings.
            addIn.Paste(workbook, addIn.Session.Settings.PasteFormatType);

            // No workbook may remain once the paste is done; the one generated above must be
            // closed by then.
            Assert.Equal(0, addIn.ExcelApplication.Workbooks.Count);
            Word.Document document = word.ActiveDocument;
            string text = document.Content.Text;
            Assert.StartsWith("Calendar: ", text);
            // A sheet a month, a page a sheet.
            Assert.Equal(1, text.Count(c => c == '\f'));
            // FormattedText and Html fall to the default case: both are expected to arrive as Word
            // tables rather than shapes.
            switch (format)
            {
                case PasteFormatType.ExcelWorksheetObject:
                    // Two months give two inline shapes, one per sheet, and no tables.
                    Assert.Equal((2, 0), (document.InlineShapes.Count, document.Tables.Count));
                    Word.InlineShape march = document.InlineShapes[1];
                    Assert.Equal((Word.WdInlineShapeType.wdInlineShapeEmbeddedOLEObject, "Excel.Sheet.12"), (march.Type, march.OLEFormat.ProgID));
                    // Reaching into the embedded object's workbook confirms the item text was
                    // generated into the sheet and not only drawn.
                    Assert.Equal("10:00 Dentist", (string)((Excel.Workbook)march.OLEFormat.Object).Sheets[1].Cells[18, 6].Value);
                    break;
                case PasteFormatType.Picture:
                    Assert.Equal((2, 0), (document.InlineShapes.Count, document.Tables.Count));
                    Assert.Equal(Word.WdInlineShapeType.wdInlineShapePicture, document.InlineShapes[1].Type);
                    Assert.True(document.InlineShapes[1].Width > 0 && document.InlineShapes[1].Height > 0);
                    break;
                default:
                    Assert.Equal((0, 2), (document.InlineShapes.Count, document.Tables.Count));
                    // In Word's document text each table cell ends with a carriage return followed
                    // by the bell character, so this matches the item as a whole cell's text.
                    Assert.Contains("\r\a10:00 Dentist\r\a", text);
                    // The free edition includes one calendar source.
                    Assert.DoesNotContain("Plumber", text);
                    break;
            }
        }

        [Fact]
        public void WordTypesTheDateAtTheSelectionInTheFormatChosen()
        {
            var word = new Word.Application();
            PrintableCalWord.ThisAddIn addIn = Start(word);

            word.Selection.TypeText("From ");
            // The date goes in at the selection and the selection moves past it, so the text typed
            // next lands after the date.
            addIn.InsertDate(new DateTime(2025, 3, 14));
            word.Selection.TypeText(" to ");
            // The first date used the default format, which the assertion expects to be the short
            // date; setting 'Long' switches only the next insert to the long date.
            addIn.Session.Settings.InsertDateFormat = "Long";
            addIn.InsertDate(new DateTime(2025, 3, 21));

            Assert.Equal("From " + new DateTime(2025, 3, 14).ToShortDateString() + " to " + new DateTime(2025, 3, 21).ToLongDateString(), word.ActiveDocument.Content.Text);
        }

        [Fact]
        public void WordGetsTheMiniCalendarAndTheLegendAsPictures()
        {
            var word = new Word.Application();
            PrintableCalWord.ThisAddIn addIn = Start(word);
            // One calendar gives the legend one entry to draw.
            addIn.Session.Calendars.Add(new TestCalendar("Work", Color.Red));

            // Two columns lay two months side by side, which is why the first picture is expected
            // to be wider than the legend.
            addIn.InsertMiniCalendar(new MiniCalendarSettings { NumberOfColumns = 2 });
            addIn.InsertLegend(new LegendSettings());

            Word.InlineShapes pictures = word.ActiveDocument.InlineShapes;
            Assert.Equal(2, pictures.Count);
            Assert.Equal(Word.WdInlineShapeType.wdInlineShapePicture, pictures[1].Type);
            Assert.Equal(Word.WdInlineShapeType.wdInlineShapePicture, pictures[2].Type);
            // Two months side by side, and a swatch with a name.
            Assert.True(pictures[1].Width > pictures[2].Width);
            Assert.Equal(0, addIn.ExcelApplication.Workbooks.Count);
        }

        [Theory]
        [InlineData(PasteFormatType.ExcelWorksheetObject)]
        [InlineData(PasteFormatType.FormattedText)]
        [InlineData(PasteFormatType.Picture)]
        [InlineData(PasteFormatType.Html)]
        public void PowerPointPastesTheCalendarFromAHiddenWorkbookOntoTheSlideShownAndNewSlidesAfterIt(PasteFormatType format)
        {
            var powerPoint = new PowerPoint.Application();
            PrintableCalPowerPoint.ThisAddIn addIn = Start(powerPoint);
            ChooseCalendar(addIn.Session, format);
            PowerPoint.Slides slides = powerPoint.ActivePresentation.Slides;
            // A blank slide added at index 2 sits after the slide shown, so new slides for later
            // months must be inserted before it; it ends at index 3 with no shapes.
            PowerPoint.Slide last = slides.Add(2, PowerPoint.PpSlideLayout.ppLayoutBlank);

            Excel.Workbook workbook = addIn.Session.GenerateCalendar(addIn.ExcelApplication, null, new Status());
            Assert.False(addIn.ExcelApplication.Visible);
            addIn.Paste(workbook, addIn.Session.Settings.PasteFormatType);

            Assert.Equal(0, addIn.ExcelApplication.Workbooks.Count);
            // March on the slide shown, April on a new slide after it.
            Assert.Equal((3, 3), (slides.Count, last.SlideIndex));
            Assert.Equal((1, 1, 0), (slides[1].Shapes.Count, slides[2].Shapes.Count, last.Shapes.Count));
            PowerPoint.Shape march = slides[1].Shapes[1];
            switch (format)
            {
                case PasteFormatType.ExcelWorksheetObject:
                    Assert.Equal((MsoShapeType.msoEmbeddedOLEObject, "Excel.Sheet.12"), (march.Type, march.OLEFormat.ProgID));
                    Assert.Equal("10:00 Dentist", (string)((Excel.Workbook)march.OLEFormat.Object).Sheets[1].Cells[18, 6].Value);
                    break;
                case PasteFormatType.FormattedText:
                    Assert.Equal(MsoShapeType.msoTextBox, march.Type);
                    // A text box holds the calendar's cells separated by tabs, so the item shows
                    // between two tabs.
                    Assert.Contains("\t10:00 Dentist\t", march.TextFrame.TextRange.Text);
                    // The free edition includes one calendar source.
                    Assert.DoesNotContain("Plumber", march.TextFrame.TextRange.Text);
                    break;
                case PasteFormatType.Picture:
                    Assert.Equal(MsoShapeType.msoPicture, march.Type);
                    Assert.True(march.Width > 0 && march.Height > 0);
                    break;
                case PasteFormatType.Html:
                    Assert.Equal(MsoShapeType.msoTable, march.Type);
                    // The table keeps the worksheet's cell coordinates, so row 18, column 6 holds
                    // the item text here as in the embedded sheet.
                    Assert.Equal("10:00 Dentist", march.Table.Cell(18, 6).Shape.TextFrame.TextRange.Text);
                    break;
            }
        }

        [Fact]
        public void PowerPointPutsTheDateInPlaceOfTheTextSelected()
        {
            var powerPoint = new PowerPoint.Application();
            PrintableCalPowerPoint.ThisAddIn addIn = Start(powerPoint);
            // A new text box starts empty; selecting its text range makes it the target for the
            // date.
            PowerPoint.Shape box = powerPoint.ActivePresentation.Slides[1].Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 10, 10, 200, 40);
            box.TextFrame.TextRange.Select();

            addIn.InsertDate(new DateTime(2025, 3, 14));

            // The box's whole text is the short date, so the insert replaces the selected range.
            Assert.Equal(new DateTime(2025, 3, 14).ToShortDateString(), box.TextFrame.TextRange.Text);
        }

        [Fact]
        public void PowerPointGetsTheMiniCalendarAndTheLegendAsPictures()
        {
            var powerPoint = new PowerPoint.Application();
            PrintableCalPowerPoint.ThisAddIn addIn = Start(powerPoint);
            addIn.Session.Calendars.Add(new TestCalendar("Work", Color.Red));

            // Both pictures are expected on the first slide, the one shown.
            addIn.InsertMiniCalendar(new MiniCalendarSettings());
            addIn.InsertLegend(new LegendSettings());

            PowerPoint.Shapes shapes = powerPoint.ActivePresentation.Slides[1].Shapes;
            Assert.Equal((2, MsoShapeType.msoPicture, MsoShapeType.msoPicture), (shapes.Count, shapes[1].Type, shapes[2].Type));
            Assert.Equal(0, addIn.ExcelApplication.Workbooks.Count);
        }

        [Fact]
        public void WordPutsTheCalendarIntoANewDocumentOfThePaperSizeOrTheOpenOneAsChosen()
        {
            var word = new Word.Application();
            PrintableCalWord.ThisAddIn addIn = Start(word);
            ChooseCalendar(addIn.Session, PasteFormatType.Picture);
            Word.Document open = word.ActiveDocument;
            word.Selection.TypeText("Notes");
            // A4 is asked for while the open document keeps its own page size.
            addIn.Session.Settings.PaperSize = PaperSize.A4;

            // TargetCurrent is not set yet, so Generate makes a new document and leaves the open
            // one as it was.
            addIn.Generate(new Status());
            Word.Document made = word.ActiveDocument;
            Assert.NotSame(open, made);
            // A4 is 210 by 297 mm, 595.3 by 841.9 points; the two pictures are March and April.
            Assert.Equal((595.3f, 841.9f, 2), (made.PageSetup.PageWidth, made.PageSetup.PageHeight, made.InlineShapes.Count));
            // The open document keeps its text, gets no pictures and stays 612 points, 8.5 inches,
            // wide.
            Assert.Equal(("Notes", 0, 612f), (open.Content.Text, open.InlineShapes.Count, open.PageSetup.PageWidth));

            addIn.Session.Settings.TargetCurrent = true;
            // With TargetCurrent, the calendar goes into the active document, which is now the one
            // made above, so no document is added and its pictures go from 2 to 4.
            addIn.Generate(new Status());
            Assert.Equal((2, 4), (word.Documents.Count, made.InlineShapes.Count));
        }

        [Fact]
        public void PowerPointPutsTheCalendarIntoANewPresentationOfThePaperSizeOrTheOpenOneAsChosen()
        {
            var powerPoint = new PowerPoint.Application();
            PrintableCalPowerPoint.ThisAddIn addIn = Start(powerPoint);
            ChooseCalendar(addIn.Session, PasteFormatType.Picture);
            PowerPoint.Presentation open = powerPoint.ActivePresentation;
            addIn.Session.Settings.PaperSize = PaperSize.A4;

            addIn.Generate(new Status());
            PowerPoint.Presentation made = powerPoint.ActivePresentation;
            Assert.NotSame(open, made);
            // The new presentation gets A4 slides, one month per slide, while the open one keeps
            // its single empty slide and its 960-point width.
            Assert.Equal((595.3f, 841.9f), (made.PageSetup.SlideWidth, made.PageSetup.SlideHeight));
            Assert.Equal((2, 1, 1), (made.Slides.Count, made.Slides[1].Shapes.Count, made.Slides[2].Shapes.Count));
            Assert.Equal((1, 0, 960f), (open.Slides.Count, open.Slides[1].Shapes.Count, open.PageSetup.SlideWidth));

            addIn.Session.Settings.TargetCurrent = true;
            // The active presentation is now the one made above, so the calendar goes there and no
            // presentation is added.
            addIn.Generate(new Status());
            // March onto the slide shown, April onto a new slide after it.
            Assert.Equal((2, 3, 2), (powerPoint.Presentations.Count, made.Slides.Count, made.Slides[1].Shapes.Count));
        }

        [Fact]
        public void TheHiddenExcelIsQuitWhenTheAddInShutsDown()
        {
            PrintableCalWord.ThisAddIn addIn = Start(new Word.Application());
            Excel.Application excel = addIn.ExcelApplication;
            // A workbook is left open, so Excel must be quit with it still there.
            excel.Workbooks.Add();

            addIn.OnShutdown();

            // Once Excel has quit, touching its Workbooks is expected to throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => excel.Workbooks);
        }

        /// <summary>What Word does: the add-in made with VSTO's factory and Word's services, then VSTO's start calls.</summary>
        private static PrintableCalWord.ThisAddIn Start(Word.Application word)
        {
            // Word's add-in is built with the Word-specific ApplicationFactory, PowerPoint's with
            // the general Factory; both get their host through the service provider.
            var addIn = new PrintableCalWord.ThisAddIn(new Microsoft.Office.Tools.Word.ApplicationFactory(), Services(typeof(Word.Application), word));
            addIn.Initialize();
            addIn.FinishInitialization();
            return addIn;
        }

        /// <summary>What PowerPoint does: the add-in made with VSTO's factory and PowerPoint's services, then VSTO's start calls.</summary>
        private static PrintableCalPowerPoint.ThisAddIn Start(PowerPoint.Application powerPoint)
        {
            var addIn = new PrintableCalPowerPoint.ThisAddIn(new Microsoft.Office.Tools.Factory(), Services(typeof(PowerPoint.Application), powerPoint));
            addIn.Initialize();
            addIn.FinishInitialization();
            return addIn;
        }

        private static IServiceProvider Services(Type type, object application)
        {
            // A ServiceContainer keyed by the host's interop Application type, so a request for
            // that type returns the running host instance.
            var services = new ServiceContainer();
            services.AddService(type, application);
            return services;
        }

        /// <summary>
        /// What the Create Calendar pane leaves: two calendars with an item each, the month template
        /// chosen for March and April 2025, and the paste format.
        /// </summary>
        private static void ChooseCalendar(AddInSession session, PasteFormatType format)
        {
            var work = new TestCalendar("Work", Color.Red);
            // This item, on 14 March 2025 at 10:00, is what the paste tests look for in March's
            // sheet.
            work.AddItem("Dentist", new DateTime(2025, 3, 14, 10, 0, 0), new DateTime(2025, 3, 14, 11, 0, 0));
            var home = new TestCalendar("Home", Color.Green);
            // Home is added second; with the one-source limit applied by Take in GenerateCalendar,
            // the tests expect its Plumber item left out.
            home.AddItem("Plumber", new DateTime(2025, 3, 15, 10, 0, 0), new DateTime(2025, 3, 15, 11, 0, 0));
            session.Calendars.Add(work);
            session.Calendars.Add(home);
            // Single throws unless exactly one loaded template has this style.
            ITemplate template = session.Templates.Single(t => t.Metadata.Style == Month).Value;
            // Options are set on the template instance the session holds, which GenerateCalendar
            // uses, so no saved settings are needed.
            template.TemplateOptions.Single(o => o.Label == "Start date:").Value = new DateTime(2025, 3, 1);
            // Two months make two sheets, which is why the tests expect two pictures, tables or
            // slides.
            template.TemplateOptions.Single(o => o.Label == "Number of months:").Value = 2;
            // The value is the day's name in the current culture, so the choice holds whatever
            // language the machine uses.
            template.TemplateOptions.Single(o => o.Label == "First day of week:").Value = System.Globalization.DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Sunday);
            // GenerateCalendar picks the template file whose title matches this.
            session.Settings.DefaultTemplateTitle = Month;
            session.Settings.PasteFormatType = format;
        }
    }
}
