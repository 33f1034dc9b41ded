using System;
using System.Globalization;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    public static class CalendarUtils
    {
        /// <summary>Whether the item runs over more than one day.</summary>
        public static bool IsMultiday(IScheduleItem item)
        {
            return item.EndDateTime.Date > item.StartDateTime.Date;
        }

        /// <summary>Whether two time ranges overlap; ranges that only touch do not.</summary>
        public static bool TimeRangesIntersect(DateTime start1, DateTime end1, DateTime start2, DateTime end2)
        {
            return start1 < end2 && start2 < end1;
        }

        public static int GetWeekNumber(this DateTime date, DayOfWeek firstDayOfWeek)
        {
            return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(date, DateTimeFormatInfo.CurrentInfo.CalendarWeekRule, firstDayOfWeek);
        }

        /// <summary>
        /// Reads a time of day from a cell's text ("7:30 AM", "19:30", "7p", or a fraction of a day
        /// as Excel keeps times). Returns false, leaving timeOfDay as it was, when the text is no
        /// time. With midnightIsEndOfDay, 12:00 AM is read as 24:00.
        /// </summary>
        public static bool StringToTimeOfDay(string text, ref TimeSpan timeOfDay, bool midnightIsEndOfDay)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            TimeSpan result;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double fraction) && fraction >= 0 && fraction < 1)
                result = TimeSpan.FromMinutes(Math.Round(fraction * 24 * 60));
            else
            {
                // "7p" and "7:30a" are written as "7 PM" and "7:30 AM" before parsing.
                string expanded = System.Text.RegularExpressions.Regex.Replace(text, @"^(\d{1,2}(:\d{2})?)\s*([aApP])[mM]?$", m => m.Groups[1].Value + " " + m.Groups[3].Value.ToUpperInvariant() + "M");
                if (!DateTime.TryParse(expanded, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime parsed)
                    && !DateTime.TryParse(expanded, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out parsed))
                    return false;
                result = parsed.TimeOfDay;
            }
            timeOfDay = result == TimeSpan.Zero && midnightIsEndOfDay ? TimeSpan.FromHours(24) : result;
            return true;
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
