using System.Collections.Generic;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>A calendar source setting that is on or off; the value is a bool.</summary>
    public class CalendarSourceOptionCheckbox : ICalendarSourceOption
    {
        public CalendarSourceOptionCheckbox(string label, bool defaultValue)
        {
            Label = label;
            Value = defaultValue;
        }

        public string Label { get; }
        public object Value { get; set; }
    }

    /// <summary>A calendar source setting chosen from a list of values, or of whole numbers from a
    /// minimum to a maximum (IsNumeric).</summary>
    public class CalendarSourceOptionComboBox : ICalendarSourceOption
    {
        public CalendarSourceOptionComboBox(string label, object defaultValue, params object[] values)
        {
            Label = label;
            Value = defaultValue;
            AllowedValues = new List<object>(values);
        }

        public CalendarSourceOptionComboBox(string label, int defaultValue, int minValue, int maxValue)
        {
            Label = label;
            Value = defaultValue;
            AllowedValues = new List<object>();
            for (int value = minValue; value <= maxValue; value++) AllowedValues.Add(value);
            IsNumeric = true;
        }

        public string Label { get; }
        public object Value { get; set; }
        public List<object> AllowedValues { get; }
        public bool IsNumeric { get; }
    }
}
