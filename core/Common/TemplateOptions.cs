/*
 * Defines the options a template offers, each with a label, a default, a current value, whether it
 * is saved with the template, and an optional dependency on another option's label and value. The
 * base class starts the current value as a copy of the default and can reset it to one. Each
 * subclass fixes the kind of value and, for dates, months and weeks, normalizes the default before
 * the base stores it. The combo box keeps its allowed values as a list, either copied from the
 * caller or built from a numeric range. TimeslotOptionData is cloneable and compares by its three
 * times, so copies stay independent of the default and IsDefault still recognizes them.
 */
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
            // The value is a copy because a cloneable default such as TimeslotOptionData could
            // otherwise be changed through Value. Values that are not cloneable are stored as they
            // are.
            Value = CopyOf(defaultValue);
            IsPersistent = isPersistent;
            // A null dependency becomes "", so DependencyLabel is never null.
            DependencyLabel = dependentOn ?? "";
            DependencyValue = dependentValue;
        }

        public string Label { get; }
        public object Value { get; set; }
        public object DefaultValue { get; }
        /// <summary>
        /// Equals(object, object) calls the value's own override, so boxed numbers compare by value
        /// and a cloned TimeslotOptionData equals its default while its three times match.
        /// </summary>
        public bool IsDefault => Equals(Value, DefaultValue);
        public bool IsPersistent { get; }
        public string DependencyLabel { get; }
        public object DependencyValue { get; }

        public void ResetValue()
        {
            // A new copy each time, so edits made in place after a reset still leave DefaultValue
            // unchanged.
            Value = CopyOf(DefaultValue);
        }

        /// <summary>A value that is edited in place, such as the timeslots, is a copy, so editing it leaves the default as it was.</summary>
        private static object CopyOf(object value)
        {
            return value is ICloneable cloneable ? cloneable.Clone() : value;
        }
    }

    /// <summary>A choice from a list of values, or of whole numbers from a minimum to a maximum.</summary>
    public class TemplateOptionComboBox : TemplateOption
    {
        public TemplateOptionComboBox(string label, object defaultValue, object[] values, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
            // The caller's array is copied, so changing it later does not change AllowedValues.
            AllowedValues = new List<object>(values);
        }

        /// <summary>
        /// Passes the values on as persistent, with no dependency.
        /// </summary>
        public TemplateOptionComboBox(string label, object defaultValue, params object[] values)
            : this(label, defaultValue, values, true)
        {
        }

        public TemplateOptionComboBox(string label, int defaultValue, int minValue, int maxValue, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : this(label, defaultValue, minValue, maxValue, 1, isPersistent, dependentOn, dependentValue)
        {
        }

        public TemplateOptionComboBox(string label, int defaultValue, int minValue, int maxValue, int increment)
            : this(label, defaultValue, minValue, maxValue, increment, true, "", null)
        {
        }

        private TemplateOptionComboBox(string label, int defaultValue, int minValue, int maxValue, int increment, bool isPersistent, string dependentOn, object dependentValue)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
            AllowedValues = new List<object>();
            // Counts up from minValue in steps of increment while the value does not pass
            // maxValue. For example, 0..10 by 5 gives 0, 5, 10, and 0..9 by 5 gives 0, 5. A
            // minValue above maxValue gives an empty list.
            for (int value = minValue; value <= maxValue; value += increment) AllowedValues.Add(value);
            IsNumeric = true;
            // Only range choices set Increment; the list constructor leaves it null and IsNumeric
            // false.
            Increment = increment;
        }

        public List<object> AllowedValues { get; }
        public bool IsNumeric { get; }
        public int? Increment { get; }
    }

    public class TemplateOptionCheckbox : TemplateOption
    {
        public TemplateOptionCheckbox(string label, bool defaultValue, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
        }
    }

    /// <summary>How item times are written; the value is a TimeFormat.</summary>
    public class TemplateOptionTimeFormat : TemplateOption
    {
        public TemplateOptionTimeFormat(string label, TimeFormat defaultValue = TimeFormat.Default, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
        }
    }

    public class TemplateOptionDate : TemplateOption
    {
        /// <summary>
        /// The time of day is dropped, so the default is always midnight of that day.
        /// </summary>
        public TemplateOptionDate(string label, DateTime defaultValue, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue.Date, isPersistent, dependentOn, dependentValue)
        {
        }
    }

    public class TemplateOptionYear : TemplateOption
    {
        public TemplateOptionYear(string label, int defaultValue, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
        }
    }

    /// <summary>The path of an image file, empty for none.</summary>
    public class TemplateOptionImageSelector : TemplateOption
    {
        public TemplateOptionImageSelector(string label, string defaultPath, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultPath, isPersistent, dependentOn, dependentValue)
        {
        }
    }

    /// <summary>The first day of a week, the current week's by default; not kept with the template file.</summary>
    public class TemplateOptionStartWeekDate : TemplateOption
    {
        /// <summary>
        /// The default is worked out from today when the option is constructed, and the option is
        /// never persistent.
        /// </summary>
        public TemplateOptionStartWeekDate(string label, string dependentOn = "", object dependentValue = null)
            : base(label, StartOfWeek(DateTime.Today), false, dependentOn, dependentValue)
        {
        }

        private static DateTime StartOfWeek(DateTime date)
        {
            while (date.DayOfWeek != System.Globalization.DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek) date = date.AddDays(-1);
            return date;
        }
    }

    /// <summary>The first and last timeslots of a day and their length; the value is a TimeslotOptionData.</summary>
    public class TemplateOptionTimeslots : TemplateOption
    {
        public TemplateOptionTimeslots(string label, TimeslotOptionData defaultValue, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
        }
    }

    [Serializable]
    public class TimeslotOptionData : ICloneable
    {
        /// <summary>
        /// The parameterless default runs from 7:00 to 19:00 in 30-minute slots.
        /// </summary>
        public TimeslotOptionData()
            : this(new TimeSpan(7, 0, 0), new TimeSpan(19, 0, 0), TimeSpan.FromMinutes(30))
        {
        }

        public TimeslotOptionData(TimeSpan firstTimeslot, TimeSpan lastTimeslot, TimeSpan timeslotLength)
        {
            FirstTimeslot = firstTimeslot;
            LastTimeslot = lastTimeslot;
            TimeslotLength = timeslotLength;
        }

        public TimeSpan FirstTimeslot { get; set; }
        public TimeSpan LastTimeslot { get; set; }
        public TimeSpan TimeslotLength { get; set; }

        /// <summary>
        /// A shallow copy is enough because the three properties are TimeSpan values.
        /// </summary>
        public object Clone() => MemberwiseClone();

        /// <summary>
        /// Value equality, so IsDefault and ResetValue work with copies instead of one shared
        /// instance.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is TimeslotOptionData other && FirstTimeslot == other.FirstTimeslot && LastTimeslot == other.LastTimeslot && TimeslotLength == other.TimeslotLength;

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode() => FirstTimeslot.GetHashCode() ^ LastTimeslot.GetHashCode() ^ TimeslotLength.GetHashCode();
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
