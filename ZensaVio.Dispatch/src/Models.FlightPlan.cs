/*
 * Defines immutable records for briefing route fixes, times and fuel figures; most members are
 * nullable, so a missing value is null rather than zero.
 */
using System.Text.Json.Serialization;

namespace ZensaVio.Dispatch;

public sealed record BriefFix(
    string Ident, string Name, string Type, string Via, bool SidStar,
    double Lat, double Lon,
    int? AltFt, int? WindDir, int? WindKt, int? OatC, int? IsaDev,
    string? Stage, int? TimeTotalS, int? FuelOnboard, int? DistanceNm
);

/// <summary>
/// OrigTzH and DestTzH default to null, so callers can leave them out when constructing.
/// </summary>
public sealed record BriefTimes(
    long? Out, long? Off, long? On, long? In, int? BlockS, int? EnrouteS,
    double? OrigTzH = null, double? DestTzH = null
);

public sealed record BriefFuel(
    int? Taxi, int? Trip, int? Contingency, int? Alternate,
    int? Reserve, int? Extra, int? MinTakeoff, int? PlanTakeoff,
    int? Ramp, int? Landing, int? AvgFlow
);
