namespace ZensaVio.Hangar;

/// <summary>
/// The whole headless hangar: one object that holds everything the screen shows. The window is a
/// client of this — never the other way round, and never the place anything is decided.
/// </summary>
public sealed partial class HangarService
{
    /// <summary>Switches to one set: every package it and its needs take goes on, everything else goes off
    /// (bar what may not be switched off), and that set becomes the only one switched on.</summary>
    public string? UseSet(string name)
    {
        lock (_gate)
        {
            var set = _s.Sets.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (set is null)
                return "That set is not there any more.";
            // The set's packages plus everything they need. The set itself may name packages that
            // are not here, and those are simply never matched below.
            var want = WithNeeds(set.Packages);
            _fromPlan.Clear();
            foreach (var p in _library.Keys)
            {
                var on = want.Contains(p);
                // A package that may not be switched off keeps whatever state and pending entry it
                // had, even when the set does not want it.
                if (!on && BlocksOn(p))
                    continue;
                // Pending holds only real changes. A package that should be on and is already
                // linked has its entry dropped, while one that should be on and is not linked gets
                // true.
                if (on == _linked.ContainsKey(p)) _pending.Remove(p);
                else _pending[p] = on;
                _declined.Add(p);
            }
            // ToList is needed because RememberSwitch edits the same list SwitchedOn returns, and
            // editing a list while enumerating it would throw.
            foreach (var old in SwitchedOn().ToList())
                RememberSwitch(old, false);
            RememberSwitch(set.Name, true);
            Save();
        }
        // Raise runs after the lock is released, as in every public method here.
        Raise();
        return null;
    }

    /// <summary>Switches one set on or off next to whichever other sets are on. Switching off only stops the
    /// packages none of the other sets still want; any other set left with none of its packages on is
    /// switched off too.</summary>
    public string? SwitchSet(string name, bool on)
    {
        lock (_gate)
        {
            var set = _s.Sets.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (set is null)
                return "That set is not there any more.";
            // Packages wanted by the other sets that are on now. A set that is remembered as on
            // but has none of its packages on does not count.
            var others = _s.Sets
                .Where(s => s != set && SetIsOn(s))
                .SelectMany(s => s.Packages).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _fromPlan.Clear();
            if (on)
            {
                var want = new HashSet<string>(others, StringComparer.OrdinalIgnoreCase);
                want.UnionWith(set.Packages);
                want = WithNeeds(want);
                foreach (var p in _library.Keys)
                {
                    var o = want.Contains(p);
                    if (!o && BlocksOn(p)) continue;
                    if (o == _linked.ContainsKey(p)) _pending.Remove(p);
                    else _pending[p] = o;
                    _declined.Add(p);
                }
            }
            else
            {
                var ours = set.Packages.Where(_library.ContainsKey).ToList();
                var keep = others;
                // When every package of this set that is here is also wanted by another set that
                // is on, keep is emptied. Otherwise switching this set off would turn nothing off.
                // The other sets left with none of their packages on are switched off in the loop
                // below.
                if (ours.All(keep.Contains))
                    keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The needs of the packages still kept stay on too. With keep emptied this is
                // empty and nothing is held back.
                keep = WithNeeds(keep);
                foreach (var p in ours.Where(p => !keep.Contains(p)))
                {
                    // An unlinked package can only have a pending request to go on, so dropping
                    // that request is enough to keep it off.
                    if (!_linked.ContainsKey(p))                       // not linked ⇒ pull the pending entry
                        _pending.Remove(p);
                    else
                        _pending[p] = false;
                    _declined.Add(p);
                }
            }
            // This set is recorded first, so the check below never switches it off again.
            RememberSwitch(set.Name, on);
            // ToList is needed because RememberSwitch changes the list SwitchedOn returns, and the
            // predicate reads it for every set.
            foreach (var other in _s.Sets.Where(s => s != set && SwitchedOn().Contains(s.Name, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                var held = other.Packages.Any(n =>
                    _library.ContainsKey(n) && IsOn(n));
                if (!held) RememberSwitch(other.Name, false);
            }
            Save();
        }
        Raise();
        return null;
    }

    /// <summary>Whether this set is switched on: it is remembered as on, and at least one of its packages
    /// that is here is on.</summary>
    private bool SetIsOn(PackageSet set)
        => SwitchedOn().Contains(set.Name, StringComparer.OrdinalIgnoreCase)
            && set.Packages.Any(n => _library.ContainsKey(n) && IsOn(n));

    /// <summary>"off", "on", or "pending" while any of its packages here still waits to go on.</summary>
    private string SetState(PackageSet set)
    {
        if (!SetIsOn(set)) return "off";
        if (set.Packages.Any(n => _library.TryGetValue(n, out _) && _pending.TryGetValue(n, out var on) && on))
            return "pending";
        return "on";
    }

    /// <summary>The names of the sets switched on for the selected simulator; empty if none are.</summary>
    private IReadOnlyList<string> SwitchedOn()
        => _s.SetsOn is not null && _s.SetsOn.TryGetValue(_s.Sim ?? "", out var names) && names is not null
            ? names
            : [];

    /// <summary>Changes one name's place in <see cref="SwitchedOn"/> without saving it.</summary>
    private void RememberSwitch(string name, bool on)
    {
        _s.SetsOn ??= new(StringComparer.OrdinalIgnoreCase);
        // Each simulator has its own list. With no simulator selected, the list is kept under the
        // empty key.
        if (!_s.SetsOn.TryGetValue(_s.Sim ?? "", out var names) || names is null)
            _s.SetsOn[_s.Sim ?? ""] = names = [];
        names.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (on)
            names.Add(name);
    }

    /// <summary>Renames a set in every simulator's list of sets switched on, or takes it out of them when
    /// <paramref name="to"/> is null. Does not save.</summary>
    private void RenameSwitch(string from, string? to)
    {
        // The rename applies to every simulator's list, not only the selected one, because a set
        // belongs to none of them in particular.
        foreach (var names in (_s.SetsOn ?? new Dictionary<string, List<string>>()).Values)
        {
            if (names is null) continue;
            int at = names.FindIndex(n => n.Equals(from, StringComparison.OrdinalIgnoreCase));
            if (at < 0) continue;
            if (to is null) names.RemoveAt(at);
            else names[at] = to;
        }
    }

    /// <summary>One set as the window shows it: its packages by kind and title, whether what is on now is
    /// exactly the set, and how many packages switching it on would turn on and off.</summary>
    private SetRow SetView(PackageSet set)
    {
        // Matches are case-insensitive, like every set and package name here.
        var mine = new HashSet<string>(set.Packages, StringComparer.OrdinalIgnoreCase);
        var want = _s.Sets
            .Where(s => s != set && SetIsOn(s))
            .SelectMany(s => s.Packages).ToHashSet(StringComparer.OrdinalIgnoreCase);
        want.UnionWith(set.Packages);
        want = WithNeeds(want);
        var items = set.Packages
            .Select(n => _library.TryGetValue(n, out var package)
                ? new SetItem(n, package.Title, package.Kind, IsOn(n), true)
                : new SetItem(n, n, "", false, false))
            .OrderBy(i => i.Kind switch
            {
                "airport" => 0,
                "scenery" => 1,
                "aircraft" => 2,
                "livery" => 3,
                _ => 4,
            })
            .ThenBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        int toOn = 0, toOff = 0;
        var offTitles = new List<string>();
        bool exact = true;
        foreach (var p in _library.Keys)
        {
            bool on = IsOn(p);
            // A package outside the set that is on spoils the exact match. A package in the set
            // that is off spoils it too, unless it is one that may not be switched off.
            if (mine.Contains(p) != on && (!mine.Contains(p) || !BlocksOn(p)))
                exact = false;
            bool wanted = want.Contains(p);
            // A package that may not be switched off and is not wanted is left out of both counts.
            if (!wanted && BlocksOn(p)) continue;
            if (wanted && !on) toOn++;
            if (!wanted && on)
            {
                toOff++;
                offTitles.Add(_library[p].Title);
            }
        }
        return new SetRow(set.Name, set.Packages.Count, items, exact, toOn, toOff,
            offTitles.OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase).ToList(),
            SetIsOn(set), SetState(set), set.Note ?? "");
    }

    public void DeleteSet(string name)
    {
        lock (_gate)
        {
            _s.Sets.RemoveAll(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            RenameSwitch(name, null);
            Save();
        }
        Raise();
    }

    /// <summary>Keeps a note for an add-on, cut at <see cref="NoteLimit"/>; a blank note removes it.</summary>
    public string? SetNote(string name, string text)
    {
        name = name.Trim();
        if (name.Length == 0)
            return "That add-on has no name.";
        // Line ends are made single before the cut, so a CRLF counts as one character toward
        // NoteLimit.
        text = text.Replace("\r\n", "\n");
        if (text.Length > NoteLimit)
            text = text[..NoteLimit];
        lock (_gate)
        {
            // Whitespace alone counts as blank, and a blank note removes the stored one.
            if (text.Trim().Length == 0)
            {
                if (!_s.Notes.Remove(name)) return null;              // no note, nothing to clear
            }
            else
            {
                // Nothing is saved and nothing is raised when the text has not changed.
                if (_s.Notes.TryGetValue(name, out var old) && old == text) return null;
                _s.Notes[name] = text;
            }
            Save();
        }
        Raise();
        return null;
    }

    /// <summary>Shows or hides these names on the map; at most 5,000 at once, and names longer than 400
    /// characters are passed over.</summary>
    public void SetOnMap(IEnumerable<string> names, bool show)
    {
        bool changed = false;
        lock (_gate)
        {
            foreach (var raw in names.Take(5000))
            {
                string name = (raw ?? "").Trim();
                if (name.Length == 0 || name.Length > 400) continue;
                bool hidden = _s.HiddenOnMap.Contains(name, StringComparer.OrdinalIgnoreCase);
                // Hidden and show being unequal means the name is already as asked. For example,
                // show true with the name not hidden is skipped.
                if (hidden != show) continue;                         // already as asked
                if (show)
                    _s.HiddenOnMap.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
                else
                    _s.HiddenOnMap.Add(name);
                changed = true;
            }
            if (changed) Save();
        }
        if (changed) Raise();
    }

    /// <summary>Takes a places list the server sent: keeps it in places.json and uses it. A reply that is not
    /// a places list leaves the one on this PC as it is.</summary>
    public string? UsePlaces(byte[] raw)
    {
        PlacesData? data = Places.Parse(raw);
        if (data is null)
            return "places: the ZENSAVIO server sent something that is not a places list; kept the one on this PC";
        string note = "";
        try
        {
            Directory.CreateDirectory(_dir);
            // The bytes are written to a temp file and moved over the old one, so places.json is
            // either the whole new list or left untouched.
            string temp = PlacesPath + ".tmp";        // whole, or not changed at all
            File.WriteAllBytes(temp, raw);
            File.Move(temp, PlacesPath, overwrite: true);
        }
        catch (Exception e) { note = " (could not keep it in places.json: " + e.Message + ")"; }
        // The new list is used even when it could not be kept on disk; only the note reports that
        // failure.
        UsePlacesData(data);
        return "places: version " + data.Version + ", " + data.Airports.Count.ToString("N0")
             + " airports and " + data.Pois.Count.ToString("N0") + " points of interest in "
             + data.Updates.Count + " world updates" + note;
    }

    /// <summary>Airports with scenery on sale for <paramref name="simId"/> in the list on this PC, worked out
    /// once per list version, number of airports known and simulator, and kept.</summary>
    private List<ForSaleAirport> ForSale(string simId)
    {
        var places = _places;
        if (places is null || places.Scenery.Count == 0) return [];                   // no list yet
        int knows = Index.Count;
        // The cache is keyed on three things because airports newly placed by Index change
        // Index.Count and can add entries to the result.
        if (_forSale.Version == places.Version && _forSale.Airports == knows && _forSale.Sim == simId) return _forSale.Result;
        // The year is the part after "msfs", so "msfs2020" gives "2020". Any other id gives an
        // empty year.
        string year = simId.StartsWith("msfs", StringComparison.Ordinal) ? simId[4..] : "";
        var result = new List<ForSaleAirport>();
        foreach (var grouped in places.Scenery.Where(l => SimAllowed(l, year))
                               .GroupBy(l => l.Icao, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Scenery for an airport that Index cannot place is left out until Index knows it.
            if (!Index.TryPlace(grouped.Key, out double lat, out double lon)) continue;
            result.Add(new ForSaleAirport(grouped.Key, Index.Name(grouped.Key), lat, lon,
                grouped.OrderBy(l => l.Title, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.Store, StringComparer.CurrentCultureIgnoreCase)
                    .Select(l => new ForSaleListing(l.Store, l.Title, l.Publisher, l.Url, l.Price, l.Currency, l.Sims)).ToList()));
        }
        _forSale = (places.Version, knows, simId, result);
        return result;
    }

    /// <summary>Airports with a hand-made layout, keyed by ICAO: only entries for this PC's simulator when one
    /// is selected, and none reported three times or more. Worked out again only when the list or the
    /// selected simulator changes.</summary>
    public IReadOnlyDictionary<string, HandcraftedAirport> Handcrafted()
    {
        lock (_gate)
        {
            string sim = CurrentSim()?.Id ?? "";
            // The cache is compared by reference, because UsePlacesData always stores a new object
            // for each list.
            if (ReferenceEquals(_handcrafted.Places, _places) && _handcrafted.Sim == sim)
                return _handcrafted.Result;
            string year = sim.StartsWith("msfs", StringComparison.Ordinal) ? sim[4..] : "";
            var dict = new Dictionary<string, HandcraftedAirport>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in _places?.Handcrafted ?? [])
            {
                // An empty year takes every entry. Otherwise the year must appear in the
                // space-separated Sims.
                if (year.Length == 0 || h.Sims.Split(' ').Contains(year))
                    if (h.Reports < 3) dict.TryAdd(h.Icao, h);   // first wins
            }
            _handcrafted = (_places, sim, dict);
            return dict;
        }
    }

    /// <summary>The id this machine sends when reporting a build it was flown over: random, made once and
    /// kept.</summary>
    public string ReportId()
    {
        lock (_gate)
        {
            EnsureLoaded();
            // A value that is not 32 characters long, the length of a GUID written with "N", is
            // replaced by a new id and saved.
            if (_s.ReportId.Length != 32) { _s.ReportId = Guid.NewGuid().ToString("N"); Save(); }
            return _s.ReportId;
        }
    }

    /// <summary>Remembered locally after a successful report, so each build is sent at most once.</summary>
    public void MarkReported(string icao)
    {
        lock (_gate)
        {
            if (_s.ReportedHandcrafted.Contains(icao, StringComparer.OrdinalIgnoreCase)) return;
            // The ICAO is stored in upper case. The check above ignores case, so "eglc" after
            // "EGLC" adds nothing.
            _s.ReportedHandcrafted.Add(icao.ToUpperInvariant());
            Save();
        }
        Raise();
    }

    /// <summary>Hands <paramref name="data"/>'s airports to <see cref="Index.LoadServer"/> and keeps the rest
    /// of the list, without the airports.</summary>
    private void UsePlacesData(PlacesData data)
    {
        // This call runs outside the lock. Afterwards the airports are held only by Index, and the
        // kept list has an empty Airports.
        Index.LoadServer(data.Version, data.Airports);
        lock (_gate)
            _places = data with { Airports = [] };
        Raise();
    }

    /// <summary>Every point of interest there is — the server's list first, then each list this PC made
    /// itself — in the order they are read in.</summary>
    private IEnumerable<PlacePoi> AllPois()
        => (_places?.Pois ?? []).Concat(_s.MyLists.SelectMany(l => l.Pois));

    /// <summary>Marks or unmarks a point of interest by hand.</summary>
    public string? SetVisited(string id, bool visited)
    {
        lock (_gate)
        {
            if (!AllPois().Any(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                return "That point of interest is not in the list any more.";
            if (visited)
            {
                if (_s.Visited.ContainsKey(id)) return null;          // already marked, not a change
                _s.Visited[id] = new VisitRecord { At = DateTime.UtcNow, By = "hand" };
            }
            else if (!_s.Visited.Remove(id)) return null;             // not marked, nothing to unmark
            Save();
        }
        Raise();
        return null;
    }

    /// <summary>Marks every point of interest this position is within the radius of visited, as long as the
    /// height above ground is known and no more than 5000; raises <c>Visited</c> for each.</summary>
    public void NotePosition(double lat, double lon, double agl)
    {
        // NaN compares false with 5000, so it is tested on its own. Without that test an unknown
        // height would count as low enough.
        if (double.IsNaN(agl) || agl > 5000) return;                  // unknown, or clearly not low enough to be near
        List<PlacePoi> added;
        lock (_gate)
        {
            // Points that are already marked are skipped, so each point is raised at most once
            // until it is unmarked.
            added = AllPois().Where(p => !_s.Visited.ContainsKey(p.Id)
                && Places.DistanceNm(lat, lon, p.Lat, p.Lon) <= p.RadiusNm).ToList();
            if (added.Count == 0) return;
            foreach (var p in added)
                _s.Visited[p.Id] = new VisitRecord { At = DateTime.UtcNow, By = "flight" };
            Save();
        }
        // The handlers run outside the lock. An exception from one is logged, and the remaining
        // points are still raised.
        foreach (var p in added)
        {
            Say("info", "visited " + p.Name);
            try { Visited?.Invoke(p); }
            catch (Exception e) { Say("warn", $"marking {p.Name} visited failed further on: {e.GetType().Name}: {e.Message}"); }
        }
        Raise();
    }

    /// <summary>"Import list…" — reads a CSV of points of interest from <paramref name="file"/>
    /// and puts it alongside the server's list under the file's own name.</summary>
    public string? ImportList(string file)
    {
        string text;
        try { text = File.ReadAllText(file); }
        catch (Exception e) { return "That file could not be read: " + e.Message; }
        string name = Path.GetFileNameWithoutExtension(file);
        // Importing a file with the same name, or with a name that gives the same slug, replaces
        // the earlier import.
        string id = "mine-" + Places.Slug(name);
        var (pois, error) = Places.ReadCsv(text, id);
        if (error is not null) return error;
        lock (_gate)
        {
            _s.MyLists.RemoveAll(l => l.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            _s.MyLists.Add(new MyList { Id = id, Name = name, Pois = pois });
            Save();
        }
        Say("info", $"imported {pois.Count} points of interest from {Path.GetFileName(file)}");
        Raise();
        return null;
    }

    public void RemoveList(string id)
    {
        lock (_gate)
        {
            if (_s.MyLists.RemoveAll(l => l.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) > 0)
                Save();
        }
        Raise();
    }

    /// <summary>Airports that packages or the plan name without a place, and that neither the saved list nor
    /// <see cref="Index"/> knows. Each is handed out only the first time it is asked about in this run.</summary>
    public IReadOnlyList<string> TakeUnknownIcaos()
    {
        lock (_gate)
        {
            var fromPackages = _library.Values
                .Concat(_community.Select(e => e.Package).OfType<Package>())
                .SelectMany(p => p.Airports)
                .Where(a => !a.Lat.HasValue)
                .Select(a => a.Icao);
            var planned = _s.Plan?.Airports.Where(a => !a.Lat.HasValue).Select(a => a.Icao)
                ?? Enumerable.Empty<string>();
            return fromPackages.Concat(planned)
                .Where(i => !_s.Airports.ContainsKey(i) && !Index.Contains(i))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                .Where(i => _asked.Add(i))
                .ToList();
        }
    }

    /// <summary>Places found for the airports <see cref="TakeUnknownIcaos"/> handed out, written down for
    /// next time.</summary>
    public void AddCoordinates(IEnumerable<(string Icao, double Lat, double Lon)> found)
    {
        bool changed = false;
        lock (_gate)
        {
            foreach (var (icao, lat, lon) in found)
            {
                // Coordinates are taken only for airports that were handed out and are not yet
                // saved. A second reply for the same airport is ignored.
                if (!_asked.Contains(icao) || _s.Airports.ContainsKey(icao)) continue;   // we never asked, or already here
                // The coordinates are rounded to five decimal places, so 51.4700221 becomes
                // 51.47002.
                _s.Airports[icao] = [Math.Round(lat, 5), Math.Round(lon, 5)];            // five places
                changed = true;
            }
            if (changed) Save();
        }
        if (changed) Raise();
    }

    /// <summary>Whether a store listing is for this sim's year ("2020", "2024"); any is, with no sim.</summary>
    private static bool SimAllowed(StoreListing l, string year) => year.Length == 0 || l.Sims.Split(' ').Contains(year);
}
