// Stand-in for the Windows clipboard between the Office applications of one process: Range.Copy
// without a destination puts the range here, and the Word and PowerPoint stand-ins paste it from here;
// Range.CopyPicture puts a picture of it here, which Worksheet.Paste pastes.
namespace Microsoft.Office.Interop.Excel
{
    public static class OfficeClipboard
    {
        /// <summary>The range copied last; null until one is.</summary>
        public static Range Range { get; internal set; }

        /// <summary>Whether a picture of the range was copied (Range.CopyPicture).</summary>
        public static bool IsPicture { get; internal set; }
    }
}
