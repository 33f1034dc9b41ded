/*
 * Window bound to a WelcomeViewModel that closes from its close button or when the view model
 * raises CloseCommanded.
 */
using System;
using Telerik.Windows.Controls;
using System.Windows;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    /// <summary>
    /// Interaction logic for WelcomeWindow.xaml
    /// </summary>
    public partial class WelcomeWindow
    {
        #region Constructors
        public WelcomeWindow(WelcomeViewModel viewModel)
        {
            this.InitializeComponent();

            this.DataContext = viewModel;

            // This subscription lets the view model close the window without holding a direct
            // reference to it.
            viewModel.CloseCommanded += ViewModel_CloseCommanded;
        }
        #endregion Constructors

        #region Methods
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ViewModel_CloseCommanded(object sender, EventArgs e)
        {
            this.Close();
        }
        #endregion Methods
    }
}
