// Stand-in for Telerik's WPF buttons: RadButton and RadDropDownButton (Telerik.Windows.Controls).
// Compile-only: they are WPF buttons with the members the views use.
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>Stands in for RadButton: a plain WPF button.</summary>
    public class RadButton : Button
    {
    }

    /// <summary>Stands in for RadDropDownButton: a button that carries drop-down content and an
    /// open state (the views set DropDownContent in XAML and close it with IsOpen).</summary>
    public class RadDropDownButton : Button
    {
        public static readonly DependencyProperty DropDownContentProperty =
            DependencyProperty.Register(nameof(DropDownContent), typeof(object), typeof(RadDropDownButton));

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(RadDropDownButton));

        public object DropDownContent
        {
            get => GetValue(DropDownContentProperty);
            set => SetValue(DropDownContentProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }
    }
}
