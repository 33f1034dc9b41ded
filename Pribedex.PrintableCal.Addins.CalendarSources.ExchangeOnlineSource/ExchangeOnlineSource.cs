/*
 * Adds Microsoft 365 data to PrintableCal as an exported calendar source. The add-calendar dialog
 * creates one instance for each checked calendar, Planner plan or To Do list, and InitializeItems
 * later loads that container's items through Microsoft Graph, turning each one into an
 * ExchangeOnlineScheduleItem. Sign-in goes through one shared MSAL public client with a persisted
 * token cache. GetServiceClientAsync gets a token silently or, failing that, interactively, and
 * wraps it in a Graph client. LoadSettings and SaveSettings keep the container type and group of
 * each instance, and ToAppearance turns the color picked in the dialog into the item appearance.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using UserApp = Pribedex.PrintableCal.Common.Appearance;

namespace Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource
{
    /// <summary>
    /// Exported to MEF as an ICalendarSource, with its SourceName as metadata. Each added calendar
    /// is a separate instance made by Create or by ShowAddCalendarForm.
    /// </summary>
    [Export(typeof(ICalendarSource))]
    [ExportMetadata("SourceName", Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource.ExchangeOnlineSource.SOURCE_NAME)]
    public class ExchangeOnlineSource : ICalendarSource, ICalendarSourceType, IDisposable
    {
        public const string SOURCE_NAME = "Microsoft 365 / Office 365";

        const string DATE_TIME_FORMAT = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff";
        /// <summary>
        /// These read-only Graph permissions are requested for every token, whether it is obtained
        /// silently or interactively.
        /// </summary>
        static string[] _scopes = new[] { "Calendars.Read", "Calendars.Read.Shared", "MailboxSettings.Read", "Tasks.Read", "User.Read", "User.ReadBasic.All" };

        /// <summary>
        /// One client is shared by all instances, so they all see the same account list and token
        /// cache.
        /// </summary>
        static IPublicClientApplication _clientApp;

        private IAppearance _itemAppearance;

        // Properties
        public static IPublicClientApplication ClientApp
        {
                get
                {
                    // Built on first use against the common authority. The token cache
                    // serialization is hooked once, right after the build, so that later silent
                    // calls can find saved tokens.
                    if (_clientApp == null)
                    {
                        _clientApp = PublicClientApplicationBuilder.Create(Properties.Resources.AppId)
                            .WithAuthority("https://login.microsoftonline.com/common", true)
                            .WithDefaultRedirectUri()
                            .Build();
                        TokenCacheHelper.EnableSerialization(_clientApp.UserTokenCache);
                    }

                    return _clientApp;
                }
        }

        public List<ICalendarSourceOption> CalendarOptions { get; } = new List<ICalendarSourceOption>();
        public System.Drawing.Image CalendarIcon { get => Properties.Resources.exchange16; }
        public string CalendarIconXaml { get => Properties.Resources.Icon; }
        public string CalendarId { get; set; }
        public string CalendarName { get; set; }
        public string DataLocation { get; set; }

        public bool IsAbleToImportCategories { get => true; }
        public bool IsDataLocationVisible { get => true; }
        public bool IsFeatured { get => true; }

        public bool IsOnline { get => true; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// The setter stamps the current CalendarName as the appearance source, so CalendarName
        /// must be set first. The initializer in ShowAddCalendarForm does this.
        /// </summary>
        public IAppearance ItemAppearance 
        { 
            get => _itemAppearance;            
            set 
            { 
                _itemAppearance = value;
                if(_itemAppearance != null)
                {
                    _itemAppearance.Source = CalendarName;
                }
            }  
        }
        public List<IScheduleItem> Items { get; } = new List<IScheduleItem>();
        public string ItemPrefix { get; set; }

        public string SourceName { get => SOURCE_NAME; }

        // Private
        private string GroupId { get; set; }
        /// <summary>
        /// Selects which Graph endpoint InitializeItems reads CalendarId from: a calendar, a
        /// Planner plan or a To Do list. SaveSettings stores it as an integer.
        /// </summary>
        private CalendarType Type { get; set; }
        
        // Events
        public event EventHandler OnInvalidCredentials;

        // Methods
        public static async Task<List<IAccount>> GetAccountsAsync()
        {
            // Lists the accounts already held in the shared token cache, which is empty before the
            // first sign-in.
            return (await ClientApp.GetAccountsAsync()).ToList();
        }
        
        /// <summary>
        /// Tries a cached token first. Only when MSAL reports that user interaction is needed does
        /// it open an interactive sign-in with an account picker, preselecting the given account.
        /// Any other exception propagates to the caller. It returns null only when no
        /// authentication result was obtained.
        /// </summary>
        public static async Task<GraphServiceClient> GetServiceClientAsync(IAccount account)
        {
            var app = ClientApp;
            GraphServiceClient graphClient = null;

            AuthenticationResult authResult = null;

            try
            {
                authResult = await app.AcquireTokenSilent(_scopes, account).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                authResult = await app.AcquireTokenInteractive(_scopes)
                    .WithAccount(account)
                    .WithPrompt(Microsoft.Identity.Client.Prompt.SelectAccount)
                    .ExecuteAsync();
            }

            if (authResult != null)
            {
                // The bearer token comes from this one authentication result.
                var authProvider = new Microsoft.Kiota.Abstractions.Authentication.BaseBearerTokenAuthenticationProvider(new TokenProvider(authResult));
                // The service root is read from GRAPH_API_URL and defaults to Graph v1.0. Requests go
                // through HttpClientHandler: Graph's default on .NET Framework, WinHttpHandler, needs
                // Windows' winhttp.dll and does not run under Mono.
                graphClient = new GraphServiceClient(GraphClientFactory.Create(finalHandler: new System.Net.Http.HttpClientHandler()), authProvider, Environment.GetEnvironmentVariable("GRAPH_API_URL") ?? "https://graph.microsoft.com/v1.0");
            }
            
            return graphClient;
        }

        /// <summary>
        /// Gives a new, unconfigured instance; its settings come from LoadSettings or from the
        /// add-calendar dialog.
        /// </summary>
        public ICalendarSource Create()
        {
            return new ExchangeOnlineSource();
        }

        public void Dispose()
        {
                
        }
        public List<ICategory> ImportCategories(ICalendarCollection calendars)
        {
            //---this version is not async, making it backward
            //   compatible with PrintableCal 3.x desktop
            //   Code is a no-op at this point

            return new List<ICategory>();
        }
        /// <summary>
        /// Uses the first cached account. With no account it shows a message box and returns null,
        /// unlike the synchronous overload, which returns an empty list. Otherwise it signs in and
        /// returns what ImportCategoriesInternalAsync gives.
        /// </summary>
        public async Task<List<ICategory>> ImportCategoriesAsync(ICalendarCollection calendars)
        {
            var accounts = await GetAccountsAsync();
            var account = accounts.FirstOrDefault();

            if(account == null)
            {
                System.Windows.Forms.MessageBox.Show("PrintableCal is unable to import categories because a Microsoft 365 / Office 365 calendar data source hasn't been added yet. This can be done on Step 3 of the Create Calendar panel.", "Unable to Import Categories");

                return null;
            }

            var client = await GetServiceClientAsync(account);

            return await ImportCategoriesInternalAsync(client);
        }

        /// <summary>
        /// Runs synchronously by blocking on every Graph call, and replaces Items with the items of
        /// the one container named by CalendarId and Type. Any exception makes it return false and
        /// appends a message to errors, which callers can accumulate across calendars through the
        /// ref parameter.
        /// </summary>
        public bool InitializeItems(DateTime startRange, DateTime endRange, ref string errors)
        {
            var success = true;
            _itemAppearance.Source = CalendarName;

            try
            {
                // Cleared before loading, so after a failure Items holds only the items added
                // before the exception.
                Items.Clear();
                
                // DataLocation holds the mailbox name saved when the calendar was added, and it
                // picks the cached account whose Username equals it.
                var client = GetServiceClientAsync(GetAccountsAsync().GetAwaiter().GetResult().Where(x => x.Username == DataLocation).FirstOrDefault()).GetAwaiter().GetResult();

                // A Type that matches none of the cases leaves Items empty and still reports
                // success.
                switch(Type)
                {
                    case CalendarType.MyCalendar:
                        {
                            // The calendar view returns single occurrences of recurring events.
                            // The range is widened by one day on each side, so a range from day 1
                            // to day 31 requests day 0 to day 32, in the round-trip "O" format.
                            var calendarView = client.Me.Calendars[CalendarId]
                                .CalendarView.GetAsync(requestConfiguration =>
                                {
                                    requestConfiguration.QueryParameters.StartDateTime = startRange.AddDays(-1).ToString("O");
                                    requestConfiguration.QueryParameters.EndDateTime = endRange.AddDays(1).ToString("O");
                                }).GetAwaiter().GetResult();

                            var events = new List<Microsoft.Graph.Models.Event>();

                            // The iterator follows the next-page links until none remain; the
                            // callback returns true to keep going. All events are collected before
                            // any of them is converted.
                            var pageIterator = Microsoft.Graph.PageIterator<Microsoft.Graph.Models.Event, Microsoft.Graph.Models.EventCollectionResponse>
                                .CreatePageIterator(
                                    client, calendarView, (x) =>
                                    {
                                        events.Add(x);

                                        return true;
                                    }
                                );

                            pageIterator.IterateAsync().GetAwaiter().GetResult();

                            foreach(var evt in events)
                            {
                                IScheduleItem item = new ExchangeOnlineScheduleItem(this, evt);

                                Items.Add(item);
                            }

                            break;
                        }
                    case CalendarType.TaskPlan:
                        {
                            // All tasks of the plan are paged in with no date filter; dates are
                            // applied only in the item constructor.
                            var plannerTasks = client.Planner.Plans[CalendarId].Tasks.GetAsync().GetAwaiter().GetResult();

                            var tasks = new List<Microsoft.Graph.Models.PlannerTask>();

                            var pageIterator = Microsoft.Graph.PageIterator<Microsoft.Graph.Models.PlannerTask, Microsoft.Graph.Models.PlannerTaskCollectionResponse>
                            .CreatePageIterator(
                                client, plannerTasks, (x) =>
                                {
                                    tasks.Add(x);

                                    return true;
                                }
                            );

                            pageIterator.IterateAsync().GetAwaiter().GetResult();

                            foreach (var task in tasks)
                            {
                                // Task details are a separate resource, so each task that has a
                                // description or a checklist costs one extra request. The item
                                // constructor reads the description from Details.
                                if(task.HasDescription == true || task.ChecklistItemCount > 0)
                                    task.Details = client.Planner.Tasks[task.Id].Details.GetAsync().GetAwaiter().GetResult();

                                IScheduleItem item = new ExchangeOnlineScheduleItem(this, task);

                                Items.Add(item);
                            }

                            break;
                        }
                    case CalendarType.ToDoList:
                        {
                            // All tasks of the To Do list are read, again with no date filter.
                            var toDoTasks = client.Me.Todo.Lists[CalendarId].Tasks.GetAsync().GetAwaiter().GetResult();

                            var todos = new List<Microsoft.Graph.Models.TodoTask>();

                            var pageIterator = Microsoft.Graph.PageIterator<Microsoft.Graph.Models.TodoTask, Microsoft.Graph.Models.TodoTaskCollectionResponse>
                            .CreatePageIterator(
                                client, toDoTasks, (x) =>
                                {
                                    todos.Add(x);

                                    return true;
                                }
                            );

                            pageIterator.IterateAsync().GetAwaiter().GetResult();

                            foreach (var todo in todos)
                            {
                                IScheduleItem item = new ExchangeOnlineScheduleItem(this, todo);

                                Items.Add(item);
                            }

                            break;
                        }
                }
            }
            catch(Exception ex)
            {
                // Each failure adds one block holding the calendar name and the exception message,
                // followed by a blank line.
                success = false;

                errors += $"An error was encountered while processing the calendar '{CalendarName}':\r\n{ex.Message}\r\n\r\n";
            }

            return success;
        }
        /// <summary>
        /// A missing key leaves the current value unchanged. Type is stored as a string and parsed
        /// back with Convert.ToInt32.
        /// </summary>
        public void LoadSettings(Dictionary<string, object> settings)
        {
            //---we're going to use the old 3.x keys here for backward compatibility.
            if (settings.ContainsKey("GroupId"))
            {
                GroupId = Convert.ToString(settings["GroupId"]);
            }
            if (settings.ContainsKey("Type"))
            {
                int rawType = Convert.ToInt32(settings["Type"]);
                Type = (CalendarType)rawType;
            }
        }
        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so settings must not already hold these keys.
        /// GroupId is written only when it is non-empty, while Type is always written.
        /// </summary>
        public void SaveSettings(Dictionary<string, object> settings)
        {
            //---we're going to use the old 3.x keys here for backward compatibility.
            if (!string.IsNullOrEmpty(GroupId))
            {
                settings.Add("GroupId", GroupId);
            }
            int rawType = (int)Type;
            settings.Add("Type", rawType.ToString());
        }
        /// <summary>
        /// Shows the dialog modally. When the user confirms, it adds one source for each checked
        /// item whose id is not already among the calendars of this source type. It returns OK even
        /// when nothing new was added.
        /// </summary>
        public DialogResult ShowAddCalendarForm(ICalendarCollection calendars)
        {
            DialogResult result = DialogResult.Cancel;

            var window = new AddExchangeOnlineSourceWindow(calendars);
            if(window.ShowDialog() == true)
            {
                //---This is a hack, but it works...it allows the user
                //   to return to the 3rd Page easily if they want
                //   and not create a new data source.
                List<string> alreadyAdded = new List<string>();
                foreach(var calendar in calendars)
                {
                    if(calendar.SourceName == ExchangeOnlineSource.SOURCE_NAME)
                    {
                        alreadyAdded.Add(calendar.CalendarId);
                    }
                }

                // The window's DataContext must be an AddExchangeOnlineSourceViewModel, or the
                // cast throws.
                foreach (var calendar in ((AddExchangeOnlineSourceViewModel)window.DataContext).CheckedCalendars)
                {
                    if (!alreadyAdded.Contains(calendar.Id))
                    {
                        // CalendarName comes before ItemAppearance in the initializer, so the
                        // appearance setter stamps the new name as its source. The node type of
                        // the picked item becomes Type.
                        ICalendarSource newCalendar = new ExchangeOnlineSource()
                        {
                            CalendarName = calendar.Name,
                            ItemAppearance = ToAppearance(calendar.Color),
                            CalendarId = calendar.Id,
                            DataLocation = calendar.MailboxName,
                            IsSelected = true,
                            GroupId = calendar.GroupId,
                            Type = calendar.NodeType
                        };

                        calendars.Add(newCalendar);
                    }
                }
                result = DialogResult.OK;
            }

            return result;
        }

        public bool UpdateCredentials(ICalendarCollection calendars)
        {
            // Always throws: sign-in is renewed by GetServiceClientAsync when items are loaded.
            throw new NotSupportedException();
        }

        // Internal
        private async Task<List<ICategory>> ImportCategoriesInternalAsync(GraphServiceClient client)
        {
            // Returns a new empty list, and the client is not used.
            var categories = new List<ICategory>();

            return categories;
        }

        /// <summary>
        /// Each named light calendar color maps to a fixed set of background, border and text
        /// colors parsed from HTML notation. Any other value gets a random appearance from
        /// DrawUtils.
        /// </summary>
        private IAppearance ToAppearance(System.Nullable<CalendarColor> color)
        {
            UserApp appearance = null;

            if (color != null)
            {
                switch (color)
                {
                    case CalendarColor.LightBlue:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#C2DFF5"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#0078D4"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#004377")
                            };
                            break;
                        }
                    case CalendarColor.LightBrown:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#C1AA99"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#AF693D"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#59351F")
                            };
                            break;
                        }
                    case CalendarColor.LightGray:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#DADFE0"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#69797E"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#3B4447")
                            };
                            break;
                        }
                    case CalendarColor.LightGreen:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#D3E1C2"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#498205"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#294903")
                            };
                            break;
                        }
                    case CalendarColor.LightOrange:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#F6D0C2"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#DA3B01"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#7A2101")
                            };
                            break;
                        }
                    case CalendarColor.LightPink:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#F8C2E3"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#E3008C"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#7F004E")
                            };
                            break;
                        }
                    case CalendarColor.LightRed:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#F1C4C8"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#C50F1F"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#6E0811")
                            };
                            break;
                        }
                    case CalendarColor.LightTeal:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#C2E1E2"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#038387"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#02494C")
                            };
                            break;
                        }
                    case CalendarColor.LightYellow:
                        {
                            appearance = new UserApp
                            {
                                BackgroundColor = System.Drawing.ColorTranslator.FromHtml("#FFE875"),
                                BorderColor = System.Drawing.ColorTranslator.FromHtml("#A89846"),
                                ForeColor = System.Drawing.ColorTranslator.FromHtml("#493D00")
                            };
                            break;
                        }
                    default:
                        {
                            appearance = Pribedex.PrintableCal.Common.DrawUtils.GetRandomAppearance();
                            break;
                        }
                }
            }
            else
            {
                // A calendar with no color also gets a random appearance.
                appearance = Pribedex.PrintableCal.Common.DrawUtils.GetRandomAppearance();
            }
            return appearance;
        }

    }
}
