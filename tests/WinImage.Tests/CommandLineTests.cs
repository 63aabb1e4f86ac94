using Xunit;

namespace WinImage.Tests;

// 起動時の引数: MakeColor/MC で色作成、PickColor/PC で直接の色採取（大文字小文字を問わない）
public class CommandLineTests
{
    /// <summary>
    /// The last case shows that a name which only starts with a command does not match, and that no
    /// argument counts as both commands.
    /// </summary>
    [Theory]
    [InlineData("MakeColor", true, false)]
    [InlineData("mc", true, false)]
    [InlineData("PickColor", false, true)]
    [InlineData("Pc", false, true)]
    [InlineData("PickColors", false, false)]
    public void ColourCommandsAreKnownByBothNames(string arg, bool makeColor, bool pickColor)
    {
        Assert.Equal(makeColor, CArg.ArgIsMakeColor(arg));
        Assert.Equal(pickColor, CArg.ArgIsPickColor(arg));
    }
}
