using System;
using Pribedex.PrintableCal.Common;

namespace Pribedex.PrintableCal.Interfaces
{
    /// <summary>An event or task read from a calendar source.</summary>
    public interface IScheduleItem
    {
        ICalendarSource Owner { get; }
        string Title { get; }
        string Description { get; }
        string Location { get; }
        DateTime StartDateTime { get; }
        DateTime EndDateTime { get; }
        bool IsAllDay { get; }
        int? OccurrenceNumber { get; }
        ScheduleItemType ItemType { get; }
        bool IsCompleted { get; }

        /// <summary>The item's own appearance (from a category), or null to use its calendar's.</summary>
        IAppearance Appearance { get; }
    }
}
