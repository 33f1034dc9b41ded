using System;
using System.Drawing;

namespace Pribedex.PrintableCal.Common
{
    public static class DrawUtils
    {
        private static readonly Random _random = new Random();

        /// <summary>An opaque colour of random hue, a saturation from 0.5 to 1 and a lightness between the two bounds.</summary>
        public static Color GetRandomColor(double minLightness, double maxLightness)
        {
            lock (_random)
            {
                var hsl = new RGBHSL.HSL
                {
                    H = _random.NextDouble(),
                    S = 0.5 + _random.NextDouble() / 2,
                    L = minLightness + _random.NextDouble() * (maxLightness - minLightness)
                };
                return RGBHSL.HSL_to_RGB(hsl);
            }
        }

        /// <summary>
        /// A random background, a border of the same hue at 0.55 brightness, and black text, or white
        /// text when the background's lightness is below 0.4.
        /// </summary>
        public static Appearance GetRandomAppearance()
        {
            Color background = GetRandomColor(0.2, 0.9);
            return new Appearance
            {
                BackgroundColor = background,
                BorderColor = RGBHSL.ModifyBrightness(background, 0.55),
                ForeColor = RGBHSL.RGB_to_HSL(background).L < 0.4 ? Color.White : Color.Black
            };
        }
    }
}
