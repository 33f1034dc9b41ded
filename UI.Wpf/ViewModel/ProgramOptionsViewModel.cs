/*
 * Backs the program options dialog, which has three tabs: item title templates, category colors
 * and proxy server settings. The constructor copies the five templates and the proxy configuration
 * out of the given ProgramSettings into bindable properties. Each template setter rebuilds its own
 * preview text, passes the template to ScheduleItemCell and re-renders one sample cell, so the
 * dialog shows the combined title as the user types. ExampleCalendarSource and ExampleScheduleItem
 * supply the fixed sample data for those previews. Nothing is written back to ProgramSettings
 * until SaveCommand runs; it stores the templates first, then rebuilds ProxySettings and applies
 * it through WebUtils.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    /// <summary>
    /// Settings are edited on this object and copied back to the shared ProgramSettings instance
    /// only by SaveCommand, so cancelling the dialog leaves the settings unchanged.
    /// </summary>
    public class ProgramOptionsViewModel : BaseViewModel
    {
        /// <summary>
        /// Tab positions let callers open the dialog on a given page through SelectedTabIndex; they
        /// must match the order of the tabs in the view (item template 0, category colors 1, proxy
        /// 2).
        /// </summary>
        public const int CategoryColorsTabIndex = 1;
        public const int ItemTemplateTabIndex = 0;
        public const int ProxyServerTabIndex = 2;

        /// <summary>
        /// These defaults are what ItemTemplateResetCommand restores and what
        /// IsItemTemplateDifferentThanDefault compares against; changing one changes both.
        /// </summary>
        private const string DefaultCalendarPrefixTemplate = "[Value] - ";
        private const string DefaultItemTitleTemplate = "[Time][Calendar Prefix][Title][Location]";
        private const string DefaultLocationTemplate = "; [Value]";
        private const string DefaultOccurrenceTemplate = " (#[Value])";
        private const string DefaultTimeTemplate = "[Value] ";

        /// <summary>
        /// A single reusable cell that RefreshTemplatePreview re-initializes on every template
        /// change to produce ItemTitleTemplatePreview.
        /// </summary>
        private ScheduleItemCell _exampleCell = new ScheduleItemCell();
        private string _calendarPrefixTemplate;
        private string _calendarPrefixTemplatePreview;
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
        /// Starts at 80 and keeps that value when the saved settings have no proxy configuration,
        /// because InitializeProxySettings then leaves the port alone.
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

        /// <summary>
        /// Order matters here: the example calendar and item must exist before any template setter
        /// runs, because each setter reads them to build its preview. ProgramSettings must also be
        /// assigned before InitializeProxySettings. A template whose saved value is null is skipped
        /// by the setter's equality check, since the field starts as null, so its preview stays
        /// unset.
        /// </summary>
        public ProgramOptionsViewModel(ProgramSettings settings)
        {
            _exampleCalendar = new ExampleCalendarSource();
            _exampleItem = new ExampleScheduleItem(_exampleCalendar);
            ProgramSettings = settings;
            ItemTitleTemplate = settings.ItemTitleTemplate;
            TimeTemplate = settings.TimeTemplate;
            CalendarPrefixTemplate = settings.CalendarPrefixTemplate;
            OccurrenceTemplate = settings.OccurrenceTemplate;
            LocationTemplate = settings.LocationTemplate;
            InitializeProxySettings();
        }

        public CalendarDataSourcesViewModel CalendarDataSources { get; set; }
        /// <summary>
        /// Changing this updates the prefix preview, the item-level preview and the reset button
        /// state. For example, the default "[Value] - " previews as "XYZ - " using the sample
        /// calendar's ItemPrefix.
        /// </summary>
        public string CalendarPrefixTemplate
        {
            get => _calendarPrefixTemplate;
            set
            {
                if (_calendarPrefixTemplate != value)
                {
                    _calendarPrefixTemplate = value;
                    // The comparison above is case-sensitive, so a case-only edit still raises
                    // change events. IsItemTemplateDifferentThanDefault ignores case, so that edit
                    // can leave the reset button disabled.
                    RaisePropertyChanged(nameof(CalendarPrefixTemplate));
                    RaisePropertyChanged(() => IsItemTemplateDifferentThanDefault);
                    CalendarPrefixTemplatePreview =
                        _calendarPrefixTemplate.Replace("[Value]", _exampleCalendar.ItemPrefix);
                    // The template has to reach ScheduleItemCell before RefreshTemplatePreview
                    // runs; otherwise the sample cell would render with the previous template.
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
        /// Created lazily on first access and then cached, so the binding always gets the same
        /// command instance. It opens the options documentation page in a browser.
        /// </summary>
        public ICommand HelpCommand => _helpCommand ?? (_helpCommand = new RelayCommand(() =>
        {
            ProcessUtils.OpenWebPage("https://www.calendar-docs.example/Documentation/Options");
        }));

        /// <summary>
        /// The comparison ignores case, so "[time][Calendar Prefix][Title][Location]" still counts
        /// as the default title template. Every template setter raises a change for this property,
        /// which drives the reset command's visibility or state in the view.
        /// </summary>
        public bool IsItemTemplateDifferentThanDefault =>
            !string.Equals(ItemTitleTemplate, DefaultItemTitleTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(TimeTemplate, DefaultTimeTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(CalendarPrefixTemplate, DefaultCalendarPrefixTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(OccurrenceTemplate, DefaultOccurrenceTemplate, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(LocationTemplate, DefaultLocationTemplate, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Assigns the defaults through the public setters rather than the fields, so each preview,
        /// ScheduleItemCell and the reset flag refresh just as they would for a user edit. Nothing
        /// is saved until SaveCommand runs.
        /// </summary>
        public ICommand ItemTemplateResetCommand => _itemTemplateResetCommand ??
                                                    (_itemTemplateResetCommand = new RelayCommand(() =>
                                                    {
                                                        ItemTitleTemplate = DefaultItemTitleTemplate;
                                                        TimeTemplate = DefaultTimeTemplate;
                                                        CalendarPrefixTemplate = DefaultCalendarPrefixTemplate;
                                                        OccurrenceTemplate = DefaultOccurrenceTemplate;
                                                        LocationTemplate = DefaultLocationTemplate;
                                                    }));

        /// <summary>
        /// Unlike the other template setters, this one builds no preview of its own. Its preview is
        /// the full rendered cell text produced by RefreshTemplatePreview.
        /// </summary>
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
                    ScheduleItemCell.ItemTemplate = _itemTitleTemplate;
                    RefreshTemplatePreview();
                }
            }
        }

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

        /// <summary>
        /// The default "; [Value]" previews as "; Room 100", using the sample item's Location.
        /// </summary>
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

        /// <summary>
        /// The sample item's OccurrenceNumber is 10, so the default " (#[Value])" previews as "
        /// (#10)". The null-conditional ToString only matters if the number is null.
        /// </summary>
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
                    OccurrenceTemplatePreview = _occurrenceTemplate.Replace("[Value]",
                        _exampleItem.OccurrenceNumber?.ToString());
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

        /// <summary>
        /// The setter does no range check, so any int the view binds is stored and later saved as
        /// ProxyPort.
        /// </summary>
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
        /// Templates are saved first and proxy settings second. SaveProxySettings also pushes the
        /// result to the default web proxy, so changes take effect immediately.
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

        /// <summary>
        /// The sample start time is formatted with TimeFormat.FourHour, the same format
        /// RefreshTemplatePreview passes to the cell, so this preview matches the time shown in the
        /// full item preview.
        /// </summary>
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
                    string exampleTime = CalendarUtils.GetTimeString(TimeFormat.FourHour, _exampleItem.StartDateTime);
                    TimeTemplatePreview = _timeTemplate.Replace("[Value]", exampleTime);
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
        /// Turning the proxy on when neither mode is chosen selects the browser's proxy settings by
        /// default, so saving with the proxy on always has a mode. Nothing in this class sets
        /// UseProxyServerSettings to the opposite of UseInternetExplorerProxySettings except
        /// InitializeProxySettings, so keeping the two flags exclusive is left to the view.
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

        /// <summary>
        /// Setting UseProxyServer first briefly switches UseInternetExplorerProxySettings on,
        /// through the defaulting in its setter, before the stored value overwrites it. For
        /// example, with saved UseInternetExplorer false the sequence ends with IE off and
        /// UseProxyServerSettings on. The password is never loaded back; ProxyPassword stays null
        /// unless the user types one.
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
                // User name and domain are loaded only when authentication was saved as required.
                // Otherwise these fields stay null and bind as empty.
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
        /// Renders the sample item through the real cell, so the preview reflects every template
        /// already passed to ScheduleItemCell. During construction, previews built before the later
        /// templates are assigned are incomplete; the last setter call leaves a complete one.
        /// </summary>
        private void RefreshTemplatePreview()
        {
            _exampleCell.Initialize(_exampleItem, TimeFormat.FourHour, true, false, true, false, false, false, false);
            ItemTitleTemplatePreview = _exampleCell.Text;
        }

        private void SaveItemTemplate()
        {
            ProgramSettings.ItemTitleTemplate = ItemTitleTemplate;
            ProgramSettings.TimeTemplate = TimeTemplate;
            ProgramSettings.CalendarPrefixTemplate = CalendarPrefixTemplate;
            ProgramSettings.OccurrenceTemplate = OccurrenceTemplate;
            ProgramSettings.LocationTemplate = LocationTemplate;
        }

        /// <summary>
        /// Either removes the proxy configuration entirely or creates or updates it. In
        /// browser-proxy mode only UseInternetExplorer is written, so any server, port and
        /// credentials already stored are kept as they were.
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
                        // A null ProxyPassword means the user typed no new password, which is the
                        // normal state after loading. Skipping the assignment keeps the previously
                        // stored EncryptedPassword instead of erasing it.
                        if (ProxyPassword != null)
                        {
                            ProgramSettings.ProxySettings.EncryptedPassword =
                                Security.EncryptString(Security.ToSecureString(ProxyPassword));
                        }
                    }
                    else
                    {
                        // Turning authentication off only clears the flag; the stored user name,
                        // domain and encrypted password stay in ProxySettings.
                        ProgramSettings.ProxySettings.RequiresAuthentication = false;
                    }
                }
            }
            else
            {
                ProgramSettings.ProxySettings = null;
            }

            // Runs in every branch, including after ProxySettings is set to null, so the default
            // web proxy is updated when the proxy is switched off as well as on.
            WebUtils.UpdateDefaultWebProxy(ProgramSettings);
        }
    }

    internal class ExampleCalendarSource : ICalendarSource
    {
        /// <summary>
        /// Required by ICalendarSource; nothing in this class raises it.
        /// </summary>
        public event EventHandler OnInvalidCredentials;
        public Image CalendarIcon { get; }

        public string CalendarIconXaml => null;
        public string CalendarId { get; set; }
        public string CalendarName { get; set; }

        /// <summary>
        /// Supplies the "[Value]" text in the calendar prefix preview and, through the sample
        /// item's owner, in the full title preview.
        /// </summary>
        public string ItemPrefix { get; set; } = "XYZ";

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
            throw new System.NotSupportedException();
        }

        public void Dispose()
        {
        }

        public List<ICategory> ImportCategories(ICalendarCollection calendars)
        {
            throw new System.NotSupportedException();
        }

        public bool InitializeItems(System.DateTime startRange, System.DateTime endRange, ref string errors)
        {
            throw new System.NotSupportedException();
        }

        public void LoadSettings(Dictionary<string, object> settings)
        {
            throw new System.NotSupportedException();
        }

        public void SaveSettings(Dictionary<string, object> settings)
        {
            throw new System.NotSupportedException();
        }

        public System.Windows.Forms.DialogResult ShowAddCalendarForm(ICalendarCollection sources)
        {
            throw new System.NotSupportedException();
        }

        public bool UpdateCredentials(ICalendarCollection calendars)
        {
            throw new System.NotSupportedException();
        }
    }

    /// <summary>
    /// Sample event for the template previews, owned by an ExampleCalendarSource so a calendar
    /// prefix can be resolved.
    /// </summary>
    internal class ExampleScheduleItem : ScheduleItem
    {
        public ExampleScheduleItem(ExampleCalendarSource owner) : base(owner)
        {
            // The start is cut to the top of the current hour, for example 14:37:52 becomes
            // 14:00:00, so the time preview shows a round time. The end equals the start, making
            // this a zero-length event.
            var now = System.DateTime.Now;
            this.StartDateTime = new System.DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            this.EndDateTime = StartDateTime;
            this.Title = "Example Event";
            this.Location = "Room 100";
            this.OccurrenceNumber = 10;
        }
    }
}
