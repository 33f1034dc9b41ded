/*
 * Binds the window to a StatusViewModel built from the given IStatus and this window's Dispatcher.
 */
using Pribedex.PrintableCal.Interfaces;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    /// <summary>
    /// Interaction logic for StatusWindow.xaml
    /// </summary>
    public partial class StatusWindow
    {
        public StatusWindow(IStatus status)
        {
            InitializeComponent();
            DataContext = new StatusViewModel(status, Dispatcher);
        }
    }
}
