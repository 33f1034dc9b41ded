// Stand-in for Telerik's RadToolTipService (Telerik.Windows.Controls). Compile-only.
using System.Windows;

namespace Telerik.Windows.Controls
{
    /// <summary>Stands in for RadToolTipService; the views only hide the tooltip of an element.</summary>
    public static class RadToolTipService
    {
        /// <summary>Closes the tooltip that an element shows; the WPF tooltips of the stand-ins
        /// close on their own, so this does nothing.</summary>
        public static void HideTooltip(UIElement element)
        {
        }
    }
}
