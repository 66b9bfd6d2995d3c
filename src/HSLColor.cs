/*
 * Converts between 8-bit RGB and HSL on a 0..240 scale. The RGB constructor derives the three
 * values, and getR, getG and getB each rebuild one channel through channel, which offsets the hue
 * by a third of the circle for red and blue. For example, red (255, 0, 0) gives hue 0, saturation
 * 240 and luminosity 120, and those give back 255, 0, 0.
 */
using System;

namespace GelCastle
{
    /// <summary>
    /// A colour as hue, saturation and luminosity, each on a 0..240 scale; red, green and blue
    /// run 0..255.
    /// </summary>
    class HSLColor
    {
        private const double scale = 240.0;

        public double Hue { get; set; }
        public double Saturation { get; set; }
        public double Luminosity { get; set; }

        public HSLColor(double hue, double saturation, double luminosity)
        {
            Hue = hue;
            Saturation = saturation;
            Luminosity = luminosity;
        }

        public HSLColor(int red, int green, int blue)
        {
            double r = red / 255.0, g = green / 255.0, b = blue / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            double l = (max + min) / 2, d = max - min, h = 0, s = 0;
            if (d > 0)
            {
                s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                // Hue is in sixths of the circle; the + 6 keeps colours with red highest and g < b
                // from going negative. For cyan (0, 255, 255), max is g, so h = (1 - 0) / 1 + 2 =
                // 3, which gives hue 120.
                h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
            }
            Hue = h / 6 * scale;
            Saturation = s * scale;
            Luminosity = l * scale;
        }

        public int getR()
        {
            return channel(1.0 / 3);
        }

        public int getG()
        {
            return channel(0);
        }

        public int getB()
        {
            return channel(-1.0 / 3);
        }

        /// <summary>
        /// One RGB channel, its hue shifted by a third of the circle for red and blue.
        /// </summary>
        private int channel(double shift)
        {
            double s = Math.Clamp(Saturation / scale, 0, 1), l = Math.Clamp(Luminosity / scale, 0, 1);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            double t = Hue / scale + shift;
            // Wraps t into [0, 1): blue at hue 0 gets -1/3, which becomes 2/3 and so takes p.
            t -= Math.Floor(t);
            double c = t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
            return (int)Math.Round(c * 255);
        }
    }
}
