namespace ZensaVio.Hangar;

/// <summary>One add-on package found on disk.</summary>
public sealed class Package
{
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    public string Group { get; set; } = "";
    public string Title { get; set; } = "";
    public string Creator { get; set; } = "";
    public string Version { get; set; } = "";
    public string ContentType { get; set; } = "";
    public List<AirportRef> Airports { get; set; } = new();   // places it puts an airport in
    public List<AirportRef> Unnamed { get; set; } = new();    // other places it puts one, name not recorded
    public long? Size { get; set; }                          // bytes; null when unknown
    public bool Guessed { get; set; }            // its airports were guessed from its name
    public string? Problem { get; set; }         // why the sim may not load it
    public string? Thumbnail { get; set; }       // the package's own picture, a full path
    public string ThumbStamp { get; set; } = ""; // changes when the picture does
    public List<AircraftEntry> Aircraft { get; set; } = new(); // what aircraft.cfg asks for, by display name
    public int LiveryCount { get; set; }         // every simobject that counted as a paint
    public string Shape { get; set; } = "";      // the kind the aircraft survey found, or "" for none
    public AircraftFigures? Figures { get; set; } // the airframe's own, from its best-sourced entry
    public Dictionary<string, AircraftFigures>? FiguresByTitle { get; set; } // every model in it, keyed by display name
    public List<string> Provides { get; set; } = new();   // titles this publishes as models (airframes)
    public List<string> Paints { get; set; } = new();     // titles this publishes as paint jobs
    public List<string> Liveries { get; set; } = new();   // titles this publishes as liveries (configurations)
    public List<(string Rel, long Size)> SoundAi { get; set; } = new(); // sound models found in the package

    /// <summary>
    /// What the hangar should show it as: an airport when it places one, otherwise by its content type.
    /// </summary>
    public string Kind => Airports.Count > 0 ? "airport"
        : ContentType == "SCENERY" ? "scenery"
        : ContentType is "AIRCRAFT" or "LIVERY" ? (Shape.Length > 0 ? Shape : "aircraft")
        : "other";
}

/// <summary>Pairs liveries with the providers whose airframe they actually dress.</summary>
public static class LiveryMatch
{
    /// <summary>
    /// The airframe each livery names first, and the package behind that airframe. Every airframe
    /// is gathered before any livery is matched, so the order of the installed list does not matter.
    /// </summary>
    public static Dictionary<string, (string Title, string Provider)> Owners(IEnumerable<Package> all)
    {
        var list = all.ToList();
        var byTitle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With TryAdd the first package seen keeps a title that several packages provide.
        foreach (var p in list.Where(p => p.Kind == "aircraft"))
            foreach (var m in p.Provides) byTitle.TryAdd(m, p.Name);

        var owners = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first livery of a given name, since names compare ignoring case.
        foreach (var p in list.Where(p => p.Kind == "livery"))
        {
            // Only a livery's first paint is used to find its owner; a livery with no paints maps
            // to an empty title and provider.
            var paint = p.Paints.FirstOrDefault() ?? "";
            // A paint whose airframe no installed package provides still gets an entry, with an
            // empty provider.
            owners.TryAdd(p.Name, (paint, paint.Length > 0 && byTitle.TryGetValue(paint, out var provider) ? provider : ""));
        }
        return owners;
    }
}
