// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): Worksheet with its cell store and structure, page setup, page breaks, shapes and comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Xl
    {
        public const int MaxRows = 1048576, MaxCols = 16384;
        public const int LineNone = -4142, UnderlineNone = -4142, UnderlineSingle = 2;
        public const int HAlignGeneral = 1, VAlignBottom = -4107;
        public const string DefaultFontName = "Calibri";
        public const double DefaultFontSize = 11, DefaultRowHeight = 15, DefaultColumnWidth = 8.43;
        public const long BigArea = 100000;

        public static bool IsMissing(object o) => o == null || o is System.Reflection.Missing || o is DBNull;

        public static int ToInt(object o) => o is string s ? int.Parse(s.Trim(), CultureInfo.InvariantCulture) : Convert.ToInt32(o, CultureInfo.InvariantCulture);
        public static int ToColumn(object o) => o is string s && Regex.IsMatch(s.Trim(), "^[A-Za-z]{1,3}$") ? ColumnNumber(s.Trim()) : ToInt(o);
        public static int ToColor(object o) => (int)(Convert.ToInt64(Convert.ToDouble(o, CultureInfo.InvariantCulture)) & 0xFFFFFF);
        public static int ToLineStyle(object o) => IsMissing(o) ? LineNone : Convert.ToInt32(o, CultureInfo.InvariantCulture);

        // Points of a column of the given width in characters (Calibri 11: 7 px per character plus 5 px padding).
        public static double ColumnPoints(double chars) => chars <= 0 ? 0 : chars * 5.25 + 3.75;
        public static double ColumnChars(double points) => points <= 3.75 ? 0 : Math.Round((points - 3.75) / 5.25, 8);

        public static int ColumnNumber(string letters)
        {
            var n = 0;
            foreach (var ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        public static string ColumnLetters(int c)
        {
            var s = "";
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        // Excel colours are OLE ints 0x00BBGGRR; SpreadsheetML writes #RRGGBB.
        public static string ToHex(int ole) => "#" + (ole & 0xFF).ToString("X2") + ((ole >> 8) & 0xFF).ToString("X2") + ((ole >> 16) & 0xFF).ToString("X2");

        public static int? FromHex(string s)
        {
            if (s == null || !Regex.IsMatch(s.Trim(), "^#[0-9A-Fa-f]{6}$")) return null;
            var rgb = int.Parse(s.Trim().Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return ((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16);
        }

        private static readonly Regex A1Cells = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?$");
        private static readonly Regex A1Rows = new Regex(@"^\$?(\d+):\$?(\d+)$");
        private static readonly Regex A1Cols = new Regex(@"^\$?([A-Za-z]{1,3}):\$?([A-Za-z]{1,3})$");
        private static readonly Regex RcCells = new Regex(@"^R(\d+)C(\d+)(?::R(\d+)C(\d+))?$", RegexOptions.IgnoreCase);
        private static readonly Regex RcRows = new Regex(@"^R(\d+)(?::R(\d+))?$", RegexOptions.IgnoreCase);
        private static readonly Regex RcCols = new Regex(@"^C(\d+)(?::C(\d+))?$", RegexOptions.IgnoreCase);

        private static bool Make(int r1, int c1, int r2, int c2, out Rect r)
        {
            r = new Rect(r1, c1, r2, c2);
            return r.R1 >= 1 && r.C1 >= 1 && r.R2 <= MaxRows && r.C2 <= MaxCols;
        }

        private static int N(Group g) => int.Parse(g.Value, CultureInfo.InvariantCulture);

        public static bool TryParseA1(string s, out Rect r)
        {
            s = s.Trim();
            Match m;
            if ((m = A1Cells.Match(s)).Success)
                return m.Groups[3].Success
                    ? Make(N(m.Groups[2]), ColumnNumber(m.Groups[1].Value), N(m.Groups[4]), ColumnNumber(m.Groups[3].Value), out r)
                    : Make(N(m.Groups[2]), ColumnNumber(m.Groups[1].Value), N(m.Groups[2]), ColumnNumber(m.Groups[1].Value), out r);
            if ((m = A1Rows.Match(s)).Success) return Make(N(m.Groups[1]), 1, N(m.Groups[2]), MaxCols, out r);
            if ((m = A1Cols.Match(s)).Success) return Make(1, ColumnNumber(m.Groups[1].Value), MaxRows, ColumnNumber(m.Groups[2].Value), out r);
            r = default(Rect);
            return false;
        }

        public static bool TryParseR1C1(string s, out Rect r)
        {
            s = s.Trim();
            Match m;
            if ((m = RcCells.Match(s)).Success)
                return m.Groups[3].Success
                    ? Make(N(m.Groups[1]), N(m.Groups[2]), N(m.Groups[3]), N(m.Groups[4]), out r)
                    : Make(N(m.Groups[1]), N(m.Groups[2]), N(m.Groups[1]), N(m.Groups[2]), out r);
            if ((m = RcRows.Match(s)).Success) return Make(N(m.Groups[1]), 1, m.Groups[2].Success ? N(m.Groups[2]) : N(m.Groups[1]), MaxCols, out r);
            if ((m = RcCols.Match(s)).Success) return Make(1, N(m.Groups[1]), MaxRows, m.Groups[2].Success ? N(m.Groups[2]) : N(m.Groups[1]), out r);
            r = default(Rect);
            return false;
        }

        public static string FormatA1(Rect r)
        {
            if (r.IsEntireRows) return "$" + r.R1 + ":$" + r.R2;
            if (r.IsEntireCols) return "$" + ColumnLetters(r.C1) + ":$" + ColumnLetters(r.C2);
            var first = "$" + ColumnLetters(r.C1) + "$" + r.R1;
            return r.Area == 1 ? first : first + ":$" + ColumnLetters(r.C2) + "$" + r.R2;
        }

        public static string FormatR1C1(Rect r)
        {
            if (r.IsEntireRows) return r.Rows == 1 ? "R" + r.R1 : "R" + r.R1 + ":R" + r.R2;
            if (r.IsEntireCols) return r.Cols == 1 ? "C" + r.C1 : "C" + r.C1 + ":C" + r.C2;
            var first = "R" + r.R1 + "C" + r.C1;
            return r.Area == 1 ? first : first + ":R" + r.R2 + "C" + r.C2;
        }

        public static string QuoteSheet(string n) =>
            Regex.IsMatch(n, @"^[A-Za-z_][A-Za-z0-9_.]*$") && !A1Cells.IsMatch(n) && !RcCells.IsMatch(n) && !RcRows.IsMatch(n) && !RcCols.IsMatch(n)
                ? n
                : "'" + n.Replace("'", "''") + "'";

        // Splits "=Sheet1!R1C1" or "='My sheet'!$A$1" into sheet name (null if none) and address.
        public static void SplitSheet(string s, out string sheet, out string address)
        {
            s = s.Trim();
            if (s.StartsWith("=")) s = s.Substring(1).Trim();
            sheet = null;
            address = s;
            if (s.StartsWith("'"))
            {
                var name = "";
                var i = 1;
                for (; i < s.Length; i++)
                {
                    if (s[i] != '\'') { name += s[i]; continue; }
                    if (i + 1 < s.Length && s[i + 1] == '\'') { name += '\''; i++; continue; }
                    break;
                }
                if (i + 1 < s.Length && s[i + 1] == '!') { sheet = name; address = s.Substring(i + 2); }
                return;
            }
            var k = s.LastIndexOf('!');
            if (k > 0) { sheet = s.Substring(0, k); address = s.Substring(k + 1); }
        }
    }

    internal struct Rect
    {
        public int R1, C1, R2, C2;

        public Rect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2);
            C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
        }

        public static Rect Whole => new Rect(1, 1, Xl.MaxRows, Xl.MaxCols);
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public long Area => (long)Rows * Cols;
        public bool IsEntireRows => C1 == 1 && C2 == Xl.MaxCols;
        public bool IsEntireCols => R1 == 1 && R2 == Xl.MaxRows;
        // Too large to create every cell: formats and values then go to the cells that already exist.
        public bool IsBig => Area > Xl.BigArea || IsEntireRows || IsEntireCols;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public bool Intersects(Rect o) => o.R1 <= R2 && o.R2 >= R1 && o.C1 <= C2 && o.C2 >= C1;

        public long IntersectArea(Rect o) =>
            Intersects(o) ? (long)(Math.Min(R2, o.R2) - Math.Max(R1, o.R1) + 1) * (Math.Min(C2, o.C2) - Math.Max(C1, o.C1) + 1) : 0;

        public Rect Union(Rect o) => new Rect(Math.Min(R1, o.R1), Math.Min(C1, o.C1), Math.Max(R2, o.R2), Math.Max(C2, o.C2));
        public Rect Offset(int dr, int dc) => new Rect(R1 + dr, C1 + dc, R2 + dr, C2 + dc);
    }

    // A structural change: Count rows (Rows) or columns inserted (Count > 0) or deleted (Count < 0) at At, shifting only the
    // cells whose other coordinate lies in BandFrom..BandTo (the whole sheet width/height for entire rows/columns).
    internal sealed class ShiftOp
    {
        public const int Unchanged = 0, Changed = 1, Deleted = 2, Conflict = 3;
        public readonly bool Rows;
        public readonly int At, Count, BandFrom, BandTo;

        public ShiftOp(bool rows, int at, int count, int bandFrom, int bandTo)
        {
            Rows = rows; At = at; Count = count; BandFrom = bandFrom; BandTo = bandTo;
        }

        public int Max => Rows ? Xl.MaxRows : Xl.MaxCols;
        public bool FullBand => BandFrom == 1 && BandTo == (Rows ? Xl.MaxCols : Xl.MaxRows);

        // Moves a rectangle the way Excel moves references: shifted when after the change, grown/shrunk when spanning it,
        // Deleted when wholly removed, Conflict when only part of it lies in the shifted band.
        public static int Adjust(ref Rect r, ShiftOp op)
        {
            int a1 = op.Rows ? r.R1 : r.C1, a2 = op.Rows ? r.R2 : r.C2;
            int b1 = op.Rows ? r.C1 : r.R1, b2 = op.Rows ? r.C2 : r.R2;
            if (a1 == 1 && a2 == op.Max) return Unchanged;
            if (b2 < op.BandFrom || b1 > op.BandTo) return Unchanged;
            var inBand = b1 >= op.BandFrom && b2 <= op.BandTo;
            if (op.Count > 0)
            {
                if (a2 < op.At) return Unchanged;
                if (!inBand) return Conflict;
                if (a1 >= op.At) a1 += op.Count;
                a2 += op.Count;
                if (a1 > op.Max) return Deleted;
                a2 = Math.Min(a2, op.Max);
            }
            else
            {
                int n = -op.Count, d1 = op.At, d2 = op.At + n - 1;
                if (a2 < d1) return Unchanged;
                if (!inBand) return Conflict;
                if (a1 > d2) { a1 -= n; a2 -= n; }
                else if (a1 >= d1 && a2 <= d2) return Deleted;
                else
                {
                    var kept = a2 - a1 + 1 - (Math.Min(a2, d2) - Math.Max(a1, d1) + 1);
                    if (a1 > d1) a1 = d1;
                    a2 = a1 + kept - 1;
                }
            }
            r = op.Rows ? new Rect(a1, b1, a2, b2) : new Rect(b1, a1, b2, a2);
            return Changed;
        }

        // New index of a whole row/column (row heights, column widths, page breaks); null when deleted.
        public int? MapIndex(int a)
        {
            if (a < At) return a;
            if (Count > 0) return a + Count <= Max ? a + Count : (int?)null;
            return a < At - Count ? (int?)null : a + Count;
        }
    }

    internal sealed class Cell
    {
        public object Value;
        public Fmt Fmt = new Fmt();
        public Comment Comment;
        public List<(int Start, int Length)> BoldRuns = new List<(int Start, int Length)>();  // rich text (kept in memory only)

        public bool IsUsed => Value != null || Comment != null || !Fmt.IsEmpty;
        public Cell Clone() => new Cell { Value = Value, Fmt = Fmt.Clone(), Comment = Comment?.Clone(), BoldRuns = new List<(int Start, int Length)>(BoldRuns) };
    }

    public class Worksheet
    {
        internal readonly Workbook Book;
        internal readonly Dictionary<(int, int), Cell> CellMap = new Dictionary<(int, int), Cell>();
        internal readonly List<Rect> Merges = new List<Rect>();
        internal readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> ColWidths = new Dictionary<int, double>();
        internal double DefaultRowHeight = Xl.DefaultRowHeight;
        internal double DefaultColWidth = Xl.DefaultColumnWidth;
        internal readonly List<ShiftOp> Ops = new List<ShiftOp>();
        internal bool IsDeleted;
        private string _name;
        private XlSheetVisibility _visible = XlSheetVisibility.xlSheetVisible;

        internal Worksheet(Workbook book, string name)
        {
            Book = book;
            _name = name;
            Names = new Names(book, this);
            PageSetup = new PageSetup(this);
            HPageBreaks = new HPageBreaks();
            Shapes = new Shapes();
        }

        public string Name
        {
            get => _name;
            set { Book.ValidateSheetName(value, this); _name = value; }
        }

        public dynamic Parent => Book;
        public int Index => Book.SheetList.IndexOf(this) + 1;
        public Names Names { get; }
        public PageSetup PageSetup { get; }
        public HPageBreaks HPageBreaks { get; }
        public Shapes Shapes { get; }

        public XlSheetVisibility Visible
        {
            get => _visible;
            set
            {
                if (value != XlSheetVisibility.xlSheetVisible && !Book.SheetList.Any(s => s != this && s.Visible == XlSheetVisibility.xlSheetVisible))
                    throw new InvalidOperationException("A workbook must contain at least one visible worksheet.");
                _visible = value;
                if (value != XlSheetVisibility.xlSheetVisible && Book.Active == this) Book.ActivateNeighbour(this);
            }
        }

        public Range Cells => new Range(this, Rect.Whole);
        public Range Rows => new Range(this, Rect.Whole, RangeKind.Rows);
        public Range Columns => new Range(this, Rect.Whole, RangeKind.Columns);
        public RangeAccessor Range => new RangeAccessor(this);
        public Range UsedRange => new Range(this, UsedRect());

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            var r = ToRect(Cell1);
            if (!Xl.IsMissing(Cell2)) r = r.Union(ToRect(Cell2));
            return new Range(this, r);
        }

        // Worksheet.Range[Cell1, Cell2]: the rectangle spanning both (Ranges, or addresses such as "A1:C3" or names).
        public sealed class RangeAccessor
        {
            private readonly Worksheet _ws;
            internal RangeAccessor(Worksheet ws) { _ws = ws; }
            public Range this[object Cell1, object Cell2 = null] => _ws.get_Range(Cell1, Cell2);
        }

        public void Activate() => Book.Active = this;

        private Range _activeCell;
        internal Range ActiveCell { get => _activeCell ?? new Range(this, new Rect(1, 1, 1, 1)); set => _activeCell = value; }

        // Pastes the picture on the clipboard (Range.CopyPicture) at the destination: a shape the size of the cells pictured.
        public void Paste(object Destination = null, object Link = null)
        {
            Range cells = OfficeClipboard.Range;
            if (cells == null || !OfficeClipboard.IsPicture) throw new NotSupportedException("The Excel stand-in pastes only a picture of cells.");
            // Destination must be given here. Excel pastes at the current selection when
            // Destination is omitted. Link is ignored in this stub.
            var at = (Range)Destination;
            Shapes.List.Add(new Shape(null) { Left = (float)at.Left, Top = (float)at.Top, Width = (float)cells.Width, Height = (float)cells.Height });
        }

        /// <summary>
        /// With neither Before nor After, this stub throws, whereas Excel copies the sheet into a
        /// new workbook of its own.
        /// </summary>
        public void Copy(object Before = null, object After = null)
        {
            Worksheet anchor;
            int at;
            if (!Xl.IsMissing(After)) { anchor = (Worksheet)After; at = anchor.Index; }
            else if (!Xl.IsMissing(Before)) { anchor = (Worksheet)Before; at = anchor.Index - 1; }
            else throw new NotSupportedException("The Excel stand-in copies a sheet only next to another (give Before or After).");

            // Into another workbook the copy keeps its name when that is free there, as in Excel.
            var book = anchor.Book;
            var copy = new Worksheet(book, book != Book && book.FindSheet(_name) == null ? _name : CopyName(book)) { DefaultRowHeight = DefaultRowHeight, DefaultColWidth = DefaultColWidth, _visible = _visible };
            foreach (var kv in CellMap) copy.CellMap[kv.Key] = kv.Value.Clone();
            copy.Merges.AddRange(Merges);
            foreach (var kv in RowHeights) copy.RowHeights[kv.Key] = kv.Value;
            foreach (var kv in ColWidths) copy.ColWidths[kv.Key] = kv.Value;
            copy.PageSetup.CopyFrom(PageSetup);
            copy.HPageBreaks.Rows.AddRange(HPageBreaks.Rows);
            foreach (var s in Shapes.List) copy.Shapes.List.Add(s.Clone());
            book.SheetList.Insert(at, copy);

            // Sheet-level names move to the copy; workbook-level names on this sheet get a sheet-level twin on the copy, as in Excel.
            foreach (var n in Names.List) copy.Names.CopyOf(n, this, copy);
            foreach (var n in Book.Names.List)
                if (n.Ref != null && n.Ref.Worksheet == this && copy.Names.Find(n.Name) == null) copy.Names.CopyOf(n, this, copy);
            book.Active = copy;
        }

        private string CopyName(Workbook book)
        {
            var baseName = Regex.Replace(_name, @" \(\d+\)$", "");
            for (var n = 2; ; n++)
            {
                var suffix = " (" + n + ")";
                var candidate = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
                if (book.FindSheet(candidate) == null) return candidate;
            }
        }

        public void Delete()
        {
            if (IsDeleted) return;
            if (!Book.SheetList.Any(s => s != this && s.Visible == XlSheetVisibility.xlSheetVisible))
                throw new InvalidOperationException("A workbook must contain at least one visible worksheet.");
            if (Book.Active == this) Book.ActivateNeighbour(this);
            Book.SheetList.Remove(this);
            Names.List.Clear();
            IsDeleted = true;
        }

        // ---- cell store -------------------------------------------------------------------------------------------

        internal Cell GetCell(int r, int c) => CellMap.TryGetValue((r, c), out var cell) ? cell : null;

        internal Cell GetOrCreate(int r, int c)
        {
            if (r < 1 || r > Xl.MaxRows || c < 1 || c > Xl.MaxCols) throw new ArgumentOutOfRangeException(nameof(r), "Cell outside the worksheet.");
            if (!CellMap.TryGetValue((r, c), out var cell)) CellMap[(r, c)] = cell = new Cell();
            return cell;
        }

        // The existing cells inside r.
        internal List<KeyValuePair<(int, int), Cell>> CellsIn(Rect r)
        {
            var list = new List<KeyValuePair<(int, int), Cell>>();
            if (r.Area <= CellMap.Count)
            {
                for (var i = r.R1; i <= r.R2; i++)
                    for (var j = r.C1; j <= r.C2; j++)
                        if (CellMap.TryGetValue((i, j), out var cell)) list.Add(new KeyValuePair<(int, int), Cell>((i, j), cell));
            }
            else
            {
                foreach (var kv in CellMap)
                    if (r.Contains(kv.Key.Item1, kv.Key.Item2)) list.Add(kv);
            }
            return list;
        }

        // Every position of r; for a big range only the positions of existing cells.
        internal List<(int, int)> Positions(Rect r)
        {
            if (r.IsBig) return CellsIn(r).Select(kv => kv.Key).ToList();
            var list = new List<(int, int)>((int)r.Area);
            for (var i = r.R1; i <= r.R2; i++)
                for (var j = r.C1; j <= r.C2; j++) list.Add((i, j));
            return list;
        }

        internal object Eff(Cell cell, Func<Fmt, object> pick, object builtin) =>
            (cell == null ? null : pick(cell.Fmt)) ?? pick(Book.NormalFmt) ?? builtin;

        internal object EdgeValue(IEnumerable<(int r, int c, int edge)> targets, Func<Edge, object> pick)
        {
            object first = null;
            var have = false;
            foreach (var t in targets)
            {
                var v = pick(GetCell(t.r, t.c)?.Fmt.Edges[t.edge]);
                if (!have) { first = v; have = true; }
                else if (!Equals(first, v)) return null;
            }
            return have ? first : pick(null);
        }

        internal void SetEdges(IEnumerable<(int r, int c, int edge)> targets, Action<Edge> set)
        {
            foreach (var t in targets.ToList())
            {
                var f = GetOrCreate(t.r, t.c).Fmt;
                set(f.Edges[t.edge] ?? (f.Edges[t.edge] = new Edge()));
            }
        }

        internal Rect UsedRect()
        {
            Rect? used = null;
            foreach (var kv in CellMap)
                if (kv.Value.IsUsed)
                {
                    var cr = new Rect(kv.Key.Item1, kv.Key.Item2, kv.Key.Item1, kv.Key.Item2);
                    used = used?.Union(cr) ?? cr;
                }
            foreach (var m in Merges) used = used?.Union(m) ?? m;
            return used ?? new Rect(1, 1, 1, 1);
        }

        internal Rect? MergeAt(int r, int c)
        {
            foreach (var m in Merges)
                if (m.Contains(r, c)) return m;
            return null;
        }

        internal bool IsCovered(int r, int c)
        {
            var m = MergeAt(r, c);
            return m.HasValue && (m.Value.R1 != r || m.Value.C1 != c);
        }

        internal Rect ToRect(object o)
        {
            if (o is Range rg)
            {
                if (rg.Worksheet != this) throw new ArgumentException("The range is on another worksheet.");
                return rg.Rect;
            }
            if (o is string s)
            {
                // The sheet part of the address is dropped here, so "Other!A1" resolves to A1 on
                // this sheet, where Excel fails. A comma list of areas, which Excel accepts, is
                // also rejected here.
                Xl.SplitSheet(s, out var sheet, out var address);
                if (Xl.TryParseA1(address, out var r)) return r;
                var name = Names.Find(address) ?? Book.Names.Find(address);
                if (name != null && name.IsValidRange && name.Ref.Worksheet == this) return name.Ref.Rect;
            }
            throw new ArgumentException("Not a range on this worksheet: " + o);
        }

        // ---- sizes ------------------------------------------------------------------------------------------------

        internal double RowHeight(int r) => RowHeights.TryGetValue(r, out var h) ? h : DefaultRowHeight;
        internal double ColumnWidth(int c) => ColWidths.TryGetValue(c, out var w) ? w : DefaultColWidth;

        internal double SumRowHeights(int r1, int r2)
        {
            var sum = (r2 - r1 + 1) * DefaultRowHeight;
            foreach (var kv in RowHeights)
                if (kv.Key >= r1 && kv.Key <= r2) sum += kv.Value - DefaultRowHeight;
            return sum;
        }

        internal double SumColumnPoints(int c1, int c2)
        {
            var sum = (c2 - c1 + 1) * Xl.ColumnPoints(DefaultColWidth);
            foreach (var kv in ColWidths)
                if (kv.Key >= c1 && kv.Key <= c2) sum += Xl.ColumnPoints(kv.Value) - Xl.ColumnPoints(DefaultColWidth);
            return sum;
        }

        // ---- structure --------------------------------------------------------------------------------------------

        internal void ApplyShift(ShiftOp op, bool formatFromBefore)
        {
            foreach (var m in Merges)
            {
                var t = m;
                if (ShiftOp.Adjust(ref t, op) == ShiftOp.Conflict) throw new InvalidOperationException("Cannot change part of a merged cell.");
            }

            var moved = new List<KeyValuePair<(int, int), Cell>>(CellMap.Count);
            foreach (var kv in CellMap)
            {
                var t = new Rect(kv.Key.Item1, kv.Key.Item2, kv.Key.Item1, kv.Key.Item2);
                if (ShiftOp.Adjust(ref t, op) != ShiftOp.Deleted) moved.Add(new KeyValuePair<(int, int), Cell>((t.R1, t.C1), kv.Value));
            }
            CellMap.Clear();
            foreach (var kv in moved) CellMap[kv.Key] = kv.Value;

            for (var i = Merges.Count - 1; i >= 0; i--)
            {
                var t = Merges[i];
                if (ShiftOp.Adjust(ref t, op) == ShiftOp.Deleted || t.Area == 1) Merges.RemoveAt(i);
                else Merges[i] = t;
            }

            if (op.FullBand)
            {
                var sizes = op.Rows ? RowHeights : ColWidths;
                var old = sizes.ToList();
                sizes.Clear();
                foreach (var kv in old)
                {
                    var k = op.MapIndex(kv.Key);
                    if (k.HasValue) sizes[k.Value] = kv.Value;
                }
                if (op.Rows)
                {
                    var breaks = HPageBreaks.Rows.Select(op.MapIndex).Where(k => k.HasValue).Select(k => k.Value).ToList();
                    HPageBreaks.Rows.Clear();
                    HPageBreaks.Rows.AddRange(breaks);
                }
            }

            // Ranges and names follow the change lazily, from this log.
            Ops.Add(op);

            if (op.Count > 0)
            {
                // Inserted cells take the formats (and the row height / column width) of the row/column above/left or below/right.
                var origin = formatFromBefore ? op.At - 1 : op.At + op.Count;
                if (origin < 1 || origin > op.Max) return;
                var line = op.Rows ? new Rect(origin, op.BandFrom, origin, op.BandTo) : new Rect(op.BandFrom, origin, op.BandTo, origin);
                foreach (var kv in CellsIn(line))
                    for (var k = op.At; k < op.At + op.Count && k <= op.Max; k++)
                    {
                        var target = op.Rows ? GetOrCreate(k, kv.Key.Item2) : GetOrCreate(kv.Key.Item1, k);
                        target.Fmt = kv.Value.Fmt.Clone();
                    }
                if (op.FullBand)
                {
                    var sizes = op.Rows ? RowHeights : ColWidths;
                    if (sizes.TryGetValue(origin, out var size))
                        for (var k = op.At; k < op.At + op.Count && k <= op.Max; k++) sizes[k] = size;
                }
            }
        }

        internal void Merge(Rect r)
        {
            if (r.Area == 1) return;
            Merges.RemoveAll(m => m.Intersects(r));
            Merges.Add(r);
            // Excel keeps only the top-left value, and the merged cell shows the top-left cell's format.
            var top = GetCell(r.R1, r.C1);
            foreach (var kv in CellsIn(r))
                if (kv.Value != top) { kv.Value.Value = null; kv.Value.Fmt = top?.Fmt.Clone() ?? new Fmt(); }
            if (top != null && !r.IsBig)
                foreach (var p in Positions(r))
                    if (!CellMap.ContainsKey(p)) CellMap[p] = new Cell { Fmt = top.Fmt.Clone() };
        }

        internal void CopyTo(Rect src, Worksheet dws, Rect dst)
        {
            int h = src.Rows, w = src.Cols;
            var tilesR = dst.Rows >= h && dst.Rows % h == 0 ? dst.Rows / h : 1;
            var tilesC = dst.Cols >= w && dst.Cols % w == 0 ? dst.Cols / w : 1;
            var cells = CellsIn(src).Select(kv => (dr: kv.Key.Item1 - src.R1, dc: kv.Key.Item2 - src.C1, cell: kv.Value.Clone())).ToList();
            var merges = Merges.Where(m => src.IntersectArea(m) == m.Area).Select(m => m.Offset(-src.R1, -src.C1)).ToList();
            var heights = src.IsEntireRows ? Enumerable.Range(0, h).Where(i => RowHeights.ContainsKey(src.R1 + i)).ToDictionary(i => i, i => RowHeights[src.R1 + i]) : null;
            var widths = src.IsEntireCols ? Enumerable.Range(0, w).Where(i => ColWidths.ContainsKey(src.C1 + i)).ToDictionary(i => i, i => ColWidths[src.C1 + i]) : null;

            for (var tr = 0; tr < tilesR; tr++)
                for (var tc = 0; tc < tilesC; tc++)
                {
                    int r0 = dst.R1 + tr * h, c0 = dst.C1 + tc * w;
                    if (r0 > Xl.MaxRows || c0 > Xl.MaxCols) continue;
                    var target = new Rect(r0, c0, Math.Min(r0 + h - 1, Xl.MaxRows), Math.Min(c0 + w - 1, Xl.MaxCols));
                    foreach (var kv in dws.CellsIn(target)) dws.CellMap.Remove(kv.Key);
                    dws.Merges.RemoveAll(m => m.Intersects(target));
                    foreach (var c in cells)
                        if (target.Contains(r0 + c.dr, c0 + c.dc)) dws.CellMap[(r0 + c.dr, c0 + c.dc)] = c.cell.Clone();
                    foreach (var m in merges)
                    {
                        var mm = m.Offset(r0, c0);
                        if (target.IntersectArea(mm) == mm.Area) dws.Merges.Add(mm);
                    }
                    if (heights != null) foreach (var kv in heights) if (r0 + kv.Key <= Xl.MaxRows) dws.RowHeights[r0 + kv.Key] = kv.Value;
                    if (widths != null) foreach (var kv in widths) if (c0 + kv.Key <= Xl.MaxCols) dws.ColWidths[c0 + kv.Key] = kv.Value;
                }
        }

        // ---- AutoFit ----------------------------------------------------------------------------------------------

        private string DisplayText(object v) =>
            v is DateTime d ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "d" : "g", CultureInfo.CurrentCulture) : Convert.ToString(v, CultureInfo.CurrentCulture);

        private static int WrappedLines(string paragraph, int perLine)
        {
            var lines = 1;
            var used = 0;
            foreach (var word in paragraph.Split(' '))
            {
                var len = Math.Max(word.Length, 1);
                if (used > 0 && used + 1 + len <= perLine) { used += 1 + len; continue; }
                if (used > 0) lines++;
                lines += (len - 1) / perLine;
                used = (len - 1) % perLine + 1;
            }
            return lines;
        }

        // Row height = lines x font size x 1.3 for the tallest cell; a wrapped cell needs as many lines as its text takes in
        // the width of its column (or merged area) at about 0.55 x font size points per character.
        internal void AutoFitRows(Rect r)
        {
            var byRow = CellsIn(r).Where(kv => kv.Value.Value != null).GroupBy(kv => kv.Key.Item1).ToDictionary(g => g.Key, g => g.ToList());
            var rows = r.Rows > 100000 ? byRow.Keys.Concat(RowHeights.Keys.Where(k => k >= r.R1 && k <= r.R2)).Distinct().ToList() : Enumerable.Range(r.R1, r.Rows).ToList();
            foreach (var row in rows)
            {
                var height = 0.0;
                if (byRow.TryGetValue(row, out var cells))
                    foreach (var kv in cells)
                    {
                        var size = Convert.ToDouble(Eff(kv.Value, f => f.FontSize, Xl.DefaultFontSize));
                        var paragraphs = DisplayText(kv.Value.Value).Replace("\r\n", "\n").Split('\n');
                        var lines = paragraphs.Length;
                        if ((bool)Eff(kv.Value, f => f.Wrap, false))
                        {
                            // Wrapped text in a merged area is fitted here over the merged width,
                            // while Excel's AutoFit leaves rows with merged cells unchanged.
                            var m = MergeAt(row, kv.Key.Item2);
                            var width = m.HasValue ? SumColumnPoints(m.Value.C1, m.Value.C2) : Xl.ColumnPoints(ColumnWidth(kv.Key.Item2));
                            var perLine = Math.Max(1, (int)Math.Floor(width / (0.55 * size)));
                            lines = paragraphs.Sum(p => WrappedLines(p, perLine));
                        }
                        height = Math.Max(height, lines * size * 1.3);
                    }
                if (height > 0) RowHeights[row] = Math.Min(409, height);
                else RowHeights.Remove(row);
            }
        }

        internal void AutoFitColumns(Rect r)
        {
            var byCol = CellsIn(r).Where(kv => kv.Value.Value != null && !Merges.Any(m => m.Cols > 1 && m.Contains(kv.Key.Item1, kv.Key.Item2)))
                                  .GroupBy(kv => kv.Key.Item2).ToDictionary(g => g.Key, g => g.ToList());
            var cols = r.Cols > 100000 ? byCol.Keys.ToList() : Enumerable.Range(r.C1, r.Cols).ToList();
            foreach (var col in cols)
            {
                var points = 0.0;
                if (byCol.TryGetValue(col, out var cells))
                    foreach (var kv in cells)
                    {
                        var size = Convert.ToDouble(Eff(kv.Value, f => f.FontSize, Xl.DefaultFontSize));
                        var longest = DisplayText(kv.Value.Value).Replace("\r\n", "\n").Split('\n').Max(p => p.Length);
                        points = Math.Max(points, longest * 0.55 * size + 5.25);
                    }
                if (points > 0) ColWidths[col] = Math.Min(255, Math.Round(Xl.ColumnChars(points), 2));
                else ColWidths.Remove(col);
            }
        }
    }

    public class PageSetup
    {
        private readonly Worksheet _ws;
        internal PageSetup(Worksheet ws) { _ws = ws; }

        /// <summary>
        /// These three values are only stored here. In Excel, FitToPagesWide and FitToPagesTall
        /// take effect only once Zoom is set to False.
        /// </summary>
        public dynamic Zoom { get; set; } = 100;
        public dynamic FitToPagesWide { get; set; } = 1;
        public dynamic FitToPagesTall { get; set; } = 1;

        // As in Excel, the print area is the sheet-level name "Print_Area" (so it moves with inserted/deleted rows).
        public string PrintArea
        {
            get
            {
                var n = _ws.Names.Find("Print_Area");
                return n != null && n.IsValidRange ? Xl.FormatA1(n.Ref.Rect) : "";
            }
            set
            {
                _ws.Names.Find("Print_Area")?.Delete();
                if (string.IsNullOrWhiteSpace(value)) return;
                Xl.SplitSheet(value, out _, out var address);
                // A comma list of areas, which Excel's PrintArea accepts, is rejected here. So is
                // an R1C1 address.
                if (!Xl.TryParseA1(address, out var r)) throw new ArgumentException("Not an A1 address: " + value);
                _ws.Names.AddRange("Print_Area", _ws, r);
            }
        }

        internal void CopyFrom(PageSetup o)
        {
            Zoom = o.Zoom;
            FitToPagesWide = o.FitToPagesWide;
            FitToPagesTall = o.FitToPagesTall;
        }
    }

    public class HPageBreaks
    {
        internal readonly List<int> Rows = new List<int>();
        internal HPageBreaks() { }

        /// <summary>
        /// Only the manual breaks added through Add are counted here. Excel's count also includes
        /// automatic page breaks.
        /// </summary>
        public int Count => Rows.Count;

        // A manual page break above the first row of Before.
        public void Add(object Before)
        {
            var row = ((Range)Before).Row;
            if (!Rows.Contains(row)) { Rows.Add(row); Rows.Sort(); }
        }
    }

    public class Shapes
    {
        internal readonly List<Shape> List = new List<Shape>();
        internal Shapes() { }

        public int Count => List.Count;
        /// <summary>
        /// Only a 1-based number works here. A name string fails to parse, whereas Excel's Shapes
        /// also takes a shape's name.
        /// </summary>
        public Shape this[object Index] => List[Xl.ToInt(Index) - 1];

        public Shape AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width, float Height)
        {
            if (!System.IO.File.Exists(Filename)) throw new System.IO.FileNotFoundException("The picture file was not found.", Filename);
            var s = new Shape(null) { FileName = Filename, LinkToFile = LinkToFile, SaveWithDocument = SaveWithDocument, Left = Left, Top = Top, Width = Width, Height = Height };
            List.Add(s);
            return s;
        }
    }

    public class Shape
    {
        private readonly Comment _comment;
        internal MsoTriState LinkToFile, SaveWithDocument;

        internal Shape(Comment comment)
        {
            _comment = comment;
            TextFrame = new TextFrame(this);
        }

        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public TextFrame TextFrame { get; }

        // The picture file of a shape added by AddPicture (stand-in only; SpreadsheetML 2003 does not store pictures).
        public string FileName { get; internal set; }

        // Comment text in 9 pt: width from the longest line, height from the line count.
        internal void SizeToText()
        {
            if (_comment == null) return;
            var lines = (_comment.Text() ?? "").Replace("\r\n", "\n").Split('\n');
            Width = (float)(lines.Max(l => l.Length) * 0.55 * 9 + 10);
            Height = (float)(lines.Length * 9 * 1.3 + 10);
        }

        internal Shape Clone(Comment owner = null)
        {
            var s = new Shape(owner) { FileName = FileName, LinkToFile = LinkToFile, SaveWithDocument = SaveWithDocument, Left = Left, Top = Top, Width = Width, Height = Height };
            s.TextFrame.SetAutoSize(TextFrame.AutoSize);
            return s;
        }
    }

    public class TextFrame
    {
        private readonly Shape _shape;
        private bool _autoSize;
        internal TextFrame(Shape shape) { _shape = shape; }

        public bool AutoSize
        {
            get => _autoSize;
            set { _autoSize = value; if (value) _shape.SizeToText(); }
        }

        internal void SetAutoSize(bool value) => _autoSize = value;
    }

    public class Comment
    {
        private readonly string _text;

        internal Comment(string text)
        {
            _text = text ?? "";
            Shape = new Shape(this) { Width = 108, Height = 59.25f };
        }

        public Shape Shape { get; private set; }
        /// <summary>
        /// This only reads the text. Excel's Comment.Text also takes Text, Start and Overwrite
        /// arguments to change it.
        /// </summary>
        public string Text() => _text;

        internal Comment Clone()
        {
            var c = new Comment(_text);
            c.Shape = Shape.Clone(c);
            return c;
        }
    }
}
