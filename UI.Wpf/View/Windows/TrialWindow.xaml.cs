/*
 * Window bound to a TrialViewModel. It closes from its Close or Continue buttons, or when the view
 * model raises CloseCommanded. It drops Topmost once the view model's Purchase button is clicked,
 * so other windows can appear above it.
 */
using System;
using System.Windows;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    /// <summary>
    /// Interaction logic for TrialWindow.xaml
    /// </summary>
    public partial class TrialWindow
    {
        #region Constructors
        public TrialWindow(TrialViewModel trial)
        {
            InitializeComponent();

            this.DataContext = trial;

            // These subscriptions let the view model drive the window. They are not removed in the
            // shown code, so the view model keeps references to this window.
            trial.Purchase.ButtonClicked += Purchase_ButtonClicked;
            trial.CloseCommanded += Trial_CloseCommanded;
        }
        #endregion Constructors

        #region Methods
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Purchase_ButtonClicked(object sender, System.EventArgs e)
        {
            this.Topmost = false;
        }

        private void Trial_CloseCommanded(object sender, EventArgs e)
        {
            this.Close();
        }
        #endregion Methods
    }
}
