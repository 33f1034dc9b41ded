using System;
using System.Globalization;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    public static class CalendarUtils
    {
        /// <summary>
        /// Whether the item runs over more than one day. An all-day item ends at midnight after its
        /// last day, so that midnight is not a day of its own.
        /// </summary>
        public static bool IsMultiday(IScheduleItem item)
        {
            DateTime lastMoment = item.IsAllDay && item.EndDateTime > item.StartDateTime ? item.EndDateTime.AddTicks(-1) : item.EndDateTime;
            return lastMoment.Date > item.StartDateTime.Date;
        }

        /// <summary>Whether two time ranges overlap; ranges that only touch do not.</summary>
        public static bool TimeRangesIntersect(DateTime start1, DateTime end1, DateTime start2, DateTime end2)
        {
            return start1 < end2 && start2 < end1;
        }

        public static string GetTimeString(TimeFormat timeFormat, DateTime time)
        {
            switch (timeFormat)
            {
                case TimeFormat.Short:
                    string hour = time.ToString(time.Minute == 0 ? "%h" : "h:mm", CultureInfo.InvariantCulture);
                    return hour + (time.Hour < 12 ? "a" : "p");
                case TimeFormat.Hour12:
                    return time.ToString("h:mm tt", CultureInfo.InvariantCulture);
                case TimeFormat.Hour24:
                    return time.ToString("HH:mm", CultureInfo.InvariantCulture);
                case TimeFormat.Military:
                    return time.ToString("HHmm", CultureInfo.InvariantCulture);
                case TimeFormat.Numeric:
                    return time.ToString("h:mm", CultureInfo.InvariantCulture);
                default:
                    return time.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern, CultureInfo.CurrentCulture);
            }
        }
    }
}
