using GalaSoft.MvvmLight.CommandWpf;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using UI.Wpf.View.Windows;
using Telerik.Windows.Data;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    /// <summary>
    /// Represents the main data source selection.
    /// </summary>
    public class CalendarDataSourcesViewModel : BaseViewModel
    {
        /// <summary>
        /// Event that is raised when the user wishes to navigate back from this view.
        /// </summary>
        public event EventHandler BackCommanded;

        /// <summary>
        /// Event that is raised when the user wishes to finish working with this view.
        /// </summary>
        public event EventHandler DoneCommanded;

        /// <summary>
        /// Represents info regarding a calendar source.
        /// </summary>
        private class CalendarSourceInfo : IComparable
        {
            #region Constructor

            /// <summary>
            /// Constructor that accepts a name and an icon.
            /// </summary>
            /// <param name="name">The display name.</param>
            /// <param name="iconRaster">The icon raster graphic.</param>
            /// <param name="iconXaml">The icon XAML.</param>
            /// <param name="source">The corresponding calendar source.</param>
            public CalendarSourceInfo(string name, Image iconRaster, string iconXaml, ICalendarSource source)
            {
                Name = name;
                IconRaster = iconRaster;
                IconXaml = iconXaml;
                Source = source;
            }

            #endregion

            #region Properties

            /// <summary>
            /// Gets the icon raster graphic.
            /// </summary>
            public Image IconRaster { get; }

            /// <summary>
            /// Gets the icon XAML.
            /// </summary>
            public string IconXaml { get; }

            /// <summary>
            /// Gets the display name.
            /// </summary>
            public string Name { get; }

            /// <summary>
            /// Gets the corresponding calendar source.
            /// </summary>
            public ICalendarSource Source { get; }

            #endregion

            #region IComparable Methods

            /// <summary>
            /// Compares this calendar source with another one.
            /// </summary>
            /// <param name="obj">The other calendar source.</param>
            public int CompareTo(object obj)
            {
                var calendar = obj as CalendarSourceInfo;
                // A null or non-CalendarSourceInfo argument compares as null, which sorts before
                // any non-null name. The comparison is ordinal, so "Zed" sorts before "abc".
                return String.Compare(Name, calendar?.Name, StringComparison.Ordinal);
            }

            #endregion
        }

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _areAllCalendarsSelected;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private string _categoryFilterSearchText = "";

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private ICommand _backCommand;

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private int _categoryFilterType;

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private ICommand _deletePresetCommand;

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private ICommand _doneCommand;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _filterAllDayItems;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private string _filterInfo = "Filter: None";

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _filterTimedItems;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _isCategoryFilterSelected;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _isEmpty = true;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _isFiltered;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _isFilterExpanded = true;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _isRestricted;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private bool _isTitleFilterSelected;

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private int _numberOfSelectedCalendars;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private string _presetName;

        /// <summary>
        /// The purchase view model, created when first needed.
        /// </summary>
        private PurchaseViewModel _purchaseViewModel;

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private string _restrictionInfo;

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private ICommand _savePresetCommand;

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private ICommand _selectAllCalendarsCommand;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private PresetData _selectedPreset;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private string _selectionInfo = NoCalendarsDefined;

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private ICommand _selectNoCalendarsCommand;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private ICommand _showCustomDataSourceWindowCommand;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private int _titleFilterType;

        /// <summary>
        /// Backing field for the associated property.
        /// </summary>
        private string _titleFilterSearchText = "";

        /// <summary>
        /// Backing store for the associated property.
        /// </summary>
        private ICommand _upgradeCommand;

        /// <summary>
        /// Selection info shown when no calendars are defined.
        /// </summary>
        private const string NoCalendarsDefined = "Click the \"Add Calendar\" button to connect PrintableCal to calendar data sources.";

        /// <summary>
        /// Selection info shown when no calendars are selected.
        /// </summary>
        private const string NoCalendarsSelected = "Use the checkboxes to select calendar data sources to be included in the output.";

        /// <summary>
        /// The calendar data that is saved to file.
        /// </summary>
        private readonly Calendars _calendarData;

        /// <summary>
        /// The calendar collection.
        /// </summary>
        private readonly ICalendarCollection _calendars;

        #region Constructor

        /// <summary>
        /// Constructor that accepts available calendar source types, calendar data file data,
        /// calendar data objects, and category information.
        /// </summary>
        public CalendarDataSourcesViewModel(IEnumerable<Lazy<ICalendarSource, ICalendarSourceType>> sourceTypes, ICalendarCollection calendars,
            Calendars calendarData, CategoriesViewModel categories)
        {
            // Listen for changes to the calendar collection.
            _calendars = calendars;
            // The collection keeps this view model reachable through these handlers until Cleanup
            // removes them.
            _calendars.CalendarRemoved += Calendars_CalendarRemoved;
            _calendars.CalendarAdded += Calendars_CalendarAdded;
            _calendars.CalendarUpdated += Calendars_CalendarUpdated;

            _calendarData = calendarData;

            #region Available Calendar Sources

            // Get calendar sources.

            var tempSources = new List<CalendarSourceInfo>();
            // Sorted by source name with the default string comparer. Both Available lists below
            // keep this order. Reading Value creates each lazily imported source.
            foreach (var sourceType in sourceTypes.OrderBy(x => x.Metadata.SourceName))
            {
                tempSources.Add(new CalendarSourceInfo(sourceType.Metadata.SourceName,
                    sourceType.Value.CalendarIcon, sourceType.Value.CalendarIconXaml, sourceType.Value));
            }

            // AvailableCalendarTypes.
            foreach (var tempSource in tempSources)
            {
                // Each list gets its own view model instances, even for the same source. No
                // PropertyChanged handler is attached to these.
                AvailableCalendarTypes.Add(new CalendarDataSourceTypeViewModel(tempSource.Name, tempSource.IconRaster, tempSource.IconXaml,
                    tempSource.Source, calendars, this));
            }

            // AvailableCalendarTypesWithCategories.
            foreach (var tempSource in tempSources.Where(x => x.Source.IsAbleToImportCategories))
            {
                AvailableCalendarTypesWithCategories.Add(
                    new CalendarDataSourceTypeViewModel(tempSource.Name, tempSource.IconRaster, tempSource.IconXaml,
                        tempSource.Source, calendars, this));
            }

            #endregion

            #region Filter Categories

            // Category filter initialization.
            FilterCategories.AddRange(ProgramSettings.FilterCategories.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Distinct());

            #endregion

            #region Filter Titles

            // Title filter initialization.
            FilterTitles.AddRange(ProgramSettings.FilterTitles.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Distinct());

            #endregion

            #region All-Day/Timed Filters

            // These setters also write ProgramSettings and enforce the all-day/timed exclusion. If
            // both were saved as true, the second assignment clears all-day.
            FilterAllDayItems = ProgramSettings.FilterAllDayItems;
            FilterTimedItems = ProgramSettings.FilterTimedItems;

            #endregion

            #region Radio Buttons

            // These setters rewrite ProgramSettings.CategoryFilterType and TitleFilterType and
            // save the settings when the value changes.
            _categoryFilterType = ProgramSettings.CategoryFilterType == FilterType.Exclude ? 1 : 0;
            _titleFilterType = ProgramSettings.TitleFilterType == FilterType.Exclude ? 1 : 0;
            IsCategoryFilterSelected = ProgramSettings.CategoryFilterType != FilterType.NoFilter;
            IsTitleFilterSelected = ProgramSettings.TitleFilterType != FilterType.NoFilter;

            #endregion

            #region Misc.

            // Listen for changes to the license type.
            Categories = categories;
            // A singleton event: without Cleanup, this view model stays referenced for the life of
            // the validator.
            LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;

            // PRESETS
            foreach (var preset in ProgramSettings.Presets)
            {
                Presets.Add(preset);
            }

            // Must run before RefreshSelectionInfo, which counts selections through
            // CalendarDataSourceTypes. RefreshFilterInfo runs last, after the filter lists and
            // flags are loaded.
            RefreshCalendarTypes();
            RefreshSelectionInfo();
            RefreshFilterInfo();
            // The field starts true, so resolving to false runs the setter and saves settings
            // during construction. Saved title filters are not part of this test.
            IsFilterExpanded = ProgramSettings.IsFilterExpanded || FilterCategories.Count > 0
                || FilterAllDayItems || FilterTimedItems;

            #endregion

            // Listen for changes to this class.
            FilterCategories.CollectionChanged += FilterCategories_CollectionChanged;
            // Subscribed only after the saved lists were loaded, so loading does not write them
            // back to ProgramSettings.
            FilterTitles.CollectionChanged += FilterTitles_CollectionChanged;
        }

        #endregion

        #region Command Properties

        /// <summary>
        /// Gets the back command.
        /// </summary>
        public ICommand BackCommand => _backCommand ?? (_backCommand = new RelayCommand(() =>
            BackCommanded?.Invoke(this, null)));

        /// <summary>
        /// Gets the delete preset command.
        /// </summary>
        public ICommand DeletePresetCommand => _deletePresetCommand ?? (_deletePresetCommand = new RelayCommand(() =>
        {
            try
            {
                // SelectedPreset is dereferenced before the null check below. The CanExecute
                // predicate keeps this from running while SelectedPreset is null.
                if (MessageBox.Show("Are you sure you want to delete the preset named '" + SelectedPreset.Name + "'?", "Delete Preset?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {

                    PresetData preset = SelectedPreset;
                    if (preset != null)
                    {
                        if (ProgramSettings.Presets.Contains(preset))
                        {
                            ProgramSettings.Presets.Remove(preset);
                            ProgramSettings.Save();
                        }
                    }

                    // Removed from the UI list even when the preset was not found in
                    // ProgramSettings.Presets.
                    Presets.Remove(SelectedPreset);

                    // Clearing SelectedPreset leaves calendar checks and filters as they are.
                    // Setting PresetName to "" afterwards runs a name lookup that normally finds
                    // nothing.
                    SelectedPreset = null;
                    PresetName = "";
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }

        }, () => !String.IsNullOrWhiteSpace(PresetName) && SelectedPreset != null));

        /// <summary>
        /// Gets the done command.
        /// </summary>
        public ICommand DoneCommand => _doneCommand ?? (_doneCommand = new RelayCommand(() =>
            DoneCommanded?.Invoke(this, null)));

        /// <summary>
        /// Gets the save preset command.
        /// </summary>
        public ICommand SavePresetCommand => _savePresetCommand ?? (_savePresetCommand = new RelayCommand(() =>
        {
            try
            {
                // A same-named preset, compared ignoring case, is replaced instead of duplicated.
                var preset = ProgramSettings.Presets.FirstOrDefault(x => x.Name.Equals(PresetName, StringComparison.OrdinalIgnoreCase));
                if (preset != null)
                {
                    ProgramSettings.Presets.Remove(preset);
                }

                var newPreset = new PresetData
                {
                    Name = PresetName
                };

                newPreset.CalendarIds.AddRange(SelectedCalendars.Select(x => x.Id));

                // Filter state is read from ProgramSettings rather than from this view model's
                // properties. It relies on the setters and collection handlers having kept the two
                // in sync.
                newPreset.CategoryFilterType = ProgramSettings.CategoryFilterType;
                newPreset.TitleFilterType = ProgramSettings.TitleFilterType;

                newPreset.FilterCategories = ProgramSettings.FilterCategories;
                newPreset.FilterTitles = ProgramSettings.FilterTitles;

                newPreset.FilterAllDayItems = ProgramSettings.FilterAllDayItems;
                newPreset.FilterTimedItems = ProgramSettings.FilterTimedItems;

                ProgramSettings.Presets.Add(newPreset);
                ProgramSettings.Save();

                // Add or update in the UI.
                var listedPreset = Presets.FirstOrDefault(x => x.Name.Equals(PresetName, StringComparison.OrdinalIgnoreCase));
                if (listedPreset != null)
                {
                    Presets.Remove(listedPreset);
                }

                Presets.Add(newPreset);

                // Selecting the new preset re-applies it. The checks already match, but the filter
                // lists are cleared and reloaded, which saves settings again through the
                // CollectionChanged handlers.
                SelectedPreset = newPreset;
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }

        }, () => !String.IsNullOrWhiteSpace(PresetName) && NumberOfSelectedCalendars > 0));

        /// <summary>
        /// Gets the select all calendars command.
        /// </summary>
        public ICommand SelectAllCalendarsCommand => _selectAllCalendarsCommand ?? (_selectAllCalendarsCommand = new RelayCommand(() =>
        {
            try
            {
                // For each data source...
                foreach (var calendarType in CalendarDataSourceTypes)
                {
                    foreach (var calendar in calendarType.Calendars)
                    {
                        // Only types that have calendars are visited. Selection info and saving
                        // follow through CalendarType_PropertyChanged, not from here.
                        calendar.IsChecked = true;
                    }
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }));

        /// <summary>
        /// Gets the select no calendars command.
        /// </summary>
        public ICommand SelectNoCalendarsCommand => _selectNoCalendarsCommand ?? (_selectNoCalendarsCommand = new RelayCommand(() =>
        {
            try
            {
                // For each calendar data source...
                foreach (var calendarType in CalendarDataSourceTypes)
                {
                    foreach (var calendar in calendarType.Calendars)
                    {
                        calendar.IsChecked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }));

        /// <summary>
        /// Gets the show custom data source window command.
        /// </summary>
        public ICommand ShowCustomDataSourceWindowCommand => _showCustomDataSourceWindowCommand ?? (_showCustomDataSourceWindowCommand = new RelayCommand(() =>
        {
            try
            {
                // Not modal, and each invocation opens another window.
                var window = new CustomDataSourceWindow();
                window.Show();
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }));

        /// <summary>
        /// Gets the upgrade command.
        /// </summary>
        public ICommand UpgradeCommand => _upgradeCommand ?? (_upgradeCommand = new RelayCommand(async () =>
        {
            // The command body is an async lambda, so this try/catch is the only place its
            // exceptions are handled. Anything thrown after the await is reported here and never
            // reaches the dispatcher.
            try
            {
                // For affiliates, send the user to the license page directly.
                if (Licensing.IsAffiliate && LicenseValidator.Instance.LicenseType == LicenseType.Trial)
                {
                    ProcessUtils.OpenWebPage("https://www.calendar-app.example/License");
                    return;
                }

                // One PurchaseViewModel is kept for the life of this view model and reused across
                // clicks, but InitializeAsync runs again on every click.
                if (_purchaseViewModel == null)
                {
                    _purchaseViewModel = new PurchaseViewModel();
                }

                // The purchase window opens only when initialization reports success. A false
                // result does nothing visible.
                if (await _purchaseViewModel.InitializeAsync())
                {
                    var window = new PurchaseWindow(_purchaseViewModel);
                    window.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }));

        #endregion

        #region Properties

        /// <summary>
        /// Every known source type, whether or not it has any calendars.
        /// </summary>
        public ObservableCollection<CalendarDataSourceTypeViewModel> AvailableCalendarTypes { get; } =
            new ObservableCollection<CalendarDataSourceTypeViewModel>();

        /// <summary>
        /// A subset of the source types, limited to those able to import categories, with instances
        /// separate from AvailableCalendarTypes.
        /// </summary>
        public ObservableCollection<CalendarDataSourceTypeViewModel> AvailableCalendarTypesWithCategories { get; } =
            new ObservableCollection<CalendarDataSourceTypeViewModel>();

        /// <summary>
        /// Gets or sets whether to select/deselect all calendars.
        /// </summary>
        public bool AreAllCalendarsSelected
        {
            get { return _areAllCalendarsSelected; }
            set
            {
                if (_areAllCalendarsSelected != value)
                {
                    _areAllCalendarsSelected = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the category filter search text.
        /// </summary>
        public string CategoryFilterSearchText
        {
            get { return _categoryFilterSearchText; }
            set
            {
                if (Set(ref _categoryFilterSearchText, value))
                {
                    // Typing a separator at the end commits the entry. "Work;" commits "Work", and
                    // "Work\r\n" ends in '\n', so "Work\r" is trimmed to "Work". If the entry is
                    // blank or already present, nothing clears the box, and the separator stays in
                    // the text.
                    if (CategoryFilterSearchText.EndsWith(";") || CategoryFilterSearchText.EndsWith("\n") || CategoryFilterSearchText.EndsWith("\r"))
                    {
                        // The EndsWith checks guarantee a length of at least 1, so Length - 1 is
                        // never negative.
                        string text = CategoryFilterSearchText.Substring(0, CategoryFilterSearchText.Length - 1).Trim();
                        // On success this sets CategoryFilterSearchText to "" and re-enters the
                        // setter. "" ends with no separator, so the recursion stops after one
                        // level.
                        ProcessCategoryFilterInput(text);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the categories.
        /// </summary>
        public CategoriesViewModel Categories { get; }

        /// <summary>
        /// Gets or sets the category filter type (0 = include, 1 = exclude).
        /// </summary>
        public int CategoryFilterType
        {
            get
            {
                return _categoryFilterType;
            }
            set
            {
                if (Set(ref _categoryFilterType, value))
                {
                    // 0 maps to Include and any other value maps to Exclude. This write and the
                    // save happen whether or not the category filter is selected.
                    ProgramSettings.CategoryFilterType = _categoryFilterType == 0 ? FilterType.Include : FilterType.Exclude;
                    ProgramSettings.Save();
                }
            }
        }

        /// <summary>
        /// Only source types that currently have calendars. Types are added and removed by
        /// RefreshCalendarTypes and the collection event handlers.
        /// </summary>
        public ObservableCollection<CalendarDataSourceTypeViewModel> CalendarDataSourceTypes { get; } =
            new ObservableCollection<CalendarDataSourceTypeViewModel>();

        /// <summary>
        /// Gets a list of filter category strings.
        /// </summary>
        public RadObservableCollection<string> FilterCategories { get; } = new RadObservableCollection<string>();

        /// <summary>
        /// Gets or sets whether to filter all-day items.
        /// </summary>
        public bool FilterAllDayItems
        {
            get { return _filterAllDayItems; }
            set
            {
                if (_filterAllDayItems != value)
                {
                    _filterAllDayItems = value;
                    ProgramSettings.FilterAllDayItems = _filterAllDayItems;
                    RaisePropertyChanged();

                    // All-day and timed filtering are mutually exclusive, so turning one on turns
                    // the other off through its own setter. PropertyChanged for this property
                    // fires before the other flag is cleared. Neither setter calls
                    // ProgramSettings.Save, so the new flags persist only with the next save made
                    // elsewhere.
                    if (_filterAllDayItems && _filterTimedItems)
                    {
                        FilterTimedItems = false;
                    }

                    RefreshFilterInfo();
                }
            }
        }

        /// <summary>
        /// Gets or sets the filter info.
        /// </summary>
        public string FilterInfo
        {
            get { return _filterInfo; }
            set
            {
                if (_filterInfo != value)
                {
                    _filterInfo = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets a list of filter title strings.
        /// </summary>
        public RadObservableCollection<string> FilterTitles { get; } = new RadObservableCollection<string>();

        /// <summary>
        /// Gets or sets whether to filter timed items.
        /// </summary>
        public bool FilterTimedItems
        {
            get { return _filterTimedItems; }
            set
            {
                if (_filterTimedItems != value)
                {
                    _filterTimedItems = value;
                    ProgramSettings.FilterTimedItems = _filterTimedItems;
                    RaisePropertyChanged();

                    // Mirror of the rule in FilterAllDayItems: enabling timed filtering clears
                    // all-day filtering.
                    if (_filterAllDayItems && _filterTimedItems)
                    {
                        FilterAllDayItems = false;
                    }

                    RefreshFilterInfo();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the category filter is selected.
        /// </summary>
        public bool IsCategoryFilterSelected
        {
            get { return _isCategoryFilterSelected; }
            set
            {
                if (Set(ref _isCategoryFilterSelected, value))
                {
                    RefreshFilterInfo();

                    // NoFilter is stored while the filter is off. Turning it back on restores
                    // Include or Exclude from the current CategoryFilterType.
                    if (!IsCategoryFilterSelected)
                    {
                        ProgramSettings.CategoryFilterType = FilterType.NoFilter;
                    }
                    else
                    {
                        if (CategoryFilterType == 0)
                        {
                            ProgramSettings.CategoryFilterType = FilterType.Include;
                        }
                        else
                        {
                            ProgramSettings.CategoryFilterType = FilterType.Exclude;
                        }
                    }

                    ProgramSettings.Save();
                }
            }
        }

        /// <summary>
        /// Gets whether the collections are empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return _isEmpty; }
            set
            {
                if (_isEmpty != value)
                {
                    _isEmpty = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets whether filtering is enabled.
        /// </summary>
        public bool IsFiltered
        {
            get { return _isFiltered; }
            set
            {
                if (_isFiltered != value)
                {
                    _isFiltered = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the filter section is expanded.
        /// </summary>
        public bool IsFilterExpanded
        {
            get
            {
                return _isFilterExpanded;
            }
            set
            {
                if (Set(() => IsFilterExpanded, ref _isFilterExpanded, value))
                {
                    ProgramSettings.IsFilterExpanded = value;
                    ProgramSettings.Save();
                }
            }
        }

        /// <summary>
        /// Gets whether selecting data sources is restricted.
        /// </summary>
        public bool IsRestricted
        {
            get { return _isRestricted; }
            set
            {
                if (_isRestricted != value)
                {
                    _isRestricted = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the title filter is selected.
        /// </summary>
        public bool IsTitleFilterSelected
        {
            get { return _isTitleFilterSelected; }
            set
            {
                if (Set(ref _isTitleFilterSelected, value))
                {
                    RefreshFilterInfo();

                    // NoFilter is stored while the filter is off. Turning it back on restores
                    // Include or Exclude from the current TitleFilterType.
                    if (!IsTitleFilterSelected)
                    {
                        ProgramSettings.TitleFilterType = FilterType.NoFilter;
                    }
                    else
                    {
                        if (TitleFilterType == 0)
                        {
                            ProgramSettings.TitleFilterType = FilterType.Include;
                        }
                        else
                        {
                            ProgramSettings.TitleFilterType = FilterType.Exclude;
                        }
                    }

                    ProgramSettings.Save();
                }
            }
        }

        /// <summary>
        /// Gets the number of selected calendars.
        /// </summary>
        public int NumberOfSelectedCalendars
        {
            get { return _numberOfSelectedCalendars; }
            set
            {
                if (_numberOfSelectedCalendars != value)
                {
                    _numberOfSelectedCalendars = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the preset name.
        /// </summary>
        public string PresetName
        {
            get { return _presetName; }
            set
            {
                if (_presetName != value)
                {
                    _presetName = value;
                    RaisePropertyChanged();

                    // Typing a name that matches an existing preset, ignoring case, selects that
                    // preset and immediately applies its checks and filters. Any other name clears
                    // SelectedPreset without changing the current state.
                    SelectedPreset = Presets.FirstOrDefault(x => x.Name.Equals(_presetName, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// Gets information about restrictions.
        /// </summary>
        public string RestrictionInfo
        {
            get { return _restrictionInfo; }
            set
            {
                if (_restrictionInfo != value)
                {
                    _restrictionInfo = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected preset.
        /// </summary>
        public PresetData SelectedPreset
        {
            get
            {
                return _selectedPreset;
            }
            set
            {
                // Reference comparison, so choosing the same instance again does not re-apply it.
                // Setting null only clears the selection and leaves checks and filters as they
                // are.
                if (_selectedPreset != value)
                {
                    _selectedPreset = value;
                    RaisePropertyChanged();

                    if (_selectedPreset != null)
                    {
                        foreach (var calendarType in CalendarDataSourceTypes)
                        {
                            foreach (var calendar in calendarType.Calendars)
                            {
                                // Calendars whose IDs are not in the preset are unchecked. Preset
                                // IDs with no matching calendar are ignored.
                                calendar.IsChecked = _selectedPreset.CalendarIds.Contains(calendar.Id);
                            }
                        }

                        // Clear and AddRange each raise CollectionChanged, and the handler
                        // rewrites and saves ProgramSettings.FilterCategories each time.
                        FilterCategories.Clear();
                        FilterCategories.AddRange(_selectedPreset.FilterCategories.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim()).Distinct());

                        FilterTitles.Clear();
                        FilterTitles.AddRange(_selectedPreset.FilterTitles.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim()).Distinct());

                        // Assigned in this order. If a preset stored both flags as true, the
                        // second assignment clears all-day, and timed filtering wins.
                        FilterAllDayItems = _selectedPreset.FilterAllDayItems;
                        FilterTimedItems = _selectedPreset.FilterTimedItems;

                        // Include or Exclude is taken from the preset when its filter is on, and
                        // the current CategoryFilterType and TitleFilterType are kept otherwise.
                        // When the on/off state already matches, the selection setter does
                        // nothing at all.
                        if (_selectedPreset.CategoryFilterType != FilterType.NoFilter)
                        {
                            CategoryFilterType = _selectedPreset.CategoryFilterType == FilterType.Exclude ? 1 : 0;
                        }

                        if (_selectedPreset.TitleFilterType != FilterType.NoFilter)
                        {
                            TitleFilterType = _selectedPreset.TitleFilterType == FilterType.Exclude ? 1 : 0;
                        }

                        IsCategoryFilterSelected = _selectedPreset.CategoryFilterType != FilterType.NoFilter;
                        IsTitleFilterSelected = _selectedPreset.TitleFilterType != FilterType.NoFilter;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets information about selected calendars.
        /// </summary>
        public string SelectionInfo
        {
            get
            {
                return _selectionInfo;
            }
            set
            {
                if (_selectionInfo != value)
                {
                    _selectionInfo = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets an observable collection of the available presets.
        /// </summary>
        public ObservableCollection<PresetData> Presets { get; } = new ObservableCollection<PresetData>();

        /// <summary>
        /// Gets or sets the title filter search text.
        /// </summary>
        public string TitleFilterSearchText
        {
            get { return _titleFilterSearchText; }
            set
            {
                if (Set(ref _titleFilterSearchText, value))
                {
                    // Same commit-on-separator rule as CategoryFilterSearchText. On success,
                    // ProcessTitleFilterInput clears the box and re-enters this setter once.
                    if (TitleFilterSearchText.EndsWith(";") || TitleFilterSearchText.EndsWith("\n") || TitleFilterSearchText.EndsWith("\r"))
                    {
                        string text = TitleFilterSearchText.Substring(0, TitleFilterSearchText.Length - 1).Trim();
                        ProcessTitleFilterInput(text);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the title filter type (0 = include, 1 = exclude).
        /// </summary>
        public int TitleFilterType
        {
            get {
                return _titleFilterType;
            }
            set
            {
                if (Set(ref _titleFilterType, value))
                {
                    // 0 maps to Include and any other value maps to Exclude. It is saved whether
                    // or not the title filter is selected.
                    ProgramSettings.TitleFilterType = _titleFilterType == 0 ? FilterType.Include : FilterType.Exclude;
                    ProgramSettings.Save();
                }
            }
        }

        /// <summary>
        /// Gets a list of selected calendars.
        /// </summary>
        private List<CalendarDataSourceViewModel> SelectedCalendars
        {
            get
            {
                var list = new List<CalendarDataSourceViewModel>();
                foreach (var calendarType in CalendarDataSourceTypes)
                {
                    // Built fresh on each read, in type order, so callers get a snapshot.
                    list.AddRange(calendarType.SelectedCalendars);
                }

                return list;
            }
        }

        #endregion

        #region Save Calendars Static Method

        /// <summary>
        /// Saves calendar data.
        /// </summary>
        /// <param name="calendarData">The calendar data.</param>
        /// <param name="calendars">The calendars.</param>
        public static void SaveCalendars(Calendars calendarData, ICalendarCollection calendars)
        {
            // Every failure is reported in a message box and swallowed. Callers, including the
            // event handlers that save after each change, cannot tell whether the file was
            // written.
            try
            {
                //
                // Create the data path if it doesn't already exist.
                //

                if (!Directory.Exists(FileUtils.LocalDataPath))
                {
                    Directory.CreateDirectory(FileUtils.LocalDataPath);
                }

                //
                // Convert calendars to calendar data objects.
                //

                calendarData.Data.Clear();

                var calendarIds = new List<string>();

                foreach (var calendar in calendars)
                {
                    // Duplicates are removed by CalendarId, and the first occurrence in collection
                    // order wins. Two entries sharing an ID save as one.
                    if (!calendarIds.Contains(calendar.CalendarId))
                    {
                        // Data was cleared before this loop. If a conversion throws partway
                        // through, calendarData keeps only the calendars converted so far and no
                        // file is written.
                        calendarData.Data.Add(DataUtils.ConvertToCalendarData(calendar));
                        calendarIds.Add(calendar.CalendarId);
                    }
                }

                //
                // Save the serialized calendar data.
                //

                using (var file = new StreamWriter(FileUtils.CalendarsDataFile, false))
                {
                    // The writer was opened with append set to false, so the file is already
                    // truncated when Serialize runs. An exception during serialization leaves an
                    // empty or partial file and only shows the warning below. protobuf-net writes
                    // straight to BaseStream, so the StreamWriter's own text buffer holds nothing.
                    Serializer.Serialize(file.BaseStream, calendarData);
                    file.Flush();
                    file.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while attempting to save the list of calendar data sources:\n" + ex.Message,
                    "PrintableCal - Error Saving Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion

        #region Public Methods/Event Handlers

        /// <summary>
        /// Cleans up resources before this class is destroyed.
        /// </summary>
        public override void Cleanup()
        {
            // Stop listening for changes to the calendar collection.
            _calendars.CalendarRemoved -= Calendars_CalendarRemoved;
            // Must be called when the view is discarded. Otherwise the calendar collection and the
            // license validator keep this instance alive.
            _calendars.CalendarAdded -= Calendars_CalendarAdded;
            _calendars.CalendarUpdated -= Calendars_CalendarUpdated;

            // Stop listening for changes to the license type.
            LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;
        }

        /// <summary>
        /// Finalizes category filter input.
        /// </summary>
        public void FinalizeCategoryFilterInput()
        {
            // Unlike the separator path, the box is cleared here even when the text is a duplicate
            // or only whitespace. Whitespace passes IsNullOrEmpty, trims to "", and is then
            // rejected by ProcessCategoryFilterInput.
            if (!String.IsNullOrEmpty(CategoryFilterSearchText))
            {
                ProcessCategoryFilterInput(CategoryFilterSearchText.Trim());
                CategoryFilterSearchText = "";
            }
        }

        /// <summary>
        /// Finalizes title filter input.
        /// </summary>
        public void FinalizeTitleFilterInput()
        {
            // Same rule as FinalizeCategoryFilterInput: the box is always cleared, whether or not
            // an entry was added.
            if (!String.IsNullOrEmpty(TitleFilterSearchText))
            {
                ProcessTitleFilterInput(TitleFilterSearchText.Trim());
                TitleFilterSearchText = "";
            }
        }
        /// <summary>
        /// Refreshes the list of calendar data source types.
        /// </summary>
        public void RefreshCalendarTypes()
        {
            // Add new data to the calendar data source selection.
            foreach (var calendar in _calendars)
            {
                // One type entry per SourceName, compared ordinally. The first calendar found for
                // a source is passed to the type's view model.
                if (CalendarDataSourceTypes.All(x => x.Name != calendar.SourceName))
                {
                    var calendarType = new CalendarDataSourceTypeViewModel(calendar.SourceName,
                        calendar.CalendarIcon, calendar.CalendarIconXaml, calendar, _calendars, this);
                    calendarType.PropertyChanged += CalendarType_PropertyChanged;
                    CalendarDataSourceTypes.Add(calendarType);
                }
            }

            // Remove any orphaned calendar type categories.
            foreach (var calendarType in CalendarDataSourceTypes.Where(c => c.Calendars.Count == 0).ToList())
            {
                // The ToList snapshot lets types be removed while iterating. The handler is
                // detached so a removed type no longer triggers saves.
                calendarType.PropertyChanged -= CalendarType_PropertyChanged;
                CalendarDataSourceTypes.Remove(calendarType);
            }
        }

        /// <summary>
        /// Saves calendars.
        /// </summary>
        public void SaveCalendars()
        {
            SaveCalendars(_calendarData, _calendars);
        }

        /// <summary>
        /// Saves options.
        /// </summary>
        public void SaveOptions()
        {
            // Save options for each data source type.
            foreach (var calendarType in AvailableCalendarTypes.Where(x => x.Options?.Count > 0))
            {
                // Find the corresponding CalendarSourceSettings data object.
                CalendarSourceSettings calendarSourceSettings = null;
                // The first entry whose SourceName exactly equals the type name is used.
                foreach (var sourceSetting in ProgramSettings.CalendarSourceSettings)
                {
                    if (sourceSetting.SourceName == calendarType.Name)
                    {
                        calendarSourceSettings = sourceSetting;
                        break;
                    }
                }

                // If not found, create a new one and add it.
                if (calendarSourceSettings == null)
                {
                    calendarSourceSettings = new CalendarSourceSettings
                    {
                        SourceName = calendarType.Name
                    };

                    ProgramSettings.CalendarSourceSettings.Add(calendarSourceSettings);
                }

                // Set ExtendedOptions.
                calendarSourceSettings.ExtendedOptions.Clear();

                // ExtendedOptions was cleared just above, so options a type no longer offers are
                // dropped from the settings. This method never calls ProgramSettings.Save.
                foreach (var option in calendarType.Options)
                {
                    var extendedOption = new ExtendedOption
                    {
                        Label = option.Label,
                        Value = DataUtils.ObjectToByteArray(option.Value)
                    };

                    calendarSourceSettings.ExtendedOptions.Add(extendedOption);
                }

                // Apply the option changes to offline data sources.
                foreach (var calendar in _calendars.Where(x => x.SourceName == calendarType.Name).ToList())
                {
                    foreach (var option in calendarType.Options)
                    {
                        // Only options whose label already exists on the calendar are updated,
                        // matched exactly. Other labels are skipped.
                        var calendarOption = calendar.CalendarOptions.FirstOrDefault(x => x.Label == option.Label);
                        if (calendarOption != null)
                        {
                            calendarOption.Value = option.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the calendar order based on user input.
        /// </summary>
        public void UpdateCalendarOrder()
        {
            // The new global order is type by type, then the calendar order within each type.
            var sources = new List<ICalendarSource>();
            foreach (var calendarType in CalendarDataSourceTypes)
            {
                foreach (var calendar in calendarType.Calendars)
                {
                    sources.Add(calendar.Source);
                }
            }

            // Reordered before saving, so the file reflects the new order.
            _calendars.Reorder(sources);
            SaveCalendars(_calendarData, _calendars);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Responds to a calendar being added to the list.
        /// </summary>
        private void Calendars_CalendarAdded(object source, CalendarEventArgs args)
        {
            // A calendar from a new source creates its type entry. For an existing type, Refresh
            // runs only when the calendar is not listed there yet.
            var calendarType = CalendarDataSourceTypes.FirstOrDefault(c => c.Name == args.Calendar.SourceName);
            if (calendarType == null)
            {
                calendarType = new CalendarDataSourceTypeViewModel(args.Calendar.SourceName,
                    args.Calendar.CalendarIcon, args.Calendar.CalendarIconXaml, args.Calendar, _calendars, this);
                calendarType.PropertyChanged += CalendarType_PropertyChanged;
                CalendarDataSourceTypes.Add(calendarType);
            }
            else
            {
                if (calendarType.Calendars.All(c => c.Id != args.Calendar.CalendarId))
                {
                    calendarType.Refresh();
                }
            }

            RefreshSelectionInfo();

            // Every addition rewrites the whole calendars file.
            SaveCalendars(_calendarData, _calendars);
        }

        /// <summary>
        /// Responds to a calendar being removed from the list.
        /// </summary>
        private void Calendars_CalendarRemoved(object source, CalendarEventArgs args)
        {
            RefreshCalendarTypes();
            RefreshSelectionInfo();

            SaveCalendars(_calendarData, _calendars);
        }

        /// <summary>
        /// Responds to a calendar being updated in the list.
        /// </summary>
        private void Calendars_CalendarUpdated(object source, CalendarEventArgs args)
        {
            // All types are refreshed, whichever calendar changed. Nothing is saved here.
            foreach (var calendarType in CalendarDataSourceTypes)
            {
                calendarType.Refresh();
            }
        }

        /// <summary>
        /// Responds to a property value change in a calendar type list.
        /// </summary>
        private void CalendarType_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The string must match the property name raised by CalendarDataSourceTypeViewModel.
            // Every selection change rewrites the calendars file.
            if (e.PropertyName == "NumberOfSelectedCalendars")
            {
                RefreshSelectionInfo();
                SaveCalendars(_calendarData, _calendars);
            }
        }

        /// <summary>
        /// Responds to changes in the filter categories.
        /// </summary>
        private void FilterCategories_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshFilterInfo();
            // Stored as "; "-joined text, and loading splits on ";" and trims. A list ["Work",
            // "Home"] saves as "Work; Home" and reloads unchanged. A single pasted entry "a;b",
            // added through FinalizeCategoryFilterInput, reloads as two entries, "a" and "b".
            ProgramSettings.FilterCategories = String.Join("; ", FilterCategories);
            ProgramSettings.Save();
        }

        /// <summary>
        /// Responds to changes in the filter titles.
        /// </summary>
        private void FilterTitles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshFilterInfo();
            // Same "; " format as the category list, so an entry containing ';' comes back split
            // into several entries on the next load or preset apply.
            ProgramSettings.FilterTitles = String.Join("; ", FilterTitles);
            ProgramSettings.Save();
        }

        /// <summary>
        /// Responds to a change in the license type.
        /// </summary>
        private void Instance_LicenseTypeChanged(object sender, EventArgs e)
        {
            try
            {
                // Errors are shown to the user instead of propagating back into the license
                // validator.
                RefreshSelectionInfo();
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Processes category filter input.
        /// </summary>
        /// <param name="text">The text to process.</param>
        private void ProcessCategoryFilterInput(string text)
        {
            // Duplicates are checked case-insensitively under the current culture, so "work" is
            // rejected when "Work" exists. The search box is cleared only when the entry is
            // actually added.
            if (!String.IsNullOrWhiteSpace(text) && !FilterCategories.Contains(text, StringComparer.CurrentCultureIgnoreCase))
            {
                FilterCategories.Add(text);
                CategoryFilterSearchText = "";
            }
        }

        /// <summary>
        /// Processes title filter input.
        /// </summary>
        /// <param name="text">The text to process.</param>
        private void ProcessTitleFilterInput(string text)
        {
            // Same duplicate and blank rules as the category filter, with the same
            // culture-sensitive, case-insensitive comparison.
            if (!String.IsNullOrWhiteSpace(text) && !FilterTitles.Contains(text, StringComparer.CurrentCultureIgnoreCase))
            {
                FilterTitles.Add(text);
                TitleFilterSearchText = "";
            }
        }

        /// <summary>
        /// Refreshes filter info.
        /// </summary>
        private void RefreshFilterInfo()
        {
            // A category or title filter counts only when it is both selected and non-empty. A
            // selected filter with no entries reports "Filter: None".
            if ((!IsCategoryFilterSelected || FilterCategories.Count == 0)
                && (!IsTitleFilterSelected || FilterTitles.Count == 0)
                && !FilterAllDayItems && !FilterTimedItems)
            {
                FilterInfo = "Filter: None";
                IsFiltered = false;
            }
            else
            {
                // Two categories, one title phrase and all-day filtering give "Filtering 2
                // categories and 1 title word/phrase and all-day items". All-day is tested first,
                // so it is the one described if both flags were set.
                var sb = new StringBuilder("Filtering ");

                if (IsCategoryFilterSelected && FilterCategories.Count > 0)
                {
                    if (FilterCategories.Count > 1)
                    {
                        sb.Append($"{FilterCategories.Count} categories");
                    }
                    else
                    {
                        sb.Append($"1 category");
                    }

                    if (FilterAllDayItems || FilterTimedItems || (IsTitleFilterSelected && FilterTitles.Count > 0))
                    {
                        sb.Append(" and ");
                    }
                }

                if (IsTitleFilterSelected && FilterTitles.Count > 0)
                {
                    if (FilterTitles.Count > 1)
                    {
                        sb.Append($"{FilterTitles.Count} title words/phrases");
                    }
                    else
                    {
                        sb.Append($"1 title word/phrase");
                    }

                    if (FilterAllDayItems || FilterTimedItems)
                    {
                        sb.Append(" and ");
                    }
                }

                if (FilterAllDayItems)
                {
                    sb.Append("all-day items");
                }
                else if (FilterTimedItems)
                {
                    sb.Append("timed items");
                }

                FilterInfo = sb.ToString();
                IsFiltered = true;
            }
        }

        /// <summary>
        /// Refreshes selection info.
        /// </summary>
        private void RefreshSelectionInfo()
        {
            // Get the number of available categories and calendars.
            var calendarCount = _calendars.Count;
            var calendarSelectedCount = SelectedCalendars.Count;

            // Emptiness depends on all defined calendars, not on the selection.
            IsEmpty = calendarCount == 0;

            // Enable or disable the restriction indicator.
            int maxDataSources = LicenseValidator.Instance.MaxDataSources;
            // The restriction applies only when the selection exceeds MaxDataSources. With a
            // maximum of 3, 5 selected shows "more than 3", and 7 selected shows the unlimited
            // wording, because anything above 6 gets it.
            if (calendarSelectedCount > maxDataSources)
            {
                if (maxDataSources == 0)
                {
                    RestrictionInfo = "Please upgrade to include calendar data sources in the output.";
                }
                else if (maxDataSources == 1)
                {
                    RestrictionInfo = "Please upgrade to include more than 1 calendar data source in the output.";
                }
                else
                {
                    if (calendarSelectedCount > 6)
                    {
                        RestrictionInfo = "Please upgrade to include an unlimited number of calendar data sources in the output.";
                    }
                    else
                    {
                        RestrictionInfo = $"Please upgrade to include more than {maxDataSources} calendar data sources in the output.";
                    }
                }

                IsRestricted = true;
            }
            else
            {
                IsRestricted = false;
                RestrictionInfo = "";
            }

            //
            // Calculate selection info.
            //

            if (IsEmpty)
            {
                SelectionInfo = NoCalendarsDefined;
            }
            else
            {
                SelectionInfo = calendarSelectedCount == 0 ? NoCalendarsSelected : $"{calendarSelectedCount} of {calendarCount} calendar data sources selected.";
            }

            // The save-preset command's CanExecute depends on this count.
            NumberOfSelectedCalendars = calendarSelectedCount;
            // True when no calendars exist, because 0 equals 0. This only reports state and never
            // checks or unchecks calendars.
            AreAllCalendarsSelected = calendarCount == calendarSelectedCount;
        }

        #endregion
    }
}
