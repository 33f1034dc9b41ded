using System;

namespace Pribedex.PrintableCal.Common
{
    public static class VersionInfo
    {
        /// <summary>The version of the program running; the add-in sets it from its own assembly at start-up.</summary>
        public static Version CurrentVersion { get; set; } = typeof(VersionInfo).Assembly.GetName().Version;

        /// <summary>The version as shown to the user: "2.1.0", with the revision only when it isn't 0; "" for none.</summary>
        public static string GetVersion(Version version)
        {
            if (version == null) return "";
            return version.ToString(version.Revision > 0 ? 4 : version.Build >= 0 ? 3 : 2);
        }
    }
}
