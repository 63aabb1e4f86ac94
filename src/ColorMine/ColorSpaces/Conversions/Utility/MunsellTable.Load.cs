using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ColorMine.ColorSpaces.Conversions.Utility
{
    /// <summary>
    /// The Munsell renotation data (real.dat: h V C x y Y, illuminant C) and the neutral greys
    /// (greys.dat: h C V r g b), from the R package munsell, in the program's folder.
    /// </summary>
    public partial class MunsellTable
    {
        private static MunsellTable table;
        internal static MunsellTable Table => table ??= new MunsellTable(AppDomain.CurrentDomain.BaseDirectory);

        public MunsellTable(string dir)
        {
            items = new HashSet<MunsellDat>();
            foreach (var f in Rows(Path.Combine(dir, "real.dat"))) {
                int n = f[0].IndexOfAny("RYGBP".ToCharArray());
                var hue = new MunsellHue {
                    Number = Num(f[0].Substring(0, n)),
                    Base = (MunsellHueBase)Enum.Parse(typeof(MunsellHueBase), f[0].Substring(n)),
                };
                double x = Num(f[3]), y = Num(f[4]), yy = Num(f[5]);
                double xc = x * yy / y, zc = (1 - x - y) * yy / y;
                // Bradford adaptation from illuminant C to D65
                var xyz = new Xyz {
                    X = 0.9904476 * xc - 0.0071683 * yy - 0.0116156 * zc,
                    Y = -0.0123712 * xc + 1.0155950 * yy - 0.0029282 * zc,
                    Z = -0.0035635 * xc + 0.0067697 * yy + 0.9181569 * zc,
                };
                items.Add(new MunsellDat { H = hue, V = Num(f[1]), C = Num(f[2]), Lab = xyz.To<Lab>() });
            }
            foreach (var f in Rows(Path.Combine(dir, "greys.dat"))) {
                var rgb = new Rgb { R = Num(f[3]), G = Num(f[4]), B = Num(f[5]) };
                items.Add(new MunsellDat { H = new MunsellHue(), V = Num(f[2]), C = 0, Lab = rgb.To<Lab>() });
            }
        }

        internal MunsellDat Find(MunsellHue h, double v, double c)
            => items.TryGetValue(new MunsellDat { H = h, V = v, C = c }, out var dat) ? dat : null;

        private static IEnumerable<string[]> Rows(string path)
            => File.ReadLines(path).Skip(1).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length == 6);

        private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    }
}
