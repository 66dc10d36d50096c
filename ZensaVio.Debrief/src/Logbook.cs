using System.Globalization;
using System.Text.Json;

namespace ZensaVio.Debrief;

/// <summary>
/// The flight store: one JSON file a flight, named by its id, in the logbook's folder
/// (&lt;settings&gt;/flights), read back through <see cref="FlightFormat"/>. It lists the flights as
/// rows, marked into group trips, and totals them. A flight whose save failed waits in the
/// unsaved folder for the next start; the flight being recorded is kept in recording.partial
/// against a crash.
/// </summary>
public sealed class Logbook
{
    /// <summary>The runway a flight landed on, laid out, for its landing score; set by the host.
    /// Null, or no runway found, scores the landing without one.</summary>
    public static Func<FlightLog, RunwayGeo?>? Runways { get; set; }

    /// <summary>What the Fleet shows beside an aircraft type flown under the given titles; set by
    /// the host. Null shows nothing.</summary>
    public static Func<string, IReadOnlyCollection<string>, object>? Award { get; set; }

    // camelCase out, any case in.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _folder;
    private readonly object _gate = new();
    private readonly Dictionary<string, FlightSummary> _rows = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<FlightSummary> _marked = [];
    private volatile bool _loaded;

    public Logbook(string folder) => _folder = folder;

    /// <summary>True once the folder has been read.</summary>
    public bool Loaded => _loaded;

    private string FileOf(string id) => Path.Combine(_folder, Path.GetFileName(id) + ".json");
    private string UnsavedDir => Path.Combine(_folder, "unsaved");
    private string PartialFile => Path.Combine(_folder, "recording.partial");

    /// <summary>Writes the flight, replacing one with the same id.</summary>
    public void Save(FlightLog f)
    {
        lock (_gate)
        {
            Write(FileOf(f.Id), JsonSerializer.Serialize(f, Json));
            _rows[f.Id] = Summarise(f);
            Mark();
        }
    }

    /// <summary>Keeps a flight out of the logbook, for <see cref="ImportUnsaved"/> at the next start.</summary>
    public void SaveUnsaved(FlightLog f) =>
        Write(Path.Combine(UnsavedDir, Path.GetFileName(f.Id) + ".json"), JsonSerializer.Serialize(f, Json));

    /// <summary>Puts the flights kept aside into the logbook; how many went in. One that fails
    /// stays aside.</summary>
    public int ImportUnsaved(Action<string, string> log)
    {
        if (!Directory.Exists(UnsavedDir)) return 0;
        var n = 0;
        foreach (var path in Directory.GetFiles(UnsavedDir, "*.json"))
        {
            try
            {
                Save(FlightFormat.Read(File.ReadAllText(path), Json) ?? throw new InvalidDataException("it holds no flight"));
                File.Delete(path);
                n++;
            }
            catch (Exception e) { log("warn", $"a flight kept aside could not go into the logbook: {Path.GetFileName(path)}: {e.Message}"); }
        }
        return n;
    }

    public void SavePartial(RecordingSnapshot snap) => Write(PartialFile, JsonSerializer.Serialize(snap, Json));

    /// <summary>The recording left by a crash, or null when there is none or it can't be read.</summary>
    public RecordingSnapshot? LoadPartial(Action<string, string> log)
    {
        if (!File.Exists(PartialFile)) return null;
        try { return JsonSerializer.Deserialize<RecordingSnapshot>(File.ReadAllText(PartialFile), Json); }
        catch (Exception e) { log("warn", "the flight recording left from the last run could not be read: " + e.Message); return null; }
    }

    public void ClearPartial()
    {
        if (File.Exists(PartialFile)) File.Delete(PartialFile);
    }

    /// <summary>Reads every flight in the folder; how many the logbook holds. A file that can't be
    /// read is logged and left out; other files kept there (the medals) hold no flight and are
    /// passed over.</summary>
    public int Load(Action<string, string> log)
    {
        lock (_gate)
        {
            if (Directory.Exists(_folder))
                foreach (var path in Directory.GetFiles(_folder, "*.json"))
                {
                    try
                    {
                        if (FlightFormat.Read(File.ReadAllText(path), Json) is { Id.Length: > 0 } f) _rows[f.Id] = Summarise(f);
                    }
                    catch (Exception e) { log("warn", $"flight {Path.GetFileName(path)} could not be read: {e.Message}"); }
                }
            Mark();
            _loaded = true;
            return _rows.Count;
        }
    }

    /// <summary>Every flight, newest first.</summary>
    public IReadOnlyList<FlightSummary> Rows()
    {
        lock (_gate) return _marked;
    }

    /// <summary>The whole flight; throws when it is missing or unreadable.</summary>
    public FlightLog Open(string id) =>
        FlightFormat.Read(File.ReadAllText(FileOf(id)), Json) ?? throw new InvalidDataException("the file holds no flight");

    public bool Delete(string id, out string? err)
    {
        lock (_gate)
        {
            var path = FileOf(id);
            if (!File.Exists(path)) { err = "there is no such flight in the logbook"; return false; }
            try { File.Delete(path); }
            catch (Exception e) { err = e.Message; return false; }
            _rows.Remove(id);
            Mark();
            err = null;
            return true;
        }
    }

    /// <summary>Adds the demonstration flights; how many.</summary>
    public int AddSamples(DateTime now, string pilot)
    {
        var samples = SampleFlights.Make(now, pilot);
        foreach (var f in samples) Save(f);
        return samples.Count;
    }

    /// <summary>Removes every demonstration flight; how many.</summary>
    public int RemoveSamples()
    {
        lock (_gate)
        {
            var ids = _rows.Values.Where(r => r.Sample).Select(r => r.Id).ToList();
            foreach (var id in ids)
            {
                File.Delete(FileOf(id));
                _rows.Remove(id);
            }
            Mark();
            return ids.Count;
        }
    }

    /// <summary>Scores again the flights that landed at an airport whose runways changed; how many.</summary>
    public int Rescore(string icao)
    {
        lock (_gate)
        {
            var ids = _rows.Values.Where(r => r.Landed && string.Equals(r.To, icao, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Id).ToList();
            foreach (var id in ids) _rows[id] = Summarise(Open(id));
            Mark();
            return ids.Count;
        }
    }

    // Trips are marked across the whole book, so a leg saved later joins the trip before it.
    private void Mark() => _marked = GroupTrips.Mark(_rows.Values).OrderByDescending(r => r.Date).ToList();

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>A flight's row: its fixed columns, its landing, its group and its landing score.</summary>
    public static FlightSummary Summarise(FlightLog f)
    {
        var g = f.Group;
        var l = f.Landing;
        var others = g?.Pilots.Where(p => !p.IsYou && p.Fpm is not null).Select(p => Math.Abs(p.Fpm!.Value)).ToList();
        return new FlightSummary(
            f.Id, f.Sample, f.Start, f.From.Icao, f.From.Name, f.To.Icao, f.To.Name,
            f.AircraftType, f.AircraftTitle, f.Reg, f.Callsign, f.BlockS, f.AirS,
            l?.Fpm is double fpm ? Math.Abs(fpm) : null,
            f.Kind, g?.Code ?? "", g?.Pilots.Count ?? 0, f.Landed.HasValue,
            f.DistanceNm, f.Landed, f.To.Lat, f.To.Lon,
            f.MaxAltFt > 0 ? f.MaxAltFt : null, f.TouchAndGoes,
            l?.HeadingTrue, l?.WindDir, l?.WindKt,
            g is not null && g.Leader.Length > 0 && g.Pilots.Any(p => p.IsYou && p.Name == g.Leader),
            l?.Runway ?? "", Score(f), others is { Count: > 0 } ? others.Min() : null)
        {
            FromLat = f.From.Lat,
            FromLon = f.From.Lon,
            GroupLeader = g?.Leader ?? "",
            GroupLandings = g?.Pilots.Select(p => new TripLanding(p.Name, p.IsYou, p.Fpm, p.Score)).ToList() ?? [],
        };
    }

    // A runway lookup that fails leaves the flight unscored rather than out of the logbook.
    private static int? Score(FlightLog f)
    {
        try { return LandingScore.Compute(f, Runways?.Invoke(f)!)?.Score; }
        catch { return null; }
    }

    /// <summary>The totals for the Flight Report, months read in UTC. The samples count only while
    /// there is no flight of your own, so they show what the totals look like.</summary>
    public DebriefStats Stats(DateTime now)
    {
        var all = Rows();
        var rows = all.Where(r => !r.Sample || all.All(a => a.Sample)).OrderBy(r => r.Date).ToList();
        var landed = rows.Where(r => r.Landed && r.To.Length > 0).ToList();
        var rated = landed.Where(r => r.Fpm is > 0).ToList();
        var month = new DateTime(now.Year, now.Month, 1);
        bool In(FlightSummary r, DateTime m) => r.Date.Year == m.Year && r.Date.Month == m.Month;
        static double Hours(IEnumerable<FlightSummary> rs) => Math.Round(rs.Sum(r => (r.BlockS ?? r.AirS ?? 0) / 3600.0), 1);
        double? Avg(DateTime m) => rated.Where(r => In(r, m)).Select(r => r.Fpm!.Value).ToList() is { Count: > 0 } v ? Math.Round(v.Average()) : null;

        // An airport counts from the first flight that left it or landed at it.
        var firstAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
            foreach (var code in new[] { r.From, r.Landed ? r.To : "" })
                if (code.Length > 0) firstAt.TryAdd(code, r.Date);

        var bands = new int[4];
        foreach (var r in rated) bands[Geo.Band(r.Fpm!.Value)]++;
        var softest = rated.OrderBy(r => r.Fpm).FirstOrDefault();

        static List<CountRow> Count(IEnumerable<FlightSummary> rs, Func<FlightSummary, string> key, Func<FlightSummary, string> name) =>
            rs.Where(r => key(r).Length > 0)
              .GroupBy(r => key(r).ToUpperInvariant())
              .Select(g => new CountRow(g.Key, g.Select(name).LastOrDefault(n => n.Length > 0) ?? g.Key, Hours(g), g.Count(), g.Max(r => r.Date)))
              .OrderByDescending(c => c.Flights).ThenByDescending(c => c.Hours).ThenBy(c => c.Key, StringComparer.Ordinal)
              .ToList();

        var thisMonth = rows.Where(r => In(r, month)).ToList();
        return new DebriefStats(
            rows.Count, Hours(rows), firstAt.Count,
            softest?.Fpm, softest?.To, softest is null ? null : softest.LandedAt ?? softest.Date,
            rows.FirstOrDefault()?.Date,
            Hours(thisMonth), thisMonth.Count, Avg(month), Avg(month.AddMonths(-1)),
            firstAt.Values.Count(d => d.Year == month.Year && d.Month == month.Month),
            Enumerable.Range(-11, 12).Select(i => month.AddMonths(i))
                .Select(m => new MonthHours(m.ToString("yyyy-MM", CultureInfo.InvariantCulture), Hours(rows.Where(r => In(r, m))))).ToList(),
            bands,
            rated.TakeLast(10).Select(r => r.Fpm!.Value).ToList(),
            Count(rows, r => r.AircraftType.Length > 0 ? r.AircraftType : r.AircraftTitle, r => r.AircraftTitle.Length > 0 ? r.AircraftTitle : r.AircraftType),
            Count(rows, r => r.From, r => r.FromName),
            Count(landed, r => r.To, r => r.ToName));
    }
}
