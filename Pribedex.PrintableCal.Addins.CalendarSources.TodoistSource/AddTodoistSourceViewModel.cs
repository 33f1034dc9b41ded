using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Todoist.Net;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    /// <summary>
    /// View model for the add dialog: the account (one already used by a Todoist calendar, or a new
    /// name and API token), and a two-level tree of the account's projects, labels and filters.
    /// </summary>
    public class AddTodoistSourceViewModel : ViewModelBase
    {
        private AccountOption _accountOption;
        private string _addAccountName;
        private string _apiToken;
        private readonly Dictionary<string, string> _accountTokens = new Dictionary<string, string>();
        private readonly ICalendarCollection _calendars;
        private string _error;
        private RelayCommand _loadCommand;
        private string _selectedAccountName;

        public ObservableCollection<string> AccountNames { get; } = new ObservableCollection<string>();

        public ObservableCollection<CalendarNodeViewModel> Calendars { get; } =
            new ObservableCollection<CalendarNodeViewModel>();

        /// <summary>
        /// The accounts are those of the Todoist calendars already in the collection; with one, it is
        /// selected, otherwise a new account is asked for.
        /// </summary>
        public AddTodoistSourceViewModel(ICalendarCollection calendars)
        {
            _calendars = calendars;
            foreach (TodoistSource source in calendars.OfType<TodoistSource>())
            {
                if (!string.IsNullOrEmpty(source.DataLocation) && !_accountTokens.ContainsKey(source.DataLocation))
                {
                    _accountTokens.Add(source.DataLocation, source.ApiToken);
                    AccountNames.Add(source.DataLocation);
                }
            }
            AccountOption = AccountNames.Count > 0 ? AccountOption.UseExistingAccount : AccountOption.AddNewAccount;
        }

        /// <summary>
        /// Choosing a new account clears the selected name, so the new calendars take AddAccountName.
        /// </summary>
        public AccountOption AccountOption
        {
            get => _accountOption;
            set
            {
                Set(() => AccountOption, ref _accountOption, value);
                SelectedAccountName = value == AccountOption.UseExistingAccount ? AccountNames.FirstOrDefault() : null;
                if (value == AccountOption.AddNewAccount)
                    ApiToken = "";
            }
        }

        public string AddAccountName
        {
            get => _addAccountName;
            set => Set(() => AddAccountName, ref _addAccountName, value);
        }

        public string ApiToken
        {
            get => _apiToken;
            set => Set(() => ApiToken, ref _apiToken, value);
        }

        /// <summary>
        /// Only leaf nodes are returned; roots are never included.
        /// </summary>
        public IList<CalendarNodeViewModel> CheckedCalendars
        {
            get
            {
                return (from x in Calendars from calendar in x.Calendars where calendar.IsChecked select calendar).ToList();
            }
        }

        public string Error
        {
            get => _error;
            set => Set(() => Error, ref _error, value);
        }

        public RelayCommand LoadCommand
        {
            get { return _loadCommand ?? (_loadCommand = new RelayCommand(async () => await LoadAsync())); }
        }

        /// <summary>
        /// Selecting an existing account takes its API token.
        /// </summary>
        public string SelectedAccountName
        {
            get => _selectedAccountName;
            set
            {
                Set(() => SelectedAccountName, ref _selectedAccountName, value);
                if (value != null && _accountTokens.ContainsKey(value))
                    ApiToken = _accountTokens[value];
            }
        }

        /// <summary>
        /// Rebuilds the tree with the current API token. Empty roots are left out, calendars already
        /// added are checked, and a failure (such as a refused token) leaves the tree empty and shows
        /// its message in Error.
        /// </summary>
        public async Task LoadAsync()
        {
            Error = "";
            Calendars.Clear();
            if (string.IsNullOrWhiteSpace(ApiToken))
            {
                Error = "Enter the API token of the Todoist account.";
                return;
            }
            try
            {
                ITodoistClient client = new TodoistClient(ApiToken);
                var projects = await client.Projects.GetAsync().ConfigureAwait(true);
                var labels = await client.Labels.GetAsync().ConfigureAwait(true);
                var filters = await client.Filters.GetAsync().ConfigureAwait(true);
                AddRoot("Projects", projects.Select(x => new CalendarNodeViewModel(CalendarType.Project, x.Name, x.Id.PersistentId.ToString(), Utils.GetCalendarAppearance(x))));
                AddRoot("Labels", labels.Select(x => new CalendarNodeViewModel(CalendarType.Label, x.Name, x.Id.PersistentId.ToString(), Utils.GetCalendarAppearance(x))));
                AddRoot("Filters", filters.Select(x => new CalendarNodeViewModel(CalendarType.Filter, x.Name, x.Id.PersistentId.ToString(), Utils.GetCalendarAppearance(x))));
            }
            catch (Exception e)
            {
                Calendars.Clear();
                Error = e.Message;
            }
        }

        private void AddRoot(string name, IEnumerable<CalendarNodeViewModel> nodes)
        {
            CalendarNodeViewModel root = new CalendarNodeViewModel(CalendarType.Root, name);
            foreach (CalendarNodeViewModel node in nodes)
            {
                node.IsChecked = _calendars.Any(x => x.SourceName == TodoistSource.SOURCE_NAME && x.CalendarId == node.Id);
                root.Calendars.Add(node);
            }
            if (root.Calendars.Count > 0)
                Calendars.Add(root);
        }
    }
}
