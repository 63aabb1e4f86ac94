namespace ColorMine.ColorSpaces.Conversions.Utility
{
    /// <summary>
    /// One entry of the renotation table. Equal entries have the same notation.
    /// </summary>
    public class MunsellDat
    {
        public MunsellHue H;
        public double V, C;
        public Lab Lab;

        public override bool Equals(object obj)
            => obj is MunsellDat d && d.H.Base == H.Base && d.H.Number == H.Number && d.V == V && d.C == C;

        public override int GetHashCode() => (H.Base, H.Number, V, C).GetHashCode();
    }
}
