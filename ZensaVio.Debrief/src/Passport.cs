using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.Debrief;

/// <summary>One country in your passport.</summary>
/// <param name="Code">ISO-3166-1 alpha-2.</param>
/// <param name="Name">English name.</param>
/// <param name="Continent">Continent code.</param>
/// <param name="First">Date of your first flight there, in either direction.</param>
/// <param name="Landings">How many flights landed in it.</param>
/// <param name="Airports">The ICAO airports you landed at, busiest first.</param>
/// <param name="FirstId">Id of the flight that earned the stamp.</param>
/// <param name="Departures">How many flights took off from it.</param>
/// <param name="From">The ICAO airports you took off from, busiest first.</param>
public sealed record PassportCountry(
    string Code, string Name, string Continent, DateTime First, int Landings,
    IReadOnlyList<string> Airports, string FirstId = "",
    int Departures = 0, IReadOnlyList<string>? From = null);

/// <summary>Every country, and the ones you have been to — in both directions.</summary>
/// <param name="Total">How many countries there are to be in at all.</param>
/// <param name="TotalByContinent">The same, per continent.</param>
/// <param name="Visited">The countries you have flown into or out of, by when.</param>
public sealed record PassportData(
    int Total, IReadOnlyDictionary<string, int> TotalByContinent, IReadOnlyList<PassportCountry> Visited);

/// <summary>Which country an airport is in, bundled inside the app.</summary>
public sealed class Countries
{
    // ICAO → country code.
    private readonly Dictionary<string, string> _of = new(StringComparer.OrdinalIgnoreCase);

    // Code → name, continent.
    private readonly Dictionary<string, (string Name, string Continent)> _names =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Countries a passport can hold.</summary>
    public int Count => _names.Count;

    /// <summary>Every country code, in any order.</summary>
    public IEnumerable<string> Codes => _names.Keys;

    /// <summary>Reads the bundled table. Missing file, empty table.</summary>
    public static Countries Load(string path)
    {
        var countries = new Countries();
        // A missing table yields no countries, so every airport is unknown and the passport comes
        // out empty.
        if (!File.Exists(path)) return countries;

        foreach (var line in File.ReadLines(path))
        {
            // Blank lines and lines starting with '#' are skipped before splitting, so line[0] is
            // always safe below.
            if (line.Length == 0 || line[0] == '#') continue;
            var cols = line.Split('\t');

            // =CODE	Name	Continent   — one per country
            if (line[0] == '=' && cols.Length >= 3)
            {
                // Drops the leading '=' so the key is the bare code; a repeated code keeps the
                // last line's name and continent.
                countries._names[cols[0][1..]] = (cols[1], cols[2]);
                continue;
            }

            // Any other line with a tab maps airport to country; a later line for the same airport
            // wins, and extra columns are ignored.
            if (cols.Length >= 2) countries._of[cols[0]] = cols[1];
        }
        return countries;
    }

    /// <summary>The country an airport is in, or null if it is not ours.</summary>
    public string? Of(string? icao) =>
        icao is { Length: > 0 } && _of.TryGetValue(icao.Trim(), out var code)
            ? code
            : null;

    /// <summary>The English name of a country, or the code when it is not ours.</summary>
    public string Name(string code) =>
        _names.TryGetValue(code, out var v) ? v.Name : code;

    /// <summary>A country's continent, or "" when it is not ours.</summary>
    public string Continent(string code) =>
        _names.TryGetValue(code, out var v) ? v.Continent : "";
}

/// <summary>The passport, computed from every flight report you have ingested.</summary>
public static class Passport
{
    /// <summary>
    /// Works out the passport from every flight. Sample flights do not count.
    /// Pass departures to count the countries you have taken off from as well.
    /// </summary>
    public static PassportData Compute(
        IEnumerable<FlightSummary> rows, Countries countries, bool departures = false)
    {
        var landed = new Dictionary<string, List<FlightSummary>>(StringComparer.OrdinalIgnoreCase);
        var left = new Dictionary<string, List<FlightSummary>>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            // Sample flights never count in either direction.
            if (r.Sample) continue;

            // Only landed flights earn an arrival; an airport the table does not know earns
            // nothing, since Of returns null for it.
            if (r.Landed && countries.Of(r.To) is { } into) Put(landed, into, r);
            // A departure needs the flight to have left the ground, either by landing or by
            // logging positive air time.
            if (departures && TookOff(r) && countries.Of(r.From) is { } from) Put(left, from, r);
        }

        // Every country either way exactly once, oldest stamp on your
        // passport first. A country can be both.
        var visited = landed.Keys.Union(left.Keys, StringComparer.OrdinalIgnoreCase)
            .Select(cc =>
            {
                // A country may be keyed in only one of the two maps, so the missing side falls
                // back to an empty list rather than null.
                var arrivals = landed.GetValueOrDefault(cc) ?? [];
                var departs = left.GetValueOrDefault(cc) ?? [];

                // First is the earliest flight in either direction; on the
                // same date the lowest id takes the stamp.
                var first = arrivals.Select(f => (f.Date, f.Id))
                                    .Concat(departs.Select(f => (f.Date, f.Id)))
                                    .OrderBy(x => x.Date).ThenBy(x => x.Id, StringComparer.Ordinal)
                                    .First();
                // Landings counts only flights whose To matched; Departures is 0 and From null
                // unless departures was asked for, even when the stamp came from a departure.
                return new PassportCountry(
                    cc, countries.Name(cc), countries.Continent(cc), first.Date, arrivals.Count,
                    ByBusyness(arrivals.Select(f => f.To)), first.Id, departs.Count,
                    departures ? ByBusyness(departs.Select(f => f.From)) : null);
            })
            .OrderBy(c => c.First)
            .ToList();

        // Countries whose continent was never given group under "", so that key can appear in the
        // totals.
        var total = countries.Codes.GroupBy(countries.Continent)
                              .ToDictionary(g => g.Key, g => g.Count());

        // Total counts every country in the table, visited or not; with no file it is 0 and the
        // per-continent map is empty.
        return new PassportData(countries.Count, total, visited);
    }

    /// <summary>False for a flight that went nowhere: no landing and no time in the air.</summary>
    public static bool TookOff(FlightSummary r) => r.Landed || r.AirS is > 0;

    internal static void Put(
        Dictionary<string, List<FlightSummary>> d, string cc, FlightSummary r)
    {
        // Creates the list the first time a country is seen, so every key holds at least one
        // flight.
        if (!d.TryGetValue(cc, out var list)) d[cc] = list = [];
        list.Add(r);
    }

    /// <summary>Airports busiest-first, so the most used one heads the list.</summary>
    internal static string[] ByBusyness(IEnumerable<string> codes) =>
        codes.Select(c => c.ToUpperInvariant()).GroupBy(c => c)
             .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
             .Select(g => g.Key).ToArray();
}
