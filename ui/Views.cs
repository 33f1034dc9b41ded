using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>
    /// The plain WPF content of the panes that UI.Wpf has no view for (Customize Template, Save as
    /// Template, Insert Date, Mini Calendar and Legend): a column of labelled controls bound to the
    /// pane's view model, and a button for its command.
    /// </summary>
    internal static class Views
    {
        public static FrameworkElement Form(object viewModel, IEnumerable<(string Label, FrameworkElement Control)> rows, string commandText = null, string command = null)
        {
            var panel = new StackPanel { Margin = new Thickness(8), DataContext = viewModel };
            foreach (var (label, control) in rows)
            {
                if (label != null) panel.Children.Add(new Label { Content = label });
                panel.Children.Add(control);
            }
            if (command != null) panel.Children.Add(Command(commandText, command));
            return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        public static Button Command(string text, string command) =>
            new Button { Content = text, MinWidth = 75, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right }.Bind(ButtonBase.CommandProperty, command);

        /// <summary>A choice from the view model's list.</summary>
        public static ComboBox Choice(string items, string selectedItem) =>
            new ComboBox().Bind(ItemsControl.ItemsSourceProperty, items).Bind(Selector.SelectedItemProperty, selectedItem);

        /// <summary>A choice from the given texts, bound by its index.</summary>
        public static ComboBox Choice(string[] items, string selectedIndex) =>
            new ComboBox { ItemsSource = items }.Bind(Selector.SelectedIndexProperty, selectedIndex);

        public static TextBox Text(string path) => new TextBox().Bind(TextBox.TextProperty, path);

        public static CheckBox Check(string text, string path) => new CheckBox { Content = text, Margin = new Thickness(0, 4, 0, 0) }.Bind(ToggleButton.IsCheckedProperty, path);

        /// <summary>Binds the property to the path in the view model, in the property's own mode, updating the view model as it changes.</summary>
        public static T Bind<T>(this T element, DependencyProperty property, string path) where T : FrameworkElement
        {
            element.SetBinding(property, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return element;
        }
    }
}
