/*
 * Builds the template option editor at run time: for each option of the TemplateFileViewModel held
 * as DataContext, InitializeOptions adds an auto-height row to OptionsGrid and places a label and
 * an editor chosen by the option's view-model type. Editors are tied to their option through
 * bindings made in code, most of them two-way on Value. Options with a DependsOnLabel also have
 * their visibility driven by IsApplicable. The constructor and the data-context-changed handler
 * both call InitializeOptions, which clears the grid first, so each call rebuilds the whole layout
 * from the current options.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Telerik.Windows.Controls;
using UI.Wpf.View.Controls;
using UI.Wpf.ViewModel;
using BooleanToVisibilityConverter = System.Windows.Controls.BooleanToVisibilityConverter;
using Label = Telerik.Windows.Controls.Label;

namespace UI.Wpf.View
{
    public partial class TemplateOptionsControl : UserControl
    {
        public TemplateOptionsControl(TemplateFileViewModel templateFileViewModel)
        {
            // The view model is set before InitializeComponent, and InitializeOptions runs after
            // it because it fills OptionsGrid, which must already exist when the rows are built.
            DataContext = templateFileViewModel;
            InitializeComponent();
            InitializeOptions();
        }

        /// <summary>
        /// Rebuilds OptionsGrid from the current options. Each option gets its own row, and an
        /// image selector gets two. A label goes in column 0 and its editor in column 1. A checkbox
        /// or image selector spans both columns instead.
        /// </summary>
        private void InitializeOptions()
        {
            // A null data context, or one of another type, returns before anything is cleared, so
            // whatever rows were built earlier stay on screen.
            if (!(DataContext is TemplateFileViewModel templateFileViewModel))
                return;

            // Clearing both rows and children keeps repeated calls from appending a second copy of
            // every option.
            OptionsGrid.RowDefinitions.Clear();
            OptionsGrid.Children.Clear();

            foreach (TemplateOptionViewModelBase option in templateFileViewModel.Options)
            {
                // Every option adds its row up front, even one whose type matches no case below.
                // Such a row holds no child, so its Auto height collapses to zero.
                OptionsGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});

                Label label = null;
                FrameworkElement element = null;

                // This is the shared value binding that most editors attach to their main
                // property. With the PropertyChanged trigger, each edit reaches the option at once
                // rather than when focus leaves the control.
                Binding bindingToOption = new Binding
                {
                    Source = option,
                    Path = new PropertyPath("Value"),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };

                // BooleanToVisibilityConverter maps true to Visible and false to Collapsed, so a
                // hidden option also gives up its row's height. This binding is only attached when
                // the option has a DependsOnLabel.
                Binding bindingToApplicability = new Binding
                {
                    Source = option,
                    Path = new PropertyPath("IsApplicable"),
                    Mode = BindingMode.OneWay,
                    Converter = new BooleanToVisibilityConverter()
                };

                switch (option)
                {
                    case TemplateOptionComboBoxViewModel comboBoxViewModel:
                        // A long numeric list is shown as a spinner instead of a drop-down. For
                        // example, 24 allowed values with no Increment or an Increment of 1 gives
                        // a spinner. Only 5 values, or an Increment of 5, keeps the combo box.
                        if (comboBoxViewModel.IsNumeric && comboBoxViewModel.AllowedValues.Count > 10 &&
                            (comboBoxViewModel.Increment == null || comboBoxViewModel.Increment <= 1))
                        {
                            // Zero decimal digits and an empty group separator make a value such
                            // as 2500 display as "2500" rather than "2,500" or "2500.00".
                            RadNumericUpDown numericUpDown = new RadNumericUpDown
                            {
                                DataContext = comboBoxViewModel,
                                IsInteger = true,
                                HideTrailingZeros = true,
                                NumberFormatInfo = new NumberFormatInfo {NumberDecimalDigits = 0, NumberGroupSeparator = ""},
                            };
                            // Minimum and Maximum are only overridden when the option supplies
                            // them. Otherwise the spinner keeps its own default range.
                            if (comboBoxViewModel.MinNumericValue != null)
                                numericUpDown.Minimum = comboBoxViewModel.MinNumericValue.Value;
                            if (comboBoxViewModel.MaxNumericValue != null)
                                numericUpDown.Maximum = comboBoxViewModel.MaxNumericValue.Value;
                            BindingOperations.SetBinding(numericUpDown, RadRangeBase.ValueProperty, bindingToOption);
                            // This assignment comes after the two-way binding is set, so the
                            // integer it writes also flows back into the option's Value. A null
                            // Value becomes 0. A Value that Convert.ToInt32 cannot convert throws
                            // here and stops the rebuild.
                            numericUpDown.Value = Convert.ToInt32(comboBoxViewModel.Value ?? 0);
                            element = numericUpDown;
                            element.Width = 80.0;
                            element.HorizontalAlignment = HorizontalAlignment.Left;
                        }
                        else
                        {
                            // In the drop-down path, the selected item is bound two-way to Value
                            // and the items come from AllowedValues. A Value that equals none of
                            // the allowed entries shows no selection.
                            RadComboBox comboBox = new RadComboBox {DataContext = option, MaxDropDownHeight = 500};
                            Binding bindingToAllowedValues = new Binding
                            {
                                Source = option, 
                                Path = new PropertyPath("AllowedValues")
                            };
                            BindingOperations.SetBinding(comboBox, Selector.SelectedItemProperty, bindingToOption);
                            BindingOperations.SetBinding(comboBox, ItemsControl.ItemsSourceProperty, bindingToAllowedValues);
                            element = comboBox;
                        }
                        // This margin, the label and the applicability bindings are shared by both
                        // the spinner and the combo-box paths.
                        element.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                        label = new Label {Content = option.Label};
                        // Both the label and the editor are bound to IsApplicable, so the whole
                        // row disappears together when the option does not apply.
                        if (!string.IsNullOrEmpty(option.DependsOnLabel))
                        {
                            BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                            BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        }

                        break;

                    case TemplateOptionTextEditorViewModel textEditorViewModel:
                        TextBox textBox = new TextBox {DataContext = option, FontSize = 13.0};
                        // This binding repeats the shared value binding on TextBox.Text. The
                        // explicit PropertyChanged trigger matters here because a TextBox
                        // otherwise updates its source only when it loses focus.
                        Binding textBinding = new Binding
                        {
                            Source = option,
                            Path = new PropertyPath("Value"),
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        };
                        BindingOperations.SetBinding(textBox, TextBox.TextProperty, textBinding);
                        element = textBox;
                        element.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                        label = new Label {Content = option.Label};
                        if (!string.IsNullOrEmpty(option.DependsOnLabel))
                        {
                            BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                            BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        }

                        break;

                    case TemplateOptionMonthAndYearViewModel monthAndYearViewModel:
                        RadDateTimePicker monthAndYearPicker = new RadDateTimePicker();
                        monthAndYearPicker.InputMode = InputMode.DatePicker;
                        // Month selection mode lets the user pick a whole month rather than a
                        // single day.
                        monthAndYearPicker.DateSelectionMode = Telerik.Windows.Controls.Calendar.DateSelectionMode.Month;
                        // A new CultureInfo built from the current culture's name is a separate,
                        // writable instance. Changing its ShortDatePattern therefore affects only
                        // this picker, not the culture the rest of the application uses.
                        monthAndYearPicker.Culture = new CultureInfo(CultureInfo.CurrentCulture.Name);
                        // The pattern shows the full month name, a comma and the four-digit year.
                        monthAndYearPicker.Culture.DateTimeFormat.ShortDatePattern = "MMMM, yyyy";
                        monthAndYearPicker.Padding = new Thickness(3.0);
                        BindingOperations.SetBinding(monthAndYearPicker, RadDateTimePicker.SelectedValueProperty, bindingToOption);
                        element = monthAndYearPicker;
                        element.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                        label = new Label {Content = option.Label};
                        if (!string.IsNullOrEmpty(option.DependsOnLabel))
                        {
                            BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                            BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        }

                        break;

                    case TemplateOptionCheckboxViewModel optionCheckbox:
                        // A checkbox carries its own caption as Content, so label stays null. The
                        // placement code below then spans it across both grid columns. Its larger
                        // vertical margin stands in for the row padding a label would give.
                        CheckBox checkBox = new CheckBox {Content = option.Label, DataContext = option, Margin = new Thickness(0.0, 6.0, 0.0, 6.0)};
                        BindingOperations.SetBinding(checkBox, ToggleButton.IsCheckedProperty, bindingToOption);
                        element = checkBox;
                        // Without a label, only the checkbox itself needs the applicability
                        // binding.
                        if (string.IsNullOrEmpty(option.DependsOnLabel))
                            break;

                        BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                        break;

                    case TemplateOptionDateViewModel optionDateViewModel:
                        // The long display format shows the date written out in full, and the
                        // Today button lets the user jump to the current date.
                        RadDateTimePicker datePicker = new RadDateTimePicker
                        {
                            InputMode = InputMode.DatePicker,
                            TodayButtonVisibility = Visibility.Visible,
                            DisplayFormat = DateTimePickerFormat.Long,
                            Padding = new Thickness(3.0)
                        };
                        BindingOperations.SetBinding(datePicker, RadDateTimePicker.SelectedValueProperty, bindingToOption);
                        element = datePicker;
                        element.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                        label = new Label {Content = option.Label};
                        if (!string.IsNullOrEmpty(option.DependsOnLabel))
                        {
                            BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                            BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        }

                        break;

                    case TemplateOptionTimeslotsViewModel timeslotsViewModel:
                        // This is a 2×3 layout. The start picker sits above the end picker in
                        // column 0, the icon spans both rows in column 1, and the length box spans
                        // both rows in column 2.
                        Grid timeslotsGrid = new Grid
                        {
                            RowDefinitions =
                            {
                                new RowDefinition { Height = GridLength.Auto },
                                new RowDefinition { Height = GridLength.Auto }
                            },
                            ColumnDefinitions = 
                            {
                                new ColumnDefinition { Width = GridLength.Auto },
                                new ColumnDefinition { Width = GridLength.Auto },
                                new ColumnDefinition { Width = GridLength.Auto }
                            }
                        };
                        RadDateTimePicker startTimeslotPicker = new RadDateTimePicker
                        {
                            InputMode = InputMode.TimePicker,
                            Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                            Padding = new Thickness(3.0),
                        };
                        RadDateTimePicker endTimeslotPicker = new RadDateTimePicker
                        {
                            InputMode = InputMode.TimePicker,
                            Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                            Padding = new Thickness(3.0),
                        };
                        ContentControl contentControl = new ContentControl
                        {
                            Content = Resources["TimeslotIcon"],
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(4, 0, 4, 0)
                        };
                        // The hh\:mm item format shows each length as hours and minutes, so 15
                        // minutes reads "00:15" and 60 minutes reads "01:00".
                        RadComboBox timeslotsLengthBox = new RadComboBox
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            ItemStringFormat = "{0:hh\\:mm}",
                            ToolTip = "The length of each timeslot row."
                        };
                        // Only these four lengths can be chosen. A TimeslotLength outside this set
                        // leaves the box with no selection.
                        timeslotsLengthBox.Items.Add(TimeSpan.FromMinutes(15));
                        timeslotsLengthBox.Items.Add(TimeSpan.FromMinutes(20));
                        timeslotsLengthBox.Items.Add(TimeSpan.FromMinutes(30));
                        timeslotsLengthBox.Items.Add(TimeSpan.FromMinutes(60));
                        Grid.SetRow(startTimeslotPicker, 0);
                        Grid.SetColumn(startTimeslotPicker, 0);
                        Grid.SetRow(endTimeslotPicker, 1);
                        Grid.SetColumn(endTimeslotPicker, 0);
                        Grid.SetRow(contentControl, 0);
                        Grid.SetRowSpan(contentControl, 2);
                        Grid.SetColumn(contentControl, 1);
                        Grid.SetRow(timeslotsLengthBox, 0);
                        Grid.SetRowSpan(timeslotsLengthBox, 2);
                        Grid.SetColumn(timeslotsLengthBox, 2);
                        timeslotsGrid.Children.Add(startTimeslotPicker);
                        timeslotsGrid.Children.Add(endTimeslotPicker);
                        timeslotsGrid.Children.Add(contentControl);
                        timeslotsGrid.Children.Add(timeslotsLengthBox);
                        element = timeslotsGrid;
                        label = new Label {Content = option.Label};
                        Binding timeIntervalLengthBinding = new Binding
                        {
                            Source = timeslotsLengthBox, 
                            Path = new PropertyPath("SelectedValue"),
                            Mode = BindingMode.OneWay
                        };
                        // The length box takes the start picker's actual height, so it stays one
                        // picker tall and is centred across the two rows rather than stretched
                        // over both.
                        Binding pickerHeightBinding = new Binding
                        {
                            Source = startTimeslotPicker, 
                            Path = new PropertyPath("ActualHeight"),
                            Mode = BindingMode.OneWay
                        };
                        Binding timeslotLengthBinding = new Binding
                        {
                            Source = timeslotsViewModel,
                            Path = new PropertyPath("TimeslotLength"),
                            Mode = BindingMode.TwoWay
                        };
                        Binding firstTimeslotBinding = new Binding
                        {
                            Source = timeslotsViewModel,
                            Path = new PropertyPath("FirstTimeslot"),
                            Mode = BindingMode.TwoWay
                        };
                        Binding lastTimeslotBinding = new Binding
                        {
                            Source = timeslotsViewModel,
                            Path = new PropertyPath("LastTimeslot"),
                            Mode = BindingMode.TwoWay
                        };
                        BindingOperations.SetBinding(startTimeslotPicker, RadDateTimePicker.TimeIntervalProperty, timeIntervalLengthBinding);
                        BindingOperations.SetBinding(endTimeslotPicker, RadDateTimePicker.TimeIntervalProperty, timeIntervalLengthBinding);
                        // ActualHeight is only known after layout, so the box's height follows the
                        // picker once the picker has been measured.
                        BindingOperations.SetBinding(timeslotsLengthBox, FrameworkElement.HeightProperty, pickerHeightBinding);
                        // No SelectedValuePath is set, so the selected value is the TimeSpan item
                        // itself. It is written two-way to the option's TimeslotLength.
                        BindingOperations.SetBinding(timeslotsLengthBox, Selector.SelectedValueProperty, timeslotLengthBinding);
                        // The pickers' time step follows TimeslotLength, which the length box also
                        // edits. Choosing 30 minutes therefore makes both time pickers offer times
                        // in 30-minute steps.
                        BindingOperations.SetBinding(startTimeslotPicker, RadDateTimePicker.TimeIntervalProperty, timeslotLengthBinding);
                        BindingOperations.SetBinding(endTimeslotPicker, RadDateTimePicker.TimeIntervalProperty, timeslotLengthBinding);
                        // The start and end times map to FirstTimeslot and LastTimeslot. These
                        // bindings use the default update trigger rather than PropertyChanged.
                        BindingOperations.SetBinding(startTimeslotPicker, RadDateTimePicker.SelectedTimeProperty, firstTimeslotBinding);
                        BindingOperations.SetBinding(endTimeslotPicker, RadDateTimePicker.SelectedTimeProperty, lastTimeslotBinding);
                        if (string.IsNullOrEmpty(option.DependsOnLabel))
                            break;

                        BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                        BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        break;

                    case TemplateOptionTimeFormatViewModel formatViewModel:
                        // Unlike the other editors, the time-format box binds its selection to
                        // DisplayValue, not Value, and takes its items from Formats.
                        RadComboBox timeFormatBox = new RadComboBox {DataContext = option, Padding = new Thickness(3.0)};
                        Binding bindingToFormats = new Binding
                        {
                            Source = option, 
                            Path = new PropertyPath("Formats")
                        };
                        Binding selectedFormatBinding = new Binding
                        {
                            Source = option,
                            Path = new PropertyPath("DisplayValue"),
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        };
                        BindingOperations.SetBinding(timeFormatBox, Selector.SelectedItemProperty, selectedFormatBinding);
                        BindingOperations.SetBinding(timeFormatBox, ItemsControl.ItemsSourceProperty, bindingToFormats);
                        element = timeFormatBox;
                        element.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                        label = new Label {Content = option.Label};
                        if (!string.IsNullOrEmpty(option.DependsOnLabel))
                        {
                            BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                            BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        }

                        break;

                    case TemplateOptionDateRangeViewModel dateRangeViewModel:
                        // The range is laid out left to right: the from picker, the icon, then the
                        // to picker.
                        StackPanel dateRangeControl = new StackPanel {Orientation = Orientation.Horizontal};
                        RadDateTimePicker fromDatePicker = new RadDateTimePicker
                        {
                            InputMode = InputMode.DatePicker,
                            Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                            Padding = new Thickness(3.0),
                        };
                        RadDateTimePicker toDatePicker = new RadDateTimePicker
                        {
                            InputMode = InputMode.DatePicker,
                            Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
                            Padding = new Thickness(3.0),
                        };
                        ContentControl dateRangeIcon = new ContentControl
                            {Content = Resources["DateRangeIcon"], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0)};
                        dateRangeControl.Children.Add(fromDatePicker);
                        dateRangeControl.Children.Add(dateRangeIcon);
                        dateRangeControl.Children.Add(toDatePicker);
                        element = dateRangeControl;
                        label = new Label {Content = option.Label};
                        // Each picker writes its own end of the range to the option, StartDate and
                        // EndDate, as soon as the selected date changes.
                        Binding fromDateBinding = new Binding
                        {
                            Source = dateRangeViewModel,
                            Path = new PropertyPath("StartDate"),
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        };
                        Binding toDateBinding = new Binding
                        {
                            Source = dateRangeViewModel,
                            Path = new PropertyPath("EndDate"),
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        };
                        BindingOperations.SetBinding(fromDatePicker, RadDateTimePicker.SelectedDateProperty, fromDateBinding);
                        BindingOperations.SetBinding(toDatePicker, RadDateTimePicker.SelectedDateProperty, toDateBinding);
                        if (string.IsNullOrEmpty(option.DependsOnLabel))
                            break;

                        BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                        BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        break;

                    case TemplateOptionNumericEditorViewModel optionNumericEditorViewModel:
                        RadNumericUpDown numericUpDown1 = new RadNumericUpDown();
                        // Increment sets the step of the spinner's arrows, while MinValue and
                        // MaxValue bound the range. Unlike the combo-box spinner, these values are
                        // assigned without null checks.
                        numericUpDown1.SmallChange = optionNumericEditorViewModel.Increment;
                        numericUpDown1.Minimum = optionNumericEditorViewModel.MinValue;
                        numericUpDown1.Maximum = optionNumericEditorViewModel.MaxValue;
                        numericUpDown1.IsInteger = true;
                        numericUpDown1.Width = 80.0;
                        numericUpDown1.HorizontalAlignment = HorizontalAlignment.Left;
                        // The numeric editor binds NumericValue rather than Value, so the shared
                        // value binding is not used for this type.
                        Binding numericBinding = new Binding
                        {
                            Source = optionNumericEditorViewModel,
                            Path = new PropertyPath("NumericValue"),
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        };
                        BindingOperations.SetBinding(numericUpDown1, RadRangeBase.ValueProperty, numericBinding);
                        element = numericUpDown1;
                        element.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                        label = new Label {Content = option.Label};
                        if (string.IsNullOrEmpty(option.DependsOnLabel))
                            break;

                        BindingOperations.SetBinding(element, UIElement.VisibilityProperty, bindingToApplicability);
                        BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        break;
                    
                    case TemplateOptionImageSelectorViewModel imageSelectorViewModel:
                        // The image selector takes two rows: the one added at the top of the loop
                        // for its caption, and this extra one for the selector beneath it.
                        OptionsGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
                        label = new Label
                        {
                            Content = option.Label,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0, 8, 0, 4)
                        };
                        ImageSelectorControl imageSelector = new ImageSelectorControl
                        {
                            DataContext = imageSelectorViewModel,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0, 0, 0, 8)
                        };
                        // The row index is computed after both rows are added. For example, with 3
                        // rows before this option, the grid now has 5, so the label goes in row 3
                        // and the selector in row 4.
                        int row = OptionsGrid.RowDefinitions.Count - 1;
                        Grid.SetColumnSpan(label, 2);
                        Grid.SetColumnSpan(imageSelector, 2);
                        Grid.SetRow(label, row - 1);
                        Grid.SetRow(imageSelector, row);
                        // Both controls are placed in the grid here and element stays null, so the
                        // shared placement block below skips this option.
                        OptionsGrid.Children.Add(label);
                        OptionsGrid.Children.Add(imageSelector);
                        if (!string.IsNullOrEmpty(option.DependsOnLabel))
                        {
                            BindingOperations.SetBinding(imageSelector, UIElement.VisibilityProperty, bindingToApplicability);
                            BindingOperations.SetBinding(label, UIElement.VisibilityProperty, bindingToApplicability);
                        }
                        break;
                }

                // Shared placement for every case that set element. The editor goes in the newest
                // row, which the loop added for this option.
                if (element != null)
                {
                    element.VerticalAlignment = VerticalAlignment.Center;
                    int row = OptionsGrid.RowDefinitions.Count - 1;
                    // With a label, the label goes in column 0 with a small right gap and the
                    // editor goes in column 1.
                    if (label != null)
                    {
                        label.Margin = new Thickness(0.0, 0.0, 4.0, 0.0);
                        label.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetColumn(label, 0);
                        Grid.SetRow(label, row);
                        Grid.SetColumn(element, 1);
                        OptionsGrid.Children.Add(label);
                    }
                    else
                    {
                        // Without a label, as for a checkbox, the element spans both columns from
                        // column 0.
                        Grid.SetColumn(element, 0);
                        Grid.SetColumnSpan(element, 2);
                    }

                    Grid.SetRow(element, row);
                    OptionsGrid.Children.Add(element);
                }
            }
        }

        /// <summary>
        /// Rebuilds every row from the new data context. Because InitializeOptions clears the grid
        /// first, repeated calls replace the layout rather than extend it.
        /// </summary>
        private void TemplateOptionsControl_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            InitializeOptions();
        }
    }
}
