/*
 * Builds one worksheet per day from the workbook's first sheet, with each selected calendar as a
 * band of rows and each time slot as a column. Generate reads the options into locals and fields
 * and loads items for the whole date range. It then copies the first sheet once per day, deletes
 * the original, and fills each day sheet. Filling a sheet means writing the date, resizing and
 * labelling the timeslot columns, stamping the calendar rows and merging one cell range per item.
 * FormatCell and UpdateBorder style those ranges from the text and font fields that Generate sets
 * first, so they must run after those fields are filled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.Common;
using Excel = Microsoft.Office.Interop.Excel;
using System.Linq;

namespace Pribedex.PrintableCal.Addins.Templates.SingleDayWithTimeSlotColumnsTemplate
{
  /// <summary>
  /// Exported as an ITemplate through MEF; the Style metadata text is the same string as STYLE,
  /// which the constructor passes to the base class.
  /// </summary>
  [Export(typeof(ITemplate))]
  [ExportMetadata("Style", "Day - 1 Day/Page with Timeslot Columns")]
    public class SingleDayWithTimeSlotColumnsTemplate : TemplateBase
    {
        /// <summary>
        /// Registers the user-facing options with their defaults, sets the Word page layout and
        /// adds the named-cell checks that the template sheet must pass.
        /// </summary>
        public SingleDayWithTimeSlotColumnsTemplate()
            : base(STYLE)
        {
            DateTime defaultStartDate = DateTime.Today;
            TemplateOptions.Add(new TemplateOptionDate(OPTION_START_DATE, defaultStartDate, false));
            // Generate creates one sheet per day, so this option also sets how many sheets a run
            // adds to the workbook.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_NUMBER_OF_DAYS, 1, 1, 180));
            TemplateOptions.Add(new TemplateOptionTimeslots(OPTION_TIMESLOTS, new TimeslotOptionData()));
            TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT, TimeFormat.Hour12));
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_CALENDAR_ROWS, 6, 1, 60));
            // Generate compares the chosen value against these constants by string, so the three
            // entries must stay equal to the constants it tests.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_TEXT_BEHAVIOR, OPTION_TEXT_BEHAVIOR_WRAP_TEXT, new object[] {
        OPTION_TEXT_BEHAVIOR_WRAP_TEXT,
        OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT,
        OPTION_TEXT_BEHAVIOR_SHRINK_TEXT}));
            // The "Use default" entry is not a number, so int.TryParse in Generate fails for it
            // and each cell keeps its own appearance font size.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_ITEM_FONT_SIZE, OPTION_ITEM_FONT_SIZE_DEFAULT, new object[] { 
        OPTION_ITEM_FONT_SIZE_DEFAULT,
        5,
        6,
        7,
        8,
        9,
        10,
        11,
        12,
        14,
        16,
        18,
        20,
        22,
        24,
        26,
        28,
        30
      }));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_FILL_SPACE, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_START_TIME, false));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_END_TIME, false, true, OPTION_SHOW_START_TIME, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION, true));
            // Landscape layout without auto-fit, with only left and right cell padding of 2
            // points.
            base.WordOptions.IsOrientationPortrait = false;
            base.WordOptions.AutoFitToPageWidth = false;
            base.WordOptions.CellPaddingTopPts = 0;
            base.WordOptions.CellPaddingBottomPts = 0;
            base.WordOptions.CellPaddingLeftPts = 2;
            base.WordOptions.CellPaddingRightPts = 2;

            // Generate reads the Date, StartCalendar and StartTime names from every day sheet, so
            // a template lacking any of them would fail inside the day loop.
            this.ValidationRules.Add(new Common.Validation.NamedCellValidation("Date", "This name is used to determine where the date title is to be placed."));
            this.ValidationRules.Add(new Common.Validation.NamedCellValidation("StartCalendar", "This name is used to determine where the calendar rows begin. The name should reference the cell where the top-most calendar name is to be placed."));
            this.ValidationRules.Add(new Common.Validation.NamedCellValidation("StartTime", "This name is used to determine where the time slot columns begin. The name should reference the cell where the left-most time slot label is to be placed, such as 7:00 AM."));
            // Item rows are placed relative to the StartCalendar row, and the labels are written
            // on the StartTime row, so the first calendar row must sit directly under the timeslot
            // labels.
            this.ValidationRules.Add(new Common.Validation.CellOffsetValidation("StartCalendar", 1, Common.Validation.Direction.Above, "StartTime", "The first calendar row should be immediately below the timeslot row."));
        }

        #region Options

        static string STYLE = "Day - 1 Day/Page with Timeslot Columns";

        /// <summary>
        /// These strings are both the labels shown to the user and the keys passed to
        /// GetTemplateOption, so changing one changes the lookup key.
        /// </summary>
        static string OPTION_CALENDAR_ROWS = "Rows per calendar:";
        static string OPTION_START_DATE = "Start date:";
        static string OPTION_NUMBER_OF_DAYS = "Number of days:";
        static string OPTION_SHOW_START_TIME = "Show start time";
        static string OPTION_SHOW_END_TIME = "Show end time";
        static string OPTION_SHOW_LOCATION = "Show location";

        static string OPTION_FILL_SPACE = "Items fill available space";
        static string OPTION_TEXT_BEHAVIOR = "Text behavior:";
        static string OPTION_TEXT_BEHAVIOR_WRAP_TEXT = "Wrap text";
        static string OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT = "Don't wrap text";
        static string OPTION_TEXT_BEHAVIOR_SHRINK_TEXT = "Shrink text to fit";

        static string OPTION_TIME_FORMAT = "Time format:";
        static string OPTION_TIMESLOTS = "Timeslots:";
        static string OPTION_ITEM_FONT_SIZE_DEFAULT = "Use default";
        static string OPTION_ITEM_FONT_SIZE = "Item font size:";

        #endregion

        #region Private members

        /// <summary>
        /// Generate overwrites each of these at the start of a run, so the initial values here
        /// matter only if FormatCell ran before Generate.
        /// </summary>
        private bool _showStartTime = true;
        private bool _showEndTime = false;
        private bool _showLocation = true;
        /// <summary>
        /// _wrapText and _shrinkText come from the same option and are never both true; "Don't wrap
        /// text" leaves both false.
        /// </summary>
        private bool _wrapText = true;
        private bool _shrinkText = false;
        /// <summary>
        /// Null means no override, and FormatCell then falls back to the appearance's font size.
        /// </summary>
        private int? _overrideFontSize = null;
        private TimeFormat _timeFormat;

        #endregion

        public override Image Icon
        {
            get
            {
                return Properties.Resources.singleday;
            }
        }

        /// <summary>
        /// Every exception inside the run is caught and shown through FormError, and generation
        /// stops there; sheets already copied or filled stay in the workbook as they are.
        /// </summary>
        public override void Generate(Excel.Workbook workbook, ICalendarCollection calendars, IStatus status)
        {
            try
            {
                // currentDate is later advanced while naming sheets and again while filling them,
                // so firstDate keeps the starting day.
                DateTime currentDate = (DateTime)GetTemplateOption(OPTION_START_DATE);
                int numberOfDays = Convert.ToInt32(GetTemplateOption(OPTION_NUMBER_OF_DAYS));
                int rowsPerCalendar = Convert.ToInt32(GetTemplateOption(OPTION_CALENDAR_ROWS));
                bool fillSpace = Convert.ToBoolean(GetTemplateOption(OPTION_FILL_SPACE));
                _timeFormat = (TimeFormat)GetTemplateOption(OPTION_TIME_FORMAT);
                _showStartTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_START_TIME));
                _showEndTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_END_TIME));
                _showLocation = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION));
                _wrapText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_WRAP_TEXT;
                _shrinkText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_SHRINK_TEXT;
                int overrideFontSize;
                // A numeric choice such as 12 parses and overrides every font size; "Use default"
                // does not parse and sets the override to null.
                if (int.TryParse(Convert.ToString(GetTemplateOption(OPTION_ITEM_FONT_SIZE)), out overrideFontSize))
                    _overrideFontSize = overrideFontSize;
                else
                    _overrideFontSize = null;
                TimeslotOptionData timeslotData = (TimeslotOptionData)GetTemplateOption(OPTION_TIMESLOTS);
                Dictionary<TimeSpan, int> rowLookup = new Dictionary<TimeSpan, int>();

                // store the start in another variable. We reuse 
                // the variable currentDate during generation
                DateTime firstDate = currentDate;

                // Pull data
                status.StartOperation("Retrieving data from calendar sources...", 50);
                // Loads items from the start date up to one second before the day after the range;
                // for one day starting at midnight this ends at 23:59:59 the same day.
                calendars.Initialize(currentDate, currentDate.AddDays(numberOfDays).AddSeconds(-1), status);
                status.EndOperation();

                // Create sheets for each day to be generated.
                // -------------------------------------------
                status.StartOperation("Preparing output...", 60);

                // sheet name format
                string sheetNameFormat = "MMM d";
                // The day loop reads Date, StartTime and StartCalendar through each sheet's own
                // Names, so the names are rescoped to the first sheet before it is copied.
                Excel.Worksheet firstSheet = workbook.Sheets[1];
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, firstSheet);

                Excel.Worksheet previousSheet = firstSheet;
                // Each copy is placed right after the previous one, so the n-th copy lands at
                // sheet index n+1 and gets that day's date as its name.
                for (int count = 1; count <= numberOfDays; count++)
                {
                    // Missing.Value for Before together with previousSheet as After places the
                    // copy after previousSheet.
                    firstSheet.Copy(System.Reflection.Missing.Value, previousSheet);
                    Excel.Worksheet newSheet = workbook.Sheets[count + 1];
                    ExcelUtils.SetWorkSheetName(workbook, newSheet, currentDate.ToString(sheetNameFormat));
                    currentDate = currentDate.AddDays(1);
                    previousSheet = newSheet;
                }

                // get rid of the original sheet since it's not needed.
                firstSheet.Delete();
                status.EndOperation();

                // used to track where we are in the process
                double percentPerDay = 40.0 / numberOfDays;

                // reset back to the first date
                currentDate = firstDate;

                // Generate the days
                for (int dayCounter = 1; dayCounter <= numberOfDays; dayCounter++)
                {
                    List<IScheduleItem> legendItems = new List<IScheduleItem>();
                    // Deleting the original first sheet shifts every copy down one place, so day n
                    // is now at index n.
                    Excel.Worksheet workSheet = workbook.Sheets[dayCounter];
                    // Each day adds an equal share of the last 40 percent; with 4 days each sheet
                    // adds 10.
                    status.StartOperation("Processing " + currentDate.ToShortDateString() + "...", status.PercentComplete + percentPerDay);

                    Excel.Names names = workSheet.Names;

                    // Set the date and start time
                    // ----------------------------------
                    names.Item("Date").RefersToRange.Value = currentDate;

                    // Get the top-left corner of the timeslot grid
                    Excel.Range timeCell = names.Item("StartTime").RefersToRange;
                    // The StartTime cell marks both the label row and the first slot column; every
                    // item's column is later offset from this cell's column.
                    int calendarTimesRow = timeCell.Row;
                    int timeSlotCol = timeCell.Column;

                    //Expand Range to match configured timeslot size
                    TimeSpan timeSlotCounter = timeslotData.FirstTimeslot;
                    // The last used column on the label row is taken as the last existing timeslot
                    // column, so the template's slot labels must run to the right edge of the used
                    // range.
                    Excel.Range lastTimeSlotCell = workSheet.Cells[calendarTimesRow, (workSheet.UsedRange.Column + workSheet.UsedRange.Columns.Count - 1)];
                    int timesAlreadyListed = lastTimeSlotCell.Column - timeSlotCol + 1; //Assuming start of timeslots is at timeslot column
                    // For slots from 8:00 to 17:00 with a 30-minute length, this gives 540 / 30 =
                    // 18 columns.
                    int numberTimeslotsConfigured = Convert.ToInt32((timeslotData.LastTimeslot - timeslotData.FirstTimeslot).TotalMinutes / timeslotData.TimeslotLength.TotalMinutes);

                    //Remove extra columns (could use table as guide, but keeping things simple)
                    if (timesAlreadyListed > numberTimeslotsConfigured)
                    {
                        // The deleted block ends one column before the last slot column, so the
                        // last column and its formatting stay. With the last column at 20 and 2 to
                        // remove, columns 18 and 19 are deleted.
                        int colsToRemove = timesAlreadyListed - numberTimeslotsConfigured;
                        Excel.Range firstDeletionColumn = workSheet.Columns[lastTimeSlotCell.Column - colsToRemove];
                        Excel.Range deletionColumn = workSheet.Columns[lastTimeSlotCell.Column - 1];
                        workSheet.Range[firstDeletionColumn.EntireColumn, deletionColumn.EntireColumn].Delete();
                    }
                    //Add extra columns (could use table as guide, but keeping things simple)
                    else if (timesAlreadyListed < numberTimeslotsConfigured)
                    {
                        // The new columns start four columns right of StartTime and push the
                        // existing slot columns to the right. With StartTime in column 3 and 3 to
                        // insert, columns 7 to 9 are inserted.
                        int colsToInsert = numberTimeslotsConfigured - timesAlreadyListed;
                        Excel.Range insertionArea = workSheet.Range[workSheet.Cells[1, timeCell.Column + 4].EntireColumn, workSheet.Cells[1, timeCell.Column + colsToInsert + 3].EntireColumn];
                        insertionArea.Insert(Excel.XlInsertShiftDirection.xlShiftToRight, timesAlreadyListed);
                    }

                    //Confirm times listed
                    while (timeSlotCounter < timeslotData.LastTimeslot)
                    {
                        //Add timeslot labels for pagination
                        Excel.Range timeSlotHeader = workSheet.Cells[calendarTimesRow, timeSlotCol];
                        // Only whole-hour slots get a label, and the other slot headers are
                        // cleared. With 30-minute slots from 8:00, the columns read 8:00, blank,
                        // 9:00, blank, and so on.
                        if (timeSlotCounter.Minutes == 0) //On time increments formatted timeString was being cut off in cells... using Minutes though
                        {
                            // Set the cell type to text so it not interpreted as a date. The month/day confuses
                            // the excel date parser and it displays the cell as a date instead of time.
                            if (timeSlotHeader.NumberFormat != "@")
                            {
                                // The text format is applied before the value is written, so the
                                // time string stays text and is not parsed as a date.
                                timeSlotHeader.NumberFormat = "@";
                            }
                            // Today's date is only a carrier for the time of day, since
                            // GetTimeString needs a DateTime.
                            DateTime time = DateTime.Today + timeSlotCounter;
                            string timeString = CalendarUtils.GetTimeString(_timeFormat, time);
                            timeSlotHeader.Value = timeString;
                        }
                        else
                        {
                            timeSlotHeader.Value = null;
                        }

                        if (!rowLookup.ContainsKey(timeSlotCounter)) rowLookup.Add(timeSlotCounter, calendarTimesRow);

                        // Increment the counters for time and columns
                        timeSlotCol += 1;
                        timeSlotCounter = timeSlotCounter + timeslotData.TimeslotLength;
                    }

                    // Draw the calendar rows for each selected calendar
                    Excel.Range calendarStartCell = names.Item("StartCalendar").RefersToRange;
                    int calendarRow = calendarStartCell.Row;
                    int calendarCol = calendarStartCell.Column;
                    // Clears the placeholder in the StartCalendar cell before the calendar names
                    // are written.
                    calendarStartCell.Value = null;

                    // draw the grid
                    IList<ICalendarSource> calendarSourcesSelected = calendars.SelectedCalendars;

                    // This row object is taken once, before any copying, and is used as the
                    // template row for every calendar band.
                    Excel.Range currentDayRow = workSheet.Rows[calendarRow];
                    for (int calendarCounter = 0; calendarCounter < calendarSourcesSelected.Count; calendarCounter++)
                    {
                        ICalendarSource calendarSource = calendarSourcesSelected[calendarCounter];
                        Excel.Range calendarRowCalendarNameCell;
                        // For the first calendar the template row already holds the band's top
                        // row, so only the rows below it are filled. With 6 rows per calendar,
                        // rows +1 to +5 get a copy of the template row.
                        if (calendarCounter == 0 && rowsPerCalendar > 1)
                        {
                            Excel.Range CalendarHeaderTopInsertArea = workSheet.Rows[calendarRow + 1];
                            Excel.Range CalendarHeaderBottomInsertArea = workSheet.Rows[calendarRow + (rowsPerCalendar - 1)];
                            Excel.Range CalendarHeaderInsertArea = workSheet.Range[CalendarHeaderTopInsertArea, CalendarHeaderBottomInsertArea];

                            currentDayRow.EntireRow.Copy(CalendarHeaderInsertArea);
                        }
                        else if (calendarCounter > 0)
                        {

                            // Each later calendar gets a full band of rowsPerCalendar copied rows
                            // starting at its own top row, and this pastes over the existing rows
                            // without inserting new ones.
                            Excel.Range calendarRowTopInsertArea = workSheet.Rows[calendarRow];
                            Excel.Range calendarRowBottomInsertArea = workSheet.Rows[calendarRow + (rowsPerCalendar - 1)];
                            Excel.Range CalendarHeaderInsertArea = workSheet.Range[calendarRowTopInsertArea, calendarRowBottomInsertArea];
                            currentDayRow.EntireRow.Copy(CalendarHeaderInsertArea);
                        }

                        if (rowsPerCalendar > 1)
                        {
                            // The calendar name cell is merged down the whole band, so a 6-row
                            // band shows one name cell six rows tall.
                            calendarRowCalendarNameCell = workSheet.Range[workSheet.Cells[calendarRow, calendarCol], workSheet.Cells[calendarRow + (rowsPerCalendar - 1), calendarCol]];

                            calendarRowCalendarNameCell.Merge(System.Reflection.Missing.Value);
                        }
                        else
                        {
                            calendarRowCalendarNameCell = workSheet.Cells[calendarRow, calendarCol];
                        }

                        // Write the calendar name
                        calendarRowCalendarNameCell.Value = calendarSource.CalendarName;
                        FormatCell(calendarRowCalendarNameCell, calendarSource.ItemAppearance);

                        // Moves down by one band; the item pass below recomputes each band's top
                        // row the same way, starting from the StartCalendar row.
                        calendarRow += rowsPerCalendar;
                    }

                    //Reselect Start Row using name reference
                    calendarRow = calendarStartCell.Row;
                    // Write the items in the rows.
                    foreach (ICalendarSource calendarSource in calendarSourcesSelected)
                    {
                        // Items are placed only within this day's first-to-last timeslot window,
                        // which ends one second before LastTimeslot.
                        DateTime startCardSource = currentDate.Date + timeslotData.FirstTimeslot;
                        DateTime endCardSource = (currentDate.Date + timeslotData.LastTimeslot).AddSeconds(-1);

                        CalendarRow calendarRowInformation = new CalendarRow();
                        // CalendarRow returns item positions as row and column offsets within this
                        // calendar's band, built from the slot length and the row count.
                        calendarRowInformation.Initialize(calendars, calendarSource, startCardSource, endCardSource, timeslotData.TimeslotLength, rowsPerCalendar, fillSpace);

                        List<TimeSlotItem> timeslotItems = calendarRowInformation.TimeslotItems;

                        // Convert from relative row/col to actual locations in the page so we can
                        // deal with merging multiple cells for an item that spans 2 or more slots.
                        List<TimeslotItemInfo> targetRanges = new List<TimeslotItemInfo>();

                        foreach (TimeSlotItem tsItem in timeslotItems)
                        {
                            TimeslotItemInfo tsi = new TimeslotItemInfo();
                            tsi.Item = tsItem.Item;
                            // Offsets become sheet coordinates here. With the band at row 5,
                            // StartRow 2 and Height 1, the item covers row 7. With StartTime in
                            // column 3, StartColumn 4 and Width 2, it covers columns 7 to 8.
                            tsi.FirstRow = calendarRow + tsItem.StartRow;
                            tsi.LastRow = tsi.FirstRow + tsItem.Height - 1;
                            tsi.FirstCol = timeCell.Column + tsItem.StartColumn;
                            tsi.LastCol = tsi.FirstCol + tsItem.Width - 1;
                            targetRanges.Add(tsi);

                            // Every placed item is also collected for the legend that is inserted
                            // once per sheet after all calendars.
                            legendItems.Add(tsi.Item);
                        }

                        foreach (TimeslotItemInfo tsi in targetRanges)
                        {
                            // Create cell information for the item.
                            ScheduleItemCell itemCell = new ScheduleItemCell();

                            // Builds the item's text and appearance from the time format and the
                            // show start, end and location settings.
                            itemCell.Initialize(tsi.Item, _timeFormat, _showStartTime, _showEndTime, _showLocation, false, false, false, false);

                            Excel.Range range = workSheet.Range[workSheet.Cells[tsi.FirstRow, tsi.FirstCol], workSheet.Cells[tsi.LastRow, tsi.LastCol]];
                            // Unmerging first lets the range be merged again after a template row
                            // copy has left merged cells that partly overlap it.
                            range.UnMerge();
                            range.Merge(System.Reflection.Missing.Value);

                            ExcelUtils.ClearConditionalFormats(workSheet, range, itemCell);

                            range.Value = itemCell.Text;

                            FormatCell(range, itemCell.Appearance);
                            // An item that starts before the first timeslot gets a dashed left
                            // edge to show that it continues off the grid. Medium thickness is set
                            // directly, and other thicknesses are converted.
                            if (tsi.Item.StartDateTime < startCardSource)
                            {
                                range.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle = Excel.XlLineStyle.xlDash;
                                if (itemCell.Appearance.BorderThickness == BorderThicknessType.Medium)
                                    range.Borders[Excel.XlBordersIndex.xlEdgeLeft].Weight = Excel.XlBorderWeight.xlMedium;
                                else
                                    range.Borders[Excel.XlBordersIndex.xlEdgeLeft].Weight = ExcelUtils.ConvertToBorderWeight(itemCell.Appearance.BorderThickness);
                            }
                            // Adding back the one second gives the LastTimeslot boundary itself,
                            // so only items ending after that boundary get a dashed right edge.
                            if (tsi.Item.EndDateTime > endCardSource.AddSeconds(1))
                            {
                                range.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle = Excel.XlLineStyle.xlDash;
                                if (itemCell.Appearance.BorderThickness == BorderThicknessType.Medium)
                                    range.Borders[Excel.XlBordersIndex.xlEdgeRight].Weight = Excel.XlBorderWeight.xlMedium;
                                else
                                    range.Borders[Excel.XlBordersIndex.xlEdgeRight].Weight = ExcelUtils.ConvertToBorderWeight(itemCell.Appearance.BorderThickness);
                            }
                        }

                        calendarRow += rowsPerCalendar;
                    }

                    // Add the legend and the mini month calendar
                    ExcelUtils.InsertLegend(names, workbook, legendItems);
                    // The legend and the mini month are found through this sheet's names and use
                    // only this day's items and date.
                    ExcelUtils.InsertMiniMonthCalendar(names, workbook, currentDate);

                    status.EndOperation();

                    // increment day by one
                    currentDate = currentDate.AddDays(1);
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Applies font, colours, alignment, border and text fitting to a cell or merged range,
        /// using the appearance together with the font and text fields set in Generate.
        /// </summary>
        private void FormatCell(Excel.Range cell, IAppearance appearance)
        {
            // A font size override from the options wins over the appearance. Without one, an
            // appearance size of 1 or less leaves the cell's existing size unchanged.
            if (_overrideFontSize != null)
                cell.Font.Size = _overrideFontSize.Value;
            else if (appearance.FontSize > 1)
                cell.Font.Size = appearance.FontSize;
            if (!string.IsNullOrEmpty(appearance.FontName))
                cell.Font.Name = appearance.FontName;
            cell.Font.Bold = appearance.IsBold;
            cell.Font.Italic = appearance.IsItalic;
            cell.Font.Underline = appearance.IsUnderline;
            cell.Font.Color = System.Drawing.ColorTranslator.ToOle(appearance.ForeColor);
            cell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;

            // Alignment values other than these three leave the cell's current horizontal
            // alignment as it is.
            switch (appearance.HorizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                    break;
                case HorizontalAlignment.Left:
                    cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                    break;
                case HorizontalAlignment.Right:
                    cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                    break;
            }

            cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(appearance.BackgroundColor);
            UpdateBorder(cell, appearance);

            // Wrap text takes priority over shrink to fit; when neither is chosen, both are turned
            // off.
            if (_wrapText)
            {
                cell.WrapText = true;
                cell.ShrinkToFit = false;
            }
            else if (_shrinkText)
            {
                cell.WrapText = false;
                cell.ShrinkToFit = true;
            }
            else          
            {
                cell.WrapText = false;
                cell.ShrinkToFit = false;
            }
        }
        /// <summary>
        /// Sets a continuous border of the appearance's colour and thickness on all edges of the
        /// range.
        /// </summary>
        private void UpdateBorder(Excel.Range cell, IAppearance appearance)
        {
            // A border colour with zero alpha is treated as no border, and the cell's borders are
            // left untouched.
            if (appearance.BorderColor.A != 0)
            {
                try
                {
                    var color = System.Drawing.ColorTranslator.ToOle(appearance.BorderColor);
                    // Borders are rewritten only when the colour or line style differs from the
                    // current one. The weight is not compared, so a weight change alone is not
                    // applied.
                    if (cell.Borders.Color != color || 
                        cell.Borders.LineStyle.ToString() != Excel.XlLineStyle.xlContinuous.ToString())
                    {
                        cell.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                        cell.Borders.Color = color;
                        cell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(appearance.BorderThickness);
                    }
                }
                catch
                {
                    // For some reason the setting of border style/color/weight
                    // will randomly fail. Doesn't seem to be a pattern.
                }
            }
        }
    }
}
