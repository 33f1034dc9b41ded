/*
 * Modal color dialog: the constructor seeds the editor with a color, OK or Cancel sets
 * DialogResult and closes, and SelectedColor then reads the editor's current color.
 */
using System.Windows;
using System.Windows.Media;

namespace UI.Wpf.View.Controls
{
    public partial class ColorEditorWindow : Window
    {
        public Color SelectedColor => ColorEditor.SelectedColor;

        public ColorEditorWindow(Color color)
        {
            InitializeComponent();
            ColorEditor.SelectedColor = color;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

    }
}
