using System.Windows.Controls;

namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for WelcomeControl.xaml
    /// </summary>
    public partial class WelcomeControl : UserControl
    {
        /// <summary>
        /// All layout and bindings for this control live in its XAML.
        /// </summary>
        public WelcomeControl()
        {
            InitializeComponent();
        }
    }
}
