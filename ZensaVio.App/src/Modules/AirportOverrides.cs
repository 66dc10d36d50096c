using ZensaVio.Hangar;

namespace ZensaVio.App.Modules;

/// <summary>
/// The airports the add-ons that are on bring to the sim, where the add-ons' own files put them. Where
/// one lies at a point it stands in for the sim's own airport there, so which airport a point is at is
/// answered from these alone.
/// </summary>
public sealed class AirportOverrides
{
    /// <summary>A point counts as at an airport within this distance of it, as it does for the index's
    /// airports.</summary>
    public const double AtNm = 1.0;

    public sealed record Place(string Code, double Lat, double Lon);

    private readonly HangarService _service;
    /// <summary>Read from the hangar again after any change to it.</summary>
    private volatile List<Place>? _all;

    public AirportOverrides(HangarService service)
    {
        _service = service;
        service.Changed += () => _all = null;
    }

    /// <summary>The add-on airports at a point; empty where there is none.</summary>
    public List<Place> Places(double lat, double lon)
    {
        // Airports only guessed from an add-on's name are left out: their place is the sim's own.
        var all = _all ??= [.. _service.Snapshot().Airports
            .Where(a => a.On && !a.Guessed && a.Lat is not null && a.Lon is not null)
            .Select(a => new Place(a.Icao, a.Lat!.Value, a.Lon!.Value)).Distinct()];
        return [.. all.Where(p => Hangar.Places.DistanceNm(p.Lat, p.Lon, lat, lon) <= AtNm)];
    }
}
