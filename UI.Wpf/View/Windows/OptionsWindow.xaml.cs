/*
 * Builds the program options dialog. When source types, calendars and calendar data are all
 * supplied, it creates a CalendarDataSourcesViewModel, hands it to the program options view model,
 * and adds a tab for each calendar source type that has options. Each tab holds a generated
 * label-and-input grid whose controls are bound two-way to the options' Value. The program options
 * view model then becomes the data context, and the proxy password box is filled from the
 * decrypted stored password and copied back by hand on every change. OK saves the source options,
 * if any were built, and closes with a true dialog result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Interfaces;
using UI.Wpf.ViewModel;
using Label = Telerik.Windows.Controls.Label;

namespace UI.Wpf.View.Windows
{
    public partial class OptionsWindow
    {
        /// <summary>
        /// Null when the constructor skipped building source options; OkButton_Click checks for
        /// that before saving.
        /// </summary>
        private CalendarDataSourcesViewModel _calendarDataSources;

        public OptionsWindow(IEnumerable<System.Lazy<ICalendarSource, ICalendarSourceType>> sourceTypes, ICalendarCollection calendars, Calendars calendarData,
            ProgramOptionsViewModel programOptionsViewModel, CategoriesViewModel categories)
        {
            InitializeComponent();

            // If any of the three source arguments is null, no source tabs are built. When all
            // three are present, programOptionsViewModel is dereferenced below and must not be
            // null.
            if (sourceTypes != null && calendars != null && calendarData != null)
            {
                _calendarDataSources = new CalendarDataSourcesViewModel(sourceTypes, calendars, calendarData, categories);

                programOptionsViewModel.CalendarDataSources = _calendarDataSources;

                // The null-conditional makes Count > 0 false when Options is null, so source types
                // with null or empty options get no tab.
                foreach (var sourceType in _calendarDataSources.AvailableCalendarTypes.Where(x => x.Options?.Count > 0))
                {
                    var tabItem = new RadTabItem();
                    // A resource reference rather than a one-time lookup, so the tab takes
                    // OptionsTabItemStyle from the resources in scope and follows later changes to
                    // it.
                    tabItem.SetResourceReference(StyleProperty, "OptionsTabItemStyle");

                    var itemStackPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal
                    };

                    // The header shows the icon, then the type name, side by side. Icon is cast to
                    // ImageSource, so it must hold one or be null, or the cast throws.
                    var icon = new Image
                    {
                        Source = (ImageSource)sourceType.Icon,
                        Width = 24,
                        Height = 24,
                        Margin = new Thickness(0, 4, 7, 4)
                    };

                    itemStackPanel.Children.Add(icon);

                    var textBlock = new TextBlock
                    {
                        Text = sourceType.Name,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.Black
                    };
                    // FontSizeL is also applied as a resource reference, so the header text
                    // follows that resource.
                    textBlock.SetResourceReference(Control.FontSizeProperty, "FontSizeL");
                    itemStackPanel.Children.Add(textBlock);

                    var grid = new Grid
                    {
                        Margin = new Thickness(12),
                    };
                    // Column 0 sizes to the widest label, and column 1 takes the remaining width
                    // for the input controls.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

                    // add options
                    foreach (var option in sourceType.Options)
                    {
                        // The row is added before the option type is checked, so an unhandled
                        // option still leaves an empty Auto row, which takes no height.
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                        Label label = null;

                        FrameworkElement inputElement = null;
                        // Shared by both control kinds: it links the combo box selection or the
                        // checkbox state to the option's Value in both directions, writing back on
                        // each change rather than on focus loss.
                        var selectedValueBinding = new Binding
                        {
                            Source = option,
                            Path = new PropertyPath("Value"),
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        };

                        // Only combo box and checkbox options get a control; any other option type
                        // leaves inputElement null.
                        switch (option)
                        {
                            case CalendarDataSourceTypeOptionComboBoxViewModel comboBoxOption:
                                var comboBox = new RadComboBox
                                {
                                    DataContext = option
                                };
                                var itemSourceBinding = new Binding
                                {
                                    Source = option,
                                    Path = new PropertyPath("AllowedValues"),
                                };
                                // SelectedItem, not SelectedValue, is bound, so a selection shows
                                // only when Value equals one of the AllowedValues items.
                                BindingOperations.SetBinding(comboBox, Selector.SelectedItemProperty, selectedValueBinding);
                                BindingOperations.SetBinding(comboBox, ItemsControl.ItemsSourceProperty, itemSourceBinding);
                                inputElement = comboBox;

                                inputElement.Margin = new Thickness(0, 2, 0, 2);

                                // numeric combo box
                                if (comboBoxOption.IsNumeric)
                                {
                                    // Numeric combo boxes are kept narrow and left-aligned instead
                                    // of stretching across column 1.
                                    inputElement.Width = 80;
                                    inputElement.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                                }

                                label = new Label
                                {
                                    Content = option.Label
                                };
                                break;

                            // The checkbox carries its own label text, so label stays null and the
                            // control spans both columns below.
                            case CalendarDataSourceTypeOptionCheckboxViewModel _:
                                var checkBox = new CheckBox
                                {
                                    Content = option.Label,
                                    DataContext = option,
                                    Margin = new Thickness(0, 6, 0, 6)
                                };
                                BindingOperations.SetBinding(checkBox, ToggleButton.IsCheckedProperty, selectedValueBinding);
                                inputElement = checkBox;
                                break;
                        }

                        // Skips placement for unhandled option types; their empty row stays in the
                        // grid.
                        if (inputElement == null) continue;

                        inputElement.VerticalAlignment = VerticalAlignment.Center;

                        // Index of the row just added for this option. Skipped options still add
                        // rows, so the third option always lands in row 2.
                        var row = grid.RowDefinitions.Count - 1;

                        if (label != null)
                        {
                            label.Margin = new Thickness(0, 0, 4, 0);
                            label.VerticalAlignment = VerticalAlignment.Center;

                            Grid.SetColumn(label, 0);
                            Grid.SetRow(label, row);
                            Grid.SetColumn(inputElement, 1);
                            grid.Children.Add(label);
                        }
                        else
                        {
                            // Label-less inputs, the checkboxes, start in column 0 and span both
                            // columns.
                            Grid.SetColumn(inputElement, 0);
                            Grid.SetColumnSpan(inputElement, 2);
                        }

                        Grid.SetRow(inputElement, row);
                        grid.Children.Add(inputElement);
                    }

                    tabItem.Header = itemStackPanel;
                    tabItem.Content = grid;

                    // Appended after the items TabControl already holds, in the order of
                    // AvailableCalendarTypes.
                    TabControl.Items.Add(tabItem);
                }
            }

            // Set once CalendarDataSources is assigned, so the category tab, bound to it, sees it.
            DataContext = programOptionsViewModel;

            // view model's password property doesn't work for some reason so we have to do some work outside the view model
            if (!string.IsNullOrEmpty(BaseViewModel.ProgramSettings.ProxySettings?.EncryptedPassword))
            {
                // The stored password is decrypted to a secure string, then converted to plain
                // text because PasswordBox.Password takes a plain string.
                var securePassword = Security.DecryptString(BaseViewModel.ProgramSettings.ProxySettings.EncryptedPassword);
                // plainPassword holds the decrypted plain text that is put into the box.
                var plainPassword = Security.ToInsecureString(securePassword);
                // Setting Password raises PasswordChanged, which writes the same value back to
                // ProxyPassword. That cast works only because DataContext was assigned above.
                ProxyPasswordBox.Password = plainPassword;
            }
        }

         /// <summary>
         /// Inserts the clicked button's content as a tag into ItemTemplateTextBox, replacing any
         /// selection, then places the caret after it. For example, with the caret at 5 and a
         /// 6-character tag, the text goes in at 5 and the caret moves to 11.
         /// </summary>
         private void InsertTemplateTagButton_Click(object sender, RoutedEventArgs e)
        {
            var content = ((RadButton)sender).Content.ToString();
            // Captured first, since the edits below can move the caret.
            var caretIndex = ItemTemplateTextBox.CaretIndex;

            if (ItemTemplateTextBox.SelectedText?.Length > 0)
            {
                ItemTemplateTextBox.SelectedText = content;
            }
            else
            {
                ItemTemplateTextBox.Text = ItemTemplateTextBox.Text.Insert(ItemTemplateTextBox.CaretIndex, content);
            }
            ItemTemplateTextBox.CaretIndex = caretIndex + content.Length;
            ItemTemplateTextBox.SelectionLength = 0;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Source options are saved here only when the constructor built them; other ways of
            // closing the window skip this save.
            _calendarDataSources?.SaveOptions();

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Copies every password edit into the view model by hand. It relies on DataContext being a
        /// ProgramOptionsViewModel, which the constructor sets before prefilling the box.
        /// </summary>
        private void ProxyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var viewModel = (ProgramOptionsViewModel)DataContext;
            viewModel.ProxyPassword = ProxyPasswordBox.Password;
        }
    }
}
