/*
 * Backs the program options dialog. It edits the item title sub-templates, previews each one
 * against a fixed sample event, and edits proxy settings, writing both to the ProgramSettings
 * object only when SaveCommand runs. Each template setter builds its own preview by replacing
 * [Value] with a sample value, pushes the template to a static ScheduleItemCell property, and
 * re-renders the full title through a private example cell. Proxy state is loaded once at
 * construction. Saving copies the templates first, then the proxy values, and finally passes the
 * updated settings to WebUtils.UpdateDefaultWebProxy.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class ProgramOptionsViewModel : BaseViewModel
    {
        public const int CategoryColorsTabIndex = 1;
        public const int ItemTemplateTabIndex = 0;
        public const int ProxyServerTabIndex = 2;
        /// <summary>
        /// Defaults restored by ItemTemplateResetCommand; in each sub-template, [Value] is the
        /// placeholder that the previews replace, while the item title template combines bracketed
        /// parts such as [Time] and [Location].
        /// </summary>
        private const string DefaultCalendarNameTemplate = " ([Value]) ";
        private const string DefaultCalendarPrefixTemplate = "[Value] - ";
        private const string DefaultItemTitleTemplate = "[Time][Calendar Prefix][Title][Location]";
        private const string DefaultLocationTemplate = "; [Value]";
        private const string DefaultOccurrenceTemplate = " (#[Value])";
        private const string DefaultTimeTemplate = "[Value] ";
        /// <summary>
        /// Private cell that RefreshTemplatePreview re-initializes after every template change; its
        /// Text becomes ItemTitleTemplatePreview.
        /// </summary>
        private readonly ScheduleItemCell _exampleCell = new ScheduleItemCell();
        private string _calendarNameTemplate;
        private string _calendarNameTemplatePreview;
        private string _calendarPrefixTemplate;
        private string _calendarPrefixTemplatePreview;
        /// <summary>
        /// Sample source and event that supply the substituted preview values: calendar name, item
        /// prefix, location, occurrence number and start time.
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
        /// <summary>
        /// Port shown when no proxy settings are stored; InitializeProxySettings overwrites it
        /// otherwise.
        /// </summary>
        private int _proxyServerPort = 80;
        private string _proxyServerName;
        private bool _proxyServerRequiresAuthentication;
        private string _proxyUserName;
        private ICommand _saveCommand;
        private int _selectedTabIndex;
        private string _timeTemplate;
        private string _timeTemplatePreview;
        private bool _useInternetExplorerProxySettings;
        private bool _useProxyServer;
        private bool _useProxyServerSettings;

        public ProgramOptionsViewModel(ProgramSettings settings)
        {
            // The sample objects must exist before the template properties below are assigned,
            // because every template setter reads them to build its preview.
            _exampleCalendar = new ExampleCalendarSource {CalendarName = "Example Calendar"};
            _exampleItem = new ExampleScheduleItem(_exampleCalendar);

            // ProgramSettings is set before InitializeProxySettings, which reads it. A template
            // that is null in settings leaves its field and preview null, because the setter's
            // inequality check sees no change.
            ProgramSettings = settings;
            ItemTitleTemplate = settings.ItemTitleTemplate;
            TimeTemplate = settings.TimeTemplate;
            CalendarNameTemplate = settings.CalendarNameTemplate;
            CalendarPrefixTemplate = settings.CalendarPrefixTemplate;
            OccurrenceTemplate = settings.OccurrenceTemplate;
            LocationTemplate = settings.LocationTemplate;

            InitializeProxySettings();
        }

        public CalendarDataSourcesViewModel CalendarDataSources { get; set; }

        public string CalendarNameTemplate
        {
            get => _calendarNameTemplate;
            set
            {
                // Each template setter acts only on a real change. Once a template holds text,
                // assigning null would make Replace throw, so callers must pass non-null text.
                if (_calendarNameTemplate != value)
                {
                    _calendarNameTemplate = value;
                    RaisePropertyChanged("CalendarNameTemplate");
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // Example: the default " ([Value]) " with the sample calendar name previews as
                    // " (Example Calendar) ".
                    CalendarNameTemplatePreview =
                        _calendarNameTemplate.Replace("[Value]", _exampleCalendar.CalendarName);
                    // This is set on the ScheduleItemCell type rather than on _exampleCell, so the
                    // value is shared by all cells and takes effect before any save. It must be in
                    // place before RefreshTemplatePreview re-renders.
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
                    RaisePropertyChanged("CalendarNameTemplatePreview");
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
                    RaisePropertyChanged("CalendarPrefixTemplate");
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // With the sample prefix "XYZ", the default "[Value] - " previews as "XYZ - ".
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
                    RaisePropertyChanged("CalendarPrefixTemplatePreview");
                }
            }
        }

        public ICommand HelpCommand
        {
            get
            {
                // Created on first access and cached, so bindings always receive the same command;
                // it opens the fixed options documentation page.
                return _helpCommand ?? (_helpCommand = new RelayCommand(() =>
                {
                    ProcessUtils.OpenWebPage("https://www.calendarprinter.example/Documentation/Options");
                }));
            }
        }

        /// <summary>
        /// True when any of five templates differs from its default. The comparison ignores letter
        /// case, so "[value] " counts as the default time template. CalendarNameTemplate is not
        /// compared, matching the reset command, which leaves it unchanged.
        /// </summary>
        public bool IsItemTemplateDifferentThanDefault
        {
            get
            {
                return (!string.Equals(ItemTitleTemplate, DefaultItemTitleTemplate, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(TimeTemplate, DefaultTimeTemplate, StringComparison.OrdinalIgnoreCase)
                        ||
                        !string.Equals(CalendarPrefixTemplate, DefaultCalendarPrefixTemplate, StringComparison.OrdinalIgnoreCase)
                        ||
                        !string.Equals(OccurrenceTemplate, DefaultOccurrenceTemplate, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(LocationTemplate, DefaultLocationTemplate, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Restores five templates through their setters, so each changed one updates its preview,
        /// notifications and static ScheduleItemCell value. Nothing reaches ProgramSettings until
        /// SaveCommand runs.
        /// </summary>
        public ICommand ItemTemplateResetCommand
        {
            get
            {
                return _itemTemplateResetCommand ?? (_itemTemplateResetCommand = new RelayCommand(() =>
                {
                    ItemTitleTemplate = DefaultItemTitleTemplate;
                    TimeTemplate = DefaultTimeTemplate;
                    CalendarPrefixTemplate = DefaultCalendarPrefixTemplate;
                    OccurrenceTemplate = DefaultOccurrenceTemplate;
                    LocationTemplate = DefaultLocationTemplate;
                }));
            }
        }

        public string ItemTitleTemplate
        {
            get => _itemTitleTemplate;
            set
            {
                if (_itemTitleTemplate != value)
                {
                    _itemTitleTemplate = value;
                    RaisePropertyChanged("ItemTitleTemplate");
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);
                    // The whole-title template has no [Value] preview of its own;
                    // RefreshTemplatePreview renders it through the example cell instead.
                    ScheduleItemCell.ItemTemplate = _itemTitleTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

        /// <summary>
        /// Assigned in this class only by RefreshTemplatePreview, which passes the example cell's
        /// rendered text.
        /// </summary>
        public string ItemTitleTemplatePreview
        {
            get => _itemTitleTemplatePreview;
            set
            {
                if (_itemTitleTemplatePreview != value)
                {
                    _itemTitleTemplatePreview = value;
                    RaisePropertyChanged("ItemTitleTemplatePreview");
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
                    RaisePropertyChanged("LocationTemplate");
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // Example: the default "; [Value]" with the sample location previews as ";
                    // Room 100".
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
                    RaisePropertyChanged("LocationTemplatePreview");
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
                    RaisePropertyChanged("OccurrenceTemplate");
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // Example: sample occurrence number 10 turns the default " (#[Value])" into "
                    // (#10)".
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
                    RaisePropertyChanged("OccurrenceTemplatePreview");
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
                    RaisePropertyChanged("ProxyDomain");
                }
            }
        }

        /// <summary>
        /// Never loaded from settings, so it stays null unless the user types one; while it is
        /// null, saving keeps the stored encrypted password.
        /// </summary>
        public string ProxyPassword
        {
            get => _proxyPassword;
            set
            {
                if (_proxyPassword != value)
                {
                    _proxyPassword = value;
                    RaisePropertyChanged("ProxyPassword");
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
                    RaisePropertyChanged("ProxyServerName");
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
                    RaisePropertyChanged("ProxyServerPort");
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
                    RaisePropertyChanged("ProxyServerRequiresAuthentication");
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
                    RaisePropertyChanged("ProxyUserName");
                }
            }
        }

        public ICommand SaveCommand
        {
            get
            {
                // Templates are written first, then proxy values; the proxy step ends by applying
                // the proxy from the updated ProgramSettings.
                return _saveCommand ?? (_saveCommand = new RelayCommand(() =>
                {
                    SaveItemTemplate();
                    SaveProxySettings();
                }));
            }
        }

        /// <summary>
        /// The public constants name the tab values: ItemTemplateTabIndex is 0,
        /// CategoryColorsTabIndex is 1 and ProxyServerTabIndex is 2.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                if (_selectedTabIndex != value)
                {
                    _selectedTabIndex = value;
                    RaisePropertyChanged("SelectedTabIndex");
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
                    RaisePropertyChanged("TimeTemplate");
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);

                    // The sample start is today at the current hour with zero minutes, formatted
                    // as a 12-hour start time; the default "[Value] " previews as that string
                    // followed by a space.
                    var timeString = CalendarUtils.GetTimeString(TimeFormat.Start12HourClock,
                        _exampleItem.StartDateTime);
                    TimeTemplatePreview = _timeTemplate.Replace("[Value]", timeString);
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
                    RaisePropertyChanged("TimeTemplatePreview");
                }
            }
        }

        public bool UseInternetExplorerProxySettings
        {
            get => _useInternetExplorerProxySettings;
            set
            {
                if (_useInternetExplorerProxySettings != value)
                {
                    _useInternetExplorerProxySettings = value;
                    RaisePropertyChanged("UseInternetExplorerProxySettings");
                }
            }
        }

        public bool UseProxyServer
        {
            get => _useProxyServer;
            set
            {
                if (_useProxyServer != value)
                {
                    _useProxyServer = value;
                    RaisePropertyChanged("UseProxyServer");

                    // Turning the proxy on with neither mode chosen selects
                    // UseInternetExplorerProxySettings through its setter, so the view is
                    // notified. Turning the proxy off leaves both mode flags as they were.
                    if (_useProxyServer)
                    {
                        if (!_useInternetExplorerProxySettings && !_useProxyServerSettings)
                        {
                            UseInternetExplorerProxySettings = true;
                        }
                    }
                }
            }
        }

        public bool UseProxyServerSettings
        {
            get => _useProxyServerSettings;
            set
            {
                if (_useProxyServerSettings != value)
                {
                    _useProxyServerSettings = value;
                    RaisePropertyChanged("UseProxyServerSettings");
                }
            }
        }

        /// <summary>
        /// Runs once from the constructor. A null ProxySettings means no proxy, which leaves port
        /// 80 and empty server and credential fields.
        /// </summary>
        private void InitializeProxySettings()
        {
            if (ProgramSettings.ProxySettings != null)
            {
                // Trace with stored UseInternetExplorer false: this line sees both mode flags
                // false and sets UseInternetExplorerProxySettings true. The next line sets it back
                // to false, and UseProxyServerSettings then becomes true.
                UseProxyServer = true;
                UseInternetExplorerProxySettings = ProgramSettings.ProxySettings.UseInternetExplorer;
                UseProxyServerSettings = !UseInternetExplorerProxySettings;
                ProxyServerName = ProgramSettings.ProxySettings.ProxyServer;
                ProxyServerPort = ProgramSettings.ProxySettings.ProxyPort;
                ProxyServerRequiresAuthentication = ProgramSettings.ProxySettings.RequiresAuthentication;
                // User name and domain load only when authentication is required; the password is
                // never loaded back.
                if (ProxyServerRequiresAuthentication)
                {
                    ProxyUserName = ProgramSettings.ProxySettings.Username;
                    ProxyDomain = ProgramSettings.ProxySettings.Domain;
                }
            }
            else
            {
                UseProxyServer = false;
            }
        }

        /// <summary>
        /// Re-initializes the example cell with the sample item and a 12-hour start time, then
        /// publishes its Text, so the title preview reflects the latest static templates.
        /// </summary>
        private void RefreshTemplatePreview()
        {
            _exampleCell.Initialize(_exampleItem, TimeFormat.Start12HourClock, true, false, true, false, false, false,
                false);
            ItemTitleTemplatePreview = _exampleCell.Text;
        }

        /// <summary>
        /// Copies all six templates, including the calendar name template that the reset and the
        /// default check leave out.
        /// </summary>
        private void SaveItemTemplate()
        {
            ProgramSettings.ItemTitleTemplate = ItemTitleTemplate;
            ProgramSettings.TimeTemplate = TimeTemplate;
            ProgramSettings.CalendarNameTemplate = CalendarNameTemplate;
            ProgramSettings.CalendarPrefixTemplate = CalendarPrefixTemplate;
            ProgramSettings.OccurrenceTemplate = OccurrenceTemplate;
            ProgramSettings.LocationTemplate = LocationTemplate;
        }

        /// <summary>
        /// Reuses any existing ProxySettings object, so fields not written here keep their earlier
        /// values. In the UseInternetExplorerProxySettings mode only that flag changes, and server,
        /// port and credentials stay as stored.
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
                        // A null password keeps the previously stored EncryptedPassword; otherwise
                        // the text is converted to a secure string and only its encrypted form is
                        // stored.
                        if (ProxyPassword != null)
                        {
                            ProgramSettings.ProxySettings.EncryptedPassword =
                                Security.EncryptString(Security.ToSecureString(ProxyPassword));
                        }
                    }
                    else
                    {
                        ProgramSettings.ProxySettings.RequiresAuthentication = false;
                    }
                }
            }
            else
            {
                // Disabling the proxy discards every stored proxy value, including the encrypted
                // password.
                ProgramSettings.ProxySettings = null;
            }

            // Runs in both branches after all fields are written, so it receives the final
            // settings, including a null ProxySettings when the proxy is off.
            WebUtils.UpdateDefaultWebProxy(ProgramSettings);
        }
    }
}
