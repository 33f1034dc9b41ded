using System;
using System.Collections.Generic;

namespace Pribedex.PrintableCal.Interfaces
{
    /// <summary>A calendar the user added: a MEF export of one kind of source, created per calendar.</summary>
    public interface ICalendarSource
    {
        string CalendarName { get; set; }
        IAppearance ItemAppearance { get; set; }
        string ItemPrefix { get; set; }
        bool IsSelected { get; set; }
        List<IScheduleItem> Items { get; }

        /// <summary>Loads the items in the range into Items; false with errors set when it fails.</summary>
        bool InitializeItems(DateTime startRange, DateTime endRange, ref string errors);
    }
}
