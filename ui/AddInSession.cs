using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using UI.Wpf.View.Windows;
using UI.Wpf.ViewModel;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>
    /// What an add-in holds from its start in an Office process, the same in Excel, Word and
    /// PowerPoint: the settings, the licence, the templates and calendar sources composed through
    /// MEF from the add-in's folder, with the templates' saved options, the saved calendars, and
    /// the saved categories in force. It also makes the calendars, in Excel workbooks.
    /// </summary>
    public class AddInSession
    {
        public AddInSession()
        {
            Settings = DataUtils.LoadProgramSettings();
            BaseViewModel.ProgramSettings = Settings;

            string folder = Path.GetDirectoryName(new Uri(typeof(AddInSession).Assembly.CodeBase).LocalPath);
            var parts = new CompositionContainer(new AggregateCatalog(Directory.GetFiles(folder, "Pribedex.PrintableCal.Addins.*.dll").Select(Catalog)));
            Templates = parts.GetExports<ITemplate, ITemplateType>().ToList();
            Sources = parts.GetExports<ICalendarSource, ICalendarSourceType>().ToList();
            foreach (TemplateSettings saved in Settings.TemplateSettings)
            {
                foreach (ITemplateOption option in Templates.Where(t => t.Metadata.Style == saved.Style).SelectMany(t => t.Value.TemplateOptions))
                {
                    ExtendedOption value = saved.ExtendedOptions.FirstOrDefault(x => x.Label == option.Label);
                    if (value != null) option.Value = DataUtils.ByteArrayToObject(value.Value);
                }
            }

            CalendarData = DataUtils.LoadCalendars(Settings, Sources, Calendars);
            Categories.Collection.Clear();
            Categories.Collection.AddRange(Settings.Categories.Select(category => new Category(category.Name, DataUtils.ConvertToAppearance(category.Appearance))));
            License = new LicensingViewModel(CalendarData);
            BaseViewModel.Licensing = License;
        }

        public ProgramSettings Settings { get; }
        public LicensingViewModel License { get; }
        public List<Lazy<ITemplate, ITemplateType>> Templates { get; }
        public List<Lazy<ICalendarSource, ICalendarSourceType>> Sources { get; }
        public CalendarCollection Calendars { get; } = new CalendarCollection();

        /// <summary>The saved calendars as read, which the calendar list saves into.</summary>
        public Calendars CalendarData { get; }

        /// <summary>
        /// Makes the calendar of the template file chosen last (Settings.DefaultTemplateTitle) in a
        /// new workbook opened from that file, with the selected calendars, as many as the licence
        /// allows, and their items as the calendar filter keeps them, and reports its progress to
        /// the status. A file that fails its template's rules is closed and its errors are shown.
        /// With a target workbook, the calendar's sheets then move into it. The title goes first in the recent titles. Returns the workbook that holds
        /// the calendar, or null when the rules failed.
        /// </summary>
        public Workbook GenerateCalendar(Application excel, Workbook target, IStatus status)
        {
            TemplateFile file = DataUtils.GetTemplateFiles().LastOrDefault(x => x.Title == Settings.DefaultTemplateTitle);
            ITemplate template = Templates.FirstOrDefault(t => t.Metadata.Style == file?.Type)?.Value;
            if (template == null)
                throw new InvalidOperationException("No template is chosen yet. Choose one under Create Calendar.");

            Workbook workbook = excel.Workbooks.Add(file.Filename);
            List<ValidationResult> errors = template.Validate(workbook).Where(x => x.Type == ValidationResultType.Error).ToList();
            if (errors.Count > 0)
            {
                workbook.Close(false);
                ShowValidationWindow(errors);
                return null;
            }

            var calendars = new CalendarCollection
            {
                FilterCategories = Settings.FilterCategories,
                FilterAllDayItems = Settings.FilterAllDayItems,
                FilterTimedItems = Settings.FilterTimedItems
            };
            foreach (ICalendarSource calendar in Calendars.SelectedCalendars.Take(LicenseValidator.Instance.MaxDataSources))
                calendars.Add(calendar);
            template.Generate(workbook, calendars, status);

            Settings.RecentTemplateTitles.Remove(file.Title);
            Settings.RecentTemplateTitles.Insert(0, file.Title);
            Settings.Save();

            if (target == null) return workbook;
            foreach (Worksheet sheet in workbook.Sheets)
                sheet.Copy(After: target.Sheets[target.Sheets.Count]);
            workbook.Close(false);
            return target;
        }

        private static void ShowValidationWindow(List<ValidationResult> errors)
        {
            var validation = new TemplateValidationViewModel(errors, null)
            {
                Header = "The calendar can't be made, because the template file has these problems..."
            };
            new ValidationWindow(validation).ShowDialog();
        }

        /// <summary>
        /// The exports of an add-in assembly. A type that can't be loaded here (a source's window,
        /// where WPF is missing) is left out, where an AssemblyCatalog would fail altogether.
        /// </summary>
        private static ComposablePartCatalog Catalog(string file)
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(file).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(type => type != null).ToArray();
            }
            return new TypeCatalog(types);
        }
    }
}
