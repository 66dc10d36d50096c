using System.Runtime.ExceptionServices;

namespace ZensaVio.Hangar;

public sealed partial class HangarService
{
    /// <summary>Add-ons in the library that ZENSAVIO had not seen before, named and set on to wait for Apply.</summary>
    private bool NoteNewInLibrary(List<string> newOn)
    {
        if (_library.Count == 0) return false;
        var known = new HashSet<string>(_s.KnownInLibrary, StringComparer.OrdinalIgnoreCase);
        bool firstLook = !_s.KnownSeeded, changed = firstLook;
        foreach (var name in _library.Keys)
            if (known.Add(name))
            {
                changed = true;
                // Not for what is already in the sim or already waiting: Apply would put a link where one is already there.
                if (!firstLook && !_linked.ContainsKey(name) && !_pending.ContainsKey(name)
                    && !_community.Any(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    _pending[name] = true;
                    newOn.Add(name);
                }
            }
        if (!changed) return false;
        _s.KnownSeeded = true;
        _s.KnownInLibrary = known.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        return true;
    }

    private void SayNewOn(List<string> newOn)
    {
        if (newOn.Count > 0)
            Say("info", "new in the library, so set on to wait for Apply: "
                + string.Join(", ", newOn.Take(8)) + (newOn.Count > 8 ? $" and {newOn.Count - 8} more" : ""));
    }

    /// <summary>Sets a sound to go on or off at Apply. Returns null, or what the switch was refused for.</summary>
    public string SoundToggle(string id, bool on)
    {
        lock (_gate)
        {
            var state = SoundOnNow(id);       // on disk now
            if (state == null) return "That AI sound is not there any more. Press Scan now.";
            if (on == state.Value) _soundPending.Remove(id);   // back to how it is on disk
            else _soundPending[id] = on;
        }
        Raise();
        return null;
    }

    /// <summary>Is the id's file live in SOUND right now, or null when no AI sound of that name and place is there.</summary>
    private bool? SoundOnNow(string id)
    {
        int bar = id.IndexOf('|');
        if (bar <= 0) return null;
        var name = id[..bar];
        var rel = id[(bar + 1)..];
        var p = SoundPackage(name);
        if (p != null && p.SoundAi.Any(s => s.Rel.Equals(rel, StringComparison.OrdinalIgnoreCase))) return true;
        if (_soundOff.TryGetValue(name, out var paths) && paths.Any(s => s.Rel.Equals(rel, StringComparison.OrdinalIgnoreCase))) return false;
        return null;
    }

    /// <summary>The scan's account of a folder named in an AI sound id: this library first, a Community folder after it.</summary>
    private Package SoundPackage(string name)
    {
        var p = _library.GetValueOrDefault(name);
        if (p == null)
        {
            var entry = _community.FirstOrDefault(e => e.Kind == Kind.Folder && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            p = entry.Package;
        }
        return p;
    }

    private string SoundFolderOf(string id)
    {
        int bar = id.IndexOf('|');
        if (bar <= 0) return null;
        return SoundPackage(id[..bar])?.Folder;
    }

    private List<SoundAiRow> SoundRows()
    {
        var rows = new List<SoundAiRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Library add-ons first, then the plain folders in Community.
        foreach (var p in _library.Values.Concat(
            _community.Where(e => e.Kind == Kind.Folder).Select(e => e.Package).OfType<Package>()))
            foreach (var (rel, size) in p.SoundAi)
            {
                var id = SoundAi.Id(p.Name, rel);
                if (!seen.Add(id)) continue;
                bool loose = _soundOff.TryGetValue(p.Name, out var off)
                    && off.Any(x => x.Rel.Equals(rel, StringComparison.OrdinalIgnoreCase));
                bool on = !_soundPending.TryGetValue(id, out var w) || w;
                rows.Add(new SoundAiRow(id, p.Name, p.Title, rel, size, on,
                    _soundPending.ContainsKey(id), SoundAi.IsJetway(rel),
                    string.Join(" ", p.Airports.Select(a => a.Icao)), ThumbOf(p).Stamp,
                    loose, false));
            }
        // Sounds that are switched off, so the packages no longer list them.
        foreach (var (name, paths) in _soundOff)
            foreach (var (rel, size) in paths)
            {
                var id = SoundAi.Id(name, rel);
                if (!seen.Add(id)) continue;
                var p = SoundPackage(name);
                bool on = _soundPending.TryGetValue(id, out var w) && w;
                rows.Add(new SoundAiRow(id, name, p?.Title ?? name, rel, size, on, _soundPending.ContainsKey(id),
                    SoundAi.IsJetway(rel), p == null ? "" : string.Join(" ", p.Airports.Select(a => a.Icao)),
                    p == null ? "" : ThumbOf(p).Stamp, false, p == null));
            }
        return rows.OrderBy(r => r.Jetway).ThenByDescending(r => r.Size).ToList();
    }

    public void SetMoving(string name)
    {
        lock (_gate) _moving = name;
        Raise();
    }

    /// <summary>
    /// Throws away everything switched on or off but not yet applied, and what was going to come from a
    /// plan. Nothing is switched off as a result: the add-ons stay live in the sim, and the next scan says it.
    /// </summary>
    public void Discard()
    {
        lock (_gate)
        {
            // Not brought back when the plan changes again: that would undo "take it back".
            _declined.UnionWith(_fromPlan);
            _soundPending.Clear();
            _pending.Clear();
            _fromPlan.Clear();
            Save();
        }
        Raise();
    }

    private static bool Running(string running, string sim)
        => sim.Length > 0 && (running ?? "").Split(" and ", StringSplitOptions.RemoveEmptyEntries).Contains(sim);
    private static string IsAre(string running) => running.Contains(" and ") ? "are" : "is";
    private static string HasHave(string running) => running.Contains(" and ") ? "have" : "has";
    private static string ItThem(string running) => running.Contains(" and ") ? "them" : "it";

    private string Blocked(SimInstall sim)
        => sim == null || !Running(_running, sim.Name)
            ? null
            : $"{sim.Name} is running. It reads add-ons only when it starts, so close it first.";

    /// <summary>Makes Apply put the changes in both sims, or key to the sim open as before.</summary>
    public void SetBothSims(bool on)
    {
        lock (_gate)
        {
            if (_s.BothSims == on) return;
            _s.BothSims = on;
            Save();
        }
        Say("info", "Apply makes changes in both sims: " + (on ? "on" : "off"));
    }

    /// <summary>The other sim's Community, when there is one and it was asked for.</summary>
    private SimInstall AlsoSim(SimInstall sim)
        => _s.BothSims && _otherSim.Length > 0
            ? _sims.FirstOrDefault(s => s.Id != sim.Id && s.Community.Length > 0
                && !SamePath(s.Community, sim.Community))
            : null;

    /// <summary>Whether a package is an INI Builds one, by its creator or its folder name.</summary>
    public static bool IsIniBuilds(Package p)
        => p.Creator.Contains("inibuilds", StringComparison.OrdinalIgnoreCase)
            || p.Name.StartsWith("inibuilds", StringComparison.OrdinalIgnoreCase);

    public ApplyResult Apply() => Apply(false);

    /// <summary>
    /// Apply makes the tick pattern true for the sim currently open and, when "make changes in both sims"
    /// is on, in the other sim's Community as well. AI sounds are switched on or off after that.
    /// </summary>
    public ApplyResult Apply(bool thisSimOnly)
    {
        List<KeyValuePair<string, bool>> work;
        List<(string Name, bool On, string LibFolder)> aiSounds;
        Dictionary<string, string> links;
        Dictionary<string, string> libHome;
        Dictionary<string, string> instanceMoved;
        string lib;
        SimInstall sim, other;
        lock (_gate)
        {
            _running = _runningSim();
            sim = CurrentSim();
            work = _pending.ToList();
            instanceMoved = _community.Where(e => MovedTo(e) != null)
                .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Path, StringComparer.OrdinalIgnoreCase);
            aiSounds = _soundPending.Select(kv => (kv.Key, kv.Value, SoundFolderOf(kv.Key))).ToList();
            links = new Dictionary<string, string>(_linked, StringComparer.OrdinalIgnoreCase);
            lib = _s.Library;
            libHome = work.ToDictionary(w => w.Key, w => LibFolderOf(lib, w.Key),
                StringComparer.OrdinalIgnoreCase);
            if (sim == null) return new ApplyResult(0, 0, ["No sim was found on this PC."]);
            var stop = Blocked(sim);
            if (stop != null) return new ApplyResult(0, 0, [stop]);
            other = thisSimOnly ? null : AlsoSim(sim);
            if (other != null)
            {
                var also = Blocked(other);
                if (also != null) return new ApplyResult(0, 0, [also]);
            }
        }

        int turnedOn = 0, turnedOff = 0;
        var failures = new List<string>();
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);       // library failures
        var soundTouched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // sound failures, kept apart from them
        foreach (var (name, on) in work)
        {
            var install = libHome[name];
            try
            {
                if (on)
                {
                    // A folder moved into the library left a link behind; when that link points at nothing
                    // now, it is pointed at where the folder is in the library.
                    if (instanceMoved.TryGetValue(name, out var from) && Junction.IsLink(from)
                        && !Directory.Exists(Junction.Target(from) ?? ""))
                    {
                        Junction.Remove(from);
                        Junction.Create(from, install);
                        turnedOn++;
                        Say("info", $"on for {sim.Name}: {name}, its link left behind pointed at where it is in the library now");
                        continue;
                    }
                    var linkIn = Path.Combine(sim.Community, name);
                    if (Junction.IsLink(linkIn) && SamePath(Junction.Target(linkIn), install)) { turnedOn++; continue; }
                    if (Directory.Exists(linkIn) || File.Exists(linkIn) || Junction.IsLink(linkIn))
                    {
                        touched.Add(name); failures.Add(name + ": something with that name is already in Community"); continue;
                    }
                    Junction.Create(linkIn, install);
                    turnedOn++;
                    Say("info", $"on for {sim.Name}: {name}");
                }
                else
                {
                    if (!links.TryGetValue(name, out var link)) { turnedOff++; continue; }  // it is not linked in Community; nothing to do
                    if (!Junction.IsLink(link) || !SamePath(Junction.Target(link), install))
                    {
                        touched.Add(name);
                        failures.Add(name + ": the Community entry is not ZENSAVIO's link, so it was left alone");
                        continue;
                    }
                    Junction.Remove(link);
                    turnedOff++;
                    Say("info", $"off for {sim.Name}: {name}");
                }
            }
            catch (Exception e)
            {
                touched.Add(name);
                failures.Add($"{name}: {e.Message}");
                Say("error", $"could not turn {name} {(on ? "on" : "off")}: {e.Message}");
            }
        }

        if (other != null)
        {
            foreach (var (name, on) in work)
            {
                var install = libHome[name];
                var link = Path.Combine(other.Community, name);
                try
                {
                    bool ourLink = Junction.IsLink(link) && SamePath(Junction.Target(link), install);
                    if (on && !ourLink)
                    {
                        if (Directory.Exists(link) || File.Exists(link) || Junction.IsLink(link))
                        {
                            touched.Add(name);
                            failures.Add(name + ": something with that name is already in " + other.Name + "'s Community");
                            continue;
                        }
                        Junction.Create(link, install);
                        Say("info", $"on for {other.Name}: {name}");
                    }
                    else if (!on && ourLink)
                    {
                        Junction.Remove(link);
                        Say("info", $"off for {other.Name}: {name}");
                    }
                }
                catch (Exception e)
                {
                    touched.Add(name);
                    failures.Add($"{name} in {other.Name}: {e.Message}");
                    Say("error", $"could not turn {name} {(on ? "on" : "off")} for {other.Name}: {e.Message}");
                }
            }
        }

        var soundRoot = SoundAi.Root(lib);
        foreach (var (id, on, libFolder) in aiSounds)
        {
            int bar = id.IndexOf('|');
            var name = id[..bar];
            var rel = id[(bar + 1)..];
            try
            {
                var error = lib.Length == 0
                    ? "no library folder is set"
                    : libFolder == null ? "its add-on is not in the library or Community any more" :
                    on ? SoundAi.SwitchOn(libFolder, name, rel, soundRoot) : SoundAi.SwitchOff(libFolder, name, rel, soundRoot);
                if (error == null)
                {
                    if (on) turnedOn++;
                    else turnedOff++;
                    Say("info", $"AI sound {(on ? "on" : "off")}: {name}\\{rel}");
                }
                else
                { soundTouched.Add(id); failures.Add($"{name}: {error}"); Say("warn", $"AI sound {name}\\{rel} not switched {(on ? "on" : "off")}: {error}"); }
            }
            catch (Exception e)
            { soundTouched.Add(id); failures.Add($"{name}: {e.Message}"); Say("error", $"could not switch the AI sound {name}\\{rel} {(on ? "on" : "off")}: {e.GetType().Name}: {e.Message}"); }
        }

        lock (_gate)
        {
            // What failed is left switched, so "apply again" is one press; anything else is done with.
            foreach (var (name, on) in work)
                if (_pending.TryGetValue(name, out var w) && w == on && !touched.Contains(name)) { if (!_fromPlan.Contains(name) && _s.Plan != null) _declined.Add(name); _pending.Remove(name); _fromPlan.Remove(name); }
            foreach (var (name, on, _) in aiSounds)
                if (_soundPending.TryGetValue(name, out var s) && s == on && !soundTouched.Contains(name)) _soundPending.Remove(name);
            if (other != null && _s.PendingBySim.TryGetValue(other.Id, out var otherPending))
            {
                foreach (var (name, on) in work)
                    if (otherPending.TryGetValue(name, out var w) && w == on && !touched.Contains(name)) otherPending.Remove(name);
                if (otherPending.Count == 0) _s.PendingBySim.Remove(other.Id);
            }
            Save();
        }
        Scan();
        return new ApplyResult(turnedOn, turnedOff, failures);
    }

    /// <summary>
    /// Moves folders out of Community into the library and leaves the sim a link in each one's place.
    /// Folder at a time, each one written down before it moves and wiped after it lands, so a restart
    /// or a power cut in the middle is found by the next launch and finished there.
    /// Nothing is touched unless the library is on the same drive as Community and the sim is closed.
    /// </summary>
    /// <param name="only">
    /// Only these folders, when they are in Community and not yet behind a link.
    /// </param>
    public AdoptResult Adopt(IReadOnlyCollection<string> only = null, bool iniBuilds = false)
    {
        var skipped = new List<string>();
        SimInstall sim;
        string lib;
        List<Entry> attachments;
        IReadOnlyList<SimInstall> sims;
        lock (_gate)
        {
            sim = CurrentSim();
            lib = _s.Library;
            attachments = _community.Where(e => e.Kind == Kind.Folder
                && !e.Name.Equals("Official", StringComparison.OrdinalIgnoreCase)).ToList();
            if (only != null)
                attachments = attachments.Where(e =>
                    only.Contains(e.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            else if (!iniBuilds)
            {
                // Clicking the panel sweep asks; "Move" on one row already said which and went on.
                skipped = attachments.Where(e => e.Package is { } p && IsIniBuilds(p)).Select(e => e.Name).ToList();
                attachments = attachments.Where(e => e.Package is not { } p || !IsIniBuilds(p)).ToList();
            }
            sims = _sims;
        }
        if (sim == null || lib.Length == 0)
            return new AdoptResult(0, ["No library folder is set."], null, null);
        var running = _runningSim();
        if (running.Length > 0)
            return new AdoptResult(0, [$"{running} {IsAre(running)} running and {HasHave(running)} these folders open. Close {ItThem(running)} first."], null, null);
        try { Directory.CreateDirectory(lib); }
        catch (Exception e) { return new AdoptResult(0, ["The library folder could not be made: " + e.Message], null, null); }
        if (!string.Equals(Path.GetPathRoot(Junction.Resolve(lib)), Path.GetPathRoot(Junction.Resolve(sim.Community)), StringComparison.OrdinalIgnoreCase))
            return new AdoptResult(0, [$"The library is on a different drive from {sim.Name}'s Community folder, so moving would copy everything. Choose a library on the same drive."], null, null);

        var failed = new List<string>(RepairAdopt());             // the last run, finished first
        var notMoved = new List<AdoptFailure>();
        var homes = SimLinks(sims);
        int moved = 0;
        foreach (var e in attachments)
        {
            // A sim that starts while folders are still moving stops the run.
            var stop = _runningSim();
            if (!string.IsNullOrEmpty(stop))
            {
                foreach (var left in attachments.SkipWhile(f => f != e))
                    notMoved.Add(new AdoptFailure(left.Name, $"{stop} started while ZENSAVIO was moving add-ons",
                        "Close it, then press Move them again.", null));
                break;
            }
            else
            {
                var to = Path.Combine(lib, e.Name);
                if (Directory.Exists(to))
                    notMoved.Add(new AdoptFailure(e.Name, "the library already has a folder with that name",
                        "Rename or remove one of the two folders, then press Move them again.", null));
                else
                {
                    var step = new AdoptStep { Name = e.Name, From = e.Path, To = to,
                        Relinks = homes.Where(o => SamePath(o.Target, e.Path)).Select(o => o.Link).ToList() };
                    try { AddJournal(step); }
                    catch (Exception ex)
                    {
                        notMoved.Add(new AdoptFailure(e.Name, "ZENSAVIO could not write its note of the move in its settings folder, so it did not start",
                            "Check the disk isn't full, then press Move them again.", ex.Message));
                        continue;
                    }
                    try
                    {
                        Directory.Move(Real(e.Path), Real(to));
                        try { Junction.Create(e.Path, to); }
                        catch (Exception linkFailed)
                        {
                            // The folder is in the library with no link left for the sim. Put it back, unless
                            // something has appeared at the old place in the meantime, which is left for the
                            // start-up repair to look at.
                            try
                            {
                                if (!Directory.Exists(e.Path) && !Junction.IsLink(e.Path)) Directory.Move(Real(to), Real(e.Path));
                                else Say("error", $"Move them: something appeared at {e.Path} while {e.Name} was moving, so it stays in the library; the start-up repair looks at it again");
                            }
                            catch (Exception restoreFailed)
                            {
                                Say("error", $"Move them: {e.Name} could not be put back in Community after the link failed: {restoreFailed.GetType().Name}: {restoreFailed.Message}");
                            }
                            ExceptionDispatchInfo.Capture(linkFailed).Throw();
                        }
                    }
                    catch (Exception err)
                    {
                        var (reason, next) = MoveProblem(err);
                        notMoved.Add(new AdoptFailure(e.Name, reason, next, err.Message));
                        // A move that left the folder where it was and the link not made is nothing to tidy up.
                        if (Directory.Exists(e.Path) && !Junction.IsLink(e.Path) && !Directory.Exists(to)) DropJournal(step);
                        continue;
                    }

                    // The note is dropped only when every other sim points at the library, so a re-point that
                    // fails is tried again the next time ZENSAVIO starts.
                    bool pointed = true;
                    foreach (var other in step.Relinks)
                    {
                        try { Repoint(other, to, e.Path); Say("info", "re-pointed " + other + " at the library"); }
                        catch (Exception ex) { pointed = false; failed.Add(other + ": " + ex.Message + " - ZENSAVIO tries again when it next starts"); Say("error", "could not re-point " + other + " at the library: " + ex.Message); }
                    }
                    if (pointed) DropJournal(step);
                    moved++;
                    Say("info", "moved " + e.Name + " into the library; it stays on for " + sim.Name);
                }
            }
        }

        lock (_gate) _notMoved = notMoved;
        Scan();                                                    // so the window sees what the move changed
        return new AdoptResult(moved, failed, notMoved, skipped);
    }

    public event Action<IReadOnlyList<(string Name, string Folder)>> FoldersGone;
}
