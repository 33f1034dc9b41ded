// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): reads and writes SpreadsheetML 2003 (the XML spreadsheet format).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
    internal static class SpreadsheetML
    {
        private static readonly XNamespace Ss = "urn:schemas-microsoft-com:office:spreadsheet";
        private static readonly XNamespace O = "urn:schemas-microsoft-com:office:office";
        private static readonly XNamespace X = "urn:schemas-microsoft-com:office:excel";
        private static readonly XNamespace Html = "http://www.w3.org/TR/REC-html40";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Excel constants and their SpreadsheetML names.
        private static readonly (int, string)[] HAligns = { (1, "Automatic"), (-4131, "Left"), (-4108, "Center"), (-4152, "Right"), (5, "Fill"), (-4130, "Justify"), (7, "CenterAcrossSelection"), (-4117, "Distributed") };
        private static readonly (int, string)[] VAligns = { (-4107, "Bottom"), (-4160, "Top"), (-4108, "Center"), (-4130, "Justify"), (-4117, "Distributed"), (-4107, "Automatic") };
        private static readonly (int, string)[] LineStyles = { (1, "Continuous"), (-4115, "Dash"), (-4118, "Dot"), (-4119, "Double"), (4, "DashDot"), (5, "DashDotDot"), (13, "SlantDashDot"), (Xl.LineNone, "None") };
        private static readonly (int, string)[] Weights = { (1, "0"), (2, "1"), (-4138, "2"), (4, "3") };
        private static readonly (int, string)[] Underlines = { (2, "Single"), (-4119, "Double"), (4, "SingleAccounting"), (5, "DoubleAccounting"), (Xl.UnderlineNone, "None") };
        private static readonly string[] Positions = { "Left", "Top", "Bottom", "Right" };

        // Excel writes some number formats by name.
        private static readonly Dictionary<string, string> NamedFormats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["General Number"] = "General", ["General Date"] = "m/d/yyyy h:mm", ["Long Date"] = "dddd, mmmm d, yyyy", ["Medium Date"] = "d-mmm-yy",
            ["Short Date"] = "m/d/yyyy", ["Long Time"] = "h:mm:ss AM/PM", ["Medium Time"] = "h:mm AM/PM", ["Short Time"] = "h:mm",
            ["Fixed"] = "0.00", ["Standard"] = "#,##0.00", ["Percent"] = "0.00%", ["Scientific"] = "0.00E+00",
        };

        private static int? Code((int, string)[] table, string name) =>
            name == null ? (int?)null : table.Where(t => string.Equals(t.Item2, name, StringComparison.OrdinalIgnoreCase)).Select(t => (int?)t.Item1).FirstOrDefault();

        private static string NameOf((int, string)[] table, int code) => table.Where(t => t.Item1 == code).Select(t => t.Item2).FirstOrDefault();

        private static bool? Bool(XElement e, string attribute)
        {
            var v = (string)e?.Attribute(Ss + attribute);
            return v == null ? (bool?)null : v.Trim() == "1" || v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static int? Int(XElement e, XName attribute) => int.TryParse((string)e.Attribute(attribute), NumberStyles.Integer, Inv, out var i) ? i : (int?)null;
        private static double? Dbl(XElement e, XName attribute) => double.TryParse((string)e.Attribute(attribute), NumberStyles.Float, Inv, out var d) ? d : (double?)null;
        private static string Num(double d) => d.ToString("R", Inv);

        // ---- reading ----------------------------------------------------------------------------------------------

        public static void Read(Workbook book, string path)
        {
            XDocument doc;
            using (var stream = File.OpenRead(path)) doc = XDocument.Load(stream);
            var root = doc.Root;
            if (root == null || root.Name != Ss + "Workbook") throw new InvalidDataException(path + " is not a SpreadsheetML 2003 workbook.");

            var properties = root.Element(O + "DocumentProperties");
            if (properties != null) book.DocumentProperties = new XElement(properties);

            var styles = ReadStyles(root.Element(Ss + "Styles"));
            if (styles.TryGetValue("Default", out var normal)) book.NormalFmt = normal;

            var pendingNames = new List<(Names names, Worksheet own, XElement range)>();
            foreach (var sheetEl in root.Elements(Ss + "Worksheet"))
            {
                var ws = book.AddSheet(book.SheetList.Count, (string)sheetEl.Attribute(Ss + "Name"));
                foreach (var nr in sheetEl.Element(Ss + "Names")?.Elements(Ss + "NamedRange") ?? Enumerable.Empty<XElement>())
                    pendingNames.Add((ws.Names, ws, nr));
                var table = sheetEl.Element(Ss + "Table");
                if (table != null) ReadTable(ws, table, styles);
                ReadOptions(ws, sheetEl.Element(X + "WorksheetOptions"));
                foreach (var rowBreak in sheetEl.Element(X + "PageBreaks")?.Element(X + "RowBreaks")?.Elements(X + "RowBreak") ?? Enumerable.Empty<XElement>())
                    if (int.TryParse((string)rowBreak.Element(X + "Row"), NumberStyles.Integer, Inv, out var zeroBased)) ws.HPageBreaks.Rows.Add(zeroBased + 1);
            }
            if (book.SheetList.Count == 0) throw new InvalidDataException(path + " has no worksheet.");
            foreach (var nr in root.Element(Ss + "Names")?.Elements(Ss + "NamedRange") ?? Enumerable.Empty<XElement>())
                pendingNames.Add((book.Names, null, nr));

            foreach (var (names, own, nr) in pendingNames)
            {
                var name = (string)nr.Attribute(Ss + "Name");
                var refersTo = (string)nr.Attribute(Ss + "RefersTo") ?? "";
                if (string.IsNullOrEmpty(name)) continue;
                Xl.SplitSheet(refersTo, out var sheetName, out var address);
                var ws = sheetName == null ? own : book.FindSheet(sheetName);
                if (ws != null && Xl.TryParseR1C1(address, out var r)) names.AddRange(name, ws, r);
                else names.Add(name, refersTo);
            }

            // The x:ExcelWorkbook settings are not read here, so the first visible sheet (or the
            // first sheet if all are hidden) becomes active, unlike Excel, which opens on the
            // sheet the file marks as active.
            book.Active = book.SheetList.FirstOrDefault(s => s.Visible == XlSheetVisibility.xlSheetVisible) ?? book.SheetList[0];
        }

        private static Dictionary<string, Fmt> ReadStyles(XElement stylesEl)
        {
            var elements = new Dictionary<string, XElement>();
            foreach (var s in stylesEl?.Elements(Ss + "Style") ?? Enumerable.Empty<XElement>())
            {
                var id = (string)s.Attribute(Ss + "ID");
                if (id != null) elements[id] = s;
            }
            var resolved = new Dictionary<string, Fmt>();
            Fmt Resolve(string id, int depth)
            {
                if (resolved.TryGetValue(id, out var done)) return done;
                var el = elements[id];
                var parent = (string)el.Attribute(Ss + "Parent");
                // Unset fields of a style come from the Normal ("Default") style when the cell is read, so only other parents are merged here.
                var f = parent != null && parent != "Default" && elements.ContainsKey(parent) && depth < 20 ? Resolve(parent, depth + 1).Clone() : new Fmt();
                ApplyStyle(el, f);
                return resolved[id] = f;
            }
            foreach (var id in elements.Keys) Resolve(id, 0);
            return resolved;
        }

        private static void ApplyStyle(XElement s, Fmt f)
        {
            var a = s.Element(Ss + "Alignment");
            if (a != null)
            {
                f.HAlign = Code(HAligns, (string)a.Attribute(Ss + "Horizontal")) ?? f.HAlign;
                f.VAlign = Code(VAligns, (string)a.Attribute(Ss + "Vertical")) ?? f.VAlign;
                f.Wrap = Bool(a, "WrapText") ?? f.Wrap;
                f.Shrink = Bool(a, "ShrinkToFit") ?? f.Shrink;
            }
            foreach (var b in s.Element(Ss + "Borders")?.Elements(Ss + "Border") ?? Enumerable.Empty<XElement>())
            {
                var i = Array.FindIndex(Positions, p => string.Equals(p, (string)b.Attribute(Ss + "Position"), StringComparison.OrdinalIgnoreCase));
                if (i < 0) continue;
                var weight = (string)b.Attribute(Ss + "Weight");
                f.Edges[i] = new Edge
                {
                    LineStyle = Code(LineStyles, (string)b.Attribute(Ss + "LineStyle")) ?? 1,
                    Weight = Code(Weights, weight) ?? (int)XlBorderWeight.xlThin,
                    Color = Xl.FromHex((string)b.Attribute(Ss + "Color")),
                };
            }
            var font = s.Element(Ss + "Font");
            if (font != null)
            {
                f.FontName = (string)font.Attribute(Ss + "FontName") ?? f.FontName;
                f.FontSize = Dbl(font, Ss + "Size") ?? f.FontSize;
                f.FontColor = Xl.FromHex((string)font.Attribute(Ss + "Color")) ?? f.FontColor;
                f.Bold = Bool(font, "Bold") ?? f.Bold;
                f.Italic = Bool(font, "Italic") ?? f.Italic;
                f.Underline = Code(Underlines, (string)font.Attribute(Ss + "Underline")) ?? f.Underline;
            }
            var interior = s.Element(Ss + "Interior");
            if (interior != null && !string.Equals((string)interior.Attribute(Ss + "Pattern"), "None", StringComparison.OrdinalIgnoreCase))
                f.Interior = Xl.FromHex((string)interior.Attribute(Ss + "Color")) ?? f.Interior;
            var format = (string)s.Element(Ss + "NumberFormat")?.Attribute(Ss + "Format");
            if (format != null) f.NumberFormat = NamedFormats.TryGetValue(format, out var known) ? known : format;
        }

        private static void ReadTable(Worksheet ws, XElement table, Dictionary<string, Fmt> styles)
        {
            var defaultHeight = Dbl(table, Ss + "DefaultRowHeight");
            if (defaultHeight.HasValue) ws.DefaultRowHeight = defaultHeight.Value;
            var defaultWidth = Dbl(table, Ss + "DefaultColumnWidth");
            if (defaultWidth.HasValue) ws.DefaultColWidth = Xl.ColumnChars(defaultWidth.Value);

            Fmt StyleOf(string id) => id != null && id != "Default" && styles.TryGetValue(id, out var f) ? f : null;

            var columnStyles = new Dictionary<int, Fmt>();
            var col = 0;
            foreach (var c in table.Elements(Ss + "Column"))
            {
                col = Int(c, Ss + "Index") ?? col + 1;
                var span = Int(c, Ss + "Span") ?? 0;
                var width = Bool(c, "Hidden") == true ? 0 : Dbl(c, Ss + "Width");
                var style = StyleOf((string)c.Attribute(Ss + "StyleID"));
                for (var k = 0; k <= span; k++)
                {
                    if (width.HasValue) ws.ColWidths[col + k] = Xl.ColumnChars(width.Value);
                    if (style != null) columnStyles[col + k] = style;
                }
                col += span;
            }

            var row = 0;
            foreach (var r in table.Elements(Ss + "Row"))
            {
                row = Int(r, Ss + "Index") ?? row + 1;
                var span = Int(r, Ss + "Span") ?? 0;
                var height = Bool(r, "Hidden") == true ? 0 : Dbl(r, Ss + "Height");
                if (height.HasValue)
                    for (var k = 0; k <= span; k++) ws.RowHeights[row + k] = height.Value;
                var rowStyle = StyleOf((string)r.Attribute(Ss + "StyleID"));
                var c = 0;
                foreach (var cellEl in r.Elements(Ss + "Cell"))
                {
                    c = Int(cellEl, Ss + "Index") ?? c + 1;
                    var styleId = (string)cellEl.Attribute(Ss + "StyleID");
                    var style = styleId != null ? StyleOf(styleId) : rowStyle ?? (columnStyles.TryGetValue(c, out var cs) ? cs : null);
                    // Only the Data element is read here, and an ss:Formula attribute on the cell
                    // is ignored, so the cell keeps its stored value and has no formula, unlike
                    // Excel, which loads the formula as well.
                    var value = ReadData(cellEl.Element(Ss + "Data"));
                    var comment = cellEl.Element(Ss + "Comment");
                    if (style != null || value != null || comment != null)
                    {
                        var cell = ws.GetOrCreate(row, c);
                        if (style != null) cell.Fmt = style.Clone();
                        cell.Value = value;
                        if (comment != null) cell.Comment = new Comment(comment.Element(Ss + "Data")?.Value ?? comment.Value);
                    }
                    int across = Int(cellEl, Ss + "MergeAcross") ?? 0, down = Int(cellEl, Ss + "MergeDown") ?? 0;
                    if (across > 0 || down > 0) ws.Merges.Add(new Rect(row, c, row + down, c + across));
                    c += across;
                }
                row += span;
            }

            // The hidden cells of a merged area are not written; they take the format of its top-left cell.
            foreach (var m in ws.Merges)
            {
                var top = ws.GetCell(m.R1, m.C1);
                if (top == null) continue;
                for (var i = m.R1; i <= m.R2; i++)
                    for (var j = m.C1; j <= m.C2; j++)
                        if (ws.GetCell(i, j) == null) ws.GetOrCreate(i, j).Fmt = top.Fmt.Clone();
            }
        }

        private static object ReadData(XElement data)
        {
            if (data == null) return null;
            var text = data.Value;
            switch ((string)data.Attribute(Ss + "Type"))
            {
                case "Number":
                    return double.Parse(text.Trim(), NumberStyles.Float, Inv);
                case "DateTime":
                    var d = DateTime.Parse(text.Trim(), Inv, DateTimeStyles.None);
                    // A time without a date (Excel writes day 0 as 1899-12-31) reads back as a fraction of a day, as Excel returns it.
                    return d.Date <= new DateTime(1899, 12, 31) ? (object)d.TimeOfDay.TotalDays : d;
                case "Boolean":
                    return text.Trim() == "1" || text.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                case "Error":
                    // In this stub an error value such as #DIV/0! reads back as null, unlike
                    // Excel, where the Value of an error cell is an Int32 error code.
                    return null;
                default:
                    return text.Length == 0 ? null : text;
            }
        }

        private static void ReadOptions(Worksheet ws, XElement options)
        {
            if (options == null) return;
            var visible = (string)options.Element(X + "Visible");
            if (visible == "SheetHidden") ws.Visible = XlSheetVisibility.xlSheetHidden;
            else if (visible == "SheetVeryHidden") ws.Visible = XlSheetVisibility.xlSheetVeryHidden;
            if (options.Element(X + "FitToPage") != null) ws.PageSetup.Zoom = false;
            var print = options.Element(X + "Print");
            if (print == null) return;
            object Fit(string element)
            {
                var v = (int?)print.Element(X + element);
                return v == 0 ? (object)false : v;
            }
            ws.PageSetup.FitToPagesWide = Fit("FitWidth") ?? 1;
            ws.PageSetup.FitToPagesTall = Fit("FitHeight") ?? 1;
            var scale = (int?)print.Element(X + "Scale");
            if (scale.HasValue && options.Element(X + "FitToPage") == null) ws.PageSetup.Zoom = scale.Value;
        }

        // ---- writing ----------------------------------------------------------------------------------------------

        public static void Write(Workbook book, string path)
        {
            var styleIds = new Dictionary<string, string>();
            var styleElements = new List<XElement>();
            string StyleId(Fmt f)
            {
                var key = f.Key();
                if (key.Length == 0) return null;
                if (!styleIds.TryGetValue(key, out var id))
                {
                    styleIds[key] = id = "s" + (21 + styleIds.Count);
                    styleElements.Add(StyleElement(id, null, f));
                }
                return id;
            }

            var sheets = book.SheetList.Select(ws => SheetElement(ws, StyleId)).ToList();
            var root = new XElement(Ss + "Workbook",
                new XAttribute(XNamespace.Xmlns + "ss", Ss.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "o", O.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "html", Html.NamespaceName),
                new XAttribute("xmlns", Ss.NamespaceName),
                book.DocumentProperties == null ? null : new XElement(book.DocumentProperties),
                new XElement(Ss + "Styles", StyleElement("Default", "Normal", book.NormalFmt), styleElements),
                NamesElement(book.Names),
                sheets);
            var doc = new XDocument(new XProcessingInstruction("mso-application", "progid=\"Excel.Sheet\""), root);
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(path, settings)) doc.Save(writer);
        }

        private static XElement StyleElement(string id, string name, Fmt f)
        {
            var style = new XElement(Ss + "Style", new XAttribute(Ss + "ID", id), name == null ? null : new XAttribute(Ss + "Name", name));
            if (f.HAlign.HasValue || f.VAlign.HasValue || f.Wrap.HasValue || f.Shrink.HasValue)
                style.Add(new XElement(Ss + "Alignment",
                    f.HAlign.HasValue ? new XAttribute(Ss + "Horizontal", NameOf(HAligns, f.HAlign.Value) ?? "Automatic") : null,
                    f.VAlign.HasValue ? new XAttribute(Ss + "Vertical", NameOf(VAligns, f.VAlign.Value) ?? "Bottom") : null,
                    f.Wrap.HasValue ? new XAttribute(Ss + "WrapText", f.Wrap.Value ? "1" : "0") : null,
                    f.Shrink.HasValue ? new XAttribute(Ss + "ShrinkToFit", f.Shrink.Value ? "1" : "0") : null));
            var borders = Enumerable.Range(0, 4).Where(i => f.Edges[i] != null && f.Edges[i].HasLine).Select(i => new XElement(Ss + "Border",
                new XAttribute(Ss + "Position", Positions[i]),
                new XAttribute(Ss + "LineStyle", NameOf(LineStyles, f.Edges[i].LineStyle) ?? "Continuous"),
                new XAttribute(Ss + "Weight", NameOf(Weights, f.Edges[i].Weight) ?? "1"),
                f.Edges[i].Color.HasValue ? new XAttribute(Ss + "Color", Xl.ToHex(f.Edges[i].Color.Value)) : null)).ToList();
            if (borders.Count > 0) style.Add(new XElement(Ss + "Borders", borders));
            if (f.FontName != null || f.FontSize.HasValue || f.FontColor.HasValue || f.Bold.HasValue || f.Italic.HasValue || f.Underline.HasValue)
                style.Add(new XElement(Ss + "Font",
                    f.FontName == null ? null : new XAttribute(Ss + "FontName", f.FontName),
                    f.FontSize.HasValue ? new XAttribute(Ss + "Size", Num(f.FontSize.Value)) : null,
                    f.FontColor.HasValue ? new XAttribute(Ss + "Color", Xl.ToHex(f.FontColor.Value)) : null,
                    f.Bold.HasValue ? new XAttribute(Ss + "Bold", f.Bold.Value ? "1" : "0") : null,
                    f.Italic.HasValue ? new XAttribute(Ss + "Italic", f.Italic.Value ? "1" : "0") : null,
                    f.Underline.HasValue ? new XAttribute(Ss + "Underline", NameOf(Underlines, f.Underline.Value) ?? "Single") : null));
            if (f.Interior.HasValue)
                style.Add(new XElement(Ss + "Interior", new XAttribute(Ss + "Color", Xl.ToHex(f.Interior.Value)), new XAttribute(Ss + "Pattern", "Solid")));
            if (f.NumberFormat != null)
                style.Add(new XElement(Ss + "NumberFormat", new XAttribute(Ss + "Format", f.NumberFormat)));
            return style;
        }

        private static XElement NamesElement(Names names) =>
            names.Count == 0
                ? null
                : new XElement(Ss + "Names", names.List.Select(n => new XElement(Ss + "NamedRange",
                    new XAttribute(Ss + "Name", n.Name), new XAttribute(Ss + "RefersTo", n.RefersToR1C1))));

        private static XElement SheetElement(Worksheet ws, Func<Fmt, string> styleId)
        {
            var table = new XElement(Ss + "Table",
                ws.DefaultColWidth != Xl.DefaultColumnWidth ? new XAttribute(Ss + "DefaultColumnWidth", Num(Math.Round(Xl.ColumnPoints(ws.DefaultColWidth), 4))) : null,
                ws.DefaultRowHeight != Xl.DefaultRowHeight ? new XAttribute(Ss + "DefaultRowHeight", Num(ws.DefaultRowHeight)) : null);
            foreach (var kv in ws.ColWidths.OrderBy(kv => kv.Key))
                table.Add(new XElement(Ss + "Column", new XAttribute(Ss + "Index", kv.Key), new XAttribute(Ss + "AutoFitWidth", "0"),
                    new XAttribute(Ss + "Width", Num(Math.Round(Xl.ColumnPoints(kv.Value), 4)))));

            // Cells hidden by a merged area are left out; its top-left cell carries MergeAcross / MergeDown.
            var merges = ws.Merges.GroupBy(m => (m.R1, m.C1)).ToDictionary(g => g.Key, g => g.First());
            var positions = ws.CellMap.Where(kv => kv.Value.IsUsed && !ws.IsCovered(kv.Key.Item1, kv.Key.Item2)).Select(kv => kv.Key).Union(merges.Keys).ToList();
            var rows = positions.Select(p => p.Item1).Union(ws.RowHeights.Keys).Distinct().OrderBy(r => r);
            var byRow = positions.GroupBy(p => p.Item1).ToDictionary(g => g.Key, g => g.Select(p => p.Item2).OrderBy(c => c).ToList());
            foreach (var row in rows)
            {
                var rowEl = new XElement(Ss + "Row", new XAttribute(Ss + "Index", row));
                if (ws.RowHeights.TryGetValue(row, out var height))
                    rowEl.Add(new XAttribute(Ss + "AutoFitHeight", "0"), new XAttribute(Ss + "Height", Num(height)));
                foreach (var col in byRow.TryGetValue(row, out var cols) ? cols : new List<int>())
                {
                    var cell = ws.GetCell(row, col);
                    var cellEl = new XElement(Ss + "Cell", new XAttribute(Ss + "Index", col));
                    var id = cell == null ? null : styleId(cell.Fmt);
                    if (id != null) cellEl.Add(new XAttribute(Ss + "StyleID", id));
                    if (merges.TryGetValue((row, col), out var m))
                    {
                        if (m.Cols > 1) cellEl.Add(new XAttribute(Ss + "MergeAcross", m.Cols - 1));
                        if (m.Rows > 1) cellEl.Add(new XAttribute(Ss + "MergeDown", m.Rows - 1));
                    }
                    var data = DataElement(cell?.Value);
                    if (data != null) cellEl.Add(data);
                    if (cell?.Comment != null)
                        cellEl.Add(new XElement(Ss + "Comment", new XElement(Ss + "Data", new XAttribute("xmlns", Html.NamespaceName), cell.Comment.Text())));
                    if (cellEl.Attributes().Count() > 1 || cellEl.HasElements) rowEl.Add(cellEl);
                }
                table.Add(rowEl);
            }

            var sheet = new XElement(Ss + "Worksheet", new XAttribute(Ss + "Name", ws.Name), NamesElement(ws.Names), table);

            var options = new XElement(X + "WorksheetOptions");
            var setup = ws.PageSetup;
            var fitToPage = setup.Zoom is bool zoomOn && !zoomOn;
            if (fitToPage) options.Add(new XElement(X + "FitToPage"));
            var print = new XElement(X + "Print");
            object fitWide = setup.FitToPagesWide, fitTall = setup.FitToPagesTall, zoom = setup.Zoom;
            if (!Equals(fitWide, 1)) print.Add(new XElement(X + "FitWidth", fitWide is bool ? 0 : Convert.ToInt32(fitWide, Inv)));
            if (!Equals(fitTall, 1)) print.Add(new XElement(X + "FitHeight", fitTall is bool ? 0 : Convert.ToInt32(fitTall, Inv)));
            if (!fitToPage && !(zoom is bool) && zoom != null && Convert.ToInt32(zoom, Inv) != 100) print.Add(new XElement(X + "Scale", Convert.ToInt32(zoom, Inv)));
            if (print.HasElements) options.Add(print);
            if (ws.Visible == XlSheetVisibility.xlSheetHidden) options.Add(new XElement(X + "Visible", "SheetHidden"));
            if (ws.Visible == XlSheetVisibility.xlSheetVeryHidden) options.Add(new XElement(X + "Visible", "SheetVeryHidden"));
            if (options.HasElements) sheet.Add(options);

            if (ws.HPageBreaks.Count > 0)
                sheet.Add(new XElement(X + "PageBreaks", new XElement(X + "RowBreaks",
                    ws.HPageBreaks.Rows.Select(r => new XElement(X + "RowBreak", new XElement(X + "Row", r - 1))))));
            return sheet;
        }

        private static XElement DataElement(object value)
        {
            string type, text;
            switch (value)
            {
                case string s: type = "String"; text = s; break;
                case double d when !double.IsNaN(d) && !double.IsInfinity(d): type = "Number"; text = Num(d); break;
                case DateTime dt: type = "DateTime"; text = dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", Inv); break;
                case bool b: type = "Boolean"; text = b ? "1" : "0"; break;
                default: return null;
            }
            return new XElement(Ss + "Data", new XAttribute(Ss + "Type", type), text);
        }
    }
}
