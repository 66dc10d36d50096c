using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace ZensaVio.Overlay;

/// <summary>
/// The moving map's world: a Web-Mercator square 256 units a side, north up, with land and country
/// borders from the embedded world_map.json (Natural Earth's 1:110m land and borders, each ring or line
/// a flat list of longitude, latitude pairs; a ring over the date line comes whole on either side of it).
/// It is one tile at zoom 0, repeated east and west.
/// </summary>
public static class WorldMap
{
    public const double Size = 256;
    /// <summary>Web Mercator stops here, where the world comes out square.</summary>
    private const double MaxLat = 85.05112878;
    private const double Deg = Math.PI / 180;

    /// <summary>One square of the world, drawn in 0..Extent units; any of its layers may be missing.</summary>
    public sealed record Tile(double Extent, Geometry? Land, Geometry? Water, Geometry? Borders);

    private sealed record Data(double[][] land, double[][] borders);

    private static readonly Lazy<Data?> Raw = new(() =>
    {
        using var s = typeof(WorldMap).Assembly.GetManifestResourceStream("ZensaVio.Overlay.world_map.json");
        return s is null ? null : JsonSerializer.Deserialize<Data>(s);
    });

    private static readonly Lazy<Tile?> Whole = new(() => Raw.Value is { } d
        ? new Tile(Size, Shape(d.land, closed: true), null, Shape(d.borders, closed: false))
        : null);

    /// <summary>The deepest zoom with tiles: 0 with the world's data, -1 without any.</summary>
    public static int MaxZoom => Raw.Value is null ? -1 : 0;

    /// <summary>World units in one nautical mile at a latitude: 256 / 21,600 at the equator, twice that at 60°.</summary>
    public static double UnitsPerNm(double lat) => Size / (360 * 60 * Math.Cos(Math.Clamp(lat, -MaxLat, MaxLat) * Deg));

    /// <summary>A place in world units: x from 0 at 180° W, y from 0 at the top.</summary>
    public static Point World(double lat, double lon)
    {
        double phi = Math.Clamp(lat, -MaxLat, MaxLat) * Deg;
        return new Point((lon + 180) / 360 * Size,
                         (1 - Math.Log(Math.Tan(phi) + 1 / Math.Cos(phi)) / Math.PI) / 2 * Size);
    }

    /// <summary>The tile at zoom z, column x, row y; every column at zoom 0 is the one world tile.</summary>
    public static Tile? Get(int z, int x, int y) => z == 0 && y == 0 ? Whole.Value : null;

    /// <summary>The copy of a world point nearest the x of the map's centre, so the map wraps across the date line.</summary>
    public static Point Near(Point p, double cx) => new(p.X - Size * Math.Round((p.X - cx) / Size), p.Y);

    /// <summary>The route's points in world units, each the copy nearest the centre, as its dots are drawn.</summary>
    public static List<Point> RouteLine(IReadOnlyList<MapPoint> route, double cx) =>
        route.Select(p => Near(World(p.Lat, p.Lon), cx)).ToList();

    private static Geometry Shape(double[][] lines, bool closed)
    {
        var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var c = g.Open())
            foreach (var line in lines)
            {
                if (line.Length < 4) continue;
                c.BeginFigure(World(line[1], line[0]), closed, closed);
                var pts = new List<Point>(line.Length / 2);
                for (int i = 2; i + 1 < line.Length; i += 2) pts.Add(World(line[i + 1], line[i]));
                c.PolyLineTo(pts, true, false);
            }
        g.Freeze();
        return g;
    }
}
