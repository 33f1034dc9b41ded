/*
 * Backs the insert-date dialog. The constructor loads its choices from the shared ProgramSettings,
 * and each setter writes its change straight back there, so settings update as soon as the user
 * picks. Choosing a date raises InsertDateCommanded for the owner to act on.
 */
using System;
using System.Collections.ObjectModel;
using Pribedex.PrintableCal.Data;

namespace UI.Wpf.ViewModel
{
    public class InsertDateViewModel : BaseViewModel
    {
        public event EventHandler InsertDateCommanded;

        public bool CanChangeActiveCell { get; }

        /// <summary>
        /// ProgramSettings must already be assigned, since every step here reads from it. Only the
        /// index setters whose value actually changes write back to the settings.
        /// </summary>
        public InsertDateViewModel(bool canChangeActiveCell)
        {
            CanChangeActiveCell = canChangeActiveCell;
            
            SelectedDateFormat = ProgramSettings.InsertDateFormat;
            // Index 1 means double-click insertion and 0 means anything else; the
            // DateSelectionModeIndex setter applies the reverse mapping.
            DateSelectionModeIndex = ProgramSettings.DoubleClickToInsertDate ? 1 : 0;
            switch (ProgramSettings.ActivateCellType)
            {
                case ActivateCellType.Edit:
                    ActivateCellIndex = 0;
                    break;
                case ActivateCellType.Select:
                    ActivateCellIndex = 1;
                    break;
                // Any activation type other than Edit or Select maps to index 2, which the setter
                // turns back into None.
                default:
                    ActivateCellIndex = 2;
                    break;
            }
        }

        private int _activateCellIndex;
        public int ActivateCellIndex
        {
            get => _activateCellIndex;
            set
            {
                if (_activateCellIndex != value)
                {
                    _activateCellIndex = value;
                    // 0 is Edit and 1 is Select. Any other index, including one out of range,
                    // stores None.
                    switch (_activateCellIndex)
                    {
                        case 0:
                            ProgramSettings.ActivateCellType = ActivateCellType.Edit;
                            break;
                        case 1:
                            ProgramSettings.ActivateCellType = ActivateCellType.Select;
                            break;
                        default:
                            ProgramSettings.ActivateCellType = ActivateCellType.None;
                            break;
                    }

                    RaisePropertyChanged(nameof(ActivateCellIndex));
                }
            }
        }

        private int _dateSelectionModeIndex;

        public int DateSelectionModeIndex
        {
            get => _dateSelectionModeIndex;
            set
            {
                if (_dateSelectionModeIndex != value)
                {
                    _dateSelectionModeIndex = value;
                    ProgramSettings.DoubleClickToInsertDate = _dateSelectionModeIndex == 1;
                    RaisePropertyChanged(nameof(DateSelectionModeIndex));
                }
            }
        }

        private DateTime? _selectedDate;
        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set
            {
                if (_selectedDate != value)
                {
                    _selectedDate = value;
                    RaisePropertyChanged(nameof(SelectedDate));
                    // Only a non-null date raises the event, with null arguments; clearing the
                    // date just notifies. Picking the same date again is filtered by the
                    // comparison above, so it raises nothing.
                    if (_selectedDate.HasValue)
                        InsertDateCommanded?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Format names offered to the user; the SelectedDateFormat setter accepts any string and
        /// stores it as given.
        /// </summary>
        public ObservableCollection<string> DateFormats { get; } = new ObservableCollection<string>(new []
        {"Default", "Short", "Long"});

        private string _selectedDateFormat = "Default";

        public string SelectedDateFormat
        {
            get => _selectedDateFormat;
            set
            {
                if (_selectedDateFormat == value) return;
                _selectedDateFormat = value;
                ProgramSettings.InsertDateFormat = _selectedDateFormat;

                RaisePropertyChanged(nameof(SelectedDateFormat));
            }
        }
    }
}
