using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Library;
using Xunit;

namespace WinImage.Tests;

public class SettingsTests : IDisposable
{
    private const BindingFlags Fl = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static readonly Assembly Asm = typeof(CDataAndSettings).Assembly;
    private readonly string dir = Path.Combine(Path.GetTempPath(), "WinImageStgs" + Guid.NewGuid().ToString("N"));

    public SettingsTests() => Directory.CreateDirectory(dir);
    public void Dispose() => Directory.Delete(dir, true);

    private static object New(string type) => Activator.CreateInstance(Asm.GetType("WinImage." + type, true), true);
    private static object Get(object o, string field) => o.GetType().GetField(field, Fl).GetValue(o);
    private static void Set(object o, string field, object v) => o.GetType().GetField(field, Fl).SetValue(o, v);

    // 色作成のパレット（作成色のリスト）を保存して読む
    private static object Palette(int argb, string memo)
    {
        var pal = New("CPalette");
        var made = New("CMade");
        Set(made, "Argb", argb);
        Set(made, "Memo", memo);
        Set(made, "Make", EMakeColor.Munsell);
        Set(made, "Date", new DateTime(2024, 5, 6, 7, 8, 9));
        var ls = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(made.GetType()));
        ls.Add(made);
        Set(pal, "LsMade", ls);
        Set(pal, "MadeIndex", 1);
        return pal;
    }

    private static object MadeOf(object pal) => ((IList)Get(pal, "LsMade"))[0];

    [Theory]
    [InlineData(true, "WinImage")]
    [InlineData(false, "WinImage.xml")]
    public void SaveThenLoadGivesTheSettingsBackInTheChosenFormat(bool binary, string file)
    {
        var path = Path.Combine(dir, "WinImage");
        CDataAndSettings.Save(path, Palette(0x123456, "メモ"), binary, false, out var error);
        Assert.Null(error);
        Assert.Equal(new[] { file }, Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName));

        var pal = CDataAndSettings.Load(dir, "WinImage", Asm.GetType("WinImage.CPalette"), out var readBinary, out error);
        Assert.Null(error);
        Assert.Equal(binary, readBinary);
        Assert.Equal(1, Get(pal, "MadeIndex"));
        var made = MadeOf(pal);
        Assert.Equal(0x123456, Get(made, "Argb"));
        Assert.Equal("メモ", Get(made, "Memo"));
        Assert.Equal(EMakeColor.Munsell, Get(made, "Make"));
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), Get(made, "Date"));
    }

    [Theory]
    [InlineData(true, "WinImage")]
    [InlineData(false, "WinImage.xml")]
    public void DamagedFileGivesErrorTextAndNoSettings(bool binary, string file)
    {
        File.WriteAllText(Path.Combine(dir, file), "<CPalette 壊れた");
        var pal = CDataAndSettings.Load(dir, "WinImage", Asm.GetType("WinImage.CPalette"), out var readBinary, out var error);
        Assert.Null(pal);
        Assert.Equal(binary, readBinary);
        Assert.Contains(Path.Combine(dir, file), error);
    }

    [Fact]
    public void NoFileGivesNoSettingsAndNoError()
    {
        var pal = CDataAndSettings.Load(dir, "WinImage", Asm.GetType("WinImage.CPalette"), out _, out var error);
        Assert.Null(pal);
        Assert.Null(error);
    }

    [Fact]
    public void LoadReadsTheNewerOfBinaryAndXml()
    {
        var path = Path.Combine(dir, "WinImage");
        CDataAndSettings.Save(path, Palette(1, "bin"), true, false, out _);
        CDataAndSettings.Save(path, Palette(2, "xml"), false, false, out _);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
        var pal = CDataAndSettings.Load(dir, "WinImage", Asm.GetType("WinImage.CPalette"), out var binary, out _);
        Assert.False(binary);
        Assert.Equal("xml", Get(MadeOf(pal), "Memo"));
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
        Assert.Equal(savePrev, File.Exists(path + ".prev"));
        if (!savePrev) return;
        var pal = CDataAndSettings.Load(dir, "WinImage.prev", Asm.GetType("WinImage.CPalette"), out _, out _);
        Assert.Equal("old", Get(MadeOf(pal), "Memo"));
    }

    [Fact]
    public void SaveToMissingFolderGivesErrorText()
    {
        var path = Path.Combine(dir, "none", "WinImage");
        CDataAndSettings.Save(path, Palette(1, "x"), false, false, out var error);
        Assert.Contains(path + ".xml", error);
    }

    // 数値や添字から列挙値を得る箇所の値 (MenuHelpClick, SaveFile のメニュー, XyIndex, CmbBg, SaveFile の 4)
    [Theory]
    [InlineData(typeof(EHelp), 16, "SaveFile")]
    [InlineData(typeof(EHelp), 17, "Pip")]
    [InlineData(typeof(ESAveAdd), 0, "DateGet")]
    [InlineData(typeof(ESAveAdd), 1, "DateSave")]
    [InlineData(typeof(ESAveAdd), 2, "Number")]
    [InlineData(typeof(EFileName), 4, "Free")]
    [InlineData(typeof(EXy), 0, "XY")]
    [InlineData(typeof(EXy), 1, "Y")]
    [InlineData(typeof(EXy), 2, "X")]
    [InlineData(typeof(ERotBg), 0, "Transparent")]
    [InlineData(typeof(ERotBg), 3, "Input")]
    [InlineData(typeof(EMeasCoef), 0, "Other")]
    [InlineData(typeof(EPickMeasure), 0, "Off")]
    [InlineData(typeof(EEncode), 0, "png")]
    public void StoredNumbersMapToTheirMembers(Type type, int value, string name)
        => Assert.Equal(name, Enum.GetName(type, value));

    [Fact]
    public void ColorValueMasksSplitItemsHeadersAndSpecialValues()
    {
        const EColorV items = EColorV.RgbMask | EColorV.AllMask;
        Assert.Equal((EColorV)0x0C000000, EColorV.HeaderMask);
        Assert.Equal((EColorV)0x7FF, items);
        foreach (var v in new[] { EColorV.All, EColorV.Default, EColorV.Last, EColorV.ShowHeader, EColorV.HideHeader })
            Assert.Equal((EColorV)0, v & items);
        Assert.Equal((EColorV)0, (EColorV.All | EColorV.Default | EColorV.Last) & EColorV.HeaderMask);
        Assert.Equal(EColorV.RgbHex, EColorV.DefValue & EColorV.RgbMask);
    }
}
