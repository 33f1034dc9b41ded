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
    }

    /// <summary>Stands in for RadMenuItem: a WPF menu item (Header, IsSubmenuOpen, Command).</summary>
    public class RadMenuItem : MenuItem
    {
    }

    /// <summary>Stands in for RadTreeView: a WPF tree view that also offers its scroll viewer and a
    /// SelectionChanged event.</summary>
    public class RadTreeView : TreeView
    {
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
