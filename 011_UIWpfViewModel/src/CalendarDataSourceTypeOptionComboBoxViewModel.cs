/*
 * Wraps a combo-box calendar source option and copies its allowed values into an observable list
 * that a view can bind to. The copy is made once, at construction.
 */
using System.Collections.ObjectModel;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class CalendarDataSourceTypeOptionComboBoxViewModel : CalendarDataSourceTypeOptionViewModelBase
    {
        public CalendarDataSourceTypeOptionComboBoxViewModel(CalendarSourceOptionComboBox option) :
            base(option)
        {
            foreach (var allowedValue in option.AllowedValues)
            {
                AllowedValues.Add(allowedValue);
            }
        }

        public ObservableCollection<object> AllowedValues { get; } = new ObservableCollection<object>();

        /// <summary>
        /// Option always holds the combo-box option passed to the constructor, so this cast holds.
        /// The == true test turns a null result into false.
        /// </summary>
        public bool IsNumeric => ((CalendarSourceOptionComboBox) Option)?.IsNumeric == true;
    }
}
