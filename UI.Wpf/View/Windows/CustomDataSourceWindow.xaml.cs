/*
 * Code-behind for an informational window whose handlers either close it or open the contact page
 * in the web browser through ProcessUtils.OpenWebPage.
 */
using System.Windows;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.View.Windows
{
    public partial class CustomDataSourceWindow
    {
        public CustomDataSourceWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ContactUsButton_Click(object sender, RoutedEventArgs e)
        {
            ProcessUtils.OpenWebPage("https://www.calendar-maker.example/Contact-Us");
        }
    }
}
