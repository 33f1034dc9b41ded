// Stand-in for Telerik's WPF text controls: RadWatermarkTextBox and Label
// (Telerik.Windows.Controls). Compile-only: they are the WPF TextBox and Label.
namespace Telerik.Windows.Controls
{
    /// <summary>Stands in for RadWatermarkTextBox: a plain WPF text box.</summary>
    public class RadWatermarkTextBox : System.Windows.Controls.TextBox
    {
    }

    /// <summary>Stands in for Telerik's Label: a plain WPF label.</summary>
    public class Label : System.Windows.Controls.Label
    {
    }
}
