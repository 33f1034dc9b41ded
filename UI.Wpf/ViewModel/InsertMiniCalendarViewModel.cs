/*
 * Backs the insert-mini-calendar dialog. The constructor loads start month, grid size, font size
 * and month flow from ProgramSettings.MiniCalendarSettings into local fields, and edits stay in
 * those fields. InsertCommand copies them back and then raises InsertMiniCalendarCommanded. Unlike
 * the date dialog, nothing reaches the settings until the command runs.
 */
using Pribedex.PrintableCal.Data;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;

namespace UI.Wpf.ViewModel
{
    public class InsertMiniCalendarViewModel : BaseViewModel
    {
        public event EventHandler InsertMiniCalendarCommanded;

        public InsertMiniCalendarViewModel()
        {
            // ProgramSettings must be assigned beforehand. If the mini-calendar settings are
            // missing, a new object is created and kept in ProgramSettings.
            if (ProgramSettings.MiniCalendarSettings == null)
                ProgramSettings.MiniCalendarSettings = new MiniCalendarSettings();
            
            // Stored ticks of zero or less mean no saved month. In that case the first day of the
            // current month at midnight is used, so any mid-month day gives the 1st of that month.
            StartMonth = ProgramSettings.MiniCalendarSettings.FirstMonthTicks > 0
                ? new DateTime(ProgramSettings.MiniCalendarSettings.FirstMonthTicks)
                : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

            DimensionWidth = ProgramSettings.MiniCalendarSettings.NumberOfColumns;
            DimensionHeight = ProgramSettings.MiniCalendarSettings.NumberOfRows;
            SelectedFontSize = ProgramSettings.MiniCalendarSettings.FontSize;
            // The index is the flow's numeric value minus one, so a flow of 1 becomes index 0.
            // InsertCommand adds the one back.
            SelectedMonthOrientationIndex = (int)ProgramSettings.MiniCalendarSettings.Flow - 1;
        }

        public ObservableCollection<int> AvailableFontSizes { get; } = new ObservableCollection<int>(new[]
            {6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36});

        /// <summary>
        /// These starting values are replaced by the constructor, which always assigns from the
        /// settings.
        /// </summary>
        private int _dimensionWidth = 3;

        public int DimensionWidth
        {
            get => _dimensionWidth;
            set
            {
                if (_dimensionWidth == value) return;
                _dimensionWidth = value;
                RaisePropertyChanged(nameof(DimensionWidth));
            }
        }

        private int _dimensionHeight = 1;

        public int DimensionHeight
        {
            get => _dimensionHeight;
            set
            {
                if (_dimensionHeight == value) return;
                _dimensionHeight = value;
                RaisePropertyChanged(nameof(DimensionHeight));
            }
        }

        private int _selectedFontSize = 10;

        public int SelectedFontSize
        {
            get => _selectedFontSize;
            set
            {
                if (_selectedFontSize == value) return;
                _selectedFontSize = value;
                RaisePropertyChanged(nameof(SelectedFontSize));
            }
        }

        private int _selectedMonthOrientationIndex;

        public int SelectedMonthOrientationIndex
        {
            get => _selectedMonthOrientationIndex;
            set
            {
                if (_selectedMonthOrientationIndex == value) return;
                _selectedMonthOrientationIndex = value;
                RaisePropertyChanged(nameof(SelectedMonthOrientationIndex));
            }
        }

        private DateTime _startMonth;
        public DateTime StartMonth
        {
            get => _startMonth;
            set
            {
                if (_startMonth == value) return;
                _startMonth = value;
                RaisePropertyChanged(nameof(StartMonth));
            }
        }

        private ICommand _insertCommand;

        /// <summary>
        /// Created once and cached. Settings are written before the event fires, so a handler that
        /// reads ProgramSettings sees the new values.
        /// </summary>
        public ICommand InsertCommand => _insertCommand ?? (_insertCommand = new RelayCommand(() =>
        {
            ProgramSettings.MiniCalendarSettings.FirstMonthTicks = StartMonth.Ticks;
            ProgramSettings.MiniCalendarSettings.NumberOfColumns = DimensionWidth;
            ProgramSettings.MiniCalendarSettings.NumberOfRows = DimensionHeight;
            ProgramSettings.MiniCalendarSettings.FontSize = SelectedFontSize;
            ProgramSettings.MiniCalendarSettings.Flow = (MiniCalendarFlow)(SelectedMonthOrientationIndex + 1);
            InsertMiniCalendarCommanded?.Invoke(this, null);
        }));
    }
}
