/*
 * Code-behind for the license activation window: it binds the given view model after loading the
 * XAML and closes when its close button is clicked.
 */
using System.Windows;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    public partial class ActivateLicenseWindow
    {
        public ActivateLicenseWindow(ActivateLicenseViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            base.Close();
        }
    }
}
