using System.Globalization;
using System.Text.Json;
using ZensaVio.Shared;

namespace ZensaVio.Hangar;

/// <summary>
/// Every airport ZENSAVIO knows, by code, from three lists: the starter list shipped as
/// resources/airports.txt (the real world's airports, with names, towns and sizes), the sim's own
/// list (learnt from the sim, or read from its files, and kept in airports.json), and the airports
/// the server's places list adds. Where they disagree the sim's place wins, then the server's.
/// </summary>
public sealed class AirportIndex : ITerrainIndex
{
    private sealed record Known(double Lat, double Lon, string Name, string Town, string Size, string Iata);

    private static readonly Known Blank = new(0, 0, "", "", "", "");

    private readonly object _gate = new();
    private Dictionary<string, Known> _starter = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, (double Lat, double Lon)> _sim = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, (double Lat, double Lon, string Product)> _server = new(StringComparer.OrdinalIgnoreCase);
    private string _simFrom = "";
    private int _serverVersion;
    /// <summary>The three lists in one, replaced whole whenever one of them changes, so readers need no lock.</summary>
    private volatile Dictionary<string, Known> _all = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _all.Count;

    /// <summary>
    /// Reads the starter list: one airport a line, tab-separated: code, latitude, longitude, name,
    /// town, size (large, medium or small) and IATA code. Lines starting with '#' are notes.
    /// </summary>
    public void LoadStarter(string file)
    {
        var list = new Dictionary<string, Known>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadLines(file))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                if (f.Length < 3 || !AirportCode.IsAnyCase(f[0].Trim())
                    || !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                    || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
                string F(int i) => f.Length > i ? f[i].Trim() : "";
                list[f[0].Trim().ToUpperInvariant()] = new Known(lat, lon, F(3), F(4), F(5).ToLowerInvariant(), F(6).ToUpperInvariant());
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning($"hangar: the starter list of airports could not be read: {file}: {e.GetType().Name}: {e.Message}");
        }
        lock (_gate) { _starter = list; Rebuild(); }
    }

    /// <summary>Reads the sim's list kept in airports.json: {"Sim": "...", "Airports": [["EGLL", 51.47, -0.45], ...]}.</summary>
    public void Load(string airportsJson)
    {
        try
        {
            if (!File.Exists(airportsJson)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(airportsJson));
            var r = doc.RootElement;
            var sim = r.TryGetProperty("Sim", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "";
            var list = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
            if (r.TryGetProperty("Airports", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var x in a.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.Array && x.GetArrayLength() >= 3 && x[0].ValueKind == JsonValueKind.String
                        && x[1].TryGetDouble(out var lat) && x[2].TryGetDouble(out var lon))
                        list[x[0].GetString()!.ToUpperInvariant()] = (lat, lon);
            lock (_gate) { _sim = list; _simFrom = sim; Rebuild(); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            System.Diagnostics.Trace.TraceWarning($"hangar: the kept list of the sim's airports could not be read: {airportsJson}: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>Whether the kept list is missing or came from another sim or sim version than this one.</summary>
    public bool NeedsLearning(string sim)
    {
        lock (_gate) return sim.Length > 0 && !string.Equals(_simFrom, sim, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Takes the sim's own list of airports in place of the kept one and keeps it in <paramref name="path"/>.</summary>
    public string Learn(string sim, IReadOnlyList<(string Icao, double Lat, double Lon)> airports, string path)
    {
        var list = new Dictionary<string, (double Lat, double Lon)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (icao, lat, lon) in airports)
            if (AirportCode.IsAnyCase(icao?.Trim()) && lat is >= -90 and <= 90 && lon is >= -180 and <= 180)
                list[icao!.Trim().ToUpperInvariant()] = (Math.Round(lat, 5), Math.Round(lon, 5));
        lock (_gate) { _sim = list; _simFrom = sim; Rebuild(); }
        var json = JsonSerializer.Serialize(new
        {
            Sim = sim,
            Airports = list.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => new object[] { kv.Key, kv.Value.Lat, kv.Value.Lon })
        });
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", json);
        File.Move(path + ".tmp", path, true);
        return $"learnt {list.Count:N0} airports from {sim}";
    }

    private static readonly EnumerationOptions Bgls = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// With no list of the sim's own yet, reads the airports out of the first sim's official
    /// packages (its Official folders' BGL files) and keeps them. Null when there was nothing to do.
    /// </summary>
    public string? Ensure(IReadOnlyList<SimInstall> sims, string path)
    {
        lock (_gate) if (_sim.Count > 0) return null;
        foreach (var sim in sims)
        {
            if (sim.Packages.Length == 0 || !Directory.Exists(sim.Packages)) continue;
            var found = new List<(string, double, double)>();
            foreach (var official in Directory.EnumerateDirectories(sim.Packages, "Official*"))
                foreach (var file in Directory.EnumerateFiles(official, "*.bgl", Bgls))
                    foreach (var a in Bgl.ReadAirports(file))
                        if (a.Icao.Length > 0 && a.Lat is { } lat && a.Lon is { } lon) found.Add((a.Icao, lat, lon));
            if (found.Count > 0) return Learn(sim.Name + " files", found, path);
        }
        return null;
    }

    /// <summary>Takes the airports of the server's places list, of version <paramref name="version"/>.</summary>
    public void LoadServer(int version, IReadOnlyList<(string Icao, double Lat, double Lon, string Product)> airports)
    {
        var list = new Dictionary<string, (double, double, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (icao, lat, lon, product) in airports)
            if (AirportCode.IsAnyCase(icao)) list[icao.ToUpperInvariant()] = (lat, lon, product ?? "");
        lock (_gate) { _server = list; _serverVersion = version; Rebuild(); }
    }

    /// <summary>Merges the three lists; called under the lock.</summary>
    private void Rebuild()
    {
        var all = new Dictionary<string, Known>(_starter, StringComparer.OrdinalIgnoreCase);
        foreach (var (code, a) in _server)
            all[code] = (all.TryGetValue(code, out var k) ? k : Blank with { Name = a.Product }) with { Lat = a.Lat, Lon = a.Lon };
        foreach (var (code, a) in _sim)
            all[code] = (all.TryGetValue(code, out var k) ? k : Blank) with { Lat = a.Lat, Lon = a.Lon };
        _all = all;
    }

    public bool Contains(string code) => _all.ContainsKey(code ?? "");

    /// <summary>Whether the airport can be put on the map at all.</summary>
    public bool CanPlace(string code) => Contains(code);

    /// <summary>Where the airport is in this sim, as near as any list knows.</summary>
    public bool TryPlace(string code, out double lat, out double lon)
    {
        var found = _all.TryGetValue(code ?? "", out var k);
        (lat, lon) = found ? (k.Lat, k.Lon) : (0, 0);
        return found;
    }

    /// <summary><see cref="TryPlace"/> for callers that keep their own values when the airport is unknown.</summary>
    public bool TryGet(string code, ref double lat, ref double lon)
    {
        if (!TryPlace(code, out var la, out var lo)) return false;
        (lat, lon) = (la, lo);
        return true;
    }

    /// <summary>Where the airport is in the real world: the starter list's place.</summary>
    public bool TryReal(string code, out double lat, out double lon)
    {
        Dictionary<string, Known> starter;
        lock (_gate) starter = _starter;
        var found = starter.TryGetValue(code ?? "", out var k);
        (lat, lon) = found ? (k.Lat, k.Lon) : (0, 0);
        return found;
    }

    /// <summary>The airport's name, or "" when no list names it.</summary>
    public string Name(string code) => _all.TryGetValue(code ?? "", out var k) ? k.Name : "";

    private static AirportHit Hit(string code, Known k, HandcraftedAirport? hand = null)
        => new(code, k.Lat, k.Lon, k.Name, k.Size, hand?.Release ?? "", hand?.Confidence ?? 0, k.Town, k.Iata);

    /// <summary>
    /// Airports for a search: the code itself, then codes starting with it, then the IATA code,
    /// then names and towns starting with it, then names and towns holding it.
    /// </summary>
    public List<AirportHit> Find(string q, int max)
    {
        q = (q ?? "").Trim();
        if (q.Length == 0) return [];
        var up = q.ToUpperInvariant();
        int Rank(string code, Known k)
            => code == up ? 0
             : code.StartsWith(up, StringComparison.Ordinal) ? 1
             : k.Iata == up ? 2
             : k.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) || k.Town.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 3
             : k.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || k.Town.Contains(q, StringComparison.OrdinalIgnoreCase) ? 4
             : -1;
        return _all.Select(kv => (kv.Key, kv.Value, Rank: Rank(kv.Key, kv.Value))).Where(x => x.Rank >= 0)
            .OrderBy(x => x.Rank).ThenBy(x => x.Key, StringComparer.Ordinal).Take(max)
            .Select(x => Hit(x.Key, x.Value)).ToList();
    }

    /// <summary>The airports within <paramref name="nm"/> of a point, nearest first.</summary>
    public List<(string Icao, double Nm)> Within(double lat, double lon, double nm)
    {
        var found = new List<(string Icao, double Nm)>();
        foreach (var (code, k) in _all)
        {
            // A degree of latitude is 60 nm, so most airports are passed over without the trigonometry.
            if (Math.Abs(k.Lat - lat) * 60 > nm) continue;
            var d = Places.DistanceNm(lat, lon, k.Lat, k.Lon);
            if (d <= nm) found.Add((code, d));
        }
        return found.OrderBy(x => x.Nm).ThenBy(x => x.Icao, StringComparer.Ordinal).ToList();
    }

    /// <summary>The nearest airport within <paramref name="nm"/>, or null.</summary>
    public string? Nearest(double lat, double lon, double nm)
        => Within(lat, lon, nm) is { Count: > 0 } w ? w[0].Icao : null;

    private static int SizeRank(string size) => size switch { "large" => 3, "medium" => 2, "small" => 1, _ => 0 };

    /// <summary>
    /// The airports in a map view (west may be east of east, across the 180th meridian), at least
    /// <paramref name="minSize"/> or handcrafted, handcrafted and larger ones first, at most
    /// <paramref name="max"/>. Null when no airport is known at all.
    /// </summary>
    public List<AirportHit>? InView(double south, double west, double north, double east, int max, string minSize,
        IReadOnlyDictionary<string, HandcraftedAirport> handcrafted)
    {
        var all = _all;
        if (all.Count == 0) return null;
        var least = SizeRank((minSize ?? "").ToLowerInvariant());
        // Degrees east of the west edge, 0 to 360, so a view that runs over the 180th meridian is one span too.
        static double East(double d) => (d % 360 + 360) % 360;
        var width = east - west >= 360 ? 360 : East(east - west);
        return all.Where(kv => kv.Value.Lat >= south && kv.Value.Lat <= north && East(kv.Value.Lon - west) <= width)
            .Select(kv => (kv.Key, kv.Value, Hand: handcrafted.GetValueOrDefault(kv.Key)))
            .Where(x => x.Hand is not null || SizeRank(x.Value.Size) >= least)
            .OrderByDescending(x => x.Hand is not null).ThenByDescending(x => SizeRank(x.Value.Size)).ThenBy(x => x.Key, StringComparer.Ordinal)
            .Take(max).Select(x => Hit(x.Key, x.Value, x.Hand)).ToList();
    }

    /// <summary>
    /// A random airport for one slot of a plan: from <paramref name="candidates"/> (every airport
    /// when null), not in <paramref name="not"/>, and between <paramref name="minNm"/> and
    /// <paramref name="maxNm"/> from the airports before and after it. With <paramref name="scenery"/>
    /// one of those is picked; when none of them fits, <paramref name="widened"/> is set and any is.
    /// </summary>
    public AirportHit? RandomAirport(Random rnd, string near, IEnumerable<string> not, IEnumerable<string>? candidates,
        HashSet<string>? scenery, ref bool widened, double maxNm, string next, double minNm)
    {
        var all = _all;
        var skip = new HashSet<string>(not ?? [], StringComparer.OrdinalIgnoreCase) { near ?? "", next ?? "" };
        Known? from = all.GetValueOrDefault(near ?? ""), to = all.GetValueOrDefault(next ?? "");
        bool InRange(Known a, Known b) => Places.DistanceNm(a.Lat, a.Lon, b.Lat, b.Lon) is var d && d >= minNm && d <= maxNm;
        var pool = (candidates ?? all.Keys).Where(c => !skip.Contains(c) && all.TryGetValue(c, out var k)
                && (from is null || InRange(from, k)) && (to is null || InRange(k, to)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var pick = scenery is null ? pool : pool.Where(scenery.Contains).ToList();
        if (scenery is not null && pick.Count == 0 && pool.Count > 0) { widened = true; pick = pool; }
        if (pick.Count == 0) return null;
        var code = pick[rnd.Next(pick.Count)];
        return Hit(code.ToUpperInvariant(), all[code]);
    }

    /// <summary>
    /// A random flight between <paramref name="minNm"/> and <paramref name="maxNm"/>: from one of
    /// <paramref name="origins"/> to one of the airports <paramref name="next"/> gives for it (any
    /// airport when either is null). With <paramref name="scenery"/> both ends are airports in it;
    /// when no such flight fits, <paramref name="widened"/> is set and any is.
    /// </summary>
    public (AirportHit From, AirportHit To)? RandomFlight(Random rnd, IEnumerable<string>? origins,
        Func<string, IEnumerable<string>>? next, HashSet<string>? scenery, ref bool widened, double minNm, double maxNm)
    {
        var all = _all;
        var starts = (origins ?? all.Keys).Where(all.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var pick = Flight(rnd, all, starts, next, scenery, minNm, maxNm);
        if (pick is null && scenery is not null && (pick = Flight(rnd, all, starts, next, null, minNm, maxNm)) is not null)
            widened = true;
        return pick;
    }

    private static (AirportHit, AirportHit)? Flight(Random rnd, Dictionary<string, Known> all, List<string> starts,
        Func<string, IEnumerable<string>>? next, HashSet<string>? scenery, double minNm, double maxNm)
    {
        var order = starts.Where(s => scenery is null || scenery.Contains(s)).ToList();
        // Shuffled, then tried in turn: a few hundred origins with nothing in range are enough to say no.
        for (int i = order.Count - 1; i > 0; i--) { int j = rnd.Next(i + 1); (order[i], order[j]) = (order[j], order[i]); }
        foreach (var o in order.Take(300))
        {
            var a = all[o];
            var ends = (next?.Invoke(o) ?? all.Keys).Where(d => !d.Equals(o, StringComparison.OrdinalIgnoreCase)
                    && (scenery is null || scenery.Contains(d)) && all.TryGetValue(d, out var b)
                    && Places.DistanceNm(a.Lat, a.Lon, b.Lat, b.Lon) is var nm && nm >= minNm && nm <= maxNm)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (ends.Count == 0) continue;
            var end = ends[rnd.Next(ends.Count)];
            return (Hit(o.ToUpperInvariant(), a), Hit(end.ToUpperInvariant(), all[end]));
        }
        return null;
    }

    /// <summary>Where the airports come from, for the health list.</summary>
    public string Describe()
    {
        lock (_gate)
        {
            var parts = new List<string>();
            if (_sim.Count > 0) parts.Add($"{_sim.Count:N0} from {_simFrom}");
            if (_starter.Count > 0) parts.Add($"{_starter.Count:N0} on the starter list");
            if (_server.Count > 0) parts.Add($"{_server.Count:N0} from the ZENSAVIO server's places (version {_serverVersion})");
            return parts.Count == 0 ? "No list of airports yet." : "Airports known: " + string.Join(", ", parts) + ".";
        }
    }
}
