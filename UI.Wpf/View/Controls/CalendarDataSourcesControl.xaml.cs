/*
 * Code-behind for a tree of calendar data source types, each holding calendars, which reads a
 * CalendarDataSourcesViewModel from the DataContext. When the data context is set, the control
 * subscribes to the type collection so that added types scroll the tree to the bottom. If there
 * are no types yet, it opens the add-calendar submenu. Pressing Return in the tree ends name
 * editing on the first calendar found in edit mode.
 */
using Telerik.Windows.Controls;
using UI.Wpf.ViewModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Specialized;

namespace UI.Wpf.View.Controls
{
    public partial class CalendarDataSourcesControl : UserControl
    {
        public CalendarDataSourcesControl()
        {
            InitializeComponent();
        }

        private void CalendarDataSourceTypes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // NewItems is null on removal or reset, and null > 0 is false in C#, so those changes
            // never scroll.
            if(e.NewItems?.Count > 0)
            {
                // The null-conditional skips scrolling when the tree exposes no scroll viewer.
                this.CalendarTree.ScrollViewer?.ScrollToBottom();
            }
        }

        private void CalendarTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Only a CalendarDataSourcesViewModel context is acted on; with any other
                // DataContext the key passes through untouched.
                var viewModel = DataContext as CalendarDataSourcesViewModel;

                if (viewModel != null)
                {
                    foreach(var tvi in viewModel.CalendarDataSourceTypes)
                    {
                        // Searches type by type and stops at the first calendar in name edit mode,
                        // even if several are editing.
                        var editingCalendar = tvi.Calendars.FirstOrDefault(x => x.IsNameInEditMode);

                        if(editingCalendar != null)
                        {
                            editingCalendar.IsNameInEditMode = false;
                            // Marking the preview event handled keeps Return from reaching the
                            // tree's own key handling.
                            e.Handled = true;
                            break;
                        }
                    }
                }
            }
        }

        private void CalendarTree_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems?.Count > 0 && this.CalendarTree.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                var calendar = e.AddedItems[0] as CalendarDataSourceViewModel;
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = DataContext as CalendarDataSourcesViewModel;

            if (viewModel != null)
            {
                viewModel.CalendarDataSourceTypes.CollectionChanged += CalendarDataSourceTypes_CollectionChanged;

                // With an empty type list the add-calendar submenu opens at once.
                if (viewModel.CalendarDataSourceTypes.Count == 0)
                {
                    AddCalendarMenuItem.IsSubmenuOpen = true;
                }
            }

            
        }
    }
}
