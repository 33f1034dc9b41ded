using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Where the program keeps its files: settings and the user's templates in the roaming
    /// application-data folder, the saved calendars in the local one, and the built-in templates in
    /// the "templates" folder beside the program.
    /// </summary>
    public static class FileUtils
    {
        public static string RoamingDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrintableCal");

        public static string LocalDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrintableCal");

        public static string CalendarsDataFile => Path.Combine(LocalDataPath, "Calendars.dat");

        public static string TemplatePathDefault =>
            Path.Combine(Path.GetDirectoryName(new Uri(typeof(FileUtils).Assembly.CodeBase).LocalPath), "templates");

        /// <summary>Created when first asked for, as the template lists watch it.</summary>
        public static string TemplatePathUserDefined => Directory.CreateDirectory(Path.Combine(RoamingDataPath, "Templates")).FullName;

        /// <summary>Waits until the file can be opened alone; false when it is still in use after the wait.</summary>
        public static bool WaitForFileToUnlock(FileInfo file, int milliseconds)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (file.Open(FileMode.Open, FileAccess.Read, FileShare.None)) return true;
                }
                catch (IOException)
                {
                    if (waited.ElapsedMilliseconds >= milliseconds) return false;
                    Thread.Sleep(100);
                }
            }
        }
    }
}
