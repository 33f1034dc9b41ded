using System;
using System.Collections.Generic;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// The order of items in a cell: grouped by calendar when GroupByCalendarDataSource is set,
    /// then by the start's day, all-day items first within a day, then by start, longer items
    /// first, then by title. Items that started on an earlier day lead, as the all-day areas that
    /// lay items out across days need.
    /// </summary>
    public class ScheduleItemComparer : IComparer<IScheduleItem>
    {
        public static bool GroupByCalendarDataSource { get; set; }

        public int Compare(IScheduleItem x, IScheduleItem y)
        {
            int result = GroupByCalendarDataSource ? string.Compare(x.Owner?.CalendarName, y.Owner?.CalendarName, StringComparison.CurrentCulture) : 0;
            if (result == 0) result = x.StartDateTime.Date.CompareTo(y.StartDateTime.Date);
            if (result == 0) result = y.IsAllDay.CompareTo(x.IsAllDay);
            if (result == 0) result = x.StartDateTime.CompareTo(y.StartDateTime);
            if (result == 0) result = y.EndDateTime.CompareTo(x.EndDateTime);
            if (result == 0) result = string.Compare(x.Title, y.Title, StringComparison.CurrentCulture);
            return result;
        }
    }
}
