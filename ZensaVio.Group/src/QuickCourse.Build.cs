using System.Text.Json;
using ZensaVio.Shared;

namespace ZensaVio.Group;

/// <summary>
/// Laying out a quick course on the fly: a circuit of gates drawn from a few shapes, turned to the
/// heading, sized and mirrored by a seed, and kept only when every gate is clear of what the caller
/// says it must keep clear of.
/// </summary>
public static partial class QuickCourse
{
    /// <summary>The shapes a circuit is drawn from, in nm: x to the right of the heading, y along it.</summary>
    static readonly (string Name, (double, double)[] Corners)[] Shapes =
    [
        ("oval", [(0, 6), (3, 7.5), (5.5, 5), (5.5, 0), (3, -2.5), (0, -3.5)]),
        ("triangle", [(0, 7), (6, 1), (1.5, -3.5)]),
        ("dogleg", [(0, 5), (3, 8), (6, 5), (6, -1), (2, -3.5)]),
        ("box", [(0, 6), (5, 6), (5, -3), (0.5, -3.5)]),
    ];

    const int Tries = 24;
    /// <summary>How far from the spot asked for <see cref="RaceNear"/> looks for a circuit that fits.</summary>
    public const double NearNm = 12;

    /// <summary>The length of one lap along the points, in nm.</summary>
    public static double LapNm(IReadOnlyList<Point> course)
    {
        double nm = 0;
        for (int i = 1; i < course.Count; i++) nm += RouteMath.Haversine(course[i - 1].Lat, course[i - 1].Lon, course[i].Lat, course[i].Lon);
        return nm;
    }

    /// <summary>The point <paramref name="nm"/> ahead of a position along a heading (degrees true).</summary>
    public static (double Lat, double Lon) Ahead(double lat, double lon, double hdg, double nm)
    {
        double r = Math.PI / 180, d = nm / RouteMath.EarthRadiusNm, h = hdg * r, la = lat * r;
        double lat2 = Math.Asin(Math.Sin(la) * Math.Cos(d) + Math.Cos(la) * Math.Sin(d) * Math.Cos(h));
        double lon2 = lon * r + Math.Atan2(Math.Sin(h) * Math.Sin(d) * Math.Cos(la), Math.Cos(d) - Math.Sin(la) * Math.Sin(lat2));
        return (lat2 / r, LonWrap.Wrap(lon2 / r));
    }

    /// <summary>
    /// A circuit centred on the spot, its start arch facing the heading, every gate passing
    /// <paramref name="clear"/>; null when no shape, size or hand tried fits. A lap ends back at the
    /// start arch; otherwise the finish is a gate just past it.
    /// </summary>
    public static Built? Race(string seed, double lat, double lon, double hdg, Func<double, double, bool> clear, bool lap = false)
    {
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || Math.Abs(lat) > 80) return null;
        var rng = new HuntPlan.Rng(seed);
        for (int t = 0; t < Tries; t++)
        {
            var (name, corners) = Shapes[(int)(rng.NextDouble() * Shapes.Length)];
            double k = 0.8 + rng.NextDouble() * 0.6;
            bool right = rng.NextDouble() < 0.5;
            var track = Track(k, corners);
            if (lap) track = [.. track.SkipLast(2), (0, 0)];
            if (!right) track = [.. track.Select(p => (-p.Item1, p.Item2))];
            // Centred on the spot: the track's middle goes there.
            double cx = track.Average(p => p.Item1), cy = track.Average(p => p.Item2);
            double h = hdg * Math.PI / 180, cos = Math.Max(0.05, Math.Cos(lat * Math.PI / 180));
            var points = track.Select(p =>
            {
                double x = p.Item1 - cx, y = p.Item2 - cy;
                double east = x * Math.Cos(h) + y * Math.Sin(h), north = -x * Math.Sin(h) + y * Math.Cos(h);
                return new Point(Math.Round(lat + north / 60, 6), Math.Round(LonWrap.Wrap(lon + east / (60 * cos)), 6));
            }).ToList();
            if (!points.All(p => clear(p.Lat, p.Lon))) continue;
            bool rightHand = Cross(track[0], track[1], track[2]) < 0;
            return new Built(points, Math.Round(LapNm(points), 1), points.Count - 1, name, rightHand);
        }
        return null;
    }

    /// <summary>A race circuit at the spot, or else the nearest one that fits within <see cref="NearNm"/>;
    /// <paramref name="moved"/> is how far from the spot it was laid.</summary>
    public static Built? RaceNear(string seed, double lat, double lon, double hdg, Func<double, double, bool> clear, out double moved)
    {
        moved = 0;
        if (Race(seed, lat, lon, hdg, clear) is { } here) return here;
        for (double nm = 3; nm <= NearNm; nm += 3)
            for (int b = 0; b < 360; b += 45)
            {
                var (la, lo) = Ahead(lat, lon, hdg + b, nm);
                if (Race(seed + "|" + nm + "|" + b, la, lo, hdg, clear) is { } built) { moved = nm; return built; }
            }
        return null;
    }

    /// <summary>The points as the page and the card carry them: [{lat, lon}].</summary>
    public static object Payload(IReadOnlyList<Point> points) => points.Select(p => new { lat = p.Lat, lon = p.Lon }).ToArray();

    /// <summary>The points <see cref="Payload"/> wrote, up to <paramref name="max"/>; null when there are none that read.</summary>
    internal static List<Point>? ReadPoints(JsonElement e, int max)
    {
        if (e.ValueKind != JsonValueKind.Array) return null;
        List<Point> pts = [];
        foreach (var x in e.EnumerateArray().Take(max))
        {
            if (x.ValueKind != JsonValueKind.Object) continue;
            double la = NumGetS("lat", x), lo = NumGetSt("lon", x);
            if (double.IsFinite(la) && double.IsFinite(lo) && Math.Abs(la) <= 90 && Math.Abs(lo) <= 180) pts.Add(new Point(la, lo));
        }
        return pts.Count > 0 ? pts : null;
    }
}
