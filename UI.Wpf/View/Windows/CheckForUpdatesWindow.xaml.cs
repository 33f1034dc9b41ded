/*
 * Code-behind for the update check window, bound to the given view model. It closes from its close
 * button or when the view model raises CloseCommanded, and opens clicked hyperlinks through
 * ProcessUtils.OpenWebPage.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;
using Pribedex.PrintableCal.Common;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    public partial class CheckForUpdatesWindow
    {
        public CheckForUpdatesWindow(CheckForUpdatesViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseCommanded += ViewModel_CloseCommanded;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            ProcessUtils.OpenWebPage(((Hyperlink)sender).NavigateUri.AbsoluteUri);
        }

        /// <summary>
        /// Lets the view model end the dialog by raising an event instead of holding a reference to
        /// the window.
        /// </summary>
        private void ViewModel_CloseCommanded(object sender, System.EventArgs e)
        {
            Close();
        }
    }
}
