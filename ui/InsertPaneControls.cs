using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Pribedex.PrintableCal.Data;
using UI.Wpf.View.Controls;
using UI.Wpf.ViewModel;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>The Insert Date pane: a date picked in its calendar goes to the add-in at once, in the format chosen.</summary>
    public class InsertDatePaneControl : PaneControl
    {
        public InsertDatePaneControl(InsertDateViewModel insertDate, Action<DateTime> insert)
        {
            insertDate.InsertDateCommanded += Handler(() => insert(insertDate.SelectedDate.Value));
            var rows = new List<(string, FrameworkElement)>
            {
                ("Date", new Calendar().Bind(Calendar.SelectedDateProperty, nameof(InsertDateViewModel.SelectedDate))),
                ("Format", Views.Choice(nameof(InsertDateViewModel.DateFormats), nameof(InsertDateViewModel.SelectedDateFormat)))
            };
            if (insertDate.CanChangeActiveCell)
                rows.Add(("Then", Views.Choice(new[] { "Edit the cell", "Select the cell", "Leave the cell" }, nameof(InsertDateViewModel.ActivateCellIndex))));
            View = Views.Form(insertDate, rows);
        }
    }

    /// <summary>The Insert Mini Calendar pane: its settings, and Insert, which hands them to the add-in.</summary>
    public class InsertMiniCalendarPaneControl : PaneControl
    {
        public InsertMiniCalendarPaneControl(InsertMiniCalendarViewModel insertMiniCalendar, Action<MiniCalendarSettings> insert)
        {
            insertMiniCalendar.InsertMiniCalendarCommanded += Handler(() => insert(BaseViewModel.ProgramSettings.MiniCalendarSettings));
            View = Views.Form(insertMiniCalendar, new (string, FrameworkElement)[]
            {
                ("First month", new DatePicker().Bind(DatePicker.SelectedDateProperty, nameof(InsertMiniCalendarViewModel.StartMonth))),
                ("Months across", Views.Text(nameof(InsertMiniCalendarViewModel.DimensionWidth))),
                ("Months down", Views.Text(nameof(InsertMiniCalendarViewModel.DimensionHeight))),
                ("Font size", Views.Choice(nameof(InsertMiniCalendarViewModel.AvailableFontSizes), nameof(InsertMiniCalendarViewModel.SelectedFontSize))),
                ("Months run", Views.Choice(new[] { "Left to right", "Top to bottom" }, nameof(InsertMiniCalendarViewModel.SelectedMonthOrientationIndex)))
            }, "Insert", nameof(InsertMiniCalendarViewModel.InsertCommand));
        }
    }

    /// <summary>
    /// The Insert Legend pane: a legend of calendars or of categories, chosen in the calendar and
    /// category lists, its columns and colours, whether it goes in as a picture (always, where the
    /// host can't take cells), and Insert, which hands the settings to the add-in.
    /// </summary>
    public class InsertLegendPaneControl : PaneControl
    {
        public InsertLegendPaneControl(InsertLegendViewModel insertLegend, Action<LegendSettings> insert)
        {
            insertLegend.InsertLegendCommanded += Handler(() => insert(BaseViewModel.ProgramSettings.LegendSettings));
            View = Views.Form(insertLegend, new (string, FrameworkElement)[]
            {
                ("Legend of", Views.Choice(new[] { "Calendars", "Categories" }, nameof(InsertLegendViewModel.SelectedLegendTypeIndex))),
                ("Calendars", new CalendarDataSourcesControl().Bind(FrameworkElement.DataContextProperty, nameof(InsertLegendViewModel.CalendarDataSources))),
                ("Categories", new CategoriesControl().Bind(FrameworkElement.DataContextProperty, nameof(InsertLegendViewModel.CalendarDataSources))),
                ("Columns", Views.Text(nameof(InsertLegendViewModel.MaxColumns))),
                ("Colours", new AppearanceControl().Bind(FrameworkElement.DataContextProperty, nameof(InsertLegendViewModel.Appearance))),
                (null, Views.Check("As a picture", nameof(InsertLegendViewModel.InsertAsPicture)).Bind(UIElement.IsEnabledProperty, nameof(InsertLegendViewModel.CanInsertCells)))
            }, "Insert", nameof(InsertLegendViewModel.InsertCommand));
        }
    }
}
