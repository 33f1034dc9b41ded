namespace UI.Wpf.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Pribedex.PrintableCal.Common;
    using Pribedex.PrintableCal.Data.Utilities;
    using Pribedex.PrintableCal.Interfaces;
    /// <summary>
    ///     Class CalendarDataSourceTypeViewModel.
    /// </summary>
    /// <seealso cref="UI.Wpf.ViewModel.BaseViewModel" />
    public class CalendarDataSourceTypeViewModel : BaseViewModel
    {
        /// <summary>
        ///     The calendar data sources view model
        /// </summary>
        private readonly CalendarDataSourcesViewModel _calendarDataSourcesViewModel;

        /// <summary>
        ///     The source
        /// </summary>
        private readonly ICalendarSource _source;

        /// <summary>
        ///     The add calendar command
        /// </summary>
        private ICommand _addCalendarCommand;

        /// <summary>
        ///     The delete all command
        /// </summary>
        private ICommand _deleteAllCommand;

        /// <summary>
        ///     The import categories command
        /// </summary>
        private ICommand _importCategoriesCommand;

        /// <summary>
        ///     The initialized
        /// </summary>
        private bool _initialized;

        /// <summary>
        ///     Flag indicating whether this instance is expanded.
        /// </summary>
        private bool _isExpanded = true;

        /// <summary>
        ///     Flag indicating whether this instance is selected.
        /// </summary>
        private bool _isSelected;

        /// <summary>
        ///     The move down command
        /// </summary>
        private ICommand _moveDownCommand;

        /// <summary>
        ///     The move up command
        /// </summary>
        private ICommand _moveUpCommand;


        /// <summary>
        ///     The number of selected calendars
        /// </summary>
        private int _numberOfSelectedCalendars;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CalendarDataSourceTypeViewModel" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="iconRaster">The icon raster.</param>
        /// <param name="source">The source.</param>
        /// <param name="calendars">The calendars.</param>
        /// <param name="calendarDataSourcesViewModel">The calendar data sources view model.</param>
        /// <param name="iconXaml">The icon XAML.</param>
        public CalendarDataSourceTypeViewModel(string name, Image iconRaster, string iconXaml, ICalendarSource source,
            ICalendarCollection calendars, CalendarDataSourcesViewModel calendarDataSourcesViewModel)
        {
            // Name is both the Path and the filter Refresh uses: a calendar belongs to this group
            // only when its SourceName equals Name.
            _source = source;
            _calendarDataSourcesViewModel = calendarDataSourcesViewModel;
            CalendarCollection = calendars;
            Name = name;
            Path = name;


            // Set the icon.
            if (string.IsNullOrEmpty(iconXaml))
            {
                // With no XAML icon, iconRaster must be non-null. It is encoded as PNG into memory
                // and loaded as a BitmapImage.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                var memoryStream = new MemoryStream();
                iconRaster.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                // Rewind after Save, so the bitmap reads the PNG from its first byte rather than
                // from the end of the stream.
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                bitmap.StreamSource = memoryStream;
                bitmap.EndInit();
                Icon = bitmap;
            }
            else
            {
                // Otherwise the XAML root must be a DrawingImage; any other root makes the cast
                // throw.
                using (var sreader = new StringReader(iconXaml))
                {
                    using (var xmlTextReader = XmlReader.Create(sreader))
                    {
                        Icon = (DrawingImage)XamlReader.Load(xmlTextReader);
                    }
                }
            }

            // Set up options.
            if (source.CalendarOptions?.Count > 0)
            {
                // Merge the current options.
                var sourceSettings = CalendarDataSourceTypeViewModel.ProgramSettings.CalendarSourceSettings
                    .FirstOrDefault(x => x.SourceName == source.SourceName);
                // Saved values for this source are matched to its options by Label. Saved entries
                // whose label no longer exists are ignored, and options with no saved entry keep
                // their current value.
                if (sourceSettings != null)
                {
                    foreach (var extendedOption in sourceSettings.ExtendedOptions)
                    {
                        var currentOption =
                            source.CalendarOptions.FirstOrDefault(x => x.Label == extendedOption.Label);
                        if (currentOption != null)
                        {
                            // Stored values are serialized bytes and are turned back into objects
                            // here.
                            currentOption.Value =
                                DataUtils.ByteArrayToObject(extendedOption.Value);
                        }
                    }
                }

                // Only checkbox and combo box options get a view model; options of any other type
                // are not listed.
                foreach (var calendarSourceOption in source.CalendarOptions)
                {
                    if (calendarSourceOption is CalendarSourceOptionCheckbox)
                    {
                        Options.Add(
                            new CalendarDataSourceTypeOptionCheckboxViewModel(calendarSourceOption));
                    }
                    else if (calendarSourceOption is CalendarSourceOptionComboBox)
                    {
                        Options.Add(
                            new CalendarDataSourceTypeOptionComboBoxViewModel(calendarSourceOption as
                                CalendarSourceOptionComboBox));
                    }
                }
            }

            // Refresh runs before _initialized is set. So the first pass neither expands nor
            // selects this group, and changes raised while building do not save the calendars.
            Refresh();
            _initialized = true;
        }

        /// <summary>
        ///     Gets the add calendar command.
        /// </summary>
        /// <value>The add calendar command.</value>
        public ICommand AddCalendarCommand
        {
            get
            {
                // Refresh only on OK. A newly added calendar then shows up as an id not seen
                // before, and it becomes the selected row.
                return _addCalendarCommand ?? (_addCalendarCommand = new RelayCommand(() =>
                {
                    // Show the add calendar form.
                    if (_source.ShowAddCalendarForm(CalendarCollection) == System.Windows.Forms.DialogResult.OK)
                    {
                        Refresh();
                    }
                }));
            }
        }

        /// <summary>
        ///     Gets the calendar collection.
        /// </summary>
        /// <value>The calendar collection.</value>
        public ICalendarCollection CalendarCollection { get; }

        /// <summary>
        ///     Gets the calendars.
        /// </summary>
        /// <value>The calendars.</value>
        public ObservableCollection<CalendarDataSourceViewModel> Calendars { get; } =
            new ObservableCollection<CalendarDataSourceViewModel>();

        /// <summary>
        ///     Gets the delete all command.
        /// </summary>
        /// <value>The delete all command.</value>
        public ICommand DeleteAllCommand
        {
            get
            {
                // Each source is removed from the shared collection before the rows are cleared,
                // then the parent rebuilds its type list. Can execute only while the group has
                // calendars.
                return _deleteAllCommand ?? (_deleteAllCommand = new RelayCommand(() =>
                {
                    // Show a message box first.
                    if (MessageBox.Show(
                            $"All {Name} calendars will be removed. Are you sure?",
                            $"Remove All {Name} Calendars", MessageBoxButton.OKCancel,
                            MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        foreach (var calendarDataSourceViewModel in Calendars)
                        {
                            CalendarCollection.Remove(calendarDataSourceViewModel.Source);
                        }

                        Calendars.Clear();
                        _calendarDataSourcesViewModel.RefreshCalendarTypes();
                    }
                }, () => Calendars.Count > 0));
            }
        }

        /// <summary>
        ///     Gets the icon.
        /// </summary>
        /// <value>The icon.</value>
        public object Icon { get; }

        /// <summary>
        ///     Gets the import categories command.
        /// </summary>
        /// <value>The import categories command.</value>
        public ICommand ImportCategoriesCommand
        {
            get
            {
                return _importCategoriesCommand ?? (_importCategoriesCommand = new RelayCommand(() =>
                {
                    // A null result ends the command with no message and no save.
                    var categories = _source.ImportCategories(CalendarCollection);
                    if (categories == null)
                    {
                        return;
                    }

                    var updatedCount = 0;
                    var newCount = 0;

                    foreach (var importedCategory in categories)
                    {
                        // Names match case-insensitively. An existing category keeps its own name
                        // and only takes the imported appearance.
                        var category =
                            _calendarDataSourcesViewModel.Categories.All.FirstOrDefault(c =>
                                c.Name.Equals(importedCategory.Name, StringComparison.OrdinalIgnoreCase));
                        if (category != null)
                        {
                            category.Appearance = new AppearanceViewModel(importedCategory.Appearance);
                            updatedCount++;
                        }
                        else
                        {
                            // A new category is inserted before the first entry whose name sorts
                            // after it by ordinal comparison, or appended if none does. For
                            // example, "Home" into [Award, Work] gives [Award, Home, Work].
                            // Ordinal order is case-sensitive, so "apple" sorts after "Work".
                            var newCategory = new CategoryDataViewModel(
                                _calendarDataSourcesViewModel.Categories.All,
                                importedCategory);
                            var found = false;
                            for (var i = 0;
                                i < _calendarDataSourcesViewModel.Categories.All.Count;
                                i++)
                            {
                                if (string.Compare(_calendarDataSourcesViewModel.Categories.All[i].Name,
                                        importedCategory.Name, StringComparison.Ordinal) > 0)
                                {
                                    found = true;
                                    _calendarDataSourcesViewModel.Categories.All.Insert(i, newCategory);
                                    break;
                                }
                            }

                            if (found == false)
                            {
                                _calendarDataSourcesViewModel.Categories.All.Add(newCategory);
                            }

                            newCount++;
                        }
                    }

                    
                    // When nothing was added or updated, the command returns before Save, leaving
                    // the stored categories untouched.
                    if (newCount == 0 && updatedCount == 0)
                    {
                        MessageBox.Show($"No categories were imported. Please ensure categories have been defined in {Name}.", "No Categories Imported");
                        return;
                    }

                    // The message picks singular or plural wording from the new and updated
                    // counts.
                    if (updatedCount == 0)
                    {
                        if (newCount == 1)
                        {
                            MessageBox.Show($"Successfully imported 1 category from {Name}.",
                                "Successfully Imported Categories");
                        }
                        else
                        {
                            MessageBox.Show($"Successfully imported {newCount} categories from {Name}.",
                                "Successfully Imported Categories");
                        }
                    }
                    else if (newCount == 0)
                    {
                        if (updatedCount == 1)
                        {
                            MessageBox.Show($"Successfully updated 1 category from {Name}.",
                                "Successfully Imported Categories");
                        }
                        else
                        {
                            MessageBox.Show($"Successfully updated {updatedCount} categories from {Name}.",
                                "Successfully Imported Categories");
                        }
                    }
                    else
                    {
                        if (newCount == 1 && updatedCount == 1)
                        {
                            MessageBox.Show(
                                $"Successfully imported 1 new category and updated 1 existing category from {Name}.",
                                "Successfully Imported Categories");
                        }
                        else
                        {
                            MessageBox.Show(
                                $"Successfully imported {newCount} new categories and updated {updatedCount} existing categories from  {Name}.",
                                "Successfully Imported Categories");
                        }
                    }

                    // Save runs once, after every imported category is merged and the message is
                    // shown.
                    _calendarDataSourcesViewModel.Categories.Save();
                }));
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is expanded.
        /// </summary>
        /// <value><c>true</c> if this instance is expanded; otherwise, <c>false</c>.</value>
        public bool IsExpanded
        {
            get => _isExpanded;
			set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RaisePropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
        public bool IsSelected
        {
            get => _isSelected;
			set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is tool tip enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is tool tip enabled; otherwise, <c>false</c>.</value>
        public bool IsToolTipEnabled => _source.IsDataLocationVisible;

        /// <summary>
        ///     Gets the move down command.
        /// </summary>
        /// <value>The move down command.</value>
        public ICommand MoveDownCommand
        {
            get
            {
                return _moveDownCommand ?? (_moveDownCommand = new RelayCommand(() =>
                {
                    // Move.
                    var index = _calendarDataSourcesViewModel.CalendarDataSourceTypes.IndexOf(this);
                    // Moves this group one place down in the parent list, then UpdateCalendarOrder
                    // applies the new order. CanExecute keeps the last group from moving, so index
                    // + 1 stays in range.
                    _calendarDataSourcesViewModel.CalendarDataSourceTypes.Move(index, index + 1);
                    _calendarDataSourcesViewModel.UpdateCalendarOrder();
                },
                    () =>
                        _calendarDataSourcesViewModel.CalendarDataSourceTypes.IndexOf(this) <
                        _calendarDataSourcesViewModel.CalendarDataSourceTypes.Count - 1));
            }
        }

        /// <summary>
        ///     Gets the move up command.
        /// </summary>
        /// <value>The move up command.</value>
        public ICommand MoveUpCommand
        {
            get
            {
                return _moveUpCommand ?? (_moveUpCommand = new RelayCommand(() =>
                {
                    // Move.
                    var index = _calendarDataSourcesViewModel.CalendarDataSourceTypes.IndexOf(this);
                    // Moves this group one place up, then applies the new order. CanExecute keeps
                    // the first group from moving, so index - 1 stays in range.
                    _calendarDataSourcesViewModel.CalendarDataSourceTypes.Move(index, index - 1);
                    _calendarDataSourcesViewModel.UpdateCalendarOrder();
                }, () => _calendarDataSourcesViewModel.CalendarDataSourceTypes.IndexOf(this) > 0));
            }
        }

        /// <summary>
        ///     Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; }

        /// <summary>
        ///     Gets or sets the number of selected calendars.
        /// </summary>
        /// <value>The number of selected calendars.</value>
        public int NumberOfSelectedCalendars
        {
            get => _numberOfSelectedCalendars;
			set
            {
                if (_numberOfSelectedCalendars != value)
                {
                    _numberOfSelectedCalendars = value;
                    RaisePropertyChanged("NumberOfSelectedCalendars");
                }
            }
        }

        /// <summary>
        ///     Gets the options.
        /// </summary>
        /// <value>The options.</value>
        public ObservableCollection<CalendarDataSourceTypeOptionViewModelBase> Options { get; } =
            new ObservableCollection<CalendarDataSourceTypeOptionViewModelBase>();

        /// <summary>
        ///     Gets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; }

        /// <summary>
        ///     Gets the selected calendars.
        /// </summary>
        /// <value>The selected calendars.</value>
        public List<CalendarDataSourceViewModel> SelectedCalendars =>
            Calendars.Where(x => x.IsChecked).ToList();

        /// <summary>
        ///     Refreshes this instance.
        /// </summary>
        public void Refresh()
        {
            // Determine if we should update selections.
            var hasSelectedCalendar = false;
            // Handlers are detached from the old rows before the list is cleared, so discarded
            // rows no longer recount or save. Their ids are kept to spot calendars that are new
            // since the last refresh.
            var existingIds = new List<string>();

            foreach (var calendar in Calendars)
            {
                calendar.IsSelectedChanged -= Calendar_IsSelectedChanged;
                calendar.PropertyChanged -= Calendar_PropertyChanged;
                calendar.Appearance.PropertyChanged -= CalendarAppearance_PropertyChanged;

                existingIds.Add(calendar.Id);
            }

            // Get calendars.
            Calendars.Clear();
            foreach (var calendarSource in CalendarCollection)
            {
                // The same filter applies on every refresh, so calendars of other sources in the
                // shared collection are skipped.
                if (calendarSource.SourceName == Name)
                {
                    // Add calendar.
                    var viewModel = new CalendarDataSourceViewModel(calendarSource, this,
                        _calendarDataSourcesViewModel);
                    viewModel.IsSelectedChanged += Calendar_IsSelectedChanged;
                    viewModel.PropertyChanged += Calendar_PropertyChanged;
                    viewModel.Appearance.PropertyChanged += CalendarAppearance_PropertyChanged;
                    Calendars.Add(viewModel);

                    // ReSharper disable once InvertIf
                    if (!hasSelectedCalendar && !existingIds.Contains(viewModel.Id))
                    {
                        // Set first one to checked.
                        if (_initialized)
                        {
                            // Only after construction: the group is expanded and selected so the
                            // newly added calendar is visible.
                            IsExpanded = true;
                            IsSelected = true;
                        }

                        // Only the first calendar whose id was not present before is selected. On
                        // the first pass existingIds is empty, so the group's first calendar gets
                        // it. This is row selection, not the checked state.
                        viewModel.IsSelected = true;
                        hasSelectedCalendar = true;
                    }
                }
            }

            // Update state.
            NumberOfSelectedCalendars = Calendars.Count(c => c.IsChecked);
        }

        /// <summary>
        ///     Removes the calendar.
        /// </summary>
        /// <param name="calendar">The calendar.</param>
        public void RemoveCalendar(CalendarDataSourceViewModel calendar)
        {
            // Show a message box first.
            if (MessageBox.Show(
                    $"The calendar '{calendar.Name}' will be removed. Are you sure?",
                    "Remove Calendar", MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                // Nothing happens unless the user confirms with OK. The calendar leaves both the
                // row list and the shared collection.
                Calendars.Remove(calendar);
                CalendarCollection.Remove(calendar.Source);
            }
        }

        /// <summary>
        ///     Handles the IsSelectedChanged event of the Calendar control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void Calendar_IsSelectedChanged(object sender, EventArgs e)
        {
            // Counts checked calendars (IsChecked), not selected rows.
            NumberOfSelectedCalendars = Calendars.Count(c => c.IsChecked);
        }

        /// <summary>
        ///     Handles the PropertyChanged event of the Calendar control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void Calendar_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IsSelected is only row selection in the list, so it does not save. Any other
            // property change after construction saves all calendars through the parent.
            if (_initialized && e.PropertyName != "IsSelected")
            {
                _calendarDataSourcesViewModel.SaveCalendars();
            }
        }

        /// <summary>
        ///     Handles the PropertyChanged event of the CalendarAppearance control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void CalendarAppearance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Appearance edits save all calendars, but only after construction.
            if (_initialized)
            {
                _calendarDataSourcesViewModel.SaveCalendars();
            }
        }
    }
}
