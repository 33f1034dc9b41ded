/*
 * Code-behind that drives three colour pickers for background, border and foreground, each built
 * from a drop-down button, a colour selector and an editor button. Picking a colour in a selector
 * closes its drop-down. The editor buttons open a modal ColorEditorWindow seeded with the
 * selector's current colour and copy its result back. The background and border pickers also have
 * a transparent button that closes the drop-down and sets the colour to Transparent. Each colour
 * has its own set of handlers, and each handler touches only the XAML elements named for that
 * colour.
 */
using Telerik.Windows.Controls;
using System;
using System.Windows;
using System.Windows.Media;

namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for AppearanceControl.xaml
    /// </summary>
    public partial class AppearanceControl
    {
        #region Constructors
        public AppearanceControl()
        {
            this.InitializeComponent();
        }
        #endregion Constructors

        #region Methods
        private void BackgroundColorSelector_SelectedColorChanged(object sender, EventArgs e)
        {
            // Closing the drop-down here makes a single pick end the interaction, so the palette
            // does not stay open over the control.
            this.BackgroundColorButton.IsOpen = false;
        }

        private void BorderColorSelector_SelectedColorChanged(object sender, EventArgs e)
        {
            this.BorderColorButton.IsOpen = false;
        }

        private void ForegroundColorSelector_SelectedColorChanged(object sender, EventArgs e)
        {
            this.ForegroundColorButton.IsOpen = false;
        }

        private void BackgroundColorEditor_Click(object sender, RoutedEventArgs e)
        {
            var colorEditor = new ColorEditorWindow(this.BackgroundColorSelector.SelectedColor);
            // ShowDialog returns a nullable bool, and only an explicit true copies the colour
            // back; a cancelled dialog returns false, so the selector keeps its old colour.
            if (colorEditor.ShowDialog() == true)
                this.BackgroundColorSelector.SelectedColor = colorEditor.SelectedColor;
        }

        private void BorderColorEditor_Click(object sender, RoutedEventArgs e)
        {
            var colorEditor = new ColorEditorWindow(this.BorderColorSelector.SelectedColor);
            if (colorEditor.ShowDialog() == true)
                this.BorderColorSelector.SelectedColor = colorEditor.SelectedColor;
        }

        private void ForegroundColorEditor_Click(object sender, RoutedEventArgs e)
        {
            var colorEditor = new ColorEditorWindow(this.ForegroundColorSelector.SelectedColor);
            if (colorEditor.ShowDialog() == true)
                this.ForegroundColorSelector.SelectedColor = colorEditor.SelectedColor;
        }

        private void TransparentBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            this.BackgroundColorButton.IsOpen = false;
            // Transparent is the fully transparent colour (alpha 0), so the background stops
            // painting while still holding a Color value.
            this.BackgroundColorSelector.SelectedColor = Colors.Transparent;
        }

        private void TransparentBorderButton_Click(object sender, RoutedEventArgs e)
        {
            this.BorderColorButton.IsOpen = false;
            this.BorderColorSelector.SelectedColor = Colors.Transparent;
        }
        #endregion Methods
    }
}
