/*
 * Immutable records describe places data: store listings, handcrafted airports and a versioned
 * container grouping them with updates, airport positions and points of interest.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.Hangar;

public sealed record StoreListing(string Icao, string Title, string Publisher, string Store,
    string Url, string Price, string Currency, string Sims);

/// <summary>
/// Coordinates can be left out, so Lat and Lon stay null, and Reports defaults to zero when not
/// given.
/// </summary>
public sealed record HandcraftedAirport(string Icao, string Release, string Released,
    string Sims, int Confidence, double? Lat = null, double? Lon = null, int Reports = 0);

public sealed record PlacesData(int Version, IReadOnlyList<WorldUpdate> Updates,
    IReadOnlyList<(string Icao, double Lat, double Lon, string Product)> Airports,
    IReadOnlyList<PlacePoi> Pois, IReadOnlyList<StoreListing> Scenery,
    IReadOnlyList<HandcraftedAirport> Handcrafted);
