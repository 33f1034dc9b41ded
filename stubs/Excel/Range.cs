// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): Range, a rectangle of cells that follows inserted and deleted rows/columns.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    // What a single index selects: a cell (Cells), a row (Rows, EntireRow) or a column (Columns, EntireColumn).
    internal enum RangeKind { Cells, Rows, Columns }

    public class Range
    {
        private static readonly Regex NumberText = new Regex(@"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?\s*$");
        private readonly Worksheet _ws;
        private readonly RangeKind _kind;
        private Rect _rect;
        private int _version;
        private bool _deleted;

        internal Range(Worksheet ws, Rect rect, RangeKind kind = RangeKind.Cells)
        {
            _ws = ws;
            _rect = rect;
            _kind = kind;
            _version = ws.Ops.Count;
        }

        // Like an Excel Range object, the rectangle moves with rows/columns inserted or deleted after it was made.
        internal Rect Rect { get { Sync(); return _rect; } }
        internal bool IsDeleted { get { Sync(); return _deleted; } }

        private void Sync()
        {
            for (; _version < _ws.Ops.Count; _version++)
                if (!_deleted && ShiftOp.Adjust(ref _rect, _ws.Ops[_version]) == ShiftOp.Deleted) _deleted = true;
        }

        public Worksheet Worksheet => _ws;
        public int Row => Rect.R1;
        public int Column => Rect.C1;
        public Range Cells => new Range(_ws, Rect);
        public Range Rows => new Range(_ws, Rect, RangeKind.Rows);
        public Range Columns => new Range(_ws, Rect, RangeKind.Columns);

        public Range EntireRow { get { var r = Rect; return new Range(_ws, new Rect(r.R1, 1, r.R2, Xl.MaxCols), RangeKind.Rows); } }
        public Range EntireColumn { get { var r = Rect; return new Range(_ws, new Rect(1, r.C1, Xl.MaxRows, r.C2), RangeKind.Columns); } }

        public int Count
        {
            get
            {
                var r = Rect;
                var n = _kind == RangeKind.Rows ? r.Rows : _kind == RangeKind.Columns ? r.Cols : r.Area;
                // Excel raises an overflow error when Count is larger than an int can hold, as for
                // all cells of a sheet; this stub clamps the count to int.MaxValue instead.
                return (int)Math.Min(n, int.MaxValue);
            }
        }

        // [row, column] is relative to the top-left cell; a single index picks a row of Rows, a column of Columns, or
        // the n-th cell (left to right, then down) otherwise.
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                var r = Rect;
                int row, col;
                if (Xl.IsMissing(ColumnIndex))
                {
                    var i = Xl.ToInt(RowIndex);
                    if (_kind == RangeKind.Rows) return Checked(new Rect(r.R1 + i - 1, r.C1, r.R1 + i - 1, r.C2), RangeKind.Rows);
                    if (_kind == RangeKind.Columns) return Checked(new Rect(r.R1, r.C1 + i - 1, r.R2, r.C1 + i - 1), RangeKind.Columns);
                    row = r.R1 + (i - 1) / r.Cols;
                    col = r.C1 + (i - 1) % r.Cols;
                }
                else
                {
                    row = r.R1 + Xl.ToInt(RowIndex) - 1;
                    col = r.C1 + Xl.ToColumn(ColumnIndex) - 1;
                }
                return Checked(new Rect(row, col, row, col), RangeKind.Cells);
            }
        }

        private Range Checked(Rect r, RangeKind kind)
        {
            // Excel reports an index outside the sheet as a COMException; this stub throws
            // ArgumentOutOfRangeException instead.
            if (r.R1 < 1 || r.C1 < 1 || r.R2 > Xl.MaxRows || r.C2 > Xl.MaxCols) throw new ArgumentOutOfRangeException("RowIndex", "The index is outside the worksheet.");
            return new Range(_ws, r, kind);
        }

        // ---- values -----------------------------------------------------------------------------------------------

        // One cell: its value (string, double, DateTime, bool or null). Several cells: a 1-based object[rows, columns].
        public dynamic Value
        {
            get
            {
                var r = Rect;
                if (r.Area == 1) return _ws.GetCell(r.R1, r.C1)?.Value;
                int rows = r.Rows, cols = r.Cols;
                // Excel returns the whole array, but here a range of over a million cells gives
                // only its part up to the used area's last row and column, at least one row by one
                // column.
                if (r.Area > 1000000)
                {
                    var used = _ws.UsedRect();
                    rows = Math.Max(1, Math.Min(r.R2, used.R2) - r.R1 + 1);
                    cols = Math.Max(1, Math.Min(r.C2, used.C2) - r.C1 + 1);
                }
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
                foreach (var kv in _ws.CellsIn(new Rect(r.R1, r.C1, r.R1 + rows - 1, r.C1 + cols - 1)))
                    values[kv.Key.Item1 - r.R1 + 1, kv.Key.Item2 - r.C1 + 1] = kv.Value.Value;
                return values;
            }
            set
            {
                object v = value;
                var r = Rect;
                // A one-dimensional array is not spread along a row as Excel does it; it reaches
                // the default case of SetCellValue and is stored as the array's text.
                if (v is Array a && a.Rank == 2)
                {
                    // Cells beyond a smaller array keep their old values here, where Excel fills
                    // them with #N/A.
                    for (var i = 0; i < Math.Min(r.Rows, a.GetLength(0)); i++)
                        for (var j = 0; j < Math.Min(r.Cols, a.GetLength(1)); j++)
                            SetCellValue(r.R1 + i, r.C1 + j, a.GetValue(a.GetLowerBound(0) + i, a.GetLowerBound(1) + j));
                    return;
                }
                if (r.Area == 1) { SetCellValue(r.R1, r.C1, v); return; }
                // The same value goes to every cell, except the hidden cells of merged areas.
                foreach (var p in _ws.Positions(r))
                    if (!_ws.IsCovered(p.Item1, p.Item2)) SetCellValue(p.Item1, p.Item2, v);
            }
        }

        private void SetCellValue(int row, int col, object v)
        {
            var cell = _ws.GetCell(row, col);
            cell?.BoldRuns.Clear();
            if (Xl.IsMissing(v) || v is string e && e.Length == 0)
            {
                if (cell != null) cell.Value = null;
                return;
            }
            cell = cell ?? _ws.GetOrCreate(row, col);
            var format = (string)_ws.Eff(cell, f => f.NumberFormat, "General");
            switch (v)
            {
                // Unlike Excel, a string beginning with = stays text instead of becoming a
                // formula, and a date-like string is not turned into a date.
                case string s when s.StartsWith("'"):
                    cell.Value = s.Substring(1);
                    break;
                case string s when format != "@" && NumberText.IsMatch(s):
                    cell.Value = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                    break;
                case string s:
                    cell.Value = s;
                    break;
                case DateTime d:
                    cell.Value = d;
                    if (format == "General") cell.Fmt.NumberFormat = d.TimeOfDay == TimeSpan.Zero ? "m/d/yyyy" : "m/d/yyyy h:mm";
                    break;
                case bool b:
                    cell.Value = b;
                    break;
                case char c:
                    cell.Value = c.ToString();
                    break;
                case IConvertible n when n.GetTypeCode() >= TypeCode.SByte && n.GetTypeCode() <= TypeCode.Decimal:
                    cell.Value = Convert.ToDouble(n, CultureInfo.InvariantCulture);
                    break;
                default:
                    cell.Value = Convert.ToString(v, CultureInfo.CurrentCulture);
                    break;
            }
        }

        // ---- formats ----------------------------------------------------------------------------------------------

        // Reads the top-left cell's format (falling back to the Normal style, then Excel's default).
        internal object Eff(Func<Fmt, object> pick, object builtin)
        {
            // Excel returns null where the cells differ in a format; this stub reads the top-left
            // cell's format even then.
            var r = Rect;
            return _ws.Eff(_ws.GetCell(r.R1, r.C1), pick, builtin);
        }

        // Sets the format of every cell (of a big range: of every existing cell).
        internal void SetFmt(Action<Fmt> set)
        {
            foreach (var p in _ws.Positions(Rect)) set(_ws.GetOrCreate(p.Item1, p.Item2).Fmt);
        }

        public dynamic NumberFormat
        {
            get => Eff(f => f.NumberFormat, "General");
            set { object v = value; var s = Xl.IsMissing(v) ? null : Convert.ToString(v, CultureInfo.InvariantCulture); SetFmt(f => f.NumberFormat = s); }
        }

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
        public Borders Borders => new Borders(this);
        public FormatConditions FormatConditions => new FormatConditions();

        public dynamic HorizontalAlignment
        {
            get => Eff(f => f.HAlign, Xl.HAlignGeneral);
            set { object v = value; var a = Xl.IsMissing(v) ? (int?)null : Convert.ToInt32(v, CultureInfo.InvariantCulture); SetFmt(f => f.HAlign = a); }
        }

        public dynamic VerticalAlignment
        {
            get => Eff(f => f.VAlign, Xl.VAlignBottom);
            set { object v = value; var a = Xl.IsMissing(v) ? (int?)null : Convert.ToInt32(v, CultureInfo.InvariantCulture); SetFmt(f => f.VAlign = a); }
        }

        public dynamic WrapText
        {
            get => Eff(f => f.Wrap, false);
            set { object v = value; var b = Xl.IsMissing(v) ? (bool?)null : Convert.ToBoolean(v); SetFmt(f => f.Wrap = b); }
        }

        public dynamic ShrinkToFit
        {
            get => Eff(f => f.Shrink, false);
            set { object v = value; var b = Xl.IsMissing(v) ? (bool?)null : Convert.ToBoolean(v); SetFmt(f => f.Shrink = b); }
        }

        // ---- comments ---------------------------------------------------------------------------------------------

        // Characters[Start, Length]: a run of the top-left cell's text (1-based Start), whose font can be made bold.
        public CharactersAccessor Characters => new CharactersAccessor(this);

        // Activates the sheet and makes the range's top-left cell its active cell.
        public object Select()
        {
            var r = Rect;
            _ws.Activate();
            _ws.ActiveCell = new Range(_ws, new Rect(r.R1, r.C1, r.R1, r.C1));
            return true;
        }

        public Comment Comment { get { var r = Rect; return _ws.GetCell(r.R1, r.C1)?.Comment; } }

        public void ClearComments()
        {
            foreach (var kv in _ws.CellsIn(Rect)) kv.Value.Comment = null;
        }

        // Adds a comment to the top-left cell; like Excel, fails when the cell already has one.
        public Comment AddComment(object Text = null)
        {
            var r = Rect;
            var cell = _ws.GetOrCreate(r.R1, r.C1);
            if (cell.Comment != null) throw new InvalidOperationException("The cell already has a comment.");
            cell.Comment = new Comment(Xl.IsMissing(Text) ? "" : Convert.ToString(Text, CultureInfo.CurrentCulture));
            return cell.Comment;
        }

        // ---- merging ----------------------------------------------------------------------------------------------

        public void Merge(object Across = null)
        {
            var r = Rect;
            if (!Xl.IsMissing(Across) && Convert.ToBoolean(Across))
                for (var row = r.R1; row <= r.R2; row++) _ws.Merge(new Rect(row, r.C1, row, r.C2));
            else _ws.Merge(r);
        }

        public void UnMerge()
        {
            var r = Rect;
            _ws.Merges.RemoveAll(m => m.Intersects(r));
        }

        // True when every cell is in a merged area, false when none is, null when mixed.
        public dynamic MergeCells
        {
            get
            {
                var r = Rect;
                var covered = _ws.Merges.Sum(m => r.IntersectArea(m));
                return covered == 0 ? false : covered == r.Area ? (object)true : null;
            }
        }

        // ---- structure --------------------------------------------------------------------------------------------

        // Entire rows/columns insert rows/columns; other ranges shift cells down (xlShiftDown) or right (xlShiftToRight).
        public void Insert(object Shift = null, object CopyOrigin = null)
        {
            var r = Rect;
            bool rows;
            if (r.IsEntireRows) rows = true;
            else if (r.IsEntireCols) rows = false;
            else if (!Xl.IsMissing(Shift)) rows = Convert.ToInt32(Shift) != (int)XlInsertShiftDirection.xlShiftToRight;
            else rows = r.Cols >= r.Rows;
            var fromBefore = Xl.IsMissing(CopyOrigin) || Convert.ToInt32(CopyOrigin) != (int)XlInsertFormatOrigin.xlFormatFromRightOrBelow;
            _ws.ApplyShift(rows ? new ShiftOp(true, r.R1, r.Rows, r.C1, r.C2) : new ShiftOp(false, r.C1, r.Cols, r.R1, r.R2), fromBefore);
        }

        // Entire rows/columns delete rows/columns; other ranges shift the cells below up (xlShiftUp) or the cells to the right left.
        public void Delete(object Shift = null)
        {
            var r = Rect;
            bool rows;
            if (r.IsEntireRows) rows = true;
            else if (r.IsEntireCols) rows = false;
            else if (!Xl.IsMissing(Shift)) rows = Convert.ToInt32(Shift) == (int)XlDeleteShiftDirection.xlShiftUp;
            else rows = r.Cols >= r.Rows;
            _ws.ApplyShift(rows ? new ShiftOp(true, r.R1, -r.Rows, r.C1, r.C2) : new ShiftOp(false, r.C1, -r.Cols, r.R1, r.R2), true);
        }

        // Copies values, formats, comments and merged areas (and row heights / column widths of entire rows / columns);
        // a destination that is a multiple of the source's size is filled with repeated copies. Without a destination,
        // the range goes onto the clipboard (OfficeClipboard).
        public void Copy(object Destination = null)
        {
            if (Xl.IsMissing(Destination)) { OfficeClipboard.Range = this; OfficeClipboard.IsPicture = false; return; }
            if (!(Destination is Range d)) throw new NotSupportedException("The Excel stand-in copies to a range or to the clipboard.");
            _ws.CopyTo(Rect, d.Worksheet, d.Rect);
        }

        // Puts a picture of the range on the clipboard (OfficeClipboard), which Worksheet.Paste pastes.
        public void CopyPicture(object Appearance = null, object Format = null)
        {
            // Appearance and Format are ignored here; in Excel they choose screen or printer
            // appearance and picture or bitmap format.
            OfficeClipboard.Range = this;
            OfficeClipboard.IsPicture = true;
        }

        public void AutoFit()
        {
            var r = Rect;
            // Excel's AutoFit fails on a range that is neither rows nor columns; here such a range
            // autofits its rows.
            if (_kind == RangeKind.Columns) _ws.AutoFitColumns(r);
            else _ws.AutoFitRows(r);
        }

        // ---- sizes (points; ColumnWidth in characters) -------------------------------------------------------------

        public dynamic ColumnWidth
        {
            get
            {
                var r = Rect;
                var widths = _ws.ColWidths.Where(kv => kv.Key >= r.C1 && kv.Key <= r.C2).Select(kv => kv.Value).ToList();
                if (widths.Count < r.Cols) widths.Add(_ws.DefaultColWidth);
                return widths.Distinct().Count() == 1 ? (object)widths[0] : null;
            }
            set
            {
                if (Xl.IsMissing((object)value)) throw new ArgumentNullException(nameof(value), "Unable to set the ColumnWidth property.");
                var w = Convert.ToDouble((object)value, CultureInfo.InvariantCulture);
                if (w < 0 || w > 255) throw new ArgumentOutOfRangeException(nameof(value), "Unable to set the ColumnWidth property (0 to 255).");
                var r = Rect;
                if (r.IsEntireRows) { _ws.DefaultColWidth = w; _ws.ColWidths.Clear(); return; }
                for (var c = r.C1; c <= r.C2; c++) _ws.ColWidths[c] = w;
            }
        }

        public dynamic RowHeight
        {
            get
            {
                var r = Rect;
                var heights = _ws.RowHeights.Where(kv => kv.Key >= r.R1 && kv.Key <= r.R2).Select(kv => kv.Value).ToList();
                if (heights.Count < r.Rows) heights.Add(_ws.DefaultRowHeight);
                return heights.Distinct().Count() == 1 ? (object)heights[0] : null;
            }
            set
            {
                if (Xl.IsMissing((object)value)) throw new ArgumentNullException(nameof(value), "Unable to set the RowHeight property.");
                var h = Convert.ToDouble((object)value, CultureInfo.InvariantCulture);
                if (h < 0 || h > 409) throw new ArgumentOutOfRangeException(nameof(value), "Unable to set the RowHeight property (0 to 409).");
                var r = Rect;
                if (r.IsEntireCols) { _ws.DefaultRowHeight = h; _ws.RowHeights.Clear(); return; }
                for (var row = r.R1; row <= r.R2; row++) _ws.RowHeights[row] = h;
            }
        }

        public dynamic Width { get { var r = Rect; return _ws.SumColumnPoints(r.C1, r.C2); } }
        public dynamic Height { get { var r = Rect; return _ws.SumRowHeights(r.R1, r.R2); } }
        public dynamic Left { get { var r = Rect; return r.C1 == 1 ? 0.0 : _ws.SumColumnPoints(1, r.C1 - 1); } }
        public dynamic Top { get { var r = Rect; return r.R1 == 1 ? 0.0 : _ws.SumRowHeights(1, r.R1 - 1); } }
    }

    public class CharactersAccessor
    {
        private readonly Range _range;
        internal CharactersAccessor(Range range) { _range = range; }

        public Characters this[object Start = null, object Length = null] =>
            new Characters(_range, Xl.IsMissing(Start) ? 1 : Xl.ToInt(Start), Xl.IsMissing(Length) ? int.MaxValue : Xl.ToInt(Length));
    }

    public class Characters
    {
        /// <summary>
        /// Only Font.Bold is modeled; Excel's Characters also has Text, Insert and Delete, and its
        /// Font has every font property.
        /// </summary>
        internal Characters(Range range, int start, int length) { Font = new CharactersFont(range, start, length); }

        public CharactersFont Font { get; }
    }

    public class CharactersFont
    {
        private readonly Range _range;
        private readonly int _start, _length;
        internal CharactersFont(Range range, int start, int length) { _range = range; _start = start; _length = length; }

        // True when every character of the run is bold.
        public dynamic Bold
        {
            // A run that is only partly bold gives false here, where Excel gives null.
            get
            {
                var runs = _range.Worksheet.GetCell(_range.Row, _range.Column)?.BoldRuns;
                return runs != null && runs.Any(r => r.Start <= _start && r.Start + r.Length >= _start + _length);
            }
            set
            {
                var cell = _range.Worksheet.GetOrCreate(_range.Row, _range.Column);
                // Setting false removes only a run with this exact Start and Length, so a wider
                // bold run stays bold, unlike Excel.
                cell.BoldRuns.RemoveAll(r => r.Start == _start && r.Length == _length);
                if ((bool)value) cell.BoldRuns.Add((_start, _length));
            }
        }
    }
}
