/*
 * Edits a date-range option through separate start and end properties that change the range held
 * in _dateRange and write it back as Value. The setters keep start no later than end, and a reset
 * re-reads the range from the option.
 */
using System;
using Pribedex.PrintableCal.Common;
using GalaSoft.MvvmLight;
using System.Linq.Expressions;

namespace UI.Wpf.ViewModel;

public class TemplateOptionDateRangeViewModel : TemplateOptionViewModelBase
{
	private DateRangeOptionData _dateRange;

	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionDateRangeViewModel(TemplateOptionDateRange option, TemplateFileViewModel parent) : base(option, parent)
	{
		_dateRange = (DateRangeOptionData)option.Value;
	}

	public DateTime EndDate
	{
		get => _dateRange.EndDate;
		set
		{
			if(_dateRange.EndDate == value) return;
			_dateRange.EndDate = value;
			Value = _dateRange;
			RaisePropertyChanged(nameof(EndDate));
			RaisePropertyChanged(() => Value);
			// Moving the end before the start pulls the start to it: with 10 to 20 March, setting
			// the end to 5 March sets the start to 5 March, whose own check then stops.
			if(StartDate > value) StartDate = value;
		}
	}

	public DateTime StartDate
	{
		get => _dateRange.StartDate;
		set
		{
			if(_dateRange.StartDate == value) return;
			_dateRange.StartDate = value;
			Value = _dateRange;
			RaisePropertyChanged(nameof(StartDate));
			RaisePropertyChanged(() => Value);
			if(EndDate < value) EndDate = value;
		}
	}

	public override void ResetValue()
	{
		base.ResetValue();
		_dateRange = (DateRangeOptionData)Option.Value;
		RaisePropertyChanged(() => StartDate);
		RaisePropertyChanged(() => EndDate);
	}
}
