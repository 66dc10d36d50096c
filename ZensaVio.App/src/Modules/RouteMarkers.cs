using ZensaVio.Shared;

namespace ZensaVio.App.Modules;

/// <summary>
/// The markers ZENSAVIO puts along a route in the sim: the kinds a plan can give an airport or a
/// leg, the opening of a race gate, and how far along a marked course the aircraft is.
/// </summary>
public static class RouteMarkers
{
    /// <summary>The kinds of marker: at an airport, or along the leg that leaves it.</summary>
    public static readonly IReadOnlyList<MarkerKind> Kinds =
    [
        new("beam", "Beam", "Light beam", "A beam of light over the airport, seen from far off", true, false),
        new("balloon", "Balloon", "Balloon", "A balloon over the airport", true, false),
        new("race", "Race", "Air race", "A start arch at the departure, gates along the leg and a finish arch at the arrival", false, true),
    ];

    /// <summary>The kind with this key, or null.</summary>
    public static MarkerKind? Kind(string key) => Kinds.FirstOrDefault(k => k.Key == key);

    /// <summary>Whether a route point is an airport's code rather than a fix.</summary>
    public static bool IsAirportCode(string code) => AirportCode.Is(code);

    /// <summary>A race gate's opening: half its width in metres and its top in feet above its ground; null for a kind that is no gate.</summary>
    public static (double Width, double Height)? GateSize(string kind) => kind switch
    {
        "start" or "finish" => (100, 300),
        "towers" => (60, 300),
        _ => null,
    };

    /// <summary>
    /// How far along a course the aircraft is, in nm: its nearest point on the course. In the air the
    /// stretch near where it was last wins over one as near further along, so a course that passes
    /// back by itself doesn't jump.
    /// </summary>
    public sealed class Progress
    {
        private double? _last;

        public void Reset() => _last = null;

        public double Along(MarkerCourse course, double lat, double lon, bool onGround)
        {
            var p = course.Points;
            if (p.Count < 2) return 0;
            double best = 0, bestD = double.MaxValue;
            for (var i = 1; i < p.Count; i++)
            {
                // a flat frame at the stretch's start, in nm
                var k = Math.Cos(p[i - 1].Lat * Math.PI / 180);
                double ex = LonWrap.Diff(p[i].Lon, p[i - 1].Lon) * 60 * k, ey = (p[i].Lat - p[i - 1].Lat) * 60;
                double px = LonWrap.Diff(lon, p[i - 1].Lon) * 60 * k, py = (lat - p[i - 1].Lat) * 60;
                var len2 = ex * ex + ey * ey;
                var u = len2 > 0 ? Math.Clamp((px * ex + py * ey) / len2, 0, 1) : 0;
                var d = Math.Sqrt(Math.Pow(px - u * ex, 2) + Math.Pow(py - u * ey, 2));
                var along = course.CumNm[i - 1] + u * (course.CumNm[i] - course.CumNm[i - 1]);
                if (!onGround && _last is { } last) d += Math.Max(0, Math.Abs(along - last) - 2);
                if (d < bestD) (bestD, best) = (d, along);
            }
            _last = best;
            return best;
        }
    }
}
