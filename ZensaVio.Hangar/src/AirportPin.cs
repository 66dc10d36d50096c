// Status model → map pins. Pure data.
namespace ZensaVio.Hangar;

/// <summary>A map pin anchored on an add-on's airport, with its On, Locked, FromPlan and Guessed state.</summary>
public sealed record AirportPin(
    string   Icao,
    double?  Lat, double? Lon,
    string?  Title,
    string?  Creator,
    long?    Size,
    string?  Name,
    bool     On,
    string?  Locked,
    bool     FromPlan,
    bool     Guessed,
    string   Kind,
    bool     OnMap = true);
