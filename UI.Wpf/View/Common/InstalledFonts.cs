/*
 * Holds the System.Drawing families of the fonts installed on the system, copied from one shared
 * collection when constructed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

namespace UI.Wpf.View.Common
{
    public class InstalledFonts : List<FontFamily>
    {
        public InstalledFonts()
        {
            AddRange(_fonts.Families);
        }

        private static InstalledFontCollection _fonts = new InstalledFontCollection();
    }
}
