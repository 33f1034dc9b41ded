/*
 * Calendar source that owns the sample event used by the options previews. It holds a settable
 * name and id, and ItemPrefix, which defaults to "XYZ". The featured, data-location and
 * category-import flags are fixed at false. Get-only properties with no initializer, such as
 * Items, CalendarOptions and SourceName, keep their default values, so Items and CalendarOptions
 * are null and readers must allow for that.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    internal class ExampleCalendarSource : ICalendarSource
    {
        public string CalendarIconXaml => null;

        public string CalendarId { get; set; }

        public string CalendarName { get; set; }

        public List<ICalendarSourceOption> CalendarOptions { get; }

        public string DataLocation { get; set; }

        public bool IsAbleToImportCategories => false;

        public bool IsDataLocationVisible => false;

        public bool IsFeatured => false;

        public bool IsOnline { get; }

        public bool IsSelected { get; set; }

        public IAppearance ItemAppearance { get; set; }

        public List<IScheduleItem> Items { get; }

        /// <summary>
        /// The options previews substitute this prefix for [Value], so the default prefix template
        /// "[Value] - " previews as "XYZ - ".
        /// </summary>
        public string ItemPrefix { get; set; } = "XYZ";

        public string SourceName { get; }

        public ICalendarSource Create()
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }

        public List<ICategory> ImportCategories(ICalendarCollection calendars)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Task.FromResult runs ImportCategories synchronously, so any exception it raises comes
        /// from this call itself and is not stored in the returned task.
        /// </summary>
        public Task<List<ICategory>> ImportCategoriesAsync(ICalendarCollection calendars)
        {
            return Task.FromResult(ImportCategories(calendars));
        }

        public Image CalendarIcon { get; }

        public bool InitializeItems(DateTime startRange, DateTime endRange, ref string errors)
        {
            throw new NotImplementedException();
        }

        public void LoadSettings(Dictionary<string, object> settings)
        {
            throw new NotImplementedException();
        }

        public event EventHandler OnInvalidCredentials;

        public void SaveSettings(Dictionary<string, object> settings)
        {
            throw new NotImplementedException();
        }

        public DialogResult ShowAddCalendarForm(ICalendarCollection sources)
        {
            throw new NotImplementedException();
        }

        public bool UpdateCredentials(ICalendarCollection calendars)
        {
            throw new NotImplementedException();
        }
    }
}
