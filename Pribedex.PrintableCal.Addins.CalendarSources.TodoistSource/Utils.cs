using Todoist.Net.Models;
using System.Collections.Generic;
using System.Drawing;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    public static class Utils
    {
        /// <summary>
        /// Keys 30 through 49; both tables share these keys, so any key found here is also found in
        /// _foregroundColors.
        /// </summary>
        private static readonly Dictionary<int, Color> _backgroundColors = new Dictionary<int, Color>
        {
            {30, ColorTranslator.FromHtml("#b8256f")},
            {31, ColorTranslator.FromHtml("#db4035")},
            {32, ColorTranslator.FromHtml("#ff9933")},
            {33, ColorTranslator.FromHtml("#fad000")},
            {34, ColorTranslator.FromHtml("#afb83b")},
            {35, ColorTranslator.FromHtml("#7ecc49")},
            {36, ColorTranslator.FromHtml("#299438")},
            {37, ColorTranslator.FromHtml("#6accbc")},
            {38, ColorTranslator.FromHtml("#158fad")},
            {39, ColorTranslator.FromHtml("#14aaf5")},
            {40, ColorTranslator.FromHtml("#96c3eb")},
            {41, ColorTranslator.FromHtml("#4073ff")},
            {42, ColorTranslator.FromHtml("#884dff")},
            {43, ColorTranslator.FromHtml("#af38eb")},
            {44, ColorTranslator.FromHtml("#eb96eb")},
            {45, ColorTranslator.FromHtml("#e05194")},
            {46, ColorTranslator.FromHtml("#ff8d85")},
            {47, ColorTranslator.FromHtml("#808080")},
            {48, ColorTranslator.FromHtml("#b8b8b8")},
            {49, ColorTranslator.FromHtml("#ccac93")}
        };

        /// <summary>
        /// Pairs each background key with black or white text.
        /// </summary>
        private static readonly Dictionary<int, Color> _foregroundColors = new Dictionary<int, Color>
        {
            {30, Color.White},
            {31, Color.White},
            {32, Color.Black},
            {33, Color.Black},
            {34, Color.Black},
            {35, Color.Black},
            {36, Color.White},
            {37, Color.Black},
            {38, Color.White},
            {39, Color.White},
            {40, Color.Black},
            {41, Color.White},
            {42, Color.White},
            {43, Color.White},
            {44, Color.Black},
            {45, Color.White},
            {46, Color.Black},
            {47, Color.White},
            {48, Color.Black},
            {49, Color.Black}
        };

        /// <summary>
        /// Project's Color is nullable; a null or unlisted value leaves the random appearance
        /// untouched.
        /// </summary>
        public static IAppearance GetCalendarAppearance(Project calendar)
        {
            IAppearance appearance = DrawUtils.GetRandomAppearance();
            if (calendar.Color != null)
            {
                if (_backgroundColors.ContainsKey((int)calendar.Color))
                {
                    appearance.BackgroundColor = _backgroundColors[(int)calendar.Color];
                    // The border is derived from the background through RGBHSL.ModifyBrightness
                    // with a factor of 0.55; the label and filter overloads do the same.
                    appearance.BorderColor = RGBHSL.ModifyBrightness(appearance.BackgroundColor, 0.55);
                    appearance.ForeColor = _foregroundColors[(int)calendar.Color];
                }
            }
            return appearance;
        }

        /// <summary>
        /// Label's Color is a plain int, so only the table lookup decides whether the random
        /// colours are replaced.
        /// </summary>
        public static IAppearance GetCalendarAppearance(Label calendar)
        {
            IAppearance appearance = DrawUtils.GetRandomAppearance();
            if (_backgroundColors.ContainsKey(calendar.Color))
            {
                appearance.BackgroundColor = _backgroundColors[calendar.Color];
                appearance.BorderColor = RGBHSL.ModifyBrightness(appearance.BackgroundColor, 0.55);
                appearance.ForeColor = _foregroundColors[calendar.Color];
            }
            return appearance;
        }

        /// <summary>
        /// Same lookup as for labels, applied to a filter's Color.
        /// </summary>
        public static IAppearance GetCalendarAppearance(Filter calendar)
        {
            IAppearance appearance = DrawUtils.GetRandomAppearance();
            if (_backgroundColors.ContainsKey(calendar.Color))
            {
                appearance.BackgroundColor = _backgroundColors[calendar.Color];
                appearance.BorderColor = RGBHSL.ModifyBrightness(appearance.BackgroundColor, 0.55);
                appearance.ForeColor = _foregroundColors[calendar.Color];
            }
            return appearance;
        }
    }
}
