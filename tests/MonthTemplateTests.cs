/*
 * Checks the month and photo-year templates by generating real workbooks through Host.Generate
 * with chosen options and reading back cell values, merges, fills, comments and shapes. Calendars
 * builds a fresh pair of calendars on each call, so one test can edit an item without affecting
 * the others. Columns run from Sunday in column A, so a date's weekday fixes its column: 14 March
 * 2025, a Friday, is in column 6.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Xunit;

namespace Tests
{
    public class MonthTemplateTests
    {
        /// <summary>
        /// The current culture's day name, so the "First day of week:" value is spelled the way the
        /// running process spells Sunday.
        /// </summary>
        private static readonly string Sunday = DateTimeFormatInfo.CurrentInfo.GetDayName(DayOfWeek.Sunday);

        /// <summary>Two timed items on 14 March 2025, a three-day trip from 19 March, and 20 chores on 2 April.</summary>
        private static TestCalendar[] Calendars()
        {
            var work = new TestCalendar("Work", Color.Red);
            work.AddItem("Dentist", new DateTime(2025, 3, 14, 10, 0, 0), new DateTime(2025, 3, 14, 11, 0, 0)).Location = "Main St";
            work.AddItem("Review", new DateTime(2025, 3, 14, 15, 0, 0), new DateTime(2025, 3, 14, 16, 0, 0));
            // 19 March 2025 is a Wednesday, so the three days run Wednesday to Friday, columns 4
            // to 6, which the merge checks below depend on.
            work.AddAllDayItem("Trip", new DateTime(2025, 3, 19), 3);
            var home = new TestCalendar("Home", Color.Blue);
            // Minute i orders the chores 06:00 to 06:19, so the hidden ones are always the last
            // chores: Chore 14 onward when 14 fit.
            for (int i = 0; i < 20; i++)
                home.AddItem("Chore " + i, new DateTime(2025, 4, 2, 6, i, 0), new DateTime(2025, 4, 2, 7, i, 0));
            return new[] { work, home };
        }

        [Fact]
        public void MonthSpanningPagesListsEachDaysItemsBelowItsNumber()
        {
            Workbook workbook = Host.Generate("Month - Span Multiple Pages", Host.Calendars(Calendars()),
                ("Start date:", new DateTime(2025, 3, 1)), ("Number of months:", 2), ("First day of week:", Sunday));

            Assert.Equal(2, workbook.Sheets.Count);
            Worksheet march = workbook.Sheets[1], april = workbook.Sheets[2];
            Assert.Equal("Mar", march.Name);
            // Week rows are 7 rows apart once condensed; 14 March is the Friday of the third week.
            Assert.Equal(new DateTime(2025, 3, 14), (DateTime)march.Cells[17, 6].Value);
            Range dentist = march.Cells[18, 6];
            Assert.Equal("10:00 Dentist", (string)dentist.Value);
            // Only the five characters of the time, "10:00", are bold, not the title after it.
            Assert.True((bool)dentist.Characters[1, 5].Font.Bold);
            Assert.Equal("15:00 Review", (string)march.Cells[19, 6].Value);
            Range trip = march.Cells[25, 4];
            Assert.Equal("Trip", (string)trip.Value);
            Assert.Equal(ColorTranslator.ToOle(Color.Red), (int)trip.Interior.Color);
            Assert.True((bool)march.Cells[25, 6].MergeCells);
            Assert.False((bool)march.Cells[25, 7].MergeCells);
            // 1 March is a Saturday, so the month needs a sixth week row for the 30th and 31st.
            Assert.Equal(new DateTime(2025, 3, 31), (DateTime)march.Cells[38, 2].Value);
            // The legend lists the calendars of the whole month.
            Assert.Equal("Work", (string)march.Cells[1, 9].Value);
            // 2 April 2025 is a Wednesday, column 4; 14 of the 20 chores fit and the note lists
            // the other six, starting at 06:14.
            Assert.Equal("+6 more", (string)april.Cells[18, 4].Value);
            Assert.StartsWith("06:14 Chore 14\n", (string)april.Cells[18, 4].Comment.Text());

            // At most 4 or 5 rows a day, fewer than or as many as the template's: each week's block is a
            // day row, its item rows and the "+N more" row.
            foreach (int rows in new[] { 4, 5 })
            {
                march = Host.Generate("Month - Span Multiple Pages", Host.Calendars(Calendars()), ("Start date:", new DateTime(2025, 3, 1)),
                    ("Number of months:", 1), ("First day of week:", Sunday), ("Max rows per day:", rows)).Sheets[1];
                // A week's block is rows + 1 rows from row 3; for 4 rows, 14 March, in the third
                // week, is at 3 + 2 × 5 = 13, and Dentist is one row below.
                Assert.Equal(new DateTime(2025, 3, 14), (DateTime)march.Cells[3 + 2 * (rows + 1), 6].Value);
                Assert.Equal("10:00 Dentist", (string)march.Cells[4 + 2 * (rows + 1), 6].Value);
                // 31 March is in the sixth week: for 4 rows that is 3 + 5 × 5 = 28, in column 2, a
                // Monday.
                Assert.Equal(new DateTime(2025, 3, 31), (DateTime)march.Cells[3 + 5 * (rows + 1), 2].Value);
            }

            // Weeks from the start date's weekday, Sunday 1 February 2026, end on Saturdays, though the range ends on a Tuesday.
            var work = new TestCalendar("Work", Color.Red);
            work.AddItem("Audit", new DateTime(2026, 2, 26, 9, 0, 0), new DateTime(2026, 2, 26, 10, 0, 0));
            workbook = Host.Generate("Month - Span Multiple Pages", Host.Calendars(work), ("Start date:", new DateTime(2026, 2, 1)),
                ("Number of months:", 2), ("First day of week:", "Use start date"));
            // Only the whole workbook is scanned, since with weeks starting on the start date's
            // weekday the columns no longer follow the Sunday layout.
            Assert.True(Host.Shows(workbook, "09:00 Audit"));
        }

        [Fact]
        public void MonthSpanningPagesNotesAnItemOnlyWhenTheTooltipOptionAsksForIt()
        {
            TestCalendar[] calendars = Calendars();
            ((ScheduleItem)calendars[0].Items[0]).Description = "Bring the forms";
            // Each call generates a new workbook from the same calendars, so only the tooltip
            // option differs between the two results.
            Range Dentist(bool tooltips) => ((Worksheet)Host.Generate("Month - Span Multiple Pages", Host.Calendars(calendars), ("Start date:", new DateTime(2025, 3, 1)),
                ("Number of months:", 1), ("First day of week:", Sunday), ("Show descriptions in tooltips", tooltips)).Sheets[1]).Cells[18, 6];

            Range dentist = Dentist(false);
            Assert.Equal("10:00 Dentist", (string)dentist.Value);
            Assert.Null((object)dentist.Comment);
            // The note puts the cell's text on its first line and the description on the next.
            Assert.Equal("10:00 Dentist\nBring the forms", (string)Dentist(true).Comment.Text());
        }

        [Fact]
        public void PhotoCalendarFitsEachMonthsPhotoAboveItsDays()
        {
            string photo = Path.GetTempFileName();
            // The bitmap is disposed right after saving, so the file is closed before the template
            // opens it.
            using (var bitmap = new Bitmap(400, 300)) bitmap.Save(photo, ImageFormat.Png);

            // The photo is set for March only, which is why April gets no shape; the twelve sheets
            // run from March 2025 to February 2026.
            Workbook workbook = Host.Generate("Year - Photo Calendar", Host.Calendars(Calendars()),
                ("Start month and year:", new DateTime(2025, 3, 1)), ("March", photo), ("First day of week:", Sunday));

            Assert.Equal(12, workbook.Sheets.Count);
            Worksheet march = workbook.Sheets[1], april = workbook.Sheets[2];
            Assert.Equal("Mar 2025", march.Name);
            Assert.Equal("March 2025", (string)march.Cells[12, 1].Value);
            // The 400 x 300 photo is scaled into the 150-point-high Image range and centred across its 770 points.
            Assert.Equal(1, march.Shapes.Count);
            // Scaling 300 to 150 points halves the photo to 200 × 150, and (770 − 200) / 2 = 285
            // centres it.
            Assert.Equal(new[] { 285f, 0f, 200f, 150f }, new[] { march.Shapes[1].Left, march.Shapes[1].Top, march.Shapes[1].Width, march.Shapes[1].Height });
            Assert.Equal(0, april.Shapes.Count);
            Assert.Equal(new DateTime(2025, 3, 14), (DateTime)march.Cells[22, 6].Value);
            // Here the location follows the title after "; ", unlike the span-pages text "10:00
            // Dentist".
            Assert.Equal("10:00 Dentist; Main St", (string)march.Cells[23, 6].Value);
            Assert.Equal("Trip", (string)march.Cells[27, 4].Value);
            Assert.Equal("Work", (string)march.Cells[12, 9].Value);
            Assert.Equal("+18 more", (string)april.Cells[17, 4].Value);
            // The note has one line for each of the 18 hidden chores, so only two fit in this
            // smaller day cell.
            Assert.Equal(18, ((string)april.Cells[17, 4].Comment.Text()).Split('\n').Length);
        }
    }
}
