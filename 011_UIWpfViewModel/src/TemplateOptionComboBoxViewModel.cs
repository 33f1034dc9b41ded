/*
 * Wraps a combo-box template option. For numeric options the allowed values are converted to
 * integers and the first and last entries become the bounds; other options keep their values as
 * given. Resetting has a special path for numeric options with a step of one and otherwise defers
 * to the base.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionComboBoxViewModel : TemplateOptionViewModelBase
    {
        public TemplateOptionComboBoxViewModel(TemplateOptionComboBox option,
            TemplateFileViewModel parent) : base(option, parent)
        {
            // The bounds assume AllowedValues is in ascending order: the first entry is the
            // minimum and the last the maximum, so 8, 10, 12 gives 8 and 12. A numeric option with
            // an empty list falls through to the else branch and leaves both bounds null.
            if (option.IsNumeric && option.AllowedValues.Count > 0)
            {
                foreach (var allowedValue in option.AllowedValues)
                {
                    AllowedValues.Add(Convert.ToInt32(allowedValue));
                }

                MinNumericValue = Convert.ToInt32(option.AllowedValues.First());
                MaxNumericValue = Convert.ToInt32(option.AllowedValues.Last());
            }
            else
            {
                foreach (var allowedValue in option.AllowedValues)
                {
                    AllowedValues.Add(allowedValue);
                }
            }
        }

        public ObservableCollection<object> AllowedValues { get; } = new ObservableCollection<object>();

        public int? Increment => ((TemplateOptionComboBox) Option)?.Increment;

        public bool IsNumeric => ((TemplateOptionComboBox) Option)?.IsNumeric == true;

        public int? MaxNumericValue { get; private set; }

        public int? MinNumericValue { get; private set; }

        public override void ResetValue()
        {
            // A numeric option with a step of one is reset by writing its default, as a double,
            // straight to the option, then notifying Value and dependent controls. An option
            // already at its default is left untouched.
            if (IsNumeric && Increment is int increment && increment == 1)
            {
                if (Option.IsDefault == false)
                {
                    Option.Value = Convert.ToDouble(Option.DefaultValue);
                    RaisePropertyChanged(() => Value);
                    RefreshDependentControls();
                }
            }
            else
            {
                base.ResetValue();
            }
        }
    }
}
