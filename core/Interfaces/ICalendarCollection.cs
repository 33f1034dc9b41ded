using System;
using System.Collections.Generic;

namespace Pribedex.PrintableCal.Interfaces
{
    /// <summary>The user's calendars, and the items of the selected ones.</summary>
    public interface ICalendarCollection : IEnumerable<ICalendarSource>
    {
        int Count { get; }
        IList<ICalendarSource> SelectedCalendars { get; }

        /// <summary>Items of the selected calendars that have no date, such as tasks with no due date.</summary>
        IEnumerable<IScheduleItem> ItemsWithoutDates { get; }

        event EventHandler<CalendarEventArgs> CalendarAdded;
        event EventHandler<CalendarEventArgs> CalendarRemoved;
        event EventHandler<CalendarEventArgs> CalendarUpdated;

        void Add(ICalendarSource calendar);
        void Remove(ICalendarSource calendar);

        /// <summary>Puts the calendars in the given order; calendars not given follow it, in their old order.</summary>
        void Reorder(List<ICalendarSource> calendars);

        /// <summary>Loads the items of each selected calendar for the range.</summary>
        void Initialize(DateTime start, DateTime end, IStatus status);

        /// <summary>
        /// The loaded items that overlap the range, sorted: timed and all-day items as asked, items
        /// spanning several days only when includeMultiday, and only tasks when tasksOnly.
        /// </summary>
        List<IScheduleItem> GetItemsInRange(DateTime start, DateTime end, bool includeTimed, bool includeAllDay, bool includeMultiday, bool tasksOnly = false);
    }

    public class CalendarEventArgs : EventArgs
    {
        public CalendarEventArgs(ICalendarSource calendar)
        {
            Calendar = calendar;
        }

        public ICalendarSource Calendar { get; }
    }
}
