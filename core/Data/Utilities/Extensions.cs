/*
 * Adds the write half of settings persistence, using the path and serializer that DataUtils holds.
 */
using System.IO;

namespace Pribedex.PrintableCal.Data.Utilities
{
    public static class Extensions
    {
        /// <summary>Writes the settings to the settings file, which DataUtils.LoadProgramSettings reads.</summary>
        public static void Save(this ProgramSettings settings)
        {
            // Creates the roaming folder if needed, because the first save can come before that
            // folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(DataUtils.SettingsFile));
            // Passing false overwrites the file instead of appending to it.
            using (var writer = new StreamWriter(DataUtils.SettingsFile, false))
            {
                DataUtils.SettingsSerializer.Serialize(writer, settings);
            }
        }
    }
}
