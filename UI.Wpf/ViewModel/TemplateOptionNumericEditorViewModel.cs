/*
 * Edits an integer option within the minimum, maximum and spin step copied from the option,
 * exposing Value as an int through NumericValue.
 */
using System;
using Pribedex.PrintableCal.Common;
using GalaSoft.MvvmLight;
using System.Linq.Expressions;

namespace UI.Wpf.ViewModel;

public class TemplateOptionNumericEditorViewModel : TemplateOptionViewModelBase
{
	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionNumericEditorViewModel(TemplateOptionNumericEditor option, TemplateFileViewModel parent) : base(option, parent)
	{
		MinValue  = option.MinValue;
		MaxValue  = option.MaxValue;
		Increment = option.SpinIncrement;
	}

	public int Increment { get; }

	public int MaxValue { get; }

	public int MinValue { get; }

	public int NumericValue
	{
		// Convert.ToInt32 turns a null Value into 0 and rounds a double to the nearest int, halves
		// to even, so 2.5 reads as 2.
		get => Convert.ToInt32(Value);
		set
		{
			if(NumericValue == value) return;
			Value = value;
			RaisePropertyChanged(nameof(NumericValue));
		}
	}

	public override void ResetValue()
	{
		base.ResetValue();
		RaisePropertyChanged(() => NumericValue);
	}
}
