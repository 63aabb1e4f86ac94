using System.IO;
using System.Runtime.Serialization;
using Library;
using Xunit;
using RECT = Library.NativeMethods.RECT;
using DllChr = Library.PeDllCharacteristics.IMAGE_DLLCHARACTERISTICS;

namespace WinImage.Tests;

public class NativeTests
{
    // Settings keep RECT fields; Width and Height must not be restored on top of them.
    [Fact]
    public void RectSettingsRoundTrip()
    {
        var rc = new RECT { Left = -7, Top = 3, Right = 120, Bottom = 90 };
        var ser = new DataContractSerializer(typeof(RECT));
        using var ms = new MemoryStream();
        ser.WriteObject(ms, rc);
        ms.Position = 0;
        Assert.True(rc == (RECT)ser.ReadObject(ms));
    }

    [Fact]
    public void PeDllCharacteristicsReadsHeader()
    {
        // The assembly holding NativeMethods is itself a PE image, so its header is expected to
        // carry both flags.
        var v = PeDllCharacteristics.Read(typeof(NativeMethods).Assembly.Location);
        Assert.True(v.HasFlag(DllChr.DYNAMIC_BASE) && v.HasFlag(DllChr.NX_COMPAT));
        var txt = Path.GetTempFileName();
        // This file starts with MZ but has no PE header, so Read must return no flags instead of
        // throwing.
        File.WriteAllText(txt, "MZ not a PE file");
        Assert.Equal((DllChr)0, PeDllCharacteristics.Read(txt));
        File.Delete(txt);
    }
}
