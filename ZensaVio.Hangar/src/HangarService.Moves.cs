using System.Diagnostics;

namespace ZensaVio.Hangar;

public sealed partial class HangarService
{
    // Deleted library folders are gathered for a moment and reported in one
    // notice that lists every folder, instead of one notice each.
    private void NoteGone(IEnumerable<(string Name, string Lost)> items)
    {
        // Duplicates are matched by name, ignoring case; the first entry seen for a name is kept
        // and later ones for it are dropped.
        lock (_goneGate)
        {
            foreach (var i in items)
                if (!_gone.Any(g => g.Name.Equals(i.Name, StringComparison.OrdinalIgnoreCase)))
                    _gone.Add(i);
            // While a notice is already waiting, new folders only join the list; the timer is not
            // restarted, so a steady stream of deletions cannot hold the notice back for ever.
            if (_gonePending) return;
            _gonePending = true;
            (_goneTimer ??= new System.Threading.Timer(_ => FlushGone(), null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite))
                .Change(GoneGather, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Runs on a timer thread. The list is taken and cleared under the lock, but the notice is
    /// raised outside it, so a handler that calls back into NoteGone cannot deadlock.
    /// </summary>
    private void FlushGone()
    {
        List<(string Name, string Lost)> gone;
        lock (_goneGate)
        {
            gone = _gone.ToList();
            _gone.Clear();
            // Cleared together with the list, so a deletion noted after this point starts a fresh
            // gathering period.
            _gonePending = false;
        }
        if (gone.Count == 0) return;
        // The log line names at most eight folders; the handler still receives all of them.
        Say("warn", $"{gone.Count} add-on folder(s) were deleted from the library while ZENSAVIO's link to them is still in Community: {string.Join(", ", gone.Take(8).Select(b => b.Name))}");
        // A failing handler is only traced, because an exception thrown here would escape on the
        // timer thread.
        try { FoldersGone?.Invoke(gone); }
        catch (Exception x) { System.Diagnostics.Trace.TraceWarning($"hangar: the notice of deleted library folders could not be shown: {x.GetType().Name}: {x.Message}"); }
    }

    /// <summary>
    /// The folder Ready to delete moves add-ons into, beside the library folder; empty when no library
    /// is set.
    /// </summary>
    private static string RemovedFolderFor(string lib) =>
        lib.Length == 0 ? "" : Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(lib)) ?? lib, RemovedAsideName);

    /// <summary>
    /// Takes every sim link to the named add-ons away and moves their folders out of the library into
    /// the safe-to-delete folder beside it; nothing is deleted. Refused while a sim is running or the
    /// library is missing, offline or being moved. A move cut off partway is finished at the next start.
    /// </summary>
    public ReadyToDeleteResult ReadyToDelete(IReadOnlyList<string> names)
    {
        // Everything needed is copied under the lock, so the slow file work below runs without
        // holding it.
        string lib; bool off; List<Package> gone; IReadOnlyList<SimInstall> sims;
        lock (_gate) { lib = _s.Library; off = _libOffline;
            sims = _sims;
            // Blank and repeated names are dropped, ignoring case, and names missing from the
            // library are left out silently; the user is told about them only when none at all are
            // found.
            gone = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(n => _library.TryGetValue(n, out var p) ? p : null).OfType<Package>().ToList();
        }
        // Worked out before the checks, so even a refused request reports where the safe-to-delete
        // folder would be.
        var safe = RemovedFolderFor(lib);
        if (lib.Length == 0) return new ReadyToDeleteResult(0, "No library folder is set.", safe);
        if (_libMoving) return new ReadyToDeleteResult(0, "Your library is being moved. Try again when that has finished.", safe);
        if (off) return new ReadyToDeleteResult(0, "Your Library folder can't be reached right now, so nothing was moved. Connect that drive first.", safe);
        var running = _runningSim();
        if (running is { Length: > 0 })
            return new ReadyToDeleteResult(0, $"{running} {IsAre(running)} running and {HasHave(running)} these folders open. Close {ItThem(running)} first.", safe);
        if (gone.Count == 0)
            return new ReadyToDeleteResult(0, "Those add-ons aren't in your Library, so there is nothing to move.", safe);

        var failures = new List<string>();

        void MoveProblemNote(string name, string why, string? detail = null)
        {
            failures.Add($"{name}: {why}");
            Say("error", $"Ready to delete: {name} was not moved: {why}{(detail is null ? "" : $" ({detail})")}");
        }

        // Interrupted moves are finished first, so a journal note left from an earlier run cannot
        // clash with a note written for the same folder now.
        RepairAdopt();
        var moved = 0;
        foreach (var p in gone)
        {
            // Checked again for each add-on: a sim can be started while this runs.
            if (_runningSim() is { Length: > 0 } launched)
            {
                // The add-on being checked and every one after it are reported as not moved;
                // add-ons moved before this point stay moved.
                foreach (var b in gone.SkipWhile(x => x != p))
                    MoveProblemNote(b.Name, launched + " started while ZENSAVIO was working");
                break;
            }
            // A package with no recorded folder is taken to sit directly in the library under its
            // own name.
            var src = p.Folder.Length > 0 ? p.Folder : Path.Combine(lib, p.Name);
            // A link in the library is not a real folder. Moving it would move only the link, so
            // it is treated as already gone.
            if (!Directory.Exists(src) || Junction.IsLink(src))
            {
                MoveProblemNote(p.Name, "its folder isn't in the Library any more");
                continue;
            }
            // The folder keeps its own name in the safe folder; a name already taken there gets a number.
            var folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(src));
            var dest = Path.Combine(safe, folderName);
            // Example: if "Foo" is taken, "Foo (2)" is tried, then "Foo (3)", until a name is free
            // as both a folder and a file.
            for (var i = 2; Directory.Exists(dest) || File.Exists(dest); i++) dest = Path.Combine(safe, $"{folderName} ({i})");
            // Only the links that point at this folder, from the sims read under the lock.
            var relinks = SimLinks(sims).Where(o => SamePath(o.Target, src)).Select(o => o.Link).ToList();
            // The journal entry is written before anything changes on disk. Without it, a crash
            // between taking the links off and moving the folder would leave the add-on switched
            // off with nothing to repair it.
            var step = new AdoptStep { Name = p.Name, From = src, To = dest, Aside = true, Relinks = relinks };
            try { AddJournal(step); }
            catch (Exception x) { MoveProblemNote(p.Name, "ZENSAVIO could not write its note of the move in its settings folder, so it did not start", x.Message); continue; }
            // Links come off first; each one taken off is kept so it can be put back.
            var cutOff = new List<string>();
            try
            {
                // Each link is recorded only after it has been removed, so putting links back on
                // failure touches only those that were actually taken off.
                foreach (var link in relinks) { Junction.Remove(link); cutOff.Add(link); }
                // Created only now, so a request that is refused or finds nothing to do never
                // leaves an empty folder behind.
                Directory.CreateDirectory(safe);
                Directory.Move(Real(src), Real(dest));
            }
            catch (Exception x)
            {
                // When the folder did not move, the links taken off are put back. The journal note is
                // dropped only once all of them are; otherwise the next start finishes the move.
                var (why, fix) = MoveProblem(x);
                MoveProblemNote(p.Name, why, x.Message);
                // Links are rebuilt only when the folder is clearly still in the library. If it
                // reached the safe folder, or is in neither place, the journal note is kept for
                // the start-up repair.
                if (Directory.Exists(src) && !Directory.Exists(dest))
                {
                    var restored = true;
                    // A path that has already been filled by something else is skipped rather than
                    // overwritten.
                    foreach (var link in cutOff.Where(l => !Directory.Exists(l) && !File.Exists(l)))
                        try { Junction.Create(link, src); }
                        catch (Exception z) { restored = false; Say("error", $"Ready to delete: {p.Name}'s link {link} could not be put back; the start-up repair finishes the move instead: {z.GetType().Name}: {z.Message}"); }
                    if (restored) DropJournal(step);
                }
                continue;
            }
            // Dropped only when the move succeeded, so a note with no matching change on disk is
            // never left for the repair to act on.
            DropJournal(step);
            lock (_gate) { _pending.Remove(p.Name); _fromPlan.Remove(p.Name); }
            moved++;
            Say("info", $"Ready to delete: {p.Name} switched off, its links removed and its folder moved to {dest}; nothing was deleted");
        }
        // Saved once after the loop rather than once for each add-on.
        lock (_gate) Save();
        Scan();
        // At most three reasons are shown; the rest are in the log.
        var failure = failures.Count == 0 ? null
            : failures.Count == 1 ? failures[0] + "."
            : $"{failures.Count} add-ons couldn't be moved: {string.Join("; ", failures.Take(3))}{(failures.Count > 3 ? " and more" : "")}. Settings, Log has the rest.";
        return new ReadyToDeleteResult(moved, failure, safe);
    }

    /// <summary>
    /// Finishes one interrupted Ready to delete move: takes off the links that still point at either
    /// copy and moves a folder still in the library aside. False keeps the note for the next start.
    /// </summary>
    private bool RepairAside(AdoptStep s, List<string> problems)
    {
        try
        {
            // A link counts as neither here.
            var libraryNow = !Junction.IsLink(s.From) && Directory.Exists(s.From);
            // The safe folder may hold a link rather than a real folder; that counts as the add-on
            // being absent there.
            var sideNow = !Junction.IsLink(s.To) && Directory.Exists(s.To);
            if (libraryNow && sideNow)
            {
                // With a real copy in both places, neither is known to be the right one, so
                // nothing is touched and the note is kept for the user to sort out.
                problems.Add($"{s.Name}: it is in the library and in the safe-to-delete folder, so both were left alone");
                return false;
            }
            if (!libraryNow && !sideNow)
            {
                problems.Add($"{s.Name}: it is in neither the library nor the safe-to-delete folder any more, so there is nothing to put right");
                // True drops the note: with no copy left in either place, trying again could never
                // succeed.
                return true;
            }
            // The move is put off while a sim holds the folder open; the note is kept. Taking
            // links off is skipped too, so the add-on stays usable in the meantime.
            if (libraryNow && _runningSim() is { Length: > 0 }) return false;
            // Only links still pointing at one of the two copies are removed; anything else at
            // those paths has been put there since and is left in place.
            foreach (var link in s.Relinks)
                if (Junction.IsLink(link) && (SamePath(Junction.Target(link), s.From) || SamePath(Junction.Target(link), s.To)))
                    Junction.Remove(link);
            if (libraryNow)
            {
                // The parent folder may not exist if the interruption came before it was created.
                Directory.CreateDirectory(Path.GetDirectoryName(s.To)!);
                Directory.Move(Real(s.From), Real(s.To));
            }
            Say("info", $"finished moving {s.Name} aside after an interrupted Ready to delete; nothing was deleted");
            return true;
        }
        catch (Exception x)
        {
            problems.Add($"{s.Name}: an interrupted Ready to delete could not be put right ({x.Message}); ZENSAVIO tries again when it next starts");
            return false;
        }
    }

    // One line of at most two hundred characters, so it fits beside the set's
    // name in the list and stays one line in the settings.
    private static string TidySetNote(string? text) =>
        ((text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim() switch { { Length: > 200 } t => t[..200].TrimEnd(), var t => t });

    /// <summary>Writes a set's note: the "what is this for" line shown beside its name.</summary>
    /// <returns>Null when it was saved, otherwise the reason, for the caller to show as a toast.</returns>
    public string? SetSetNote(string name, string? text)
    {
        lock (_gate)
        {
            var set = _s.Sets.FirstOrDefault(x => x.Name.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (set is null) return "That set is not there any more.";
            var clean = TidySetNote(text);
            // Compared after tidying, so edits that only change whitespace or line breaks cause no
            // write.
            if (set.Note == clean) return null;   // unchanged: no settings write, no refresh
            set.Note = clean;
            Save();
        }
        // Raised outside the lock, so listeners can read state without deadlocking.
        Raise(); return null;
    }

    /// <summary>
    /// Moves add-ons from the library back into the current sim's Community folder: into the place a
    /// link to them held, or under their own name, and re-points every other link at the new place.
    /// Refused while a sim is running or when the library is on another drive.
    /// </summary>
    /// <param name="only">Add-on names to bring back, or null for all of them.</param>
    public AdoptResult MoveBack(IReadOnlyCollection<string>? only)
    {
        string lib; List<Package> gone; IReadOnlyList<SimInstall> sims; SimInstall? sim;
        lock (_gate)
        {
            sim = CurrentSim();
            lib = _s.Library;
            // Sorted by name so the moves and the order of reported failures are the same from one
            // run to the next.
            gone = _library.Values
                .Where(p => only is null || only.Any(n => n.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            sims = _sims;
        }
        if (sim is null || lib.Length == 0) return new AdoptResult(0, new[] { "No library folder is set." });
        var running = _runningSim();
        if (running is { Length: > 0 })
            return new AdoptResult(0, new[] { $"{running} {IsAre(running)} running and {HasHave(running)} these folders open. Close {ItThem(running)} first." });
        // Links are resolved first, so a library reached through a link is compared by the drive
        // it really sits on; a move across drives would copy every file.
        var root = Path.GetPathRoot(Junction.Resolve(lib));
        if (!string.Equals(root, Path.GetPathRoot(Junction.Resolve(sim.Community)), StringComparison.OrdinalIgnoreCase))
            return new AdoptResult(0, new[] { $"The library is on a different drive from {sim.Name}'s Community folder, so moving would copy everything." });

        // Problems from repairing earlier interrupted moves are returned together with this run's
        // results.
        var failed = new List<string>(RepairAdopt());
        var notMoved = new List<AdoptFailure>();

        void MoveProblemNote(string name, string why, string fix, string? detail = null)
        {
            notMoved.Add(new AdoptFailure(name, why, fix));
            Say("error", $"Move back: {name} was not moved: {why}{(detail is null ? "" : $" ({detail})")}");
        }

        var links = SimLinks(sims);
        var moved = 0;
        foreach (var p in gone)
        {
            // Checked again for each add-on: a sim can be started while this runs.
            if (_runningSim() is { Length: > 0 } raced)
            {
                foreach (var b in gone.SkipWhile(x => x != p))
                    MoveProblemNote(b.Name, $"{raced} started while ZENSAVIO was moving add-ons", "Close it, then try again.");
                break;
            }
            var src = p.Folder.Length > 0 ? p.Folder : Path.Combine(lib, p.Name);
            // Back where a link to it sat, or else under its own name in Community.
            var linked = links.Where(o => Directory.Exists(o.Link) && SamePath(o.Target, src)).Select(o => o.Link).FirstOrDefault();
            var dest = linked ?? Path.Combine(sim.Community, p.Name);
            var wasLinked = linked is not null;
            // A link left where the folder came from is taken off at move time, but an unrelated
            // item under the same name would block the move, so the add-on is refused here.
            if (!wasLinked && (Directory.Exists(dest) || File.Exists(dest) || Junction.IsLink(dest)))
            {
                MoveProblemNote(p.Name, "Community already has something with that name", "Rename or remove one of the two, then try again.");
                continue;
            }
            var step = new AdoptStep { Name = p.Name, From = src, To = dest, Back = true, WasLinked = wasLinked,
                Relinks = links.Where(o => SamePath(o.Target, src)).Select(o => o.Link).ToList() };
            try { AddJournal(step); }
            catch (Exception x) { MoveProblemNote(p.Name, "ZENSAVIO could not write its note of the move in its settings folder, so it did not start", "Check the disk isn't full, then try again.", x.Message); continue; }
            try
            {
                // The link has to come off first, because the folder cannot move onto a path that
                // is already taken.
                if (wasLinked) Junction.Remove(dest);   // its Community link, replaced by the folder
                Directory.Move(Real(src), Real(dest));
            }
            catch (Exception x)
            {
                // The Community link came off before the folder moved, so it is put back.
                if (wasLinked && Directory.Exists(src) && !Directory.Exists(dest) && !Junction.IsLink(dest))
                    try { Junction.Create(dest, src); }
                    catch (Exception z) { Say("error", $"Move back: {p.Name}'s link could not be put back, so it is off until ZENSAVIO's next start repairs it: {z.GetType().Name}: {z.Message}"); }
                var (why, fix) = MoveProblem(x);
                // The fixes from MoveProblem mention the Move them button; this rewords them for
                // Move back.
                MoveProblemNote(p.Name, why, fix.Replace("Move them", "Move back"), x.Message);
                // The journal note goes only when the folder is still in the library and Community is
                // as it was; otherwise the next start repairs whichever half is missing.
                if (Directory.Exists(src) && (Junction.IsLink(dest) || !wasLinked)) DropJournal(step);
                continue;
            }
            var allFixed = true;
            foreach (var link in step.Relinks.Where(l => !SamePath(l, dest)))
            {
                try
                {
                    Junction.Remove(link);                                       // the library link (or a wrong one)
                    Junction.Create(link, dest);
                    Say("info", $"re-pointed {link} at {dest}");
                }
                catch (Exception x) { allFixed = false; failed.Add($"{link}: {x.Message} - ZENSAVIO tries again when it next starts"); Say("error", $"could not re-point {link} at Community: {x.Message}"); }
            }
            // If any link failed, the note stays so the start-up repair can try it again, even
            // though the folder itself has moved.
            if (allFixed) DropJournal(step);
            lock (_gate) { _pending.Remove(p.Name); _fromPlan.Remove(p.Name); }
            moved++;
            Say("info", $"moved {p.Name} back to {sim.Name}'s Community; it is always on there");
        }
        // Replaced with this run's list, so add-ons that failed in an earlier run and moved now
        // are no longer reported.
        lock (_gate) { _notMoved = notMoved; Save(); }
        Scan();
        // Folders that were not moved are returned on their own, so they can be reported by name.
        return new AdoptResult(moved, failed, notMoved);
    }

    /// <summary>
    /// Why Windows would not move a folder, in plain words for the toast, and what to do about it.
    /// </summary>
    public static (string Why, string Fix) MoveProblem(Exception x) => ((x.HResult & 0xffff), x) switch
    {
        (_, PathTooLongException)     => ("a file inside it has a name or path too long for Windows",
                                          "Move that folder into the library by hand, or ask its maker for a shorter-named version."),
        (_, UnauthorizedAccessException)
                                      => ("Windows didn't allow it. Usually a program has a file in it open (the sim, an add-on manager, File Explorer or antivirus), or a file in it is read-only",
                                          "Close those and press Move them again. If it still won't move, leave it where it is: it stays on."),
        (5 or 32 or 33, IOException)  => ("another program has a file in it open (often the sim, an add-on manager, File Explorer or antivirus)",
                                          "Close them and press Move them again."),
        (_, DirectoryNotFoundException)
                                      => ("the folder was gone by the time ZENSAVIO moved it", "Press Scan now, then Move them again."),
        (80 or 183, IOException)      => ("the library already has a folder with that name", "Rename or remove one of the two folders, then press Move them again."),
        (17, IOException)             => ("the library is on a different drive, so Windows can't move it in one step", "Choose a library folder on the same drive as your Community folder."),
        _                             => ("Windows refused the move", "Press Move them again. If it keeps failing, Save report in Settings, Log and send it to Melroria."),
    };

    /// <summary>The file where each move is noted before it starts, so an interrupted one can be put
    /// right at the next start.</summary>
    public string JournalPath => Path.Combine(_dir, "adopt-journal.json");

    /// <summary>
    /// The Community folder's copy of <paramref name="name"/> when it is a higher version than the
    /// library's (a numeric comparison: 1.10.8 is newer than 1.9.8, which string order gets wrong), or
    /// empty.
    /// </summary>
    private string NewerInCommunity(string name)
    {
        // Empty means there is nothing newer, so callers test the length rather than compare the
        // version.
        if (!_library.TryGetValue(name, out var mine)) return "";
        var theirs = _community.FirstOrDefault(e => e.Kind == Kind.Folder && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Package;
        return theirs is not null && VersionNewer(theirs.Version, mine.Version) ? theirs.Version : "";
    }

    /// <summary>Whether version <paramref name="a"/> is later than <paramref name="b"/>, comparing dotted numbers one by one so 1.10.8 is newer than 1.9.8 (which string order gets wrong); false when either is not all numbers.</summary>
    public static bool VersionNewer(string a, string b)
    {
        // Either version not made only of numbers means no comparison is possible, so it is never
        // called newer.
        var x = Ints(a); var y = Ints(b);
        if (x is null || y is null) return false;
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // Missing parts count as zero: 1.2 and 1.2.0 are equal, and 1.2.1 is newer than 1.2.
            var xi = i < x.Length ? x[i] : 0; var yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi > yi;
        }
        return false;
    }

    /// <summary>The new name an older copy is kept under, with its version, for someone browsing that folder. Nothing ever reads the name, only its place.</summary>
    public static string AsideName(string name, string version) => $"{name} (older {version}, safe to delete)";

    /// <summary>
    /// Replaces the library's copy of an add-on with the newer one in Community: the older copy is set
    /// aside beside the library, the newer one is moved in, and the older one goes back when nothing moved.
    /// </summary>
    public AdoptResult UseNewer(string name)
    {
        string lib, newVer, oldVer, src;
        lock (_gate)
        {
            lib = _s.Library;
            newVer = NewerInCommunity(name);
            if (newVer.Length == 0 || !_library.TryGetValue(name, out var cur))
                return new AdoptResult(0, new[] { "There's no newer copy of that add-on in Community now." });
            oldVer = cur.Version;
            src = cur.Folder.Length > 0 ? cur.Folder : Path.Combine(lib, cur.Name);
        }
        var running = _runningSim();
        if (running.Length > 0)
            return new AdoptResult(0, new[] { $"{running} {IsAre(running)} running and {HasHave(running)} these folders open. Close {ItThem(running)} first." });
        // The new copy lands under this add-on's own name, so the older version has to be moved
        // somewhere else first, and put back if the move does not carry on.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(lib)) ?? lib;
        var aside = Path.Combine(parent, AsideName(name, oldVer));
        // Example: if "Foo (older 1.0, safe to delete)" is taken, " 2" is added, then " 3", and so
        // on.
        for (var i = 2; Directory.Exists(aside) || File.Exists(aside); i++) aside = Path.Combine(parent, AsideName(name, oldVer) + " " + i);
        // If the older copy cannot be set aside, nothing has been touched, so returning here
        // leaves no state to undo.
        try { Directory.Move(src, aside); }
        catch (Exception x) { return new AdoptResult(0, new[] { $"{name}'s older copy couldn't be set aside ({x.Message}). Nothing was changed." }); }
        Trace.TraceInformation($"hangar: {name} {oldVer} set aside as {aside}, so {newVer} can move in");
        // Taken out of the library index so that Adopt moves in the Community copy rather than
        // treating the add-on as already adopted.
        lock (_gate) _library.Remove(name);
        var moved = Adopt(new[] { name }, false);
        // Put back only when nothing has taken the original place, so a copy that did partly
        // arrive is never overwritten.
        if (moved.Moved == 0 && !Directory.Exists(src))
            // The new copy did not move in, so the old one goes back.
            try { Directory.Move(aside, src); Trace.TraceInformation($"hangar: {name} {oldVer} put back, as {newVer} didn't move"); }
            catch (Exception x) { Trace.TraceWarning($"hangar: {name}'s older copy couldn't be put back from {aside}: {x.GetType().Name}: {x.Message}"); }
        Scan();
        return moved;
    }

    // A conflict is logged the first time it is seen for an add-on only.
    private void NoteConflict(string name, string text)
    {
        bool first;
        lock (_conflictGate)
        {
            // The latest text still replaces the stored one, so the record stays current even
            // though it is logged only once.
            first = !_adoptConflicts.ContainsKey(name);
            _adoptConflicts[name] = text;
        }
        if (first) Say("error", text);
    }

    /// <summary>
    /// Puts right every move the journal still holds: a move into the library, a move back to Community
    /// or a Ready to delete. Returns the problems that could not be put right, which are also logged.
    /// </summary>
    public IReadOnlyList<string> RepairAdopt()
    {
        var problems = new List<string>();
        List<AdoptStep> steps;
        // The journal is read once under its lock, so notes added while the repair runs are left
        // for the next start.
        lock (_journalGate) steps = ReadJournal();
        foreach (var s in steps)
        {
            if (s.Aside)
            {
                if (RepairAside(s, problems)) DropJournal(s);
            }
            else if (s.Back)
            {
                if (RepairBack(s, problems)) DropJournal(s);
            }
            else
            {
                try
                {
                    // For a move into the library, From is the Community side and To is the
                    // library; a link at either path counts as no copy there.
                    var communityNow = !Junction.IsLink(s.From) && Directory.Exists(s.From);
                    var libraryNow = !Junction.IsLink(s.To) && Directory.Exists(s.To);
                    if (communityNow && !libraryNow)
                    {
                        // Only empty paths get their links back; anything the user put there in
                        // the meantime is left alone.
                        foreach (var link in s.Relinks.Where(l => !Junction.IsLink(l) && !Directory.Exists(l) && !File.Exists(l)))
                            Junction.Create(link, s.From);
                        Say("info", $"{s.Name} was not moved; nothing to put right");
                    }
                    else if (libraryNow)
                    {
                        if (communityNow)
                        {
                            // A non-empty Community folder means something new was put there, so
                            // it is kept and the note stays so the same case is seen again at the
                            // next start.
                            if (Directory.EnumerateFileSystemEntries(s.From).Any())
                            {
                                NoteConflict(s.Name, $"{s.Name}: it is in the library and a folder with files is in Community too, so both were left alone");
                                continue;
                            }
                            // Deleting non-recursively means this can only remove the folder when
                            // it is empty, even if something arrives after the check above.
                            Directory.Delete(s.From, false);
                        }
                        // The Community path becomes a link to the library copy, which is what a
                        // finished move leaves behind.
                        if (!Junction.IsLink(s.From)) Junction.Create(s.From, s.To);
                        foreach (var link in s.Relinks)
                        {
                            if (Junction.IsLink(link) && SamePath(Junction.Target(link), s.To)) continue;
                            // A link pointing elsewhere is re-pointed with the Community path as
                            // its fallback, so a failed attempt still leaves a link in place.
                            if (Junction.IsLink(link)) Repoint(link, s.To, s.From);
                            else if (!Directory.Exists(link) && !File.Exists(link)) Junction.Create(link, s.To);
                        }
                        Say("info", $"finished moving {s.Name} into the library after an interrupted move");
                    }
                    else
                    {
                        problems.Add($"{s.Name}: it is in neither Community nor the library any more, so there is nothing to put right");
                    }
                }
                catch (Exception x)
                {
                    problems.Add($"{s.Name}: an interrupted move could not be put right ({x.Message}); ZENSAVIO tries again when it next starts");
                    continue;
                }
                // Reached only when the step above did not throw or hit the conflict case, both of
                // which keep the note.
                DropJournal(s);
            }
        }
        // Problems are logged once here; RepairAside and RepairBack only collect them.
        foreach (var problem in problems) Say("error", problem);
        return problems;
    }

    /// <summary>
    /// Finishes or undoes one interrupted move back to Community. False keeps the note for the next start.
    /// </summary>
    private bool RepairBack(AdoptStep s, List<string> problems)
    {
        try
        {
            var libraryNow = !Junction.IsLink(s.From) && Directory.Exists(s.From);
            var communityNow = !Junction.IsLink(s.To) && Directory.Exists(s.To);
            if (libraryNow && !communityNow)
            {
                // The Community link is put back only where it existed before and nothing now sits
                // at that path.
                if (s.WasLinked && !Junction.IsLink(s.To) && !File.Exists(s.To))
                    Junction.Create(s.To, s.From);
                Say("info", $"{s.Name} was not moved back to Community; it is in the library as it was");
                return true;
            }
            if (communityNow && !libraryNow)
            {
                foreach (var link in s.Relinks)
                {
                    if (Junction.IsLink(link) && SamePath(Junction.Target(link), s.To)) continue;
                    if (Junction.IsLink(link)) Junction.Remove(link);
                    if (!Directory.Exists(link) && !File.Exists(link)) Junction.Create(link, s.To);
                }
                Say("info", $"finished moving {s.Name} back to Community after an interrupted move");
                return true;
            }
            if (libraryNow)
                NoteConflict(s.Name, $"{s.Name}: it is in the library and in Community, so both were left alone");
            else
                problems.Add($"{s.Name}: it is in neither the library nor Community any more, so there is nothing to put right");
            // A copy in both places keeps the note for another look; a copy in neither place drops
            // it, because there is nothing left to repair.
            return !libraryNow;
        }
        catch (Exception x)
        {
            problems.Add($"{s.Name}: an interrupted move back could not be put right ({x.Message}); ZENSAVIO tries again when it next starts");
            return false;
        }
    }

    // Points a link at a new target; when that fails it is pointed back at the
    // fallback and the failure is passed on.
    private static void Repoint(string link, string target, string fallback)
    {
        // The old link has to go before a new one can take its path.
        Junction.Remove(link);
        try { Junction.Create(link, target); }
        catch
        {
            try { Junction.Create(link, fallback); }
            catch (Exception x) { Trace.TraceError($"hangar: a link could not be made, to the library or back where it was: {link}: {x.GetType().Name}: {x.Message}"); }
            // The original failure is rethrown even when the fallback worked, so the caller keeps
            // its journal note.
            throw;
        }
    }

    /// <summary>The numbers of a dotted version, or null when a part is not a number.</summary>
    private static int[]? Ints(string version)
    {
        var parts = (version ?? "").Trim().Split('.');
        var n = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit) || !int.TryParse(parts[i], out n[i])) return null;
        return n;
    }
}
