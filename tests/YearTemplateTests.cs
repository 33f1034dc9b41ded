/*
 * Runs the year calendar templates end to end. Each test fills a TestCalendar with timed or
 * all-day items and calls Host.Generate with a template name and option label/value pairs. It then
 * reads cell values, colours, comments and named ranges back at fixed coordinates. Those
 * coordinates encode each template's layout, so moving month rows, weekday columns or legends
 * means changing these numbers too.
 */
using System;
using System.Drawing;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests
{
    public class YearTemplateTests
    {
        [Fact]
        public void MonthsAsRowsColoursAndAnnotatesTheDaysWithItems()
        {
            // Red is the calendar colour; it comes back as the interior of each day cell that has
            // an item.
            var work = new TestCalendar("Work", Color.Red);
            work.AddItem("Dentist", new DateTime(2025, 3, 14, 10, 0, 0), new DateTime(2025, 3, 14, 11, 0, 0)).Location = "Main St";
            work.AddAllDayItem("Holiday", new DateTime(2025, 7, 4));
            // The day name comes from the current culture so it matches the option text on this
            // machine; the header check below uses its first two characters.
            string sunday = DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Sunday);

            Workbook workbook = Host.Generate("Year - Months as Rows", Host.Calendars(work),
                ("Start month:", new DateTime(2025, 1, 1)), ("First day of week:", sunday));

            Assert.Equal(1, workbook.Sheets.Count);
            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal("2025", sheet.Name);
            Assert.Equal("2025", Convert.ToString(sheet.Cells[1, 1].Value));
            Assert.Equal(sunday.Substring(0, 2), (object)sheet.Cells[3, 2].Value);
            // March is Month3 (row 8); its days start on Sunday 23 February, so 14 March is the 20th day cell.
            Range march14 = sheet.Cells[9, 21];
            Assert.Equal(new DateTime(2025, 3, 14), (DateTime)march14.Value);
            Assert.Equal(ColorTranslator.ToOle(Color.Red), (int)march14.Interior.Color);
            Assert.Equal(ColorTranslator.ToOle(Color.White), (int)march14.Font.Color);
            Assert.Equal(ColorTranslator.ToOle(Color.Navy), (int)march14.Borders.Color);
            Assert.Contains("Dentist; Main St", (string)march14.Comment.Text());
            // 13 March sits beside it with no item, showing that only days with items get a
            // comment.
            Assert.Null((object)sheet.Cells[9, 20].Comment);
            // 4 July 2025 is the 12th day cell of July (Month7, row 16), which starts on Sunday 29 June.
            Assert.Equal("Holiday", (string)sheet.Cells[17, 7].Comment.Text());
            // Row 30 holds the legend with the calendar's name.
            Assert.Equal("Work", (object)sheet.Cells[30, 2].Value);
        }

        [Fact]
        public void MonthsAsColumnsShowsADotPerItemAndCountsTheRest()
        {
            var home = new TestCalendar("Home", Color.Green);
            // Four one-hour items on one day start at 9, 10, 11 and 12, so there are more items
            // than dot cells.
            for (int i = 1; i <= 4; i++)
                home.AddItem("Item " + i, new DateTime(2025, 3, 14, 8 + i, 0, 0), new DateTime(2025, 3, 14, 9 + i, 0, 0));

            Workbook workbook = Host.Generate("Year - Months as Columns", Host.Calendars(home), ("Start month:", new DateTime(2025, 1, 1)));

            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal("2025", Convert.ToString(sheet.Cells[1, 1].Value));
            Assert.Equal("Mar", (object)sheet.Cells[3, 10].Value);
            // Rows start on Monday 24 February for March, so 14 March is on row 4 + 18.
            Range date = sheet.Cells[22, 10];
            Assert.Equal(new DateTime(2025, 3, 14), (DateTime)date.Value);
            Assert.Equal(ColorTranslator.ToOle(Color.Green), (int)date.Interior.Color);
            // Columns 11 and 12 each hold a dot in the calendar's colour, and column 13 counts the
            // items left over: 4 - 2 = 2.
            Assert.Equal("●", (object)sheet.Cells[22, 11].Value);
            Assert.Equal(ColorTranslator.ToOle(Color.Green), (int)sheet.Cells[22, 12].Font.Color);
            Assert.Equal("+2", (object)sheet.Cells[22, 13].Value);
            // The comment lists every item on its own line, including those folded into the count.
            Assert.Equal(4, ((string)date.Comment.Text()).Split('\n').Length);
            // Days outside March are left empty.
            Assert.Null((object)sheet.Cells[4, 10].Value);
        }
    
        [Theory]
        [InlineData("Year - 2 Years/Page", "2025-2026")]
        [InlineData("Year - 3 Years/Page", "2025-2027")]
        [InlineData("Year - 4 Years/Page", "2025-2028")]
        public void MultiYearGridsColourEachYearsDatesWithItems(string style, string sheetName)
        {
            var work = new TestCalendar("Work", Color.Red);
            work.AddItem("Dentist", new DateTime(2025, 3, 14, 10, 0, 0), new DateTime(2025, 3, 14, 11, 0, 0)).Location = "Main St";
            work.AddItem("Review", new DateTime(2025, 3, 14, 15, 0, 0), new DateTime(2025, 3, 14, 16, 0, 0));
            work.AddAllDayItem("Trip", new DateTime(2026, 3, 14));
            // Where a week belongs to the year that holds four of its days, Thursday 1 January 2026
            // is in 2025's week 53, while Wednesday 1 January 2025 is in week 1.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The clone is writable, so the week rule changes for this test alone; the finally
            // block restores the original culture even if generation throws.
            CultureInfo.CurrentCulture = (CultureInfo)culture.Clone();
            CultureInfo.CurrentCulture.DateTimeFormat.CalendarWeekRule = CalendarWeekRule.FirstFourDayWeek;
            Workbook workbook;
            try
            {
                workbook = Host.Generate(style, Host.Calendars(work), ("Starting year:", 2025),
                    ("First day of week:", DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Sunday)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Worksheet sheet = workbook.Sheets[1];
            Assert.Equal(sheetName, sheet.Name);
            // Row 30, column 3 holds the second year's number as a double.
            Assert.Equal(2026.0, (double)sheet.Cells[30, 3].Value);
            // March of the first year is Month3_1 at row 2, column 21; its grid starts on Sunday 23 February.
            Range march14 = sheet.Cells[6, 26];
            Assert.Equal(new DateTime(2025, 3, 14), (DateTime)march14.Value);
            Assert.Equal(ColorTranslator.ToOle(Color.Red), (int)march14.Interior.Color);
            string[] comment = ((string)march14.Comment.Text()).Split('\n');
            // Two items on one day give two comment lines in start-time order; EndsWith leaves any
            // prefix before each title unchecked.
            Assert.Equal(2, comment.Length);
            Assert.EndsWith("Dentist; Main St", comment[0]);
            Assert.EndsWith("Review", comment[1]);
            // March of the second year (Month3_2, row 31) starts on Sunday 1 March 2026.
            Assert.Equal("Trip", (string)sheet.Cells[34, 27].Comment.Text());
            // In the check above, 14 March 2026 is the Saturday of the week from 8 March, giving
            // row 31 + 3 and column 21 + 6. Here, 13 March 2025 has no item and therefore no
            // comment.
            Assert.Null((object)sheet.Cells[6, 25].Comment);
            // WeekNumber2 names the week-number cell of the second year's first week row; under
            // the rule set above it reads 53, and the row after it reads 1.
            Range secondYearsFirstWeek = sheet.Names.Item("WeekNumber2").RefersToRange;
            Assert.Equal(53, Convert.ToInt32(secondYearsFirstWeek.Value));
            Assert.Equal(1, Convert.ToInt32(sheet.Cells[secondYearsFirstWeek.Row + 1, 2].Value));
        }
    }
}
