/*
 * Holds one computer's name and the name it is registered to as values fixed at construction, plus
 * a selection flag that notifies bindings only when its value actually changes.
 */
namespace UI.Wpf.ViewModel
{
    public class ActivatedComputerViewModel : BaseViewModel
    {
        private bool _isSelected;

        public ActivatedComputerViewModel(string computerName, string registeredTo)
        {
            ComputerName = computerName;
            RegisteredTo = registeredTo;
        }

        public string ComputerName { get; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string RegisteredTo { get; }
    }
}
