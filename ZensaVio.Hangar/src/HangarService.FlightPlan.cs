/*
 * Keeps a journal of interrupted adopts, handles broken Community links, turns a chosen flight
 * plan into pending switches, and stores named package sets. LoadPln, UseRoute and UseDispatch
 * each build a PlanChoice and hand it to UsePlan. UsePlan stores the plan, caches its airport
 * coordinates and calls PlanToPending, which replaces the plan's earlier entries in _pending with
 * fresh PlanChanges results. Preview runs the same PlanChanges for every mode without writing any
 * state. Shared state is read and changed under _gate and the journal under _journalGate; public
 * methods return null on success or a message for the user.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZensaVio.Hangar;

public sealed partial class HangarService
{
    /// <summary>
    /// A missing file yields an empty list, and so does a file holding the JSON literal null.
    /// Malformed JSON is moved aside (overwriting any earlier .unreadable copy) and also yields an
    /// empty list, so later writes start fresh. I/O errors other than JsonException reach the
    /// caller.
    /// </summary>
    private List<AdoptStep> ReadJournal()
    {
        if (!File.Exists(JournalPath))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<AdoptStep>>(File.ReadAllText(JournalPath), Json) ?? [];
        }
        catch (JsonException e)
        {
            Say("error", "the record of an interrupted move could not be read (" + e.Message + "); it was set aside as adopt-journal.json.unreadable");
            try
            {
                File.Move(JournalPath, JournalPath + ".unreadable", true);
            }
            catch (Exception x)
            {
                Say("warn", "and it could not be set aside: " + x.GetType().Name + ": " + x.Message);
            }
            return [];
        }
    }

    /// <summary>
    /// An empty list deletes the file rather than writing [], so a missing journal means no move is
    /// pending. Otherwise the JSON goes to a .tmp file that then replaces the journal, so the
    /// journal is never written in place.
    /// </summary>
    private void WriteJournal(List<AdoptStep> steps)
    {
        Directory.CreateDirectory(_dir);
        if (steps.Count == 0)
        {
            if (File.Exists(JournalPath))
            {
                File.Delete(JournalPath);
            }
            return;
        }
        File.WriteAllText(JournalPath + ".tmp", JsonSerializer.Serialize(steps, Json));
        File.Move(JournalPath + ".tmp", JournalPath, true);
    }

    /// <summary>
    /// The read, change and write happen under _journalGate so that two concurrent adds cannot lose
    /// each other's steps. Steps are keyed by source path, so a new step for the same From replaces
    /// the old one.
    /// </summary>
    private void AddJournal(AdoptStep step)
    {
        lock (_journalGate)
        {
            var steps = ReadJournal();
            steps.RemoveAll((AdoptStep s) => SamePath(s.From, step.From));
            steps.Add(step);
            WriteJournal(steps);
        }
    }

    /// <summary>
    /// The conflict entry is cleared under its own lock before _journalGate is taken, so the two
    /// locks are never held together. A failed rewrite is only logged, and the step then stays in
    /// the journal.
    /// </summary>
    private void DropJournal(AdoptStep step)
    {
        lock (_conflictGate)
        {
            _adoptConflicts.Remove(step.Name);
        }
        try
        {
            lock (_journalGate)
            {
                var steps = ReadJournal();
                steps.RemoveAll((AdoptStep s) => SamePath(s.From, step.From));
                WriteJournal(steps);
            }
        }
        catch (Exception e)
        {
            Say("warn", "the record of moving " + step.Name + " could not be cleared: " + e.Message);
        }
    }

    /// <summary>
    /// The library package a broken link was meant for, when that package has
    /// moved to another folder inside the library under the same name.
    /// </summary>
    private Package? MovedTo(Entry e)
    {
        // The link's target folder name must equal the link name, ignoring case.
        // TrimEndingDirectorySeparator keeps a trailing slash from producing an empty name.
        // Example: link abc targets Library\old\abc and the library holds abc at Library\new\abc,
        // so that package is returned. A target that is the package's own folder returns null,
        // because nothing moved.
        if (e.Kind == Kind.BrokenLink
            && e.Target is { } target
            && _s.Library.Length > 0
            && Inside(target, _s.Library)
            && _library.TryGetValue(e.Name, out var p)
            && Path.GetFileName(Path.TrimEndingDirectorySeparator(target)).Equals(e.Name, StringComparison.OrdinalIgnoreCase)
            && !SamePath(p.Folder, target))
        {
            return p;
        }
        return null;
    }

    /// <summary>
    /// Only counts while the library is reachable, and leaves out links that MovedTo can repair.
    /// RemoveBrokenLinks therefore never deletes a link that Relink could point at its new place.
    /// </summary>
    private bool IsOursBroken(Entry e)
    {
        if (e.Kind == Kind.BrokenLink && !_libOffline && e.Target is { } target
            && _s.Library.Length > 0 && Inside(target, _s.Library))
        {
            return MovedTo(e) is null;
        }
        return false;
    }

    /// <summary>
    /// While the library drive is offline, a link into it looks broken only because the drive is
    /// unreachable.
    /// </summary>
    private bool IsOfflineLibraryLink(Entry e)
    {
        if (e.Kind == Kind.BrokenLink && _libOffline && e.Target is { } target && _s.Library.Length > 0)
        {
            return Inside(target, _s.Library);
        }
        return false;
    }

    /// <summary>
    /// The lookup runs under _gate, but the junction work runs outside it. The link is removed and
    /// then recreated at the package's current folder.
    /// </summary>
    public string? Relink(string name)
    {
        Entry? link;
        Package? moved;
        lock (_gate)
        {
            link = _community.FirstOrDefault((Entry x) => x.Kind == Kind.BrokenLink && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            moved = link is null ? null : MovedTo(link);
        }
        if (link is null || moved is null)
        {
            return "That link isn't left behind any more.";
        }
        // Checked after the lookup, so a link that no longer needs relinking is reported as such
        // even while the sim runs.
        var running = _runningSim();
        if (running.Length > 0)
        {
            return $"{running} {IsAre(running)} running. Close {ItThem(running)} first.";
        }
        try
        {
            Junction.Remove(link.Path);
            Junction.Create(link.Path, moved.Folder);
        }
        catch (Exception e)
        {
            Say("error", $"the link {link.Path} could not be pointed at {moved.Folder}: {e.GetType().Name}: {e.Message}");
            // Scan also runs on failure, so the listing shows whichever of the remove and create
            // steps actually completed.
            Scan();
            return "The link couldn't be pointed at its new place: " + e.Message;
        }
        Say("info", $"pointed the link {link.Path} at {moved.Folder}, where the add-on moved to inside the library");
        Scan();
        return null;
    }

    public string? RemoveLink(string name)
    {
        Entry? link;
        bool offline;
        lock (_gate)
        {
            link = _community.FirstOrDefault((Entry x) => x.Kind == Kind.BrokenLink && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
        if (link is null)
        {
            return "That link is not broken any more.";
        }
        // Refuses while the library is offline, since the link's target may still exist on the
        // disconnected drive.
        lock (_gate)
        {
            offline = IsOfflineLibraryLink(link);
        }
        if (offline)
        {
            return "That link points into your Library folder, which can't be reached right now, so nothing has gone. Connect that drive instead.";
        }
        try
        {
            Junction.Remove(link.Path);
        }
        catch (Exception e)
        {
            return "The link could not be removed: " + e.Message;
        }
        Say("info", "removed the broken link " + link.Path);
        Scan();
        return null;
    }

    /// <summary>
    /// Only links that IsOursBroken accepts are collected, as a snapshot under _gate; each removal
    /// then succeeds or fails on its own. Example: 5 broken and 2 fail gives "3 of 5 removed."
    /// followed by those two names. Scan runs once after the loop.
    /// </summary>
    public string? RemoveBrokenLinks()
    {
        List<Entry> broken;
        lock (_gate)
        {
            broken = _community.Where(IsOursBroken).ToList();
        }
        if (broken.Count == 0)
        {
            return "There are no broken ZENSAVIO links to clear any more.";
        }
        var failed = new List<string>();
        foreach (var e in broken)
        {
            try
            {
                Junction.Remove(e.Path);
                Say("info", "removed the broken link " + e.Path);
            }
            catch (Exception x)
            {
                failed.Add(e.Name);
                Say("warn", "the broken link " + e.Path + " could not be removed: " + x.Message);
            }
        }
        Scan();
        if (failed.Count != 0)
        {
            return $"{broken.Count - failed.Count} of {broken.Count} removed. {string.Join(", ", failed)} couldn't be: Settings, Log says why.";
        }
        return null;
    }

    public string? LoadPln(string file)
    {
        FlightPlanFile pln;
        try
        {
            // Any read or parse exception becomes the returned message, so a bad file never
            // reaches UsePlan.
            pln = Pln.Parse(File.ReadAllText(file), Path.GetFileName(file));
        }
        catch (Exception e)
        {
            return "That .pln could not be read: " + e.Message;
        }
        if (pln.Airports.Count == 0)
        {
            return "That .pln has no airports in it.";
        }
        UsePlan(new PlanChoice
        {
            Title = pln.Title,
            Source = Path.GetFileName(file),
            Airports = pln.Airports.Select((AirportRef a) => new PlanAirport { Icao = a.Icao, Lat = a.Lat, Lon = a.Lon }).ToList(),
            Route = pln.Route.ToList()
        });
        return null;
    }

    public string? UseRoute(IReadOnlyList<string> codes, IReadOnlyDictionary<string, double[]> resolved)
    {
        // Codes of the form WP followed by digits are treated as waypoints and kept out of the
        // airports, though they still feed the route. Duplicates are compared ignoring case, the
        // first occurrence wins, and codes are uppercased. A code without at least two resolved
        // values gets null coordinates. Example: eddf, WP1, LOWW, EDDF gives airports EDDF and
        // LOWW, and the title "EDDF to LOWW".
        var airports = codes.Where((string c) => !Regex.IsMatch(c, "^WP\\d+$"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select((string c) =>
            {
                var known = resolved.TryGetValue(c, out var at) && at.Length >= 2;
                return new PlanAirport
                {
                    Icao = c.ToUpperInvariant(),
                    Lat = known ? at![0] : null,
                    Lon = known ? at![1] : null
                };
            })
            .ToList();
        if (airports.Count == 0)
        {
            return "There is no group flight route yet. Open or join a flight with a route first.";
        }
        // The route keeps every resolved code in order, including waypoints and repeats, and
        // silently drops unresolved ones.
        var route = codes.Select((string c) => resolved.TryGetValue(c, out var at) && at.Length >= 2 ? new[] { at[0], at[1] } : null)
            .OfType<double[]>()
            .ToList();
        UsePlan(new PlanChoice
        {
            Title = airports[0].Icao + " to " + airports[airports.Count - 1].Icao,
            Source = "WingLink route",
            Airports = airports,
            Route = route
        });
        return null;
    }

    public string? UseDispatch(string title, IReadOnlyList<(string, double?, double?)> airports, IReadOnlyList<double[]> route)
    {
        // Entries with an empty code are dropped, duplicates are compared in uppercase with the
        // first kept, and route points are cut down to their first two values.
        var list = airports.Where(((string, double?, double?) a) => a.Item1.Length > 0)
            .DistinctBy(((string, double?, double?) a) => a.Item1.ToUpperInvariant())
            .Select(((string, double?, double?) a) => new PlanAirport { Icao = a.Item1.ToUpperInvariant(), Lat = a.Item2, Lon = a.Item3 })
            .ToList();
        if (list.Count == 0)
        {
            return "That plan has no airports in it.";
        }
        UsePlan(new PlanChoice
        {
            Title = title,
            Source = "Dispatch",
            Airports = list,
            Route = route.Where((double[] p) => p.Length >= 2).Select((double[] p) => new[] { p[0], p[1] }).ToList()
        });
        return null;
    }

    /// <summary>
    /// What each flight plan option would switch for this plan, with nothing applied: a row per option, the
    /// library's add-ons at the plan's airports or switched by an option as pins, and the route.
    /// </summary>
    public PlanPreview Preview(string title, IReadOnlyList<(string, double?, double?)> airports, IReadOnlyList<double[]> route)
    {
        // Normalized exactly as in UseDispatch, so the preview matches what applying the same plan
        // would do.
        var plan = new PlanChoice
        {
            Title = title,
            Source = "Dispatch",
            Airports = airports.Where(a => a.Item1.Length > 0).DistinctBy(a => a.Item1.ToUpperInvariant())
                .Select(a => new PlanAirport { Icao = a.Item1.ToUpperInvariant(), Lat = a.Item2, Lon = a.Item3 }).ToList(),
            Route = route.Where(p => p.Length >= 2).Select(p => new[] { p[0], p[1] }).ToList()
        };
        lock (_gate)
        {
            // As PlanToPending would see it: the changes made by hand stay, and nothing is declined yet.
            var handMade = _pending.Keys.Where(n => !_fromPlan.Contains(n)).ToList();
            // Starts with the library packages that have an airport in the plan; each mode's
            // changed packages are added in the loop, so pins cover both kinds.
            var codes = new HashSet<string>(plan.Airports.Select(a => a.Icao), StringComparer.OrdinalIgnoreCase);
            var shown = _library.Values.Where(p => p.Airports.Any(a => codes.Contains(a.Icao))).Select(p => p.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var rows = new List<PreviewRow>();
            foreach (var mode in PlanModes)
            {
                // The declined set is passed empty because UsePlan clears _declined when a plan is
                // applied.
                var changes = PlanChanges(plan, mode, _s.PlanCorridorNm, handMade, []);
                shown.UnionWith(changes.Keys);
                List<string> Titles(bool on) => changes.Where(c => c.Value == on).Select(c => TitleOf(c.Key))
                    .Order(StringComparer.CurrentCultureIgnoreCase).ToList();
                // Only the route row carries the corridor width; the other rows report 0.
                rows.Add(new PreviewRow(mode, mode == "route" ? _s.PlanCorridorNm : 0, changes.Count(c => c.Value),
                    changes.Count(c => !c.Value), Titles(true), Titles(false), changes.Keys.Order(StringComparer.OrdinalIgnoreCase).ToList()));
            }
            // Every key in shown comes from _library, so the indexer finds it. An airport without
            // a known position gets no pin, and each pin carries the package's current on state.
            var pins = shown.Select(n => _library[n])
                .SelectMany(p => p.Airports.Select(a => (p.Name, a.Icao, At: Position(a))))
                .Where(x => x.At.Lat.HasValue && x.At.Lon.HasValue)
                .Select(x => new PreviewPin(x.Name, x.Icao, x.At.Lat!.Value, x.At.Lon!.Value, IsOn(x.Name))).ToList();
            return new PlanPreview(title, rows, pins, RouteOf(plan));
        }
    }

    /// <summary>
    /// Known coordinates overwrite _s.Airports by code. _declined is cleared so a new plan offers
    /// again what was turned down before. Logging and Raise run after the lock is released.
    /// </summary>
    private void UsePlan(PlanChoice plan)
    {
        lock (_gate)
        {
            _s.Plan = plan;
            foreach (var a in plan.Airports.Where((PlanAirport a) => a.Lat.HasValue && a.Lon.HasValue))
            {
                _s.Airports[a.Icao] = [a.Lat!.Value, a.Lon!.Value];
            }
            _declined.Clear();
            PlanToPending();
            Save();
        }
        Say("info", $"flight plan {plan.Title} ({string.Join(" ", plan.Airports.Select((PlanAirport a) => a.Icao))}) from {plan.Source}");
        Raise();
    }

    public void ClearPlan()
    {
        lock (_gate)
        {
            _s.Plan = null;
            _declined.Clear();
            PlanToPending();
            Save();
        }
        Raise();
    }

    private string PlanMode
    {
        get
        {
            // When the stored mode is not one of PlanModes, PlanOffOthers decides between
            // "airports" and "add".
            if (!PlanModes.Contains(_s.PlanMode))
            {
                return _s.PlanOffOthers ? "airports" : "add";
            }
            return _s.PlanMode;
        }
    }

    /// <summary>
    /// A corridor of 0 or less keeps the current width; any other value is clamped, so 500 becomes
    /// 200. PlanOffOthers is kept in step with the mode for the fallback in PlanMode.
    /// </summary>
    public string? SetPlanMode(string mode, int corridorNm)
    {
        if (!PlanModes.Contains(mode))
        {
            return "That is not a flight plan option.";
        }
        lock (_gate)
        {
            _s.PlanMode = mode;
            _s.PlanOffOthers = mode == "airports";
            if (corridorNm > 0)
            {
                _s.PlanCorridorNm = Math.Clamp(corridorNm, 1, 200);
            }
            _declined.Clear();
            PlanToPending();
            Save();
        }
        Raise();
        return null;
    }

    /// <summary>
    /// A route with two or more points is used as it is. Otherwise the route is the plan's airports
    /// in order, skipping those without a position, so a one-point route falls back to the
    /// airports.
    /// </summary>
    private List<double[]> RouteOf(PlanChoice plan)
    {
        if (plan.Route.Count > 1)
        {
            return plan.Route;
        }
        return plan.Airports.Select(PlanPosition)
            .Where(((double?, double?) at) => at.Item1.HasValue && at.Item2.HasValue)
            .Select(((double?, double?) at) => new[] { at.Item1!.Value, at.Item2!.Value })
            .ToList();
    }

    /// <summary>
    /// A package with any airport among the plan's codes is wanted in every mode. Only route mode
    /// also checks distance, and there an airport without a position can never count.
    /// </summary>
    private bool WantedByPlan(Package p, HashSet<string> codes, List<double[]> route, string mode, int corridorNm)
    {
        if (p.Airports.Any((AirportRef a) => codes.Contains(a.Icao)))
        {
            return true;
        }
        if (mode != "route")
        {
            return false;
        }
        return p.Airports.Any((AirportRef a) =>
        {
            var (lat, lon) = Position(a);
            return lat is { } la && lon is { } lo && Places.DistanceToRouteNm(la, lo, route) <= corridorNm;
        });
    }

    /// <summary>
    /// "none" returns an empty map. Packages are skipped when they were switched by hand, declined,
    /// or have their own folder in Community. Example in "airports" mode with plan EDDF: off
    /// package at EDDF maps to true, and an on package at LOWW only maps to false.
    /// </summary>
    private Dictionary<string, bool> PlanChanges(PlanChoice plan, string mode, int corridorNm, ICollection<string> handMade, ICollection<string> declined)
    {
        var changes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (mode == "none")
        {
            return changes;
        }
        var codes = new HashSet<string>(plan.Airports.Select((PlanAirport a) => a.Icao), StringComparer.OrdinalIgnoreCase);
        var route = RouteOf(plan);
        foreach (var p in _library.Values)
        {
            if (handMade.Contains(p.Name) || declined.Contains(p.Name)
                || _community.Any((Entry x) => SamePath(x.Path, p.Folder)))
            {
                continue;
            }
            var wanted = WantedByPlan(p, codes, route, mode, corridorNm);
            var on = _linked.ContainsKey(p.Name);
            var placed = mode != "route" || p.Airports.Any(HasPosition);
            if (wanted && !on)
            {
                changes[p.Name] = true;
            }
            else if (!wanted && on && mode != "add" && p.Airports.Count > 0 && !p.Guessed && placed)
            {
                changes[p.Name] = false;
            }
        }
        PlanRules(changes, handMade);
        return changes;
    }

    /// <summary>
    /// The plan's earlier entries are removed first, so the remaining _pending keys are exactly the
    /// hand-made ones. Without that, the plan's own old choices would count as hand-made and block
    /// recomputation. Callers hold _gate.
    /// </summary>
    private void PlanToPending()
    {
        foreach (var name in _fromPlan)
        {
            _pending.Remove(name);
        }
        _fromPlan.Clear();
        var plan = _s.Plan;
        if (plan is null)
        {
            return;
        }
        foreach (var (name, on) in PlanChanges(plan, PlanMode, _s.PlanCorridorNm, _pending.Keys.ToList(), _declined))
        {
            _pending[name] = on;
            _fromPlan.Add(name);
        }
    }

    public string? SaveSet(string name)
    {
        name = name.Trim();
        if (name.Length == 0)
        {
            return "Give the set a name.";
        }
        lock (_gate)
        {
            // Snapshots the library packages that are on now, sorted ignoring case. A set of the
            // same name is replaced and the new one goes to the end.
            var on = _library.Keys.Where(IsOn).OrderBy((string n) => n, StringComparer.OrdinalIgnoreCase).ToList();
            _s.Sets.RemoveAll((PackageSet s) => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            _s.Sets.Add(new PackageSet { Name = name, Packages = on });
            Save();
        }
        Raise();
        return null;
    }

    public string? SaveSetList(string name, IEnumerable<string> packages, string was)
    {
        name = name.Trim();
        if (name.Length == 0)
        {
            return "Give the set a name.";
        }
        // The name is truncated and trimmed before the duplicate check, so the check uses the name
        // that is stored.
        if (name.Length > 40)
        {
            name = name.Substring(0, 40).Trim();
        }
        lock (_gate)
        {
            var old = was.Trim().Length > 0
                ? _s.Sets.FirstOrDefault((PackageSet s) => s.Name.Equals(was.Trim(), StringComparison.OrdinalIgnoreCase))
                : null;
            if (was.Trim().Length > 0 && old is null)
            {
                return "That set is not there any more.";
            }
            // old is excluded from the check, so a rename that only changes case is allowed.
            if (_s.Sets.Any((PackageSet s) => !ReferenceEquals(s, old) && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return "You have a set called " + name + " already.";
            }
            // Names the library does not hold right now stay in the set.
            var absent = old?.Packages.Where((string n) => !_library.ContainsKey(n)) ?? Enumerable.Empty<string>();
            var list = packages.Where(_library.ContainsKey)
                .Concat(absent)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy((string n) => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (old is null)
            {
                _s.Sets.Add(new PackageSet { Name = name, Packages = list });
            }
            else
            {
                // Called while old.Name still holds the previous name.
                RenameSwitch(old.Name, name);
                old.Name = name;
                old.Packages = list;
            }
            Save();
        }
        Raise();
        return null;
    }

    public string? RenameSet(string name, string to)
    {
        List<string> packages;
        lock (_gate)
        {
            // The packages are copied and the lock released, so SaveSetList checks again that the
            // set still exists.
            var set = _s.Sets.FirstOrDefault((PackageSet s) => s.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (set is null)
            {
                return "That set is not there any more.";
            }
            packages = set.Packages.ToList();
        }
        return SaveSetList(to, packages, name);
    }

    public string? TakeOutOfSet(string name, string package)
    {
        lock (_gate)
        {
            var set = _s.Sets.FirstOrDefault((PackageSet s) => s.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (set is null)
            {
                return "That set is not there any more.";
            }
            // Removing nothing returns null without saving or raising.
            if (set.Packages.RemoveAll((string n) => n.Equals(package, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                return null;
            }
            Save();
        }
        Raise();
        return null;
    }

    public string? UpdateSetFromOn(string name)
    {
        lock (_gate)
        {
            var set = _s.Sets.FirstOrDefault((PackageSet s) => s.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (set is null)
            {
                return "That set is not there any more.";
            }
            // Unlike SaveSetList, this drops names the library does not currently hold.
            set.Packages = _library.Keys.Where(IsOn).OrderBy((string n) => n, StringComparer.OrdinalIgnoreCase).ToList();
            Save();
        }
        Raise();
        return null;
    }

    /// <summary>hangar.json and the move journal: the public names are the keys.</summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>What a flight plan does to the library: nothing, add what its airports need, also switch off
    /// the airports it does not visit, or add what lies within the corridor of its route.</summary>
    private static readonly string[] PlanModes = ["none", "add", "airports", "route"];

    /// <summary>
    /// Wraps the plan airport in an AirportRef so the same Position lookup applies to plan and
    /// package airports.
    /// </summary>
    private (double? Lat, double? Lon) PlanPosition(PlanAirport a) => Position(new AirportRef(a.Icao, a.Lat, a.Lon));

    /// <summary>
    /// True only when both latitude and longitude are known.
    /// </summary>
    private bool HasPosition(AirportRef a) => Position(a) is ({ }, { });
}
