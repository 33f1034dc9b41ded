using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Todoist.Server;
using Xunit;

namespace Tests
{
    /// <summary>The Todoist source and its add dialog's view model, against the Todoist stand-in.</summary>
    public class TodoistSourceTests
    {
        /// <summary>
        /// The only token the server accepts; the tests use "wrong" to get the 403 refusal.
        /// </summary>
        private const string Token = "0123456789abcdef0123456789abcdef01234567";
        /// <summary>
        /// Read once, so the data and the asserts use the same day.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        /// <summary>
        /// Day(3) is the date three days from Today as yyyy-MM-dd, the form the tasks' due fields
        /// take.
        /// </summary>
        private static string Day(int offset) => Today.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>Starts the stand-in with one account (and the tasks given) and points the code at it.</summary>
        private static TodoistServer StartServer(params TodoistTask[] more)
        {
            // Projects, labels and filters use separate ids (100–101, 200, 300), and Source's id
            // selects which of them a calendar shows.
            var data = new TodoistData
            {
                Token = Token,
                Projects = { new TodoistObject { Id = 100, Name = "Work", Color = 30 }, new TodoistObject { Id = 101, Name = "Home", Color = 31 } },
                Labels = { new TodoistObject { Id = 200, Name = "urgent", Color = 41 } },
                Filters = { new TodoistObject { Id = 300, Name = "Due", Query = "today | overdue", Color = 35 } },
                Tasks =
                {
                    new TodoistTask { Id = 1, ProjectId = 100, Content = "Report", Due = Day(3), Labels = { 200 } },
                    new TodoistTask { Id = 2, ProjectId = 100, Content = "Review", Due = Day(1) + "T09:30:00" },
                    new TodoistTask { Id = 3, ProjectId = 100, Content = "Later", Due = Day(60) },
                    new TodoistTask { Id = 4, ProjectId = 100, Content = "Overdue", Due = Day(-10) },
                    new TodoistTask { Id = 5, ProjectId = 100, Content = "Done", Due = Day(-10), Checked = true },
                    new TodoistTask { Id = 6, ProjectId = 100, Content = "Someday" },
                    new TodoistTask { Id = 7, ProjectId = 101, Content = "Groceries", Due = Day(0) + "T23:30:00" },
                }
            };
            // Extra tasks go after the seven, so the fixed ones keep their order.
            data.Tasks.AddRange(more);
            var server = new TodoistServer(data);
            Environment.SetEnvironmentVariable("TODOIST_API_URL", server.BaseAddress);
            return server;
        }

        private static TodoistSource Source(string id, string token = Token) =>
            new TodoistSource { CalendarId = id, CalendarName = "Calendar " + id, ApiToken = token, ItemAppearance = new Appearance(), IsSelected = true };

        [Fact]
        public void LoadsAProjectsAndAFiltersTasksInRange()
        {
            using (StartServer())
            {
                string errors = "";
                TodoistSource project = Source("100");
                Assert.True(project.InitializeItems(Today, Today.AddDays(14), ref errors), errors);
                // "Later" is past the range and "Done" is completed and overdue; "Someday" has no date.
                Assert.Equal(new[] { "Report", "Review", "Overdue", "Someday" }, project.Items.Select(x => x.Title));
                // "Report" is all-day, due Today+3: it runs from 00:00 that day to 23:59, one
                // minute before Today+4, with its label as the only category.
                var report = (TodoistScheduleItem)project.Items[0];
                Assert.True(report.IsAllDay);
                Assert.Equal((Today.AddDays(3), Today.AddDays(4).AddMinutes(-1)), (report.StartDateTime, report.EndDateTime));
                Assert.Equal("urgent", report.Categories.Single());
                Assert.Equal(ColorTranslator.FromHtml("#4073ff").ToArgb(), report.Appearance.BackgroundColor.ToArgb());
                Assert.False(project.Items[1].IsAllDay);
                // A due time of 09:30 becomes a timed item at 9.5 hours after midnight.
                Assert.Equal(Today.AddDays(1).AddHours(9.5), project.Items[1].StartDateTime);
                // "Someday" has no due date, so its start is DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, project.Items[3].StartDateTime);

                TodoistSource filter = Source("300");
                Assert.True(filter.InitializeItems(Today, Today.AddDays(14), ref errors), errors);
                // The filter "today | overdue" gives the overdue task and "Groceries", due today
                // at 23:30 (23.5 hours); the completed "Done" is left out.
                Assert.Equal(new[] { "Overdue", "Groceries" }, filter.Items.Select(x => x.Title));
                Assert.Equal(Today.AddHours(23.5), filter.Items[1].StartDateTime);

                TodoistSource label = Source("200");
                Assert.True(label.InitializeItems(Today, Today.AddDays(14), ref errors), errors);
                // Only "Report" has label 200.
                Assert.Equal("Report", label.Items.Single().Title);
            }
        }

        /// <summary>The templates pass their range's last day at 00:00 as its end.</summary>
        [Theory]
        [InlineData("Month - Span Multiple Pages", "Start date:", 3)]
        [InlineData("Year - Photo Calendar", "Start month and year:", 12)]
        [InlineData("Year - 2 Years/Page", "Starting year:", 24)]
        [InlineData("Year - 3 Years/Page", "Starting year:", 36)]
        [InlineData("Year - 4 Years/Page", "Starting year:", 48)]
        public void ATaskDueOnTheLastDayOfATemplatesRangeIsInItsCalendar(string style, string startOption, int months)
        {
            // With its default options each template's range, of the months given, ends on 31 December next year.
            DateTime lastDay = new DateTime(Today.Year + 1, 12, 31), start = lastDay.AddDays(1).AddMonths(-months);
            // For 12 months, one day after 31 December next year is 1 January of the year after,
            // and 12 months back is 1 January next year; for 3 months it is 1 October next year.
            using (StartServer(new TodoistTask { Id = 8, ProjectId = 100, Content = "Year end", Due = lastDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }))
            {
                Host.Template(style).TemplateOptions.ForEach(option => option.ResetValue());
                // "Starting year:" options take the year as an int, the others a DateTime; Shows
                // searches every used cell's value and comment for the task's title.
                Assert.True(Host.Shows(Host.Generate(style, Host.Calendars(Source("100")), (startOption, startOption == "Starting year:" ? (object)start.Year : start)), "Year end"));
            }
        }

        [Fact]
        public void AWrongApiTokenGivesFalseAndAnError()
        {
            using (StartServer())
            {
                string errors = "";
                // A range of its own, so that this test's failed lookups do not stand in the
                // source's label and filter cache for the other test's range.
                Assert.False(Source("100", "wrong").InitializeItems(Today.AddDays(-1), Today.AddDays(14), ref errors));
                // The error names the calendar and carries the 403 status.
                Assert.StartsWith("An error was encountered while processing the calendar 'Calendar 100':", errors);
                Assert.Contains("403", errors);
            }
        }

        [Fact]
        public async Task TheAddDialogLoadsTheAccountsProjectsLabelsAndFilters()
        {
            using (StartServer())
            {
                var calendars = new CalendarCollection();
                TodoistSource home = Source("101");
                home.DataLocation = "me@example.com";
                calendars.Add(home);
                // The dialog finds the existing account through the collection: home's
                // DataLocation gives the account name and its token the API token.
                var model = new AddTodoistSourceViewModel(calendars);
                Assert.Equal(AccountOption.UseExistingAccount, model.AccountOption);
                Assert.Equal(("me@example.com", Token), (model.SelectedAccountName, model.ApiToken));

                await model.LoadAsync();
                Assert.Equal("", model.Error);
                // Nodes fall into three groups in this order, each holding the account's items of
                // that kind.
                Assert.Equal(new[] { "Projects", "Labels", "Filters" }, model.Calendars.Select(x => x.Name));
                CalendarNodeViewModel work = model.Calendars[0].Calendars[0];
                Assert.Equal((CalendarType.Project, "100", "Work"), (work.NodeType, work.Id, work.Name));
                Assert.Equal("#B8256F", work.Color);
                Assert.Equal(Color.White.ToArgb(), work.Appearance.ForeColor.ToArgb());
                // The border is the node's colour passed through ModifyBrightness with 0.55.
                Assert.Equal(RGBHSL.ModifyBrightness(ColorTranslator.FromHtml("#b8256f"), 0.55).ToArgb(), work.Appearance.BorderColor.ToArgb());
                Assert.Equal("Due", model.Calendars[2].Calendars.Single().Name);
                // The calendar already added is checked; checking another adds it to the choice.
                work.IsChecked = true;
                // Checked ids come out as 100 then 101, although 101 was checked first.
                Assert.Equal(new[] { "100", "101" }, model.CheckedCalendars.Select(x => x.Id));

                // Switching to a new account clears the chosen name; loading with a wrong token
                // leaves no calendars and a 403 error.
                model.AccountOption = AccountOption.AddNewAccount;
                Assert.Null(model.SelectedAccountName);
                model.ApiToken = "wrong";
                await model.LoadAsync();
                Assert.Empty(model.Calendars);
                Assert.Contains("403", model.Error);
            }
        }
    }
}
