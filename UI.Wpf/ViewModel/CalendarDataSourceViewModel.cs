namespace UI.Wpf.ViewModel
{
    using System;
    using System.Windows.Input;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Pribedex.PrintableCal.Interfaces;
    /// <summary>
    ///     Class CalendarDataSourceViewModel.
    /// </summary>
    /// <seealso cref="UI.Wpf.ViewModel.BaseViewModel" />
    public class CalendarDataSourceViewModel : BaseViewModel
    {
        /// <summary>
        ///     The calendar data sources view model
        /// </summary>
        private readonly CalendarDataSourcesViewModel _calendarDataSourcesViewModel;

        /// <summary>
        ///     The delete command
        /// </summary>
        private ICommand _deleteCommand;

        /// <summary>
        ///     The is name in edit mode
        /// </summary>
        private bool _isNameInEditMode;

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
        ///     The rename command
        /// </summary>
        private ICommand _renameCommand;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CalendarDataSourceViewModel" /> class.
        /// </summary>
        /// <param name="calendar">The calendar.</param>
        /// <param name="type">The type.</param>
        /// <param name="calendarDataSourcesViewModel">The calendar data sources view model.</param>
        public CalendarDataSourceViewModel(ICalendarSource calendar, CalendarDataSourceTypeViewModel type,
            CalendarDataSourcesViewModel calendarDataSourcesViewModel)
        {
            Source = calendar;
            CalendarType = type;
            // The appearance view model is built once from the calendar's ItemAppearance.
            Appearance = new AppearanceViewModel(calendar.ItemAppearance);
            // Path is fixed here from the group path and the current name. For example, "Outlook"
            // and "Work" give "Outlook\Work". A later rename does not change it.
            Path = type.Path + "\\" + Name;
            _calendarDataSourcesViewModel = calendarDataSourcesViewModel;
        }

        /// <summary>
        ///     Occurs when [is selected changed].
        /// </summary>
        public event EventHandler IsSelectedChanged;

        /// <summary>
        ///     Gets the appearance.
        /// </summary>
        /// <value>The appearance.</value>
        public AppearanceViewModel Appearance { get; }

        /// <summary>
        ///     Gets the type of the calendar.
        /// </summary>
        /// <value>The type of the calendar.</value>
        public CalendarDataSourceTypeViewModel CalendarType { get; }

        /// <summary>
        ///     Gets or sets the data location.
        /// </summary>
        /// <value>The data location.</value>
        public string DataLocation
        {
            // Reads and writes pass through to the source, which holds the value. A change is
            // raised only when the value differs.
            get => Source.DataLocation;
			set
            {
                if (Source.DataLocation != value)
                {
                    Source.DataLocation = value;
                    RaisePropertyChanged("DataLocation");
                }
            }
        }

        /// <summary>
        ///     Gets the delete command.
        /// </summary>
        /// <value>The delete command.</value>
        public ICommand DeleteCommand
        {
            get
            {
                return _deleteCommand ?? (_deleteCommand = new RelayCommand(() =>
                {
                    // The owning group shows the confirmation and does the removal.
                    CalendarType.RemoveCalendar(this);
                }));
            }
        }

        /// <summary>
        ///     Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Id => Source.CalendarId;

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is checked.
        /// </summary>
        /// <value><c>true</c> if this instance is checked; otherwise, <c>false</c>.</value>
        public bool IsChecked
        {
            // The checked state lives on the source (Source.IsSelected), and it is what the group
            // counts. It is separate from IsSelected below, which is only row selection.
            get => Source.IsSelected;
			set
            {
                if (Source.IsSelected != value)
                {
                    Source.IsSelected = value;
                    // IsSelectedChanged fires only on a real change, after the notification, so
                    // the owning group can recount its checked calendars.
                    RaisePropertyChanged("IsChecked");

                    // Raise an event, so the parent template knows the selection value changed.
                    IsSelectedChanged?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is name in edit mode.
        /// </summary>
        /// <value><c>true</c> if this instance is name in edit mode; otherwise, <c>false</c>.</value>
        public bool IsNameInEditMode
        {
            get => _isNameInEditMode;
			set
            {
                if (_isNameInEditMode != value)
                {
                    _isNameInEditMode = value;
                    RaisePropertyChanged("IsNameInEditMode");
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
                    // Deselecting a row leaves name edit mode, so an inline rename never stays
                    // open on an unselected row.
                    if (!value)
                    {
                        IsNameInEditMode = false;
                    }
                }
            }
        }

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
                    var index = CalendarType.Calendars.IndexOf(this);
                    // Moves within this group only. CanExecute keeps the last row from moving, so
                    // index + 1 is valid; UpdateCalendarOrder then applies the new order.
                    CalendarType.Calendars.Move(index, index + 1);
                    _calendarDataSourcesViewModel.UpdateCalendarOrder();
                }, () => CalendarType.Calendars.IndexOf(this) < CalendarType.Calendars.Count - 1));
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
                    var index = CalendarType.Calendars.IndexOf(this);
                    // CanExecute keeps the first row from moving, so index - 1 is valid.
                    CalendarType.Calendars.Move(index, index - 1);
                    _calendarDataSourcesViewModel.UpdateCalendarOrder();
                }, () => CalendarType.Calendars.IndexOf(this) > 0));
            }
        }

        /// <summary>
        ///     Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get => Source.CalendarName;
			set
            {
                if (Source.CalendarName != value)
                {
                    // A rename writes straight to the source's CalendarName.
                    Source.CalendarName = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        /// <summary>
        ///     Gets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; }

        /// <summary>
        ///     Gets or sets the prefix.
        /// </summary>
        /// <value>The prefix.</value>
        public string Prefix
        {
            get => Source.ItemPrefix;
			set
            {
                if (Source.ItemPrefix != value)
                {
                    Source.ItemPrefix = value;
                    RaisePropertyChanged("Prefix");
                }
            }
        }

        /// <summary>
        ///     Gets the rename command.
        /// </summary>
        /// <value>The rename command.</value>
        public ICommand RenameCommand
        {
            get
            {
                // Only switches into edit mode. The edited text reaches the source through Name.
                return _renameCommand ?? (_renameCommand = new RelayCommand(() => { IsNameInEditMode = true; }));
            }
        }

        /// <summary>
        ///     Gets the source.
        /// </summary>
        /// <value>The source.</value>
        public ICalendarSource Source { get; }
    }
}
