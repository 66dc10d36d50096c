using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;
using ZensaVio.Shared;

namespace ZensaVio.App.Modules;

/// <summary>
/// The few things the debrief needs from the flight data that the pilot
/// record writer doesn't pass on: which runway the aircraft was on at the
/// landing, and the airports the track passed close to.
///
/// Both run off the offline airport database and the runway data, so they
/// work with nothing reachable.
/// </summary>
public sealed class FlightExtras
{
    private const double PassNm = 8;
    private const int PassMax = 12;

    private readonly Func<AirportIndex?> _index;
    private readonly Func<string, List<RunwayEnd>> _runways;
    private readonly Action<string, string> _log;

    // within this of a centreline end counts as 'on that runway'
    private const double StripSlackFt = 1500;
    private const double CentrelineFt = 300;
    private const double LaidOutTieDeg = 5;
    public const double RunwaySearchNm = 6;
    private const double OwnAirportNm = 1;
    private const double AtAirportNm = 2;
    public const double CoarseCentrelineFt = 1500;

    public FlightExtras(Func<AirportIndex?> index, Func<string, List<RunwayEnd>> runways, Action<string, string> log)
    {
        _index = index; _runways = runways; _log = log;
    }

    /// <summary>
    /// Runway, passes and landing score, one object, or null when they could
    /// not be worked out.
    /// </summary>
    public object? For(FlightLog f)
    {
        // Any failure in one of the three parts drops the whole result to null.
        try { return new { runway = Runway(f), passed = Passed(f), landing = LandingScore.Compute(f, Geometry(f)) }; }
        catch (Exception e)
        {
            _log("warn", "the flight's runway and the airports it passed could not be worked out: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// The end designator of the runway the landing was made on.
    /// </summary>
    public string? LandedRunway(FlightLog f)
    {
        // Endwise means the landing ran towards End1, so End2 is the designator landed on.
        try { var p = Pick(f); return p is null ? null : p.Value.Endwise ? p.Value.Runway.End2 : p.Value.Runway.End1; }
        catch (Exception e)
        {
            _log("warn", "the runway the flight landed on could not be worked out: " + e.Message);
            return null;
        }
    }

    public int? ScoreOf(FlightLog f)
    {
        try { return LandingScore.Compute(f, Geometry(f))?.Score; }
        catch (Exception e)
        {
            _log("warn", $"the landing score could not be worked out: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>The runway the landing was made on, oriented and laid out, for the marker on the ground.</summary>
    public RunwayGeo? Geometry(FlightLog f)
    {
        var p = Pick(f);
        // Runways without measured ends get no ground marker, even when Pick chose one.
        if (p is null || !p.Value.Runway.Real) return null;
        var (r, endwise) = p.Value;
        // oriented along the landing, with the strip's ends
        return endwise
            ? new(r.Lat2, r.Lon2, r.Lat1, r.Lon1)
            : new(r.Lat1, r.Lon1, r.Lat2, r.Lon2);
    }

    private object? Runway(FlightLog f)
    {
        var p = Pick(f);
        if (p is null) return null;
        var (r, endwise) = p.Value;
        // endpoints follow the landing direction
        return new
        {
            from = endwise ? r.End2 : r.End1,
            to = endwise ? r.End1 : r.End2,
            lat1 = endwise ? r.Lat2 : r.Lat1,
            lon1 = endwise ? r.Lon2 : r.Lon1,
            lat2 = endwise ? r.Lat1 : r.Lat2,
            lon2 = endwise ? r.Lon1 : r.Lon2,
            lengthFt = r.LengthFt,
            surface = r.Surface, real = r.Real,
        };
    }

    /// <summary>The runway the aircraft was on at the landing.</summary>
    private (MapRunway Runway, bool Endwise)? Pick(FlightLog f)
    {
        var L = f.Landing;
        if (L is null || string.IsNullOrEmpty(L.Icao)) return null;

        // Only here is the landing position passed in. Other callers pass NaN.
        var runways = AirportWeather.ForMap(_runways(L.Icao), L.Lat, L.Lon);
        if (runways is null || runways.Count == 0) return null;

        // A strip is its centreline, with a corridor to each side.
        // Being on it wins over lying in line with the heading only.
        (MapRunway, bool, double)? on = null;
        // (runway, endwise, offset, which end it points at)
        var possible = new List<(MapRunway, bool, double, string)>();

        foreach (var r in runways)
        {
            // walk the aircraft up one end and along it
            foreach (var (endwise, name) in new[] { (true, r.End1), (false, r.End2) })
            {
                double a1 = endwise ? r.Lat1 : r.Lat2, o1 = endwise ? r.Lon1 : r.Lon2;
                double a2 = endwise ? r.Lat2 : r.Lat1, o2 = endwise ? r.Lon2 : r.Lon1;

                // Folds the bearing-minus-heading difference into 0..180 whatever the sign. For
                // example, a bearing of 10 and a heading of 350 give (10 - 350 + 540) % 360 = 200,
                // then 200 - 180 = 20 degrees.
                double diff = Math.Abs(((Bearing(a1, o1, a2, o2) - L.HeadingTrue + 540) % 360) - 180);
                // Only ends within 30 degrees of the landing heading are considered, so the
                // reciprocal end of the same strip drops out here.
                if (diff > 30) continue;

                if (r.Real)
                {
                    var (along, across, len) = AlongAcross(a1, o1, a2, o2, L.Lat, L.Lon);
                    if (along >= -StripSlackFt && along <= len + StripSlackFt && Math.Abs(across) <= CentrelineFt
                        && (on is null || Math.Abs(across) < on.Value.Item3))
                        on = (r, !endwise, Math.Abs(across));
                }
                else
                {
                    // Without measured ends, only the heading agreement can rank this end, so the
                    // angle is kept as its offset.
                    possible.Add((r, !endwise, diff, name));
                }
            }
        }

        if (on is not null) return (on.Value.Item1, on.Value.Item2);
        if (possible.Count == 0) return null;

        // Without a measured strip, take the ends lying closest to the heading;
        // among those, the one the landing record names wins.
        var bestOff = possible.Min(x => x.Item3);
        // Every end within 5 degrees of the best counts as lined up. This lets the recorded runway
        // name break near ties.
        var laidOut = possible.Where(x => x.Item3 <= bestOff + LaidOutTieDeg).ToList();
        // FirstOrDefault on a tuple list gives a default tuple with a null runway, not null. The
        // Item1 test is what detects "no end carries the recorded name".
        var chosen = laidOut.FirstOrDefault(x =>
                         L.Runway.Length > 0 && string.Equals(x.Item4, L.Runway, StringComparison.OrdinalIgnoreCase))
                     is var sameEnd && sameEnd.Item1 is not null
            ? sameEnd
            : laidOut.OrderBy(x => x.Item3).First();
        return (chosen.Item1, chosen.Item2);
    }

    /// <summary>
    /// The airport the aircraft is at: a planned airport whose runway it is on
    /// first, then any airport around whose runway it is on, then the nearest
    /// within the given distance, preferring a planned one.
    /// </summary>
    public string? AirportAt(double lat, double lon, double nm, IEnumerable<string>? planned = null)
    {
        var index = _index();
        if (index is null) return null;

        var planset = new HashSet<string>(
            (planned ?? Array.Empty<string>()).Where(c => !string.IsNullOrEmpty(c)),
            StringComparer.OrdinalIgnoreCase);
        // the flight's own plan first
        foreach (var c in planset)
        {
            var rwys = AirportWeather.ForMap(_runways(c), double.NaN, double.NaN);
            if (OnRunway(rwys, lat, lon)) return c;
        }
        // The search radius never drops below 6 nm, so runways of a field whose reference point is
        // farther away than nm can still be found.
        var around = index.Within(lat, lon, Math.Max(nm, RunwaySearchNm));
        foreach (var (c, _) in around)
            if (OnRunway(AirportWeather.ForMap(_runways(c), double.NaN, double.NaN), lat, lon))
                return c;
        // Nearness alone only counts within the caller's nm, even though the runway search above
        // looked wider.
        var near = around.Where(x => x.Nm <= nm).ToList();
        if (near.Count == 0) return null;
        foreach (var (c, _) in near)
            if (planset.Contains(c)) return c;

        // The first entry that Within returns is taken as the nearest.
        return near[0].Icao;
    }

    /// <summary>
    /// Whether the aircraft is at the given airport, judged by the runways it is
    /// on; null when the airport is unknown or nothing is around.
    /// </summary>
    public bool? IsAt(double lat, double lon, string icao, double nm)
    {
        var index = _index();
        if (index is null || icao.Length == 0 || !index.TryPlace(icao, out var aLat, out var aLon)) return null;

        var rwys = AirportWeather.ForMap(_runways(icao), double.NaN, double.NaN);
        // With measured runways: on one of them, or within the wider corridor of a
        // coarse end while no other airport's runway holds the aircraft.
        if (rwys.Any(r => r.Real))
        {
            if (OnRunway(rwys, lat, lon)) return true;

            // Runways with coarse ends may sit hundreds of feet off the real strip. A 1500 ft
            // corridor is allowed for them, but only when no other nearby airport's runway claims
            // the position.
            var coarseRwys = rwys.Where(r => r.Real && Coarse(r)).ToList();
            if (coarseRwys.Count == 0 || !OnRunway(coarseRwys, lat, lon, CoarseCentrelineFt)) return false;

            foreach (var (other, _) in index.Within(lat, lon, nm))
                if (!string.Equals(other, icao, StringComparison.OrdinalIgnoreCase) &&
                    OnRunway(AirportWeather.ForMap(_runways(other), double.NaN, double.NaN), lat, lon))
                    return false;
            return true;
        }

        var around = index.Within(lat, lon, nm);
        if (around.Count == 0) return null;
        foreach (var (other, _) in around)
            if (OnRunway(AirportWeather.ForMap(_runways(other), double.NaN, double.NaN), lat, lon))
                return string.Equals(other, icao, StringComparison.OrdinalIgnoreCase);

        // No runway around at all: close to the field counts as at it,
        // otherwise the nearest airport decides.
        if (Geo.Nm(lat, lon, aLat, aLon) <= OwnAirportNm) return true;
        // Like 194, the first entry that Within returns stands for the nearest airport.
        return string.Equals(around[0].Icao, icao, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the aircraft is at the given airport, more lenient than
    /// <see cref="IsAt"/>: the nearest airport or one within a couple of miles
    /// counts, unless another airport's runway holds the aircraft.
    /// </summary>
    public bool? AtAirport(double lat, double lon, string icao, double nm)
    {
        var index = _index();
        if (index is null || icao.Length == 0 || !index.TryPlace(icao, out var aLat, out var aLon)) return null;

        // A strict match settles the question first. The steps below only loosen it.
        if (IsAt(lat, lon, icao, nm) == true) return true;

        var around = index.Within(lat, lon, nm);
        if (around.Count > 0 && string.Equals(around[0].Icao, icao, StringComparison.OrdinalIgnoreCase)) return true;
        // Beyond 2 nm, and not the nearest airport, the answer is no.
        if (Geo.Nm(lat, lon, aLat, aLon) > AtAirportNm) return false;

        foreach (var (other, _) in around)
            if (!string.Equals(other, icao, StringComparison.OrdinalIgnoreCase) &&
                OnRunway(AirportWeather.ForMap(_runways(other), double.NaN, double.NaN), lat, lon))
                return false;
        return true;
    }

    /// <summary>
    /// For one of the challenge's airports: whether the field is known at all,
    /// whether it has a runway to land on, and the nearest airports around it,
    /// so the pilot can be offered somewhere to go instead.
    /// </summary>
    public (bool Known, bool HasRunways, IReadOnlyList<string> Alternates) ChallengeAirport(string icao, double nm)
    {
        var index = _index();
        // An unplaceable ICAO reports unknown, with no runways and no alternates.
        if (index is null || !index.TryPlace(icao, out var lat, out var lon)) return (false, false, Array.Empty<string>());

        var hasRunways = AirportWeather.ForMap(_runways(icao), double.NaN, double.NaN).Any(r => r.Real);
        var alternates = index.Within(lat, lon, nm).Select(x => x.Icao)
            .Where(c => !string.Equals(c, icao, StringComparison.OrdinalIgnoreCase)).Take(6).ToList();
        return (true, hasRunways, alternates);
    }

    public static bool OnRunway(IEnumerable<MapRunway> runways, double lat, double lon)
        => OnRunway(runways, lat, lon, CentrelineFt);

    public static bool OnRunway(IEnumerable<MapRunway> runways, double lat, double lon, double centrelineFt)
    {
        return runways.Any(r =>
        {
            if (!r.Real) return false;
            var (along, across, len) = AlongAcross(r.Lat1, r.Lon1, r.Lat2, r.Lon2, lat, lon);
            return along >= -StripSlackFt && along <= len + StripSlackFt
                && Math.Abs(across) <= centrelineFt;
        });
    }

    /// <summary>A coarse end coordinate is one given only to two decimals.</summary>
    public static bool Coarse(MapRunway r)
    {
        // A value given to two decimals, such as 51.47, times 100 is whole to within the
        // tolerance. Any one such coordinate marks the whole runway coarse.
        static bool Two(double v) => Math.Abs(v * 100 - Math.Round(v * 100)) < 0.000001;
        return Two(r.Lat1) || Two(r.Lon1) || Two(r.Lat2) || Two(r.Lon2);
    }

    // along/across displacement of a point from a measured strip's centreline, in
    // feet (flat earth, which is what a corridor test wants)
    private static (double Along, double Across, double Len) AlongAcross(
        double aLat, double aLon, double bLat, double bLon, double lat, double lon)
    {
        double k = Math.Cos(aLat * Math.PI / 180);
        // One degree of latitude is 60 nm, and one nm is 6076.12 ft. Longitude is shrunk by the
        // cosine of the first end's latitude. At 60 degrees north, 0.01 degree of longitude is
        // about 0.01 * 0.5 * 60 * 6076 = 1823 ft.
        double fx = (bLon - aLon) * k * 60 * 6076.12, fy = (bLat - aLat) * 60 * 6076.12;
        double px = (lon - aLon) * k * 60 * 6076.12, py = (lat - aLat) * 60 * 6076.12;
        double len = Math.Sqrt(fx * fx + fy * fy);
        // For a strip under 1 ft long there is no direction to measure along. The whole distance
        // is reported as across, so the corridor test falls back to plain proximity.
        if (len < 1) return (0, Math.Sqrt(px * px + py * py), 0);
        // Along is the projection on the strip direction, measured from the first end. Across is
        // signed, positive to the right of the direction of travel.
        return ((px * fx + py * fy) / len, (px * fy - py * fx) / len, len);
    }

    /// <summary>
    /// Which airports the flown track went past, with the closest approach of
    /// each.  Every sixth track sample is measured against the airports within
    /// <see cref="PassNm"/>; the departure and destination are left out.
    /// </summary>
    private object? Passed(FlightLog f)
    {
        var index = _index();
        if (index is null || f.Track.Count < 2) return null;

        var geom = new Dictionary<string, (double Nm, double[] At, double Lat, double Lon)>(StringComparer.OrdinalIgnoreCase);
        // Only every sixth sample is checked, which trades accuracy of the closest approach for
        // speed.
        for (int i = 0; i < f.Track.Count; i += 6)
        {
            var s = f.Track[i];
            foreach (var (icao, nm) in index.Within(s[1], s[2], PassNm))
            {
                // Each airport keeps its smallest distance and the sample where it occurred. The
                // sample holds seconds from start at index 0, latitude and longitude at indices 1
                // and 2, and height at index 3.
                if (geom.TryGetValue(icao, out var g) && g.Nm <= nm) continue;
                if (index.TryPlace(icao, out var lat, out var lon))
                    geom[icao] = (nm, s, lat, lon);
            }
        }
        if (geom.Count == 0) return null;

        // Departure and destination are removed only after the scan, so they never appear as
        // passes.
        foreach (var skip in new[] { f.From.Icao, f.To.Icao })
            if (skip is not null && skip.Length > 0) geom.Remove(skip);

        return geom
            .Select(kv => new {
                icao = kv.Key,
                name = index.Name(kv.Key),
                nm = Math.Round(kv.Value.Nm, 1),
                height_ft = (int)Math.Round(kv.Value.At[3]),
                at = f.Start.AddSeconds(kv.Value.At[0]),
                lat = kv.Value.Lat,
                lon = kv.Value.Lon,
            })
            .OrderBy(x => x.at).Take(PassMax).ToList();
    }

    // great circle bearing, degrees
    private static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180, dl = (lon2 - lon1) * Math.PI / 180;
        // Adding 360 before the modulo maps the atan2 result from -180..180 into 0..360.
        return (Math.Atan2(Math.Sin(dl) * Math.Cos(p2), Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl)) * 180 / Math.PI + 360) % 360;
    }

    private static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        // Flat-earth miles, using the mean latitude for the east-west scale.
        double dy = (lat2 - lat1) * 60;
        double dx = LonWrap.Diff(lon2, lon1) * 60 * Math.Cos((lat1 + lat2) / 2 * Math.PI / 180);
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
