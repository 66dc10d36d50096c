using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZensaVio.Hangar;

public sealed partial class HangarService
{
    /// <summary>What the other sim holds linked from this library, and its name for the messages.</summary>
    private (string Name, Dictionary<string, string>? Lines) OtherSimLinks(SimInstall? sim, string lib)
    {
        var other = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        SimInstall? o;
        // The other sim is the first install whose Id differs; with only one sim found, the result
        // is empty.
        lock (_gate) o = sim == null ? null : _sims.FirstOrDefault(s => s.Id != sim.Id);
        if (o == null || sim == null || lib.Length == 0) return ("", other);
        try
        {
            var mineFolders = CommunityFolders(sim).ToList();
            // A folder shared by both sims is left out, so links that both sims see are not
            // counted as the other sim's.
            var otherFolders = CommunityFolders(o).Where(c => !mineFolders.Any(m => SameFolder(m, c))).ToList();
            if (otherFolders.Count == 0) return ("", other);
            foreach (var link in otherFolders.SelectMany(SafeDirs).Where(Junction.IsLink))
            {
                var target = Junction.Target(link);
                // The library root itself is excluded, and only targets under it count. The first
                // link per folder name wins.
                if (target != null && !SamePath(target, lib) && Inside(target, lib)) other.TryAdd(Path.GetFileName(target), link);
            }
        }
        catch (Exception e) { Say("warn", $"could not read {o.Name}'s Community folder for the Library: {e.GetType().Name}: {e.Message}"); }
        return (o.Name, other);
    }

    /// <summary>The Library itself plus the current sim's Community folders, because those are the
    /// places a change arrives from while the person is not using the app.</summary>
    public IReadOnlyList<string> WatchedFolders()
    {
        lock (_gate)
        {
            var folders = new List<string>();
            if (_s.Library.Length > 0) folders.Add(_s.Library);
            var community = CurrentSim();
            if (community != null) folders.AddRange(CommunityFolders(community));
            return folders;
        }
    }

    /// <summary>Finds out what the named folders now hold, for when a watcher says something changed in them.
    /// Returns how many entries were read again.</summary>
    public int Refresh(IReadOnlyList<string> folders)
    {
        // While the library folder is being moved, what the watchers see is half done; the move reads the library again when it finishes.
        if (_libMoving) return 0;
        SimInstall? sim;
        string lib;
        List<string> community;
        lock (_gate)
        {
            // A full scan that is running reads all of it anyway.
            if (_scanning) return 0;
            sim = CurrentSim(); lib = _s.Library; community = sim == null ? [] : CommunityFolders(sim).ToList();
        }

        var lib2 = new List<(string Name, Package? Package)>();
        var com2 = new List<(string Dir, Entry? Info)>();
        var ownWasGroup = false;
        foreach (var dir in folders)
        {
            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir)) ?? "";
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
            if (name.Length == 0) continue;    // a whole drive: nothing of ours in there, and nothing to read
            // A group folder, or one that held a group at the last read: its add-ons sit deeper, so the library is read again as a whole.
            if (lib.Length > 0 && SamePath(parent, lib) && (IsGroupFolder(dir, 7) || WasGroup(name))) { ownWasGroup = true; continue; }
            if (lib.Length > 0 && SamePath(parent, lib))
            {
                if (NotAnAddon(dir)) continue;
                // A link inside the library is never read as a package, because the library holds
                // only real folders. A null package means the entry is to be removed below.
                var p = Directory.Exists(dir) && !Junction.IsLink(dir) ? PackageReader.Read(dir) : null;
                if (p != null) NameUnnamed(p);
                lib2.Add((name, p));
            }
            else if (community.Any(c => SamePath(parent, c)))
            {
                // The app's own package in Community is not an add-on entry.
                if (ZensaVioOwn(dir)) continue;
                Entry? hit = null;
                if (Junction.IsLink(dir))
                {
                    var target = Junction.Target(dir);
                    Package? fromLibrary;
                    lock (_gate) fromLibrary = _library.GetValueOrDefault(Path.GetFileName(target ?? ""));
                    // A link counts as ours only when it resolves to the very folder the library holds under that name.
                    hit = target == null || !Directory.Exists(target) ? new Entry(name, dir, Kind.BrokenLink, target)
                        : lib.Length > 0 && fromLibrary != null && SamePath(fromLibrary.Folder, target) ? new Entry(name, dir, Kind.OurLink, target, fromLibrary)
                        : new Entry(name, dir, Kind.OtherLink, target, PackageReader.Read(target, name));
                }
                else if (Directory.Exists(dir)) hit = new Entry(name, dir, Kind.Folder, null, PackageReader.Read(dir));
                var pkg = hit?.Package;
                if (pkg != null && hit.Kind != Kind.OurLink) NameUnnamed(pkg);
                com2.Add((dir, hit));
            }
        }
        // A whole scan replaces the partial read, so the entries gathered so far for other folders
        // are dropped; 1 is returned only to say that something was handled.
        if (ownWasGroup) { Say("info", "a library sub-folder changed, so the library is read again"); Scan(); return 1; }
        if (lib2.Count + com2.Count == 0) return 0;
        // A linked library add-on whose folder just disappeared.
        List<(string Name, string Folder)> lost;
        // Only an add-on that is linked into this sim or the other one counts as lost; an unlinked
        // add-on leaving the library is just an edit. Nothing is reported when the library folder
        // itself is gone, since then every entry would look lost at once.
        lock (_gate) lost = lib == "" || !Directory.Exists(lib) ? [] : lib2
            .Where(v => v.Package == null && _library.ContainsKey(v.Name) && (_linked.ContainsKey(v.Name) || _otherLinked.ContainsKey(v.Name)))
            .Select(v => (v.Name, _library[v.Name].Folder)).ToList();
        // A folder that is in the library again, somewhere else, is not gone.
        if (lost.Count > 0)
        {
            // The lost folder may have been moved into or out of a group folder, so the whole
            // library is walked to see whether the same name still exists at another depth.
            var still = LibraryFolders(lib).Select(x => Path.GetFileName(x.Folder)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            lost.RemoveAll(g => still.Contains(g.Name));
        }
        var news = new List<string>();
        lock (_gate)
        {
            foreach (var (name, p) in lib2)
                if (p == null) _library.Remove(name); else _library[name] = p;
            var community2 = _community.ToList();
            foreach (var (dir, hit) in com2)
            {
                // Every earlier entry at this path is replaced, and a null hit means the folder is
                // gone, so the entry is removed and not added back.
                community2.RemoveAll(x => SamePath(x.Path, dir));
                if (hit != null) community2.Add(hit);
            }

            // A link into the library carries the package just read for that folder.
            _community = community2.Select(x => x.Kind == Kind.OurLink && x.Target != null
                && _library.TryGetValue(Path.GetFileName(x.Target), out var found) && SamePath(found.Folder, x.Target)
                ? x with { Package = found } : x).ToList();

            // The state is rebuilt from what was just read, so anything gone since is no longer ours.
            _linked = _community.Where(x => x.Kind == Kind.OurLink).GroupBy(x => x.Package!.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Path, StringComparer.OrdinalIgnoreCase);
            // A held change that is done, or whose add-on left the library, is dropped, unless the library folder itself is missing.
            if (!(_s.Library.Length > 0 && !Directory.Exists(_s.Library)))
                foreach (var name in _pending.Keys.ToList())
                    if (!_library.ContainsKey(name) || _pending[name] == _linked.ContainsKey(name)) { _pending.Remove(name); _fromPlan.Remove(name); }

            // Settings are written only once setup is finished, so entries that arrive during
            // setup are not saved before a library is confirmed.
            if (NoteNewInLibrary(news) && _s.SetUp) Save();
        }
        // Messages and events are sent after the lock is released, so a handler that calls back
        // into the service cannot deadlock on _gate.
        SayNewOn(news);
        if (lost.Count > 0) NoteGone(lost);
        // At most eight names are listed, so a large copy does not flood the log.
        Say("info", $"read again as they changed: " + string.Join(", ", lib2.Select(u => u.Name).Concat(com2.Select(u => Path.GetFileName(u.Dir))).Distinct().Take(8)));
        Raise();
        return lib2.Count + com2.Count;
    }

    /// <summary>The add-on folders a Library folder actually holds: its loose folders, plus the add-on folders
    /// inside group folders, searched up to seven levels deep. Group is the path of the group folders, as a
    /// backslash path, and "" at the root.</summary>
    public static List<(string Folder, string Group)> LibraryFolders(string lib)
    {
        var found = new List<(string Folder, string Group)>();
        void Walk(string dir, string group, int depth)
        {
            foreach (var child in SafeDirs(dir).Order(StringComparer.OrdinalIgnoreCase))
            {
                if (Junction.IsLink(child)) continue;
                if (NotAnAddon(child)) continue;    // not an add-on folder
                // An empty folder inside a group usually means an add-on copy that has not finished yet, and counting
                // it now would create an entry whose name then changes the moment the copy does.
                if (depth > 0 && !SafeDirs(child).Any() && !SafeFiles(child).Any()) continue;
                var name = Path.GetFileName(child);
                // The group path uses backslashes on every platform, so WasGroup can compare it
                // with top + "\\". At depth 6 the child may look only 1 level deeper; at depth 7
                // everything is taken as an add-on.
                if (depth < 7 && IsGroupFolder(child, 7 - depth)) Walk(child, group.Length == 0 ? name : group + "\\" + name, depth + 1);
                else found.Add((child, group));
            }
        }
        Walk(lib, "", 0);
        return found;
    }

    /// <summary>Folders that are never an add-on: ZENSAVIO's own, system folders, unfinished copies and
    /// folders set aside as safe to delete.</summary>
    public static bool NotAnAddon(string dir)
    {
        if (ZensaVioOwn(dir)) return true;
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
        if (name.StartsWith('$') || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".copying", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(MovedAsideName, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(RemovedAsideName, StringComparison.OrdinalIgnoreCase)
            || name.Contains(", safe to delete)", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            var attributes = File.GetAttributes(dir);
            // Both Hidden and System must be set, as on the drive's system folders; a plain hidden
            // folder is still read. An unreadable folder is not excluded here.
            return attributes.HasFlag(FileAttributes.Hidden) && attributes.HasFlag(FileAttributes.System);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public static bool ZensaVioOwn(string dir)
        => Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)).Equals(OwnPackage, StringComparison.OrdinalIgnoreCase);

    public static bool IsDriveRoot(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            return string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    public static string DriveRootProblem(string path)
        => $"That's the whole of {Path.GetPathRoot(Path.GetFullPath(path))}. Choose a folder on it instead, like {Path.Combine(Path.GetPathRoot(Path.GetFullPath(path))!, "ZENSAVIO library")}: the top of a drive holds Windows' own folders.";

    /// <summary>A folder that is not an add-on itself but holds add-on folders (ones with a manifest.json)
    /// somewhere up to the given number of levels below it.</summary>
    private static bool IsGroupFolder(string dir, int levels) => levels > 0 && Directory.Exists(dir) && !Junction.IsLink(dir)
        && !File.Exists(Path.Combine(dir, "manifest.json"))
        && SafeDirs(dir).Any(d => !Junction.IsLink(d) && (File.Exists(Path.Combine(d, "manifest.json")) || IsGroupFolder(d, levels - 1)));

    /// <summary>True when a library package was read inside the named top-level group at the last read.</summary>
    private bool WasGroup(string top)
    {
        lock (_gate)
            return _library.Values.Any(p => p.Group.Equals(top, StringComparison.OrdinalIgnoreCase) || p.Group.StartsWith(top + "\\", StringComparison.OrdinalIgnoreCase));
    }

    private string LibFolderOf(string lib, string name)
        => _library.TryGetValue(name, out var p) && p.Folder.Length > 0 ? p.Folder : Path.Combine(lib, name);

    /// <summary>Counts one finished item of a scan; every tenth one redraws, so a long scan still shows progress.</summary>
    private void Step()
    {
        bool show;
        // _done is counted under the lock, so scan workers running at the same time never skip or
        // repeat a multiple of ten.
        lock (_gate) show = ++_done % 10 == 0;
        if (show) Raise();    // a thousand events would be a wasteful thousand repaints
    }


    /// <summary>Raised when the sim closes while changes are held for it: the sim's name and how many changes are held.</summary>
    public event Action<string, int>? SimClosedWaiting;

    /// <summary>One snapshot, under the lock, of how many changes are held and whether the current sim is running right now.</summary>
    public (int Held, bool Running) WaitingNow()
    {
        lock (_gate) { var sim = CurrentSim(); return (_pending.Count + _soundPending.Count, sim != null && Running(_running, sim.Name)); }
    }

    public void Tick()
    {
        var now = _runningSimTick();
        bool changed, justClosed, ready;
        string closed = ""; int held = 0;
        lock (_gate)
        {
            changed = now != _running;
            // The sim has closed only when nothing is running now. A switch from one sim straight
            // to another is a change but not a close.
            justClosed = changed && now.Length == 0;
            if (changed)
            {
                var sim = CurrentSim();
                // The held-changes event fires only when the current sim goes from running to not
                // running; another sim closing does not trigger it.
                if (sim != null && Running(_running, sim.Name) && !Running(now, sim.Name))
                {
                    held = _pending.Count + _soundPending.Count;
                    if (held > 0) closed = sim.Name;
                }
            }
            _running = now;
            // Moves are followed only once no sim runs, because folders in use by the sim cannot
            // be moved safely.
            ready = justClosed && _community.Any(e => MovedTo(e) != null);
        }
        if (changed) Raise();
        if (closed.Length > 0) SimClosedWaiting?.Invoke(closed, held);
        // FollowMoves runs off the tick thread, and a full scan follows only when at least one
        // move was made.
        if (ready) _ = Task.Run(() => { if (FollowMoves() > 0) Scan(); });
    }

    public void SetBusy(string what)
    {
        lock (_gate) _busy = what;
        Raise();
    }

    public string? SetSim(string id)
    {
        lock (_gate)
        {
            if (_sims.All(s => s.Id != id)) return "That sim was not found on this PC.";
            var was = CurrentSim()?.Id ?? _s.Sim;
            // Picking the sim that is already current still stores its id, in case the stored
            // value differed from what CurrentSim resolved.
            if (was == id) { _s.Sim = id; return null; }
            SwitchSim(was, id);
            Save();
        }
        Scan();
        return null;
    }

    /// <summary>Keeps the outgoing sim's held changes in the settings and puts the incoming sim's back in their place.
    /// Called under the lock.</summary>
    private void SwitchSim(string was, string id)
    {
        // Changes that a plan added are not carried to the other sim. Only the user's own held
        // toggles are kept for when it comes back.
        var held = _pending.Where(p => !_fromPlan.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        if (was.Length > 0 && held.Count > 0) _s.PendingBySim[was] = held;
        else if (was.Length > 0) _s.PendingBySim.Remove(was);
        _pending.Clear(); _fromPlan.Clear(); _declined.Clear();
        // The incoming sim's saved changes are taken out of the settings as they are restored, so
        // they are never applied twice.
        if (_s.PendingBySim.Remove(id, out var heldNow)) foreach (var (nm, want) in heldNow) _pending[nm] = want;
        _s.Sim = id;
    }

    private IReadOnlyList<SimInstall> FindSims()
    {
        var found = _findSims().ToList();
        // A chosen sim overrides what the finder reported for it, or adds the sim the finder did not find at all.
        foreach (var id in _s.CommunityChosen.Keys.Concat(_s.PackagesChosen.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only the two known sim ids may be overridden; a stray id in the settings is ignored.
            if (id is not FinderSim and not "msfs2020") continue;
            // A chosen folder that has since disappeared falls back to what the finder reported.
            var chosen = _s.CommunityChosen.TryGetValue(id, out var ch) && Directory.Exists(ch) ? ch : null;
            var chosenPackages = _s.PackagesChosen.TryGetValue(id, out var cp) && Directory.Exists(cp) ? cp : null;
            if (chosen == null && chosenPackages == null) continue;
            var at = found.FindIndex(x => x.Id == id);
            if (at >= 0) found[at] = found[at] with { Community = chosen ?? found[at].Community, Packages = chosenPackages ?? found[at].Packages };
            else found.Add(_chooseSim(id, chosen, chosenPackages));
        }
        return found;
    }

    /// <summary>Records the Community or Packages folder the user chose for a sim, after checking that it looks like one.</summary>
    public string? ChooseFolder(string simId, string what, string path)
    {
        if (simId is not FinderSim and not "msfs2020") return "Pick MSFS 2024 or MSFS 2020.";
        if (what is not ("community" or "packages")) return "Pick the Community or the Packages folder.";
        try { path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch { return "That folder name is not usable."; }
        if (!Directory.Exists(path)) return "That folder isn't there.";
        // One add-on's own folder is not the folder that holds them.
        if (File.Exists(Path.Combine(path, "manifest.json"))) return "That's one add-on's own folder. Choose the folder that holds them.";
        // A folder that holds nothing to use here is refused: keeping it would only have the icon asking the person to fix what they just did.
        if (what == "packages" && !new[] { "Official", "Official2020", "Official2024", "Community" }.Any(n => Directory.Exists(Path.Combine(path, n)))) return "That doesn't look like the sim's Packages folder: there's no Official or Community folder in it.";
        var label = simId == FinderSim ? "MSFS 2024" : "MSFS 2020";
        lock (_gate)
        {
            (what == "community" ? _s.CommunityChosen : _s.PackagesChosen)[simId] = path;
            var running = CurrentSim()?.Id ?? _s.Sim;
            // Choosing a folder for a sim also makes that sim the current one, carrying held
            // changes over as a manual switch would.
            if (running != simId) SwitchSim(running, simId); else _s.Sim = simId;
            // A library inside the folder just chosen as the sim's Community cannot stay the library.
            if (what == "community" && _s.Library.Length > 0 && Inside(Junction.Resolve(_s.Library), Junction.Resolve(path))) _s.Library = "";
            Save();
        }
        Say("info", $"{(what == "community" ? "Community" : "Packages")} folder for {label} chosen: {path}");
        Scan();
        bool make;
        lock (_gate) make = _s.SetUp && _s.Library.Length > 0 && !Directory.Exists(_s.Library);
        // The library folder is created here only after setup. Before that, FinishSetup creates
        // it.
        if (make) try { Directory.CreateDirectory(_s.Library); Raise(); } catch (Exception e) { return "Found your folders, but the library folder could not be made: " + e.Message; }
        return null;
    }

    public string? SetLibrary(string path)
    {
        try { path = Path.GetFullPath(path); } catch { return "That folder name is not usable."; }
        lock (_gate)
        {
            // Re-selecting the same folder is accepted before the other checks, so the current
            // library is never rejected against itself.
            if (SamePath(path, _s.Library)) return null;
            if (IsDriveRoot(path)) return DriveRootProblem(path);
            // A set-up library with add-ons in it is not swapped for another folder under them.
            if (_library.Count > 0 && _s.SetUp && !IsCopyLibrary(_s.Library)) return "The library already has add-ons in it. Move them yourself before choosing another folder.";
            // The library stays outside every sim's own folders.
            if (_sims.Any(s => IsNested(path, s.Community))) return "The library cannot be inside a sim's Community or Official folder.";
            // A folder that holds a sim's Community folder is the sim's, not a library.
            if (IsCopyLibrary(path)) return "That folder has a sim's Community folder inside it. The library is a separate folder that ZENSAVIO links into Community from.";
            // A folder named like the sim's own Community or Official folders is the sim's.
            var basename = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            // This matches any name that starts with these words, such as "Community2", as well as
            // the exact names.
            if (basename.StartsWith("Community", StringComparison.OrdinalIgnoreCase) || basename.StartsWith("Official", StringComparison.OrdinalIgnoreCase))
                return "That's a sim's Community or Official folder. The library is a separate, empty folder that ZENSAVIO links into Community from.";
            _s.Library = path;
            Save();
        }
        Say("info", $"library folder set to {path}");
        Scan();
        return null;
    }

    public string? FinishSetup()
    {
        lock (_gate)
        {
            if (_s.Library.Length == 0) return "Choose a library folder first.";
            try { Directory.CreateDirectory(_s.Library); }
            catch (Exception e) { return $"The library folder could not be made: {e.Message}"; }
            _s.SetUp = true;
            Save();
        }
        Raise();
        return null;
    }

    public string? Toggle(string name, bool on, bool also = false)
    {
        lock (_gate)
        {
            if (!_library.ContainsKey(name)) return "Only add-ons in the library can be turned on and off.";
            if (on && BlocksOn(name)) return $"{name} is already in Community under that name, so it cannot be linked as well.";
            // With "also" set, add-ons that other enabled ones need are turned off first, and then
            // the named one.
            if (!on && also) foreach (var n in NeededByOn(name)) Want(n, false);
            Want(name, on);
            // This runs only when turning on, so anything the add-on needs is brought along.
            if (on) SettleOn([name]);
            Save();
        }
        Raise();
        return null;
    }

    public (int Changed, List<string> Refused) ToggleMany(IEnumerable<string> names, bool on)
    {
        int changed = 0; var skipped = new List<string>();
        lock (_gate)
        {
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!_library.ContainsKey(name)) continue;
                if (on && BlocksOn(name)) { skipped.Add(_library[name].Title is { Length: > 0 } gt ? gt : name); continue; }
                var was = IsOn(name);
                Want(name, on);
                // Only real state changes are counted; toggles that are already in the wanted
                // state or held add nothing.
                if (IsOn(name) != was) changed++;
            }
            // The original names are passed in, including blocked and unknown ones; SettleOn gets
            // no filtered list.
            if (on) SettleOn(names);
            Save();
        }
        Raise();
        return (changed, skipped);
    }

    /// <summary>Something other than our own link already sits in Community under that name, so a link would collide with it.</summary>
    private bool BlocksOn(string name) => _community.Any(e => e.Kind != Kind.OurLink && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && MovedTo(e) == null);

    /// <summary>Whether a sim's Community folder is somewhere inside the folder, which makes it the sim's and not a
    /// library. Called under the lock.</summary>
    private bool IsCopyLibrary(string path)
        => path.Length > 0 && _sims.Any(s => s.Community.Length > 0 && !SamePath(Junction.Resolve(s.Community), Junction.Resolve(path))
            && Inside(Junction.Resolve(s.Community), Junction.Resolve(path)));

    /// <summary>Whether the folder is inside a sim's Community folder or one of the Official folders beside it.</summary>
    private static bool IsNested(string path, string community)
    {
        if (community.Length == 0) return false;
        var packages = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(community)) ?? community;
        return new[] { community, Path.Combine(packages, "Official"), Path.Combine(packages, "Official2020"), Path.Combine(packages, "Official2024") }
            .Any(f => Inside(Junction.Resolve(path), Junction.Resolve(f)));
    }
}
