/*
 * Builds and scores a timed treasure hunt around a centre point. Make puts treasures inside a
 * circle, first at supplied landmarks and then at seeded random points, keeping them spaced apart
 * and away from airports. The scoring helpers take a found list indexed like Treasures. Payload
 * writes a hunt with short keys, and Read rebuilds a hunt from JSON using those keys, clamping
 * each number into range and skipping bad treasures.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ZensaVio.Shared;

namespace ZensaVio.Group;

public static class HuntPlan
{
    public sealed record Treasure(double Lat, double Lon, int Worth, string Name = "");
    public sealed record Hunt(double Lat, double Lon, int RadiusNm, int Minutes, IReadOnlyList<Treasure> Treasures);

    public sealed class Rng
    {
        /// <summary>
        /// The state moves forward by a fixed step on each call, so the same seed string always
        /// gives the same sequence.
        /// </summary>
        private ulong _s;
        public Rng(string seed)
        {
            // FNV-1a 64-bit hash of the seed's UTF-8 bytes; a null seed hashes the same as an
            // empty one.
            ulong h = 14695981039346656037UL;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(seed ?? ""))
            {
                h ^= b;
                h *= 1099511628211UL;
            }
            _s = h;
        }
        public ulong NextU64()
        {
            // SplitMix64: adds the golden-ratio step to the state, then mixes the result with
            // shifts and multiplies.
            ulong z = _s += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
        /// <summary>
        /// Keeps the top 53 bits and scales them by 2^-53, which gives a value in [0, 1) that a
        /// double holds exactly.
        /// </summary>
        public double NextDouble() => (NextU64() >> 11) * (1.0 / 9007199254740992.0);
    }

    public const int MinTreasures = 1, MaxTreasures = 30, DefaultTreasures = 30;
    public const int MinRadiusNm = 5, MaxRadiusNm = 50, DefaultRadiusNm = 5;
    public const int MinMinutes = 5, MaxMinutes = 60, DefaultMinutes = 10;
    public const int MinWorth = 1, MaxWorth = 3;
    public const int MaxNameLength = 24;
    public const double MinApartNm = 2.0;
    public const double AirportClearNm = 1.0;
    public const double FoundNm = 0.3;
    public const double FoundAglFt = 3000.0;
    public const double EdgeSlackNm = 0.5;

    /// <summary>
    /// Minimum spacing is a fifth of the radius, held between 1 and 2 nm: radius 5 gives 1, and
    /// radius 20 gives 4, which is clamped to 2.
    /// </summary>
    public static double ApartNm(double radiusNm) => Math.Clamp(radiusNm / 5, 1, 2);

    // Every treasure is worth 1, however far it lies from the centre.
    public static int WorthAt(double distanceNm, double radiusNm) => 1;

    public static Hunt? Make(double lat, double lon, int radiusNm, int minutes, int count, string seed,
        IReadOnlyList<Airport>? airports = null, IReadOnlyList<Landmark>? landmarks = null)
    {
        // A centre beyond 85 degrees of latitude is refused with null.
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || Math.Abs(lat) > 85 || Math.Abs(lon) > 180) return null;
        radiusNm = Math.Clamp(radiusNm, 5, 50);
        minutes = Math.Clamp(minutes, 5, 60);
        count = Math.Clamp(count, 1, 30);

        var list = new List<Treasure>();
        double apart = ApartNm(radiusNm);
        // Reads list as it grows, so each treasure that is accepted also constrains the ones after
        // it.
        bool IsApart(double pLat, double pLon) => list.All(t => RouteMath.Haversine(t.Lat, t.Lon, pLat, pLon) >= apart);

        // Landmarks are placed first, so real places are used before random
        // points. Each one still has to lie within the radius and apart from
        // the treasures already chosen.
        foreach (var mark in landmarks ?? Array.Empty<Landmark>())
        {
            if (list.Count >= count) break;
            if (!double.IsFinite(mark.Lat) || !double.IsFinite(mark.Lon)) continue;
            double dist = RouteMath.Haversine(lat, lon, mark.Lat, mark.Lon);
            if (dist > radiusNm) continue;
            if (!IsApart(mark.Lat, mark.Lon)) continue;
            list.Add(new Treasure(Round(mark.Lat), Round(mark.Lon), WorthAt(dist, radiusNm), Validation.Printable(mark.Name, MaxNameLength)));
        }

        var rng = new Rng(seed);
        double coslat = Math.Cos(lat * Math.PI / 180);
        // The number of tries is capped at 400 per wanted treasure, so a crowded area can end with
        // fewer than count treasures.
        for (int tries = 0; list.Count < count && tries < 400 * count; tries++)
        {
            // Taking the square root of a uniform draw spreads points evenly over the disc's area
            // instead of bunching them at the centre; a draw of 0.25 gives half the radius.
            double r = radiusNm * Math.Sqrt(rng.NextDouble());
            double a = rng.NextDouble() * 2 * Math.PI;
            // One degree of latitude is 60 nm. A longitude degree shrinks with cos(lat), and the
            // 0.05 floor keeps the offset finite near the poles.
            double la = lat + r * Math.Cos(a) / 60.0;
            double lo = LonWrap.Wrap(lon + r * Math.Sin(a) / (60.0 * Math.Max(0.05, coslat)));
            if (Math.Abs(la) > 85 || Math.Abs(lo) > 180) continue;
            double dist = RouteMath.Haversine(lat, lon, la, lo);
            // The flat offset is checked again with Haversine, so points that land just past the
            // radius are dropped.
            if (dist > radiusNm) continue;
            if (!IsApart(la, lo)) continue;
            // Random points within 1 nm of any airport are skipped; landmarks get no such check.
            if (airports != null && airports.Any(a_ => RouteMath.Haversine(a_.Lat, a_.Lon, la, lo) < 1.0)) continue;
            list.Add(new Treasure(Round(la), Round(lo), WorthAt(dist, radiusNm)));
        }
        // Null when not a single treasure could be placed.
        if (list.Count == 0) return null;
        return new Hunt(Round(lat), Round(lon), radiusNm, minutes, list);
    }

    public sealed record Landmark(string Name, double Lat, double Lon);
    public sealed record Airport(double Lat, double Lon);

    private static double Round(double v) => Math.Round(v, 5);

    public static bool Found(Treasure t, double lat, double lon, double aglFt)
        => double.IsFinite(lat) && double.IsFinite(lon) && double.IsFinite(aglFt)
           && aglFt < FoundAglFt && RouteMath.Haversine(t.Lat, t.Lon, lat, lon) <= FoundNm;

    /// <summary>
    /// Index of the closest unfound treasure, or -1 when none is left. A tie keeps the lower index
    /// because the comparison is strict. Indexes past the end of found count as unfound.
    /// </summary>
    public static int Nearest(Hunt h, IReadOnlyList<bool> found, double lat, double lon)
    {
        int best = -1; double bd = double.MaxValue;
        for (int i = 0; i < h.Treasures.Count; i++)
        {
            if (i < found.Count && found[i]) continue;
            double d = RouteMath.Haversine(lat, lon, h.Treasures[i].Lat, h.Treasures[i].Lon);
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    // The nearest treasures still unfound, closest first, only those within
    // withinNm and at most max of them.
    public static List<int> NearestUnfound(Hunt h, IReadOnlyList<bool> found, double lat, double lon, int max, double withinNm)
        => Enumerable.Range(0, h.Treasures.Count)
            .Where(i => i >= found.Count || !found[i])
            .Select(i => (i, d: RouteMath.Haversine(lat, lon, h.Treasures[i].Lat, h.Treasures[i].Lon)))
            .Where(x => x.d <= withinNm)
            .OrderBy(x => x.d).ThenBy(x => x.i)
            .Take(max).Select(x => x.i).ToList();

    /// <summary>
    /// The limit is inclusive: exactly h.Minutes still counts as in time.
    /// </summary>
    public static bool InTime(Hunt h, TimeSpan sinceWheelsUp) => sinceWheelsUp <= TimeSpan.FromMinutes(h.Minutes);

    public static int WorthFound(Hunt h, IReadOnlyList<bool> found)
    {
        int w = 0;
        // Treasures past the end of found add nothing.
        for (int i = 0; i < h.Treasures.Count && i < found.Count; i++) if (found[i]) w += h.Treasures[i].Worth;
        return w;
    }

    public static Hunt? Read(JsonElement e)
    {
        // Gives NaN for a missing, non-number or non-finite value, so the checks below handle all
        // three the same way.
        double D(JsonElement s, string n) => s.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : double.NaN;
        if (e.ValueKind != JsonValueKind.Object) return null;
        double lat = D(e, "lat"), lon = D(e, "lon"), r = D(e, "radiusNm"), min = D(e, "minutes");
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180) return null;
        if (!double.IsFinite(r) || !double.IsFinite(min)) return null;
        // Rounds half away from zero, then clamps: 12.5 becomes 13, 70 becomes 50, and 2 becomes
        // 5.
        int radius = (int)Math.Clamp(Math.Round(r, MidpointRounding.AwayFromZero), MinRadiusNm, MaxRadiusNm);
        int minutes = (int)Math.Clamp(Math.Round(min, MidpointRounding.AwayFromZero), MinMinutes, MaxMinutes);
        var list = new List<Treasure>();
        if (e.TryGetProperty("t", out var ts) && ts.ValueKind == JsonValueKind.Array)
            foreach (var t in ts.EnumerateArray())
            {
                // Only the first 30 accepted treasures are kept; later entries are ignored even
                // when they are valid.
                if (list.Count >= MaxTreasures) break;
                if (t.ValueKind != JsonValueKind.Object) continue;
                double a = D(t, "lat"), b = D(t, "lon"), w = D(t, "worth");
                if (!double.IsFinite(a) || !double.IsFinite(b) || Math.Abs(a) > 90 || Math.Abs(b) > 180 || !double.IsFinite(w)) continue;
                // Allows half a nm past the radius. Coordinates are stored as given, without
                // rounding.
                if (RouteMath.Haversine(lat, lon, a, b) > radius + 0.5) continue;
                string name = t.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? Validation.Printable(n.GetString(), MaxNameLength) : "";
                // A worth of 2.5 becomes 3, 0 becomes 1, and 7 becomes 3.
                list.Add(new Treasure(a, b, (int)Math.Clamp(Math.Round(w, MidpointRounding.AwayFromZero), MinWorth, MaxWorth), name));
            }
        if (list.Count == 0) return null;
        return new Hunt(lat, lon, radius, minutes, list);
    }

    /// <summary>
    /// Its property names are the keys that Read looks for.
    /// </summary>
    public static object Payload(Hunt h) => new
    {
        lat = h.Lat, lon = h.Lon, radiusNm = h.RadiusNm, minutes = h.Minutes,
        t = h.Treasures.Select(t => new { lat = t.Lat, lon = t.Lon, worth = t.Worth, name = t.Name }).ToArray()
    };
}
