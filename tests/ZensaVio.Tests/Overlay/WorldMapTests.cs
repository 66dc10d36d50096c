using ZensaVio.Overlay;

namespace ZensaVio.Tests.Overlay;

/// <summary>The moving map's world: its Mercator scale and its embedded land.</summary>
public class WorldMapTests
{
    [Fact]
    public void A_nautical_mile_spans_twice_the_units_at_sixty_degrees_as_at_the_equator()
    {
        // The world is 256 units round the equator, 21,600 nm.
        Assert.Equal(256.0 / 21600, WorldMap.UnitsPerNm(0), 12);
        Assert.Equal(2 * WorldMap.UnitsPerNm(0), WorldMap.UnitsPerNm(-60), 9);
        // Past Mercator's edge the scale stays finite.
        Assert.True(double.IsFinite(WorldMap.UnitsPerNm(90)));
    }

    [Fact]
    public void The_world_tiles_come_from_the_embedded_data()
    {
        Assert.Equal(0, WorldMap.MaxZoom);
    }
}
