using System;

namespace ColorMine.ColorSpaces.Comparisons
{
    /// <summary>
    /// CIE76 色差 (Lab 空間でのユークリッド距離)
    /// </summary>
    public class Cie1976Comparison : IColorSpaceComparison
    {
        /// <summary>
        /// Both colors are converted to Lab first. For example, L 50 vs 53, a 0 vs 4, equal b gives
        /// sqrt(9+16) = 5.
        /// </summary>
        public double Compare(IColorSpace colorA, IColorSpace colorB)
        {
            var labA = colorA.To<Lab>();
            var labB = colorB.To<Lab>();

            double sum = Distance(labA.L, labB.L)
                       + Distance(labA.A, labB.A)
                       + Distance(labA.B, labB.B);
            return Math.Sqrt(sum);
        }

        /// <summary>
        /// Returns the squared difference. The square root is taken once, in Compare.
        /// </summary>
        private static double Distance(double a, double b)
        {
            double d = a - b;
            return d * d;
        }
    }
}
