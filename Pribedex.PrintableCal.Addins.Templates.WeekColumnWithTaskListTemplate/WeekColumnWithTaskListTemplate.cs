using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pribedex.PrintableCal.Addins.Templates.WeekColumnWithTaskListTemplate.Properties;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace Pribedex.PrintableCal.Addins.Templates.WeekColumnWithTaskListTemplate
{
	using Validation = Pribedex.PrintableCal.Common.Validation;
	/// <summary>
	/// This class implements a week template with a column for each day and a task list.
	/// </summary>
	[Export(typeof(ITemplate))]
	[ExportMetadata("Style", "Week - Columns with Task List")]
	public class WeekColumnWithTaskListTemplate : TemplateBase
	{
		/// <summary>
		/// OPTION_ITEM_FONT_SIZE
		/// </summary>
		private static string OPTION_ITEM_FONT_SIZE = "Item font size:";

		/// <summary>
		/// OPTION_ITEM_FONT_SIZE_DEFAULT
		/// </summary>
		private static string OPTION_ITEM_FONT_SIZE_DEFAULT = "Use default";

		/// <summary>
		/// OPTION_MAX_COLUMNS_PER_DAY
		/// </summary>
		private static string OPTION_MAX_COLUMNS_PER_DAY = "Max. columns/day:";

		/// <summary>
		/// OPTION_MAX_ALL_DAY_ROWS
		/// </summary>
		private static string OPTION_MAX_ALL_DAY_ROWS = "Max. all-day rows:";

		/// <summary>
		/// OPTION_NUMBER_OF_WEEKS
		/// </summary>
		private static string OPTION_NUMBER_OF_WEEKS = "Number of weeks:";

		/// <summary>
		/// OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION
		/// </summary>
		private static string OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION = "Show blank line above description";

		/// <summary>
		/// OPTION_SHOW_COMPLETED_TASKS
		/// </summary>
		private static string OPTION_SHOW_COMPLETED_TASKS = "Show completed tasks";

		/// <summary>
		/// OPTION_SHOW_DESCRIPTION
		/// </summary>
		private static string OPTION_SHOW_DESCRIPTION = "Show description";

		/// <summary>
		/// OPTION_SHOW_END_TIME
		/// </summary>
		private static string OPTION_SHOW_END_TIME = "Show end time";

		/// <summary>
		/// OPTION_SHOW_LOCATION
		/// </summary>
		private static string OPTION_SHOW_LOCATION = "Show location";

		/// <summary>
		/// OPTION_SHOW_LOCATION_ON_SEPARATE_LINE
		/// </summary>
		private static string OPTION_SHOW_LOCATION_ON_SEPARATE_LINE = "Show location on separate line";

		/// <summary>
		/// OPTION_SHOW_OVERDUE_TASKS
		/// </summary>
		private static string OPTION_SHOW_OVERDUE_TASKS = "Show overdue tasks";

		/// <summary>
		/// OPTION_SHOW_START_TIME
		/// </summary>
		private static string OPTION_SHOW_START_TIME = "Show start time";

		/// <summary>
		/// OPTION_SHOW_TASKS_IN_DAY_COLUMNS
		/// </summary>
		private static string OPTION_SHOW_TASKS_IN_DAY_COLUMNS = "Show tasks in day columns";

		/// <summary>
		/// OPTION_SHOW_TASKS_THAT_HAVE_NO_DUE_DATE
		/// </summary>
		private static string OPTION_SHOW_TASKS_THAT_HAVE_NO_DUE_DATE = "Show tasks that have no due date";

		/// <summary>
		/// OPTION_SHOW_TIME_ON_SEPARATE_LINE
		/// </summary>
		private static string OPTION_SHOW_TIME_ON_SEPARATE_LINE = "Show time on separate line";

		/// <summary>
		/// OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA
		/// </summary>
		private static string OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA = "Show timed multiday items in all-day area";

		/// <summary>
		/// OPTION_START_DATE
		/// </summary>
		private static string OPTION_START_DATE = "Start date:";

		/// <summary>
		/// OPTION_TEXT_BEHAVIOR
		/// </summary>
		private static string OPTION_TEXT_BEHAVIOR = "All-day area text behavior:";

		/// <summary>
		/// OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT
		/// </summary>
		private static string OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT = "Don't wrap text";

		/// <summary>
		/// OPTION_TEXT_BEHAVIOR_SHRINK_TEXT
		/// </summary>
		private static string OPTION_TEXT_BEHAVIOR_SHRINK_TEXT = "Shrink text to fit";

		/// <summary>
		/// OPTION_TEXT_BEHAVIOR_WRAP_TEXT
		/// </summary>
		private static string OPTION_TEXT_BEHAVIOR_WRAP_TEXT = "Wrap text";

		/// <summary>
		/// OPTION_TIME_FORMAT
		/// </summary>
		private static string OPTION_TIME_FORMAT = "Time format:";

		/// <summary>
		/// OPTION_TIMESLOTS
		/// </summary>
		private static string OPTION_TIMESLOTS = "Timeslots:";

		/// <summary>
		/// OPTION_USE_BOLD_TIMES
		/// </summary>
		private static string OPTION_USE_BOLD_TIMES = "Use bold text for item times";

		/// <summary>
		/// OPTION_USE_BOLD_TITLE
		/// </summary>
		private static string OPTION_USE_BOLD_TITLE = "Use bold text for item titles";

		/// <summary>
		/// The name of this template style.
		/// </summary>
		private static string STYLE = "Week - Columns with Task List";

		/// <summary>
		/// Whether to show the blank line above the item's description.
		/// </summary>
		private bool _blankLineAboveDescription = true;

		/// <summary>
		/// Whether to bold the time labels.
		/// </summary>
		private bool _boldTimeText;

		/// <summary>
		/// Whether to bold the title text.
		/// </summary>
		private bool _boldTitleText;

		/// <summary>
		/// The maximum number of rows to use for an all-day item.
		/// </summary>
		private int _maxAllDayRows = 6;

		/// <summary>
		/// The maximum number of columns to use for overlapping items.
		/// </summary>
		private int _maxColumnsPerDay = 6;

		/// <summary>
		/// The font size to use for items instead of their own, if any.
		/// </summary>
		private int? _overrideFontSize;

		/// <summary>
		/// Whether to include completed tasks in the task list.
		/// </summary>
		private bool _showCompletedTasks;

		/// <summary>
		/// Whether to show item descriptions in cells.
		/// </summary>
		private bool _showDescription = true;

		/// <summary>
		/// These flags dictate what information should be included in an item's cell.
		/// </summary>
		private bool _showEndTime;

		/// <summary>
		/// Whether to show location information.
		/// </summary>
		private bool _showLocation = true;

		/// <summary>
		/// Whether to show the location in on separate line in the cell.
		/// </summary>
		private bool _showLocationOnSeparateLine = true;

		/// <summary>
		/// Whether to include overdue tasks in the task list.
		/// </summary>
		private bool _showOverdueTasks = true;

		/// <summary>
		/// Whether to show the item's start time.
		/// </summary>
		private bool _showStartTime = true;

		/// <summary>
		/// Whether to include tasks without a due date in the task list.
		/// </summary>
		private bool _showTasksThatHaveNoDueDate = true;

		/// <summary>
		/// Whether to show timed multi-day items in the all-day area.
		/// </summary>
		private bool _showTimedMultidayItemsInAllDayArea = true;

		/// <summary>
		/// Whether to show the time on a separate line in the cell.
		/// </summary>
		private bool _showTimeOnSeparateLine = true;

		/// <summary>
		/// Whether to shrink all-day text to fit the original cell's bounds.
		/// </summary>
		private bool _shrinkAllDayText;

		/// <summary>
		/// The time format for the item's start/end time.
		/// </summary>
		private TimeFormat _timeFormat;

		/// <summary>
		/// Whether to wrap all-day text to fit the original cell's bounds.
		/// </summary>
		private bool _wrapAllDayText = true;

		/// <summary>
		/// Initializes a new instance of the WeekColumnWithTaskListTemplate class.
		/// </summary>
		public WeekColumnWithTaskListTemplate() : base(STYLE)
		{
			// Options are registered in display order. Dependent options name the option that
			// enables them, e.g. end time, separate time line and bold times all hang off "Show
			// start time".
			TemplateOptions.Add(new TemplateOptionStartWeekDate(OPTION_START_DATE, "", null));
			// Number of weeks is limited to 1..100. Each week becomes its own worksheet.
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_NUMBER_OF_WEEKS, 1, 1, 100, true, "", null));
			TemplateOptions.Add(new TemplateOptionTimeslots(OPTION_TIMESLOTS, new TimeslotOptionData(), true, "", null));
			// Columns per day are limited to 2..50. The template's existing column width per day
			// is grown or shrunk to this count in Generate.
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_MAX_COLUMNS_PER_DAY, 6, 2, 50, true, "", null));
			// The minimum of 3 all-day rows matches the CellOffsetValidation below, which requires
			// at least 3 rows between AllDayRow1 and StartTime.
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_MAX_ALL_DAY_ROWS, 6, 3, 60, true, "", null));
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_TEXT_BEHAVIOR, OPTION_TEXT_BEHAVIOR_WRAP_TEXT,
				new object[] { OPTION_TEXT_BEHAVIOR_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_SHRINK_TEXT },
				true, "", null));
			// The first entry is a string so that "Use default" fails int.TryParse in Generate and
			// leaves the font size override null.
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_ITEM_FONT_SIZE, OPTION_ITEM_FONT_SIZE_DEFAULT,
				new object[] { OPTION_ITEM_FONT_SIZE_DEFAULT, 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30 },
				true, "", null));
			TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT, TimeFormat.Hour12, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_START_TIME, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_END_TIME, false, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TIME_ON_SEPARATE_LINE, false, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION_ON_SEPARATE_LINE, true, true, OPTION_SHOW_LOCATION, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_DESCRIPTION, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION, false, true, OPTION_SHOW_DESCRIPTION, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TIMES, false, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TITLE, false, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_OVERDUE_TASKS, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_COMPLETED_TASKS, false, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TASKS_IN_DAY_COLUMNS, false, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TASKS_THAT_HAVE_NO_DUE_DATE, true, true, "", null));

			// Named-cell rules with Error severity mark names that Generate reads through
			// names.Item(...) without a fallback.
			ValidationRules.Add(new Validation.NamedCellValidation("DateRange",
				"This name is used to determine where the date-range label should be placed.",
				ValidationResultType.Error));

			ValidationRules.Add(new Validation.NamedCellValidation("TaskListDueRow1",
				"This name is used to determine the row where the task list should begin and the column where the due date/times are to be shown. The name should reference the cell where the first task should be shown. Additional tasks will be shown in the following rows.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("TaskListTitleRow1",
				"This name is used to determine the row where the task list should begin and the column where the task titles are to be shown. The name should reference the cell where the first task should be shown. Additional tasks will be shown in the following rows.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.CellPositionValidation("TaskListTitleRow1", Validation.Direction.SameRow,
				new [] { "TaskListDueRow1" },
				"Each task will be listed on a single row. The cell names referencing where the task list begins should all be on the same row but in different columns.",
				ValidationResultType.Error));

			ValidationRules.Add(new Validation.NamedCellValidation("AllDayRow1",
				"This name is used to determine where the all-day area begins. The name should reference the top-left cell in the area where all-day items are to be listed.",
				ValidationResultType.Error));

			ValidationRules.Add(new Validation.NamedCellValidation("Date1",
				"This name is used to determine where the date number of the first day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("Date2",
				"This name is used to determine where the date number of the second day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("Date3",
				"This name is used to determine where the date number of the third day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("Date4",
				"This name is used to determine where the date number of the fourth day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("Date5",
				"This name is used to determine where the date number of the fifth day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("Date6",
				"This name is used to determine where the date number of the sixth day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("Date7",
				"This name is used to determine where the date number of the seventh day is to be placed.",
				ValidationResultType.Error));

			ValidationRules.Add(new Validation.NamedCellValidation("DayName1",
				"This name is used to determine where the day-of-week name of the first day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("DayName2",
				"This name is used to determine where the day-of-week name of the second day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("DayName3",
				"This name is used to determine where the day-of-week name of the third day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("DayName4",
				"This name is used to determine where the day-of-week name of the fourth day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("DayName5",
				"This name is used to determine where the day-of-week name of the fifth day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("DayName6",
				"This name is used to determine where the day-of-week name of the sixth day is to be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new Validation.NamedCellValidation("DayName7",
				"This name is used to determine where the day-of-week name of the seventh day is to be placed.",
				ValidationResultType.Error));

			ValidationRules.Add(new Validation.NamedCellValidation("StartTime",
				"This name is used to determine where the time slots begin. The name should reference the cell where the first time slot label is to be placed, such as 7:00 AM.",
				ValidationResultType.Error));

			// The all-day area must sit above StartTime. Generate relies on this when it counts
			// the rows between AllDayRow1 and StartTime as the all-day area.
			ValidationRules.Add(new Validation.CellOffsetValidation("AllDayRow1", 3, Validation.Direction.Below, "StartTime",
				"The all-day area must be above the time slot area, with at least 3 rows in the all-day area.",
				ValidationResultType.Error));

			// The loop uses i < 7 so that it checks the adjacent pairs Date1/Date2 through
			// Date6/Date7. The distance from Date1 to Date2 is later taken as the existing column
			// count per day.
			for (int i = 1; i < 7; i++)
			{
				ValidationRules.Add(new Validation.CellPositionValidation("Date" + i, Validation.Direction.Right,
					new [] { "Date" + (i + 1) },
					"The week template is arranged with columns for each date, from left to right. The cell name for each date must be in the correct order relative to other dates.",
					ValidationResultType.Error));
			}

			// Generate finds each day's column from its Date cell, so the DayName cell must be to
			// its right.
			for (int i = 1; i <= 7; i++)
			{
				ValidationRules.Add(new Validation.CellPositionValidation("Date" + i, Validation.Direction.Right,
					new [] { "DayName" + i },
					"Each date column includes a header where the date number and day of week are shown. The Week template requires the date number to be to the left of the day of week name.",
					ValidationResultType.Error));
			}

			// This is only a warning, because the mini calendar is optional.
			ValidationRules.Add(new Validation.NamedCellValidation("MiniCalendar",
				"This name is used to determine where the mini month calendar should be position. If this name isn't defined, a mini month calendar won't be included in the output.",
				ValidationResultType.Warning));

			ValidationRules.Add(new Validation.WorksheetCountValidation(1,
				"The entire Week template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.",
				ValidationResultType.Warning));

			// Word export uses landscape with tight vertical padding so that seven day columns fit
			// across the page.
			WordOptions.IsOrientationPortrait = false;
			WordOptions.AutoFitToPageWidth = true;
			WordOptions.CellPaddingTopPts = 0;
			WordOptions.CellPaddingBottomPts = 0;
			WordOptions.CellPaddingLeftPts = 1;
			WordOptions.CellPaddingRightPts = 1;
		}

		/// <summary>
		/// Gets this template's icon.
		/// </summary>
		public override System.Drawing.Image Icon
		{
			get
			{
				return Resources.weekcolumn;
			}
		}

		/// <summary>
		/// Generates a week with columns using the task list options.
		/// </summary>
		/// <param name="workbook">The workbook in which the new worksheet will be created.</param>
		/// <param name="calendars">The calendars containing log items to be included in the output.</param>
		/// <param name="status">Handler by which progress status can be reported.</param>
		public override void Generate(Excel.Workbook workbook, ICalendarCollection calendars, IStatus status)
		{
			try
			{
				// DateTime.MinValue means no start date was chosen, and the week then starts
				// today.
				DateTime startDate = (DateTime)GetTemplateOption(OPTION_START_DATE);
				if (startDate == DateTime.MinValue)
				{
					startDate = DateTime.Today;
				} // if
				// Every option is read once per Generate call into fields, so the helper methods
				// below see the same settings.
				int numberOfWeeks = Convert.ToInt32(GetTemplateOption(OPTION_NUMBER_OF_WEEKS));
				_maxColumnsPerDay = Convert.ToInt32(GetTemplateOption(OPTION_MAX_COLUMNS_PER_DAY));
				_maxAllDayRows = Convert.ToInt32(GetTemplateOption(OPTION_MAX_ALL_DAY_ROWS));
				_timeFormat = (TimeFormat)GetTemplateOption(OPTION_TIME_FORMAT);
				_showStartTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_START_TIME));
				_showEndTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_END_TIME));
				_showTimeOnSeparateLine = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TIME_ON_SEPARATE_LINE));
				_showLocation = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION));
				_showLocationOnSeparateLine = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION_ON_SEPARATE_LINE));
				_showDescription = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_DESCRIPTION));
				_showTimedMultidayItemsInAllDayArea = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TIMED_MULTIDAY_ITEMS_IN_ALL_DAY_AREA));
				_blankLineAboveDescription = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_BLANK_LINE_ABOVE_DESCRIPTION));
				// Bold times are ignored when start times are hidden, because there is no time
				// text to bold.
				_boldTimeText = _showStartTime && Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TIMES));
				_boldTitleText = Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TITLE));
				_showCompletedTasks = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_COMPLETED_TASKS));
				_showOverdueTasks = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_OVERDUE_TASKS));
				_showTasksThatHaveNoDueDate = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TASKS_THAT_HAVE_NO_DUE_DATE));
				// The three text behaviors are mutually exclusive. "Don't wrap text" leaves both
				// flags false.
				_wrapAllDayText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_WRAP_TEXT;
				_shrinkAllDayText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_SHRINK_TEXT;
				bool showTasksInDayColumns = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TASKS_IN_DAY_COLUMNS));
				int overrideFontSize;
				// A numeric choice overrides each item's own font size. "Use default" does not
				// parse, so items keep their own size.
				if (int.TryParse(Convert.ToString(GetTemplateOption(OPTION_ITEM_FONT_SIZE)), out overrideFontSize))
				{
					_overrideFontSize = overrideFontSize;
				} // if
				else
				{
					_overrideFontSize = null;
				} // else
				// This is the last date of the whole output, not of one week. For example, a start
				// of the 1st with 2 weeks gives the 14th.
				DateTime lastDate = startDate.AddDays((7 * numberOfWeeks)).AddDays(-1);
				TimeslotOptionData timeslotOptions = (TimeslotOptionData)GetTemplateOption(OPTION_TIMESLOTS);
				Dictionary<TimeSpan, int> timeslotRowMap = new Dictionary<TimeSpan, int>();
				Dictionary<DateTime, int> dateColumnMap = new Dictionary<DateTime, int>();
				Dictionary<DateTime, Excel.Name> dateToNameMap = new Dictionary<DateTime, Excel.Name>();
				DateTime firstDate = startDate;
				DateTime currentDate;
				DateTime currentEndDate;
				status.StartOperation("Retrieving data from calendar sources...", 50);
				// Calendar data is loaded once for the full multi-week span before any sheet is
				// built.
				calendars.Initialize(startDate, lastDate, status);
				status.EndOperation();
				status.StartOperation("Preparing output...", 60);
				string sheetNameFormat = "MMM d";
				// Sheet 1 is the template. Its names are moved to worksheet scope so each copy
				// carries its own Date1, StartTime and other names.
				Excel.Worksheet sheet = workbook.Sheets[1];
				ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, sheet);
				Excel.Worksheet prevSheet = sheet;
				Excel.Worksheet firstSheet = null;
				// Each copy is placed after the previous one, so week sheets follow the template
				// in date order at positions 2..n+1.
				for (int n = 1; n <= numberOfWeeks; n++)
				{
					sheet.Copy(Type.Missing, prevSheet);
					Excel.Worksheet newSheet = workbook.Sheets[n + 1];
					// The tab name covers 7 days, e.g. "Mar 3 - Mar 9".
					ExcelUtils.SetWorkSheetName(workbook, newSheet, firstDate.ToString(sheetNameFormat) + " - " + firstDate.AddDays(6).ToString(sheetNameFormat));
					firstDate = firstDate.AddDays(7);
					prevSheet = newSheet;
				} // for
				// This hidden scratch sheet is added last. Its A1 cell is used only to measure
				// wrapped all-day text, and it is deleted after all weeks are done.
				Excel.Worksheet scratchSheet = (Excel.Worksheet)workbook.Sheets.Add(Type.Missing, workbook.Sheets[workbook.Sheets.Count]);
				scratchSheet.Visible = Excel.XlSheetVisibility.xlSheetHidden;
				Excel.Range testCell = scratchSheet.Cells[1, 1];
				// The Normal style is updated from the template sheet before that sheet is
				// deleted.
				if (_wrapAllDayText)
				{
					ExcelUtils.UpdateNormalStyle(workbook, sheet, _overrideFontSize, calendars);
				} // if
				// Once the template is deleted, the week sheets move to positions 1..n, which is
				// why the loop below reads Sheets[n + 1] with n starting at 0.
				sheet.Delete();
				status.EndOperation();
				// About 40% of progress is spread evenly over all days. For example, 2 weeks gives
				// 40 / 2 / 7 ≈ 2.86 per day.
				double percentPerDay = 40.0 / numberOfWeeks / 7;
				currentDate = startDate;
				for (int n = 0; n < numberOfWeeks; n++)
				{
					dateToNameMap.Clear();
					dateColumnMap.Clear();
					firstDate = currentDate.Date;
					// The week end is one minute before the eighth day begins.
					currentEndDate = currentDate.AddDays(7).AddMinutes(-1);
					Excel.Worksheet ws = (Excel.Worksheet)workbook.Sheets[n + 1];
					if (firstSheet == null)
					{
						firstSheet = ws;
					} // if
					Excel.Names names = ws.Names;
					for (int i = 1; i <= 7; i++)
					{
						string dateCellName = "Date" + i;
						string dayNameCellName = "DayName" + i;
						// Both header cells receive the full date value.
						names.Item(dateCellName).RefersToRange.Value = currentDate;
						names.Item(dayNameCellName).RefersToRange.Value = currentDate;
						// Only dates on this sheet are mapped, so all-day items that run outside
						// the week skip the missing dates.
						dateToNameMap.Add(currentDate, names.Item(dateCellName));
						currentDate = currentDate.AddDays(1);
					} // for
					Excel.Range dateRangeCell = null;
					// A missing DateRange name is tolerated here even though validation flags it.
					// The text then goes to C1.
					try
					{
						dateRangeCell = names.Item("DateRange").RefersToRange;
					} // try
					catch
					{
					} // catch
					if (dateRangeCell == null)
					{
						dateRangeCell = ws.Cells[1, 3];
					} // if
					if (dateRangeCell != null)
					{
						// The year is dropped from the first date only when the whole output, not
						// just this week, lies within one year.
						if (firstDate.Year == lastDate.Year)
						{
							dateRangeCell.Value = firstDate.ToString("MMMM dd") + " - " + currentEndDate.ToString("MMMM dd, yyyy");
						} // if
						else
						{
							dateRangeCell.Value = firstDate.ToString("MMMM dd, yyyy") + " - " + currentEndDate.ToString("MMMM dd, yyyy");
						} // else
					} // if
					// The task-list names come through ExcelUtils.GetNamedRange, while StartTime
					// must exist.
					Excel.Range startTimeCell = names.Item("StartTime").RefersToRange;
					Excel.Range taskListDueRow1 = ExcelUtils.GetNamedRange(names, "TaskListDueRow1");
					Excel.Range taskListTitleRow1 = ExcelUtils.GetNamedRange(names, "TaskListTitleRow1");
					Excel.Range taskListLastRow1 = ExcelUtils.GetNamedRange(names, "TaskListLastRow1");
					int row = startTimeCell.Row;
					int col = startTimeCell.Column;
					TimeSpan timeslot = timeslotOptions.FirstTimeslot;
					bool cflag = false;
					// The end is exclusive, so no label is written for LastTimeslot itself.
					while (timeslot < timeslotOptions.LastTimeslot)
					{
						Excel.Range timeslotCell = (Excel.Range)ws.Cells[row, col];
						// cflag ends true when the last cell written did not already hold a time.
						// The trailing template cleanup below then runs only if the template's
						// labels continued up to this point.
						cflag = true;
						if (timeslotCell.Value is double)
						{
							// Excel stores a time as a fraction of a day, so multiplying by 24
							// gives hours. For example, 0.5 becomes 12.
							double value = Convert.ToDouble(timeslotCell.Value) * 24;
							if (value >= 0 && value <= 24)
							{
								cflag = false;
							}
						}
						else if (timeslotCell.Value != null)
						{
							TimeSpan v = TimeSpan.Zero;
							if (CalendarUtils.StringToTimeOfDay(Convert.ToString(timeslotCell.Value), ref v, false))
							{
								cflag = false;
							}
						}
						// Labels are written as text ("@") so Excel keeps the formatted string
						// instead of converting it back to a time serial.
						if (timeslotCell.NumberFormat != "@")
						{
							timeslotCell.NumberFormat = "@";
						}
						DateTime dt = DateTime.Today + timeslot;
						timeslotCell.Value = dt.ToString("t");
						// Timeslot rows are recorded only from the first sheet. Later sheets are
						// copies with the same layout.
						if (!timeslotRowMap.ContainsKey(timeslot))
						{
							timeslotRowMap.Add(timeslot, row);
						}
						row++;
						timeslot += timeslotOptions.TimeslotLength;
					}
					if (!cflag)
					{
						int lastDataRow = -1;
						int lastDataRowCol3 = -1;
						int colIndex = col;
						int endNumbersCol = names.Item("DayName7").RefersToRange.Column;
						// The scan starts right after the last written label and stops at the
						// first empty cell. Any further template time labels, numeric or text,
						// extend the leftover block.
						for (int rIndex = row; rIndex <= ws.UsedRange.Rows.Count; rIndex++)
						{
							Excel.Range ruleRow = (Excel.Range)ws.Cells[rIndex, col];
							if (ruleRow.Value is double)
							{
								if (lastDataRow < 0)
								{
									lastDataRow = rIndex;
									lastDataRowCol3 = rIndex;
								}
								else
								{
									lastDataRowCol3 = rIndex;
								}
							}
							else if (ruleRow.Value == null)
							{
								break;
							}
							else
							{
								TimeSpan t = TimeSpan.Zero;
								if (CalendarUtils.StringToTimeOfDay(Convert.ToString(ruleRow.Value), ref t, false))
								{
									if (lastDataRow < 0)
									{
										lastDataRow = rIndex;
										lastDataRowCol3 = rIndex;
									}
									else
									{
										lastDataRowCol3 = rIndex;
									}
								}
							}
						} // for
						if (lastDataRow > 0)
						{
							Excel.Range range = (Excel.Range)ws.Cells[lastDataRow, colIndex];
							// Leftover label rows after the first one are removed across all day
							// columns, up to DayName7's column, with cells shifting up.
							Excel.Range deleteRange = ws.Range[ws.Cells[lastDataRow + 1, colIndex], ws.Cells[lastDataRowCol3, endNumbersCol]];
							if (lastDataRowCol3 > lastDataRow)
							{
								deleteRange.Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
								// The height of the removed rows is spread over the timeslot rows.
								// For example, 3 leftover rows of 15 pt add 45 pt divided among
								// the labelled rows.
								double totalshrinkHeight = Convert.ToDouble(range.Height) * (lastDataRowCol3 - lastDataRow + 1);
								range.Value = null;
								Excel.Range numberCell = ws.Range[startTimeCell, ws.Cells[lastDataRow - 1, colIndex]];
								// If the new row height is rejected by Excel, the existing heights
								// are kept.
								try
								{
									numberCell.RowHeight += totalshrinkHeight / numberCell.Rows.Count;
								}
								catch
								{
								}
							}
						}
					}
					int allDayRow1Row = ws.Names.Item("AllDayRow1").RefersToRange.Row;
					// This counts the rows from AllDayRow1 through the row above StartTime. For
					// example, AllDayRow1 at row 5 and StartTime at row 9 gives 4.
					int maxExistingAllDay = startTimeCell.Row - 1 - allDayRow1Row + 1;
					if (_maxAllDayRows > maxExistingAllDay)
					{
						int numRowsToAdd = _maxAllDayRows - maxExistingAllDay;
						Excel.Range copyRange = (Excel.Range)ws.Cells[allDayRow1Row + 2, 1];
						Excel.Range toPasteRange = (Excel.Range)ws.Cells[allDayRow1Row + 1 + numRowsToAdd, 1];
						// New rows are inserted below the second all-day row, and then row
						// AllDayRow1+1 is copied over them so they share its formatting.
						ws.Range[copyRange.EntireRow, toPasteRange.EntireRow].Insert(Excel.XlInsertShiftDirection.xlShiftDown,
							Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
						ws.Cells[allDayRow1Row + 1, 1].EntireRow.Copy(ws.Range[
							ws.Cells[allDayRow1Row + 2, 1].EntireRow,
							ws.Cells[allDayRow1Row + 1 + numRowsToAdd, 1].EntireRow]);
					} // if
					else if (maxExistingAllDay > _maxAllDayRows)
					{
						// The rows from the second all-day row on are deleted. For example, 8
						// existing rows with a maximum of 6 deletes 2 rows.
						int numRowsToDelete = maxExistingAllDay - _maxAllDayRows;
						Excel.Range deleteRange = (Excel.Range)ws.Cells[allDayRow1Row + 1, 1];
						Excel.Range toDeleteThroughRange = (Excel.Range)ws.Cells[allDayRow1Row + numRowsToDelete, 1];
						ws.Range[deleteRange.EntireRow, toDeleteThroughRange.EntireRow].Delete();
					} // else if
					Excel.Range date1 = names.Item("Date1").RefersToRange;
					// The existing columns per day are taken from the distance between the Date1
					// and Date2 columns.
					int maxExistingColumnsPerDay = names.Item("Date2").RefersToRange.Column - date1.Column;
					if (maxExistingColumnsPerDay < _maxColumnsPerDay)
					{
						// The Date names move with inserted columns, so each day's column is
						// reread on every pass. Each pass inserts (_maxColumnsPerDay - existing)
						// columns starting 3 columns right of that day's Date cell.
						for (int i = 1; i <= 7; i++)
						{
							Excel.Range sourceRange = names.Item(string.Format("Date{0}", i)).RefersToRange;
							Excel.Range sourceRange2 = (Excel.Range)ws.Cells[1, sourceRange.Column + 3];
							Excel.Range pasteRange = (Excel.Range)ws.Cells[1, sourceRange.Column + 2 + _maxColumnsPerDay - maxExistingColumnsPerDay];
							ws.Range[sourceRange2.EntireColumn, pasteRange.EntireColumn].Insert(Excel.XlInsertShiftDirection.xlShiftToRight,
								Excel.XlInsertFormatOrigin.xlFormatFromRightOrBelow);
						} // for
					} // if
					else if (maxExistingColumnsPerDay > _maxColumnsPerDay)
					{
						// This is the mirror of the insert. Each day loses (existing -
						// _maxColumnsPerDay) columns, starting 2 columns right of its Date cell.
						for (int i = 1; i <= 7; i++)
						{
							Excel.Range firstDateRange = names.Item(string.Format("Date{0}", i)).RefersToRange;
							Excel.Range deleteRange = (Excel.Range)ws.Cells[1, firstDateRange.Column + 2];
							Excel.Range deleteToRange = (Excel.Range)ws.Cells[1, firstDateRange.Column + 1 + maxExistingColumnsPerDay - _maxColumnsPerDay];
							ws.Range[deleteRange.EntireColumn, deleteToRange.EntireColumn].Delete(Excel.XlInsertShiftDirection.xlShiftToRight);
						} // for
					} // if
					// This fallback is only reached when the label loop wrote nothing. It maps
					// timeslots up to and including LastTimeslot.
					if (timeslotRowMap.Count == 0)
					{
						row = startTimeCell.Row;
						col = startTimeCell.Column;
						timeslot = timeslotOptions.FirstTimeslot;
						while (timeslot <= timeslotOptions.LastTimeslot)
						{
							timeslotRowMap.Add(timeslot, row);
							row++;
							timeslot += timeslotOptions.TimeslotLength;
						} // while
					} // if
					currentDate = firstDate;
					// Day columns are read after the column inserts and deletes, so item positions
					// match the final layout.
					for (int i = 1; i <= 7; i++)
					{
						string dateName = "Date" + i;
						if (!dateColumnMap.ContainsKey(currentDate))
						{
							dateColumnMap.Add(currentDate, names.Item(dateName).RefersToRange.Column);
						} // if
						currentDate = currentDate.AddDays(1);
					} // for
					currentDate = firstDate;
					timeslot = timeslotOptions.FirstTimeslot;
					List<IScheduleItem> legendItems = new List<IScheduleItem>();
					// currentEndDate is 23:59 of the seventh day, so this loop runs exactly 7
					// times.
					while (currentDate <= currentEndDate)
					{
						// we want day processing to be about 40% of overall processing
						status.StartOperation("Processing " + currentDate.ToLongDateString() + "...", status.PercentComplete + percentPerDay);
						// the day ends 1 second before the end of the last timeslot
						DateTime dayEndDate = currentDate.Date.AddSeconds(-1) + timeslotOptions.LastTimeslot;
						// Each day's timed items are laid out into rows and columns by DayColumn,
						// relative to StartTime and the day's Date column.
						DayColumn day = new DayColumn();
						if (!showTasksInDayColumns)
						{
							// Tasks are kept out of the timeslots unless the user chose to show
							// them in day columns. They still appear in the task list.
							day.ExcludeItemType(ScheduleItemType.Task);
						} // if
						day.Initialize(calendars, currentDate.Date + timeslotOptions.FirstTimeslot, dayEndDate,
							timeslotOptions.TimeslotLength, _maxColumnsPerDay, !_showTimedMultidayItemsInAllDayArea);
						List<TimeSlotItem> items = day.TimeslotItems;
						List<TimeslotItemInfo> itemInfos = new List<TimeslotItemInfo>();
						foreach (TimeSlotItem item in items)
						{
							TimeslotItemInfo itemInfo = new TimeslotItemInfo();
							itemInfo.Item = item.Item;
							itemInfo.FirstRow = startTimeCell.Row + item.StartRow;
							// Height and Width are counts of cells, so the last row and column are
							// start + count - 1.
							itemInfo.LastRow = itemInfo.FirstRow + item.Height - 1;
							itemInfo.FirstCol = dateColumnMap[currentDate] + item.StartColumn;
							itemInfo.LastCol = itemInfo.FirstCol + item.Width - 1;
							itemInfos.Add(itemInfo);
							legendItems.Add(itemInfo.Item);
						} // foreach
						foreach (TimeslotItemInfo itemInfo in itemInfos)
						{
							ScheduleItemCell itemCell = new ScheduleItemCell();
							itemCell.Initialize(itemInfo.Item, _timeFormat, _showStartTime, _showEndTime, _showLocation, false,
								false, _showTimeOnSeparateLine, _showLocationOnSeparateLine, _boldTimeText, _boldTitleText);
							Excel.Range cell = ws.Range[ws.Cells[itemInfo.FirstRow, itemInfo.FirstCol], ws.Cells[itemInfo.LastRow, itemInfo.LastCol]];
							// Unmerging first lets the range be merged even when it overlaps a
							// merge already in the template.
							cell.UnMerge();
							cell.Merge();
							ExcelUtils.ClearConditionalFormats(ws, cell, itemCell);
							string calCellText = itemCell.Text;
							// non-outlook sources may not retain line breaks in the description, so we'll give the user the option to add a line break
							if (_showDescription && !string.IsNullOrWhiteSpace(itemInfo.Item.Description))
							{
								calCellText = calCellText + "\n";
								if (_blankLineAboveDescription)
								{
									calCellText = calCellText + "\n";
								} // if
								calCellText = calCellText + itemInfo.Item.Description;
							} // if
							cell.Value = calCellText;
							cell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
							cell.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
							cell.Borders.Color = System.Drawing.ColorTranslator.ToOle(itemCell.Appearance.BorderColor);
							cell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(itemCell.Appearance.BorderThickness);
							// A dashed bottom edge marks an item that continues past the last
							// timeslot of the day.
							if (itemInfo.Item.EndDateTime > dayEndDate.AddSeconds(1))
							{
								cell.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Excel.XlLineStyle.xlDash;
								// A double border is drawn as a medium dashed bottom edge.
								if (itemCell.Appearance.BorderThickness == BorderThicknessType.Double)
								{
									cell.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight = Excel.XlBorderWeight.xlMedium;
								}
								else
								{
									cell.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight = ExcelUtils.ConvertToBorderWeight(itemCell.Appearance.BorderThickness);
								}
							} // if
							// The override font size wins over the item's own size. A size of 1 or
							// less counts as unset.
							if (_overrideFontSize.HasValue)
							{
								cell.Font.Size = _overrideFontSize.Value;
							} // if
							else if (itemCell.Appearance.FontSize > 1)
							{
								cell.Font.Size = itemCell.Appearance.FontSize;
							} // if
							if (!string.IsNullOrEmpty(itemCell.Appearance.FontName))
							{
								cell.Font.Name = itemCell.Appearance.FontName;
							} // if
							cell.Font.Bold = itemCell.Appearance.IsBold;
							cell.Font.Italic = itemCell.Appearance.IsItalic;
							cell.Font.Underline = itemCell.Appearance.IsUnderline;
							cell.Font.Color = System.Drawing.ColorTranslator.ToOle(itemCell.Appearance.ForeColor);
							switch (itemCell.Appearance.HorizontalAlignment)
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
							} // switch
							cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(itemCell.Appearance.BackgroundColor);
							// Timed item cells always wrap, regardless of the all-day text
							// behavior option.
							cell.WrapText = true;
							cell.ShrinkToFit = false;
#pragma warning disable CS0618 // Type or member is obsolete
							if (_boldTimeText || _boldTitleText)
							{
								ExcelUtils.FormatCellText(cell);
							} // if
#pragma warning restore CS0618 // Type or member is obsolete
						} // foreach
						currentDate = currentDate.AddDays(1);
						status.EndOperation();
					} // while
					// All-day items are gathered for the whole 7 days at once, because one item
					// can span several day columns.
					List<IScheduleItem> allDayItems = calendars.GetItemsInRange(firstDate.Date, firstDate.Date.AddDays(7).AddSeconds(-1), false, true, true, false);
					if (_showTimedMultidayItemsInAllDayArea)
					{
						// Only timed items whose start and end fall on different dates are added.
						// Sorting again interleaves them with the all-day items.
						List<IScheduleItem> multiDayItems = calendars.GetItemsInRange(firstDate.Date, firstDate.Date.AddDays(7).AddSeconds(-1), true, false, true, false).Where(i => i.StartDateTime.Date != i.EndDateTime.Date).ToList();
						allDayItems.AddRange(multiDayItems);
						allDayItems.Sort();
					} // if
					// The same task exclusion applied to timeslots is applied here.
					if (!showTasksInDayColumns)
					{
						allDayItems = allDayItems.Where(x => x.ItemType != ScheduleItemType.Task).ToList();
					} // if
					legendItems.AddRange(allDayItems);
					// adjust width of first column to fit time labels
					ExcelUtils.FitToPage(ws, new [] { startTimeCell.Column });
					PopulateAllDayArea(ws, testCell, firstDate, firstDate.AddDays(6), dateToNameMap, allDayItems);
					List<IScheduleItem> taskItems;
					// Tasks are queried from this week's first date through the end of the whole
					// output, and undated tasks are added after them.
					taskItems = calendars.GetItemsInRange(firstDate, lastDate.Date.AddDays(1).AddSeconds(-1), true, true, true, true);
					taskItems.AddRange(calendars.ItemsWithoutDates);
					TemplateUtilities.PopulateTaskList(ws, firstDate, lastDate, _showCompletedTasks, _showOverdueTasks, _showTasksThatHaveNoDueDate, taskListDueRow1, taskListTitleRow1,
						taskListLastRow1, taskItems);
					legendItems.AddRange(taskItems);
					// The legend is built per sheet from the items shown on that sheet.
					ExcelUtils.InsertLegend(names, workbook, legendItems);
					// Each sheet's mini calendar is based on that sheet's own week.
					ExcelUtils.InsertMiniMonthCalendar(names, workbook, firstDate);
				} // for
				// The scratch sheet is removed only after every week has been measured against it.
				scratchSheet.Delete();
				if (firstSheet != null)
				{
					firstSheet.Activate();
				} // if
			} // try
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		/// <summary>
		/// Update the border line style, weight, and color to match the calender item's appearance.
		/// </summary>
		/// <param name="calendarCell">The calendar cell containing the appearance to compare.</param>
		/// <param name="cell">The Excel.Range to be updated.</param>
		private static void UpdateBorder(ScheduleItemCell calendarCell, Excel.Range cell)
		{
			// A fully transparent border color leaves the cell's border untouched.
			if (calendarCell.Appearance.BorderColor.A != 0)
			{
				try
				{
					int borderOleColor = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
					// Borders are only rewritten when the color or line style differs, which
					// avoids redundant Excel calls.
					if (cell.Borders.Color != borderOleColor
						|| cell.Borders.LineStyle.ToString() != Excel.XlLineStyle.xlContinuous.ToString())
					{
						cell.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
						cell.Borders.Color = borderOleColor;
						cell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(calendarCell.Appearance.BorderThickness);
					} // if
				} // try
				catch
				{
				} // catch
			} // if
		}

		/// <summary>
		/// Finds an empty cell in the all-day area.
		/// </summary>
		/// <param name="ws">The worksheet containing the all-day area.</param>
		/// <param name="names">The list of named ranges.</param>
		/// <param name="dateToNameMap">A map of dates to named ranges.</param>
		/// <param name="dateToKnownOffsetMap">A map of dates to known available rows.</param>
		/// <param name="populatedCells">A map of rows to columns that have been populated.</param>
		/// <param name="date">The date for which to find an empty cell.</param>
		/// <param name="maxRows">The maximum number of rows to consider for the item.</param>
		/// <returns>Returns the cell into which the caller should put the all-day item.</returns>
		private Excel.Range FindAvailableAllDayCell(Excel.Worksheet ws, Excel.Names names, Dictionary<DateTime, Excel.Name> dateToNameMap,
			Dictionary<DateTime, int> dateToKnownOffsetMap, Dictionary<int, List<int>> populatedCells, DateTime date, int maxRows)
		{
			Excel.Range outCell = null;
			if (dateToNameMap.ContainsKey(date))
			{
				// The named cell is the day's date header, so the search starts one row below it
				// (offset 1).
				Excel.Range topCell = dateToNameMap[date].RefersToRange;
				int offset = 1;
				if (dateToKnownOffsetMap.ContainsKey(date))
				{
					offset = dateToKnownOffsetMap[date];
				} // if
				int targetRow = topCell.Row;
				int targetCol = topCell.Column;
				// The rows searched are header+1 through header+maxRows-1. Row header+maxRows is
				// left for the "+N more" cell.
				while (outCell == null && offset < maxRows)
				{
					targetRow = topCell.Row + offset;
					// Only the day's first column is checked. A multi-day item marks every column
					// it covers.
					if (!populatedCells.ContainsKey(targetRow) || !populatedCells[targetRow].Contains(targetCol))
					{
						outCell = (Excel.Range)ws.Cells[targetRow, targetCol];
					} // if
					// The next offset is saved even when a cell is found, so later searches for
					// this date start below the found row. When the offset reaches maxRows, null
					// is returned from then on.
					offset++;
					if (!dateToKnownOffsetMap.ContainsKey(date))
					{
						dateToKnownOffsetMap.Add(date, offset);
					} // if
					else
					{
						dateToKnownOffsetMap[date] = offset;
					} // else
				} // while
			} // if
			return outCell;
		}

		/// <summary>
		/// Populates the All Day cells in the template.
		/// </summary>
		/// <param name="ws">The worksheet to put the all-day items in.</param>
		/// <param name="testCell">The cell to use for measuring wrapped text.</param>
		/// <param name="firstVisibleDate">The first date visible in the sheet.</param>
		/// <param name="lastVisibleDate">The last date visible in the sheet.</param>
		/// <param name="dateToNameMap">A map of date to named ranges.</param>
		/// <param name="items">The list of all-day items to include in the area.</param>
		private void PopulateAllDayArea(Excel.Worksheet ws, Excel.Range testCell, DateTime firstVisibleDate, DateTime lastVisibleDate,
			Dictionary<DateTime, Excel.Name> dateToNameMap, List<IScheduleItem> items)
		{
			// populatedCells maps a row to the occupied columns in it. The all-day placement and
			// wrapping logic read and update it together.
			Dictionary<int, List<int>> populatedCells = new Dictionary<int, List<int>>();
			Dictionary<DateTime, MoreItemInfo> moreCalendarCells = new Dictionary<DateTime, MoreItemInfo>();
			Dictionary<DateTime, int> dateToKnownOffsetMap = new Dictionary<DateTime, int>();
			Excel.Names names = ws.Names;
			foreach (IScheduleItem item in items)
			{
				try
				{
					ScheduleItemCell calendarCell = new ScheduleItemCell();
					calendarCell.Initialize(item, _timeFormat, _showStartTime, _showEndTime, _showLocation, _showDescription, false, false, false, false, _boldTitleText);
					DateTime date = item.StartDateTime.Date;
					Excel.Range cell = null;
					Excel.Name resolvedDataName = null;
					int foundColumnStart = -1;
					int foundColumnEnd = -1;
					int lastValidStartColumn = -1;
					// An item is walked one date at a time, extending its merged block across
					// consecutive visible days.
					while (date <= item.EndDateTime.Date)
					{
						if (!dateToNameMap.TryGetValue(date, out resolvedDataName))
						{
							date = date.AddDays(1);
							continue;
						} // if
						// If the new column isn't past our last start column, assume this is a different row and reset.
						if (resolvedDataName.RefersToRange.Column <= lastValidStartColumn)
						{
							lastValidStartColumn = resolvedDataName.RefersToRange.Column;
							// reset the foundColumnStart. If we process the date and it has
							// a valid start column, this will be set again in this loop.
							foundColumnStart = -1;
						} // if
						bool mergeOnly = false;
						if (foundColumnStart == -1)
						{
							// ResolvedDataName's RefersToRange actually gives us the TOP/LEFT of the shape. So we want to skip
							// ahead by 1 row.
							cell = FindAvailableAllDayCell(ws, names, dateToNameMap, dateToKnownOffsetMap, populatedCells, date, _maxAllDayRows);
							if (cell != null)
							{
								lastValidStartColumn = cell.Column;
								int startColumn = lastValidStartColumn;
								// A block is _maxColumnsPerDay wide. For example, a start column
								// of 4 with 6 columns per day ends at 9.
								foundColumnEnd = startColumn + _maxColumnsPerDay - 1;
								if (!populatedCells.ContainsKey(cell.Row))
								{
									populatedCells.Add(cell.Row, new List<int>());
								} // if
								// add these columns as occupied start->end
								for (int searchColumn = startColumn; searchColumn <= foundColumnEnd; searchColumn++)
								{
									populatedCells[cell.Row].Add(searchColumn);
								} // for
								cell = ws.Range[cell, ws.Cells[cell.Row, foundColumnEnd]];
								cell.UnMerge();
								cell.Merge();
							} // if
							else
							{
								// When no free row is left, the item goes to the overflow row,
								// header row + _maxAllDayRows, in the day's column.
								cell = (Excel.Range)ws.Cells[resolvedDataName.RefersToRange.Row + _maxAllDayRows, resolvedDataName.RefersToRange.Column];
								if (!moreCalendarCells.ContainsKey(date))
								{
									// The overflow cell is cleared once per date. Its content is
									// written after all items are placed.
									cell.Value = "";
									moreCalendarCells.Add(date, new MoreItemInfo(cell, calendarCell));
								} // if
								else
								{
									moreCalendarCells[date].Items.Add(calendarCell);
								} // else
								if (!populatedCells.ContainsKey(cell.Row))
								{
									populatedCells.Add(cell.Row, new List<int>());
								} // if
								populatedCells[cell.Row].Add(cell.Column);
								date = date.AddDays(1);
								continue;
							} // else
						} // if
						else if (cell != null)
						{
							// else if we have already found a valid column and row that data can go at,
							// we'll merge the extra columns
							int endCol = foundColumnEnd + 1;
							// Each further day adds one day-width to the right. Continuing the
							// example, the next day covers columns 10 through 15.
							foundColumnEnd = endCol + _maxColumnsPerDay - 1;
							lastValidStartColumn = endCol;
							for (int c = endCol; c <= foundColumnEnd; c++)
							{
								// This assumes the start row is free in the next day's columns as
								// well, since they are marked occupied without a check.
								populatedCells[cell.Row].Add(c);
							} // for
							cell = ws.Range[cell, ws.Cells[cell.Row, foundColumnEnd]];
							cell.UnMerge();
							cell.Merge();
							mergeOnly = true;
							// Update the style of the cell since we don't call PopulateAllDayCell after the else.
							UpdateBorder(calendarCell, cell);
						} // else
						// No cell here means the item was never placed, so the remaining dates are
						// skipped.
						if (cell == null)
						{
							break;
						} // if
						if (!mergeOnly)
						{
							// foundColumnStart holds the placed row and acts as the "already
							// placed" flag for the following dates.
							foundColumnStart = cell.Row;
							PopulateAllDayCell(calendarCell, cell);
						} // if
						if (_wrapAllDayText)
						{
							// PopulateAllDayCell doesn't always size to the bounds as expected, so we'll ourselves determine if
							// wrapping the text then replacing it in the original cell is ideal, and so if it is we'll do that
							// here.
							if (date == lastVisibleDate || date == item.EndDateTime.Date)
							{
								// The last item is allowed to grow into the overflow row.
								bool isLastItem = items.Last() == item;
								cell = WrapAllDayCellText(ws, testCell, populatedCells, calendarCell, cell, resolvedDataName, cell.Column, cell.Column + cell.Columns.Count - 1, isLastItem);
							} // if
						} // if
						date = date.AddDays(1);
					} // while
				} // try
				catch (Exception ex)
				{
					throw ex;
				}
			} // foreach
			foreach (MoreItemInfo moreItemInfo in moreCalendarCells.Values)
			{
				Excel.Range cell = moreItemInfo.Cell;
				int itemCount = moreItemInfo.Items.Count;
				// A single overflow item is shown as itself rather than as "+1 more".
				if (itemCount == 1)
				{
					PopulateAllDayCell(moreItemInfo.Items[0], cell);
					cell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
				} // if
				else
				{
					string moreInfo = "";
					foreach (ScheduleItemCell calendarCell in moreItemInfo.Items)
					{
						if (!string.IsNullOrEmpty(calendarCell.Text))
						{
							// Comments are plain text, so the bold markup in the cell text is
							// removed.
							moreInfo = moreInfo + calendarCell.Text.Replace("<b>", "").Replace("</b>", "") + "\n";
						} // if
					} // foreach
					moreInfo = moreInfo.Trim();
					cell.Value = "+" + itemCount.ToString() + " more";
					cell.ClearComments();
					Excel.Comment comment = cell.AddComment(moreInfo);
					comment.Shape.TextFrame.AutoSize = true;
					// Wide comments are capped at 400 pt with the area kept the same. For example,
					// 600×50 becomes 400×75.
					if (comment.Shape.Width > 400)
					{
						Single area = comment.Shape.Width * comment.Shape.Height;
						comment.Shape.Width = 400;
						comment.Shape.Height = area / 400;
					} // if
					if (!populatedCells.ContainsKey(cell.Row))
					{
						populatedCells.Add(cell.Row, new List<int>());
					} // if
					populatedCells[cell.Row].Add(cell.Column);
				} // else
			} // foreach
		}

		/// <summary>
		/// Puts a calendar cell's data into an excel cell.
		/// </summary>
		/// <param name="calendarCell">The calendar cell to copy.</param>
		/// <param name="cell">The Excel.Range to contain the data.</param>
		private void PopulateAllDayCell(ScheduleItemCell calendarCell, Excel.Range cell)
		{
			// This is shared by placed all-day cells and single overflow cells.
			cell.Value = calendarCell.Text;
			if (_overrideFontSize.HasValue)
			{
				cell.Font.Size = _overrideFontSize.Value;
			} // if
			else if (calendarCell.Appearance.FontSize > 1)
			{
				cell.Font.Size = calendarCell.Appearance.FontSize;
			} // if
			if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
			{
				cell.Font.Name = calendarCell.Appearance.FontName;
			} // if
			cell.Font.Bold = calendarCell.Appearance.IsBold;
			cell.Font.Italic = calendarCell.Appearance.IsItalic;
			cell.Font.Underline = calendarCell.Appearance.IsUnderline;
			cell.Font.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
#pragma warning disable CS0618 // Type or member is obsolete
			if (_boldTitleText)
			{
				ExcelUtils.FormatCellText(cell);
			} // if
#pragma warning restore CS0618 // Type or member is obsolete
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
			} // switch
			cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);
			UpdateBorder(calendarCell, cell);
			// A comment is added only when the tooltip shows more than the cell text. It is
			// attached to the top-left cell of a merged range.
			if (!string.IsNullOrEmpty(calendarCell.Tooltip) && calendarCell.Text != calendarCell.Tooltip)
			{
				Excel.Range tipCell = cell.Worksheet.Cells[cell.Row, cell.Column];
				tipCell.ClearComments();
				Excel.Comment comment = tipCell.AddComment(calendarCell.Tooltip);
				comment.Shape.TextFrame.AutoSize = true;
				if (comment.Shape.Width > 400)
				{
					Single area = comment.Shape.Width * comment.Shape.Height;
					comment.Shape.Width = 400;
					comment.Shape.Height = area / 400;
				} // if
			} // if
			// This applies the "All-day area text behavior" option. Wrap takes precedence over
			// shrink.
			if (_wrapAllDayText)
			{
				cell.WrapText = true;
				cell.ShrinkToFit = false;
			} // if
			else if (_shrinkAllDayText)
			{
				cell.WrapText = false;
				cell.ShrinkToFit = true;
			} // else if
			else
			{
				cell.WrapText = false;
				cell.ShrinkToFit = false;
			} // else
		}

		/// <summary>
		/// Populates the Task List cells in the template.
		/// </summary>
		/// <param name="startDate">The start date for the task list.</param>
		/// <param name="endDate">The end date for the task list.</param>
		/// <param name="ws">The Excel.Worksheet containing the template.</param>
		/// <param name="taskListDueRow1">The Excel.Range in which the first due date should be posted.</param>
		/// <param name="taskListTitleRow1">The Excel.Range in which the first title should be posted.</param>
		/// <param name="items">The collection of task items to include in the list.</param>
		private void PopulateTaskList(Excel.Worksheet ws, DateTime startDate, DateTime endDate,
			Excel.Range taskListDueRow1, Excel.Range taskListTitleRow1, List<IScheduleItem> items)
		{
			int row = taskListTitleRow1.Row;
			int dueCol = taskListDueRow1.Column;
			int titleCol = taskListTitleRow1.Column;
			foreach (IScheduleItem item in items)
			{
				if (item.ItemType == ScheduleItemType.Task)
				{
					bool includeTask = true;
					// Completed tasks are hidden unless the option is set, whatever their dates.
					if (item.IsCompleted && !_showCompletedTasks)
					{
						includeTask = false;
					} // if
					else if (item.EndDateTime != DateTime.MinValue)
					{
						// A dated task outside the range is dropped when overdue tasks are not
						// shown.
						if (!CalendarUtils.TimeRangesIntersect(item.StartDateTime, item.EndDateTime, startDate.Date, endDate.Date.AddDays(1).AddSeconds(-1))
							&& !_showOverdueTasks)
						{
							includeTask = false;
						} // if
					} // else if 
					if (!_showTasksThatHaveNoDueDate && item.EndDateTime == DateTime.MinValue)
					{
						includeTask = false;
					} // if
					if (includeTask)
					{
						Excel.Range dueCell = (ws.Cells[row, dueCol]);
						Excel.Range titleCell = (ws.Cells[row, titleCol]);
						// The due cell shows "Completed" in place of a date for completed tasks.
						if (item.IsCompleted)
						{
							dueCell.Value = "Completed";
						} // if
						else if (item.EndDateTime != DateTime.MinValue)
						{
							dueCell.Value=item.EndDateTime;
						} // if 
						else
						{
							dueCell.Value="";
						} // else
						titleCell.Value=item.Title;
						row++;
					} // if
				} // if
			} // foreach
		}

		/// <summary>
		/// Wrap the text for an all-day calendar item, recursively checking each cell if wrapping is preferred.
		/// </summary>
		/// <param name="ws">The worksheet containing the cell.</param>
		/// <param name="testCell">The templatePage's cell to use for reference/testing.</param>
		/// <param name="populatedCells">The mapping of columns->rows that are already populated in 
		/// the templatePage.</param>
		/// <param name="calendarCell">The ScheduleItemCell to test.</param>
		/// <param name="cell">The Excel.Range containing the wrapped text.</param>
		/// <param name="resolvedDataName">The named range in which this cell should live</param>
		/// <param name="startCol">The initial column when this mini row was wide.</param>
		/// <param name="endCol">The end/end column when start was wide.</param>
		/// <param name="isLastItem">Whether this is the last all-day item.</param>
		/// <returns>Returns the final Excel.Range.</returns>
		private Excel.Range WrapAllDayCellText(Excel.Worksheet ws, Excel.Range testCell,
			Dictionary<int, List<int>> populatedCells, ScheduleItemCell calendarCell, Excel.Range cell,
			Excel.Name resolvedDataName, int startCol, int endCol, bool isLastItem)
		{
			// Nothing is measured for an empty cell or a cell with no date name. The cell is
			// returned unchanged.
			if (_wrapAllDayText && cell?.Value != null && resolvedDataName != null)
			{
				// The text is measured in the scratch cell using the same font settings as the
				// real cell.
				testCell.Value = calendarCell.Text;
				if (_overrideFontSize.HasValue)
				{
					testCell.Font.Size = _overrideFontSize.Value;
				} // if
				else if (calendarCell.Appearance.FontSize > 1)
				{
					testCell.Font.Size = calendarCell.Appearance.FontSize;
				} // if
				if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
				{
					testCell.Font.Name = calendarCell.Appearance.FontName;
				} // if
				int cellCount = endCol - startCol + 1;
				testCell.Font.Bold = calendarCell.Appearance.IsBold;
				testCell.Font.Italic = calendarCell.Appearance.IsItalic;
				testCell.Font.Underline = calendarCell.Appearance.IsUnderline;
#pragma warning disable CS0618 // Type or member is obsolete
				ExcelUtils.FormatCellText(testCell);
#pragma warning restore CS0618 // Type or member is obsolete
				Excel.Range cellToUseWidthFrom = cell;
				// ColumnWidth of a multi-column range is not a double when the columns differ in
				// width, so the first cell's width is used instead.
				if (!(cellToUseWidthFrom.ColumnWidth is double))
				{
					cellToUseWidthFrom = (Excel.Range)cell.Cells[1, 1];
				} // if
				if (cellToUseWidthFrom.ColumnWidth is double)
				{
					try
					{
						// The scratch column is widened in 0.5 steps until it matches the merged
						// width in points, capped at 250 characters.
						testCell.ColumnWidth = Math.Min(cellToUseWidthFrom.ColumnWidth * cellCount, 250);
						while (testCell.Width < cell.Width && testCell.ColumnWidth < 250)
						{
							testCell.ColumnWidth += 0.5;
						} // while
					} // try
					catch
					{
						// If a width is rejected, the cell is left as it is.
						return cell;
					} // catch
					testCell.WrapText = true;
					// The scratch row is auto-fitted with wrapping on, so its height is the height
					// the wrapped text needs.
					testCell.EntireRow.AutoFit();
					double testCellHeight = testCell.Height;
					double originalCellHeight = cell.Height;
					// If its now bigger than the prior cell, we need to make sure this cell stops at the end of the specified
					// All Day rows.
					if (testCellHeight > originalCellHeight)
					{
						double heightRatio = testCellHeight / originalCellHeight;
						// Extra rows come from the height ratio, rounded up when the fraction is
						// over 0.2. For example, 40/15 = 2.67 gives 3 − 1 = 2 extra rows, while
						// 31/15 = 2.07 gives 2 − 1 = 1.
						int rowsToMerge = Convert.ToInt32((heightRatio - Math.Truncate(heightRatio)) > 0.2 ? Math.Ceiling(heightRatio) : Math.Floor(heightRatio)) - 1;
						// Growth stops at the overflow row, and one row above it unless this is
						// the last item.
						int endRow = resolvedDataName.RefersToRange.Row + _maxAllDayRows;
						// assume we'll have content below this cell. If we're the last item, we dont need to stop to buffer
						if (!isLastItem)
						{
							endRow--;
						} // if
						if ((cell.Row + rowsToMerge) > endRow)
						{
							rowsToMerge = endRow - cell.Row;
						} // if
						// this should iterate to verify we havent already used the rows we physically want to add to populate our.. protruding content
						for (int row = cell.Row + 1; row <= cell.Row + rowsToMerge; row++)
						{
							if (populatedCells.ContainsKey(row))
							{
								for (int col = startCol; col <= endCol; col++)
								{
									if (populatedCells[row].Contains(col))
									{
										rowsToMerge = row - cell.Row - 1;
										break;
									} // if
								} // for
							} // if
						} // for
						if (rowsToMerge > 0)
						{
							// The rows the item grows into are marked occupied so later items skip
							// them.
							for (int i = cell.Row + 1; i <= cell.Row + rowsToMerge; i++)
							{
								if (!populatedCells.ContainsKey(i))
								{
									populatedCells.Add(i, new List<int>());
								} // if
								for (int j = startCol; j <= endCol; j++)
								{
									populatedCells[i].Add(j);
								} // for
							} // for
							Excel.Range extendToCell = (Excel.Range)ws.Cells[cell.Row + rowsToMerge, endCol];
							cell = ws.Range[cell, extendToCell];
							cell.UnMerge();
							cell.Merge();
							//interesting when the row's cells are unmerged (i.e., 4th row), the content alignment is set up to be bottom aligned.
							cell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
							UpdateBorder(calendarCell, cell);
						}//if
					} //if
				} //if
			} //if
			return cell;
		} // function
	}
}
