using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZensaVio.Hangar;

/// <summary>
/// Puts add-ons on and off by moving folders into, and out of, the one folder the simulator
/// looks at. An add-on coming on is a junction made inside the Community folder, an add-on going
/// off is that junction taken away, and the library keeps the folder in both cases.
/// </summary>
public sealed partial class HangarService
{
    /// <summary>Looks for a newer version of an add-on, along with the store listing that matches its
    /// maker, if there is one.</summary>
    public async Task<UpdateAnswer> CheckUpdate(string name, HttpClient http)
    {
        Package p; ForSaleListing buy = null;
        lock (_gate)
        {
            p = _library.GetValueOrDefault(name) ?? _community.FirstOrDefault(e => e.Package != null
                && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Package;
            if (p != null && p.Airports.Count > 0)
            {
                // With no sim found the Id is an empty string, so ForSale still gets a value.
                var sale = ForSale(CurrentSim()?.Id ?? "");
                var listed = p.Airports.SelectMany(a => sale.Where(f => f.Icao.Equals(a.Icao, StringComparison.OrdinalIgnoreCase)).SelectMany(f => f.Listings)).ToList();
                // A publisher match is tried first. Names of one or two letters are skipped there,
                // since they would match inside almost any creator name. The store name is the
                // fallback.
                buy = listed.FirstOrDefault(l => l.Publisher.Length > 2 && p.Creator.Contains(l.Publisher, StringComparison.OrdinalIgnoreCase))
                    ?? listed.FirstOrDefault(l => p.Creator.Contains(l.Store, StringComparison.OrdinalIgnoreCase));
            }
        }
        // The lookup happens under the lock and the network call after it, so a slow store never
        // holds _gate.
        if (p == null) return new("failed", "That add-on is not there any more.", "", "");
        var a = await UpdateCheck.CheckAsync(http, p, buy).ConfigureAwait(false);
        Say("info",
            $"update check: {p.Name}: {a.Status}{(a.Latest.Length > 0 ? " " + a.Latest : "")}");
        return a;
    }

    /// <summary>Remember whether a flight check could see an add-on's airports.</summary>
    public void SetHealthOk(string key, bool ok)
    {
        key = key.Trim();
        // Blank keys and keys over 400 characters are ignored.
        if (key.Length == 0 || key.Length > 400) return;
        lock (_gate)
        {
            // When the stored state already matches, there is nothing to save and no change event.
            if (_s.HealthOk.Contains(key, StringComparer.OrdinalIgnoreCase) == ok) return;
            if (ok) _s.HealthOk.Add(key);
            else _s.HealthOk.RemoveAll(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
            Save();
        }
        // Raised outside the lock, so handlers may call back into the service without waiting on
        // _gate.
        Raise();
    }

    /// <summary>A line of where things stand, for the log.</summary>
    public string Summary()
    {
        lock (_gate)
        {
            var sim = CurrentSim();
            if (sim is null) return "no sim found";
            var on = $"{sim.Name}, {_library.Count} in the library, {_linked.Count} on, " +
                     $"{_community.Count(e => e.Kind == Kind.Folder)} in Community itself, " +
                     $"{_community.Count(e => e.Kind == Kind.OtherLink)} linked by other apps, {_pending.Count} change(s) waiting";
            return on + (_s.Plan is { } pl ? ", flight plan " + pl.Title : "") + (_s.SetUp ? "" : ", not set up yet");
        }
    }

    /// <summary>
    /// The chosen sim when it is still installed, otherwise the first one found, or null when there
    /// are none.
    /// </summary>
    SimInstall CurrentSim() => _sims.FirstOrDefault(s => s.Id == _s.Sim) ?? _sims.FirstOrDefault();

    /// <summary>Whether an add-on is on: the change waiting for it if there is one, otherwise whether
    /// it is linked now.</summary>
    bool IsOn(string name) => _pending.TryGetValue(name, out var p) ? p : _linked.ContainsKey(name);

    /// <summary>Names the airports of an add-on that only had coordinates, from the nearest known
    /// airport, unless it already has airports that were not guessed.</summary>
    void NameUnnamed(Package p)
    {
        // Real airports are kept. Only add-ons with no airports, or with guessed ones, are renamed
        // from coordinates.
        if (p.Unnamed.Count == 0 || (p.Airports.Count > 0 && !p.Guessed)) return;
        var found = new List<AirportRef>();
        foreach (var u in p.Unnamed)
        {
            if (u.Lat is not { } lat || u.Lon is not { } lon) continue;
            var icao = Index.Nearest(lat, lon, 3);
            // Each airport is added once, even when several unnamed points are nearest to it.
            if (icao is not null && found.All(n => n.Icao != icao)) found.Add(new(icao, lat, lon));
        }
        // When nothing was placed, the earlier guessed airports and the Guessed flag stay as they
        // were.
        if (found.Count == 0) return;
        p.Airports = found;
        p.Guessed = false;
    }

    /// <summary>Whether an add-on's flight check could see this airport: its own coordinates, a
    /// verified pin, or a placement that will hold.</summary>
    bool Known(AirportRef a) => a.Lat.HasValue || _s.Airports.ContainsKey(a.Icao) || Index.CanPlace(a.Icao);

    (double? Lat, double? Lon) Position(AirportRef a)
    {
        // Order of trust: the add-on's own coordinates, then a pin the user saved, then the index.
        if (a.Lat.HasValue && a.Lon.HasValue) return (a.Lat, a.Lon);
        // Only a saved pin with at least two values, latitude then longitude, is used.
        if (_s.Airports.TryGetValue(a.Icao, out var v) && v.Length >= 2) return (v[0], v[1]);
        return Index.TryPlace(a.Icao, out var lat, out var lon) ? (lat, lon) : ((double?)null, (double?)null);
    }

    /// <summary>The library goes next to Community, so that moving an add-on is a rename and the two
    /// folders stay on one drive. It cannot go inside Community itself or the simulator would read it
    /// as one more thing in there.</summary>
    public static string DefaultLibrary(SimInstall sim)
    {
        // Community is followed through any link first, so the library lands beside the real
        // folder. When that parent is the packages folder itself, the library goes beside the
        // packages folder instead, so it never ends up among the packages.
        var through = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Junction.Resolve(sim.Community)));
        if (through is not null && !SamePath(through, sim.Packages))
            return Path.Combine(through, "ZensaVio Library");
        return Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(sim.Packages)) ?? sim.Packages, "ZensaVio Library");
    }

    /// <summary>The full path with the folders above it followed through links, but not the last
    /// folder itself: a library that is itself a link has to be named as it stands.</summary>
    public static string Real(string path)
    {
        // The trailing separator is trimmed first, or GetFileName would return an empty name and
        // the last folder would be lost.
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        var dir = Path.GetDirectoryName(full);
        return dir is not null ? Path.Combine(Junction.Resolve(dir), Path.GetFileName(full)) : full;
    }

    static bool SamePath(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try
        {
            // Path text is compared without following links, and case is ignored.
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                                 Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// The separator is added so that "C:\Lib2" does not count as inside "C:\Lib".
    /// </summary>
    static bool Inside(string path, string parent)
        => SamePath(path, parent) || Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    static bool SameFolder(string a, string b) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && SamePath(Junction.Resolve(a), Junction.Resolve(b));

    /// <summary>Every link sitting in a Community folder, each one once, with where it points.</summary>
    static List<(string Link, string Target)> SimLinks(IEnumerable<SimInstall> sims)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<(string Link, string Target)>();
        foreach (var dir in sims.SelectMany(CommunityFolders))
        {
            var community = Junction.Resolve(dir);
            foreach (var link in SafeDirs(dir).Where(Junction.IsLink))
            {
                // Keyed by the resolved Community folder plus the link's name, so a link reached
                // both through a linked Community and through its real path is listed once.
                if (!seen.Add(Path.Combine(community, Path.GetFileName(link)))) continue;
                var target = Junction.Target(link);
                if (target is not null) found.Add((link, target));
            }
        }
        return found;
    }

    /// <summary>The Community folders to look in: the sim's own, and, for Finder, a Community2024
    /// folder beside its packages when there is one.</summary>
    static IEnumerable<string> CommunityFolders(SimInstall sim)
    {
        yield return sim.Community;
        var realair = Path.Combine(sim.Packages, "Community2024");
        // The extra Community2024 folder is looked for only for the Finder sim.
        if (sim.Id == FinderSim && Directory.Exists(realair)) yield return realair;
    }

    /// <summary>The packages the simulator's Content.xml marks as switched off by the user. A file
    /// that cannot be read leaves everything counted as on.</summary>
    public static HashSet<string> ContentDisabled(string contentXml)
    {
        var off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (contentXml.Length == 0 || !File.Exists(contentXml)) return off;
            foreach (Match package in Regex.Matches(File.ReadAllText(contentXml), "<Package\\b[^>]*>"))
            {
                var name = Regex.Match(package.Value, "\\bname=\"([^\"]+)\"");
                // Only packages marked UserDisabled count as off. Any other active value leaves
                // the package on.
                if (name.Success && Regex.IsMatch(package.Value, "\\bactive=\"UserDisabled\"")) off.Add(name.Groups[1].Value);
            }
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"hangar: Content.xml could not be read, so everything counts as on: {contentXml}: {e.GetType().Name}: {e.Message}");
        }
        return off;
    }

    /// <summary>The folders inside a folder, without a bad one failing the rest.</summary>
    static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : []; }
        catch (Exception e)
        {
            Trace.TraceWarning($"hangar: a folder could not be listed: {dir}: {e.GetType().Name}: {e.Message}");
            return [];
        }
    }

    /// <summary>The files inside a folder, without a bad one failing the rest.</summary>
    static IEnumerable<string> SafeFiles(string dir)
    {
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir) : []; }
        catch (Exception e)
        {
            Trace.TraceWarning($"hangar: a folder's files could not be listed: {dir}: {e.GetType().Name}: {e.Message}");
            return [];
        }
    }

    /// <summary>Reads the settings the first time they are needed.</summary>
    void EnsureLoaded()
    {
        if (_loaded) return;
        _s = Load(out _loadNote);
        _loaded = true;
    }

    HangarSettings Load(out string? note)
    {
        note = null;
        if (!File.Exists(SettingsPath)) return new();
        string text;
        try { text = ReadWithRetry(SettingsPath); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException and not FileNotFoundException and not DirectoryNotFoundException)
        {
            // The file is held by something else rather than broken, so it is left as it is and the
            // defaults are taken for this run.
            _saveHeld = true;
            note = "hangar.json was in use and could not be read (" + e.Message + ") - using the defaults for this run; the file is left as it is and nothing is saved over it";
            return new();
        }
        catch (FileNotFoundException) { return new(); }
        // A read that succeeds clears the hold, so saving works again after a locked file frees
        // up.
        _saveHeld = false;
        try
        {
            var from = JsonSerializer.Deserialize<HangarSettings>(text, Json) ?? new();
            // Rebuilt with a case-blind comparer, since deserialising gives a case-sensitive
            // dictionary.
            from.Airports = new(from.Airports ?? [], StringComparer.OrdinalIgnoreCase);
            from.Sets ??= [];
            foreach (var set in from.Sets) set.Note = TidySetNote(set.Note);
            from.Pending = new(from.Pending ?? [], StringComparer.OrdinalIgnoreCase);
            // Entries with a blank key or a null list go. Inside each list, blanks, self
            // references and duplicates are dropped.
            from.Needs = new((from.Needs ?? []).Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && kv.Value is not null)
                .Select(kv => new KeyValuePair<string, List<string>>(kv.Key,
                    kv.Value.Where(n => !string.IsNullOrWhiteSpace(n) && !n.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList())),
                StringComparer.OrdinalIgnoreCase);
            // A key left with nothing it needs is removed rather than kept empty.
            foreach (var gone in from.Needs.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList()) from.Needs.Remove(gone);
            // Only pairs of two different, non-blank names are kept.
            from.NotTogether = (from.NotTogether ?? [])
                .Where(p => p is not null && p.Count == 2 && !string.IsNullOrWhiteSpace(p[0]) && !string.IsNullOrWhiteSpace(p[1])
                            && !p[0].Equals(p[1], StringComparison.OrdinalIgnoreCase)).ToList();
            // Only names of sets that still exist are kept, and a null key becomes an empty name.
            from.SetsOn = new((from.SetsOn ?? []).Where(kv => kv.Value is not null)
                .Select(kv => new KeyValuePair<string, List<string>>(kv.Key ?? "",
                    kv.Value.Where(n => from.Sets.Any(s => s.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase).ToList())),
                StringComparer.OrdinalIgnoreCase);
            from.HiddenOnMap = (from.HiddenOnMap ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return from;
        }
        catch (Exception e)
        {
            // Kept rather than deleted, because a settings file that did not load is a mistake worth
            // finding out about later.
            try { SetAside(SettingsPath); }
            catch (Exception f) { Trace.TraceWarning("hangar: hangar.json could not be set aside: " + f.GetType().Name + ": " + f.Message); }
            note = "hangar.json could not be read (" + e.Message + ") - starting again; the old file is kept as hangar.json.unreadable";
            return new();
        }
    }

    /// <summary>The one read that can meet an antivirus or an editor holding the file, so it is the
    /// one that gets asked a second and a third time before it is believed.</summary>
    static string ReadWithRetry(string path)
    {
        for (int i = 1; ; i++)
            try { return File.ReadAllText(path); }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException and not FileNotFoundException and not DirectoryNotFoundException && i < 5) { Thread.Sleep(200); }
    }

    /// <summary>Moves a file that could not be read out of the way, keeping the two set aside before it.</summary>
    static void SetAside(string path)
    {
        var aside = path + ".unreadable";
        // Shifts the older copies down before the newest moves in: .unreadable.1 becomes .2, then
        // .unreadable becomes .1. What was in .2 is overwritten, so at most three old files stay.
        for (int i = 2; i >= 1; i--)
        {
            var older = i == 1 ? aside : aside + "." + (i - 1);
            if (File.Exists(older)) File.Move(older, aside + "." + i, true);
        }
        File.Move(path, aside, true);
    }

    /// <summary>Writes the settings to a temporary file and moves it over the old one, so the file is
    /// never left half written.</summary>
    void Save()
    {
        // Saving before the first load would write defaults over the user's file.
        if (!_loaded) return;    // never the defaults written over a file that has not been read yet
        if (_saveHeld) return;   // and not while the file that was read is still locked; see `_saveHeld`
        string? tmp = null;
        try
        {
            Directory.CreateDirectory(_dir);
            // Only what the user asked for: changes that came from a flight plan are not kept.
            _s.Pending = _pending.Where(p => !_fromPlan.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            // A random suffix keeps two saves from sharing one temporary file.
            tmp = SettingsPath + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(_s, Json));
                fs.Write(bytes);
                // Flush(true) pushes the bytes to disk before the move, so a crash cannot leave an
                // empty file where the settings were.
                fs.Flush(true);
            }
            // The move replaces the old file in one step, so readers see the old settings or the
            // new, never a mix.
            File.Move(tmp, SettingsPath, true);
        }
        catch (Exception e)
        {
            Say("error", "could not save hangar.json: " + e.Message);
            if (tmp is not null) try { File.Delete(tmp); } catch (Exception f) { Trace.TraceWarning("hangar: a temporary file could not be cleared: " + f.GetType().Name + ": " + f.Message); }
        }
    }

    void Say(string level, string text)
    {
        // A log handler that fails must not stop the work that is logging.
        try { Log?.Invoke(level, text); } catch { }
    }

    void Raise() { try { Changed?.Invoke(); } catch (Exception e) { Trace.TraceWarning("hangar: a Hangar change could not be shown: " + e.GetType().Name + ": " + e.Message); } }

    void SaveMoveJournal(LibraryMoveJournal j)
    {
        var tmp = MoveJournalPath + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        // Unlike Save, there is no flush to disk here. On failure the temporary file is cleared
        // and the error is rethrown to the caller.
        try { File.WriteAllText(tmp, JsonSerializer.Serialize(j)); File.Move(tmp, MoveJournalPath, true); }
        catch { try { File.Delete(tmp); } catch (Exception e) { Trace.TraceWarning("hangar: a temporary file could not be cleared: " + e.GetType().Name + ": " + e.Message); } throw; }
    }

    /// <summary>Makes every link the journal is still owed. A failure is noted against that link and the
    /// rest carry on, and a partly-done run leaves the journal in place so that the cure can be offered
    /// again.</summary>
    void MakePendingLinks(LibraryMoveJournal j, List<string> failed)
    {
        // Walks a copy, because done links are removed from j.Links during the loop.
        foreach (var l in j.Links.ToList())
        {
            try
            {
                if (!Directory.Exists(l.To)) { failed.Add(Path.GetFileName(l.Link) + ": its files are not at " + l.To + ", so its link can't be made"); continue; }
                // Already pointing at the right place: counted as done without touching it.
                if (Junction.IsLink(l.Link) && SamePath(Junction.Resolve(l.Link), l.To)) { j.Links.Remove(l); continue; }
                // A link pointing elsewhere is taken away first, because a new one cannot be made
                // over it.
                if (Junction.IsLink(l.Link)) Junction.Remove(l.Link);
                Junction.Create(l.Link, l.To);
                j.Links.Remove(l);
                Say("info", "library move: the link " + l.Link + " is made now");
            }
            catch (Exception e) { failed.Add(Path.GetFileName(l.Link) + ": its link still can't be made: " + e.Message); Say("error", $"library move: the link {l.Link} still could not be made: {e.GetType().Name}: {e.Message}"); }
        }
        // The journal is written back even when some links failed, so only what is still owed is
        // offered again.
        try { SaveMoveJournal(j); }
        catch (Exception e) { Say("warn", "library move: the journal could not be updated: " + e.GetType().Name + ": " + e.Message); }
    }

    string MoveJournalPath => Path.Combine(_dir, "library-move.json");

    public LibraryMoveJournal? UnfinishedMove()
    {
        // An unreadable journal is treated as no unfinished move.
        try { return File.Exists(MoveJournalPath) ? JsonSerializer.Deserialize<LibraryMoveJournal>(File.ReadAllText(MoveJournalPath)) : null; }
        catch (Exception e) { Say("warn", "the record of a library move could not be read: " + e.GetType().Name + ": " + e.Message); return null; }
    }

    // -- Moving the whole library to another place --------------------------------------------------

    public bool LibraryMoving => _libMoving;

    /// <summary>For a test only: pretend the two folders are on different drives, so that the copying
    /// route can be exercised on one machine.</summary>
    public bool MoveAsIfAnotherDrive { get; set; }

    public int LibraryAddons { get { lock (_gate) { return _library.Count; } } }

    /// <summary>Stops a move that is in progress, as soon as it is safe. The run that is being stopped
    /// puts everything away and says what has and has not been done.</summary>
    public void StopLibraryMove() => _libMoveStop?.Cancel();

    /// <summary>What moving the library to another folder would take, and what stands in its way, if
    /// anything. Space is only counted when the new folder is on another drive, because on the same
    /// drive the folders are renamed rather than copied.</summary>
    public LibraryMovePlan PlanLibraryMove(string to)
    {
        string from; List<string> names, folders;
        lock (_gate)
        {
            from = _s.Library;
            names = _library.Keys.ToList();
            folders = _library.Values.Select(p => p.Folder).ToList();
        }
        // A path the system rejects ends the plan here, and the reason is given back in the plan
        // itself.
        try { to = Path.GetFullPath(to); }
        catch { return new(from, to, 0, 0, false, 0, "That folder name is not usable."); }
        var problem = LibraryPlaceProblem(to);
        if (problem is null && from.Length == 0) problem = "There is no library to move yet.";
        if (problem is null && SamePath(from, to)) problem = "That's where the library is already.";
        if (problem is null && (Inside(to, from) || Inside(from, to)))
            problem = "The new folder can't be inside the library, or the library inside it.";
        // A folder that is not empty is refused, unless the unfinished move journal names this
        // same folder, so an interrupted move can be taken up again where it left off.
        if (problem is null && Directory.Exists(to) && SafeDirs(to).Concat(SafeFiles(to)).Any())
        {
            var journal = UnfinishedMove();
            if (journal is null || !SamePath(journal.To, to)) problem = "Choose a new, empty folder. That one already has things in it.";
        }
        // Only the path roots are compared, so a folder on the same drive reached through a link
        // still counts by the drive its name shows.
        var sameDrive = string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase);
        long bytes = 0, free = 0;
        if (!sameDrive)
        {
            foreach (var folder in folders) bytes += FolderBytes(folder);
            try { free = new DriveInfo(Path.GetPathRoot(to)).AvailableFreeSpace; }
            catch (Exception e) { Say("info", "the free space on " + Path.GetPathRoot(to) + " could not be read: " + e.GetType().Name); }
            // Beyond the library's own size, a gigabyte (1L << 30 bytes) must stay free. With 50
            // GB free, a library over 49 GB is refused. A free space that could not be read stays
            // 0 and skips this check.
            if (problem is null && free > 0 && bytes > free - (1L << 30))
                problem = $"{Path.GetPathRoot(to)} has {Gb(free)} free and the library needs {Gb(bytes)}, with a gigabyte to spare.";
        }
        return new(from, to, names.Count, bytes, sameDrive, free, problem);
    }

    /// <summary>Why a folder can't hold the library, or null when it can.</summary>
    string? LibraryPlaceProblem(string to)
    {
        if (IsDriveRoot(to)) return DriveRootProblem(to);
        lock (_gate)
        {
            if (_sims.Any(s => IsNested(to, s.Community))) return "The library cannot be inside a sim's Community or Official folder.";
            if (IsCopyLibrary(to)) return "That folder has a sim's Community folder inside it. The library is a separate folder that ZENSAVIO links into Community from.";
        }
        var basename = Path.GetFileName(Path.TrimEndingDirectorySeparator(to));
        return basename.StartsWith("Community", StringComparison.OrdinalIgnoreCase) || basename.StartsWith("Official", StringComparison.OrdinalIgnoreCase)
            ? "That's a sim's Community or Official folder. The library is a separate, empty folder that ZENSAVIO links into Community from."
            : null;
    }

    /// <summary>The size of everything in a folder, not following links out of it.</summary>
    static long FolderBytes(string folder)
    {
        try
        {
            return new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions
            { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(f => f.Length);
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"hangar: a folder's size could not be read: {folder}: {e.GetType().Name}: {e.Message}");
            return 0;
        }
    }

    static string Gb(long bytes) => $"{bytes / 1_073_741_824.0:0.#} GB";

    /// <summary>
    /// Moves the library to <paramref name="to"/>, or finishes the move the journal names when it is null, and
    /// points the sims' links at each add-on's new place as soon as it is there. On one drive the folders are
    /// renamed; onto another they are copied, and the old library is kept beside itself as safe to delete.
    /// <see cref="StopLibraryMove"/> stops it between add-ons; the journal keeps what is left for Finish moving.
    /// </summary>
    public (int Moved, int Total, IReadOnlyList<string> Failed, bool Stopped) MoveLibrary(string? to, Action<int, int, long, long> progress)
    {
        var failed = new List<string>();
        var j = UnfinishedMove();
        if (to is null)
        {
            if (j is null) return (0, 0, ["There is no library move to finish."], false);
        }
        else
        {
            var plan = PlanLibraryMove(to);
            if (plan.Problem is not null) return (0, 0, [plan.Problem], false);
            // A move to the same folder that was cut off is taken up where it stopped.
            if (j is null || !SamePath(j.From, plan.From) || !SamePath(j.To, plan.To)) j = new LibraryMoveJournal { From = plan.From, To = plan.To };
        }
        var running = _runningSim();
        if (running is { Length: > 0 })
            return (0, 0, [$"{running} {IsAre(running)} running and {HasHave(running)} these folders open. Close {ItThem(running)} first."], false);
        IReadOnlyList<SimInstall> sims;
        CancellationToken stop;
        lock (_gate)
        {
            if (_libMoving) return (0, 0, ["The library is being moved already."], false);
            _libMoving = true;
            _libMoveStop = new CancellationTokenSource();
            stop = _libMoveStop.Token;
            sims = _sims;
        }
        int moved = 0, total = 0;
        bool stopped = false;
        try
        {
            Raise();
            Directory.CreateDirectory(j.To);
            Directory.CreateDirectory(_dir);
            SaveMoveJournal(j);
            // Links an earlier run still owes come first.
            MakePendingLinks(j, failed);
            var sameDrive = !MoveAsIfAnotherDrive && string.Equals(Path.GetPathRoot(Junction.Resolve(j.From)),
                Path.GetPathRoot(Junction.Resolve(j.To)), StringComparison.OrdinalIgnoreCase);
            // Every folder in the library moves whole, group folders too; one already at the new place has moved.
            var items = SafeDirs(j.From).Where(d => !Directory.Exists(Path.Combine(j.To, Path.GetFileName(d)))).ToList();
            total = items.Count;
            var sizes = items.Select(d => sameDrive ? 0 : FolderBytes(d)).ToList();
            long all = sizes.Sum(), done = 0;
            progress(0, total, 0, all);
            for (int i = 0; i < items.Count; i++)
            {
                if (stop.IsCancellationRequested) { stopped = true; break; }
                if (_runningSim() is { Length: > 0 } started)
                {
                    failed.Add($"{started} started while ZENSAVIO was moving your library, so the rest stay where they are");
                    break;
                }
                var src = items[i];
                var dst = Path.Combine(j.To, Path.GetFileName(src));
                // The links into this folder are written down before it moves, so a cut-off run still makes them.
                var links = SimLinks(sims).Where(l => Inside(l.Target, src)).Select(l => new LibraryMoveJournal.OwedLink
                    { Link = l.Link, To = Path.GetFullPath(Path.Combine(dst, Path.GetRelativePath(src, l.Target))) }).ToList();
                try
                {
                    j.Links.AddRange(links);
                    SaveMoveJournal(j);
                    if (sameDrive) Directory.Move(Real(src), Real(dst));
                    else
                    {
                        // Copied under a name no scan reads, then named; the old library keeps its own copy.
                        var copying = dst + ".copying";
                        if (Directory.Exists(copying)) Directory.Delete(copying, true);   // ZENSAVIO's own, from a cut-off run
                        CopyFolder(src, copying);
                        Directory.Move(copying, dst);
                    }
                }
                catch (Exception x)
                {
                    j.Links.RemoveAll(links.Contains);
                    try { SaveMoveJournal(j); }
                    catch (Exception e) { Say("warn", "library move: the journal could not be updated: " + e.GetType().Name + ": " + e.Message); }
                    failed.Add(Path.GetFileName(src) + ": " + MoveProblem(x).Why);
                    Say("error", $"library move: {src} was not moved: {x.GetType().Name}: {x.Message}");
                    continue;
                }
                MakePendingLinks(j, failed);
                moved++;
                done += sizes[i];
                progress(moved, total, done, all);
            }
            var left = SafeDirs(j.From).Count(d => !Directory.Exists(Path.Combine(j.To, Path.GetFileName(d))));
            // The library is where its add-ons are now; those not moved yet still work from where they are.
            if (moved > 0 || left == 0)
                lock (_gate) { _s.Library = j.To; Save(); }
            if (left == 0 && j.Links.Count == 0 && failed.Count == 0)
            {
                // Nothing is deleted: an emptied folder goes, one still holding anything is kept aside.
                if (!SafeDirs(j.From).Any() && !SafeFiles(j.From).Any()) Directory.Delete(j.From);
                else
                {
                    var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(j.From)) ?? j.From;
                    var aside = Path.Combine(parent, MovedAsideName);
                    for (var n = 2; Directory.Exists(aside) || File.Exists(aside); n++) aside = Path.Combine(parent, $"{MovedAsideName} {n}");
                    Directory.Move(j.From, aside);
                }
                File.Delete(MoveJournalPath);
            }
            Say("info", $"library move: {moved} of {total} moved to {j.To}{(stopped ? ", then stopped" : "")}{(failed.Count > 0 ? $", {failed.Count} problem(s)" : "")}");
        }
        catch (Exception e)
        {
            failed.Add("The library move could not go on: " + e.Message);
            Say("error", $"library move: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            lock (_gate)
            {
                _libMoving = false;
                _libMoveStop = null;
            }
        }
        Scan();
        return (moved, total, failed, stopped);
    }

    /// <summary>A folder copied file by file; links inside it are not followed.</summary>
    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from).Where(d => !Junction.IsLink(d))) CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
