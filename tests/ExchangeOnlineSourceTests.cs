/*
 * Tests the Microsoft 365 calendar source end to end against a local Graph server built from one
 * JSON user, which pages results two at a time, so any list longer than two takes more than one
 * request. The constructor clears user folders and points the source at the server, and at the
 * account the interactive sign-in picks, through environment variables. It saves each variable's
 * earlier value once, and Dispose stops the server and puts those values back. Tests restore
 * sources the way the host does, load a month, and check the converted items, the requests the
 * server logged and the errors text. Tests that add to the static category collection remove their
 * entries in finally blocks so later tests don't see them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GraphServer;
using Microsoft.Graph.Models;
using Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Xunit;
using CommonScheduleItem = Pribedex.PrintableCal.Common.ScheduleItem;

namespace Tests
{
    /// <summary>
    /// The Microsoft 365 source against the Graph stand-in, signed in through the sign-in stand-in.
    /// Each test starts with empty user folders (the token cache file goes there), GRAPH_API_URL at a
    /// new stand-in, and MSAL_SIGNIN_ACCOUNT at the user the interactive sign-in picks.
    /// </summary>
    public class ExchangeOnlineSourceTests : IDisposable
    {
        /// <summary>
        /// The account the sign-in picks and the data location of the sources the tests build, so
        /// requests go out as this user.
        /// </summary>
        private const string User = "dana@contoso.example";

        /// <summary>
        /// The user's data as Graph v1.0 shapes it, navigation properties written out. Of the Work
        /// calendar's events, four lie in the range the source asks for when loading March 2024 (the
        /// month and a day on each side, so one on 29 February counts) and two outside it.
        /// </summary>
        private const string UserJson = """
        {
          "id": "7d1c3e52-user", "displayName": "Dana Fox",
          "mail": "dana.fox@contoso.example", "userPrincipalName": "dana@contoso.example",
          "calendarGroups": [
            { "id": "grp-1=", "name": "My Calendars", "calendars": [
              { "id": "cal-work=", "name": "Work", "color": "lightBlue", "hexColor": "#c2dff5", "events": [
                { "id": "ev-standup", "subject": "Stand-up", "isAllDay": false,
                  "start": { "dateTime": "2024-03-05T09:00:00.0000000", "timeZone": "UTC" },
                  "end": { "dateTime": "2024-03-05T09:30:00.0000000", "timeZone": "UTC" },
                  "body": { "contentType": "html", "content": "<html><head><style>p{margin:0}</style></head><body><div>Agenda:</div><ul><li>Budget</li><li>Plans &amp; goals</li></ul><p>&nbsp;</p><p>See you</p></body></html>" },
                  "location": { "displayName": "Room 4", "locationType": "default" },
                  "categories": [ "Work" ],
                  "recurrence": { "pattern": { "type": "weekly", "interval": 1, "daysOfWeek": [ "tuesday" ] },
                                  "range": { "type": "noEnd", "startDate": "2024-03-05" } },
                  "attendees": [
                    { "type": "required", "emailAddress": { "name": "Ann Lee", "address": "ann@contoso.example" } },
                    { "type": "optional", "emailAddress": { "name": "Bo Chan", "address": "bo@contoso.example" } } ] },
                { "id": "ev-offsite", "subject": "Offsite", "isAllDay": true,
                  "start": { "dateTime": "2024-03-07T00:00:00.0000000", "timeZone": "UTC" },
                  "end": { "dateTime": "2024-03-09T00:00:00.0000000", "timeZone": "UTC" },
                  "body": { "contentType": "text", "content": "" },
                  "location": { "displayName": "Harbour House", "locationType": "streetAddress",
                                "address": { "street": "1 Harbour Rd", "city": "Seaview", "state": "", "postalCode": "", "countryOrRegion": "" } },
                  "categories": [ "Travel" ], "attendees": [] },
                { "id": "ev-old", "subject": "Old", "isAllDay": false,
                  "start": { "dateTime": "2024-02-20T09:00:00.0000000", "timeZone": "UTC" },
                  "end": { "dateTime": "2024-02-20T10:00:00.0000000", "timeZone": "UTC" },
                  "body": { "contentType": "text", "content": "" }, "location": { "displayName": "", "locationType": "default" },
                  "categories": [], "attendees": [] },
                { "id": "ev-call", "subject": "Site call", "isAllDay": false,
                  "start": { "dateTime": "2024-03-20T15:00:00.0000000", "timeZone": "UTC" },
                  "end": { "dateTime": "2024-03-20T16:00:00.0000000", "timeZone": "UTC" },
                  "body": { "contentType": "text", "content": "Bring the plans." },
                  "location": { "displayName": "", "locationType": "geoCoordinates",
                                "coordinates": { "latitude": 47.6062, "longitude": -122.3321 } },
                  "categories": [], "attendees": [] },
                { "id": "ev-edge", "subject": "Late review", "isAllDay": false,
                  "start": { "dateTime": "2024-02-29T20:00:00.0000000", "timeZone": "UTC" },
                  "end": { "dateTime": "2024-02-29T21:00:00.0000000", "timeZone": "UTC" },
                  "body": { "contentType": "text", "content": "" }, "location": { "displayName": "", "locationType": "default" },
                  "categories": [], "attendees": [] },
                { "id": "ev-late", "subject": "April trip", "isAllDay": true,
                  "start": { "dateTime": "2024-04-03T00:00:00.0000000", "timeZone": "UTC" },
                  "end": { "dateTime": "2024-04-04T00:00:00.0000000", "timeZone": "UTC" },
                  "body": { "contentType": "text", "content": "" }, "location": { "displayName": "", "locationType": "default" },
                  "categories": [], "attendees": [] } ] },
              { "id": "cal-home=", "name": "Home", "color": "auto", "hexColor": "", "events": [] },
              { "id": "cal-birthdays=", "name": "Birthdays", "color": "lightGreen", "hexColor": "#d3e1c2", "events": [] } ] },
            { "id": "grp-2=", "name": "Other Calendars", "calendars": [] } ],
          "planner": { "plans": [
            { "id": "plan-1", "title": "Launch", "tasks": [
              { "id": "task-brief", "planId": "plan-1", "title": "Draft brief", "percentComplete": 50,
                "startDateTime": "2024-03-04T00:00:00Z", "dueDateTime": "2024-03-08T00:00:00Z",
                "hasDescription": true, "checklistItemCount": 0,
                "details": { "id": "task-brief", "description": "  Two pages, with figures.  ", "previewType": "description", "checklist": {}, "references": {} } },
              { "id": "task-venue", "planId": "plan-1", "title": "Book venue", "percentComplete": 100,
                "dueDateTime": "2024-03-12T00:00:00Z", "hasDescription": false, "checklistItemCount": 0 },
              { "id": "task-someday", "planId": "plan-1", "title": "Someday", "percentComplete": 0,
                "hasDescription": false, "checklistItemCount": 2 } ] } ] },
          "todo": { "lists": [
            { "id": "list-errands=", "displayName": "Errands", "tasks": [
              { "id": "todo-paint", "title": "Buy paint", "status": "notStarted", "importance": "normal",
                "body": { "contentType": "html", "content": "<p>Two litres of <b>white</b></p>" },
                "categories": [ "Home" ], "dueDateTime": { "dateTime": "2024-03-14T00:00:00.0000000", "timeZone": "UTC" } },
              { "id": "todo-books", "title": "Return books", "status": "completed", "importance": "normal",
                "body": { "contentType": "text", "content": "" },
                "categories": [], "dueDateTime": { "dateTime": "2024-03-02T00:00:00.0000000", "timeZone": "UTC" } },
              { "id": "todo-plumber", "title": "Call plumber", "status": "notStarted", "importance": "high",
                "body": { "contentType": "text", "content": "  ask about the boiler  " }, "categories": [] } ] },
            { "id": "list-reading=", "displayName": "Reading", "tasks": [] },
            { "id": "list-groceries=", "displayName": "Groceries", "tasks": [] } ] }
        }
        """;

        /// <summary>
        /// The month the tests load; the source widens it by a day on each side before asking the
        /// server.
        /// </summary>
        private static readonly DateTime March1 = new DateTime(2024, 3, 1), March31 = new DateTime(2024, 3, 31);

        /// <summary>
        /// Values the environment variables had before the test, keyed by name and restored in
        /// Dispose.
        /// </summary>
        private readonly Dictionary<string, string> _savedVariables = new Dictionary<string, string>();
        /// <summary>
        /// With a page size of 2, every list of three or four items arrives in two pages.
        /// </summary>
        private readonly LocalGraphServer _server = new LocalGraphServer(UserJson, pageSize: 2);

        public ExchangeOnlineSourceTests()
        {
            // The token cache file lives under the user folders, so clearing them means no account
            // is already signed in.
            UserFolders.Clear();
            SetVariable("GRAPH_API_URL", _server.BaseUrl);
            SetVariable("MSAL_SIGNIN_ACCOUNT", User);
        }

        public void Dispose()
        {
            // The server is stopped first, then the variables are restored.
            _server.Dispose();
            // A saved null removes the variable again, since SetEnvironmentVariable with null
            // deletes it.
            foreach (var pair in _savedVariables)
                Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        }

        private void SetVariable(string name, string value)
        {
            // Only the first value seen is saved, so setting a variable twice still restores the
            // value from before the test.
            if (!_savedVariables.ContainsKey(name))
                _savedVariables[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        /// <summary>A calendar of the source, as the host restores it: its fields, then its settings.</summary>
        private static ExchangeOnlineSource Source(string id, string name, CalendarType type, string dataLocation = User)
        {
            // Fields are set first and settings loaded after, the order the host uses.
            var source = new ExchangeOnlineSource
            {
                CalendarId = id,
                CalendarName = name,
                DataLocation = dataLocation,
                IsSelected = true,
                ItemAppearance = new Pribedex.PrintableCal.Common.Appearance { BackgroundColor = Color.LightBlue }
            };
            // Type is passed as the enum's number in string form.
            source.LoadSettings(new Dictionary<string, object> { { "Type", ((int)type).ToString() } });
            return source;
        }

        /// <summary>
        /// Single throws if a title is missing or repeated, so each lookup also checks the title is
        /// unique.
        /// </summary>
        private static CommonScheduleItem Item(ICalendarSource source, string title) =>
            (CommonScheduleItem)source.Items.Single(item => item.Title == title);

        /// <summary>
        /// Counts logged requests whose text contains the given part. Logged paths keep their
        /// escaping, so callers write an id's "=" as %3D.
        /// </summary>
        private int RequestsTo(string pathPart) => _server.Requests.Count(request => request.Contains(pathPart));

        [Fact]
        public void LoadsTheEventsOfACalendarInTheRangeAcrossPages()
        {
            // A user category spelled in lower case; the event's category is "Work", so the match
            // must ignore case.
            var work = new Pribedex.PrintableCal.Common.Appearance { BackgroundColor = Color.Orange };
            Categories.Collection.Add(new Category("work", work));
            try
            {
                var source = Source("cal-work=", "Work", CalendarType.MyCalendar);
                string errors = "";

                // errors is the assertion message, so a failure shows the source's own text.
                Assert.True(source.InitializeItems(March1, March31, ref errors), errors);

                Assert.Equal("", errors);
                // Sorted because only membership is checked. "Old" and "April trip" fall outside
                // the widened range and are absent.
                Assert.Equal(new[] { "Late review", "Offsite", "Site call", "Stand-up" }, source.Items.Select(item => item.Title).OrderBy(title => title));
                // Four events in the widened range come in two pages of two; the server filtered them.
                Assert.Equal(2, RequestsTo("/calendarView"));
                // Unescaped so "=" and ":" can be matched literally.
                string first = Uri.UnescapeDataString(_server.Requests.First(request => request.Contains("/calendarView")));
                Assert.Contains("/me/calendars/cal-work=/calendarView", first);
                // 1 March minus a day gives 29 February 00:00, which lets the late-evening review
                // on that day in.
                Assert.Contains("startDateTime=2024-02-29T00:00:00", first);
                // 31 March plus a day gives 1 April 00:00, so all of 31 March is covered.
                Assert.Contains("endDateTime=2024-04-01T00:00:00", first);

                CommonScheduleItem standup = Item(source, "Stand-up");
                Assert.False(standup.IsAllDay);
                // Graph's UTC times come back as local times.
                Assert.Equal(new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc).ToLocalTime(), standup.StartDateTime);
                Assert.Equal(new DateTime(2024, 3, 5, 9, 30, 0, DateTimeKind.Utc).ToLocalTime(), standup.EndDateTime);
                Assert.Equal("Room 4", standup.Location);
                // The HTML body becomes plain text: the style block goes, list items get "- ", the
                // empty paragraph leaves a blank line, and "&amp;" is decoded.
                Assert.Equal("Agenda:\n- Budget\n- Plans & goals\n\nSee you", standup.Description);
                Assert.Equal(new[] { "Work" }, standup.Categories);
                Assert.True(standup.IsRecurring);
                Assert.Equal("ev-standup", standup.ID);
                Assert.Equal(new[] { "Ann Lee <ann@contoso.example>", "Bo Chan <bo@contoso.example>" },
                    standup.MeetingAttendees.Select(a => a.Name + " <" + a.Address + ">"));
                // The first category names one of the user's categories (matched ignoring case), so its appearance wins.
                Assert.Same(work, standup.Appearance);
                // The appearance reports the category's own spelling, not the event's.
                Assert.Equal("work", work.Source);

                CommonScheduleItem offsite = Item(source, "Offsite");
                Assert.True(offsite.IsAllDay);
                // Graph's end for an all-day event is exclusive: 7 to 9 March becomes 7 March
                // 00:00 to 8 March 23:59.
                Assert.Equal(new DateTime(2024, 3, 7), offsite.StartDateTime);
                Assert.Equal(new DateTime(2024, 3, 8, 23, 59, 0), offsite.EndDateTime);
                // Address parts are joined with ", " and the empty ones left out.
                Assert.Equal("1 Harbour Rd, Seaview", offsite.Location);
                Assert.Equal(new[] { "Travel" }, offsite.Categories);
                // "Travel" matches no user category, so the calendar's own appearance is used,
                // named after the calendar.
                Assert.Same(source.ItemAppearance, offsite.Appearance);
                Assert.Equal("Work", source.ItemAppearance.Source);
                Assert.False(offsite.IsRecurring);

                CommonScheduleItem call = Item(source, "Site call");
                // Coordinates become degrees, minutes and whole seconds: 47.6062 gives 0.6062×60 =
                // 36.372, so 36', and 0.372×60 = 22.32, so 22". For 122.3321, 0.926×60 = 55.56
                // gives 55", so seconds are truncated; the negative longitude gives W.
                Assert.Equal("47° 36' 22\" N / 122° 19' 55\" W", call.Location);
                Assert.Equal("Bring the plans.", call.Description);
                Assert.Equal(ScheduleItemType.Event, call.ItemType);
            }
            finally
            {
                // Only this test's entry is removed; the collection is static and shared.
                Categories.Collection.RemoveAll(category => category.Name == "work");
            }
        }

        [Fact]
        public void TheSavedCategoriesAreInForceFromTheAddInsStart()
        {
            // Categories saved in the program settings before any session exists.
            var settings = new ProgramSettings();
            settings.Categories.Add(new CategoryData { Name = "Travel", Appearance = DataUtils.ConvertToAppearanceData(new Pribedex.PrintableCal.Common.Appearance { BackgroundColor = Color.Orange }) });
            settings.Save();
            try
            {
                // Constructing the session loads the saved categories into the shared collection;
                // the object itself is not used.
                new Pribedex.PrintableCal.UI.AddInSession();
                var source = Source("cal-work=", "Work", CalendarType.MyCalendar);
                string errors = "";

                Assert.True(source.InitializeItems(March1, March31, ref errors), errors);

                // Compared by ARGB because Color equality also compares names, and a colour read
                // back from saved data may not carry Orange's name.
                Assert.Equal(Color.Orange.ToArgb(), Item(source, "Offsite").Appearance.BackgroundColor.ToArgb());
            }
            finally
            {
                // The session filled the collection from the saved settings, so all of it is
                // cleared.
                Categories.Collection.Clear();
            }
        }

        [Fact]
        public void LoadsTheTasksOfAPlanAcrossPagesWithTheirDetails()
        {
            var source = Source("plan-1", "Launch", CalendarType.TaskPlan);
            string errors = "";

            Assert.True(source.InitializeItems(March1, March31, ref errors), errors);

            // Items keep the server's order.
            Assert.Equal(new[] { "Draft brief", "Book venue", "Someday" }, source.Items.Select(item => item.Title));
            // Three tasks at two per page make two requests.
            Assert.Equal(2, RequestsTo("/planner/plans/plan-1/tasks"));
            // Details are read for a task with a description or a checklist, one request each.
            Assert.Equal(1, RequestsTo("/planner/tasks/task-brief/details"));
            // Someday has no description but two checklist items, so its details are read; Book
            // venue has neither, so its details aren't.
            Assert.Equal(1, RequestsTo("/planner/tasks/task-someday/details"));
            Assert.Equal(0, RequestsTo("/planner/tasks/task-venue/details"));
            Assert.All(source.Items, item => Assert.Equal(ScheduleItemType.Task, item.ItemType));
            Assert.All(source.Items, item => Assert.True(item.IsAllDay));

            var brief = Item(source, "Draft brief");
            // The description from the details is trimmed of its surrounding spaces.
            Assert.Equal("Two pages, with figures.", brief.Description);
            // Planner dates are UTC and come back as local times.
            Assert.Equal(new DateTimeOffset(2024, 3, 4, 0, 0, 0, TimeSpan.Zero).LocalDateTime, brief.StartDateTime);
            Assert.Equal(new DateTimeOffset(2024, 3, 8, 0, 0, 0, TimeSpan.Zero).LocalDateTime, brief.EndDateTime);
            Assert.False(brief.IsCompleted);

            var venue = Item(source, "Book venue");
            Assert.True(venue.IsCompleted);
            Assert.Equal(new DateTimeOffset(2024, 3, 12, 0, 0, 0, TimeSpan.Zero).LocalDateTime, venue.StartDateTime);
            // A task with only a due date starts and ends on it.
            Assert.Equal(venue.StartDateTime, venue.EndDateTime);

            var someday = Item(source, "Someday");
            // A task with neither date starts at DateTime.MinValue and gets an empty description
            // even though its details were read.
            Assert.Equal(DateTime.MinValue, someday.StartDateTime);
            Assert.Equal("", someday.Description);
        }

        [Fact]
        public void LoadsTheTasksOfAToDoListAcrossPages()
        {
            var home = new Pribedex.PrintableCal.Common.Appearance { BackgroundColor = Color.Green };
            // A category that matches the paint task's "Home" exactly.
            Categories.Collection.Add(new Category("Home", home));
            try
            {
                var source = Source("list-errands=", "Errands", CalendarType.ToDoList);
                string errors = "";

                Assert.True(source.InitializeItems(March1, March31, ref errors), errors);

                Assert.Equal(new[] { "Buy paint", "Return books", "Call plumber" }, source.Items.Select(item => item.Title));
                // Three tasks at two per page; the list id's "=" is escaped as %3D in the logged
                // path.
                Assert.Equal(2, RequestsTo("/me/todo/lists/list-errands%3D/tasks"));

                var paint = Item(source, "Buy paint");
                Assert.Equal(ScheduleItemType.Task, paint.ItemType);
                Assert.False(paint.IsCompleted);
                // The HTML body is flattened: the bold tags go and the text runs on.
                Assert.Equal("Two litres of white", paint.Description);
                // The due date, in UTC, is made local and used as both start and end.
                Assert.Equal(new DateTime(2024, 3, 14, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), paint.StartDateTime);
                Assert.Equal(paint.StartDateTime, paint.EndDateTime);
                Assert.Same(home, paint.Appearance);

                var books = Item(source, "Return books");
                Assert.True(books.IsCompleted);
                // A task with no categories takes the calendar's appearance.
                Assert.Same(source.ItemAppearance, books.Appearance);

                var plumber = Item(source, "Call plumber");
                // Plain-text bodies are trimmed too, and a task with no due date starts at
                // DateTime.MinValue.
                Assert.Equal("ask about the boiler", plumber.Description);
                Assert.Equal(DateTime.MinValue, plumber.StartDateTime);
            }
            finally
            {
                Categories.Collection.RemoveAll(category => category.Name == "Home");
            }
        }

        [Fact]
        public void AFailingCallGivesFalseAndAnErrorNamingTheCalendar()
        {
            var source = Source("cal-gone=", "Gone", CalendarType.MyCalendar);
            // errors already holds text, and the source must append to it, not replace it.
            string errors = "Earlier.\r\n";

            Assert.False(source.InitializeItems(March1, March31, ref errors));

            // The heading names the calendar by its display name, with CRLF line breaks.
            Assert.StartsWith("Earlier.\r\nAn error was encountered while processing the calendar 'Gone':\r\n", errors);
            // A failed load leaves no items behind.
            Assert.Empty(source.Items);
        }

        [Fact]
        public void ACancelledSignInGivesFalseAndAnErrorNamingTheCalendar()
        {
            // No account is picked in the sign-in, and the calendar's account has not signed in before.
            Environment.SetEnvironmentVariable("MSAL_SIGNIN_ACCOUNT", null);
            // A data location matching no cached account, so the source has to sign in
            // interactively, and that sign-in now picks nobody.
            var source = Source("cal-work=", "Work", CalendarType.MyCalendar, dataLocation: "nobody@contoso.example");
            string errors = "";

            Assert.False(source.InitializeItems(March1, March31, ref errors));

            // The heading line, the sign-in failure's message, then a blank line.
            Assert.Equal("An error was encountered while processing the calendar 'Work':\r\nUser canceled authentication.\r\n\r\n", errors);
            // The failed sign-in stops the load before any request reaches the server.
            Assert.Empty(_server.Requests);
        }

        [Fact]
        public async Task ASignInIsKeptInTheTokenCacheFile()
        {
            await ExchangeOnlineSource.GetServiceClientAsync(null);

            // The account signed in above is now listed from the cache.
            Assert.Contains(User, (await ExchangeOnlineSource.GetAccountsAsync()).Select(account => account.Username));
            // The cache file sits in the local data folder the constructor cleared, so its
            // contents come from this sign-in.
            byte[] file = File.ReadAllBytes(Path.Combine(FileUtils.LocalDataPath, "msalcache.bin3"));
            Assert.NotEmpty(file);
            // The file is encrypted: the user name is not in it as text.
            Assert.DoesNotContain(User, System.Text.Encoding.UTF8.GetString(file));
        }

        [Fact]
        public async Task ImportingCategoriesSignsInAndGivesNone()
        {
            // The import is a no-op in the source: with a signed-in account it gives an empty list.
            await ExchangeOnlineSource.GetServiceClientAsync(null);

            // A signed-in account is needed first, so the call returns a list rather than failing
            // to sign in.
            List<ICategory> categories = await new ExchangeOnlineSource().ImportCategoriesAsync(new CalendarCollection());

            Assert.NotNull(categories);
            Assert.Empty(categories);
            // The synchronous form also gives an empty list.
            Assert.Empty(new ExchangeOnlineSource().ImportCategories(new CalendarCollection()));
        }

        [Fact]
        public void SettingsKeepTheTypeAndGroup()
        {
            var source = new ExchangeOnlineSource();
            // Type is given as an int here but saved as a string, so loading accepts the number
            // and saving writes its text.
            source.LoadSettings(new Dictionary<string, object> { { "GroupId", "grp-1=" }, { "Type", 2 } });
            var saved = new Dictionary<string, object>();

            source.SaveSettings(saved);

            Assert.Equal("grp-1=", saved["GroupId"]);
            Assert.Equal("2", saved["Type"]);
            // Credentials can't be updated for this source; the call throws.
            Assert.Throws<NotSupportedException>(() => source.UpdateCredentials(new CalendarCollection()));
        }

        [Fact]
        public void TheSourceIsExportedWithItsName()
        {
            // The catalog holds only this type, so exactly one export is found.
            using (var container = new CompositionContainer(new TypeCatalog(typeof(ExchangeOnlineSource))))
            {
                // The metadata comes from the export, and Create on the exported value makes a new
                // source.
                var export = container.GetExports<ICalendarSource, ICalendarSourceType>().Single();
                Assert.Equal("Microsoft 365 / Office 365", export.Metadata.SourceName);
                Assert.Equal("Microsoft 365 / Office 365", export.Value.SourceName);
                Assert.IsType<ExchangeOnlineSource>(export.Value.Create());
            }
        }

        [Fact]
        public async Task AddingAnAccountLoadsTheCalendarTree()
        {
            var calendars = new CalendarCollection();
            // A calendar already in the collection, so the tree can show it checked.
            calendars.Add(Source("cal-work=", "Work", CalendarType.MyCalendar));
            // No dispatcher: the view model keeps it but never uses it (the tests don't reference WPF's WindowsBase).
            var model = (AddExchangeOnlineSourceViewModel)Activator.CreateInstance(typeof(AddExchangeOnlineSourceViewModel), calendars, null);

            // Started on a pool thread, so the command's continuations don't post to the test's synchronization context.
            await Task.Run(() => model.AddAccountCommand.Execute(null));
            // Polls every 50 ms for up to 30 seconds until the command stops being busy; the
            // assertion after the loop catches a timeout.
            for (int waited = 0; model.IsBusy && waited < 30000; waited += 50)
                await Task.Delay(50);

            Assert.False(model.IsBusy);
            // Error is the assertion message, so a failure shows the view model's own error.
            Assert.True(string.IsNullOrEmpty(model.Error), model.Error);
            // The account's display name and sign-in name come from the user record the server
            // holds.
            Assert.Equal("Dana Fox", model.AccountDisplayName);
            Assert.Equal(User, model.AccountMailbox);
            Assert.Contains(User, model.AccountNames);
            // The empty group is left out; the groups' calendars came in two pages.
            Assert.Equal(new[] { "My Calendars", "Task Plans", "To Do Lists" }, model.Calendars.Select(node => node.Name));
            // Both task groups use TasksRoot; only their names tell them apart.
            Assert.Equal(new List<CalendarType> { CalendarType.CalendarsRoot, CalendarType.TasksRoot, CalendarType.TasksRoot }, model.Calendars.Select(node => node.NodeType).ToList());
            Assert.Equal(new[] { "Work", "Home", "Birthdays" }, model.Calendars[0].Calendars.Select(node => node.Name));
            Assert.Equal(new[] { "Launch" }, model.Calendars[1].Calendars.Select(node => node.Name));
            Assert.Equal(new[] { "Errands", "Reading", "Groceries" }, model.Calendars[2].Calendars.Select(node => node.Name));
            // Three calendars at two per page; the group id's "=" appears as %3D.
            Assert.Equal(2, RequestsTo("/me/calendarGroups/grp-1%3D/calendars"));
            // The three To Do lists also arrive in two pages.
            Assert.Equal(2, RequestsTo("/me/todo/lists"));

            CalendarNodeViewModel workNode = model.Calendars[0].Calendars[0];
            Assert.Equal(CalendarType.MyCalendar, workNode.NodeType);
            Assert.Equal("cal-work=", workNode.Id);
            Assert.Equal("grp-1=", workNode.GroupId);
            // The calendar's colour name maps to the matching enum value.
            Assert.Equal(CalendarColor.LightBlue, workNode.Color);
            // Each node carries the mailbox it was loaded from.
            Assert.Equal(User, workNode.MailboxName);
            // The calendar already added is checked, and it is the only one.
            Assert.Equal(new[] { workNode }, model.CheckedCalendars);
            // To Do lists and plans get their own node types under the shared root type.
            Assert.Equal(CalendarType.ToDoList, model.Calendars[2].Calendars[0].NodeType);
            Assert.Equal(CalendarType.TaskPlan, model.Calendars[1].Calendars[0].NodeType);
        }

        [Fact]
        public void HtmlBodiesBecomePlainText()
        {
            var converter = new HtmlToText();

            // Null gives an empty string, not null.
            Assert.Equal("", converter.ConvertHtml(null));
            // The head and comments are dropped, and whitespace runs, line breaks included, become
            // one space.
            Assert.Equal("Hello world", converter.ConvertHtml("<html><head><title>T</title><style>body{}</style></head><body><!-- x -->Hello\r\n   world</body></html>"));
            // Each div starts a line, and a div holding only a line break gives an empty line.
            Assert.Equal("Line one\nLine two\n\nAfter a blank line", converter.ConvertHtml(
                "<div>Line one</div><div>Line two</div><div><br></div><div>After a blank line</div>"));
            // Ordered items are numbered from 1, and entities are decoded after the tags are
            // parsed, so "&lt;" stays a literal "<".
            Assert.Equal("Steps:\n1. Open\n2. Close\nTip: a < b & c", converter.ConvertHtml(
                "<p>Steps:</p><ol><li>Open</li><li>Close</li></ol><p>Tip: a &lt; b &amp; c</p>"));
            // Cells are joined with a space, rows with a new line.
            Assert.Equal("Name Value\nA 1", converter.ConvertHtml("<table><tr><th>Name</th><th>Value</th></tr><tr><td>A</td><td>1</td></tr></table>"));
            // Text inside pre keeps its line breaks and indentation.
            Assert.Equal("code\n  indented", converter.ConvertHtml("<pre>code\n  indented</pre>"));
            // Only the link text is kept; a ">" inside the quoted attribute doesn't end the tag.
            Assert.Equal("Link: here", converter.ConvertHtml("Link: <a href=\"https://example.com/?a=1&amp;b=>\">here</a>"));
        }
    }
}
