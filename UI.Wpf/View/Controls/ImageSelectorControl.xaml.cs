/*
 * Code-behind for a template option image picker. Any mouse press on its grid opens a file dialog
 * preset to the view model's current Value. Confirming stores the chosen path back into Value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for ImageSelectorControl.xaml
    /// </summary>
    public partial class ImageSelectorControl : UserControl
    {
        public ImageSelectorControl()
        {
            InitializeComponent();
        }

        private void Grid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            var viewModel = ((ViewModel.TemplateOptionImageSelectorViewModel)DataContext);

            var dialog = new Microsoft.Win32.OpenFileDialog();

            dialog.Filter = "All Image Types|*.bmp;*.gif;*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.tif;*.tiff;*.tga|All Files|*.*";
            // Convert.ToString turns a null Value into an empty string, so the dialog opens with
            // no preset name.
            dialog.FileName = Convert.ToString(viewModel.Value);

            var result = dialog.ShowDialog();

            if(result ==true)
                viewModel.Value = dialog.FileName;
            // The press is handled whether the dialog was confirmed or cancelled.
            e.Handled = true;
        }
    }
}
