/*
 * Code-behind whose only work is loading the control's XAML-defined content through
 * InitializeComponent in its constructor.
 */
namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for ActivateLicenseControl.xaml
    /// </summary>
    public partial class ActivateLicenseControl
    {
        #region Constructors
        public ActivateLicenseControl()
        {
            this.InitializeComponent();
        }
        #endregion Constructors
    }
}
