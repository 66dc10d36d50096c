/*
 * Immutable record of an airport's code, position, name, addons and optional town, defaulting
 * empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZensaVio.Hangar;

public sealed record FoundAirport(string Icao, double Lat, double Lon, string Name,
    IReadOnlyList<string> Addons, string Town = "");
