/*
 * Builds a month calendar across several worksheets, one per month, from a template sheet that
 * holds a single seven-day week row. The constructor registers the user options and the template
 * validation rules. Generate copies the options into instance fields and loads calendar data once
 * for the whole range. For each month it then copies the template, resizes the week block to the
 * per-day row limit, repeats the block once per week and writes the dates. Items are placed week
 * by week by PopulateItems, which uses FindAvailableCell, PopulateCell and WrapCellText; all of
 * them share a map from worksheet row to occupied columns. CondenseUnusedRows then removes empty
 * rows and SplitPages sets page breaks, and Generate finally deletes the template and a hidden
 * scratch sheet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Validation;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.Templates.MonthMultiPageTemplate
{
    /// <summary>
    /// Exported through MEF as an ITemplate, with a Style metadata string equal to the STYLE
    /// constant that the constructor passes to the base class.
    /// </summary>
    [Export(typeof (ITemplate))]
    [ExportMetadata("Style", "Month - Span Multiple Pages")]
    public class MonthMultiPageTemplate : TemplateBase
    {
        #region Constants

        /// <summary>
        /// Page height in worksheet rows used by SplitPages. Break targets start at multiples of
        /// this value and move up each time a break is pulled back to the start of a week block.
        /// </summary>
        private const int _rowsPerPage = 39;

        /// <summary>
        /// Each option key is used twice: when the constructor registers the option and when
        /// Generate reads it back with GetTemplateOption. Both uses must keep the same string, or
        /// the read returns nothing for that key.
        /// </summary>
        private const string OPTION_CONDENSE_UNUSED_ROWS = "Condense unused rows";
        private const string OPTION_FIRST_DAY_OF_WEEK = "First day of week:";
        private const string OPTION_ITEM_FONT_SIZE = "Item font size:";
        /// <summary>
        /// The one item-font-size choice that fails int.TryParse in Generate. It leaves
        /// _overrideFontSize null, so each item keeps the font size from its own appearance.
        /// </summary>
        private const string OPTION_ITEM_FONT_SIZE_DEFAULT = "Use default";
        private const string OPTION_MAX_ROWS_PER_DAY = "Max rows per day:";
        private const string OPTION_MIN_ROWS_PER_DAY = "Min rows per day:";
        private const string OPTION_NUMBER_OF_MONTHS = "Number of months:";
        private const string OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS = "Only use background color for all-day items";
        private const string OPTION_SHOW_DESCRIPTION = "Show descriptions within items";
        private const string OPTION_SHOW_END_TIME = "Show end time";
        private const string OPTION_SHOW_LOCATION = "Show location";
        private const string OPTION_SHOW_START_TIME = "Show start time";
        private const string OPTION_SHOW_TOOLTIPS = "Show descriptions in tooltips";
        /// <summary>
        /// Choosing this sort order sets ScheduleItemComparer.GroupByCalendarDataSource to true for
        /// one run of Generate. Starting time leaves the flag false.
        /// </summary>
        private const string OPTION_SORT_BY_CALENDAR_DATA_SOURCE = "Calendar data source";
        private const string OPTION_SORT_BY_STARTING_TIME = "Starting time";
        private const string OPTION_SORT_ORDER = "Item sort order:";
        private const string OPTION_START_DATE = "Start date:";
        /// <summary>
        /// Wrap text sets _wrapText and Shrink text to fit sets _shrinkText. Don't wrap text leaves
        /// both false, so PopulateCell turns wrapping and shrinking off.
        /// </summary>
        private const string OPTION_TEXT_BEHAVIOR = "Text behavior:";
        private const string OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT = "Don't wrap text";
        private const string OPTION_TEXT_BEHAVIOR_SHRINK_TEXT = "Shrink text to fit";
        private const string OPTION_TEXT_BEHAVIOR_WRAP_TEXT = "Wrap text";
        private const string OPTION_TIME_FORMAT = "Time format:";
        private const string OPTION_USE_BOLD_TIMES = "Use bold text for item times";
        private const string OPTION_USE_BOLD_TITLES = "Use bold text for item titles";

        private const string STYLE = "Month - Span Multiple Pages";

        #endregion

        #region Member variables

        /// <summary>
        /// Generate reassigns every field below from the current options before it writes any cell,
        /// so these initializers are only starting values.
        /// </summary>
        private bool _boldTimeText = true;
        private bool _boldTitleText;
        private bool _condenseUnusedRows = true;
        /// <summary>
        /// Holds the option value minus one: the number of item rows under each day number. The
        /// overflow cell for hidden items sits at offset _maxRowsPerDay + 1, the last row of the
        /// week block. Example: an option of 15 gives item rows at offsets 1 to 14 and the overflow
        /// row at offset 15.
        /// </summary>
        private int _maxRowsPerDay = 20;
        /// <summary>
        /// Threshold used by CondenseUnusedRows. An empty row is deleted only when it lies at least
        /// this many rows below the nearest day-number row above it.
        /// </summary>
        private int _minRowsPerDay = 6;
        /// <summary>
        /// When true, timed single-day items get a transparent fill, a font color taken from their
        /// border or background color, and no border change. Only multi-day and all-day items keep
        /// their fill and border.
        /// </summary>
        private bool _onlyUseBackgroundForAllDayItems = true;
        /// <summary>
        /// Null means each item uses its own appearance font size. A value is applied to every item
        /// cell and to the measuring cell in WrapCellText.
        /// </summary>
        private int? _overrideFontSize;
        /// <summary>
        /// Generate sets this to true once per run, and WrapCellText sets it to false after merging
        /// an item downward. It is not reset between months, so one downward merge also skips
        /// FitToPage for every later month of the run.
        /// </summary>
        private bool _resizeColumns = true;
        private bool _showDescription;
        private bool _showEndTime;
        private bool _showLocation;
        private bool _showStartTime = true;
        private bool _showTooltips;
        private bool _shrinkText;
        private TimeFormat _timeFormat;
        private bool _wrapText = true;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MonthMultiPageTemplate" /> class.
        /// </summary>
        public MonthMultiPageTemplate() : base(STYLE)
        {
            // The default start date is today, stepped back to the first day of the week. That day
            // is the culture's first day unless a stored first-day option names another localized
            // day.
            var cultureInfo = DateTimeFormatInfo.CurrentInfo;
            var startDate = DateTime.Today;
            var useStartDate = false;
            var firstDayOfWeek = cultureInfo.FirstDayOfWeek;

            // The stored text is matched against the current culture's localized day names. Text
            // that matches none of them leaves the culture's first day in place.
            if (GetTemplateOption(OPTION_FIRST_DAY_OF_WEEK) != null)
            {
                var day = GetTemplateOption(OPTION_FIRST_DAY_OF_WEEK).ToString();

                if (day == "Use start date")
                {
                    useStartDate = true;
                }
                else if (day == cultureInfo.GetDayName(DayOfWeek.Monday))
                {
                    firstDayOfWeek = DayOfWeek.Monday;
                }
                else if (day == cultureInfo.GetDayName(DayOfWeek.Tuesday))
                {
                    firstDayOfWeek = DayOfWeek.Tuesday;
                }
                else if (day == cultureInfo.GetDayName(DayOfWeek.Wednesday))
                {
                    firstDayOfWeek = DayOfWeek.Wednesday;
                }
                else if (day == cultureInfo.GetDayName(DayOfWeek.Thursday))
                {
                    firstDayOfWeek = DayOfWeek.Thursday;
                }
                else if (day == cultureInfo.GetDayName(DayOfWeek.Friday))
                {
                    firstDayOfWeek = DayOfWeek.Friday;
                }
                else if (day == cultureInfo.GetDayName(DayOfWeek.Saturday))
                {
                    firstDayOfWeek = DayOfWeek.Saturday;
                }
                else if (day == cultureInfo.GetDayName(DayOfWeek.Sunday))
                {
                    firstDayOfWeek = DayOfWeek.Sunday;
                }
            }

            // With Use start date, the stored date's weekday is written to
            // cultureInfo.FirstDayOfWeek. That value becomes the default text of the first-day
            // combo box below, while the local firstDayOfWeek used by the step-back loop keeps its
            // earlier value.
            if (useStartDate && GetTemplateOption(OPTION_START_DATE) != null)
            {
                var date = (DateTime) GetTemplateOption(OPTION_START_DATE);
                cultureInfo.FirstDayOfWeek = date.DayOfWeek;
            }

            // Moves back at most six days. Example: if today is a Thursday and Monday is the first
            // day, the default start date is the Monday three days earlier.
            while (startDate.DayOfWeek != firstDayOfWeek)
            {
                startDate = startDate.AddDays(-1);
            }

            TemplateOptions.Add(new TemplateOptionDate(OPTION_START_DATE, startDate, false, "", null));
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_NUMBER_OF_MONTHS, 3, 1, 60, true, "", null));
            // The list holds the seven localized day names plus the literal Use start date.
            // Generate compares the selection against the same culture's names and that literal,
            // so changing the list requires the same change in Generate.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_FIRST_DAY_OF_WEEK,
                                                       cultureInfo.GetDayName(cultureInfo.FirstDayOfWeek),
                                                       new object[]
                                                       {
                                                           cultureInfo.GetDayName(DayOfWeek.Sunday),
                                                           cultureInfo.GetDayName(DayOfWeek.Monday),
                                                           cultureInfo.GetDayName(DayOfWeek.Tuesday),
                                                           cultureInfo.GetDayName(DayOfWeek.Wednesday),
                                                           cultureInfo.GetDayName(DayOfWeek.Thursday),
                                                           cultureInfo.GetDayName(DayOfWeek.Friday),
                                                           cultureInfo.GetDayName(DayOfWeek.Saturday),
                                                           "Use start date"
                                                       },
                                                       true,
                                                       "",
                                                       null));
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_MIN_ROWS_PER_DAY, 6, 3, 40, true, OPTION_CONDENSE_UNUSED_ROWS, true));
            // Generate subtracts one from the value read back for this option before storing it in
            // _maxRowsPerDay.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_MAX_ROWS_PER_DAY, 15, 3, 40, true, "", null));
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_TEXT_BEHAVIOR,
                                                       OPTION_TEXT_BEHAVIOR_WRAP_TEXT,
                                                       new object[]
                                                       {
                                                           OPTION_TEXT_BEHAVIOR_WRAP_TEXT,
                                                           OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT,
                                                           OPTION_TEXT_BEHAVIOR_SHRINK_TEXT
                                                       },
                                                       true,
                                                       "",
                                                       null));
            // The numeric entries are ints, so their text parses in Generate and overrides the
            // font size. Only the default text leaves the override unset.
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_ITEM_FONT_SIZE,
                                                       OPTION_ITEM_FONT_SIZE_DEFAULT,
                                                       new object[]
                                                       {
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
                                                       },
                                                       true,
                                                       "",
                                                       null));
            TemplateOptions.Add(new TemplateOptionComboBox(OPTION_SORT_ORDER,
                                                       OPTION_SORT_BY_STARTING_TIME,
                                                       new object[] { OPTION_SORT_BY_STARTING_TIME, OPTION_SORT_BY_CALENDAR_DATA_SOURCE },
                                                       true,
                                                       "",
                                                       null));
            // Generate casts the value read back for this option straight to TimeFormat.
            TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT, TimeFormat.Hour24, true, OPTION_SHOW_START_TIME, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS, true, true, "", null));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_START_TIME, true, true, "", null));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_END_TIME, false, true, OPTION_SHOW_START_TIME, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TIMES, true, true, OPTION_SHOW_START_TIME, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION, false, true, "", null));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_DESCRIPTION, false, true, OPTION_SHOW_TOOLTIPS, false));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TOOLTIPS, false, true, OPTION_SHOW_DESCRIPTION, false));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TITLES, false, true, OPTION_SHOW_DESCRIPTION, true));
            TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_CONDENSE_UNUSED_ROWS, true, true, "", null));

            // Fourteen named-cell rules cover DayName1 to DayName7 and DayNumber1 to DayNumber7.
            // Generate writes day names and dates through these names on every copied sheet.
            for (var i = 1; i <= 7; i++)
            {
                ValidationRules.Add(new NamedCellValidation("DayName" + i,
                                                            "This name is used to determine where a day-of-week name should be placed.",
                                                            ValidationResultType.Error));
            }

            for (var i = 1; i <= 7; i++)
            {
                ValidationRules.Add(new NamedCellValidation("DayNumber" + i,
                                                            "This name is used to determine where a day number should be placed.",
                                                            ValidationResultType.Error));
            }

            var msg = "The template consists of 1 repeating week row containing 7 days. The cell names are used to determine which row and column should be used for each date, and must be defined in the correct order. Also, each date needs at least 3 placeholder rows.";

            // Adds six rules, one for each adjacent pair DayNumber i and DayNumber i+1, so the
            // seven day cells keep their order. Generate reads their columns in name order into
            // colIndices and assigns consecutive dates to them.
            for (var i = 1; i < 7; i++)
            {
                ValidationRules.Add(new CellPositionValidation("DayNumber" + i, Direction.Right, new[] { "DayNumber" + (i + 1) }, msg, ValidationResultType.Error));
            }

            // Generate only copies workbook.Sheets[1], so any other template sheet is carried into
            // the output untouched.
            ValidationRules.Add(new WorksheetCountValidation(1,
                                                             "The entire template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.",
                                                             ValidationResultType.Warning));

            WordOptions.IsOrientationPortrait = false;
            WordOptions.AutoFitToPageWidth = true;
            WordOptions.CellPaddingTopPts = 0;
            WordOptions.CellPaddingBottomPts = 0;
            WordOptions.CellPaddingLeftPts = 2;
            WordOptions.CellPaddingRightPts = 2;
        }

        /// <summary>
        /// Gets the unique style icon.
        /// </summary>
        /// <value>The icon.</value>
        public override Image Icon
        {
            get { return Properties.Resources.month; }
        }

        /// <summary>
        /// Generates the specified workbook.
        /// </summary>
        /// <param name="workbook">The workbook.</param>
        /// <param name="calendars">The calendars.</param>
        /// <param name="status">The status.</param>
        public override void Generate(Workbook workbook, ICalendarCollection calendars, IStatus status)
        {
            // Any exception is shown through FormError.ShowError and is not rethrown. The finally
            // block clears the static grouping flag in every case, so it does not stay set after
            // this run.
            try
            {
                var cultureInfo = DateTimeFormatInfo.CurrentInfo;
                var startDate = (DateTime) GetTemplateOption(OPTION_START_DATE);
                var numberOfMonths = Convert.ToInt32(GetTemplateOption(OPTION_NUMBER_OF_MONTHS));
                var first = new DateTime(startDate.Year, startDate.Month, 1);

                // first is the 1st of the start month, and last is the final day of the last
                // month. Example: a start on the 10th of a month with 3 months runs from the 1st
                // of that month to the last day of the month two months later.
                var last = first.AddMonths(numberOfMonths).AddDays(-1);
                _timeFormat = (TimeFormat) GetTemplateOption(OPTION_TIME_FORMAT);
                _onlyUseBackgroundForAllDayItems = Convert.ToBoolean(GetTemplateOption(OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS));
                _showStartTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_START_TIME));
                _showEndTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_END_TIME));
                _boldTimeText = Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TIMES));
                _showLocation = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION));
                _showDescription = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_DESCRIPTION));
                _showTooltips = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TOOLTIPS));
                // Bold titles are used only while descriptions are shown. With descriptions off,
                // the bold-titles option is ignored.
                _boldTitleText = _showDescription && Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TITLES));
                _minRowsPerDay = Convert.ToInt32(GetTemplateOption(OPTION_MIN_ROWS_PER_DAY));
                // Stored one lower than the option value, so it counts the item rows below a day
                // number. The extra row in each block is the overflow row.
                _maxRowsPerDay = Convert.ToInt32(GetTemplateOption(OPTION_MAX_ROWS_PER_DAY)) - 1;
                _condenseUnusedRows = Convert.ToBoolean(GetTemplateOption(OPTION_CONDENSE_UNUSED_ROWS));
                _wrapText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_WRAP_TEXT;
                _shrinkText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_SHRINK_TEXT;
                _resizeColumns = true;

                int overrideFontSize;
                // Numeric choices become the override. Use default fails the parse and clears any
                // override left from an earlier run.
                if (int.TryParse(Convert.ToString(GetTemplateOption(OPTION_ITEM_FONT_SIZE)), out overrideFontSize))
                {
                    _overrideFontSize = overrideFontSize;
                }
                else
                {
                    _overrideFontSize = null;
                }

                // Defaults to Sunday-to-Saturday weeks, so the Sunday name needs no branch of its
                // own. Text that matches no branch also falls back to Sunday.
                var originalFirstDayOfWeek = DayOfWeek.Sunday;
                var originalLastDayOfWeek = DayOfWeek.Saturday;
                var firstDayOfWeek = GetTemplateOption(OPTION_FIRST_DAY_OF_WEEK).ToString();

                if (firstDayOfWeek == cultureInfo.GetDayName(DayOfWeek.Monday))
                {
                    originalFirstDayOfWeek = DayOfWeek.Monday;
                    originalLastDayOfWeek = DayOfWeek.Sunday;
                }
                else if (firstDayOfWeek == cultureInfo.GetDayName(DayOfWeek.Tuesday))
                {
                    originalFirstDayOfWeek = DayOfWeek.Tuesday;
                    originalLastDayOfWeek = DayOfWeek.Monday;
                }
                else if (firstDayOfWeek == cultureInfo.GetDayName(DayOfWeek.Wednesday))
                {
                    originalFirstDayOfWeek = DayOfWeek.Wednesday;
                    originalLastDayOfWeek = DayOfWeek.Tuesday;
                }
                else if (firstDayOfWeek == cultureInfo.GetDayName(DayOfWeek.Thursday))
                {
                    originalFirstDayOfWeek = DayOfWeek.Thursday;
                    originalLastDayOfWeek = DayOfWeek.Wednesday;
                }
                else if (firstDayOfWeek == cultureInfo.GetDayName(DayOfWeek.Friday))
                {
                    originalFirstDayOfWeek = DayOfWeek.Friday;
                    originalLastDayOfWeek = DayOfWeek.Thursday;
                }
                else if (firstDayOfWeek == cultureInfo.GetDayName(DayOfWeek.Saturday))
                {
                    originalFirstDayOfWeek = DayOfWeek.Saturday;
                    originalLastDayOfWeek = DayOfWeek.Friday;
                }
                else if (firstDayOfWeek == "Use start date")
                {
                    // The week begins on the start date's weekday and ends on the day before it.
                    // Example: a Wednesday start gives Wednesday-to-Tuesday weeks.
                    originalFirstDayOfWeek = startDate.DayOfWeek;
                    originalLastDayOfWeek = startDate.AddDays(-1).DayOfWeek;
                }

                // Pulls the start back to the week's first day, but never before the 1st of its
                // month. Example: with Sunday weeks, a Wednesday 10th moves to Sunday 7th, while a
                // Saturday 3rd stops at the 1st.
                while (startDate.DayOfWeek != originalFirstDayOfWeek && startDate.Day > 1)
                {
                    startDate = startDate.AddDays(-1);
                }

                // A static flag read by ScheduleItemComparer. It stays set for the whole run and
                // is cleared in the finally block below.
                ScheduleItemComparer.GroupByCalendarDataSource = (GetTemplateOption(OPTION_SORT_ORDER).ToString() ==
                                                                   OPTION_SORT_BY_CALENDAR_DATA_SOURCE);

                status.StartOperation("Retrieving data from calendar sources...", 50);
                // Calendar data for the whole run is loaded once, from the adjusted start date to
                // last. Each week later asks the same collection for its slice with
                // GetItemsInRange.
                calendars.Initialize(startDate, last, status);
                status.EndOperation();

                status.StartOperation("Preparing output...", 60);

                // Sheet names use the month abbreviation. The year is appended only when startDate
                // and last fall in different years, which keeps month names unique across a year
                // boundary.
                var format = "MMM";

                if (startDate.Year != last.Year)
                {
                    format = "MMM yyyy";
                }

                Worksheet templateWorksheet = workbook.Sheets[1];
                // The names are rescoped to the template sheet before any copy is made. Each copy
                // is then read through its own ws.Names for the DayName and DayNumber cells.
                ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, templateWorksheet);

                Worksheet previousWs = templateWorksheet;
                // A scratch sheet is added after the last sheet and hidden. It holds testCell for
                // the text measurements in WrapCellText and is deleted after the last month.
                Worksheet masterWs = workbook.Sheets.Add(Type.Missing, workbook.Sheets[workbook.Sheets.Count]);
                masterWs.Visible = XlSheetVisibility.xlSheetHidden;

                // Used to test if a cell can be word-wrapped before actually trying it...need to have it off-screen so it does not flash repaint
                Range testCell = masterWs.Cells[1, 1];

                if (_wrapText)
                {
                    // The normal style is updated only in wrap mode, the one mode in which
                    // WrapCellText measures text heights.
                    ExcelUtils.UpdateNormalStyle(workbook, templateWorksheet, _overrideFontSize, calendars);
                }

                var currentDate = startDate;
                var currentDateEnd = startDate.AddDays(7).AddMinutes(-1);

                status.EndOperation();

                // Each month gets an equal share of 40 progress points, added to
                // status.PercentComplete when the month starts. Example: 4 months gives 10 points
                // each.
                var perMonthDelta = 40.0 / numberOfMonths;

                for (var i = 1; i <= numberOfMonths; i++)
                {
                    // startDate is the first visible day of this month: the adjusted start for the
                    // first month and the 1st for every later month. currentDate then steps back
                    // to the week's start, which can fall in the previous month.
                    currentDate = startDate;
                    var expectedMonth = startDate.Month;
                    var weeksInMonth = 1;

                    while (currentDate.DayOfWeek != originalFirstDayOfWeek)
                    {
                        currentDate = currentDate.AddDays(-1);
                    }

                    // Counts how many 7-day steps from the first week's start stay inside the month.
                    // Example: a Saturday 1st of a 31-day month, in Sunday-first weeks, gives steps
                    // on the 2nd, 9th, 16th, 23rd and 30th, so 6 weeks.
                    var stepper = currentDate.AddDays(7);
                    while (stepper.Month == expectedMonth)
                    {
                        weeksInMonth++;
                        stepper = stepper.AddDays(7);
                    }

                    // The end of the first displayed week, 23:59 on its last weekday. The populate
                    // loop below recomputes currentDateEnd for each week.
                    currentDateEnd = currentDate.AddDays(1).AddMinutes(-1);

                    while (currentDateEnd.DayOfWeek != originalLastDayOfWeek)
                    {
                        currentDateEnd = currentDateEnd.AddDays(1);
                    }

                    status.StartOperation("Processing " + startDate.ToString("MMMM yyyy") + "...",
                                          status.PercentComplete + perMonthDelta);
                    // The copy is placed right after the previous month's sheet, so it sits at
                    // previousWs.Index + 1. Moving previousWs forward keeps the months in order.
                    templateWorksheet.Copy(Type.Missing, previousWs);

                    Worksheet ws = workbook.Sheets[previousWs.Index + 1];

                    ExcelUtils.SetWorkSheetName(workbook, ws, startDate.ToString(format));

                    previousWs = ws;

                    var names = ws.Names;
                    // The names are rotated so that DayName1 holds the configured first day.
                    // Sunday order is the default and is used when no case below matches.
                    var dayNames = new[]
                                   {
                                       cultureInfo.GetDayName(DayOfWeek.Sunday),
                                       cultureInfo.GetDayName(DayOfWeek.Monday),
                                       cultureInfo.GetDayName(DayOfWeek.Tuesday),
                                       cultureInfo.GetDayName(DayOfWeek.Wednesday),
                                       cultureInfo.GetDayName(DayOfWeek.Thursday),
                                       cultureInfo.GetDayName(DayOfWeek.Friday),
                                       cultureInfo.GetDayName(DayOfWeek.Saturday)
                                   };

                    switch (originalFirstDayOfWeek)
                    {
                        case DayOfWeek.Monday:
                            dayNames = new[]
                                       {
                                           cultureInfo.GetDayName(DayOfWeek.Monday),
                                           cultureInfo.GetDayName(DayOfWeek.Tuesday),
                                           cultureInfo.GetDayName(DayOfWeek.Wednesday),
                                           cultureInfo.GetDayName(DayOfWeek.Thursday),
                                           cultureInfo.GetDayName(DayOfWeek.Friday),
                                           cultureInfo.GetDayName(DayOfWeek.Saturday),
                                           cultureInfo.GetDayName(DayOfWeek.Sunday)
                                       };
                            break;
                        case DayOfWeek.Tuesday:
                            dayNames = new[]
                                       {
                                           cultureInfo.GetDayName(DayOfWeek.Tuesday),
                                           cultureInfo.GetDayName(DayOfWeek.Wednesday),
                                           cultureInfo.GetDayName(DayOfWeek.Thursday),
                                           cultureInfo.GetDayName(DayOfWeek.Friday),
                                           cultureInfo.GetDayName(DayOfWeek.Saturday),
                                           cultureInfo.GetDayName(DayOfWeek.Sunday),
                                           cultureInfo.GetDayName(DayOfWeek.Monday)
                                       };
                            break;
                        case DayOfWeek.Wednesday:
                            dayNames = new[]
                                       {
                                           cultureInfo.GetDayName(DayOfWeek.Wednesday),
                                           cultureInfo.GetDayName(DayOfWeek.Thursday),
                                           cultureInfo.GetDayName(DayOfWeek.Friday),
                                           cultureInfo.GetDayName(DayOfWeek.Saturday),
                                           cultureInfo.GetDayName(DayOfWeek.Sunday),
                                           cultureInfo.GetDayName(DayOfWeek.Monday),
                                           cultureInfo.GetDayName(DayOfWeek.Tuesday)
                                       };
                            break;
                        case DayOfWeek.Thursday:
                            dayNames = new[]
                                       {
                                           cultureInfo.GetDayName(DayOfWeek.Thursday),
                                           cultureInfo.GetDayName(DayOfWeek.Friday),
                                           cultureInfo.GetDayName(DayOfWeek.Saturday),
                                           cultureInfo.GetDayName(DayOfWeek.Sunday),
                                           cultureInfo.GetDayName(DayOfWeek.Monday),
                                           cultureInfo.GetDayName(DayOfWeek.Tuesday),
                                           cultureInfo.GetDayName(DayOfWeek.Wednesday)
                                       };
                            break;
                        case DayOfWeek.Friday:
                            dayNames = new[]
                                       {
                                           cultureInfo.GetDayName(DayOfWeek.Friday),
                                           cultureInfo.GetDayName(DayOfWeek.Saturday),
                                           cultureInfo.GetDayName(DayOfWeek.Sunday),
                                           cultureInfo.GetDayName(DayOfWeek.Monday),
                                           cultureInfo.GetDayName(DayOfWeek.Tuesday),
                                           cultureInfo.GetDayName(DayOfWeek.Wednesday),
                                           cultureInfo.GetDayName(DayOfWeek.Thursday)
                                       };
                            break;
                        case DayOfWeek.Saturday:
                            dayNames = new[]
                                       {
                                           cultureInfo.GetDayName(DayOfWeek.Saturday),
                                           cultureInfo.GetDayName(DayOfWeek.Sunday),
                                           cultureInfo.GetDayName(DayOfWeek.Monday),
                                           cultureInfo.GetDayName(DayOfWeek.Tuesday),
                                           cultureInfo.GetDayName(DayOfWeek.Wednesday),
                                           cultureInfo.GetDayName(DayOfWeek.Thursday),
                                           cultureInfo.GetDayName(DayOfWeek.Friday)
                                       };
                            break;
                    }

                    for (var j = 1; j <= 7; j++)
                    {
                        // Names that come back null are skipped, so a template may omit a day-name
                        // cell.
                        var name = names.Item("DayName" + j);

                        if (name != null)
                        {
                            name.RefersToRange.Value = dayNames[j - 1];
                        }
                    }

                    var dayNumber1Cell = names.Item("DayNumber1").RefersToRange;
                    // Counts the rows of the week block below the day-number row, not counting the
                    // block's last row. Example: DayNumber1 in row 4 and a 10-row used range give
                    // 5.
                    var monthRows = ws.UsedRange.Rows.Count - dayNumber1Cell.Row - 1;
                    // How many item rows to add or remove so that the block has exactly
                    // _maxRowsPerDay item rows. Example: 5 template rows and a limit of 14 give
                    // +9.
                    var rowDelta = _maxRowsPerDay - monthRows;

                    if (rowDelta > 0)
                    {
                        // Inserts rowDelta rows starting two rows below the day numbers, copying
                        // the format from above. Example: day row 4 and rowDelta 9 insert rows 6
                        // to 14.
                        var anchor = ws.Cells[dayNumber1Cell.Row + 2, 1];
                        var paste = ws.Cells[dayNumber1Cell.Row + rowDelta + 1, 1];
                        ws.Range[anchor.EntireRow, paste.EntireRow].Insert(XlInsertShiftDirection.xlShiftDown,
                                                                                   XlInsertFormatOrigin.
                                                                                       xlFormatFromLeftOrAbove);
                    }
                    else if (rowDelta < 0)
                    {
                        // Deletes -rowDelta rows directly below the day numbers. Example: day row
                        // 4 and rowDelta -6 delete rows 5 to 10.
                        var anchor = ws.Cells[dayNumber1Cell.Row + 1, 1];
                        var paste = ws.Cells[dayNumber1Cell.Row - rowDelta, 1];
                        ws.Range[anchor.EntireRow, paste.EntireRow].Delete(XlDeleteShiftDirection.xlShiftUp);
                    }

                    // The item rows after the insert or delete, plus the day-number row and the
                    // spacer, give the new block height.
                    monthRows += rowDelta + 2;

                    // The block runs from the day-number row to its overflow row. rowIndex is the
                    // first row after it, where the second week will be pasted.
                    var startCell = ws.Cells[dayNumber1Cell.Row, 1];
                    var endCell = ws.Cells[dayNumber1Cell.Row + monthRows - 1, 1];
                    var daysToCells = new Dictionary<DateTime, Range>();
                    var iterDate = currentDate;
                    var rowIndex = endCell.Row + 1;
                    var colIndices = new List<int>();

                    // Search for published columns
                    for (var j = 1; j <= 7; j++)
                    {
                        // Records the seven day columns in name order. Each in-month date is
                        // written to its cell and added to daysToCells; days from a neighbouring
                        // month get an empty cell and no entry, so PopulateItems and
                        // FindAvailableCell skip them.
                        var name = names.Item("DayNumber" + j);
                        colIndices.Add(name.RefersToRange.Column);

                        if (iterDate.Month == expectedMonth)
                        {
                            name.RefersToRange.Value = iterDate;
                            daysToCells.Add(iterDate, name.RefersToRange);
                        }
                        else
                        {
                            name.RefersToRange.Value = null;
                        }

                        iterDate = iterDate.AddDays(1);
                    }

                    // Copy the week block for each remaining week
                    for (var row = 2; row <= weeksInMonth; row++)
                    {
                        var columnRow = ws.Rows[startCell.Row];
                        var columnTemplate = ws.Rows[endCell.Row];
                        // Pastes the whole first-week block, rows startCell to endCell, at
                        // rowIndex. Items are placed only after every week exists, so each paste
                        // carries just the template formatting and the first week's dates, which
                        // the loop below overwrites.
                        ws.Range[columnRow.EntireRow, columnTemplate.EntireRow].Copy(ws.Rows[rowIndex]);

                        foreach (var col in colIndices)
                        {
                            var name = ws.Cells[rowIndex, col];

                            if (iterDate.Month == expectedMonth)
                            {
                                name.Value = iterDate;
                                daysToCells.Add(iterDate, name);
                            }
                            else
                            {
                                name.Value = null;
                            }

                            iterDate = iterDate.AddDays(1);
                        }

                        // Example: a 16-row block starting at row 4 puts the weeks at rows 4, 20,
                        // 36 and so on.
                        rowIndex += monthRows;
                    }

                    status.EndOperation();

                    iterDate = currentDate;

                    // Moves from the week start to the 1st of the month when the first week began
                    // in the previous month.
                    while (iterDate.Month != expectedMonth)
                    {
                        iterDate = iterDate.AddDays(1);
                    }

                    // Maps a worksheet row to the columns already used in it. It is shared by
                    // every week of the month: PopulateItems, FindAvailableCell and WrapCellText
                    // read and extend it, and CondenseUnusedRows reads it.
                    var populatedCells = new Dictionary<int, List<int>>();
                    IList<IScheduleItem> items = null;
                    var monthItems = new List<IScheduleItem>();

                    // Populate week by week
                    for (var row = 1; row <= weeksInMonth; row++)
                    {
                        // The week range ends at 23:59 on its last weekday. In the month's final
                        // week the loop stops on the first day past the month, so the range can
                        // reach 23:59 of the next month's 1st; those dates have no cell and
                        // PopulateItems skips them.
                        currentDateEnd = iterDate.AddMinutes(1439);


                        while (currentDateEnd.DayOfWeek != originalLastDayOfWeek && currentDateEnd.Month == expectedMonth)
                        {
                            currentDateEnd = currentDateEnd.AddDays(1);
                        }

                        items = calendars.GetItemsInRange(iterDate, currentDateEnd, true, true, true, false);
                        // Every week's items are kept for the legend inserted after the month is
                        // laid out.
                        monthItems.AddRange(items);
                        PopulateItems(workbook, ws, testCell, iterDate,
                                      currentDateEnd, daysToCells,
                                      populatedCells, items);

                        // Starts the next week at midnight of the day after this range.
                        iterDate = currentDateEnd.AddMinutes(1);
                    }

                    // Condensing runs only when the minimum is below the item-row limit, because
                    // otherwise no row could lie far enough below a day number to be deleted.
                    if (_condenseUnusedRows && _minRowsPerDay < _maxRowsPerDay)
                    {
                        CondenseUnusedRows(ws, daysToCells, populatedCells);
                    }

                    // Runs after condensing, so page breaks use the final row positions of the
                    // week blocks.
                    SplitPages(ws, daysToCells);

                    if (_resizeColumns)
                    {
                        ExcelUtils.FitToPage(ws);
                    }

                    // The legend uses the items of every week of the month.
                    ExcelUtils.InsertLegend(names, workbook, monthItems);
                    ExcelUtils.InsertMiniMonthCalendar(names, workbook, startDate);

                    var tmpNewStart = startDate.AddMonths(1);
                    // Every month after the first starts on the 1st. Only the first month uses the
                    // stepped-back start date.
                    startDate = new DateTime(tmpNewStart.Year, tmpNewStart.Month, 1);
                }

                // Both deletions happen only when every month finished. After an exception the
                // template and the hidden scratch sheet remain in the workbook.
                templateWorksheet.Delete();
                masterWs.Delete();
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
            finally
            {
                ScheduleItemComparer.GroupByCalendarDataSource = false;
            }
        }

        /// <summary>
        /// Finds an available cell.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <param name="names">The names.</param>
        /// <param name="dateToNameMap">The date to name map.</param>
        /// <param name="dateToKnownOffsetMap">The date to known offset map.</param>
        /// <param name="populatedCells">The populated cells.</param>
        /// <param name="date">The date.</param>
        /// <param name="maxRows">The max rows.</param>
        /// <returns>An available range cell, or <c>null</c> if none found.</returns>
        private static Range FindAvailableCell(Worksheet ws, Names names, Dictionary<DateTime, Range> dateToNameMap, Dictionary<DateTime, int> dateToKnownOffsetMap, Dictionary<int, List<int>> populatedCells, DateTime date, int maxRows)
        {
            // Scans the date's column below its day number for the first row, at offsets 1 to
            // maxRows, that populatedCells does not mark for that column. It returns null when
            // there is none or when the date has no cell. The caller, not this method, marks the
            // returned cell as used.
            Range cell = null;

            if (dateToNameMap.ContainsKey(date))
            {
                var row = dateToNameMap[date];
                var offset = 1;

                if (dateToKnownOffsetMap.ContainsKey(date))
                {
                    // Resumes below the last row tried for this date during the current
                    // PopulateItems call. Once the rows are used up, the stored offset exceeds
                    // maxRows, so later calls return null at once.
                    offset = dateToKnownOffsetMap[date];
                }

                var currRow = row.Row;
                var currCol = row.Column;

                while (cell == null && offset <= maxRows)
                {
                    // Example: day number in row 10 with rows 11 and 12 taken. The scan tries
                    // offsets 1, 2 and 3, returns row 13 and stores 4 for the next item on that
                    // date.
                    currRow = row.Row + offset;

                    if (!populatedCells.ContainsKey(currRow) || !populatedCells[currRow].Contains(currCol))
                    {
                        cell = ws.Cells[currRow, currCol];
                    }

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
            }

            return cell;
        }

        /// <summary>
        /// Condenses the unused rows.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <param name="dayRangeCells">The day range cells.</param>
        /// <param name="populatedCells">The populated cells.</param>
        private void CondenseUnusedRows(Worksheet ws, Dictionary<DateTime, Range> dayRangeCells, Dictionary<int, List<int>> populatedCells)
        {
            // Gathers the distinct day-number rows, one per week, sorted so that index 0 is the
            // first week's row and the bottom bound of the scan.
            var uniqueCellRows = new List<int>();

            foreach (var cell in dayRangeCells.Values)
            {
                if (cell != null && !uniqueCellRows.Contains(cell.Row))
                {
                    uniqueCellRows.Add(cell.Row);
                }
            }

            uniqueCellRows.Sort();

            // Works upward from the row above the last used row, so each deletion shifts only rows
            // already checked. The row numbers still to be tested, and the keys in populatedCells
            // and uniqueCellRows for them, stay valid.
            for (var row = ws.UsedRange[ws.UsedRange.Rows.Count, 1].Row - 1; row > uniqueCellRows[0]; row--)
            {
                // A row is a candidate only when no column in it holds an item, it is not a
                // day-number row, and the row below is not a day-number row. The last condition
                // keeps the row just above each week, the previous week's overflow row.
                if (!populatedCells.ContainsKey(row) && !uniqueCellRows.Contains(row) && !uniqueCellRows.Contains(row + 1))
                {
                    var spaceUnused = 0;
                    var gapRow = row;

                    while (gapRow >= 1)
                    {
                        if (uniqueCellRows.Contains(gapRow))
                        {
                            break;
                        }

                        gapRow--;
                        spaceUnused++;
                    }

                    // spaceUnused is the distance up to the nearest day-number row. Example: day
                    // numbers in row 4 and a minimum of 6 delete empty rows from row 10 down, and
                    // keep rows 5 to 9.
                    if (spaceUnused >= _minRowsPerDay)
                    {
                        ws.Cells[row, 1].EntireRow.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Populates the cell.
        /// </summary>
        /// <param name="calendarCell">The calendar cell.</param>
        /// <param name="cell">The cell.</param>
        /// <param name="item">The item, or <c>null</c> if aggregate item count.</param>
        private void PopulateCell(ScheduleItemCell calendarCell, Range cell, IScheduleItem item = null)
        {
            // Writes the item text and its format to one cell. A font size override wins;
            // otherwise the appearance size is applied only when it is above 1, and the font name
            // only when one is set.
            cell.Value = calendarCell.Text;

            if (_overrideFontSize.HasValue)
            {
                cell.Font.Size = _overrideFontSize.Value;
            }
            else if (calendarCell.Appearance.FontSize > 1)
            {
                cell.Font.Size = calendarCell.Appearance.FontSize;
            }

            if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
            {
                cell.Font.Name = calendarCell.Appearance.FontName;
            }

            cell.Font.Bold = calendarCell.Appearance.IsBold;
            cell.Font.Italic = calendarCell.Appearance.IsItalic;
            cell.Font.Underline = calendarCell.Appearance.IsUnderline;
            ExcelUtils.FormatCellText(cell);

            // Multi-day and all-day items, or every item when the background-only option is off,
            // use the item's own foreground color.
            if (!_onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay)
            {
                cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
            }
            else
            {
                // Use greatest contrast so the color coding is still obvious
                if (calendarCell.Appearance.BorderColor.A != 0 && calendarCell.Appearance.BorderColor.ToArgb() != Color.White.ToArgb())
                {
                    // The border color is used only when it is not fully transparent and not
                    // white; the same test then applies to the background color, and the
                    // foreground color comes last.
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

            // Alignments other than these three leave the cell's existing alignment unchanged.
            switch (calendarCell.Appearance.HorizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    cell.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                    break;
                case HorizontalAlignment.Left:
                    cell.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                    break;
                case HorizontalAlignment.Right:
                    cell.HorizontalAlignment = XlHAlign.xlHAlignRight;
                    break;
            }

            // Uses the same condition as the font color, so a timed item with a transparent fill
            // shows its color code only through its text.
            if (!_onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay)
            {
                cell.Interior.Color = ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);
            }
            else
            {
                cell.Interior.Color = ColorTranslator.ToOle(Color.Transparent);
            }

            UpdateBorder(calendarCell, cell);

            // A comment is added only when the tooltip differs from the cell text. Clearing first
            // keeps one comment per cell when the cell is written again.
            if (!string.IsNullOrEmpty(calendarCell.Tooltip) && calendarCell.Text != calendarCell.Tooltip)
            {
                cell.ClearComments();
                var comment = cell.AddComment(calendarCell.Tooltip);
                comment.Shape.TextFrame.AutoSize = true;

                // Caps the width at 400 points and keeps the area. Example: 600 by 50 becomes 400
                // by 75.
                if (comment.Shape.Width > 400)
                {
                    var area = comment.Shape.Width * comment.Shape.Height;
                    comment.Shape.Width = 400;
                    comment.Shape.Height = area / 400;
                }
            }

            // Wrap mode turns shrinking off, and shrink mode turns wrapping off. The don't-wrap
            // choice turns both off.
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
        /// Populates the items.
        /// </summary>
        /// <param name="wb">The wb.</param>
        /// <param name="ws">The ws.</param>
        /// <param name="testCell">The test cell.</param>
        /// <param name="firstVisibleDate">The first visible date.</param>
        /// <param name="lastVisibleDate">The last visible date.</param>
        /// <param name="dateToRangeMap">The date to range map.</param>
        /// <param name="populatedCells">The populated cells.</param>
        /// <param name="items">The items.</param>
        private void PopulateItems(Workbook wb, Worksheet ws, Range testCell, DateTime firstVisibleDate, DateTime lastVisibleDate,
                                   Dictionary<DateTime, Range> dateToRangeMap, Dictionary<int, List<int>> populatedCells,
                                   IList<IScheduleItem> items)
        {
            // Places one week's items. Each item fills one cell per run of adjacent day columns,
            // merged across the days of the run. moreCells gathers per date the items that found
            // no free row, and dateToNextPossibleCellRow holds FindAvailableCell's per-date
            // offsets for this week only.
            var moreCells = new Dictionary<DateTime, MoreItemInfo>();
            var dateToNextPossibleCellRow = new Dictionary<DateTime, int>();
            var names = ws.Names;

            foreach (var item in items)
            {
                var calendarCell = new ScheduleItemCell();
                calendarCell.Initialize(item, _timeFormat, _showStartTime, _showEndTime, _showLocation, _showDescription, _showTooltips, false, false, _boldTimeText, _boldTitleText);
                var startDate = item.StartDateTime.Date;
                var endDate = item.EndDateTime.Date;
                var currentDate = item.StartDateTime.Date;

                // True when this item is the last in the list whose date span covers its own span.
                // WrapCellText then lets this item grow one row further, into the overflow row.
                var isLastItemOnDate = items.LastOrDefault(x => x.StartDateTime.Date <= startDate && x.EndDateTime.Date >= endDate) == item;
                Range cellToModify = null;
                Range lastCell = null;
                Range resolvedDataName = null;
                var startCol = -1;
                var endCol = -1;
                var prevRow = -1;
                var prevCol = -1;

                // Items that started before this week begin at the week's first visible day.
                if (currentDate < firstVisibleDate)
                {
                    currentDate = firstVisibleDate;
                }

                while (currentDate <= item.EndDateTime.Date && currentDate <= lastVisibleDate.Date)
                {
                    // Days without a cell, such as days outside the month, are stepped over.
                    if (!dateToRangeMap.TryGetValue(currentDate, out resolvedDataName))
                    {
                        currentDate = currentDate.AddDays(1);
                        continue;
                    }

                    lastCell = resolvedDataName;

                    var nextCalculatedCol = resolvedDataName.Column;

                    // A day continues the current run only when its column is exactly one to the
                    // right of prevCol. Any other column, including the first day of the next week
                    // row, starts a new run. Example: columns 3 then 4 continue; column 7 then 1
                    // restarts.
                    if (prevCol <= 0 || nextCalculatedCol <= prevCol || nextCalculatedCol > (prevCol + 1))
                    {
                        prevCol = nextCalculatedCol;
                        prevRow = -1;
                    }

                    var newRow = false;

                    if (prevRow == -1)
                    {
                        // Before a new run starts, the previous run's cell is measured and grown
                        // by WrapCellText.
                        if (cellToModify != null)
                        {
                            WrapCellText(wb, ws, testCell, populatedCells, calendarCell, cellToModify, lastCell, startCol, endCol, isLastItemOnDate);
                            cellToModify = null;
                        }

                        cellToModify = FindAvailableCell(ws, names, dateToRangeMap, dateToNextPossibleCellRow, populatedCells, currentDate, _maxRowsPerDay);

                        if (cellToModify == null)
                        {
                            // With no free row, the item goes to the overflow row at offset
                            // _maxRowsPerDay + 1. Its text is collected in moreCells, and the cell
                            // is written after all items are placed.
                            cellToModify = ws.Cells[resolvedDataName.Row + _maxRowsPerDay + 1, resolvedDataName.Column];

                            if (!moreCells.ContainsKey(currentDate))
                            {
                                cellToModify.Value = "";
                                moreCells.Add(currentDate, new MoreItemInfo(cellToModify, calendarCell));
                            }
                            else
                            {
                                moreCells[currentDate].Items.Add(calendarCell);
                            }

                            if (!populatedCells.ContainsKey(cellToModify.Row))
                            {
                                populatedCells.Add(cellToModify.Row, new List<int>());
                            }
                            populatedCells[cellToModify.Row].Add(cellToModify.Column);

                            currentDate = currentDate.AddDays(1);
                            continue;
                        }

                        // The run starts and ends at this column, and the cell is marked as used
                        // so later items and wrap growth avoid it.
                        prevCol = cellToModify.Column;
                        startCol = prevCol;
                        endCol = prevCol;

                        if (!populatedCells.ContainsKey(cellToModify.Row))
                        {
                            populatedCells.Add(cellToModify.Row, new List<int>());
                        }

                        populatedCells[cellToModify.Row].Add(cellToModify.Column);
                    }
                    else
                    {
                        if (cellToModify != null)
                        {
                            // Extends the run one column to the right and merges it. Merging keeps
                            // the text from the first cell, so newRow skips PopulateCell and only
                            // the border is updated across the wider range.
                            var nextCell = ws.Cells[cellToModify.Row, prevCol + 1];
                            prevCol++;
                            populatedCells[cellToModify.Row].Add(prevCol);
                            endCol = prevCol;
                            cellToModify = ws.Range[cellToModify, nextCell];
                            cellToModify.UnMerge();
                            cellToModify.Merge();
                            newRow = true;
                            UpdateBorder(calendarCell, cellToModify);
                        }
                    }

                    if (cellToModify == null)
                    {
                        // No available cell, so do not populate anything
                        break;
                    }

                    // prevRow set to the cell's row lets the next adjacent day extend this cell
                    // instead of searching again.
                    if (!newRow)
                    {
                        prevRow = cellToModify.Row;
                        PopulateCell(calendarCell, cellToModify, item);
                    }

                    currentDate = currentDate.AddDays(1);
                }

                // Handles the item's last run, or its only one, which no later segment break has
                // measured yet.
                WrapCellText(wb, ws, testCell, populatedCells, calendarCell, cellToModify, lastCell, startCol, endCol, isLastItemOnDate);
            }

            foreach (var moreInfo in moreCells.Values)
            {
                var cell = moreInfo.Cell;
                var itemCount = moreInfo.Items.Count;

                // One overflowed item on a date is shown in full in the overflow cell. Two or more
                // are shown as a count, with all their texts in one comment.
                if (itemCount == 1)
                {
                    PopulateCell(moreInfo.Items[0], cell);
                    cell.VerticalAlignment = XlVAlign.xlVAlignTop;
                }
                else
                {
                    var combinedTooltip = "";
                    
                    foreach (var singleItem in moreInfo.Items)
                    {
                        if (!string.IsNullOrEmpty(singleItem.Text))
                        {
                            // Bold tags are removed from each text, each item ends with a newline,
                            // and a blank line is added when descriptions are shown. Trim drops
                            // the final newlines.
                            combinedTooltip = combinedTooltip + singleItem.Text.Replace("<b>", "").Replace("</b>", "") + "\n";

                            if (_showDescription)
                            {
                                combinedTooltip = combinedTooltip + "\n";
                            }
                        }
                    }

                    combinedTooltip = combinedTooltip.Trim();

                    // Example: three overflowed items give +3 more.
                    cell.Value = "+" + itemCount + " more";
                    cell.ClearComments();
                    var comment = cell.AddComment(combinedTooltip);
                    comment.Shape.TextFrame.AutoSize = true;

                    if (comment.Shape.Width > 400)
                    {
                        var area = comment.Shape.Width * comment.Shape.Height;
                        comment.Shape.Width = 400;
                        comment.Shape.Height = area / 400;
                    }

                    if (!populatedCells.ContainsKey(cell.Row))
                    {
                        populatedCells.Add(cell.Row, new List<int>());
                    }

                    populatedCells[cell.Row].Add(cell.Column);
                }
            }
        }

        /// <summary>
        /// Splits the pages.
        /// </summary>
        /// <param name="ws">The ws.</param>
        /// <param name="dateToRangeMap">The date to range map.</param>
        private void SplitPages(Worksheet ws, Dictionary<DateTime, Range> dateToRangeMap)
        {
            var sortedDates = new List<DateTime>();

            foreach (var date in dateToRangeMap.Keys)
            {
                sortedDates.Add(date);
            }

            sortedDates.Sort();

            var pageBreakRows = new List<int>();
            var originalDateRows = new List<int>();

            // Takes the row of every seventh date in sorted order. Because all dates of a week row
            // share one day-number row, these are day-number rows, sorted afterwards for the range
            // checks below.
            for (var i = 0; i < sortedDates.Count; i += 7)
            {
                originalDateRows.Add(dateToRangeMap[sortedDates[i]].Row);
            }

            originalDateRows.Sort();

            // Determine where breaks need to be inserted, but assume we will insert
            // them all at once, so they're not pre-moved if doing a row above
            var lastRow = originalDateRows.Last();
            var expectedPage = 1;

            // Example: a last row of 100 gives break targets 39, 78 and 117.
            for (var i = 0; i < lastRow; i += _rowsPerPage)
            {
                pageBreakRows.Add(expectedPage * _rowsPerPage);
                expectedPage++;
            }

            for (var index = 0; index < pageBreakRows.Count; index++)
            {
                var pageRow = pageBreakRows[index];

                for (var i = 0; i < originalDateRows.Count; i++)
                {
                    var start = originalDateRows[i];
                    var end = start;

                    if (i < (originalDateRows.Count - 1))
                    {
                        end = originalDateRows[i + 1] - 1;
                    }
                    else
                    {
                        end = ws.UsedRange.Rows.Count;
                    }

                    // Finds the week block that strictly contains the target row, from its
                    // day-number row to the row before the next block, or to the used-row count
                    // for the last block.
                    if (start <= pageRow && end > pageRow)
                    {
                        var pageCell = ws.Cells[start, 1];

                        // HPageBreaks.Add puts the break above the given cell, so the whole week
                        // block starts on the new page.
                        ws.HPageBreaks.Add(ws.Range[pageCell, pageCell]);

                        // Later targets move up by the same distance, so each page is measured
                        // from the break actually set. Example: target 39 inside a block starting
                        // at row 34 breaks at 34 and moves 78 to 73.
                        var delta = (pageRow - start);

                        for (var j = index; j < pageBreakRows.Count; j++)
                        {
                            pageBreakRows[j] -= delta;
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the border.
        /// </summary>
        /// <param name="calendarCell">The calendar cell.</param>
        /// <param name="cell">The cell.</param>
        private void UpdateBorder(ScheduleItemCell calendarCell, Range cell)
        {
            // Borders change only when the border color is not fully transparent and the item
            // keeps its colors under the background-only rule.
            if (calendarCell.Appearance.BorderColor.A != 0 && (!_onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay))
            {
                try
                {
                    var borderColor = ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);

                    // Rewrites only when the color or line style differs, which skips repeated
                    // formatting on merged ranges. Any exception while reading or setting the
                    // borders is discarded.
                    if (cell.Borders.Color != borderColor ||
                        cell.Borders.LineStyle.ToString() != XlLineStyle.xlContinuous.ToString())
                    {
                        cell.FormatConditions.Delete();
                        cell.Borders.LineStyle = XlLineStyle.xlContinuous;
                        cell.Borders.Color = borderColor;
                        cell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(calendarCell.Appearance.BorderThickness);
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Wraps the cell text.
        /// </summary>
        /// <param name="wb">The wb.</param>
        /// <param name="ws">The ws.</param>
        /// <param name="testCell">The test cell.</param>
        /// <param name="populatedCells">The populated cells.</param>
        /// <param name="calendarCell">The calendar cell.</param>
        /// <param name="cell">The cell.</param>
        /// <param name="resolvedDataName">Name of the resolved data.</param>
        /// <param name="startCol">The start col.</param>
        /// <param name="endCol">The end col.</param>
        /// <param name="isLastItemOnDate">if set to <c>true</c> [is last item on date].</param>
        /// <returns>The new range.</returns>
        private Range WrapCellText(Workbook wb, Worksheet ws, Range testCell, Dictionary<int, List<int>> populatedCells, ScheduleItemCell calendarCell, Range cell, Range resolvedDataName, int startCol, int endCol, bool isLastItemOnDate)
        {
            // Runs only in wrap mode and for a written cell with a known day cell. It measures the
            // text on the hidden scratch cell, then merges the item downward over free rows so
            // that the wrapped text fits.
            if (_wrapText && cell != null && cell.Value != null && resolvedDataName != null)
            {
                testCell.Value = calendarCell.Text;

                if (_overrideFontSize.HasValue)
                {
                    testCell.Font.Size = _overrideFontSize.Value;
                }
                else if (calendarCell.Appearance.FontSize > 1)
                {
                    testCell.Font.Size = calendarCell.Appearance.FontSize;
                }

                if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
                {
                    testCell.Font.Name = calendarCell.Appearance.FontName;
                }

                // Number of columns in the item's range. The single-column width below is
                // multiplied by it.
                var originalColumnWidth = cell.Columns.Count;

                testCell.Font.Bold = calendarCell.Appearance.IsBold;
                testCell.Font.Italic = calendarCell.Appearance.IsItalic;
                testCell.Font.Underline = calendarCell.Appearance.IsUnderline;
                ExcelUtils.FormatCellText(testCell);

                // Range.ColumnWidth is a double only when every column in the range has the same
                // width. Mixed widths skip the resize, and the scratch cell keeps its current
                // width.
                if (cell.ColumnWidth is double)
                {
                    // Attempt to narrow really wide items, in case it improves wrapping
                    try
                    {
                        // Excel limits column width to 255 characters, so the scratch width stays
                        // at or below 250. It grows in half-character steps until its point width
                        // reaches the target cell's.
                        testCell.ColumnWidth = Math.Min(cell.ColumnWidth * originalColumnWidth, 250);

                        while (testCell.Width < cell.Width && testCell.ColumnWidth < 250)
                        {
                            testCell.ColumnWidth = testCell.ColumnWidth + .5;
                        }
                    }
                    catch { }
                }

                testCell.WrapText = true;
                // AutoFit sets the scratch row to the height that the wrapped text needs in that
                // width.
                testCell.EntireRow.AutoFit();

                var newH = (double)testCell.Height;
                var curH = (double)cell.Height;

                if (newH > curH)
                {
                    var delta = newH / curH;
                    // The height ratio becomes extra rows. A fraction above 0.2 rounds up,
                    // otherwise down, and one is subtracted for the existing row. Example: 40 over
                    // 15 is 2.67, giving 2 extra rows; 31.5 over 15 is 2.1, giving 1.
                    var rowDelta = Convert.ToInt32(((delta - Math.Truncate(delta)) > .2 ? Math.Ceiling(delta) : Math.Floor(delta)) - 1);

                    // Find last row on this date, and don't expand past that row
                    var maxRow = resolvedDataName.Row + _maxRowsPerDay;
                    var dayConstraintHit = false;

                    // Only the last item covering its date may spill into the overflow row below
                    // the item rows.
                    if (isLastItemOnDate)
                    {
                        maxRow += 1;
                    }

                    // Example: day row 10, 14 item rows and a cell at row 22 cap rowDelta at 2, or
                    // at 3 for the last item.
                    if ((cell.Row + rowDelta) > maxRow)
                    {
                        rowDelta = (maxRow - cell.Row);
                        dayConstraintHit = true;
                    }

                    // Stops before the first row that already holds an item in any of the run's
                    // columns. Growth never covers another item.
                    for (var row = cell.Row + 1; row <= (cell.Row + rowDelta); row++)
                    {
                        if (populatedCells.ContainsKey(row))
                        {
                            for (var col = startCol; col <= endCol; col++)
                            {
                                if (populatedCells[row].Contains(col))
                                {
                                    rowDelta = (row - cell.Row) - 1;
                                    dayConstraintHit = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Growing merges the range from the cell down to its last row, marks those
                    // rows as used for the run's columns, and turns column fitting off.
                    if (rowDelta > 0)
                    {
                        _resizeColumns = false;

                        for (var row = cell.Row + 1; row <= (cell.Row + rowDelta); row++)
                        {
                            if (!populatedCells.ContainsKey(row))
                            {
                                populatedCells.Add(row, new List<int>());
                            }

                            for (var col = startCol; col <= endCol; col++)
                            {
                                populatedCells[row].Add(col);
                            }
                        }

                        var pasteCell = ws.Cells[cell.Row + rowDelta, endCol];
                        cell = ws.Range[cell, pasteCell];
                        cell.UnMerge();
                        cell.Merge();
                        UpdateBorder(calendarCell, cell);
                    }

                    // When the text could not get all the rows it needed, it is aligned to the top
                    // so its first lines stay visible.
                    if (dayConstraintHit)
                    {
                        cell.VerticalAlignment = XlVAlign.xlVAlignTop;
                    }
                }
            }

            return cell;
        }

        #region Nested type: ExcelAppearance

        /// <summary>
        /// Pairs an interior color and a font color as untyped objects, both set through the
        /// constructor.
        /// </summary>
        private struct ExcelAppearance
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ExcelAppearance" /> struct.
            /// </summary>
            /// <param name="interiorColor">Color of the interior.</param>
            /// <param name="fontColor">Color of the font.</param>
            public ExcelAppearance(object interiorColor, object fontColor)
                : this()
            {
                InteriorColor = interiorColor;
                FontColor = fontColor;
            }

            /// <summary>
            /// Gets or sets the color of the font.
            /// </summary>
            /// <value>The color of the font.</value>
            public object FontColor { get; set; }
            /// <summary>
            /// Gets or sets the color of the interior.
            /// </summary>
            /// <value>The color of the interior.</value>
            public object InteriorColor { get; set; }
        }

        #endregion
    }
}
