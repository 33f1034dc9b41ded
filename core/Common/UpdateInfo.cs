using System;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>The outcome of an update check.</summary>
    public class UpdateInfo : EventArgs
    {
        /// <summary>The version running.</summary>
        public Version CurrentVersion { get; set; }

        /// <summary>The version the update server offers; null when the check failed.</summary>
        public Version AvailableVersion { get; set; }

        public bool UpdateIsAvailable => AvailableVersion != null && CurrentVersion != null && AvailableVersion > CurrentVersion;

        /// <summary>Why the check failed; null when it succeeded.</summary>
        public string ErrorMessage { get; set; }
    }
}
