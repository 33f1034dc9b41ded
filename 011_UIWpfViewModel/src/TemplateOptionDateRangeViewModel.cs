/*
 * Exposes a date range option as separate start and end dates. Both edit a shared
 * DateRangeOptionData and write it back as the option's value. Each setter keeps the start no
 * later than the end by moving the other date. Reset reads the range object again from the
 * restored value.
 */
using System;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionDateRangeViewModel : TemplateOptionViewModelBase
    {
        private DateRangeOptionData _dateRange;

        public TemplateOptionDateRangeViewModel(TemplateOptionDateRange option, TemplateFileViewModel parent) :
            base(option, parent)
        {
            // The range object is taken from the option value and changed in place by the setters.
            _dateRange = (DateRangeOptionData) option.Value;
        }

        public DateTime EndDate
        {
            get => _dateRange.EndDate;
            set
            {
                if (_dateRange.EndDate == value) return;
                _dateRange.EndDate = value;
                Value = _dateRange;
                RaisePropertyChanged(nameof(EndDate));
                RaisePropertyChanged(() => Value);
                // Moving the end before the start pulls the start along: with the start on day 10,
                // setting the end to day 5 makes both day 5. The nested StartDate setter then
                // finds EndDate equal to its value, so the moves stop there.
                if (StartDate > value)
                {
                    StartDate = value;
                }
            }
        }

        public DateTime StartDate
        {
            get => _dateRange.StartDate;
            set
            {
                if (_dateRange.StartDate == value) return;
                _dateRange.StartDate = value;
                Value = _dateRange;
                RaisePropertyChanged(nameof(StartDate));
                RaisePropertyChanged(() => Value);
                if (EndDate < value)
                {
                    EndDate = value;
                }
            }
        }

        public override void ResetValue()
        {
            base.ResetValue();
            // Reset may replace the value object, so the stored reference is refreshed before the
            // dates are announced.
            _dateRange = (DateRangeOptionData) Value;
            RaisePropertyChanged(() => StartDate);
            RaisePropertyChanged(() => EndDate);
        }
    }
}
