using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZensaVio.Hangar;

/// <summary>
/// The mods manager: keeps the user's Community folder and a library of small add-ons,
/// and gives each one or two buttons for what they mean together. The names are the
/// MSFS ones: "Community", "add-on".
///
/// Scanning a library of a few hundred add-ons and Communities holding thousands of
/// files is not a job for the request thread: it snapshots everything and every screen
/// reads the snapshot.
/// </summary>
public sealed partial class HangarService
{
    public event Action? Changed;

    public event Action<PlacePoi>? Visited;

    private readonly object _gate = new();
    private HangarSettings _s = new();
    private IReadOnlyList<SimInstall> _sims = Array.Empty<SimInstall>();
    private Dictionary<string, Package> _library = new(StringComparer.OrdinalIgnoreCase);
    private (int Version, int Airports, string Sim, List<ForSaleAirport> Result) _forSale = (-1, -1, "", new List<ForSaleAirport>());
    private List<Entry> _community = new();
    private Dictionary<string, string> _linked = new(StringComparer.OrdinalIgnoreCase);
    private string _otherSim = "";
    private Dictionary<string, string> _otherLinked = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<string>> _sameName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>the sound state wanted for an add-on, kept until a scan finds it so</summary>
    private readonly Dictionary<string, bool> _soundPending = new(StringComparer.Ordinal);
    /// <summary>What sits in the library's _sound_ai folder, set aside for MSFS: each is
    /// its add-on's folder name and when the set-aside was last written</summary>
    private Dictionary<string, List<(string Rel, long Size)>> _soundOff = new(StringComparer.OrdinalIgnoreCase);
    private string _moving = "";
    /// <summary>the names a plan asked for, kept while they are pending</summary>
    private readonly HashSet<string> _fromPlan = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _declined = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _asked = new(StringComparer.OrdinalIgnoreCase);
    private string _running = "";
    /// <summary>the folders that could not be moved into the library this session</summary>
    private List<AdoptFailure> _notMoved = new();
    /// <summary>an adopt that was interrupted between moving folders; recovered when
    /// the next scan finds the folders still where they were put</summary>
    private string _busy = "";
    public DateTime LastScan { get; private set; } = DateTime.MinValue;

    /// <summary>The sim's airport list, kept beside the settings.</summary>
    public AirportIndex Index { get; } = new();

    public TimeSpan GoneGather { get; set; } = TimeSpan.FromSeconds(3);
    private readonly object _goneGate = new();
    private readonly List<(string Name, string Lost)> _gone = new();
    private readonly object _journalGate = new();
    private readonly Dictionary<string, string> _adoptConflicts = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _conflictGate = new();
    private (PlacesData? Places, string Sim, IReadOnlyDictionary<string, HandcraftedAirport> Result) _handcrafted
        = (null, "", new Dictionary<string, HandcraftedAirport>());
    private (IReadOnlyDictionary<string, HandcraftedAirport>? Src, int Count, List<HandcraftedPin> Pins) _handPins
        = (null, -1, new List<HandcraftedPin>());

    public HangarService(string settingsDir, Func<IReadOnlyList<SimInstall>> findSims,
        Func<string?> runningSim, string? starterList = null,
        Func<string, string, string, SimInstall?>? chooseSim = null,
        Func<string?>? runningSimTick = null)
    {
        _dir = settingsDir;
        _findSims = findSims;
        // A sim-running answer of null counts as none running.
        _runningSim = () => runningSim() ?? "";
        _runningSimTick = runningSimTick is null ? _runningSim : () => runningSimTick() ?? "";
        _starterList = starterList;
        _chooseSim = chooseSim ?? ((id, community, packages)
            => SimInstalls.Chosen(id, community, packages, null, null));
    }

    public string SettingsPath => Path.Combine(_dir, "hangar.json");
    private string IndexPath => Path.Combine(_dir, "airports.json");
    private string PlacesPath => Path.Combine(_dir, "places.json");

    /// <summary>whether the list of airports is loaded, so the page can tell whether
    /// a filter was refused or there simply was not a list to judge by</summary>
    public bool IndexLoaded => _indexLoaded;

    public int PlacesVersion
    {
        get { lock (_gate) return _places?.Version ?? 0; }
    }

    public void Start()
    {
        string? note;
        lock (_gate)
        {
            EnsureLoaded();
            note = _loadNote;
            // The plan is cleared before saved pending switches are loaded, so PlanToPending
            // cannot re-add them from a stale plan.
            _s.Plan = null;                 // cleared before anything is pending again
            // asked names live in the settings
            foreach (var (name, wants) in _s.Pending) _pending[name] = wants;
            _sims = FindSims();
            // When the chosen sim is no longer found, the first one found is used.
            if (CurrentSim() == null && _sims.Count > 0) _s.Sim = _sims[0].Id;
            if (_s.Library.Length == 0)
            {
                var sim = CurrentSim();
                if (sim != null) _s.Library = DefaultLibrary(sim);
            }
            _running = _runningSim();
        }
        if (note != null) Say("warn", note);
        Say("info", _sims.Count == 0
            ? "no MSFS Community folder found on this PC"
            : "found " + string.Join(", ", _sims.Select(s => s.Name + " (" + s.Source + ")")));
        // The starter list is loaded before the kept index, so kept entries are read after it.
        if (_starterList != null) Index.LoadStarter(_starterList);
        Index.Load(IndexPath);
        // the map data kept from the last run is read before the Community folder is walked
        try { if (File.Exists(PlacesPath)) { var p = Places.Parse(File.ReadAllBytes(PlacesPath)); if (p != null) UsePlacesData(p); } }
        catch (Exception e) { Trace.TraceWarning($"hangar: the kept map data could not be read, so the server is asked: {PlacesPath}: {e.GetType().Name}: {e.Message}"); }
        // Set only after the index and places are read. WantsAirportList answers false until then.
        _indexLoaded = true;
        // A move that the last run was cut off making is dealt with before the scan
        // reads the library.
        try { RepairAdopt(); }
        catch (Exception e) { Say("error", "could not check for an interrupted move into the library: " + e.Message); }
        Scan();
        // Reading the sim's airports can be slow, so it runs after the first scan, off this
        // thread.
        _ = Task.Run(BuildAirportIndex);
    }

    /// <summary>Whether the sim's airport list is still missing or from an older
    /// sim; asked once per sim.</summary>
    public bool WantsAirportList(string sim)
    {
        if (!_indexLoaded || !Index.NeedsLearning(sim)) return false;
        // HashSet.Add is false for a sim already in the set, so each sim is asked for at most once
        // per run.
        lock (_gate) return _listAsked.Add(sim);
    }

    public void LearnAirports(string sim, IEnumerable<(string icao, double lat, double lon)> airports)
    {
        // The airports are copied on the caller's thread, so the background task never enumerates
        // a sequence the caller may still change.
        var list = airports.ToList();
        _ = Task.Run(() =>
        {
            try { Say("info", Index.Learn(sim, list, IndexPath)); }
            catch (Exception e) { Say("error", "the sim's airport list could not be kept: " + e.Message); }
            Raise();
        });
    }

    private readonly HashSet<string> _listAsked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the sim's own airports into the list, so filters and the map count
    /// them. Done after the first scan, and not by every scan.</summary>
    public void BuildAirportIndex()
    {
        IReadOnlyList<SimInstall> sims;
        lock (_gate) sims = _sims;
        try
        {
            var said = Index.Ensure(sims, IndexPath);
            if (said != null) Say("info", said);
        }
        catch (Exception e) { Say("error", "could not read the sim's airports: " + e.Message); }
        Raise();
    }

    /// <summary>The airports the library's and the Community's sceneries draw, on or off;
    /// a guessed airport counts only when it is known.</summary>
    public HashSet<string> SceneryAirports()
    {
        lock (_gate)
            return _library.Values.Concat(_community.Select(e => e.Package).OfType<Package>())
                .SelectMany(p => p.Airports.Where(a => !p.Guessed || Known(a)).Select(a => a.Icao))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>every add-on name in both places (a link and a library folder
    /// of the same name count once), sorted</summary>
    public List<string> CommunityNames()
    {
        lock (_gate)
            return _linked.Keys.Concat(_community.Select(e => e.Name))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The airports the install's scenery draws, each with whether one of its
    /// sceneries is on: linked from the library, or sitting in the Community.</summary>
    public Dictionary<string, bool> SceneryAirportsOn()
    {
        lock (_gate)
        {
            var on = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            void Add(Package p, bool on2)
            {
                foreach (var a in p.Airports)
                    if (!p.Guessed || Known(a)) on[a.Icao] = on.GetValueOrDefault(a.Icao) || on2;
            }
            foreach (var (name, p) in _library)
                Add(p, _linked.ContainsKey(name));
            foreach (var e in _community)
                if (e.Package is { } p && !_library.ContainsKey(e.Name)) Add(p, true);
            return on;
        }
    }

    public IReadOnlyList<FoundAirport> FindAirports(string query)
    {
        // The index search runs outside _gate, so a slow query does not block screens.
        var hits = Index.Find(query, 12);
        lock (_gate)
        {
            // title per icao, across the library and the Community
            var pkgs = _library.Values.Concat(_community.Select(e => e.Package).OfType<Package>());
            // An airport drawn by several add-ons lists each distinct title once.
            var titles = pkgs.SelectMany(p => p.Airports.Select(a => (a.Icao, p.Title)))
                .GroupBy(x => x.Icao, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Title).Distinct().ToList(), StringComparer.OrdinalIgnoreCase);
            return hits.Select(h => new FoundAirport(h.Icao, h.Lat, h.Lon, h.Name,
                titles.TryGetValue(h.Icao, out var t) ? t : new List<string>(), h.Town)).ToList();
        }
    }

    public void Scan()
    {
        // A scan is refused while the library is being moved, and only one scan runs at a time. A
        // second caller returns at once rather than waiting.
        if (_libMoving) return;
        lock (_gate)
        {
            if (_scanning) return;
            _scanning = true;
        }
        try
        {
            SimInstall? sim;
            string lib;
            lock (_gate)
            {
                _sims = FindSims();
                if (CurrentSim() == null && _sims.Count > 0) _s.Sim = _sims[0].Id;
                if (_s.Library.Length > 0)
                {
                    // A library inside a sim's Community folder would let the scan list the links
                    // it makes as library add-ons, so the setting is dropped and the default
                    // library is used instead. Both paths are resolved first, so a junction
                    // pointing into the Community counts too.
                    var owner = _sims.FirstOrDefault(x => Inside(Junction.Resolve(_s.Library), Junction.Resolve(x.Community)));
                    if (owner != null)
                    {
                        Say("info", $"library folder {_s.Library} is {owner.Name}'s Community folder; using the default library instead");
                        _s.Library = "";
                        Save();
                    }
                }
                if (_s.Library.Length == 0)
                {
                    var current = CurrentSim();
                    if (current != null) _s.Library = DefaultLibrary(current);
                }
                sim = CurrentSim();
                lib = _s.Library;
                _done = _total = 0;
            }
            // The folders are walked outside _gate, so screens keep reading the previous snapshot
            // until ScanNow swaps in whole new collections.
            ScanNow(sim, lib);
        }
        catch (Exception e)
        {
            // _scanning is cleared here only on failure. On success ScanNow clears it in the same
            // lock that swaps in the new snapshot.
            lock (_gate) _scanning = false;
            Say("error", "the add-ons could not be read: " + e.Message);
            Raise();
        }
    }

    private void ScanNow(SimInstall? sim, string lib)
    {
        Raise();
        var library = new Dictionary<string, Package>(StringComparer.OrdinalIgnoreCase);
        var sameName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var community = new List<Entry>();
        try
        {
            var libFolders = lib.Length > 0 && Directory.Exists(lib) ? LibraryFolders(lib) : new List<(string, string)>();
            var communityDirs = sim == null ? new List<string>() : CommunityFolders(sim).SelectMany(d => SafeDirs(d)).ToList();
            lock (_gate)
            {
                _done = 0;
                _total = libFolders.Count + communityDirs.Count;
            }
            foreach (var (folder, group) in libFolders)
            {
                var p = PackageReader.Read(folder, null);
                p.Group = group;
                // With two library folders giving the same add-on name, the first one read stays
                // the add-on. _sameName lists every folder for that name, starting with the first.
                if (library.TryGetValue(p.Name, out var first))
                {
                    if (!sameName.TryGetValue(p.Name, out var same))
                        sameName[p.Name] = same = new List<string> { first.Folder };
                    same.Add(folder);
                }
                else library[p.Name] = p;
                Step();
            }
            foreach (var dir in communityDirs)
            {
                var name = Path.GetFileName(dir);
                // The app's own folders still count as a step, so _done keeps pace with _total,
                // which counted them.
                if (ZensaVioOwn(dir)) { Step(); continue; }
                if (Junction.IsLink(dir))
                {
                    var target = Junction.Target(dir);
                    if (target == null || !Directory.Exists(target))
                        community.Add(new Entry(name, dir, Kind.BrokenLink, target, null));
                    else if (lib.Length > 0 && library.TryGetValue(Path.GetFileName(target), out var ours) && SamePath(ours.Folder, target))
                        community.Add(new Entry(name, dir, Kind.OurLink, target, ours));
                    else
                        community.Add(new Entry(name, dir, Kind.OtherLink, target, PackageReader.Read(target, name)));
                }
                else community.Add(new Entry(name, dir, Kind.Folder, null, PackageReader.Read(dir, null)));
                Step();
            }
        }
        catch (Exception e) { Say("error", "could not read the add-ons: " + e.Message); }

        var (otherSim, otherLinked) = OtherSimLinks(sim, lib);
        foreach (var p in library.Values.Concat(community.Select(e => e.Package).OfType<Package>()))
            NameUnnamed(p);
        var soundOff = lib.Length > 0
            ? SoundAi.SetAside(SoundAi.Root(lib))
            : new Dictionary<string, List<(string, long)>>(StringComparer.OrdinalIgnoreCase);
        var newOn = new List<string>();
        lock (_gate)
        {
            // Every collection is replaced, not edited, under one lock. A reader holding _gate
            // therefore never sees a library from one scan beside a Community from another.
            _library = library;
            _sameName = sameName;
            _community = community;
            _soundOff = soundOff;
            _otherSim = otherSim;
            _libOffline = lib.Length > 0 && !Directory.Exists(lib);
            _otherLinked = otherLinked;
            foreach (var name in _soundPending.Keys.ToList())
            {
                // A wanted sound state is kept while the scan shows the opposite state. It is
                // dropped once it matches, or when the add-on's state cannot be told.
                if (SoundOnNow(name) is bool on && on != _soundPending[name]) continue;
                _soundPending.Remove(name);
            }
            // Several links may point at one library add-on. Only the first link's path is kept
            // for that name.
            _linked = community.Where(e => e.Kind == Kind.OurLink)
                .GroupBy(e => e.Package!.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Path, StringComparer.OrdinalIgnoreCase);
            _scanning = false;
            LastScan = DateTime.UtcNow;
            var pendingBefore = _pending.Count;
            // While the library folder is missing, every add-on looks absent, so pending switches
            // are left alone rather than dropped.
            if (!_libOffline)
            {
                foreach (var name in _pending.Keys.ToList())
                {
                    // A request ends when its add-on left the library or its link state already
                    // matches what was wanted.
                    if (!_library.ContainsKey(name) || _pending[name] == _linked.ContainsKey(name))
                    {
                        _pending.Remove(name);
                        _fromPlan.Remove(name);
                    }
                }
            }
            var noted = NoteNewInLibrary(newOn);
            PlanToPending();
            // The non-short-circuit | changes nothing here, since both sides are already computed.
            // Settings are written only after setup, and only when the pending set or the
            // new-add-on notes changed.
            if ((_pending.Count != pendingBefore | noted) && _s.SetUp) Save();
        }
        SayNewOn(newOn);
        Say("info", $"read {library.Count} add-on(s) in the library and {community.Count} in {sim?.Name ?? "no sim"}'s Community");
        int done, total;
        lock (_gate)
        {
            done = _done;
            total = _total;
        }
        // Counts can overshoot when folders appear mid-scan. This is reported, not treated as an
        // error.
        if (done > total)
            Say("warn", $"the scan counted {done} add-ons read against {total} found; the page shows the count only");
        Raise();
        // Repointed links change the Community, so it is read again. _scanning is already false,
        // so this nested Scan proceeds.
        if (FollowMoves() > 0) Scan();
    }

    /// <summary>Points the Community's links at add-ons that moved inside the library,
    /// once the sim is closed; returns how many were pointed.</summary>
    private int FollowMoves()
    {
        List<(string link, string folder)> moved;
        lock (_gate)
        {
            // Guards against two threads repointing the same links. _following is always cleared
            // in the finally.
            if (_following) return 0;
            moved = _community.Select(e => (e, to: MovedTo(e)))
                .Where(x => x.to != null)
                .Select(x => (x.e.Path, x.to!.Folder))
                .ToList();
            if (moved.Count == 0) return 0;
            _following = true;
        }
        try
        {
            var running = _runningSim();
            // Links are not touched while the sim runs. The waiting note is said once per wait and
            // reset when the sim is found closed.
            if (running.Length > 0)
            {
                if (!_followWaitSaid)
                    Say("info", $"{moved.Count} link(s) to add-ons moved inside the library are pointed at their new place once {running} closes");
                _followWaitSaid = true;
                return 0;
            }
            _followWaitSaid = false;
            var pointed = 0;
            foreach (var (link, folder) in moved)
            {
                try
                {
                    // The snapshot may be stale, so the disk is checked again. A link that now
                    // resolves, or that is no longer a link, is left as it is.
                    if (!Junction.IsLink(link) || Directory.Exists(Junction.Target(link) ?? "")) continue;
                    // The old junction must go first, because a new one cannot be made over an
                    // existing path. If Create then fails, the link is gone and the warning below
                    // names it.
                    Junction.Remove(link);
                    Junction.Create(link, folder);
                    pointed++;
                }
                catch (Exception e)
                {
                    Say("warn", $"the link {link} could not follow its add-on to {folder}: {e.GetType().Name}: {e.Message}");
                }
            }
            if (pointed > 0)
                Say("info", $"pointed {pointed} link(s) at add-ons moved inside the library, so they stay on: {string.Join(", ", moved.Take(6).Select(m => Path.GetFileName(m.link)))}{(moved.Count > 6 ? " and more" : "")}");
            return pointed;
        }
        finally
        {
            lock (_gate) _following = false;
        }
    }
}
