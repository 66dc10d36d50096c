namespace ZensaVio.Group;

using System.Text.Json;

/// <summary>A scheduled round read from the group board: a name, a UTC time, a repeat rule
/// ("once", "nightly" or "weekly"), a route of 2 to MaxRoute airports with their resolved
/// points, one leg (or none) per route pair, optional markers, departure/arrival spacing and
/// the MatchTime, Markers and TakePart flags (on unless set to false).</summary>
public sealed record PlannedFlight(
    long Id, string Name, DateTime At, string Repeat,
    IReadOnlyList<string> Route, IReadOnlyList<AirportFix> Points, IReadOnlyList<ChallengeDef> Legs,
    GroupMarkers? Markers, int DepartureMin, int ArrivalNm, bool MatchTime, bool MarkersOn,
    bool TakePart, string Note
)
{
    public const int MaxRoute = 9;

    public static PlannedFlight? Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return null;
        // Fields may sit under a nested "plan" object or directly on the message; id, at and
        // repeat are always read from the outer message.
        var plan = m.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.Object ? p : m;
        // A flag is off only when flags.<name> is literally false; a missing flags object, missing
        // key, or any other value such as 0, "false" or null leaves it on.
        bool Flag(string kt) => !plan.TryGetProperty("flags", out var f)
            || f.ValueKind != JsonValueKind.Object || !f.TryGetProperty(kt, out var v) || (v.ValueKind != JsonValueKind.False);
        // A missing id, or one that is not positive, is not a publishable round.
        long id = m.TryGetProperty("id", out var e) && e.TryGetInt64(out var iv) ? iv : 0;
        var name = Validation.Printable(S(plan, "name"), 40);
        if (name.Length == 0 || id <= 0) return null;
        // A time without an offset is taken as UTC, and any offset is converted to UTC.
        if (!DateTime.TryParse(S(m, "at"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var at))
            return null;
        var repeat = S(m, "repeat");
        if (repeat != "once" && repeat != "nightly" && repeat != "weekly") return null;
        var route = new List<string>();
        if (plan.TryGetProperty("route", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (var a in r.EnumerateArray())
            {
                var id4 = (a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : "").Trim().ToUpperInvariant();
                // Codes that fail the 2 to 8 ASCII letter-or-digit check are skipped, not fatal,
                // and entries past MaxRoute are dropped, so a 12-entry route keeps its first 9
                // valid codes.
                if (id4.Length is >= 2 and <= 8 && id4.All(char.IsAsciiLetterOrDigit) && route.Count < MaxRoute) route.Add(id4);
            }
        if (route.Count < 2) return null;
        // Only points with valid coordinates are kept.
        var points = new List<AirportFix>();
        if (plan.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Array)
            foreach (var x in pts.EnumerateArray())
            {
                if (x.ValueKind != JsonValueKind.Object || !x.TryGetProperty("lat", out var la) || !la.TryGetDouble(out var lat)
                    || !x.TryGetProperty("lon", out var lo2) || !lo2.TryGetDouble(out var lon) || !double.IsFinite(lat) || !double.IsFinite(lon)
                    || Math.Abs(lat) > 90 || Math.Abs(lon) > 180) continue;
                points.Add(new AirportFix(S(x, "id"), lat, lon));
            }
        // One leg (or null) per route pair.
        var legs = new List<ChallengeDef>();
        if (plan.TryGetProperty("legs", out var lg) && lg.ValueKind == JsonValueKind.Array)
            foreach (var x in lg.EnumerateArray()) legs.Add(x.ValueKind == JsonValueKind.Null ? null! : Challenges.Read(x, ""));
        // Legs are counted against the route after filtering, so a 4-airport route needs exactly 3
        // entries, nulls included.
        if (legs.Count != route.Count - 1) return null;
        GroupMarkers? markers = null;
        if (plan.TryGetProperty("markers", out var mk) && mk.ValueKind == JsonValueKind.Object)
        {
            var at2 = Strs(mk, "at");
            var lv = Strs(mk, "legs");
            // Markers are kept only when both lists match the route shape and at least one entry
            // is non-empty; otherwise the whole object is ignored.
            if (at2.Count == route.Count && lv.Count == route.Count - 1 && (at2.Any(x => x.Length > 0) || lv.Any(x => x.Length > 0)))
                markers = new GroupMarkers(route, at2, lv);
        }
        int dep = 0, arr = 0;
        if (plan.TryGetProperty("spacing", out var sp) && sp.ValueKind == JsonValueKind.Object)
        {
            // Out-of-range spacing is clamped rather than rejected: dep 7 becomes 3, arr -2
            // becomes 0.
            if (sp.TryGetProperty("dep", out var v) && v.TryGetInt32(out var d)) dep = Math.Clamp(d, 0, 3);
            if (sp.TryGetProperty("arr", out var v2) && v2.TryGetInt32(out var a2)) arr = Math.Clamp(a2, 0, 4);
        }
        return new PlannedFlight(id, name, at, repeat, route, points, legs, markers, dep, arr,
            Flag("matchTime"), Flag("markers"), Flag("takePart"), Validation.Printable(S(plan, "note"), 80));
    }

    /// <summary>The round's legs as copies for one pilot: empty legs dropped, each with a fresh
    /// id and the given owner.</summary>
    public List<ChallengeDef> FreshLegs(string by) => Legs
        .Where(l => l is not null)
        .Select(l => l with { Id = "pl" + Guid.NewGuid().ToString("N")[..10], By = by })
        .ToList();

    static string S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static List<string> Strs(JsonElement e, string k)
    {
        var outList = new List<string>();
        if (e.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var x in a.EnumerateArray()) outList.Add(x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "").Trim().ToLowerInvariant() : "");
        return outList;
    }
}

/// <summary>A player's standing in the group: a code, a sub code, a name and whether the
/// player is the owner.</summary>
public sealed record StandingInfo(string Code, string Sub, string Name, bool Owner);

/// <summary>The tag of a competition round's record: a code, the round id and the flight.</summary>
public sealed record SeriesTag(string Code, long Id, int Flight);
