/*
 * Builds a two-year calendar on one Excel worksheet from a template whose named cells mark where
 * each year number and each month grid go. Generate reads the chosen options, loads calendar items
 * for both years, replaces the first sheet with a renamed copy, then calls PopulateMonth once per
 * month in order. Across these calls it passes a week counter by reference and a list of items
 * already seen. PopulateMonth fills a seven-column, six-row date grid under each month-name cell,
 * colors dates from their first item and attaches a comment listing that day's items. The
 * collected items later feed the legend.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.Common.Validation;
using Pribedex.PrintableCal.Addins.Templates.TwoYearTemplate.Properties;

// Excel color values are backwards from .NET color values, i.e.
// Excel: Blue, Green, Red
// .NET: Red, Green, Blue

namespace Pribedex.PrintableCal.Addins.Templates.TwoYearTemplate
{
    /// <summary>
    /// Exported through MEF as an ITemplate tagged with STYLE as its Style metadata; the same
    /// string is passed to the base constructor.
    /// </summary>
    [Export(typeof(ITemplate))]
    [ExportMetadata("Style", STYLE)]
    public class TwoYearTemplate : TemplateBase
    {
        /// <summary>
        /// These labels are the keys passed to GetTemplateOption in Generate, so each must match
        /// the label used when the option is added in the constructor.
        /// </summary>
        private static string OPTION_COLOR_DATES = "Color dates";
        private static string OPTION_FIRST_DAY_OF_WEEK = "First day of week:";
        private static string OPTION_STARTING_YEAR = "Starting year:";
        private static string OPTION_TIME_FORMAT = "Time format:";
        private const string STYLE = "Year - 2 Years/Page";
        /// <summary>
        /// Gathers every schedule item that falls on one date cell; the first item creates it and
        /// later ones are appended to Items.
        /// </summary>
        private class DateInfo
        {
            public Range Cell;
            public List<ScheduleItemCell> Items;

            public DateInfo()
            {
            }

            public DateInfo(Range cell, ScheduleItemCell item)
            {
                this.Cell = cell;
                this.Items = new List<ScheduleItemCell> { item };
            }
        }

        /// <summary>
        /// Holds a row number together with the date, color and title column numbers for one entry.
        /// </summary>
        private class ListItem
        {
            public ListItem(int row, int dateColumn, int colorColumm, int titleColumn)
            {
                this.Row = row;
                this.DateColumn = dateColumn;
                this.ColorColumn = colorColumm;
                this.TitleColumn = titleColumn;
            }

            public int ColorColumn { get; }

            public int DateColumn { get; }

            public int Row { get; }

            public int TitleColumn { get; }
        }

        /// <summary>
        /// Set from the options at the start of each Generate call and read by PopulateMonth, as
        /// are the week-day and time-format fields below.
        /// </summary>
        private bool _colorDates = true;
        private DayOfWeek _firstDayOfWeek;
        /// <summary>
        /// Always the day before _firstDayOfWeek, set alongside it in Generate.
        /// </summary>
        private DayOfWeek _lastDayOfWeek;
        private TimeFormat _timeFormat;

        public TwoYearTemplate() : base(STYLE)
        {
            // The starting year defaults to the current year; the second year is always the one
            // after it.
            this.TemplateOptions.Add(new TemplateOptionYear(OPTION_STARTING_YEAR, DateTime.Today.Year, true));

            var f = DateTimeFormatInfo.CurrentInfo;
            // Offers the seven day names in the current culture's language, defaulting to the
            // culture's own first day; Generate matches the chosen text against names taken from
            // the current culture again.
            this.TemplateOptions.Add(new TemplateOptionComboBox(OPTION_FIRST_DAY_OF_WEEK, f.GetDayName(f.FirstDayOfWeek), new object[] { f.GetDayName(DayOfWeek.Sunday), f.GetDayName(DayOfWeek.Monday), f.GetDayName(DayOfWeek.Tuesday), f.GetDayName(DayOfWeek.Wednesday), f.GetDayName(DayOfWeek.Thursday), f.GetDayName(DayOfWeek.Friday), f.GetDayName(DayOfWeek.Saturday) }, true, ""));

            this.TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT, TimeFormat.Hour12, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_COLOR_DATES, true, true));

            // Each pass requires CalendarYearN and Month1_N to Month12_N for N of 1 and 2,
            // reporting a missing name as an error; WeekNumber names are not required here and
            // Generate treats them as optional.
            for (int yearIndex = 1; yearIndex <= 2; yearIndex++)
            {
                this.ValidationRules.Add(new NamedCellValidation(string.Format("CalendarYear{0}", yearIndex), string.Format("This name is used to determine where the year number should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month1_{0}", yearIndex), string.Format("This name is used to determine where the 1st month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month2_{0}", yearIndex), string.Format("This name is used to determine where the 2nd month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month3_{0}", yearIndex), string.Format("This name is used to determine where the 3rd month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month4_{0}", yearIndex), string.Format("This name is used to determine where the 4th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month5_{0}", yearIndex), string.Format("This name is used to determine where the 5th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month6_{0}", yearIndex), string.Format("This name is used to determine where the 6th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month7_{0}", yearIndex), string.Format("This name is used to determine where the 7th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month8_{0}", yearIndex), string.Format("This name is used to determine where the 8th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month9_{0}", yearIndex), string.Format("This name is used to determine where the 9th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month10_{0}", yearIndex), string.Format("This name is used to determine where the 10th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month11_{0}", yearIndex), string.Format("This name is used to determine where the 11th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));
                this.ValidationRules.Add(new NamedCellValidation(string.Format("Month12_{0}", yearIndex), string.Format("This name is used to determine where the 12th month should be placed for year {0}.", yearIndex), ValidationResultType.Error));

                this.ValidationRules.Add(new WorksheetCountValidation(1, "The entire template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.", ValidationResultType.Warning));
            }

            // Word output is landscape, fitted to page width, with no vertical padding and 2
            // points of padding on the left and right.
            this.WordOptions.IsOrientationPortrait = false;
            this.WordOptions.AutoFitToPageWidth = true;
            this.WordOptions.CellPaddingTopPts = 0;
            this.WordOptions.CellPaddingBottomPts = 0;
            this.WordOptions.CellPaddingLeftPts = 2;
            this.WordOptions.CellPaddingRightPts = 2;
        }

        public override Image Icon
        {
            get
            {
                return Resources.twoyear;
            }
        }

        public override void Generate(Workbook workbook, ICalendarCollection calendars, IStatus status)
        {
            try
            {
                // Options are read each time Generate runs, so changes take effect on the next
                // call.
                int year = Convert.ToInt32(this.GetTemplateOption(OPTION_STARTING_YEAR));
                _colorDates = Convert.ToBoolean(this.GetTemplateOption(OPTION_COLOR_DATES));
                _timeFormat = (TimeFormat)this.GetTemplateOption(OPTION_TIME_FORMAT);

                // The data window spans both years: a starting year Y gives January 1 of Y through
                // December 31 of Y+1.
                DateTime startDate = new DateTime(year, 1, 1);
                DateTime endDate = new DateTime(year + 1, 12, 31);

                // Progress targets run to 50 after loading items and 60 after preparing, leaving
                // 40 points for the 24 months.
                status.StartOperation("Retrieving data from calendar sources...", 50);
                calendars.Initialize(startDate, endDate, status);
                status.EndOperation();

                status.StartOperation("Preparing output...", 60);

                // Make a copy of the master (first) worksheet because the master will be destroyed during generation.
                // Note: this worksheet will NOT use the workbook's page setup since it will be a new copy.
                var masterSheet = (Worksheet)workbook.Sheets[1];
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, masterSheet); // scope name to master sheet to avoid name collisions with the copy of the master sheet below
                // Copying with After set to the master places the copy directly behind it, which
                // is why it is fetched as sheet 2 below.
                masterSheet.Copy(Type.Missing, masterSheet);

                // Get a (new) reference to the copy of the master sheet. We will rename this copy and use it for the output.
                var outputSheet = (Worksheet)workbook.Sheets[2];
                // With the master gone, every named cell is read from outputSheet's names from
                // here on.
                masterSheet.Delete();

                var f = DateTimeFormatInfo.CurrentInfo;
                var names = outputSheet.Names;

                // Initialize the output worksheet properly.
                ExcelUtils.SetWorkSheetName(workbook, outputSheet, string.Format("{0}-{1}", year, year + 1));

                // Get the user-selected day of week to use for the first day, and determine the other day from it.
                _firstDayOfWeek = DayOfWeek.Sunday;
                _lastDayOfWeek = DayOfWeek.Saturday;
                // Compares against localized day names; a choice of Sunday, or text matching no
                // name, keeps the Sunday and Saturday default set above.
                var selectedFirstDayOfWeek = this.GetTemplateOption(OPTION_FIRST_DAY_OF_WEEK).ToString();
                if (selectedFirstDayOfWeek == f.GetDayName(DayOfWeek.Monday))
                {
                    _firstDayOfWeek = DayOfWeek.Monday;
                    _lastDayOfWeek = DayOfWeek.Sunday;
                }
                else if (selectedFirstDayOfWeek == f.GetDayName(DayOfWeek.Tuesday))
                {
                    _firstDayOfWeek = DayOfWeek.Tuesday;
                    _lastDayOfWeek = DayOfWeek.Monday;
                }
                else if (selectedFirstDayOfWeek == f.GetDayName(DayOfWeek.Wednesday))
                {
                    _firstDayOfWeek = DayOfWeek.Wednesday;
                    _lastDayOfWeek = DayOfWeek.Tuesday;
                }
                else if (selectedFirstDayOfWeek == f.GetDayName(DayOfWeek.Thursday))
                {
                    _firstDayOfWeek = DayOfWeek.Thursday;
                    _lastDayOfWeek = DayOfWeek.Wednesday;
                }
                else if (selectedFirstDayOfWeek == f.GetDayName(DayOfWeek.Friday))
                {
                    _firstDayOfWeek = DayOfWeek.Friday;
                    _lastDayOfWeek = DayOfWeek.Thursday;
                }
                else if (selectedFirstDayOfWeek == f.GetDayName(DayOfWeek.Saturday))
                {
                    _firstDayOfWeek = DayOfWeek.Saturday;
                    _lastDayOfWeek = DayOfWeek.Friday;
                }

                status.EndOperation();

                // 40 points spread over 24 months gives about 1.67 points per month, taking
                // progress from 60 to 100.
                var percentPerMonth = 40.0 / 12.0 / 2.0;
                // Shared across both years and all months; PopulateMonth adds an item only when
                // Contains does not already find it.
                var processedItems = new List<IScheduleItem>();
                for (var yearIndex = 1; yearIndex <= 2; yearIndex++)
                {
                    // year is incremented at the end of each pass, so the second pass starts in
                    // January of the following year while startDate still holds the first January.
                    var month = new DateTime(year, 1, 1);
                    names.Item(string.Format("CalendarYear{0}", yearIndex)).RefersToRange.Value = year;
                    var weekNumberCell = ExcelUtils.GetNamedRange(names, string.Format("WeekNumber{0}", yearIndex));
                    // When the week-number lookup yields null, weekNumber stays null and
                    // PopulateMonth writes no week numbers for this year.
                    int? weekNumber = null;
                    if (weekNumberCell != null)
                    {
                        // Each pass seeds from January 1 of its own year.
                        weekNumber = CalendarUtils.GetWeekNumber(month, _firstDayOfWeek);
                    }

                    // Runs twelve times, January to December, since AddMonths(1) from December
                    // moves into the next year and ends the loop.
                    while (month.Year == year)
                    {
                        status.StartOperation("Processing " + month.ToString("MMMM yyyy") + "...", status.PercentComplete + percentPerMonth);
                        // The month-name cell anchors the grid: day initials go one row below it
                        // and six week rows follow.
                        var monthNameCell = names.Item(string.Format("Month{0}_{1}", month.Month, yearIndex)).RefersToRange;
                        // weekNumber is passed by reference so the count carries from one month's
                        // last row into the next month.
                        PopulateMonth(outputSheet, month, monthNameCell, calendars, processedItems, ref weekNumber);
                        month = month.AddMonths(1);
                        status.EndOperation();
                    }

                    ++year;
                }

                // Legend and mini-month calendar are inserted after fitting; the legend uses items
                // gathered from all 24 months and the mini calendar gets startDate, the first
                // January.
                ExcelUtils.FitToPage(outputSheet);

                ExcelUtils.InsertLegend(names, workbook, processedItems);
                ExcelUtils.InsertMiniMonthCalendar(names, workbook, startDate);
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user instead of reaching the caller, and the
                // workbook keeps whatever state generation had reached.
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Fills one month's grid below monthNameCell, with week numbers in the column to its left
        /// when weekNumber has a value. The grid always holds 42 days, so leading and trailing days
        /// of neighboring months are written too, but only days of this month get colors, comments
        /// and legend entries.
        /// </summary>
        private void PopulateMonth(Worksheet ws, DateTime date, Range monthNameCell, ICalendarCollection calendars, List<IScheduleItem> processedItems, ref int? weekNumber)
        {
            // Determine first date of first week to display
            DateTime currentDate = date.Date;
            // Steps back to the chosen first weekday: a month starting on a Wednesday with Sunday
            // first goes back three days, while a month already starting on that weekday takes no
            // step.
            while (currentDate.DayOfWeek != _firstDayOfWeek)
                currentDate = currentDate.AddDays(-1);

            // Insert the week day names.
            DateTime dayDate = currentDate;
            for (int dayOffset = 0; dayOffset < 7; dayOffset++)
            {
                int row = monthNameCell.Row + 1;
                int column = monthNameCell.Column + dayOffset;
                Range dayNameCell = ws.Cells[row, column];
                // Uses the current culture's full day name, so the initials follow its language.
                dayNameCell.Value = dayDate.ToString("dddd").Substring(0, 1); // first letter of day name
                dayDate = dayDate.AddDays(1);
            }

            // Rewinds to the grid's first date, since the header loop moved dayDate on by seven
            // days.
            dayDate = currentDate;

            // Insert week day numbers
            for (int weekRow = monthNameCell.Row + 2; weekRow <= monthNameCell.Row + 7; weekRow++)
            {
                // dayDate is still the first date of this row here, because the inner loop below
                // advances it only after the week number is handled.
                if (weekNumber.HasValue)
                {
                    Range numberCell = ws.Cells[weekRow, monthNameCell.Column - 1];
                    numberCell.Value = weekNumber;

                    // A January row carrying 52 or more belongs to the previous year's last week,
                    // so the next row restarts at 1.
                    if (weekNumber >= 52 && date.Month == 1)
                    {
                        weekNumber = 1;
                    }
                    else if (dayDate.AddDays(6).Month == date.Month)
                    {
                        // The row's last day is still in this month, so the next row is a new
                        // week; when the row spills into the next month instead, the counter is
                        // left alone and that month's first row repeats this number for the shared
                        // week.
                        weekNumber++;
                    }
                    else if (dayDate.AddDays(6).Year > date.Year)
                    {
                        // 1st day of week must be preceded with new calendar year if different than calendar year. So,
                        // if 6 days in the future is still the month, get the real week number for that day.
                        weekNumber = CalendarUtils.GetWeekNumber(dayDate.AddDays(6), _firstDayOfWeek);
                        // The number just written is replaced by the one computed for the row's
                        // last day, and counting continues from there.
                        numberCell.Value = weekNumber;

                        weekNumber++;
                    }
                    else if (dayDate.Month > date.Month || dayDate.Year > date.Year)
                    {
                        // Rows that start after this month show no week number and do not advance
                        // the counter.
                        numberCell.Value = null; // different month.
                    }
                }

                for (int weekColumn = monthNameCell.Column; weekColumn <= monthNameCell.Column + 6; weekColumn++)
                {
                    Range dateCell = ws.Cells[weekRow, weekColumn];
                    // Every cell gets a date, including the neighboring-month days that fill the
                    // first and last rows.
                    dateCell.Value = dayDate;

                    if (dayDate.Month == date.Month)
                    {
                        DateInfo dateInfo = null;
                        // Asks for items from midnight to 23:59:59 of this date.
                        foreach (var item in calendars.GetItemsInRange(dayDate, dayDate.AddDays(1).AddSeconds(-1), true, true, true, false))
                        {
                            var scheduleCell = new ScheduleItemCell();
                            // Built with the chosen time format; its Text and Appearance are used
                            // below.
                            scheduleCell.Initialize(item, _timeFormat, true, true, true, false, false, false, false);


                            if (dateInfo == null)
                            {
                                // Only the first item found colors the date cell; later items on
                                // the same day only add to the comment text.
                                dateInfo = new DateInfo(dateCell, scheduleCell);

                                if (_colorDates)
                                {
                                    dateCell.Font.Color = ColorTranslator.ToOle(scheduleCell.Appearance.ForeColor);
                                    dateCell.Interior.Color = ColorTranslator.ToOle(scheduleCell.Appearance.BackgroundColor);

                                    // A fully transparent border color means the cell's border is
                                    // left as it is.
                                    if (scheduleCell.Appearance.BorderColor.A != 0)
                                    {
                                        var borderColor = ColorTranslator.ToOle(scheduleCell.Appearance.BorderColor);
                                        // Any failure while reading or setting the border is
                                        // swallowed, so the date's comment is still produced.
                                        try
                                        {
                                            // LineStyle comes back as an object, so both sides are
                                            // compared as text; the border is rewritten only when
                                            // color or style differ, with the cell's conditional
                                            // formats removed first.
                                            if (borderColor != dateCell.Borders.Color || dateCell.Borders.LineStyle.ToString() != XlLineStyle.xlContinuous.ToString())
                                            {
                                                dateCell.FormatConditions.Delete();
                                                dateCell.Borders.LineStyle = XlLineStyle.xlContinuous;
                                                dateCell.Borders.Color = borderColor;
                                                dateCell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(scheduleCell.Appearance.BorderThickness);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            else
                            {
                                dateInfo.Items.Add(scheduleCell);
                            }

                            // The same item seen on several days, or in both years, is added only
                            // once, as decided by Contains.
                            if (!processedItems.Contains(item))
                                processedItems.Add(item);
                        }

                        // Put the date's details on a comment so it can be viewed on screen. Excel will show the top comment
                        // any time the cursor is over it.
                        if (dateInfo != null)
                        {
                            // Build a comment to show the details
                            string commentText = "";
                            // Empty item texts are skipped; each other text ends with a newline,
                            // and the Trim below removes the last one.
                            foreach (var item in dateInfo.Items)
                            {
                                if (!string.IsNullOrEmpty(item.Text))
                                {
                                    commentText += item.Text + "\n";
                                }
                            }
                            commentText = commentText.Trim();

                            // Make a comment
                            dateCell.ClearComments();
                            // Existing comments are cleared just above, since a cell holds a
                            // single comment.
                            var comment = dateCell.AddComment(commentText);
                            comment.Shape.TextFrame.AutoSize = true;
                            // Example: an autosized comment 600 wide and 50 high has area 30000
                            // and becomes 400 wide and 75 high, keeping the same area.
                            if (comment.Shape.Width > 400)
                            {
                                // This is a hack because Excel doesn't allow so set to a width of 400 but it will also
                                // resize the Height appropriately.
                                var area = comment.Shape.Width * comment.Shape.Height;
                                comment.Shape.Width = 400;
                                comment.Shape.Height = area / 400;
                            }
                        }
                    }

                    // Moves across the row and on into the next one, so after six rows dayDate is
                    // 42 days past the grid's first date.
                    dayDate = dayDate.AddDays(1);
                }
            }
        }
    }
}
