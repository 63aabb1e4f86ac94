using ColorMine.ColorSpaces.Conversions;

namespace ColorMine.ColorSpaces
{
    public interface IColorSpace
    {
        void Initialize(Rgb color);
        T To<T>() where T : IColorSpace, new();
    }

    /// <summary>
    /// Every conversion goes through Rgb (doubles, not rounded or clamped); null when there is no Rgb.
    /// </summary>
    public abstract class ColorSpace : IColorSpace
    {
        public abstract void Initialize(Rgb color);
        public abstract Rgb ToRgb();

        public T To<T>() where T : IColorSpace, new()
        {
            if (this is T)
                return (T)MemberwiseClone();
            var rgb = ToRgb();
            if (rgb == null)
                return default;
            var color = new T();
            color.Initialize(rgb);
            return color;
        }
    }

    /// <summary>sRGB, 0–255</summary>
    public class Rgb : ColorSpace
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }

        public override void Initialize(Rgb color)
        {
            R = color.R;
            G = color.G;
            B = color.B;
        }

        public override Rgb ToRgb() => new Rgb { R = R, G = G, B = B };
    }

    /// <summary>CIE XYZ (D65, Y of white 100)</summary>
    public class Xyz : ColorSpace
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public override void Initialize(Rgb color) => XyzConverter.ToColorSpace(color, this);
        public override Rgb ToRgb() => XyzConverter.ToColor(this);
    }

    /// <summary>CIE L*a*b* (D65)</summary>
    public class Lab : ColorSpace
    {
        public double L { get; set; }
        public double A { get; set; }
        public double B { get; set; }

        public override void Initialize(Rgb color) => LabConverter.ToColorSpace(color, this);
        public override Rgb ToRgb() => LabConverter.ToColor(this);
    }

    /// <summary>
    /// Munsell notation of the nearest entry of the renotation table (MunsellTable).
    /// </summary>
    public class Munsell : ColorSpace
    {
        public MunsellHue H { get; set; }
        public double V { get; set; }
        public double C { get; set; }

        public override void Initialize(Rgb color) => MunsellConverter.ToColorSpace(color, this);
        public override Rgb ToRgb() => MunsellConverter.ToColor(this);

        /// <summary>"5R 4/14"; neutral "N 5"</summary>
        public override string ToString()
            => H.Base == MunsellHueBase.N ? $"N {V:0.#}" : $"{H.Number:0.#}{H.Base} {V:0.#}/{C:0.#}";
    }

    public enum MunsellHueBase { N, R, YR, Y, GY, G, BG, B, PB, P, RP }

    public class MunsellHue
    {
        public MunsellHueBase Base { get; set; }
        public double Number { get; set; }
    }
}
