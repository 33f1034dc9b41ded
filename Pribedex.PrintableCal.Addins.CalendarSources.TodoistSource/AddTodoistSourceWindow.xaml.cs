using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    /// <summary>
    /// Interaction logic for AddTodoistSourceWindow.xaml
    /// </summary>
    public partial class AddTodoistSourceWindow : Window
    {
        /// <summary>
        /// The view model gets the existing calendars, for their accounts and to check the ones
        /// already added.
        /// </summary>
        public AddTodoistSourceWindow(ICalendarCollection calendars)
        {
            InitializeComponent();

            DataContext = new AddTodoistSourceViewModel(calendars);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }

    /// <summary>
    /// True when the bound AccountOption is the one given as the parameter; checking a radio button
    /// sets that option.
    /// </summary>
    public class AccountOptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, true) ? parameter : Binding.DoNothing;
        }
    }
}
