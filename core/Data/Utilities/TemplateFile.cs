using System;
using System.IO;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

namespace Pribedex.PrintableCal.Data.Utilities
{
    /// <summary>
    /// A template file: a SpreadsheetML workbook whose document properties give its title, its
    /// style (the subject) and its description. A thumbnail picture, when it has one, is kept
    /// base64-encoded in its custom document property "Thumbnail".
    /// </summary>
    public class TemplateFile
    {
        private static readonly XNamespace Office = "urn:schemas-microsoft-com:office:office";
        private static readonly XNamespace Spreadsheet = "urn:schemas-microsoft-com:office:spreadsheet";
        private readonly string _thumbnail = "";

        public TemplateFile(string path)
        {
            Filename = path;
            XElement workbook;
            try
            {
                workbook = XDocument.Load(path).Root;
            }
            catch (XmlException)
            {
                return;
            }

            if (workbook.Name != Spreadsheet + "Workbook") return;
            XElement properties = workbook.Element(Office + "DocumentProperties");
            Title = (string)properties?.Element(Office + "Title") ?? "";
            Type = (string)properties?.Element(Office + "Subject") ?? "";
            Description = (string)properties?.Element(Office + "Description") ?? "";
            _thumbnail = (string)workbook.Element(Office + "CustomDocumentProperties")?.Element(Office + "Thumbnail") ?? "";
            IsValid = Title != "" && Type != "";
        }

        public string Filename { get; set; }
        public string Title { get; } = "";
        /// <summary>The template style that fills it.</summary>
        public string Type { get; } = "";
        public string Description { get; } = "";

        /// <summary>Whether the file is a template: a SpreadsheetML workbook with a title and a style.</summary>
        public bool IsValid { get; }

        /// <summary>Decoded on each read; null when the file has none.</summary>
        public BitmapImage Thumbnail
        {
            get
            {
                if (_thumbnail == "") return null;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(Convert.FromBase64String(_thumbnail));
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        public void Delete()
        {
            File.Delete(Filename);
        }

        /// <summary>Asks where to save a copy of the file, and copies it there.</summary>
        public void Export()
        {
            using (var dialog = new SaveFileDialog { Title = "Export Template", FileName = Path.GetFileName(Filename), Filter = "Template files (*.xltp)|*.xltp" })
            {
                if (dialog.ShowDialog() == DialogResult.OK) File.Copy(Filename, dialog.FileName, true);
            }
        }
    }
}
