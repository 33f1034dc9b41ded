/*
 * Picks the item container style by view-model type: CalendarTypeStyle for
 * CalendarDataSourceTypeViewModel and CalendarStyle for CalendarDataSourceViewModel. Any other
 * item gets null, which leaves WPF's default style in place.
 */
using System.Windows;
using System.Windows.Controls;
using UI.Wpf.ViewModel;

namespace UI.Wpf.View.StyleSelectors
{
    public class CalendarItemContainerStyleSelector : StyleSelector
    {
        #region Properties
        public Style CalendarStyle { get; set; }

        public Style CalendarTypeStyle { get; set; }
        #endregion Properties

        #region Methods
        public override Style SelectStyle(object item, DependencyObject container)
        {
            // The type view model is tested first, so an item matching both checks receives
            // CalendarTypeStyle.
            if (item is CalendarDataSourceTypeViewModel)
                return this.CalendarTypeStyle;
            else if(item is CalendarDataSourceViewModel)
                return this.CalendarStyle;
            else
                return null;
        }
        #endregion Methods
    }
}
