namespace ZensaVio.Hangar;

/// <summary>
/// The saved settings, in memory.
///
/// Public names are the JSON keys, so a file written by an earlier version
/// still loads.
/// </summary>
public sealed class HangarSettings
{
    /// <summary>
    /// These defaults are what a key missing from the saved file falls back to, so an older file
    /// loads with empty text and false flags.
    /// </summary>
    public string Library { get; set; } = "";
    public string Sim { get; set; } = "";
    public bool SetUp { get; set; }
    public bool BothSims { get; set; }

    // ── Route planner ──

    /// <summary>Name → chosen filename.</summary>
    public Dictionary<string, string> CommunityChosen { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Like CommunityChosen, keys match without regard to case; a setter that assigns a plain
    /// dictionary drops that rule.
    /// </summary>
    public Dictionary<string, string> PackagesChosen { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<PackageSet> Sets { get; set; } = new();

    /// <summary>Folder → names of the sets that are on there.</summary>
    public Dictionary<string, List<string>> SetsOn { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>ICAO → [lat, lon].</summary>
    public Dictionary<string, double[]> Airports { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public PlanChoice? Plan { get; set; }
    public bool PlanOffOthers { get; set; }
    public string PlanMode { get; set; } = "";
    /// <summary>
    /// Defaults to 25 when the saved file has no value for it; zero or a negative number is not
    /// rejected here.
    /// </summary>
    public int PlanCorridorNm { get; set; } = 25;

    // ── the add-ons being worked on ──

    public Dictionary<string, bool> Pending { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Same, per simulator.</summary>
    public Dictionary<string, Dictionary<string, bool>> PendingBySim { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, List<string>> Needs { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each inner list is one group of names; nothing here keeps names unique within a group or
    /// across groups.
    /// </summary>
    public List<List<string>> NotTogether { get; set; } = new();
    public List<string> KnownInLibrary { get; set; } = new();

    /// <summary>Why something is here. Kept apart from the Known list.</summary>
    public Dictionary<string, string> Notes { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stays false until set elsewhere, and is saved with the rest, so a reload keeps whatever was
    /// last stored.
    /// </summary>
    public bool KnownSeeded { get; set; }

    // ── what's been flown ──

    public Dictionary<string, VisitRecord> Visited { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    // ── my lists ──

    public List<MyList> MyLists { get; set; } = new();
    /// <summary>
    /// Starts empty, so a newly made settings object carries no id until one is assigned.
    /// </summary>
    public string ReportId { get; set; } = "";
    public List<string> ReportedHandcrafted { get; set; } = new();
    public List<string> HealthOk { get; set; } = new();

    /// <summary>ICAOs hidden on the map.</summary>
    public List<string> HiddenOnMap { get; set; } = new();
}

/// <summary>A handful you can switch all at once.</summary>
public sealed class PackageSet
{
    public string Name { get; set; } = "";
    public List<string> Packages { get; set; } = new();
    public string Note { get; set; } = "";
}

/// <summary>
/// What the planner handed over. Kept so the picking survives a relaunch.
/// </summary>
public sealed class PlanChoice
{
    public string Title { get; set; } = "";
    public string Source { get; set; } = "";
    public List<PlanAirport> Airports { get; set; } = new();
    /// <summary>
    /// Each point is a bare array with no fixed length, so readers check the count before using
    /// both values.
    /// </summary>
    public List<double[]> Route { get; set; } = new();
}

public sealed class PlanAirport
{
    public string Icao { get; set; } = "";
    /// <summary>
    /// Nullable, so a saved airport may have no position; check HasValue before using it.
    /// </summary>
    public double? Lat { get; set; }
    public double? Lon { get; set; }
}
