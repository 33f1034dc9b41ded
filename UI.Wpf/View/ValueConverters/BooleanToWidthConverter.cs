using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Effects;

namespace UI.Wpf.View.ValueConverters
{
    public class BooleanToWidthConverter : IValueConverter
    {
        #region Methods
        /// <summary>
        /// True gives the parameter as a whole-number double width; false or null gives 0. For example, true
        /// with parameter "200" gives 200.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (System.Convert.ToBoolean(value))
                return (double)System.Convert.ToInt32(parameter);

            return 0d;
        }

        /// <summary>
        /// One-way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion Methods
    }
}
