/*
 * Code-behind for the purchase window, bound to the given view model. It closes from its close
 * button or as soon as the view model raises LicenseUpgraded, so a completed upgrade dismisses the
 * dialog.
 */
using System.Windows;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    /// <summary>
    /// Interaction logic for PurchaseWindow.xaml
    /// </summary>
    public partial class PurchaseWindow
    {
        public PurchaseWindow(PurchaseViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            viewModel.LicenseUpgraded += ViewModel_LicenseUpgraded;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            base.Close();
        }

        private void ViewModel_LicenseUpgraded(object sender, System.EventArgs e)
        {
            base.Close();
        }
    }
}
