/*
 * Saves and restores the program's state: settings as XML, the user's calendars as a protobuf
 * file, and template files in two folders. Loading calendars matches each saved record to an
 * installed source export by source name, creates a calendar from it, and applies the source
 * type's saved options before the calendar's own settings. ConvertToCalendarData runs the other
 * way. Option and setting values pass through ObjectToByteArray and ByteArrayToObject, and
 * appearance colors are stored as ARGB integers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using ProtoBuf;
using DialogResult = System.Windows.Forms.DialogResult;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace Pribedex.PrintableCal.Data.Utilities
{
    public static class DataUtils
    {
        /// <summary>
        /// Recomputed on each read from the roaming data folder; Extensions.Save writes to the same
        /// path.
        /// </summary>
        internal static string SettingsFile => Path.Combine(FileUtils.RoamingDataPath, "Settings.xml");

        /// <summary>
        /// Shared by LoadProgramSettings and Extensions.Save, so both read and write the same
        /// ProgramSettings XML shape.
        /// </summary>
        internal static readonly XmlSerializer SettingsSerializer = new XmlSerializer(typeof(ProgramSettings));

        /// <summary>The saved settings, or the defaults when none were saved.</summary>
        public static ProgramSettings LoadProgramSettings()
        {
            // A missing file gives the defaults, but a file that exists and doesn't deserialize
            // throws from Deserialize.
            if (!File.Exists(SettingsFile)) return new ProgramSettings();
            using (var reader = new StreamReader(SettingsFile))
            {
                return (ProgramSettings)SettingsSerializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Reads the saved calendars and adds them to the collection in their saved order. Each is
        /// created from the export of its source, given its saved fields, its source type's saved
        /// options and then its own settings. A calendar whose source is not installed is left out.
        /// The result is what the calendars are saved into.
        /// </summary>
        public static Calendars LoadCalendars(ProgramSettings settings, IEnumerable<Lazy<ICalendarSource, ICalendarSourceType>> sourceTypes, ICalendarCollection calendars)
        {
            // With no saved file, the collection is left untouched and an empty Calendars is
            // returned.
            if (!File.Exists(FileUtils.CalendarsDataFile)) return new Calendars();
            Calendars calendarData;
            using (FileStream stream = File.OpenRead(FileUtils.CalendarsDataFile))
            {
                calendarData = Serializer.Deserialize<Calendars>(stream);
            }

            // Materialized once, so the lookup for each saved calendar doesn't enumerate the
            // sequence again.
            List<Lazy<ICalendarSource, ICalendarSourceType>> types = sourceTypes.ToList();
            foreach (CalendarData data in calendarData.Data)
            {
                // Exports are matched by source name, and the first export with that name is used.
                Lazy<ICalendarSource, ICalendarSourceType> type = types.FirstOrDefault(x => x.Metadata.SourceName == data.SourceName);
                // A skipped record stays in calendarData.Data, so it is still in the returned
                // object.
                if (type == null) continue;

                ICalendarSource calendar = type.Value.Create();
                calendar.CalendarId = data.CalendarId;
                calendar.CalendarName = data.CalendarName;
                calendar.IsSelected = data.IsSelected;
                calendar.ItemPrefix = data.ItemPrefix;
                calendar.DataLocation = data.DataLocation;
                calendar.ItemAppearance = ConvertToAppearance(data.Appearance);

                // Type-level options go on before LoadSettings, so a calendar's own settings are
                // applied after them. Saved labels that the calendar doesn't offer are ignored.
                CalendarSourceSettings typeSettings = settings.CalendarSourceSettings.FirstOrDefault(x => x.SourceName == data.SourceName);
                if (typeSettings != null)
                    foreach (ExtendedOption option in typeSettings.ExtendedOptions)
                    {
                        ICalendarSourceOption calendarOption = calendar.CalendarOptions.FirstOrDefault(x => x.Label == option.Label);
                        if (calendarOption != null) calendarOption.Value = ByteArrayToObject(option.Value);
                    }

                // Settings are keyed by label, so ToDictionary throws if one record holds the same
                // label twice.
                calendar.LoadSettings(data.Settings.ToDictionary(setting => setting.Label, setting => ByteArrayToObject(setting.Value)));
                calendars.Add(calendar);
            }

            return calendarData;
        }

        public static CalendarData ConvertToCalendarData(ICalendarSource calendar)
        {
            var settings = new Dictionary<string, object>();
            // The calendar fills the dictionary itself; its keys become the labels read back in
            // LoadCalendars.
            calendar.SaveSettings(settings);
            var data = new CalendarData
            {
                SourceName = calendar.SourceName,
                CalendarId = calendar.CalendarId,
                CalendarName = calendar.CalendarName,
                IsSelected = calendar.IsSelected,
                ItemPrefix = calendar.ItemPrefix,
                DataLocation = calendar.DataLocation,
                Appearance = ConvertToAppearanceData(calendar.ItemAppearance)
            };
            // Each value is stored with ObjectToByteArray, the reverse of the ByteArrayToObject
            // call in LoadCalendars.
            data.Settings.AddRange(settings.Select(setting => new ExtendedOption { Label = setting.Key, Value = ObjectToByteArray(setting.Value) }));
            return data;
        }

        /// <summary>
        /// Colors come back from their ARGB integers; for example, opaque white is stored as -1
        /// (0xFFFFFFFF). Source isn't stored, so the result leaves it unset.
        /// </summary>
        public static IAppearance ConvertToAppearance(AppearanceData data)
        {
            return new Appearance
            {
                ForeColor = Color.FromArgb(data.ForeColorARGB),
                BackgroundColor = Color.FromArgb(data.BackgroundColorARGB),
                BorderColor = Color.FromArgb(data.BorderColorARGB),
                BorderThickness = data.BorderThickness,
                FontName = data.FontName,
                FontSize = data.FontSize,
                IsBold = data.IsBold,
                IsItalic = data.IsItalic,
                IsUnderline = data.IsUnderline,
                HorizontalAlignment = data.HorizontalAlignment
            };
        }

        /// <summary>
        /// The reverse of ConvertToAppearance; Source is not kept.
        /// </summary>
        public static AppearanceData ConvertToAppearanceData(IAppearance appearance)
        {
            return new AppearanceData
            {
                ForeColorARGB = appearance.ForeColor.ToArgb(),
                BackgroundColorARGB = appearance.BackgroundColor.ToArgb(),
                BorderColorARGB = appearance.BorderColor.ToArgb(),
                BorderThickness = appearance.BorderThickness,
                FontName = appearance.FontName,
                FontSize = appearance.FontSize,
                IsBold = appearance.IsBold,
                IsItalic = appearance.IsItalic,
                IsUnderline = appearance.IsUnderline,
                HorizontalAlignment = appearance.HorizontalAlignment
            };
        }

        /// <summary>Serializes an option or setting value, keeping its type; the type must be [Serializable].</summary>
        public static byte[] ObjectToByteArray(object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns the object with the type it had when ObjectToByteArray serialized it.
        /// </summary>
        public static object ByteArrayToObject(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>The template files: the built-in ones, then the user's, which replace built-in ones of the same title.</summary>
        public static List<TemplateFile> GetTemplateFiles()
        {
            // The built-in folder comes first, then the user's. Files with the same title are all
            // kept here.
            var templateFiles = new List<TemplateFile>();
            foreach (string folder in new[] { FileUtils.TemplatePathDefault, FileUtils.TemplatePathUserDefined })
            {
                // A folder that doesn't exist is skipped, so the result can be empty.
                if (!Directory.Exists(folder)) continue;
                // Paths are sorted ordinally, so the order within a folder doesn't depend on
                // Directory.GetFiles. Files that aren't valid templates are dropped.
                templateFiles.AddRange(Directory.GetFiles(folder, "*.xltp").OrderBy(path => path, StringComparer.Ordinal)
                    .Select(path => new TemplateFile(path)).Where(templateFile => templateFile.IsValid));
            }

            return templateFiles;
        }

        /// <summary>Asks for a template file and imports it; false when none was imported.</summary>
        public static bool ImportTemplate(ProgramSettings settings)
        {
            using (var dialog = new OpenFileDialog { Title = "Import Template", Filter = "Template files (*.xltp)|*.xltp" })
            {
                // If the dialog is cancelled, the && stops before any import and false is
                // returned.
                return dialog.ShowDialog() == DialogResult.OK && ImportTemplate(settings, dialog.FileName);
            }
        }

        /// <summary>
        /// Copies a template file into the user's templates, replacing one of the same name, and
        /// makes it the template selected next. A file that isn't a template is refused.
        /// </summary>
        public static bool ImportTemplate(ProgramSettings settings, string path)
        {
            var templateFile = new TemplateFile(path);
            if (!templateFile.IsValid)
            {
                FormError.ShowError("'" + Path.GetFileName(path) + "' is not a template file.");
                return false;
            }

            // The file keeps its name, and an existing user template of that name is overwritten.
            File.Copy(path, Path.Combine(FileUtils.TemplatePathUserDefined, Path.GetFileName(path)), true);
            // The title, not the file name, chooses the next template, and it is written to disk
            // at once.
            settings.DefaultTemplateTitle = templateFile.Title;
            settings.Save();
            return true;
        }
    }
}
