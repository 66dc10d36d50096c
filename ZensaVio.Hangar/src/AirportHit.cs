/*
 * Declares an immutable airport result with a required code, coordinates and name, plus optional
 * fields.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.Hangar;

/// <summary>
/// Omitted optional values default to empty strings, or zero for HandConfidence; equality compares
/// every field.
/// </summary>
public sealed record AirportHit(
    string Icao,
    double Lat,
    double Lon,
    string Name,
    string Size     = "",
    string Hand     = "",
    int    HandConfidence  = 0,
    string Town     = "",
    string Iata     = "");
