using System;
using System.Collections.Generic;

namespace ZensaVio.Debrief;

/// <summary>One logged flight, normalised across file formats.</summary>
/// <param name="Runway">Which of the arrival airport's runways the flight landed on,
/// e.g. "06" | "24" | "03L". Empty if unknown.</param>
/// <param name="Score">Landing score; null when not set.</param>
/// <param name="OthersSoftestFpm">Softest landing rate of another pilot to compare
/// against; null when there is none.</param>
public sealed record FlightSummary(
    string Id,
    bool Sample, // synthetic example, not a recording
    DateTime Date,
    string From, // ICAO departure
    string FromName,
    string To, // ICAO arrival/destination
    string ToName,
    string AircraftType,
    string AircraftTitle,
    string Reg,
    string Callsign,
    int? BlockS,
    int? AirS,
    double? Fpm, // touchdown descent rate; null if not known
    string Kind, // "standard" | "group"
    string GroupCode,
    int GroupPilots,
    bool Landed,
    double DistanceNm = 0, // distance from → to in nautical miles; 0 if unknown
    DateTime? LandedAt = null, // landing instant; null if unknown
    double? ToLat = null, // lat/lon of the arrival airport; null if unknown
    double? ToLon = null,
    double? MaxAltFt = null,
    int TouchAndGoes = 0,
    double? LandingHeadingTrue = null, // heading at touchdown (deg true)
    double? LandingWindDir = null, // wind direction at touchdown (deg true)
    double? LandingWindKt = null, // wind speed at touchdown (kt)
    bool YouLed = false,
    string Runway = "",
    int? Score = null,
    double? OthersSoftestFpm = null
)
{
    /// <summary>Crosswind component (knots, always non-negative) at touchdown. Null if the
    /// landing heading, wind direction or wind speed is missing.</summary>
    public double? CrosswindKt => LandingHeadingTrue is double hdg
        && LandingWindDir is double wdir
        && LandingWindKt is double wkt
        ? Math.Abs(wkt * Math.Sin((wdir - hdg) * Math.PI / 180))
        : null;

    /// <summary>
    /// Grouping key shared by the legs of one trip; defaults to empty rather than null so callers
    /// can compare it without a null check.
    /// </summary>
    public string Trip { get; init; } = "";

    /// <summary>This pilot's position in <see cref="Trip"/>.</summary>
    public int Leg { get; init; }

    /// <summary>How many legs are in this pilot's <see cref="Trip"/>.</summary>
    public int Legs { get; init; }

    /// <summary>Departure airport coordinates; null if unknown.</summary>
    public double? FromLat { get; init; }
    /// <summary>
    /// Read together with FromLat; a position is only usable when both are set, since each can be
    /// null on its own.
    /// </summary>
    public double? FromLon { get; init; }

    /// <summary>Who led this pilot's <see cref="Trip"/>; empty if nobody.</summary>
    public string GroupLeader { get; init; } = "";

    /// <summary>The landings of the pilots in this pilot's <see cref="Trip"/>.</summary>
    public IReadOnlyList<TripLanding> GroupLandings { get; init; } = [];
}
