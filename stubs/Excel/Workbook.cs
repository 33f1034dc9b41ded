// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): Workbook, its sheets, its Normal style and its document properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbook
    {
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        internal Fmt NormalFmt = new Fmt();
        internal XElement DocumentProperties;   // kept as read, written back by SaveAs
        internal Worksheet Active;

        internal Workbook(Application application, string name)
        {
            Application = application;
            Name = name;
            FullName = name;
            Sheets = new Sheets(this);
            Names = new Names(this, null);
            Styles = new Styles(this);
        }

        public Application Application { get; }
        public Sheets Sheets { get; }
        public Sheets Worksheets => Sheets;
        public Names Names { get; }
        public Styles Styles { get; }
        public dynamic ActiveSheet => Active;
        public string Name { get; internal set; }
        public string FullName { get; internal set; }

        public dynamic BuiltinDocumentProperties => new Microsoft.Office.Core.DocumentProperties(this);

        // Writes the workbook as SpreadsheetML 2003 (the XML spreadsheet format), whatever FileFormat says.
        public void SaveAs(string Filename, object FileFormat = null)
        {
            var path = Path.GetFullPath(Filename);
            SpreadsheetML.Write(this, path);
            FullName = path;
            Name = Path.GetFileName(path);
        }

        /// <summary>
        /// With SaveChanges omitted, this stub closes without saving, whereas Excel asks the user
        /// unless alerts are turned off. A workbook that was never saved, with no rooted FullName,
        /// is also closed here without writing anything.
        /// </summary>
        public void Close(object SaveChanges = null)
        {
            if (!Xl.IsMissing(SaveChanges) && Convert.ToBoolean(SaveChanges) && Path.IsPathRooted(FullName)) SpreadsheetML.Write(this, FullName);
            Application.Workbooks.List.Remove(this);
            if (Application.ActiveWorkbook == this) Application.ActiveWorkbook = Application.Workbooks.List.LastOrDefault();
        }

        internal Worksheet FindSheet(string name) => SheetList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Excel also rejects a sheet name that begins or ends with an apostrophe. This stub
        /// accepts it.
        /// </summary>
        internal void ValidateSheetName(string name, Worksheet self)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 31 || name.IndexOfAny("[]:*?/\\".ToCharArray()) >= 0)
                throw new ArgumentException("A sheet name must have 1 to 31 characters and none of [ ] : * ? / \\ : '" + name + "'.");
            var other = FindSheet(name);
            if (other != null && other != self) throw new ArgumentException("The sheet name '" + name + "' is already taken.");
        }

        internal Worksheet AddSheet(int index, string name = null)
        {
            if (name == null)
                for (var n = SheetList.Count + 1; name == null || FindSheet(name) != null; n++) name = "Sheet" + n;
            var ws = new Worksheet(this, name);
            SheetList.Insert(index, ws);
            return ws;
        }

        // After the active sheet is hidden or deleted, the next visible sheet (or the one before) becomes active.
        internal void ActivateNeighbour(Worksheet ws)
        {
            var i = SheetList.IndexOf(ws);
            Active = SheetList.Skip(i + 1).Concat(SheetList.Take(Math.Max(i, 0)).Reverse())
                              .FirstOrDefault(s => s != ws && s.Visible == XlSheetVisibility.xlSheetVisible) ?? Active;
        }
    }

    public class Sheets : IEnumerable<Worksheet>
    {
        private readonly Workbook _book;
        internal Sheets(Workbook book) { _book = book; }

        public int Count => _book.SheetList.Count;

        // By 1-based index or by name.
        public dynamic this[object Index]
        {
            get
            {
                if (Index is string name) return _book.FindSheet(name) ?? throw new ArgumentException("There is no sheet '" + name + "'.", nameof(Index));
                var i = Xl.ToInt(Index);
                if (i < 1 || i > _book.SheetList.Count) throw new ArgumentOutOfRangeException(nameof(Index), "There is no sheet number " + i + ".");
                return _book.SheetList[i - 1];
            }
        }

        // A new empty sheet "SheetN" after After, or before Before, or before the active sheet; it becomes the active sheet.
        public dynamic Add(object Before = null, object After = null)
        {
            int at;
            if (!Xl.IsMissing(After)) at = ((Worksheet)After).Index;
            else if (!Xl.IsMissing(Before)) at = ((Worksheet)Before).Index - 1;
            else at = _book.Active == null ? 0 : _book.Active.Index - 1;
            var ws = _book.AddSheet(Math.Max(0, at));
            _book.Active = ws;
            return ws;
        }

        public IEnumerator<Worksheet> GetEnumerator() => _book.SheetList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Styles
    {
        private readonly Workbook _book;
        internal Styles(Workbook book) { _book = book; }

        // Only the Normal style is kept: the default for every cell's font, size and other unset formats.
        public Style this[object Index]
        {
            get
            {
                if (Index is string s && string.Equals(s, "Normal", StringComparison.OrdinalIgnoreCase) || !(Index is string) && Xl.ToInt(Index) == 1)
                    return new Style(_book.NormalFmt);
                throw new ArgumentException("The Excel stand-in has only the Normal style.", nameof(Index));
            }
        }
    }

    public class Style
    {
        internal readonly Fmt Fmt;
        internal Style(Fmt fmt) { Fmt = fmt; }
        public Font Font => new Font(this);
    }
}
