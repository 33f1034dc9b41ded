/*
 * Builds a twelve-month photo calendar in an Excel workbook from a one-sheet template: each month
 * gets a copy of the template sheet with its title, weekday headers, day numbers, photo and
 * schedule items filled in. Generate reads the options into instance fields, loads calendar data,
 * then loops over the months. For each month it maps grid dates to named day cells, measures how
 * many item rows sit under each week row, and hands the items to PopulateItems. PopulateItems
 * places each item through FindAvailableCell, spreads multi-day items across merged columns, and
 * grows tall text downward with WrapCellText. It shares a per-sheet map of occupied rows and
 * columns with those helpers, so later items never overwrite earlier ones.
 */
using System;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Validation;
using Pribedex.PrintableCal.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace Pribedex.PrintableCal.Addins.Templates.YearPhotoTemplate
{
	/// <summary>
	/// Exported through MEF as an ITemplate, with a Style metadata value equal to STYLE.
	/// </summary>
	[Export(typeof(ITemplate)), ExportMetadata("Style", "Year - Photo Calendar")]
	public class YearPhotoTemplate : TemplateBase
	{
		#region Constants

		/// <summary>
		/// Each caption is also the key passed to GetTemplateOption, and the combo-box choice
		/// strings are compared by value in Generate. Editing one of these texts therefore changes
		/// both the option and the branch that tests it.
		/// </summary>
		private static string OPTION_CLIP_ITEMS = "Clip items in alternate months";
		private static string OPTION_FIRST_DAY_OF_WEEK = "First day of week:";
		private static string OPTION_ITEM_FONT_SIZE = "Item font size:";
		private static string OPTION_ITEM_FONT_SIZE_DEFAULT = "Use default";
		private static string OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS = "Only use background color for all-day items";
		private static string OPTION_PHOTO_APRIL = "April";
		private static string OPTION_PHOTO_AUGUST = "August";
		private static string OPTION_PHOTO_DECEMBER = "December";
		private static string OPTION_PHOTO_FEBRUARY = "February";
		private static string OPTION_PHOTO_JANUARY = "January";
		private static string OPTION_PHOTO_JULY = "July";
		private static string OPTION_PHOTO_JUNE = "June";
		private static string OPTION_PHOTO_MARCH = "March";
		private static string OPTION_PHOTO_MAY = "May";
		private static string OPTION_PHOTO_NOVEMBER = "November";
		private static string OPTION_PHOTO_OCTOBER = "October";
		private static string OPTION_PHOTO_SEPTEMBER = "September";
		private static string OPTION_SHOW_DESCRIPTION = "Show descriptions within items";
		private static string OPTION_SHOW_END_TIME = "Show end time";
		private static string OPTION_SHOW_LOCATION = "Show location";
		private static string OPTION_SHOW_START_TIME = "Show start time";
		private static string OPTION_SHOW_TOOLTIPS = "Show descriptions in tooltips";
		private static string OPTION_SORT_BY_CALENDAR_DATA_SOURCE = "Calendar data source";
		private static string OPTION_SORT_BY_STARTING_TIME = "Starting time";
		private static string OPTION_SORT_ORDER = "Item sort order:";
		private static string OPTION_START_MONTH_AND_YEAR = "Start month and year:";
		private static string OPTION_TEXT_BEHAVIOR = "Text behavior:";
		private static string OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT = "Don't wrap text";
		private static string OPTION_TEXT_BEHAVIOR_SHRINK_TEXT = "Shrink text to fit";
		private static string OPTION_TEXT_BEHAVIOR_WRAP_TEXT = "Wrap text";
		private static string OPTION_TIME_FORMAT = "Time format:";
		private static string OPTION_USE_BOLD_TIMES = "Use bold text for item times";
		private static string OPTION_USE_BOLD_TITLES = "Use bold text for item titles";
		private static string STYLE = "Year - Photo Calendar";

		#endregion

		#region Fields

		/// <summary>
		/// These rendering settings are overwritten from the options at the start of each Generate
		/// call; PopulateCell, WrapCellText and UpdateBorder read them, so the initial values
		/// matter only before the first run.
		/// </summary>
		bool _boldTitleText;
		bool _boldTimeText = true;
		bool _clipItemsInAlternateMonths = true;
		/// <summary>
		/// Null means each item's own font size is used; it is set only when the font size option
		/// parses as an integer, so the "Use default" choice leaves it null.
		/// </summary>
		int? _overrideFontSize;
		bool _onlyUseBackgroundForAllDayItems = true;
		bool _showDescription;
		bool _showEndTime;
		bool _showLocation = true;
		bool _showStartTime = true;
		bool _showTooltips;
		bool _shrinkText;
		bool _wrapText = true;
		TimeFormat _timeFormat;

		#endregion

		#region Constructors

		public YearPhotoTemplate()
			: base(STYLE)
		{
			// The default start is January of the current year; Generate always renders twelve
			// months from the chosen month.
			TemplateOptions.Add(new TemplateOptionMonthAndYear(OPTION_START_MONTH_AND_YEAR, new DateTime(DateTime.Now.Year, 1, 1)));
			DateTimeFormatInfo dtfi = DateTimeFormatInfo.CurrentInfo;
			// The choices are the current culture's day names, and Generate maps the chosen name
			// back to a DayOfWeek by comparing against the same culture; a value matching none of
			// them falls back to Sunday.
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_FIRST_DAY_OF_WEEK, dtfi.GetDayName(dtfi.FirstDayOfWeek), new object[] { dtfi.GetDayName(DayOfWeek.Sunday), dtfi.GetDayName(DayOfWeek.Monday), dtfi.GetDayName(DayOfWeek.Tuesday), dtfi.GetDayName(DayOfWeek.Wednesday), dtfi.GetDayName(DayOfWeek.Thursday), dtfi.GetDayName(DayOfWeek.Friday), dtfi.GetDayName(DayOfWeek.Saturday) }));
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_TEXT_BEHAVIOR, OPTION_TEXT_BEHAVIOR_WRAP_TEXT, new object[] { OPTION_TEXT_BEHAVIOR_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_SHRINK_TEXT }));
			// "Use default" is the one entry that does not parse as an integer, which is how
			// Generate tells it apart from a numeric size.
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_ITEM_FONT_SIZE, OPTION_ITEM_FONT_SIZE_DEFAULT, new object[] { OPTION_ITEM_FONT_SIZE_DEFAULT, 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30 }));
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_SORT_ORDER, OPTION_SORT_BY_STARTING_TIME, new object[] { OPTION_SORT_BY_STARTING_TIME, OPTION_SORT_BY_CALENDAR_DATA_SOURCE }));
			TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT, TimeFormat.Hour24, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_END_TIME, false, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TIMES, true, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_DESCRIPTION, false, true, OPTION_SHOW_TOOLTIPS, false));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TOOLTIPS, false, true, OPTION_SHOW_DESCRIPTION, false));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TITLES, false, true, OPTION_SHOW_DESCRIPTION, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_CLIP_ITEMS, true));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_JANUARY, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_FEBRUARY, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_MARCH, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_APRIL, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_MAY, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_JUNE, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_JULY, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_AUGUST, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_SEPTEMBER, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_OCTOBER, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_NOVEMBER, ""));
			TemplateOptions.Add(new TemplateOptionImageSelector(OPTION_PHOTO_DECEMBER, ""));

			// Generate and InsertImage look up these names on every copied sheet, so a missing
			// name is reported as an error before generation starts.
			ValidationRules.Add(new NamedCellValidation(
				"Image",
				"This name is used to determine the range of cells " +
				"where the image should be placed.",
				ValidationResultType.Error));
			ValidationRules.Add(new NamedCellValidation(
				"MonthAndYear",
				"This name is used to determine where the month and year should be placed.",
				ValidationResultType.Error));
			for(int i = 1; i <= 7; i++)
				ValidationRules.Add(new NamedCellValidation(
					"DayName" + i,
					"This name is used to determine where a day-of-week name should be placed.",
					ValidationResultType.Error));
			// Thirty-seven cells cover the longest month layout: a 31-day month whose first day
			// lands in the seventh column needs 6 leading days plus 31, which is 37.
			for(int i = 1; i <= 37; i++)
				ValidationRules.Add(new NamedCellValidation(
					"DayNumber" + i,
					"This name is used to determine where a day number should be placed.",
					ValidationResultType.Error));
			string templateDesc = "The month template consists of 6 week rows containing 7 days each. " +
				"The cell names are used to determine which row and column should be used for each date, " +
				"and must be defined in the correct order. Also, each date needs at least 3 placeholder rows.";
			// Ties each day number to the one seven positions later, which is the same weekday one
			// week row down, with an offset of 3 rows below, matching the three placeholder rows
			// the description asks for.
			for(int i = 1; i <= 29; i++)
				ValidationRules.Add(new CellOffsetValidation(
					"DayNumber" + i, 3, Common.Validation.Direction.Below,
					"DayNumber" + (i + 7), templateDesc, ValidationResultType.Error));
			// Within each week row every day cell must lie to the right of the previous one; the
			// final row is checked for the pairs 29 to 34 and 36 to 37.
			for(int i = 1; i < 7; i++)
				ValidationRules.Add(new CellPositionValidation(
					"DayNumber" + i, Common.Validation.Direction.Right, new string[] { "DayNumber" + (i + 1), }, templateDesc, ValidationResultType.Error));
			for(int i = 8; i < 14; i++)
				ValidationRules.Add(new CellPositionValidation(
					"DayNumber" + i, Common.Validation.Direction.Right, new string[] { "DayNumber" + (i + 1), }, templateDesc, ValidationResultType.Error));
			for(int i = 15; i < 21; i++)
				ValidationRules.Add(new CellPositionValidation(
					"DayNumber" + i, Common.Validation.Direction.Right, new string[] { "DayNumber" + (i + 1), }, templateDesc, ValidationResultType.Error));
			for(int i = 22; i < 28; i++)
				ValidationRules.Add(new CellPositionValidation(
					"DayNumber" + i, Common.Validation.Direction.Right, new string[] { "DayNumber" + (i + 1), }, templateDesc, ValidationResultType.Error));
			for(int i = 29; i < 34; i++)
				ValidationRules.Add(new CellPositionValidation(
					"DayNumber" + i, Common.Validation.Direction.Right, new string[] { "DayNumber" + (i + 1), }, templateDesc, ValidationResultType.Error));
			ValidationRules.Add(new CellPositionValidation(
				"DayNumber36", Common.Validation.Direction.Right, new string[] { "DayNumber37", }, templateDesc, ValidationResultType.Error));
			// More than one worksheet only raises a warning, because Generate uses just the first
			// sheet as the template.
			ValidationRules.Add(new WorksheetCountValidation(
				1, "The template is defined on a single worksheet. Additional worksheets " +
				"are unnecessary and may clutter the generated output.", ValidationResultType.Warning));
																	   
			// Word export settings: portrait, fitted to page width, with no vertical cell padding
			// and 2 points at each side.
			WordOptions.IsOrientationPortrait = true;
			WordOptions.AutoFitToPageWidth = true;
		    WordOptions.CellPaddingTopPts = 0;
		    WordOptions.CellPaddingBottomPts = 0;
		    WordOptions.CellPaddingLeftPts = 2;
		    WordOptions.CellPaddingRightPts = 2;
		}

		#endregion

		#region Properties

		public override Image Icon
		{
			get { return Properties.Resources.year_photo; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Each month is rendered on a copy of the template sheet placed to the right of the
		/// previous copy; the template sheet and a hidden scratch sheet are deleted at the end. Any
		/// exception is shown to the user rather than passed to the caller.
		/// </summary>
		public override void Generate(Excel.Workbook workbook, ICalendarCollection calendars, IStatus status)
		{
			try
			{
				DateTimeFormatInfo info = DateTimeFormatInfo.CurrentInfo;
				DateTime startDate = (DateTime)this.GetTemplateOption(OPTION_START_MONTH_AND_YEAR);
				int months = 12;

				// For a start of 1 January 2025 the range ends on 31 December 2025;
				// currentStartDate and currentEndDate then walk that range one month at a time.
				DateTime endDate = startDate.AddMonths(months).AddDays(-1);
				DateTime currentStartDate = startDate;
				DateTime currentEndDate = startDate.AddMonths(1).AddDays(-1);

				// The flag is static and therefore shared with every user of ScheduleItemComparer,
				// which is why the finally block resets it.
				ScheduleItemComparer.GroupByCalendarDataSource = this.GetTemplateOption(OPTION_SORT_ORDER).ToString() ==
					OPTION_SORT_BY_CALENDAR_DATA_SOURCE;
				this._timeFormat = (TimeFormat)this.GetTemplateOption(OPTION_TIME_FORMAT);
				this._onlyUseBackgroundForAllDayItems = Convert.ToBoolean(this.GetTemplateOption(OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS));
				this._showStartTime = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_START_TIME));
				this._showEndTime = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_END_TIME));
				this._boldTimeText = Convert.ToBoolean(this.GetTemplateOption(OPTION_USE_BOLD_TIMES));
				this._showLocation = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_LOCATION));
				this._showDescription = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_DESCRIPTION));
				this._showTooltips = Convert.ToBoolean(this.GetTemplateOption(OPTION_SHOW_TOOLTIPS));
				// Bold titles take effect only when descriptions are shown, whatever the
				// bold-titles checkbox says.
				this._boldTitleText = this._showDescription && Convert.ToBoolean(this.GetTemplateOption(OPTION_USE_BOLD_TITLES));
				// The three text behaviors reduce to two flags; when neither is set, PopulateCell
				// turns off both wrapping and shrinking.
				this._wrapText =    (string)this.GetTemplateOption(OPTION_TEXT_BEHAVIOR) == OPTION_TEXT_BEHAVIOR_WRAP_TEXT;
				this._shrinkText =  (string)this.GetTemplateOption(OPTION_TEXT_BEHAVIOR) == OPTION_TEXT_BEHAVIOR_SHRINK_TEXT;
				this._clipItemsInAlternateMonths = Convert.ToBoolean(this.GetTemplateOption(OPTION_CLIP_ITEMS));

				int tmp;
				// "Use default" and any other non-numeric value fail to parse and clear the
				// override.
				if(int.TryParse(Convert.ToString(this.GetTemplateOption(OPTION_ITEM_FONT_SIZE)), out tmp))
					this._overrideFontSize = tmp;
				else
					this._overrideFontSize = null;

				// Sunday is both the default and the fallback when no culture day name matches the
				// stored option.
				DayOfWeek firstDayOfWeek = DayOfWeek.Sunday;
				string firstDayOfWeekOption = Convert.ToString(this.GetTemplateOption(OPTION_FIRST_DAY_OF_WEEK));
				if(firstDayOfWeekOption == info.GetDayName(DayOfWeek.Monday))
					firstDayOfWeek = DayOfWeek.Monday;
				else if(firstDayOfWeekOption == info.GetDayName(DayOfWeek.Tuesday))
					firstDayOfWeek = DayOfWeek.Tuesday;
				else if(firstDayOfWeekOption == info.GetDayName(DayOfWeek.Wednesday))
					firstDayOfWeek = DayOfWeek.Wednesday;
				else if(firstDayOfWeekOption == info.GetDayName(DayOfWeek.Thursday))
					firstDayOfWeek = DayOfWeek.Thursday;
				else if(firstDayOfWeekOption == info.GetDayName(DayOfWeek.Friday))
					firstDayOfWeek = DayOfWeek.Friday;
				else if(firstDayOfWeekOption == info.GetDayName(DayOfWeek.Saturday))
					firstDayOfWeek = DayOfWeek.Saturday;

				// Progress budget: with clipping, data for the whole range is loaded once up front
				// and the remaining 40 percent is split across 12 months, about 3.33 each. Without
				// clipping, data is loaded per month, and 80 percent is split into 24 steps, one
				// for loading and one for processing each month.
				double step = 40.0 / months;
				if(this._clipItemsInAlternateMonths)
				{
					status.StartOperation("Retrieving data from calendar sources...", 50);
					// In clipping mode every item needed is inside the start-to-end range, so one
					// Initialize call covers all twelve months.
					calendars.Initialize(startDate, endDate, status);
					status.EndOperation();
					status.StartOperation("Preparing output...", 60);
				}
				else
				{
					step = 80.0 / (2 * months);
					status.StartOperation("Preparing output...", 20);
				}

				// Tab names carry the year only when the range crosses a year boundary; a March
				// 2025 start ends in February 2026 and gives names like "Mar 2025".
				string tabNameFormat = "MMM";
				if(startDate.Year != endDate.Year)
					tabNameFormat = "MMM yyyy";

				Excel.Worksheet originalWs = workbook.Sheets[1];
				// Names are rescoped to the template sheet, so each copy made below carries its
				// own DayNumber, DayName, MonthAndYear and Image names, and ws.Names resolves on
				// the copy.
				ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, originalWs);
				Excel.Worksheet tmpWs = originalWs;
				Excel.Worksheet firstPopulatedWs = null;
				// The hidden scratch sheet holds testCell, which WrapCellText fills with item text
				// and auto-fits to measure how tall the wrapped text would be.
				Excel.Worksheet scratchWs = workbook.Sheets.Add(Type.Missing, workbook.Sheets[workbook.Sheets.Count]);
				scratchWs.Visible = Excel.XlSheetVisibility.xlSheetHidden;
				Excel.Range testCell = scratchWs.Cells[1, 1];
				if(this._wrapText)
					ExcelUtils.UpdateNormalStyle(workbook, originalWs, this._overrideFontSize, calendars);

				currentStartDate = startDate;
				currentEndDate = currentStartDate.AddMonths(1).AddDays(-1);
				status.EndOperation();

				// tabSuffix counts extra sheets for one month and overflowItems carries items from
				// one sheet to the next; while overflowItems is non-empty the month counter does
				// not advance.
				int month = 1;
				int tabSuffix = 1;
				List<IScheduleItem> workingItems = null;
				List<IScheduleItem> overflowItems = new List<IScheduleItem>();
				while(month <= months)
				{
					// A new progress operation starts only for the first sheet of a month,
					// matching the EndOperation call made when the month advances.
					if(overflowItems.Count == 0)
						status.StartOperation("Processing " + currentStartDate.ToString("MMMM yyyy") + "...", status.PercentComplete + step);

					// Create a new sheet
					originalWs.Copy(Type.Missing, tmpWs);
					Excel.Worksheet ws = workbook.Sheets[tmpWs.Index + 1]; // copy is created to the right
					// Later sheets of the same month get " (2)", " (3)" and so on appended; the
					// first sheet is renamed with " (1)" further down once a second sheet is
					// needed.
					string name = currentStartDate.ToString(tabNameFormat);
					if(tabSuffix > 1)
						name += " (" + tabSuffix + ")";
					ExcelUtils.SetWorkSheetName(workbook, ws, name);
					tmpWs = ws;

					Excel.Names names = ws.Names;
					names.Item("MonthAndYear").RefersToRange.Value = String.Format("{0} {1}", info.GetMonthName(currentStartDate.Month), currentStartDate.Year);
					if(firstPopulatedWs == null)
						firstPopulatedWs = ws;

					// The day-name list is rotated so that its first entry is the chosen first day
					// of week; for Monday the order runs Monday through Sunday.
					string[] dayNames = new string[] { info.GetDayName(DayOfWeek.Sunday), info.GetDayName(DayOfWeek.Monday), info.GetDayName(DayOfWeek.Tuesday), info.GetDayName(DayOfWeek.Wednesday), info.GetDayName(DayOfWeek.Thursday), info.GetDayName(DayOfWeek.Friday), info.GetDayName(DayOfWeek.Saturday) };
					switch(firstDayOfWeek)
					{
						case DayOfWeek.Monday:
							dayNames = new string[] { info.GetDayName(DayOfWeek.Monday), info.GetDayName(DayOfWeek.Tuesday), info.GetDayName(DayOfWeek.Wednesday), info.GetDayName(DayOfWeek.Thursday), info.GetDayName(DayOfWeek.Friday), info.GetDayName(DayOfWeek.Saturday), info.GetDayName(DayOfWeek.Sunday) };
							break;
                        case DayOfWeek.Tuesday:
							dayNames = new string[] { info.GetDayName(DayOfWeek.Tuesday), info.GetDayName(DayOfWeek.Wednesday), info.GetDayName(DayOfWeek.Thursday), info.GetDayName(DayOfWeek.Friday), info.GetDayName(DayOfWeek.Saturday), info.GetDayName(DayOfWeek.Sunday), info.GetDayName(DayOfWeek.Monday) };
							break;
                        case DayOfWeek.Wednesday:
							dayNames = new string[] { info.GetDayName(DayOfWeek.Wednesday), info.GetDayName(DayOfWeek.Thursday), info.GetDayName(DayOfWeek.Friday), info.GetDayName(DayOfWeek.Saturday), info.GetDayName(DayOfWeek.Sunday), info.GetDayName(DayOfWeek.Monday), info.GetDayName(DayOfWeek.Tuesday) };
							break;
                        case DayOfWeek.Thursday:
							dayNames = new string[] { info.GetDayName(DayOfWeek.Thursday), info.GetDayName(DayOfWeek.Friday), info.GetDayName(DayOfWeek.Saturday), info.GetDayName(DayOfWeek.Sunday), info.GetDayName(DayOfWeek.Monday), info.GetDayName(DayOfWeek.Tuesday), info.GetDayName(DayOfWeek.Wednesday) };
							break;
                        case DayOfWeek.Friday:
							dayNames = new string[] { info.GetDayName(DayOfWeek.Friday), info.GetDayName(DayOfWeek.Saturday), info.GetDayName(DayOfWeek.Sunday), info.GetDayName(DayOfWeek.Monday), info.GetDayName(DayOfWeek.Tuesday), info.GetDayName(DayOfWeek.Wednesday), info.GetDayName(DayOfWeek.Thursday) };
							break;
                        case DayOfWeek.Saturday:
							dayNames = new string[] { info.GetDayName(DayOfWeek.Saturday), info.GetDayName(DayOfWeek.Sunday), info.GetDayName(DayOfWeek.Monday), info.GetDayName(DayOfWeek.Tuesday), info.GetDayName(DayOfWeek.Wednesday), info.GetDayName(DayOfWeek.Thursday), info.GetDayName(DayOfWeek.Friday) };
							break;
					}

					// DayName1 to DayName7 receive the rotated names in order, so DayName1 is the
					// chosen first weekday.
					for(int i = 1; i <= 7; i++)
					{
						string itemName = "DayName" + i;
						if(names.Item(itemName) != null)
							names.Item(itemName).RefersToRange.Value = dayNames[i - 1];
					}

					// Steps back to the first-day-of-week on or before the 1st. With a Sunday
					// start and a month beginning on Wednesday the 1st, the grid starts on the
					// Sunday three days earlier.
					DateTime dateToPopulate = currentStartDate;
					while(dateToPopulate.DayOfWeek != firstDayOfWeek)
                        dateToPopulate = dateToPopulate.AddDays(-1);
                    DateTime firstDayOfFirstWeek = dateToPopulate;

					Dictionary<DateTime, Excel.Name> nameMap = new Dictionary<DateTime, Microsoft.Office.Interop.Excel.Name>();
					List<int> daysToPopulate = new List<int>();
					// DayNumber1 to DayNumber37 receive consecutive dates from the grid start,
					// including days from the previous and next months. nameMap lets later code
					// find the named cell for any date, and daysToPopulate collects each distinct
					// worksheet row that holds day numbers, that is one entry per week row.
					for(int i = 1; i <= 37; i++)
					{
						string itemName = "DayNumber" + i;
						Excel.Name n = names.Item(itemName);
						if(n != null)
						{
							Excel.Range range = n.RefersToRange;
							if(range != null)
							{
								range.Value = dateToPopulate;
								nameMap.Add(dateToPopulate, n);
							}
							if(!daysToPopulate.Contains(range.Row))
								daysToPopulate.Add(range.Row);
						}

						dateToPopulate = dateToPopulate.AddDays(1);
					}
					Dictionary<int, int> rowsPerDayMap = new Dictionary<int, int>();
					// The row index of the last row in the used range bounds the count of rows
					// under the final week row.
					int lastRow = ws.UsedRange[ws.UsedRange.Rows.Count, 1].Row;
					// For each week row this counts the rows down to the next week row and stores
					// the count minus 2. With week rows at 10 and 14, rows 11 to 13 raise count
					// from 1 to 4 and the map stores 2. Items may fill rows 11 and 12, and the
					// last placeholder row, 13, is kept for the "+N more" cell that PopulateItems
					// puts at row plus rowsPerDay plus 1.
					for(int i = 0; i < daysToPopulate.Count; i++)
					{
						int x = daysToPopulate[i] + 1;
						int count = 1;
						for(; x <= lastRow; x++)
						{
							if(daysToPopulate.Contains(x))
								break;
							
							count++;
						}
						rowsPerDayMap.Add(daysToPopulate[i], count - 2);
					}

					// The loop above advanced one day past the 37th cell, so this steps back to
					// the last date shown in the grid.
					dateToPopulate = dateToPopulate.AddDays(-1);
					Dictionary<int, List<int>> populatedCells = new Dictionary<int, List<int>>();
					// Items carried over from a previous sheet are copied and re-sorted, so the
					// next sheet uses them alone and does not query the calendars again.
					if(overflowItems.Count > 0)
					{
						workingItems = new List<IScheduleItem>();
						foreach(IScheduleItem item in overflowItems)
							workingItems.Add(item);
						workingItems.Sort();
						overflowItems.Clear();
					}
					else
						if(this._clipItemsInAlternateMonths)
							workingItems = calendars.GetItemsInRange(currentStartDate, currentEndDate.AddMinutes(1439), true, true, true, false);
						else
						{
							// Without clipping, items are loaded for the full visible grid, from
							// the grid's first day to the end of its last day, so spill-over dates
							// from neighboring months show their items as well. AddMinutes(1439)
							// moves to 23:59 on that day.
							calendars.Initialize(firstDayOfFirstWeek, dateToPopulate.AddMinutes(1439), status);
							workingItems = calendars.GetItemsInRange(firstDayOfFirstWeek, dateToPopulate.AddMinutes(1439), true, true, true, false);
							status.EndOperation();
							status.StartOperation("Processing " + currentStartDate.ToString("MMMM yyyy") + "...", status.PercentComplete + step);
                        }

					// The photo goes in before the items; the legend and mini calendar are filled
					// from the same sheet names afterwards.
					InsertImage(ws, currentStartDate);
					PopulateItems(workbook, ws, testCell, currentStartDate, currentEndDate, nameMap, populatedCells, workingItems, overflowItems, rowsPerDayMap);
					ExcelUtils.InsertLegend(names, workbook, workingItems);
					ExcelUtils.InsertMiniMonthCalendar(names, workbook, currentStartDate);

					// The month advances only when nothing is left to carry over; otherwise the
					// same month is drawn again on the next loop pass.
					if(overflowItems.Count == 0)
					{
						currentStartDate = currentStartDate.AddMonths(1);
						currentEndDate = currentStartDate.AddMonths(1).AddDays(-1);
						month++;
						tabSuffix = 1;
						status.EndOperation();
					}
					else
					{
						// Once a month needs a second sheet, its first sheet is renamed from "Jan"
						// to "Jan (1)" so the tab names read as a series.
						if(tabSuffix == 1)
						{
							name = String.Format("{0} ({1})", currentStartDate.ToString(tabNameFormat), tabSuffix);
							ExcelUtils.SetWorkSheetName(workbook, ws, name);
						}
						tabSuffix++;
					}
				}

				// The template and scratch sheets are deleted only after every copy has been made
				// from them.
				originalWs.Delete();
				scratchWs.Delete();
				if(firstPopulatedWs != null)
					firstPopulatedWs.Activate();
			}
			catch(Exception ex)
			{
				FormError.ShowError(ex);
			}
			finally
			{
				// Resetting the static flag here keeps a sort-by-calendar setting from reaching
				// later sorts, even when generation failed.
				ScheduleItemComparer.GroupByCalendarDataSource = false;
			}
		}

		/// <summary>
		/// Returns the first free cell in the column of a date's day-number cell, scanning downward
		/// from the row below it, at most maxRows rows deep. A free cell is one whose row and
		/// column are not recorded in populatedCells. The offset to start from next time is stored
		/// per date, so later items for the same date continue below. Example: day number at row
		/// 10, rows 11 and 12 taken, row 13 free gives row 13 and stores offset 4. The result is
		/// null when the date is not on the grid or no row within maxRows is free.
		/// </summary>
		private Excel.Range FindAvailableCell(Excel.Worksheet ws, Excel.Names names, Dictionary<DateTime, Excel.Name> dateToNameMap, Dictionary<DateTime, int> dateToKnownOffsetMap, Dictionary<int, List<int>> populatedCells, DateTime date, int maxRows)
		{
			Excel.Range cell = null;
			if(dateToNameMap.ContainsKey(date))
			{
				Excel.Range originalRange = dateToNameMap[date].RefersToRange;
				int offset = 1;
				if(dateToKnownOffsetMap.ContainsKey(date))
					offset = dateToKnownOffsetMap[date];

				int row = originalRange.Row;
				int col = originalRange.Column;
				while(cell == null && offset <= maxRows)
				{
					row = originalRange.Row + offset;
					if(!populatedCells.ContainsKey(row) || !populatedCells[row].Contains(col))
						cell = ws.Cells[row, col];
					// The offset advances even when a cell is found, so the stored value points to
					// the row after the one returned.
					offset++;

					if(!dateToKnownOffsetMap.ContainsKey(date))
						dateToKnownOffsetMap.Add(date, offset);
					else
						dateToKnownOffsetMap[date] = offset;
				}
			}

			return cell;
		}

		/// <summary>
		/// Looks up the photo option for the date's calendar month and, when the file exists,
		/// inserts it centered in the Image range at the largest size that keeps its aspect ratio
		/// without exceeding either the range or its own pixel size.
		/// </summary>
		private void InsertImage(Microsoft.Office.Interop.Excel.Worksheet ws, DateTime date)
		{
			Excel.Range range = ws.Names.Item("Image").RefersToRange;
			
			string imagePath = "";
			switch(date.Month)
			{
				case 1:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_JANUARY));
					break;
                case 2:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_FEBRUARY));
					break;
				case 3:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_MARCH));
					break;
                case 4:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_APRIL));
					break;
				case 5:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_MAY));
					break;
				case 6:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_JUNE));
					break;
			    case 7:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_JULY));
					break;
				case 8:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_AUGUST));
					break;
				case 9:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_SEPTEMBER));
					break;
                case 10:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_OCTOBER));
					break;
				case 11:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_NOVEMBER));
					break;
				case 12:
					imagePath = Convert.ToString(this.GetTemplateOption(OPTION_PHOTO_DECEMBER));
					break;
		    }

			// An unset option gives an empty path, so File.Exists is false and the month gets no
			// picture.
			if(File.Exists(imagePath))
			{
				// The image is opened only to read its width and height; Excel loads the file
				// itself in AddPicture.
				using(Image img = Image.FromFile(imagePath))
				{
					float left = Convert.ToSingle(range.Left);
					float top = Convert.ToSingle(range.Top);
					float pictureWidth = img.Width;
					float pictureHeight = img.Height;
					float maxWidth = Convert.ToSingle(range.Width);
					float maxHeight = Convert.ToSingle(range.Height);
					float originalRatio = pictureWidth / pictureHeight;
					// Example for a 4000 by 3000 photo in a 400 by 250 range: the width is limited
					// to 400, which makes the height 300; that exceeds 250, so the height becomes
					// 250 and the width 333.3. Pictures smaller than the range keep their own
					// dimensions.
					if(pictureWidth > pictureHeight)
					{
						pictureWidth = Math.Min(pictureWidth, maxWidth);
						pictureHeight = pictureWidth / originalRatio;
						if(pictureHeight > maxHeight)
						{
							pictureHeight = maxHeight;
							pictureWidth = maxHeight * originalRatio;
						}
					}
					else
					{
						pictureHeight = Math.Min(pictureHeight, maxHeight);
						pictureWidth = pictureHeight * originalRatio;
						if(pictureWidth > maxWidth)
						{
							pictureWidth = maxWidth;
							pictureHeight = maxWidth / originalRatio;
						}
					}

					// Splitting the leftover space in half centers the picture; in the example it
					// moves 33.3 points right and 0 down.
					left = left + ((maxWidth - pictureWidth) / 2);
					top = top + ((maxHeight - pictureHeight) / 2);

					// The range fill is cleared so the placeholder color does not show around a
					// picture narrower or shorter than the range.
					range.Interior.ColorIndex = Excel.XlColorIndex.xlColorIndexNone;
					// The picture is embedded rather than linked, so the workbook does not depend
					// on the image file later.
					ws.Shapes.AddPicture(imagePath, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoTrue, left, top, pictureWidth, pictureHeight);
				}
			}
		}

		/// <summary>
		/// Writes one item's text and formatting into a cell or merged range. An explicit font size
		/// wins over the item's own size, which is used only when above 1.
		/// </summary>
		private void PopulateCell(ScheduleItemCell calendarCell, Excel.Range cell)
		{
			cell.Value = calendarCell.Text;
			if(this._overrideFontSize != null)
                cell.Font.Size = this._overrideFontSize.Value;
            else if(calendarCell.Appearance.FontSize > 1)
                cell.Font.Size = calendarCell.Appearance.FontSize;
			if(!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
                cell.Font.Name = calendarCell.Appearance.FontName;
			cell.Font.Bold = calendarCell.Appearance.IsBold;
			cell.Font.Italic = calendarCell.Appearance.IsItalic;
			cell.Font.Underline = calendarCell.Appearance.IsUnderline;

			ExcelUtils.FormatCellText(cell);

			// When background color is limited to all-day items, a timed single-day item shows its
			// calendar color as text color instead: the border color if it is visible and not
			// white, else the background color under the same test, else the normal fore color.
			// Its fill is then set to Transparent further down.
			if(!this._onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay)
				cell.Font.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
			else
			{
				if(calendarCell.Appearance.BorderColor.A != 0 && calendarCell.Appearance.BorderColor.ToArgb() != Color.White.ToArgb())
					cell.Font.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
				else if(calendarCell.Appearance.BackgroundColor.A != 0 && calendarCell.Appearance.BackgroundColor.ToArgb() != Color.White.ToArgb())
					cell.Font.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);
				else
					cell.Font.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
			}
			
			switch(calendarCell.Appearance.HorizontalAlignment)
			{
				case Interfaces.HorizontalAlignment.Center:
					cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
					break;
				case Interfaces.HorizontalAlignment.Left:
					cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
					break;
                case Interfaces.HorizontalAlignment.Right:
					cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
					break;
			}

			if(!this._onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay)
				cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);
			else
				cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(Color.Transparent);

			UpdateBorder(calendarCell, cell);

			// A comment is added only when the tooltip adds something beyond the cell text;
			// existing comments are cleared first, so repeated calls leave one comment.
			if(!string.IsNullOrEmpty(calendarCell.Tooltip) && calendarCell.Text != calendarCell.Tooltip)
            {
                cell.ClearComments();
                Excel.Comment cmt = cell.AddComment(calendarCell.Tooltip);

				// Adjust the comment size. Long tooltips were being cut off.
				cmt.Shape.TextFrame.AutoSize = true;
				// Wide comments are capped at 400 points and the height is raised to keep the same
				// area; an 800 by 20 comment becomes 400 by 40.
				if(cmt.Shape.Width > 400)
				{
					float area = cmt.Shape.Width * cmt.Shape.Height;
					cmt.Shape.Width = 400;
					cmt.Shape.Height = area / 400;
				}
			}

			// Wrapping and shrinking are set as a pair, so whichever behavior is chosen the other
			// flag is explicitly turned off.
			if(this._wrapText)
			{
				cell.WrapText = true;
				cell.ShrinkToFit = false;
			}
			else
				if(this._shrinkText)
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
		/// Places every item on the sheet. Each item becomes a run of cells, one per consecutive
		/// grid date, merged horizontally within a week row and started again in the next row; each
		/// run is then grown downward by WrapCellText. When a day has no free row left, the item
		/// goes to that day's "+N more" cell, which is filled after all items. populatedCells
		/// records every row and column taken, shared with FindAvailableCell and WrapCellText.
		/// </summary>
		private void PopulateItems(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range testCell, DateTime firstVisibleDate, DateTime lastVisibleDate, Dictionary<DateTime, Excel.Name> dateToNameMap, Dictionary<int, List<int>> populatedCells, List<IScheduleItem> items, List<IScheduleItem> overflowItems, Dictionary<int, int> rowsPerDayMap)
		{
			Dictionary<DateTime, MoreItemInfo> moreItemsCells = new Dictionary<DateTime, MoreItemInfo>();
			Dictionary<DateTime, int> calendarNameOffsets = new Dictionary<DateTime, int>();
			Excel.Names names = ws.Names;
			foreach(IScheduleItem item in items)
				try
				{
					// The value 6 is only a starting value; it is replaced from rowsPerDayMap when
					// the first cell of a run is found.
					int rowsPerDay = 6;
					ScheduleItemCell calendarCell = new ScheduleItemCell();
					calendarCell.Initialize(item, this._timeFormat, this._showStartTime, this._showEndTime, this._showLocation, this._showDescription, this._showTooltips, false, false, this._boldTimeText, this._boldTitleText);
                    DateTime startDate = item.StartDateTime.Date;
                    DateTime endDate = item.EndDateTime.Date;
                    // True when this item is the last one in the list whose date span covers this
                    // item's span; WrapCellText then allows it to grow into the row reserved for
                    // "+N more".
                    bool isLastItemOnDate = items.LastOrDefault(x => x.StartDateTime.Date <= startDate && x.EndDateTime.Date >= endDate) == item;
					// With clipping, the span is cut to the current month so items do not appear
					// on spill-over dates. The end becomes 23:59 on the last day, which still lets
					// the midnight-based date loop reach that day.
					if(this._clipItemsInAlternateMonths)
					{
                        if(startDate < firstVisibleDate)
                            startDate = firstVisibleDate;
                        if(endDate > lastVisibleDate)
                            endDate = lastVisibleDate.AddDays(1).AddMinutes(-1);

					}

					DateTime dateToPopulate = startDate;
					Excel.Range cell = null;
					Excel.Name resolvedDataName = null;
					Excel.Name originalResolvedDataName = null;
					int originalCellCol = -1;
					int startCol = -1;
					int lastRow = -1;
					int lastCol = -1;
					while(dateToPopulate <= endDate)
					{
						// Dates outside the 37-cell grid are skipped, which also drops the parts
						// of unclipped items that fall outside the visible weeks.
						if(!dateToNameMap.TryGetValue(dateToPopulate, out resolvedDataName))
						{
							dateToPopulate = dateToPopulate.AddDays(1);
							continue;
						}

						originalResolvedDataName = resolvedDataName;
						// The condition holds only when this date's column is the one right after
						// the previous date's, so the run continues on the same row; a new week
						// row or the first date starts a new run. Excel columns start at 1, so the
						// starting value of -1 never matches.
						if(resolvedDataName.RefersToRange.Column > lastCol && resolvedDataName.RefersToRange.Column <= lastCol + 1)
						{
							// This is a cell that is merged and joined with the prior cell(s)
						}
						else
						{
							lastCol = resolvedDataName.RefersToRange.Column;
							lastRow = -1;
						}
						bool insertNewCell = false;

						// A new run first finishes the previous one, wrapping it with the row
						// limit of the new date's week row, then looks for a free cell under the
						// new date.
						if(lastRow == -1)
						{
							// Wrap prior cell (if needed)
							rowsPerDayMap.TryGetValue(resolvedDataName.RefersToRange.Row, out rowsPerDay);
							if(cell != null)
							{
								WrapCellText(wb, ws, testCell, populatedCells, calendarCell, cell, originalResolvedDataName, startCol, originalCellCol, rowsPerDay, isLastItemOnDate);
								cell = null;
							}

							// Find a new cell
							cell = FindAvailableCell(ws, names, dateToNameMap, calendarNameOffsets, populatedCells, dateToPopulate, rowsPerDay);
							if(cell == null)
							{
								// No free row: the item is queued on the date's overflow cell, one
								// row below the last item row, and counted for "+N more". The run
								// does not start, so the next date searches again.
								cell = ws.Cells[resolvedDataName.RefersToRange.Row + rowsPerDay + 1, resolvedDataName.RefersToRange.Column];
								if(!moreItemsCells.ContainsKey(dateToPopulate))
								{
									cell.Value = "";
									moreItemsCells.Add(dateToPopulate, new MoreItemInfo(cell, calendarCell));
								}
								else
									moreItemsCells[dateToPopulate].Items.Add(calendarCell);
								if(!populatedCells.ContainsKey(cell.Row))
									populatedCells.Add(cell.Row, new List<int>());
								populatedCells[cell.Row].Add(cell.Column);
								dateToPopulate = dateToPopulate.AddDays(1);
								continue;
							}

							lastCol = cell.Column;
							startCol = lastCol;
							originalCellCol = lastCol;
							if(!populatedCells.ContainsKey(cell.Row))
								populatedCells.Add(cell.Row, new List<int>());
							populatedCells[cell.Row].Add(cell.Column);
						}
						else
							if(cell != null)
							{
								// Continuing a run widens the merged range by one column to the
								// right. The text already in its first cell stays, so
								// insertNewCell skips PopulateCell.
								Excel.Range pivotCell = ws.Cells[cell.Row, lastCol + 1];
								lastCol++;
								populatedCells[cell.Row].Add(lastCol);
								originalCellCol = lastCol;
								cell = ws.Range[cell, pivotCell];
								cell.UnMerge();
								cell.Merge();
								insertNewCell = true;
								UpdateBorder(calendarCell, cell);
							}

						if(cell == null)
							break;
						else
						{
							if(!insertNewCell)
							{
								lastRow = cell.Row;
								PopulateCell(calendarCell, cell);
							}
						}

						dateToPopulate = dateToPopulate.AddDays(1);
					}
					// The last run of the item is wrapped here because the loop only wraps a run
					// when the next one starts.
					cell = WrapCellText(wb, ws, testCell, populatedCells, calendarCell, cell, originalResolvedDataName, startCol, originalCellCol, rowsPerDay, isLastItemOnDate);
				}
				catch
				{
				}

			// A day with a single overflow item simply shows that item in the reserved cell.
			// Several become "+N more" with a comment listing their texts, bold tags removed, with
			// an extra blank line between entries when descriptions are shown.
			foreach(MoreItemInfo moreItem in moreItemsCells.Values)
			{
				Excel.Range cell = moreItem.Cell;
				int count = moreItem.Items.Count;
				if(count == 1)
				{
					PopulateCell(moreItem.Items[0], cell);
					cell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
				}
				else
				{
					string tooltip = "";
					foreach(ScheduleItemCell itemCell in moreItem.Items)
						if(!string.IsNullOrEmpty(itemCell.Text))
						{
							tooltip += itemCell.Text.Replace("<b>", "").Replace("</b>", "") + "\n";
							if(this._showDescription)
								tooltip += "\n";
						}
					tooltip = tooltip.Trim();

					cell.Value = "+" + count.ToString() + " more";
					cell.ClearComments();
					Excel.Comment cmt = cell.AddComment(tooltip);

					// Adjust the comment size. Long tooltips were being cut off.
					cmt.Shape.TextFrame.AutoSize = true;
					if(cmt.Shape.Width > 400)
					{
						float area = cmt.Shape.Width * cmt.Shape.Height;
						cmt.Shape.Width = 400;
						cmt.Shape.Height = area / 400;
					}

					if(!populatedCells.ContainsKey(cell.Row))
						populatedCells.Add(cell.Row, new List<int>());
					populatedCells[cell.Row].Add(cell.Column);
				}
			}
		}

		/// <summary>
		/// Draws a continuous border in the item's border color, but only when that color is not
		/// fully transparent and the item is shown with a background. Formatting is rewritten only
		/// when the color or line style differs, and conditional formats are removed first so they
		/// cannot override the border.
		/// </summary>
		private void UpdateBorder(ScheduleItemCell calendarCell, Excel.Range cell)
		{
			if(calendarCell.Appearance.BorderColor.A != 0)
				if(!this._onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay)
					try
					{
						int borderColor = System.Drawing.ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
						if(cell.Borders.Color != borderColor || cell.Borders.LineStyle.ToString() != Excel.XlLineStyle.xlContinuous.ToString())
						{
							cell.FormatConditions.Delete();
							cell.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
							cell.Borders.Color = borderColor;
							cell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(calendarCell.Appearance.BorderThickness);
						}
					}
					catch
					{
					}
		}

		/// <summary>
		/// When wrapping is on, measures the height the item's text needs and merges extra rows
		/// under the cell to fit it, then returns the possibly enlarged range. The hidden testCell
		/// gets the same text and font and a width matching the merged columns; its row is
		/// auto-fitted, and its height is compared with the cell's.
		/// </summary>
		private Excel.Range WrapCellText(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range testCell, Dictionary<int, List<int>> populatedCells, ScheduleItemCell calendarCell, Excel.Range cell, Excel.Name resolvedDataName, int startCol, int endCol, int rowsPerDay, bool isLastItemOnDate)
		{
			if(this._wrapText && cell != null && cell.Value != null && resolvedDataName != null)
			{
				testCell.Value = calendarCell.Text;
				if(this._overrideFontSize != null)
					testCell.Font.Size = this._overrideFontSize.Value;
				else if(calendarCell.Appearance.FontSize > 1)
					testCell.Font.Size = calendarCell.Appearance.FontSize;
				if(!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
					testCell.Font.Name = calendarCell.Appearance.FontName;

				int mergedCols = cell.Columns.Count;
				testCell.Font.Bold = calendarCell.Appearance.IsBold;
				testCell.Font.Italic = calendarCell.Appearance.IsItalic;
				testCell.Font.Underline = calendarCell.Appearance.IsUnderline;
				ExcelUtils.FormatCellText(testCell);

				if(cell.ColumnWidth is double)
				{
					try
					{
						// Excel column widths are counted in characters, so the width is first
						// estimated from the column count and then raised in half-character steps
						// until the point width reaches the target. The 250 cap stays under
						// Excel's column width limit.
						testCell.ColumnWidth = Math.Min((double)cell.ColumnWidth * mergedCols, 250);
						while(testCell.Width < cell.Width && testCell.ColumnWidth < 250)
							testCell.ColumnWidth += 0.5d;
					}
					catch
					{
					}
				}
				testCell.WrapText = true;
				testCell.EntireRow.AutoFit();

				double neededHeight = testCell.Height;
				double availableHeight = cell.Height;
				if(neededHeight > availableHeight)
				{
					double fraction = neededHeight / availableHeight;
					// Extra rows round up only when the fraction is above 0.2. Needing 40 points
					// in a 15-point cell gives 2.67, which rounds up to 3, minus the cell's own
					// row, so 2 rows are merged; 31.5 points gives 2.1, which rounds down, so 1
					// row is merged.
					int rowsToMerge = Convert.ToInt32((fraction - Math.Truncate(fraction)) > 0.2 ? Math.Ceiling(fraction) : Math.Floor(fraction)) - 1;
					// The limit is the day row plus its item rows; the last item on a date may
					// also take the reserved "+N more" row.
					int maxSpecifiedRows = resolvedDataName.RefersToRange.Row + rowsPerDay;
					bool keepTopAlignment = false;

					if(isLastItemOnDate)
						maxSpecifiedRows++;
					if(cell.Row + rowsToMerge > maxSpecifiedRows)
					{
						rowsToMerge = maxSpecifiedRows - cell.Row;
						keepTopAlignment = true;
					}
					// Growth stops just above the first row already taken in any of the run's
					// columns; keepTopAlignment then keeps the start of the cut-off text visible.
					for(int x = cell.Row + 1; x <= cell.Row + rowsToMerge; x++)
						if(populatedCells.ContainsKey(x))
							for(int y = startCol; y <= endCol; y++)
								if(populatedCells[x].Contains(y))
								{
									rowsToMerge = x - cell.Row - 1;
									keepTopAlignment = true;
									break;
								}
					if(rowsToMerge > 0)
					{
						// The rows taken are recorded for every column of the run before merging,
						// so FindAvailableCell and later wraps skip them.
						for(int x = cell.Row + 1; x <= cell.Row + rowsToMerge; x++)
						{
							if(!populatedCells.ContainsKey(x))
								populatedCells.Add(x, new List<int>());

							for(int y = startCol; y <= endCol; y++)
								populatedCells[x].Add(y);
						}
						Excel.Range pivotCell = ws.Cells[cell.Row + rowsToMerge, endCol];
						cell = ws.Range[cell, pivotCell];
						cell.UnMerge();
						cell.Merge();
						UpdateBorder(calendarCell, cell);
					}
					if(keepTopAlignment)
						cell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
				}
			}
			return cell;
		}

		#endregion
	}
}
