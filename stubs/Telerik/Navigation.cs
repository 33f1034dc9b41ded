// Stand-in for Telerik's WPF navigation controls: RadMenu, RadMenuItem, RadTreeView,
// RadTabControl, RadTabItem (Telerik.Windows.Controls). Compile-only: each is the nearest WPF
// control, plus the members the views use.
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>Stands in for RadMenu: a WPF menu.</summary>
    public class RadMenu : Menu
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(RadMenu), new PropertyMetadata(Orientation.Horizontal));

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }
    }

    /// <summary>Stands in for RadMenuItem: a WPF menu item (Header, IsSubmenuOpen, Command).</summary>
    public class RadMenuItem : MenuItem
    {
        /// <summary>Telerik's Click, whose handlers take RadRoutedEventArgs.</summary>
        public static new readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            nameof(Click), RoutingStrategy.Bubble, typeof(Telerik.Windows.RadRoutedEventHandler), typeof(RadMenuItem));

        public new event Telerik.Windows.RadRoutedEventHandler Click
        {
            add => AddHandler(ClickEvent, value);
            remove => RemoveHandler(ClickEvent, value);
        }
    }

    /// <summary>Stands in for RadTreeView: a WPF tree view that also offers its scroll viewer and a
    /// SelectionChanged event.</summary>
    public class RadTreeView : TreeView
    {
        public static readonly DependencyProperty IsLineEnabledProperty =
            DependencyProperty.Register(nameof(IsLineEnabled), typeof(bool), typeof(RadTreeView));

        public bool IsLineEnabled
        {
            get => (bool)GetValue(IsLineEnabledProperty);
            set => SetValue(IsLineEnabledProperty, value);
        }

        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadTreeView));

        /// <summary>The scroll viewer of the tree's template (the WPF TreeView template names it
        /// _tv_scrollviewer_); null before the template is applied.</summary>
        public ScrollViewer ScrollViewer => GetTemplateChild("_tv_scrollviewer_") as ScrollViewer;

        public event SelectionChangedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }
    }

    /// <summary>Stands in for RadTabControl: a WPF tab control.</summary>
    public class RadTabControl : TabControl
    {
    }

    /// <summary>Stands in for RadTabItem: a WPF tab item.</summary>
    public class RadTabItem : TabItem
    {
    }
}
