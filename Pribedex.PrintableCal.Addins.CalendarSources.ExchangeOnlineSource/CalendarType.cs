namespace Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource
{
    /// <summary>
    /// What a node of the add-calendar tree, and so a calendar of this source, is. The leaves
    /// (MyCalendar, TaskPlan, ToDoList) become calendars; the roots only group them in the tree.
    /// A calendar's type is saved as its number under "Type" (ExchangeOnlineSource.SaveSettings), so
    /// the numbers are fixed; a calendar saved with no type reads as 0, an Outlook calendar.
    /// </summary>
    public enum CalendarType
    {
        /// <summary>An Outlook calendar of the signed-in user.</summary>
        MyCalendar = 0,

        /// <summary>A Planner plan: its tasks are the items.</summary>
        TaskPlan = 1,

        /// <summary>A To Do list: its tasks are the items.</summary>
        ToDoList = 2,

        /// <summary>A calendar group, holding calendars.</summary>
        CalendarsRoot = 3,

        /// <summary>The root of the task plans or of the To Do lists.</summary>
        TasksRoot = 4
    }
}
