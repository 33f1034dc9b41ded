using System.ComponentModel;

namespace Pribedex.PrintableCal.Common.Licensing
{
    /// <summary>
    /// The editions of the program, from none to the top one; the order is the order of what they
    /// allow. The descriptions are the names shown to the user.
    /// </summary>
    public enum LicenseType
    {
        /// <summary>No licence known: no subscription, or a licence that could not be read.</summary>
        [Description("PrintableCal (unlicensed)")]
        None = 0,
        /// <summary>The free edition, which everyone has without a subscription or after a trial.</summary>
        [Description("PrintableCal Lite")]
        Lite,
        [Description("PrintableCal Basic")]
        Basic,
        [Description("PrintableCal Standard")]
        Standard,
        [Description("PrintableCal Premium")]
        Premium,
        /// <summary>The top edition; a trial allows what it allows.</summary>
        [Description("PrintableCal Ultimate")]
        Ultimate
    }

    /// <summary>The features whose use depends on the licence.</summary>
    public enum FeatureType
    {
        /// <summary>Customizing a template; free.</summary>
        CustomizeTemplate,
        /// <summary>Importing a template file into the user's templates; paid.</summary>
        ImportTemplate,
        /// <summary>Exporting a template to a file; paid.</summary>
        Export
    }
}
