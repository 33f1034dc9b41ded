// Stand-in for the Telerik UI for WPF members that the Microsoft 365 source's add-calendar window
// (013 AddExchangeOnlineSourceWindow and its view models) uses, beyond those of the UI.Wpf views:
// RadObservableCollection (Telerik.Windows.Data), RadRoutedEventArgs (Telerik.Windows),
// EventToCommandBehavior with EventBinding, RadBusyIndicator and RadTreeViewItem
// (Telerik.Windows.Controls). RadObservableCollection works (the view models fill it); the rest
// is compile-only.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Data
{
    /// <summary>Stands in for RadObservableCollection: an observable collection that adds many items at once.</summary>
    public class RadObservableCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                Add(item);
        }
    }
}

namespace Telerik.Windows
{
    /// <summary>Stands in for RadRoutedEventArgs: the arguments of Telerik's routed events.</summary>
    public class RadRoutedEventArgs : RoutedEventArgs
    {
    }

    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);
}

namespace Telerik.Windows.Controls
{
    /// <summary>Stands in for EventToCommandBehavior: the event bindings attached to an element.</summary>
    public static class EventToCommandBehavior
    {
        public static readonly DependencyProperty EventBindingsProperty = DependencyProperty.RegisterAttached(
            "EventBindings", typeof(EventBindingCollection), typeof(EventToCommandBehavior));

        public static EventBindingCollection GetEventBindings(DependencyObject element)
        {
            var bindings = (EventBindingCollection)element.GetValue(EventBindingsProperty);
            if (bindings == null)
            {
                bindings = new EventBindingCollection();
                element.SetValue(EventBindingsProperty, bindings);
            }
            return bindings;
        }
    }

    public class EventBindingCollection : FreezableCollection<EventBinding>
    {
    }

    /// <summary>Stands in for EventBinding: an event of the element, by name, and the command it runs.</summary>
    public class EventBinding : Freezable
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(EventBinding));

        public string EventName { get; set; }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override Freezable CreateInstanceCore() => new EventBinding();
    }

    /// <summary>Stands in for RadBusyIndicator: a content control with a busy state.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }
    }

    /// <summary>Stands in for RadTreeViewItem: a WPF tree view item.</summary>
    public class RadTreeViewItem : TreeViewItem
    {
    }
}
