using System;

namespace Pribedex.PrintableCal.Interfaces
{
    /// <summary>Progress of a long operation, such as generating a calendar.</summary>
    public interface IStatus
    {
        double PercentComplete { get; }
        string StatusDescription { get; }
        event EventHandler StatusChanged;
        void StartOperation(string message, double percentComplete);
        void EndOperation();
    }
}
