/*
 * Immutable records holding display data: landing cards, group hints, notices, and an overlay
 * frame that bundles them with route data.
 */
using System.Collections.Generic;

namespace ZensaVio.Group;

public sealed record LandingCard(long Seq, string Name, bool IsYou, double Fpm, double G, string Icao,
    int? Score = null, bool Bounced = false, long Rev = 0)
{
    /// <summary>
    /// Declared outside the positional parameters, so it is set only through an object initializer
    /// or a with-expression.
    /// </summary>
    public int? AirborneS { get; init; }
}
public sealed record GroupHints(CodeHint Code, string Join, string Name, bool ClaimKeyNeeded, bool PinNeeded = false,
    string RejoinCode = "");
public sealed record CodeHint(string Text, string Kind);
public sealed record GroupNotice(string Text, string Countdown, string Kind);
public sealed record OverlayFrame(string Code, int PilotCount, string FollowName, NavData Nav,
    IReadOnlyList<RouteWaypoint> Waypoints, IReadOnlyList<RouteDot> Dots)
{
    /// <summary>
    /// These default to empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<string> Pilots { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<LandingCard> Landings { get; init; } = System.Array.Empty<LandingCard>();
}
