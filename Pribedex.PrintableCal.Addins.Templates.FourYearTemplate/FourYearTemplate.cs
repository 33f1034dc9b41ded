/*
 * Builds a four-year calendar on one Excel worksheet, with every date of each month in a grid and
 * the calendar items for that date shown as cell colors and a cell comment. Generate reads the
 * options, loads calendar data for the four years and swaps the template sheet for a renamed copy.
 * It then turns the chosen first day of the week into _firstDayOfWeek and calls PopulateMonth for
 * each of the 48 months. The _firstDayOfWeek, _timeFormat and _colorDates fields are set in
 * Generate and read in PopulateMonth. The week number is passed by ref from month to month, and
 * the legend list is filled across all months.
 */
namespace Pribedex.PrintableCal.Addins.Templates.FourYearTemplate
{
    using Microsoft.Office.Interop.Excel;
    using Pribedex.PrintableCal.Common;
    using Pribedex.PrintableCal.Common.Validation;
    using Pribedex.PrintableCal.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

    /// <summary>
    /// MEF export as an ITemplate; the "Style" metadata repeats the STYLE constant passed to the
    /// base constructor.
    /// </summary>
    [System.ComponentModel.Composition.Export(typeof(ITemplate))]
    [System.ComponentModel.Composition.ExportMetadata("Style", "Year - 4 Years/Page")]
    public class FourYearTemplate : TemplateBase
    {
        /// <summary>
        /// Pairs a date cell with the schedule items found for that date; PopulateMonth creates it
        /// on the first item of a day and appends the rest.
        /// </summary>
        private class DateInfo
        {
            public DateInfo( )
            {
            }

            /// <summary>
            /// Starts the list with the item that caused the date to be recorded, so Items is never
            /// empty when built this way.
            /// </summary>
            public DateInfo(Microsoft.Office.Interop.Excel.Range cell, ScheduleItemCell item)
            {
                Cell = cell;
                Items = new List<ScheduleItemCell> { item };
            }

            public Microsoft.Office.Interop.Excel.Range Cell;
            public List<ScheduleItemCell> Items;
        }

        /// <summary>
        /// Immutable set of one row and three column positions; the constructor's colorColumm
        /// argument becomes ColorColumn.
        /// </summary>
        private class ListItem
        {
            public ListItem(int row, int dateColumn, int colorColumm, int titleColumn)
            {
                Row = row;
                DateColumn = dateColumn;
                ColorColumn = colorColumm;
                TitleColumn = titleColumn;
            }

            public int ColorColumn
            {
                get;
            }

            public int DateColumn
            {
                get;
            }

            public int Row
            {
                get;
            }

            public int TitleColumn
            {
                get;
            }
        }

        /// <summary>
        /// Passed to the base constructor and equal to the export metadata value.
        /// </summary>
        const string STYLE = "Year - 4 Years/Page";

        /// <summary>
        /// The option strings are both the labels given to the option objects and the keys
        /// GetTemplateOption uses in Generate, so both uses must match.
        /// </summary>
        private static string OPTION_COLOR_DATES = "Color dates";

        private static string OPTION_FIRST_DAY_OF_WEEK = "First day of week:";

        private static string OPTION_STARTING_YEAR = "Starting year:";
        private static string OPTION_TIME_FORMAT = "Time format:";
        /// <summary>
        /// Starts as true but is overwritten from the checkbox option at the start of each
        /// Generate.
        /// </summary>
        private bool _colorDates = true;
        /// <summary>
        /// Set in Generate; _lastDayOfWeek is always the day before _firstDayOfWeek, with
        /// Sunday/Saturday when nothing else matches.
        /// </summary>
        private System.DayOfWeek _firstDayOfWeek;

        private System.DayOfWeek _lastDayOfWeek;

        private TimeFormat _timeFormat;

        /// <summary>
        /// Registers the user options, the named-cell checks the template sheet must pass, and the
        /// Word export layout.
        /// </summary>
        public FourYearTemplate( ) : base(STYLE)
        {
            // Populate options/setup defaults

            var culture = DateTimeFormatInfo.CurrentInfo;

            // Defaults to the current year; Generate covers this year and the three after it.
            TemplateOptions.Add(new TemplateOptionYear(OPTION_STARTING_YEAR, DateTime.Today.Year));

            // The stored value is a localized day name, not a DayOfWeek, so Generate has to map it
            // back by comparing text against the same culture's day names.
            TemplateOptions.Add(new TemplateOptionComboBox(
                                    OPTION_FIRST_DAY_OF_WEEK,
                                    culture.GetDayName(culture.FirstDayOfWeek),
                                    culture.GetDayName(System.DayOfWeek.Sunday), culture.GetDayName(System.DayOfWeek.Monday), culture.GetDayName(System.DayOfWeek.Tuesday), culture.GetDayName(System.DayOfWeek.Wednesday), culture.GetDayName(System.DayOfWeek.Thursday), culture.GetDayName(System.DayOfWeek.Friday), culture.GetDayName(System.DayOfWeek.Saturday)
                                    ));

            TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_COLOR_DATES, true));

            //Setup validation

            for (int i = 1; i <= 4; i++)
            {
                // For each year block i the sheet needs CalendarYear{i} and
                // Month1_{i}..Month12_{i}, which Generate reads with names.Item; WeekNumber{i} is
                // not checked because Generate treats it as optional.
                ValidationRules.Add(new NamedCellValidation($"CalendarYear{i}", $"This name is used to determine where the year number should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month1_{i}", $"This name is used to determine where the 1st month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month2_{i}", $"This name is used to determine where the 2nd month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month3_{i}", $"This name is used to determine where the 3rd month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month4_{i}", $"This name is used to determine where the 4th month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month5_{i}", $"This name is used to determine where the 5th month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month6_{i}", $"This name is used to determine where the 6th month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month7_{i}", $"This name is used to determine where the 7th month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month8_{i}", $"This name is used to determine where the 8th month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month9_{i}", $"This name is used to determine where the 9th month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month10_{i}", $"This name is used to determine where the 10th month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month11_{i}", $"This name is used to determine where the 11th month should be placed for year {i}."));
                ValidationRules.Add(new NamedCellValidation($"Month12_{i}", $"This name is used to determine where the 12th month should be placed for year {i}."));

                ValidationRules.Add(new WorksheetCountValidation(1, "The entire template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.", ValidationResultType.Warning));
            }

            //Word options
            WordOptions.IsOrientationPortrait = false;
            // Landscape, fitted to page width, with no vertical padding and 2 points of horizontal
            // padding per cell.
            WordOptions.AutoFitToPageWidth = true;
            WordOptions.CellPaddingTopPts = 0f;
            WordOptions.CellPaddingBottomPts = 0f;
            WordOptions.CellPaddingLeftPts = 2;
            WordOptions.CellPaddingRightPts = 2;
        }

        public override Image Icon => Properties.Resources.fouryear;

        /// <summary>
        /// Errors at any step are caught at the end and shown to the user, so whatever had been
        /// written to the workbook by then stays in place.
        /// </summary>
        public override void Generate(Workbook workbook, ICalendarCollection calendars, IStatus status)
        {
            try
            {
                // The year option is converted to an int and the time format is cast directly, so
                // each option's value must hold the matching type.
                int year = Convert.ToInt32(GetTemplateOption(OPTION_STARTING_YEAR));
                _colorDates = Convert.ToBoolean(GetTemplateOption(OPTION_COLOR_DATES));
                _timeFormat = (TimeFormat)GetTemplateOption(OPTION_TIME_FORMAT);

                // The range spans four whole calendar years, e.g. starting year 2024 gives
                // 2024-01-01 to 2027-12-31.
                DateTime fromDate = new DateTime(year, 1, 1);
                DateTime toDate = new DateTime(year + 3, 12, 31);

                // Progress reaches 50 after loading and 60 after preparation; the remaining 40 is
                // spread over the months below.
                status.StartOperation("Retrieving data from calendar sources...", 50);
                calendars.Initialize(fromDate, toDate, status);
                status.EndOperation();

                status.StartOperation("Preparing output...", 60);

                //Remove backup template; we're done with it.
                Microsoft.Office.Interop.Excel.Worksheet ws = workbook.Sheets[1];

                // Names are given worksheet scope before the copy, so the copied sheet's own Names
                // collection, read below as template.Names, holds them.
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, ws);

                // Copy(Before: missing, After: ws) puts the copy right after the original as sheet
                // 2; the original is then deleted, and the copy is used from the template
                // variable.
                ws.Copy(Type.Missing, ws);
                Microsoft.Office.Interop.Excel.Worksheet template = workbook.Sheets[2];
                ws.Delete();

                var culture = DateTimeFormatInfo.CurrentInfo;

                var names = template.Names;

                // E.g. starting year 2024 names the sheet "2024-2027".
                ExcelUtils.SetWorkSheetName(workbook, template, $"{year}-{year + 3}");

                // Sunday/Saturday is the default and is also used when the chosen name matches no
                // other day.
                _firstDayOfWeek = System.DayOfWeek.Sunday;
                _lastDayOfWeek = System.DayOfWeek.Saturday;
                string firstDayOfWeek = GetTemplateOption(OPTION_FIRST_DAY_OF_WEEK).ToString();

                if (firstDayOfWeek == culture.GetDayName(System.DayOfWeek.Monday))
                {
                    _firstDayOfWeek = System.DayOfWeek.Monday;
                    _lastDayOfWeek = System.DayOfWeek.Sunday;
                }
                else if (firstDayOfWeek == culture.GetDayName(System.DayOfWeek.Tuesday))
                {
                    _firstDayOfWeek = System.DayOfWeek.Tuesday;
                    _lastDayOfWeek = System.DayOfWeek.Monday;
                }
                else if (firstDayOfWeek == culture.GetDayName(System.DayOfWeek.Wednesday))
                {
                    _firstDayOfWeek = System.DayOfWeek.Wednesday;
                    _lastDayOfWeek = System.DayOfWeek.Tuesday;
                }
                else if (firstDayOfWeek == culture.GetDayName(System.DayOfWeek.Thursday))
                {
                    _firstDayOfWeek = System.DayOfWeek.Thursday;
                    _lastDayOfWeek = System.DayOfWeek.Wednesday;
                }
                else if (firstDayOfWeek == culture.GetDayName(System.DayOfWeek.Friday))
                {
                    _firstDayOfWeek = System.DayOfWeek.Friday;
                    _lastDayOfWeek = System.DayOfWeek.Thursday;
                }
                else if (firstDayOfWeek == culture.GetDayName(System.DayOfWeek.Saturday))
                {
                    _firstDayOfWeek = System.DayOfWeek.Saturday;
                    _lastDayOfWeek = System.DayOfWeek.Friday;
                }

                status.EndOperation();

                // 40 / 12 / 4 ≈ 0.833 percent per month; over 48 months this adds 40, taking
                // progress from 60 to 100.
                const double percentPerMonth = 40.0 / 12 / 4; //Percent per month of the remaining 40 percent (12 months, divided up by 4 years)

                // Collects each distinct item seen in any month; handed to InsertLegend after all
                // four years are filled.
                List<IScheduleItem> legendItems = new List<IScheduleItem>();

                // year is incremented at the end of each pass, so inside the loop it is the year
                // being drawn, e.g. 2024, 2025, 2026, 2027.
                for (int currentYearNr = 1; currentYearNr <= 4; currentYearNr++)
                {
                    // Each year block restarts at January 1 of the current year.
                    var currentDate = new DateTime(year, 1, 1);

                    //Fill name
                    names.Item($"CalendarYear{currentYearNr}").RefersToRange.Value = year;

                    //Determine weeknumber cell locations
                    Microsoft.Office.Interop.Excel.Range weekNumberColumn = ExcelUtils.GetNamedRange(names, $"WeekNumber{currentYearNr}");

                    // Stays null when the sheet has no WeekNumber{n} name, which makes
                    // PopulateMonth skip week numbers; otherwise it is seeded with January 1's
                    // week and carried through all 12 months by ref.
                    int? weekNumber = null;
                    if (weekNumberColumn != null)
                    {
                        //Write week number
                        weekNumber = currentDate.GetWeekNumber(_firstDayOfWeek);
                    }

                    // AddMonths(1) from December moves into the next year, so this runs exactly 12
                    // times.
                    while (currentDate.Year == year)
                    {
                        status.StartOperation("Processing " + currentDate.ToString("MMMM yyyy") + "...", status.PercentComplete + percentPerMonth);

                        // E.g. March in the second year block looks up "Month3_2".
                        string monthNameRangeName = $"Month{currentDate.Month}_{currentYearNr}";
                        Microsoft.Office.Interop.Excel.Range monthNameCell = names.Item(monthNameRangeName).RefersToRange;

                        PopulateMonth(template, currentDate, monthNameCell, calendars, legendItems, ref weekNumber);

                        currentDate = currentDate.AddMonths(1);

                        status.EndOperation();
                    }

                    year++;
                }

                // Page fitting, legend and mini calendar are applied only after all 48 months are
                // written.
                ExcelUtils.FitToPage(template);

                ExcelUtils.InsertLegend(names, workbook, legendItems);

                ExcelUtils.InsertMiniMonthCalendar(names, workbook, fromDate);
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Fills the grid below monthNameCell: day-letter header on the next row, six date rows
        /// under it, seven columns from monthNameCell's column, and week numbers one column to the
        /// left.
        /// </summary>
        private void PopulateMonth(Worksheet ws, DateTime date, Microsoft.Office.Interop.Excel.Range monthNameCell, ICalendarCollection calendars, List<IScheduleItem> processedItems, ref int? weekNumber)
        {
            //Decrease date until it's the start of the week.
            var startOfMonth = date.Date;
            // Walks back from the 1st to the first day of the week, e.g. a month starting on
            // Wednesday with a Sunday week start moves back 3 days, so the first row begins with
            // days from the previous month.
            while (startOfMonth.DayOfWeek != _firstDayOfWeek)
            {
                startOfMonth = startOfMonth.AddDays(-1);
            }

            //Fill in header
            DateTime currentDate = startOfMonth;
            for (int column = 0; column < 7; column++)
            {
                var headerRow = monthNameCell.Row + 1;

                // Uses the first letter of each localized day name, starting from the week's first
                // day.
                ws.Cells[headerRow, monthNameCell.Column + column].Value = currentDate.ToString("dddd").Substring(0, 1);

                currentDate = currentDate.AddDays(1);
            }

            currentDate = startOfMonth;

            // Rows Row+2 through Row+7 give six weeks (42 cells), enough for the most a month can
            // need: 6 leading days plus 31 days is 37.
            for (int row = monthNameCell.Row + 2; row <= (monthNameCell.Row + 1) + 6; row++) //+1 for the header, +6 for 6 weeks
            {
                if (weekNumber != null)
                {
                    // The week number goes in the column just left of the month's first day
                    // column.
                    var weekNumberCell = ws.Cells[row, monthNameCell.Column - 1];

                    weekNumberCell.Value = weekNumber;

                    // A January first row numbered 52 or higher belongs to the previous year's
                    // last week, so the next row is numbered 1.
                    if (weekNumber >= 52 && date.Month == 1)
                    {
                        //Word around to week number 1 for January
                        weekNumber = 1;
                    }
                    else
                    {
                        // Uses the row's last day (first day + 6): if it is still in this month
                        // the next row is a new week.
                        if (currentDate.AddDays(6).Month == date.Month)
                        {
                            //Next Week is in the same Month, increase weeknumber
                            weekNumber++;
                        }
                        else if (currentDate.AddDays(6).Year > date.Year)
                        {
                            //New year, recalculate because of week calculation
                            weekNumber = currentDate.AddDays(6).GetWeekNumber(_firstDayOfWeek);
                            weekNumberCell.Value = weekNumber;

                            weekNumber++;
                        }
                        else if (currentDate.Month > date.Month || currentDate.Year > date.Year)
                        {
                            weekNumberCell.Value = null;
                        }
                    }
                }

                // Columns monthNameCell.Column through Column+6 hold the seven days.
                for (int column = monthNameCell.Column; column <= (monthNameCell.Column + 6); column++) //+6 for 7 days
                {
                    //Fill date cell
                    var dateCell = ws.Cells[row, column];
                    // Every cell gets a date, including days of adjacent months, but only days of
                    // this month get items, colors and comments below.
                    dateCell.Value = currentDate;

                    if (currentDate.Month == date.Month)
                    {
                        DateInfo dateInfo = null;

                        // The range covers the whole day, from 00:00:00 to 23:59:59.
                        foreach (var item in calendars.GetItemsInRange(currentDate, currentDate.AddDays(1).AddSeconds(-1), true, true, true))
                        {
                            var itemInfo = new ScheduleItemCell();
                            itemInfo.Initialize(item, _timeFormat, includeLocation: true, includeEndTime: true, includeStartTime: true);

                            if (dateInfo == null)
                            {
                                //First item on this date, set the background color
                                dateInfo = new DateInfo(dateCell, itemInfo);

                                // Font, fill and border come from the day's first item only; later
                                // items only add to the comment.
                                if (_colorDates)
                                {
                                    dateCell.Font.Color = ColorTranslator.ToOle(itemInfo.Appearance.ForeColor);
                                    dateCell.Interior.Color = ColorTranslator.ToOle(itemInfo.Appearance.BackgroundColor);

                                    // A border color with alpha 0 means no border is applied.
                                    if (itemInfo.Appearance.BorderColor.A != 0)
                                    {
                                        int borderColor = ColorTranslator.ToOle(itemInfo.Appearance.BorderColor);

                                        try
                                        {
                                            // The border is rewritten only when its color or style
                                            // differs; the cell's conditional formats are deleted
                                            // first, since they could override the border set
                                            // here.
                                            if (dateCell.Borders.Color != borderColor || dateCell.Borders.LineStyle.ToString() != XlLineStyle.xlContinuous.ToString())
                                            {
                                                dateCell.FormatConditions.Delete();
                                                dateCell.Borders.LineStyle = XlLineStyle.xlContinuous;
                                                dateCell.Borders.Color = borderColor;
                                                dateCell.Borders.Weight = itemInfo.Appearance.BorderThickness.ConvertToBorderWeight();
                                            }
                                        }
                                        catch { /*Ignore errors here, borders are not that critical.*/ }
                                    }
                                }
                            }
                            else
                            {
                                // Later items on the same day are kept only for the comment text.
                                dateInfo.Items.Add(itemInfo);
                            }

                            // List.Contains uses Equals, so an item found on several days enters
                            // the legend list once.
                            if (!processedItems.Contains(item))
                            {
                                processedItems.Add(item);
                            }
                        }

                        if (dateInfo != null)
                        {
                            //Compile the comment

                            string comment = "";

                            // Joins non-empty item texts with newlines, and Trim removes the final
                            // newline; if every text is empty, the comment is still added with
                            // empty text.
                            foreach (var item in dateInfo.Items)
                            {
                                if (!string.IsNullOrEmpty(item.Text))
                                {
                                    comment += item.Text + "\n";
                                }
                            }

                            comment = comment.Trim();

                            // AddComment needs a cell with no comment, so any comment already
                            // there is cleared first.
                            dateCell.ClearComments();
                            var dateComment = dateCell.AddComment(comment);
                            dateComment.Shape.TextFrame.AutoSize = true;

                            // Keeps the area while capping the width, e.g. an autosized 600×50
                            // shape (area 30000) becomes 400 wide and 75 high.
                            if (dateComment.Shape.Width > 400)
                            {
                                // Shape's height is based on the width.
                                // we want a max width of 400, and then scale the height based on the ratio of what we originally had.
                                var area = dateComment.Shape.Width * dateComment.Shape.Height;
                                dateComment.Shape.Width = 400;
                                dateComment.Shape.Height = (area / 400);
                            }
                        }
                    }

                    // Advances through all 42 cells whatever their month, so rows continue into
                    // the following month's days.
                    currentDate = currentDate.AddDays(1);
                }
            }
        }
    }
}
