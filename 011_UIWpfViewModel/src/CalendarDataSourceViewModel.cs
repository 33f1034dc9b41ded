/*
 * Wraps one calendar source for display under its type node. Name, prefix, data location and
 * checked state read and write straight through to the source object, while UI selection and name
 * edit mode are kept only in this view model. Changing IsChecked raises IsSelectedChanged, which
 * the type node uses to recount checked calendars. Delete hands off to the type node, and the move
 * commands reorder the type node's Calendars list and then ask the sources view model to update
 * calendar order.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Windows.Input;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class CalendarDataSourceViewModel : BaseViewModel
    {
        #region Fields

        private readonly CalendarDataSourcesViewModel _calendarDataSourcesViewModel;
        private ICommand _deleteCommand;
        private bool _isNameInEditMode;
        private bool _isSelected;
        private ICommand _moveDownCommand;
        private ICommand _moveUpCommand;
        private ICommand _renameCommand;

        #endregion

        public CalendarDataSourceViewModel(ICalendarSource calendar, CalendarDataSourceTypeViewModel type, CalendarDataSourcesViewModel calendarDataSourcesViewModel)
        {
            Source = calendar;
            CalendarType = type;
            // The appearance wrapper is created once, from the source's ItemAppearance.
            Appearance = new AppearanceViewModel(calendar.ItemAppearance);
            // Path is computed once from the current name; a later rename does not change it.
            Path = type.Path + "\\" + Name;
            _calendarDataSourcesViewModel = calendarDataSourcesViewModel;
        }

        public event EventHandler IsSelectedChanged;

        #region Properties

        public AppearanceViewModel Appearance { get; }

        public CalendarDataSourceTypeViewModel CalendarType { get; }

        public string DataLocation
        {
            get => Source.DataLocation;
            set
            {
                if (Source.DataLocation == value) return;
                Source.DataLocation = value;
                RaisePropertyChanged(nameof(DataLocation));
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                return _deleteCommand ?? (_deleteCommand = new RelayCommand(() => CalendarType.RemoveCalendar(this)));
            }
        }

        public string Id => Source.CalendarId;

        /// <summary>
        /// Checked state is stored on the source as IsSelected, which is separate from this view
        /// model's own IsSelected, the UI selection. The event is raised after the property
        /// notification, with null event args.
        /// </summary>
        public bool IsChecked
        {
            get => Source.IsSelected;
            set
            {
                if (Source.IsSelected == value) return;
                Source.IsSelected = value;
                RaisePropertyChanged(nameof(IsChecked));
                IsSelectedChanged?.Invoke(this, null);
            }
        }

        public bool IsNameInEditMode
        {
            get => _isNameInEditMode;
            set
            {
                if (_isNameInEditMode == value) return;
                _isNameInEditMode = value;
                RaisePropertyChanged(nameof(IsNameInEditMode));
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

                // Deselecting an item also leaves name edit mode, so a rename in progress does not
                // stay open on an unselected item.
                if (!value)
                    IsNameInEditMode = false;
            }
        }

        public ICommand MoveDownCommand
        {
            get
            {
                return _moveDownCommand ?? (_moveDownCommand = new RelayCommand(() =>
                {
                    // Moves the item within its own type's list only; the can-execute check
                    // disables MoveDown for the last item and MoveUp for the first.
                    var currentIndex = CalendarType.Calendars.IndexOf(this);

                    CalendarType.Calendars.Move(currentIndex, currentIndex + 1);
                    _calendarDataSourcesViewModel.UpdateCalendarOrder();
                }, () => CalendarType.Calendars.IndexOf(this) < CalendarType.Calendars.Count - 1));
            }
        }

        public ICommand MoveUpCommand
        {
            get
            {
                return _moveUpCommand ?? (_moveUpCommand = new RelayCommand(() =>
                {
                    var currentIndex = CalendarType.Calendars.IndexOf(this);

                    CalendarType.Calendars.Move(currentIndex, currentIndex - 1);
                    _calendarDataSourcesViewModel.UpdateCalendarOrder();
                }, () => CalendarType.Calendars.IndexOf(this) > 0));
            }
        }

        public string Name
        {
            get => Source.CalendarName;
            set
            {
                if (Source.CalendarName == value) return;
                Source.CalendarName = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public string Path { get; }

        public string Prefix
        {
            get => Source.ItemPrefix;
            set
            {
                if (Source.ItemPrefix == value) return;
                Source.ItemPrefix = value;
                RaisePropertyChanged(nameof(Prefix));
            }
        }

        public ICommand RenameCommand
        {
            // Rename only switches on edit mode; the new name arrives later through the Name
            // setter.
            get { return _renameCommand ?? (_renameCommand = new RelayCommand(() => IsNameInEditMode = true)); }
        }

        public ICalendarSource Source { get; }

        #endregion
    }
}
