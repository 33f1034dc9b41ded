using System;
using System.Collections.Generic;
using System.Linq;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Lays the items of one calendar, all-day ones too, across a row of time slots in a band of
    /// rowsPerCalendar rows: an item takes the slot columns from the one its start falls in to the
    /// one its end falls in, clipped to the range. Items whose slots overlap go on different rows, at
    /// most rowsPerCalendar of them. With fillSpace, the rows of a group of overlapping items share
    /// the band's height and an item alone takes all of it; otherwise each item is one row high.
    /// </summary>
    public class CalendarRow
    {
        /// <summary>The items laid out: StartColumn and Width count slots, StartRow and Height rows of the band.</summary>
        public List<TimeSlotItem> TimeslotItems { get; } = new List<TimeSlotItem>();

        public void Initialize(ICalendarCollection calendars, ICalendarSource calendar, DateTime start, DateTime end, TimeSpan slotLength, int rowsPerCalendar, bool fillSpace)
        {
            TimeslotItems.Clear();
            IEnumerable<IScheduleItem> items = calendars.GetItemsInRange(start, end, true, true, true).Where(item => item.Owner == calendar);
            foreach (DayColumn.Placement placement in DayColumn.Arrange(items, start, end, slotLength, rowsPerCalendar, fillSpace))
                TimeslotItems.Add(new TimeSlotItem(placement.Item, placement.FirstCell, placement.FirstSlot, placement.CellCount, placement.SlotCount));
        }
    }
}
