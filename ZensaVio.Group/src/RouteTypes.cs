namespace ZensaVio.Group;

/// <summary>An airport (or a route point) with where it is: its code and its position in degrees.</summary>
public sealed record AirportFix(string Icao, double Lat, double Lon);

/// <summary>
/// What the nav strip shows about the followed aircraft: distance (nm), bearing (degrees true),
/// the height difference (ft), its altitude and speed, the arrow's angle from the own heading,
/// and the own altitude. HasData is false when there is no target or no own position.
/// </summary>
public sealed record NavData(bool HasData, double Dist, double Brg, double AltDiff, double? TargetAlt,
    double TargetSpd, double ArrowAngle, double? OwnAlt);

/// <summary>One mark on the route strip: its name, where it sits (0-1), whether the pilot is arriving
/// there now, and whether it is a named stop rather than a filler point.</summary>
public sealed record RouteWaypoint(string Name, double Pos, bool Arriving, bool Named);

/// <summary>One aircraft's dot on the route strip: the percentage it sits at, its colour role, its draw
/// rank (Z), whether it is dimmed, and its progress along the route (0-1).</summary>
public sealed record RouteDot(string Name, double Pct, string Role, bool IsLeader, bool IsYou, int Z, bool Dim,
    double Progress, string AcType = "", string Kind = "", bool IsFollowed = false);
