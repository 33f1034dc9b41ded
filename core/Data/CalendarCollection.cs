/*
 * Holds the user's calendars in order and raises events when one is added or removed. Generation
 * works in two steps. Initialize asks each selected calendar to load its items for a date range,
 * moving the status forward and showing every calendar's errors together at the end.
 * GetItemsInRange and ItemsWithoutDates then read the items that the selected calendars currently
 * hold, passed through the all-day/timed and category filters of Items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Data
{
    /// <summary>
    /// The user's calendars; generation reads the items of the selected ones that the filter keeps:
    /// with categories named, only the items in one of them; only all-day items, or only timed ones.
    /// </summary>
    public class CalendarCollection : ICalendarCollection
    {
        private readonly List<ICalendarSource> _calendars = new List<ICalendarSource>();

        public int Count => _calendars.Count;

        /// <summary>The categories whose items are kept, separated by ';'; none named keeps every item.</summary>
        public string FilterCategories { get; set; } = "";

        /// <summary>Only all-day items are kept.</summary>
        public bool FilterAllDayItems { get; set; }

        /// <summary>Only timed items are kept.</summary>
        public bool FilterTimedItems { get; set; }

        /// <summary>
        /// A new list on each read, built from the calendars' IsSelected flags at that moment.
        /// </summary>
        public IList<ICalendarSource> SelectedCalendars => _calendars.Where(calendar => calendar.IsSelected).ToList();

        /// <summary>
        /// Items with no start date are marked by DateTime.MinValue.
        /// </summary>
        public IEnumerable<IScheduleItem> ItemsWithoutDates => Items.Where(item => item.StartDateTime == DateTime.MinValue);

        private IEnumerable<IScheduleItem> Items
        {
            get
            {
                // Blank entries are dropped, so "Work; ;Home" names two categories, and null or ""
                // names none.
                List<string> categories = (FilterCategories ?? "").Split(';').Select(x => x.Trim()).Where(x => x != "").ToList();
                // With both FilterAllDayItems and FilterTimedItems set, no item passes. When
                // categories are named, only ScheduleItem instances can match, by a
                // case-insensitive comparison in the current culture.
                return SelectedCalendars.SelectMany(calendar => calendar.Items).Where(item =>
                    (item.IsAllDay ? !FilterTimedItems : !FilterAllDayItems) &&
                    (categories.Count == 0 || item is ScheduleItem scheduleItem && scheduleItem.Categories.Any(x => categories.Contains(x, StringComparer.CurrentCultureIgnoreCase))));
            }
        }

        public event EventHandler<CalendarEventArgs> CalendarAdded;
        public event EventHandler<CalendarEventArgs> CalendarRemoved;
        public event EventHandler<CalendarEventArgs> CalendarUpdated;

        public void Add(ICalendarSource calendar)
        {
            _calendars.Add(calendar);
            CalendarAdded?.Invoke(this, new CalendarEventArgs(calendar));
        }

        public void Remove(ICalendarSource calendar)
        {
            // The event is raised only when the calendar was actually in the collection.
            if (_calendars.Remove(calendar)) CalendarRemoved?.Invoke(this, new CalendarEventArgs(calendar));
        }

        public void Reorder(List<ICalendarSource> calendars)
        {
            // Calendars in the given list that are already in the collection come first, in that
            // order, followed by the rest in their current order. Calendars not in the collection
            // are ignored.
            List<ICalendarSource> order = calendars.Where(_calendars.Contains).Concat(_calendars.Except(calendars)).ToList();
            _calendars.Clear();
            _calendars.AddRange(order);
        }

        public void Initialize(DateTime start, DateTime end, IStatus status)
        {
            IList<ICalendarSource> selected = SelectedCalendars;
            double startPercent = status.PercentComplete;
            string errors = "";
            for (int i = 0; i < selected.Count; i++)
            {
                // All calendars share ten percentage points; for example, four calendars starting
                // at 20 begin at 20, 22.5, 25 and 27.5.
                status.StartOperation("Retrieving data from " + selected[i].CalendarName + "...", startPercent + i * 10.0 / selected.Count);
                string calendarErrors = "";
                // A failed calendar does not stop the others; its messages are added as a "Name:
                // message" line.
                if (!selected[i].InitializeItems(start, end, ref calendarErrors))
                    errors += selected[i].CalendarName + ": " + calendarErrors + Environment.NewLine;
                status.EndOperation();
            }
            if (errors != "") FormError.ShowError(errors);
        }

        public List<IScheduleItem> GetItemsInRange(DateTime start, DateTime end, bool includeTimed, bool includeAllDay, bool includeMultiday, bool tasksOnly = false)
        {
            var items = new List<IScheduleItem>();
            foreach (IScheduleItem item in Items)
            {
                if (item.StartDateTime == DateTime.MinValue) continue;
                if (item.IsAllDay ? !includeAllDay : !includeTimed) continue;
                if (tasksOnly && item.ItemType != ScheduleItemType.Task) continue;
                // An item ending at a range's start does not overlap it, unless it takes no time.
                bool overlaps = item.StartDateTime <= end && (item.EndDateTime > start || item.StartDateTime >= start);
                if (!overlaps) continue;
                if (!includeMultiday && CalendarUtils.IsMultiday(item)) continue;
                items.Add(item);
            }
            // Sorts with the items' own comparison.
            items.Sort();
            return items;
        }

        public IEnumerator<ICalendarSource> GetEnumerator() => _calendars.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
