/*
 * Window that shows the given PurchaseViewModel as its DataContext and closes from its close
 * button.
 */
using System.Windows;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    /// <summary>
    /// Interaction logic for UpgradeWindow.xaml
    /// </summary>
    public partial class UpgradeWindow
    {
        #region Constructors
        public UpgradeWindow(PurchaseViewModel viewModel)
        {
            this.InitializeComponent();

            this.DataContext = viewModel;
        }
        #endregion Constructors

        #region Methods
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion Methods
    }
}
