/*
 * Builds a printable workbook of week calendars from the first worksheet, which serves as the
 * template. Generate makes one copy of that sheet per week and fills each copy's named day cells
 * with dates. Each day's schedule items go into the cells below its day number, with a "+N more"
 * cell for overflow, and each sheet also gets a task list, a legend and a mini month calendar.
 * Generate copies the option values into instance fields before any cell is filled, and
 * PopulateCell and UpdateBorder read those fields. A hidden scratch sheet is used to measure how
 * tall wrapped text will be.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Addins.Templates.WeekGridWithTaskListTemplate.Properties;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Validation;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.Templates.WeekGridWithTaskListTemplate
{
	/// <summary>
	/// Exported through MEF as an ITemplate, with the style text as metadata.
	/// </summary>
	[Export(typeof(ITemplate))]
	[ExportMetadata("Style", "Week - Grid with Task List")]
	public class WeekGridWithTaskListTemplate : TemplateBase
	{
		/// <summary>
		/// These labels are both the option captions and the keys passed to GetTemplateOption, and
		/// Generate compares the combo box values against them as strings, so changing one of them
		/// changes behaviour.
		/// </summary>
		private static string OPTION_ITEM_FONT_SIZE = "Item font size:";
		private static string OPTION_ITEM_FONT_SIZE_DEFAULT = "Use default";
		private static string OPTION_NUMBER_OF_WEEKS = "Number of weeks:";
		private static string OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS = "Only use background color for all-day items";
		private static string OPTION_SHOW_COMPLETED_TASKS = "Show completed tasks";
		private static string OPTION_SHOW_DESCRIPTION = "Show descriptions within items";
		private static string OPTION_SHOW_END_TIME = "Show end time";
		private static string OPTION_SHOW_LOCATION = "Show location";
		private static string OPTION_SHOW_OVERDUE_TASKS = "Show overdue tasks";
		private static string OPTION_SHOW_START_TIME = "Show start time";
		private static string OPTION_SHOW_TASKS_IN_DAY_GRID = "Show tasks in day grid";
		private static string OPTION_SHOW_TASKS_THAT_HAVE_NO_DUE_DATE = "Show tasks that have no due date";
		private static string OPTION_START_DATE = "Start date:";
		private static string OPTION_TEXT_BEHAVIOR = "Text behavior:";
		private static string OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT = "Don't wrap text";
		private static string OPTION_TEXT_BEHAVIOR_SHRINK_TEXT = "Shrink text to fit";
		private static string OPTION_TEXT_BEHAVIOR_WRAP_TEXT = "Wrap text";
		private static string OPTION_TIME_FORMAT = "Time format:";
		private static string OPTION_USE_BOLD_TIMES = "Use bold text for item times";
		private static string STYLE = "Week - Grid with Task List";

		/// <summary>
		/// These defaults are overwritten from the options at the start of Generate; PopulateCell
		/// and UpdateBorder read them.
		/// </summary>
		private bool _boldTimeText = true;
		/// <summary>
		/// Null means each item's own font size is used.
		/// </summary>
		private int? _overrideFontSize;
		private bool _onlyUseBackgroundForAllDayItems = true;
		private bool _showCompletedTasks;
		private bool _showDescription;
		private bool _showEndTime;
		private bool _showLocation = true;
		private bool _showOverdueTasks = true;
		private bool _showStartTime = true;
		private bool _showTasksThatHaveNoDueDate = true;
		private TimeFormat _timeFormat;

		public WeekGridWithTaskListTemplate() : base(STYLE)
		{
			// Walks back from today to the most recent Monday, for the default start date; on a
			// Thursday it steps back three days, and on a Monday the loop does not run.
			DayOfWeek firstDayOfWeek = DayOfWeek.Monday;
			DateTime firstDayOfCurrentWeek = DateTime.Today;
			while (firstDayOfCurrentWeek.DayOfWeek != firstDayOfWeek) firstDayOfCurrentWeek = firstDayOfCurrentWeek.AddDays(-1);

			TemplateOptions.Add(new TemplateOptionDate(OPTION_START_DATE, firstDayOfCurrentWeek, false, "", null));
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_NUMBER_OF_WEEKS, 1, 1, 100, true, "", null));

			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_TEXT_BEHAVIOR, OPTION_TEXT_BEHAVIOR_WRAP_TEXT, new object[] { OPTION_TEXT_BEHAVIOR_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_DO_NOT_WRAP_TEXT, OPTION_TEXT_BEHAVIOR_SHRINK_TEXT },
																							true, "", null));
			// The first entry is not a number, so int.TryParse in Generate fails on it and leaves
			// _overrideFontSize null.
			TemplateOptions.Add(new TemplateOptionComboBox(OPTION_ITEM_FONT_SIZE, OPTION_ITEM_FONT_SIZE_DEFAULT, new object[] { OPTION_ITEM_FONT_SIZE_DEFAULT, 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30 },
																							true, "", null));

			TemplateOptions.Add(new TemplateOptionTimeFormat(OPTION_TIME_FORMAT, default(TimeFormat), true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_START_TIME, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_END_TIME, true, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_USE_BOLD_TIMES, true, true, OPTION_SHOW_START_TIME, true));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_LOCATION, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_DESCRIPTION, false, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_OVERDUE_TASKS, true, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_COMPLETED_TASKS, false, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TASKS_IN_DAY_GRID, false, true, "", null));
			TemplateOptions.Add(new TemplateOptionCheckbox(OPTION_SHOW_TASKS_THAT_HAVE_NO_DUE_DATE, true, true, "", null));
			
			// Each of the seven day slots needs a DayNameN and a DayNumberN cell name, which
			// Generate looks up on every week sheet.
			for (int dayIndex = 1; dayIndex <= 7; dayIndex++)
			{
				ValidationRules.Add(new NamedCellValidation("DayName" + dayIndex, "This name is used to determine where a day-of-week name should be placed.", ValidationResultType.Error));
				ValidationRules.Add(new NamedCellValidation("DayNumber" + dayIndex, "This name is used to determine where a day number should be placed.", ValidationResultType.Error));
				// Day names must lie on the same row as their numbers,
				// because the grid rows are counted from the number cell's row.
				ValidationRules.Add(new CellPositionValidation("DayName" + dayIndex, Common.Validation.Direction.SameRow, new string[] { "DayNumber" + dayIndex }, "The day name and number cells must be on the same row for the template to properly generate.", ValidationResultType.Error));
			}

			// The task list starts at these two cells and continues down the following rows.
			ValidationRules.Add(new NamedCellValidation("TaskListDueRow1", "This name is used to determine the row where the task list should begin and the column where the due date/times are to be shown. The name should reference the cell where the first task should be shown. Additional tasks will be shown in the following rows.", ValidationResultType.Error));
			ValidationRules.Add(new NamedCellValidation("TaskListTitleRow1", "This name is used to determine the row where the task list should begin and the column where the task titles are to be shown. The name should reference the cell where the first task should be shown. Additional tasks will be shown in the following rows.", ValidationResultType.Error));
			ValidationRules.Add(new CellPositionValidation("TaskListTitleRow1", Common.Validation.Direction.SameRow, new string[] { "TaskListDueRow1" }, "Each task will be listed on a single row. The cell names referencing where the task list begins should all be on the same row but in different columns.", ValidationResultType.Error));
			ValidationRules.Add(new WorksheetCountValidation(1, "The entire Week template is defined on a single worksheet. Additional worksheets are unnecessary and may clutter the generated output.", ValidationResultType.Warning));
			
			WordOptions.IsOrientationPortrait = true;
			WordOptions.AutoFitToPageWidth = true;
			WordOptions.CellPaddingTopPts = 0;
			WordOptions.CellPaddingBottomPts = 0;
			WordOptions.CellPaddingLeftPts = 2;
			WordOptions.CellPaddingRightPts = 2;
		}

		public override Image Icon
		{
			get { return Resources.weekgrid; }
		}
		
		/// <summary>
		/// Generate sets up the options and calendar data, creates one sheet per week, and then
		/// fills each sheet; calendars.Initialize must run before any GetItemsInRange call.
		/// </summary>
		public override void Generate(Excel.Workbook workbook, ICalendarCollection calendars, IStatus status)
		{
			try
			{
				Dictionary<DateTime, Excel.Name> dayNameCellDictionary = new Dictionary<DateTime, Excel.Name>();
				DateTime startDate = (DateTime)GetTemplateOption(OPTION_START_DATE);
				DateTime endDate;
				int numberOfWeeks = Convert.ToInt32(GetTemplateOption(OPTION_NUMBER_OF_WEEKS));
				DateTime currentWeekStart, currentWeekEnd;
				// If neither wrapText nor shrinkText is true, the option is "Don't wrap text".
				bool wrapText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_WRAP_TEXT;
				bool shrinkText = GetTemplateOption(OPTION_TEXT_BEHAVIOR).ToString() == OPTION_TEXT_BEHAVIOR_SHRINK_TEXT;
				int overrideFontSize;
				bool showTasksInDayGrid;

				// The end date is the last day of the final week; with two weeks, 7 * 2 = 14 days
				// are added and one is taken away, giving the 13th day after the start.
				endDate = startDate.AddDays(7 * numberOfWeeks);
				endDate = endDate.AddDays(-1);
				currentWeekStart = startDate;
				currentWeekEnd = startDate.AddDays(6);
				_showCompletedTasks = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_COMPLETED_TASKS));
				_showOverdueTasks = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_OVERDUE_TASKS));
				_showTasksThatHaveNoDueDate = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TASKS_THAT_HAVE_NO_DUE_DATE));
				showTasksInDayGrid = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_TASKS_IN_DAY_GRID));
				_timeFormat = (TimeFormat)GetTemplateOption(OPTION_TIME_FORMAT);
				_showStartTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_START_TIME));
				_showEndTime = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_END_TIME));
				_boldTimeText = Convert.ToBoolean(GetTemplateOption(OPTION_USE_BOLD_TIMES));
				_showLocation = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_LOCATION));
				_showDescription = Convert.ToBoolean(GetTemplateOption(OPTION_SHOW_DESCRIPTION));
				_onlyUseBackgroundForAllDayItems = Convert.ToBoolean(GetTemplateOption(OPTION_ONLY_USE_BACKGROUND_COLOR_FOR_ALL_DAY_ITEMS));

				// "Use default" does not parse, so it gives null; "12" gives 12.
				if (int.TryParse(Convert.ToString(GetTemplateOption(OPTION_ITEM_FONT_SIZE)), out overrideFontSize))
					_overrideFontSize = overrideFontSize;
				else
					_overrideFontSize = null;

				// All calendar data for the whole range is loaded here, before any sheet is built.
				status.StartOperation("Retrieving data from calendar sources...", 50);
				calendars.Initialize(startDate, endDate, status);
				status.EndOperation();
				status.StartOperation("Preparing output...", 60);

				string sheetNameDateFormat = "MMM d";
				Excel.Worksheet templateSheet = workbook.Sheets[1];
				// This runs before any copy is made, and each week sheet's named cells are later
				// read from that sheet's own Names collection.
				ExcelUtils.RescopeWorkbookNamesToWorksheet(workbook, templateSheet);

				Excel.Worksheet sheetToCopyAfter = templateSheet;
				Excel.Worksheet firstSheet = null;
				// Each copy is placed after the previous one, so with the template at index 1,
				// week k lands at index k + 1; sheets are named in the form "Mar 3 - Mar 9".
				for (int weekCounter = 1; weekCounter <= numberOfWeeks; weekCounter++)
				{
					templateSheet.Copy(Type.Missing, sheetToCopyAfter);

					Excel.Worksheet copiedSheet = workbook.Sheets[weekCounter + 1];

					ExcelUtils.SetWorkSheetName(workbook, copiedSheet, currentWeekStart.ToString(sheetNameDateFormat) + " - " + currentWeekEnd.ToString(sheetNameDateFormat));

					currentWeekStart = currentWeekStart.AddDays(7);
					currentWeekEnd = currentWeekStart.AddDays(6);
					sheetToCopyAfter = copiedSheet;
				}
				// The hidden scratch sheet is appended after the last week sheet; its cell A1 is
				// used to measure wrapped text heights, and the sheet is deleted once all weeks
				// are done.
				Excel.Worksheet dataSheet = workbook.Sheets.Add(Type.Missing, workbook.Sheets[workbook.Sheets.Count]);
				dataSheet.Visible = Excel.XlSheetVisibility.xlSheetHidden;

				Excel.Range templateHtmlColumnWidthCell = dataSheet.Cells[1, 1];

				// The normal style is updated while the template sheet still exists, and only when
				// wrapping is selected.
				if(wrapText) ExcelUtils.UpdateNormalStyle(workbook, templateSheet, _overrideFontSize, calendars);

				// Deleting the template shifts the indexes down by one, so from here week k is
				// workbook.Sheets[k].
				templateSheet.Delete();

				status.EndOperation();
				// The last 40 percent of progress is split evenly across the weeks; for example, 4
				// weeks advance 10 percent each.
				double percentPerWeek = 40.0 / numberOfWeeks;
				DateTime lastDate = startDate;
				// Declared outside the week loop, so it gathers the number cells of every week
				// processed so far, seven per week; only keys 1 to 7 of the per-column counts are
				// read later.
				List<Excel.Range> dayColumns = new List<Excel.Range>();

				for (int weekCounter = 1; weekCounter <= numberOfWeeks;weekCounter++)
				{
					Dictionary<int, List<int>> mergedColumnList = new Dictionary<int, List<int>>();

					currentWeekStart = lastDate.Date;
					// The week end is the last minute of the seventh day, and it is used only for
					// the date range text.
					currentWeekEnd = lastDate.AddDays(7);
					currentWeekEnd = currentWeekEnd.AddMinutes(-1);

					Excel.Worksheet currentSheet = workbook.Sheets[weekCounter];
					status.StartOperation("Processing " + currentSheet.Name + "...", status.PercentComplete + percentPerWeek);

					if (firstSheet == null) firstSheet = currentSheet;

					Excel.Names names = currentSheet.Names;
					Excel.Range dateRange = ExcelUtils.GetNamedRange(names, "DateRange");

					if(dateRange != null) dateRange.Value = TemplateUtilities.GetDateRangeText(currentWeekStart, currentWeekEnd);

					for (int dayIndex = 1; dayIndex <= 7; dayIndex++)
					{
						string namePrefix = "DayName" + dayIndex.ToString();
						string numberPrefix = "DayNumber" + dayIndex.ToString();
						Excel.Name nameName = names.Item(namePrefix, Type.Missing, Type.Missing);
						Excel.Name numberName = names.Item(numberPrefix, Type.Missing, Type.Missing);
						Excel.Range nameRange = nameName.RefersToRange;
						Excel.Range numberRange = numberName.RefersToRange;

						// Both cells receive the same DateTime, and each cell's number format
						// decides how it is displayed.
						nameRange.Value = lastDate;
						numberRange.Value = lastDate;

						// Keyed by date so the item loop below can find each day's column; dates
						// only move forward across weeks, so Add never sees a duplicate key here.
						dayNameCellDictionary.Add(lastDate, names.Item(namePrefix, Type.Missing, Type.Missing));

						lastDate = lastDate.AddDays(1);

						dayColumns.Add(numberRange);
					}

					Dictionary<int, int> numberOfCellsAvailableInColumn = new Dictionary<int, int>();

					// The first column of the used range's last row gives the absolute number of
					// the lowest used row.
					int lastPopulatedRow = currentSheet.UsedRange[currentSheet.UsedRange.Rows.Count, 1].Row;

					// Counts the cells under each day number, down to the next number cell in the
					// same column or the last used row. With a number at row 5 and the next one at
					// row 12, rows 6 to 11 count 6, the match adds 1 to make 7, and 6 is stored.
					for (int columnIndex = 0; columnIndex < dayColumns.Count; columnIndex++)
					{
						int row = dayColumns[columnIndex].Row + 1;
						int numberOfCellsAvailable = 0;
						bool numberCellFound = false;

						for (; row <= lastPopulatedRow; row++)
						{
							foreach (Excel.Range dayColumn in dayColumns)
							{
								if (dayColumn.Row == row && dayColumn.Column == dayColumns[columnIndex].Column)
								{
									numberCellFound = true;
									numberOfCellsAvailable++;
									break;
								}
							}

							if (numberCellFound) break;
							
							numberOfCellsAvailable++;
						}
						// Remove the last cell for "more item" listing.
						numberOfCellsAvailableInColumn.Add(columnIndex + 1, numberOfCellsAvailable - 1);
					}

					ExcelUtils.FitToPage(currentSheet);

					lastDate = currentWeekStart.Date;

					List<IScheduleItem> scheduleItemsShown = new List<IScheduleItem>();

					Excel.Range taskListDueRowRange = ExcelUtils.GetNamedRange(names, "TaskListDueRow1");
					Excel.Range taskListTitleRowRange = ExcelUtils.GetNamedRange(names, "TaskListTitleRow1");
					Excel.Range taskListLastRowRange = ExcelUtils.GetNamedRange(names, "TaskListLastRow1");

					for (int dayIndex = 1;dayIndex <= 7;dayIndex ++)
					{
						MoreItemInfo lastMoreItem = null;
						// Fetches one day's items, from midnight to 23:59:59.
						List<IScheduleItem> itemsInRange = calendars.GetItemsInRange(lastDate, lastDate.AddDays(1).AddSeconds(-1), true, true, true, false);
						// Items are written in the day name's column, starting one row below it;
						// the validation rules keep that row equal to the day number's row.
						Excel.Range cell = dayNameCellDictionary[lastDate].RefersToRange;
						int numberOfCellsAvailable = numberOfCellsAvailableInColumn[dayIndex];
						int cellCounter = 1;

						// Tasks are removed before the items are added to the legend list, unless
						// they are meant to appear in the grid.
						if (!showTasksInDayGrid) itemsInRange = itemsInRange.Where(x => x.ItemType != ScheduleItemType.Task).ToList();

						scheduleItemsShown.AddRange(itemsInRange);

						foreach (IScheduleItem item in itemsInRange)
						{
							ScheduleItemCell calendarCell = new ScheduleItemCell();
							bool showStartTime = _showStartTime;
							bool showEndTime = _showEndTime;

							// For a timed item that spans dates, with the start time shown and the
							// end time hidden, the start time appears only on its first day; for
							// an item from 22:00 Monday to 02:00 Tuesday, Tuesday's cell shows no
							// time.
							if (_showStartTime && !showEndTime && !item.IsAllDay && item.StartDateTime.Date != item.EndDateTime.Date)
							{
								if (lastDate != item.StartDateTime.Date)
									showStartTime = false;
							}

							calendarCell.Initialize(item, _timeFormat, showStartTime, showEndTime, _showLocation, _showDescription, false, false, false, _boldTimeText, false);

							// With 6 stored cells, counters 1 to 5 write to the rows below the day
							// row, and the row after those is left for the overflow cell.
							if (cellCounter < numberOfCellsAvailable)
							{
								int numberOfRowsToMerge = 1;
								Excel.Range currentCell = currentSheet.Cells[cell.Row + cellCounter, cell.Column];

								if (wrapText)
								{
									if (cellCounter < numberOfCellsAvailable)
									{
										// Measures the text by copying it and its font to the
										// scratch cell, widening that column in 0.5 steps until it
										// is at least as wide in points as the target (capped at
										// 250), then wrapping the text and autofitting the row.
										// Any error while setting the width is ignored.
										templateHtmlColumnWidthCell.Value = calendarCell.Text;

										if (_overrideFontSize != null)
											templateHtmlColumnWidthCell.Font.Size = _overrideFontSize.Value;
										else if(calendarCell.Appearance.FontSize > 1)
											templateHtmlColumnWidthCell.Font.Size = calendarCell.Appearance.FontSize;

										if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName))
											templateHtmlColumnWidthCell.Font.Name = calendarCell.Appearance.FontName;

										templateHtmlColumnWidthCell.Font.Bold = calendarCell.Appearance.IsBold;
										templateHtmlColumnWidthCell.Font.Italic = calendarCell.Appearance.IsItalic;
										templateHtmlColumnWidthCell.Font.Underline = calendarCell.Appearance.IsUnderline;
										ExcelUtils.FormatCellText(templateHtmlColumnWidthCell);

										// ColumnWidth is checked before it is copied, because
										// Excel does not always report it as a number.
										if (currentCell.ColumnWidth is double)
										{
											try
											{
												templateHtmlColumnWidthCell.ColumnWidth = currentCell.ColumnWidth;

												while (templateHtmlColumnWidthCell.Width < currentCell.Width && templateHtmlColumnWidthCell.ColumnWidth < 250)
													templateHtmlColumnWidthCell.ColumnWidth += 0.5;
											}
											catch { }
										}

										templateHtmlColumnWidthCell.WrapText = true;
										templateHtmlColumnWidthCell.EntireRow.AutoFit();
										double rowHeight = templateHtmlColumnWidthCell.Height;
										double currentCellHeight = currentCell.Height;

										if (rowHeight > currentCellHeight)
										{
											// A leftover fraction above 0.2 rounds up, otherwise
											// down, and 1 is taken away for the row already in
											// use: 40 / 15 = 2.67 needs 2 extra rows, while 32 /
											// 15 = 2.13 needs 1.
											double numberOfRows = rowHeight / currentCellHeight;
											int numberOfRowsRequired = Convert.ToInt32((numberOfRows - Math.Truncate(numberOfRows) > 0.2) ? Math.Ceiling(numberOfRows) : Math.Floor(numberOfRows)) - 1;
											// This is the last row items may use; with the day at
											// row 5 and 6 cells, it is row 10, leaving row 11 for
											// overflow.
											int lastAvailableRow = cell.Row + numberOfCellsAvailable - 1;
											bool lastMergedRow = false;

											// The merge is clipped so it never reaches the
											// overflow row, which keeps cellCounter at or below
											// numberOfCellsAvailable; a clipped item is aligned to
											// the top.
											if (currentCell.Row + numberOfRowsRequired > lastAvailableRow)
											{
												numberOfRowsRequired = lastAvailableRow - currentCell.Row;
												lastMergedRow = true;
											}

											if (numberOfRowsRequired > 0)
											{
												numberOfRowsToMerge = numberOfRowsRequired;
												// Spans the first row plus the extra rows; any
												// existing merge over them is undone before the new
												// one is made.
												currentCell = currentSheet.Range[currentCell, currentSheet.Cells[currentCell.Row + numberOfRowsToMerge, currentCell.Column]];
												currentCell.UnMerge();
												currentCell.Merge();
												numberOfRowsToMerge++; // Increased by 1 because the currentCounter is incremented by numberOfRowsToMerge below. If it were not changed, the merged rows would be repopulated
											}

											if (lastMergedRow) currentCell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
										}
									}
								}
								// Records each row of the (possibly merged) cell together with its
								// column.
								for (int rowIndex = currentCell.Row; rowIndex < currentCell.Row + currentCell.Rows.Count; rowIndex++)
								{
									if (!mergedColumnList.ContainsKey(rowIndex)) mergedColumnList.Add(rowIndex, new List<int>());

									mergedColumnList[rowIndex].Add(currentCell.Column);
								}

								PopulateCell(calendarCell, currentCell, wrapText, shrinkText);
								cellCounter += numberOfRowsToMerge;
							}
							else
							{
								// The first item that does not fit fixes the overflow cell at the
								// row where the counter stopped; later items are added to it.
								if (lastMoreItem == null)
								{
									lastMoreItem = new MoreItemInfo(currentSheet.Cells[cell.Row + cellCounter, cell.Column], calendarCell);
								}
								else
								{
									lastMoreItem.Items.Add(calendarCell);
								}
							}
						}
						if (lastMoreItem != null)
						{
							Excel.Range moreItemCell = lastMoreItem.Cell;
							int numberOfMoreItems = lastMoreItem.Items.Count;

							// A single overflow item is shown in full instead of "+1 more".
							if (numberOfMoreItems == 1)
							{
								PopulateCell(lastMoreItem.Items[0], moreItemCell, wrapText, shrinkText);
								moreItemCell.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
							}
							else
							{
								string tooltipText = "";
								Excel.Comment moreItemComment;

								// The tooltip lists one item per line, with bold tags removed.
								foreach (ScheduleItemCell item in lastMoreItem.Items) tooltipText += item.Text.Replace("<b>", "").Replace("</b>", "") + "\n";

								tooltipText = tooltipText.Trim();
								moreItemCell.Value = "+" + numberOfMoreItems + " more";
								moreItemCell.ClearComments();
								moreItemComment = moreItemCell.AddComment(tooltipText);
								moreItemComment.Shape.TextFrame.AutoSize = true;

								// A comment wider than 400 points keeps its area at width 400: 800
								// by 20 becomes 400 by 16000 / 400 + 10 = 50.
								if (moreItemComment.Shape.Width > 400)
								{
									float area = (moreItemComment.Shape.Width * moreItemComment.Shape.Height);

									moreItemComment.Shape.Width = 400;
									moreItemComment.Shape.Height = ((area / 400) + 10);
								}

								if (!mergedColumnList.ContainsKey(moreItemCell.Row)) mergedColumnList.Add(moreItemCell.Row, new List<int>());

								mergedColumnList[moreItemCell.Row].Add(moreItemCell.Column);
							}
						}
						lastDate = lastDate.AddDays(1);
					}

					// Tasks run from this week's start to the end of the whole range's last day;
					// undated items are added before the task list is filled, and then go into the
					// legend.
					List<IScheduleItem> tasks = calendars.GetItemsInRange(currentWeekStart, endDate.Date.AddDays(1).AddSeconds(-1), true, true, true, true);
					
					tasks.AddRange(calendars.ItemsWithoutDates);
					TemplateUtilities.PopulateTaskList(currentSheet, currentWeekStart, endDate, _showCompletedTasks, _showOverdueTasks, _showTasksThatHaveNoDueDate, taskListDueRowRange, taskListTitleRowRange, taskListLastRowRange, tasks);
					scheduleItemsShown.AddRange(tasks);
					// The legend covers the items placed in this sheet's grid plus its task list
					// items.
					ExcelUtils.InsertLegend(names, workbook, scheduleItemsShown);
					// Each sheet's mini calendar is based on that sheet's own week.
					ExcelUtils.InsertMiniMonthCalendar(names, workbook, currentWeekStart);
					status.EndOperation();
				}

				// The scratch sheet is removed only after every week has been measured.
				dataSheet.Delete();

				if (firstSheet != null) firstSheet.Activate();
			}
			catch (Exception ex)
			{
				// Any failure is shown to the user and not rethrown, so the caller returns
				// normally.
				FormError.ShowError(ex);
			}
		}

		/// <summary>
		/// Writes the item text and formatting into a cell. The font size comes from the override,
		/// or else the item's size when it is above 1. Timed single-day items, when the background
		/// option is on, are drawn as coloured text on no fill; all other items use their fore
		/// colour on their background fill.
		/// </summary>
		private void PopulateCell(ScheduleItemCell calendarCell, Excel.Range cell, bool wrapText, bool shrinkText)
		{
			cell.Value = calendarCell.Text;

			if (_overrideFontSize != null) cell.Font.Size = _overrideFontSize.Value;
			else if (calendarCell.Appearance.FontSize > 1) cell.Font.Size = calendarCell.Appearance.FontSize;
			if (!string.IsNullOrEmpty(calendarCell.Appearance.FontName)) cell.Font.Name = calendarCell.Appearance.FontName;

			cell.Font.Bold = calendarCell.Appearance.IsBold;
			cell.Font.Italic = calendarCell.Appearance.IsItalic;
			cell.Font.Underline = calendarCell.Appearance.IsUnderline;

			ExcelUtils.FormatCellText(cell);

			// The text colour is the border colour if it is visible and not white, otherwise the
			// background colour under the same test, otherwise the fore colour.
			if (_onlyUseBackgroundForAllDayItems && !calendarCell.IsMultiday && !calendarCell.IsAllDay)
			{
				if (calendarCell.Appearance.BorderColor.A > 0 && calendarCell.Appearance.BorderColor.ToArgb() != Color.White.ToArgb())
				{
					cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);
				}
				else if (calendarCell.Appearance.BackgroundColor.A > 0 && calendarCell.Appearance.BackgroundColor.ToArgb() != Color.White.ToArgb())
				{
					cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);
				}
				else
				{
					cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
				}
			}
			else
			{
				cell.Font.Color = ColorTranslator.ToOle(calendarCell.Appearance.ForeColor);
			}

			// Any other alignment value leaves the cell's existing alignment unchanged.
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

			if (_onlyUseBackgroundForAllDayItems && !calendarCell.IsMultiday && !calendarCell.IsAllDay)
				cell.Interior.Color = ColorTranslator.ToOle(Color.Transparent);
			else
				cell.Interior.Color = ColorTranslator.ToOle(calendarCell.Appearance.BackgroundColor);

			UpdateBorder(calendarCell, cell);

			// Any existing comment is cleared first, because a cell can hold only one.
			if (!string.IsNullOrEmpty(calendarCell.Tooltip))
			{
				cell.ClearComments();

				Excel.Comment comment = cell.AddComment(calendarCell.Tooltip);
				comment.Shape.TextFrame.AutoSize = true;

				// Same width cap of 400 points as the overflow tooltip, but without the extra 10
				// points.
				if (comment.Shape.Width > 400)
				{
					float area = comment.Shape.Width * comment.Shape.Height;

					comment.Shape.Width = 400;
					comment.Shape.Height = area / 400;
				}
			}

			// Wrapping, shrinking and neither are applied as exclusive settings, so a cell never
			// has both WrapText and ShrinkToFit turned on.
			if (wrapText)
			{
				cell.WrapText = true;
				cell.ShrinkToFit = false;
			}
			else if (shrinkText)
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
		/// Draws a border only on items that get a fill: the option is off, or the item is
		/// multi-day or all-day, and its border colour is not fully transparent. Under the option,
		/// timed items use that colour for their text instead.
		/// </summary>
		private void UpdateBorder(ScheduleItemCell calendarCell, Excel.Range cell)
		{
			if (calendarCell.Appearance.BorderColor.A > 0 && (!_onlyUseBackgroundForAllDayItems || calendarCell.IsMultiday || calendarCell.IsAllDay))
			{
				int borderColor = ColorTranslator.ToOle(calendarCell.Appearance.BorderColor);

				// Format conditions are cleared before the border is set.
				cell.FormatConditions.Delete();
				cell.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
				cell.Borders.Color = borderColor;
				cell.Borders.Weight = ExcelUtils.ConvertToBorderWeight(calendarCell.Appearance.BorderThickness);
			}
		}
	}
}
