using System.Collections.Generic;

namespace ZensaVio.Hangar;

/// <summary>One row in the app's catalog UI (merged installed + available).</summary>
public sealed record UpdateRow(string Id, string Name, string Released, int Count, int Visited, bool Mine);

/// <summary>A single visit record: who stamped a stop, and when.</summary>
public sealed class VisitRecord
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a record with no stamper still reads as
    /// text.
    /// </summary>
    public string By { get; set; } = "";
    /// <summary>
    /// Left at DateTime's default value when no visit time has been assigned.
    /// </summary>
    public System.DateTime At { get; set; }
}

/// <summary>A curated (or later, user-made) set of stops to open as a POI pack.</summary>
public sealed class MyList
{
    /// <summary>
    /// Starts empty instead of null, so an unset list id can be read without a null check.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Always starts as an empty list, so a new list can take stops without creating one first.
    /// </summary>
    public List<PlacePoi> Pois { get; set; } = new();
}

/// <summary>A POI pin as pushed to msfs_pois.json (plus the visited flags).</summary>
public sealed record PoiPin(string Id, string Update, string Name, double Lat, double Lon, string Kind,
    double RadiusNm, bool Visited, string VisitedBy, string VisitedAt);

/// <summary>Bake progress: <paramref name="Done"/> of <paramref name="Total"/> pois/forbidden PLZs processed
/// (resolved or skipped).</summary>
public sealed record Progress(int Done, int Total);
/// <summary>A user-added, flyable MSFS aircraft (likely registered as an extra Community folder).</summary>
public sealed record OwnedAircraft(string Package, string Title, string Type, IReadOnlyList<string> Titles);
