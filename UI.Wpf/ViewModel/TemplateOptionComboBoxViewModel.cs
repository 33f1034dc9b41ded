using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

public class TemplateOptionComboBoxViewModel : TemplateOptionViewModelBase
{
	public ObservableCollection<object> AllowedValues { get; } = new();

	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionComboBoxViewModel(TemplateOptionComboBox option, TemplateFileViewModel parent) : base(option, parent)
	{
		// Numeric entries are stored as ints. Min and max come from the first and last entries, so
		// the list is expected in ascending order; for example, 1..12 gives 1 and 12. An empty
		// numeric list takes the else branch and leaves both limits null.
		if(option.IsNumeric && option.AllowedValues.Count > 0)
		{
			foreach(var value in option.AllowedValues)
			{
				AllowedValues.Add(Convert.ToInt32(value));
			}
			MinNumericValue = Convert.ToInt32(option.AllowedValues.First());
			MaxNumericValue = Convert.ToInt32(option.AllowedValues.Last());
		}
		else
		{
			foreach(var value in option.AllowedValues)
			{
				AllowedValues.Add(value);
			}
		}
	}

	public int? Increment => (Option as TemplateOptionComboBox)?.Increment;

	public bool IsNumeric => (Option as TemplateOptionComboBox)?.IsNumeric ?? false;

	public int? MaxNumericValue { get; private set; }

	public int? MinNumericValue { get; private set; }

	public override void ResetValue()
	{
		// A numeric option with a step of 1 and more than ten values, shown as a spinner whose
		// values are doubles, writes its default as a double instead of using the base reset.
		// Nothing happens when the value is already the default.
		if(IsNumeric && Increment is 1 && AllowedValues.Count > 10)
		{
			if(!Option.IsDefault)
			{
				Option.Value = Convert.ToDouble(Option.DefaultValue);
				RaisePropertyChanged(() => Value);
				RefreshDependentControls();
			}
		}
		else
			base.ResetValue();
	}
}
