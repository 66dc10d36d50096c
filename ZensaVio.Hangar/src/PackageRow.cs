using System.Collections.Generic;

namespace ZensaVio.Hangar;

/// <summary>
/// One package as the hangar list shows it: what it is, who made it, how big it is, its picture,
/// its liveries and what it needs or is needed by.
/// </summary>
public sealed record PackageRow(
    string Name,
    string Title,
    string Creator,
    string Kind,
    long? Size,
    string Icao,
    bool On,
    bool Changed,
    string Locked,
    bool FromPlan,
    string Source,
    string Thumb,
    string Paints = "",
    string PaintsFor = "",
    IReadOnlyList<string> Liveries = null,
    int LiveryCount = 0,
    string Lives = "",
    bool IniBuilds = false,
    AircraftFigures Figures = null,
    string Version = "",
    string Folder = "",
    string Link = "",
    bool? OtherOn = null,
    string Newer = "",
    string Group = "",
    bool PicMine = false,
    bool PicOwn = false,
    IReadOnlyList<string> Needs = null,
    IReadOnlyList<string> NeededBy = null,
    IReadOnlyList<string> NotWith = null,
    IReadOnlyList<string> NeededByOn = null,
    string Why = "",
    bool OnMap = true);
