/*
 * Base view model for one data-source option: Label and Value go straight to the wrapped option,
 * which holds the state, while the view model adds change notifications. DependsOnOption and
 * DependsOnValue are only stored and announced here.
 */
using GalaSoft.MvvmLight;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel;

public abstract class CalendarDataSourceTypeOptionViewModelBase : BaseViewModel
{
	private CalendarDataSourceTypeOptionViewModelBase _dependsOnOption;
	private object _dependsOnValue;

	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	protected CalendarDataSourceTypeOptionViewModelBase(ICalendarSourceOption option)
	{
		Option = option;
	}

	public CalendarDataSourceTypeOptionViewModelBase DependsOnOption
	{
		get => _dependsOnOption;
		set
		{
			if(_dependsOnOption == value) return;
			_dependsOnOption = value;
			RaisePropertyChanged(nameof(DependsOnOption));
		}
	}

	public object DependsOnValue
	{
		get => _dependsOnValue;
		set
		{
			if(_dependsOnValue == value) return;
			_dependsOnValue = value;
			RaisePropertyChanged(nameof(DependsOnValue));
		}
	}

	public string Label => Option.Label;

	public virtual object Value
	{
		get => Option.Value;
		set
		{
			// The == here compares object references, so two boxed copies of the same number or
			// flag count as different and still write and notify.
			if(Option.Value == value) return;
			Option.Value = value;
			RaisePropertyChanged(nameof(Value));
		}
	}

	protected ICalendarSourceOption Option { get; }
}
