using ZensaVio.Dispatch;
using ZensaVio.Debrief;

namespace ZensaVio.App.Modules;

// Facts about an airport for the pages that show badges against one: the highest runway end elevation,
// the steepest runway slope and whether a handcrafted pack exists for it. The bundled runway table and
// the handcrafted list are read once and cached.
public sealed class AirportFacts(Func<IReadOnlyCollection<string>> handcrafted, Action<string, string> log)
    : IAirportFacts
{
    /// <summary>
    /// Both caches are guarded by _gate; each lazy load happens at most once until it is dropped.
    /// </summary>
    private Dictionary<string, List<RunwayEnd>> _runways;
    private HashSet<string> _hand;
    private readonly object _gate = new();

    // Drops the handcrafted list so the next check reads it again.
    public void Forget() { lock (_gate) _hand = null; }

    public int? ElevationFt(string icao)
        => Ends(icao) is { Count: > 0 } e ? e.Select(x => x.ElevationFt).Where(ft => ft.HasValue).Max() : null;

    /// <summary>
    /// Slope is compared by absolute value, so a downhill end counts as steep as an uphill one.
    /// </summary>
    public double? SteepestRunwayPct(string icao)
        => Ends(icao) is { Count: > 0 } e
           && e.Select(x => x.SlopePct).Where(p => p.HasValue).ToList() is { Count: > 0 } s
            ? s.Max(p => Math.Abs(p.Value)) : null;

    public bool Handcrafted(string icao)
    {
        if (icao is null or not { Length: > 0 }) return false;
        lock (_gate)
        {
            // Read once and kept until Forget; a list that cannot be read is kept empty and logged.
            if (_hand is null)
                try { _hand = new(handcrafted(), StringComparer.OrdinalIgnoreCase); }
                catch (Exception ex) { _hand = new(StringComparer.OrdinalIgnoreCase); log("warn", "the handcrafted airport list could not be read for the badges: " + ex.Message); }
            // The code is trimmed before lookup, and case is ignored by the set's comparer.
            return _hand.Contains(icao.Trim());
        }
    }
    public List<RunwayEnd> EndsFor(string icao) => Ends(icao);

    // The entries the runway table holds under this exact code, or null.
    public List<RunwayEnd> OursFor(string icao)
    {
        // Called for its side effect of loading the table; its result is not used here.
        Ends(icao);   // makes sure the table has been read
        lock (_gate)
            return icao is { Length: > 2 } && _runways is not null && _runways.TryGetValue(icao.Trim(), out var e) ? e : null;
    }

    /// <summary>The airports of the runway table none of whose runways states its surface, in code order.</summary>
    public IReadOnlyList<string> Categoryless
    {
        get
        {
            Ends("");
            lock (_gate) return [.. _runways.Where(a => a.Value.All(e => string.IsNullOrEmpty(e.Surface))).Select(a => a.Key).Order(StringComparer.Ordinal)];
        }
    }

    // The runway table is read once and kept; a table that could not be read is kept empty and logged.
    private List<RunwayEnd> Ends(string icao)
    {
        lock (_gate)
        {
            if (_runways is null)
                try { _runways = AirportWeather.Shared(Path.Combine(AppContext.BaseDirectory, "resources", "runways.txt")); }
                catch (Exception ex) { _runways = new(); log("warn", "runways.txt could not be read for the badges: " + ex.Message); }
            // Codes of two characters or fewer give null.
            if (icao is null or not { Length: > 2 }) return null;
            // Unlike OursFor, this goes through AirportWeather.EndsFor rather than an exact
            // dictionary lookup.
            return AirportWeather.EndsFor(_runways, icao);
        }
    }
}
