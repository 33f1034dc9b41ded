using System.Windows.Controls;

namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for SelectTemplateControl.xaml
    /// </summary>
    public partial class SelectTemplateControl : UserControl
    {
        /// <summary>
        /// All layout and bindings for this control live in its XAML.
        /// </summary>
        public SelectTemplateControl()
        {
            InitializeComponent();
        }
    }
}
