using System;
using System.Collections.Generic;
using ZensaVio.Sim;

namespace ZensaVio.Overlay;

/// <summary>A named progress marker on the route bar.</summary>
public sealed record RouteWaypoint(string Name, double Pos, bool Arriving = false);

/// <summary>
/// One pilot's position mark on the progress bar.
/// </summary>
public sealed record RouteDot(
    string Name,
    double Pct,
    string Role,
    bool IsLeader,
    bool IsYou,
    int Z,
    bool Dim,
    string AcType = "",
    string Kind = "",
    bool IsFollowed = false);

/// <summary>The current guidance line.</summary>
public sealed record VoiceLine(VoiceState State, string Text = "", string Keys = "");

/// <summary>
/// The guidance figures to the next point: distance (nm), bearing, the height to make up (ft), the
/// target altitude and speed, the arrow's angle off the nose, and our own altitude where known.
/// HasData false shows dashes.
/// </summary>
public sealed record NavData(bool HasData, double Dist, double Brg, double AltDiff, double? TargetAlt,
    double TargetSpd, double ArrowAngle, double? OwnAlt);

/// <summary>
/// Everything the overlay needs, flat — the view binds straight into these.
/// </summary>
public sealed record GroupOverlayModel(
    string Style,
    string Size,
    int Opacity,
    string Accent,
    string Code,
    int PilotCount,
    string FollowName,
    NavData Nav,
    IReadOnlyList<RouteWaypoint> Waypoints,
    IReadOnlyList<RouteDot> Dots,
    VoiceLine Voice)
{
    /// <summary>
    /// Secondary pilot call-outs for the group view; empty by default.
    /// </summary>
    public IReadOnlyList<string> Pilots { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The roll-call line the pilot types back. Null when not set.
    /// </summary>
    public CountedLine? Counted { get; init; }
}

/// <summary>The "you're counted" line: its text and whether the pilot typed it back in time.</summary>
public sealed record CountedLine(string Text, bool Good);
