/*
 * Represents one kind of calendar source as a group node that holds the calendars of that kind.
 * The constructor builds an icon from either a raster image or a XAML drawing, restores saved
 * option values into the source's option list, and then calls Refresh. Refresh copies the entries
 * of the shared calendar collection whose source name matches into Calendars and attaches handlers
 * to each one. Those handlers recount checked calendars or ask the owning sources view model to
 * save. The commands add, remove, reorder and import categories by changing the shared collection
 * or the owner's lists, then ask the owner to refresh, reorder or save. The _initialized flag is
 * set only after the first Refresh, so building the node neither expands it nor saves anything.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using MessageBox = System.Windows.MessageBox;

namespace UI.Wpf.ViewModel
{
    public class CalendarDataSourceTypeViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Owner that holds the list of type nodes, the categories and the save logic; every
        /// command and handler here works through it.
        /// </summary>
        private readonly CalendarDataSourcesViewModel _calendarDataSourcesViewModel;
        private readonly ICalendarSource _source;
        private ICommand _addCalendarCommand;
        private ICommand _deleteAllCommand;
        private ICommand _importCategoriesCommand;
        /// <summary>
        /// Stays false until the constructor finishes. Refresh and the change handlers check it, so
        /// the first build neither selects or expands this node nor triggers saves.
        /// </summary>
        private bool _initialized;
        private bool _isExpanded = true;
        private bool _isSelected;
        private ICommand _moveDownCommand;
        private ICommand _moveUpCommand;
        /// <summary>
        /// Cached count of checked calendars, set by Refresh and by Calendar_IsSelectedChanged.
        /// </summary>
        private int _numberOfSelectedCalendars;

        #endregion

        public CalendarDataSourceTypeViewModel(string name, System.Drawing.Image iconRaster, string iconXaml, ICalendarSource source, ICalendarCollection calendars, CalendarDataSourcesViewModel calendarDataSourcesViewModel)
        {
            _source = source;
            _calendarDataSourcesViewModel = calendarDataSourcesViewModel;

            CalendarCollection = calendars;

            Name = name;
            // Path is just the name; each child calendar view model adds a backslash and its own
            // name, so a type "Source" with calendar "Work" gives "Source\Work".
            Path = name;

            // A null or empty XAML string selects the raster image. Otherwise the XAML must load
            // as a DrawingImage, or the cast throws.
            if (string.IsNullOrEmpty(iconXaml))
            {
                var img = new BitmapImage();
                img.BeginInit();

                // The raster is encoded as PNG into memory and rewound to position 0 so the
                // BitmapImage decodes from the first byte.
                var ms = new MemoryStream();
                iconRaster.Save(ms, ImageFormat.Png);
                ms.Seek(0, SeekOrigin.Begin);
                img.StreamSource = ms;

                img.EndInit();

                Icon = img;
            }
            else
            {
                using (var stringReader = new StringReader(iconXaml))
                {
                    using (var xmlReader = XmlReader.Create(stringReader))
                    {
                        Icon = (DrawingImage)XamlReader.Load(xmlReader);
                    }
                }
            }

            // With the null-conditional operator, a null option list compares as false, so sources
            // without options skip both the restore step and the option view models.
            if (source.CalendarOptions?.Count > 0)
            {
                // Saved settings are matched by source name, and each saved extended option by
                // label. Saved labels with no matching option are ignored, and each saved value is
                // deserialized from bytes before it is assigned.
                var settingsForType = ProgramSettings.CalendarSourceSettings.FirstOrDefault(x => x.SourceName == source.SourceName);

                if (settingsForType != null)
                {
                    foreach (var extendedOption in settingsForType.ExtendedOptions)
                    {
                        var option = source.CalendarOptions.FirstOrDefault(x => x.Label == extendedOption.Label);
                        if (option != null)
                        {
                            option.Value = DataUtils.ByteArrayToObject(extendedOption.Value);
                        }
                    }
                }

                // Only checkbox and combo box options get view models; options of any other type
                // are left out of Options.
                foreach (var option in source.CalendarOptions)
                {
                    if (option is CalendarSourceOptionCheckbox)
                    {
                        Options.Add(new CalendarDataSourceTypeOptionCheckboxViewModel(option));
                    }
                    else if (option is CalendarSourceOptionComboBox)
                    {
                        Options.Add(new CalendarDataSourceTypeOptionComboBoxViewModel(option as CalendarSourceOptionComboBox));
                    }
                }
            }

            // Refresh runs while _initialized is still false, so the first build selects the first
            // matching calendar item but leaves this node's own expanded and selected state alone.
            Refresh();

            _initialized = true;
        }

        #region Properties

        public ObservableCollection<CalendarDataSourceViewModel> Calendars { get; } = new ObservableCollection<CalendarDataSourceViewModel>();

        public ICommand AddCalendarCommand
        {
            get
            {
                // Each command is created on first access and cached in its field.
                return _addCalendarCommand ?? (_addCalendarCommand = new RelayCommand(() =>
                {
                    // Only an OK result from the source's add form rebuilds the list; Refresh then
                    // picks up any entry in the shared collection whose source name matches.
                    if (_source.ShowAddCalendarForm(CalendarCollection) == DialogResult.OK)
                    {
                        Refresh();
                    }
                }));
            }
        }

        public ICalendarCollection CalendarCollection { get; }

        public ICommand DeleteAllCommand
        {
            get
            {
                return _deleteAllCommand ?? (_deleteAllCommand = new RelayCommand(() =>
                {
                    if (MessageBox.Show("All " + Name + " calendars will be removed. Are you sure?",
                            "Remove All " + Name + " Calendars", MessageBoxButton.OKCancel, MessageBoxImage.Question) ==
                        MessageBoxResult.OK)
                    {
                        // Each calendar's underlying source is removed from the shared collection
                        // before the view list is cleared, and then the owner refreshes its type
                        // list. The command is disabled while Calendars is empty.
                        foreach (var calendarItem in Calendars)
                            CalendarCollection.Remove(calendarItem.Source);
                        Calendars.Clear();
                        _calendarDataSourcesViewModel.RefreshCalendarTypes();
                    }
                }, () => Calendars.Count > 0));
            }
        }

        public ObservableCollection<CalendarDataSourceTypeOptionViewModelBase> Options { get; } = new ObservableCollection<CalendarDataSourceTypeOptionViewModelBase>();

        public object Icon { get; }

        public ICommand ImportCategoriesCommand
        {
            get
            {
                return _importCategoriesCommand ?? (_importCategoriesCommand = new RelayCommand(async () =>
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the code below needs
                    // because it changes observable collections and shows message boxes. A null
                    // result ends the command with no message and no save.
                    var importedCategories = await _source.ImportCategoriesAsync(CalendarCollection).ConfigureAwait(true);
                    if (importedCategories == null) return;

                    var newCategories = 0;
                    var updatedCategories = 0;
                    foreach (var importedCategory in importedCategories)
                    {
                        // Names match case-insensitively. A match only has its appearance replaced
                        // and counts as updated, not new.
                        var existingCategory = _calendarDataSourcesViewModel.Categories.All.FirstOrDefault(
                            c => c.Name.Equals(importedCategory.Name, StringComparison.OrdinalIgnoreCase));

                        if (existingCategory != null)
                        {
                            existingCategory.Appearance = new AppearanceViewModel(importedCategory.Appearance);
                            updatedCategories++;
                            continue;
                        }

                        var addCategory = new CategoryDataViewModel(_calendarDataSourcesViewModel.Categories.All, importedCategory);

                        // Insert the new category in alphabetical order
                        var added = false;
                        // Inserts the new category before the first existing name that sorts after
                        // it in ordinal, case-sensitive order, and appends it when none does. With
                        // "Home", "Work" and a new "Travel", the new category goes in at index 1.
                        for (var i = 0; i < _calendarDataSourcesViewModel.Categories.All.Count; i++)
                        {
                            if (string.Compare(_calendarDataSourcesViewModel.Categories.All[i].Name, importedCategory.Name, StringComparison.Ordinal) > 0)
                            {
                                added = true;
                                _calendarDataSourcesViewModel.Categories.All.Insert(i, addCategory);
                                break;
                            }
                        }
                        if (!added)
                            _calendarDataSourcesViewModel.Categories.All.Add(addCategory);

                        newCategories++;
                    }


                    // When nothing was added or updated, the command returns here, so the
                    // categories are not saved.
                    if (newCategories == 0 && updatedCategories == 0)
                    {
                        MessageBox.Show("No categories were imported. Please ensure categories have been defined in " + Name + ".", "No Categories Imported");
                        return;
                    }
                    else if (updatedCategories == 0)
                    {
                        if (newCategories == 1)
                        {
                            MessageBox.Show("Successfully imported 1 category from " + Name + ".", "Successfully Imported Categories");
                        }
                        else
                        {
                            MessageBox.Show($"Successfully imported {newCategories} categories from {Name}.", "Successfully Imported Categories");
                        }
                    }
                    else if (newCategories == 0)
                    {
                        if (updatedCategories == 1)
                        {
                            MessageBox.Show("Successfully updated 1 category from " + Name + ".", "Successfully Imported Categories");
                        }
                        else
                        {
                            MessageBox.Show($"Successfully updated {updatedCategories} categories from {Name}.", "Successfully Imported Categories");
                        }
                    }
                    else
                    {
                        if (newCategories == 1 && updatedCategories == 1)
                        {
                            MessageBox.Show("Successfully imported 1 new category and updated 1 existing category from " + Name + ".",
                                "Successfully Imported Categories");
                        }
                        else
                        {
                            MessageBox.Show($"Successfully imported {newCategories} new categories and updated {updatedCategories} existing categories from  {Name}.",
                                "Successfully Imported Categories");
                        }
                    }

                    // Reached only after at least one category was added or updated.
                    _calendarDataSourcesViewModel.Categories.Save();
                }));
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // The equality guard keeps the setter from raising a change notification when the
                // value has not changed; the other setters use the same pattern.
                if (_isExpanded == value) return;
                _isExpanded = value;
                RaisePropertyChanged(nameof(IsExpanded));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// The tooltip is enabled only when the source exposes a data location.
        /// </summary>
        public bool IsToolTipEnabled => _source.IsDataLocationVisible;

        public ICommand MoveDownCommand
        {
            get
            {
                return _moveDownCommand ?? (_moveDownCommand = new RelayCommand(() =>
                {
                    // Swaps this node with the next one in the owner's type list, then has the
                    // owner recompute calendar order. The command is disabled for the last node,
                    // and MoveUp is disabled for the first.
                    var currentIndex = _calendarDataSourcesViewModel.CalendarDataSourceTypes.IndexOf(this);
                    _calendarDataSourcesViewModel.CalendarDataSourceTypes.Move(currentIndex, currentIndex + 1);
                    _calendarDataSourcesViewModel.UpdateCalendarOrder();
                }, () => _calendarDataSourcesViewModel.CalendarDataSourceTypes.IndexOf(this) < _calendarDataSourcesViewModel.CalendarDataSourceTypes.Count - 1));
            }
        }

        public ICommand MoveUpCommand
        {
            get
            {
                return _moveUpCommand ?? (_moveUpCommand = new RelayCommand(() =>
                {
                    var currentIndex = _calendarDataSourcesViewModel.CalendarDataSourceTypes.IndexOf(this);
                    _calendarDataSourcesViewModel.CalendarDataSourceTypes.Move(currentIndex, currentIndex - 1);
                    _calendarDataSourcesViewModel.UpdateCalendarOrder();
                }, () => _calendarDataSourcesViewModel.CalendarDataSourceTypes.IndexOf(this) > 0));
            }
        }

        public string Name { get; }

        public int NumberOfSelectedCalendars
        {
            get => _numberOfSelectedCalendars;
            set
            {
                if (_numberOfSelectedCalendars == value) return;
                _numberOfSelectedCalendars = value;
                RaisePropertyChanged(nameof(NumberOfSelectedCalendars));
            }
        }

        public string Path { get; }

        /// <summary>
        /// Builds a new list on every access, holding only checked calendars (IsChecked, not the UI
        /// IsSelected).
        /// </summary>
        public List<CalendarDataSourceViewModel> SelectedCalendars => Calendars.Where(x => x.IsChecked).ToList();

        #endregion

        #region Methods

        /// <summary>
        /// Handlers are detached from the old view models and their ids recorded before the list is
        /// cleared. This keeps discarded items from still triggering saves or recounts, and the ids
        /// let newly appeared calendars be detected.
        /// </summary>
        public void Refresh()
        {
            var hasSelectedCalendar = false;
            var oldCalendarIds = new List<string>();

            foreach (var calendar in Calendars)
            {
                calendar.IsSelectedChanged -= Calendar_IsSelectedChanged;
                calendar.PropertyChanged -= Calendar_PropertyChanged;
                calendar.Appearance.PropertyChanged -= CalendarAppearance_PropertyChanged;
                oldCalendarIds.Add(calendar.Id);
            }

            Calendars.Clear();

            foreach (var calendarItem in CalendarCollection)
            {
                if (calendarItem.SourceName != Name) continue;

                var itemViewModel = new CalendarDataSourceViewModel(calendarItem, this, _calendarDataSourcesViewModel);

                itemViewModel.IsSelectedChanged += Calendar_IsSelectedChanged;
                itemViewModel.PropertyChanged += Calendar_PropertyChanged;
                itemViewModel.Appearance.PropertyChanged += CalendarAppearance_PropertyChanged;

                Calendars.Add(itemViewModel);

                // Only the first calendar whose id was not present before gets selected, at most
                // one per refresh. If A and B existed and C was just added, C is selected. On the
                // first call the old list is empty, so the first matching calendar is selected.
                if (hasSelectedCalendar || oldCalendarIds.Contains(itemViewModel.Id)) continue;

                // After construction, a new calendar also expands and selects this node so the
                // added item is visible.
                if (_initialized)
                {
                    IsExpanded = true;
                    IsSelected = true;
                }
                itemViewModel.IsSelected = true;
                hasSelectedCalendar = true;
            }

            // Recounted because the view models were all rebuilt.
            NumberOfSelectedCalendars = Calendars.Count(c => c.IsChecked);
        }

        /// <summary>
        /// After the user confirms, removes the calendar from the view list and removes its source
        /// from the shared collection.
        /// </summary>
        public void RemoveCalendar(CalendarDataSourceViewModel calendar)
        {
            if (MessageBox.Show("The calendar '" + calendar.Name + "' will be removed. Are you sure?",
                    "Remove Calendar", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                Calendars.Remove(calendar);
                CalendarCollection.Remove(calendar.Source);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Raised when a child calendar's IsChecked changes.
        /// </summary>
        private void Calendar_IsSelectedChanged(object sender, EventArgs e)
        {
            NumberOfSelectedCalendars = Calendars.Count(c => c.IsChecked);
        }

        private void Calendar_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // IsSelected is only the UI selection, so changing it does not save; any other
            // property change on a child calendar saves once construction is done.
            if (_initialized && e.PropertyName != "IsSelected")
                _calendarDataSourcesViewModel.SaveCalendars();
        }

        private void CalendarAppearance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_initialized)
                _calendarDataSourcesViewModel.SaveCalendars();
        }

        #endregion
    }
}
