// Stand-in for Telerik's RadCarousel and its SelectionChangeEventArgs (Telerik.Windows.Controls).
// Compile-only: an items control with a selected item, a SelectionChanged event of that argument
// type, and BringDataItemIntoView.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>Stands in for the argument of RadCarousel.SelectionChanged.</summary>
    public class SelectionChangeEventArgs : EventArgs
    {
    }

    /// <summary>Stands in for RadCarousel: a WPF items control with SelectedItem.</summary>
    public class RadCarousel : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(RadCarousel),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public event EventHandler<SelectionChangeEventArgs> SelectionChanged;

        /// <summary>Brings the item that shows a data item into view; the stand-in has no carousel
        /// panel to turn, so this does nothing.</summary>
        public void BringDataItemIntoView(object dataItem)
        {
        }
    }
}
