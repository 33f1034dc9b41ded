/*
 * Builds an Excel workbook with one sheet per day from a template sheet, placing each day's timed
 * items in two side-by-side timeslot columns and all-day items in a capped area near the top.
 * Generate reads every option into instance fields, loads calendar data for the whole date range,
 * and copies the template sheet once per day. For each day's sheet it then writes the date and
 * timeslot labels, resizes the all-day area, calls PopulateDay once for each half of the day, and
 * calls PopulateAllDayArea. PopulateDay places items using the row and column grid from DayColumn,
 * while PopulateAllDayArea stacks items below the Date cell through FindAvailableAllDayCell and
 * gathers overflow into "+N more" cells. The populate methods read the option fields, so they rely
 * on Generate having set those fields first.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Reflection;
using Pribedex.PrintableCal.Addins.Templates.SingleDayWithTwoColumnsTemplate.Properties;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Validation;
using Pribedex.PrintableCal.Interfaces;

/* This template creates a calendar for a single day where
    the timeslot actually has two columns of timeslots: the 
    first column in the worksheet contains the earlier part of the day, 
    while the second part contains later timeslots. */

namespace Pribedex.PrintableCal.Addins.Templates.SingleDayWithTwoColumnsTemplate
{
    /// <summary>
    /// Exported through MEF as an ITemplate, and the Style metadata matches the STYLE string passed
    /// to the base constructor.
    /// </summary>
    [Export(typeof(ITemplate))]
    [ExportMetadata("Style", "Day - 1 Day/Page with Split Timeslots")]

    public class SingleDayWithTwoColumnsTemplate : TemplateBase
    {
        // Template option text
        private static String OPTION_ITEM_FONT_SIZE = "Item font size:";
        /// <summary>
        /// This entry is the first choice in the font size list and is the only one that is not a
        /// number; Generate treats any non-numeric choice as no override.
        /// </summary>
        private static String OPTION_ITEM_FONT_SIZE_DEFAULT = "Use default";
        /// <summary>
        /// Each option string serves both as the label added in the constructor and as the key
        /// passed to GetTemplateOption in Generate, so changing the text changes both at once.
        /// </summary>
        private static String OPTION_MAX_ALL_DAY_ROWS = "Max. all-day rows:";
        private static String OPTION_NUMBER_OF_DAYS = "Number of days:";
        private static String OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION = "Show blank line above description";
        private static String OPTION_SHOW_DESCRIPTION = "Show description";
        private static String OPTION_SHOW_END_TIME = "Show end time";
        private static String OPTION_SHOW_LOCATION = "Show location";
        private static String OPTION_SHOW_LOCATION_ON_SEPARATE_LINE = "Show location on separate line";
        private static String OPTION_SHOW_START_TIME = "Show start time";
        private static String OPTION_SHOW_TIME_ON_SEPARATE_LINE = "Show time on separate line";
        private static String OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA = "Show timed multiday items in all-day area";
        private static String OPTION_START_DATE = "Start date:";
        private static String OPTION_TIME_FORMAT = "Time format:";
        private static String OPTION_USE_BOLD_TIMES = "Use bold text for item times";
        private static String OPTION_USE_BOLD_TITLE = "Use bold text for item titles";
        private static String STYLE = "Day - 1 Day/Page with Split Timeslots";

        // The option values
        private bool _blankLineAboveDescription = true;
        private bool _boldTimeText = false;
        private bool _boldTitleText = false;
        private int _maxAllDayRows = 6;
        /// <summary>
        /// Null means each item keeps the font size from its own appearance; a value replaces that
        /// size in both the timeslot cells and the all-day cells.
        /// </summary>
        private Nullable<int> _overrideFontSize = null;
        private bool _showDescription = true;
        private bool _showEndTime = false;
        private bool _showLocation = true;
        private bool _showLocationOnSeparateLine = true;
        private bool _showStartTime = true;
        private bool _showTimeOnSeparateLine = true;
        /// <summary>
        /// Passed to ScheduleItemCell.Initialize when item text is built, for both timed and
        /// all-day items.
        /// </summary>
        private TimeFormat _timeFormat = TimeFormat.Hour12;

        /// <summary>
        /// Registers the option controls, sets landscape page options with tight vertical cell
        /// padding, and declares the named cells that the template workbook must contain.
        /// </summary>
        public SingleDayWithTwoColumnsTemplate()
            : base(SingleDayWithTwoColumnsTemplate.STYLE)
        {
            this.TemplateOptions.Add(new TemplateOptionDate(OPTION_START_DATE, DateTime.Today));
            // Number of days runs from 1 to 180. Because 180 days cannot span the same month and
            // day twice, the "MMM d" sheet names created in Generate stay unique.
            this.TemplateOptions.Add(new TemplateOptionComboBox(OPTION_NUMBER_OF_DAYS, 1, 1, 180, true));
            // The minimum of 3 all-day rows keeps at least two stacking rows below the Date cell,
            // since FindAvailableAllDayCell tests offsets 1 through max minus 1 and the overflow
            // cell sits at the max offset.
            this.TemplateOptions.Add(new TemplateOptionComboBox(OPTION_MAX_ALL_DAY_ROWS, 6, 3, 60, true));
            // The list mixes the "Use default" string with integers; Generate converts the chosen
            // value to a string and parses it, so both kinds are handled.
            this.TemplateOptions.Add(new TemplateOptionComboBox(OPTION_ITEM_FONT_SIZE, OPTION_ITEM_FONT_SIZE_DEFAULT, new object[]{OPTION_ITEM_FONT_SIZE_DEFAULT, 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30}, true));
            this.TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT, TimeFormat.Hour12, true, OPTION_SHOW_START_TIME, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_START_TIME, true, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_END_TIME, false, true, OPTION_SHOW_START_TIME, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TIME_ON_SEPARATE_LINE, false, true, OPTION_SHOW_START_TIME, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION, true, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION_ON_SEPARATE_LINE, true, true, OPTION_SHOW_LOCATION, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_DESCRIPTION, true, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION, true, true, OPTION_SHOW_DESCRIPTION, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TIMES, false, true, OPTION_SHOW_START_TIME, true));
            this.TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TITLE, false, true));            

            // Format the worksheet to be landscape
            this.WordOptions.IsOrientationPortrait = false;
            this.WordOptions.AutoFitToPageWidth = false;
            this.WordOptions.CellPaddingTopPts = 0.0f;
            this.WordOptions.CellPaddingBottomPts = 0.0f;
            this.WordOptions.CellPaddingLeftPts = 2.0f;
            this.WordOptions.CellPaddingRightPts = 2.0f;

            //Validate if needed
            this.ValidationRules.Add(new NamedCellValidation("AllDayRow1", "This name is used to determine where the all-day area begins. " +
                "The name should reference the top-left cell in the area where all-day items are to be listed."));
            // Generate reads Date, StartTime1, StartTime2 and AllDayRow1 through each sheet's
            // Names collection, so these rules cover every name it looks up there.
            this.ValidationRules.Add(new NamedCellValidation("Date", "This name is used to determine where the date title is to be placed."));
            this.ValidationRules.Add(new NamedCellValidation("StartTime1", "This name is used to determine where the time slots begin on the left side of the page."));
            this.ValidationRules.Add(new NamedCellValidation("StartTime2", "This name is used to determine where the time slots begin on the right side of the page."));
            // Generate counts all-day rows as StartTime1.Row minus AllDayRow1.Row, so AllDayRow1
            // has to sit above StartTime1 for that count to be positive.
            this.ValidationRules.Add(new CellPositionValidation("AllDayRow1", Direction.Below, new string[] { "StartTime1" }, "The all-day area must be above the time slot area."));
            // Generate derives the item column count as StartTime2.Column minus StartTime1.Column
            // minus 2, which needs StartTime2 to sit to the right of StartTime1.
            this.ValidationRules.Add(new CellPositionValidation("StartTime1", Direction.Right, new string[] { "StartTime2" }, "The column containing the first timeslots should be to the left of the column containing the second timeslots."));
        }

        public override System.Drawing.Image Icon
        {
            get
            {
                // Image shown for this template, taken from the project's embedded resources.
                return Resources.singledaytwotimeslotcolumns;
            }
        }

        /// <summary>
        /// Any exception thrown here or in the populate methods ends at the catch below and is
        /// reported with FormError.ShowError, so the sheets for the remaining days are not filled
        /// in.
        /// </summary>
        public override void Generate(Microsoft.Office.Interop.Excel.Workbook workbook, ICalendarCollection calendars, IStatus status)
        {
            try
            {
                DateTime startDate = (DateTime)this.GetTemplateOption(OPTION_START_DATE);
                Int32 daysToDisplay = Convert.ToInt32(this.GetTemplateOption(OPTION_NUMBER_OF_DAYS));
                // Starting value only; it is replaced on each day from the positions of the
                // StartTime1 and StartTime2 cells before PopulateDay uses it.
                Int32 maxDayColumns = 4;
                this._maxAllDayRows = Convert.ToInt32(this.GetTemplateOption(OPTION_MAX_ALL_DAY_ROWS));
                this._timeFormat = (TimeFormat)this.GetTemplateOption(OPTION_TIME_FORMAT);
                this._showStartTime = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_START_TIME));
                this._showEndTime = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_END_TIME));
                this._showTimeOnSeparateLine = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_TIME_ON_SEPARATE_LINE));
                this._showLocation = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_LOCATION));
                this._showLocationOnSeparateLine = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_LOCATION_ON_SEPARATE_LINE));
                this._showDescription = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_DESCRIPTION));
                this._blankLineAboveDescription = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION));
                // Bold times apply only while start times are shown. With start times hidden, the
                // bold-times checkbox is ignored.
                _boldTimeText = _showStartTime && Convert.ToBoolean(this.GetTemplateOption(OPTION_USE_BOLD_TIMES));
                _boldTitleText = Convert.ToBoolean(this.GetTemplateOption(OPTION_USE_BOLD_TITLE));
                // "Use default" does not parse as a number, so it leaves the override null.
                int overrideFontSize;
                if (int.TryParse(Convert.ToString(this.GetTemplateOption(OPTION_ITEM_FONT_SIZE)), out overrideFontSize))
                    this._overrideFontSize = overrideFontSize;
                else
                    this._overrideFontSize = null;

                // The day runs from 5:00 to 23:00 in 15-minute slots, which is 72 slots, split
                // evenly between the two columns by the midpoint computed below.
                TimeslotOptionData timeslotData = new TimeslotOptionData(new TimeSpan(5, 0, 0), new TimeSpan(23, 0, 0), new TimeSpan(0, 15, 0));

                // Keep track of the cell where each timeslot begins (one cell per timeslot)
                Dictionary<System.TimeSpan, int> timeslotCellDictionary = new Dictionary<System.TimeSpan, int>();

                // Create a copy of the template for for each day and modify it to match the provided calendar data
                DateTime currentDate = startDate;
                // Progress reaches 50% after calendar retrieval and 60% after the sheets are
                // prepared; the last 40% is shared among the days.
                status.StartOperation("Retrieving data from calendar sources...", 50);
                // Loads items from the start date up to one second before start plus
                // daysToDisplay. With a midnight start and 2 days, this is day 1 at 00:00:00
                // through day 2 at 23:59:59.
                calendars.Initialize(startDate, startDate.AddDays(daysToDisplay).AddSeconds(-1), status);
                status.EndOperation();

                status.StartOperation("Preparing output...", 60);
                string titleFormat = "MMM d";
                Worksheet firstWs = workbook.Sheets[1];
                // Runs before any copies are made, because each day's sheet later resolves Date,
                // StartTime1 and the other names through its own ws.Names.
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, firstWs);
                Worksheet placeholderWs = firstWs, firstDayWs = null;
                // The template stays at index 1 while each copy is placed after the previous one,
                // so copy i lands at index i + 1. Deleting the template afterward shifts the day
                // sheets to indexes 1 through daysToDisplay, which is the order the second loop
                // relies on.
                for (int i = 1; i <= daysToDisplay; i++)
                {
                    firstWs.Copy(System.Type.Missing, placeholderWs);
                    Worksheet ws = workbook.Sheets[i + 1];
                    // Each sheet is named for its date, for example "Mar 5", using the month and
                    // day of the current culture.
                    ws.Name = currentDate.ToString(titleFormat);
                    currentDate = currentDate.AddDays(1);
                    placeholderWs = ws;
                }
                firstWs.Delete();
                status.EndOperation();

                // Each day's share of the remaining 40 percent; for example, 4 days advance the
                // progress by 10 each.
                double percentPerDay = 40.0 / daysToDisplay;

                // Now populate the sheets whose names are actually dates for each day being selected
                currentDate = startDate;
                for (int i = 1; i <= daysToDisplay; i++)
                {
                    Worksheet ws = workbook.Sheets[i];
                    status.StartOperation("Processing " + currentDate.ToShortDateString() + "...",
                        Convert.ToInt32(status.PercentComplete + percentPerDay));

                    Names names = ws.Names;
                    // firstDayWs is set only on the first pass, so the sheet activated at the end is
                    // the first day's sheet.
                    if (firstDayWs == null) { firstDayWs = ws; }
                    Name dateName = names.Item("Date");
                    // Writes the date as a DateTime value, so the template's number format on the
                    // Date cell controls how it is displayed.
                    dateName.RefersToRange.Value = currentDate;

                    Range firstTimeslot1Cell = names.Item("StartTime1").RefersToRange;
                    Range firstTimeslot2Cell = names.Item("StartTime2").RefersToRange;

                    // First do the left timeslot area
                    System.TimeSpan midPoint = TimeSpan.FromMinutes(timeslotData.FirstTimeslot.TotalMinutes +
                        ((timeslotData.LastTimeslot - timeslotData.FirstTimeslot).TotalMinutes / 2));
                    System.TimeSpan endTime = timeslotData.LastTimeslot;
                    System.TimeSpan currentTime = timeslotData.FirstTimeslot;
                    Int32 currentRow = firstTimeslot1Cell.Row;
                    Int32 column = firstTimeslot1Cell.Column;
                    // The left column receives 5:00 through 13:45, 36 rows. currentTime is not
                    // reset afterward, so the right-hand loop continues from 14:00.
                    while (currentTime < midPoint)
                    {
                        Range cell = ws.Cells[currentRow, column];
                        // Text format keeps Excel from converting the label into a time serial
                        // number. The format is written only when it differs, which avoids an
                        // extra write.
                        if (cell.NumberFormat != "@") { cell.NumberFormat = "@"; } // set to text
                        DateTime t = DateTime.Today + currentTime;
                        // "t" is the short time pattern of the current culture, so labels look
                        // like "5:00 AM" or "05:00" depending on locale.
                        cell.Value = t.ToString("t");

                        // Remember that this cell contains this timeslot
                        if (!timeslotCellDictionary.ContainsKey(currentTime))
                        {
                            timeslotCellDictionary.Add(currentTime, currentRow);
                        }

                        currentRow++;
                        currentTime += timeslotData.TimeslotLength;
                    }

                    // Then do the right timeslot area
                    currentRow = firstTimeslot2Cell.Row;
                    column = firstTimeslot2Cell.Column;
                    // Continues from the midpoint until the last timeslot, exclusive. With the
                    // fixed settings this writes 14:00 through 22:45, another 36 rows, starting at
                    // the StartTime2 cell.
                    while (currentTime < endTime)
                    {
                        Range cell = ws.Cells[currentRow, column];
                        if (cell.NumberFormat != "@") { cell.NumberFormat = "@"; } // set to text
                        DateTime t = DateTime.Today + currentTime;
                        cell.Value = t.ToString("t");

                        // Remember that this cell contains this timeslot
                        if (!timeslotCellDictionary.ContainsKey(currentTime))
                        {
                            timeslotCellDictionary.Add(currentTime, currentRow);
                        }

                        currentRow++;
                        currentTime += timeslotData.TimeslotLength;
                    }


                    // Insert or delete rows in the all-day area to match the selected maximum
                    Range allDayRange = ws.Names.Item("AllDayRow1").RefersToRange;
                    // The all-day area counts as every row from AllDayRow1 down to the row just
                    // above StartTime1. For example, AllDayRow1 on row 5 and StartTime1 on row 10
                    // gives 5 rows.
                    int allDayRows = (firstTimeslot1Cell.Row - 1) - allDayRange.Row + 1;

                    if (this._maxAllDayRows > allDayRows)
                    {
                        // With a maximum of 6 and 4 existing rows, difference is 2. The insert
                        // below then covers rows Row+2 through Row+3, which is difference
                        // rows.
                        int difference = this._maxAllDayRows - allDayRows;

                        // Find the first row following the maximum all-day row
                        Range firstRowToInsert = ws.Cells[allDayRange.Row + 2, 1];
                        // The new rows start at AllDayRow1.Row + 2, so the first two all-day rows
                        // are left in place and the new ones fall between them and the timeslot
                        // area.
                        Range lastRowToInsert = ws.Cells[(allDayRange.Row + 1) + difference, 1];

                        // Insert those rows
                        ws.Range[firstRowToInsert.EntireRow, lastRowToInsert.EntireRow].Insert(Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftDown,
                            Microsoft.Office.Interop.Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                        // Copies the second all-day row over every inserted row, so the added rows
                        // take its formatting and content.
                        ws.Cells[allDayRange.Row + 1, 1].EntireRow.Copy(ws.Range[ws.Cells[(allDayRange.Row + 2), 1].EntireRow,
                            ws.Cells[(allDayRange.Row + 1) + difference, 1].EntireRow]);
                    }
                    else if (allDayRows > this._maxAllDayRows)
                    {
                        // For example, 10 existing rows and a maximum of 6 gives 4. The delete
                        // below removes Row+1 through Row+4, which is difference rows.
                        // AllDayRow1 itself is always kept.
                        int difference = allDayRows - this._maxAllDayRows;

                        // Delete those rows
                        Range firstRowToDelete = ws.Cells[allDayRange.Row + 1, 1];
                        Range lastRowToDelete = ws.Cells[allDayRange.Row + difference, 1];
                        // Removes rows right after AllDayRow1 and pulls the timeslot area up by
                        // the same number of rows.
                        ws.Range[firstRowToDelete.EntireRow, lastRowToDelete.EntireRow].Delete();
                    }

                    // Now populate the actual items; find out how much space is available
                    List<IScheduleItem> allSourceItems = new List<IScheduleItem>();
                    // Item columns sit between the two timeslot columns, minus one spacer column.
                    // For example, StartTime1 in column B (2) and StartTime2 in column L (12)
                    // gives 8 columns, C through J, which leaves column K empty.
                    maxDayColumns = names.Item("StartTime2").RefersToRange.Column - names.Item("StartTime1").RefersToRange.Column - 2;

                    // The left half covers times up to the midpoint starting at StartTime1, and
                    // the right half covers the midpoint to the last timeslot starting at
                    // StartTime2. Both calls append to allSourceItems for the legend.
                    this.PopulateDay(ws, calendars, currentDate, timeslotData.FirstTimeslot, midPoint, timeslotData.TimeslotLength, firstTimeslot1Cell, maxDayColumns, allSourceItems);
                    this.PopulateDay(ws, calendars, currentDate, midPoint, timeslotData.LastTimeslot, timeslotData.TimeslotLength, firstTimeslot2Cell, maxDayColumns, allSourceItems);
                    // All-day items are requested for the whole calendar day, midnight through
                    // 23:59:59.
                    List<IScheduleItem> allDayItems = calendars.GetItemsInRange(currentDate.Date, currentDate.Date.AddDays(1).AddSeconds(-1), false, true, true, false);
                    this.PopulateAllDayArea(ws, currentDate, dateName, allDayItems);

                    // The legend is built from the timed items of both halves plus the all-day
                    // items.
                    allSourceItems.AddRange(allDayItems);
                    ExcelUtils.FitToPage(ws);
                    // Legend and mini-month calendar are placed once per day sheet, using that
                    // sheet's names.
                    ExcelUtils.InsertLegend(names, workbook, allSourceItems);
                    ExcelUtils.InsertMiniMonthCalendar(names, workbook, currentDate);
                    status.EndOperation();
                    currentDate = currentDate.AddDays(1);
                }

                if (firstDayWs != null)
                {
                    // firstDayWs holds the first day's sheet, so the workbook opens on the first
                    // day.
                    firstDayWs.Activate();
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Applies the item's border color as a continuous line on all borders. An alpha of 0 marks
        /// a transparent color, which leaves the template's borders alone.
        /// </summary>
        private static void UpdateBorder(ScheduleItemCell calendarCell, Range cell)
        {
            if (calendarCell.Appearance.BorderColor.A != 0)
            {
                try
                {
                    int borderColor = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
                    // Only writes when the color or line style differs, which skips needless
                    // writes to Excel. Any failure is swallowed so a border problem does not stop
                    // the item from rendering.
                    if (cell.Borders.Color != borderColor ||
                        cell.Borders.LineStyle.ToString() != XlLineStyle.xlContinuous.ToString())
                    {
                        cell.Borders.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                        cell.Borders.Color = borderColor;
                    }
                }
                catch
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// Returns the first free cell in the Date cell's column, from Date.Row + 1 down to
        /// Date.Row + maxRows - 1, or null when all of them are taken. For example, maxRows 6 tests
        /// rows Date.Row + 1 through Date.Row + 5.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range FindAvailableAllDayCell(Microsoft.Office.Interop.Excel.Worksheet ws,
            Microsoft.Office.Interop.Excel.Names names, Microsoft.Office.Interop.Excel.Name dateName,
            Dictionary<System.DateTime, int> dateToKnownOffsetMap,
            Dictionary<int, List<int>> populatedCells, DateTime date,
            int maxRows)
        {
            Microsoft.Office.Interop.Excel.Range availableCell = null;
            Microsoft.Office.Interop.Excel.Range firstAllDayCell = dateName.RefersToRange;

            // Search starts at offset 1, just below the Date cell, unless an earlier call for the
            // same date recorded where it stopped.
            int offset = 1;
            // If the firstVisibleDate gave us a clue that we're not starting at the beginning, use it
            if (dateToKnownOffsetMap.ContainsKey(date))
            {
                offset = dateToKnownOffsetMap[date];
            }

            int row = firstAllDayCell.Row;
            int col = firstAllDayCell.Column;
            while (availableCell == null && offset < maxRows)
            {
                row = firstAllDayCell.Row + offset;
                // A cell is free unless populatedCells lists its column for that row.
                // populatedCells is shared across all items, so items with different start dates
                // still avoid each other's cells.
                bool cellAvailable = !(populatedCells.ContainsKey(row) && populatedCells[row].Contains(col));
                if (cellAvailable) { availableCell = ws.Cells[row, col]; }
                offset++;

                // record progress and keep going - this way we avoid a lot of calculation
                // and give the function the ability to remember where it stopped
                if (!dateToKnownOffsetMap.ContainsKey(date))
                {
                    // The stored offset is one past the row just tested. A found cell is therefore
                    // skipped on the next call for that date, and once the search runs out the
                    // stored value equals maxRows, so later calls for that date return null right
                    // away.
                    dateToKnownOffsetMap.Add(date, offset);
                }
                else
                {
                    dateToKnownOffsetMap[date] = offset;
                }
            }

            return availableCell;
        }

        /// <summary>
        /// Places each all-day item in the next free row below the Date cell, merging 20 columns
        /// per item. Items that do not fit go to an overflow cell, which is filled in after all
        /// items are placed.
        /// </summary>
        private void PopulateAllDayArea(Worksheet ws, DateTime firstVisibleDate, Name dateName, List<IScheduleItem> items)
        {
            // Track the cells populated in this method so that they're not populated twice
            // e.g. multiday timed items inside the range as well as the multiday all-day items
            Dictionary<int, List<int>> populatedCells = new Dictionary<int, List<int>>();

            // Maintain a count of the overflow all-day items for each date - similar to the +x more message in the mini month calendar template
            Dictionary<DateTime, MoreItemInfo> moreItemCells = new Dictionary<DateTime, MoreItemInfo>();

            // Maintain a count of the first available all-day cell offset for each date (assumption is that items are always added if possible)
            Dictionary<DateTime, int> dateToKnownRowOffsetMap = new Dictionary<DateTime, int>();

            Names names = ws.Names;
            Range firstTimeslotCell = names.Item("StartTime1").RefersToRange;

            // Process all-day items
            foreach (IScheduleItem item in items)
            {
                try
                {
                    ScheduleItemCell calendarCell = new ScheduleItemCell();
                    calendarCell.Initialize(item, this._timeFormat, this._showStartTime, this._showEndTime, this._showLocation, false,
                        this._showDescription, this._showTimeOnSeparateLine, this._showLocationOnSeparateLine, false, _boldTitleText);

                    // Rows are assigned by the item's start date, so an item that began on an
                    // earlier day has its own offset entry, separate from today's items.
                    DateTime cellDate = item.StartDateTime.Date;
                    Range cell = null;
                    Range mergedCell = null;

                    // Where does this item start rendering?
                    Int32 lastColumnInRange = -1;

                    // First place it in the first available row
                    Int32 row = -1;
                    Int32 newColumn = -1;

                    // Adjust this value each time we switch rows
                    if (dateName.RefersToRange.Column > newColumn) // use the column position of the Date cell to determine distance from the left
                    {
                        newColumn = dateName.RefersToRange.Column;
                        row = -1;
                    }

                    if (row == -1)
                    {
                        cell = FindAvailableAllDayCell(ws, names, dateName, dateToKnownRowOffsetMap,
                            populatedCells, cellDate, this._maxAllDayRows);

                        // If no cell can be found, create an "+x more items" on that date
                        // and transfer all the items to the "more" container until the explicit row is reached
                        if (cell == null)
                        {
                            // Overflow cell sits at Date.Row + maxAllDayRows, one row below the
                            // last stacking row. For example, with a maximum of 6 it is Date.Row +
                            // 6.
                            cell = ws.Cells[(dateName.RefersToRange.Row + this._maxAllDayRows), (dateName.RefersToRange.Column)];
                            if (!moreItemCells.ContainsKey(cellDate))
                            {
                                // The first overflow item for a date clears the cell and creates
                                // its entry; later items for that date are appended to the same
                                // entry.
                                cell.Value = "";
                                moreItemCells.Add(cellDate, new MoreItemInfo(cell, calendarCell));
                            }
                            else
                            {
                                moreItemCells[cellDate].Items.Add(calendarCell);
                            }

                            // Records the overflow cell as used so that no later lookup returns
                            // it.
                            if (!populatedCells.ContainsKey(cell.Row))
                            {
                                populatedCells.Add(cell.Row, new List<int>());
                            }
                            populatedCells[cell.Row].Add(cell.Column);

                            cellDate = cellDate.AddDays(1);
                            continue;
                        }
                        else
                        {
                            newColumn = cell.Column;

                            // Reserve enough columns for the width of the item
                            Int32 firstColumn = newColumn;
                            // Each all-day item reserves 20 columns starting at the Date column.
                            // For example, Date in column B gives columns B through U.
                            lastColumnInRange = newColumn + 19;

                            // Mark the reserved columns as populated
                            if (!populatedCells.ContainsKey(cell.Row))
                            {
                                populatedCells.Add(cell.Row, new List<int>());
                            }
                            for (Int32 column = firstColumn; column <= lastColumnInRange; column++)
                            {
                                populatedCells[cell.Row].Add(column);
                            }

                            mergedCell = ws.Range[cell, ws.Cells[cell.Row, lastColumnInRange]];
                            // Unmerging first allows the merge to succeed where the template
                            // already has merged cells overlapping the range.
                            mergedCell.UnMerge();
                            mergedCell.Merge(System.Type.Missing);
                        }
                    }

                    if (cell == null) { break; }

                    // The merged range is formatted when one was made, so fill, font and text
                    // cover the full reserved width.
                    PopulateAllDayCell(calendarCell, mergedCell != null ? mergedCell : cell);
                    cellDate = cellDate.AddDays(1);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            // Process all-day "more items"
            foreach (Pribedex.PrintableCal.Common.MoreItemInfo moreItem in moreItemCells.Values)
            {
                Range cell = moreItem.Cell;
                int numItems = moreItem.Items.Count;

                // A single overflow item is shown as itself rather than as a count, since it fits
                // in the overflow cell.
                if (numItems == 1)
                {
                    // only one item in the +x more area, use that one
                    PopulateAllDayCell(moreItem.Items[0], cell);
                    cell.VerticalAlignment = XlVAlign.xlVAlignTop;
                }
                else
                {
                    // need the +x more text
                    string comment = "";
                    foreach (ScheduleItemCell moreCell in moreItem.Items)
                    {
                        if (!string.IsNullOrEmpty(moreCell.Text))
                        {
                            // Each item's text goes on its own line with the <b> and </b> tags
                            // removed, since the comment shows plain text.
                            comment += moreCell.Text.Replace("<b>", "").Replace("</b>", "") + "\n";
                        }
                    }
                    comment = comment.Trim();
                    // The cell shows the number of items it stands for, for example "+3 more", and
                    // the comment lists them all.
                    cell.Value = "+" + numItems.ToString() + " more";
                    cell.ClearComments();
                    Comment comm = cell.AddComment(comment);
                    comm.Shape.TextFrame.AutoSize = true;
                    // Caps the comment at 400 points wide while keeping its area. For example, 600
                    // by 50 becomes 400 by 75.
                    if (comm.Shape.Width > 400.0f)
                    {
                        float fArea = comm.Shape.Width * comm.Shape.Height;
                        comm.Shape.Width = 400.0f;
                        comm.Shape.Height = fArea / 400.0f;
                    }

                    // Marks the overflow cell as used, matching how placed items are recorded.
                    if (!populatedCells.ContainsKey(cell.Row))
                    {
                        populatedCells.Add(cell.Row, new List<int>());
                    }
                    populatedCells[cell.Row].Add(cell.Column);
                }
            }
        }

        /// <summary>
        /// Copies the item's text and appearance onto the cell or merged range, adds the tooltip as
        /// a comment, and keeps the text on one line.
        /// </summary>
        private void PopulateAllDayCell(ScheduleItemCell calendarCell, Range cell)
        {
            cell.Value = calendarCell.Text;
            // The appearance size is used only when above 1. The override is applied afterward, so
            // it takes precedence whenever it is set.
            if (calendarCell.Appearance.FontSize > 1) { cell.Font.Size = calendarCell.Appearance.FontSize; }
            if (_overrideFontSize.HasValue) { cell.Font.Size = _overrideFontSize.Value; }
            if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName)) { cell.Font.Name = calendarCell.Appearance.FontName; }
            cell.Font.Bold = calendarCell.Appearance.IsBold;
            cell.Font.Italic = calendarCell.Appearance.IsItalic;
            cell.Font.Underline = calendarCell.Appearance.IsUnderline;
            cell.Font.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
            // Called after the plain font settings so that its formatting is not overwritten by
            // them.
            if (_boldTitleText) { ExcelUtils.FormatCellText(cell); }
            // Alignments other than Center, Left and Right leave the template's alignment
            // unchanged.
            switch (calendarCell.Appearance.HorizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    {
                        cell.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                        break;
                    }
                case HorizontalAlignment.Left:
                    {
                        cell.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                        break;
                    }
                case HorizontalAlignment.Right:
                    {
                        cell.HorizontalAlignment = XlHAlign.xlHAlignRight;
                        break;
                    }
                default:
                    break;
            }
            cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);

            UpdateBorder(calendarCell, cell);

            if (!string.IsNullOrEmpty(calendarCell.Tooltip))
            {
                // Excel comments belong to a single cell, so the tooltip goes on the top-left cell
                // of a merged range. Any old comment there is cleared first.
                Range commentCell = cell.Worksheet.Cells[cell.Row, cell.Column];
                commentCell.ClearComments();
                Comment comm = commentCell.AddComment(calendarCell.Tooltip);
                comm.Shape.TextFrame.AutoSize = true;
                // Same width cap as the overflow comment: at most 400 points wide, with the height
                // raised so the area stays the same.
                if (comm.Shape.Width > 400.0f)
                {
                    float fArea = comm.Shape.Width * comm.Shape.Height;
                    comm.Shape.Width = 400.0f;
                    comm.Shape.Height = fArea / 400.0f;
                }
            }
            // All-day items stay on one line without shrinking, so long text is cut off at the
            // edge of the merged range.
            cell.WrapText = false;
            cell.ShrinkToFit = false;
        }

        /// <summary>
        /// Lays out one half of a day. DayColumn supplies each item's start row, height, start
        /// column and width within the grid, and this method turns them into sheet ranges that it
        /// merges and formats.
        /// </summary>
        private void PopulateDay(Worksheet ws, ICalendarCollection calendars, DateTime currentDate, TimeSpan firstTimeslot, TimeSpan lastTimeslot,
            TimeSpan timeslotLength, Range firstTimeslotCell, Int32 maxColumns, List<IScheduleItem> allItems)
        {
            // End of this half, one second before lastTimeslot. For the left half ending at 14:00
            // this is 13:59:59.
            DateTime endOfDay = currentDate.Date.AddSeconds(-1) + lastTimeslot;
            DayColumn dayColumn = new DayColumn();
            dayColumn.Initialize(calendars, currentDate.Date + firstTimeslot, endOfDay, timeslotLength, maxColumns, false);

            // Record where each item is located and what size it should be (rows + cols)
            List<TimeSlotItem> timeslotItems = dayColumn.TimeslotItems;
            List<TimeslotItemInfo> timeslotItemsToRender = new List<TimeslotItemInfo>();

            foreach (TimeSlotItem timeslotItem in timeslotItems)
            {
                TimeslotItemInfo currentItem = new TimeslotItemInfo();
                currentItem.Item = timeslotItem.Item;
                // Grid positions are offsets from the timeslot label cell, and items start one
                // column to its right. For example, label cell at row 10, column B with StartRow
                // 2, Height 4, StartColumn 0 and Width 2 gives rows 12 to 15 and columns C to D.
                currentItem.FirstRow = firstTimeslotCell.Row + timeslotItem.StartRow;
                currentItem.LastRow = currentItem.FirstRow + timeslotItem.Height - 1;
                currentItem.FirstCol = firstTimeslotCell.Column + 1 + timeslotItem.StartColumn;
                currentItem.LastCol = currentItem.FirstCol + timeslotItem.Width - 1;
                timeslotItemsToRender.Add(currentItem);

                // Every timed item is added to the shared list so that the legend in Generate can
                // include it.
                allItems.Add(currentItem.Item);
            }

            // Now add all the items to the spreadsheet
            foreach (TimeslotItemInfo timeslotInfo in timeslotItemsToRender)
            {
                ScheduleItemCell item = new ScheduleItemCell();
                item.Initialize(timeslotInfo.Item, this._timeFormat, this._showStartTime, this._showEndTime, this._showLocation, false,
                        this._showDescription, this._showTimeOnSeparateLine, this._showLocationOnSeparateLine, this._boldTimeText, _boldTitleText);

                Range cell = ws.Range[ws.Cells[timeslotInfo.FirstRow, timeslotInfo.FirstCol],
                        ws.Cells[timeslotInfo.LastRow, timeslotInfo.LastCol]];
                // Unmerging before merging lets the range replace any merged areas the template
                // already has there.
                cell.UnMerge();
                cell.Merge(Type.Missing);

                // Clear any conditional formats from the cell
                ExcelUtils.ClearConditionalFormats(ws, cell, item);

                // Add the text, followed by the description if it is shown
                string text = item.Text;

                // The description goes after one line break, or two when the blank line option is
                // on, and wrap text below shows it under the item text.
                if (_showDescription)
                {
                    text += "\n";
                    if (_blankLineAboveDescription) { text += "\n"; }
                    text += timeslotInfo.Item.Description;
                }

                cell.Value = text;

                // Some styles
                cell.VerticalAlignment = XlVAlign.xlVAlignTop;
                // Continuous borders on every edge in the item's color and thickness. The bottom
                // edge may be replaced just below.
                cell.Borders.LineStyle = XlLineStyle.xlContinuous;
                cell.Borders.Color = System.Drawing.ColorTranslator.ToOle(item.Appearance.BorderColor);
                cell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(item.Appearance.BorderThickness);

                // An item ending after the end of this half, for example 13:00 to 15:00 in a half
                // ending at 14:00, gets a dashed bottom edge to show that it continues.
                if (timeslotInfo.Item.EndDateTime > endOfDay.AddSeconds(1))
                {
                    cell.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlDash;
                    if (item.Appearance.BorderThickness == BorderThicknessType.ExtraThick)
                    {
                        // dashed lines can only be thin or medium
                        cell.Borders[XlBordersIndex.xlEdgeBottom].Weight = XlBorderWeight.xlMedium;
                    }
                    else
                    {
                        cell.Borders[XlBordersIndex.xlEdgeBottom].Weight = ExcelUtils.ConvertToBorderWeight(item.Appearance.BorderThickness);
                    }
                }

                // The appearance size is used only when above 1, and the override is applied after
                // it, so the override wins.
                if (item.Appearance.FontSize > 1) { cell.Font.Size = item.Appearance.FontSize; }
                if (_overrideFontSize.HasValue) { cell.Font.Size = _overrideFontSize.Value; }
                if (!string.IsNullOrEmpty(item.Appearance.FontName)) { cell.Font.Name = item.Appearance.FontName; }
                cell.Font.Bold = item.Appearance.IsBold;
                cell.Font.Italic = item.Appearance.IsItalic;
                cell.Font.Underline = item.Appearance.IsUnderline;
                cell.Font.Color = System.Drawing.ColorTranslator.ToOle(item.Appearance.ForeColor);
                switch (item.Appearance.HorizontalAlignment)
                {
                    case HorizontalAlignment.Center:
                        {
                            cell.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            break;
                        }
                    case HorizontalAlignment.Left:
                        {
                            cell.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                            break;
                        }
                    case HorizontalAlignment.Right:
                        {
                            cell.HorizontalAlignment = XlHAlign.xlHAlignRight;
                            break;
                        }
                    default:
                        break;
                }
                cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(item.Appearance.BackgroundColor);
                // Timed items wrap inside their merged block so the text and description show on
                // several lines.
                cell.WrapText = true;
                cell.ShrinkToFit = false;

                // Apply bold formatting to the item text
                if (_boldTimeText || _boldTitleText)
                {
                    ExcelUtils.FormatCellText(cell);
                }
            }
        }
    }
}
