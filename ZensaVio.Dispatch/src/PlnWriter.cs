using System.Globalization;
using System.Xml.Linq;
using ZensaVio.Shared;

namespace ZensaVio.Dispatch;

/// <summary>
/// Writes a flight plan the way the sim reads one (a .pln): the departure, the waypoints in order and the
/// destination, with the cruise and, when asked, where the climb ends (BOC) and the descent begins (TOD).
/// </summary>
public static class PlnWriter
{
    // The rule-of-thumb distances a climb and a descent take: per 1,000 ft, 2.5 nm up and 3 nm down.
    const double ClimbNmPer1000 = 2.5;
    const double DescentNmPer1000 = 3;

    /// <summary>A SimBrief navlog fix type as a .pln waypoint type.</summary>
    public static string TypeOf(string? type) => (type ?? "").Trim().ToLowerInvariant() switch
    {
        "apt" or "airport" => "Airport",
        "vor" or "vordme" or "vortac" or "dme" or "tacan" => "VOR",
        "ndb" => "NDB",
        "wpt" or "int" or "intersection" => "Intersection",
        _ => "User",
    };

    /// <summary>The .pln text: the departure, <paramref name="mid"/> in order and the destination.</summary>
    public static string Write(PlnPoint origin, PlnPoint dest, IReadOnlyList<PlnPoint> mid, int cruiseFt, bool addTodBoc)
    {
        var points = addTodBoc && cruiseFt > 0 ? WithClimbAndDescent(origin, dest, mid, cruiseFt) : mid;
        var plan = new XElement("FlightPlan.FlightPlan",
            new XElement("Title", origin.Ident + " to " + dest.Ident),
            new XElement("FPType", cruiseFt >= 18000 ? "IFR" : "VFR"),
            new XElement("RouteType", points.Count == 0 ? "Direct" : cruiseFt >= 18000 ? "HighAlt" : "LowAlt"),
            new XElement("CruisingAlt", cruiseFt),
            new XElement("DepartureID", origin.Ident),
            new XElement("DepartureLLA", Lla(origin)),
            new XElement("DestinationID", dest.Ident),
            new XElement("DestinationLLA", Lla(dest)),
            new XElement("Descr", origin.Ident + ", " + dest.Ident),
            origin.Name.Length > 0 ? new XElement("DepartureName", origin.Name) : null,
            dest.Name.Length > 0 ? new XElement("DestinationName", dest.Name) : null,
            new XElement("AppVersion", new XElement("AppVersionMajor", 11), new XElement("AppVersionBuild", 282174)),
            new[] { origin }.Concat(points).Append(dest).Select(Waypoint));
        var doc = new XElement("SimBase.Document", new XAttribute("Type", "AceXML"), new XAttribute("version", "1,0"),
            new XElement("Descr", "AceXML Document"), plan);
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + doc;
    }

    static XElement Waypoint(PlnPoint p) => new("ATCWaypoint", new XAttribute("id", p.Ident),
        new XElement("ATCWaypointType", p.Type),
        new XElement("WorldPosition", Lla(p)),
        p.Airway.Length > 0 ? new XElement("ATCAirway", p.Airway) : null,
        p.Type == "User" ? null : new XElement("ICAO", new XElement("ICAOIdent", p.Ident)));

    /// <summary>A position as the .pln writes it: N51° 28' 39.00",W0° 27' 41.00",+000083.00.</summary>
    static string Lla(PlnPoint p) =>
        Dms(p.Lat, 'N', 'S') + "," + Dms(p.Lon, 'E', 'W') + "," + (p.AltFt < 0 ? "-" : "+")
        + Math.Abs(p.AltFt).ToString("000000.00", CultureInfo.InvariantCulture);

    static string Dms(double v, char plus, char minus)
    {
        // Counted in hundredths of a second, so a rounding never writes 60 seconds or 60 minutes.
        var cs = (long)Math.Round(Math.Abs(v) * 360000);
        return string.Create(CultureInfo.InvariantCulture,
            $"{(v < 0 ? minus : plus)}{cs / 360000}° {cs / 6000 % 60}' {cs % 6000 / 100.0:0.00}\"");
    }

    /// <summary>
    /// The waypoints with BOC and TOD put where they fall along the route; as they are when the route is too short
    /// to level off at the cruise.
    /// </summary>
    static IReadOnlyList<PlnPoint> WithClimbAndDescent(PlnPoint origin, PlnPoint dest, IReadOnlyList<PlnPoint> mid, int cruiseFt)
    {
        var path = new List<PlnPoint> { origin };
        path.AddRange(mid);
        path.Add(dest);
        var legs = path.Zip(path.Skip(1), (a, b) => AirportWeather.Nm(a.Lat, a.Lon, b.Lat, b.Lon)).ToList();
        var boc = Math.Max(0, cruiseFt - origin.AltFt) / 1000 * ClimbNmPer1000;
        var tod = legs.Sum() - Math.Max(0, cruiseFt - dest.AltFt) / 1000 * DescentNmPer1000;
        if (boc >= tod) return mid;
        var points = new List<PlnPoint>();
        var run = 0.0;
        for (var i = 0; i < legs.Count; i++)
        {
            if (i > 0) points.Add(path[i]);
            foreach (var (at, name) in new[] { (boc, "BOC"), (tod, "TOD") })
                if (at >= run && at < run + legs[i])
                {
                    var t = (at - run) / legs[i];
                    var (a, b) = (path[i], path[i + 1]);
                    points.Add(new PlnPoint(name, "User", a.Lat + (b.Lat - a.Lat) * t,
                        LonWrap.Wrap(a.Lon + LonWrap.Diff(b.Lon, a.Lon) * t), cruiseFt));
                }
            run += legs[i];
        }
        return points;
    }
}
