// The host's part: what Excel does around the Excel add-in (007), done with the stand-ins. It starts
// the Todoist stand-in with todoist.json, creates Excel's application and a workbook, and starts the
// add-in as Excel does: the add-in made with VSTO's factory and Excel's services, then VSTO's start
// calls (this Excel shows no ribbon). Then, as the user would in the add-in's panes, it adds a
// Todoist calendar (the add-calendar dialog), sets the template's start month (the month's year
// for the templates that start from a year) and chooses the template of the style given (Create
// Calendar), and runs the add-in's own calendar generation on that workbook with the program's
// status. It saves the workbook (SpreadsheetML 2003) and prints the cells where the items landed.
//
//     mono Example.exe "Year - Months as Rows" 2025-01 out.xml
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using PrintableCalExcel;
using Todoist.Server;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono Example.exe STYLE YYYY-MM OUTPUT.xml");
                return 2;
            }
            string style = args[0];
            DateTime start = DateTime.ParseExact(args[1], new[] { "yyyy-MM", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);

            TodoistData account = TodoistData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "todoist.json"));
            using (var server = new TodoistServer(account))
            {
                Environment.SetEnvironmentVariable("TODOIST_API_URL", server.BaseAddress);

                var excel = new Application();
                Workbook workbook = excel.Workbooks.Add();
                var services = new ServiceContainer();
                services.AddService(typeof(Application), excel);
                var addIn = new ThisAddIn(new ApplicationFactory(), services);
                addIn.Initialize();
                addIn.FinishInitialization();

                ITemplate template = addIn.Templates.SingleOrDefault(export => export.Metadata.Style == style)?.Value;
                if (template == null)
                {
                    Console.Error.WriteLine("No template of the style '" + style + "'. Styles: " +
                        string.Join(", ", addIn.Templates.Select(export => "'" + export.Metadata.Style + "'")));
                    return 2;
                }

                ICalendarSource calendar = addIn.Session.Sources.Single(export => export.Metadata.SourceName == "Todoist").Value.Create();
                calendar.ItemAppearance = new Appearance { BackgroundColor = ColorTranslator.FromHtml("#158fad"), BorderColor = ColorTranslator.FromHtml("#0b4a5a"), ForeColor = Color.White };
                calendar.CalendarId = account.Projects[0].Id.ToString(CultureInfo.InvariantCulture);
                calendar.CalendarName = account.Projects[0].Name;
                calendar.IsSelected = true;
                calendar.DataLocation = "me@example.com";
                calendar.LoadSettings(new Dictionary<string, object> { { "ApiToken", account.Token } });
                addIn.Session.Calendars.Add(calendar);

                ITemplateOption startOption = template.TemplateOptions.First(option => option.Value is DateTime || option is TemplateOptionYear);
                startOption.Value = startOption is TemplateOptionYear ? (object)start.Year : start;
                addIn.Session.Settings.DefaultTemplateTitle = style;
                addIn.Session.GenerateCalendar(excel, workbook, new Status());
                workbook.SaveAs(args[2]);
                Console.WriteLine("Wrote " + workbook.FullName);

                Report(workbook, calendar.Items);
            }
            return 0;
        }

        /// <summary>Prints each cell whose value or comment names one of the items.</summary>
        private static void Report(Workbook workbook, List<IScheduleItem> items)
        {
            Console.WriteLine(items.Count + " items loaded: " + string.Join(", ", items.Select(item => item.Title)));
            foreach (Worksheet sheet in workbook.Sheets)
            {
                Range used = sheet.UsedRange;
                for (int row = used.Row; row < used.Row + used.Rows.Count; row++)
                {
                    for (int column = used.Column; column < used.Column + used.Columns.Count; column++)
                    {
                        Range cell = sheet.Cells[row, column];
                        string text = ((object)cell.Value as string ?? "") + (cell.Comment == null ? "" : " " + cell.Comment.Text());
                        if (items.Any(item => text.Contains(item.Title)))
                            Console.WriteLine("  " + sheet.Name + "!R" + row + "C" + column + ": " + text.Trim().Replace("\n", " | "));
                    }
                }
            }
        }
    }
}
