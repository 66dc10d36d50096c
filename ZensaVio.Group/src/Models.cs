/*
 * Immutable records for traffic, leaderboard rows and group pilots; a GroupPilot may carry a
 * GroupLanding, whose fields BoardRow partly repeats.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZensaVio.Group;

public sealed record TrafficPilot(string Name, double Lat, double Lon,
                                  double Alt, double Hdg, double Spd,
                                  bool IsLeader, bool Stale,
                                  string Kind = "", string Type = "");

public sealed record BoardRow(int Rank, string Name, bool IsYou,
                              double Fpm, double G,
                              string Icao, string At,
                              int? Score = null,
                              IReadOnlyList<string>? KudosFrom = null);

/// <summary>
/// Landing defaults to null and Reconnecting to false, so a pilot can be built from its name and
/// flags alone.
/// </summary>
public sealed record GroupPilot(string Name, bool IsLeader, bool IsYou,
                                GroupLanding? Landing = null, bool Reconnecting = false);

/// <summary>
/// The properties below are outside the positional constructor, so they are set by object
/// initializer or with expression and otherwise stay null or false.
/// </summary>
public sealed record GroupLanding(double Fpm, double G, string Icao, string At)
{
    public int? Score { get; init; }
    public bool Bounced { get; init; }
    public int? AirborneS { get; init; }
    public IReadOnlyList<string>? KudosFrom { get; init; }
    public bool KudosMine { get; init; }
}
