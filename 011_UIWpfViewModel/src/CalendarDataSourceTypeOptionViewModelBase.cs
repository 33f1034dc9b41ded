/*
 * Base for calendar source option view models. It exposes the wrapped option's label and value for
 * binding, and raises change notifications when they change. DependsOnOption and DependsOnValue
 * only store and announce a link to another option and a trigger value; nothing in this class acts
 * on them.
 */
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public abstract class CalendarDataSourceTypeOptionViewModelBase : BaseViewModel
    {
        private CalendarDataSourceTypeOptionViewModelBase _dependsOnOption;
        private object _dependsOnValue;

        protected CalendarDataSourceTypeOptionViewModelBase(ICalendarSourceOption option)
        {
            Option = option;
        }

        public CalendarDataSourceTypeOptionViewModelBase DependsOnOption
        {
            get => _dependsOnOption;
            set
            {
                if (ReferenceEquals(_dependsOnOption, value)) return;
                _dependsOnOption = value;
                RaisePropertyChanged("DependsOnOption");
            }
        }

        public object DependsOnValue
        {
            get => _dependsOnValue;
            set
            {
                // This is reference comparison on object, so a boxed value equal to the current
                // one still counts as a change.
                if (_dependsOnValue == value) return;
                _dependsOnValue = value;
                RaisePropertyChanged("DependsOnValue");
            }
        }

        public string Label => Option.Label;

        public virtual object Value
        {
            get => Option.Value;
            set
            {
                // Writes go straight through to the wrapped option, which holds the real state.
                // Because the check compares references, an equal boxed value still causes a write
                // and a notification.
                if (ReferenceEquals(Option.Value, value)) return;
                Option.Value = value;
                RaisePropertyChanged(nameof(Value));
            }
        }

        protected ICalendarSourceOption Option { get; }
    }
}
