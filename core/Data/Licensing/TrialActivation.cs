using System;

namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>A trial as the licence server grants it.</summary>
    public class TrialActivation
    {
        public DateTime Expiration_Date { get; set; }

        /// <summary>The code that identifies this installation's trial with the licence server.</summary>
        public string Subscription_Code { get; set; }
    }
}
