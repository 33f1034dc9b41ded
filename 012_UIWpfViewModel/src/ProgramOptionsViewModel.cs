/*
 * Backs the program options dialog, which edits the item title templates and the proxy
 * configuration held by a ProgramSettings object. Each part-template setter builds its own
 * one-part preview by putting an example value in place of [Value]. Each template setter also
 * pushes the template onto ScheduleItemCell and re-renders a sample cell to refresh the full title
 * preview. The example calendar and item classes at the end supply those sample values, so they
 * must exist before any template setter runs. Template and proxy edits reach ProgramSettings only
 * when SaveCommand copies them over and reapplies the default web proxy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using NodaTime;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Interfaces;
using DialogResult = System.Windows.Forms.DialogResult;

namespace UI.Wpf.ViewModel
{
    /// <summary>
    /// Template and proxy values live in this view model's own fields. ProgramSettings is read in
    /// the constructor and written only by SaveCommand.
    /// </summary>
    public class ProgramOptionsViewModel : BaseViewModel
    {
        #region Constants

        /// <summary>
        /// Values for SelectedTabIndex: the item template tab is 0, category colors is 1 and the
        /// proxy server tab is 2.
        /// </summary>
        public const int CategoryColorsTabIndex = 1;
        public const int ItemTemplateTabIndex = 0;
        public const int ProxyServerTabIndex = 2;

        #endregion

        #region Private Fields

        /// <summary>
        /// Defaults restored by ItemTemplateResetCommand and compared by
        /// IsItemTemplateDifferentThanDefault. Each part template marks its substituted value with
        /// [Value] and keeps its surrounding spaces and punctuation; for example, the location
        /// default with the example location gives "; Room 100".
        /// </summary>
        private const string DefaultCalendarNameTemplate = " ([Value]) ";
        private const string DefaultCalendarPrefixTemplate = "[Value] - ";
        /// <summary>
        /// The title template combines the parts by bracketed names rather than [Value]. Its
        /// preview comes from the example cell, not from a Replace call.
        /// </summary>
        private const string DefaultItemTitleTemplate = "[Time][Calendar Prefix][Title][Location]";
        private const string DefaultLocationTemplate = "; [Value]";
        private const string DefaultOccurrenceTemplate = " (#[Value])";
        private const string DefaultTimeTemplate = "[Value] ";
        private const string DefaultTimeZoneTemplate = "[Value] ";
        private string _calendarNameTemplate;
        private string _calendarNameTemplatePreview;
        private string _calendarPrefixTemplate;
        private string _calendarPrefixTemplatePreview;
        /// <summary>
        /// One example cell is re-initialized on each preview refresh instead of being created
        /// again.
        /// </summary>
        private ScheduleItemCell _exampleCell = new ScheduleItemCell();
        /// <summary>
        /// Sample calendar and item that the previews substitute into the templates. The
        /// constructor creates them before any template setter runs, because every part setter
        /// reads them.
        /// </summary>
        private ExampleCalendarSource _exampleCalendar;
        private ExampleScheduleItem _exampleItem;
        private ICommand _helpCommand;
        private ICommand _itemTemplateResetCommand;
        private string _itemTitleTemplate;
        private string _itemTitleTemplatePreview;
        private string _locationTemplate;
        private string _locationTemplatePreview;
        private string _occurrenceTemplate;
        private string _occurrenceTemplatePreview;
        private string _proxyDomain;
        private string _proxyPassword;
        private string _proxyServerName;
        /// <summary>
        /// Port 80 remains the shown value when no proxy settings were stored, because
        /// InitializeProxySettings then leaves the port untouched.
        /// </summary>
        private int _proxyServerPort = 80;
        private bool _proxyServerRequiresAuthentication;
        private string _proxyUserName;
        private ICommand _saveCommand;
        private int _selectedTabIndex;
        private string _timeTemplate;
        private string _timeTemplatePreview;
        private string _timeZoneTemplate;
        private string _timeZoneTemplatePreview;
        private bool _useInternetExplorerProxySettings;
        private bool _useProxyServer;
        private bool _useProxyServerSettings;

        #endregion

        #region Constructors

        /// <summary>
        /// Order matters here. The example objects must exist before the template setters, which
        /// dereference them, and ProgramSettings must be assigned before InitializeProxySettings
        /// reads it. Each assignment goes through a setter, so the previews are built now. A null
        /// template from settings equals the null field, so that setter does nothing and its
        /// preview stays null.
        /// </summary>
        public ProgramOptionsViewModel(ProgramSettings settings)
        {
            _exampleCalendar = new ExampleCalendarSource {CalendarName = "Example Calendar"};
            _exampleItem = new ExampleScheduleItem(_exampleCalendar);
            ProgramSettings = settings;

            // ItemTitleTemplate is set first, so its refresh runs while the other part templates
            // are still unset. Each later setter refreshes again with one more part in place.
            ItemTitleTemplate = settings.ItemTitleTemplate;
            TimeTemplate = settings.TimeTemplate;
            TimeZoneTemplate = settings.TimeZoneTemplate;
            CalendarNameTemplate = settings.CalendarNameTemplate;
            CalendarPrefixTemplate = settings.CalendarPrefixTemplate;
            OccurrenceTemplate = settings.OccurrenceTemplate;
            LocationTemplate = settings.LocationTemplate;
            InitializeProxySettings();
        }

        #endregion

        #region Public Properties

        public CalendarDataSourcesViewModel CalendarDataSources { get; set; }

        public string CalendarNameTemplate
        {
            get => _calendarNameTemplate;
            // The inequality check is ordinal and case-sensitive, so a change only in letter case
            // still updates the previews, while IsItemTemplateDifferentThanDefault ignores case.
            set
            {
                if (_calendarNameTemplate != value)
                {
                    _calendarNameTemplate = value;
                    RaisePropertyChanged(nameof(CalendarNameTemplate));
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // With the default template and the example calendar, the preview is "
                    // (Example Calendar) ".
                    CalendarNameTemplatePreview = _calendarNameTemplate.Replace("[Value]", _exampleCalendar.CalendarName);
                    // The ScheduleItemCell template is replaced on every edit, before any save. It
                    // is assigned before RefreshTemplatePreview so that the re-initialized example
                    // cell uses the new value.
                    ScheduleItemCell.CalendarNameTemplate = _calendarNameTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

        public string CalendarNameTemplatePreview
        {
            get => _calendarNameTemplatePreview;
            set
            {
                if (_calendarNameTemplatePreview != value)
                {
                    _calendarNameTemplatePreview = value;
                    RaisePropertyChanged(nameof(CalendarNameTemplatePreview));
                }
            }
        }

        public string CalendarPrefixTemplate
        {
            get => _calendarPrefixTemplate;
            set
            {
                if (_calendarPrefixTemplate != value)
                {
                    _calendarPrefixTemplate = value;
                    RaisePropertyChanged(nameof(CalendarPrefixTemplate));
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // The example calendar's ItemPrefix is "XYZ", so the default template previews
                    // as "XYZ - ".
                    CalendarPrefixTemplatePreview =
                        _calendarPrefixTemplate.Replace("[Value]", _exampleCalendar.ItemPrefix);
                    ScheduleItemCell.CalendarPrefixTemplate = _calendarPrefixTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

        public string CalendarPrefixTemplatePreview
        {
            get => _calendarPrefixTemplatePreview;
            set
            {
                if (_calendarPrefixTemplatePreview != value)
                {
                    _calendarPrefixTemplatePreview = value;
                    RaisePropertyChanged(nameof(CalendarPrefixTemplatePreview));
                }
            }
        }

        /// <summary>
        /// Created on first access and cached in the field, so later reads return the same command
        /// instance.
        /// </summary>
        public ICommand HelpCommand => _helpCommand ?? (_helpCommand = new RelayCommand(
            () => { ProcessUtils.OpenWebPage("https://help.example/Documentation/Options"); }));

        /// <summary>
        /// Recomputed on each read. It has no backing field, so every template setter raises a
        /// change for it. Case is ignored, so "[time][calendar prefix][title][location]" still
        /// counts as the default, but any added or removed space does not.
        /// </summary>
        public bool IsItemTemplateDifferentThanDefault =>
            !string.Equals(ItemTitleTemplate, DefaultItemTitleTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(TimeTemplate, DefaultTimeTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(TimeZoneTemplate, DefaultTimeZoneTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(CalendarNameTemplate, DefaultCalendarNameTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(CalendarPrefixTemplate, DefaultCalendarPrefixTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(OccurrenceTemplate, DefaultOccurrenceTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(LocationTemplate, DefaultLocationTemplate, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each assignment goes through its setter, so only parts that differ from their default
        /// raise changes, and the title preview is rebuilt once for each changed part.
        /// </summary>
        public ICommand ItemTemplateResetCommand => _itemTemplateResetCommand ?? (_itemTemplateResetCommand =
            new RelayCommand(() =>
            {
                ItemTitleTemplate = DefaultItemTitleTemplate;
                TimeTemplate = DefaultTimeTemplate;
                TimeZoneTemplate = DefaultTimeZoneTemplate;
                CalendarNameTemplate = DefaultCalendarNameTemplate;
                CalendarPrefixTemplate = DefaultCalendarPrefixTemplate;
                OccurrenceTemplate = DefaultOccurrenceTemplate;
                LocationTemplate = DefaultLocationTemplate;
            }));

        public string ItemTitleTemplate
        {
            get => _itemTitleTemplate;
            set
            {
                if (_itemTitleTemplate != value)
                {
                    _itemTitleTemplate = value;
                    RaisePropertyChanged(nameof(ItemTitleTemplate));
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // The title template has no one-part preview; RefreshTemplatePreview alone
                    // produces ItemTitleTemplatePreview.
                    ScheduleItemCell.ItemTemplate = _itemTitleTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

        /// <summary>
        /// Set only by RefreshTemplatePreview, from the example cell's rendered text.
        /// </summary>
        public string ItemTitleTemplatePreview
        {
            get => _itemTitleTemplatePreview;
            set
            {
                if (_itemTitleTemplatePreview != value)
                {
                    _itemTitleTemplatePreview = value;
                    RaisePropertyChanged(nameof(ItemTitleTemplatePreview));
                }
            }
        }

        public string LocationTemplate
        {
            get => _locationTemplate;
            set
            {
                if (_locationTemplate != value)
                {
                    _locationTemplate = value;
                    RaisePropertyChanged(nameof(LocationTemplate));
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // The example location "Room 100" with the default template gives "; Room
                    // 100".
                    LocationTemplatePreview = _locationTemplate.Replace("[Value]", _exampleItem.Location);
                    ScheduleItemCell.LocationTemplate = _locationTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

        public string LocationTemplatePreview
        {
            get => _locationTemplatePreview;
            set
            {
                if (_locationTemplatePreview != value)
                {
                    _locationTemplatePreview = value;
                    RaisePropertyChanged(nameof(LocationTemplatePreview));
                }
            }
        }

        public string OccurrenceTemplate
        {
            get => _occurrenceTemplate;
            set
            {
                if (_occurrenceTemplate != value)
                {
                    _occurrenceTemplate = value;
                    RaisePropertyChanged(nameof(OccurrenceTemplate));
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // The example item's OccurrenceNumber is 10, so the default previews as "
                    // (#10)"; ToString uses the current culture.
                    OccurrenceTemplatePreview =
                        _occurrenceTemplate.Replace("[Value]", _exampleItem.OccurrenceNumber.ToString());
                    ScheduleItemCell.OccurrenceTemplate = _occurrenceTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

        public string OccurrenceTemplatePreview
        {
            get => _occurrenceTemplatePreview;
            set
            {
                if (_occurrenceTemplatePreview != value)
                {
                    _occurrenceTemplatePreview = value;
                    RaisePropertyChanged(nameof(OccurrenceTemplatePreview));
                }
            }
        }

        public string ProxyDomain
        {
            get => _proxyDomain;
            set
            {
                if (_proxyDomain != value)
                {
                    _proxyDomain = value;
                    RaisePropertyChanged(nameof(ProxyDomain));
                }
            }
        }

        /// <summary>
        /// Kept as plain text while the dialog is open. It is encrypted only when SaveProxySettings
        /// stores it.
        /// </summary>
        public string ProxyPassword
        {
            get => _proxyPassword;
            set
            {
                if (_proxyPassword != value)
                {
                    _proxyPassword = value;
                    RaisePropertyChanged(nameof(ProxyPassword));
                }
            }
        }

        public string ProxyServerName
        {
            get => _proxyServerName;
            set
            {
                if (_proxyServerName != value)
                {
                    _proxyServerName = value;
                    RaisePropertyChanged(nameof(ProxyServerName));
                }
            }
        }

        public int ProxyServerPort
        {
            get => _proxyServerPort;
            set
            {
                if (_proxyServerPort != value)
                {
                    _proxyServerPort = value;
                    RaisePropertyChanged(nameof(ProxyServerPort));
                }
            }
        }

        public bool ProxyServerRequiresAuthentication
        {
            get => _proxyServerRequiresAuthentication;
            set
            {
                if (_proxyServerRequiresAuthentication != value)
                {
                    _proxyServerRequiresAuthentication = value;
                    RaisePropertyChanged(nameof(ProxyServerRequiresAuthentication));
                }
            }
        }

        public string ProxyUserName
        {
            get => _proxyUserName;
            set
            {
                if (_proxyUserName != value)
                {
                    _proxyUserName = value;
                    RaisePropertyChanged(nameof(ProxyUserName));
                }
            }
        }

        /// <summary>
        /// Copies the template edits first and then the proxy edits into the ProgramSettings
        /// instance. No other code here writes either group.
        /// </summary>
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(() =>
        {
            SaveItemTemplate();
            SaveProxySettings();
        }));

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                if (_selectedTabIndex != value)
                {
                    _selectedTabIndex = value;
                    RaisePropertyChanged(nameof(SelectedTabIndex));
                }
            }
        }

        public string TimeTemplate
        {
            get => _timeTemplate;
            set
            {
                if (_timeTemplate != value)
                {
                    _timeTemplate = value;
                    RaisePropertyChanged(nameof(TimeTemplate));
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // The time part always previews in 12-hour format from the example start,
                    // which falls on the top of the current hour.
                    var timeText = CalendarUtils.GetTimeString(TimeFormat.Hour12, _exampleItem.StartDateTime);

                    TimeTemplatePreview = _timeTemplate.Replace("[Value]", timeText);
                    ScheduleItemCell.TimeTemplate = _timeTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

        public string TimeTemplatePreview
        {
            get => _timeTemplatePreview;
            set
            {
                if (_timeTemplatePreview != value)
                {
                    _timeTemplatePreview = value;
                    RaisePropertyChanged(nameof(TimeTemplatePreview));
                }
            }
        }

        public string TimeZoneTemplate
        {
            get => _timeZoneTemplate;
            set
            {
                if (_timeZoneTemplate != value)
                {
                    _timeZoneTemplate = value;
                    RaisePropertyChanged(nameof(TimeZoneTemplate));
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // Uses the machine's default time zone and the current instant, not the
                    // example item's time. The abbreviation can therefore change with daylight
                    // saving time.
                    DateTimeZone timeZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                    // Instant.FromDateTimeUtc accepts only a DateTime whose kind is Utc, which
                    // ToUniversalTime supplies.
                    ZonedDateTime timeZoneNow =
                        new ZonedDateTime(Instant.FromDateTimeUtc(DateTime.Now.ToUniversalTime()), timeZone);
                    // The pattern ends with a space followed by the zone abbreviation field x, and
                    // only the text after the last space is kept. For example, formatted text
                    // ending in " CET" yields "CET". Invariant culture makes the AM/PM designator
                    // a single word, so the last space is the one before the abbreviation.
                    string currentAbbreviation = timeZoneNow
                        .ToString("MM'/'dd'/'yyyy' 'hh':'mm':'ss' 'tt' 'x", CultureInfo.InvariantCulture);
                    int lastSpaceIndex = currentAbbreviation.LastIndexOf(' ');
                    currentAbbreviation = currentAbbreviation.Substring(lastSpaceIndex + 1).Trim();

                    TimeZoneTemplatePreview = _timeZoneTemplate.Replace("[Value]", currentAbbreviation);
                    ScheduleItemCell.TimeZoneTemplate = _timeZoneTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

        public string TimeZoneTemplatePreview
        {
            get => _timeZoneTemplatePreview;
            set
            {
                if (_timeZoneTemplatePreview != value)
                {
                    _timeZoneTemplatePreview = value;
                    RaisePropertyChanged(nameof(TimeZoneTemplatePreview));
                }
            }
        }

        /// <summary>
        /// Chooses the system proxy mode in SaveProxySettings; when true it wins over
        /// UseProxyServerSettings.
        /// </summary>
        public bool UseInternetExplorerProxySettings
        {
            get => _useInternetExplorerProxySettings;
            set
            {
                if (_useInternetExplorerProxySettings != value)
                {
                    _useInternetExplorerProxySettings = value;
                    RaisePropertyChanged(nameof(UseInternetExplorerProxySettings));
                }
            }
        }

        /// <summary>
        /// Turning the proxy on while neither mode flag is set selects
        /// UseInternetExplorerProxySettings, so enabling never leaves both mode flags false at that
        /// moment.
        /// </summary>
        public bool UseProxyServer
        {
            get => _useProxyServer;
            set
            {
                if (_useProxyServer != value)
                {
                    _useProxyServer = value;
                    RaisePropertyChanged(nameof(UseProxyServer));

                    if (_useProxyServer && !_useInternetExplorerProxySettings && !_useProxyServerSettings)
                    {
                        UseInternetExplorerProxySettings = true;
                    }
                }
            }
        }

        /// <summary>
        /// Nothing in this class clears UseInternetExplorerProxySettings when this flag is set, or
        /// the reverse. When both are true, SaveProxySettings follows
        /// UseInternetExplorerProxySettings.
        /// </summary>
        public bool UseProxyServerSettings
        {
            get => _useProxyServerSettings;
            set
            {
                if (_useProxyServerSettings != value)
                {
                    _useProxyServerSettings = value;
                    RaisePropertyChanged(nameof(UseProxyServerSettings));
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Setting UseProxyServer to true first lets its setter default the mode flag. The next two
        /// lines then overwrite both mode flags from the stored value, so exactly one of them is
        /// true. User name and domain are loaded only when authentication is required.
        /// </summary>
        private void InitializeProxySettings()
        {
            if (ProgramSettings.ProxySettings != null)
            {
                UseProxyServer = true;
                UseInternetExplorerProxySettings = ProgramSettings.ProxySettings.UseInternetExplorer;
                UseProxyServerSettings = !UseInternetExplorerProxySettings;
                ProxyServerName = ProgramSettings.ProxySettings.ProxyServer;
                ProxyServerPort = ProgramSettings.ProxySettings.ProxyPort;
                ProxyServerRequiresAuthentication = ProgramSettings.ProxySettings.RequiresAuthentication;

                if (ProxyServerRequiresAuthentication)
                {
                    ProxyUserName = ProgramSettings.ProxySettings.Username;
                    ProxyDomain = ProgramSettings.ProxySettings.Domain;
                }
            }
            else
            {
                // No stored settings means proxying is off, and the server, port and credential
                // fields keep their initial values.
                UseProxyServer = false;
            }
        }

        /// <summary>
        /// The arguments to Initialize are fixed, so only the template values change what the cell
        /// renders. Its Text becomes the full title preview.
        /// </summary>
        private void RefreshTemplatePreview()
        {
            _exampleCell.Initialize(_exampleItem, TimeFormat.Hour12, true, false, true, false, false, false,
                false);
            ItemTitleTemplatePreview = _exampleCell.Text;
        }

        /// <summary>
        /// Copies the edited template strings exactly as typed, without any checks, so an empty
        /// template or one without tokens is saved as it is.
        /// </summary>
        private void SaveItemTemplate()
        {
            ProgramSettings.ItemTitleTemplate = ItemTitleTemplate;
            ProgramSettings.TimeTemplate = TimeTemplate;
            ProgramSettings.TimeZoneTemplate = TimeZoneTemplate;
            ProgramSettings.CalendarNameTemplate = CalendarNameTemplate;
            ProgramSettings.CalendarPrefixTemplate = CalendarPrefixTemplate;
            ProgramSettings.OccurrenceTemplate = OccurrenceTemplate;
            ProgramSettings.LocationTemplate = LocationTemplate;
        }

        /// <summary>
        /// An existing ProxySettings object is reused, so fields not written in the chosen branch
        /// keep their earlier values. UseInternetExplorer mode leaves server, port and credentials
        /// as they were, and turning authentication off leaves user name, domain and encrypted
        /// password in place. Turning the proxy off drops the whole object.
        /// </summary>
        private void SaveProxySettings()
        {
            if (UseProxyServer)
            {
                if (ProgramSettings.ProxySettings == null)
                {
                    ProgramSettings.ProxySettings = new ProxySettings();
                }

                if (UseInternetExplorerProxySettings)
                {
                    ProgramSettings.ProxySettings.UseInternetExplorer = true;
                }
                else
                {
                    ProgramSettings.ProxySettings.UseInternetExplorer = false;
                    ProgramSettings.ProxySettings.ProxyServer = ProxyServerName;
                    ProgramSettings.ProxySettings.ProxyPort = ProxyServerPort;

                    if (ProxyServerRequiresAuthentication)
                    {
                        ProgramSettings.ProxySettings.RequiresAuthentication = true;
                        ProgramSettings.ProxySettings.Username = ProxyUserName;
                        ProgramSettings.ProxySettings.Domain = ProxyDomain;
                        // The password is converted to a secure string and stored only in
                        // encrypted form.
                        ProgramSettings.ProxySettings.EncryptedPassword =
                            Security.EncryptString(Security.ToSecureString(ProxyPassword));
                    }
                    else
                    {
                        ProgramSettings.ProxySettings.RequiresAuthentication = false;
                    }
                }
            }
            else
            {
                ProgramSettings.ProxySettings = null;
            }

            // Runs on every save, including when the proxy settings were removed, so the web proxy
            // is reapplied from ProgramSettings each time.
            WebUtils.UpdateDefaultWebProxy(ProgramSettings);
        }

        #endregion
    }

    #region Example Classes

    /// <summary>
    /// Stub calendar source used only to feed the option previews. Its name and ItemPrefix are
    /// substituted into templates, while most behavioral members throw NotImplementedException. It
    /// must not be passed to code that loads, imports or edits calendars.
    /// </summary>
    internal class ExampleCalendarSource : ICalendarSource
    {
        #region Implementation of ICalendarSource

        public Image CalendarIcon { get; }
        public string CalendarIconXaml { get; }
        public string CalendarId { get; set; }
        public string CalendarName { get; set; }
        public List<ICalendarSourceOption> CalendarOptions { get; }
        public string DataLocation { get; set; }
        public bool IsAbleToImportCategories => false;
        public bool IsDataLocationVisible => false;
        public bool IsFeatured => false;
        public bool IsOnline { get; }
        public bool IsSelected { get; set; }
        public IAppearance ItemAppearance { get; set; }
        public List<IScheduleItem> Items { get; }
        public string SourceName { get; }

        public ICalendarSource Create()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public List<ICategory> ImportCategories(ICalendarCollection calendars)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Task.FromResult evaluates ImportCategories at once, so the NotImplementedException is
        /// thrown by this call itself rather than stored in a faulted task.
        /// </summary>
        public Task<List<ICategory>> ImportCategoriesAsync(ICalendarCollection calendars)
        {
            return Task.FromResult(ImportCategories(calendars));
        }

        public bool InitializeItems(DateTime startRange, DateTime endRange, ref string errors)
        {
            throw new NotImplementedException();
        }

        public void LoadSettings(Dictionary<string, object> settings)
        {
            throw new NotImplementedException();
        }

        public void SaveSettings(Dictionary<string, object> settings)
        {
            throw new NotImplementedException();
        }

        public DialogResult ShowAddCalendarForm(ICalendarCollection sources)
        {
            throw new NotImplementedException();
        }

        public bool UpdateCredentials(ICalendarCollection calendars)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Not part of ICalendarSource; the calendar prefix preview reads it.
        /// </summary>
        public string ItemPrefix { get; set; } = "XYZ";

        #endregion Public Properties

        #region Public Events

        public event EventHandler OnInvalidCredentials;

        #endregion Public Events
    }

    /// <summary>
    /// Fixed sample item whose title, location "Room 100" and occurrence number 10 fill the
    /// previews.
    /// </summary>
    internal class ExampleScheduleItem : ScheduleItem
    {
        #region Constructors

        public ExampleScheduleItem(ExampleCalendarSource owner)
            : base(owner)
        {
            DateTime now = DateTime.Now;
            // The start is cut back to the top of the current hour, so a time of 9:47 becomes
            // 9:00. The end equals the start, which gives a zero-length item.
            StartDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            EndDateTime = StartDateTime;
            Title = "Example Event";
            Location = "Room 100";
            OccurrenceNumber = 10;
        }

        #endregion
    }

    #endregion
}
