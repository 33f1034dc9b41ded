/*
 * Code-behind for the template list, which scrolls a surrounding ScrollViewer by hand. Each wheel
 * notch moves two lines. Each new selection is scrolled into view after a deferred layout pass,
 * and the first selection is instead placed near the top of the viewport. Two fields carry state
 * across selection events: whether a first selection has happened, and which item was last
 * selected.
 */
using Telerik.Windows.Controls;
using System.Windows.Controls;

namespace UI.Wpf.View.Controls
{
    public partial class TemplateListControl : UserControl
    {
        /// <summary>
        /// Item seen on the last deferred pass; when the selection still equals it, no scroll is
        /// made.
        /// </summary>
        private object _previousSelectedItem;
        private bool _isFirstSelection = true;

        public TemplateListControl()
        {
            InitializeComponent();
        }

        private void ListBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Any negative delta, whatever its size, scrolls down two lines, and zero or positive
            // scrolls up two.
            if (e.Delta < 0)
            {
                ScrollViewer.LineDown();
                ScrollViewer.LineDown();
            }
            else
            {
                ScrollViewer.LineUp();
                ScrollViewer.LineUp();
            }
        }

        private void ListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ListBox listBox = (ListBox)sender;
            if (listBox.SelectedItem != null)
            {
                // Deferred through the dispatcher so containers and layout are current before
                // positions are read. The selection is checked again because it may have been
                // cleared meanwhile.
                listBox.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    listBox.UpdateLayout();

                    if (listBox.SelectedItem != null)
                    {
                        var selectedListBoxItem = listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) as ListBoxItem;

                        if (_isFirstSelection)
                        {
                            // Scroll the selected item into view
                            if (selectedListBoxItem != null)
                            {
                                var point = selectedListBoxItem.TranslatePoint(new System.Windows.Point(0, 0), ScrollViewer.Content as System.Windows.UIElement);
                                // Places the item 32 units below the viewport top; for example, an
                                // item at Y = 500 in the content gives offset 468.
                                ScrollViewer.ScrollToVerticalOffset(point.Y - 32);
                            }
                            else
                            {
                                // Without a generated container there is no position to read, so
                                // ScrollIntoView is used instead.
                                listBox.ScrollIntoView(listBox.SelectedItem);
                            }

                            _isFirstSelection = false;
                        }
                        else if (!Equals(listBox.SelectedItem, _previousSelectedItem))
                        {
                            listBox.ScrollIntoView(listBox.SelectedItem);
                        }

                        _previousSelectedItem = listBox.SelectedItem;
                    }
                }));
            }
        }

        private void TemplateFileDropDownButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RadToolTipService.HideTooltip(this);
        }

        private void TemplateListBox_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Keeps the custom message 32 units narrower than the list box whenever its size
            // changes.
            CustomMessage.Width = TemplateListBox.ActualWidth - 32;
        }
    }
}
