using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Shapes;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;
using ZensaVio.Shared;

namespace ZensaVio.App.Modules;

/// <summary>
/// Flight planning for the sim: the SimBrief briefing, the plan form's draft and loaded flight plans.
/// </summary>
public sealed partial class DispatchModule
{
    public const int MaxAirports = 20;
    private readonly Window _owner;
    private readonly string _dir;
    private readonly Action<string, object> _post;
    private readonly Action<string, string> _log;
    private readonly HangarModule _hangar;
    private readonly Action<string> _openUrl;
    private Briefing? _briefing;
    public const int MaxAtis = 20;
    private (DateTime, List<WxStation>)? _wxLayer;
    private bool _wxLayerBusy;
    private RealRoutes? _routes;
    private bool _routesTried;
    private AirlineCodes? _airlines;
    private Dictionary<string, List<RunwayEnd>>? _runways;
    private LoadedPln? _wingPln;
    public const string TourTitle = "Map points";
    public const int MaxTourPoints = 60;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly object _gate = new();
    private Saved _s = new();
    private string _busy = ""; // the refresh in flight, empty when none
    private int _dirty = 1;
    private int _aircraftDirty = 1;
    private string _aircraftKey = "";
    private IReadOnlyList<TypeRow> _simbriefTypes = [];
    private readonly Dictionary<string, (DateTime, LiveMetar)> _wxCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (DateTime, TafReport)> _tafCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _saveGate = new();

    public DispatchModule(Window owner, string settingsDir, Action<string, object> post, Action<string, string> log, HangarModule hangar, Action<string> openUrl)
    {
        _owner = owner; _dir = settingsDir; _post = post; _log = log; _hangar = hangar; _openUrl = openUrl;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZENSAVIO/0.1");
        _hangar.Service.Changed += () => Interlocked.Exchange(ref _aircraftDirty, 1);
    }

    /// <summary>The user name, whether a refresh is running, and the briefed departure and destination, for the deck.</summary>
    public (string, bool, string, string) ForDeck()
    {
        lock (_gate)
            return (_s.Username ?? "", _busy.Length > 0, _briefing?.Origin.Icao ?? "", _briefing?.Destination.Icao ?? "");
    }

    private string SettingsPath => System.IO.Path.Combine(_dir, "dispatch.json");

    private string OfpPath => System.IO.Path.Combine(_dir, "dispatch-ofp.txt");

    /// <summary>
    /// Reads a flight plan file into a loaded plan, or names why it cannot. Fixes without coordinates are placed through <paramref name="where"/>
    /// when it knows them, and the end airports are added when the fixes do not already start and end there.
    /// </summary>
    public static (LoadedPln?, string?) FromPln(FlightPlanFile f, string fileName, DateTime now, AirportPlace? where = null)
    {
        var codes = f.Airports.Select(a => a.Icao).Where(c => AirportCode.IsAnyCase(c)).ToList();
        // Two fixes count as the same place when both latitude and longitude differ by under 0.02
        // degrees.
        static bool At(PlnFix x, double lat, double lon) => Math.Abs(x.Lat - lat) < 0.02 && Math.Abs(x.Lon - lon) < 0.02;
        if (codes.Count < 2) return (null, fileName + " has no departure and destination airport ZENSAVIO can read.");
        // Keeps at most twenty airports: the first nineteen plus the last, so the destination
        // survives. With 25 codes, codes[0..18] and codes[24] remain.
        if (codes.Count > 20) codes = codes.Take(19).Append(codes[^1]).ToList();

        var fixes = new List<PlnFix>();
        // At most the first 1000 fixes of the file are read.
        foreach (var fix in (f.Fixes ?? Array.Empty<PlnFix>()).Take(1000))
        {
            var placed = fix;
            if (!double.IsFinite(fix.Lat) || !double.IsFinite(fix.Lon))
            {
                // A fix with no usable coordinates is skipped when there is no lookup or the
                // lookup does not know its ident.
                if (where is null || !where(fix.Ident, out var lat, out var lon)) continue;
                placed = fix with { Lat = lat, Lon = lon };
                // A fix placed by lookup that lands on the previous fix is dropped as a repeat.
                // Fixes that came with their own coordinates are always kept.
                if (fixes.Count > 0 && At(fixes[^1], lat, lon)) continue;
            }

            fixes.Add(placed);
        }

        if (where is not null)
        {
            // The departure airport is put first only when the lookup knows it and the route does
            // not already start within 0.02 degrees of it. The destination follows the same rule
            // at the end.
            if (where(codes[0], out var depLat, out var depLon) && (fixes.Count == 0 || !At(fixes[0], depLat, depLon)))
                fixes.Insert(0, new PlnFix(codes[0], "Airport", depLat, depLon, 0));
            if (where(codes[^1], out var arrLat, out var arrLon) && (fixes.Count == 0 || !At(fixes[^1], arrLat, arrLon)))
                fixes.Add(new PlnFix(codes[^1], "Airport", arrLat, arrLon, 0));
        }

        return (new LoadedPln(fileName, f.Title, codes, TidyNames(fixes), f.CruiseFt, now), null);
    }

    /// <summary>Renames waypoints whose idents are empty, not plain letters and digits, or mostly numbers to WP1, WP2 and so on; airports keep theirs.</summary>
    public static List<PlnFix> TidyNames(IReadOnlyList<PlnFix> fixes)
    {
        // Holds every existing ident, so a generated WPn never clashes with a real waypoint's
        // name.
        var taken = new HashSet<string>(fixes.Select(f => f.Ident ?? ""), StringComparer.OrdinalIgnoreCase);
        var tidy = new List<PlnFix>(fixes.Count);
        var serial = 0;
        foreach (var fix in fixes)
        {
            var id = fix.Ident ?? "";
            var airport = fix.Type.Equals("Airport", StringComparison.OrdinalIgnoreCase);
            // Idents with three or more digits count as unreadable, so a name like AB123 is
            // renamed, but AB12 is kept.
            var unreadable = id.Length == 0 || !id.All(char.IsAsciiLetterOrDigit) || id.Count(char.IsAsciiDigit) >= 3;
            // Airports are never renamed, even when their code would count as unreadable.
            if (!airport && unreadable)
            {
                string name;
                // The serial keeps rising past taken names. A fix already named WPn may take that
                // same name back, because the clash is with itself.
                do name = "WP" + ++serial;
                while (taken.Contains(name) && !id.Equals(name, StringComparison.OrdinalIgnoreCase));
                tidy.Add(fix with { Ident = name });
            }
            else
            {
                tidy.Add(fix);
            }
        }

        return tidy;
    }

    /// <summary>The length of a route along its fixes, in nautical miles.</summary>
    public static double RouteNm(IReadOnlyList<PlnFix> f)
    {
        var nm = 0d;
        for (var i = 0; i + 1 < f.Count; i++)
            nm += ZensaVio.Debrief.Geo.Nm(f[i].Lat, f[i].Lon, f[i + 1].Lat, f[i + 1].Lon);
        return nm;
    }

    /// <summary>The length of each leg between consecutive stops along the fixes, or null when a stop is not found among them in order.</summary>
    public static List<double>? LegsAlong(IReadOnlyList<PlnFix> fixes, IReadOnlyList<string> stops)
    {
        if (stops.Count < 2 || fixes.Count < 2) return null;
        // With only two stops the whole route is one leg, and the idents are not checked against
        // the stops.
        if (stops.Count == 2) return [RouteNm(fixes)];
        var at = new List<int>();
        var from = 0;
        foreach (var stop in stops)
        {
            var k = from;
            while (k < fixes.Count && fixes[k].Ident != stop) k++;
            // A stop missing after the previous stop's position means the fixes do not follow the
            // stops in this order.
            if (k == fixes.Count) return null;
            at.Add(k);
            from = k + 1;
        }

        var legs = new List<double>();
        for (var i = 0; i + 1 < at.Count; i++)
            legs.Add(RouteNm(fixes.Skip(at[i]).Take(at[i + 1] - at[i] + 1).ToList()));
        return legs;
    }

    private LoadedPln? PlnFor(IReadOnlyList<string> codes)
    {
        LoadedPln? pln;
        lock (_gate) pln = _s.Pln;
        // The saved plan counts only when its codes equal the given ones, in the same order and
        // case.
        return pln is null || pln.Fixes.Count < 2 || !pln.Codes.SequenceEqual(codes) ? null : pln;
    }

    // The plan of the flight leaving from, or arriving at, a place within ten miles of the given position.
    public ZensaVio.Debrief.PlanSnapshot? PlanFrom(double lat, double lon) => PlanNear(lat, lon, false);

    public ZensaVio.Debrief.PlanSnapshot? PlanTo(double lat, double lon) => PlanNear(lat, lon, true);

    /// <summary>
    /// The cruise the drafted flight asks for, in feet, or nothing when it asks for none.
    /// Without a figure in the draft, the briefing's cruise answers when the briefing flies the draft's first and last stops.
    /// </summary>
    public int? PlanCruiseFt()
    {
        Briefing? b;
        JsonElement? d;
        lock (_gate) (b, d) = (_briefing, _s.Draft);
        var codes = new List<string>();
        // Only three- or four-letter codes are used to decide whether the briefing matches the
        // draft.
        string? One(JsonElement e) => e.ValueKind == JsonValueKind.String && SimBrief.Code(e.GetString()) is { Length: 3 or 4 } s ? s : null;
        if (d is { ValueKind: JsonValueKind.Object } draft)
        {
            // A cruise typed into the draft always wins over the briefing's. A value like FL350
            // gives 35000. A plain number is taken as feet, and anything else gives null without
            // falling back to the briefing.
            if (draft.TryGetProperty("cruise", out var c) && c.ValueKind == JsonValueKind.String
                && SimBrief.Cruise(c.GetString()) is { Length: > 0 } v)
                return v.StartsWith("FL") ? int.Parse(v[2..]) * 100 : int.TryParse(v, out var ft) ? ft : null;
            if (draft.TryGetProperty("stops", out var s) && s.ValueKind == JsonValueKind.Array)
                foreach (var e in s.EnumerateArray())
                    if (One(e) is { } a)
                        codes.Add(a);
        }
        // Fewer than two readable stops means nothing contradicts the briefing, so its cruise is
        // used. Otherwise the briefing's origin and destination must match the first and last
        // stops, ignoring case.
        return b is { CruiseFt: > 0 } bb && (codes.Count < 2 || bb.Origin.Icao.Equals(codes[0], StringComparison.OrdinalIgnoreCase) && bb.Destination.Icao.Equals(codes[^1], StringComparison.OrdinalIgnoreCase))
            ? bb.CruiseFt : null;
    }

    private ZensaVio.Debrief.PlanSnapshot? PlanNear(double lat, double lon, bool arriving)
    {
        Briefing? b;
        JsonElement? d;
        LoadedPln? live;
        lock (_gate) (b, d, live) = (_briefing, _s.Draft, _s.Pln);
        var codes = new List<string>();
        string? One(JsonElement e) => e.ValueKind == JsonValueKind.String && SimBrief.Code(e.GetString()) is { Length: 3 or 4 } s ? s : null;
        if (d is { ValueKind: JsonValueKind.Object } dd && dd.TryGetProperty("stops", out var sp) && sp.ValueKind == JsonValueKind.Array)
            foreach (var e in sp.EnumerateArray())
                if (One(e) is { } a) codes.Add(a);
        // The briefing is used only when it flies the draft's ends, or when the draft names fewer
        // than two stops.
        var package = b is not null && (codes.Count < 2 || b.Origin.Icao.Equals(codes[0], StringComparison.OrdinalIgnoreCase) && b.Destination.Icao.Equals(codes[^1], StringComparison.OrdinalIgnoreCase));
        var field = package ? arriving ? b!.Destination : b!.Origin : null;
        // The briefing's field must have coordinates and lie within 10 nm. When it doesn't, the
        // draft's legs are checked next.
        if (package && field?.Lat is { } fl && field.Lon is { } fo && ZensaVio.Debrief.Geo.Nm(lat, lon, fl, fo) <= 10)
            return FromBriefing(b!);

        if (d is { ValueKind: JsonValueKind.Object } draft && draft.TryGetProperty("stops", out var st) && st.ValueKind == JsonValueKind.Array)
        {
            string Field(string p) => draft.TryGetProperty(p, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
            var idx = _hangar.Service.Index;
            var places = new List<ZensaVio.Debrief.Place>();
            foreach (var e in st.EnumerateArray())
            {
                var code = e.ValueKind == JsonValueKind.String ? SimBrief.Code(e.GetString()) : "";
                // Stops the hangar index cannot place are left out, so a leg can join two stops
                // that are not next to each other in the draft.
                if (AirportCode.Is(code) && idx.TryPlace(code, out var pl, out var po))
                    places.Add(new() { Icao = code, Name = idx.Name(code), Lat = pl, Lon = po });
            }

            for (var i = 0; i + 1 < places.Count; i++)
            {
                // Returns the first leg whose departure is within 10 nm when departing, or whose
                // arrival is when arriving. Later legs are not looked at.
                var one = arriving ? places[i + 1] : places[i];
                if (ZensaVio.Debrief.Geo.Nm(lat, lon, one.Lat!.Value, one.Lon!.Value) > 10) continue;
                var cr = SimBrief.Cruise(Field("cruise")) ?? "";
                var plan = new ZensaVio.Debrief.PlanSnapshot
                {
                    Source = "Plan form",
                    AircraftType = SimBrief.Code(Field("type")),
                    Reg = Field("reg"),
                    Flight = (SimBrief.Code(Field("airline")) + " " + Field("flight")).Trim(),
                    Origin = places[i],
                    Destination = places[i + 1],
                    CruiseFt = cr.StartsWith("FL") ? int.Parse(cr[2..]) * 100 : int.TryParse(cr, out var ft) ? ft : null,
                    Route = [[places[i].Lat!.Value, places[i].Lon!.Value], [places[i + 1].Lat!.Value, places[i + 1].Lon!.Value]],
                };
                // The loaded plan's fixes replace the straight two-point line only when the leg
                // has at least one fix between its ends.
                if (LegOf(live, [.. places.Select(s => s.Icao)], i) is { Count: > 2 } l)
                {
                    plan.Route = [.. l.Select(f => new[] { f.Lat, f.Lon })];
                    plan.RouteIds = [.. l.Select(f => f.Ident)];
                }

                return plan;
            }

            return null;
        }

        return null;
    }

    /// <summary>
    /// The fixes of the loaded plan from stop <paramref name="i"/> to the next one, both included. Null when no plan with fixes is loaded,
    /// its stops are not these codes, or the stops are not found among its fixes in order.
    /// </summary>
    internal static List<PlnFix>? LegOf(LoadedPln? pln, IReadOnlyList<string> codes, int i)
    {
        if (pln is null || pln.Fixes.Count < 2 || i < 0 || i + 1 >= codes.Count
            || !pln.Codes.Select(SimBrief.Code).SequenceEqual(codes.Select(SimBrief.Code), StringComparer.OrdinalIgnoreCase)) return null;
        var from = 0;
        int start = -1, end = -1;
        // Every stop up to i+1 is matched in order, each search starting after the previous match.
        // This way a leg's start and end cannot come from an earlier pass through the same
        // airport.
        for (var k = 0; k <= i + 1; k++)
        {
            var at = -1;
            for (var f = from; f < pln.Fixes.Count; f++)
                if (string.Equals(pln.Fixes[f].Ident, codes[k], StringComparison.OrdinalIgnoreCase)) { at = f; break; }
            if (at < 0) return null; // the filed fixes take the stops in another order: not this flight after all
            if (k == i) start = at;
            if (k == i + 1) end = at;
            from = at + 1;
        }

        // A leg whose end does not come after its start gives null rather than an empty or
        // backwards leg.
        return end > start ? [.. pln.Fixes.Skip(start).Take(end - start + 1)] : null;
    }

    /// <summary>
    /// Fly it again: loads the route just flown, from its first two airport codes and up to 250 route points, as the current flight plan.
    /// </summary>
    private void FlyAgain(JsonElement m)
    {
        // Only the first two codes of three or more characters are kept, so a multi-stop flight is
        // reloaded as a single departure and destination.
        var codes = Strings(m, "codes").Select(SimBrief.Code).Where(c => c.Length >= 3).Take(2).ToList();
        var fixes = new List<PlnFix>();
        if (m.TryGetProperty("fixes", out var fs) && fs.ValueKind == JsonValueKind.Array)
            foreach (var e in fs.EnumerateArray())
            {
                // Past 250 points the rest are skipped rather than breaking out of the loop. The
                // effect is the same: only the first 250 valid points are kept.
                if (fixes.Count >= 250 || e.ValueKind != JsonValueKind.Object) continue;
                var lat = e.TryGetProperty("lat", out var la) && la.ValueKind == JsonValueKind.Number ? la.GetDouble() : double.NaN;
                var lon = e.TryGetProperty("lon", out var lo) && lo.ValueKind == JsonValueKind.Number ? lo.GetDouble() : double.NaN;
                // Points outside the valid coordinate ranges are dropped before they can be
                // stored.
                if (!double.IsFinite(lat) || !double.IsFinite(lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180) continue;
                // The ident keeps letters, digits, spaces, dashes and underscores, at most twelve; an empty one takes a serial of its own.
                var id = e.TryGetProperty("id", out var ii) && ii.ValueKind == JsonValueKind.String ? ii.GetString() ?? "" : "";
                id = new string(id.Where(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '_').Take(12).ToArray()).Trim();
                // A point whose ident matches one of the two codes is marked as an airport, so
                // TidyNames keeps its name.
                var airport = codes.Contains(id, StringComparer.OrdinalIgnoreCase);
                // The serial here is the point's position in the list, and TidyNames may rename it
                // again. Fixes are rounded to six decimals, which is about 0.1 m.
                fixes.Add(new PlnFix(id.Length > 0 ? id : "WP" + (fixes.Count + 1), airport ? "Airport" : "Waypoint",
                    Math.Round(lat, 6), Math.Round(lon, 6), 0));
            }

        // Nothing is loaded without both ends and at least three points. A route flown with no
        // point between its ends is not offered again.
        if (codes.Count < 2 || fixes.Count < 3) return;
        var name = "The route you flew";
        var pln = new LoadedPln(name, "Fly it again", codes, TidyNames(fixes), 0, DateTime.UtcNow);
        // Replaces any plan loaded before. The change is saved and announced after the lock is
        // released.
        lock (_gate) _s.Pln = pln;
        Save();
        Changed();
        _log("info", $"Fly it again: {string.Join(" ", codes)} with the route flown, {fixes.Count} route points");
        _post("plnLoaded", new { title = name, codes, file = "", fixes = fixes.Count, nature = "flight" });
    }

    /// <summary>The flight the sim should plan: the draft's stops when it has two or more, otherwise the briefing's ends.</summary>
    public UiPlan? SimPlan()
    {
        Briefing? b;
        JsonElement? d;
        lock (_gate) (b, d) = (_briefing, _s.Draft);
        var codes = new List<string>();
        if (d is { ValueKind: JsonValueKind.Object } draft && draft.TryGetProperty("stops", out var fix) && fix.ValueKind == JsonValueKind.Array)
            foreach (var e in fix.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String && SimBrief.Code(e.GetString()) is { } c && AirportCode.Is(c)) codes.Add(c.ToUpperInvariant());
        var dep = SimBrief.Code(b?.Origin.Icao);
        var arr = SimBrief.Code(b?.Destination.Icao);
        if (codes.Count >= 2)
        {
            // The source is marked SimBrief only when the briefing's ends match the draft's first
            // and last stops. Otherwise the draft is labelled a form plan.
            var known = b is not null && AirportCode.Is(dep) && AirportCode.Is(arr)
                && string.Equals(dep, codes[0], StringComparison.OrdinalIgnoreCase) && string.Equals(arr, codes[^1], StringComparison.OrdinalIgnoreCase);
            // The middle stops are the draft's stops without the first and last.
            return new(codes[0], codes[^1], "", known ? "SimBrief" : "Plan a flight", [.. codes.Skip(1).Take(codes.Count - 2)]);
        }

        return b is not null && AirportCode.Is(dep) && AirportCode.Is(arr)
            ? new(dep!.ToUpperInvariant(), arr!.ToUpperInvariant(), "", "SimBrief", []) : null;
    }

    private string TypesPath => System.IO.Path.Combine(_dir, "simbrief-types.json");

    /// <summary>The airports in scope: the draft's stops, then the briefing's origin, destination and alternate, each once.</summary>
    public IReadOnlyList<string> PlanAirports()
    {
        Briefing? b;
        JsonElement? d;
        lock (_gate) (b, d) = (_briefing, _s.Draft);
        var keep = new List<string>();
        // Codes are compared ignoring case. The first spelling met is the one kept.
        void Keep(string? c) { if (SimBrief.Code(c) is { Length: 3 or 4 } s && !keep.Contains(s, StringComparer.OrdinalIgnoreCase)) keep.Add(s); }
        if (d is { ValueKind: JsonValueKind.Object } draft && draft.TryGetProperty("stops", out var stops) && stops.ValueKind == JsonValueKind.Array)
            foreach (var e in stops.EnumerateArray()) Keep(e.ValueKind == JsonValueKind.String ? e.GetString() : null);
        if (b is not null) { Keep(b.Origin.Icao); Keep(b.Destination.Icao); Keep(b.Alternate?.Icao); }
        return keep;
    }
}
