/*
 * Backs the screen for choosing calendar data sources. It lists the source types that can be
 * connected and groups the connected calendars by source name. It tracks which calendars are
 * checked and shows selection, licence and filter summaries. It also saves and applies named
 * presets of checked calendar ids. Events from the shared calendar collection rebuild the
 * grouping, refresh the summaries and rewrite the calendars data file. Several handlers call the
 * static SaveCalendars, so a checkbox change is written to disk straight away. Filter settings and
 * presets are written through to ProgramSettings. Cleanup must run to detach the collection and
 * licence event handlers this instance attaches in its constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using ProtoBuf;
using UI.Wpf.View.Windows;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Extensions = Pribedex.PrintableCal.Data.Utilities.Extensions;

namespace UI.Wpf.ViewModel
{
   public class CalendarDataSourcesViewModel : BaseViewModel
   {
      /// <summary>
      /// Pairs a source type's display name and icons with its source instance. CompareTo orders by
      /// ordinal name; a null or non-matching argument compares against a null name, so any
      /// non-null Name sorts after it.
      /// </summary>
      private class CalendarSourceInfo : IComparable
      {
         public Image          IconRaster { get; }
         public string         IconXaml   { get; }
         public string         Name       { get; }
         public ICalendarSource Source     { get; }

         public CalendarSourceInfo(string name, Image iconRaster, string iconXaml, ICalendarSource source)
         {
            Name       = name;
            IconRaster = iconRaster;
            IconXaml   = iconXaml;
            Source     = source;
         }

         public int CompareTo(object obj)
         {
            return string.Compare(Name, (obj as CalendarSourceInfo)?.Name, StringComparison.Ordinal);
         }
      }

      /// <summary>
      /// Shown in SelectionInfo while no calendars exist; it is also the initial value of
      /// _selectionInfo, which matches _isEmpty starting true.
      /// </summary>
      private const string NoCalendarsDefined  = "Click the \"Add Calendar\" button to connect PrintableCal to calendar data sources.";
      private const string NoCalendarsSelected = "Use the checkboxes to select calendar data sources to be included in the output.";

      private readonly Calendars                         _calendarData;
      private readonly ICalendarCollection               _calendars;
      private          bool                              _areAllCalendarsSelected;
      private          ICommand                          _backCommand;
      private          ICommand                          _deletePresetCommand;
      private          ICommand                          _doneCommand;
      private          bool                              _filterAllDayItems;
      private          string                            _filterCategories = "";
      private          string                            _filterInfo       = "Filter: None";
      private          bool                              _filterTimedItems;
      private          bool                              _isEmpty = true;
      private          bool                              _isFiltered;
      private          bool                              _isFilterExpanded;
      private          bool                              _isRestricted;
      /// <summary>
      /// True only while the SelectedPreset setter is re-checking calendars, so
      /// RefreshSelectionInfo does not mark the preset being applied as dirty.
      /// </summary>
      private          bool                              _isSelectingPreset;
      private          int                               _numberOfSelectedCalendars;
      private          string                     _presetName;
      private          PurchaseViewModel          _purchaseViewModel;
      private          string                     _restrictionInfo;
      private          ICommand                   _savePresetCommand;
      private          ICommand                   _selectAllCalendarsCommand;
      private          PresetViewModel            _selectedPreset;
      private          string                     _selectionInfo = NoCalendarsDefined;
      private          ICommand                   _selectNoCalendarsCommand;
      private          ICommand                   _showCustomDataSourceWindowCommand;
      private          ICommand                   _upgradeCommand;

      /// <summary>
      /// One entry per plugged-in source type, whether or not any calendar of that type is
      /// connected; SaveOptions reads the options from these entries.
      /// </summary>
      public ObservableCollection<CalendarDataSourceTypeViewModel> AvailableCalendarTypes { get; } =
         new ObservableCollection<CalendarDataSourceTypeViewModel>();

      /// <summary>
      /// Only the source types that report they can import categories; each entry is a separate
      /// view model from the one in AvailableCalendarTypes.
      /// </summary>
      public ObservableCollection<CalendarDataSourceTypeViewModel> AvailableCalendarTypesWithCategories { get; } =
         new ObservableCollection<CalendarDataSourceTypeViewModel>();

      /// <summary>
      /// One entry per distinct SourceName among the connected calendars, kept in step by
      /// RefreshCalendarTypes and the collection event handlers.
      /// </summary>
      public  ObservableCollection<CalendarDataSourceTypeViewModel> CalendarDataSourceTypes { get; } = new ObservableCollection<CalendarDataSourceTypeViewModel>();
      public  ObservableCollection<PresetViewModel>                 Presets                { get; } = new ObservableCollection<PresetViewModel>();

      /// <summary>
      /// The order of steps matters: presets are loaded before RefreshCalendarTypes and
      /// RefreshSelectionInfo, and the filter properties are loaded before IsFilterExpanded is
      /// derived from them.
      /// </summary>
      public CalendarDataSourcesViewModel(IEnumerable<Lazy<ICalendarSource, ICalendarSourceType>> sourceTypes, ICalendarCollection calendars, Calendars calendarData, CategoriesViewModel categories)
      {
         _calendars                  =  calendars;
         _calendars.CalendarRemoved  += Calendars_CalendarRemoved;
         _calendars.CalendarAdded    += Calendars_CalendarAdded;
         _calendars.CalendarUpdated  += Calendars_CalendarUpdated;
         _calendarData               =  calendarData;

         List<CalendarSourceInfo> calendarTypes = new List<CalendarSourceInfo>();
         // Types are sorted by source name before any view model is built. Reading
         // sourceType.Value creates each lazy source instance here.
         foreach (Lazy<ICalendarSource, ICalendarSourceType> sourceType in sourceTypes.OrderBy(x => x.Metadata.SourceName))
         {
            calendarTypes.Add(new CalendarSourceInfo(sourceType.Metadata.SourceName, sourceType.Value.CalendarIcon, sourceType.Value.CalendarIconXaml, sourceType.Value));
         }

         foreach (CalendarSourceInfo info in calendarTypes)
         {
            AvailableCalendarTypes.Add(new CalendarDataSourceTypeViewModel(info.Name, info.IconRaster, info.IconXaml, info.Source, calendars, this));
         }

         foreach (CalendarSourceInfo info in calendarTypes.Where(x => x.Source.IsAbleToImportCategories))
         {
            AvailableCalendarTypesWithCategories.Add(new CalendarDataSourceTypeViewModel(info.Name, info.IconRaster, info.IconXaml, info.Source, calendars, this));
         }

         // These go through the property setters. A stored value that differs from the field
         // default is written back to ProgramSettings and recomputes FilterInfo. When both stored
         // filter flags are true, the mutual-exclusion rule in the setters clears
         // FilterTimedItems.
         FilterCategories    = ProgramSettings.FilterCategories;
         FilterAllDayItems   = ProgramSettings.FilterAllDayItems;
         FilterTimedItems    = ProgramSettings.FilterTimedItems;
         Categories          = categories;

         LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;

         foreach (PresetData preset in ProgramSettings.Presets)
         {
            Presets.Add(new PresetViewModel(preset));
         }

         RefreshCalendarTypes();
         RefreshSelectionInfo();

         // The filter panel starts open whenever any filter is active, e.g. categories "Work" with
         // both flags false still opens it.
         IsFilterExpanded = !string.IsNullOrWhiteSpace(FilterCategories) || FilterAllDayItems || FilterTimedItems;
      }

      public event EventHandler BackCommanded;
      public event EventHandler DoneCommanded;

      public bool AreAllCalendarsSelected
      {
         get => _areAllCalendarsSelected;
         set
         {
            if (_areAllCalendarsSelected != value)
            {
               _areAllCalendarsSelected = value;
               RaisePropertyChanged();
            }
         }
      }

      public ICommand BackCommand => _backCommand ?? (_backCommand = new RelayCommand(() => { BackCommanded?.Invoke(this, null); }));

      public CategoriesViewModel Categories { get; }

      /// <summary>
      /// Enabled only when a name is typed and matches an existing preset. Confirming removes it
      /// from settings and the list, then clears the selection and the name; the calendar
      /// checkboxes keep their state.
      /// </summary>
      public ICommand DeletePresetCommand => _deletePresetCommand ?? (_deletePresetCommand = new RelayCommand(() =>
      {
         try
         {
            if (MessageBox.Show("Are you sure you want to delete the preset named '" + SelectedPreset.Name + "'?", "Delete Preset?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
               PresetData preset = SelectedPreset.Data;
               // The settings entry is removed and saved only if this exact PresetData is still in
               // ProgramSettings.Presets; the view model is removed from the list either way.
               if (preset != null && ProgramSettings.Presets.Contains(preset))
               {
                  ProgramSettings.Presets.Remove(preset);
                  Extensions.Save(ProgramSettings);
               }

               Presets.Remove(SelectedPreset);
               SelectedPreset = null;
               PresetName     = "";
            }
         }
         catch (Exception ex)
         {
            FormError.ShowError(ex);
         }
      }, () => !string.IsNullOrWhiteSpace(PresetName) && SelectedPreset != null));

      public ICommand DoneCommand => _doneCommand ?? (_doneCommand = new RelayCommand(() => { DoneCommanded?.Invoke(this, null); }));

      /// <summary>
      /// All-day and timed filters exclude each other: turning this on while FilterTimedItems is on
      /// turns that one off. The nested setter sees the pair no longer both true, so the calls stop
      /// there.
      /// </summary>
      public bool FilterAllDayItems
      {
         get => _filterAllDayItems;
         set
         {
            if (_filterAllDayItems != value)
            {
               _filterAllDayItems                  = value;
               ProgramSettings.FilterAllDayItems   = _filterAllDayItems;
               RaisePropertyChanged();
               if (_filterAllDayItems && _filterTimedItems) FilterTimedItems = false;
               RefreshFilterInfo();
            }
         }
      }

      public string FilterCategories
      {
         get => _filterCategories;
         set
         {
            if (_filterCategories != value)
            {
               _filterCategories               = value;
               ProgramSettings.FilterCategories = value;
               RaisePropertyChanged();
               RefreshFilterInfo();
            }
         }
      }

      public string FilterInfo
      {
         get => _filterInfo;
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
      /// Mirrors FilterAllDayItems. Turning this on clears the all-day flag, and RefreshFilterInfo
      /// runs once for each setter involved.
      /// </summary>
      public bool FilterTimedItems
      {
         get => _filterTimedItems;
         set
         {
            if (_filterTimedItems != value)
            {
               _filterTimedItems                  = value;
               ProgramSettings.FilterTimedItems   = _filterTimedItems;
               RaisePropertyChanged();
               if (_filterAllDayItems && _filterTimedItems) FilterAllDayItems = false;
               RefreshFilterInfo();
            }
         }
      }

      public bool IsEmpty
      {
         get => _isEmpty;
         set
         {
            if (_isEmpty != value)
            {
               _isEmpty = value;
               RaisePropertyChanged();
            }
         }
      }

      public bool IsFiltered
      {
         get => _isFiltered;
         set
         {
            if (_isFiltered != value)
            {
               _isFiltered = value;
               RaisePropertyChanged();
            }
         }
      }

      public bool IsFilterExpanded
      {
         get => _isFilterExpanded;
         set
         {
            if (_isFilterExpanded != value)
            {
               _isFilterExpanded = value;
               RaisePropertyChanged();
            }
         }
      }

      public bool IsRestricted
      {
         get => _isRestricted;
         set
         {
            if (_isRestricted != value)
            {
               _isRestricted = value;
               RaisePropertyChanged();
            }
         }
      }

      public int NumberOfSelectedCalendars
      {
         get => _numberOfSelectedCalendars;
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
      /// Typing a name selects the preset with the same name ignoring case, or clears the selection
      /// if none matches. Selecting a match re-checks the calendars to that preset's ids.
      /// </summary>
      public string PresetName
      {
         get => _presetName;
         set
         {
            if (_presetName != value)
            {
               _presetName = value;
               RaisePropertyChanged();
               SelectedPreset = Presets.FirstOrDefault(x => x.Name.Equals(_presetName, StringComparison.OrdinalIgnoreCase));
            }
         }
      }

      public string RestrictionInfo
      {
         get => _restrictionInfo;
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
      /// Saving replaces any preset with the same name, ignoring case, in both settings and the
      /// list. It stores the ids of the currently checked calendars and then selects the new
      /// preset. Enabled only when a name is typed, at least one calendar is checked, and either no
      /// preset is selected or the selected one is dirty.
      /// </summary>
      public ICommand SavePresetCommand => _savePresetCommand ?? (_savePresetCommand = new RelayCommand(() =>
      {
         try
         {
            PresetData existing = ProgramSettings.Presets.FirstOrDefault(x => x.Name.Equals(PresetName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
               ProgramSettings.Presets.Remove(existing);

            PresetData preset = new PresetData {Name = PresetName};
            preset.CalendarIds.AddRange(SelectedCalendars.Select(x => x.Id));

            ProgramSettings.Presets.Add(preset);
            Extensions.Save(ProgramSettings);

            PresetViewModel old = Presets.FirstOrDefault(x => x.Name.Equals(PresetName, StringComparison.OrdinalIgnoreCase));
            if (old != null)
               Presets.Remove(old);

            PresetViewModel presetVM = new PresetViewModel(preset);
            Presets.Add(presetVM);
            // Selecting the fresh preset re-applies its ids to the checkboxes. Because the new
            // view model was just built, this is the one that is current.
            SelectedPreset = presetVM;
         }
         catch (Exception ex)
         {
            FormError.ShowError(ex);
         }
      }, () => !string.IsNullOrWhiteSpace(PresetName) && NumberOfSelectedCalendars > 0 && (SelectedPreset == null || SelectedPreset.IsDirty)));

      /// <summary>
      /// Each checkbox change may trigger the type's property-change path, so SelectionInfo and the
      /// saved file are updated as a side effect.
      /// </summary>
      public ICommand SelectAllCalendarsCommand => _selectAllCalendarsCommand ?? (_selectAllCalendarsCommand = new RelayCommand(() =>
      {
         try
         {
            foreach (CalendarDataSourceTypeViewModel type in CalendarDataSourceTypes)
            {
               foreach (CalendarDataSourceViewModel calendar in type.Calendars)
               {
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
      /// Setting a non-null preset checks exactly the calendars whose Id is in its CalendarIds and
      /// unchecks the rest; setting null leaves the checkboxes untouched. The finally block resets
      /// _isSelectingPreset even if applying a checkbox throws.
      /// </summary>
      public PresetViewModel SelectedPreset
      {
         get => _selectedPreset;
         set
         {
            if (_selectedPreset != value)
            {
               try
               {
                  _isSelectingPreset = true;
                  _selectedPreset    = value;
                  RaisePropertyChanged();

                  if (_selectedPreset != null)
                  {
                     foreach (CalendarDataSourceTypeViewModel type in CalendarDataSourceTypes)
                     {
                        foreach (CalendarDataSourceViewModel source in type.Calendars)
                        {
                           source.IsChecked = _selectedPreset.Data.CalendarIds.Contains(source.Id);
                        }
                     }
                  }
               }
               finally
               {
                  _isSelectingPreset = false;
               }
            }
         }
      }

      public string SelectionInfo
      {
         get => _selectionInfo;
         set
         {
            if (_selectionInfo != value)
            {
               _selectionInfo = value;
               RaisePropertyChanged();
            }
         }
      }

      public ICommand SelectNoCalendarsCommand => _selectNoCalendarsCommand ?? (_selectNoCalendarsCommand = new RelayCommand(() =>
      {
         try
         {
            foreach (CalendarDataSourceTypeViewModel type in CalendarDataSourceTypes)
            {
               foreach (CalendarDataSourceViewModel calendar in type.Calendars)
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

      public ICommand ShowCustomDataSourceWindowCommand => _showCustomDataSourceWindowCommand ?? (_showCustomDataSourceWindowCommand = new RelayCommand(() =>
      {
         try
         {
            var window = new CustomDataSourceWindow();
            window.Show();
         }
         catch (Exception ex)
         {
            FormError.ShowError(ex);
         }
      }));

      /// <summary>
      /// The lambda is async. Exceptions after the await are still caught by the try inside it and
      /// shown through FormError.
      /// </summary>
      public ICommand UpgradeCommand => _upgradeCommand ?? (_upgradeCommand = new RelayCommand(async () =>
      {
         try
         {
            // An affiliate build with no licence opens the licence web page instead of the in-app
            // purchase window.
            if (Pribedex.PrintableCal.Data.Licensing.Licensing.IsAffiliate && LicenseValidator.Instance.LicenseType == LicenseType.None)
            {
               string url = "https://www.product-site.example/License";
               ProcessUtils.OpenWebPage(url);
            }
            else
            {
               // The purchase view model is created once and reused on later clicks. The window is
               // shown modally only if its initialisation reports success.
               if (_purchaseViewModel == null) _purchaseViewModel = new PurchaseViewModel();
               if (await _purchaseViewModel.InitializeAsync())
               {
                  PurchaseWindow purchaseWindow = new PurchaseWindow(_purchaseViewModel);
                  purchaseWindow.ShowDialog();
               }
            }
         }
         catch (Exception ex)
         {
            FormError.ShowError(ex);
         }
      }));

      /// <summary>
      /// Builds a new list on every read by concatenating each type's selected calendars in
      /// CalendarDataSourceTypes order.
      /// </summary>
      private List<CalendarDataSourceViewModel> SelectedCalendars
      {
         get
         {
            List<CalendarDataSourceViewModel> list = new List<CalendarDataSourceViewModel>();
            foreach (CalendarDataSourceTypeViewModel type in CalendarDataSourceTypes)
            {
               list.AddRange(type.SelectedCalendars);
            }

            return list;
         }
      }

      /// <summary>
      /// Rebuilds calendarData from the live collection and overwrites the calendars data file.
      /// Errors are shown in a message box and not rethrown, so callers carry on after a failed
      /// save.
      /// </summary>
      public static void SaveCalendars(Calendars calendarData, ICalendarCollection calendars)
      {
         try
         {
            if (!Directory.Exists(FileUtils.LocalDataPath)) Directory.CreateDirectory(FileUtils.LocalDataPath);

            // Data is cleared and refilled before the file is opened, so calendarData reflects the
            // live collection even when the write then fails.
            calendarData.Data.Clear();

            List<string> ids = new List<string>();
            foreach (ICalendarSource calendar in calendars)
            {
               // Only the first calendar with a given CalendarId is kept, e.g. ids A, B, A store A
               // and B.
               if (ids.Contains(calendar.CalendarId)) continue;
               calendarData.Data.Add(DataUtils.ConvertToCalendarData(calendar));
               ids.Add(calendar.CalendarId);
            }

            // The file is opened with append set to false, so each save replaces the previous
            // contents with the serialized calendarData.
            using (StreamWriter writer = new StreamWriter(FileUtils.CalendarsDataFile, false))
            {
               Serializer.Serialize(writer.BaseStream, calendarData);
               writer.Flush();
               writer.Close();
            }
         }
         catch (Exception ex)
         {
            MessageBox.Show("An error occurred while attempting to save the list of calendar data sources:\n" + ex.Message, "PrintableCal - Error Saving Data", MessageBoxButton.OK, MessageBoxImage.Exclamation);
         }
      }

      /// <summary>
      /// Detaches the handlers attached in the constructor, so the shared collection and the
      /// licence validator stop calling into this instance.
      /// </summary>
      public override void Cleanup()
      {
         _calendars.CalendarRemoved                   -= Calendars_CalendarRemoved;
         _calendars.CalendarAdded                     -= Calendars_CalendarAdded;
         _calendars.CalendarUpdated                   -= Calendars_CalendarUpdated;
         LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;
      }

      /// <summary>
      /// Adds a type view model for each SourceName not yet shown, built from the first calendar
      /// met with that name, and subscribes to its property changes. It then removes types whose
      /// Calendars list is empty and unsubscribes from them.
      /// </summary>
      public void RefreshCalendarTypes()
      {
         foreach (ICalendarSource calendar in _calendars)
         {
            if (CalendarDataSourceTypes.All(x => x.Name != calendar.SourceName))
            {
               CalendarDataSourceTypeViewModel calendarType = new CalendarDataSourceTypeViewModel(calendar.SourceName, calendar.CalendarIcon, calendar.CalendarIconXaml, calendar, _calendars, this);
               calendarType.PropertyChanged += CalendarType_PropertyChanged;
               CalendarDataSourceTypes.Add(calendarType);
            }
         }

         // ToList takes a snapshot, so CalendarDataSourceTypes can be modified while the empty
         // types are being removed.
         foreach (CalendarDataSourceTypeViewModel emptyType in CalendarDataSourceTypes.Where(c => c.Calendars.Count == 0).ToList())
         {
            emptyType.PropertyChanged -= CalendarType_PropertyChanged;
            CalendarDataSourceTypes.Remove(emptyType);
         }
      }

      public void SaveCalendars()
      {
         SaveCalendars(_calendarData, _calendars);
      }

      /// <summary>
      /// For each source type that has options, finds or creates its settings entry by name,
      /// rewrites the stored options, then copies each option value onto every connected calendar
      /// of that type that has an option with the same label.
      /// </summary>
      public void SaveOptions()
      {
         foreach (CalendarDataSourceTypeViewModel calendarType in AvailableCalendarTypes.Where(x => x.Options?.Count > 0))
         {
            CalendarSourceSettings settings = null;
            foreach (CalendarSourceSettings setting in ProgramSettings.CalendarSourceSettings)
            {
               if (setting.SourceName == calendarType.Name)
               {
                  settings = setting;
                  break;
               }
            }

            if (settings == null)
            {
               settings = new CalendarSourceSettings {SourceName = calendarType.Name};
               ProgramSettings.CalendarSourceSettings.Add(settings);
            }

            // wipe out the extended options and replace with active ones
            settings.ExtendedOptions.Clear();
            foreach (CalendarDataSourceTypeOptionViewModelBase option in calendarType.Options)
            {
               // Option values are stored as byte arrays produced by DataUtils.ObjectToByteArray,
               // one entry per option label.
               ExtendedOption extendedOption = new ExtendedOption {Label = option.Label, Value = DataUtils.ObjectToByteArray(option.Value)};
               settings.ExtendedOptions.Add(extendedOption);
            }

            // The matching calendars are copied to a list before their options are changed, so the
            // loop does not enumerate the live collection.
            foreach (ICalendarSource calendarSource in _calendars.Where(x => x.SourceName == calendarType.Name).ToList())
            {
               foreach (CalendarDataSourceTypeOptionViewModelBase option in calendarType.Options)
               {
                  ICalendarSourceOption calendarOption = calendarSource.CalendarOptions.FirstOrDefault(x => x.Label == option.Label);
                  if (calendarOption != null)
                  {
                     calendarOption.Value = option.Value;
                  }
               }
            }
         }
      }

      /// <summary>
      /// The order on screen, type by type and then calendar by calendar within each type, becomes
      /// the collection order and is saved to disk.
      /// </summary>
      public void UpdateCalendarOrder()
      {
         List<ICalendarSource> list = new List<ICalendarSource>();
         foreach (CalendarDataSourceTypeViewModel sourceType in CalendarDataSourceTypes)
         {
            foreach (CalendarDataSourceViewModel calendar in sourceType.Calendars)
            {
               list.Add(calendar.Source);
            }
         }

         _calendars.Reorder(list);
         SaveCalendars(_calendarData, _calendars);
      }

      /// <summary>
      /// Creates the type group if this is the first calendar of its source. Otherwise the group is
      /// refreshed only when it does not already list the calendar's id. Either way the summaries
      /// are recomputed and the file is rewritten.
      /// </summary>
      private void Calendars_CalendarAdded(object source, CalendarEventArgs args)
      {
         CalendarDataSourceTypeViewModel calendarType = CalendarDataSourceTypes.FirstOrDefault(c => c.Name == args.Calendar.SourceName);
         if (calendarType == null)
         {
            calendarType                 =  new CalendarDataSourceTypeViewModel(args.Calendar.SourceName, args.Calendar.CalendarIcon, args.Calendar.CalendarIconXaml, args.Calendar, _calendars, this);
            calendarType.PropertyChanged += CalendarType_PropertyChanged;
            CalendarDataSourceTypes.Add(calendarType);
         }
         else if (calendarType.Calendars.All(c => c.Id != args.Calendar.CalendarId))
         {
            calendarType.Refresh();
         }

         RefreshSelectionInfo();
         SaveCalendars(_calendarData, _calendars);
      }

      /// <summary>
      /// A removal can empty a group, so the full type rebuild runs before the summaries are
      /// recomputed and the file is saved.
      /// </summary>
      private void Calendars_CalendarRemoved(object source, CalendarEventArgs args)
      {
         RefreshCalendarTypes();
         RefreshSelectionInfo();
         SaveCalendars(_calendarData, _calendars);
      }

      /// <summary>
      /// Every group is refreshed because the event is not matched to a group here; nothing is
      /// saved on this path.
      /// </summary>
      private void Calendars_CalendarUpdated(object source, CalendarEventArgs args)
      {
         foreach (CalendarDataSourceTypeViewModel type in CalendarDataSourceTypes)
         {
            type.Refresh();
         }
      }

      /// <summary>
      /// Only a change in a group's selected count matters: it recomputes the summaries and
      /// persists the checked state straight away.
      /// </summary>
      private void CalendarType_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         if (e.PropertyName == nameof(CalendarDataSourceTypeViewModel.NumberOfSelectedCalendars))
         {
            RefreshSelectionInfo();
            SaveCalendars(_calendarData, _calendars);
         }
      }

      private void Instance_LicenseTypeChanged(object sender, EventArgs e)
      {
         try
         {
            RefreshSelectionInfo();
         }
         catch (Exception ex)
         {
            FormError.ShowError(ex);
         }
      }

      /// <summary>
      /// Builds the filter summary. With no categories and neither flag set it shows "Filter:
      /// None". Example: categories "A;B; " with the timed flag give "Filtering 2 categories and
      /// timed items", because blank entries are dropped before counting.
      /// </summary>
      private void RefreshFilterInfo()
      {
         if (string.IsNullOrWhiteSpace(FilterCategories) && !FilterAllDayItems && !FilterTimedItems)
         {
            FilterInfo = "Filter: None";
            IsFiltered = false;
            return;
         }

         StringBuilder sb = new StringBuilder("Filtering ");
         if (!string.IsNullOrWhiteSpace(FilterCategories))
         {
            List<string> categories = FilterCategories.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (categories.Count > 1)
            {
               sb.Append(string.Format("{0} categories", categories.Count));
            }
            else
            {
               sb.Append("1 category");
            }

            if (FilterAllDayItems || FilterTimedItems) sb.Append(" and ");
         }

         if (FilterAllDayItems)
            sb.Append("all-day items");
         else if (FilterTimedItems)
            sb.Append("timed items");

         FilterInfo = sb.ToString();
         IsFiltered = true;
      }

      /// <summary>
      /// Recomputes every summary from the live counts. It compares the number checked with the
      /// licence limit, sets the empty and selection messages, and marks the selected preset dirty
      /// unless that preset is being applied.
      /// </summary>
      private void RefreshSelectionInfo()
      {
         int totalSourceCount  = _calendars.Count;
         int selectedSourceCount = SelectedCalendars.Count;

         IsEmpty = totalSourceCount == 0;

         // Examples: limit 0 with 1 checked asks to upgrade at all. Limit 1 with 2 checked gives
         // the "more than 1" text. Limit 3 with 5 checked gives "more than 3". Limit 3 with 8
         // checked gives the unlimited text, because the count is above 6.
         int maxDataSources = LicenseValidator.Instance.MaxDataSources;
         if (selectedSourceCount > maxDataSources)
         {
            if (maxDataSources == 0)
            {
               RestrictionInfo = "Please upgrade to include calendar data sources in the output.";
            }
            else if (maxDataSources == 1)
            {
               RestrictionInfo = "Please upgrade to include more than 1 calendar data source in the output.";
            }
            else if (selectedSourceCount > 6)
            {
               RestrictionInfo = "Please upgrade to include an unlimited number of calendar data sources in the output.";
            }
            else
            {
               RestrictionInfo = string.Format("Please upgrade to include more than {0} calendar data sources in the output.", maxDataSources);
            }

            IsRestricted = true;
         }
         else
         {
            IsRestricted    = false;
            RestrictionInfo = "";
         }

         if (IsEmpty)
         {
            SelectionInfo = NoCalendarsDefined;
         }
         else
         {
            SelectionInfo = selectedSourceCount == 0 ? NoCalendarsSelected : string.Format("{0} of {1} calendar data sources selected.", selectedSourceCount, totalSourceCount);
         }

         NumberOfSelectedCalendars = selectedSourceCount;
         // Equal counts mean all are selected, so with no calendars at all (0 of 0) this is also
         // true.
         AreAllCalendarsSelected   = totalSourceCount == selectedSourceCount;

         // Any change in selection made outside the SelectedPreset setter makes the current preset
         // dirty, which enables SavePresetCommand to overwrite it.
         if (!_isSelectingPreset && SelectedPreset != null) SelectedPreset.IsDirty = true;
      }
   }
}
