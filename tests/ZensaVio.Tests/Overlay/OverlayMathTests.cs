using ZensaVio.Overlay;

namespace ZensaVio.Tests.Overlay;

/// <summary>Where the overlay's windows and cards go on a monitor, in device pixels.</summary>
public class OverlayMathTests
{
    private static readonly DeviceRect Work = new(0, 0, 1920, 1040);

    [Fact]
    public void A_named_place_puts_the_card_a_scaled_margin_inside_the_work_area()
    {
        // At 150 % the 24-unit margin is 36 pixels.
        Assert.Equal((1920 - 300 - 36, 1040 - 100 - 36), OverlayMath.Place(Work, 300, 100, 1.5, "bottom-right"));
        Assert.Equal(((1920 - 300) / 2, 36), OverlayMath.Place(Work, 300, 100, 1.5, "top"));
        Assert.Equal((36, 1040 - 100 - 36), OverlayMath.Place(Work, 300, 100, 1.5, "bottom-left"));
        Assert.Contains("bottom-right", OverlayMath.Places);
    }

    [Fact]
    public void The_bar_hangs_centred_from_the_top_and_the_card_styles_sit_top_right()
    {
        var monitor = new DeviceRect(1920, 0, 3840, 1080);
        Assert.Equal((1920 + (1920 - 1536) / 2, 0), OverlayMath.DefaultOrigin(monitor, 1536, false, 1));
        Assert.Equal((3840 - 248 - 16, 16), OverlayMath.DefaultOrigin(monitor, 248, true, 1));
        // 80 % of a 2560-pixel monitor at 125 % is 80 % of 2048 units.
        Assert.Equal(1638, OverlayMath.BarLogicalWidth(2560, 80, 1.25));
    }

    [Fact]
    public void A_dragged_card_lines_up_with_the_nearest_edge_within_reach()
    {
        var other = new DeviceRect(100, 100, 300, 200);
        // The card's left edge 5 px right of the other's right edge: it butts up against it, and its
        // top 3 px below the other's top lines up with that.
        var (x, y, v, h) = OverlayMath.SnapToOthers(new DeviceRect(305, 103, 405, 153), [other], 9);
        Assert.Equal((300, 100, 300, 100), (x, y, v, h));

        // Its right edge near the other's left edge: the card moves so that edge meets it.
        (x, _, v, _) = OverlayMath.SnapToOthers(new DeviceRect(-4, 400, 96, 450), [other], 9);
        Assert.Equal((0, 100), (x, v));

        // Nothing within reach: the card stays where it is and no guide shows.
        var far = OverlayMath.SnapToOthers(new DeviceRect(500, 500, 600, 550), [other], 9);
        Assert.Equal((500, 500, (int?)null, (int?)null), far);
    }

    [Fact]
    public void Logical_units_round_to_whole_device_pixels()
    {
        Assert.Equal(5, OverlayMath.ToDevice(4, 1.25));
        Assert.Equal(155, OverlayMath.ToDevice(124, 1.25));
        Assert.Equal(124, OverlayMath.ToLogical(155, 1.25));
        Assert.Equal("m", WidgetSizes.Clean("xl"));
    }
}
