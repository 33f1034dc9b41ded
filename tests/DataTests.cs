/*
 * Tests that the user's data survives a save and a reload. ProgramSettings goes through Save and
 * LoadProgramSettings. Calendars are found through a MEF catalog, written to the calendars data
 * file with protobuf-net and read back by LoadCalendars. Template files are listed, imported,
 * deleted or refused. xUnit builds a new DataTests for each test, so the constructor's
 * UserFolders.Clear runs before every test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using ProtoBuf;
using Xunit;

namespace Tests
{
    /// <summary>A calendar source that keeps one setting of its own, exported as the add-in's sources are.</summary>
    [Export(typeof(ICalendarSource))]
    [ExportMetadata("SourceName", "Kept")]
    public class KeptSettingCalendar : TestCalendar, ICalendarSource
    {
        /// <summary>
        /// Every calendar starts with the same placeholder name and white; the test sets its name,
        /// id, color and token after Create.
        /// </summary>
        public KeptSettingCalendar() : base("", Color.White) { }

        public string Token { get; set; }

        string ICalendarSource.SourceName => "Kept";
        ICalendarSource ICalendarSource.Create() => new KeptSettingCalendar();
        /// <summary>
        /// Reads back exactly what SaveSettings wrote. A missing "Token" key makes the dictionary
        /// indexer throw, and a value that is not a string makes the cast throw.
        /// </summary>
        void ICalendarSource.LoadSettings(Dictionary<string, object> settings) => Token = (string)settings["Token"];
        /// <summary>
        /// Dictionary.Add throws if "Token" is already in the dictionary, so each source must get a
        /// dictionary of its own.
        /// </summary>
        void ICalendarSource.SaveSettings(Dictionary<string, object> settings) => settings.Add("Token", Token);
    }

    /// <summary>The user's settings, calendars and templates, kept in a temporary home.</summary>
    public class DataTests
    {
        public DataTests()
        {
            UserFolders.Clear();
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            // Fills at least one value in each nested settings object, so that any part the save
            // leaves out changes the XML compared below. The password is encrypted before it is
            // stored.
            var settings = new ProgramSettings
            {
                ShowExampleCarousel = false,
                DefaultTemplateTitle = "Year - Months as Rows",
                PaperSize = PaperSize.A4,
                PasteFormatType = PasteFormatType.Html,
                ActivateCellType = ActivateCellType.None,
                CachedSubscription = new CachedSubscription { CacheExpirationTicks = 42 },
                LegendSettings = new LegendSettings { LegendType = LegendType.ByCategory, SelectedCategories = { "Holiday" } },
                MiniCalendarSettings = new MiniCalendarSettings { Flow = MiniCalendarFlow.TopToBottom },
                ProxySettings = new ProxySettings { ProxyServer = "proxy", ProxyPort = 8080, RequiresAuthentication = true, EncryptedPassword = Security.EncryptString(Security.ToSecureString("pässword")) }
            };
            settings.RecentTemplateTitles.Add("Year - Photo Calendar");
            settings.Presets.Add(new PresetData { Name = "Work", CalendarIds = { "1", "2" } });
            settings.Categories.Add(new CategoryData { Name = "Holiday", Appearance = DataUtils.ConvertToAppearanceData(new Appearance { BackgroundColor = Color.Gold }) });
            // Extended option values are kept as byte arrays. The year 2027 is turned into bytes
            // here and back into an int after the reload.
            settings.TemplateSettings.Add(new TemplateSettings { Style = "Year - Photo Calendar", ExtendedOptions = { new ExtendedOption { Label = "Year", Value = DataUtils.ObjectToByteArray(2027) } } });
            settings.Save();

            ProgramSettings read = DataUtils.LoadProgramSettings();
            // Comparing the XML-serialized forms checks every serialized property at once, without
            // ProgramSettings needing an Equals of its own.
            Assert.Equal(Xml(settings), Xml(read));
            Assert.Equal(2027, DataUtils.ByteArrayToObject(read.TemplateSettings[0].ExtendedOptions[0].Value));
            Assert.Equal("pässword", Security.ToInsecureString(Security.DecryptString(read.ProxySettings.EncryptedPassword)));
        }

        [Fact]
        public void CalendarsAreSavedAndRestoredInOrder()
        {
            // The catalog holds only KeptSettingCalendar, so sourceTypes has one export, and its
            // metadata carries the source name "Kept".
            List<Lazy<ICalendarSource, ICalendarSourceType>> sourceTypes =
                new CompositionContainer(new TypeCatalog(typeof(KeptSettingCalendar))).GetExports<ICalendarSource, ICalendarSourceType>().ToList();
            var calendars = new CalendarCollection();
            foreach (var (name, color) in new[] { ("Work", Color.Red), ("Home", Color.Green) })
            {
                var calendar = (KeptSettingCalendar)sourceTypes[0].Value.Create();
                calendar.CalendarName = name;
                calendar.CalendarId = name.ToLower();
                calendar.ItemAppearance.BackgroundColor = color;
                calendar.Token = "token of " + name;
                calendars.Add(calendar);
            }
            // The calendars were added as Work, Home; reversing gives Home, Work. Deselecting the
            // first then deselects Home, which is why the restored flags are false, true.
            calendars.Reorder(calendars.Reverse().ToList());
            calendars.First().IsSelected = false;

            // Saved as the calendar list saves them (CalendarDataSourcesViewModel.SaveCalendars).
            var calendarData = new Calendars();
            calendarData.Data.AddRange(calendars.Select(DataUtils.ConvertToCalendarData));
            // File.Create does not create missing folders, so the local data folder is made first.
            Directory.CreateDirectory(FileUtils.LocalDataPath);
            using (FileStream stream = File.Create(FileUtils.CalendarsDataFile)) Serializer.Serialize(stream, calendarData);

            var restored = new CalendarCollection();
            DataUtils.LoadCalendars(new ProgramSettings(), sourceTypes, restored);
            Assert.Equal(new[] { "Home", "Work" }, restored.Select(calendar => calendar.CalendarName));
            Assert.Equal(new[] { "home", "work" }, restored.Select(calendar => calendar.CalendarId));
            Assert.Equal(new[] { false, true }, restored.Select(calendar => calendar.IsSelected));
            // Colors are compared as ARGB values because Color equality also compares names, and a
            // known color such as Green would not equal one rebuilt from its ARGB value.
            Assert.Equal(new[] { Color.Green.ToArgb(), Color.Red.ToArgb() }, restored.Select(calendar => calendar.ItemAppearance.BackgroundColor.ToArgb()));
            // The tokens coming back in the new order show that each source's own setting was
            // saved and loaded with its calendar.
            Assert.Equal(new[] { "token of Home", "token of Work" }, restored.Cast<KeptSettingCalendar>().Select(calendar => calendar.Token));
        }

        [Fact]
        public void TemplateFilesAreListedImportedAndDeleted()
        {
            List<TemplateFile> builtIn = DataUtils.GetTemplateFiles();
            // Every .xltp file in the default template folder is expected in the list.
            Assert.Equal(Directory.GetFiles(FileUtils.TemplatePathDefault, "*.xltp").Length, builtIn.Count);
            TemplateFile rows = builtIn.Single(file => file.Title == "Year - Months as Rows");
            Assert.Equal("Year - Months as Rows", rows.Type);
            Assert.StartsWith("Twelve months as rows", rows.Description);

            // A copy under another title, imported as the ribbon's Import button does with the file chosen.
            string copy = Path.Combine(Path.GetTempPath(), "My Year.xltp");
            // Only the Title element is changed, so the copy keeps the built-in's type, "Year -
            // Months as Rows", under a title that does not collide with it.
            File.WriteAllText(copy, File.ReadAllText(rows.Filename).Replace("<Title>Year - Months as Rows</Title>", "<Title>My Year</Title>"));
            Assert.True(DataUtils.ImportTemplate(new ProgramSettings(), copy));
            TemplateFile imported = DataUtils.GetTemplateFiles().Single(file => file.Title == "My Year");
            // The imported file lands in the user-defined template folder.
            Assert.Equal(("Year - Months as Rows", FileUtils.TemplatePathUserDefined), (imported.Type, Path.GetDirectoryName(imported.Filename)));
            // Importing also makes the imported template the default one in the saved settings.
            Assert.Equal("My Year", DataUtils.LoadProgramSettings().DefaultTemplateTitle);

            imported.Delete();
            Assert.DoesNotContain(DataUtils.GetTemplateFiles(), file => file.Title == "My Year");
        }

        [Fact]
        public void AFileThatIsNotATemplateIsRefused()
        {
            // Both files have the template extension: one is plain text and the other is XML with
            // only a title. Neither is valid, so the extension and a title alone are not enough.
            string notes = Path.Combine(Path.GetTempPath(), "notes.xltp");
            File.WriteAllText(notes, "Dentist on Tuesday");
            Assert.False(new TemplateFile(notes).IsValid);
            File.WriteAllText(notes, "<Workbook><Title>Notes</Title></Workbook>");
            Assert.False(new TemplateFile(notes).IsValid);
        }

        private static string Xml(ProgramSettings settings)
        {
            // Helper behind the settings comparison above.
            var writer = new StringWriter();
            new XmlSerializer(typeof(ProgramSettings)).Serialize(writer, settings);
            return writer.ToString();
        }
    }
}
