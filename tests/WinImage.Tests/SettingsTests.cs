using System;
using System.Collections.Generic;
using System.IO;
using Library;
using Xunit;

namespace WinImage.Tests;

// 設定ファイル (CDataAndSettings) の保存と読み込み: WPF なしで動く設定クラス CPalette で試す
public class SettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fresh folder, so the file listing and newest-file checks see
    /// only that test's files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "WinImageStgs" + Guid.NewGuid().ToString("N"));

    public SettingsTests() => Directory.CreateDirectory(dir);
    public void Dispose() => Directory.Delete(dir, true);

    private static CPalette Palette(int argb, string memo) => new CPalette {
        MadeIndex = 1,
        LsMade = new List<CMade> { new CMade { Argb = argb, Memo = memo, Make = EMakeColor.Munsell, Date = new DateTime(2024, 5, 6, 7, 8, 9) } }
    };

    private CPalette Load(string name, out bool binary, out string error)
        => (CPalette)CDataAndSettings.Load(dir, name, typeof(CPalette), out binary, out error);

    [Theory]
    [InlineData(true, "WinImage")]
    [InlineData(false, "WinImage.xml")]
    public void SaveThenLoadGivesTheSettingsBackInTheChosenFormat(bool binary, string file)
    {
        // Save takes the path without an extension: binary output goes to that path as is, and XML
        // output gets .xml appended.
        CDataAndSettings.Save(Path.Combine(dir, "WinImage"), Palette(0x123456, "メモ"), binary, false, out var error);
        Assert.Null(error);
        // Exactly one file must appear, so saving in one format leaves no file in the other.
        Assert.Equal(new[] { file }, Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName));

        var pal = Load("WinImage", out var readBinary, out error);
        Assert.Null(error);
        Assert.Equal(binary, readBinary);
        Assert.Equal(1, pal.MadeIndex);
        var made = pal.LsMade[0];
        Assert.Equal((0x123456, "メモ", EMakeColor.Munsell, new DateTime(2024, 5, 6, 7, 8, 9)), (made.Argb, made.Memo, made.Make, made.Date));
    }

    [Fact]
    public void DamagedFileGivesErrorTextAndNoSettings()
    {
        // Damaged XML must give null and an error text naming the file, not an exception.
        File.WriteAllText(Path.Combine(dir, "WinImage.xml"), "<CPalette 壊れた");
        Assert.Null(Load("WinImage", out var readBinary, out var error));
        Assert.False(readBinary);
        Assert.Contains(Path.Combine(dir, "WinImage.xml"), error);
    }

    [Fact]
    public void NoFileGivesNoSettingsAndNoError()
    {
        Assert.Null(Load("WinImage", out _, out var error));
        Assert.Null(error);
    }

    [Fact]
    public void LoadReadsTheNewerOfBinaryAndXml()
    {
        var path = Path.Combine(dir, "WinImage");
        CDataAndSettings.Save(path, Palette(1, "bin"), true, false, out _);
        CDataAndSettings.Save(path, Palette(2, "xml"), false, false, out _);
        // Both files now exist, and backdating the binary one makes the XML file the newer one,
        // which Load must pick.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
        var pal = Load("WinImage", out var binary, out _);
        Assert.False(binary);
        Assert.Equal("xml", pal.LsMade[0].Memo);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SavePrevKeepsTheFormerFile(bool savePrev)
    {
        var path = Path.Combine(dir, "WinImage");
        CDataAndSettings.Save(path, Palette(1, "old"), true, false, out _);
        CDataAndSettings.Save(path, Palette(2, "new"), true, savePrev, out var error);
        Assert.Null(error);
        // The .prev file is written only when asked for, and it holds the content that the new
        // save replaced.
        Assert.Equal(savePrev, File.Exists(path + ".prev"));
        if (savePrev) Assert.Equal("old", Load("WinImage.prev", out _, out _).LsMade[0].Memo);
    }

    [Fact]
    public void SaveToMissingFolderGivesErrorText()
    {
        var path = Path.Combine(dir, "none", "WinImage");
        CDataAndSettings.Save(path, Palette(1, "x"), false, false, out var error);
        Assert.Contains(path + ".xml", error);
    }
}
