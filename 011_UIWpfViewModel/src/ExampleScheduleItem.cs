/*
 * Sample event for the given source: it starts and ends at the current hour with zero minutes,
 * with fixed title, location "Room 100" and occurrence number 10.
 */
using System;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    internal class ExampleScheduleItem : ScheduleItem
    {
        public ExampleScheduleItem(ExampleCalendarSource owner) : base(owner)
        {
            DateTime today = DateTime.Now;
            StartDateTime = new DateTime(today.Year, today.Month, today.Day, today.Hour, 0, 0);
            EndDateTime = StartDateTime;
            Title = "Example Event";
            Location = "Room 100";
            OccurrenceNumber = 10;
        }
    }
}
