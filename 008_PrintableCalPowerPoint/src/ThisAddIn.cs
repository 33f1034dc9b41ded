using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Tools;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.UI;
using UI.Wpf.View.Windows;
using UI.Wpf.ViewModel;
using Excel = Microsoft.Office.Interop.Excel;
using Window = System.Windows.Window;

namespace PrintableCalPowerPoint
{
    /// <summary>
    /// The PowerPoint add-in, as PowerPoint calls it. At start it takes up its session: the
    /// settings, the licence, the saved calendars, and the templates and calendar sources composed
    /// through MEF. When PowerPoint shows its ribbon, it initializes the ribbon and shows the
    /// Welcome or Trial window as the licence state calls for. It gives the ribbon its task panes,
    /// the generation and the dialogs. Calendars, mini calendars and legends are made in a hidden
    /// Excel workbook and pasted onto the slide shown; a date goes into the text selected.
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

        private Excel.Application _excel;

        public AddInSession Session { get; private set; }

        public IEnumerable<Lazy<ITemplate, ITemplateType>> Templates => Session?.Templates;

        /// <summary>The Excel the calendars are made in, started unseen on first use.</summary>
        public Excel.Application ExcelApplication => _excel ?? (_excel = new Excel.Application());

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Session = new AddInSession();
            // PowerPoint makes the ribbon only when it shows its UI; without it there is nothing to show.
            if (Globals.Ribbons.PrintableCalRibbon != null) StartUI();
        }

        private void StartUI()
        {
            Globals.Ribbons.PrintableCalRibbon.Initialize(Session.Settings, Session.License);
            ActivateLicenseViewModel.ShowProxyOptionsCommanded += (sender, e) => ShowOptions(ProgramOptionsViewModel.ProxyServerTabIndex);
            if (Session.License.IsNewInstallation)
                ShowDialog(new WelcomeWindow(Session.License.Welcome));
            else if (Session.License.Trial != null && !Session.Settings.SuppressNag)
                ShowDialog(new TrialWindow(Session.License.Trial));
        }

        /// <summary>The pane of the title, made on first asking when create is true; otherwise null until then.</summary>
        public CustomTaskPane GetTaskPane(string title, bool create)
        {
            CustomTaskPane pane = CustomTaskPanes.FirstOrDefault(x => x.Title == title);
            return pane != null || !create ? pane : CustomTaskPanes.Add(CreatePaneControl(title), title);
        }

        private UserControl CreatePaneControl(string title)
        {
            switch (title)
            {
                case "PrintableCal - Create Calendar":
                    return new CreateCalendarPaneControl(new CreateCalendarViewModel(Templates, DataUtils.GetTemplateFiles(), AddInType.Print), GenerateCalendar, CustomizeTemplate);
                case "PrintableCal - Insert Date":
                    return new InsertDatePaneControl(new InsertDateViewModel(false), InsertDate);
                case "PrintableCal - Insert Mini Calendar":
                    return new InsertMiniCalendarPaneControl(new InsertMiniCalendarViewModel(), InsertMiniCalendar);
                case "PrintableCal - Insert Legend":
                    var calendars = new CalendarDataSourcesViewModel(Session.Sources, Session.Calendars, Session.CalendarData, new CategoriesViewModel());
                    return new InsertLegendPaneControl(new InsertLegendViewModel(calendars, false), InsertLegend);
                default:
                    throw new ArgumentException("There is no pane '" + title + "'.", nameof(title));
            }
        }

        /// <summary>Generates the calendar of the template chosen last and pastes it onto the slide shown, showing the status window meanwhile.</summary>
        public void GenerateCalendar()
        {
            var status = new Status();
            var window = new StatusWindow(status);
            window.Show();
            try
            {
                Excel.Workbook workbook = Session.GenerateCalendar(ExcelApplication, null, status);
                if (workbook != null) Paste(workbook, Session.Settings.PasteFormatType);
                RefreshQuickCalendarMenu();
            }
            finally
            {
                window.Close();
            }
        }

        /// <summary>
        /// Pastes the cells of the first sheet onto the slide shown in the format, those of each
        /// further sheet onto a new blank slide after the one before, and closes the workbook.
        /// </summary>
        public void Paste(Excel.Workbook workbook, PasteFormatType format)
        {
            Slide slide = Application.ActiveWindow.View.Slide;
            foreach (Excel.Worksheet sheet in workbook.Sheets)
            {
                if (sheet.Index > 1) slide = Application.ActivePresentation.Slides.Add(slide.SlideIndex + 1, PpSlideLayout.ppLayoutBlank);
                sheet.UsedRange.Copy();
                slide.Shapes.PasteSpecial(PasteDataTypes[format]);
            }
            workbook.Close(false);
        }

        public void RefreshQuickCalendarMenu()
        {
            Globals.Ribbons.PrintableCalRibbon.RefreshQuickCalendarButton();
        }

        /// <summary>Shows the window as a dialog of PowerPoint's window.</summary>
        public bool? ShowDialog(Window window)
        {
            new WindowInteropHelper(window).Owner = new IntPtr(Application.HWND);
            return window.ShowDialog();
        }

        public void ShowOptions(int tabIndex = ProgramOptionsViewModel.ItemTemplateTabIndex)
        {
            var options = new ProgramOptionsViewModel(Session.Settings) { SelectedTabIndex = tabIndex };
            ShowDialog(new OptionsWindow(Session.Sources, Session.Calendars, Session.CalendarData, options, new CategoriesViewModel()));
        }

        public void ShowCarouselWindowOnTop(bool onTop)
        {
            TemplateCarouselWindow.ShowOnTop(onTop);
        }

        /// <summary>Puts the date in place of the text selected: its long text when that format is chosen, otherwise its short text.</summary>
        public void InsertDate(DateTime date)
        {
            Application.ActiveWindow.Selection.TextRange.Text = Session.Settings.InsertDateFormat == "Long" ? date.ToLongDateString() : date.ToShortDateString();
        }

        public void InsertMiniCalendar(MiniCalendarSettings settings)
        {
            InsertPicture(cell => SheetInserts.InsertMiniCalendar(cell, settings));
        }

        public void InsertLegend(LegendSettings settings)
        {
            InsertPicture(cell => SheetInserts.InsertLegend(cell, settings, Session.Calendars.SelectedCalendars, Session.Settings.Categories));
        }

        /// <summary>
        /// Puts cells into a new hidden workbook from A1 on, and pastes them onto the slide shown as
        /// a picture: what the Insert panes can't put into cells here goes in as a picture.
        /// </summary>
        private void InsertPicture(Action<Excel.Range> insert)
        {
            Excel.Workbook workbook = ExcelApplication.Workbooks.Add();
            insert(workbook.ActiveSheet.Cells[1, 1]);
            Paste(workbook, PasteFormatType.Picture);
        }

        /// <summary>Templates are customized in Excel: a template's Customize in the pane says so, as the ribbon's Customize does.</summary>
        private void CustomizeTemplate(TemplateFile templateFile)
        {
            ShowCarouselWindowOnTop(false);
            MessageBox.Show("PrintableCal templates can only be customized from within Excel.", "Customize Template", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ShowCarouselWindowOnTop(true);
        }
    }
}
