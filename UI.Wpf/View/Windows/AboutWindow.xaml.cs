/*
 * Code-behind for the about window. It refreshes the license details on the given view model
 * before binding to it. It closes from its close button and opens clicked hyperlink targets
 * through ProcessUtils.OpenWebPage.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;
using Pribedex.PrintableCal.Common;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow(AboutViewModel about)
        {
            InitializeComponent();
            // Refreshed before the view model becomes the data context, so the first binding pass
            // reads the updated license details.
            about.RefreshLicenseInfo();
            DataContext = about;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            ProcessUtils.OpenWebPage(((Hyperlink)sender).NavigateUri.AbsoluteUri);
        }

        private void RadButton_Click(object sender, RoutedEventArgs e)
        {
            // Drops this window's always-on-top state when that button is clicked; the window
            // itself stays open.
            Topmost = false;
        }
    }
}
