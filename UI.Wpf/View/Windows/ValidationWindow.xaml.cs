/*
 * Window that shows a TemplateValidationViewModel and closes from its close button.
 */
using System.Windows;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    /// <summary>
    /// Interaction logic for ValidationWindow.xaml
    /// </summary>
    public partial class ValidationWindow
    {
        #region Constructors
        public ValidationWindow(TemplateValidationViewModel validationViewModel)
        {
            // DataContext is assigned before InitializeComponent, so bindings created while the
            // XAML loads already see the view model.
            this.DataContext = validationViewModel;
            this.InitializeComponent();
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
