namespace ZensaVio.Dispatch;

using System.Text.Json.Serialization;

/// <summary>A runway drawn on the map: both end coordinates, length, surface, end designators and whether it is real data.</summary>
public sealed record MapRunway(
    double Lat1, double Lon1, double Lat2, double Lon2,
    int? LengthFt, string Surface, string End1, string End2, bool Real);

/// <summary>The runway favoured by the current wind plus the runway geometry for Dispatch and the weather card.</summary>
public sealed record FavouredRunway(RunwayWind Wind, bool Approx, int? LengthFt, string Surface, string Opposite, bool Light, int? ElevationFt = null, double? SlopePct = null);
