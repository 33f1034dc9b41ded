using System;
using System.Collections.Generic;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Base of the items that calendar sources read. An all-day item ends at the last minute of its
    /// last day; an item with no date keeps DateTime.MinValue as its start.
    /// </summary>
    public class ScheduleItem : IScheduleItem, IComparable
    {
        public ScheduleItem(ICalendarSource owner)
        {
            Owner = owner;
        }

        public ICalendarSource Owner { get; }
        public string ID { get; set; } = "";
        public List<string> Categories { get; } = new List<string>();
        public bool IsRecurring { get; set; }
        public List<MeetingAttendee> MeetingAttendees { get; } = new List<MeetingAttendee>();
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Location { get; set; } = "";
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public bool IsAllDay { get; set; }
        public int? OccurrenceNumber { get; set; }
        public ScheduleItemType ItemType { get; set; }
        public bool IsCompleted { get; set; }
        public IAppearance Appearance { get; set; }

        public int CompareTo(object obj)
        {
            return new ScheduleItemComparer().Compare(this, (IScheduleItem)obj);
        }
    }
}

namespace Pribedex.PrintableCal.Common
{
    /// <summary>A person invited to a meeting.</summary>
    public class MeetingAttendee
    {
        public MeetingAttendee(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }
        public string Address { get; }
    }
}
