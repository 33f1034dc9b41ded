using System;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>A whole number typed in or spun from MinValue to MaxValue in steps of SpinIncrement.</summary>
    public class TemplateOptionNumericEditor : TemplateOption
    {
        public TemplateOptionNumericEditor(string label, int defaultValue, int minValue, int maxValue, int spinIncrement = 1, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            SpinIncrement = spinIncrement;
        }

        public int MinValue { get; }
        public int MaxValue { get; }
        public int SpinIncrement { get; }
    }

    /// <summary>Free text.</summary>
    public class TemplateOptionTextEditor : TemplateOption
    {
        public TemplateOptionTextEditor(string label, string defaultValue, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
        }
    }

    /// <summary>A span of days from a start date to an end date; the value is a DateRangeOptionData.</summary>
    public class TemplateOptionDateRange : TemplateOption
    {
        public TemplateOptionDateRange(string label, DateRangeOptionData defaultValue, bool isPersistent = true, string dependentOn = "", object dependentValue = null)
            : base(label, defaultValue, isPersistent, dependentOn, dependentValue)
        {
        }
    }

    /// <summary>The value of a TemplateOptionDateRange. Serializable, because option values are kept
    /// with the template settings as serialized bytes.</summary>
    [Serializable]
    public class DateRangeOptionData : ICloneable
    {
        public DateRangeOptionData(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public object Clone() => MemberwiseClone();

        public override bool Equals(object obj) => obj is DateRangeOptionData other && StartDate == other.StartDate && EndDate == other.EndDate;

        public override int GetHashCode() => StartDate.GetHashCode() ^ EndDate.GetHashCode();
    }
}
