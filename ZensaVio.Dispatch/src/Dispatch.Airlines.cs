/*
 * Checks a briefing's unit choices read from JSON against a fixed set of allowed values, cuts
 * aircraft type codes to a usable key, and holds one tracked flight's details. It also maps
 * two-character airline codes to three-letter ones. That map is built from tab-separated text by
 * Parse and then queried in either direction.
 */
using System.Text.Json;

namespace ZensaVio.Dispatch;

public sealed record BriefUnits(string Weight, string FuelAs, string FuelType,
                                string Alt, string Dist, string Speed,
                                string Temp, string Press, string Time)
{
    public const int MaxTypes = 200;

    /// <summary>
    /// The keys are the exact JSON property names Clean requires, and values must match
    /// case-sensitively, so "KG" fails.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Choices =
        new Dictionary<string, string[]>
        {
            ["weight"] = ["kg", "lb"],
            ["fuelAs"] = ["weight", "L", "gal"],
            ["fuelType"] = ["jet", "avgas"],
            ["alt"] = ["ft", "m"],
            ["dist"] = ["nm", "km"],
            ["speed"] = ["kt", "ms", "kmh"],
            ["temp"] = ["C", "F"],
            ["press"] = ["hPa", "inHg"],
            ["time"] = ["utc", "local"],
        };

    // Null when any facet misses a known value.
    public static BriefUnits? Clean(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var got = new Dictionary<string, string>();
        // Properties outside these nine keys are ignored rather than rejected.
        foreach (var (key, allowed) in Choices)
        {
            if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) return null;
            var s = v.GetString()!;
            if (!allowed.Contains(s)) return null;
            got[key] = s;
        }
        // All nine keys are present here, because any missing or unknown value returned null
        // above.
        return new BriefUnits(got["weight"], got["fuelAs"], got["fuelType"],
            got["alt"], got["dist"], got["speed"], got["temp"], got["press"], got["time"]);
    }

    public static string TypeKey(string? type)
    {
        var t = SimBrief.Code(type);
        // Results shorter than 2 or longer than 8 characters, such as "A" or a 9-character code,
        // become "".
        return t.Length is >= 2 and <= 8 ? t : "";
    }
}

public sealed record LiveFlight(
    string Callsign,
    string Airline,
    string FlightNumber,
    string Type,
    string Reg,
    bool Airborne,
    string From,
    string FromName,
    string To,
    string ToName,
    bool RouteChecked,
    string Note);

// IATA -> ICAO airline designators.
public sealed class AirlineCodes
{
    private readonly Dictionary<string, List<(string ICAO, string Name)>> _byIata =
        new(StringComparer.OrdinalIgnoreCase);

    public string IataOf(string icao)
    {
        // This is a linear scan of every row. If a code sits under several keys, the first key in
        // dictionary order wins, uppercased since stored keys keep the file's casing.
        foreach (var (iata, rows) in _byIata)
            foreach (var (code, _) in rows)
                if (string.Equals(code, icao, StringComparison.OrdinalIgnoreCase))
                    return iata.ToUpperInvariant();
        return "";
    }

    public string NameOf(string icao)
    {
        // Rows with blank names are skipped, so a later row with a name for the same code can
        // still answer.
        foreach (var rows in _byIata.Values)
            foreach (var (code, name) in rows)
                if (string.Equals(code, icao, StringComparison.OrdinalIgnoreCase) && name.Length > 0)
                    return name;
        return "";
    }

    public static AirlineCodes Parse(string text)
    {
        var map = new AirlineCodes();
        foreach (var line in text.Split('\n'))
        {
            if (line.StartsWith('#')) continue;
            var parts = line.TrimEnd('\r').Split('\t');
            // Lines that fail any check are dropped silently. For example, "BA\tBAW\tName" is
            // kept, while "B\tBAW" is not.
            if (parts.Length < 2 || parts[0].Length != 2) continue;
            if (!parts[0].All(char.IsAsciiLetterOrDigit)) continue;
            if (parts[1].Length != 3 || !parts[1].All(char.IsAsciiLetterUpper)) continue;
            if (!map._byIata.TryGetValue(parts[0], out var rows))
                map._byIata[parts[0]] = rows = [];
            rows.Add((parts[1].ToUpperInvariant(), parts.Length > 2 ? parts[2].Trim() : ""));
        }
        return map;
    }

    public static AirlineCodes Load(string path) => Parse(File.ReadAllText(path));

    public IReadOnlyList<(string ICAO, string Name)> For(string iata) =>
        _byIata.TryGetValue(iata, out var rows) ? rows : [];

    /// <summary>
    /// This counts distinct two-character keys, not rows.
    /// </summary>
    public int Count => _byIata.Count;
}
