using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using UI.Wpf.View.Windows;
using UI.Wpf.ViewModel;
using Excel = Microsoft.Office.Interop.Excel;
using Window = System.Windows.Window;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>
    /// What each add-in's ThisAddIn does the same in Excel, Word and PowerPoint. At start it takes
    /// up its session: the settings, the licence, the saved calendars, and the templates and
    /// calendar sources composed through MEF. When the host shows its ribbon, it initializes the
    /// ribbon, shows the Welcome or Trial window as the licence state calls for, and, when the
    /// settings allow it, checks for a newer version, which the Check for Updates window reports.
    /// It gives the ribbon its task panes, the generation and the dialogs; what goes into the host, and where,
    /// is the host's part.
    /// </summary>
    public abstract class OfficeAddIn : AddInBase
    {
        protected OfficeAddIn(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
            : base(factory, serviceProvider, primaryCookie, identifier)
        {
        }

        public AddInSession Session { get; private set; }

        public IEnumerable<Lazy<ITemplate, ITemplateType>> Templates => Session?.Templates;

        protected CustomTaskPaneCollection CustomTaskPanes { get; private set; }

        /// <summary>The host's ribbon, which the host makes only when it shows its UI; null until then.</summary>
        protected abstract RibbonBase Ribbon { get; }

        /// <summary>The handle of the host's window, which the dialogs belong to.</summary>
        protected abstract int Hwnd { get; }

        /// <summary>The kind of add-in the Create Calendar pane is for.</summary>
        protected abstract AddInType AddInType { get; }

        /// <summary>Whether the Insert panes can put cells into the host: the Insert Date pane then offers to select the cell, the Insert Legend pane cells rather than a picture.</summary>
        protected abstract bool CanInsertCells { get; }

        public override void Initialize()
        {
            base.Initialize();
            CustomTaskPanes = new CustomTaskPaneCollection();
        }

        public override void FinishInitialization()
        {
            Startup += ThisAddIn_Startup;
            base.FinishInitialization();
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Session = new AddInSession();
            // The host makes the ribbon only when it shows its UI; without it there is nothing to show.
            if (Ribbon != null) StartUI();
        }

        private void StartUI()
        {
            InitializeRibbon(Session.Settings, Session.License);
            ActivateLicenseViewModel.ShowProxyOptionsCommanded += (sender, e) => ShowOptions(ProgramOptionsViewModel.ProxyServerTabIndex);
            if (Session.License.IsNewInstallation)
                ShowDialog(new WelcomeWindow(Session.License.Welcome));
            else if (Session.License.Trial != null && !Session.Settings.SuppressNag)
                ShowDialog(new TrialWindow(Session.License.Trial));
            var updates = new UpdateChecker(Session.Settings, true);
            updates.UpdateCheckCompleted += (sender, info) => ShowDialog(new CheckForUpdatesWindow(new CheckForUpdatesViewModel(info)));
            updates.CheckForUpdate();
        }

        /// <summary>Calls the ribbon's Initialize with the settings and the licence.</summary>
        protected abstract void InitializeRibbon(ProgramSettings settings, LicensingViewModel license);

        /// <summary>The pane of the title, made on first asking when create is true; otherwise null until then.</summary>
        public CustomTaskPane GetTaskPane(string title, bool create)
        {
            CustomTaskPane pane = CustomTaskPanes.FirstOrDefault(x => x.Title == title);
            return pane != null || !create ? pane : CustomTaskPanes.Add(CreatePaneControl(title), title);
        }

        /// <summary>The control of the pane of the title: the panes of all three hosts; a host with more panes adds its own.</summary>
        protected virtual UserControl CreatePaneControl(string title)
        {
            switch (title)
            {
                case "PrintableCal - Create Calendar":
                    return new CreateCalendarPaneControl(new CreateCalendarViewModel(Templates, DataUtils.GetTemplateFiles(), AddInType), CalendarList(), GenerateCalendar, CustomizeTemplate);
                case "PrintableCal - Insert Date":
                    return new InsertDatePaneControl(new InsertDateViewModel(CanInsertCells), InsertDate);
                case "PrintableCal - Insert Mini Calendar":
                    return new InsertMiniCalendarPaneControl(new InsertMiniCalendarViewModel(), InsertMiniCalendar);
                case "PrintableCal - Insert Legend":
                    return new InsertLegendPaneControl(new InsertLegendViewModel(CalendarList(), CanInsertCells), InsertLegend);
                default:
                    throw new ArgumentException("There is no pane '" + title + "'.", nameof(title));
            }
        }

        /// <summary>The calendar list of a pane, over the session's sources, calendars and saved calendars.</summary>
        private CalendarDataSourcesViewModel CalendarList()
        {
            return new CalendarDataSourcesViewModel(Session.Sources, Session.Calendars, Session.CalendarData, new CategoriesViewModel());
        }

        /// <summary>Generates the calendar of the template chosen last and puts it where the host puts it, showing the status window meanwhile.</summary>
        public void GenerateCalendar()
        {
            var status = new Status();
            var window = new StatusWindow(status);
            window.Show();
            try
            {
                Generate(status);
                RefreshQuickCalendarMenu();
            }
            finally
            {
                window.Close();
            }
        }

        /// <summary>Generates the calendar through the session, reporting to the status, and puts it where the host puts it.</summary>
        public abstract void Generate(IStatus status);

        /// <summary>Calls the ribbon's RefreshQuickCalendarButton.</summary>
        public abstract void RefreshQuickCalendarMenu();

        /// <summary>Shows the window as a dialog of the host's window.</summary>
        public bool? ShowDialog(Window window)
        {
            new WindowInteropHelper(window).Owner = new IntPtr(Hwnd);
            return window.ShowDialog();
        }

        /// <summary>Shows the Options window; on OK, the settings are saved with the categories edited there, which are put in force.</summary>
        public void ShowOptions(int tabIndex = ProgramOptionsViewModel.ItemTemplateTabIndex)
        {
            var options = new ProgramOptionsViewModel(Session.Settings) { SelectedTabIndex = tabIndex };
            var categories = new CategoriesViewModel();
            if (ShowDialog(new OptionsWindow(Session.Sources, Session.Calendars, Session.CalendarData, options, categories)) != true) return;
            categories.Save();
            categories.ToCommonCategories();
        }

        public void ShowCarouselWindowOnTop(bool onTop)
        {
            TemplateCarouselWindow.ShowOnTop(onTop);
        }

        public abstract void InsertDate(DateTime date);

        public void InsertMiniCalendar(MiniCalendarSettings settings)
        {
            InsertCells(cell => SheetInserts.InsertMiniCalendar(cell, settings));
        }

        /// <summary>Inserts the legend as cells where the host can take them, unless the settings ask for a picture.</summary>
        public void InsertLegend(LegendSettings settings)
        {
            Action<Excel.Range> insert = cell => SheetInserts.InsertLegend(cell, settings, Session.Calendars.SelectedCalendars, Session.Settings.Categories);
            if (CanInsertCells && settings.InsertLegendAsPicture) InsertPicture(insert);
            else InsertCells(insert);
        }

        /// <summary>Has the insert put its cells in from a cell on, and brings them into the host.</summary>
        protected abstract void InsertCells(Action<Excel.Range> insert);

        /// <summary>Has the insert put its cells into a new hidden workbook from A1 on, and brings them into the host as a picture.</summary>
        protected abstract void InsertPicture(Action<Excel.Range> insert);

        public abstract void CustomizeTemplate(TemplateFile templateFile);
    }
}
