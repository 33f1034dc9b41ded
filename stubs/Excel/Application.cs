// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): Application and its Workbooks.
// An application that has quit closes its workbooks unsaved, and its workbooks can't be reached
// after that, as a quit Excel can't.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        internal int BookCounter;

        private Workbooks _workbooks;

        public Application()
        {
            _workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks => _workbooks ?? throw new InvalidOperationException("Excel has quit.");
        public Workbook ActiveWorkbook { get; internal set; }
        public dynamic ActiveSheet => ActiveWorkbook?.Active;

        // The active sheet's active cell: the cell last selected there (Range.Select), at first A1.
        public Range ActiveCell => ActiveWorkbook?.Active?.ActiveCell;

        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool Visible { get; set; }
        public string Version => "16.0";

        // The stand-in has no window: 0, no window handle.
        public int Hwnd => 0;

        // The stand-in has no keyboard: keys sent go nowhere.
        public void SendKeys(object Keys, object Wait = null) { }

        public void Quit()
        {
            _workbooks.List.Clear();
            ActiveWorkbook = null;
            _workbooks = null;
        }
    }

    public class Workbooks
    {
        private readonly Application _application;
        internal readonly List<Workbook> List = new List<Workbook>();

        internal Workbooks(Application application) { _application = application; }

        public int Count => List.Count;

        public Workbook this[object Index]
        {
            get
            {
                if (Index is string name)
                    return List.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                           ?? throw new ArgumentException("There is no workbook '" + name + "'.", nameof(Index));
                var i = Xl.ToInt(Index);
                if (i < 1 || i > List.Count) throw new ArgumentOutOfRangeException(nameof(Index), "There is no workbook number " + i + ".");
                return List[i - 1];
            }
        }

        // Reads a SpreadsheetML 2003 file.
        public Workbook Open(string Filename)
        {
            var path = Path.GetFullPath(Filename);
            var book = new Workbook(_application, Path.GetFileName(path)) { FullName = path };
            SpreadsheetML.Read(book, path);
            return Opened(book);
        }

        // A new workbook "BookN": empty with one sheet "Sheet1", or a copy of the SpreadsheetML file given as Template.
        public Workbook Add(object Template = null)
        {
            var book = new Workbook(_application, "Book" + ++_application.BookCounter);
            if (Template is string file) SpreadsheetML.Read(book, Path.GetFullPath(file));
            else book.Active = book.AddSheet(0, "Sheet1");
            return Opened(book);
        }

        private Workbook Opened(Workbook book)
        {
            List.Add(book);
            _application.ActiveWorkbook = book;
            return book;
        }
    }
}
