/*
 * Starts the Excel add-in the way Excel does, then drives the session work beneath its panes
 * against a live Excel application object. xUnit makes a new instance of the class for each test,
 * so the constructor's reset of user folders and licence runs before every test. Start must be
 * called before any member of the add-in is used. Workbooks a test adds stay open in the shared
 * Excel instance, and the workbook counts depend on that. Results are checked through workbook
 * contents, settings read back from disk and template files.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.UI;
using PrintableCalExcel;
using UI.Wpf.ViewModel;
using Xunit;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Tests
{
    /// <summary>
    /// The Excel add-in (007) started as Excel starts it, without its ribbon (Excel shows none
    /// here), and the work beneath its panes driven as they drive it. The windows (status, Welcome,
    /// validation) can't open here.
    /// </summary>
    public class ExcelAddInTests
    {
        /// <summary>
        /// Template style used as the default throughout. Lookups by it use Single, which throws if
        /// the composed templates have no such style or have two.
        /// </summary>
        private const string Rows = "Year - Months as Rows";
        /// <summary>
        /// Passed to the add-in as its Application service in Start, and also used by the tests to
        /// add and open workbooks.
        /// </summary>
        private readonly Application _excel = new Application();

        public ExcelAddInTests()
        {
            // Clears settings, licence and calendar files an earlier test may have saved, so each
            // test starts from a fresh install.
            UserFolders.Clear();
            // As in a new process: no licence, the free edition in force.
            Licensing.UpdateLicenseType(null, "");
        }

        /// <summary>What Excel does: the add-in made with VSTO's factory and Excel's services, then VSTO's start calls.</summary>
        private ThisAddIn Start()
        {
            // The Application service is registered before the container goes to the add-in's
            // constructor.
            var services = new ServiceContainer();
            services.AddService(typeof(Application), _excel);
            var addIn = new ThisAddIn(new ApplicationFactory(), services);
            // Initialize, then FinishInitialization, in that order; tests read Session only after
            // both have run.
            addIn.Initialize();
            addIn.FinishInitialization();
            return addIn;
        }

        [Fact]
        public void StartUpLoadsTheSettingsLicenceAndSavedCalendarsAndComposesTheTemplates()
        {
            // Settings are saved before start so the test can show the add-in reads them from disk
            // rather than making defaults.
            var saved = new ProgramSettings { DefaultTemplateTitle = Rows };
            saved.TemplateSettings.Add(new TemplateSettings { Style = Rows });
            // The start month is stored as serialized bytes; the last check of the first start
            // expects it back as a DateTime on the template's first option.
            saved.TemplateSettings[0].ExtendedOptions.Add(new ExtendedOption { Label = "Start month:", Value = DataUtils.ObjectToByteArray(new DateTime(2031, 1, 1)) });
            saved.Save();

            AddInSession session = Start().Session;
            // Same reference, not equal copies: the view models must share the session's settings
            // object.
            Assert.Same(session.Settings, BaseViewModel.ProgramSettings);
            Assert.Equal(Rows, session.Settings.DefaultTemplateTitle);
            // After the folders were cleared there is no licence file, so the install counts as
            // new with no trial, and the validator stays in the Lite, non-trial state the
            // constructor set.
            Assert.True(session.License.IsNewInstallation);
            Assert.Null(session.License.Trial);
            Assert.Equal((LicenseType.Lite, false), (LicenseValidator.Instance.LicenseType, LicenseValidator.Instance.IsTrial));
            // Styles are counted after Distinct, so the figure checks how many styles were
            // composed, not how long the list is.
            Assert.Equal(13, session.Templates.Select(t => t.Metadata.Style).Distinct().Count());
            Assert.Equal(new DateTime(2031, 1, 1), session.Templates.Single(t => t.Metadata.Style == Rows).Value.TemplateOptions[0].Value);

            // A Todoist calendar added and saved as the calendar list saves them, then found by the next start.
            ICalendarSource todoist = session.Sources.Single(s => s.Metadata.SourceName == "Todoist").Value.Create();
            todoist.CalendarName = "Errands";
            todoist.CalendarId = "7";
            todoist.ItemAppearance = new Appearance();
            todoist.LoadSettings(new System.Collections.Generic.Dictionary<string, object> { { "ApiToken", "token" } });
            // Converted to the stored form and added to the session's calendar data, which is then
            // written whole.
            session.CalendarData.Data.Add(DataUtils.ConvertToCalendarData(todoist));
            // The data folder is created first because the constructor cleared the user folders.
            Directory.CreateDirectory(FileUtils.LocalDataPath);
            // Written with protobuf to the calendars file that the next start reads.
            using (FileStream stream = File.Create(FileUtils.CalendarsDataFile)) ProtoBuf.Serializer.Serialize(stream, session.CalendarData);
            // A second add-in shows the calendar comes back from the file, not from the first
            // add-in's memory.
            Assert.Equal(new[] { "Errands" }, Start().Session.Calendars.Select(c => c.CalendarName));
        }

        [Fact]
        public void QuickCalendarGeneratesTheDefaultTemplateWithTheCalendarsTheLicenceAllows()
        {
            ThisAddIn addIn = Start();
            // A workbook that is open before generation, so the test can tell a new workbook from
            // the current one.
            Workbook current = _excel.Workbooks.Add();
            var work = new TestCalendar("Work", Color.Red);
            work.AddItem("Dentist", new DateTime(2025, 3, 14, 10, 0, 0), new DateTime(2025, 3, 14, 11, 0, 0));
            var home = new TestCalendar("Home", Color.Green);
            home.AddItem("Plumber", new DateTime(2025, 3, 15, 10, 0, 0), new DateTime(2025, 3, 15, 11, 0, 0));
            addIn.Session.Calendars.Add(work);
            addIn.Session.Calendars.Add(home);
            // The template's first option is its start month; starting in January puts both March
            // items inside the generated year.
            addIn.Templates.Single(t => t.Metadata.Style == Rows).Value.TemplateOptions[0].Value = new DateTime(2025, 1, 1);
            addIn.Session.Settings.DefaultTemplateTitle = Rows;

            // With a null target workbook, generation returns a new workbook.
            Workbook calendar = addIn.Session.GenerateCalendar(_excel, null, new Status());
            Assert.NotSame(current, calendar);
            Assert.True(Host.Shows(calendar, "Dentist"));
            // The free edition includes one calendar source.
            Assert.False(Host.Shows(calendar, "Plumber"));
            // Generation records the template in the recent list on disk; the list is read back
            // through the loader.
            Assert.Equal(new[] { Rows }, DataUtils.LoadProgramSettings().RecentTemplateTitles);

            // Into the current workbook: the calendar's sheets move there.
            Assert.Same(current, addIn.Session.GenerateCalendar(_excel, current, new Status()));
            // The calendar sheets were moved into the current workbook.
            Assert.True(Host.Shows(current, "Dentist"));
            // Two workbooks (the current one and the first generated one) show that the second
            // generation left no extra workbook open.
            Assert.Equal(2, _excel.Workbooks.Count);
        }

        [Fact]
        public void DateMiniCalendarAndLegendGoInAtTheActiveCell()
        {
            ThisAddIn addIn = Start();
            Worksheet sheet = _excel.Workbooks.Add().Sheets[1];
            addIn.Session.Calendars.Add(new TestCalendar("Work", Color.Red));

            // Each insert goes at the active cell, so the cell is selected first.
            sheet.Cells[5, 3].Select();
            addIn.InsertDate(new DateTime(2025, 3, 14));
            Assert.Equal(new DateTime(2025, 3, 14), (DateTime)sheet.Cells[5, 3].Value);

            sheet.Cells[2, 5].Select();
            // Two columns starting in February.
            addIn.InsertMiniCalendar(new MiniCalendarSettings { FirstMonthTicks = new DateTime(2025, 2, 1).Ticks, NumberOfColumns = 2 });
            // Headings are built with the current culture's format, so the check holds in any
            // locale.
            Assert.Equal(new DateTime(2025, 2, 1).ToString("MMMM yyyy"), (string)sheet.Cells[2, 5].Value);
            // The second month's heading is at column 13, eight columns right of column 5, so each
            // month block is expected to take eight columns.
            Assert.Equal(new DateTime(2025, 3, 1).ToString("MMMM yyyy"), (string)sheet.Cells[2, 13].Value);

            sheet.Cells[20, 2].Select();
            addIn.InsertLegend(new LegendSettings());
            // The colour swatch is compared as an OLE colour, the form Excel's Interior.Color
            // returns; the calendar name goes in the next column.
            Assert.Equal(ColorTranslator.ToOle(Color.Red), (int)sheet.Cells[20, 2].Interior.Color);
            Assert.Equal("Work", (string)sheet.Cells[20, 3].Value);
        }

        [Fact]
        public void ACustomizedTemplateSavedAsATemplateIsListed()
        {
            ThisAddIn addIn = Start();
            // Customizing opens the built-in template as a workbook in the user-defined template
            // folder, as the active workbook's path shows.
            addIn.CustomizeTemplate(DataUtils.GetTemplateFiles().Single(f => f.Title == Rows));
            Assert.Equal(FileUtils.TemplatePathUserDefined, Path.GetDirectoryName(_excel.ActiveWorkbook.FullName));

            // The title's slash can't go in a file name: the title keeps it, and the expected file
            // name "My Year-Rows.xltp" has a hyphen instead.
            addIn.SaveAsTemplate("My Year/Rows", Rows, "Mine");
            TemplateFile saved = DataUtils.GetTemplateFiles().Single(f => f.Title == "My Year/Rows");
            Assert.Equal((Rows, "Mine", "My Year-Rows.xltp"), (saved.Type, saved.Description, Path.GetFileName(saved.Filename)));
        }

        [Fact]
        public void TheCalendarFilterKeepsOnlyTheItemsItNames()
        {
            ThisAddIn addIn = Start();
            var work = new TestCalendar("Work", Color.Red);
            work.AddItem("Dentist", new DateTime(2025, 3, 14, 10, 0, 0), new DateTime(2025, 3, 14, 11, 0, 0));
            work.AddAllDayItem("Holiday", new DateTime(2025, 3, 17)).Categories.Add("Leave");
            work.AddAllDayItem("Conference", new DateTime(2025, 3, 18));
            addIn.Session.Calendars.Add(work);
            addIn.Templates.Single(t => t.Metadata.Style == Rows).Value.TemplateOptions[0].Value = new DateTime(2025, 1, 1);
            addIn.Session.Settings.DefaultTemplateTitle = Rows;

            // With all-day filtering on, only all-day items are shown, so the timed appointment
            // drops out.
            addIn.Session.Settings.FilterAllDayItems = true;
            Workbook calendar = addIn.Session.GenerateCalendar(_excel, null, new Status());
            Assert.Equal((false, true, true), (Host.Shows(calendar, "Dentist"), Host.Shows(calendar, "Holiday"), Host.Shows(calendar, "Conference")));

            // Categories are split on semicolons. " leave" matches the Holiday's "Leave" despite
            // the case and the space, "Travel" matches nothing, and Conference has no category, so
            // it drops out. The all-day filter is still on.
            addIn.Session.Settings.FilterCategories = "Travel; leave";
            calendar = addIn.Session.GenerateCalendar(_excel, null, new Status());
            Assert.Equal((false, true, false), (Host.Shows(calendar, "Dentist"), Host.Shows(calendar, "Holiday"), Host.Shows(calendar, "Conference")));
        }

        [Fact]
        public void TheLegendGoesInAsAPictureAtTheActiveCellWhenAsked()
        {
            ThisAddIn addIn = Start();
            Worksheet sheet = _excel.Workbooks.Add().Sheets[1];
            addIn.Session.Calendars.Add(new TestCalendar("Work", Color.Red));
            Range cell = sheet.Cells[20, 2];
            cell.Select();

            addIn.InsertLegend(new LegendSettings { InsertLegendAsPicture = true });

            // The picture is the sheet's only shape, and no text goes in the next cell, unlike the
            // cell-based legend.
            Assert.Equal(1, sheet.Shapes.Count);
            Microsoft.Office.Interop.Excel.Shape picture = sheet.Shapes[1];
            // Range positions come back as double and shape positions as float, hence the casts.
            Assert.Equal(((float)cell.Left, (float)cell.Top), (picture.Left, picture.Top));
            Assert.True(picture.Width > 0 && picture.Height > 0);
            Assert.Null(sheet.Cells[20, 3].Value);
            // No extra workbook is left open after the picture is made.
            Assert.Equal(1, _excel.Workbooks.Count);
        }

        [Fact]
        public void EachSourcesIconIsTheDrawingImageTheCalendarListTakes()
        {
            // Each source's icon XAML is parsed, and only its root element name is compared.
            var icons = Start().Session.Sources.Select(source => System.Xml.Linq.XElement.Parse(source.Value.CalendarIconXaml).Name).ToList();
            Assert.Equal(2, icons.Count);
            Assert.All(icons, name => Assert.Equal("{http://schemas.microsoft.com/winfx/2006/xaml/presentation}DrawingImage", name.ToString()));
        }

        [Fact]
        public void TheExampleStartsATemplateOfYearsFromTheGivenMonthsYear()
        {
            // GetTempFileName creates an empty file, which the example writes over.
            string output = Path.GetTempFileName();

            // Arguments are a template title, a year-month and the output path; an exit code of 0
            // means success.
            Assert.Equal(0, Example.Program.Main(new[] { "Year - 2 Years/Page", "2031-05", output }));

            // Sheets are 1-based; the second sheet is named for the two years starting at the
            // given month's year.
            Assert.Equal("2031-2032", ((Worksheet)_excel.Workbooks.Open(output).Sheets[2]).Name);
            File.Delete(output);
        }
    }
}
