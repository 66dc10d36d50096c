using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ZensaVio.Dispatch;

public static class AirportWeather
{
    public const string MetarApi = "https://aviationweather.gov/api/data/metar";
    public const string TafApi = "https://aviationweather.gov/api/data/taf";
    public const double NearbyNm = 30;

    /// <summary>Find the airport on our own filed plan, by ICAO — the one the crew already chose.</summary>
    public static (string Role, BriefAirport Port)? FromPlan(Briefing b, string icao)
    {
        if (b is null) return null;
        // Only plan airports that carry weather are matched.
        foreach (var (role, port)in new[] { ("Departure", b.Origin), ("Arrival", b.Destination), ("Alternate", b.Alternate) })
            if (port is { Wx: not null } && string.Equals(port.Icao, icao, StringComparison.OrdinalIgnoreCase))
                return (role, port);
        return null;
    }

    /// <summary>The one place that knows the sim's runways.</summary>
    static readonly object SharedGate = new();
    static Dictionary<string, List<RunwayEnd>>? _shared;
    /// <summary>
    /// Ends read directly from the sim, per ICAO. These answer before Shared() has loaded
    /// and take precedence over our own data for the airports they cover.
    /// </summary>
    static readonly Dictionary<string, List<RunwayEnd>> FromSim = new(StringComparer.OrdinalIgnoreCase);

    public static Dictionary<string, List<RunwayEnd>> Shared(string path)
    {
        // The file is loaded once on first call. A path passed in later calls is ignored.
        lock (SharedGate) return _shared ??= LoadRunways(path);
    }

    public static void SetFromSim(string icao, List<RunwayEnd> ends)
    {
        // Empty ICAO codes or empty lists are ignored, so they can't hide our own data.
        if (icao is not { Length: > 0 } || ends is not { Count: > 0 }) return;
        lock (SharedGate) FromSim[icao.Trim()] = ends;
    }

    public static void ClearFromSim() { lock (SharedGate) FromSim.Clear(); }
    /// <summary>Truth beats coverage: only when the sim actually answered for this exact
    /// airport may it overrule our own data, gaps and all.</summary>
    public static bool HasFromSim(string icao) { lock (SharedGate) return FromSim.ContainsKey(icao ?? ""); }
    public static bool HasAnyFromSim() { lock (SharedGate) return FromSim.Count > 0; }

    public static List<RunwayEnd>? EndsFor(IReadOnlyDictionary<string, List<RunwayEnd>>? ours, string? icao)
    {
        if (icao is not { Length: > 0 }) return null;
        icao = icao.Trim();
        lock (SharedGate)
            if (FromSim.TryGetValue(icao, out var live)) return live;
        return ours is not null && ours.TryGetValue(icao, out var e) ? e : null;
    }

    /// <summary>
    /// Sim runway rows → our RunwayEnds. The reciprocal heading is re-derived as the
    /// rounded heading plus 180.
    /// </summary>
    public static List<RunwayEnd> FromSimRunways(IEnumerable<(double Lat, double Lon, double OppositeLat, double OppositeLon, string Ident, string Reciprocal, int LengthFt, double Heading, string Surface)> runways, IReadOnlyList<RunwayEnd>? ours)
    {
        var outs = new List<RunwayEnd>();
        foreach (var (lat, lon, oppositeLat, oppositeLon, ident, reciprocal, lengthFt, heading, surface) in runways)
        {
            // The heading is wrapped into 0..360 before rounding, so -5 becomes 355.
            var hdg = (int)Math.Round(((heading % 360) + 360) % 360);
            var rec = (hdg + 180) % 360;

            // Elevation isn't in the dump, but our own data knows it for most ends.
            int? E(string id) => Ours(id)?.ElevationFt;
            // Elevations are borrowed from our own ends by matching ident. They stay null where
            // our data has no such end.
            outs.Add(new RunwayEnd(ident, hdg, false, lengthFt, surface, reciprocal, E(ident), E(reciprocal), lat, lon, oppositeLat, oppositeLon));
            if (reciprocal.Length > 0)
                outs.Add(new RunwayEnd(reciprocal, rec, false, lengthFt, surface, ident, E(reciprocal), E(ident), oppositeLat, oppositeLon, lat, lon));
        }
        return outs;


        RunwayEnd? Ours(string id)
        {
            if (ours is null) return null;
            foreach (var e in ours)
                if (string.Equals(e.Ident, id, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }
    }

    /// <summary>
    /// Load the runway file: one RunwayEnd per listed end, each taking its own heading
    /// literally. A '~' before a heading marks it as approximate.
    /// </summary>
    public static Dictionary<string, List<RunwayEnd>> LoadRunways(string path)
    {
        var byAirport = new Dictionary<string, List<RunwayEnd>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return byAirport;
        foreach (var line in File.ReadLines(path))
        {
            // Empty lines and lines starting with '#' are skipped. Lines with fewer than 7
            // tab-separated fields are skipped too.
            if (line.Length == 0 || line[0] == '#') continue;
            var f = line.Split('\t');
            if (f.Length < 7) continue;
            // Fields: 0 ICAO, 1 ident, 2 heading, 3 opposite ident, 4 opposite heading, 5 length,
            // 6 surface, 7 and 8 elevations, 9–12 the coordinates of this end, then of the
            // opposite end. Anything missing or not parsing becomes null.
            int? len = int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null;
            int? elevation = f.Length > 7 && int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var e) ? e : null;
            int? elevationOpp = f.Length > 8 && int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out var eo) ? eo : null;
            double? Pos(int i) => f.Length > i && double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            if (!byAirport.TryGetValue(f[0], out var list)) byAirport[f[0]] = list = [];
            Add(list, f[1], f[2], len, f[6], f[3], elevation, elevationOpp, Pos(9), Pos(10), Pos(11), Pos(12));
            // The opposite end is added only when it has an ident. Its elevations and coordinates
            // are swapped.
            if (f[3].Length > 0) Add(list, f[3], f[4], len, f[6], f[1], elevationOpp, elevation, Pos(11), Pos(12), Pos(9), Pos(10));
        }
        return byAirport;
    }

    /// <summary>
    /// Adds one runway end. A heading prefixed with '~' is approximate; a heading that
    /// doesn't parse adds nothing.
    /// </summary>
    static void Add(List<RunwayEnd> list, string ident, string heading, int? length, string surface, string opposite, int? elevation, int? oppositeElevation, double? lat = null, double? lon = null, double? oppositeLat = null, double? oppositeLon = null)
    {
        var approx = heading.StartsWith('~');
        var raw = approx ? heading[1..] : heading;
        // An unparsable heading drops only this end. The other end of the line is still added.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) return;
        list.Add(new RunwayEnd(ident, (int)Math.Round(((h % 360) + 360) % 360), approx, length, surface, opposite, elevation, oppositeElevation, lat, lon, oppositeLat, oppositeLon));
    }

    public static List<RunwayInfo> Runways(IReadOnlyList<RunwayEnd> ends)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outs = new List<RunwayInfo>();
        foreach (var e in ends ?? [])
        {
            // The two idents are put in order to build the key, so both ends of one runway give
            // the same key and the runway is listed once.
            var key = string.CompareOrdinal(e.Ident, e.Opposite) <= 0 ? $"{e.Ident}/{e.Opposite}" : $"{e.Opposite}/{e.Ident}";
            if (!seen.Add(key)) continue;
            // When an elevation is missing, this end is treated as the low end.
            var h = e.ElevationFt is null || e.OppositeElevationFt is null || e.ElevationFt <= e.OppositeElevationFt;
            var (lowId, lowElev, highId, highElev) = h
                ? (e.Ident, e.ElevationFt, e.Opposite, e.OppositeElevationFt)
                : (e.Opposite, e.OppositeElevationFt, e.Ident, e.ElevationFt);
            // grade is rise/run — rise is the change in elevation — so it's always the lower
            // end of the runway to the higher.
            var grade = lowElev is not null && highElev is not null && e.LengthFt is > 0
                ? Math.Round(((highElev.Value - lowElev.Value) * 100.0) / e.LengthFt.Value, 1) : (double?)null;
            // The far end's own heading, else this end's heading plus 180.
            var oppositeHdg = ends.FirstOrDefault(x => string.Equals(x.Ident, e.Opposite, StringComparison.OrdinalIgnoreCase))?.HeadingTrue
            ?? (e.HeadingTrue + 180) % 360;
            var (headLow, headHigh) = h ? (e.HeadingTrue, oppositeHdg) : (oppositeHdg, e.HeadingTrue);
            // No reciprocal → single-end: don't print "25/".
            outs.Add(new RunwayInfo(e.Opposite.Length > 0 ? key : e.Ident, e.LengthFt, e.Surface, lowId, lowElev, highId, highElev, grade, headLow, headHigh));
        }
        return [.. outs.OrderByDescending(r => r.LengthFt ?? 0)];
    }

    /// <summary>
    /// Everything we know about the airport, for the map. Where the far end's coordinates
    /// exist the runway is a true segment between them — threshold-to-threshold. Where all
    /// there is is a length and a heading it falls back to a bar of that length about the
    /// airport reference point.
    /// </summary>
    public static List<MapRunway> ForMap(IReadOnlyList<RunwayEnd> ends, double lat, double lon)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outs = new List<MapRunway>();
        foreach (var e in ends ?? [])
        {
            var key = string.CompareOrdinal(e.Ident, e.Opposite) <= 0 ? $"{e.Ident}/{e.Opposite}" : $"{e.Opposite}/{e.Ident}";
            if (!seen.Add(key)) continue;

            if (e.HasEnds)
            {
                // A runway whose segment centre sits well away from the field is dropped.
                if (!double.IsNaN(lat) && !double.IsNaN(lon) && Nm(lat, lon, (e.Lat!.Value + e.OppositeLat!.Value) / 2, (e.Lon!.Value + e.OppositeLon!.Value) / 2) > 5 + (e.LengthFt ?? 0) / 12152.0)
                    continue;
                outs.Add(new(e.Lat!.Value, e.Lon!.Value, e.OppositeLat!.Value, e.OppositeLon!.Value, e.LengthFt, e.Surface, e.Ident, e.Opposite, true));
                continue;
            }
            if (e.LengthFt is not { } lf || lf <= 0 || double.IsNaN(lat) || double.IsNaN(lon)) continue;
            // Half the length in nm becomes degrees at 60 nm per degree. Longitude is stretched by
            // 1/cos(lat), and is held at 0 near a pole, where that would blow up.
            var half = lf / 2.0 / 6076.12; // nm
            var rad = e.HeadingTrue * Math.PI / 180;
            var dLat = half / 60 * Math.Cos(rad);
            var cosLat = Math.Cos(lat * Math.PI / 180);
            var dLon = Math.Abs(cosLat) < 1e-6 ? 0 : half / 60 * Math.Sin(rad) / cosLat;
            // The bar is centred on the reference point and marked false, meaning it is not
            // surveyed ends.
            outs.Add(new(lat - dLat, lon - dLon, lat + dLat, lon + dLon, lf, e.Surface, e.Ident, e.Opposite.Length > 0 ? e.Opposite : "", false));
        }
        return [.. outs.OrderByDescending(r => r.LengthFt ?? 0)];
    }

    /// <summary>Pick the runway into the wind. Among ends within 3 kt of the best headwind, prefer hard surfaces, then length.</summary>
    public static FavouredRunway? IntoWind(MetarReport m, IReadOnlyList<RunwayEnd> ends)
    {
        // No direction, or zero wind, means calm or variable wind, so there is no runway to
        // favour.
        if (m?.WindDir is null || m.WindKt == 0 || ends is null || ends.Count == 0) return null;
        // Ends with surface "W" are left out unless every end is "W". That way an airport with
        // only water lanes still gets a pick.
        var scored = (ends.Any(e => e.Surface != "W") ? ends.Where(e => e.Surface != "W").ToList() : ends.ToList())
            .Select(e => (End: e, Wind: OnHeading(m, e.Ident, e.HeadingTrue))).ToList();
        var best = scored.Max(s => s.Wind.Head);
        // Ends scoring within 3 kt of the best headwind count as equal on wind. Among them the
        // order is hard surface first, then length, and headwind only breaks the remaining ties.
        var pick = scored.Where(s => s.Wind.Head >= best - 3).OrderByDescending(s => s.End.Surface == "H").ThenByDescending(s => s.End.LengthFt ?? 0).ThenByDescending(s => s.Wind.Head).First();
        // The light-wind flag is raised below 5 kt.
        return new FavouredRunway(pick.Wind, pick.End.Approx, pick.End.LengthFt, pick.End.Surface, pick.End.Opposite, m.WindKt < 5, pick.End.ElevationFt, pick.End.SlopePct);
    }

    public static RunwayWind OnHeading(MetarReport m, string ident, int headingTrue)
    {
        // Headwind is the cosine part and crosswind the sine part of the angle between wind and
        // runway. For wind 270 at 10 kt on heading 240: ang = 30°, head = 9, cross = 5 from the
        // right. A tailwind shows up as a negative head.
        var ang = ((m.WindDir ?? 0) - headingTrue) * Math.PI / 180;
        var head = (int)Math.Round(m.WindKt * Math.Cos(ang));
        var cross = m.WindKt * Math.Sin(ang);
        var crossKt = (int)Math.Round(Math.Abs(cross));
        // The gust crosswind uses the same angle applied to the gust speed. It is null when no
        // gust was reported.
        return new RunwayWind(ident, headingTrue, head, crossKt, crossKt == 0 ? "" : cross > 0 ? "right" : "left", m.GustKt is { } g ? (int)Math.Round(Math.Abs(g * Math.Sin(ang))) : null);
    }

    /// <summary>Live report for the station the crew typed; else nearest station inside 30 nm.</summary>
    public static async Task<LiveMetar?> FetchAsync(HttpClient http, string icao, double? lat, double? lon, CancellationToken ct = default)
    {
        // The exact-station match has to be checked, because the service may return other
        // stations. An exact hit reports a distance of 0.
        var exact = (await Ask(http, $"{MetarApi}?ids={Uri.EscapeDataString(icao)}&format=json", ct)).FirstOrDefault(r => string.Equals(r.Station, icao, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return new LiveMetar(exact.Raw, exact.Station, exact.Name, 0, exact.Observed);
        if (lat is not { } la || lon is not { } lo) return null;
        return (await AskBoxes(http, MetarApi, la, lo, "rawOb", ct))
            .Select(r => r with { DistanceNm = Nm(la, lo, r.Lat, r.Lon) })
            .Where(r => r.DistanceNm <= NearbyNm).OrderBy(r => r.DistanceNm)
            .Select(r => new LiveMetar(r.Raw, r.Station, r.Name, Math.Round(r.DistanceNm, 1), r.Observed)).FirstOrDefault();
    }

    /// <summary>Decode the current TAF (exact ICAO, else nearest inside 30 nm); null when none decodes.</summary>
    public static async Task<TafReport?> FetchTafAsync(HttpClient http, string icao, double? lat, double? lon, DateTime nowUtc, CancellationToken ct = default)
    {
        var exact = (await Ask(http, $"{TafApi}?ids={Uri.EscapeDataString(icao)}&format=json", ct, "rawTAF")).FirstOrDefault(r => string.Equals(r.Station, icao, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            var t = Taf.Decode(exact.Raw, nowUtc);
            if (t is not null) return t with { StationName = exact.Name };
        }
        if (lat is not { } la || lon is not { } lo) return null;
        foreach (var r in (await AskBoxes(http, TafApi, la, lo, "rawTAF", ct))
                 .Select(r => r with { DistanceNm = Nm(la, lo, r.Lat, r.Lon) })
                 .Where(r => r.DistanceNm <= NearbyNm).OrderBy(r => r.DistanceNm))
        {
            var t = Taf.Decode(r.Raw, nowUtc);
            if (t is not null) return t with { StationName = r.Name, DistanceNm = Math.Round(r.DistanceNm, 1) };
        }
        return null;
    }

    /// <summary>Bounding boxes covering every point within 30 nm — longitude margin widens toward the pole (min ratio 0.02).</summary>
    public static List<string> BoxesFor(double la, double lo)
    {
        static string F(double l, double m, double n, double o) => string.Join(",", new[] { l, m, n, o }.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
        var dLat = NearbyNm / 60.0;
        // The margin is measured at the edge of the box nearest the pole, where a degree of
        // longitude is shortest. At la = 50: dLat = 0.5, cos(50.5°) ≈ 0.636, so dLon ≈ 0.786°. The
        // 89° cap and the 0.02 floor keep the value finite near a pole, and 180 caps it at the
        // whole globe.
        var dLon = Math.Min(180, NearbyNm / (60.0 * Math.Max(0.02, Math.Cos(Math.Min(89, Math.Abs(la) + dLat) * Math.PI / 180))));
        var s = Math.Max(-90, la - dLat); var n = Math.Min(90, la + dLat);
        var w = lo - dLon; var e = lo + dLon;
        // The box fits inside ±180, so a single box is enough.
        if (w >= -180 && e <= 180) return [F(s, w, n, e)];
        // The box overhangs on both sides, so one full band of longitude covers it.
        if (w < -180 && e > 180) return [F(s, -180, n, 180)];
        // The box crosses the antimeridian once, so it is split in two. For example, lo = 179.5
        // with dLon = 0.786 gives boxes 178.714..180 and -180..-179.714.
        return w < -180 ? [F(s, -180, n, e), F(s, w + 360, n, 180)] : [F(s, w, n, 180), F(s, -180, n, e - 360)];
    }

    static async Task<List<Row>> AskBoxes(HttpClient http, string api, double la, double lo, string field, CancellationToken ct)
    {
        var all = new List<Row>();
        foreach (var b in BoxesFor(la, lo)) all.AddRange(await Ask(http, $"{api}?bbox={b}&format=json", ct, field));
        return all;
    }

    static async Task<List<Row>> Ask(HttpClient http, string url, CancellationToken ct, string field = "rawOb")
    {
        using var res = await http.GetAsync(url, ct);
        // 204 means no report, so an empty list comes back. Other failure statuses throw.
        if (res.StatusCode == HttpStatusCode.NoContent) return [];
        res.EnsureSuccessStatusCode();
        return Parse(await res.Content.ReadAsStringAsync(ct), field);
    }

    public static List<Row> ParseForTest(string json, string field = "rawOb") => Parse(json, field);

    static List<Row> Parse(string json, string field)
    {
        var outs = new List<Row>();
        if (string.IsNullOrWhiteSpace(json)) return outs;
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return outs;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var raw = Text(e, field);
            var icao = Text(e, "icaoId");
            // Rows without report text or an ICAO are dropped. Missing coordinates become NaN, and
            // a missing observation time becomes DateTime.MinValue.
            if (raw.Length == 0 || icao.Length == 0) continue;
            var lat = Num(e, "lat"); var lon = Num(e, "lon");
            var obs = e.TryGetProperty("obsTime", out var t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt64(out var secs)
                ? DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime : DateTime.MinValue;
            outs.Add(new Row(raw, icao.ToUpperInvariant(), Text(e, "name"), lat, lon, obs));
        }
        return outs;
    }

    static string Text(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static double Num(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

    /// <summary>Nautical miles between two points. Stations without coordinates carry NaN — keep them out.</summary>
    public static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        // Returning MaxValue instead of NaN matters because NaN fails every comparison. With
        // MaxValue, a station without coordinates fails the `<= NearbyNm` filter and sorts last.
        if (double.IsNaN(lat2) || double.IsNaN(lon2)) return double.MaxValue;
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // This is the haversine formula. 6880.13 is twice a mean Earth radius of about 3440 nm,
        // because the formula takes 2·R·asin. Clamping to 1 keeps rounding error from sending asin
        // out of its domain.
        return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    public sealed record Row(string Raw, string Station, string Name, double Lat, double Lon, DateTime Observed, double DistanceNm = 0);
}
