/*
 * Fills a one-sheet Excel calendar template with a year of data: each of 12 months is one column
 * group and each row is a weekday-aligned day slot, so matching weekdays share a row across
 * months. The constructor registers the start-month option, the named-cell rules the layout needs
 * and Word output settings. Generate reads that option, loads calendar items for the 12-month
 * range, copies the first worksheet, writes the month labels, dates, item dots and tooltips into
 * the copy, then adds the legend and mini calendar.
 */
namespace Pribedex.PrintableCal.Addins.Templates.YearMonthColumnsTemplate
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Drawing;
    using Excel = Microsoft.Office.Interop.Excel;
    using Pribedex.PrintableCal.Common;
    using Validation = Pribedex.PrintableCal.Common.Validation;

    /// <summary>
    /// Exported through MEF as an ITemplate; the Style metadata matches the STYLE string passed to
    /// the base constructor.
    /// </summary>
    [Export(typeof(Pribedex.PrintableCal.Interfaces.ITemplate))]
    [ExportMetadata("Style", "Year - Months as Columns")]
    public class YearMonthColumnsTemplate : TemplateBase
    {
        #region Constructor

        public YearMonthColumnsTemplate()
            : base(STYLE)
        {
            // Defaults to January of the current year, or of next year once December is reached.
            DateTime initialValue = DateTime.Today.Month < 12 ? (new DateTime(DateTime.Today.Year, 1, 1)) : (new DateTime(DateTime.Today.Year + 1, 1, 1));
            this.TemplateOptions.Add(new TemplateOptionMonthAndYear(OPTION_START_MONTH_AND_YEAR, initialValue));

            // Each named cell below must exist in the template, or validation reports an error.
            this.ValidationRules.Add(new Validation.NamedCellValidation("DateRange", "This name is used to determine where the date range label should be placed.", Pribedex.PrintableCal.Interfaces.ValidationResultType.Error));
            for (int i = 1; i <= 12; i++)
                this.ValidationRules.Add(new Validation.NamedCellValidation(string.Format("Month{0}", i), string.Format("This name is used to determine where month {0} should be placed.", i), Pribedex.PrintableCal.Interfaces.ValidationResultType.Error));
            // Date1 to Date37 are all required because a month can span 37 weekday-aligned rows,
            // as traced in Generate.
            for (int i = 1; i <= 37; i++)
                this.ValidationRules.Add(new Validation.NamedCellValidation(string.Format("Date{0}", i), "This name is used to determine where the date number should be placed.", Pribedex.PrintableCal.Interfaces.ValidationResultType.Error));
            // Runs for i up to 36 only, so each date cell is checked against its successor, ending
            // with Date36 and Date37.
            for (int i = 1; i < 37; i++)
                this.ValidationRules.Add(new Validation.CellPositionValidation("Date" + i, Validation.Direction.Below, new string[] { "Date" + (i + 1) }, "This template assumes each day of the month starts in the same column.", Pribedex.PrintableCal.Interfaces.ValidationResultType.Error));
            this.ValidationRules.Add(new Validation.WorksheetCountValidation(1, "The entire template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.", Pribedex.PrintableCal.Interfaces.ValidationResultType.Warning));
            // Word output is landscape, fitted to page width, with 2-point horizontal and no
            // vertical cell padding.
            this.WordOptions.IsOrientationPortrait = false;
            this.WordOptions.AutoFitToPageWidth = true;
            this.WordOptions.CellPaddingTopPts = 0;
            this.WordOptions.CellPaddingBottomPts = 0;
            this.WordOptions.CellPaddingLeftPts = 2;
            this.WordOptions.CellPaddingRightPts = 2;
        }

        #endregion

        #region Public Methods

        public override Image Icon { get { return Properties.Resources.yearmonthcolumns; } }

        public override void Generate(Excel.Workbook workbook, Pribedex.PrintableCal.Interfaces.ICalendarCollection calendars, Pribedex.PrintableCal.Interfaces.IStatus status)
        {
            try
            {
                // The range always covers 12 months and ends one minute before the next start; for
                // example, a start of 1 Jan 2025 gives an end of 31 Dec 2025 23:59.
                DateTime dtStart = Convert.ToDateTime(this.GetTemplateOption(OPTION_START_MONTH_AND_YEAR));
                int months = 12;
                DateTime dtEndRange = dtStart.AddMonths(months).AddMinutes(-1);
                DateTime dtLoop = dtStart;

                // Extract calendar data
                status.StartOperation("Retrieving data from calendar sources...", 50);
                calendars.Initialize(dtStart, dtEndRange, status);
                status.EndOperation();

                // Clone first page
                status.StartOperation("Preparing output...", 60);
                string worksheetName = "";
                // Label example: start Jan 2025 gives "2025", and start Mar 2025 ends Feb 2026,
                // giving "Mar 2025 - Feb 2026".
                if (dtStart.Month == 1 && dtEndRange.Month == 12)
                    worksheetName = dtStart.ToString("yyyy"); // year
                else if (dtStart.Year == dtEndRange.Year)
                    worksheetName = dtStart.ToString("MMM") + " - " + dtEndRange.ToString("MMM yyyy");
                else if (dtStart.Month != dtEndRange.Month)
                    worksheetName = dtStart.ToString("MMM yyyy") + " - " + dtEndRange.ToString("MMM yyyy");
                else
                    worksheetName = dtStart.ToString("MMM yyyy");
                Excel.Worksheet worksheetSrc = workbook.Sheets[1] as Excel.Worksheet;
                // Names are rescoped to the source sheet before it is copied; all later lookups
                // use the copy's own Names collection.
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, worksheetSrc);
                // Copying after the source makes the copy the second sheet; once the source is
                // deleted it is the only one.
                worksheetSrc.Copy(Type.Missing, worksheetSrc);
                Excel.Worksheet worksheetDest = workbook.Sheets[2] as Excel.Worksheet;
                ExcelUtils.SetWorkSheetName(workbook, worksheetDest, worksheetName);
                Excel.Names rangeNames = worksheetDest.Names;
                rangeNames.Item("DateRange").RefersToRange.Value = worksheetName;
                worksheetSrc.Delete();

                // Locate important cells
                Excel.Range rngDate1 = rangeNames.Item("Date1").RefersToRange;

                // Initialize property for each month's data
                int lastShownYear = 0;
                int monthNameX = 1;
                List<Pribedex.PrintableCal.Interfaces.IScheduleItem> allItems = new List<Pribedex.PrintableCal.Interfaces.IScheduleItem>();
                // Runs once per month, with monthNameX choosing the matching Month1 to Month12
                // named range.
                while (dtLoop < dtEndRange)
                {
                    Excel.Range rngMonthName = rangeNames.Item(string.Format("Month{0}", monthNameX)).RefersToRange;
                    int monthNameColumns = rngMonthName.Columns.Count;
                    // The first column of the month's range holds the date, and the remaining
                    // dayColumns columns hold item dots or the "+N" overflow label.
                    int dayColumns = monthNameColumns - 1;
                    int initialCol = rngMonthName.Column;

                    // Display month/year name
                    if (lastShownYear != dtLoop.Year)
                    {
                        // The year is shown on the first month and again at each year change; for
                        // example, Mar 2025 to Feb 2026 gives "Mar 2025", "Apr" to "Dec", then
                        // "Jan 2026".
                        worksheetDest.Cells[rngMonthName.Row, initialCol].Value = dtLoop.ToString("MMM") + " " + dtLoop.ToString("yyyy");
                        lastShownYear = dtLoop.Year;
                    }
                    else
                        worksheetDest.Cells[rngMonthName.Row, initialCol].Value = dtLoop.ToString("MMM");

                    // Fill in each day on the month
                    DateTime dt1stDayOfWeek;
                    // Walks back to the Monday on or before the 1st, so every month's row 1 is a
                    // Monday. A 31-day month starting on Sunday goes back 6 days, leaving rows 1
                    // to 6 blank and filling rows 7 to 37.
                    for (dt1stDayOfWeek = dtLoop; dt1stDayOfWeek.DayOfWeek != DayOfWeek.Monday; dt1stDayOfWeek = dt1stDayOfWeek.AddDays(-1)) ;
                    DateTime dtDate = dt1stDayOfWeek;
                    // Rows are assumed contiguous downward from Date1's row; the other Date names
                    // are not read here.
                    int yPos = rngDate1.Row;
                    for (int Date = 1; Date <= 37; Date++)
                    {
                        // Counts the items on this day that did not get their own dot.
                        int extraCounter = 0;

                        // Display date
                        initialCol = rngMonthName.Column;
                        // Only days of the current month are filled; the leading and trailing
                        // slots just have their date cell cleared.
                        if (dtDate.Month == dtLoop.Month && dtDate.Year == dtLoop.Year)
                        {
                            Excel.Range rngDate = worksheetDest.Cells[yPos, initialCol] as Excel.Range;
                            rngDate.Value = dtDate;

                            // Covers the whole day, from midnight to 23:59:59.
                            List<Pribedex.PrintableCal.Interfaces.IScheduleItem> items = calendars.GetItemsInRange(dtDate, dtDate.AddDays(1).AddSeconds(-1), true, true, true, false);
                            // The collected items feed the legend after the loop.
                            allItems.AddRange(items);
                            initialCol++;
                            string toolTip = "";
                            for (int i = 0; i < items.Count; i++)
                            {
                                bool gotoNextText = true;
                                Pribedex.PrintableCal.Interfaces.IScheduleItem item = items[i];

                                // Construct the tooltip
                                ScheduleItemCell cell = new ScheduleItemCell();
                                cell.Initialize(item, TimeFormat.Short, true, true, true, false, false, false, false);
                                toolTip += cell.Text + "\n";

                                // Add the item to the calendar
                                if (i == 0)
                                {
                                    // For the first item, apply appearance to the date cell
                                    rngDate.Font.Color = ColorTranslator.ToOle(cell.Appearance.ForeColor);
                                    rngDate.Interior.Color = ColorTranslator.ToOle(cell.Appearance.BackgroundColor);
                                    if (cell.Appearance.BorderColor.A > 0)
                                    {
                                        int borderColor = ColorTranslator.ToOle(cell.Appearance.BorderColor);
                                        try
                                        {
                                            // Formatting is redone only when the border differs.
                                            // Conditional formats are removed first, and any COM
                                            // error while reading or setting borders is ignored.
                                            if (rngDate.Borders.Color != borderColor || rngDate.Borders.LineStyle.ToString() != Excel.XlLineStyle.xlContinuous.ToString())
                                            {
                                                rngDate.FormatConditions.Delete();
                                                rngDate.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                                                rngDate.Borders.Color = borderColor;
                                                rngDate.Borders.Weight = ExcelUtils.ConvertToBorderWeight(cell.Appearance.BorderThickness);
                                            }
                                        }
                                        catch { }
                                    }
                                }

                                // Fit the items into the day cell
                                if (!(i == dayColumns - 1 && i == items.Count - 1))
                                    if (i >= dayColumns - 1)
                                    {
                                        gotoNextText = false;
                                        extraCounter++;
                                    }
                                if (gotoNextText)
                                {
                                    Excel.Range rngItem = worksheetDest.Cells[yPos, initialCol] as Excel.Range;
                                    rngItem.Value = "●";
                                    rngItem.ShrinkToFit = false;
                                    // The dot takes the background colour if visible and not
                                    // white, else the border colour under the same test, else the
                                    // text colour.
                                    if (cell.Appearance.BackgroundColor.A > 0 && cell.Appearance.BackgroundColor.ToArgb() != Color.White.ToArgb())
                                        rngItem.Font.Color = ColorTranslator.ToOle(cell.Appearance.BackgroundColor);
                                    else if (cell.Appearance.BorderColor.A > 0 && cell.Appearance.BorderColor.ToArgb() != Color.White.ToArgb())
                                        rngItem.Font.Color = ColorTranslator.ToOle(cell.Appearance.BorderColor);
                                    else
                                        rngItem.Font.Color = ColorTranslator.ToOle(cell.Appearance.ForeColor);
                                    // Moves to the next column only after drawing a dot, so the
                                    // "+N" label lands in the first column left unused.
                                    initialCol++;
                                }
                            }

                            // Add the tooltip to the calendar
                            toolTip = toolTip.Trim();
                            if (!string.IsNullOrEmpty(toolTip))
                            {
                                // Any existing comment is removed so the new one can be added.
                                rngDate.ClearComments();
                                Excel.Comment commentCell = rngDate.AddComment(toolTip);
                                commentCell.Shape.TextFrame.AutoSize = true;
                                // A comment wider than 500 points is narrowed to 500 and its area
                                // kept; for example, 800 by 20 becomes 500 by 32.
                                if (commentCell.Shape.Width > 500)
                                {
                                    float area = commentCell.Shape.Width * commentCell.Shape.Height;
                                    commentCell.Shape.Width = 500;
                                    commentCell.Shape.Height = area / 500;
                                }
                            }

                            //The extras counter contains how many plus items I have
                            if (extraCounter > 0)
                                worksheetDest.Cells[yPos, initialCol].Value = string.Format("'+{0}", extraCounter);
                        }
                        else
                        {
                            // Only the date column is cleared; the item columns of leading and
                            // trailing slots are left as they are.
                            worksheetDest.Cells[yPos, initialCol].Value = null;
                        }
                        yPos++;
                        dtDate = dtDate.AddDays(1);
                    }

                    // After processing the month, go to next month
                    dtLoop = dtLoop.AddMonths(1);
                    monthNameX++;
                }

                // Add legend and mini month calendar images
                ExcelUtils.InsertLegend(rangeNames, workbook, allItems);
                ExcelUtils.InsertMiniMonthCalendar(rangeNames, workbook, dtStart);

                status.EndOperation();
            }
            catch (Exception e)
            {
                // Any failure during generation is shown to the user and not passed on.
                Pribedex.PrintableCal.Common.FormError.ShowError(e);
            }
        }

        #endregion

        #region Private Static Fields

        //Option fields
        private static string OPTION_START_MONTH_AND_YEAR = "Start month:";
        /// <summary>
        /// Passed to the base constructor; matches the Style export metadata.
        /// </summary>
        private static string STYLE = "Year - Months as Columns";

        #endregion
    }
}
