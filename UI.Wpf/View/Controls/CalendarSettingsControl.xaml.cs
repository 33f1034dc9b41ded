/*
 * Code-behind for the calendar settings control, which only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for CalendarSettingsControl.xaml
    /// </summary>
    public partial class CalendarSettingsControl : UserControl
    {

        public CalendarSettingsControl()
        {
            InitializeComponent();
        }
    }
}
