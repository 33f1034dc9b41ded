/*
 * Presents a numeric template option as an integer, with a minimum, maximum and spin step copied
 * from the option at construction.
 */
using System;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionNumericEditorViewModel : TemplateOptionViewModelBase
    {
        public TemplateOptionNumericEditorViewModel(TemplateOptionNumericEditor option,
            TemplateFileViewModel parent) : base(option, parent)
        {
            MinValue = option.MinValue;
            MaxValue = option.MaxValue;
            Increment = option.SpinIncrement;
        }

        public int Increment { get; }

        public int MaxValue { get; }

        public int MinValue { get; }

        public int NumericValue
        {
            // Convert.ToInt32 rounds a stored fractional value to the nearest whole number with
            // ties going to even, so 2.5 reads as 2.
            get => Convert.ToInt32(Value);
            set
            {
                if (NumericValue == value) return;
                Value = value;
                RaisePropertyChanged(nameof(NumericValue));
            }
        }

        public override void ResetValue()
        {
            // Resetting changes Value without touching NumericValue, so the integer view is
            // announced explicitly.
            base.ResetValue();
            RaisePropertyChanged(() => NumericValue);
        }
    }
}
