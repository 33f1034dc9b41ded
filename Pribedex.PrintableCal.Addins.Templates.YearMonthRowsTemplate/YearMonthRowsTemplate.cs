/*
 * Builds a twelve-month Excel calendar in which each month is one row of day cells, and exports it
 * as a template through MEF. The constructor registers the start-month and first-day-of-week
 * options, the named cells and sheet count the workbook must have, and the layout settings for
 * Word output. Generate reads those options and loads calendar items for the twelve-month range.
 * It then copies the first worksheet to an output sheet, deletes the original, and fills the
 * weekday header and each Month1..Month12 row, showing schedule items as cell colors and comments.
 * It ends by inserting a legend of the collected items and mini month calendars.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Validation;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.Templates.YearMonthRowsTemplate {

    /// <summary>
    /// The Style metadata carries the same text as STYLE, which is passed to the base constructor.
    /// </summary>
    [Export(typeof(ITemplate))]
    [ExportMetadata("Style", "Year - Months as Rows")]
    public class YearMonthRowsTemplate : TemplateBase {
        /// <summary>
        /// These labels are both the option captions and the keys that Generate passes to
        /// GetTemplateOption, so renaming one changes both.
        /// </summary>
        private static string OPTION_FIRST_DAY_OF_WEEK = "First day of week:";
        private static string OPTION_START_MONTH_AND_YEAR = "Start month:";
        private static string STYLE = "Year - Months as Rows";
        /// <summary>
        /// Number of day columns in each month row. A month whose 1st falls on the last day of the
        /// week needs six leading cells plus 31 days, and 6 + 31 = 37, the most any month can need.
        /// </summary>
        private const int LABEL_DAY_COUNT = 37;
        public YearMonthRowsTemplate() : base(STYLE) {
            // Defaults to January of the current year, except in December, when it moves to the
            // next January; for example, a date in December 2024 gives 1 January 2025.
            int year = DateTime.Today.Month < 12 ? DateTime.Today.Year : DateTime.Today.Year + 1;
            TemplateOptions.Add(new TemplateOptionMonthAndYear(OPTION_START_MONTH_AND_YEAR, new DateTime(year, 1, 1), true));

            var dayOfWeekNames = DateTimeFormatInfo.CurrentInfo;
            // The default is the current culture's first day of week, and the choices are
            // localized day names. Generate maps the chosen text back by comparing it against the
            // same names and falls back to Sunday if none match.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_FIRST_DAY_OF_WEEK, dayOfWeekNames.GetDayName(dayOfWeekNames.FirstDayOfWeek), new object[] {
                    dayOfWeekNames.GetDayName(DayOfWeek.Sunday),
                    dayOfWeekNames.GetDayName(DayOfWeek.Monday),
                    dayOfWeekNames.GetDayName(DayOfWeek.Tuesday),
                    dayOfWeekNames.GetDayName(DayOfWeek.Wednesday),
                    dayOfWeekNames.GetDayName(DayOfWeek.Thursday),
                    dayOfWeekNames.GetDayName(DayOfWeek.Friday),
                    dayOfWeekNames.GetDayName(DayOfWeek.Saturday) }));

            // Generate looks up each of these names on the output sheet: the year label, the
            // twelve month anchors and the header row.
            ValidationRules.Add(new NamedCellValidation(
                    "Year",
                    "This name is used to determine where the year label should be placed.",
                    ValidationResultType.Error
                    ));
            // Month1 through Month12 each mark the first cell of one month; that month's day cells
            // go in the row directly below it.
            for (int month = 1; month <= 12; ++month) {
                ValidationRules.Add(new NamedCellValidation(
                        String.Format("Month{0}", month),
                        String.Format("This name is used to determine where month {0} should be placed.", month),
                        ValidationResultType.Error
                        ));
            }
            ValidationRules.Add(new NamedCellValidation(
                    "DayOfWeekRow",
                    "This name is used to determine which row should contain the day of week names.",
                    ValidationResultType.Error
                    ));
            // This is only a warning, because Generate reads only the first sheet and leaves any
            // extra sheets in the output.
            ValidationRules.Add(new WorksheetCountValidation(
                    1,
                    "The entire template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.",
                    ValidationResultType.Warning));

            // Landscape, fit to page width, with no vertical padding and two points left and
            // right, which suits the wide 37-column rows.
            WordOptions.IsOrientationPortrait = false;
            WordOptions.AutoFitToPageWidth = true;
            WordOptions.CellPaddingTopPts = 0;
            WordOptions.CellPaddingBottomPts = 0;
            WordOptions.CellPaddingLeftPts = 2;
            WordOptions.CellPaddingRightPts = 2;
        }

        public override Image Icon {
            get { return Templates.YearMonthRowsTemplate.Properties.Resources.yearmonthrows; }
        }

        public override void Generate(Workbook workbook, ICalendarCollection calendars, IStatus status) {
            try {
                DateTime firstDayOfLabelMonth = Convert.ToDateTime(GetTemplateOption(OPTION_START_MONTH_AND_YEAR));

                const Int32 NUMBER_OF_MONTHS = 12;
                // The range ends one minute before the same date twelve months later; for example,
                // 1 March 2025 gives 28 February 2026 23:59. It bounds both the calendar query and
                // the month loop.
                DateTime lastDayOfDateRange = firstDayOfLabelMonth.AddMonths(NUMBER_OF_MONTHS).AddMinutes(-1);
                DateTime firstDayOfMonth = firstDayOfLabelMonth;

                DateTimeFormatInfo dayOfWeekNames = DateTimeFormatInfo.CurrentInfo;
                // Sunday is the result when the option text matches none of the other localized
                // names, so it needs no branch of its own.
                DayOfWeek firstDayOfWeek = DayOfWeek.Sunday;
                String firstDayOfWeekOption = GetTemplateOption(OPTION_FIRST_DAY_OF_WEEK).ToString();
                if (firstDayOfWeekOption == dayOfWeekNames.GetDayName(DayOfWeek.Monday)) {
                    firstDayOfWeek = DayOfWeek.Monday;
                } else if (firstDayOfWeekOption == dayOfWeekNames.GetDayName(DayOfWeek.Tuesday)) {
                    firstDayOfWeek = DayOfWeek.Tuesday;
                } else if (firstDayOfWeekOption == dayOfWeekNames.GetDayName(DayOfWeek.Wednesday)) {
                    firstDayOfWeek = DayOfWeek.Wednesday;
                } else if (firstDayOfWeekOption == dayOfWeekNames.GetDayName(DayOfWeek.Thursday)) {
                    firstDayOfWeek = DayOfWeek.Thursday;
                } else if (firstDayOfWeekOption == dayOfWeekNames.GetDayName(DayOfWeek.Friday)) {
                    firstDayOfWeek = DayOfWeek.Friday;
                } else if (firstDayOfWeekOption == dayOfWeekNames.GetDayName(DayOfWeek.Saturday)) {
                    firstDayOfWeek = DayOfWeek.Saturday;
                }

                #region Retrieve Data from Calendar Sources

                status.StartOperation("Retrieving data from calendar sources...", 50);
                // Items are loaded for the whole range here, before GetItemsInRange is called for
                // each day below.
                calendars.Initialize(firstDayOfLabelMonth, lastDayOfDateRange, status);
                status.EndOperation();

                #endregion

                #region Setup the Output Sheet

                status.StartOperation("Preparing output...", 60);
                String worksheetName = "";
                // With a fixed twelve-month range, a January start gives a single-year name such
                // as 2025. Any other start crosses a year boundary; for example, March 2025 gives
                // Mar 2025 - Feb 2026.
                if (firstDayOfLabelMonth.Month == 1 && lastDayOfDateRange.Month == 12) {
                    // Full Year
                    worksheetName = firstDayOfLabelMonth.ToString("yyyy");
                } else if (firstDayOfLabelMonth.Year == lastDayOfDateRange.Year) {
                    // Same Year, Partial Range
                    worksheetName = firstDayOfLabelMonth.ToString("MMM") + " - " + lastDayOfDateRange.ToString("MMM yyyy");
                } else if (firstDayOfLabelMonth.Month != lastDayOfDateRange.Month) {
                    // Different Month, Partial Range
                    worksheetName = firstDayOfLabelMonth.ToString("MMM yyyy") + " - " + lastDayOfDateRange.ToString("MMM yyyy");
                } else {
                    // Single Month
                    worksheetName = firstDayOfLabelMonth.ToString("MMM yyyy");
                }

                // Retreive the worksheet
                var templateSheet = (Worksheet)(workbook.Sheets[1]);

                // Modify it so its workbook references still work when it is copied
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, templateSheet);

                // Make a copy of the template worksheet so the original doesn't get removed when we pass it to the output function
                templateSheet.Copy(System.Type.Missing, templateSheet);

                // Use the copy as the output worksheet
                var outputSheet = (Worksheet)(workbook.Sheets[2]);
                ExcelUtils.SetWorkSheetName(workbook, outputSheet, worksheetName);

                var namedRanges = outputSheet.Names;

                // The same text that names the sheet also becomes the value of the Year label
                // cell.
                namedRanges.Item("Year", System.Type.Missing, System.Type.Missing).RefersToRange.Value = worksheetName;

                // Remove the original template worksheet
                templateSheet.Delete();

                // Determine where the week day header row goes
                Range dayOfWeekRow = namedRanges.Item("DayOfWeekRow", System.Type.Missing, System.Type.Missing).RefersToRange;
                // The header starts from the most recent first day of week on or before today. Any
                // date with the right weekday would do, since only its abbreviated name is
                // written.
                DateTime firstWeekDay = DateTime.Today;
                int dayOfWeekRowRow = dayOfWeekRow.Row;
                int dayOfWeekRowColumn = dayOfWeekRow.Column;

                while (firstWeekDay.DayOfWeek != firstDayOfWeek) firstWeekDay = firstWeekDay.AddDays(-1);

                // Writes 37 weekday names rightwards from the DayOfWeekRow cell, each cut to at
                // most two characters of the culture's abbreviation (Mon becomes Mo), so the
                // columns match the day columns of every month row.
                for (int col = 0; col < LABEL_DAY_COUNT; ++col) {
                    String dayName = firstWeekDay.ToString("ddd");
                    ((Range)outputSheet.Cells[dayOfWeekRowRow, dayOfWeekRowColumn]).Value = dayName.Substring(0, Math.Min(2, dayName.Length));
                    firstWeekDay = firstWeekDay.AddDays(1);

                    dayOfWeekRowColumn++;
                }

                status.EndOperation();

                #endregion

                #region Process Each Month

                // Zero never equals a real year, so the first month always shows its year. After
                // that, only a month that starts a new year, such as January after December, shows
                // it.
                int lastMonthyear = 0;

                int gridNumber = 1;

                // Each of the twelve months adds an equal share of 35 percentage points to the
                // reported progress.
                double percentCompletePerMonth = 35 / 12.0;

                // Gathers every item found on any day, so the legend can be built after the loop.
                List<IScheduleItem> allItemsInRange = new List<IScheduleItem>();

                // Runs twelve times, because the range ends one minute before the thirteenth month
                // starts; gridNumber picks Month1..Month12 in order.
                while (firstDayOfMonth < lastDayOfDateRange) {
                    Range monthCell = namedRanges.Item(String.Format("Month{0}", gridNumber), System.Type.Missing, System.Type.Missing).RefersToRange;

                    int currentCol = monthCell.Column;
                    int currentRow = monthCell.Row;

                    monthCell.Value = firstDayOfMonth;
                    if (lastMonthyear != firstDayOfMonth.Year) {
                        monthCell.NumberFormat = "mmmm yyyy";
                        lastMonthyear = firstDayOfMonth.Year;
                    } else {
                        monthCell.NumberFormat = "mmmm";
                        monthCell.Value = firstDayOfMonth;
                    }

                    // Steps back to the first day of week on or before the 1st, so the row's first
                    // cell falls in the same weekday column as the header. For example, with
                    // Monday first and the 1st on a Wednesday, the row starts two days earlier.
                    DateTime firstWeekDay3 = firstDayOfMonth;
                    while (firstWeekDay3.DayOfWeek != firstDayOfWeek) firstWeekDay3 = firstWeekDay3.AddDays(-1);

                    DateTime firstWeekDay2 = firstWeekDay3;

                    status.StartOperation("Processing " + firstDayOfMonth.ToString("MMMM yyyy") + "...", status.PercentComplete + percentCompletePerMonth);
                    currentRow = monthCell.Row + 1; // Advance to the first week of days
                    // Every column gets a date value, including days from the neighbouring months.
                    for (int col = 1; col <= LABEL_DAY_COUNT; ++col) {
                        Range labelDayCell = (Range)outputSheet.Cells[currentRow, currentCol];
                        labelDayCell.Value = firstWeekDay2;
                        // Only days inside this month are queried and decorated. The query window
                        // covers the whole day, from midnight to one second before the next
                        // midnight.
                        if (firstWeekDay2.Month == firstDayOfMonth.Month && firstWeekDay2.Year == firstDayOfMonth.Year) {
                            // Determine if we should display anything
                            List<IScheduleItem> itemsInRange = calendars.GetItemsInRange(firstWeekDay2, firstWeekDay2.AddDays(1).AddSeconds(-1), true, true, true, false);

                            allItemsInRange.AddRange(itemsInRange);

                            if (itemsInRange.Count > 0) {
                                String text = "";

                                for (int itemNo = 0; itemNo < itemsInRange.Count; itemNo++) {
                                    IScheduleItem scheduleItem = itemsInRange[itemNo];

                                    ScheduleItemCell cell = new ScheduleItemCell();

                                    cell.Initialize(scheduleItem, TimeFormat.Default, true, true, true, false, false, false, false);

                                    // Each item's text goes on its own line; the trailing newline
                                    // is removed by the Trim after the loop.
                                    text += cell.Text + "\n";

                                    // Only the first item of the day sets the cell's font, fill
                                    // and border colors; later items add only their text.
                                    if (itemNo == 0) {
                                        labelDayCell.Font.Color = ColorTranslator.ToOle(cell.Appearance.ForeColor);
                                        labelDayCell.Interior.Color = ColorTranslator.ToOle(cell.Appearance.BackgroundColor);

                                        // A fully transparent border color (alpha 0) leaves the
                                        // existing border untouched.
                                        if (cell.Appearance.BorderColor.A > 0) {
                                            int oleBorderColor = ColorTranslator.ToOle(cell.Appearance.BorderColor);

                                            try {
                                                // Borders are rewritten only when the color differs,
                                                // or when a line style is set and is not continuous.
                                                // Conditional formats are deleted first because
                                                // Excel draws them over direct formatting.
                                                if (labelDayCell.Borders.Color != oleBorderColor ||
                                                    labelDayCell.Borders.LineStyle != null &&
                                                    labelDayCell.Borders.LineStyle.ToString() != XlLineStyle.xlContinuous.ToString()) {
                                                    labelDayCell.FormatConditions.Delete();
                                                    labelDayCell.Borders.LineStyle = XlLineStyle.xlContinuous;
                                                    labelDayCell.Borders.Color = oleBorderColor;
                                                    labelDayCell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(cell.Appearance.BorderThickness);
                                                }
                                            } catch {
                                                // This can sometimes fail on existing borders in certain cases, and most notably when a border exists but is set to "hidden"
                                            }


                                        }
                                    }
                                }

                                text = text.Trim();

                                if (!String.IsNullOrEmpty(text)) {
                                    // Existing comments are cleared first, because a cell holds
                                    // only one comment and AddComment fails if one is already
                                    // there.
                                    labelDayCell.ClearComments();
                                    Comment comment = labelDayCell.AddComment(text);
                                    comment.Shape.TextFrame.AutoSize = true;

                                    // Limit the comment width, keeping its area
                                    if (comment.Shape.Width > 500) {
                                        // Caps the auto-sized comment's width at 500 points while
                                        // keeping its area; for example, 800 x 40 becomes 500 x
                                        // 64.
                                        var area = comment.Shape.Width * comment.Shape.Height;
                                        comment.Shape.Width = 500;
                                        comment.Shape.Height = area / 500f;
                                    }
                                }
                            }
                        }

                        currentCol++;
                        firstWeekDay2 = firstWeekDay2.AddDays(1);
                    }
                    // Advances the month and the named anchor together, then closes this month's
                    // share of the progress.
                    firstDayOfMonth = firstDayOfMonth.AddMonths(1);
                    gridNumber++;
                    status.EndOperation();
                }

                #endregion

                // The legend and mini calendars come after all the rows, since the legend needs
                // every item gathered in allItemsInRange.
                status.StartOperation("Finalizing output...", 100);

                // Set the legend items
                ExcelUtils.InsertLegend(namedRanges, workbook, allItemsInRange);

                // Insert the mini month calendars
                ExcelUtils.InsertMiniMonthCalendar(namedRanges, workbook, firstDayOfLabelMonth);

                status.EndOperation();
            } catch (Exception e) {
                // Any failure, such as a missing named range, ends generation and is shown in the
                // error form instead of being thrown to the caller. The workbook keeps whatever
                // was written up to that point.
                FormError.ShowError(e);
            }
        }
    }
}
