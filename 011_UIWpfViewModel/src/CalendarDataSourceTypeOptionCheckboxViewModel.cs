/*
 * Wraps a calendar source option as a checkbox, relying on the base class for label and value
 * binding.
 */
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class
        CalendarDataSourceTypeOptionCheckboxViewModel : CalendarDataSourceTypeOptionViewModelBase
    {
        public CalendarDataSourceTypeOptionCheckboxViewModel(
            ICalendarSourceOption option) : base(option)
        {
        }
    }
}
