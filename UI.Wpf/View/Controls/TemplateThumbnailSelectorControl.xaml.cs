using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for TemplateThumbnailSelectorControl.xaml
    /// </summary>
    public partial class TemplateThumbnailSelectorControl : UserControl
    {
        public TemplateThumbnailSelectorControl()
        {
            InitializeComponent();
        }

        private void Grid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            // DataContext must be a SaveAsTemplateViewModel, or this cast throws.
            var viewModel = ((ViewModel.SaveAsTemplateViewModel)DataContext);

            var dialog = new Microsoft.Win32.OpenFileDialog();

            dialog.Filter = "All Image Types|*.bmp;*.gif;*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.tif;*.tiff;*.tga|All Files|*.*";

            var result = dialog.ShowDialog();

            if(result ==true)
            {
                // Create source.
                BitmapImage bi = new BitmapImage();
                try
                {
                    using (var stream = File.OpenRead(dialog.FileName))
                    {
                        // BitmapImage.StreamSource must be set in a BeginInit/EndInit block
                        bi.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the stream can be closed
                        // when the using block ends.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = stream;
                        bi.EndInit();
                        // This line is important, it ensures the BitmapImage is ready regardless of where it's used.
                        bi.Freeze();
                    }
                }
                catch (Exception)
                {
                    // The chosen file could not be read or decoded as an image; keep the current thumbnail.
                    e.Handled = true;
                    return;
                }


                viewModel.TemplateThumbnail = bi;

            }
            
            // Handled whether or not a file was chosen, so the click goes no further.
            e.Handled = true;
        }
    }
}
