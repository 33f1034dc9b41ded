using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>The day and week templates, whose timed items are laid out in time slots.</summary>
    public class DayWeekTemplateTests
    {
        private static DateTime March(int day, int hour = 0, int minute = 0) => new DateTime(2025, 3, day, hour, minute, 0);

        /// <summary>
        /// Monday 3 March 2025: Standup 9:00-10:00 and Review 9:30-11:00 overlap; Wednesday 5 March:
        /// an all-day Holiday, a task due at 2 PM, a completed task, and Late 6-8 PM, past the last
        /// slot; a task with no due date.
        /// </summary>
        private static TestCalendar Work(TestCalendar work = null)
        {
            work = work ?? new TestCalendar("Work", Color.Red);
            work.AddItem("Standup", March(3, 9), March(3, 10));
            work.AddItem("Review", March(3, 9, 30), March(3, 11));
            work.AddAllDayItem("Holiday", March(5));
            work.AddItem("Report", March(5, 14), March(5, 14)).ItemType = ScheduleItemType.Task;
            ScheduleItem done = work.AddItem("Filed", March(5, 8), March(5, 8));
            done.ItemType = ScheduleItemType.Task;
            done.IsCompleted = true;
            work.AddItem("Late", March(5, 18), March(5, 20));
            work.AddItem("Someday", DateTime.MinValue, DateTime.MinValue).ItemType = ScheduleItemType.Task;
            return work;
        }

        /// <summary>A calendar that, as the online sources do, holds only the items of the range it was last asked to load.</summary>
        private class LoadingCalendar : TestCalendar, ICalendarSource
        {
            private List<IScheduleItem> _stored;

            public LoadingCalendar() : base("Work", Color.Red) { }

            bool ICalendarSource.InitializeItems(DateTime startRange, DateTime endRange, ref string errors)
            {
                _stored = _stored ?? Items.ToList();
                Items.Clear();
                Items.AddRange(_stored.Where(item => item.StartDateTime <= endRange && item.EndDateTime >= startRange));
                return true;
            }
        }

        /// <summary>The item's text is in the top-left cell of exactly the block given, merged.</summary>
        private static void AssertBlock(Worksheet sheet, string title, int row, int column, int lastRow, int lastColumn)
        {
            Assert.Contains(title, Convert.ToString(sheet.Cells[row, column].Value));
            Range block = sheet.Range[sheet.Cells[row, column], sheet.Cells[lastRow, lastColumn]];
            Assert.True((bool)block.MergeCells);
            Assert.NotEqual(true, (object)sheet.Range[sheet.Cells[row, column], sheet.Cells[lastRow + 1, lastColumn]].MergeCells);
            Assert.NotEqual(true, (object)sheet.Range[sheet.Cells[row, column], sheet.Cells[lastRow, lastColumn + 1]].MergeCells);
            Assert.Equal(ColorTranslator.ToOle(Color.Red), (int)block.Interior.Color);
        }

        private static bool Shows(Worksheet sheet, string title, int lastColumn) =>
            Enumerable.Range(1, 70).Any(row => Enumerable.Range(1, lastColumn).Any(column => Convert.ToString(sheet.Cells[row, column].Value)?.Contains(title) == true));

        [Fact]
        public void TwoWeekColumnsPutTimedItemsInSlotRowsSideBySideAndAllDayItemsAboveThem()
        {
            var work = Work();
            for (int i = 1; i <= 5; i++) work.AddAllDayItem("Trip " + i, March(4));
            work.AddItem("Retro", March(10, 16), March(10, 17));

            Workbook workbook = Host.Generate("Week - Columns, 2 Weeks/Page", Host.Calendars(work),
                ("Start date:", March(3)), ("Max. all-day rows:", 3));

            Assert.Equal(1, workbook.Sheets.Count);
            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal("Mar 3 - Mar 16", sheet.Name);
            Assert.Equal(March(3), (DateTime)sheet.Cells[2, 2].Value);
            // With 3 all-day rows the area keeps one more, for "+N more", so the 7 AM slot moves up to row 7;
            // a row is half an hour, and each day has six columns from its date (Monday B-G, Tuesday H-M).
            Assert.Equal(7, sheet.Names.Item("Week1StartTime").RefersToRange.Row);
            AssertBlock(sheet, "Standup", 11, 2, 12, 4);
            AssertBlock(sheet, "Review", 12, 5, 14, 7);
            AssertBlock(sheet, "Report", 21, 14, 21, 19);
            AssertBlock(sheet, "Late", 29, 14, 30, 19);
            Assert.Equal((int)XlLineStyle.xlDash, (int)sheet.Cells[30, 14].Borders[XlBordersIndex.xlEdgeBottom].LineStyle);
            AssertBlock(sheet, "Holiday", 3, 14, 3, 19);
            Assert.Equal("Trip 1", (string)sheet.Cells[3, 8].Value);
            Assert.Equal("Trip 3", (string)sheet.Cells[5, 8].Value);
            Assert.Equal("+2 more", (string)sheet.Cells[6, 8].Value);
            Assert.Equal("Trip 4\nTrip 5", (string)sheet.Cells[6, 8].Comment.Text());
            // The second week starts below the first, from its own names.
            int week2 = sheet.Names.Item("Week2StartTime").RefersToRange.Row;
            Assert.Equal(March(10), (DateTime)sheet.Names.Item("Week2Date1").RefersToRange.Value);
            AssertBlock(sheet, "Retro", week2 + 18, 2, week2 + 19, 7);

            // Slots up to 6:30 PM leave one of the template's 24 time rows over: it stays, and the rows below it too.
            sheet = Host.Generate("Week - Columns, 2 Weeks/Page", Host.Calendars(Work()), ("Start date:", March(3)),
                ("Timeslots:", new TimeslotOptionData(TimeSpan.FromHours(7), TimeSpan.FromHours(18.5), TimeSpan.FromMinutes(30)))).Sheets[1];
            Assert.Equal(33, sheet.Names.Item("Week2DateRange").RefersToRange.Row);
        }

        [Theory]
        [InlineData("Week - Columns, 2 Weeks/Page")]
        [InlineData("Week - Columns with Task List")]
        public void AnOvernightMeetingRunsIntoTheAllDayAreaAboveTheNextDaysAllDayItem(string style)
        {
            var work = new TestCalendar("Work", Color.Red);
            work.AddAllDayItem("Holiday", March(6));
            work.AddItem("Launch", March(5, 22), March(6, 2));

            Worksheet sheet = Host.Generate(style, Host.Calendars(work), ("Start date:", March(3))).Sheets[1];

            // Both sheets have the all-day area from row 3 and six columns a day from Monday in B.
            AssertBlock(sheet, "Launch", 3, 14, 3, 25);
            AssertBlock(sheet, "Holiday", 4, 20, 4, 25);

            // An all-day item running from Sunday into the next week wraps down its first week's rows too.
            work.AddAllDayItem("Conference on calendar printing", March(9), 3);
            sheet = Host.Generate(style, Host.Calendars(work), ("Start date:", March(3)), ("Number of weeks:", 2)).Sheets[1];
            Assert.Equal("Conference on calendar printing", (string)sheet.Cells[3, 38].Value);
            Assert.Equal(true, (object)sheet.Range[sheet.Cells[3, 38], sheet.Cells[4, 43]].MergeCells);
        }

        [Fact]
        public void TimeslotColumnsGiveEachCalendarABandOfRowsAcrossTheSlots()
        {
            var work = Work();
            var home = new TestCalendar("Home", Color.Red);
            home.AddAllDayItem("Holiday", March(3));
            home.AddItem("Lunch", March(3, 12), March(3, 13));
            home.AddItem("Dinner", March(3, 18), March(3, 19));

            Workbook workbook = Host.Generate("Day - 1 Day/Page with Timeslot Columns", Host.Calendars(home, work), ("Start date:", March(3)));

            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal(March(3), (DateTime)sheet.Cells[1, 1].Value);
            // Half-hour slot columns from 7 AM in column B; six rows a calendar from row 4, named in column A.
            Assert.Equal("Home", (string)sheet.Cells[4, 1].Value);
            Assert.True((bool)sheet.Range[sheet.Cells[4, 1], sheet.Cells[9, 1]].MergeCells);
            Assert.Equal("Work", (string)sheet.Cells[10, 1].Value);
            // Overlapping items share the band's rows; the all-day item runs past both ends.
            AssertBlock(sheet, "Holiday", 4, 2, 6, 25);
            Assert.Equal((int)XlLineStyle.xlDash, (int)sheet.Cells[4, 2].Borders[XlBordersIndex.xlEdgeLeft].LineStyle);
            AssertBlock(sheet, "Lunch", 7, 12, 9, 13);
            // Dinner ends with the last slot, at 7 PM, so it does not continue past the page.
            AssertBlock(sheet, "Dinner", 7, 24, 9, 25);
            Assert.NotEqual((int)XlLineStyle.xlDash, (int)sheet.Cells[7, 25].Borders[XlBordersIndex.xlEdgeRight].LineStyle);
            AssertBlock(sheet, "Standup", 10, 6, 12, 7);
            AssertBlock(sheet, "Review", 13, 7, 15, 9);
        }

        [Fact]
        public void DayWithWeekGridLaysOutTheDayAndListsEachDayOfItsWeek()
        {
            TestCalendar work = Work(new LoadingCalendar());
            work.AddItem("Offsite", March(14, 10), March(14, 11));
            Workbook workbook = Host.Generate("Day - 1 Day/Page With Week Grid", Host.Calendars(work), ("Start date:", March(3)), ("Number of days:", 10));

            Assert.Equal(10, workbook.Sheets.Count);
            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal(March(3), (DateTime)sheet.Cells[1, 2].Value);
            // Slots of half an hour (7 AM to 8 PM over 26 rows) from row 6, six day columns from B.
            AssertBlock(sheet, "Standup", 10, 2, 11, 4);
            AssertBlock(sheet, "Review", 11, 5, 13, 7);
            // The week, from Monday, one below the other in column J: Monday's items below row 2,
            // Wednesday's (all-day first) below row 12.
            Assert.Equal(March(5), (DateTime)sheet.Cells[12, 10].Value);
            Assert.Contains("Standup", (string)sheet.Cells[3, 10].Value);
            Assert.Contains("Review", (string)sheet.Cells[4, 10].Value);
            Assert.Equal("Holiday", (string)sheet.Cells[13, 10].Value);
            Assert.Contains("Filed", (string)sheet.Cells[14, 10].Value);
            // The items of the last day's week are loaded too: its Friday, 14 March, below row 22.
            Assert.Contains("Offsite", (string)((Worksheet)workbook.Sheets[10]).Cells[23, 10].Value);

            Workbook wednesday = Host.Generate("Day - 1 Day/Page With Week Grid", Host.Calendars(Work()), ("Start date:", March(5)));
            sheet = wednesday.Sheets[1];
            // The all-day area lies between the date and the first slot.
            AssertBlock(sheet, "Holiday", 2, 2, 2, 7);
            AssertBlock(sheet, "Report", 20, 2, 20, 7);
            // Late ends with the last slot, at 8 PM, so it does not continue past the page.
            Assert.NotEqual((int)XlLineStyle.xlDash, (int)sheet.Cells[31, 2].Borders[XlBordersIndex.xlEdgeBottom].LineStyle);
        }

        [Fact]
        public void SplitTimeslotsContinueAnItemFromTheMorningColumnInTheAfternoonColumn()
        {
            var work = Work();
            work.AddItem("Workshop", March(3, 13), March(3, 15));

            Workbook workbook = Host.Generate("Day - 1 Day/Page with Split Timeslots", Host.Calendars(work), ("Start date:", March(3)));

            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal("Mar 3", sheet.Name);
            // Quarter-hour rows from row 8: 5 AM to 2 PM in columns B-J, 2 PM to 11 PM in columns M-U.
            AssertBlock(sheet, "Standup", 24, 2, 27, 5);
            AssertBlock(sheet, "Review", 26, 6, 31, 10);
            AssertBlock(sheet, "Workshop", 40, 2, 43, 10);
            Assert.Equal((int)XlLineStyle.xlDash, (int)sheet.Cells[43, 2].Borders[XlBordersIndex.xlEdgeBottom].LineStyle);
            AssertBlock(sheet, "Workshop", 8, 13, 11, 21);

            sheet = Host.Generate("Day - 1 Day/Page with Split Timeslots", Host.Calendars(Work()), ("Start date:", March(5))).Sheets[1];
            AssertBlock(sheet, "Holiday", 2, 2, 2, 21);
            AssertBlock(sheet, "Late", 24, 13, 31, 21);

            // The template has six all-day rows, from row 2; a maximum of seven adds one, of five removes one.
            foreach (int rows in new[] { 7, 5 })
            {
                sheet = Host.Generate("Day - 1 Day/Page with Split Timeslots", Host.Calendars(Work()), ("Start date:", March(5)), ("Max. all-day rows:", rows)).Sheets[1];
                Assert.Equal(2 + rows, sheet.Names.Item("StartTime1").RefersToRange.Row);
            }
        }

        [Fact]
        public void WeekColumnsListTheTasksBesideTheWeekInsteadOfInItsDays()
        {
            Workbook workbook = Host.Generate("Week - Columns with Task List", Host.Calendars(Work()), ("Start date:", March(3)));

            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal("Mar 3 - Mar 9", sheet.Name);
            Assert.Equal(March(5), (DateTime)sheet.Cells[2, 14].Value);
            // Slots from row 9, six columns a day; the all-day area between the dates and the slots.
            AssertBlock(sheet, "Standup", 13, 2, 14, 4);
            AssertBlock(sheet, "Review", 14, 5, 16, 7);
            AssertBlock(sheet, "Holiday", 3, 14, 3, 19);
            AssertBlock(sheet, "Late", 31, 14, 32, 19);
            Assert.False(Shows(sheet, "Report", 43), "tasks stay out of the day columns");
            // The task list: due date and title from row 3, completed tasks left out, undated ones last.
            Assert.Equal(March(5, 14), (DateTime)sheet.Cells[3, 45].Value);
            Assert.Equal("Report", (string)sheet.Cells[3, 46].Value);
            Assert.Null((object)sheet.Cells[4, 45].Value);
            Assert.Equal("Someday", (string)sheet.Cells[4, 46].Value);
            Assert.Null((object)sheet.Cells[5, 46].Value);

            // The template has six all-day rows, from row 3; a maximum of seven adds one, of five removes one.
            foreach (int rows in new[] { 7, 5 })
            {
                sheet = Host.Generate("Week - Columns with Task List", Host.Calendars(Work()), ("Start date:", March(3)), ("Max. all-day rows:", rows)).Sheets[1];
                Assert.Equal(3 + rows, sheet.Names.Item("StartTime").RefersToRange.Row);
            }
        }

        [Fact]
        public void WeekGridListsEachDaysItemsAndTheTasks()
        {
            Workbook workbook = Host.Generate("Week - Grid with Task List", Host.Calendars(Work()),
                ("Start date:", March(3)), ("Show completed tasks", true));

            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal("March 3 - 9, 2025", (string)sheet.Cells[1, 1].Value);
            // Six rows a day from row 2: Monday's items below its name in column A, Wednesday's below row 14.
            Assert.Equal(March(3), (DateTime)sheet.Cells[2, 2].Value);
            Assert.Contains("Standup", (string)sheet.Cells[3, 1].Value);
            Assert.Contains("Review", (string)sheet.Cells[4, 1].Value);
            Assert.Equal("Holiday", (string)sheet.Cells[15, 1].Value);
            Assert.Contains("Late", (string)sheet.Cells[16, 1].Value);
            Assert.Null((object)sheet.Cells[17, 1].Value);
            Assert.Equal("Filed", (string)sheet.Cells[3, 5].Value);
            Assert.Equal("Completed", (string)sheet.Cells[3, 4].Value);
            Assert.Equal("Report", (string)sheet.Cells[4, 5].Value);
            Assert.Equal("Someday", (string)sheet.Cells[5, 5].Value);

            // Each week's sheet has the mini calendar of its own month.
            workbook = Host.Generate("Week - Grid with Task List", Host.Calendars(Work()), ("Start date:", March(3).AddDays(-7)), ("Number of weeks:", 2));
            Assert.Equal("February 2025", (string)((Worksheet)workbook.Sheets[1]).Names.Item("MiniCalendar").RefersToRange.Value);
            Assert.Equal("March 2025", (string)((Worksheet)workbook.Sheets[2]).Names.Item("MiniCalendar").RefersToRange.Value);
        }

        [Fact]
        public void DayColumnSharesTheWidthOnlyAmongItemsThatOverlapAndSkipsExcludedTypes()
        {
            var work = new TestCalendar("Work", Color.Red);
            work.AddItem("A", March(3, 9), March(3, 12));
            work.AddItem("B", March(3, 9), March(3, 10));
            work.AddItem("C", March(3, 10, 10), March(3, 11));
            work.AddItem("D", March(3, 9, 30), March(3, 10));
            work.AddItem("E", March(3, 9, 30), March(3, 10));
            work.AddItem("Alone", March(3, 14), March(3, 15));
            work.AddItem("Touching", March(3, 15), March(3, 15, 20));
            work.AddItem("Task", March(3, 16), March(3, 16)).ItemType = ScheduleItemType.Task;
            work.AddItem("Overnight", March(3, 22), March(4, 2));
            work.AddAllDayItem("Holiday", March(3));

            var day = new DayColumn();
            day.Initialize(Host.Calendars(work), March(3, 7), March(3, 19).AddSeconds(-1), TimeSpan.FromMinutes(30), 3, false);
            var placed = day.TimeslotItems.ToDictionary(item => item.Item.Title, item => (item.StartRow, item.Height, item.StartColumn, item.Width));

            // A, B and D take the three columns at 9:30 and E finds none left; C (10:10, in the 10:00 slot) takes B's column and D's, free by then.
            Assert.Equal((4, 6, 0, 1), placed["A"]);
            Assert.Equal((4, 2, 1, 1), placed["B"]);
            Assert.Equal((5, 1, 2, 1), placed["D"]);
            Assert.Equal((6, 2, 1, 2), placed["C"]);
            Assert.False(placed.ContainsKey("E"));
            Assert.Equal((14, 2, 0, 3), placed["Alone"]);
            Assert.Equal((16, 1, 0, 3), placed["Touching"]);
            Assert.Equal((18, 1, 0, 3), placed["Task"]);
            Assert.Equal(new[] { "A", "B", "D", "C", "Alone", "Touching", "Task" }, day.TimeslotItems.Select(item => item.Item.Title));

            day = new DayColumn();
            day.ExcludeItemType(ScheduleItemType.Task);
            day.Initialize(Host.Calendars(work), March(3, 14), March(4).AddSeconds(-1), TimeSpan.FromHours(1), 4, true);
            Assert.Equal(new[] { "Alone", "Touching", "Overnight" }, day.TimeslotItems.Select(item => item.Item.Title));
            Assert.Equal((8, 2), (day.TimeslotItems[2].StartRow, day.TimeslotItems[2].Height));
        }

        [Fact]
        public void CalendarRowStacksOneRowItemsUnlessTheyFillTheBand()
        {
            var work = new TestCalendar("Work", Color.Red);
            work.AddItem("Standup", March(3, 9), March(3, 10));
            work.AddItem("Review", March(3, 9, 30), March(3, 11));
            work.AddItem("Lunch", March(3, 12), March(3, 13));
            var home = new TestCalendar("Home", Color.Blue);
            home.AddItem("Gym", March(3, 9), March(3, 10));

            var row = new CalendarRow();
            row.Initialize(Host.Calendars(work, home), work, March(3, 7), March(3, 19).AddSeconds(-1), TimeSpan.FromMinutes(30), 4, false);
            Assert.Equal(new[] { ("Standup", 0, 1, 4, 2), ("Review", 1, 1, 5, 3), ("Lunch", 0, 1, 10, 2) },
                row.TimeslotItems.Select(item => (item.Item.Title, item.StartRow, item.Height, item.StartColumn, item.Width)));

            row.Initialize(Host.Calendars(work, home), work, March(3, 7), March(3, 19).AddSeconds(-1), TimeSpan.FromMinutes(30), 4, true);
            Assert.Equal(new[] { ("Standup", 0, 2), ("Review", 2, 2), ("Lunch", 0, 4) },
                row.TimeslotItems.Select(item => (item.Item.Title, item.StartRow, item.Height)));
        }

        [Fact]
        public void TaskListShowsTheTasksItsOptionsAllowUpToItsLastRow()
        {
            var work = new TestCalendar("Work", Color.Red);
            DateTime today = DateTime.Today;
            ScheduleItem AddTask(string title, DateTime due, bool completed = false)
            {
                ScheduleItem task = work.AddItem(title, due, due);
                task.ItemType = ScheduleItemType.Task;
                task.IsCompleted = completed;
                return task;
            }
            AddTask("Overdue", today.AddDays(-2));
            AddTask("Done", today.AddDays(1), completed: true);
            AddTask("Due", today.AddDays(2));
            AddTask("Later", today.AddDays(30));
            AddTask("Undated", DateTime.MinValue);
            work.AddItem("Meeting", today.AddDays(1).AddHours(9), today.AddDays(1).AddHours(10));
            var items = work.Items.ToList();

            List<string> Listed(bool completed, bool overdue, bool undated, int lastRow = 0)
            {
                Worksheet sheet = new Microsoft.Office.Interop.Excel.Application().Workbooks.Add().Sheets[1];
                TemplateUtilities.PopulateTaskList(sheet, today.AddDays(-7), today.AddDays(6), completed, overdue, undated,
                    sheet.Cells[3, 1], sheet.Cells[3, 2], lastRow > 0 ? sheet.Cells[lastRow, 1] : null, items);
                var titles = Enumerable.Range(1, 10).Select(row => (string)sheet.Cells[row, 2].Value).ToList();
                Assert.All(titles.Take(2), title => Assert.Null(title));
                return titles.Where(title => title != null).ToList();
            }

            Assert.Equal(new[] { "Overdue", "Done", "Due", "Undated" }, Listed(true, true, true));
            Assert.Equal(new[] { "Due" }, Listed(false, false, false));
            Assert.Equal(new[] { "Overdue", "Due" }, Listed(false, true, true, lastRow: 4));
        }
    
        [Fact]
        public void AnEditedTimeslotOptionIsRestoredToItsDefault()
        {
            ITemplateOption option = Host.Template("Week - Columns with Task List").TemplateOptions.Single(x => x.Label == "Timeslots:");
            var timeslots = (TimeslotOptionData)option.Value;
            TimeSpan firstByDefault = timeslots.FirstTimeslot;

            timeslots.FirstTimeslot = firstByDefault.Add(TimeSpan.FromHours(1));
            Assert.False(option.IsDefault);
            option.ResetValue();

            Assert.Equal(firstByDefault, ((TimeslotOptionData)option.Value).FirstTimeslot);
            Assert.True(option.IsDefault);
        }
    }
}
