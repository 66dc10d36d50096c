/*
 * Turns the JSON text of SimBrief's aircraft list into TypeRow entries, keeping only well-formed
 * type codes, and also holds a fixed built-in list with simulator version tags. ParseSimBrief is
 * pure: it takes already-downloaded text, and any failure yields an empty list.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZensaVio.Dispatch;

public sealed record TypeRow(string Type, string Name, string Sims = "");

/// <summary>
/// ICAO aircraft type code lookup — parsed from SimBrief's aircraft list, with a built-in list
/// (<see cref="Msfs"/>) as well.
/// </summary>
public static class AircraftTypes
{
    /// <summary>
    /// The class never fetches this; callers download it and pass the text to ParseSimBrief.
    /// </summary>
    public const string SimBriefListUrl = "https://www.simbrief.com/api/inputs.list.json";

    /// <summary>Parse the SimBrief inputs list → at most 2000 airframe rows sorted by type; <c>[]</c> on failure.</summary>
    public static List<TypeRow> ParseSimBrief(string json)
    {
        var out_ = new List<TypeRow>();
        // Any exception, such as malformed JSON, clears the partial results, so callers get all
        // rows or none.
        try
        {
            using var d = JsonDocument.Parse(json);
            // The root must carry an "aircraft" object; an array or missing key returns empty.
            if (!d.RootElement.TryGetProperty("aircraft", out var acft) || acft.ValueKind != JsonValueKind.Object) return out_;
            foreach (var ac in acft.EnumerateObject())
            {
                // The cap counts accepted rows in document order before sorting, so JSON order
                // decides which rows survive.
                if (out_.Count >= 2000) break;
                // A string "id" wins; otherwise the property key serves as the code.
                string id = ac.Value.ValueKind == JsonValueKind.Object && ac.Value.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                    ? idEl.GetString()! : ac.Name;
                string name = ac.Value.ValueKind == JsonValueKind.Object && ac.Value.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
                    ? nEl.GetString()!.Trim() : "";
                // Trimming and upper-casing happen before validation, so " b738 " is kept as
                // "B738", while "B7378" fails the 2–4 character rule.
                id = id.Trim().ToUpperInvariant();
                // Names are cut to 60 characters; duplicate codes are not removed.
                if (Regex.IsMatch(id, "^[A-Z0-9]{2,4}$")) out_.Add(new TypeRow(id, name.Length > 60 ? name[..60] : name));
            }
        }
        catch { out_.Clear(); }
        // Ordinal sort puts digits before letters, e.g. "A20N" precedes "AT76".
        return out_.OrderBy(t => t.Type, StringComparer.Ordinal).ToList();
    }

    /// <summary>Built-in list of aircraft types; <see cref="TypeRow.Sims"/> names the simulator versions that ship them.</summary>
    public static readonly IReadOnlyList<TypeRow> Msfs = new[]
    {
        new TypeRow("A20N", "Airbus A320neo", "2020 2024"), new TypeRow("B748", "Boeing 747-8 Intercontinental", "2020 2024"),
        new TypeRow("B78X", "Boeing 787-10 Dreamliner", "2020 2024"), new TypeRow("F18S", "Boeing F/A-18E Super Hornet", "2020 2024"),
        new TypeRow("C152", "Cessna 152", "2020 2024"), new TypeRow("C172", "Cessna 172 Skyhawk", "2020 2024"),
        new TypeRow("C208", "Cessna 208 Grand Caravan", "2020 2024"), new TypeRow("C25C", "Cessna Citation CJ4", "2020 2024"),
        new TypeRow("C700", "Cessna Citation Longitude", "2020 2024"), new TypeRow("BE36", "Beechcraft Bonanza G36", "2020 2024"),
        new TypeRow("BE58", "Beechcraft Baron G58", "2020 2024"), new TypeRow("B350", "Beechcraft King Air 350i", "2020 2024"),
        new TypeRow("SR22", "Cirrus SR22", "2020 2024"), new TypeRow("DA40", "Diamond DA40", "2020 2024"),
        new TypeRow("DA62", "Diamond DA62", "2020 2024"), new TypeRow("DV20", "Diamond DV20", "2020 2024"),
        new TypeRow("TBM9", "Daher TBM 930", "2020 2024"), new TypeRow("DR40", "Robin DR400", "2020 2024"),
        new TypeRow("CP10", "Robin Cap 10", "2020 2024"), new TypeRow("E330", "Extra 330", "2020 2024"),
        new TypeRow("PC6T", "Pilatus PC-6 Porter", "2020 2024"), new TypeRow("DHC2", "de Havilland Beaver", "2020 2024"),
        new TypeRow("DC3", "Douglas DC-3", "2020 2024"), new TypeRow("G21", "Grumman G-21 Goose", "2020 2024"),
        new TypeRow("B407", "Bell 407", "2020 2024"), new TypeRow("A400", "Airbus A400M Atlas", "2024"),
        new TypeRow("C408", "Cessna SkyCourier", "2024"),
    };
}
