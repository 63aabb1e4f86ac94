using ColorMine.ColorSpaces.Comparisons;
using Xunit;

namespace WinImage.Tests;

public class ColorMineTests
{
    [Fact]
    public void Placeholder() => Assert.NotNull(typeof(Cie1976Comparison));
}
