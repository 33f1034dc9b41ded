// Stand-in for Office's document properties (Microsoft.Office.Core.DocumentProperties), as
// Workbook.BuiltinDocumentProperties gives them: the built-in properties that a SpreadsheetML file
// keeps in its DocumentProperties element, where "Comments" is written as Description.
using System.Xml.Linq;
using Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Core
{
    public class DocumentProperties
    {
        private readonly Workbook _book;

        internal DocumentProperties(Workbook book) { _book = book; }

        public DocumentProperty this[object Index] => new DocumentProperty(_book, (string)Index == "Comments" ? "Description" : (string)Index);
    }

    public class DocumentProperty
    {
        private static readonly XNamespace O = "urn:schemas-microsoft-com:office:office";
        private readonly Workbook _book;
        private readonly string _element;

        internal DocumentProperty(Workbook book, string element)
        {
            _book = book;
            _element = element;
        }

        public dynamic Value
        {
            get => _book.DocumentProperties?.Element(O + _element)?.Value;
            set
            {
                if (_book.DocumentProperties == null) _book.DocumentProperties = new XElement(O + "DocumentProperties");
                _book.DocumentProperties.SetElementValue(O + _element, (string)value);
            }
        }
    }
}
