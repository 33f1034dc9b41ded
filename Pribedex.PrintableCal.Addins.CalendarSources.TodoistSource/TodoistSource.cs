using Todoist.Net;
using Todoist.Net.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Newtonsoft.Json;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using Label = Todoist.Net.Models.Label;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    [Export(typeof(ICalendarSource))]
    [ExportMetadata("SourceName", SOURCE_NAME)]
    public class TodoistSource : ICalendarSource
    {
        public const string SOURCE_NAME = "Todoist";
        const string API_TOKEN = "ApiToken";
        static List<Filter> _cachedFilters = new List<Filter>();
        static List<Item> _cachedItems = new List<Item>();
        static DateTime _cachedItemTimeStamp = DateTime.Now;
        static List<Label> _cachedLabels = new List<Label>();
        /// <summary>
        /// Starting at MinValue makes the first InitializeItems call refresh the caches, because
        /// the stored end is always the widened end, which is a day after MinValue at the earliest.
        /// </summary>
        static DateTime _endRange = DateTime.MinValue;
        static DateTime _startRange = DateTime.MinValue;
        public string CalendarId { get; set; } = "";
        public string CalendarName { get; set; } = "";
        public List<ICalendarSourceOption> CalendarOptions { get; } = new List<ICalendarSourceOption>();
        public string DataLocation { get; set; } = "";
        public string ItemPrefix { get; set; } = "";
        public List<IScheduleItem> Items { get; } = new List<IScheduleItem>();

        public event EventHandler OnInvalidCredentials;

        public string ApiToken { get; set; }

        public Image CalendarIcon => Properties.Resources.todoist;

        public string CalendarIconXaml => Properties.Resources.Icon;

        public bool IsAbleToImportCategories => false;

        public bool IsDataLocationVisible => false;

        public bool IsFeatured => false;

        public bool IsOnline => true;

        public bool IsSelected { get; set; }

        public IAppearance ItemAppearance { get; set; }

        public string SourceName => SOURCE_NAME;

        /// <summary>
        /// Returns a new instance with default settings; the static caches still carry over to it.
        /// </summary>
        public ICalendarSource Create() => new TodoistSource();

        public void Dispose()
        {
        }

        public List<ICategory> ImportCategories(ICalendarCollection calendars)
        {
            return new List<ICategory>();
        }

        public Task<List<ICategory>> ImportCategoriesAsync(ICalendarCollection calendars)
        {
            return Task.FromResult(ImportCategories(calendars));
        }

        public bool InitializeItems(DateTime startRange, DateTime endRange, ref string errors)
        {
            bool result = true;
            // This runs before the try, so a null ItemAppearance throws to the caller instead of
            // being added to errors.
            this.ItemAppearance.Source = this.CalendarName;
            try
            {
                this.Items.Clear();
                // The range is widened by a day, as the Microsoft 365 source does, so a task due on
                // its last day, which the templates pass at 00:00, still overlaps it.
                endRange = endRange.AddDays(1);

                ITodoistClient client = new TodoistClient(this.ApiToken);

                // Labels and filters are fetched again only when the range differs from the
                // previous call or more than 15 seconds have passed. For example, two calls for
                // the same month made 10 seconds apart reuse the cache, and a call 20 seconds
                // later refetches.
                if (_startRange != startRange || _endRange != endRange || (DateTime.Now - _cachedItemTimeStamp).TotalSeconds > 15)
                {
                    // A failed fetch is ignored and keeps the previous list; the timestamp still
                    // advances, so the old list is reused until the next refresh.
                    try { _cachedLabels = client.Labels.GetAsync().GetAwaiter().GetResult().ToList(); } catch { }
                    try { _cachedFilters = client.Filters.GetAsync().GetAwaiter().GetResult().ToList(); } catch { }

                    _startRange = startRange;
                    _endRange = endRange;
                    _cachedItemTimeStamp = DateTime.Now;
                }

                // A CalendarId that matches a cached filter's PersistentId selects the filter
                // path. A CalendarId that is not a number makes Convert.ToInt64 throw, either here
                // or below, and the outer catch reports it.
                Filter filter = _cachedFilters?.FirstOrDefault(x => x.Id.PersistentId == Convert.ToInt64(this.CalendarId));
                if (filter != null)
                {
                    string encodedQuery = HttpUtility.UrlEncode(filter.Query);
                    WebRequest webRequest = WebRequest.Create((Environment.GetEnvironmentVariable("TODOIST_API_URL") ?? "https://api.todoist.com/") + "rest/v1/tasks?filter="+encodedQuery);
                    webRequest.Headers.Add("Authorization", $"Bearer {ApiToken}");
                    using (WebResponse response = webRequest.GetResponse())
                    {
                        Stream stream = response.GetResponseStream();
                        if (stream != null)
                        {
                            using (StreamReader r = new StreamReader(stream))
                            {

                                // The whole response body is read and parsed as one list of REST
                                // tasks; each task is wrapped with the cached labels.
                                var items = JsonConvert.DeserializeObject<List<TodoistRestApiTask>>(r.ReadToEnd());
                                foreach (var item in items)
                                {

                                    TodoistScheduleItem todoistItem = new TodoistScheduleItem(this, _cachedLabels, item);
                                    // A task is kept when it has no due date, when it overlaps the
                                    // range, or when it is not completed and ended before today.
                                    // The start is the caller's value and the end is the widened
                                    // one. For example, an open task due yesterday is kept for a
                                    // range next month, but a completed one is not.
                                    if (item.Due?.Date == null || CalendarUtils.TimeRangesIntersect(todoistItem.StartDateTime, todoistItem.EndDateTime, startRange, endRange) || ((!todoistItem.IsCompleted && todoistItem.EndDateTime < DateTime.Today)))
                                    {
                                        this.Items.Add(todoistItem);
                                    }
                                }
                            }
                        }


                    }
                }
                else
                {
                    // All items are fetched on every call, whatever the cache state, and sorted by
                    // ChildOrder, so Items follows that order.
                    _cachedItems = client.Items.GetAsync().GetAwaiter().GetResult().OrderBy(x => x.ChildOrder).ToList();

                    ComplexId calendarId = new ComplexId(Convert.ToInt64(this.CalendarId));

                    // Skips items marked deleted and keeps those whose project id equals the
                    // calendar id or whose label ids contain it; one number can therefore match
                    // both ways.
                    foreach (Item item in _cachedItems.Where(x => x.IsDeleted != true && (x.ProjectId.Equals(calendarId) || x.Labels.Contains(calendarId.PersistentId))))
                    {

                        TodoistScheduleItem todoistItem = new TodoistScheduleItem(this, _cachedLabels, item);
                        // Same inclusion rule as the filter path, reading the due date from
                        // DueDate.
                        if (item.DueDate?.Date == null || CalendarUtils.TimeRangesIntersect(todoistItem.StartDateTime, todoistItem.EndDateTime, startRange, endRange) || ((!todoistItem.IsCompleted && todoistItem.EndDateTime < DateTime.Today)))
                        {
                            this.Items.Add(todoistItem);
                        }

                    }                    
                }
            }
            catch (Exception ex)
            {
                result = false;
                // Errors accumulate across calendars, each ending with a blank line, and the
                // method returns false instead of throwing.
                errors += "An error was encountered while processing the calendar '" + this.CalendarName + "':" + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine;
            }
            return result;
        }

        /// <summary>
        /// When the key is absent, ApiToken keeps its current value.
        /// </summary>
        public void LoadSettings(Dictionary<string, object> settings)
        {
            if (settings.ContainsKey(API_TOKEN))
                this.ApiToken = Convert.ToString(settings[API_TOKEN]);
        }

        public void SaveSettings(Dictionary<string, object> settings)
        {
            // Dictionary.Add throws if the settings already contain the key.
            settings.Add(API_TOKEN, this.ApiToken);
        }

        /// <summary>
        /// Returns OK whenever the dialog is accepted, even if every checked calendar already
        /// existed and nothing was added.
        /// </summary>
        public DialogResult ShowAddCalendarForm(ICalendarCollection sources)
        {
            DialogResult result = DialogResult.Cancel;
            AddTodoistSourceWindow f = new AddTodoistSourceWindow(sources);
            if (f.ShowDialog() == true)
            {
                List<string> IDs = new List<string>();
                foreach (ICalendarSource s in sources)
                {
                    if (s.SourceName == SOURCE_NAME)
                        IDs.Add(s.CalendarId);
                }

                AddTodoistSourceViewModel model = (AddTodoistSourceViewModel)f.DataContext;
                foreach (CalendarNodeViewModel ac in model.CheckedCalendars)
                {
                    if (!IDs.Contains(ac.Id))
                    {
                        TodoistSource todoistSource = new TodoistSource();
                        todoistSource.ItemAppearance = ac.Appearance;
                        todoistSource.CalendarId = ac.Id;
                        todoistSource.CalendarName = ac.Name;
                        todoistSource.IsSelected = true;
                        // Prefers the chosen existing account's name and falls back to the new
                        // account's name when none was chosen.
                        todoistSource.DataLocation = !string.IsNullOrEmpty(model.SelectedAccountName) ? model.SelectedAccountName : model.AddAccountName;
                        todoistSource.ApiToken = model.ApiToken;
                        sources.Add(todoistSource);
                    }
                }
                result = DialogResult.OK;
            }
            return result;
        }

        public bool UpdateCredentials(ICalendarCollection calendars)
        {
            throw new NotSupportedException();
        }
    }
}
