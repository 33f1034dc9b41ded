// The host's part, first form: what Excel and the add-in's host code do around a calendar
// generation, done with the stand-ins. It starts the Todoist stand-in with todoist.json, builds the
// calendar collection with a Todoist calendar composed through MEF, opens the template file of the
// style given in the Excel stand-in, generates the calendar from the month given, saves the
// workbook and prints where the items landed.
//
//     mono Example.exe "Year - Months as Rows" 2025-01 out.xml
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Interfaces;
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
            string folder = AppDomain.CurrentDomain.BaseDirectory;

            TodoistData account = TodoistData.Load(Path.Combine(folder, "todoist.json"));
            using (var server = new TodoistServer(account))
            {
                Environment.SetEnvironmentVariable("TODOIST_API_URL", server.BaseAddress);

                // The calendar source, found by its SourceName among the MEF exports, and set up as
                // the add dialog sets up a checked project.
                var sources = new CompositionContainer(SourceCatalog(Path.Combine(folder, "Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource.dll")));
                ICalendarSource calendar = sources.GetExports<ICalendarSource, ICalendarSourceType>()
                    .Single(export => export.Metadata.SourceName == "Todoist").Value.Create();
                calendar.ItemAppearance = new Appearance { BackgroundColor = ColorTranslator.FromHtml("#158fad"), BorderColor = ColorTranslator.FromHtml("#0b4a5a"), ForeColor = Color.White };
                calendar.CalendarId = account.Projects[0].Id.ToString(CultureInfo.InvariantCulture);
                calendar.CalendarName = account.Projects[0].Name;
                calendar.IsSelected = true;
                calendar.DataLocation = "me@example.com";
                calendar.LoadSettings(new Dictionary<string, object> { { "ApiToken", account.Token } });
                var calendars = new CalendarCollection();
                calendars.Add(calendar);

                var templates = new CompositionContainer(new AggregateCatalog(
                    Directory.GetFiles(folder, "Pribedex.PrintableCal.Addins.Templates.*.dll").Select(file => new AssemblyCatalog(file))));
                ITemplate template = templates.GetExports<ITemplate, ITemplateType>().SingleOrDefault(export => export.Metadata.Style == style)?.Value;
                if (template == null)
                {
                    Console.Error.WriteLine("No template of the style '" + style + "'. Styles: " +
                        string.Join(", ", templates.GetExports<ITemplate, ITemplateType>().Select(export => "'" + export.Metadata.Style + "'")));
                    return 2;
                }
                template.TemplateOptions.First(option => option.Value is DateTime).Value = start;

                Workbook workbook = new Application().Workbooks.Open(Path.Combine(folder, "templates", style.Replace('/', '-') + ".xltp"));
                template.Generate(workbook, calendars, new Status());
                workbook.SaveAs(args[2]);
                Console.WriteLine("Wrote " + workbook.FullName);

                Report(workbook, calendar.Items);
            }
            return 0;
        }

        /// <summary>
        /// The types of a source assembly. Mono has no WPF, so the types of the add dialog's window
        /// cannot load here; the catalog holds the others, as an AssemblyCatalog would under Windows.
        /// </summary>
        private static TypeCatalog SourceCatalog(string path)
        {
            Type[] types;
            try { types = Assembly.LoadFrom(path).GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(type => type != null).ToArray(); }
            return new TypeCatalog(types);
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
