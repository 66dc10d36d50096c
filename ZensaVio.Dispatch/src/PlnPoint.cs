namespace ZensaVio.Dispatch;

/// <summary>
/// A single point on a flight plan track.
/// </summary>
public sealed record PlnPoint(
    string Ident,
    string Type,
    double Lat,
    double Lon,
    double AltFt = 0.0,
    string Airway = "",
    string Name = "");
