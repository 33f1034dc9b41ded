/*
 * Checkbox data-source option view model; it only passes the option to the base constructor.
 */
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

public class CalendarDataSourceTypeOptionCheckboxViewModel : CalendarDataSourceTypeOptionViewModelBase
{
	public CalendarDataSourceTypeOptionCheckboxViewModel(ICalendarSourceOption option) : base(option)
	{}
}
