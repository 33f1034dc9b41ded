/*
 * Holds date-insertion options whose setters write straight through to the shared ProgramSettings
 * on each change, so choices persist without a separate save step. The constructor loads the
 * current settings through those same setters, so BaseViewModel.ProgramSettings must be set before
 * construction. Choosing a non-null date raises InsertDateCommanded for the owner to act on.
 */
using System;
using System.Collections.ObjectModel;
using Pribedex.PrintableCal.Data;

namespace UI.Wpf.ViewModel
{
    public class InsertDateViewModel : BaseViewModel
    {        
        private DateTime? _selectedDate = null;        
        private int _dateSelectionModeIndex = 0;
        private int _activateCellIndex = 0;

        public event EventHandler InsertDateCommanded;

        #region Properties
        public bool CanChangeActiveCell { get; }

        public int ActivateCellIndex
        {
            get { return _activateCellIndex; }
            set
            {
                if(_activateCellIndex != value)
                {
                    _activateCellIndex = value;
                    // Index 0 maps to Month and 1 to Week; every other index, negatives included,
                    // maps to Day. This is the inverse of the constructor's mapping.
                    switch(_activateCellIndex)
                    {
                        case 0:
                            ProgramSettings.ActivateCellType = ActivateCellType.Month;
                            break;
                        case 1:
                            ProgramSettings.ActivateCellType = ActivateCellType.Week;
                            break;
                        default:
                            ProgramSettings.ActivateCellType = ActivateCellType.Day;
                            break;
                    }
                    RaisePropertyChanged(nameof(ActivateCellIndex));
                }
            }
        }

        public int DateSelectionModeIndex
        {
            get { return _dateSelectionModeIndex; }
            set
            {
                if(_dateSelectionModeIndex != value)
                {
                    _dateSelectionModeIndex = value;
                    // Only index 1 turns double-click insertion on; 0 and any other index turn it
                    // off.
                    ProgramSettings.DoubleClickToInsertDate = _dateSelectionModeIndex == 1;
                    RaisePropertyChanged(nameof(DateSelectionModeIndex));
                }
            }
        }

        public DateTime? SelectedDate
        {
            get { return _selectedDate; }
            set
            {
                // The event fires only when the date actually changes to a non-null value, so
                // picking the same date twice raises it once; clearing to null first lets the same
                // date fire again.
                if(_selectedDate != value)
                {
                    _selectedDate = value;
                    RaisePropertyChanged(nameof(SelectedDate));
                    if(_selectedDate != null) //only insert when date selected isn't null
                    {
                        InsertDateCommanded?.Invoke(this, null);
                    }
                }
            }
        }

        private string _selectedDateFormat = "Default";

        public string SelectedDateFormat
        {
            get { return _selectedDateFormat; }
            set
            {
                if(_selectedDateFormat != value)
                {
                    _selectedDateFormat = value;
                    ProgramSettings.InsertDateFormat = _selectedDateFormat;
                    RaisePropertyChanged(nameof(SelectedDateFormat));
                }
            }
        }

        public ObservableCollection<string> DateFormats { get; } =
            new ObservableCollection<string> { "Default", "Short", "Long" };
        #endregion Properties

        public InsertDateViewModel(bool canChangeActiveCell)
        {
            CanChangeActiveCell = canChangeActiveCell;
            // Assigning through the setters writes each value back to ProgramSettings. Where a
            // value equals the field's initial default, for example a stored Month giving index 0,
            // the setter does nothing and no notification is raised.
            SelectedDateFormat = ProgramSettings.InsertDateFormat;
            DateSelectionModeIndex = ProgramSettings.DoubleClickToInsertDate ? 1 : 0;

            switch(ProgramSettings.ActivateCellType)
            {
                case ActivateCellType.Month:
                    ActivateCellIndex = 0;
                    break;
                case ActivateCellType.Week:
                    ActivateCellIndex = 1;
                    break;
                default:
                    ActivateCellIndex = 2;
                    break;
            }            
        }
    }
}
