namespace ZensaVio.Hangar;

/// <summary>
/// One handcrafted-set map marker.
/// </summary>
public sealed record HandcraftedPin(
    string Icao,
    string Name,
    double Lat,
    double Lon,
    string Release,
    int Confidence,
    int Reports);
