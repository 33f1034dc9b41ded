using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>What the Insert Mini Calendar and Insert Legend panes put into a sheet, from a cell on.</summary>
    public static class SheetInserts
    {
        /// <summary>
        /// Month calendars in a grid of the settings' columns and rows, filled left to right or top
        /// to bottom from the first month, with a blank row and column between months.
        /// </summary>
        public static void InsertMiniCalendar(Range cell, MiniCalendarSettings settings)
        {
            DateTime first = settings.FirstMonthTicks > 0 ? new DateTime(settings.FirstMonthTicks) : DateTime.Today;
            Worksheet sheet = cell.Worksheet;
            for (int i = 0; i < settings.NumberOfColumns * settings.NumberOfRows; i++)
            {
                DateTime month = new DateTime(first.Year, first.Month, 1).AddMonths(i);
                bool across = settings.Flow == MiniCalendarFlow.LeftToRight;
                int row = cell.Row + 9 * (across ? i / settings.NumberOfColumns : i % settings.NumberOfRows);
                int column = cell.Column + 8 * (across ? i % settings.NumberOfColumns : i / settings.NumberOfRows);
                ExcelUtils.InsertMiniMonthCalendar((Range)sheet.Cells[row, column], month);
                sheet.Range[sheet.Cells[row, column], sheet.Cells[row + 7, column + 6]].Font.Size = settings.FontSize;
            }
        }

        /// <summary>
        /// A legend of the calendars, or of the categories the settings select: for each, a cell in
        /// its item colour and its name in the legend's colours, in as many columns as the settings
        /// allow.
        /// </summary>
        public static void InsertLegend(Range cell, LegendSettings settings, IEnumerable<ICalendarSource> calendars, IEnumerable<CategoryData> categories)
        {
            IEnumerable<(string Name, IAppearance Appearance)> entries = settings.LegendType == LegendType.ByCalendar
                ? calendars.Select(x => (x.CalendarName, x.ItemAppearance ?? new Appearance()))
                : categories.Where(x => settings.SelectedCategories.Contains(x.Name)).Select(x => (x.Name, DataUtils.ConvertToAppearance(x.Appearance ?? new AppearanceData())));
            Color fore = Color.FromArgb(settings.ForegroundColorARGB), back = Color.FromArgb(settings.BackgroundColorARGB), border = Color.FromArgb(settings.BorderColorARGB);
            Worksheet sheet = cell.Worksheet;
            int columns = Math.Max(1, settings.MaxColumns), i = 0;
            foreach (var (name, appearance) in entries)
            {
                Range swatch = sheet.Cells[cell.Row + i / columns, cell.Column + 2 * (i % columns)];
                Range label = sheet.Cells[swatch.Row, swatch.Column + 1];
                swatch.Interior.Color = ColorTranslator.ToOle(appearance.BackgroundColor);
                label.Value = name;
                label.Font.Color = ColorTranslator.ToOle(fore);
                if (back.A > 0) label.Interior.Color = ColorTranslator.ToOle(back);
                if (border.A > 0)
                {
                    Range entry = sheet.Range[swatch, label];
                    entry.Borders.LineStyle = XlLineStyle.xlContinuous;
                    entry.Borders.Color = ColorTranslator.ToOle(border);
                }
                i++;
            }
        }
    }
}
