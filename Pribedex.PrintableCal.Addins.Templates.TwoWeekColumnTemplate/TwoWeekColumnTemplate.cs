/*
 * Fills an Excel workbook with a schedule of two weeks per worksheet. Generate reads every option
 * into instance fields, copies the first worksheet once per pair of weeks, deletes that master and
 * adds a hidden scratch sheet. Then, for each copy, it handles the two weeks in turn, writing date
 * headers, time labels and timed items. Timed items come from a MK.DayColumn grid and become
 * merged cell ranges. All-day and multiday items go through PopulateAllDayArea, which calls
 * FindAvailableAllDayCell to pick rows, PopulateAllDayCell to format them and WrapAllDayCellText
 * to measure text on the scratch sheet. A per-week map of taken rows and columns is shared by
 * these helpers, and the option fields must be set before any helper runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.Reflection;
using MK = Pribedex.PrintableCal.Common;
using INT = Pribedex.PrintableCal.Interfaces;
using XL = Microsoft.Office.Interop.Excel;
using System.Drawing;

namespace Pribedex.PrintableCal.Addins.Templates.TwoWeekColumnTemplate
{
	/// <summary>
	/// A printable schedule of two weeks per page, with columns for each day and rows for each timeslot.
	/// </summary>
	[Export(typeof(INT.ITemplate))]
	[ExportMetadata("Style", STYLE)]
	public class TwoWeekColumnTemplate : MK.TemplateBase
	{
		#region Private Variables

		/// <summary>
		/// These labels are both the captions shown to the user and the keys that Generate passes
		/// to GetTemplateOption, so a label and its lookup must stay identical.
		/// </summary>
		private static string OPTION_ITEM_FONT_SIZE = "Item font size:";
		private static string OPTION_ITEM_FONT_SIZE_DEFAULT = "Use default";
		private static string OPTION_MAX_ALL_DAY_ROWS = "Max. all-day rows:";
		private static string OPTION_MAX_COLUMNS_PER_DAY = "Max. columns/day:";
		private static string OPTION_NUMBER_OF_WEEKS = "Number of weeks:";
		private static string OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION = "Show blank line above description";
		private static string OPTION_SHOW_DESCRIPTION = "Show description";
		private static string OPTION_SHOW_END_TIME = "Show end time";
		private static string OPTION_SHOW_LOCATION = "Show location";
		private static string OPTION_SHOW_LOCATION_ON_SEPARATE_LINE = "Show location on separate line";
		private static string OPTION_SHOW_START_TIME = "Show start time";
		private static string OPTION_SHOW_TIME_ON_SEPARATE_LINE = "Show time on separate line";
		private static string OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA = "Show timed multiday items in all-day area";
		private static string OPTION_START_DATE = "Start date:";
		private static string OPTION_TEXT_BEHAVIOR = "All-day area text behavior:";
		/// <summary>
		/// The three text-behavior values are compared as strings against the combo box selection
		/// in Generate. Renaming one changes which branch of PopulateAllDayCell is taken.
		/// </summary>
		private static string OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT = "Don't wrap text";
		private static string OPTION_TEXT_BEHAVIOR_SHRINK_TEXT = "Shrink text to fit";
		private static string OPTION_TEXT_BEHAVIOR_WRAP_TEXT = "Wrap text";
		private static string OPTION_TIME_FORMAT = "Time format:";
		private static string OPTION_TIMESLOTS = "Timeslots:";
		private static string OPTION_USE_BOLD_TIMES = "Use bold text for item times";
		private static string OPTION_USE_BOLD_TITLE = "Use bold text for item titles";
		/// <summary>
		/// Used both as the MEF export metadata and as the style passed to the base constructor, so
		/// the two always agree.
		/// </summary>
		private const string STYLE = "Week - Columns, 2 Weeks/Page";

		/// <summary>
		/// These defaults are overwritten at the start of Generate from the template options. The
		/// helper methods read only these fields and never read the options directly.
		/// </summary>
		private bool _blankLineAboveDescription = true;
		private bool _boldTimeText = false;
		private bool _boldTitleText = false;
		/// <summary>
		/// PopulateAllDayArea treats the row at the date-name row plus this value plus one as the
		/// overflow "+N more" row.
		/// </summary>
		private int _maxAllDayRows = 6;
		/// <summary>
		/// Each day is widened or narrowed to exactly this many columns, and every all-day item is
		/// merged across this many columns per day.
		/// </summary>
		private int _maxColumnsPerDay = 6;
		/// <summary>
		/// Null means each item's own appearance font size is used, provided that size is greater
		/// than 1.
		/// </summary>
		private Nullable<int> _overrideFontSize = null;
		private bool _showDescription = true;
		private bool _showEndTime = false;
		private bool _showLocation = true;
		private bool _showLocationOnSeparateLine = true;
		private bool _showStartTime = true;
		private bool _showTimeOnSeparateLine = true;
		/// <summary>
		/// _wrapAllDayText and _shrinkAllDayText come from one combo box, so at most one of them is
		/// true. When both are false, text is neither wrapped nor shrunk.
		/// </summary>
		private bool _shrinkAllDayText = false;
		private bool _showTimedMultidayItemsInAllDayArea = true;
		private MK.TimeFormat _timeFormat;
		private bool _wrapAllDayText = true;

		#endregion Private Variables

		#region Constructors and Destructors

		/// <summary>
		/// Creates a new instance of TwoWeekColumnTemplate.
		/// </summary>
		public TwoWeekColumnTemplate()
			: base(STYLE)
		{
			// The options are added in the order they appear to the user. Options with dependentOn
			// are tied to the state of the named checkbox.
			TemplateOptions.Add(new MK.TemplateOptionStartWeekDate(OPTION_START_DATE, ""));
			TemplateOptions.Add(new MK.TemplateOptionComboBox(OPTION_NUMBER_OF_WEEKS, 2, 2, 100, 2));
			TemplateOptions.Add(new MK.TemplateOptionTimeslots(OPTION_TIMESLOTS, new MK.TimeslotOptionData() { TimeslotLength = TimeSpan.FromMinutes(30) }));
			TemplateOptions.Add(new MK.TemplateOptionComboBox(OPTION_MAX_COLUMNS_PER_DAY, 6, 2, 50));
			TemplateOptions.Add(new MK.TemplateOptionComboBox(OPTION_MAX_ALL_DAY_ROWS, 4, 3, 20));
			TemplateOptions.Add(new MK.TemplateOptionComboBox(OPTION_TEXT_BEHAVIOR, OPTION_TEXT_BEHAVIOR_WRAP_TEXT, new object[] { OPTION_TEXT_BEHAVIOR_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_SHRINK_TEXT }));
			// The first entry is a non-numeric string, so Int32.TryParse fails on it in Generate
			// and _overrideFontSize becomes null.
			TemplateOptions.Add(new MK.TemplateOptionComboBox(OPTION_ITEM_FONT_SIZE, OPTION_ITEM_FONT_SIZE_DEFAULT, new object[] { OPTION_ITEM_FONT_SIZE_DEFAULT, 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30 }));
			TemplateOptions.Add(new MK.TemplateOptionTimeFormat(OPTION_TIME_FORMAT, MK.TimeFormat.Numeric, dependentOn: OPTION_SHOW_START_TIME, dependentValue: true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA, true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_SHOW_END_TIME, false, dependentOn: OPTION_SHOW_START_TIME, dependentValue: true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_SHOW_TIME_ON_SEPARATE_LINE, false, dependentOn: OPTION_SHOW_START_TIME, dependentValue: true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_SHOW_LOCATION, true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_SHOW_LOCATION_ON_SEPARATE_LINE, false, dependentOn: OPTION_SHOW_LOCATION, dependentValue: true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_SHOW_DESCRIPTION, true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION, false, dependentOn: OPTION_SHOW_DESCRIPTION, dependentValue: true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_USE_BOLD_TIMES, false, dependentOn: OPTION_SHOW_START_TIME, dependentValue: true));
			TemplateOptions.Add(new MK.TemplateOptionCheckbox(OPTION_USE_BOLD_TITLE, false));

			// Each named cell checked here is read by name in Generate through ws.Names, for both
			// Week1 and Week2.
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1DateRange", "This name is used to determine where the first week date-range label should be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1AllDayRow1", "This name is used to determine where the first week all-day area begins. The name should reference the top-left cell in the area where all-day items are to be listed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1Date1", "This name is used to determine where the first week date number of the first day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1Date2", "This name is used to determine where the first week date number of the second day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1Date3", "This name is used to determine where the first week date number of the third day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1Date4", "This name is used to determine where the first week date number of the fourth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1Date5", "This name is used to determine where the first week date number of the fifth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1Date6", "This name is used to determine where the first week date number of the sixth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1Date7", "This name is used to determine where the first week date number of the seventh day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1DayName1", "This name is used to determine where the first week day-of-week name of the first day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1DayName2", "This name is used to determine where the first week day-of-week name of the second day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1DayName3", "This name is used to determine where the first week day-of-week name of the third day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1DayName4", "This name is used to determine where the first week day-of-week name of the fourth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1DayName5", "This name is used to determine where the first week day-of-week name of the fifth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1DayName6", "This name is used to determine where the first week day-of-week name of the sixth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1DayName7", "This name is used to determine where the first week day-of-week name of the seventh day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week1StartTime", "This name is used to determine where the first week time slots begin. The name should reference the cell where the first time slot label is to be placed, such as 7:00 AM.", INT.ValidationResultType.Error));
			// Generate reads the all-day area as the rows from WeekNAllDayRow1 down to the row
			// just above WeekNStartTime. This rule requires at least 3 rows between them.
			ValidationRules.Add(new MK.Validation.CellOffsetValidation("Week1AllDayRow1", 3, Pribedex.PrintableCal.Common.Validation.Direction.Below, "Week1StartTime", "The first week all-day area must be above the first week time slot area, with at least 3 rows in the all-day area.", INT.ValidationResultType.Error));
			// The loop stops before 7 because it compares neighbouring pairs, Date1 with Date2 up
			// to Date6 with Date7, which gives six ordering rules.
			for (int dayInWeek = 1; dayInWeek < 7; dayInWeek++)
				ValidationRules.Add(new MK.Validation.CellPositionValidation("Week1Date" + dayInWeek, Pribedex.PrintableCal.Common.Validation.Direction.Right, new string[] { "Week1Date" + (dayInWeek + 1) }, "The week template is arranged with columns for each date, from left to right. The cell name for each date must be in the correct order relative to other dates.", INT.ValidationResultType.Error));
			// Seven rules, one per day, each requiring that day's date cell to lie left of its
			// day-name cell.
			for (int dayInWeek = 1; dayInWeek <= 7; dayInWeek++)
				ValidationRules.Add(new MK.Validation.CellPositionValidation("Week1Date" + dayInWeek, Pribedex.PrintableCal.Common.Validation.Direction.Right, new string[] { "Week1DayName" + dayInWeek }, "Each date column includes a header where the date number and day of week are shown. The Week template requires the date number to be to the left of the day of week name.", INT.ValidationResultType.Error));

			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2DateRange", "This name is used to determine where the second week date-range label should be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2AllDayRow1", "This name is used to determine where the second week all-day area begins. The name should reference the top-left cell in the area where all-day items are to be listed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2Date1", "This name is used to determine where the second week date number of the first day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2Date2", "This name is used to determine where the second week date number of the second day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2Date3", "This name is used to determine where the second week date number of the third day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2Date4", "This name is used to determine where the second week date number of the fourth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2Date5", "This name is used to determine where the second week date number of the fifth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2Date6", "This name is used to determine where the second week date number of the sixth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2Date7", "This name is used to determine where the second week date number of the seventh day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2DayName1", "This name is used to determine where the second week day-of-week name of the first day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2DayName2", "This name is used to determine where the second week day-of-week name of the second day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2DayName3", "This name is used to determine where the second week day-of-week name of the third day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2DayName4", "This name is used to determine where the second week day-of-week name of the fourth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2DayName5", "This name is used to determine where the second week day-of-week name of the fifth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2DayName6", "This name is used to determine where the second week day-of-week name of the sixth day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2DayName7", "This name is used to determine where the second week day-of-week name of the seventh day is to be placed.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Week2StartTime", "This name is used to determine where the second week time slots begin. The name should reference the cell where the first time slot label is to be placed, such as 7:00 AM.", INT.ValidationResultType.Error));
			ValidationRules.Add(new MK.Validation.CellOffsetValidation("Week2AllDayRow1", 3, Pribedex.PrintableCal.Common.Validation.Direction.Below, "Week2StartTime", "The all-day area must be above the time slot area, with at least 3 rows in the all-day area.", INT.ValidationResultType.Error));
			for (int dayInWeek = 1; dayInWeek < 7; dayInWeek++)
				ValidationRules.Add(new MK.Validation.CellPositionValidation("Week2Date" + dayInWeek, Pribedex.PrintableCal.Common.Validation.Direction.Right, new string[] { "Week2Date" + (dayInWeek + 1) }, "The week template is arranged with columns for each date, from left to right. The cell name for each date must be in the correct order relative to other dates.", INT.ValidationResultType.Error));
			for (int dayInWeek = 1; dayInWeek <= 7; dayInWeek++)
				ValidationRules.Add(new MK.Validation.CellPositionValidation("Week2Date" + dayInWeek, Pribedex.PrintableCal.Common.Validation.Direction.Right, new string[] { "Week2DayName" + dayInWeek }, "Each date column includes a header where the date number and day of week are shown. The Week template requires the date number to be to the left of the day of week name.", INT.ValidationResultType.Error));

			// This is only a warning, because the legend insertion in Generate works from the
			// sheet's names and can go without a Legend cell.
			ValidationRules.Add(new MK.Validation.NamedCellValidation("Legend", "This name is used to determine where the calendar legend should be placed. A warning message will appear if the 'Insert legend' option is selected when generating and the 'Legend' name isn't defined.", INT.ValidationResultType.Warning));

			// Generate takes workbook.Sheets[1] as the master and then finds its copies by
			// position. Extra worksheets would therefore shift which sheet is treated as the
			// master.
			ValidationRules.Add(new MK.Validation.WorksheetCountValidation(1, "The entire template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.", INT.ValidationResultType.Warning));

			// These settings describe a landscape page, fitted to the page width, with 1-point
			// left and right padding and no vertical padding in each cell.
			WordOptions.IsOrientationPortrait = false;
			WordOptions.AutoFitToPageWidth = true;
			WordOptions.CellPaddingTopPts = 0;
			WordOptions.CellPaddingBottomPts = 0;
			WordOptions.CellPaddingLeftPts = 1;
			WordOptions.CellPaddingRightPts = 1;
		}

		#endregion Constructors and Destructors

		#region Override Methods

		/// <summary>
		/// Gets an image representing the appearance of the template.
		/// </summary>
		public override Image Icon
		{
			get
			{
				return Properties.Resources.twoweekcolumn;
			}
		}

		/// <summary>
		/// Generates a schedule based on the specified calendars and current options.
		/// </summary>
		/// <param name="workbook">An Excel workbook based on the template's Excel template.</param>
		/// <param name="calendars">The calendars whose items are placed on the schedule.</param>
		/// <param name="status">An <see cref="INT.IStatus"/> used to keep the user informed of generation.</param>
		public override void Generate(Microsoft.Office.Interop.Excel.Workbook workbook, INT.ICalendarCollection calendars, INT.IStatus status)
		{
			// Any exception from generation is caught at the end and shown through MK.FormError,
			// so the caller never sees it rethrown.
			try
			{
				XL.Worksheet masterWs;
				XL.Worksheet firstWs;
				XL.Worksheet lastWs;
				XL.Range lastCell;
				double percentOfBarPerDay;
				DateTime weekStart;
				DateTime weekEnd;
				DateTime lastVisibleDate;
				MK.TimeslotOptionData attributes;
				Dictionary<TimeSpan, int> timeslotRows;
				Dictionary<DateTime, int> dateColumns;
				Dictionary<DateTime, XL.Name> dateNames;
				string sheetNameFormat;

				//user inputs
				var startDate = (DateTime)GetTemplateOption(OPTION_START_DATE);
				// The week count is halved later to give the number of worksheets, since each
				// sheet holds two weeks.
				var numberOfWeeks = Convert.ToInt32(GetTemplateOption(OPTION_NUMBER_OF_WEEKS));
				_maxColumnsPerDay = Convert.ToInt32(GetTemplateOption(OPTION_MAX_COLUMNS_PER_DAY));
				_maxAllDayRows = Convert.ToInt32(GetTemplateOption(OPTION_MAX_ALL_DAY_ROWS));
				_timeFormat = (MK.TimeFormat)GetTemplateOption(OPTION_TIME_FORMAT);
				_showStartTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_START_TIME));
				_showEndTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_END_TIME));
				_showTimeOnSeparateLine = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TIME_ON_SEPARATE_LINE));
				_showLocation = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION));
				_showLocationOnSeparateLine = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION_ON_SEPARATE_LINE));
				_showDescription = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_DESCRIPTION));
				_showTimedMultidayItemsInAllDayArea = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA));
				_blankLineAboveDescription = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION));
				// Bold times are switched off whenever start times are hidden, whatever the
				// bold-times checkbox says.
				_boldTimeText = _showStartTime && Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TIMES));
				_boldTitleText = Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TITLE));
				// The option is read twice. Only one of the two comparisons can match, and "Don't
				// wrap text" leaves both flags false.
				_wrapAllDayText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_WRAP_TEXT;
				_shrinkAllDayText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_SHRINK_TEXT;
				int overrideFontSize;
				// Any selection that parses as an integer becomes the override size. The "Use
				// default" entry fails to parse and clears the override.
				if (Int32.TryParse(Convert.ToString(GetTemplateOption(OPTION_ITEM_FONT_SIZE)), out overrideFontSize))
					_overrideFontSize = overrideFontSize;
				else
					_overrideFontSize = null;

				//week length
				weekEnd = startDate.AddDays(7 * numberOfWeeks);
				// Gives the last day covered. For example, 4 weeks from day D give weekEnd D+28
				// and lastVisibleDate D+27. This full range is loaded from the calendars once,
				// before any sheet is filled.
				lastVisibleDate = weekEnd.AddDays(-1);

				attributes = (MK.TimeslotOptionData)GetTemplateOption(OPTION_TIMESLOTS);

				timeslotRows = new Dictionary<TimeSpan, int>();
				dateColumns = new Dictionary<DateTime, int>();
				dateNames = new Dictionary<DateTime, XL.Name>();

				weekStart = startDate;
				// weekStart and weekEnd are reused here as a 14-day window (D to D+13) only to
				// name the copied sheets. They are reset before the fill loop.
				weekEnd = startDate.AddDays(13);

				status.StartOperation("Retrieving data from calendar sources...", 50);
				calendars.Initialize(startDate, lastVisibleDate, status);
				status.EndOperation();

				status.StartOperation("Preparing output...", 60);

				// Month abbreviation and day, so a sheet for days D to D+13 is named with both
				// dates joined by " - ".
				sheetNameFormat = "MMM d";

				// The first sheet is the master layout. Names are rescoped to it before any copy
				// is made, so every copy is taken from the rescoped sheet.
				masterWs = workbook.Sheets[1];
				MK.ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, masterWs);
				var previousWs = masterWs;
				firstWs = null;

				// One copy per pair of weeks. Each copy goes after the previous one, so copy i
				// sits at index i+1 while the master is still sheet 1.
				for (int i = 1; i <= numberOfWeeks / 2; i++)
				{
					masterWs.Copy(Type.Missing, previousWs);
					XL.Worksheet copiedSheet = workbook.Sheets[i + 1];

					MK.ExcelUtils.SetWorkSheetName(workbook, copiedSheet, weekStart.ToString(sheetNameFormat) + " - " + weekEnd.ToString(sheetNameFormat));
					weekStart = weekStart.AddDays(14);
					weekEnd = weekStart.AddDays(13);
					previousWs = copiedSheet;
				}

				// A new hidden sheet is added at the end. Its A1 cell (lastCell) serves as the
				// scratch cell where WrapAllDayCellText measures how tall wrapped text becomes,
				// and the sheet is deleted once generation finishes.
				workbook.Sheets.Add(Type.Missing, workbook.Sheets[workbook.Sheets.Count]);
				lastWs = workbook.Sheets[workbook.Sheets.Count];
				lastWs.Visible = XL.XlSheetVisibility.xlSheetHidden;

				lastCell = lastWs.Cells[1, 1];

				// The normal style is updated only when all-day text is wrapped, and this happens
				// before the master sheet is deleted.
				if (_wrapAllDayText)
					MK.ExcelUtils.UpdateNormalStyle(workbook, masterWs, _overrideFontSize, calendars);

				// Once the master is gone, each copy moves down one position, so copy i is
				// workbook.Sheets[i] in the fill loop below.
				masterWs.Delete();

				status.EndOperation();

				//share of the progress bar for each processed day
				percentOfBarPerDay = 40.0 / numberOfWeeks / 7.0;

				//start over at the first week
				var currentDate = startDate;
				weekStart = currentDate.Date;
				// weekEnd is one minute before midnight of the seventh day, so the day loop below
				// with currentDate <= weekEnd runs exactly seven times.
				weekEnd = currentDate.AddDays(7).AddMinutes(-1);

				for (int i = 1; i <= numberOfWeeks / 2; i++)
				{
					// Both maps are per sheet. dateNames gathers the dates of both weeks on this
					// sheet, so PopulateAllDayArea and the mini calendar see all of them.
					dateNames.Clear();
					dateColumns.Clear();

					//set up the current worksheet
					XL.Worksheet ws = workbook.Sheets[i];
					if (firstWs == null) { firstWs = ws; }
					var names = ws.Names;
					XL.Range firstStartTimeCell = null;
					var scheduleItemsOnCalendar = new List<INT.IScheduleItem>();

					// j selects the Week1 or Week2 block of named cells on the same sheet.
					for (int j = 1; j <= 2; j++)
					{
						//first, put dates at the top of each date column
						for (int day = 1; day <= 7; day++)
						{
							// The same date value is written to both the date cell and the
							// day-name cell. How each is displayed depends on the cell formatting
							// in the template.
							var dateName = string.Format("Week{0}Date{1}", j, day);
							var dayName = string.Format("Week{0}DayName{1}", j, day);
							(names.Item(dateName, Type.Missing, Type.Missing) as XL.Name).RefersToRange.Value
								= currentDate;
							(names.Item(dayName, Type.Missing, Type.Missing) as XL.Name).RefersToRange.Value
								= currentDate;
							// Dictionary.Add is used here. It works because the map is cleared for
							// each sheet and each date on a sheet appears only once.
							dateNames.Add(currentDate, (names.Item(dateName, Type.Missing, Type.Missing) as XL.Name));
							currentDate = currentDate.AddDays(1);
						}

						XL.Range rangeName = null;

						// If the WeekNDateRange name cannot be resolved, the exception is
						// swallowed and cell C1 is used instead.
						try { rangeName = names.Item(string.Format("Week{0}DateRange", j), Type.Missing, Type.Missing).RefersToRange; }
						catch { }
						if (rangeName == null)
						{
							rangeName = ws.Cells[1, 3];
						}

						if (rangeName != null)
						{
							// When the week starts in the same year as the last visible date, the
							// year is shown only on the end date. Otherwise both ends carry the
							// year.
							if (weekStart.Year == lastVisibleDate.Year)
								rangeName.Value = weekStart.ToString("MMMM dd") + " - " + weekEnd.ToString("MMMM dd, yyyy");
							else
								rangeName.Value = weekStart.ToString("MMMM dd, yyyy") + " - " + weekEnd.ToString("MMMM dd, yyyy");
						}

						XL.Range startTimeCell;
						if (j == 1)
						{
							// The first week's start-time cell is kept for the whole sheet because
							// FitToPage later uses its column.
							firstStartTimeCell = (names.Item("Week1StartTime", Type.Missing, Type.Missing) as XL.Name).RefersToRange;
							startTimeCell = firstStartTimeCell;
						}
						else
						{
							startTimeCell = (names.Item("Week2StartTime", Type.Missing, Type.Missing) as XL.Name).RefersToRange;
						}

						var row = startTimeCell.Row;
						var column = startTimeCell.Column;
						var partOfDay = attributes.FirstTimeslot;
						var needsRow = false;

						//set time labels on left, inserting a row wherever the template has no time label yet
						for (; partOfDay < attributes.LastTimeslot; partOfDay += attributes.TimeslotLength)
						{
							XL.Range timeCell = ws.Cells[row, column];
							needsRow = true;

							//an existing time label can be overwritten
							if (timeCell.Value is double)
							{
								// Excel stores a time as a fraction of a day. Multiplying by 24
								// gives hours, so 0.5 becomes 12, and only values from 0 to 24
								// count as an existing label.
								double hours = Convert.ToDouble(timeCell.Value) * 24;
								if (hours >= 0 && hours <= 24)
									needsRow = false;
							}
							else if (timeCell.Value != null)
							{
								var timeOfDay = default(TimeSpan);
								if (MK.CalendarUtils.StringToTimeOfDay(timeCell.Value.ToString(), ref timeOfDay, false))
									needsRow = false;
							}

							if (needsRow)
							{
								// When the row holds no time label, a row is inserted above it.
								// The template thereby gains a timeslot row, and the cell is
								// fetched again at the same row and column.
								timeCell.EntireRow.Insert();
								timeCell = ws.Cells[row, column];
							}

							// Setting the text format "@" stops Excel from converting the written
							// label back into a numeric time value.
							if (timeCell.NumberFormat != "@")
							{
								timeCell.NumberFormat = "@";
							}

							var timeslot = DateTime.Today + partOfDay;
							// "t" is the short-time pattern of the current culture. Today's date
							// only carries the time of day into the format call.
							timeCell.Value = timeslot.ToString("t");

							// Only the first row seen for each time is recorded. The map is
							// cleared after each week.
							if (!timeslotRows.ContainsKey(partOfDay))
								timeslotRows.Add(partOfDay, row);

							row++;
						}

						//if the template has more time rows than needed, remove the extra ones
						//and give their height to the time rows above
						if (!needsRow)
						{
							// The scan starts only when the final label overwrote an existing one,
							// because the template may have more label rows below. It walks down
							// until the first empty cell or the used-range row count. Any number,
							// or any text that parses as a time, counts as a surplus label row.
							int firstEmptyCellRow = -1;
							int lastEmptyCellRow = -1;
							int testColumn = column;
							// Taken from the seventh day-name cell, so the delete range reaches
							// past the last day of the week. EntireRow then removes the whole rows
							// anyway.
							int locatorColumn = names.Item(string.Format("Week{0}DayName7", j), Type.Missing, Type.Missing).RefersToRange.Column;
							for (; row <= ws.UsedRange.Rows.Count; row++)
							{
								XL.Range testCell = ws.Cells[row, column];

								if (testCell.Value is double)
								{
									firstEmptyCellRow = (firstEmptyCellRow < 0) ? row : firstEmptyCellRow;
									lastEmptyCellRow = row;
								}
								else
								{
									if (testCell.Value == null)
										break;

									var timeOfDay = default(TimeSpan);
									if (MK.CalendarUtils.StringToTimeOfDay(testCell.Value.ToString(), ref timeOfDay, false))
									{
										firstEmptyCellRow = (firstEmptyCellRow < 0) ? row : firstEmptyCellRow;
										lastEmptyCellRow = row;
									}
								}
							}

							if (firstEmptyCellRow > 0)
							{
								XL.Range first = ws.Cells[firstEmptyCellRow, testColumn];

								// Rows are removed only when there are at least two surplus rows.
								// The first one is kept and cleared, and the rest are deleted.
								if (lastEmptyCellRow > firstEmptyCellRow)
								{
									ws.Range[ws.Cells[firstEmptyCellRow + 1, testColumn], ws.Cells[lastEmptyCellRow, locatorColumn]].EntireRow.Delete(XL.XlDeleteShiftDirection.xlShiftUp);

									// For example, surplus rows 30 to 33 at 15 points each give 15
									// × 4 = 60 points. After rows 31 to 33 are deleted, those 60
									// points are shared among the time rows from the start-time
									// row down to row 29.
									double removedHeight = Convert.ToDouble(first.Height * (lastEmptyCellRow - firstEmptyCellRow + 1));
									first.Value = null;
									XL.Range timeArea = ws.Range[startTimeCell, ws.Cells[firstEmptyCellRow - 1, testColumn]];
									try
									{
										timeArea.RowHeight += removedHeight / timeArea.Rows.Count;
									}
									catch
									{
										//Excel may refuse the new row height
									}
								}
							}
						}

						//resize the all-day area above the time slots to the requested number of rows
						var lastAllDayRow = startTimeCell.Row - 1;
						// Read by name after any row insertion above, so the row number reflects
						// the current layout.
						var allDayRow1Row = ws.Names.Item(string.Format("Week{0}AllDayRow1", j), Type.Missing, Type.Missing).RefersToRange.Row;
						var allDayRows = lastAllDayRow - allDayRow1Row + 1;
						if (_maxAllDayRows > allDayRows)
						{
							//add rows to the all-day area and copy the format of its first row into them
							var rowsToInsert = _maxAllDayRows - allDayRows;
							// New rows are inserted below the second all-day row, and they copy
							// row allDayRow1Row+1 so they look like the existing band rows.
							var mergeArea = ws.Cells[allDayRow1Row + 2, 1];
							var spareArea = ws.Cells[allDayRow1Row + 2 + rowsToInsert, 1];
							ws.Range[mergeArea.EntireRow, spareArea.EntireRow].Insert(XL.XlInsertShiftDirection.xlShiftDown, XL.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
							ws.Cells[allDayRow1Row + 1, 1].EntireRow.Copy(ws.Range[ws.Cells[allDayRow1Row + 2, 1].EntireRow, ws.Cells[allDayRow1Row + 2 + rowsToInsert, 1].EntireRow]);
						}
						else if (allDayRows > _maxAllDayRows)
						{
							//all-day row size is too big, cut back on extra rows
							var rowsToCut = allDayRows - _maxAllDayRows - 1;
							if (rowsToCut > 0)
							{
								var mergeArea = ws.Cells[allDayRow1Row + 1, 1];
								var spareArea = ws.Cells[allDayRow1Row + rowsToCut, 1];
								ws.Range[mergeArea.EntireRow, spareArea.EntireRow].Delete();
							}
						}

						//next, make sure we have enough columns for the number of columns/day specified
						var startingColumn = names.Item(string.Format("Week{0}Date1", j), Type.Missing, Type.Missing).RefersToRange;
						// The distance between the first two date cells is taken as the number of
						// columns each day currently spans.
						int numberCols = names.Item(string.Format("Week{0}Date2", j), Type.Missing, Type.Missing).RefersToRange.Column - startingColumn.Column;
						if (numberCols < _maxColumnsPerDay)
						{
							// Each day's name is read again inside the loop because inserting
							// columns for one day shifts the named cells of the days to its right.
							// For example, 4 columns per day and a maximum of 6 insert 2 columns
							// at column+3 and column+4, so each day's first three columns stay in
							// place.
							for (int day = 1; day <= 7; day++)
							{
								var column1 = names.Item(string.Format("Week{0}Date{1}", j, day), Type.Missing, Type.Missing).RefersToRange;
								var mergeArea = ws.Cells[1, column1.Column + 3];
								var spareArea = ws.Cells[1, column1.Column + 2 + (_maxColumnsPerDay - numberCols)];
								ws.Range[mergeArea.EntireColumn, spareArea.EntireColumn].Insert(XL.XlInsertShiftDirection.xlShiftToRight, XL.XlInsertFormatOrigin.xlFormatFromRightOrBelow);
							}
						}
						else if (numberCols > _maxColumnsPerDay)
						{
							for (int day = 1; day <= 7; day++)
							{
								// This mirrors the insert case. For example, 8 columns and a
								// maximum of 6 delete column+2 and column+3 for each day.
								var column1 = names.Item(string.Format("Week{0}Date{1}", j, day), Type.Missing, Type.Missing).RefersToRange;
								var mergeArea = ws.Cells[1, column1.Column + 2];
								var spareArea = ws.Cells[1, column1.Column + 1 + (numberCols - _maxColumnsPerDay)];
								ws.Range[mergeArea.EntireColumn, spareArea.EntireColumn].Delete(XL.XlInsertShiftDirection.xlShiftToRight);
							}
						}

						//if no time rows were recorded above, fall back to the rows based on the
						//start/end time and timeslot length
						if (timeslotRows.Count == 0)
						{
							row = startTimeCell.Row;
							column = startTimeCell.Column;
							// This fallback includes LastTimeslot itself (<=), unlike the
							// labelling loop above, and numbers the rows consecutively from the
							// start-time row.
							for (partOfDay = attributes.FirstTimeslot; partOfDay <= attributes.LastTimeslot; partOfDay += attributes.TimeslotLength)
							{
								timeslotRows.Add(partOfDay, row);
								row++;
							}
						}

						//store off the column of each date of this week
						currentDate = weekStart;
						for (int day = 1; day <= 7; day++)
						{
							var dateName = string.Format("Week{0}Date{1}", j, day);
							if (!dateColumns.ContainsKey(currentDate))
							{
								// These columns are read after any column insertion or deletion,
								// so timed items use the current day positions.
								dateColumns.Add(currentDate, (names.Item(dateName, Type.Missing, Type.Missing) as XL.Name).RefersToRange.Column);
							}
							currentDate = currentDate.AddDays(1);
						}
						currentDate = weekStart;

						//fill the time slot area of each day of the week
						while (currentDate <= weekEnd)
						{
							status.StartOperation("Processing " + currentDate.ToLongDateString() + "...", status.PercentComplete + percentOfBarPerDay);

							//get beginning and ending times
							var firstDate = currentDate.Date;
							// One second before LastTimeslot on this date, so an item ending
							// exactly at the last timeslot does not count as running past it. For
							// example, a last timeslot of 18:00 gives 17:59:59.
							var lastDate = firstDate.AddSeconds(-1) + attributes.LastTimeslot;

							var dayColumn = new MK.DayColumn();

							//initializing the day column will get all our timeslot item data...
							dayColumn.Initialize(calendars, currentDate.Date + attributes.FirstTimeslot, lastDate, attributes.TimeslotLength, _maxColumnsPerDay, !_showTimedMultidayItemsInAllDayArea);

							//get the items for this day
							var items = dayColumn.TimeslotItems;

							var itemsToDrawAndFill = new List<MK.TimeslotItemInfo>();

							foreach (var item in items)
							{
								var itemInfo = new MK.TimeslotItemInfo();
								itemInfo.Item = item.Item;

								// Converts grid positions to sheet cells. For example, start-time
								// row 14 with StartRow 2 and Height 3 gives rows 16 to 18, and day
								// column 5 with StartColumn 1 and Width 2 gives columns 6 to 7.
								itemInfo.FirstRow = startTimeCell.Row + item.StartRow;
								itemInfo.LastRow = itemInfo.FirstRow + item.Height - 1;
								itemInfo.FirstCol = dateColumns[currentDate] + item.StartColumn;
								itemInfo.LastCol = itemInfo.FirstCol + item.Width - 1;

								itemsToDrawAndFill.Add(itemInfo);
								// Every placed timed item is also collected for the legend of this
								// sheet.
								scheduleItemsOnCalendar.Add(itemInfo.Item);
							}

							foreach (var itemInfo in itemsToDrawAndFill)
							{
								//initialize an item that helps us generate what the cell looks like and contains:
								var calendarCell = new MK.ScheduleItemCell();
								calendarCell.Initialize(itemInfo.Item, _timeFormat, _showStartTime, _showEndTime, _showLocation, false, false, _showTimeOnSeparateLine, _showLocationOnSeparateLine, _boldTimeText, _boldTitleText);

								//get the cell from the worksheet and merge it
								//(it may already be merged from a prior run, so unmerge it first)
								var cell = ws.Range[ws.Cells[itemInfo.FirstRow, itemInfo.FirstCol], ws.Cells[itemInfo.LastRow, itemInfo.LastCol]];
								// Unmerging first lets the range be merged even when it overlaps a
								// merged area from the template or an earlier fill.
								cell.UnMerge();
								cell.Merge();

								//strip the conditional formatting in case the item was already previously filled
								MK.ExcelUtils.ClearConditionalFormats(ws, cell, calendarCell);

								string itemText = calendarCell.Text;

								//if we're showing description, append it to the text
								if (_showDescription && !String.IsNullOrWhiteSpace(itemInfo.Item.Description))
								{
									// The description follows the item text after a line break,
									// with a second line break when the blank-line option is on.
									itemText += "\n";
									if (_blankLineAboveDescription)
										itemText += "\n";
									itemText += itemInfo.Item.Description;
								}

								//set the text
								cell.Value = itemText;

								//for multiline items:
								cell.VerticalAlignment = XL.XlVAlign.xlVAlignTop;

								//start by setting all borders
								cell.Borders.LineStyle = XL.XlLineStyle.xlContinuous;
								cell.Borders.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
								cell.Borders.Weight = MK.ExcelUtils.ConvertToBorderWeight(calendarCell.Appearance.BorderThickness);

								// lastDate plus one second is the LastTimeslot instant. A later
								// end means the item continues past the visible grid, and its
								// bottom edge is drawn dashed to show that.
								if (itemInfo.Item.EndDateTime > lastDate.AddSeconds(1))
								{
									//if this item goes past the last time slot for the current day, add a dashed border at the bottom
									cell.Borders[XL.XlBordersIndex.xlEdgeBottom].LineStyle = XL.XlLineStyle.xlDash;

									// A medium border keeps xlMedium on the dashed edge. Any other
									// thickness is converted through the same helper used for the
									// full border.
									if (calendarCell.Appearance.BorderThickness == INT.BorderThicknessType.Medium)
										cell.Borders[XL.XlBordersIndex.xlEdgeBottom].Weight = XL.XlBorderWeight.xlMedium;
									else
										cell.Borders[XL.XlBordersIndex.xlEdgeBottom].Weight = MK.ExcelUtils.ConvertToBorderWeight(calendarCell.Appearance.BorderThickness);
								}

								//apply formatting
								if (_overrideFontSize.HasValue)
									cell.Font.Size = _overrideFontSize;
								else if (calendarCell.Appearance.FontSize > 1)
									cell.Font.Size = calendarCell.Appearance.FontSize;
								if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
									cell.Font.Name = calendarCell.Appearance.FontName;
								cell.Font.Bold = calendarCell.Appearance.IsBold;
								cell.Font.Italic = calendarCell.Appearance.IsItalic;
								cell.Font.Underline = calendarCell.Appearance.IsUnderline;
								cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);

								switch (calendarCell.Appearance.HorizontalAlignment)
								{
									case INT.HorizontalAlignment.Center:
										cell.HorizontalAlignment = XL.XlHAlign.xlHAlignCenter;
										break;
									case INT.HorizontalAlignment.Left:
										cell.HorizontalAlignment = XL.XlHAlign.xlHAlignLeft;
										break;
									case INT.HorizontalAlignment.Right:
										cell.HorizontalAlignment = XL.XlHAlign.xlHAlignRight;
										break;
								}

								cell.Interior.Color = ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);

								cell.WrapText = true;
								cell.ShrinkToFit = false;

								// The cell text may contain bold markup, which this helper applies
								// when either bold option is on.
								if (_boldTimeText || _boldTitleText)
									MK.ExcelUtils.FormatCellText(cell);
							}

							currentDate = currentDate.AddDays(1);

							status.EndOperation();
						}

						//populate the all-day area
						var weekItemsForRange = calendars.GetItemsInRange(weekStart.Date, (weekStart.Date.AddDays(7)).AddSeconds(-1), false, true, true, false);
						if (_showTimedMultidayItemsInAllDayArea)
						{
							// Keeps only timed items whose start and end fall on different
							// calendar days, then merges them into the all-day list using the
							// items' own sort order.
							var otherItems = calendars.GetItemsInRange(weekStart.Date, (weekStart.Date.AddDays(7)).AddSeconds(-1), true, false, true, false).Where(scheduleItem => scheduleItem.StartDateTime.Date != scheduleItem.EndDateTime.Date).ToList();
							weekItemsForRange.AddRange(otherItems);
							weekItemsForRange.Sort();
						}

						//add the items to the items we'll use to create the legend:
						scheduleItemsOnCalendar.AddRange(weekItemsForRange);

						// FitToPage is called once per week with the first week's time column,
						// before the all-day items are placed.
						MK.ExcelUtils.FitToPage(ws, new int[] { firstStartTimeCell.Column });

						// The week's last date is passed in, and wrapping happens on the date where
						// an item's visible span in this week ends.
						PopulateAllDayArea(ws, lastCell, weekStart, weekEnd.Date, dateNames, weekItemsForRange);

						//shift a week forward
						weekStart = weekStart.AddDays(7);
						// weekEnd keeps its 23:59 time, and PopulateAllDayArea receives only its
						// date part.
						weekEnd = weekEnd.AddDays(7);
						// Cleared so the next week records its own rows, because both weeks share
						// this map.
						timeslotRows.Clear();
					}

					//insert the legend if we can
					MK.ExcelUtils.InsertLegend(names, workbook, scheduleItemsOnCalendar);

					// The legend and mini calendar are placed once per sheet, using that sheet's
					// names and, for the mini calendar, its first date.
					MK.ExcelUtils.InsertMiniMonthCalendar(names, workbook, dateNames.Keys.Min());
				}

				// The hidden scratch sheet is needed only for text measurement and is deleted once
				// all sheets are filled.
				lastWs.Delete();
				if (firstWs != null)
					firstWs.Activate();
			}
			catch (Exception ex)
			{
				MK.FormError.ShowError(ex);
			}
		}

		#endregion Override Methods

		#region Private Methods

		/// <summary>
		/// Writes the border only when the border color is not fully transparent and the current
		/// color or line style differs. Any exception from Excel is ignored, so a border failure
		/// never stops an item from being placed.
		/// </summary>
		private static void UpdateBorder(MK.ScheduleItemCell calendarCell, XL.Range cell)
		{
			if (calendarCell.Appearance.BorderColor.A != 0)
			{
				try
				{
					var borderColor = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
					if (cell.Borders.Color != borderColor || cell.Borders.LineStyle.ToString() != XL.XlLineStyle.xlContinuous.ToString())
					{
						cell.Borders.LineStyle = XL.XlLineStyle.xlContinuous;
						cell.Borders.Color = borderColor;
						cell.Borders.Weight = MK.ExcelUtils.ConvertToBorderWeight(calendarCell.Appearance.BorderThickness);
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Looks for the first free all-day row under a date's header cell and returns that single
		/// cell, or null if the date is not on the sheet or no row is free. Only the date's first
		/// column is checked, against populatedCells, which maps row numbers to taken column
		/// numbers.
		/// </summary>
		private XL.Range FindAvailableAllDayCell(
			XL.Worksheet ws,
			XL.Names names,
			Dictionary<DateTime, XL.Name> dateToNameMap,
			Dictionary<DateTime, int> dateToKnownOffsetMap,
			Dictionary<int, List<int>> populatedCells,
			DateTime date,
			int maxRows)
		{
			XL.Range toReturn = null;

			if (dateToNameMap.ContainsKey(date))
			{
				var name = dateToNameMap[date];
				var range = name.RefersToRange;

				// The search starts at row offset 1 below the date cell, or at the cached offset
				// from an earlier call for the same date.
				var offset = 1;
				if (dateToKnownOffsetMap.ContainsKey(date))
				{
					offset = dateToKnownOffsetMap[date];
				}

				var row = range.Row;
				var column = range.Column;
				// Offsets run from 1 up to maxRows - 1. Called with _maxAllDayRows + 1 and a
				// maximum of 6, it tries offsets 1 to 6.
				while (toReturn == null && offset < maxRows)
				{
					row = range.Row + offset;

					if (!populatedCells.ContainsKey(row) || !populatedCells[row].Contains(column))
					{
						toReturn = ws.Cells[row, column];
					}

					// The cached offset always ends one past the last row examined. The next call
					// for this date therefore starts below the row just returned and never
					// re-examines rows above it.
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

			return toReturn;
		}

		/// <summary>
		/// Places each all-day item as a merged band in the all-day rows, one segment per run of
		/// dates whose columns keep moving right. Dates whose rows are full collect the item in a
		/// "+N more" overflow cell. testCell is the scratch cell used for wrap measurement.
		/// </summary>
		private void PopulateAllDayArea(XL.Worksheet ws, XL.Range testCell, DateTime firstVisibleDate, DateTime lastVisibleDate, Dictionary<DateTime, XL.Name> dateToNameMap, List<INT.IScheduleItem> items)
		{
			// Maps row number to the column numbers already used. It is shared with
			// FindAvailableAllDayCell and WrapAllDayCellText so later items avoid taken cells.
			var populatedCells = new Dictionary<int, List<int>>();
			var moreItemCells = new Dictionary<DateTime, MK.MoreItemInfo>();
			var dateToKnownOffsetMap = new Dictionary<DateTime, int>();

			var names = ws.Names;

			foreach (var item in items)
			{
				try
				{
					var scheduleCell = new MK.ScheduleItemCell();
					// Unlike the timed grid, the description is built into the cell text here, and
					// bold time text is always off.
					scheduleCell.Initialize(item, _timeFormat, _showStartTime, _showEndTime, _showLocation, false, _showDescription, _showTimeOnSeparateLine, _showLocationOnSeparateLine, false, _boldTitleText);

					var date = item.StartDateTime.Date;

					//find the start cell
					XL.Range cell = null;
					XL.Name dateName = null;

					var startRow = -1;
					var startCol = -1;
					var endCol = -1;

					//if an item started prior to this week, move to the first visible date within its date range
					while (date < firstVisibleDate)
					{
						date = date.AddDays(1);
					}

					while (date <= item.EndDateTime.Date)
					{
						// Dates that have no header cell on this sheet are skipped day by day.
						if (!dateToNameMap.TryGetValue(date, out dateName))
						{
							date = date.AddDays(1);
							continue;
						}

						// A date whose column is not to the right of the current segment starts a
						// new segment, for example when the item continues onto a block laid out
						// further left. startRow -1 forces a fresh row search.
						if (dateName.RefersToRange.Column <= startCol)
						{
							startCol = dateName.RefersToRange.Column;
							startRow = -1;
						}

						var foundInOtherCell = false;
						if (startRow == -1)
						{
							//find the next available all day slot
							cell = FindAvailableAllDayCell(ws, names, dateToNameMap, dateToKnownOffsetMap, populatedCells, date, _maxAllDayRows + 1);

							if (cell == null)
							{
								// With every row taken, the item goes to the overflow cell one row
								// below the last all-day row. The first overflow item clears that
								// cell and starts a MoreItemInfo, and later ones are added to it.
								// A following date searches again on its own.
								cell = ws.Cells[dateName.RefersToRange.Row + _maxAllDayRows + 1, dateName.RefersToRange.Column];
								if (!moreItemCells.ContainsKey(date))
								{
									cell.Value = "";
									moreItemCells.Add(date, new MK.MoreItemInfo(cell, scheduleCell));
								}
								else
								{
									moreItemCells[date].Items.Add(scheduleCell);
								}

								if (!populatedCells.ContainsKey(cell.Row))
									populatedCells.Add(cell.Row, new List<int>());
								populatedCells[cell.Row].Add(cell.Column);

								date = date.AddDays(1);
								continue;
							}

							var cellRow = cell.Row;

							startCol = cell.Column;
							var start = startCol;

							// The band covers this day's _maxColumnsPerDay columns. For example, a
							// maximum of 6 with the cell in column 5 gives columns 5 to 10, all
							// marked as taken in that row.
							endCol = startCol + _maxColumnsPerDay - 1;

							if (!populatedCells.ContainsKey(cellRow))
								populatedCells.Add(cellRow, new List<int>());
							for (int i = start; i <= endCol; i++)
							{
								populatedCells[cellRow].Add(i);
							}

							cell = ws.Range[cell, ws.Cells[cell.Row, endCol]];
							cell.UnMerge();
							cell.Merge();
						}
						else if (cell != null)
						{
							var cellRow = cell.Row;

							// A continuing segment extends the same row by one more day. For
							// example, with a maximum of 6 and columns 5 to 10 already used, the
							// next day adds 11 to 16, and 5 to 16 are merged into one band.
							var end = endCol + 1;
							endCol = end + _maxColumnsPerDay - 1;

							startCol = end;
							for (int i = end; i <= endCol; i++)
							{
								populatedCells[cellRow].Add(i);
							}

							cell = ws.Range[cell, ws.Cells[cellRow, endCol]];
							cell.UnMerge();
							cell.Merge();
							foundInOtherCell = true;

							UpdateBorder(scheduleCell, cell);
						}

						if (cell == null)
						{
							break;
						}

						// Text and formatting are written only for a segment's first day.
						// Extending it only re-merges the range and refreshes the border.
						if (!foundInOtherCell)
						{
							startRow = cell.Row;
							PopulateAllDayCell(scheduleCell, cell);
						}

						if (_wrapAllDayText)
						{
							// Wrapping is measured once per segment end, on the last visible date
							// or the item's own end date, once the band has reached its full
							// width.
							if (date == lastVisibleDate || date == item.EndDateTime.Date)
							{
								// The last item in the list may grow one row further, into the
								// overflow row.
								var isLastItem = items.Last() == item;
								cell = WrapAllDayCellText(ws, testCell, populatedCells, scheduleCell, cell, dateName, cell.Column, cell.Column + cell.Columns.Count - 1, isLastItem);
							}
						}

						date = date.AddDays(1);
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}

			//show items for dates with >maxdisplay
			foreach (var toMore in moreItemCells.Values)
			{
				var cell = toMore.Cell;
				var count = toMore.Items.Count;

				// A single overflow item is shown in full in the overflow cell rather than as a
				// count.
				if (count == 1)
				{
					PopulateAllDayCell(toMore.Items[0], cell);
					cell.VerticalAlignment = XL.XlVAlign.xlVAlignTop;
					continue;
				}

				var tooltip = "";
				foreach (var item in toMore.Items)
				{
					if (!String.IsNullOrEmpty(item.Text))
						tooltip += item.Text.Replace("<b>", "").Replace("</b>", "") + "\n";
				}

				tooltip = tooltip.Trim();

				// For example, three items give "+3 more". Any earlier comment is cleared before
				// adding the new one, because a cell holds only one comment.
				cell.Value = "+" + count.ToString() + " more";
				cell.ClearComments();
				var comment = cell.AddComment(tooltip);

				comment.Shape.TextFrame.AutoSize = true;
				// Wide comments are capped at 400 points with their area kept. For example, 600 ×
				// 30 becomes 400 × 45.
				if (comment.Shape.Width > 400)
				{
					var currArea = comment.Shape.Width * comment.Shape.Height;
					comment.Shape.Width = 400;
					comment.Shape.Height = currArea / 400;
				}

				if (!populatedCells.ContainsKey(cell.Row))
					populatedCells.Add(cell.Row, new List<int>());
				populatedCells[cell.Row].Add(cell.Column);
			}
		}

		/// <summary>
		/// Writes an item's text and appearance into a cell or merged range. It adds the tooltip as
		/// a comment when it differs from the text, then applies the chosen all-day text behavior.
		/// </summary>
		private void PopulateAllDayCell(MK.ScheduleItemCell calendarCell, XL.Range cell)
		{
			cell.Value = calendarCell.Text;

			// The override size takes priority. Otherwise the item's size is used when it is
			// greater than 1, and the cell's existing size is kept.
			if (_overrideFontSize.HasValue)
				cell.Font.Size = _overrideFontSize;
			else if (calendarCell.Appearance.FontSize > 1)
				cell.Font.Size = calendarCell.Appearance.FontSize;
			if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
				cell.Font.Name = calendarCell.Appearance.FontName;
			cell.Font.Bold = calendarCell.Appearance.IsBold;
			cell.Font.Italic = calendarCell.Appearance.IsItalic;
			cell.Font.Underline = calendarCell.Appearance.IsUnderline;
			cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);

			if (_boldTitleText)
				MK.ExcelUtils.FormatCellText(cell);

			switch (calendarCell.Appearance.HorizontalAlignment)
			{
				case INT.HorizontalAlignment.Center:
					cell.HorizontalAlignment = XL.XlHAlign.xlHAlignCenter;
					break;
				case INT.HorizontalAlignment.Left:
					cell.HorizontalAlignment = XL.XlHAlign.xlHAlignLeft;
					break;
				case INT.HorizontalAlignment.Right:
					cell.HorizontalAlignment = XL.XlHAlign.xlHAlignRight;
					break;
			}

			cell.Interior.Color = ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);
			UpdateBorder(calendarCell, cell);

			if (!string.IsNullOrEmpty(calendarCell.Tooltip) && calendarCell.Text != calendarCell.Tooltip)
			{
				// The comment is attached to the top-left cell, since a merged range reports its
				// comment through that first cell.
				XL.Range commentCell = cell.Worksheet.Cells[cell.Row, cell.Column];
				commentCell.ClearComments();
				var comment = commentCell.AddComment(calendarCell.Tooltip);

				comment.Shape.TextFrame.AutoSize = true;
				if (comment.Shape.Width > 400)
				{
					var currArea = comment.Shape.Width * comment.Shape.Height;
					comment.Shape.Width = 400;
					comment.Shape.Height = currArea / 400;
				}
			}

			// Apply the selected all-day text behavior
			if (_wrapAllDayText)
			{
				cell.WrapText = true;
				cell.ShrinkToFit = false;
			}
			else if (_shrinkAllDayText)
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
		/// Measures how tall the item's text becomes when wrapped at the band's width and extends
		/// the merged band down by that many rows when space is free. It returns the possibly
		/// taller range, or the same range when wrapping is off or the width cannot be matched.
		/// </summary>
		private XL.Range WrapAllDayCellText(XL.Worksheet ws, XL.Range testCell, Dictionary<int, List<int>> populatedCells, MK.ScheduleItemCell calendarCell, XL.Range cell, XL.Name resolvedDataName, int startCol, int endCol, bool isLastItem)
		{
			if (_wrapAllDayText && cell?.Value != null && resolvedDataName != null)
			{
				// The text and font are copied onto the hidden scratch cell, so autofitting its
				// row measures the height without changing the schedule.
				testCell.Value = calendarCell.Text;
				if (_overrideFontSize.HasValue)
					testCell.Font.Size = _overrideFontSize;
				else if (calendarCell.Appearance.FontSize > 1)
					testCell.Font.Size = calendarCell.Appearance.FontSize;
				if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
					testCell.Font.Name = calendarCell.Appearance.FontName;
				var cellCols = endCol - startCol + 1;
				testCell.Font.Bold = calendarCell.Appearance.IsBold;
				testCell.Font.Italic = calendarCell.Appearance.IsItalic;
				testCell.Font.Underline = calendarCell.Appearance.IsUnderline;

				MK.ExcelUtils.FormatCellText(testCell);

				XL.Range column = cell;
				// A merged range with columns of different widths does not report ColumnWidth as a
				// double. The first cell's width is used instead.
				if (!(column.ColumnWidth is double)) //widths aren't uniform
				{
					column = cell[1, 1];
				}

				if (column.ColumnWidth is double)
				{
					try
					{
						//widen the test cell until it is as wide as the item's cell
						testCell.ColumnWidth = Math.Min(250, column.ColumnWidth * cellCols);
						// The width starts at the column width times the number of columns, capped
						// at 250. It is then widened in 0.5 steps until its point width reaches
						// the band's, because character widths and point widths do not scale
						// exactly.
						while (testCell.Width < cell.Width && testCell.ColumnWidth < 250)
							testCell.ColumnWidth += 0.5;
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

				testCell.WrapText = true;
				testCell.EntireRow.AutoFit();

				double testCellHeight = Convert.ToDouble(testCell.Height);
				double cellHeight = Convert.ToDouble(cell.Height);

				if (testCellHeight > cellHeight)
				{
					//find the number of rows needed to show the wrapped text
					var heightMultiplier = testCellHeight / cellHeight;
					// Rounds up only when the fractional part exceeds 0.2, then subtracts the
					// band's own row. For example, 40 ÷ 15 ≈ 2.67 gives 3 - 1 = 2 extra rows,
					// while 32 ÷ 15 ≈ 2.13 gives 2 - 1 = 1.
					var rowsToUse = Convert.ToInt32(((heightMultiplier - Math.Truncate(heightMultiplier)) > .2) ? (Math.Ceiling(heightMultiplier)) : (Math.Floor(heightMultiplier))) - 1;

					//make sure the cell doesn't reach past the all-day area of its date. The last
					//item may use one more row.
					var lastDateRow = resolvedDataName.RefersToRange.Row + _maxAllDayRows + 1;
					// The limit is the overflow row below the date's all-day rows. Only the last
					// item may use that row, so other items stop one row above it.
					if (!isLastItem) lastDateRow--;

					if ((cell.Row + rowsToUse) > lastDateRow)
					{
						rowsToUse = (lastDateRow - cell.Row);
					}

					//make sure there are no items already in the cells we want to merge down into:
					for (int i = cell.Row + 1; i <= cell.Row + rowsToUse; i++)
					{
						if (populatedCells.ContainsKey(i))
						{
							for (int j = startCol; j <= endCol; j++)
							{
								if (populatedCells[i].Contains(j))
								{
									rowsToUse = i - cell.Row - 1;
									break;
								}
							}
						}
					}

					if (rowsToUse > 0)
					{
						// The rows merged into are marked as taken for every column of the band,
						// so later searches skip them.
						for (int i = cell.Row + 1; i <= cell.Row + rowsToUse; i++)
						{
							if (!populatedCells.ContainsKey(i))
								populatedCells.Add(i, new List<int>());
							for (int j = startCol; j <= endCol; j++)
							{
								populatedCells[i].Add(j);
							}
						}

						XL.Range newCell = ws.Cells[cell.Row + rowsToUse, endCol];
						cell = ws.Range[cell, newCell];
						cell.UnMerge();
						cell.Merge();
						cell.VerticalAlignment = XL.XlVAlign.xlVAlignTop;
						UpdateBorder(calendarCell, cell);
					}
				}
			}

			return cell;
		}

		#endregion Private Methods
	}
}
