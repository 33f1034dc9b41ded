/*
 * Code-behind for the purchase control; each hyperlink it raises RequestNavigate for passes its
 * absolute URI to ProcessUtils.OpenWebPage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for PurchaseControl.xaml
    /// </summary>
    public partial class PurchaseControl : UserControl
    {
        public PurchaseControl()
        {
            InitializeComponent();
            
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            
            // The sender must be a Hyperlink with an absolute NavigateUri, since AbsoluteUri
            // throws for relative URIs.
            ProcessUtils.OpenWebPage(((Hyperlink)sender).NavigateUri.AbsoluteUri);
        }
    }
}
