/*
 * Code-behind whose only work is loading the control's XAML-defined content through
 * InitializeComponent in its constructor.
 */
namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for ActivateTrialControl.xaml
    /// </summary>
    public partial class ActivateTrialControl
    {
        #region Constructors
        public ActivateTrialControl()
        {
            this.InitializeComponent();
        }
        #endregion Constructors
    }
}
