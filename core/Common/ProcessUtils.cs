using System.Diagnostics;

namespace Pribedex.PrintableCal.Common
{
    public static class ProcessUtils
    {
        /// <summary>Opens the page in the user's web browser.</summary>
        public static void OpenWebPage(string url)
        {
            Process.Start(url);
        }
    }
}
