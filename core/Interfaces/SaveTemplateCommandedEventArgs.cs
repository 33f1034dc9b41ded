using System;

namespace Pribedex.PrintableCal.Interfaces
{
    /// <summary>The request to save a template, handed back unchanged when the user retries or
    /// saves despite validation warnings.</summary>
    public class SaveTemplateCommandedEventArgs : EventArgs
    {
    }
}
