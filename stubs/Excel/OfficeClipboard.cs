// Stand-in for the Windows clipboard between the Office applications of one process: Range.Copy
// without a destination puts the range here, and the Word and PowerPoint stand-ins paste it from here.
namespace Microsoft.Office.Interop.Excel
{
    public static class OfficeClipboard
    {
        /// <summary>The range copied last; null until one is.</summary>
        public static Range Range { get; internal set; }
    }
}
