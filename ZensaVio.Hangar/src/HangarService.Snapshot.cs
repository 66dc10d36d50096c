using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.Hangar;

public sealed partial class HangarService
{
    public HangarState Snapshot()
    {
        lock (_gate)
        {
            var sim = CurrentSim();
            var rows = new List<PackageRow>();
            var pins = new List<AirportPin>();
            // Which package owns each livery, across the library and Community
            var owners = LiveryMatch.Owners(_library.Values.Concat(_community
                .Where(e => e.Kind is Kind.OtherLink or Kind.Folder)
                .Select(e => e.Package).OfType<Package>()));

            // The library
            foreach (var p in _library.Values.OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                var community = _community.Any(e =>
                    e.Kind is Kind.OtherLink or Kind.Folder &&
                    e.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                var link = _linked.ContainsKey(p.Name);
                // The other sim's copy of it
                var onOther = _otherSim.Length > 0 ? _otherLinked.ContainsKey(p.Name) : (bool?)null;
                // The row counts as changed when the wanted state differs from whether a link
                // exists now. It shows as a duplicate when a same-named folder or link also sits
                // in Community.
                rows.Add(Row(p, IsOn(p.Name), IsOn(p.Name) != link,
                    community ? "duplicate" : "",
                    "library", p.Folder, _linked.GetValueOrDefault(p.Name) ?? "", onOther,
                    community ? NewerInCommunity(p.Name) : ""));
            }

            // Extra packages living in Community
            foreach (var e in _community.Where(e => e.Kind is Kind.OtherLink or Kind.Folder && e.Package != null)
                         .OrderBy(e => e.Package!.Title, StringComparer.CurrentCultureIgnoreCase))
                rows.Add(Row(e.Package!, true, false, e.Kind == Kind.Folder ? _library.ContainsKey(e.Name) ? "duplicate" : "community" : "linked", "community",
                    e.Kind == Kind.Folder ? e.Path : (e.Target ?? e.Package!.Folder),
                    e.Kind == Kind.Folder ? "" : e.Path,
                    null,
                    e.Kind == Kind.Folder && _library.ContainsKey(e.Name) ? NewerInCommunity(e.Name) : ""));

            // The active plan: its stops in order, and the line joining them
            PlanView? plan = null;
            if (_s.Plan is { } pl)
            {
                var stops = pl.Airports.Select(a =>
                {
                    var (lat, lon) = PlanPosition(a);
                    // The add-on at this stop, one that is on first: its state and its title.
                    var here = pins.Where(p => p.Icao.Equals(a.Icao, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(p => p.On).FirstOrDefault();
                    return new PlanStop(a.Icao, lat, lon, here is null ? "none" : here.On ? "on" : "off", here?.Title ?? "");
                }).ToList();
                var route = RouteOf(pl);
                // The library's add-ons with an airport within the corridor of the route.
                var codes = new HashSet<string>(pl.Airports.Select(a => a.Icao), StringComparer.OrdinalIgnoreCase);
                var along = _library.Values.Count(p => WantedByPlan(p, codes, route, "route", _s.PlanCorridorNm));
                plan = new PlanView(pl.Title, pl.Source, stops, route, along);
            }

            // Notable places, and whether they have been visited
            var poiPins = AllPois().Select(p =>
            {
                var v = _s.Visited.GetValueOrDefault(p.Id);
                return new PoiPin(p.Id, p.Update, p.Name, p.Lat, p.Lon, p.Kind, p.RadiusNm,
                    v is not null, v?.By ?? "", v is null ? "" : v.At.ToString("o"));
            }).ToList();

            // Updates with changes to list
            var updates = (_places?.Updates ?? [])
                .Concat(_s.MyLists.Select(l => new WorldUpdate(l.Id, l.Name, "", true)))
                .Select(UpdateRowOf).Where(u => u.Count > 0).ToList();

            return new HangarState(
                _s.SetUp,
                _scanning,
                new Progress(_done, _total),
                _busy,
                _sims.Select(s => new SimRow(s.Id, s.Name, Running(_running, s.Name),
                                             s.Packages, s.Community, _s.CommunityChosen.ContainsKey(s.Id) || _s.PackagesChosen.ContainsKey(s.Id))).ToList(),
                sim?.Id ?? "",
                _s.Library,
                Blocked(sim) ?? "",
                rows,
                pins,
                new Changes(_pending.Count(p => p.Value) + _soundPending.Count(p => p.Value),
                            _pending.Count(p => !p.Value) + _soundPending.Count(p => !p.Value), _fromPlan.Count),
                plan,
                PlanMode,
                _s.PlanCorridorNm,
                _s.Sets.Select(SetView).ToList(),
                Health(rows),
                Index.Count,
                new Dictionary<string, string>(_s.Notes, StringComparer.OrdinalIgnoreCase),
                updates,
                poiPins,
                _places?.Version ?? 0,
                ForSale(sim?.Id ?? ""),
                sim is null ? [] : CommunityFolders(sim).ToList(),
                HandcraftedPins(),
                _s.ReportedHandcrafted.ToList(),
                SoundRows(),
                _moving,
                _otherSim,
                _sims.Where(s => s.Id != sim?.Id)
                     .Sum(s => _s.PendingBySim.GetValueOrDefault(s.Id)?.Count ?? 0),
                _s.BothSims,
                _libMoving,
                RuleRows(),
                _s.KnownInLibrary.Count > 0 || _library.Count > 0,
                RemovedFolderFor(_s.Library));

            // One package as the list shows it, with its airports put on the map as pins.
            PackageRow Row(Package p, bool on, bool changed, string locked, string source, string folder, string link,
                bool? otherOn, string newer)
            {
                var fromPlan = _fromPlan.Contains(p.Name);
                var onMap = !_s.HiddenOnMap.Contains(p.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var a in p.Airports)
                {
                    var (lat, lon) = Position(a);
                    pins.Add(new AirportPin(a.Icao, lat, lon, p.Title, p.Creator, p.Size, p.Name, on, locked, fromPlan,
                        p.Guessed, p.Kind, onMap && !_s.HiddenOnMap.Contains(a.Icao, StringComparer.OrdinalIgnoreCase)));
                }
                var (thumb, mine, own) = ThumbOf(p);
                var (paints, paintsFor) = owners.TryGetValue(p.Name, out var o) ? o : ("", "");
                var (needs, neededBy, not, neededByOn, why) = RowRules(p.Name);
                return new PackageRow(p.Name, p.Title, p.Creator, p.Kind, p.Size, string.Join(" ", p.Airports.Select(a => a.Icao)),
                    on, changed, locked, fromPlan, source, thumb, paints, paintsFor, p.Liveries, p.LiveryCount, source,
                    IsIniBuilds(p), p.Figures, p.Version, folder, link, otherOn, newer, p.Group, mine, own,
                    needs, neededBy, not, neededByOn, why, onMap);
            }
        }
    }

    /// <summary>One world update, or one list of your own, with how many of its places there are and how many
    /// are visited.</summary>
    private UpdateRow UpdateRowOf(WorldUpdate u)
    {
        var pois = AllPois().Where(p => p.Update.Equals(u.Id, StringComparison.OrdinalIgnoreCase)).ToList();
        return new UpdateRow(u.Id, u.Name, u.Released, pois.Count, pois.Count(p => _s.Visited.ContainsKey(p.Id)), u.Mine);
    }

    // One pin per handcrafted airport, kept until the source or the index changes
    private List<HandcraftedPin> HandcraftedPins()
    {
        var src = Handcrafted();
        // The cached pins are reused only while the same source object is returned and the index
        // count is unchanged. A new source instance rebuilds the pins even when its contents are
        // the same.
        if (ReferenceEquals(_handPins.Src, src) && _handPins.Count == Index.Count) return _handPins.Pins;
        var pins = new List<HandcraftedPin>();
        foreach (var h in src.Values.OrderBy(h => h.Icao, StringComparer.Ordinal))
        {
            if (h.Lat is { } hlt && h.Lon is { } hln)
            {
                // The given spot, snapped onto this sim's copy of the
                // airport when that lies within 5 nm of it
                var placed = Index.TryPlace(h.Icao, out var ax, out var ay) && Places.DistanceNm(ax, ay, hlt, hln) <= 5;
                // With 5 nm as the limit, a given spot 3 nm from this sim's copy moves onto the
                // copy. One 8 nm away keeps the given coordinates.
                pins.Add(new HandcraftedPin(h.Icao, Index.Name(h.Icao), placed ? ax : hlt, placed ? ay : hln, h.Release, h.Confidence, h.Reports));
            }
            else if (Index.TryReal(h.Icao, out var rx, out var ry) || Index.TryPlace(h.Icao, out rx, out ry))
                pins.Add(new HandcraftedPin(h.Icao, Index.Name(h.Icao), rx, ry, h.Release, h.Confidence, h.Reports));
        }
        // The source, the index count and the list are stored together so the check above compares
        // against the state the pins were built from.
        _handPins = (src, Index.Count, pins);
        return pins;
    }

    /// <summary>Aircraft types across the library and the linked packages.</summary>
    public IReadOnlyList<AircraftType> Aircraft()
    {
        lock (_gate)
            return AircraftCfg.Resolve(_library.Values
                .Concat(_community.Select(e => e.Package).OfType<Package>())
                .SelectMany(p => p.Aircraft));
    }

    /// <summary>Every aircraft package you have and the type it flies as.</summary>
    public IReadOnlyList<OwnedAircraft> OwnedAircraft()
    {
        lock (_gate)
        {
            // A package present in both the library and Community is kept once, by name ignoring
            // case. The library copy comes first in the concatenation, so it wins.
            var all = _library.Values.Concat(_community.Select(e => e.Package).OfType<Package>())
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
            var owners = LiveryMatch.Owners(all);
            var rows = new List<OwnedAircraft>();
            foreach (var p in all.Where(p => p.Kind == "aircraft"))
            {
                // The types its aircraft name, most common first
                var types = p.Aircraft.Select(a => a.Type).Where(t => t.Length > 0)
                    .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
                // Packages naming more than three distinct types are skipped. With exactly three
                // they are still listed.
                if (types.Count > 3) continue;   // an airline or military fleet package
                // Its titles, and the titles of its liveries
                var titles = p.Aircraft.Select(a => a.Title.Trim())
                    .Concat(all.Where(q => owners.TryGetValue(q.Name, out var o)
                                        && o.Item2.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
                                .SelectMany(q => q.Aircraft.Select(a => a.Title.Trim())))
                    .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The most common type is reported, or an empty string when no aircraft names one.
                // An empty title falls back to the package name.
                rows.Add(new OwnedAircraft(p.Name, p.Title.Length > 0 ? p.Title : p.Name, types.FirstOrDefault() ?? "", titles));
            }
            return rows.OrderBy(a => a.Title, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>The package behind an aircraft type, and its thumbnail, for
    /// the aircraft viewer.</summary>
    public FleetPackage? ForType(string type, IReadOnlyCollection<string>? titles = null)
    {
        // Aircraft type codes are taken as 2 to 4 characters long. Anything shorter or longer
        // returns null before the lock is taken or any package is scanned.
        if (type.Length is < 2 or > 4) return null;
        lock (_gate)
        {
            // Packages that carry the type: the one whose titles match what
            // was flown first, then those with few types, then aircraft packages
            var pkgs = _library.Values.Concat(_community.Select(e => e.Package).OfType<Package>()).ToList();
            var names = AircraftCfg.Resolve(pkgs.SelectMany(j => j.Aircraft)).FirstOrDefault(t =>
                t.Type.Equals(type, StringComparison.OrdinalIgnoreCase))?.Packages ?? [];
            var flown = (titles ?? []).Where(t => t.Trim().Length > 0).Select(t => t.Trim()).ToList();
            // The sort keys are tried in order. A title match beats the few-types rule, and both
            // beat preferring aircraft packages. Ties keep the concatenation order, library first.
            var p = pkgs.Where(x => names.Contains(x.Name, StringComparer.OrdinalIgnoreCase))
                        .OrderBy(x => TitleMatch(x, flown))
                        .ThenBy(x => x.Aircraft.Select(a => a.Type).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 3 ? 1 : 0) // many types: an airline fleet package
                        .ThenBy(x => x.Kind != "aircraft" ? 1 : 0)
                        .FirstOrDefault();
            if (p is null) return null;
            var (thumb, own, src) = ThumbOf(p);
            // The figures for the first title flown that has them, else the
            // package's own
            var fig = p.Kind == "aircraft"
                ? flown.Select(t => p.FiguresByTitle is { } by
                              && by.TryGetValue(t, out var f) ? f : null)
                        .FirstOrDefault(f => f is not null) ?? p.Figures
                : null;
            return new FleetPackage(p.Name, p.Title, p.Creator, fig, thumb, own, src);
        }
    }

    public IReadOnlyList<SimInstall> Installs
    {
        get
        {
            // The lock guards only the read of the reference. Callers then use the list outside
            // the lock.
            lock (_gate)
                return _sims;
        }
    }

    // 0 when one of its titles is one flown, 1 when one contains the other, else 2
    private static int TitleMatch(Package p, IReadOnlyList<string> flown)
    {
        // With nothing flown every package scores 2, so the ordering falls through to the later
        // keys.
        if (flown.Count == 0) return 2;
        var names = p.Aircraft.Select(a => a.Title.Trim()).Where(n => n.Length > 0).ToList();
        if (names.Any(n => flown.Contains(n, StringComparer.OrdinalIgnoreCase))) return 0;
        // Containment is checked both ways, so a flown title that is a prefix or an extension of a
        // package title still scores 1.
        if (names.Any(n => flown.Any(f => f.Contains(n, StringComparison.OrdinalIgnoreCase)
                                       || n.Contains(f, StringComparison.OrdinalIgnoreCase)))) return 1;
        return 2;
    }

    // The thumbnail file for a package, or for a fleet entry's photo
    public string? ThumbnailFile(string name)
    {
        lock (_gate)
        {
            // Fleet entries are looked up only by their picture, with no package fallback.
            if (name.StartsWith(FleetPrefix, StringComparison.Ordinal))
                return MyPicture(name)?.Item1;
            var p = KnownPackage(name);
            if (p is null) return null;
            // A user's own picture takes precedence over the package's thumbnail.
            return MyPicture(p.Name)?.Item1 ?? p.Thumbnail;
        }
    }

    private string RelToLibrary(string folder)
    {
        try
        {
            // The check on the library length keeps an unset library from treating every folder as
            // inside it.
            return _s.Library.Length > 0 && Inside(folder, _s.Library)
                ? Path.Combine("Library", Path.GetRelativePath(_s.Library, folder))
                : folder;
        }
        catch (ArgumentException)
        {
            return folder;
        }
    }
}
