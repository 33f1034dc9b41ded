using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Pribedex.PrintableCal.Interfaces
{
    /// <summary>A calendar the user added: a MEF export of one kind of source, created per calendar.</summary>
    public interface ICalendarSource
    {
        string SourceName { get; }
        Image CalendarIcon { get; }
        string CalendarIconXaml { get; }
        string CalendarId { get; set; }
        string CalendarName { get; set; }
        List<ICalendarSourceOption> CalendarOptions { get; }
        string DataLocation { get; set; }
        bool IsAbleToImportCategories { get; }
        bool IsDataLocationVisible { get; }
        bool IsFeatured { get; }
        bool IsOnline { get; }
        bool IsSelected { get; set; }
        IAppearance ItemAppearance { get; set; }
        string ItemPrefix { get; set; }
        List<IScheduleItem> Items { get; }

        event EventHandler OnInvalidCredentials;

        /// <summary>A new, empty calendar of the same kind.</summary>
        ICalendarSource Create();

        void Dispose();

        List<ICategory> ImportCategories(ICalendarCollection calendars);
        Task<List<ICategory>> ImportCategoriesAsync(ICalendarCollection calendars);

        /// <summary>Loads the items in the range into Items; false with errors appended when it fails.</summary>
        bool InitializeItems(DateTime startRange, DateTime endRange, ref string errors);

        void LoadSettings(Dictionary<string, object> settings);
        void SaveSettings(Dictionary<string, object> settings);

        /// <summary>Asks the user for calendars of this kind and adds them to the collection.</summary>
        DialogResult ShowAddCalendarForm(ICalendarCollection calendars);

        bool UpdateCredentials(ICalendarCollection calendars);
    }

    /// <summary>MEF metadata of a calendar source export.</summary>
    public interface ICalendarSourceType
    {
        string SourceName { get; }
    }

    /// <summary>A setting of one calendar, shown in the options.</summary>
    public interface ICalendarSourceOption
    {
        string Label { get; }
        object Value { get; set; }
    }

    /// <summary>A category of items, with the appearance its items take.</summary>
    public interface ICategory
    {
        string Name { get; }
        IAppearance Appearance { get; }
    }
}
