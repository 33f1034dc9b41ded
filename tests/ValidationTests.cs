/*
 * Checks that each template file passes its template's validation rules, and that breaking a file
 * by deleting a named cell, moving one or adding a sheet yields failures of the expected type,
 * order, summary and rationale. Each test opens the file through Host and validates it with the
 * template of the same style string, so a file and its rules are paired by that string.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Interfaces;
using Xunit;

namespace Tests
{
    public class ValidationTests
    {
        [Theory]
        [InlineData("Year - Months as Rows")]
        [InlineData("Year - Months as Columns")]
        [InlineData("Year - 2 Years/Page")]
        [InlineData("Year - 3 Years/Page")]
        [InlineData("Year - 4 Years/Page")]
        [InlineData("Month - Span Multiple Pages")]
        [InlineData("Year - Photo Calendar")]
        [InlineData("Week - Columns, 2 Weeks/Page")]
        [InlineData("Day - 1 Day/Page with Timeslot Columns")]
        [InlineData("Day - 1 Day/Page With Week Grid")]
        [InlineData("Day - 1 Day/Page with Split Timeslots")]
        [InlineData("Week - Columns with Task List")]
        [InlineData("Week - Grid with Task List")]
        public void EachTemplateFileFollowsItsTemplatesRules(string style)
        {
            // A file passes only if every result is Success; Assert.All also passes when Validate
            // returns no results at all.
            var results = Host.Template(style).Validate(Host.OpenTemplateFile(style));

            Assert.All(results, result => Assert.Equal(ValidationResultType.Success, result.Type));
        }

        [Theory]
        [InlineData("Year - Months as Columns", "Date5", "This name is used to determine where the date number should be placed.")]
        [InlineData("Year - Photo Calendar", "DayNumber37", "This name is used to determine where a day number should be placed.")]
        public void ATemplateFileLackingANamedCellFailsWithTheRulesMessage(string style, string name, string rationale)
        {
            Workbook workbook = Host.OpenTemplateFile(style);
            // Deleting the workbook-level name leaves the cell in place, so only the lookup by
            // name can fail.
            workbook.Names.Item(name).Delete();

            // Single throws unless exactly one result is not Success, so the deletion must cause
            // one failure and no other rule may fail.
            var failed = Host.Template(style).Validate(workbook).Single(result => result.Type != ValidationResultType.Success);

            Assert.Equal(ValidationResultType.Error, failed.Type);
            Assert.Contains("'" + name + "'", failed.Summary);
            Assert.Equal(rationale, failed.Rationale);
        }

        [Fact]
        public void MisplacedCellsAndExtraSheetsAreReportedWithTheRulesType()
        {
            Workbook workbook = Host.OpenTemplateFile("Year - Months as Columns");
            // Excel collections are 1-based: this is the first sheet, and Cells[5, 2] below is row
            // 5, column B.
            Worksheet sheet = workbook.Sheets[1];
            workbook.Names.Item("Date3").Delete();
            workbook.Names.Add("Date3", sheet.Cells[5, 2]);
            // The arguments are Before and After; with Before missing, the new sheet goes after
            // the first one.
            workbook.Sheets.Add(Type.Missing, sheet);

            var failed = Host.Template("Year - Months as Columns").Validate(workbook).Where(result => result.Type != ValidationResultType.Success).ToList();

            Assert.Equal(3, failed.Count);
            // The order is checked as well: both errors come before the warning.
            Assert.Equal(new[] { ValidationResultType.Error, ValidationResultType.Error, ValidationResultType.Warning }, failed.Select(result => result.Type).ToArray());
            Assert.Contains("'Date3'", failed[0].Summary);
            Assert.Contains("'Date4'", failed[1].Summary);
            Assert.Equal("This template assumes each day of the month starts in the same column.", failed[1].Rationale);
        }
    }
}
