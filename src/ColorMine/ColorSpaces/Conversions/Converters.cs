using System;
using ColorMine.ColorSpaces.Conversions.Utility;

namespace ColorMine.ColorSpaces.Conversions
{
    /// <summary>
    /// sRGB (IEC 61966-2-1) and XYZ, D65.
    /// </summary>
    public static class XyzConverter
    {
        internal const double WhiteX = 95.047, WhiteY = 100.000, WhiteZ = 108.883;

        public static void ToColorSpace(Rgb color, Xyz item)
        {
            double r = PivotRgb(color.R / 255), g = PivotRgb(color.G / 255), b = PivotRgb(color.B / 255);
            item.X = r * 0.4124564 + g * 0.3575761 + b * 0.1804375;
            item.Y = r * 0.2126729 + g * 0.7151522 + b * 0.0721750;
            item.Z = r * 0.0193339 + g * 0.1191920 + b * 0.9503041;
        }

        public static Rgb ToColor(Xyz item)
        {
            double x = item.X / 100, y = item.Y / 100, z = item.Z / 100;
            return new Rgb {
                R = ToRgb(x * 3.2404542 + y * -1.5371385 + z * -0.4985314),
                G = ToRgb(x * -0.9692660 + y * 1.8760108 + z * 0.0415560),
                B = ToRgb(x * 0.0556434 + y * -0.2040259 + z * 1.0572252),
            };
        }

        private static double PivotRgb(double n)
            => (n > 0.04045 ? Math.Pow((n + 0.055) / 1.055, 2.4) : n / 12.92) * 100;

        private static double ToRgb(double n)
            => 255 * (n > 0.0031308 ? 1.055 * Math.Pow(n, 1 / 2.4) - 0.055 : 12.92 * n);
    }

    public static class LabConverter
    {
        private const double Epsilon = 216.0 / 24389, Kappa = 24389.0 / 27;

        public static void ToColorSpace(Rgb color, Lab item)
        {
            var xyz = color.To<Xyz>();
            double x = PivotXyz(xyz.X / XyzConverter.WhiteX);
            double y = PivotXyz(xyz.Y / XyzConverter.WhiteY);
            double z = PivotXyz(xyz.Z / XyzConverter.WhiteZ);
            item.L = 116 * y - 16;
            item.A = 500 * (x - y);
            item.B = 200 * (y - z);
        }

        public static Rgb ToColor(Lab item)
        {
            double y = (item.L + 16) / 116;
            double x = item.A / 500 + y;
            double z = y - item.B / 200;
            return new Xyz {
                X = XyzConverter.WhiteX * UnPivot(x),
                Y = XyzConverter.WhiteY * UnPivot(y),
                Z = XyzConverter.WhiteZ * UnPivot(z),
            }.ToRgb();
        }

        private static double PivotXyz(double n) => n > Epsilon ? Math.Pow(n, 1.0 / 3) : (Kappa * n + 16) / 116;

        private static double UnPivot(double f) => f * f * f > Epsilon ? f * f * f : (116 * f - 16) / Kappa;
    }

    /// <summary>
    /// Rgb to the notation of the nearest renotation table entry, by the distance in Lab.
    /// </summary>
    public static class MunsellConverter
    {
        public static void ToColorSpace(Rgb color, Munsell item)
        {
            var lab = color.To<Lab>();
            MunsellDat near = null;
            double min = double.MaxValue;
            foreach (var dat in MunsellTable.Table) {
                double dl = dat.Lab.L - lab.L, da = dat.Lab.A - lab.A, db = dat.Lab.B - lab.B;
                double d = dl * dl + da * da + db * db;
                if (d < min) {
                    min = d;
                    near = dat;
                }
            }
            item.H = near.H;
            item.V = near.V;
            item.C = near.C;
        }

        /// <summary>
        /// Only notations of table entries have a colour; others give null.
        /// </summary>
        public static Rgb ToColor(Munsell item)
            => MunsellTable.Table.Find(item.H, item.V, item.C)?.Lab.ToRgb();
    }
}
