namespace Pribedex.PrintableCal.Common
{
    /// <summary>How an item's time is written.</summary>
    public enum TimeFormat
    {
        /// <summary>The system's short time pattern, e.g. "3:30 PM" or "15:30".</summary>
        Default,
        /// <summary>Minutes only when not zero, with a one-letter suffix, e.g. "3p" or "3:30p".</summary>
        Short,
        /// <summary>"3:30 PM".</summary>
        Hour12,
        /// <summary>"15:30".</summary>
        Hour24,
        /// <summary>"1530".</summary>
        Military,
        /// <summary>"3:30".</summary>
        Numeric
    }

    public enum ScheduleItemType
    {
        Event,
        Task
    }
}
