/*
 * Edits a start month, column and row counts, font size and month flow as local fields. It copies
 * them to ProgramSettings.MiniCalendarSettings only when InsertCommand runs, which then raises
 * InsertMiniCalendarCommanded. Changing properties without running the command leaves the stored
 * settings untouched. The constructor loads the stored values, creating default settings if none
 * exist, so BaseViewModel.ProgramSettings must be set first.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Pribedex.PrintableCal.Data;

namespace UI.Wpf.ViewModel
{
    public class InsertMiniCalendarViewModel : BaseViewModel
    {
        /// <summary>
        /// These initial values are replaced in the constructor by the stored settings.
        /// </summary>
        private int _dimensionWidth = 3;
        private int _dimensionHeight = 1;
        private DateTime _startMonth;
        private int _selectedFontSize = 10;
        private int _selectedMonthOrientationIndex;
        private ICommand _insertCommand;

        public event EventHandler InsertMiniCalendarCommanded;

        public int DimensionWidth
        {
            get { return _dimensionWidth; }
            set
            {
                if(_dimensionWidth != value)
                {
                    _dimensionWidth = value;
                    RaisePropertyChanged(nameof(DimensionWidth));
                }
            }
        }

        public int DimensionHeight
        {
            get { return _dimensionHeight; }
            set
            {
                if(_dimensionHeight != value)
                {
                    _dimensionHeight = value;
                    RaisePropertyChanged(nameof(DimensionHeight));
                }
            }
        }

        public int SelectedFontSize
        {
            get { return _selectedFontSize; }
            set
            {
                if(_selectedFontSize != value)
                {
                    _selectedFontSize = value;
                    RaisePropertyChanged(nameof(SelectedFontSize));
                }
            }
        }

        public int SelectedMonthOrientationIndex
        {
            get { return _selectedMonthOrientationIndex; }
            set
            {
                if(_selectedMonthOrientationIndex != value)
                {
                    _selectedMonthOrientationIndex = value;
                    RaisePropertyChanged(nameof(SelectedMonthOrientationIndex));
                }
            }
        }

        public ObservableCollection<int> AvailableFontSizes { get; } = new ObservableCollection<int> { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36 };

        public InsertMiniCalendarViewModel()
        {
            // A missing settings object is replaced with a new one, so the reads below and the
            // command's later writes have a target.
            if(ProgramSettings.MiniCalendarSettings == null)
            {
                ProgramSettings.MiniCalendarSettings = new MiniCalendarSettings();
            }
            // Ticks of zero or less mean no month was stored, so the first day of the current
            // month at midnight is used instead; for example, any day in a month gives the 1st of
            // that month.
            StartMonth = ProgramSettings.MiniCalendarSettings.FirstMonthTicks > 0 ? new DateTime(ProgramSettings.MiniCalendarSettings.FirstMonthTicks) : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DimensionWidth = ProgramSettings.MiniCalendarSettings.NumberOfColumns;
            DimensionHeight = ProgramSettings.MiniCalendarSettings.NumberOfRows;
            SelectedFontSize = ProgramSettings.MiniCalendarSettings.FontSize;
            SelectedMonthOrientationIndex = (int)ProgramSettings.MiniCalendarSettings.Flow - 1;//-1 because flow is not zero based (it starts at 1)
        }

        public DateTime StartMonth
        {
            get { return _startMonth; }
            set
            {
                if(_startMonth != value)
                {
                    _startMonth = value;
                    RaisePropertyChanged(nameof(StartMonth));
                }
            }
        }

        public ICommand InsertCommand
        {
            // Built once and cached. It writes every field back, converting StartMonth to ticks
            // and the index to the 1-based Flow (index 0 gives flow 1), before raising the event
            // so handlers read the updated settings.
            get { return _insertCommand ?? (_insertCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
            {
                ProgramSettings.MiniCalendarSettings.FirstMonthTicks = StartMonth.Ticks;
                ProgramSettings.MiniCalendarSettings.NumberOfColumns = DimensionWidth;
                ProgramSettings.MiniCalendarSettings.NumberOfRows = DimensionHeight;
                ProgramSettings.MiniCalendarSettings.FontSize = SelectedFontSize;
                ProgramSettings.MiniCalendarSettings.Flow = (MiniCalendarFlow)(SelectedMonthOrientationIndex + 1); //+1 since enum index starts at 1
                InsertMiniCalendarCommanded?.Invoke(this, null);
            }));
            }
        }
    }
}
