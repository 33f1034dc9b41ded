/*
 * Wraps a combo-box data-source option; its allowed values are copied once at construction, so
 * later changes to the option's list never show, and IsNumeric reads the option's flag.
 */
using System.Collections.ObjectModel;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

public class CalendarDataSourceTypeOptionComboBoxViewModel : CalendarDataSourceTypeOptionViewModelBase
{
	public ObservableCollection<object> AllowedValues { get; } = new();

	public CalendarDataSourceTypeOptionComboBoxViewModel(CalendarSourceOptionComboBox option) : base(option)
	{
		foreach(var value in option.AllowedValues)
		{
			AllowedValues.Add(value);
		}
	}

	public bool IsNumeric => (Option as CalendarSourceOptionComboBox)?.IsNumeric ?? false;
}
