/*
 * Window showing a carousel of template files bound to the given view model. It scrolls the
 * selected item into view at several points: in the constructor, on Loaded, when the window
 * becomes visible, and on every selection change. Each constructed window is added to a static
 * list so that ShowOnTop can change Topmost for all of them at once. The close button hides the
 * window rather than closing it, so an instance can be shown again and stays in the list. Handler
 * exceptions are reported through FormError.ShowError, and a left-button press anywhere drags the
 * window.
 */
using System;
using Telerik.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using Pribedex.PrintableCal.Common;
using System.Collections.Generic;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.Windows
{
    /// <summary>
    /// Interaction logic for TemplateCarouselWindow.xaml
    /// </summary>
    public partial class TemplateCarouselWindow
    {
        #region Fields
        /// <summary>
        /// Static, so it is shared by every instance; the shown code adds to it in the constructor
        /// and never removes from it.
        /// </summary>
        private static IList<TemplateCarouselWindow> _windowInstances = new List<TemplateCarouselWindow>();
        #endregion Fields

        #region Constructors
        public TemplateCarouselWindow(BaseSelectableTemplateViewModel viewModel)
        {
            this.InitializeComponent();

            this.DataContext = viewModel;
            // Layout has not run yet at this point, so the same call is repeated in Window_Loaded
            // and when the window becomes visible.
            this.TemplateFileCarousel.BringDataItemIntoView(this.TemplateFileCarousel.SelectedItem);
            _windowInstances.Add(this);
        }
        #endregion Constructors

        #region Methods
        public static void ShowOnTop(bool value)
        {
            foreach (var window in _windowInstances)
            {
                // Each window is wrapped on its own, so an exception from one window is swallowed
                // and the loop still updates the rest.
                try
                {
                    window.Topmost = value;
                }
                catch
                { }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hiding keeps the instance and its carousel state alive for reuse;
                // Window_IsVisibleChanged then scrolls the selection back into view when it is
                // shown again.
                this.Hide();
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        private void TemplateFileCarousel_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            try
            {
                this.TemplateFileCarousel.BringDataItemIntoView(this.TemplateFileCarousel.SelectedItem);
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // IsVisibleChanged fires on both hide and show, and scrolling is only useful when
                // the window is becoming visible.
                if (this.IsVisible)
                {
                    this.TemplateFileCarousel.BringDataItemIntoView(this.TemplateFileCarousel.SelectedItem);
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.TemplateFileCarousel.BringDataItemIntoView(this.TemplateFileCarousel.SelectedItem);
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException unless the left mouse button is down,
                // so other buttons are filtered out first.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }
        #endregion Methods
    }
}
