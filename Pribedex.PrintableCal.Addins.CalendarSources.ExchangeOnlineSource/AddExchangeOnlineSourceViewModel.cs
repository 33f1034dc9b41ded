/*
 * View model for a dialog that signs in to a Microsoft Graph account through ExchangeOnlineSource
 * and shows the account's calendar groups, Planner plans and To Do lists as a checkable tree. Each
 * of the three commands first replaces _client, then runs InitializeUserAsync, then
 * InitializeCalendarsAsync. That order matters because every tree node copies AccountMailbox,
 * which InitializeUserAsync sets. Nodes whose id already appears in the ICalendarCollection passed
 * to the constructor start checked. The caller reads the selection through CheckedCalendars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Telerik.Windows.Data;
using Pribedex.PrintableCal.Interfaces;
#nullable disable

namespace Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource
{
	public class AddExchangeOnlineSourceViewModel : ViewModelBase
	{
		private string _accountDisplayName;
		private string _accountMailbox;
		private RelayCommand _addAccountCommand;
		/// <summary>
		/// Existing sources; a new node starts checked when any of them has the same CalendarId.
		/// </summary>
		private ICalendarCollection _calendars;
		/// <summary>
		/// Replaced by every command; all Graph requests below go through whichever client was set
		/// last.
		/// </summary>
		private GraphServiceClient _client;
		private Dispatcher _dispatcher;
		private string _error;
		private RelayCommand _initializeCommand;
		private bool _isBusy;
		private bool _isConnected;
		private bool _isInitialized;
		private RelayCommand<string> _selectAccountCommand;
		private User _user;

		/// <summary>
		/// User names of the cached accounts; SelectAccountCommand looks its parameter up by this
		/// same Username value.
		/// </summary>
		public RadObservableCollection<string> AccountNames { get; } = new RadObservableCollection<string>();

		/// <summary>
		/// Top level of the tree: one root per calendar group that has calendars, then a "Task
		/// Plans" root and a "To Do Lists" root, each added only when it has children.
		/// </summary>
		public RadObservableCollection<CalendarNodeViewModel> Calendars { get; } =
			new RadObservableCollection<CalendarNodeViewModel>();

		public AddExchangeOnlineSourceViewModel(ICalendarCollection calendars, Dispatcher dispatcher)
		{
			_calendars = calendars;
			_dispatcher = dispatcher;
		}

		public string AccountDisplayName
		{
			get => _accountDisplayName;
			set => Set(() => AccountDisplayName, ref _accountDisplayName, value);
		}

		public string AccountMailbox
		{
			get => _accountMailbox;
			set => Set(() => AccountMailbox, ref _accountMailbox, value);
		}

		public RelayCommand AddAccountCommand
		{
			// Passes null instead of a cached account, and reads the account list only after the
			// client exists, whereas InitializeCommand needs the list first to choose an account.
			get { return _addAccountCommand ?? (_addAccountCommand = new RelayCommand(async () =>
			{
				try
				{
					Error = "";
					IsBusy = true;
					List<Microsoft.Identity.Client.IAccount> accounts;
					_client = await ExchangeOnlineSource.GetServiceClientAsync(null).ConfigureAwait(true);
					accounts = await ExchangeOnlineSource.GetAccountsAsync().ConfigureAwait(true);
					AccountNames.Clear();
					AccountNames.AddRange(accounts.Select(x => x.Username));
					await InitializeUserAsync();
					await InitializeCalendarsAsync();
					// This second profile request overwrites the values InitializeUserAsync just
					// set, with the same values: the principal name or, failing that, the mail
					// address.
					_user = await _client.Me.GetAsync(x => x.QueryParameters.Select = new[] { "displayName", "id", "mail", "userPrincipalName"});
					AccountDisplayName = _user.DisplayName;
					AccountMailbox = _user.UserPrincipalName ?? _user.Mail;
				}
				catch (Microsoft.Identity.Client.MsalClientException ex)
				{
					// A cancelled sign-in leaves the error text empty; any other MSAL client error
					// is shown.
					if (ex.ErrorCode != "authentication_canceled")
					{
						Error = ex.Message;
					}
				}
				catch (Exception e)
				{
					Error = e.Message;
				}
				finally
				{
					IsBusy = false;
				}
			})); }
		}

		public IList<CalendarNodeViewModel> CheckedCalendars
		{
			get
			{
				// Flattens exactly one level, so root nodes are never returned; for example, 2
				// checked calendars in one group plus 1 checked To Do list give 3 items, in a new
				// list on each call.
				return (from x in Calendars from calendar in x.Calendars where calendar.IsChecked select calendar).ToList();
			}
		}

		public string Error
		{
			get => _error;
			set => Set(() => Error, ref _error, value);
		}

		public RelayCommand InitializeCommand
		{
			// Runs on window load and signs in silently with the first cached account, if any;
			// with no cached account the interactive sign-in opens, and its failure shows in the
			// error text.
			get { return _initializeCommand ?? (_initializeCommand = new RelayCommand(async () =>
			{
				try
				{
					Error = "";
					IsBusy = true;
					// The wait cursor is global, so the finally block must reset it on every path.
					Mouse.OverrideCursor = Cursors.Wait;
					var accounts = await ExchangeOnlineSource.GetAccountsAsync().ConfigureAwait(true);
					AccountNames.Clear();
					AccountNames.AddRange(accounts.Select(x => x.Username));
					// FirstOrDefault yields null when no account is cached.
					_client = await ExchangeOnlineSource.GetServiceClientAsync(accounts.FirstOrDefault()).ConfigureAwait(true);
					await InitializeUserAsync().ConfigureAwait(true);
					await InitializeCalendarsAsync().ConfigureAwait(true);
				}
				catch (Exception e)
				{
					Error = e.Message;
				}
				finally
				{
					IsBusy = false;
					Mouse.OverrideCursor = null;
				}
			})); }
		}

		public bool IsBusy
		{
			get => _isBusy;
			set => Set(() => IsBusy, ref _isBusy, value);
		}

		public bool IsConnected
		{
			get => _isConnected;
			set => Set(() => IsConnected, ref _isConnected, value);
		}

		public bool IsInitialized
		{
			get => _isInitialized;
			set => Set(() => IsInitialized, ref _isInitialized, value);
		}

		public RelayCommand<string> SelectAccountCommand
		{
			get
			{
				// The can-execute check disables the entry whose name equals the current mailbox,
				// using exact, case-sensitive string comparison.
				return _selectAccountCommand ?? (_selectAccountCommand = new RelayCommand<string>(
					async accountName =>
					{
						try
						{
							IsBusy = true;
							// An unmatched name yields a null account, the same argument
							// AddAccountCommand passes.
							_client = await ExchangeOnlineSource.GetServiceClientAsync((await ExchangeOnlineSource.GetAccountsAsync().ConfigureAwait(true)).FirstOrDefault(x => x.Username == accountName)).ConfigureAwait(true);
							await InitializeUserAsync();
							await InitializeCalendarsAsync();
						}
						catch (Exception e)
						{
							Error = e.Message;
						}
						finally
						{
							IsBusy = false;
						}
					},
					accountName => accountName != AccountMailbox));
			}
		}

		private async Task InitializeCalendarsAsync()
		{
			// The group request below is outside any try, so if it fails the tree stays empty and
			// the exception reaches the calling command's catch.
			Calendars.Clear();
			var calendarGroupCollection = await _client.Me.CalendarGroups.GetAsync(x=>x.QueryParameters.Select = new[] { "name", "id" });
			List<CalendarGroup> calendarGroups = new List<CalendarGroup>();
			// The callback returns true so the iterator keeps following next-page links until
			// every group is collected.
			var calendarGroupIterator = PageIterator<CalendarGroup, CalendarGroupCollectionResponse>
				.CreatePageIterator(_client, calendarGroupCollection, x => { calendarGroups.Add(x); return true; });
			await calendarGroupIterator.IterateAsync();
			foreach (var group in calendarGroups)
			{
				// A failure here drops only this group; the other groups are still loaded.
				try
				{
					var calendarNodeGroupCollection = await _client.Me.CalendarGroups[group.Id].Calendars.GetAsync(x =>x.QueryParameters.Select = new[] { "color", "hexColor", "id", "name" });
					List<Calendar> calendars = new List<Calendar>();
					var calendarIterator = PageIterator<Calendar, CalendarCollectionResponse>
						.CreatePageIterator(_client, calendarNodeGroupCollection, x => { calendars.Add(x); return true; });
					await calendarIterator.IterateAsync();
					var calendarNodes = new List<CalendarNodeViewModel>();
					// The group node is built up front but added only if at least one calendar
					// node was created.
					CalendarNodeViewModel groupNode = new CalendarNodeViewModel(CalendarType.CalendarsRoot, group.Name);
					foreach (var calendar in calendars)
					{
						try
						{
							// The node gets the group id as well, and its MailboxName is the
							// current AccountMailbox, so InitializeUserAsync must have run first.
							CalendarNodeViewModel calendarNode = new CalendarNodeViewModel(CalendarType.MyCalendar, calendar.Name, calendar.Id, group.Id)
							{
								Color = calendar.Color,
								IsChecked = _calendars.Any(x => x.CalendarId == calendar.Id),
								MailboxName = AccountMailbox
							};
							calendarNodes.Add(calendarNode);
						}
						catch
						{
						}
					}
					if (calendarNodes.Count > 0)
					{
						groupNode.Calendars.AddRange(calendarNodes);
						Calendars.Add(groupNode);
					}
				}
				catch
				{
				}
			}
			// Plans load independently; any failure here leaves out the whole "Task Plans" root
			// but keeps the calendar groups.
			try
			{
				var myPlanCollection = await _client.Me.Planner.Plans.GetAsync();
				List<PlannerPlan> plannerPlans = new List<PlannerPlan>();
				var plannerIterator = PageIterator<PlannerPlan, PlannerPlanCollectionResponse>
					.CreatePageIterator(_client, myPlanCollection, x => { plannerPlans.Add(x); return true; });
				await plannerIterator.IterateAsync();
				// Both task roots use CalendarType.TasksRoot and differ only by their name.
				var myPlanRootNode = new CalendarNodeViewModel(CalendarType.TasksRoot, "Task Plans");
				var myPlanNodes = new List<CalendarNodeViewModel>();
				foreach (var plan in plannerPlans)
				{
					try
					{
						CalendarNodeViewModel planNode = new CalendarNodeViewModel(CalendarType.TaskPlan, plan.Title, plan.Id)
						{
							IsChecked = _calendars.Any(x => x.CalendarId == plan.Id),
							MailboxName = AccountMailbox
						};
						myPlanNodes.Add(planNode);
					}
					catch
					{
					}
				}
				if (myPlanNodes.Count > 0)
				{
					myPlanRootNode.Calendars.AddRange(myPlanNodes);
					Calendars.Add(myPlanRootNode);
				}
			}
			catch
			{
			}
			// To Do lists load independently too; a failure leaves out only the "To Do Lists"
			// root.
			try
			{
				var myToDosCollection = await _client.Me.Todo.Lists.GetAsync();
				List<TodoTaskList> myToDoLists = new List<TodoTaskList>();
				var toDoIterator = PageIterator<TodoTaskList, TodoTaskListCollectionResponse>
					.CreatePageIterator(_client, myToDosCollection, x => { myToDoLists.Add(x); return true; });
				await toDoIterator.IterateAsync();
				var myTasksRootNode = new CalendarNodeViewModel(CalendarType.TasksRoot, "To Do Lists");
				var myTaskNodes = new List<CalendarNodeViewModel>();
				foreach (var toDoList in myToDoLists)
				{
					try
					{
						CalendarNodeViewModel taskNode = new CalendarNodeViewModel(CalendarType.ToDoList, toDoList.DisplayName, toDoList.Id)
						{
							IsChecked = _calendars.Any(x => x.CalendarId == toDoList.Id),
							MailboxName = AccountMailbox
						};
						myTaskNodes.Add(taskNode);
					}
					catch
					{
					}
				}
				if (myTaskNodes.Count > 0)
				{
					myTasksRootNode.Calendars.AddRange(myTaskNodes);
					Calendars.Add(myTasksRootNode);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Sets the header from the full profile. The principal name is the sign-in's user name, which
		/// the account menu and the calendars' DataLocation are matched against; Mail is the fallback.
		/// </summary>
		private async Task InitializeUserAsync()
		{
			// Requests the profile with no field selection, unlike the narrower request in
			// AddAccountCommand.
			_user = await _client.Me.GetAsync();
			AccountDisplayName = _user.DisplayName;
			AccountMailbox = _user.UserPrincipalName ?? _user.Mail;
		}
	}
}
