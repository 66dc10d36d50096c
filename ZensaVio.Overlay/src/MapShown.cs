/*
 * Immutable records hold one map picture: a position, heading, track and range, with display
 * flags, plus read-only lists of route points and pilots built by the caller.
 */
using System.Collections.Generic;

namespace ZensaVio.Overlay;

/// <summary>
/// The active map picture.
/// </summary>
public sealed record MapPicture(
    double Lat,
    double Lon,
    double Heading,
    double Track,
    bool TrackUp,
    double RangeNm,
    bool Auto,
    IReadOnlyList<MapPoint> Route,
    IReadOnlyList<MapPilot> Pilots,
    string Key,
    string Kind = "",
    string Type = "");

public sealed record MapPoint(double Lat, double Lon, string Name, bool Airport);

/// <summary>
/// Kind and Type default to empty strings when left out, as on MapPicture.
/// </summary>
public sealed record MapPilot(double Lat, double Lon, double Heading, string Name, string Role,
                              string Kind = "", string Type = "");
