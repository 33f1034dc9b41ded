using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.UI;
using UI.Wpf.View.Windows;
using UI.Wpf.ViewModel;
using Window = System.Windows.Window;

namespace PrintableCalExcel
{
    /// <summary>
    /// The Excel add-in, as Excel calls it. At start it takes up its session: the settings, the
    /// licence, the saved calendars, and the templates and calendar sources composed through MEF.
    /// When Excel shows its ribbon, it initializes the ribbon and shows the Welcome or Trial window
    /// as the licence state calls for. It gives the ribbon its task panes, the generation and the
    /// dialogs, and does the panes' work in the active workbook.
    /// </summary>
    public partial class ThisAddIn
    {
        public AddInSession Session { get; private set; }

        public IEnumerable<Lazy<ITemplate, ITemplateType>> Templates => Session?.Templates;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Session = new AddInSession();
            // Excel makes the ribbon only when it shows its UI; without it there is nothing to show.
            if (Globals.Ribbons.ribbon != null) StartUI();
        }

        private void StartUI()
        {
            Globals.Ribbons.ribbon.Initialize(Session.Settings, Session.License);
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
                    return new CreateCalendarPaneControl(new CreateCalendarViewModel(Templates, DataUtils.GetTemplateFiles(), AddInType.Excel), GenerateCalendar, CustomizeTemplate);
                case "PrintableCal - Customize Template":
                    return new CustomizeTemplatePaneControl(new CustomizeTemplateViewModel(Templates, DataUtils.GetTemplateFiles()), CustomizeTemplate);
                case "PrintableCal - Insert Date":
                    return new InsertDatePaneControl(new InsertDateViewModel(true), InsertDate);
                case "PrintableCal - Insert Mini Calendar":
                    return new InsertMiniCalendarPaneControl(new InsertMiniCalendarViewModel(), InsertMiniCalendar);
                case "PrintableCal - Insert Legend":
                    var calendars = new CalendarDataSourcesViewModel(Session.Sources, Session.Calendars, Session.CalendarData, new CategoriesViewModel());
                    return new InsertLegendPaneControl(new InsertLegendViewModel(calendars, true), InsertLegend);
                case "PrintableCal - Save as Template":
                    string path = Application.ActiveWorkbook?.FullName;
                    return new SaveAsTemplatePaneControl(new SaveAsTemplateViewModel(Templates, Session.Settings, File.Exists(path) ? new TemplateFile(path) : null), SaveAsTemplate);
                default:
                    throw new ArgumentException("There is no pane '" + title + "'.", nameof(title));
            }
        }

        /// <summary>Generates the calendar of the template chosen last, into the active workbook or a new one as chosen, showing the status window meanwhile.</summary>
        public void GenerateCalendar()
        {
            var status = new Status();
            var window = new StatusWindow(status);
            window.Show();
            try
            {
                Session.GenerateCalendar(Application, Session.Settings.TargetCurrent ? Application.ActiveWorkbook : null, status);
                RefreshQuickCalendarMenu();
            }
            finally
            {
                window.Close();
            }
        }

        public void RefreshQuickCalendarMenu()
        {
            Globals.Ribbons.ribbon.RefreshQuickCalendarButton();
        }

        /// <summary>Shows the window as a dialog of Excel's window.</summary>
        public bool? ShowDialog(Window window)
        {
            new WindowInteropHelper(window).Owner = new IntPtr(Application.Hwnd);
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

        /// <summary>
        /// Writes the date into the active cell, as a date or as its short or long text. Then, as
        /// chosen, the cell is selected, or selected and opened for editing (F2).
        /// </summary>
        public void InsertDate(DateTime date)
        {
            Range cell = Application.ActiveCell;
            string format = Session.Settings.InsertDateFormat;
            cell.Value = format == "Short" ? date.ToShortDateString() : format == "Long" ? date.ToLongDateString() : (object)date.Date;
            if (Session.Settings.ActivateCellType == ActivateCellType.None) return;
            cell.Select();
            if (Session.Settings.ActivateCellType == ActivateCellType.Edit) Application.SendKeys("{F2}");
        }

        public void InsertMiniCalendar(MiniCalendarSettings settings)
        {
            SheetInserts.InsertMiniCalendar(Application.ActiveCell, settings);
        }

        public void InsertLegend(LegendSettings settings)
        {
            SheetInserts.InsertLegend(Application.ActiveCell, settings, Session.Calendars.SelectedCalendars, Session.Settings.Categories);
        }

        /// <summary>
        /// Opens the template file to edit. A template not yet among the user's is copied there
        /// first, so that the copy is edited and the installed one can be restored.
        /// </summary>
        public void CustomizeTemplate(TemplateFile templateFile)
        {
            string path = Path.Combine(FileUtils.TemplatePathUserDefined, Path.GetFileName(templateFile.Filename));
            if (!File.Exists(path)) File.Copy(templateFile.Filename, path);
            Application.Workbooks.Open(path);
        }

        /// <summary>
        /// Saves the active workbook as the template of the pane, once it passes the rules of the
        /// style chosen. Otherwise the validation window lists the problems: Retry checks again, and
        /// when there are only warnings, Continue saves anyway.
        /// </summary>
        private void SaveAsTemplate(SaveAsTemplateViewModel saveAs)
        {
            ITemplate template = Templates.First(x => x.Metadata.Style == saveAs.SelectedTemplateStyle).Value;
            List<ValidationResult> problems = template.Validate(Application.ActiveWorkbook).Where(x => x.Type != ValidationResultType.Success).ToList();
            if (problems.Count == 0)
            {
                Save();
                return;
            }

            var validation = new TemplateValidationViewModel(problems, new SaveTemplateCommandedEventArgs());
            var window = new ValidationWindow(validation);
            validation.SaveTemplateCommanded += (sender, e) =>
            {
                window.Close();
                SaveAsTemplate(saveAs);
            };
            validation.SaveTemplateWithWarningsCommanded += (sender, e) =>
            {
                window.Close();
                if (validation.IsValid) Save();
            };
            ShowDialog(window);

            void Save()
            {
                string path = SaveAsTemplate(saveAs.TemplateName, saveAs.SelectedTemplateStyle, saveAs.TemplateDescription);
                if (saveAs.IsExportToFileChecked) new TemplateFile(path).Export();
            }
        }

        /// <summary>Saves the active workbook, with the title, style and description, as a template file among the user's; returns its path.</summary>
        public string SaveAsTemplate(string title, string style, string description)
        {
            Workbook workbook = Application.ActiveWorkbook;
            workbook.BuiltinDocumentProperties["Title"].Value = title;
            workbook.BuiltinDocumentProperties["Subject"].Value = style;
            workbook.BuiltinDocumentProperties["Comments"].Value = description ?? "";
            string fileName = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
            string path = Path.Combine(FileUtils.TemplatePathUserDefined, fileName + ".xltp");
            workbook.SaveAs(path, XlFileFormat.xlXMLSpreadsheet);
            return path;
        }
    }
}
