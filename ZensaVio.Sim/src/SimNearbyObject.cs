namespace ZensaVio.Sim;

/// <summary>
/// One object in the sim's nearby-aircraft lists.
/// </summary>
public sealed record SimNearbyObject(
    uint Id,
    string Title,
    double Lat,
    double Lon,
    double AltFt,
    string AtcId = "");
