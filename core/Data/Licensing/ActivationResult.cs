using System.Collections.Generic;

namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>The licence server's answer to activating a licence key on a computer.</summary>
    public class ActivationResult
    {
        /// <summary>Why the key was not activated; the numbers are those the licence server sends.</summary>
        public enum ErrorType
        {
            None = 0,
            /// <summary>An expired key of an old version; it can be upgraded at a discount.</summary>
            Expired = 1,
            /// <summary>The key's subscription has been canceled.</summary>
            Canceled = 2,
            /// <summary>The key is activated on as many computers as it allows (Activations lists them).</summary>
            Limit = 3,
            /// <summary>No seat is left for the name entered: it differs from the name used before.</summary>
            NoSeats = 4,
            /// <summary>The licence server does not know the key.</summary>
            Invalid = 5
        }

        public ErrorType Error { get; set; }

        /// <summary>The computers the key is activated on.</summary>
        public List<Activation> Activations { get; set; }

        /// <summary>The key's subscription; null for an invalid key.</summary>
        public Subscription Subscription { get; set; }
    }
}
