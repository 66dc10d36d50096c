using System.IO;

namespace ZensaVio.Dispatch;

/// <summary>
/// Real airline routes: which airports are flown between, and the flights (ICAO callsigns) that fly each. One route
/// a line, tab-separated: departure, arrival, then the callsigns, space-separated. Lines starting with '#' are notes.
/// </summary>
public sealed class RealRoutes
{
    private readonly Dictionary<string, List<string>> _from = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _to = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _flights = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The airports with a departure.</summary>
    public IReadOnlyCollection<string> Origins => _from.Keys;

    /// <summary>The airports with an arrival.</summary>
    public IReadOnlyCollection<string> Destinations => _to.Keys;

    /// <summary>Where flights from this airport go.</summary>
    public IReadOnlyList<string> From(string icao) => _from.TryGetValue(icao ?? "", out var l) ? l : [];

    /// <summary>Where flights into this airport come from.</summary>
    public IReadOnlyList<string> To(string icao) => _to.TryGetValue(icao ?? "", out var l) ? l : [];

    /// <summary>The callsigns flying from one airport to the other.</summary>
    public IReadOnlyList<string> Flights(string from, string to) => _flights.TryGetValue(from + ">" + to, out var l) ? l : [];

    public static RealRoutes Parse(string text)
    {
        var routes = new RealRoutes();
        foreach (var line in text.Split('\n'))
        {
            if (line.StartsWith('#')) continue;
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length < 2) continue;
            var (from, to) = (SimBrief.Code(f[0]), SimBrief.Code(f[1]));
            if (from.Length is < 3 or > 4 || to.Length is < 3 or > 4 || from == to) continue;
            // A route listed twice adds its flights to the first listing.
            if (!routes._flights.TryGetValue(from + ">" + to, out var flights))
            {
                routes._flights[from + ">" + to] = flights = [];
                Add(routes._from, from, to);
                Add(routes._to, to, from);
            }
            if (f.Length > 2)
                flights.AddRange(f[2].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(SimBrief.Code).Where(c => c.Length > 3 && !flights.Contains(c)));
        }
        return routes;
    }

    public static RealRoutes Load(string path) => Parse(File.ReadAllText(path));

    private static void Add(Dictionary<string, List<string>> map, string key, string code)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        list.Add(code);
    }
}
