using System.Globalization;
using System.IO.Enumeration;

namespace ZensaVio.Hangar;

// Reads the aircraft.cfg, livery.cfg and flight_model.cfg files under an add-on's SimObjects folder.
// Most aircraft.cfg files only point at a model through base_container; the title, the manufacturer
// and the type code then come from the file that holds the [FLTSIM.n] sections. Pure functions over
// text, so the parsing is testable without a sim installed.
public static class AircraftCfg
{
    // Walks the whole SimObjects tree, case-insensitively, skipping what cannot be read.
    private static readonly EnumerationOptions Search = new()
    {
        RecurseSubdirectories = true,   // FS2024 groups models one level down, under SimObjects/<type>
        MaxRecursionDepth = 7,
        MatchCasing = MatchCasing.CaseInsensitive,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    public static List<AircraftEntry> FindIn(string folder, string package) => Survey(folder, package).Entries;

    public static SimObjectsSurvey Survey(string folder, string package)
    {
        var entries = new List<AircraftEntry>();
        var names = new List<string>();     // model folders of the aircraft.cfg files that name no base_container
        var folders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // Folder and its count, liveries included
        var mcsNames = new List<(string Name, string Folder)>();    // livery names and the folders they title
        int partial = 0, liveries = 0, models = 0, othersFiles = 0, liveriesTotal = 0;
        AircraftFigures gauge = null;                               // the first to carry any of the figures
        var gauges = new Dictionary<string, AircraftFigures>(StringComparer.OrdinalIgnoreCase);     // by title, a sample of the model folders

        var objects = Path.Combine(folder, "SimObjects");
        if (!Directory.Exists(objects))
            return new SimObjectsSurvey(entries, "other", names, [], [], 0);

        bool enumerationFailed = false;
        try
        {
            var visited = 0;
            foreach (var cfg in Directory.EnumerateFiles(objects, "*.cfg", Search))
            {
                var file = Path.GetFileName(cfg);
                if (file.Equals("model.cfg", StringComparison.OrdinalIgnoreCase)) { models++; continue; }
                var livery = file.Equals("livery.cfg", StringComparison.OrdinalIgnoreCase);
                if (!livery && !file.Equals("aircraft.cfg", StringComparison.OrdinalIgnoreCase)) continue;
                var parts = Path.GetRelativePath(objects, cfg).Split(Path.DirectorySeparatorChar);
                // Only paths at least three components deep yield a model folder; a cfg lying
                // directly in SimObjects or one level down gets "", and then counts toward no
                // folder and no name.
                var model = parts.Length >= 3 ? parts[1] : "";    // SimObjects/<model>/<layout>/aircraft.cfg
                try
                {
                    // Files over 2,000,000 bytes are skipped without a warning and add to no
                    // count.
                    if (new FileInfo(cfg).Length <= 2_000_000)
                    {
                        var file0 = Sections(File.ReadAllText(cfg));
                        // Entries is read before the branch because e[0].Base decides whether this
                        // is a reference or a model of its own.
                        var e = Entries(file0, model, package);   // never empty: an entry is added even without [FLTSIM.n]
                        entries.AddRange(e);
                        var here = Path.GetFileName(Path.GetDirectoryName(cfg)) ?? "";
                        if (livery)
                        {
                            liveries++;
                            liveriesTotal++;
                            if (model.Length > 0) folders[model] = folders.GetValueOrDefault(model) + 1;
                            var mc = Get(file0, "GENERAL", "name");
                            // The livery's display name prefers [GENERAL] name, then the first
                            // FLTSIM.0 title, then the folder holding livery.cfg; that folder is
                            // recorded beside it either way.
                            mcsNames.Add((mc.Length > 0 ? mc : Get(file0, "FLTSIM.0", "title") is { Length: > 0 } t ? t : here, here));
                        }
                        else if (e[0].Base.Length > 0)
                        {
                            // A reference to another model through base_container. Each [FLTSIM.n]
                            // in it is a livery of that model, so each counts.
                            partial++;
                            var referenced = file0.Where(s => s.Item1.StartsWith("FLTSIM", StringComparison.Ordinal))
                                                  .Select(s => s.Item2.GetValueOrDefault("title", "")).ToList();
                            liveriesTotal += Math.Max(1, referenced.Count);
                            // A reference file with three [FLTSIM.n] sections adds 3 to its target
                            // folder; a file with none still adds 1, so that folder is ranked
                            // anyway.
                            folders[e[0].Base] = folders.GetValueOrDefault(e[0].Base) + Math.Max(1, referenced.Count);
                            // A reference with no [FLTSIM.n] contributes one name, the folder
                            // holding the file; an untitled section falls back to that folder too.
                            mcsNames.AddRange((referenced.Count > 0 ? referenced : [""]).Select(t => (t.Length > 0 ? t : here, here)));
                        }
                        else
                        {
                            // A model of its own, not a reference. These are what the figures are read from.
                            othersFiles++;
                            if (model.Length > 0 && !names.Contains(model, StringComparer.OrdinalIgnoreCase))
                                names.Add(model);
                            // Figures are read only while fewer than 40 titles are sampled, or
                            // while the kept gauge still has nothing, so a large package does not
                            // open a flight_model.cfg for every model folder.
                            var g = gauges.Count < 40 || gauge is not { Any: true } ? Figures(Path.GetDirectoryName(cfg)!, file0) : null;
                            if (g is not null && gauge is not { Any: true }) gauge = g;  // replaced only while the kept one has nothing
                            if (g is { Any: true } && gauges.Count < 40)
                                foreach (var t in e.Select(e => e.Title.Trim()).Where(t => t.Length > 0))
                                    gauges.TryAdd(t, g);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning($"hangar: an aircraft.cfg could not be read: {cfg}: {ex.GetType().Name}: {ex.Message}");
                }
                // Only the first 300 aircraft.cfg or livery.cfg files are read, whether or not
                // they could be parsed; model.cfg and other files skip this count.
                if (++visited >= 300) break;
            }
        }
        catch (Exception ex)
        {
            // The root itself could not be walked (permissions, a removed drive, files still being
            // written). With no model.cfg seen the kind is left empty rather than called "other".
            enumerationFailed = true;
            System.Diagnostics.Trace.TraceWarning($"hangar: an add-on's SimObjects could not be read: {objects}: {ex.GetType().Name}: {ex.Message}");
        }

        // Kind rule: a model of its own plus any model.cfg makes an aircraft; with no model of its
        // own, any livery.cfg or base_container reference makes a livery; a model of its own alone
        // is still an aircraft; otherwise "other", or "" when the walk failed before any model.cfg
        // was seen.
        var kind = othersFiles > 0 && models > 0 ? "aircraft" :
            othersFiles == 0 && (liveries > 0 || partial > 0) ? "livery"
                : othersFiles > 0 ? "aircraft" : enumerationFailed && models == 0 ? "" : "other";
        // The targeted model folders, ranked by how many liveries point at them.
        var byFolder = folders.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key).ToList();
        // A name used by a single folder stands for itself; a name shared by several folders is
        // replaced by those folders.
        var mcs = mcsNames.GroupBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.Select(n => n.Folder).Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1 ? new[] { g.First().Name } : g.Select(n => n.Folder))
            .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(40).ToList();
        return new SimObjectsSurvey(entries, kind, names,
            kind == "livery" ? byFolder : [],
            kind == "livery" ? mcs : [],
            kind == "livery" ? liveriesTotal : 0,
            kind == "aircraft" ? gauge : null,
            kind == "aircraft" ? gauges : null);
    }

    // The reference speeds, cruise altitude and maximum gross weight, from the model's own
    // flight_model.cfg and the paired aircraft.cfg. Each is taken only when positive and inside a
    // plausible band; max_mach is used instead of max_indicated_speed when it reads as a Mach number.
    public static AircraftFigures Figures(string aircraftDir, List<(string Section, Dictionary<string, string> Keys)> aircraftCfg)
    {
        var flight = new List<(string Section, Dictionary<string, string> Keys)>();
        try
        {
            var fmc = Path.Combine(aircraftDir, "flight_model.cfg");
            if (File.Exists(fmc) && new FileInfo(fmc).Length <= 2_000_000)
                flight = Sections(File.ReadAllText(fmc));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"hangar: an aircraft's flight_model.cfg could not be read: {aircraftDir}: {ex.GetType().Name}: {ex.Message}");
        }
        // flight_model.cfg first, so its values win over aircraft.cfg's.
        var all = flight.Concat(aircraftCfg).ToList();
        // Missing, unparsable, infinite, zero and negative values all come back null, so each band
        // check below only has to cap the top.
        double? Num(string section, string key)
            => double.TryParse(Get(all, section, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                && double.IsFinite(n) && n > 0 ? n : null;
        var cruise = Num("REFERENCE SPEEDS", "cruise_speed");
        var mach = Num("REFERENCE SPEEDS", "max_mach");
        var maxSpeed = Num("REFERENCE SPEEDS", "max_indicated_speed");
        // A max_mach from 0.6 up to 10 reads as a Mach number and suppresses max_indicated_speed;
        // 0.5 or 12 is dropped and the indicated speed is used instead.
        var machFlight = mach is >= 0.6 and < 10;
        return new AircraftFigures(
            cruise is < 5000 ? cruise : null,
            !machFlight && maxSpeed is < 5000 ? maxSpeed : null,
            machFlight ? mach : null,
            Num("REFERENCE SPEEDS", "cruise_alt") is < 200000 ? Num("REFERENCE SPEEDS", "cruise_alt") : null,
            Num("WEIGHT_AND_BALANCE", "max_gross_weight") is < 2_000_000 ? Num("WEIGHT_AND_BALANCE", "max_gross_weight") : null);
    }

    // The sectioned read `Entries` resolves from, exposed for what reads the same file for another
    // purpose rather than a third copy of the reader beside it.
    public static List<AircraftEntry> Read(string text, string folder, string package) => Entries(Sections(text), folder, package);

    // Every section of the file, each with its first value per key. Both readers below work off this.
    private static List<(string Section, Dictionary<string, string> Keys)> Sections(string text)
    {
        var sections = new List<(string, Dictionary<string, string>)>();
        Dictionary<string, string> current = null;
        foreach (var line in text.Split('\n'))
        {
            // The BOM is trimmed after whitespace so a first line starting with one still reads as
            // a header or a key.
            var t = line.Trim().TrimStart('\uFEFF');
            if (t.Length == 0 || t[0] == ';' || t.StartsWith("//", StringComparison.Ordinal)) continue;
            if (t[0] == '[')
            {
                var close = t.IndexOf(']');
                if (close < 0) continue;
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Section names are upper-cased so lookups such as "FLTSIM" and "GENERAL" match
                // whatever case the file uses; a line with '[' but no ']' is ignored and leaves
                // the current section open.
                sections.Add((t[1..close].Trim().ToUpperInvariant(), current));
                continue;
            }
            var eq = t.IndexOf('=');
            // Keys before the first section header, and lines with no '=' or a leading '=', are
            // ignored.
            if (current is null || eq <= 0) continue;
            var key = t[..eq].Trim();
            if (key.Length > 0 && !current.ContainsKey(key))    // the first value of a key wins
                current[key] = Value(t[(eq + 1)..]);
        }
        return sections;
    }

    // First non-empty value, because a section may repeat and the key may sit in a later copy of it.
    private static string Get(List<(string Section, Dictionary<string, string> Keys)> sections, string section, string key)
        => sections.Where(s => s.Section == section).Select(s => s.Keys.GetValueOrDefault(key, ""))
                   .FirstOrDefault(v => v.Length > 0) ?? "";

    // One entry per [FLTSIM.n] in the file (several liveries can share one aircraft.cfg). The file's
    // own code in [GENERAL] icao_type_designator is the fallback for a section that names none.
    private static List<AircraftEntry> Entries(List<(string Section, Dictionary<string, string> Keys)> sections,
                                               string folder, string package)
    {
        var own = Code(Get(sections, "GENERAL", "icao_type_designator"));
        // base_container can span folders, so the last whole component is the folder it names.
        var baseFolder = Get(sections, "VARIATION", "base_container").Replace('/', '\\').TrimEnd('\\');
        // Example: "..\\Common\\A320/" becomes "..\\Common\\A320" and then "A320"; a value with no
        // separator is kept whole.
        baseFolder = baseFolder.Length > 0 ? baseFolder[(baseFolder.LastIndexOf('\\') + 1)..] : "";
        var entries = new List<AircraftEntry>();
        foreach (var s in sections.Where(s => s.Section.StartsWith("FLTSIM", StringComparison.Ordinal)))
        {
            var keys = s.Keys;
            // A section can name its own code; the name is the manufacturer and type the sim shows.
            var t = Code(keys.GetValueOrDefault("icao_type_designator", ""));
            var model = (keys.GetValueOrDefault("ui_manufacturer", "") + " " + keys.GetValueOrDefault("ui_type", "")).Trim();
            entries.Add(new AircraftEntry(folder, baseFolder, t.Length > 0 ? t : own, model, package,
                keys.GetValueOrDefault("title", "").Trim()));
        }
        // A file with no [FLTSIM.n] still yields one entry, with no name and no title, so the
        // package is not dropped from the count.
        if (entries.Count == 0)
            entries.Add(new AircraftEntry(folder, baseFolder, own, "", package, ""));
        return entries;
    }

    // The type codes the packages provide, each with its most common name and the packages that
    // provide it. An entry without a code of its own takes the one recorded for its folder, else
    // the one recorded for the folder its base_container names.
    public static List<AircraftType> Resolve(IEnumerable<AircraftEntry> entries)
    {
        var list = entries.ToList();
        // A folder's code is the first coded entry seen in it, so an uncoded livery in the same
        // folder, or one whose base_container names it, inherits that code.
        var typeOf = list.Where(e => e.Type.Length > 0 && e.Folder.Length > 0).GroupBy(e => e.Folder, StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(g => g.Key, g => g.First().Type, StringComparer.OrdinalIgnoreCase);
        string baseOf(AircraftEntry e)
        {
            if (e.Type.Length > 0) return e.Type;
            if (typeOf.TryGetValue(e.Folder, out var own)) return own;
            return e.Base.Length > 0 && typeOf.TryGetValue(e.Base, out var t) ? t : "";
        }
        string model(AircraftEntry e) => e.Name;
        // Codes outside 2 to 4 characters drop the entry here; Code already returns "" for those,
        // so this mainly removes uncoded entries that found no folder code.
        return list.Select(e => (Code: baseOf(e), Model: model(e), e.Package)).Where(x => x.Code.Length is >= 2 and <= 4).GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
                   .Select(g => new AircraftType(
                       g.Key,
                       g.Select(x => x.Model).Where(n => n.Length > 0).GroupBy(n => n).OrderByDescending(n => n.Count()).Select(n => n.Key).FirstOrDefault() ?? "",
                       g.Select(x => x.Package).Distinct(StringComparer.OrdinalIgnoreCase).ToList()))
                   .OrderBy(t => t.Type, StringComparer.Ordinal).ToList();   // plain byte order, whatever the thread's culture is
    }

    // A type designator is 2-4 ASCII letters and digits; anything else is treated as missing.
    private static string Code(string v)
    {
        // Non-alphanumeric characters are removed before the length check, so "B-738" becomes
        // "B738" and is kept, while "A" or "ABCDE" is treated as missing.
        var s = new string(v.Trim().ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        return s.Length is >= 2 and <= 4 ? s : "";
    }

    // A quoted value is what lies between the quotes, so it keeps a ';' or '//' inside them.
    // An unquoted value ends at the first ';' or '//'.
    private static string Value(string v)
    {
        v = v.Trim();
        if (v.StartsWith('"'))
        {
            var end = v.IndexOf('"', 1);
            // An opening quote with no closing quote keeps the rest of the line, including any ';'
            // in it.
            return end > 0 ? v[1..end].Trim() : v.Trim('"').Trim();
        }
        var semi = v.IndexOf(';');
        if (semi >= 0) v = v[..semi];
        // '//' is cut off only after ';', so an unquoted value that contains "//" loses everything
        // from there on.
        var url = v.IndexOf("//", StringComparison.Ordinal);
        if (url >= 0)
            v = v[..url];
        return v.Trim().Trim('"').Trim();
    }
}

// What documents this package on disk: enough to tell an aircraft from a livery that targets one,
// and the folders and names of the targeted models when the package is a livery.
public sealed record SimObjectsSurvey(List<AircraftEntry> Entries, string Kind, List<string> Titles,
                                      List<string> LiveryFolders, List<string> LiveryNames,
                                      int LiveryCount,
                                      AircraftFigures Gauge = null,
                                      Dictionary<string, AircraftFigures> GaugesByTitle = null);
