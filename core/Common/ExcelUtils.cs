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
        /// Writes a month calendar of the date's month at the cell named "MiniCalendar". A template
        /// without that name gets no mini calendar.
        /// </summary>
        public static void InsertMiniMonthCalendar(Names names, Workbook workbook, DateTime date)
        {
            Range anchor = GetNamedRange(names, "MiniCalendar");
            if (anchor != null) InsertMiniMonthCalendar(anchor, date);
        }

        /// <summary>
        /// Writes a month calendar of the date's month at the cell: the month, a row of day initials
        /// from the culture's first day of the week, and six weeks of day numbers.
        /// </summary>
        public static void InsertMiniMonthCalendar(Range anchor, DateTime date)
        {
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

        /// <summary>
        /// Sets the sheet to print on one page, after fitting the width of the given columns to
        /// their contents.
        /// </summary>
        public static void FitToPage(Worksheet worksheet, params int[] columnsToFit)
        {
            foreach (int column in columnsToFit ?? new int[0])
                worksheet.Columns[column].AutoFit();
            worksheet.PageSetup.Zoom = false;
            worksheet.PageSetup.FitToPagesWide = 1;
            worksheet.PageSetup.FitToPagesTall = 1;
        }

        /// <summary>
        /// Turns the &lt;b&gt;…&lt;/b&gt; marks that ScheduleItemCell puts around a bold time or title
        /// into bold characters of the cell's text.
        /// </summary>
        [Obsolete("Formats the characters one run at a time, which is slow on large calendars.")]
        public static void FormatCellText(Range cell)
        {
            string text = Convert.ToString(cell.Value);
            if (text == null || !text.Contains("<b>")) return;
            var boldRuns = new List<Tuple<int, int>>();
            var plain = new System.Text.StringBuilder();
            foreach (string part in text.Split(new[] { "</b>" }, StringSplitOptions.None))
            {
                int open = part.IndexOf("<b>", StringComparison.Ordinal);
                if (open < 0)
                {
                    plain.Append(part);
                    continue;
                }
                plain.Append(part.Substring(0, open));
                string bold = part.Substring(open + 3);
                if (bold.Length > 0) boldRuns.Add(Tuple.Create(plain.Length + 1, bold.Length));
                plain.Append(bold);
            }
            cell.Value = plain.ToString();
            foreach (var run in boldRuns)
                cell.Characters[run.Item1, run.Item2].Font.Bold = true;
        }

        /// <summary>Removes the cell's conditional formats, which would hide the colours of the item written to it.</summary>
        public static void ClearConditionalFormats(Worksheet worksheet, Range cell, ScheduleItemCell itemCell)
        {
            if (itemCell.Appearance.BackgroundColor.A > 0 || itemCell.Appearance.BorderColor.A > 0)
                cell.FormatConditions.Delete();
        }

        /// <summary>
        /// Gives the workbook's Normal style the font that items are written in: the font of the
        /// template sheet's first cell, in the override size or else the first selected calendar's
        /// size, so that cells measured on a new sheet wrap as the item cells do.
        /// </summary>
        public static void UpdateNormalStyle(Workbook workbook, Worksheet templateSheet, int? fontSize, ICalendarCollection calendars)
        {
            Microsoft.Office.Interop.Excel.Font normalFont = workbook.Styles["Normal"].Font;
            IAppearance appearance = calendars.SelectedCalendars.FirstOrDefault()?.ItemAppearance;
            string fontName = string.IsNullOrEmpty(appearance?.FontName) ? templateSheet.Cells[1, 1].Font.Name : appearance.FontName;
            if (!string.IsNullOrEmpty(fontName)) normalFont.Name = fontName;
            if (fontSize.HasValue) normalFont.Size = fontSize.Value;
            else if (appearance != null && appearance.FontSize > 1) normalFont.Size = appearance.FontSize;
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
