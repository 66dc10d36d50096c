using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ZensaVio.Hangar;

/// <summary>
/// One navigational fix from an MSFS flightplan <c>.pln</c>. Positioned fixes carry decimal
/// degrees; a coordinate-less airport fix carries <see cref="double.NaN"/> for both.
/// </summary>
public sealed record PlnFix(string Ident, string Type, double Lat, double Lon, double AltFt);

/// <summary>
/// One MSFS <c>.pln</c> reduced to a plan name, the airports on it and the route polyline,
/// plus the full <see cref="Fixes"/> list and the filed cruise altitude.
/// </summary>
public sealed record FlightPlanFile(string Title, IReadOnlyList<AirportRef> Airports,
    IReadOnlyList<double[]> Route, IReadOnlyList<PlnFix>? Fixes = null, int CruiseFt = 0);

/// <summary>
/// The MSFS plan reader: a <c>.pln</c> XML file names its departure, destination and ATC
/// waypoints explicitly. A waypoint's id comes from <c>ICAOIdent</c>, falling back to the
/// <c>&lt;ATCWaypoint id="…"&gt;</c> attribute.
///
/// <b>Every</b> waypoint is kept as a <see cref="PlnFix"/>, not just airports; <c>Route</c> is
/// exactly the fixes that HAVE a position, without back-to-back duplicate coordinates.
/// </summary>
public static class Pln
{
    /// <param name="fileName">For the name fallback when the file has no usable Title.</param>
    public static FlightPlanFile Parse(string xml, string fileName)
    {
        // A leading byte order mark left in the string would make XDocument.Parse fail, so it is
        // removed first.
        var doc = XDocument.Parse(xml.TrimStart('\uFEFF'));
        var airports = new List<AirportRef>();
        var route = new List<double[]>();
        // Cruise: the file's own CruisingAlt, fenced to a believable range; 0 when absent.
        int cruiseFt = 0;
        // Values outside 0 to 100000 feet, exclusive, leave the cruise at 0, the same as a missing
        // CruisingAlt.
        if (double.TryParse(Text(doc, "CruisingAlt"), NumberStyles.Float, CultureInfo.InvariantCulture, out var cruiseVal)
            && cruiseVal is > 0 and < 100000)
            cruiseFt = (int)Math.Round(cruiseVal);

        // Every named fix, kept as data (airports appear in both lists).
        var fixes = new List<PlnFix>();

        // Departure first, then the ATC waypoints in file order, then the destination.
        var dep = Text(doc, "DepartureID");
        if (dep.Length > 0) AddAirport(dep, WorldPosition(Text(doc, "DepartureLLA")),
            false, ref airports);
        // This runs even when DepartureID is empty, so a departure position with no id still
        // starts the route with an unnamed fix.
        AddFix(WorldPosition(Text(doc, "DepartureLLA")), dep, "Airport", Altitude(Text(doc, "DepartureLLA")), ref airports, ref route, ref fixes);

        // Matching on the local name only finds waypoints whatever XML namespace the file
        // declares.
        foreach (var wp in doc.Descendants().Where(e => e.Name.LocalName == "ATCWaypoint"))
        {
            var id = Text(wp, "ICAOIdent");
            // A waypoint with neither ICAOIdent nor an id attribute keeps an empty id; a
            // positioned one is still kept as a fix.
            if (id.Length == 0) id = (string?)wp.Attribute("id") ?? "";
            var type = Text(wp, "ATCWaypointType");
            if (type is not { Length: >0 }) type = "User";
            var wpStr = Text(wp, "WorldPosition");
            AddFix(WorldPosition(wpStr), id, type, Altitude(wpStr), ref airports, ref route, ref fixes);
            // Airport-typed waypoints also get their airport record.
            if (type.Equals("Airport", StringComparison.OrdinalIgnoreCase))
                AddAirport(id, WorldPosition(wpStr), false, ref airports);
        }

        var dest = Text(doc, "DestinationID");
        if (dest.Length > 0) AddAirport(dest, WorldPosition(Text(doc, "DestinationLLA")),
            true, ref airports);
        AddFix(WorldPosition(Text(doc, "DestinationLLA")), dest, "Airport", Altitude(Text(doc, "DestinationLLA")), ref airports, ref route, ref fixes);

        // Name: departure and destination names when both are present; otherwise the first
        // and last airport, or the Title (then the file name) with fewer than two airports.
        var origin = Text(doc, "DepartureName");
        var destName = Text(doc, "DestinationName");
        // Named airport titles take priority; for example DepartureName and DestinationName give
        // "Origin to Destination" even when the airport list is shorter.
        string name = origin.Length > 0 && destName.Length > 0
            ? origin + " to " + destName
            : airports.Count < 2
                ? Text(doc, "Title") is { Length: > 0 } t ? t : Path.GetFileNameWithoutExtension(fileName)
                : airports[0].Icao + " to " + airports[^1].Icao;
        return new FlightPlanFile(name, airports, route, fixes, cruiseFt);
    }

    /// <summary>THIRD element of a pln "lat,lon,alt" comma group; 0 if absent/unparsable.</summary>
    private static double Altitude(string text)
    {
        var p = text.Split(',');
        // Any text with fewer than three comma parts, including an empty string, gives 0 feet.
        return p.Length >= 3 && double.TryParse(p[2].Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var a) ? a : 0;
    }

    /// <summary>
    /// Trimmed text of the FIRST descendant with this local name (any namespace), or empty.
    /// </summary>
    internal static string Text(XContainer c, string name) =>
        c.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

    /// <summary>
    /// Parses a pln position such as <c>"N47° 36' 52.80",W14° 51' 25.20",+000007100.00"</c>
    /// into decimal degrees rounded to 5 places. A hemisphere letter is required on both
    /// parts; degree/minute/second symbols are noise; out-of-range values are rejected.
    /// </summary>
    public static (double Lat, double Lon)? WorldPosition(string text)
    {
        var parts = text.Split(',');
        if (parts.Length < 2) return null;
        var lat = Regex.Match(parts[0].Trim(),
            @"([NS])\s*(\d+)\D+(\d+)\D+([\d.]+)");
        var lon = Regex.Match(parts[1].Trim(),
            @"([EW])\s*(\d+)\D+(\d+)\D+([\d.]+)");
        if (!lat.Success || !lon.Success) return null;
        var la = Deg(lat) * (lat.Groups[1].Value == "S" ? -1 : 1);
        var lo = Deg(lon) * (lon.Groups[1].Value == "W" ? -1 : 1);
        // The range check runs after the sign is applied, so for example W181° yields null rather
        // than a wrapped longitude.
        if (la is < -90 or > 90 || lo is < -180 or > 180) return null;
        // Rounding to 5 places makes the exact coordinate comparison in AddFix treat tiny
        // formatting differences as the same point.
        return (Math.Round(la, 5), Math.Round(lo, 5));
    }

    /// <summary>D + M/60 + S/3600 from a <see cref="WorldPosition"/> match's groups 2–4.</summary>
    internal static double Deg(Match m) =>
        int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)
        + int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) / 60.0
        + double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) / 3600;

    // Adds an airport record; an adjacent repeat is dropped unless it is the destination
    // closing a one-airport list.
    internal static void AddAirport(string icao, (double Lat, double Lon)? pos, bool end, ref List<AirportRef> airports)
    {
        // Idents are upper-cased so repeats compare equal whatever case the file uses.
        icao = icao.Trim().ToUpperInvariant();
        // An ICAO is exactly 3–5 characters here.
        if (icao.Length < 3 || icao.Length > 5) return;
        // A repeat of the last airport is skipped, except when the destination would make a
        // one-airport list two long, so a round trip from one field still names both ends.
        if (airports.Count > 0 && airports[^1].Icao == icao && (!end || airports.Count >= 2)) return;
        airports.Add(new AirportRef(icao, pos?.Lat, pos?.Lon));
    }

    /// <summary>
    /// The full-waypoint keeper behind <see cref="AddAirport"/>: every named pin becomes a
    /// <see cref="PlnFix"/>, positioned ones additionally extend the route polyline. Dedupe rules:
    /// <list type="bullet">
    /// <item><description>a coordinate-less fix is kept only for an airport (3–5 character id),
    /// and not when it repeats the previous fix;</description></item>
    /// <item><description>a coordinate-less airport fix is dropped once a positioned fix with the
    /// same id follows;</description></item>
    /// <item><description>an adjacent fix at the identical coordinate is kept once, in the route
    /// and in the fix list alike.</description></item></list></summary>
    private static void AddFix((double Lat, double Lon)? pos, string icao, string type, double altFt,
        ref List<AirportRef> airports, ref List<double[]> route, ref List<PlnFix> fixes)
    {
        // Normalised the same way as AddAirport so the Ident comparisons below line up with
        // airport records.
        icao = icao.Trim().ToUpperInvariant();
        if (pos is { } p)
        {
            // A coordinate-less airport fix added just before is superseded when the same id now
            // arrives with a position, so the airport is listed once with coordinates.
            if (fixes.Count > 0 && double.IsNaN(fixes[^1].Lat) && fixes[^1].Ident == icao) fixes.RemoveAt(fixes.Count - 1);
            // An adjacent repeat at the exact same coordinate is dropped from both the route and
            // the fix list, keeping Route and positioned Fixes in step.
            if (route.Count > 0 && route[^1][0] == p.Lat && route[^1][1] == p.Lon) return;
            route.Add([p.Lat, p.Lon]);
            fixes.Add(new PlnFix(icao, type, p.Lat, p.Lon, altFt));
        }
        else if (type.Equals("Airport", StringComparison.OrdinalIgnoreCase)
            && icao.Length is >= 3 and <= 5)
        {
            // The departure is added before the ATC waypoints, so a coordinate-less airport
            // repeated right after it would be listed twice.
            if (fixes.Count > 0 && fixes[^1].Ident == icao) return; // pending-origin duplicate
            fixes.Add(new PlnFix(icao, type, double.NaN, double.NaN, altFt));
        }
    }
}
