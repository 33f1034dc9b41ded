using System;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// The text, tooltip and appearance with which one item is written into a cell. The text
    /// follows ItemTemplate, whose [Time], [Time Zone], [Calendar Name], [Calendar Prefix], [Title],
    /// [Location] and [Occurrence] parts are each filled from their own template's [Value]. A bold
    /// time or title is marked &lt;b&gt;…&lt;/b&gt; in Text, for ExcelUtils.FormatCellText.
    /// </summary>
    public class ScheduleItemCell
    {
        public static string ItemTemplate { get; set; } = "[Time][Calendar Prefix][Title][Location]";
        public static string TimeTemplate { get; set; } = "[Value] ";
        public static string TimeZoneTemplate { get; set; } = "[Value] ";
        public static string CalendarNameTemplate { get; set; } = " ([Value]) ";
        public static string CalendarPrefixTemplate { get; set; } = "[Value] - ";
        public static string OccurrenceTemplate { get; set; } = " (#[Value])";
        public static string LocationTemplate { get; set; } = "; [Value]";

        public string Text { get; private set; } = "";
        public string Tooltip { get; private set; } = "";
        public IAppearance Appearance { get; private set; }
        public bool IsAllDay { get; private set; }
        public bool IsMultiday { get; private set; }

        public void Initialize(IScheduleItem item, TimeFormat timeFormat, bool includeStartTime = false, bool includeEndTime = false,
            bool includeLocation = false, bool includeDescription = false, bool includeDescriptionInTooltip = false,
            bool timeOnSeparateLine = false, bool locationOnSeparateLine = false, bool boldTime = false, bool boldTitle = false)
        {
            IsAllDay = item.IsAllDay;
            IsMultiday = CalendarUtils.IsMultiday(item);
            Appearance = item.Appearance ?? item.Owner?.ItemAppearance ?? new Appearance();

            string time = "";
            if (includeStartTime && !item.IsAllDay)
            {
                time = CalendarUtils.GetTimeString(timeFormat, item.StartDateTime);
                if (includeEndTime && item.EndDateTime != item.StartDateTime)
                    time += " - " + CalendarUtils.GetTimeString(timeFormat, item.EndDateTime);
                if (boldTime) time = "<b>" + time + "</b>";
                time = TimeTemplate.Replace("[Value]", time);
                if (timeOnSeparateLine) time = time.Trim() + "\n";
            }

            string location = "";
            if (includeLocation && !string.IsNullOrEmpty(item.Location))
                location = locationOnSeparateLine ? "\n" + item.Location : LocationTemplate.Replace("[Value]", item.Location);

            string prefix = item.Owner?.ItemPrefix;
            string text = ItemTemplate
                .Replace("[Time]", time)
                .Replace("[Time Zone]", ItemTemplate.Contains("[Time Zone]") && time != "" ? TimeZoneTemplate.Replace("[Value]", TimeZoneInfo.Local.StandardName) : "")
                .Replace("[Calendar Name]", item.Owner == null ? "" : CalendarNameTemplate.Replace("[Value]", item.Owner.CalendarName))
                .Replace("[Calendar Prefix]", string.IsNullOrEmpty(prefix) ? "" : CalendarPrefixTemplate.Replace("[Value]", prefix))
                .Replace("[Title]", boldTitle && !string.IsNullOrEmpty(item.Title) ? "<b>" + item.Title + "</b>" : item.Title)
                .Replace("[Location]", location)
                .Replace("[Occurrence]", item.OccurrenceNumber == null ? "" : OccurrenceTemplate.Replace("[Value]", item.OccurrenceNumber.ToString()));

            string description = string.IsNullOrEmpty(item.Description) ? "" : "\n" + item.Description.Trim();
            Text = (includeDescription ? text + description : text).Trim();
            // The tooltip is plain text: only cell text is formatted from the bold marks. It is given
            // only when asked for, and only when it adds to what the cell shows.
            string tooltip = includeDescriptionInTooltip ? Plain(text + description) : "";
            Tooltip = tooltip == Plain(Text) ? "" : tooltip;
        }

        private static string Plain(string text)
        {
            return text.Replace("<b>", "").Replace("</b>", "").Trim();
        }
    }
}
