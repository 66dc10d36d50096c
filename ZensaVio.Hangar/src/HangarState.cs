using System;
using System.Collections.Generic;

namespace ZensaVio.Hangar;

/// <summary>Everything the hangar view shows, in one snapshot. Immutable; never mutated.</summary>
public sealed record HangarState(
    bool SetUp,
    bool Scanning,
    Progress Progress,
    /// <summary>What a scan that is NOT progress-tracked is doing ("Testing the sims"), so the
    /// view can say so instead of sitting blank. Empty when nothing is in flight.</summary>
    string Busy,
    IReadOnlyList<SimRow> Sims,
    string Sim,
    string Library,
    string Blocked,
    IReadOnlyList<PackageRow> Packages,
    IReadOnlyList<AirportPin> Airports,
    Changes Changes,
    /// <summary>Which link the Flight plan tab draws (dots / lines / missing).</summary>
    PlanView Plan,
    /// <summary>"ring" or "route".</summary>
    string PlanMode,
    int PlanCorridorNm,
    IReadOnlyList<SetRow> Sets,
    IReadOnlyList<HangarItem> Health,
    int AirportsKnown,
    /// <summary>Your own label for each package (by Folder).</summary>
    IReadOnlyDictionary<string, string> Notes,
    IReadOnlyList<UpdateRow> Updates,
    /// <summary>Every airport in your add-ons, for looking one up and zooming to it.</summary>
    IReadOnlyList<PoiPin> Pois,
    /// <summary>Bumped only when a scan might have CHANGED Pois — that is what makes the map
    /// repaint, and a progress-only repaint would recentre it on every tick.</summary>
    int PlacesVersion,
    IReadOnlyList<ForSaleAirport> ForSale,
    /// <summary>Folders that commonly accompany one of these packages but which the scan
    /// found neither installed nor stood aside as something the user put there.</summary>
    IReadOnlyList<string> CommunityFolders,
    IReadOnlyList<HandcraftedPin> Handcrafted,
    /// <summary>Names the user has already heard of, so they are not asked again.</summary>
    IReadOnlyList<string> HandcraftedReported,
    IReadOnlyList<SoundAiRow>? SoundAi = null,
    string Moving = "",
    string OtherSim = "",
    /// <summary>How many tasks are waiting behind that one.</summary>
    int OtherWaiting = 0,
    bool BothSims = false,
    /// <summary>Whether what is in progress is ABOUT THE LIBRARY rather than about this sim.</summary>
    bool LibraryMoving = false,
    IReadOnlyList<RuleRow>? Rules = null,
    /// <summary>Whether this library has taken a decision at all.</summary>
    bool LibraryUsed = false,
    /// <summary>The folder a Remove has just taken out of the hangar. Empty when nothing was removed.</summary>
    string RemovedFolder = "");
