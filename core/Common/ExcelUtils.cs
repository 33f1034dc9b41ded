using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>Workbook helpers shared by the templates.</summary>
    public static class ExcelUtils
    {
        private const int MaxSheetNameLength = 31;

        /// <summary>
        /// Moves the workbook-level names that refer to cells of the worksheet onto the worksheet,
        /// so that a copy of the worksheet carries names of its own.
        /// </summary>
        public static void RescopeWorkbookNamesToWorksheet(Workbook workbook, Worksheet worksheet)
        {
            foreach (Name name in workbook.Names.Cast<Name>().ToList())
            {
                Range range;
                try
                {
                    range = name.RefersToRange;
                }
                catch
                {
                    // A name that refers to no range (a constant or a deleted sheet) stays where it is.
                    continue;
                }
                if (range.Worksheet != worksheet) continue;
                string nameText = name.Name;
                name.Delete();
                worksheet.Names.Add(nameText, range);
            }
        }

        /// <summary>
        /// Names the worksheet, leaving out the characters Excel refuses, shortened to Excel's limit
        /// and numbered as "Name (2)" when another sheet already has the name.
        /// </summary>
        public static void SetWorkSheetName(Workbook workbook, Worksheet worksheet, string name)
        {
            string baseName = new string(name.Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
            if (baseName.Length == 0) baseName = "Calendar";
            var otherNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i <= workbook.Sheets.Count; i++)
            {
                Worksheet sheet = workbook.Sheets[i];
                if (sheet != worksheet) otherNames.Add(sheet.Name);
            }
            string candidate = Shorten(baseName, "");
            for (int number = 2; otherNames.Contains(candidate); number++)
                candidate = Shorten(baseName, " (" + number + ")");
            worksheet.Name = candidate;
        }

        private static string Shorten(string name, string suffix)
        {
            int length = Math.Min(name.Length, MaxSheetNameLength - suffix.Length);
            return name.Substring(0, length).TrimEnd() + suffix;
        }

        /// <summary>The range a name refers to, or null when the name is not defined.</summary>
        public static Range GetNamedRange(Names names, string name)
        {
            try
            {
                return names.Item(name, Type.Missing, Type.Missing).RefersToRange;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the calendars of the items below the cell named "Legend", each in its calendar's
        /// colours. A template without that name gets no legend.
        /// </summary>
        public static void InsertLegend(Names names, Workbook workbook, IEnumerable<IScheduleItem> items)
        {
            Range legend = GetNamedRange(names, "Legend");
            if (legend == null) return;
            Worksheet worksheet = legend.Worksheet;
            int row = legend.Row;
            foreach (ICalendarSource calendar in items.Select(item => item.Owner).Where(owner => owner != null).Distinct())
            {
                Range cell = worksheet.Cells[row++, legend.Column];
                cell.Value = calendar.CalendarName;
                ApplyAppearance(cell, calendar.ItemAppearance ?? new Appearance());
            }
        }

        /// <summary>
        /// Writes a month calendar of the date's month at the cell named "MiniCalendar": the month,
        /// a row of day initials from the culture's first day of the week, and six weeks of day
        /// numbers. A template without that name gets no mini calendar.
        /// </summary>
        public static void InsertMiniMonthCalendar(Names names, Workbook workbook, DateTime date)
        {
            Range anchor = GetNamedRange(names, "MiniCalendar");
            if (anchor == null) return;
            Worksheet worksheet = anchor.Worksheet;
            int row = anchor.Row, column = anchor.Column;
            DateTimeFormatInfo format = DateTimeFormatInfo.CurrentInfo;
            DateTime firstOfMonth = new DateTime(date.Year, date.Month, 1);
            worksheet.Cells[row, column].Value = firstOfMonth.ToString("MMMM yyyy", format);

            DateTime day = firstOfMonth;
            while (day.DayOfWeek != format.FirstDayOfWeek) day = day.AddDays(-1);
            for (int i = 0; i < 7; i++)
                worksheet.Cells[row + 1, column + i].Value = format.GetShortestDayName(day.AddDays(i).DayOfWeek);
            for (int week = 0; week < 6; week++)
            {
                for (int i = 0; i < 7; i++, day = day.AddDays(1))
                    worksheet.Cells[row + 2 + week, column + i].Value = day.Month == firstOfMonth.Month ? (object)day.Day : null;
            }
        }

        public static XlBorderWeight ConvertToBorderWeight(this BorderThicknessType thickness)
        {
            switch (thickness)
            {
                case BorderThicknessType.Thin:
                    return XlBorderWeight.xlThin;
                case BorderThicknessType.Medium:
                    return XlBorderWeight.xlMedium;
                default:
                    return XlBorderWeight.xlThick;
            }
        }

        private static void ApplyAppearance(Range cell, IAppearance appearance)
        {
            cell.Font.Color = ColorTranslator.ToOle(appearance.ForeColor);
            cell.Interior.Color = ColorTranslator.ToOle(appearance.BackgroundColor);
            cell.Font.Bold = appearance.IsBold;
            cell.Font.Italic = appearance.IsItalic;
            cell.Font.Underline = appearance.IsUnderline;
            if (appearance.BorderColor.A > 0)
            {
                cell.Borders.LineStyle = XlLineStyle.xlContinuous;
                cell.Borders.Color = ColorTranslator.ToOle(appearance.BorderColor);
                cell.Borders.Weight = appearance.BorderThickness.ConvertToBorderWeight();
            }
        }
    }
}
