/*
 * Code-behind for a user control whose data context is the view model passed to its constructor,
 * assigned before the XAML components are loaded.
 */
using System.Windows.Controls;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View
{
    /// <summary>
    /// Interaction logic for CreateCalendarControl.xaml
    /// </summary>
    public partial class CreateCalendarControl : UserControl
    {
        public CreateCalendarControl(CreateCalendarViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
