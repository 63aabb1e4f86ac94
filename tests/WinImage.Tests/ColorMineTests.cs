using System;
using ColorMine.ColorSpaces;
using ColorMine.ColorSpaces.Comparisons;
using Xunit;

namespace WinImage.Tests;

public class ColorMineTests
{
    // Red takes both the power and the linear branches of the sRGB curve.
    [Fact]
    public void RgbToXyzAndLabAndBack()
    {
        var rgb = new Rgb { R = 255, G = 0, B = 0 };
        var xyz = rgb.To<Xyz>();
        var lab = rgb.To<Lab>();
        // XYZ is on the 0–100 scale, so Y of red is 21.267 rather than 0.21267.
        Assert.Equal((41.246, 21.267, 1.933), (Math.Round(xyz.X, 3), Math.Round(xyz.Y, 3), Math.Round(xyz.Z, 3)));
        Assert.Equal((53.241, 80.092, 67.203), (Math.Round(lab.L, 3), Math.Round(lab.A, 3), Math.Round(lab.B, 3)));
        var back = lab.To<Rgb>();
        // Compared after rounding, so small float error in the round trip still passes.
        Assert.Equal((255, 0, 0), ((int)Math.Round(back.R), (int)Math.Round(back.G), (int)Math.Round(back.B)));
    }

    // Sharma, Wu, Dalal 2005, table 1: pairs 1, 7 (achromatic), 10, 11 (mean hue across 0°), 17 (hue difference over 180°).
    [Theory]
    [InlineData(50, 2.6772, -79.7751, 50, 0, -82.7485, 2.0425)]
    [InlineData(50, 0, 0, 50, -1, 2, 2.3669)]
    [InlineData(50, 2.49, -0.001, 50, -2.49, 0.001, 7.1792)]
    [InlineData(50, 2.49, -0.001, 50, -2.49, 0.0011, 7.2195)]
    [InlineData(50, 2.5, 0, 73, 25, -18, 27.1492)]
    public void CieDe2000SharmaPairs(double l1, double a1, double b1, double l2, double a2, double b2, double de)
    {
        // kL, kC and kH are all 1, so the expected values apply unweighted.
        var cmp = new CieDe2000Comparison(1, 1, 1);
        // Precision 4 compares to four decimal places, the precision of the expected values.
        Assert.Equal(de, cmp.Compare(new Lab { L = l1, A = a1, B = b1 }, new Lab { L = l2, A = a2, B = b2 }), 4);
    }

    [Fact]
    public void CieDe2000Weights()
    {
        // kL 2 halves a pure lightness difference
        var a = new Lab { L = 50, A = 0, B = 0 };
        var b = new Lab { L = 60, A = 0, B = 0 };
        // With only a lightness difference, ΔE is |ΔL'| / (kL·SL), so doubling kL halves it
        // exactly.
        Assert.Equal(new CieDe2000Comparison(1, 1, 1).Compare(a, b) / 2, new CieDe2000Comparison(2, 1, 1).Compare(a, b), 9);
    }

    /// <summary>
    /// ΔL 3, Δa 4, Δb 0 gives √(9 + 16 + 0) = 5.
    /// </summary>
    [Fact]
    public void Cie1976IsLabDistance()
        => Assert.Equal(5, new Cie1976Comparison().Compare(new Lab { L = 50, A = 0, B = 1 }, new Lab { L = 53, A = 4, B = 1 }), 9);

    [Fact]
    public void MunsellTableEntryFoundBack()
    {
        // 5R 4/14 (x 0.5734, y 0.3057, Y 12.00, illuminant C) as a pixel, and back
        var m = new Munsell { H = new MunsellHue { Base = MunsellHueBase.R, Number = 5 }, V = 4, C = 14 };
        var rgb = m.To<Rgb>();
        // Rounded as a stored 8-bit pixel would be before converting back.
        var pixel = new Rgb { R = Math.Round(rgb.R), G = Math.Round(rgb.G), B = Math.Round(rgb.B) };
        Assert.Equal((190, 26, 52), ((int)pixel.R, (int)pixel.G, (int)pixel.B));
        Assert.Equal("5R 4/14", pixel.To<Munsell>().ToString());
        m.C = 13; // not in the table
        Assert.Null(m.To<Rgb>());
    }

    [Fact]
    public void GreyIsNeutral()
    {
        // Equal R, G and B carry no chroma, so the hue base is N.
        var m = new Rgb { R = 124, G = 124, B = 124 }.To<Munsell>();
        Assert.Equal(MunsellHueBase.N, m.H.Base);
        Assert.Equal("N 5", m.ToString());
    }
}
