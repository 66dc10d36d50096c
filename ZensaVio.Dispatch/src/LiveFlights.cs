using System.Linq;
using System.Net;
using System.Text.Json;

namespace ZensaVio.Dispatch;

/// <summary>
/// What a flight number or callsign means right now, read off adsb.lol: the aircraft flying under
/// that callsign and its route.
///
/// A flight number is what an airline sells and a callsign is what a flight answers to, and the
/// two are not always the same string. So a flight number is first converted, through the
/// airline's codes (AirlineCodes), into the callsigns it may fly under.
/// </summary>
public static class LiveFlights
{
    public const string AircraftBase = "https://api.adsb.lol/v2/callsign/";
    public const string RouteBase = "https://vrs-standing-data.adsb.lol/routes/";

    /// <summary>
    /// How far the aircraft may sit off a leg and still be flying it, how far its heading may be
    /// off the bearing to the leg's end, and how near that end it may be for the heading not to
    /// matter.
    /// </summary>
    public const double OffRouteNm = 250, OffTrackDeg = 60, NearEndNm = 40;

    /// <summary>How many callsigns one lookup will say, at most.</summary>
    public const int MaxCandidates = 4;

    private const double RadiusNm = 3440.065, Deg2Rad = Math.PI / 180;

    /// <summary>
    /// A strict callsign: three to eight letters and digits, starting with a letter and holding at
    /// least one digit. This validation runs before anything is spliced into a web address.
    /// </summary>
    public static string Callsign(string pasted)
    {
        var text = (pasted ?? "").Trim();
        // Over-long text is refused before any parsing.
        if (text.Length == 0 || text.Length > 300) return null;            // a link never approaches this

        // a Flightradar24 flight link carries the callsign as /data/flights/xxx
        var candidate = text;
        if (text.Contains("flightradar24.com", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(text.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? text : "https://" + text,
                               UriKind.Absolute, out var link)) return null;
            var segments = link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Outside the /data/flights/ form, the first path segment is taken as the callsign, as
            // in flightradar24.com/BAW283/3c1f2a8b.
            candidate = segments.Length >= 3 && segments[0].Equals("data", StringComparison.OrdinalIgnoreCase)
                        && segments[1].Equals("flights", StringComparison.OrdinalIgnoreCase) ? segments[2]
                      : segments.Length >= 1 ? segments[0] : "";
        }

        candidate = candidate.Trim().ToUpperInvariant();
        var length = candidate.Length;
        if (length is < 3 or > 8) return null;
        if (!char.IsAsciiLetter(candidate[0])) return null;
        // The digit rule rejects plain words before they reach the web address.
        if (!candidate.Any(char.IsAsciiDigit)) return null;                // letters alone are not a callsign
        return candidate.All(char.IsAsciiLetterOrDigit) ? candidate : null;
    }

    /// <summary>
    /// Whether this looks like an airline's flight number: a two-character airline code with at
    /// least one letter, then digits only (AA100, UA8, U2400).
    /// </summary>
    public static bool LooksLikeFlightNumber(string cs) =>
        cs.Length >= 3 && cs[..2].Any(char.IsAsciiLetter) && cs[2..].All(char.IsAsciiDigit);

    /// <summary>
    /// The (callsign, airline) pairs a flight number can mean: its number, leading zeroes dropped,
    /// under each of the airline's callsign prefixes. Capped at MaxCandidates: every candidate is
    /// a lookup.
    /// </summary>
    public static IReadOnlyList<(string Callsign, string Airline)> FromFlightNumber(string cs, AirlineCodes codes)
    {
        if (codes is null || !LooksLikeFlightNumber(cs)) return Array.Empty<(string, string)>();
        // Leading zeroes are dropped, so AA0100 becomes 100; a number of only zeroes yields no
        // candidates.
        var number = cs[2..].TrimStart('0');
        if (number.Length == 0) return Array.Empty<(string, string)>();

        // Take keeps the order AirlineCodes.For gives, so the earliest prefixes are the ones
        // tried.
        return codes.For(cs[..2]).Take(MaxCandidates)
            .Select(a => (a.Item1 + number, a.Item2)).ToList();
    }

    /// <summary>Reads the first aircraft record off an /v2/callsign answer: its type, registration and position.</summary>
    public static (string Type, string Reg, double? Lat, double? Lon, double? Track)? ReadAircraft(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("ac", out var list) || list.ValueKind != JsonValueKind.Array
                || list.GetArrayLength() == 0) return null;
            // Only the first aircraft is read, even when several fly under the callsign.
            var ac = list[0];
            return (S(ac, "t"), S(ac, "r"), D(ac, "lat"), D(ac, "lon"), D(ac, "track"));
        }
        catch (JsonException ex)
        {
            System.Diagnostics.Trace.TraceWarning("dispatch: adsb.lol's answer for a flight was not JSON: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The ordered airports of a callsign's route (ICAO code, name and position) from the route
    /// record, or null. A route shorter than two airports is no route.
    /// </summary>
    public static IReadOnlyList<(string ICAO, string Name, double Lat, double Lon)> ReadRoute(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("_airports", out var airports)
                || airports.ValueKind != JsonValueKind.Array) return null;
            var list = new List<(string, string, double, double)>();
            foreach (var a in airports.EnumerateArray())
            {
                var icao = S(a, "icao");
                // Airports without a four-character code or a position are skipped rather than
                // failing the route, and they count toward no leg.
                if (icao is not { Length: 4 }) continue;
                var lat = D(a, "lat");
                var lon = D(a, "lon");
                if (lat is null || lon is null) continue;
                list.Add((icao.ToUpperInvariant(), S(a, "name"), lat.Value, lon.Value));
            }
            // With fewer than two usable airports no leg can be formed, so null is returned.
            return list.Count >= 2 ? list : null;
        }
        catch (JsonException ex)
        {
            System.Diagnostics.Trace.TraceWarning("dispatch: adsb.lol's route answer was not JSON: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The leg of a route the aircraft is flying now: the nearest leg, within OffRouteNm, whose
    /// end the heading points at within OffTrackDeg, unless that end is within NearEndNm.
    /// Without a heading the nearest leg stands; with no position at all the whole route is the leg.
    /// </summary>
    public static (int From, int To)? LegFor(IReadOnlyList<(string ICAO, string Name, double Lat, double Lon)> route,
                                             double? lat, double? lon, double? track = null)
    {
        if (route.Count < 2) return null;
        // Without a position the whole route, first airport to last, is the leg.
        if (lat is not { } traceLat || lon is not { } traceLon) return (0, route.Count - 1);  // whole route
        var bestLeg = -1;
        var best = double.MaxValue;
        for (var a = 1; a < route.Count; a++)
        {
            // With a heading, legs whose end lies behind the aircraft are skipped before distance
            // is compared; if every leg is skipped, best stays at MaxValue and the result is null.
            if (track is { } heading && !Heading(traceLat, traceLon, heading, route[a].Lat, route[a].Lon)) continue;
            var distance = DistanceToLegNm(traceLat, traceLon,
                route[a - 1].Lat, route[a - 1].Lon, route[a].Lat, route[a].Lon);
            if (distance < best) { best = distance; bestLeg = a; }
        }
        // A best leg farther off than OffRouteNm is refused rather than guessed.
        return best <= OffRouteNm ? (bestLeg - 1, bestLeg) : null;
    }

    /// <summary>
    /// Whether the heading points at the end of this step: within OffTrackDeg of where it is
    /// going, or within NearEndNm of where it is going, where the heading means little.
    /// </summary>
    private static bool Heading(double lat, double lon, double track, double endLat, double endLon)
    {
        // Close to the leg end the bearing to it swings widely, so the heading is not checked
        // there.
        if (Nm(lat, lon, endLat, endLon) <= NearEndNm) return true;
        // Normalises the bearing-minus-track difference to -180..180 before taking its size; e.g.
        // bearing 10 and track 350 give (20 % 360 + 540) % 360 - 180 = 20, not 340.
        return Math.Abs(((Bearing(lat, lon, endLat, endLon) - track) % 360 + 540) % 360 - 180) <= OffTrackDeg;
    }

    /// <summary>Shortest distance in nm from a point to a leg (cross-track and along-track distance).</summary>
    public static double DistanceToLegNm(double lat, double lon, double lat1, double lon1, double lat2, double lon2)
    {
        // Distances here are angles in radians (nm divided by the earth radius) until multiplied
        // back.
        var d13 = Nm(lat1, lon1, lat, lon) / RadiusNm;
        var d12 = Nm(lat1, lon1, lat2, lon2) / RadiusNm;
        // A leg whose ends coincide has no direction, so the distance is just to that point.
        if (d12 < 1e-9) return d13 * RadiusNm;
        var th13 = Bearing(lat1, lon1, lat, lon) * Deg2Rad;
        var th12 = Bearing(lat1, lon1, lat2, lon2) * Deg2Rad;
        // Cross-track angle on the sphere; the clamp keeps rounding just past 1 from making Asin
        // return NaN.
        var xt = Math.Asin(Math.Clamp(Math.Sin(d13) * Math.Sin(th13 - th12), -1, 1));
        // Along-track angle from the leg start; the floor on Cos(xt) avoids dividing by zero when
        // the point is a quarter of the globe off the leg.
        var at = Math.Acos(Math.Clamp(Math.Cos(d13) / Math.Max(1e-12, Math.Cos(xt)), -1, 1));
        // A bearing more than 90 degrees off the leg's bearing means the point lies behind the
        // start, so the distance to the start is the nearest distance.
        if (Math.Cos(th13 - th12) < 0) return d13 * RadiusNm;          // aircraft behind the departure airport
        return at <= d12 ? Math.Abs(xt) * RadiusNm
                         : Nm(lat2, lon2, lat, lon);                   // aircraft beyond the destination airport
    }

    /// <summary>
    /// Everything one paste means. A flight number is tried under each candidate callsign: the
    /// first candidate flying now supplies the aircraft and route; failing that, the first
    /// candidate with an aircraft or a route does. A plain callsign is looked up as it is.
    /// </summary>
    public static async Task<(LiveFlight Flight, string Error)> LookAsync(
        HttpClient http, string pasted, AirlineCodes codes = null)
    {
        var cs = Callsign(pasted);
        if (cs is null)
            return (null,
                "Paste a Flightradar24 flight link, like flightradar24.com/BAW283/3c1f2a8b, or type the callsign.");

        var typed = cs;
        var converted = "";                                    // set when the paste was a flight number
        (string Type, string Reg, double? Lat, double? Lon, double? Track)? ac = null;
        IReadOnlyList<(string ICAO, string Name, double Lat, double Lon)> route = null;
        var feedDown = false;
        // candidate callsigns from a flight number: the number, under the airline's codes
        var candidates = FromFlightNumber(cs, codes);
        // prefer the candidate that is flying now; failing that, the first with an aircraft or a route
        (string Callsign, string Airline, Fetched Raw)? routed = null;
        foreach (var (candidateCs, airline) in candidates)
        {
            var raw = await FetchAsync(http, candidateCs);
            // Any candidate's failed request marks the feed down, even if another candidate
            // answered.
            feedDown |= raw.FeedDown;
            // Only a candidate with a position counts as flying now and wins outright; the loop
            // stops there, so later candidates are never fetched.
            if (raw.Aircraft is { Lat: not null, Lon: not null })
            {
                ac = raw.Aircraft;
                route = raw.Route;
                cs = candidateCs;
                converted = Converted(typed, candidateCs, airline);
                break;
            }
            // Otherwise the first candidate with any data is kept as a fallback, so a later one
            // never displaces it.
            if (routed is null && (raw.Aircraft is not null || raw.Route is not null))
                routed = (candidateCs, airline, raw);
        }
        // An empty converted means no candidate flew now, so the fallback (if any) is used.
        if (converted.Length == 0 && routed is { } chosen)
        {
            ac = chosen.Raw.Aircraft;
            route = chosen.Raw.Route;
            cs = chosen.Callsign;
            converted = Converted(typed, chosen.Callsign, chosen.Airline);
        }
        // Still empty means no candidate had any data or the paste was not a flight number; the
        // pasted callsign itself is then looked up.
        if (converted.Length == 0)
        {
            var direct = await FetchAsync(http, cs);
            ac = direct.Aircraft;
            route = direct.Route;
            feedDown |= direct.FeedDown;
        }

        if (ac is null && route is null)
        {
            return (null, feedDown
                ? "The live aircraft data could not be reached just now, so " + cs + " could not be looked up. Try again in a minute."
                : candidates.Count > 0
                    ? cs + " is a flight number, and none of the callsigns it may fly under ("
                      + string.Join(", ", candidates.Select(t => t.Callsign)) + ") is flying right now or has a known route. "
                      + "Some airlines fly under a callsign that isn't their flight number, so "
                      + "if it's in the air, open it on Flightradar24's live map and copy that link instead."
                    : LooksLikeFlightNumber(cs)
                        ? cs + " looks like an airline's flight number, and ZENSAVIO doesn't know which callsign that airline flies under. "
                          + "Open the flight on Flightradar24's live map and copy that link instead: it has the callsign in it."
                        : cs + " is not flying right now and has no known route. Fill in the plan by hand.");
        }

        // A three-letter prefix followed by a digit splits as airline code and number; e.g. BAW283
        // gives BAW and 283. Any other shape leaves both empty.
        var fno = cs.Length > 3 && cs[..3].All(char.IsAsciiLetter) && char.IsAsciiDigit(cs[3])
            ? cs[..3] : "";
        var num = fno.Length > 0 ? cs[fno.Length..] : "";
        bool flying = ac is { Lat: not null, Lon: not null };

        string orig = "", oname = "", dest = "", dname = "", note = "";
        bool onLeg = false;
        if (route is { } legs)
        {
            var leg = LegFor(legs, ac?.Lat, ac?.Lon, ac?.Track);
            if (leg is (var fromIndex, var toIndex))
            {
                orig = legs[fromIndex].ICAO; oname = legs[fromIndex].Name;
                dest = legs[toIndex].ICAO;   dname = legs[toIndex].Name;
                // A route found without a position comes from the whole-route fallback in LegFor,
                // so it is only the leg being flown when the aircraft has a position.
                onLeg = flying;
                if (!flying) note = "Not in the air right now, so the route is the usual one for this flight number - check it against Flightradar24.";
                else if (legs.Count > 2) note = "This flight number has several legs; the one it is flying now is filled in.";
            }
            else
            {
                // the record exists but no leg matches where the aircraft is - refuse it
                // rather than put a wrong route in the plan
                note = "The known route for this flight number does not match where the aircraft is or the way it is flying (airlines use one number for different routes through the day), so it is left out - check Flightradar24 for today's.";
            }
        }
        else note = "No route is known for this flight number - fill in From and To from Flightradar24.";

        if (ac is null) note = note + (note.Length > 0 ? " " : "") + "The aircraft is not being received right now, so its type is not known.";
        // The flight-number conversion is put ahead of every other note.
        if (converted.Length > 0) note = converted + (note.Length > 0 ? " " + note : "");

        var flight = new LiveFlight(cs, fno, num, ac?.Type?.ToUpperInvariant() ?? "", ac?.Reg?.ToUpperInvariant() ?? "",
                                    flying, orig, oname, dest, dname, onLeg, note);
        return (flight, null);
    }

    /// <summary>"BA283 is British Airways' flight number; it flies as BAW283." — the paste was a flight number, not a callsign.</summary>
    private static string Converted(string flightNumber, string callsign, string airline) =>
        $"{flightNumber} is {(airline.Length == 0 ? "a" : airline.EndsWith('s') ? airline + "'" : airline + "'s")} flight number; it flies as {callsign}.";

    private sealed record Fetched(
        (string Type, string Reg, double? Lat, double? Lon, double? Track)? Aircraft,
        IReadOnlyList<(string ICAO, string Name, double Lat, double Lon)> Route,
        bool FeedDown);

    private static async Task<Fetched> FetchAsync(HttpClient http, string cs)
    {
        (string Type, string Reg, double? Lat, double? Lon, double? Track)? ac = null;
        var feedDown = false;
        try
        {
            // The callsign is escaped even though Callsign already limits it to letters and
            // digits.
            using var r = await http.GetAsync(AircraftBase + Uri.EscapeDataString(cs));
            // A successful answer that is not JSON or holds no aircraft leaves ac null without
            // marking the feed down.
            if (r.IsSuccessStatusCode) ac = ReadAircraft(await r.Content.ReadAsStringAsync());
            else feedDown = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            feedDown = true;
        }

        IReadOnlyList<(string ICAO, string Name, double Lat, double Lon)> route = null;
        try
        {
            // The route file sits under a folder named after the callsign's first two characters;
            // Callsign guarantees at least three, so the slice cannot fail.
            using var r = await http.GetAsync(RouteBase + cs[..2] + "/" + cs + ".json");
            if (r.IsSuccessStatusCode) route = ReadRoute(await r.Content.ReadAsStringAsync());
            else if (r.StatusCode != HttpStatusCode.NotFound) feedDown = true; // 404 = no route on file, which is fine
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            feedDown = true;
        }

        return new Fetched(ac, route, feedDown);
    }

    private static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Deg2Rad, dLon = (lon2 - lon1) * Deg2Rad;
        var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * Deg2Rad) * Math.Cos(lat2 * Deg2Rad) * Math.Pow(Math.Sin(dLon / 2), 2);
        // Haversine distance; the Min keeps rounding above 1 from making Asin return NaN for
        // near-opposite points.
        return 2 * RadiusNm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        var dLon = (lon2 - lon1) * Deg2Rad;
        var y = Math.Sin(dLon) * Math.Cos(lat2 * Deg2Rad);
        var x = Math.Cos(lat1 * Deg2Rad) * Math.Sin(lat2 * Deg2Rad) - Math.Sin(lat1 * Deg2Rad) * Math.Cos(lat2 * Deg2Rad) * Math.Cos(dLon);
        // Initial great-circle bearing in degrees, -180 to 180, with 0 pointing north.
        return Math.Atan2(y, x) / Deg2Rad;
    }

    private static string S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";

    private static double? D(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
}
