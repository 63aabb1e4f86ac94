using System;

namespace ColorMine.ColorSpaces.Comparisons
{
    /// <summary>
    /// CIEDE2000 色差 (Sharma, Wu, Dalal 2005). kL, kC, kH weight the lightness, chroma and hue terms.
    /// </summary>
    public class CieDe2000Comparison : IColorSpaceComparison
    {
        private readonly double kL, kC, kH;

        public CieDe2000Comparison(double kL, double kC, double kH)
        {
            this.kL = kL;
            this.kC = kC;
            this.kH = kH;
        }

        public double Compare(IColorSpace colorA, IColorSpace colorB)
        {
            var lab1 = colorA.To<Lab>();
            var lab2 = colorB.To<Lab>();

            double c1 = Math.Sqrt(lab1.A * lab1.A + lab1.B * lab1.B);
            double c2 = Math.Sqrt(lab2.A * lab2.A + lab2.B * lab2.B);
            double cMean7 = Math.Pow((c1 + c2) / 2, 7);
            double g = 0.5 * (1 - Math.Sqrt(cMean7 / (cMean7 + Math.Pow(25, 7))));
            double a1 = (1 + g) * lab1.A, a2 = (1 + g) * lab2.A;
            double cp1 = Math.Sqrt(a1 * a1 + lab1.B * lab1.B);
            double cp2 = Math.Sqrt(a2 * a2 + lab2.B * lab2.B);
            double h1 = Hue(lab1.B, a1), h2 = Hue(lab2.B, a2);

            double dL = lab2.L - lab1.L;
            double dC = cp2 - cp1;
            double dh = cp1 * cp2 == 0 ? 0
                : Math.Abs(h2 - h1) <= 180 ? h2 - h1
                : h2 <= h1 ? h2 - h1 + 360 : h2 - h1 - 360;
            double dH = 2 * Math.Sqrt(cp1 * cp2) * Math.Sin(Rad(dh / 2));

            double lMean = (lab1.L + lab2.L) / 2;
            double cpMean = (cp1 + cp2) / 2;
            double hMean = cp1 * cp2 == 0 ? h1 + h2
                : Math.Abs(h1 - h2) <= 180 ? (h1 + h2) / 2
                : h1 + h2 < 360 ? (h1 + h2 + 360) / 2 : (h1 + h2 - 360) / 2;

            double t = 1 - 0.17 * Math.Cos(Rad(hMean - 30)) + 0.24 * Math.Cos(Rad(2 * hMean))
                     + 0.32 * Math.Cos(Rad(3 * hMean + 6)) - 0.20 * Math.Cos(Rad(4 * hMean - 63));
            double dTheta = 30 * Math.Exp(-Math.Pow((hMean - 275) / 25, 2));
            double cpMean7 = Math.Pow(cpMean, 7);
            double rC = 2 * Math.Sqrt(cpMean7 / (cpMean7 + Math.Pow(25, 7)));
            double l50 = (lMean - 50) * (lMean - 50);
            double sL = 1 + 0.015 * l50 / Math.Sqrt(20 + l50);
            double sC = 1 + 0.045 * cpMean;
            double sH = 1 + 0.015 * cpMean * t;
            double rT = -Math.Sin(Rad(2 * dTheta)) * rC;

            double fL = dL / (kL * sL), fC = dC / (kC * sC), fH = dH / (kH * sH);
            return Math.Sqrt(fL * fL + fC * fC + fH * fH + rT * fC * fH);
        }

        /// <summary>Hue angle in degrees, 0–360; 0 when a and b are 0.</summary>
        private static double Hue(double b, double a)
        {
            if (a == 0 && b == 0) return 0;
            double h = Math.Atan2(b, a) * 180 / Math.PI;
            return h < 0 ? h + 360 : h;
        }

        private static double Rad(double deg) => deg * Math.PI / 180;
    }
}
