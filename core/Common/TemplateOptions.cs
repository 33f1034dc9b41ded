using System;
using System.Collections.Generic;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Base of the template options. A persistent option's value is saved with the template file;
    /// an option that depends on another applies only while that option holds dependentValue.
    /// </summary>
    public abstract class TemplateOption : ITemplateOption
    {
        protected TemplateOption(string label, object defaultValue, bool isPersistent, string dependentOn, object dependentValue)
        {
            Label = label;
            DefaultValue = defaultValue;
            Value = defaultValue;
            IsPersistent = isPersistent;
            DependencyLabel = dependentOn ?? "";
            DependencyValue = dependentValue;
        }

        public string Label { get; }
        public object Value { get; set; }
        public object DefaultValue { get; }
        public bool IsDefault => Equals(Value, DefaultValue);
        public bool IsPersistent { get; }
        public string DependencyLabel { get; }
        public object DependencyValue { get; }

        public void ResetValue()
        {
            Value = DefaultValue;
        }
    }

    /// <summary>A choice from a list of values.</summary>
    public class TemplateOptionComboBox : TemplateOption
    {
        public TemplateOptionComboBox(string label, object defaultValue, object[] values, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
            AllowedValues = new List<object>(values);
        }

        public List<object> AllowedValues { get; }
    }

    /// <summary>A month, kept as the first day of that month.</summary>
    public class TemplateOptionMonthAndYear : TemplateOption
    {
        public TemplateOptionMonthAndYear(string label, DateTime defaultValue, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, new DateTime(defaultValue.Year, defaultValue.Month, 1), isPersistent, dependentOn, dependentValue)
        {
        }
    }
}
