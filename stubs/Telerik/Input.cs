// Stand-in for Telerik's WPF input controls: RadComboBox, RadRangeBase, RadNumericUpDown,
// RadDateTimePicker with InputMode, DateTimePickerFormat and Calendar.DateSelectionMode,
// RadColorSelector and RadColorEditor (Telerik.Windows.Controls). Compile-only: each is the nearest
// WPF control, plus the members the views use.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>Stands in for RadComboBox: a WPF combo box.</summary>
    public class RadComboBox : ComboBox
    {
    }

    /// <summary>Stands in for RadRangeBase: the WPF range base (Value, Minimum, Maximum,
    /// SmallChange).</summary>
    public abstract class RadRangeBase : RangeBase
    {
    }

    /// <summary>Stands in for RadNumericUpDown: a range with number-display settings.</summary>
    public class RadNumericUpDown : RadRangeBase
    {
        public bool IsInteger { get; set; }

        public bool HideTrailingZeros { get; set; }

        public NumberFormatInfo NumberFormatInfo { get; set; }
    }

    /// <summary>Stands in for Telerik's InputMode: what a RadDateTimePicker picks.</summary>
    public enum InputMode
    {
        DatePicker,
        TimePicker
    }

    /// <summary>Stands in for Telerik's DateTimePickerFormat.</summary>
    public enum DateTimePickerFormat
    {
        Long
    }

    /// <summary>Stands in for RadDateTimePicker: a WPF date picker that also holds a time, a
    /// combined value and the picker settings the views set.</summary>
    public class RadDateTimePicker : DatePicker
    {
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(nameof(SelectedValue), typeof(DateTime?), typeof(RadDateTimePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty SelectedTimeProperty =
            DependencyProperty.Register(nameof(SelectedTime), typeof(TimeSpan?), typeof(RadDateTimePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty TimeIntervalProperty =
            DependencyProperty.Register(nameof(TimeInterval), typeof(TimeSpan), typeof(RadDateTimePicker));

        public DateTime? SelectedValue
        {
            get => (DateTime?)GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        public TimeSpan? SelectedTime
        {
            get => (TimeSpan?)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        public TimeSpan TimeInterval
        {
            get => (TimeSpan)GetValue(TimeIntervalProperty);
            set => SetValue(TimeIntervalProperty, value);
        }

        public InputMode InputMode { get; set; }

        public Calendar.DateSelectionMode DateSelectionMode { get; set; }

        public CultureInfo Culture { get; set; }

        public Visibility TodayButtonVisibility { get; set; }

        public DateTimePickerFormat DisplayFormat { get; set; }
    }

    /// <summary>Stands in for RadColorSelector: a control holding a selected colour that reports
    /// its changes.</summary>
    public class RadColorSelector : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(RadColorSelector),
                new FrameworkPropertyMetadata(default(Color), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((RadColorSelector)d).SelectedColorChanged?.Invoke(d, EventArgs.Empty)));

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public event EventHandler SelectedColorChanged;
    }

    /// <summary>Stands in for RadColorEditor: a control holding a selected colour.</summary>
    public class RadColorEditor : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(RadColorEditor));

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }
    }
}

namespace Telerik.Windows.Controls.Calendar
{
    /// <summary>Stands in for Telerik's DateSelectionMode: what one pick of a date picker
    /// selects.</summary>
    public enum DateSelectionMode
    {
        Month
    }
}
