using System;
using System.Collections.Generic;
using System.Linq;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Lays the timed items of one day into a column of time slots, maxColumns cells wide. An item
    /// takes the slots from the one its start falls in to the one its end falls in, clipped to the
    /// range. Items whose slots overlap share the width side by side, each from its own lane to the
    /// right as far as no other item needs the cells; an item that overlaps nothing takes the whole
    /// width. An item that finds all maxColumns lanes taken at its start is not laid out.
    /// </summary>
    public class DayColumn
    {
        private readonly List<ScheduleItemType> _excludedItemTypes = new List<ScheduleItemType>();

        /// <summary>The items laid out: StartRow and Height count slots, StartColumn and Width cells of the day.</summary>
        public List<TimeSlotItem> TimeslotItems { get; } = new List<TimeSlotItem>();

        /// <summary>Leaves items of this type out of the next Initialize.</summary>
        public void ExcludeItemType(ScheduleItemType itemType)
        {
            if (!_excludedItemTypes.Contains(itemType)) _excludedItemTypes.Add(itemType);
        }

        /// <summary>
        /// Lays out the timed items between start and end (the last moment shown, e.g. one second
        /// before the last slot ends); timed items spanning several days only when includeTimedMultiday.
        /// </summary>
        public void Initialize(ICalendarCollection calendars, DateTime start, DateTime end, TimeSpan slotLength, int maxColumns, bool includeTimedMultiday)
        {
            TimeslotItems.Clear();
            IEnumerable<IScheduleItem> items = calendars.GetItemsInRange(start, end, true, false, includeTimedMultiday)
                .Where(item => !_excludedItemTypes.Contains(item.ItemType));
            foreach (Placement placement in Arrange(items, start, end, slotLength, maxColumns, true))
                TimeslotItems.Add(new TimeSlotItem(placement.Item, placement.FirstSlot, placement.FirstCell, placement.SlotCount, placement.CellCount));
        }

        internal struct Placement
        {
            public IScheduleItem Item;
            public int FirstSlot, SlotCount, FirstCell, CellCount;
        }

        /// <summary>
        /// Puts each item on the slots it covers and in a lane across the area's cells: items whose
        /// slots overlap get different lanes, at most cellCount of them. With fill, the lanes of a
        /// group of overlapping items share all cells and an item widens over the lanes beside it
        /// that are free for its slots; without, each lane is one cell.
        /// </summary>
        internal static List<Placement> Arrange(IEnumerable<IScheduleItem> items, DateTime start, DateTime end, TimeSpan slotLength, int cellCount, bool fill)
        {
            int slots = (int)Math.Ceiling((end - start).Ticks / (double)slotLength.Ticks);
            var spans = new List<(IScheduleItem Item, int First, int Last)>();
            foreach (IScheduleItem item in items)
            {
                int first = item.StartDateTime <= start ? 0 : Math.Min(slots - 1, (int)((item.StartDateTime - start).Ticks / slotLength.Ticks));
                DateTime itemEnd = item.EndDateTime < end ? item.EndDateTime : end;
                int last = (int)Math.Ceiling((itemEnd - start).Ticks / (double)slotLength.Ticks);
                spans.Add((item, first, Math.Max(first + 1, Math.Min(slots, last))));
            }
            // By first slot, then the longer first; the order of the calendar collection otherwise.
            spans = spans.OrderBy(span => span.First).ThenByDescending(span => span.Last).ToList();

            var placements = new List<Placement>();
            for (int i = 0; i < spans.Count;)
            {
                // A group of items whose slots overlap, directly or through each other.
                var laneEnds = new List<int>();
                var group = new List<(IScheduleItem Item, int First, int Last, int Lane)>();
                int groupEnd = spans[i].Last;
                for (; i < spans.Count && spans[i].First < groupEnd; i++)
                {
                    int lane = laneEnds.FindIndex(laneEnd => laneEnd <= spans[i].First);
                    if (lane < 0 && laneEnds.Count < cellCount)
                    {
                        lane = laneEnds.Count;
                        laneEnds.Add(0);
                    }
                    if (lane < 0) continue;
                    laneEnds[lane] = spans[i].Last;
                    groupEnd = Math.Max(groupEnd, spans[i].Last);
                    group.Add((spans[i].Item, spans[i].First, spans[i].Last, lane));
                }

                int lanes = laneEnds.Count;
                foreach (var member in group)
                {
                    int firstCell = member.Lane, cells = 1;
                    if (fill)
                    {
                        int lastLane = member.Lane + 1;
                        while (lastLane < lanes && !group.Any(other => other.Lane == lastLane && other.First < member.Last && member.First < other.Last))
                            lastLane++;
                        firstCell = member.Lane * cellCount / lanes;
                        cells = lastLane * cellCount / lanes - firstCell;
                    }
                    placements.Add(new Placement { Item = member.Item, FirstSlot = member.First, SlotCount = member.Last - member.First, FirstCell = firstCell, CellCount = cells });
                }
            }
            return placements;
        }
    }
}
