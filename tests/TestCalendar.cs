using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DialogResult = System.Windows.Forms.DialogResult;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Interfaces;

// The program keeps global state (shared template exports, the item order, the item text
// templates), as the add-in does in its one process, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A calendar whose items the test gives.</summary>
    public class TestCalendar : ICalendarSource
    {
        public TestCalendar(string name, Color background)
        {
            CalendarName = name;
            ItemAppearance = new Appearance { ForeColor = Color.White, BackgroundColor = background, BorderColor = Color.Navy };
        }

        public string SourceName => "Test";
        public Image CalendarIcon => null;
        public string CalendarIconXaml => "";
        public string CalendarId { get; set; } = "";
        public string CalendarName { get; set; }
        public List<ICalendarSourceOption> CalendarOptions { get; } = new List<ICalendarSourceOption>();
        public string DataLocation { get; set; } = "";
        public bool IsAbleToImportCategories => false;
        public bool IsDataLocationVisible => false;
        public bool IsFeatured => false;
        public bool IsOnline => false;
        public IAppearance ItemAppearance { get; set; }
        public string ItemPrefix { get; set; } = "";
        public bool IsSelected { get; set; } = true;
        public List<IScheduleItem> Items { get; } = new List<IScheduleItem>();
        public event EventHandler OnInvalidCredentials;

        public ICalendarSource Create() => new TestCalendar("", Color.White);
        public void Dispose() { }
        public List<ICategory> ImportCategories(ICalendarCollection calendars) => new List<ICategory>();
        public Task<List<ICategory>> ImportCategoriesAsync(ICalendarCollection calendars) => Task.FromResult(ImportCategories(calendars));
        public bool InitializeItems(DateTime startRange, DateTime endRange, ref string errors) => true;
        public void LoadSettings(Dictionary<string, object> settings) { }
        public void SaveSettings(Dictionary<string, object> settings) { }
        public DialogResult ShowAddCalendarForm(ICalendarCollection calendars) => DialogResult.Cancel;
        public bool UpdateCredentials(ICalendarCollection calendars) => false;

        public ScheduleItem AddItem(string title, DateTime start, DateTime end, bool allDay = false)
        {
            var item = new ScheduleItem(this) { Title = title, StartDateTime = start, EndDateTime = end, IsAllDay = allDay };
            Items.Add(item);
            return item;
        }

        /// <summary>An all-day item, ending as the sources end them: at the last minute of its last day.</summary>
        public ScheduleItem AddAllDayItem(string title, DateTime firstDay, int days = 1) =>
            AddItem(title, firstDay, firstDay.AddDays(days).AddMinutes(-1), allDay: true);
    }

    /// <summary>
    /// The user's folders for the whole test run, in a temporary folder removed when the run ends.
    /// Mono reads HOME once at start-up, but finds the application-data folders through XDG_* on
    /// every call; it keeps the folder of its data-protection key from first use to the end of the
    /// process, so the folders outlive each test and only the program's own folders are cleared.
    /// </summary>
    public static class UserFolders
    {
        private static readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "printablecal-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        static UserFolders()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Home, true);
        }

        /// <summary>Starts a test with no settings, calendars or user templates saved.</summary>
        public static void Clear()
        {
            foreach (string folder in new[] { FileUtils.RoamingDataPath, FileUtils.LocalDataPath })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    /// <summary>What the add-in does before a template generates: templates composed through MEF, a template file opened.</summary>
    public static class Host
    {
        private static readonly CompositionContainer Container = new CompositionContainer(new AggregateCatalog(
            Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Pribedex.PrintableCal.Addins.Templates.*.dll")
                .Select(file => new AssemblyCatalog(file))));

        public static ITemplate Template(string style) =>
            Container.GetExports<ITemplate, ITemplateType>().Single(export => export.Metadata.Style == style).Value;

        /// <summary>Opens the template file of a style: its file name is the style, with '-' for '/'.</summary>
        public static Workbook OpenTemplateFile(string style) =>
            new Application().Workbooks.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", style.Replace('/', '-') + ".xltp"));

        public static Workbook Generate(string style, ICalendarCollection calendars, params (string label, object value)[] options)
        {
            ITemplate template = Template(style);
            // The template is one shared export, so the options of an earlier test go back to their defaults.
            foreach (ITemplateOption option in template.TemplateOptions)
                option.ResetValue();
            foreach (var (label, value) in options)
                template.TemplateOptions.Single(option => option.Label == label).Value = value;
            Workbook workbook = OpenTemplateFile(style);
            template.Generate(workbook, calendars, new Status());
            return workbook;
        }

        /// <summary>Whether a cell's value or comment shows the text.</summary>
        public static bool Shows(Workbook workbook, string text)
        {
            foreach (Worksheet sheet in workbook.Sheets)
            {
                Range used = sheet.UsedRange;
                for (int row = used.Row; row < used.Row + used.Rows.Count; row++)
                    for (int column = used.Column; column < used.Column + used.Columns.Count; column++)
                    {
                        Range cell = sheet.Cells[row, column];
                        if ((Convert.ToString((object)cell.Value) + cell.Comment?.Text()).Contains(text)) return true;
                    }
            }
            return false;
        }

        public static CalendarCollection Calendars(params ICalendarSource[] sources)
        {
            var calendars = new CalendarCollection();
            foreach (var source in sources) calendars.Add(source);
            return calendars;
        }
    }
}
