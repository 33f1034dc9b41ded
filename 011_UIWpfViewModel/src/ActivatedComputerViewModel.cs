/*
 * Holds one activated computer's name and registered owner, fixed at construction, plus a
 * selection flag that notifies bindings only when it changes.
 */
using GalaSoft.MvvmLight.CommandWpf;

namespace UI.Wpf.ViewModel {
    public class ActivatedComputerViewModel : BaseViewModel {
        private bool _isSelected;

        public ActivatedComputerViewModel(string computerName, string registeredTo) {
            ComputerName = computerName;
            RegisteredTo = registeredTo;
        }

        public string ComputerName { get; }

        public bool IsSelected {
            get => _isSelected;
            set {
                if(_isSelected != value) {
                    _isSelected = value;

                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        public string RegisteredTo { get; }
    }
}
