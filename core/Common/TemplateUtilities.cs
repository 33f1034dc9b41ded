using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>Parts shared by the week templates with a task list.</summary>
    public static class TemplateUtilities
    {
        /// <summary>
        /// Lists the tasks among the items, one a row from the row of titleRow1 down (through the row
        /// of lastRow1 when it is given): the due date in dueRow1's column ("Completed" for a
        /// completed task, empty for one with no due date) and the title in titleRow1's column. A
        /// dated task is listed when it falls in start..end (whole days) or is overdue: not completed
        /// and due before today. Completed, overdue and undated tasks are listed only when their
        /// option is set. A template without the task list cells gets no list.
        /// </summary>
        public static void PopulateTaskList(Worksheet ws, DateTime start, DateTime end, bool showCompleted, bool showOverdue, bool showNoDueDate,
            Range dueRow1, Range titleRow1, Range lastRow1, List<IScheduleItem> items)
        {
            if (dueRow1 == null || titleRow1 == null) return;
            int row = titleRow1.Row;
            int lastRow = lastRow1?.Row ?? int.MaxValue;
            foreach (IScheduleItem item in items)
            {
                if (row > lastRow) break;
                if (item.ItemType != ScheduleItemType.Task) continue;
                if (item.IsCompleted && !showCompleted) continue;
                bool hasDueDate = item.EndDateTime != DateTime.MinValue;
                if (!hasDueDate && !showNoDueDate) continue;
                if (hasDueDate)
                {
                    bool overdue = !item.IsCompleted && item.EndDateTime < DateTime.Today;
                    if (overdue ? !showOverdue : !CalendarUtils.TimeRangesIntersect(item.StartDateTime, item.EndDateTime.AddTicks(1), start.Date, end.Date.AddDays(1)))
                        continue;
                }
                ws.Cells[row, dueRow1.Column].Value = item.IsCompleted ? "Completed" : hasDueDate ? (object)item.EndDateTime : null;
                ws.Cells[row, titleRow1.Column].Value = item.Title;
                row++;
            }
        }

        /// <summary>
        /// The days from start to end as a label, naming the month and year once where they are
        /// shared: "March 3 - 9, 2025", "March 31 - April 6, 2025", "December 29, 2025 - January 4, 2026".
        /// </summary>
        public static string GetDateRangeText(DateTime start, DateTime end)
        {
            DateTimeFormatInfo format = DateTimeFormatInfo.CurrentInfo;
            string startMonth = format.GetMonthName(start.Month);
            if (start.Date == end.Date)
                return string.Format("{0} {1}, {2}", startMonth, start.Day, start.Year);
            if (start.Year != end.Year)
                return string.Format("{0} {1}, {2} - {3} {4}, {5}", startMonth, start.Day, start.Year, format.GetMonthName(end.Month), end.Day, end.Year);
            if (start.Month != end.Month)
                return string.Format("{0} {1} - {2} {3}, {4}", startMonth, start.Day, format.GetMonthName(end.Month), end.Day, end.Year);
            return string.Format("{0} {1} - {2}, {3}", startMonth, start.Day, end.Day, end.Year);
        }
    }
}
