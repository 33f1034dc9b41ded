using System;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>The progress of a calendar generation, shown by the status window.</summary>
    public class Status : IStatus
    {
        public double PercentComplete { get; private set; }
        public string StatusDescription { get; private set; } = "";
        public event EventHandler StatusChanged;

        public void StartOperation(string message, double percentComplete)
        {
            StatusDescription = message;
            PercentComplete = Math.Min(100, Math.Max(0, percentComplete));
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public void EndOperation()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
