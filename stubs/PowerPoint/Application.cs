// Stand-in for the PowerPoint object model (Microsoft.Office.Interop.PowerPoint, with the
// Microsoft.Office.Core shape enums): the application with its version and its active presentation,
// which it starts with, of one blank slide; the presentations, where one added, with no slides,
// becomes the active one in a window of its own; a presentation's slide size (16:9 at first), its
// slides and their shapes; the active window, whose view shows a slide and whose selection is the
// text range last selected. A slide's shapes take what the Excel stand-in copied (OfficeClipboard)
// in the format asked for:
//   ppPasteOLEObject          an embedded Excel worksheet object;
//   ppPasteEnhancedMetafile   a picture, the size of the cells;
//   ppPasteRTF                a text box of the cells' values as text, a tab between cells, a line a row;
//   ppPasteHTML               a table of the cells' values as text.
// Nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Core
{
    public enum MsoShapeType { msoEmbeddedOLEObject = 7, msoPicture = 13, msoTextBox = 17, msoTable = 19 }

    public enum MsoTextOrientation { msoTextOrientationHorizontal = 1 }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpPasteDataType { ppPasteEnhancedMetafile = 2, ppPasteHTML = 8, ppPasteRTF = 9, ppPasteOLEObject = 10 }

    public enum PpSlideLayout { ppLayoutBlank = 12 }

    public class Application
    {
        public Application()
        {
            Presentations = new Presentations(this);
            Presentations.Add().Slides.Add(1, PpSlideLayout.ppLayoutBlank);
            ActiveWindow.View.GotoSlide(1);
        }

        public string Version => "16.0";
        public Presentations Presentations { get; }
        public Presentation ActivePresentation { get; internal set; }
        public DocumentWindow ActiveWindow { get; internal set; }

        // The stand-in has no window: 0, no window handle.
        public int HWND => 0;
    }

    public class DocumentWindow
    {
        public View View { get; } = new View();
        public Selection Selection { get; } = new Selection();
    }

    public class View
    {
        internal Slides Slides;

        /// <summary>The slide shown.</summary>
        public dynamic Slide { get; private set; }

        /// <summary>Shows the slide of the index.</summary>
        public void GotoSlide(int Index) => Slide = Slides[Index];
    }

    public class Selection
    {
        /// <summary>The text range selected (TextRange.Select).</summary>
        public TextRange TextRange { get; internal set; }
    }

    public class Presentations
    {
        private readonly Application _application;
        private readonly List<Presentation> _presentations = new List<Presentation>();

        internal Presentations(Application application)
        {
            _application = application;
        }

        public int Count => _presentations.Count;

        /// <summary>A new presentation with no slides, which becomes the active one in a new window.</summary>
        public Presentation Add()
        {
            var window = new DocumentWindow();
            var presentation = new Presentation(window);
            _presentations.Add(presentation);
            _application.ActiveWindow = window;
            _application.ActivePresentation = presentation;
            return presentation;
        }
    }

    public class Presentation
    {
        internal Presentation(DocumentWindow window)
        {
            Slides = window.View.Slides = new Slides(window);
        }

        public Slides Slides { get; }
        public PageSetup PageSetup { get; } = new PageSetup();
    }

    /// <summary>The slides' size in points.</summary>
    public class PageSetup
    {
        public float SlideWidth { get; set; } = 960;
        public float SlideHeight { get; set; } = 540;
    }

    public class Slides
    {
        private readonly DocumentWindow _window;
        private readonly List<Slide> _slides = new List<Slide>();

        internal Slides(DocumentWindow window)
        {
            _window = window;
        }

        public int Count => _slides.Count;
        public Slide this[int Index] => _slides[Index - 1];

        /// <summary>A new slide at the index; every layout gives a blank slide here.</summary>
        public Slide Add(int Index, PpSlideLayout Layout)
        {
            var slide = new Slide(this, _window);
            _slides.Insert(Index - 1, slide);
            return slide;
        }

        internal int IndexOf(Slide slide) => _slides.IndexOf(slide) + 1;
    }

    public class Slide
    {
        private readonly Slides _slides;

        internal Slide(Slides slides, DocumentWindow window)
        {
            _slides = slides;
            Shapes = new Shapes(window);
        }

        public int SlideIndex => _slides.IndexOf(this);
        public Shapes Shapes { get; }
    }

    public class Shapes
    {
        private readonly DocumentWindow _window;
        private readonly List<Shape> _shapes = new List<Shape>();

        internal Shapes(DocumentWindow window)
        {
            _window = window;
        }

        public int Count => _shapes.Count;
        public Shape this[int Index] => _shapes[Index - 1];

        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            var shape = new Shape(MsoShapeType.msoTextBox, Width, Height, _window);
            _shapes.Add(shape);
            return shape;
        }

        public void PasteSpecial(PpPasteDataType DataType)
        {
            Excel.Range cells = Excel.OfficeClipboard.Range ?? throw new InvalidOperationException("The clipboard is empty.");
            List<string[]> rows = Enumerable.Range(1, cells.Rows.Count)
                .Select(row => Enumerable.Range(1, cells.Columns.Count)
                    .Select(column => (string)Convert.ToString(cells.Cells[row, column].Value, CultureInfo.CurrentCulture) ?? "").ToArray())
                .ToList();
            float width = (float)cells.Width, height = (float)cells.Height;
            switch (DataType)
            {
                case PpPasteDataType.ppPasteOLEObject:
                    _shapes.Add(new Shape(MsoShapeType.msoEmbeddedOLEObject, width, height, _window) { OLEFormat = new OLEFormat(cells.Worksheet.Parent) });
                    break;
                case PpPasteDataType.ppPasteEnhancedMetafile:
                    _shapes.Add(new Shape(MsoShapeType.msoPicture, width, height, _window));
                    break;
                case PpPasteDataType.ppPasteRTF:
                    var textBox = new Shape(MsoShapeType.msoTextBox, width, height, _window);
                    textBox.TextFrame.Text = string.Join("\r", rows.Select(row => string.Join("\t", row)));
                    _shapes.Add(textBox);
                    break;
                case PpPasteDataType.ppPasteHTML:
                    _shapes.Add(new Shape(MsoShapeType.msoTable, width, height, _window) { Table = new Table(rows, _window) });
                    break;
            }
        }
    }

    public class Shape
    {
        internal Shape(MsoShapeType type, float width, float height, DocumentWindow window)
        {
            Type = type;
            Width = width;
            Height = height;
            TextFrame = new TextFrame(window);
        }

        public MsoShapeType Type { get; }
        public float Width { get; }
        public float Height { get; }
        public TextFrame TextFrame { get; }
        public Table Table { get; internal set; }
        public OLEFormat OLEFormat { get; internal set; }
    }

    public class TextFrame
    {
        private readonly DocumentWindow _window;
        internal string Text = "";

        internal TextFrame(DocumentWindow window)
        {
            _window = window;
        }

        /// <summary>All of the text.</summary>
        public TextRange TextRange => new TextRange(this, _window, 0, Text.Length);
    }

    /// <summary>A run of a text frame's text.</summary>
    public class TextRange
    {
        private readonly TextFrame _frame;
        private readonly DocumentWindow _window;
        private readonly int _start;
        private int _length;

        internal TextRange(TextFrame frame, DocumentWindow window, int start, int length)
        {
            _frame = frame;
            _window = window;
            _start = start;
            _length = length;
        }

        /// <summary>The run's text; setting it replaces the run.</summary>
        public string Text
        {
            get => _frame.Text.Substring(_start, _length);
            set
            {
                _frame.Text = _frame.Text.Remove(_start, _length).Insert(_start, value);
                _length = value.Length;
            }
        }

        public void Select() => _window.Selection.TextRange = this;
    }

    /// <summary>A table; each cell holds a shape with its text.</summary>
    public class Table
    {
        private readonly Cell[][] _cells;

        internal Table(List<string[]> rows, DocumentWindow window)
        {
            _cells = rows.Select(row => row.Select(text => new Cell(text, window)).ToArray()).ToArray();
        }

        public Cell Cell(int Row, int Column) => _cells[Row - 1][Column - 1];
    }

    public class Cell
    {
        internal Cell(string text, DocumentWindow window)
        {
            Shape = new Shape(MsoShapeType.msoTextBox, 0, 0, window);
            Shape.TextFrame.Text = text;
        }

        public Shape Shape { get; }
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
}
