// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): defined names of a workbook or a worksheet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    // An interface only because C# does not let a class have a member named like itself (Name.Name).
    public interface Name
    {
        string Name { get; }
        Range RefersToRange { get; }
        void Delete();
    }

    public class NameItem : Name
    {
        internal Names Owner;
        internal readonly Range Ref;        // the cells referred to (moves with inserted/deleted rows and columns)
        internal readonly string Formula;   // a reference that is not a single range on a sheet, kept as written
        private readonly string _name;

        internal NameItem(Names owner, string name, Range target, string formula)
        {
            Owner = owner;
            _name = name;
            Ref = target;
            Formula = formula;
        }

        // The plain name, without a sheet prefix.
        public string Name => _name;

        // Fails (as in Excel) when the cells were deleted, their sheet was deleted, or the name is not a range.
        public Range RefersToRange
        {
            get
            {
                if (!IsValidRange) throw new InvalidOperationException("The name '" + _name + "' does not refer to a range (#REF!).");
                return new Range(Ref.Worksheet, Ref.Rect);
            }
        }

        public void Delete()
        {
            Owner?.List.Remove(this);
            Owner = null;
        }

        internal bool IsValidRange => Ref != null && !Ref.Worksheet.IsDeleted && !Ref.IsDeleted;

        // "=Sheet1!R1C1:R2C3" as SpreadsheetML writes it.
        internal string RefersToR1C1 =>
            Ref == null ? Formula : IsValidRange ? "=" + Xl.QuoteSheet(Ref.Worksheet.Name) + "!" + Xl.FormatR1C1(Ref.Rect) : "=#REF!";
    }

    public class Names : IEnumerable<Name>
    {
        internal readonly Workbook Book;
        internal readonly Worksheet Sheet;  // null for the workbook's names
        internal readonly List<NameItem> List = new List<NameItem>();

        internal Names(Workbook book, Worksheet sheet)
        {
            Book = book;
            Sheet = sheet;
        }

        public int Count => List.Count;

        // By 1-based index (names are kept in alphabetical order, as in Excel) or by name; throws when there is no such name.
        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            var key = Xl.IsMissing(Index) ? IndexLocal : Index;
            if (key is string s)
                return Find(s) ?? throw new ArgumentException("There is no name '" + s + "'.", nameof(Index));
            if (!Xl.IsMissing(key))
            {
                var i = Xl.ToInt(key);
                if (i >= 1 && i <= List.Count) return List[i - 1];
                throw new ArgumentOutOfRangeException(nameof(Index), "There is no name number " + i + ".");
            }
            throw new ArgumentException("Give a name or an index.", nameof(Index));
        }

        // RefersTo is a Range, or a reference such as "=Sheet1!$A$1:$B$2" or "=Sheet1!R1C1:R2C2". An existing name is replaced.
        public Name Add(string Name, object RefersTo)
        {
            var name = Name;
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A name is required.", nameof(Name));
            if (RefersTo is Range range) return AddRange(name, range.Worksheet, range.Rect);
            var text = Convert.ToString(RefersTo, CultureInfo.InvariantCulture) ?? "";
            Xl.SplitSheet(text, out var sheetName, out var address);
            var ws = sheetName == null ? Sheet ?? Book.Active : Book.FindSheet(sheetName);
            if (ws != null && (Xl.TryParseA1(address, out var r) || Xl.TryParseR1C1(address, out r))) return AddRange(name, ws, r);
            return Insert(new NameItem(this, name, null, text.StartsWith("=") ? text : "=" + text));
        }

        internal NameItem Find(string name) => List.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

        internal NameItem AddRange(string name, Worksheet ws, Rect r) => Insert(new NameItem(this, name, new Range(ws, r), null));

        // The copy of a name when a sheet is copied: references to the source sheet point to the copy.
        internal void CopyOf(NameItem n, Worksheet source, Worksheet copy)
        {
            if (n.Ref == null) Insert(new NameItem(this, n.Name, null, n.Formula));
            else if (n.Ref.Worksheet.IsDeleted || n.Ref.IsDeleted) Insert(new NameItem(this, n.Name, null, "=#REF!"));
            else Insert(new NameItem(this, n.Name, new Range(n.Ref.Worksheet == source ? copy : n.Ref.Worksheet, n.Ref.Rect), null));
        }

        private NameItem Insert(NameItem item)
        {
            Find(item.Name)?.Delete();
            var at = List.FindIndex(n => string.Compare(n.Name, item.Name, StringComparison.OrdinalIgnoreCase) > 0);
            List.Insert(at < 0 ? List.Count : at, item);
            return item;
        }

        public IEnumerator<Name> GetEnumerator() => List.Cast<Name>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
