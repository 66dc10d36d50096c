/*
 * Immutable records that carry flight statistics: overall totals, per-month hours, landing figures
 * and tallies keyed by aircraft and airport, plus per-landing rows that can mark one entry as
 * yours.
 */
using System;
using System.Collections.Generic;

namespace ZensaVio.Debrief;

/// <summary>A landing in a row — yours or another pilot's on the matching flight.</summary>
public sealed record TripLanding(
    string Name,
    bool IsYou,
    double? Fpm,
    int? Score);

/// <summary>
/// Pairs a month label, kept as a plain string, with an hour total.
/// </summary>
public sealed record MonthHours(string Month, double Hours);
/// <summary>
/// Last defaults to null, so callers that lack a date can leave it out.
/// </summary>
public sealed record CountRow(
    string Key,
    string Name,
    double Hours,
    int Flights,
    DateTime? Last = null);

/// <summary>
/// Nullable members such as SoftestFpm and MonthAvgFpm may be null, so readers must check them
/// before use.
/// </summary>
public sealed record DebriefStats(
    int Flights,
    double Hours,
    int Airports,
    double? SoftestFpm,
    string? SoftestIcao,
    DateTime? SoftestAt,
    DateTime? FirstFlight,
    double MonthHours,
    int MonthFlights,
    double? MonthAvgFpm,
    double? LastMonthAvgFpm,
    int NewAirportsMonth,
    IReadOnlyList<MonthHours> ByMonth,
    IReadOnlyList<int> Bands,
    IReadOnlyList<double> LastLandings,
    IReadOnlyList<CountRow> Aircraft,
    IReadOnlyList<CountRow> Departures,
    IReadOnlyList<CountRow> Arrivals);
