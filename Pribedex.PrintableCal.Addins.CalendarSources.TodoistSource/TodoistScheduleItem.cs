using System;
using System.Collections.Generic;
using System.Linq;
using Todoist.Net.Models;
using Pribedex.PrintableCal.Common;
using Label = Todoist.Net.Models.Label;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    /// <summary>
    /// A Todoist task as a schedule item. A task due on a day is an all-day item of that day; a task
    /// due at a time starts and ends at that time; a task with no due date keeps DateTime.MinValue.
    /// </summary>
    public class TodoistScheduleItem : ScheduleItem
    {
        public TodoistScheduleItem(TodoistSource owner, List<Label> labels, Item item) : base(owner)
        {
            this.ItemType = ScheduleItemType.Task;
            this.ID = item.Id.PersistentId.ToString();
            this.Title = item.Content ?? "";
            this.Description = item.Description ?? "";
            this.IsCompleted = item.IsChecked;
            this.SetDue(item.DueDate?.Date, item.DueDate?.IsFullDay ?? true);
            this.SetLabels(labels, item.Labels);
        }

        public TodoistScheduleItem(TodoistSource owner, List<Label> labels, TodoistRestApiTask task) : base(owner)
        {
            this.ItemType = ScheduleItemType.Task;
            this.ID = task.Id.ToString();
            this.Title = task.Content ?? "";
            this.Description = task.Description ?? "";
            this.IsCompleted = task.Completed;
            DateTime? time = task.Due?.Datetime;
            if (time != null)
                this.SetDue(time.Value.Kind == DateTimeKind.Utc ? time.Value.ToLocalTime() : time.Value, false);
            else
                this.SetDue(task.Due?.Date, true);
            this.SetLabels(labels, task.LabelIds);
        }

        private void SetDue(DateTime? due, bool isAllDay)
        {
            if (due == null)
            {
                this.StartDateTime = DateTime.MinValue;
                this.EndDateTime = DateTime.MinValue;
                return;
            }
            this.IsAllDay = isAllDay;
            this.StartDateTime = isAllDay ? due.Value.Date : due.Value;
            // An all-day item ends at the last minute of its day, as the program's items do.
            this.EndDateTime = isAllDay ? this.StartDateTime.AddDays(1).AddMinutes(-1) : this.StartDateTime;
        }

        /// <summary>
        /// The label names become the categories. The first label with a colour from the service's
        /// palette (codes 30 to 49) gives the appearance; otherwise the calendar's is used.
        /// </summary>
        private void SetLabels(List<Label> labels, IEnumerable<long> labelIds)
        {
            List<Label> itemLabels = (labelIds ?? Enumerable.Empty<long>())
                .Select(id => labels?.FirstOrDefault(x => x.Id.PersistentId == id))
                .Where(x => x != null)
                .ToList();
            this.Categories.AddRange(itemLabels.Select(x => x.Name));
            Label colored = itemLabels.FirstOrDefault(x => x.Color >= 30 && x.Color <= 49);
            if (colored != null)
            {
                this.Appearance = Utils.GetCalendarAppearance(colored);
                this.Appearance.Source = colored.Name;
            }
            else
            {
                this.Appearance = this.Owner.ItemAppearance;
            }
        }
    }
}
