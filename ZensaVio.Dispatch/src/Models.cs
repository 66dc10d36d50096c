/*
 * Declares two immutable records holding a dispatch request and per-airport briefing data.
 */
namespace ZensaVio.Dispatch;

/// <summary>
/// Only Orig, Dest and Type are required; omitted fields default to empty strings, not null.
/// </summary>
public sealed record DispatchRequest(
    string Orig,
    string Dest,
    string Type,
    string Airline = "",
    string FlightNumber = "",
    string Reg = "",
    string Pax = "",
    string Cargo = "",
    string Cruise = "",
    string Altn = "",
    string Departs = "");

/// <summary>
/// Every field except Icao is nullable.
/// </summary>
public sealed record BriefAirport(
    string Icao,
    string? Iata,
    string? Name,
    double? Lat,
    double? Lon,
    int? ElevationFt,
    string? Runway,
    string? Metar,
    string? Taf,
    MetarReport? Wx,
    RunwayWind? RunwayWind,
    string? TransAlt,
    string? TransLevel);
