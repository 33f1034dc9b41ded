// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): cell formats (Font, Interior, Borders, Border, FormatConditions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    // One border edge of one cell. Edges are indexed 0..3 = XlBordersIndex 7..10 (left, top, bottom, right).
    internal sealed class Edge
    {
        public int LineStyle = Xl.LineNone;
        public int Weight = (int)XlBorderWeight.xlThin;
        public int? Color;
        public object ThemeColor;
        public object TintAndShade;

        public bool HasLine => LineStyle != Xl.LineNone;
        public Edge Clone() => (Edge)MemberwiseClone();
    }

    // The format of one cell (or of the Normal style). A null field is "not set": a cell then takes it from the
    // Normal style, and the Normal style from Excel's built-in default.
    internal sealed class Fmt
    {
        public string NumberFormat;
        public string FontName;
        public double? FontSize;
        public int? FontColor;
        public bool? Bold;
        public bool? Italic;
        public int? Underline;
        public int? Interior;
        public int? HAlign;
        public int? VAlign;
        public bool? Wrap;
        public bool? Shrink;
        public Edge[] Edges = new Edge[4];

        public Fmt Clone()
        {
            var f = (Fmt)MemberwiseClone();
            f.Edges = Edges.Select(e => e?.Clone()).ToArray();
            return f;
        }

        public bool IsEmpty => Key().Length == 0;

        // Canonical text of every set field (edges only when they draw a line); equal keys = equal styles.
        public string Key()
        {
            var sb = new StringBuilder();
            void Add(string tag, object v)
            {
                if (v != null) sb.Append(tag).Append('=').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append(';');
            }
            Add("nf", NumberFormat); Add("fn", FontName); Add("fs", FontSize); Add("fc", FontColor); Add("b", Bold);
            Add("i", Italic); Add("u", Underline); Add("in", Interior); Add("ha", HAlign); Add("va", VAlign);
            Add("w", Wrap); Add("s", Shrink);
            for (var i = 0; i < 4; i++)
            {
                var e = Edges[i];
                if (e != null && e.HasLine) Add("e" + i, e.LineStyle + "," + e.Weight + "," + e.Color);
            }
            return sb.ToString();
        }
    }

    public class Font
    {
        private readonly Range _range;
        private readonly Style _style;

        internal Font(Range range) { _range = range; }
        internal Font(Style style) { _style = style; }

        private object Get(Func<Fmt, object> pick, object builtin) =>
            _range != null ? _range.Eff(pick, builtin) : pick(_style.Fmt) ?? builtin;

        private void Set(Action<Fmt> set)
        {
            if (_range != null) _range.SetFmt(set);
            else set(_style.Fmt);
        }

        public dynamic Color
        {
            get => Get(f => f.FontColor, 0);
            set { object v = value; var c = Xl.IsMissing(v) ? (int?)null : Xl.ToColor(v); Set(f => f.FontColor = c); }
        }

        public dynamic Size
        {
            get => Get(f => f.FontSize, Xl.DefaultFontSize);
            set { object v = value; var s = Xl.IsMissing(v) ? (double?)null : Convert.ToDouble(v, CultureInfo.InvariantCulture); Set(f => f.FontSize = s); }
        }

        public dynamic Name
        {
            get => Get(f => f.FontName, Xl.DefaultFontName);
            set { object v = value; var n = Xl.IsMissing(v) ? null : Convert.ToString(v, CultureInfo.InvariantCulture); Set(f => f.FontName = n); }
        }

        public dynamic Bold
        {
            get => Get(f => f.Bold, false);
            set { object v = value; var b = Xl.IsMissing(v) ? (bool?)null : Convert.ToBoolean(v); Set(f => f.Bold = b); }
        }

        public dynamic Italic
        {
            get => Get(f => f.Italic, false);
            set { object v = value; var b = Xl.IsMissing(v) ? (bool?)null : Convert.ToBoolean(v); Set(f => f.Italic = b); }
        }

        // Like Excel, reads back an XlUnderlineStyle number (2 = single, -4142 = none); true/false are accepted.
        public dynamic Underline
        {
            get => Get(f => f.Underline, Xl.UnderlineNone);
            set
            {
                object v = value;
                int? u = Xl.IsMissing(v) ? (int?)null : v is bool b ? (b ? Xl.UnderlineSingle : Xl.UnderlineNone) : Convert.ToInt32(v);
                Set(f => f.Underline = u);
            }
        }
    }

    public class Interior
    {
        private readonly Range _range;
        internal Interior(Range range) { _range = range; }

        // No fill reads back as white (16777215), as in Excel.
        public dynamic Color
        {
            get => _range.Eff(f => f.Interior, 0xFFFFFF);
            set { object v = value; var c = Xl.IsMissing(v) ? (int?)null : Xl.ToColor(v); _range.SetFmt(f => f.Interior = c); }
        }

        // Only "no fill" (xlColorIndexNone, or xlColorIndexAutomatic) is supported: it removes the fill.
        public dynamic ColorIndex
        {
            set
            {
                object v = value;
                var i = Xl.IsMissing(v) ? (int)XlColorIndex.xlColorIndexNone : Convert.ToInt32(v);
                if (i != (int)XlColorIndex.xlColorIndexNone && i != -4105)
                    throw new NotSupportedException("The Excel stand-in supports only xlColorIndexNone for Interior.ColorIndex.");
                _range.SetFmt(f => f.Interior = null);
            }
        }
    }

    // All edges of every cell of a range.
    public class Borders
    {
        private readonly Range _range;
        internal Borders(Range range) { _range = range; }

        public Border this[XlBordersIndex Index]
        {
            get
            {
                var i = (int)Index - 7;
                if (i < 0 || i > 3) throw new ArgumentOutOfRangeException(nameof(Index));
                return new Border(_range, i);
            }
        }

        private IEnumerable<(int r, int c, int edge)> Targets()
        {
            var r = _range.Rect;
            foreach (var p in _range.Worksheet.Positions(r))
                for (var e = 0; e < 4; e++) yield return (p.Item1, p.Item2, e);
        }

        // Returns the common value, or null when the edges differ (as Excel does).
        public dynamic LineStyle { get => _range.Worksheet.EdgeValue(Targets(), e => e?.LineStyle ?? Xl.LineNone); set { int v = Xl.ToLineStyle((object)value); _range.Worksheet.SetEdges(Targets(), e => e.LineStyle = v); } }
        public dynamic Weight { get => _range.Worksheet.EdgeValue(Targets(), e => e?.Weight ?? (int)XlBorderWeight.xlThin); set { int v = Convert.ToInt32((object)value); _range.Worksheet.SetEdges(Targets(), e => e.Weight = v); } }
        public dynamic Color { get => _range.Worksheet.EdgeValue(Targets(), e => e?.Color ?? 0); set { object o = (object)value; var v = Xl.IsMissing(o) ? (int?)null : Xl.ToColor(o); _range.Worksheet.SetEdges(Targets(), e => e.Color = v); } }
    }

    // One outer edge of a range: the left edge of its first column, the bottom edge of its last row, and so on.
    public class Border
    {
        private readonly Range _range;
        private readonly int _edge;
        internal Border(Range range, int edge) { _range = range; _edge = edge; }

        private IEnumerable<(int r, int c, int edge)> Targets()
        {
            var r = _range.Rect;
            Rect line;
            switch (_edge)
            {
                case 0: line = new Rect(r.R1, r.C1, r.R2, r.C1); break;
                case 1: line = new Rect(r.R1, r.C1, r.R1, r.C2); break;
                case 2: line = new Rect(r.R2, r.C1, r.R2, r.C2); break;
                default: line = new Rect(r.R1, r.C2, r.R2, r.C2); break;
            }
            foreach (var p in _range.Worksheet.Positions(line)) yield return (p.Item1, p.Item2, _edge);
        }

        public dynamic LineStyle { get => _range.Worksheet.EdgeValue(Targets(), e => e?.LineStyle ?? Xl.LineNone); set { int v = Xl.ToLineStyle((object)value); _range.Worksheet.SetEdges(Targets(), e => e.LineStyle = v); } }
        public dynamic Weight { get => _range.Worksheet.EdgeValue(Targets(), e => e?.Weight ?? (int)XlBorderWeight.xlThin); set { int v = Convert.ToInt32((object)value); _range.Worksheet.SetEdges(Targets(), e => e.Weight = v); } }
        public dynamic Color { get => _range.Worksheet.EdgeValue(Targets(), e => e?.Color ?? 0); set { object o = (object)value; var v = Xl.IsMissing(o) ? (int?)null : Xl.ToColor(o); _range.Worksheet.SetEdges(Targets(), e => e.Color = v); } }
        public dynamic ThemeColor { get => _range.Worksheet.EdgeValue(Targets(), e => e?.ThemeColor); set { object v = Xl.IsMissing((object)value) ? null : (object)value; _range.Worksheet.SetEdges(Targets(), e => e.ThemeColor = v); } }
        public dynamic TintAndShade { get => _range.Worksheet.EdgeValue(Targets(), e => e?.TintAndShade ?? 0.0); set { object v = Xl.IsMissing((object)value) ? null : (object)value; _range.Worksheet.SetEdges(Targets(), e => e.TintAndShade = v); } }
    }

    // The stand-in keeps no conditional formats (a template's conditional formats are not read), so there is nothing to delete.
    public class FormatConditions
    {
        internal FormatConditions() { }
        public void Delete() { }
    }
}
