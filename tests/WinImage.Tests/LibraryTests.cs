using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Library;
using Xunit;

namespace WinImage.Tests;

public class LibraryTests
{
    // Numbers typed with the Japanese IME (full-width digits, comma, minus, space) must parse.
    [Fact]
    public void NormalizeStringMakesHalfWidth()
    {
        const string s = "－１２３，４５．６　ＡＢｃ";
        Assert.Equal("-123,45.6 ABc", Util.NormalizeString(s));
        Assert.Equal("-123,45.6 ABc", s.NormalizeString());
    }

    [Theory]
    [InlineData(0.25, false, "0.25 s")]
    [InlineData(3725, false, "1 h 2 min")]
    [InlineData(90061, true, "1 日 1 時間")]
    [InlineData(3605, true, "1 時間 0 分")]
    public void SpanStrTakesLargestUnits(double seconds, bool jp, string expected)
    {
        Assert.Equal(expected, Util.SpanStr(TimeSpan.FromSeconds(seconds), null, 2, jp));
    }

    [Fact]
    public void AgoAndDateAgoStr()
    {
        var now = new DateTime(2024, 5, 6, 12, 0, 0);
        Assert.Equal("5 分前", Util.Ago(now.AddMinutes(-5.5), now));
        Assert.Equal("1 時間 30 分前", Util.Ago(now.AddMinutes(-90), now, true));
        Assert.Equal("11:55:00（5 分前）", Util.DateAgoStr(now.AddMinutes(-5), now, false));
        Assert.Equal("2023/12/31 12:00:00（127 日前）", Util.DateAgoStr(new DateTime(2023, 12, 31, 12, 0, 0), now, false));
    }

    [Theory]
    [InlineData(512L, "512 B")]
    [InlineData(1536L, "1.5 KB")]
    public void BytesStrPicksUnit(long bytes, string expected)
    {
        Assert.Equal(expected, Util.BytesStr(bytes, "G3"));
    }

    // Access keys of generated menu items: 1..9, 0, then letters; none past the end.
    [Theory]
    [InlineData(9, "0")]
    [InlineData(10, "A")]
    [InlineData(40, "")]
    public void SSckGivesAccessKey(int index, string expected)
    {
        Assert.Equal(expected, Util.sSck(index, true));
    }

    [Theory]
    [InlineData("縦横比を保持 (_K)", "縦横比を保持", "K")]
    [InlineData("_Save", "Save", "S")]
    [InlineData("保存", "保存", null)]
    public void SplitMenuTextSeparatesKey(string header, string text, string key)
    {
        Assert.Equal(text, Util.SplitMenuText(header, out string k));
        Assert.Equal(key, k);
    }

    // Full-width characters count 2, half-width (also half-width katakana) 1.
    [Theory]
    [InlineData("abcdef", 6, "..", "abcdef")]
    [InlineData("abcdefgh", 6, "..", "abcd..")]
    [InlineData("あいうえお", 5, "", "あい")]
    [InlineData("ｱｲｳｴｵ", 5, "", "ｱｲｳｴｵ")]
    public void LimitWidthCountsFullWidthAsTwo(string s, int width, string ellipsis, string expected)
    {
        Assert.Equal(expected, Util.LimitWidth(s, width, ellipsis));
    }

    [Fact]
    public void StringWidthMaxCountTakesWidestLine()
    {
        Assert.Equal(6, Util.StringWidth.MaxCount("ab\r\nあいう\nc"));
        Assert.Equal(0, Util.StringWidth.MaxCount(null));
    }

    [Theory]
    [InlineData(0xFFFF00, true)]
    [InlineData(0x0000FF, false)]
    public void PerceivedBrightnessAgainstThreshold(int rgb, bool bright)
    {
        Assert.Equal(bright, Util.PerceivedBrightness(rgb) > 0.7);
    }

    // A window rectangle is moved, not resized, into the work area; true only when it moved.
    [Theory]
    [InlineData(100, 100, false, 100, 100)]
    [InlineData(-50, 900, true, 0, 780)]
    public void BAdjustLocationMovesIntoWorkArea(int left, int top, bool moved, int x, int y)
    {
        var work = new NativeMethods.RECT { Left = 0, Top = 0, Right = 1920, Bottom = 1040 };
        var rc = new NativeMethods.RECT { Left = left, Top = top, Right = left + 200, Bottom = top + 260 };
        Assert.Equal(moved, Util.bAdjustLocation(ref rc, work));
        Assert.Equal((x, y, 200, 260), (rc.Left, rc.Top, rc.Width, rc.Height));
    }

    // フォルダを開く: the folder of a file that is gone still opens; a missing folder does not.
    // explorer.exe is a script on PATH here that writes down what it was asked to open.
    [Fact]
    public void OpenFolderSelectOpensTheFolderOfAMissingFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "WinImageOpen" + Guid.NewGuid().ToString("N"));
        var log = Path.Combine(dir, "opened");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "explorer.exe"), $"#!/bin/sh\necho \"$@\" > {log}.tmp && mv {log}.tmp {log}\n");
        File.SetUnixFileMode(Path.Combine(dir, "explorer.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try {
            Assert.False(Util.bOpenFolderSelect(Path.Combine(dir, "none", "a.png")));
            Assert.True(Util.bOpenFolderSelect(Path.Combine(dir, "a.png")));
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(50);
            Assert.Equal(dir, File.ReadAllText(log).Trim());
        } finally {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }

    // About: texts given by the caller still leave the product and version to the assembly.
    // Past them MakeFixed asks Windows for the processors, which is not here.
    [Fact]
    public void AboutMakeFixedWithAllTextsGivenReadsTheAssembly()
    {
        var vd = typeof(AboutD).GetField("VersionDate", BindingFlags.NonPublic | BindingFlags.Static);
        vd.SetValue(null, new DateTime(2024, 1, 2));
        try {
            var ex = Record.Exception(() => AboutD.MakeFixed("title", "desc", "conf"));
            Assert.False(ex is ArgumentNullException or NullReferenceException, ex?.ToString());
        } finally {
            vd.SetValue(null, null);
        }
    }
}
