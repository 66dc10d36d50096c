using ZensaVio.App.Modules;

namespace ZensaVio.Tests.App.Overlay;

/// <summary>
/// The OBS server needs the window's dispatcher to start (its pictures are drawn by WPF), so it does
/// not run here; what OBS is told of each picture's size is read off the PNG it is sent.
/// </summary>
public sealed class ObsTests
{
    [Fact]
    public void A_pictures_size_is_read_off_its_png()
    {
        Assert.Equal([1, 1], ObsModule.PngSize(ObsModule.ClearPixel));
        var png = new byte[33];
        ObsModule.ClearPixel.AsSpan(0, 16).CopyTo(png);
        png[18] = 0x01; png[19] = 0x2C;   // 300 wide
        png[23] = 0x78;                   // 120 high
        Assert.Equal([300, 120], ObsModule.PngSize(png));
        Assert.Null(ObsModule.PngSize("GIF89a, twenty-five bytes"u8.ToArray()));
    }
}
