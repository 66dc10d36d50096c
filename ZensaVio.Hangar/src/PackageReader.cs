using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZensaVio.Hangar;

public static class PackageReader
{
    /// <summary>Every BGL file below a package, not following links.</summary>
    static readonly EnumerationOptions Bgls = new() {
        RecurseSubdirectories = true, IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint };

    public static Package Read(string folder, string? name = null)
    {
        var p = new Package { Name = name ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), Folder = folder };
        p.Title = p.Name;
        var manifest = Path.Combine(folder, "manifest.json");
        if (!File.Exists(manifest))
            p.Problem = "It has no manifest.json, so the sim may not load it.";
        else
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest),
                    new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                var r = doc.RootElement;
                // A missing key or one that is not a string reads as "".
                string S(string key) => r.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString()!.Trim() : "";
                if (S("title") is { Length: > 0 } t) p.Title = t;
                p.Creator     = S("creator");
                p.Version     = S("package_version");
                p.ContentType = S("content_type").ToUpperInvariant();
                // A size of zero, a negative size or a non-number falls through to the layout.json
                // sum below.
                if (long.TryParse(S("total_package_size"), out var size) && size > 0) p.Size = size;
            }
            catch (Exception ex) { p.Problem = "Its manifest.json could not be read: " + ex.Message; }
        }
        // This runs even when the manifest is missing or unreadable.
        p.Size ??= LayoutSize(folder);
        if (FindThumbnail(folder, p.ContentType) is { } shot)
        {
            p.Thumbnail = shot;
            // The file's size and last write time in one word, so a changed picture gets a new stamp.
            try
            {
                var fi = new FileInfo(shot);
                // Size and ticks are XORed into one hex word; a changed file almost always gets a
                // different stamp.
                p.ThumbStamp = (fi.Length ^ fi.LastWriteTimeUtc.Ticks).ToString("x");
            }
            catch { p.ThumbStamp = "1"; }
        }

        if (p.ContentType is "AIRCRAFT" or "LIVERY")
        {
            // What it asks the sim for, and whether it stands alone or dresses another package's airframe.
            var survey    = AircraftCfg.Survey(folder, p.Name);
            p.Aircraft    = survey.Entries;
            p.Shape       = survey.Kind;
            p.Provides    = survey.Titles;
            p.Paints      = survey.LiveryFolders;
            p.Liveries    = survey.LiveryNames;
            p.LiveryCount = survey.LiveryCount;
            p.Figures     = survey.Gauge;
            p.FiguresByTitle = survey.GaugesByTitle;
        }

        // Sound models in the package; empty where there are none.
        p.SoundAi = SoundAi.InPackage(folder);

        // The base packages, model libraries and nav data are not read for airports.
        var baseOrModel = p.Name.StartsWith("fs-base", StringComparison.OrdinalIgnoreCase)
            || p.Name.Contains("modellib", StringComparison.OrdinalIgnoreCase) || IsNavdata(p);
        // Airports come from scenery packages and from packages with no content_type.
        if (p.ContentType is "SCENERY" or "" && !baseOrModel)
        {
            try
            {
                // The cap keeps a very large package from stalling the scan; the check runs after
                // each file, so reading stops once the 3000th file is done.
                var bglFiles = 0;   // no more than 3000 .bgl files are read
                foreach (var file in Directory.EnumerateFiles(folder, "*.bgl", Bgls))
                {
                    foreach (var r in Bgl.ReadAirports(file))
                    {
                        if (r.Icao.Length == 0)
                        {
                            if (p.Unnamed.Count < 50) p.Unnamed.Add(r); // at most 50 are kept
                        }
                        else if (p.Airports.All(a => a.Icao != r.Icao)) p.Airports.Add(r);
                    }
                    if (++bglFiles >= 3000) break;
                }
            }
            catch (Exception ex)
            {
                // Airports found before the failure are kept.
                System.Diagnostics.Trace.TraceWarning($"hangar: an add-on's BGL files could not all be read: {folder}: {ex.GetType().Name}: {ex.Message}");
            }
            // A scenery pack whose BGL files name no airport: guess the ICAO from its name, then its title.
            if (p.Airports.Count == 0 && p.ContentType == "SCENERY")
            {
                var hint = GuessIcao(p.Name);
                // The title is tried only when the name gives nothing and differs from the name.
                if (hint.Count == 0 && p.Title != p.Name) hint = GuessIcao(p.Title);
                foreach (var icao in hint) p.Airports.Add(new AirportRef(icao, null, null));
                // Guessed stays false when neither name nor title gives a usable code.
                p.Guessed = p.Airports.Count > 0;
            }
        }

        return p;
    }

    /// <summary>
    /// The sum of the sizes layout.json lists for the package's files, or null when the file is
    /// missing, unreadable or lists nothing.
    /// </summary>
    public static long? LayoutSize(string folder)
    {
        var path = Path.Combine(folder, "layout.json");
        if (!File.Exists(path)) return null;
        try
        {
            var reader = new Utf8JsonReader(File.ReadAllBytes(path),
                new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            long sum = 0;
            while (reader.Read())
            {
                // Every size in the file sits on a path element, inside the content array.
                if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 3
                    && reader.ValueTextEquals("size") && reader.Read()
                    && reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var n) && n > 0)
                    sum += n;
            }
            // A file whose sizes add up to nothing reads as unknown rather than zero bytes.
            return sum > 0 ? sum : null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"hangar: an add-on's layout.json could not be read for its size: {folder}: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Navigraph's nav data packages, told by name or creator.</summary>
    public static bool IsNavdata(Package p) =>
        p.Name.Contains("navigraph", StringComparison.OrdinalIgnoreCase)
        || p.Creator.Contains("navigraph", StringComparison.OrdinalIgnoreCase);

    static readonly HashSet<string> Words = new(StringComparer.Ordinal) { "ORBX", "MSFS", "PACK", "CITY", "MESH", "LIBS", "DATA", "CORE", "LAND",
        "MARK", "FREE", "BASE", "LITE", "FULL", "DEMO", "TOWN", "PORT", "PARK", "LAKE", "ISLE", "HILL", "WEST", "EAST",
        "HELI", "MODS", "GATE", "ROAD", "RAIL", "SHIP", "BOAT", "WIND", "FARM", "LIVE", "REAL", "PLUS", "BETA", "TEST",
        "TREE", "LOGO", "UNIT", "ASIA", "EURO", "AERO", "AIRS", "FSDT", "GSX2", "PMDG", "SODE", "UTIL", "MISC", "VOL1", "VOL2",
        "BEAR", "BLUE", "CAPE", "COVE", "DOCK", "FIRE", "GOLD", "HALL", "HOME", "KING", "LONG", "MAIN", "MILL", "MINE",
        "MOON", "NEWS", "OAKS", "PEAK", "PIER", "POOL", "RIDGE", "ROCK", "SAND", "SNOW", "STAR", "TOUR", "VIEW", "WALL",
        "WELL", "WEST", "WOOD", "YARD", "ZONE", "SEAS", "ISLA", "PLAN", "PROP", "JETS", "BAYS" };

    /// <summary>A run of exactly four capital letters, standing alone.</summary>
    static readonly Regex Icao = new(@"(?<![A-Z0-9])[A-Z]{4}(?![A-Z0-9])", RegexOptions.Compiled);

    /// <summary>The four-letter runs in an upper-cased name that are not common words.</summary>
    static IEnumerable<string> IcaoCandidates(string name)
        => Icao.Matches(name.ToUpperInvariant()).Select(m => m.Value).Where(w => !Words.Contains(w));

    public static IReadOnlyList<string> GuessIcao(string folderName)
    {
        const string BaseUpper = "ABCDEFGHKLMNOPRSTUVWYZ"; // first letters an ICAO code can have
        var words = new List<string>();
        foreach (var w in IcaoCandidates(folderName))
        {
            // A candidate starting with a letter outside this set is dropped.
            if (!BaseUpper.Contains(w[0])) continue;
            if (!words.Contains(w)) words.Add(w);
        }
        // Three or more candidates suggest an ordinary name rather than airport codes, so none are
        // returned.
        return words.Count <= 2 ? words : Array.Empty<string>();
    }

    public static string? FindThumbnail(string folder, string contentType)
    {
        bool Picture(string p) => Path.GetExtension(p).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png";
        try
        {
            var ci = Path.Combine(folder, "ContentInfo");
            if (Directory.Exists(ci))
                foreach (var f in Directory.EnumerateFiles(ci, "thumbnail.*", Pictures(3)))
                    if (Picture(f)) return f;

            // then a thumbnail*.* under SimObjects, down to depth six, a plain thumbnail first
            var sim = Path.Combine(folder, "SimObjects");
            // Scenery packages take a picture only from ContentInfo.
            if (contentType != "SCENERY" && Directory.Exists(sim))
            {
                string? fallback = null;
                foreach (var f in Directory.EnumerateFiles(sim, "thumbnail*.*", Pictures(6)))
                {
                    if (!Picture(f)) continue;
                    // A plain thumbnail wins wherever it is found; otherwise the first
                    // thumbnail-like picture is used.
                    if (Path.GetFileNameWithoutExtension(f).Equals("thumbnail", StringComparison.OrdinalIgnoreCase))
                        return f;
                    fallback ??= f;
                }
                if (fallback is not null) return fallback;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"hangar: an add-on's picture could not be looked for: {folder}: {ex.GetType().Name}: {ex.Message}");
        }
        return null;
    }

    static EnumerationOptions Pictures(int depth) => new()
    {
        RecurseSubdirectories = true, MaxRecursionDepth = depth,
        MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };
}

/// <summary>One update a provider offers.</summary>
public sealed record WorldUpdate(string Id, string Name, string Released, bool Mine = false);

/// <summary>One point of interest in a provider's place data.</summary>
public sealed record PlacePoi(string Id, string Update, string Name, double Lat, double Lon,
                              string Kind, double RadiusNm);
