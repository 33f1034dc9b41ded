// Stand-in for the Word object model (Microsoft.Office.Interop.Word): the application with its
// version and its active document, which it starts with, blank, as Word does; the documents, where a
// document added becomes the active one; a document's text, tables, inline shapes and page size
// (Letter at first); and the selection in the active document, an insertion point where text is typed and where what
// the Excel stand-in copied (OfficeClipboard) is pasted in the format asked for:
//   wdPasteOLEObject          an inline shape holding an embedded Excel worksheet object;
//   wdPasteEnhancedMetafile   an inline shape holding a picture, the size of the cells;
//   wdPasteRTF, wdPasteHTML   a table of the cells' values as text.
// Nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.Word
{
    public enum WdPasteDataType { wdPasteOLEObject = 0, wdPasteRTF = 1, wdPasteEnhancedMetafile = 9, wdPasteHTML = 10 }

    public enum WdBreakType { wdPageBreak = 7 }

    public enum WdInlineShapeType { wdInlineShapeEmbeddedOLEObject = 1, wdInlineShapePicture = 3 }

    public class Application
    {
        public Application()
        {
            Documents = new Documents(this);
            Documents.Add();
        }

        public string Version => "16.0";
        public Documents Documents { get; }
        public Document ActiveDocument { get; private set; }
        public Selection Selection { get; private set; }
        public Window ActiveWindow { get; } = new Window();

        internal void Activate(Document document)
        {
            ActiveDocument = document;
            Selection = new Selection(document);
        }
    }

    public class Documents
    {
        private readonly Application _application;
        private readonly List<Document> _documents = new List<Document>();

        internal Documents(Application application)
        {
            _application = application;
        }

        public int Count => _documents.Count;

        /// <summary>A new blank document, which becomes the active one.</summary>
        public Document Add()
        {
            var document = new Document();
            _documents.Add(document);
            _application.Activate(document);
            return document;
        }
    }

    public class Window
    {
        // The stand-in has no window: 0, no window handle.
        public int Hwnd => 0;
    }

    /// <summary>A document: a run of parts, each typed text, a table, an inline shape or a page break.</summary>
    public class Document
    {
        internal readonly List<object> Parts = new List<object>();

        public Range Content => new Range(this);
        public PageSetup PageSetup { get; } = new PageSetup();
        public Tables Tables => new Tables(Parts.OfType<Table>().ToList());
        public InlineShapes InlineShapes => new InlineShapes(Parts.OfType<InlineShape>().ToList());
    }

    /// <summary>The page's size in points.</summary>
    public class PageSetup
    {
        public float PageWidth { get; set; } = 612;
        public float PageHeight { get; set; } = 792;
    }

    public class Range
    {
        private readonly Document _document;

        internal Range(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// The text, as Word gives it: each table cell's text followed by "\r\a" and each row by
        /// "\r\a", a page break as "\f". An inline shape adds no text here.
        /// </summary>
        public string Text
        {
            get
            {
                var text = new StringBuilder();
                foreach (object part in _document.Parts)
                {
                    if (part is string typed) text.Append(typed);
                    else if (part is WdBreakType) text.Append('\f');
                    else if (part is Table table)
                        foreach (string[] row in table.Cells)
                            text.Append(string.Concat(row.Select(cell => cell + "\r\a"))).Append("\r\a");
                }
                return text.ToString();
            }
        }
    }

    /// <summary>The insertion point: what is typed or pasted goes in there, and the point moves after it.</summary>
    public class Selection
    {
        private readonly Document _document;
        private int _at;

        internal Selection(Document document)
        {
            _document = document;
        }

        public void TypeText(string Text) => Insert(Text);

        public void InsertBreak(object Type = null) => Insert((WdBreakType)Type);

        public void PasteSpecial(object DataType = null)
        {
            Excel.Range cells = Excel.OfficeClipboard.Range ?? throw new InvalidOperationException("The clipboard is empty.");
            switch ((WdPasteDataType)DataType)
            {
                case WdPasteDataType.wdPasteOLEObject:
                    Insert(new InlineShape(WdInlineShapeType.wdInlineShapeEmbeddedOLEObject, cells) { OLEFormat = new OLEFormat(cells.Worksheet.Parent) });
                    break;
                case WdPasteDataType.wdPasteEnhancedMetafile:
                    Insert(new InlineShape(WdInlineShapeType.wdInlineShapePicture, cells));
                    break;
                case WdPasteDataType.wdPasteRTF:
                case WdPasteDataType.wdPasteHTML:
                    Insert(new Table(cells));
                    break;
            }
        }

        private void Insert(object part)
        {
            _document.Parts.Insert(_at++, part);
        }
    }

    /// <summary>A table of the pasted cells' values as text, row by row.</summary>
    public class Table
    {
        internal Table(Excel.Range cells)
        {
            Cells = Enumerable.Range(1, cells.Rows.Count)
                .Select(row => Enumerable.Range(1, cells.Columns.Count)
                    .Select(column => (string)Convert.ToString(cells.Cells[row, column].Value, CultureInfo.CurrentCulture) ?? "").ToArray())
                .ToList();
        }

        internal List<string[]> Cells { get; }
    }

    public class InlineShape
    {
        internal InlineShape(WdInlineShapeType type, Excel.Range cells)
        {
            Type = type;
            Width = (float)cells.Width;
            Height = (float)cells.Height;
        }

        public WdInlineShapeType Type { get; }
        public float Width { get; }
        public float Height { get; }
        public OLEFormat OLEFormat { get; internal set; }
    }

    /// <summary>An embedded Excel worksheet object: its workbook.</summary>
    public class OLEFormat
    {
        internal OLEFormat(object workbook)
        {
            Object = workbook;
        }

        public string ProgID => "Excel.Sheet.12";
        public object Object { get; }
    }

    public class Tables
    {
        private readonly List<Table> _tables;

        internal Tables(List<Table> tables)
        {
            _tables = tables;
        }

        public int Count => _tables.Count;
    }

    public class InlineShapes
    {
        private readonly List<InlineShape> _shapes;

        internal InlineShapes(List<InlineShape> shapes)
        {
            _shapes = shapes;
        }

        public int Count => _shapes.Count;
        public InlineShape this[int Index] => _shapes[Index - 1];
    }
}
