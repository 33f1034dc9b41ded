/*
 * Builds an Excel calendar that shows three consecutive years on one worksheet, filling a template
 * that must provide, for each of three year blocks, a CalendarYearN cell and twelve MonthM_N
 * cells. The constructor registers the user options and the named-cell validation rules. Generate
 * reads the options, loads calendar items for the whole three-year span, replaces the template
 * sheet with a copy, and calls PopulateMonth once per month of each block. PopulateMonth writes
 * the day initials, a six-week date grid, optional week numbers, item colors and cell comments.
 * The fields _firstDayOfWeek, _colorDates and _timeFormat are set in Generate before any
 * PopulateMonth call reads them.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Validation;
using Pribedex.PrintableCal.Interfaces;
using Res = Pribedex.PrintableCal.Addins.Templates.ThreeYearTemplate.Properties.Resources;

namespace Pribedex.PrintableCal.Addins.Templates.ThreeYearTemplate
{
    /// <summary>
    /// The Style metadata value matches STYLE, which is passed to the base constructor.
    /// </summary>
    [Export(typeof(ITemplate))]
    [ExportMetadata("Style", "Year - 3 Years/Page")]
    public class ThreeYearTemplate : TemplateBase
    {
        /// <summary>
        /// These strings are both the labels registered in the constructor and the keys that
        /// Generate passes to GetTemplateOption, so each one must stay identical in both places.
        /// </summary>
        private static string OPTION_COLOR_DATES = "Color dates";
        private static string OPTION_FIRST_DAY_OF_WEEK = "First day of week:";
        private static string OPTION_STARTING_YEAR = "Starting year:";
        private static string OPTION_TIME_FORMAT = "Time format:";
        private static string STYLE = "Year - 3 Years/Page";

        /// <summary>
        /// Starts as true, but Generate overwrites it from the checkbox option before any month is
        /// populated.
        /// </summary>
        private bool _colorDates = true;
        /// <summary>
        /// Set together with _lastDayOfWeek in Generate; PopulateMonth uses it to pick the grid's
        /// first column and to compute week numbers.
        /// </summary>
        private DayOfWeek _firstDayOfWeek;
        private DayOfWeek _lastDayOfWeek;
        private TimeFormat _timeFormat;

        public ThreeYearTemplate()
            : base(STYLE)
        {
            //Setup config options
            TemplateOptions.Add(new TemplateOptionYear(OPTION_STARTING_YEAR, DateTime.Today.Year));
            // The choices are the current culture's day names, and Generate matches the selected
            // text against the same GetDayName results to turn it back into a DayOfWeek.
            DateTimeFormatInfo dfi = DateTimeFormatInfo.CurrentInfo;
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_FIRST_DAY_OF_WEEK, dfi.GetDayName(dfi.FirstDayOfWeek), new object[] {
                                                                                                                        dfi.GetDayName(DayOfWeek.Sunday), 
                                                                                                                        dfi.GetDayName(DayOfWeek.Monday),
                                                                                                                        dfi.GetDayName(DayOfWeek.Tuesday),
                                                                                                                        dfi.GetDayName(DayOfWeek.Wednesday),
                                                                                                                        dfi.GetDayName(DayOfWeek.Thursday),
                                                                                                                        dfi.GetDayName(DayOfWeek.Friday),
                                                                                                                        dfi.GetDayName(DayOfWeek.Saturday)
            }, true));
            TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_COLOR_DATES, true));

            //Setup validation rules
            for (int i = 1; i <= 3; i++)
            {
                //Year
                ValidationRules.Add(new NamedCellValidation(string.Format("CalendarYear{0}", i),
                        string.Format("This name is used to determine where the year number should be placed for year {0}.", i),
                        ValidationResultType.Error));

                //Months
                ValidationRules.Add(new NamedCellValidation(string.Format("Month1_{0}", i),
                        string.Format("This name is used to determine where the 1st month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month2_{0}", i),
                        string.Format("This name is used to determine where the 2nd month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month3_{0}", i),
                        string.Format("This name is used to determine where the 3rd month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month4_{0}", i),
                        string.Format("This name is used to determine where the 4th month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month5_{0}", i),
                        string.Format("This name is used to determine where the 5th month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month6_{0}", i),
                        string.Format("This name is used to determine where the 6th month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month7_{0}", i),
                        string.Format("This name is used to determine where the 7th month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month8_{0}", i),
                        string.Format("This name is used to determine where the 8th month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month9_{0}", i),
                        string.Format("This name is used to determine where the 9th month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month10_{0}", i),
                        string.Format("This name is used to determine where the 10th month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month11_{0}", i),
                        string.Format("This name is used to determine where the 11th month should be placed for year {0}.", i),
                        ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation(string.Format("Month12_{0}", i),
                        string.Format("This name is used to determine where the 12th month should be placed for year {0}.", i),
                        ValidationResultType.Error));

                ValidationRules.Add(new WorksheetCountValidation(1, "The entire template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.", ValidationResultType.Warning));
            }

            //Setup word options
            WordOptions.IsOrientationPortrait = false;
            // Word output fits the page width, has no top or bottom cell padding and 2 points of
            // padding on the left and right.
            WordOptions.AutoFitToPageWidth = true;
            WordOptions.CellPaddingTopPts = 0;
            WordOptions.CellPaddingBottomPts = 0;
            WordOptions.CellPaddingLeftPts = 2;
            WordOptions.CellPaddingRightPts = 2;
        }

        public override System.Drawing.Image Icon
        {
            get
            {
                return Res.threeyear;
            }
        }

        /// <summary>
        /// Progress runs to 50 while data is retrieved and to 60 while the sheet is prepared. The
        /// 36 months then share the last 40 points. Any exception is shown through FormError and
        /// not rethrown, so the caller never sees a failure, and whatever was written to the
        /// workbook before the error stays in place.
        /// </summary>
        public override void Generate(Workbook workbook, ICalendarCollection calendars, IStatus status)
        {
            try
            {
                //Get options
                var year = Convert.ToInt32(GetTemplateOption(OPTION_STARTING_YEAR));
                // The option values come back as objects; the starting year and the checkbox value
                // are converted, and the time format is unboxed directly.
                _colorDates = Convert.ToBoolean(GetTemplateOption(OPTION_COLOR_DATES));
                _timeFormat = (TimeFormat)GetTemplateOption(OPTION_TIME_FORMAT);

                //Setup date range
                DateTime startDate = new DateTime(year, 1, 1);
                // The range spans all three blocks, for example a starting year of 2024 gives 1
                // January 2024 through 31 December 2026.
                DateTime endDate = new DateTime(year + 2, 12, 31);

                //Get calendar items
                status.StartOperation("Retrieving data from calendar sources...", 50);
                // The calendars are initialized once for the full range before PopulateMonth
                // queries them day by day.
                calendars.Initialize(startDate, endDate, status);
                status.EndOperation();

                //Setup worksheet
                status.StartOperation("Preparing output...", 60);

                // Excel's sheet collection is 1-based, so this is the first sheet, which holds the
                // template layout. Its workbook-level names are rescoped to this sheet so that the
                // lookups through ws.Names below find them on the copy.
                Worksheet templateWorksheet = workbook.Sheets[1] as Worksheet;
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, templateWorksheet);

                // With Before missing and After set to the template, the copy is placed directly
                // after it at index 2, which is then taken as the working sheet. The template is
                // deleted so only the generated sheet remains.
                templateWorksheet.Copy(Type.Missing, templateWorksheet);
                Worksheet ws = workbook.Sheets[2] as Worksheet;

                templateWorksheet.Delete();

                DateTimeFormatInfo dateInfo = DateTimeFormatInfo.CurrentInfo;
                Names workbookNames = ws.Names;

                //Name worksheet after range
                ExcelUtils.SetWorkSheetName(workbook,ws, string.Format("{0}-{1}", year, year + 2));

                //Setup date ranges
                _firstDayOfWeek = DayOfWeek.Sunday;
                _lastDayOfWeek = DayOfWeek.Saturday;
                // Any selected name that matches none of Monday through Saturday leaves the Sunday
                // defaults set just above.
                string firstDayName = GetTemplateOption(OPTION_FIRST_DAY_OF_WEEK).ToString();
                if (firstDayName == dateInfo.GetDayName(DayOfWeek.Monday))
                {
                    _firstDayOfWeek = DayOfWeek.Monday;
                    _lastDayOfWeek = DayOfWeek.Sunday;
                }
                else if (firstDayName == dateInfo.GetDayName(DayOfWeek.Tuesday))
                {
                    _firstDayOfWeek = DayOfWeek.Tuesday;
                    _lastDayOfWeek = DayOfWeek.Monday;
                }
                else if (firstDayName == dateInfo.GetDayName(DayOfWeek.Wednesday))
                {
                    _firstDayOfWeek = DayOfWeek.Wednesday;
                    _lastDayOfWeek = DayOfWeek.Tuesday;
                }
                else if (firstDayName == dateInfo.GetDayName(DayOfWeek.Thursday))
                {
                    _firstDayOfWeek = DayOfWeek.Thursday;
                    _lastDayOfWeek = DayOfWeek.Wednesday;
                }
                else if (firstDayName == dateInfo.GetDayName(DayOfWeek.Friday))
                {
                    _firstDayOfWeek = DayOfWeek.Friday;
                    _lastDayOfWeek = DayOfWeek.Thursday;
                }
                else if (firstDayName == dateInfo.GetDayName(DayOfWeek.Saturday))
                {
                    _firstDayOfWeek = DayOfWeek.Saturday;
                    _lastDayOfWeek = DayOfWeek.Friday;
                }

                status.EndOperation();

                //Generate each month
                double progressStep = 40.0 / 36.0;

                // Collects each distinct item shown in any month of any block; the list is later
                // handed to the legend insertion.
                var workbookItems = new List<IScheduleItem>();

                // Block i shows the starting year plus i minus 1, because year is incremented at
                // the end of each pass.
                for (int i = 1; i <= 3; i++)
                {
                    // The while loop below runs exactly twelve times, ending when AddMonths moves
                    // month into the next year.
                    var month = new DateTime(year, 1, 1);

                    ////Set startyear
                    workbookNames.Item(string.Format("CalendarYear{0}", i), Type.Missing, Type.Missing).RefersToRange.Value = year;
                    Range rngWeekNumber = ExcelUtils.GetNamedRange(workbookNames, string.Format("WeekNumber{0}", i));
                    // The counter starts from 1 January of the block's own year. A null value
                    // means the template has no WeekNumber name for this block, so PopulateMonth
                    // writes no week numbers.
                    int? weekNumber = rngWeekNumber == null ? default(int?) : CalendarUtils.GetWeekNumber(month, _firstDayOfWeek);

                    ////Populate month
                    while (month.Year == year)
                    {
                        // Each month raises the target by 40/36, about 1.11, so the 36 months move
                        // progress from 60 to 100.
                        status.StartOperation("Processing " + month.ToString("MMMM yyyy") + "...", status.PercentComplete + progressStep);
                        // The MonthM_N cell is the top-left anchor of that month's grid.
                        // weekNumber is passed by reference, so the counter carries over from one
                        // month to the next within a block.
                        Range rngMonthNameStart = workbookNames.Item(string.Format("Month{0}_{1}", month.Month, i), Type.Missing, Type.Missing).RefersToRange;
                        PopulateMonth(ws, month, rngMonthNameStart, calendars, workbookItems, ref weekNumber);
                        month = month.AddMonths(1);
                        status.EndOperation();
                    }
                    year++;
                }

                ////FIt to page
                ExcelUtils.FitToPage(ws);

                ////Legend
                ExcelUtils.InsertLegend(workbookNames, workbook, workbookItems);

                ////Mini Calendar
                ExcelUtils.InsertMiniMonthCalendar(workbookNames, workbook, startDate);
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// The grid layout is fixed relative to monthNameCell: day initials go in the next row, six
        /// week rows follow, seven columns start at its column, and week numbers go one column to
        /// the left. The grid starts on the first day of the week on or before the 1st. For January
        /// 2025 with Sunday first, the 1st is a Wednesday, so the grid covers 29 December 2024
        /// through 8 February 2025. Days outside the month get a date value but no colors or
        /// comments.
        /// </summary>
        private void PopulateMonth(Worksheet ws, DateTime date, Range monthNameCell, ICalendarCollection calendars, List<IScheduleItem> processedItems, ref int? weekNumber)
        {
            DateTime currDate = date.Date;

            //Find start of week
            while (currDate.DayOfWeek != _firstDayOfWeek)
            {
                // This walks back at most six days.
                currDate = currDate.AddDays(-1);
            }

            DateTime start = currDate;

            ////Populate day names
            for (int day = 0; day < 7; day++)
            {
                int row = monthNameCell.Row + 1;
                int column = monthNameCell.Column + day;
                // Only the first character of the current culture's day name is written, for
                // example "S" for Sunday.
                ws.Cells[row, column].Value = currDate.ToString("dddd").Substring(0, 1);
                currDate = currDate.AddDays(1);
            }

            // The header loop advanced currDate by seven days, so it is reset to the grid start.
            currDate = start;

            ////Populate dates
            for (int week = monthNameCell.Row + 2; week <= monthNameCell.Row + 7; week++)
            {
                // The current value is written first, and then the value for the next row is
                // chosen. A week that runs past the month's end is not incremented, so the next
                // month's first row repeats its number. For example, in January 2025 with Sunday
                // first, the row 26 January to 1 February and the first row of February's grid get
                // the same number. The row starting 2 February is cleared.
                if (weekNumber != null)
                {
                    Range rngWeekNumber = ws.Cells[week, monthNameCell.Column - 1];
                    rngWeekNumber.Value = weekNumber;
                    if (weekNumber >= 52 && date.Month == 1)
                    {
                        // A value of 52 or more in January belongs to the previous year's last
                        // week, so numbering restarts at 1 for the next row.
                        weekNumber = 1;
                    }
                    else if (currDate.AddDays(6).Month == date.Month)
                    {
                        weekNumber = weekNumber + 1;
                    }
                    else if (currDate.AddDays(6).Year > date.Year)
                    {
                        // This row ends in the next year, so its number is recomputed from its
                        // last day and overwrites the value just written. Counting then continues
                        // from that number.
                        weekNumber = CalendarUtils.GetWeekNumber(currDate.AddDays(6), _firstDayOfWeek);
                        rngWeekNumber.Value = weekNumber;
                        weekNumber = weekNumber + 1;
                    }
                    else if (currDate.Month > date.Month || currDate.Year > date.Year)
                    {
                        // This row starts after the month, or in the next year, so its week-number
                        // cell is blanked and the counter is left unchanged.
                        rngWeekNumber.Value = null;
                    }

                }

                //Dates for this week
                for (int day = monthNameCell.Column; day <= monthNameCell.Column + 6; day++)
                {
                    Range rngDate = ws.Cells[week, day];
                    // Every grid cell gets its date, but only days inside the month are checked
                    // for items below.
                    rngDate.Value = currDate;

                    if (currDate.Month == date.Month)
                    {
                        DateInfo matchedInfo = null;

                        // The queried range runs from midnight to 23:59:59 of this single day.
                        foreach (IScheduleItem item in calendars.GetItemsInRange(currDate, currDate.AddDays(1).AddSeconds(-1), true, true, true, false))
                        {
                            //Create cell for text
                            ScheduleItemCell itemCell = new ScheduleItemCell();
                            itemCell.Initialize(item, _timeFormat, true, true, true, false, false, false, false);

                            //Get first calendar item for foreground and background colors
                            if (matchedInfo == null)
                            {
                                // The first item of the day sets the cell's colors and starts the
                                // day's DateInfo; later items are only added to its list for the
                                // comment.
                                matchedInfo = new DateInfo(rngDate, itemCell);

                                if (_colorDates)
                                {
                                    rngDate.Font.Color = ColorTranslator.ToOle(itemCell.Appearance.ForeColor);
                                    rngDate.Interior.Color = ColorTranslator.ToOle(itemCell.Appearance.BackgroundColor);
                                    // A border color with zero alpha is fully transparent, so no
                                    // border is drawn for it.
                                    if (itemCell.Appearance.BorderColor.A != 0)
                                    {
                                        int color = ColorTranslator.ToOle(itemCell.Appearance.BorderColor);
                                        try
                                        {
                                            // The border is only rewritten when its color or line
                                            // style differs, and any conditional formatting on the
                                            // cell is removed before the border is applied.
                                            // Exceptions while reading or setting borders are
                                            // swallowed, so the font and fill colors already set
                                            // stay in place.
                                            if (rngDate.Borders.Color != color || rngDate.Borders.LineStyle.ToString() != XlLineStyle.xlContinuous.ToString())
                                            {
                                                rngDate.FormatConditions.Delete();
                                                rngDate.Borders.LineStyle = XlLineStyle.xlContinuous;
                                                rngDate.Borders.Color = color;
                                                rngDate.Borders.Weight = ExcelUtils.ConvertToBorderWeight(itemCell.Appearance.BorderThickness);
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
                                matchedInfo.Items.Add(itemCell);
                            }

                            // List.Contains relies on the item's equality, so an item that spans
                            // several days is added to the legend list once.
                            if (!processedItems.Contains(item))
                            {
                                processedItems.Add(item);
                            }
                        }

                        //Populate comment cell with matched content
                        if (matchedInfo != null)
                        {
                            // Non-empty item texts are joined with newlines, and Trim removes the
                            // trailing newline. If every text is empty, an empty comment is still
                            // added.
                            string commentText = "";
                            foreach (ScheduleItemCell itemCell in matchedInfo.Items)
                            {
                                if (!string.IsNullOrEmpty(itemCell.Text))
                                {
                                    commentText += itemCell.Text + "\n";
                                }
                            }
                            commentText = commentText.Trim();

                            // Existing comments are cleared first because AddComment fails on a
                            // cell that already has one.
                            rngDate.ClearComments();
                            Comment comment = rngDate.AddComment(commentText);
                            comment.Shape.TextFrame.AutoSize = true;
                            // Wide comments are capped at 400 points while keeping their area. For
                            // example, an autosized 600 by 50 box has an area of 30000 and becomes
                            // 400 by 75.
                            if (comment.Shape.Width > 400)
                            {
                                var area = comment.Shape.Width * comment.Shape.Height;
                                comment.Shape.Width = 400;
                                comment.Shape.Height = area / 400;
                            }
                        }
                    }

                    currDate = currDate.AddDays(1);
                }
            }
        }

        /// <summary>
        /// Groups a day's cell with the item cells found for it; Items always starts with the first
        /// matched item.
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
                Cell = cell;
                Items = new List<ScheduleItemCell> { item };
            }
        }

        /// <summary>
        /// Holds a row and three column positions, each fixed at construction because the setters
        /// are private.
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

            public int ColorColumn { get; private set; }
            public int DateColumn { get; private set; }
            public int Row { get; private set; }
            public int TitleColumn { get; private set; }
        }
    }
}
