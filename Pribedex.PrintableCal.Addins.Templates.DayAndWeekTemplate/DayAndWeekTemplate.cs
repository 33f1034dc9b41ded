/*
 * Builds an Excel workbook with one sheet per requested day. Each sheet shows that day's timed
 * items in a time-slot grid, the day's all-day items above the grid, and the Monday-to-Sunday week
 * around the day in a separate grid. The constructor declares the user options and the named-cell
 * checks the template sheet must pass. Generate copies the option values into fields, loads
 * calendar data for the whole weeks involved, and copies the first sheet once per day before
 * deleting it. It then fills each copy through PopulateDay and PopulateWeek; a cell on a hidden
 * scratch sheet is used to measure wrapped text height, and row-to-columns dictionaries track
 * which cells already hold an item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Linq;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Validation;
using Excel = Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.Templates.DayAndWeekTemplate
{
	/// <summary>
	/// Exported through MEF as an ITemplate; the metadata style text is the same literal that STYLE
	/// passes to the base constructor.
	/// </summary>
	[Export(typeof(ITemplate))]
	[ExportMetadata("Style", "Day - 1 Day/Page With Week Grid")]
    public class DayAndWeekTemplate : TemplateBase
    {
        /// <summary>
        /// Registers the options, the Word export settings and the validation rules; none of this
        /// touches a workbook, which only happens in Generate.
        /// </summary>
        public DayAndWeekTemplate() : base(STYLE)
        {
            DateTime startDate = DateTime.Today;
            // DateTime.Today carries a midnight time, so the generated timeslot list starts at
            // 00:00 of the current day.
            DateTime firstDate = DateTime.Today;
            TimeSpan timeslotLength = new TimeSpan(1, 0, 0);
            TimeSpan timespan = new TimeSpan();
            List<object> timeslots = new List<object>();
            // Fallback defaults, replaced in the loop by the same times formatted for the current
            // culture so that the default value always matches an entry in the list.
            string defaultFirstTimeslot = "7:00 AM";
            string defaultLastTimeslot = "8:00 PM";
            // The loop runs while TotalHours <= 24, so one-hour steps give 25 entries: 00:00
            // through 23:00 plus the next day's midnight, whose "t" text matches the first entry.
            while (timespan.TotalHours <= 24)
            {
                DateTime date = firstDate + timespan;
                timeslots.Add(date.ToString("t"));
                // Hours 7 and 20 each occur once in the loop, so each default is set exactly once.
                if (date.Hour == 7)
                {
                    defaultFirstTimeslot = date.ToString("t");
                }
                else if (date.Hour == 20)
                {
                    defaultLastTimeslot = date.ToString("t");
                }
                timespan = timespan + timeslotLength;
            }

            TemplateOptions.Add(new TemplateOptionDate(OPTION_START_DATE, startDate, false, "", null));
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_NUMBER_OF_DAYS, 1, 1, 180, true, "", null));
            // The first and last timeslot combos share the same label list; PopulateDay parses the
            // chosen strings back into times.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_FIRST_TIMESLOT, defaultFirstTimeslot, timeslots.ToArray(), true, "", null));
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_LAST_TIMESLOT, defaultLastTimeslot, timeslots.ToArray(), true, "", null));
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_TEXT_BEHAVIOR, OPTION_TEXT_BEHAVIOR_WRAP_TEXT, new object[] { OPTION_TEXT_BEHAVIOR_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_SHRINK_TEXT }, true, "", null));
            // "Use default" is the only non-numeric entry; Generate turns it into a null font-size
            // override because Int32.TryParse fails on it.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_ITEM_FONT_SIZE, OPTION_ITEM_FONT_SIZE_DEFAULT, new object[] { OPTION_ITEM_FONT_SIZE_DEFAULT, 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30 }, true, "", null));
            TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT, TimeFormat.Hour12, true, OPTION_SHOW_START_TIME, true));
            // Several options pass another option's key and a boolean as their last two arguments,
            // linking them to that option (mostly "Show start time").
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA, true, true, "", null));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_START_TIME, true, true, "", null));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_END_TIME, false, true, OPTION_SHOW_START_TIME, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TIME_ON_SEPARATE_LINE, true, true, OPTION_SHOW_START_TIME, false));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION, true, true, "", null));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION_ON_SEPARATE_LINE, true, true, OPTION_SHOW_LOCATION, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_DESCRIPTION, true, true, "", null));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION, false, true, OPTION_SHOW_DESCRIPTION, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TIMES, false, true, OPTION_SHOW_START_TIME, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TITLE, false, true, "", null));

            // Word export settings; they are assigned again near the end of the constructor, and
            // the later values are the ones left in place.
            WordOptions.IsOrientationPortrait = false;
            WordOptions.AutoFitToPageWidth = false;
            WordOptions.CellPaddingTopPts = 0;
            WordOptions.CellPaddingBottomPts = 0;
            WordOptions.CellPaddingLeftPts = 2;
            WordOptions.CellPaddingRightPts = 2;

            // Each pair of named cells is checked for presence and then for relative position,
            // since PopulateDay computes row and column counts by subtracting these cells'
            // positions.
            ValidationRules.Add(new NamedCellValidation("FirstAllDayRow", "This name is used to determine where the all-day area begins. The name should reference the top-left cell in the area where all-day items are to be listed.", ValidationResultType.Error));
            ValidationRules.Add(new NamedCellValidation("LastAllDayRow", "This name is used to determine where the all-day area ends. The name should reference the top-left cell in the area where all-day items are to be listed.", ValidationResultType.Error));
            ValidationRules.Add(new CellPositionValidation("LastAllDayRow", Direction.Above, new string[] { "FirstAllDayRow" }, "The last all-day row must be below the first all-day row.", ValidationResultType.Error));

            ValidationRules.Add(new NamedCellValidation("Date", "This name is used to determine where the date title is to be placed.", ValidationResultType.Error));

            ValidationRules.Add(new NamedCellValidation("FirstTimeSlot", "This name is used to determine where the time slots begin. The name should reference the cell where the first time slot label is to be placed, such as 7:00 AM.", ValidationResultType.Error));
            ValidationRules.Add(new NamedCellValidation("LastTimeSlot", "This name is used to determine where the time slots end. The name should reference the cell where the last time slot label is to be placed, such as 8:00 PM.", ValidationResultType.Error));
            ValidationRules.Add(new CellPositionValidation("LastTimeSlot", Direction.Above, new string[] { "FirstTimeSlot" }, "The last time slot row must be below the first time slot row.", ValidationResultType.Error));

            ValidationRules.Add(new NamedCellValidation("FirstColumnInDay", "This name is used to determine where the first column in the day area is located.", ValidationResultType.Error));
            ValidationRules.Add(new NamedCellValidation("LastColumnInDay", "This name is used to determine where the last column in the day area is located.", ValidationResultType.Error));
            ValidationRules.Add(new CellPositionValidation("LastColumnInDay", Direction.Left, new string[] { "FirstColumnInDay" }, "The last column in the day area should be to the right of the first column in the day area.", ValidationResultType.Error));

            // Seven DayName/DayNumber pairs, one per weekday column of the week grid, are required
            // by PopulateWeek. Same-row placement matters there because rows are counted below the
            // DayNumber cell while items are written below the DayName cell.
            for (int i = 1; i <= 7; i++)
            {
                ValidationRules.Add(new NamedCellValidation("DayName" + i.ToString(), "This name is used to determine where a day-of-week name should be placed.", ValidationResultType.Error));
                ValidationRules.Add(new NamedCellValidation("DayNumber" + i.ToString(), "This name is used to determine where a day number should be placed.", ValidationResultType.Error));
                ValidationRules.Add(new CellPositionValidation("DayName" + i.ToString(), Direction.SameRow, new string[] { "DayNumber" + i.ToString() }, "The day name and number cells must be on the same row for the template to properly generate.", ValidationResultType.Error));
            }

            // A warning rather than an error, because only the first sheet is used as the
            // template.
            ValidationRules.Add(new WorksheetCountValidation(1, "The entire template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.", ValidationResultType.Warning));

			// Overrides the earlier Word settings: portrait orientation with auto-fit to page
			// width.
			WordOptions.IsOrientationPortrait = true;
			WordOptions.AutoFitToPageWidth = true;
			WordOptions.CellPaddingTopPts = 0;
			WordOptions.CellPaddingBottomPts = 0;
			WordOptions.CellPaddingLeftPts = 2;
			WordOptions.CellPaddingRightPts = 2;
		}

        /// <summary>
        /// Image shown for this template, taken from the project resources.
        /// </summary>
        public override Image Icon
        {
            get { return Properties.Resources.day_and_week; }
        }

        /// <summary>
        /// Rendering settings. Generate overwrites every one of these fields from the template
        /// options before drawing anything, and the private helpers read them instead of taking
        /// parameters, so they reflect the most recent Generate call.
        /// </summary>
        private bool _blankLineAboveDescription = true;
        private bool _boldTimeText = false;
        private bool _boldTitleText = false;
        private bool _onlyUseBackgroundForAllDayItems = true;
        private int? _overrideFontSize = null;
        private bool _showDescription = true;
        private bool _showEndTime = false;
        private bool _showLocation = true;
        private bool _showLocationOnSeparateLine = true;
        private bool _showStartTime = true;
        private bool _showTimedMultidayItemsInAllDayArea = true;
        private bool _showTimeOnSeparateLine = true;
        private bool _shrinkText = false;
        /// <summary>
        /// No initializer; it is only meaningful after Generate has read the time format option.
        /// </summary>
        private TimeFormat _timeFormat;
        private bool _wrapText = true;

        #region Public Methods

        /// <summary>
        /// Generate reassigns the backing field from the "Show location on separate line" option,
        /// so a value set here before Generate does not survive into rendering.
        /// </summary>
        public bool ShowLocationOnSeparateLine
        {
            get { return _showLocationOnSeparateLine; }
            set { _showLocationOnSeparateLine = value; }
        }

        /// <summary>
        /// Runs in a fixed order: read options, load calendar data for whole weeks, copy the
        /// template sheet per day, add the hidden measuring sheet, delete the template, then render
        /// each day sheet in turn. Any exception is reported through FormError instead of
        /// propagating to the caller.
        /// </summary>
        public override void Generate(Excel.Workbook workbook, ICalendarCollection calendars, IStatus status)
        {
            try
            {
                // The option lookups use the same static key strings that were registered in the
                // constructor.
                DateTime selectedDate = (DateTime)GetTemplateOption(OPTION_START_DATE);
                int numberOfDays = Convert.ToInt32(GetTemplateOption(OPTION_NUMBER_OF_DAYS));

                _timeFormat = (TimeFormat)GetTemplateOption(OPTION_TIME_FORMAT);
                _showTimedMultidayItemsInAllDayArea = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA));
                _showStartTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_START_TIME));
                _showEndTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_END_TIME));
                _showTimeOnSeparateLine = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TIME_ON_SEPARATE_LINE));
                _showLocation = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION));
                _showLocationOnSeparateLine = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION_ON_SEPARATE_LINE));
                _showDescription = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_DESCRIPTION));
                _blankLineAboveDescription = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION));
                _boldTimeText = Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TIMES));
                _boldTitleText = Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TITLE));
                _onlyUseBackgroundForAllDayItems = Convert.ToBoolean(GetTemplateOption(OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS));
                // Both flags compare against the display strings of the text behavior combo; when
                // neither matches ("Don't wrap text"), text is neither wrapped nor shrunk.
                _wrapText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_WRAP_TEXT;
                _shrinkText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_SHRINK_TEXT;

                int overrideFontSize;
                // A numeric choice such as 9 becomes the override for every item cell, while "Use
                // default" leaves it null so each item's own appearance decides the font size.
                if (Int32.TryParse(Convert.ToString(GetTemplateOption(OPTION_ITEM_FONT_SIZE)), out overrideFontSize))
                {
                    _overrideFontSize = overrideFontSize;
                }
                else
                {
                    _overrideFontSize = null;
                }

                DateTime targetDate = selectedDate;

                // The second argument rises through 50, 60 and then per-day steps; it is passed to
                // IStatus as the operation's progress value.
                status.StartOperation("Retrieving data from calendar sources...", 50);

                // Initialize the calendar data for the weeks containing the days generated.
                DateTime searchStart = selectedDate;
                // Steps back one day at a time until Monday; a Monday start date is left
                // unchanged, so weeks always run Monday to Sunday.
                for (; searchStart.DayOfWeek != DayOfWeek.Monday; searchStart = searchStart.AddDays(-1))
                {
                }
                // Covers Monday 00:00:00 of the first day's week through Sunday 23:59:59 of the
                // last day's week, since each day's sheet shows its whole week.
                DateTime searchEnd = searchStart.AddDays(7 * (((selectedDate - searchStart).Days + numberOfDays - 1) / 7 + 1)).AddSeconds(-1);
                // Example: a Wednesday start with 1 day gives (2 + 1 - 1) / 7 + 1 = 1 week, Monday
                // through Sunday 23:59:59; a Wednesday start with 7 days ends on the next Tuesday,
                // so (2 + 6) / 7 + 1 = 2 whole weeks are loaded.
                calendars.Initialize(searchStart, searchEnd, status);
                status.EndOperation();

                status.StartOperation("Preparing output...", 60);

                // Copy the template sheet for each day and name the copies after the dates they represent. First sheet is the template.
                string sheetNameFormat = "MMM d";
                // Sheets are indexed from 1 in Excel interop, so this is the first sheet, which
                // serves as the template.
                Excel.Worksheet templateWorksheet = workbook.Sheets[1];
                // Later rendering looks names up through each copy's own ws.Names, so the
                // template's workbook names are rescoped to the sheet before any copying.
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, templateWorksheet);

                Excel.Worksheet currentWs = templateWorksheet;
                Excel.Worksheet firstWorksheet = null;
                // Each copy is placed after the previous one, so after the loop the template sits
                // at index 1 and the days at indices 2 through numberOfDays + 1, in date order.
                for (int i = 1; i <= numberOfDays; i++)
                {
                    // Worksheet.Copy(Before, After) with Before omitted places the copy after
                    // currentWs.
                    templateWorksheet.Copy(Type.Missing, currentWs);
                    // Because copies are appended in order, index i + 1 is always the sheet just
                    // created.
                    Excel.Worksheet copiedWorksheet = workbook.Sheets[i + 1];
                    ExcelUtils.SetWorkSheetName(workbook, copiedWorksheet, targetDate.ToString(sheetNameFormat));
                    targetDate = targetDate.AddDays(1);
                    currentWs = copiedWorksheet;
                }

                // Insert hidden sheet to be used for measuring text length for wrapping multiday items.
                Excel.Worksheet tempWs = workbook.Sheets.Add(Type.Missing, workbook.Sheets[workbook.Sheets.Count]);
                // Placed after the last sheet, so deleting the template shifts the day sheets to
                // indices 1..numberOfDays without this sheet getting in between.
                tempWs.Visible = Excel.XlSheetVisibility.xlSheetHidden;
                // Scratch cell on the hidden sheet: the wrap helpers write item text here, autofit
                // its row and compare heights to decide how many rows an item needs.
                Excel.Range testCell = tempWs.Cells[1, 1];

                if(_wrapText)
                {
                    // Runs only in wrap mode and before the template is deleted, because it is
                    // given the template worksheet.
                    ExcelUtils.UpdateNormalStyle(workbook, templateWorksheet, _overrideFontSize, calendars);
                }
                // After this deletion the day sheets occupy indices 1 through numberOfDays, which
                // the rendering loop below relies on.
                templateWorksheet.Delete();

                status.EndOperation();

                // Spreads 40 progress points across the days; for example, 8 days advance the
                // progress by 5 per day.
                double increment = 40d / numberOfDays;

                // Render the calendar appointments onto each day worksheet.
                targetDate = selectedDate;
                // Shared across all days and never cleared, so the legend inserted on each sheet
                // covers the items of that day and of every earlier day.
                List<IScheduleItem> allItems = new List<IScheduleItem>();
                for (int i = 1; i <= numberOfDays; i++)
                {
                    Excel.Worksheet ws = workbook.Sheets[i];
                    // PercentComplete plus the per-day increment gives the progress target for
                    // this day.
                    status.StartOperation(String.Format("Processing {0}...", targetDate.ToShortDateString()), status.PercentComplete + increment);
                    if (firstWorksheet == null)
                    {
                        firstWorksheet = ws;
                    }

                    // PopulateDay must run before PopulateWeek only in the sense that both add to
                    // allItems; each one writes to separate named areas of the same sheet.
                    PopulateDay(calendars, allItems, targetDate, ws, testCell);
                    PopulateWeek(calendars, allItems, targetDate, ws, testCell);

                    // Legend and mini month use the sheet's own names to find their target areas.
                    ExcelUtils.InsertLegend(ws.Names, workbook, allItems);
                    ExcelUtils.InsertMiniMonthCalendar(ws.Names, workbook, targetDate);
                    status.EndOperation();

                    targetDate = targetDate.AddDays(1);
                }

                // The measuring sheet is removed once every day has been rendered, since the
                // helpers no longer need testCell.
                tempWs.Delete();

                // firstWorksheet stays null only when numberOfDays is zero or less, in which case
                // the render loop never runs.
                if (firstWorksheet != null)
                {
                    firstWorksheet.Activate();
                }
			}
			catch (Exception ex)
			{
				// Errors are shown to the user and swallowed; sheets already created remain in the
				// workbook.
				FormError.ShowError(ex);
			}
        }

        #endregion

        /// <summary>
        /// These strings are both the option keys passed to the constructors and the lookup keys
        /// for GetTemplateOption, so a key must match exactly in both places.
        /// </summary>
        private static string OPTION_START_DATE = "Start date:";
        private static string OPTION_NUMBER_OF_DAYS = "Number of days:";
        private static string OPTION_FIRST_TIMESLOT = "First timeslot:";
        private static string OPTION_LAST_TIMESLOT = "Last timeslot:";
        private static string OPTION_TIME_FORMAT = "Time format:";
        private static string OPTION_TEXT_BEHAVIOR = "Text behavior:";
        /// <summary>
        /// Generate compares the selected text behavior against these values with string equality.
        /// </summary>
        private static string OPTION_TEXT_BEHAVIOR_WRAP_TEXT = "Wrap text";
        private static string OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT = "Don't wrap text";
        private static string OPTION_TEXT_BEHAVIOR_SHRINK_TEXT = "Shrink text to fit";
        private static string OPTION_ITEM_FONT_SIZE = "Item font size:";
        private static string OPTION_ITEM_FONT_SIZE_DEFAULT = "Use default";
        private static string OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA = "Show timed multiday items in all-day area";
        private static string OPTION_SHOW_START_TIME = "Show start time";
        private static string OPTION_SHOW_END_TIME = "Show end time";
        private static string OPTION_SHOW_TIME_ON_SEPARATE_LINE = "Show time on separate line";
        private static string OPTION_SHOW_LOCATION = "Show location";
        private static string OPTION_SHOW_LOCATION_ON_SEPARATE_LINE = "Show location on separate line";
        private static string OPTION_SHOW_DESCRIPTION = "Show description";
        private static string OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION = "Show blank line above description";
        private static string OPTION_USE_BOLD_TIMES = "Use bold text for item times";
        private static string OPTION_USE_BOLD_TITLE = "Use bold text for item titles";
        private static string OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS = "Only use background color for all-day items";

        /// <summary>
        /// Passed to the base constructor and identical to the export metadata style.
        /// </summary>
        private static string STYLE = "Day - 1 Day/Page With Week Grid";

        /// <summary>
        /// Applies the item's border colour and thickness to a cell or merged range. A fully
        /// transparent border colour (alpha 0) leaves the existing border alone.
        /// </summary>
        private static void UpdateBorder(ScheduleItemCell calendarCell, Excel.Range cell)
        {
            if (calendarCell.Appearance.BorderColor.A != 0)
            {
                try
                {
                    int borderColor = ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
                    // Borders are rewritten only when the colour or line style differs from the
                    // target; any interop failure while reading or setting borders is ignored so
                    // rendering continues.
                    if (cell.Borders.Color != borderColor || cell.Borders.LineStyle.ToString() != Excel.XlLineStyle.xlContinuous.ToString())
                    {
                        cell.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                        cell.Borders.Color = borderColor;
                        cell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(calendarCell.Appearance.BorderThickness);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the first free cell in the date name's column below the date row, or null when
        /// offsets up to maxRows - 1 are all taken. The caller passes maxRowsPerDay + 1, so offsets
        /// 1 through maxRowsPerDay are probed. For example, with 3 all-day rows, offsets 1, 2 and 3
        /// are tried.
        /// </summary>
        private Excel.Range FindAvailableAllDayCell(Excel.Worksheet ws, Excel.Names names, Excel.Name dateName, Dictionary<DateTime, int> dateToKnownOffsetMap, Dictionary<int, List<int>> populatedCells, DateTime date, int maxRows)
        {
            Excel.Range availableCell = null;
            Excel.Range refersToRange = dateName.RefersToRange;

            // Offset 1 is the row directly under the date cell; a date seen before resumes from
            // the offset remembered on the previous call.
            int offset = 1;
            if (dateToKnownOffsetMap.ContainsKey(date))
            {
                offset = dateToKnownOffsetMap[date];
            }
            int row = refersToRange.Row;
            int column = refersToRange.Column;

            // Loops until a free cell is found or the offset limit is reached.
            while (availableCell == null && offset < maxRows)
            {
                row = refersToRange.Row + offset;
                // A row counts as free when populatedCells has no entry for it, or when its entry
                // lacks this column.
                if (!populatedCells.ContainsKey(row) || !populatedCells[row].Contains(column))
                {
                    availableCell = ws.Cells[row, column];
                }
                // The stored offset is one past the row just probed, even when that row was free,
                // so the next item for the same date starts its search below the cell returned
                // now.
                offset++;
                if (!dateToKnownOffsetMap.ContainsKey(date))
                {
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
        /// Places each all-day item in a free row of the all-day area under the date cell, merging
        /// it across the day's columns, and optionally grows it downward to fit wrapped text. Items
        /// that find no free row are collected per date and written afterwards into the row just
        /// below the area, either as the item itself or as a "+N more" summary.
        /// </summary>
        private void PopulateAllDayArea(Excel.Worksheet ws, Excel.Range testCell, DateTime firstVisibleDate, Excel.Name dateName, List<IScheduleItem> items, int maxRowsPerDay, int maxColumnsPerDay)
        {
            // Row number to the list of columns already occupied on that row;
            // FindAvailableAllDayCell and WrapAllDayCellText both read and extend it so items
            // never overlap.
            Dictionary<int, List<int>> populatedCells = new Dictionary<int, List<int>>();
            // Overflow items per start date, written out after all items have been placed.
            Dictionary<System.DateTime, MoreItemInfo> moreItems = new Dictionary<System.DateTime, MoreItemInfo>();
            // Start offset per date for FindAvailableAllDayCell, so each search resumes below the
            // last row probed.
            Dictionary<DateTime, int> dateToKnownOffsetMap = new Dictionary<DateTime, int>();
            Excel.Names names = ws.Names;
            bool isLastItem;

            DateTime date;

            foreach (IScheduleItem item in items)
            {
                try
                {
                    ScheduleItemCell calendarCell = new ScheduleItemCell();
                    calendarCell.Initialize(item, _timeFormat, _showStartTime, _showEndTime, _showLocation, false, _showDescription, _showTimeOnSeparateLine, _showLocationOnSeparateLine, false, _boldTitleText);
                    // Items are keyed by their start date, so a multi-day item that began on an
                    // earlier day uses a different date key from items starting today.
                    date = item.StartDateTime.Date;

                    // Get the first available cell for the date in the all-day area.
                    Excel.Range availableCell = null;
                    // Holds the merged span once a free row is found; stays null on the overflow
                    // path.
                    Excel.Range availableMergedCell = null;
                    int firstCol = -1;
                    int lastColInDay = -1;
                    int lastCol = -1;
                    if (lastCol == -1)
                    {
                        // Start off by searching for empty cells starting at the exact column where the day name is listed.
                        availableCell = FindAvailableAllDayCell(ws, names, dateName, dateToKnownOffsetMap, populatedCells, date, maxRowsPerDay + 1);

                        // If no empty cells on the date name column are available, simply add to the bottom cell of the date name column.
                        if (availableCell == null)
                        {
                            // Overflow row: dateName row + maxRowsPerDay + 1, the row right below
                            // the probed area. For example, with the date on row 4 and 5 rows, it
                            // is row 10.
                            availableCell = ws.Cells[dateName.RefersToRange.Row + maxRowsPerDay + 1, dateName.RefersToRange.Column];
                            // The first overflow item for a date blanks the cell and creates the
                            // collection; later ones are only appended.
                            if (!moreItems.ContainsKey(date))
                            {
                                availableCell.Value = "";
                                moreItems.Add(date, new MoreItemInfo(availableCell, calendarCell));
                            }
                            else
                            {
                                moreItems[date].Items.Add(calendarCell);
                            }
                            // Marks the overflow cell as used so wrapped items above it stop
                            // before this row.
                            if (!populatedCells.ContainsKey(availableCell.Row))
                            {
                                populatedCells.Add(availableCell.Row, new List<int>());
                            }
                            populatedCells[availableCell.Row].Add(availableCell.Column);
                            date = date.AddDays(1);
                            // Overflow items are neither populated nor wrapped here; that happens
                            // after the loop.
                            continue;
                        }

                        // We found an available cell at the exact column where the date name is listed, so we setup our widths from that point over.
                        lastColInDay = availableCell.Column;
                        // The span starts at the date name's column and covers maxColumnsPerDay
                        // columns; with 3 columns starting at column 5, it is columns 5 to 7.
                        firstCol = lastColInDay;
                        lastCol = firstCol + maxColumnsPerDay - 1;
                        // All columns of the span are marked on this row so no later item lands in
                        // any of them.
                        if (!populatedCells.ContainsKey(availableCell.Row))
                        {
                            populatedCells.Add(availableCell.Row, new List<int>());
                        }
                        for (int c = firstCol; c <= lastCol; c++)
                        {
                            populatedCells[availableCell.Row].Add(c);
                        }
                        // UnMerge before Merge clears any merge left in the template at that spot
                        // before the new span is merged.
                        availableMergedCell = ws.Range[availableCell, ws.Cells[availableCell.Row, lastCol]];
                        availableMergedCell.UnMerge();
                        availableMergedCell.Merge();
                    }

                    if (availableCell == null)
                    {
                        break;
                    }

                    // The merged span is filled when one exists; otherwise the single cell is
                    // filled.
                    PopulateAllDayCell(calendarCell, availableMergedCell ?? availableCell);

                    if (_wrapText)
                    {
                        // WrapAllDayCellText lets only the last item extend into the final all-day
                        // row; earlier items keep one row free below them.
                        isLastItem = item == items.Last();
                        availableCell = WrapAllDayCellText(ws, testCell, populatedCells, calendarCell, availableCell, dateName, maxColumnsPerDay, maxRowsPerDay, firstCol, lastCol, isLastItem);
                    }

                    date = date.AddDays(1);
                }
                catch (Exception ex)
                {
					throw ex;
                }
            }

            // Runs after all normal placements so the overflow count per date is final.
            foreach (MoreItemInfo moreItem in moreItems.Values)
            {
                Excel.Range cell = moreItem.Cell;
                int numberOfMoreItems = moreItem.Items.Count;

                // A single overflow item is shown as itself instead of a "+1 more" summary.
                if (numberOfMoreItems == 1)
                {
                    PopulateAllDayCell(moreItem.Items[0], cell);
                    cell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
                }
                else
                {
                    // The comment lists every overflow item's text, one per line, with <b> tags
                    // removed; items with empty text are skipped.
                    string tooltip = "";
                    Excel.Comment comment;
                    foreach (ScheduleItemCell item in moreItem.Items)
                    {
                        if (!String.IsNullOrEmpty(item.Text))
                        {
                            tooltip += item.Text.Replace("<b>", "").Replace("</b>", "") + "\n";
                        }
                    }
                    tooltip = tooltip.Trim();
                    // For example, three overflow items show "+3 more".
                    cell.Value = "+" + numberOfMoreItems.ToString() + " more";
                    cell.ClearComments();
                    // ClearComments runs first so the cell holds only one comment.
                    comment = cell.AddComment(tooltip);
                    comment.Shape.TextFrame.AutoSize = true;
                    // Limit width of tooltip while maintaining approximate height.
                    if (comment.Shape.Width > 400)
                    {
                        // The box keeps roughly the same area when narrowed; for example, 600 × 30
                        // becomes 400 × 45.
                        float surface = comment.Shape.Width * comment.Shape.Height;
                        comment.Shape.Width = 400;
                        comment.Shape.Height = surface / 400;
                    }

                    // Marks the summary cell as occupied in the shared dictionary.
                    if (!populatedCells.ContainsKey(cell.Row))
                    {
                        populatedCells.Add(cell.Row, new List<int>());
                    }
                    populatedCells[cell.Row].Add(cell.Column);
                }
            }
        }

        /// <summary>
        /// Writes an all-day item's text into a cell or merged range and applies the item's font,
        /// colours, alignment, border, tooltip and the selected text behavior.
        /// </summary>
        private void PopulateAllDayCell(ScheduleItemCell calendarCell, Excel.Range cell)
        {
            cell.Value = calendarCell.Text;

            // The user's font size override wins; otherwise the item's size is used only when it
            // is above 1, and otherwise the cell keeps the template's size.
            if (_overrideFontSize != null)
            {
                cell.Font.Size = _overrideFontSize.Value;
            }
            else if (calendarCell.Appearance.FontSize > 1)
            {
                cell.Font.Size = calendarCell.Appearance.FontSize;
            }
            // An empty font name keeps the template font.
            if (!String.IsNullOrEmpty(calendarCell.Appearance.FontName))
            {
                cell.Font.Name = calendarCell.Appearance.FontName;
            }
            // The bold, italic and underline flags are set before FormatCellText runs on the cell.
            cell.Font.Bold = calendarCell.Appearance.IsBold;
            cell.Font.Italic = calendarCell.Appearance.IsItalic;
            cell.Font.Underline = calendarCell.Appearance.IsUnderline;
            ExcelUtils.FormatCellText(cell);
            cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
            // Alignment values other than these three leave the template's alignment in place.
            switch (calendarCell.Appearance.HorizontalAlignment)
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
            // The background is always set from the appearance, unlike PopulateWeekCell, which can
            // make it transparent.
            cell.Interior.Color = ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);

            UpdateBorder(calendarCell, cell);

            // A tooltip is added only when it holds something beyond the cell text.
            if (!String.IsNullOrEmpty(calendarCell.Tooltip) && calendarCell.Text != calendarCell.Tooltip)
            {
                // The comment goes on the top-left single cell, which also works when the target
                // is a merged range.
                Excel.Range tooltipCell = cell.Worksheet.Cells[cell.Row, cell.Column];
                tooltipCell.ClearComments();
                Excel.Comment comment = tooltipCell.AddComment(calendarCell.Tooltip);
                comment.Shape.TextFrame.AutoSize = true;
                // Limit width of tooltip while maintaining approximate height.
                if (comment.Shape.Width > 400)
                {
                    float surface = comment.Shape.Width * comment.Shape.Height;
                    comment.Shape.Width = 400;
                    comment.Shape.Height = surface / 400;
                }
            }
            // The three text modes are exclusive and wrapping takes precedence; "Don't wrap text"
            // turns both wrapping and shrinking off.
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
        /// Fills the day part of one sheet. It writes the date, lays out timeslot labels from the
        /// chosen first and last timeslot, places timed items as merged blocks via DayColumn, and
        /// passes the day's all-day items to PopulateAllDayArea. Every item drawn is also added to
        /// allItems for the legend.
        /// </summary>
        private void PopulateDay(ICalendarCollection calendars, List<IScheduleItem> allItems, DateTime currentDate, Excel.Worksheet ws, Excel.Range testCell)
        {
            // Maps each labelled timeslot to its sheet row.
            Dictionary<TimeSpan, int> shadingMap = new Dictionary<TimeSpan, int>();

            // Set the date.
            Excel.Names names = ws.Names;
            string dateName = "Date";
            // The Date name's cell receives the DateTime value; its display format comes from the
            // template.
            names.Item(dateName).RefersToRange.Value = currentDate;
            Excel.Name resolvedDateName = names.Item(dateName);

            // Get names.
            Excel.Name resolvedFirstAllDayRow = names.Item("FirstAllDayRow");
            Excel.Name resolvedLastAllDayRow = names.Item("LastAllDayRow");
            Excel.Name resolvedFirstColumnInDay = names.Item("FirstColumnInDay");
            Excel.Name resolvedLastColumnInDay = names.Item("LastColumnInDay");

            // Get spans.
            int daySpan = resolvedLastColumnInDay.RefersToRange.Column - resolvedFirstColumnInDay.RefersToRange.Column + 1;
            // The label rows run from FirstTimeSlot to LastTimeSlot inclusive, in the
            // FirstTimeSlot column.
            Excel.Range resolvedFirstTimeSlot = names.Item("FirstTimeSlot").RefersToRange;
            Excel.Range resolvedLastTimeSlot = names.Item("LastTimeSlot").RefersToRange;

            // Determine timeslot length.
            TimeslotOptionData timeslotOptionData = new TimeslotOptionData();
            // 7:00 and 20:00 are the starting values handed to StringToTimeOfDay by reference.
            TimeSpan firstTimeslot = new TimeSpan(7, 0, 0);
            TimeSpan lastTimeslot = new TimeSpan(20, 0, 0);
            CalendarUtils.StringToTimeOfDay(GetTemplateOption(OPTION_FIRST_TIMESLOT).ToString(), ref firstTimeslot, false);
            CalendarUtils.StringToTimeOfDay(GetTemplateOption(OPTION_LAST_TIMESLOT).ToString(), ref lastTimeslot, false);
            // A last timeslot of 12:00 AM means the end of this day, so it becomes 24:00 instead
            // of 0:00.
            if (lastTimeslot.TotalHours == 0)
            {
                // Midnight of current date, not midnight of next date.
                lastTimeslot = new TimeSpan(24, 0, 0);
            }
            // Reversed choices are swapped, so the range is always first to last.
            if (firstTimeslot > lastTimeslot)
            {
                TimeSpan temp = firstTimeslot;
                firstTimeslot = lastTimeslot;
                lastTimeslot = temp;
            }
            // Worked example: 7:00 to 20:00 gives 780 minutes.
            double minutes = (lastTimeslot - firstTimeslot).TotalMinutes;

            int numRows = resolvedLastTimeSlot.Row - resolvedFirstTimeSlot.Row + 1;
            // Minutes per label row are rounded up to 5, 10, 15, 20, 30 or 60. 780 minutes over 26
            // rows is exactly 30 and stays 30; over 40 rows it is 19.5 and becomes 20; over 14
            // rows it is about 55.7 and becomes 60. Exact values of 5, 10, 15, 20 or 30 are left
            // as they are.
            double rowLength = minutes / numRows;
            if (rowLength < 5)
            {
                rowLength = 5;
            }
            else if (rowLength > 5 && rowLength < 10)
            {
                rowLength = 10;
            }
            else if (rowLength > 10 && rowLength < 15)
            {
                rowLength = 15;
            }
            else if (rowLength > 15 && rowLength < 20)
            {
                rowLength = 20;
            }
            else if (rowLength > 20 && rowLength < 30)
            {
                rowLength = 30;
            }
            else if (rowLength > 30)
            {
                rowLength = 60;
            }
            // These three values drive the labels below and DayColumn's placement of items.
            timeslotOptionData.FirstTimeslot = firstTimeslot;
            timeslotOptionData.LastTimeslot = lastTimeslot;
            timeslotOptionData.TimeslotLength = new TimeSpan(0, Convert.ToInt32(rowLength), 0);

            // Generate timeslot labels in the first calendar column.
            TimeSpan currentTimeslot = timeslotOptionData.FirstTimeslot;
            // Every row from the first to the last label row is visited, so extra rows beyond the
            // time range are cleared instead of keeping template text.
            int row = resolvedFirstTimeSlot.Row;
            int col = resolvedFirstTimeSlot.Column;
            while (row <= resolvedLastTimeSlot.Row)
            {
                Excel.Range cell = ws.Cells[row, col];
                // Labels stop before LastTimeslot itself; with 7:00 to 20:00 in 30-minute steps,
                // the last label is 7:30 PM.
                if (currentTimeslot >= timeslotOptionData.LastTimeslot)
                {
                    cell.Value = null;
                }
                else
                {
                    // Text format keeps Excel from converting the label back into a time value.
                    if (cell.NumberFormat != "@")
                    {
                        cell.NumberFormat = "@";
                    }
                    // Placing these on the cell as DateTime objects causes sorting issues in Excel.
                    System.DateTime time = System.DateTime.Today + currentTimeslot;
                    // The label uses the current culture's short time pattern, the same format
                    // used for the option list.
                    cell.Value = time.ToString("t");

                    // Each timeslot is recorded once together with the row of its label.
                    if (!shadingMap.ContainsKey(currentTimeslot))
                    {
                        shadingMap.Add(currentTimeslot, row);
                    }
                }
                row++;
                currentTimeslot = currentTimeslot + timeslotOptionData.TimeslotLength;
            }

            // Populate all day area.
            int firstAllDayRow = ws.Names.Item("FirstAllDayRow").RefersToRange.Row;
            // Equals the LastAllDayRow row minus the FirstAllDayRow row; with rows 5 and 10 that
            // gives 5 rows for all-day items.
            int allDayRows = ws.Names.Item("LastAllDayRow").RefersToRange.Row - 1 - firstAllDayRow + 1;

            // Map the timeslots to rows if no timeslot labels were placed.
            if (shadingMap.Count == 0)
            {
                // Reached only when no label was written, which happens when first and last
                // timeslot are equal; the rows are then mapped from the first label row without
                // writing labels.
                row = resolvedFirstTimeSlot.Row;
                col = resolvedFirstTimeSlot.Column;

                currentTimeslot = timeslotOptionData.FirstTimeslot;
                while (currentTimeslot <= timeslotOptionData.LastTimeslot)
                {
                    shadingMap.Add(currentTimeslot, row);
                    row++;
                    currentTimeslot = currentTimeslot + timeslotOptionData.TimeslotLength;
                }
            }

            // Determine the position of each timed appointment within the day area.
            currentTimeslot = timeslotOptionData.FirstTimeslot;
            DateTime daySearchStart = currentDate.Date;
            // The search ends one second before the last timeslot; with a last timeslot of 20:00,
            // it ends at 19:59:59.
            DateTime daySearchEnd = daySearchStart.AddSeconds(-1) + timeslotOptionData.LastTimeslot;
            DayColumn dayColumn = new DayColumn();
            // The last flag is the inverse of the all-day-area option, so DayColumn receives true
            // when timed multi-day items are meant for the grid.
            dayColumn.Initialize(calendars, currentDate.Date + timeslotOptionData.FirstTimeslot, daySearchEnd, timeslotOptionData.TimeslotLength, daySpan, !_showTimedMultidayItemsInAllDayArea);
            List<TimeSlotItem> timeslotItems = dayColumn.TimeslotItems;

            List<TimeslotItemInfo> timeslotItemInfos = new List<TimeslotItemInfo>();

            // For each item in the position map, create a timeslot item in the worksheet containing the details about the appointment.
            foreach (TimeSlotItem timeslotItem in timeslotItems)
            {
                TimeslotItemInfo tii = new TimeslotItemInfo();
                tii.Item = timeslotItem.Item;
                // DayColumn reports rows and columns as offsets; for example, StartRow 2 and
                // Height 3 with the first label on row 10 give rows 12 to 14.
                tii.FirstRow = resolvedFirstTimeSlot.Row + timeslotItem.StartRow;
                tii.LastRow = tii.FirstRow + timeslotItem.Height - 1;
                // Column offsets are counted from the Date cell's column.
                tii.FirstCol = resolvedDateName.RefersToRange.Column + timeslotItem.StartColumn;
                tii.LastCol = tii.FirstCol + timeslotItem.Width - 1;

                timeslotItemInfos.Add(tii);
                allItems.Add(timeslotItem.Item);
            }

            foreach (TimeslotItemInfo timeslotItemInfo in timeslotItemInfos)
            {
                ScheduleItemCell timeslotCell = new ScheduleItemCell();
                // Description is off here because it is appended to the text separately below.
                timeslotCell.Initialize(timeslotItemInfo.Item, _timeFormat, _showStartTime, _showEndTime, _showLocation, false, false, _showTimeOnSeparateLine, _showLocationOnSeparateLine, _boldTimeText, _boldTitleText);

                // UnMerge then Merge turns the item's rectangle into a single merged block
                // regardless of prior merges.
                Excel.Range rr = ws.Range[ws.Cells[timeslotItemInfo.FirstRow, timeslotItemInfo.FirstCol], ws.Cells[timeslotItemInfo.LastRow, timeslotItemInfo.LastCol]];
                rr.UnMerge();
                rr.Merge();

                // Called before the block is formatted.
                ExcelUtils.ClearConditionalFormats(ws, rr, timeslotCell);

                // Only items ending above the last label row have a cell beneath them in the grid
                // whose edges are restored.
                if (timeslotItemInfo.LastRow < resolvedLastTimeSlot.Row)
                {
                    // For an item touching the day area's left edge, the cell below receives the
                    // left-edge border of the first label cell. Any interop error here is ignored.
                    if (timeslotItemInfo.FirstCol == resolvedFirstColumnInDay.RefersToRange.Column)
                    {
                        try
                        {
                            Excel.Range r = ws.Cells[timeslotItemInfo.LastRow + 1, timeslotItemInfo.FirstCol];
                            r.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle = resolvedFirstTimeSlot.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle;
                            r.Borders[Excel.XlBordersIndex.xlEdgeLeft].ThemeColor = resolvedFirstTimeSlot.Borders[Excel.XlBordersIndex.xlEdgeLeft].ThemeColor;
                            r.Borders[Excel.XlBordersIndex.xlEdgeLeft].TintAndShade = resolvedFirstTimeSlot.Borders[Excel.XlBordersIndex.xlEdgeLeft].TintAndShade;
                            r.Borders[Excel.XlBordersIndex.xlEdgeLeft].Weight = resolvedFirstTimeSlot.Borders[Excel.XlBordersIndex.xlEdgeLeft].Weight;
                        }
                        catch
                        {
                        }
                    }
                    // The same is done on the right edge when the item touches the day area's last
                    // column.
                    if (timeslotItemInfo.LastCol == resolvedLastColumnInDay.RefersToRange.Column)
                    {
                        try
                        {
                            Excel.Range r = ws.Cells[timeslotItemInfo.LastRow + 1, timeslotItemInfo.LastCol];
                            r.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle = resolvedLastTimeSlot.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle;
                            r.Borders[Excel.XlBordersIndex.xlEdgeRight].ThemeColor = resolvedFirstTimeSlot.Borders[Excel.XlBordersIndex.xlEdgeRight].ThemeColor;
                            r.Borders[Excel.XlBordersIndex.xlEdgeRight].TintAndShade = resolvedFirstTimeSlot.Borders[Excel.XlBordersIndex.xlEdgeRight].TintAndShade;
                            r.Borders[Excel.XlBordersIndex.xlEdgeRight].Weight = resolvedFirstTimeSlot.Borders[Excel.XlBordersIndex.xlEdgeRight].Weight;
                        }
                        catch
                        {
                        }
                    }
                }

                // The timed cell text plus, when enabled and not blank, the full description after
                // a line break, or two line breaks with the blank-line option.
                string cellText = timeslotCell.Text;

                // Cell text consists of the time slot text plus the entire description.
                if (_showDescription && !String.IsNullOrWhiteSpace(timeslotItemInfo.Item.Description))
                {
                    cellText += "\n";
                    if (_blankLineAboveDescription)
                    {
                        cellText += "\n";
                    }
                    cellText += timeslotItemInfo.Item.Description;
                }

                // Writing to the merged range puts the text into its top-left cell.
                rr.Value = cellText;
                rr.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;

                // Each block gets a continuous outline in the item's border colour and thickness.
                rr.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                rr.Borders.Color = ColorTranslator.ToOle(timeslotCell.Appearance.BorderColor);
                rr.Borders.Weight = ExcelUtils.ConvertToBorderWeight(timeslotCell.Appearance.BorderThickness);

                // If item continues on past last visible timeslot in the day, use a dashed bottom border.
                if (timeslotItemInfo.Item.EndDateTime > daySearchEnd.AddSeconds(1))
                {
                    rr.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Excel.XlLineStyle.xlDash;

                    // When the item runs past the last visible timeslot, the bottom edge becomes
                    // dashed, and thick borders are drawn at medium weight for that edge.
                    if (timeslotCell.Appearance.BorderThickness == BorderThicknessType.Thick)
                    {
                        rr.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight = Excel.XlBorderWeight.xlMedium;
                    }
                    else
                    {
                        rr.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight = ExcelUtils.ConvertToBorderWeight(timeslotCell.Appearance.BorderThickness);
                    }
                }
                // Same font size precedence as the all-day cells: override, then the item's size
                // if above 1, else the template size.
                if (_overrideFontSize != null)
                {
                    rr.Font.Size = _overrideFontSize.Value;
                }
                else if (timeslotCell.Appearance.FontSize > 1)
                {
                    rr.Font.Size = timeslotCell.Appearance.FontSize;
                }
                if (!String.IsNullOrEmpty(timeslotCell.Appearance.FontName))
                {
                    rr.Font.Name = timeslotCell.Appearance.FontName;
                }
                rr.Font.Bold = timeslotCell.Appearance.IsBold;
                rr.Font.Italic = timeslotCell.Appearance.IsItalic;
                rr.Font.Underline = timeslotCell.Appearance.IsUnderline;
                rr.Font.Color = ColorTranslator.ToOle(timeslotCell.Appearance.ForeColor);
                ExcelUtils.FormatCellText(rr);

                switch (timeslotCell.Appearance.HorizontalAlignment)
                {
                    case HorizontalAlignment.Center:
                        rr.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                        break;
                    case HorizontalAlignment.Left:
                        rr.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                        break;
                    case HorizontalAlignment.Right:
                        rr.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                        break;
                }
                rr.Interior.Color = ColorTranslator.ToOle(timeslotCell.Appearance.BackgroundColor);
                // Timed blocks always wrap, whatever text behavior option is chosen.
                rr.WrapText = true;
                rr.ShrinkToFit = false;

                // FormatCellText runs a second time when bold times or bold titles are enabled.
                if (_boldTimeText || _boldTitleText)
                {
                    ExcelUtils.FormatCellText(rr);
                }
            }

            // Populate all-day appointments such as "all-day" and holidays.
            List<IScheduleItem> allDayEvents = calendars.GetItemsInRange(currentDate.Date, currentDate.Date.AddDays(1).AddSeconds(-1), false, true, true, false);
            // The first query's result is extended with timed items whose start and end fall on
            // different dates, then sorted with IScheduleItem's own ordering.
            if (_showTimedMultidayItemsInAllDayArea)
            {
                List<IScheduleItem> allDayEvents2 = calendars.GetItemsInRange(currentDate.Date, currentDate.Date.AddDays(1).AddSeconds(-1), true, false, true, false).Where(i => i.StartDateTime.Date != i.EndDateTime.Date).ToList();
                allDayEvents.AddRange(allDayEvents2);
                allDayEvents.Sort();
            }
            // Added to allItems before layout so the legend includes them even when they end up in
            // a "+N more" summary.
            allItems.AddRange(allDayEvents);
            // allDayRows limits how many rows the all-day area may use, and daySpan is the number
            // of columns each item spans.
            PopulateAllDayArea(ws, testCell, currentDate, resolvedDateName, allDayEvents, allDayRows, daySpan);
        }

        /// <summary>
        /// Fills the week grid of one sheet. It writes the seven dates of the Monday-based week,
        /// counts the rows available below each day number, then lists each day's items down the
        /// column below its day name. An item can grow over several rows to fit wrapped text, and
        /// items that do not fit go into a "+N more" cell.
        /// </summary>
        private void PopulateWeek(ICalendarCollection calendars, List<IScheduleItem> allItems, DateTime dayAreaDate, Excel.Worksheet ws, Excel.Range testCell)
        {
            // Maps each date of the week to its DayName name so the item loop can find that day's
            // header cell.
            Dictionary<DateTime, Excel.Name> columnToResolvedDateNameMap = new Dictionary<DateTime, Excel.Name>();
            List<Excel.Range> dateOnlyRanges = new List<Excel.Range>();
            Dictionary<int, List<int>> populatedCells = new Dictionary<int, List<int>>();
            DateTime searchStart = dayAreaDate;
            // Same walk back to Monday as in Generate, so the grid always shows the week
            // containing the sheet's day.
            for (; searchStart.DayOfWeek != DayOfWeek.Monday; searchStart = searchStart.AddDays(-1))
            {
            }
            DateTime weekStart = searchStart;

            // Populate the day name and number headers for the week.
            Excel.Names names = ws.Names;
            // DayName1 is Monday and DayName7 is Sunday; both cells receive the date value and the
            // template formats decide what they display.
            for (int column = 1; column <= 7; column++)
            {
                string resolvedDayName = "DayName" + column.ToString();
                string resolvedDayNumber = "DayNumber" + column.ToString();
                Excel.Range resolvedDayNameRange = names.Item(resolvedDayName).RefersToRange;
                Excel.Range resolvedDayNumberRange = names.Item(resolvedDayNumber).RefersToRange;
                resolvedDayNameRange.Value = searchStart;
                resolvedDayNumberRange.Value = searchStart;

                columnToResolvedDateNameMap.Add(searchStart, names.Item(resolvedDayName));
                searchStart = searchStart.AddDays(1);
                dateOnlyRanges.Add(resolvedDayNumberRange);
            }
            // Maps the column number (1 to 7) to how many rows below its day number are available
            // for items.
            Dictionary<int, int> desiredHorizontalSpansByColumn = new Dictionary<int, int>();
            // Find the row after the last used row in the worksheet.
            int rowAfterUsedRange = (int)ws.UsedRange[ws.UsedRange.Rows.Count, 1].Row + 1;
            // Determine the number of rows available below each day number.
            for (int i = 0; i < dateOnlyRanges.Count; i++)
            {
                // Start below the day number row.
                int currentRow = dateOnlyRanges[i].Row + 1;
                int desiredHorizontalSpan = 0;
                bool breakWhile = false;
                // Counts rows downward until reaching another day number in the same column or
                // going past the row after the used range.
                while (currentRow <= rowAfterUsedRange)
                {
                    // Stop at the next day number cell in the same column.
                    foreach (Excel.Range cell in dateOnlyRanges)
                    {
                        // Reaching the next day number still adds one to the count before
                        // stopping; the minus one when the value is stored removes it.
                        if (cell.Row == currentRow && cell.Column == dateOnlyRanges[i].Column)
                        {
                            breakWhile = true;
                            desiredHorizontalSpan += 1;
                            break;
                        }
                    }
                    if (breakWhile)
                    {
                        break;
                    }
                    desiredHorizontalSpan += 1;
                    currentRow++;
                }
                // Example: a day number on row 5 with the next one in that column on row 15 gives
                // 10 - 1 = 9 rows (6 to 14). With no day number below it and a used range ending
                // on row 30, a day number on row 20 gives 11 - 1 = 10 rows (21 to 30).
                desiredHorizontalSpansByColumn.Add(i + 1, desiredHorizontalSpan - 1);
            }

            searchStart = weekStart.Date;
            for (int column = 1; column <= 7; column++)
            {
                MoreItemInfo moreItems = null;
                // Includes timed and all-day items for the whole day, midnight to 23:59:59.
                List<IScheduleItem> itemsPerCell = calendars.GetItemsInRange(searchStart, searchStart.AddDays(1).AddSeconds(-1), true, true, true, false);
                // Items are written below the DayName cell; validation puts it on the same row as
                // the DayNumber cell the rows were counted from.
                Excel.Range cell = columnToResolvedDateNameMap[searchStart].RefersToRange;

                int horizontalSpan = desiredHorizontalSpansByColumn[column];
                // r is the row offset below the header; it advances by the number of rows each
                // placed item takes.
                int r = 1;
                allItems.AddRange(itemsPerCell);
                foreach (IScheduleItem item in itemsPerCell)
                {
                    ScheduleItemCell calendarCell = new ScheduleItemCell();
                    // The week cells never show descriptions, and the time and location are never
                    // put on separate lines here.
                    calendarCell.Initialize(item, _timeFormat, _showStartTime, _showEndTime, _showLocation, false, false, false, false, _boldTimeText, false);
                    // Rows 1 to horizontalSpan - 1 hold items; the row at horizontalSpan becomes
                    // the overflow cell. With 9 available rows, items use offsets 1 to 8 and
                    // offset 9 is reserved.
                    if (r < horizontalSpan)
                    {
                        int verticalSpan = 1;

                        // The target is always one cell in the header's column, r rows below it.
                        Excel.Range availableCell = ws.Cells[cell.Row + r, cell.Column];
                        if (_wrapText && r < horizontalSpan)
                        {
                            // Wrap text.
                            testCell.Value = calendarCell.Text;

                            if (_overrideFontSize != null)
                            {
                                testCell.Font.Size = _overrideFontSize.Value;
                            }
                            else if (calendarCell.Appearance.FontSize > 1)
                            {
                                testCell.Font.Size = calendarCell.Appearance.FontSize;
                            }
                            if (!String.IsNullOrEmpty(calendarCell.Appearance.FontName))
                            {
                                testCell.Font.Name = calendarCell.Appearance.FontName;
                            }
                            testCell.Font.Bold = calendarCell.Appearance.IsBold;
                            testCell.Font.Italic = calendarCell.Appearance.IsItalic;
                            testCell.Font.Underline = calendarCell.Appearance.IsUnderline;
                            ExcelUtils.FormatCellText(testCell);

                            // When ColumnWidth is not a double, no width is copied and the
                            // measuring cell keeps its current width.
                            if (availableCell.ColumnWidth is double)
                            {
                                try
                                {
                                    // Widen the test cell until it is as wide as the target cell, up to the maximum column width.
                                    testCell.ColumnWidth = Math.Min(availableCell.ColumnWidth, 250);

                                    while (testCell.Width < availableCell.Width && testCell.ColumnWidth < 250)
                                    {
                                        testCell.ColumnWidth = testCell.ColumnWidth + 0.5;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Autofitting the wrapped scratch cell's row gives the height the text
                            // needs at the target width.
                            testCell.WrapText = true;
                            testCell.EntireRow.AutoFit();
                            double testHeight = testCell.Height;
                            double availableHeight = availableCell.Height;
                            // Items whose measured height fits in the row stay one row tall.
                            if (testHeight > availableHeight)
                            {
                                double fraction = testHeight / availableHeight;
                                // A remainder above 0.2 rounds up. For example, 40 over 15 gives
                                // 2.67, rounded to 3 rows, so rowSpan is 2; 17 over 15 gives 1.13,
                                // rounded to 1, so rowSpan is 0 and nothing is merged.
                                int rowSpan = Convert.ToInt32(fraction - Math.Truncate(fraction) > 0.2 ? Math.Ceiling(fraction) : Math.Floor(fraction)) - 1;
                                // The last row an item may reach is the one just above the
                                // reserved overflow row.
                                int maxRowBounds = cell.Row + horizontalSpan - 1;
                                bool isClamped = false;
                                // A clamped item cannot show all its text, so it is aligned to the
                                // top to keep the start visible.
                                if (availableCell.Row + rowSpan > maxRowBounds)
                                {
                                    rowSpan = maxRowBounds - availableCell.Row;
                                    isClamped = true;
                                }
                                if (rowSpan > 0)
                                {
                                    // The merge covers the original row plus rowSpan rows below
                                    // it, and the increment afterwards makes verticalSpan that
                                    // total; rowSpan 2 yields 3 rows.
                                    verticalSpan = rowSpan;
                                    availableCell = ws.Range[availableCell, ws.Cells[availableCell.Row + verticalSpan, availableCell.Column]];
                                    availableCell.UnMerge();
                                    availableCell.Merge();
                                    verticalSpan++;
                                }
                                if (isClamped)
                                {
                                    availableCell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
                                }
                            }
                        }

                        // Every row of the placed cell or merged block is marked as occupied in
                        // this column.
                        for (int currRow = availableCell.Row; currRow < availableCell.Row + availableCell.Rows.Count; currRow++)
                        {
                            if (!populatedCells.ContainsKey(currRow))
                            {
                                populatedCells.Add(currRow, new List<int>());
                            }
                            populatedCells[currRow].Add(availableCell.Column);
                        }

                        // The text is written after any merge so it lands in the merged block.
                        PopulateWeekCell(calendarCell, availableCell);
                        r += verticalSpan;
                    }
                    else
                    {
                        // Items past the available rows are collected; the first one fixes the
                        // overflow cell at the current offset r.
                        if (moreItems == null)
                        {
                            moreItems = new MoreItemInfo(ws.Cells[cell.Row + r, cell.Column], calendarCell);
                        }
                        else
                        {
                            moreItems.Items.Add(calendarCell);
                        }
                    }
                }
                // A single leftover item is drawn normally; two or more become a "+N more" cell
                // whose comment lists them.
                if (moreItems != null)
                {
                    Excel.Range target = moreItems.Cell;
                    int numberOfMoreItems = moreItems.Items.Count;

                    if (numberOfMoreItems == 1)
                    {
                        PopulateWeekCell(moreItems.Items[0], target);
                        target.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
                    }
                    else
                    {
                        // Unlike the all-day summary, every item's text is included here, with <b>
                        // tags removed.
                        string tooltip = "";
                        Excel.Comment comment;
                        foreach (ScheduleItemCell item in moreItems.Items)
                        {
                            tooltip += item.Text.Replace("<b>", "").Replace("</b>", "") + "\n";
                        }
                        tooltip = tooltip.Trim();
                        target.Value = "+" + numberOfMoreItems.ToString() + " more";
                        target.ClearComments();
                        comment = target.AddComment(tooltip);
                        comment.Shape.TextFrame.AutoSize = true;
                        // Limit width of tooltip while maintaining approximate height.
                        if (comment.Shape.Width > 400)
                        {
                            float surface = comment.Shape.Width * comment.Shape.Height;
                            comment.Shape.Width = 400;
                            // Narrowed to 400 points wide with the area kept, plus 10 points of
                            // extra height.
                            comment.Shape.Height = surface / 400 + 10;
                        }

                        if (!populatedCells.ContainsKey(target.Row))
                        {
                            populatedCells.Add(target.Row, new List<int>());
                        }
                        populatedCells[target.Row].Add(target.Column);
                    }
                }
                // Advances to the next date, which is also the next key in the date-to-name map.
                searchStart = searchStart.AddDays(1);
            }
        }

        /// <summary>
        /// Formats one week-grid cell. When only all-day items may use a background colour, timed
        /// single-day items get a coloured font instead of a filled cell.
        /// </summary>
        private void PopulateWeekCell(ScheduleItemCell calendarCell, Excel.Range cell)
        {
            cell.Value = calendarCell.Text;

            if (_overrideFontSize != null)
            {
                cell.Font.Size = _overrideFontSize.Value;
            }
            else if (calendarCell.Appearance.FontSize > 1)
            {
                cell.Font.Size = calendarCell.Appearance.FontSize;
            }
            if (!String.IsNullOrEmpty(calendarCell.Appearance.FontName))
            {
                cell.Font.Name = calendarCell.Appearance.FontName;
            }
            cell.Font.Bold = calendarCell.Appearance.IsBold;
            cell.Font.Italic = calendarCell.Appearance.IsItalic;
            cell.Font.Underline = calendarCell.Appearance.IsUnderline;
            ExcelUtils.FormatCellText(cell);

            // Full colours are used when the option is off or the item is multi-day or all-day.
            if (!_onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay)
            {
                cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
            }
            else
            {
                // Font colour falls back from border colour to background colour to fore colour,
                // skipping any colour that is fully transparent or plain white.
                if (calendarCell.Appearance.BorderColor.A != 0 && calendarCell.Appearance.BorderColor.ToArgb() != Color.White.ToArgb())
                {
                    cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
                }
                else if (calendarCell.Appearance.BackgroundColor.A != 0 && calendarCell.Appearance.BackgroundColor.ToArgb() != Color.White.ToArgb())
                {
                    cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);
                }
                else
                {
                    cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
                }
            }

            switch (calendarCell.Appearance.HorizontalAlignment)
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
            // The same test decides whether the background fill comes from the appearance or is
            // set from Color.Transparent.
            if (!_onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay)
            {
                cell.Interior.Color = ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);
            }
            else
            {
                // Color.Transparent is passed through ColorTranslator.ToOle like the other
                // colours.
                cell.Interior.Color = ColorTranslator.ToOle(Color.Transparent);
            }

            UpdateBorder(calendarCell, cell);

            // Same tooltip rule as the all-day cells; the comment is placed on the given cell.
            if (!String.IsNullOrEmpty(calendarCell.Tooltip) && calendarCell.Text != calendarCell.Tooltip)
            {
                cell.ClearComments();
                Excel.Comment comment = cell.AddComment(calendarCell.Tooltip);
                comment.Shape.TextFrame.AutoSize = true;
                // Limit width of tooltip while maintaining approximate height.
                if (comment.Shape.Width > 400)
                {
                    float surface = comment.Shape.Width * comment.Shape.Height;
                    comment.Shape.Width = 400;
                    comment.Shape.Height = surface / 400;
                }
            }

            // Week cells follow the selected text behavior, with wrapping taking precedence over
            // shrinking.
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
        /// Grows an all-day item downward when its wrapped text is taller than one row, merging
        /// from the item's cell to endCol over the extra rows. The span is capped by the all-day
        /// area and by any occupied row below. Returns the enlarged range, or the original cell
        /// when no growth happens.
        /// </summary>
        private Excel.Range WrapAllDayCellText(Excel.Worksheet ws, Excel.Range testCell, Dictionary<int, List<int>> populatedCells, ScheduleItemCell calendarCell, Excel.Range cell, Excel.Name resolvedDataName, int maxColumnsPerDay, int maxAllDayRows, int startCol, int endCol, bool isLastItem)
        {
            // Nothing to measure when wrapping is off, the cell is missing or empty, or there is
            // no date name to bound the area.
            if (!_wrapText || cell == null || cell.Value == null || resolvedDataName == null)
            {
                return cell;
            }

            int columnSpan;
            int rowSpan = 0;

            // The scratch cell takes the same text and font settings as the item so its autofit
            // height matches what the real cell needs.
            testCell.Value = calendarCell.Text;

            if (_overrideFontSize != null)
            {
                testCell.Font.Size = _overrideFontSize.Value;
            }
            else if (calendarCell.Appearance.FontSize > 1)
            {
                testCell.Font.Size = calendarCell.Appearance.FontSize;
            }
            if (!String.IsNullOrEmpty(calendarCell.Appearance.FontName))
            {
                testCell.Font.Name = calendarCell.Appearance.FontName;
            }

            // With startCol 5 and endCol 7, columnSpan is 3.
            columnSpan = endCol - startCol + 1;
            testCell.Font.Bold = calendarCell.Appearance.IsBold;
            testCell.Font.Italic = calendarCell.Appearance.IsItalic;
            testCell.Font.Underline = calendarCell.Appearance.IsUnderline;
            ExcelUtils.FormatCellText(testCell);

            Excel.Range rr = cell;
            // ColumnWidth is not a double when the range's columns differ in width, so the
            // top-left cell is used instead.
            if (!(rr.ColumnWidth is double))
            {
                rr = cell[1, 1];
            }
            // The merged width is estimated as the first column's width times columnSpan, capped
            // at 250 for the scratch cell; any interop failure returns the cell unchanged.
            if (rr.ColumnWidth is double)
            {
                try
                {
                    // Widen the test cell until it is as wide as the spanned columns, up to the maximum column width.
                    testCell.ColumnWidth = Math.Min(rr.ColumnWidth * columnSpan, 250);

                    while (testCell.Width < rr.Width * columnSpan && testCell.ColumnWidth < 250)
                    {
                        testCell.ColumnWidth = testCell.ColumnWidth + 0.5;
                    }
                }
                catch
                {
                    return cell;
                }
            }
            else
            {
                return cell;
            }

            // Autofit on the scratch row gives the wrapped text height at that width.
            testCell.WrapText = true;
            testCell.EntireRow.AutoFit();
            double testHeight = testCell.Height;
            double availableHeight = cell.Height;
            // Growth requires the text to be taller than the row by a third of the font size; with
            // 10-point text and a 15-point row, the measured height must reach 18.3.
            if (testHeight >= availableHeight + testCell.Font.Size * 0.33)
            {
                double fraction = testHeight / availableHeight;
                // A remainder above 0.25 rounds up; 48 over 15 is 3.2, which rounds down to 3, so
                // rowSpan is 2.
                rowSpan = Convert.ToInt32(fraction - Math.Truncate(fraction) > 0.25 ? Math.Ceiling(fraction) : Math.Floor(fraction)) - 1;
                // With the date on row 4 and 5 all-day rows, the last item may reach row 9 and
                // earlier items row 8.
                int maxDataNameBounds = resolvedDataName.RefersToRange.Row + maxAllDayRows;
                if (!isLastItem)
                {
                    // Last all-day row is not inclusive, but does need to have a buffer around the item.
                    maxDataNameBounds--;
                }

                // Don't allow the item to span further down than the last all-day row.
                if (cell.Row + rowSpan > maxDataNameBounds)
                {
                    // Keeps the item from extending past the bound computed above.
                    rowSpan = maxDataNameBounds - cell.Row;
                }

                // Ensure not to overlap another cell.
                for (int c = cell.Row + 1; c <= cell.Row + rowSpan; c++)
                {
                    // Checks each row below the item against every column of its span.
                    if (populatedCells.ContainsKey(c))
                    {
                        for (int c2 = startCol; c2 <= endCol; c2++)
                        {
                            if (populatedCells[c].Contains(c2))
                            {
                                // Shrinks the span to stop just above the first occupied row; the
                                // outer loop condition then ends the scan because its bound shrank
                                // too.
                                rowSpan = c - cell.Row - 1;
                                break;
                            }
                        }
                    }
                }
                // The extra rows are reserved in populatedCells before merging so later items skip
                // them.
                if (rowSpan > 0)
                {
                    // Add populated cells so other items don't accidentally overlap.
                    for (int c = cell.Row + 1; c <= cell.Row + rowSpan; c++)
                    {
                        if (!populatedCells.ContainsKey(c))
                        {
                            populatedCells.Add(c, new List<int>());
                        }
                        for (int c2 = startCol; c2 <= endCol; c2++)
                        {
                            populatedCells[c].Add(c2);
                        }
                    }
                    // The merged block runs from the item's top-left cell down rowSpan rows and
                    // across to endCol.
                    Excel.Range x = ws.Cells[cell.Row + rowSpan, endCol];
                    cell = ws.get_Range(cell, x);
                    cell.UnMerge();
                    cell.Merge();
                    cell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
                    // The border is reapplied to the whole merged block so its outline covers the
                    // new rows.
                    UpdateBorder(calendarCell, cell);
                }
            }

            // The caller keeps this return value, so later steps see the enlarged block.
            return cell;
        }
    }
}
