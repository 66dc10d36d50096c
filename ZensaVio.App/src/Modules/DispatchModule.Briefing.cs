using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ZensaVio.Dispatch;
using ZensaVio.Debrief;   // PlanSnapshot lives here now

namespace ZensaVio.App.Modules;

public sealed partial class DispatchModule
{
    /// <summary>
    /// What the fuel check needs: the route and the fuel, whether the pilot flies from a saved SimBrief plan or
    /// a draft they built.
    /// </summary>
    public PlanForChecks? ForChecks()
    {
        Briefing? b;
        System.Text.Json.JsonElement? draft;
        // Both are read under one lock, so the briefing and the draft come from the same moment.
        lock (_gate) { b = _briefing; draft = _s.Draft; }

        var codes = new List<string>();
        string type = "";
        if (draft is { ValueKind: JsonValueKind.Object } d)
        {
            if (d.TryGetProperty("stops", out var stops) && stops.ValueKind == JsonValueKind.Array)
                foreach (var stop in stops.EnumerateArray())
                    if (stop.ValueKind == JsonValueKind.String && SimBrief.Code(stop.GetString()) is { Length: 3 or 4 } c) codes.Add(c);
            if (d.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String) type = SimBrief.Code(t.GetString());
        }
        // The saved plan's own figures win over the draft: its type, units and start-of-the-block fuel, and the
        // fixes with their predicted fuel. But only for the route the draft names: a plan left over from another
        // flight is no guide to this one.
        if (b != null && (codes.Count < 2 || b.Origin.Icao.Equals(codes[0], StringComparison.OrdinalIgnoreCase) &&
            b.Destination.Icao.Equals(codes[^1], StringComparison.OrdinalIgnoreCase)))
        {
            var pts = new List<PlanFuelPoint>();
            if (b.Origin.Lat is { } la && b.Origin.Lon is { } lo && b.Fuel.PlanTakeoff is { } off) pts.Add(new PlanFuelPoint(la, lo, off));
            // The origin is already the first point, with takeoff fuel, so a fix named for it is
            // left out rather than added twice.
            pts.AddRange(b.Fixes.Where(f => f.FuelOnboard is not null && f.Ident != b.Origin.Icao)
                .Select(f => new PlanFuelPoint(f.Lat, f.Lon, f.FuelOnboard!.Value)));
            return new PlanForChecks(
                b.AircraftType, b.Origin.Icao, b.Origin.Lat, b.Origin.Lon,
                b.Units == "lb" ? "lb" : "kg", pts,
                // The top of descent, null when the plan has none.
                b.Tod is { } tod ? (tod.Lat, tod.Lon) : null);
        }
        // Fewer than two stops cannot make a route, and with no matching plan there is nothing to
        // check.
        if (codes.Count < 2) return null;   // nothing to check against
        // Only the departure is placed: the draft carries no fuel figures of its own.
        bool placed = _hangar.Service.Index.TryPlace(codes[0], out var lat, out var lon);
        // A departure the index cannot place is given a null position rather than 0,0.
        return new PlanForChecks(type, codes[0], placed ? lat : null, placed ? lon : null, "kg",
            Array.Empty<PlanFuelPoint>(), null);
    }

    /// <summary>A short line about the destination's weather for the reply form. If there is no plan, or no
    /// report is at hand yet, this says so in its own words.</summary>
    public string DestinationWeatherWords()
    {
        string dest = RouteForWidgets()?.Dest ?? "";
        if (dest.Length == 0) return "There's no destination in your plan";

        Briefing? b;
        lock (_gate) b = _briefing;
        // The plan's own destination weather is used only when the plan's destination is the one
        // the route shows now.
        if (b != null && b.Destination.Icao.Equals(dest, StringComparison.OrdinalIgnoreCase) && b.Destination.Wx is { } planned)
            return WeatherWords(dest, planned);

        LiveMetar? live = null;
        bool fresh;
        lock (_wxCache)
            fresh = _wxCache.TryGetValue(dest, out var kept) && DateTime.UtcNow - kept.Item1 < WxFresh && (live = kept.Item2) != null;
        if (fresh && Metar.Decode(live!.Raw) is { } report) return WeatherWords(dest, report);

        // The fetch runs in the background and this call returns at once, so the caller asks again
        // once the report has had time to arrive.
        _ = Task.Run(() => FetchDestinationWeatherAsync(dest));
        return "Asking for the destination weather now. Ask again in a moment";
    }

    /// <summary>A report as it is said: the airport's letters, the wind, the visibility, the weather and the QNH.</summary>
    private static string WeatherWords(string icao, MetarReport m)
    {
        var words = new List<string> { "Weather at " + string.Join(" ", icao.ToUpperInvariant().ToCharArray()) };
        words.Add(m.WindDir is { } dir ? $"wind {dir:000} degrees, {m.WindKt} knots" + (m.GustKt is { } g ? $", gusting {g}" : "")
            : m.WindKt > 0 ? $"wind variable, {m.WindKt} knots" : "wind calm");
        if (m.Visibility.Length > 0) words.Add("visibility " + m.Visibility);
        if (m.Condition.Length > 0) words.Add(m.Condition.ToLowerInvariant());
        if (m.QnhHpa is { } q) words.Add($"QNH {q}");
        return string.Join(", ", words);
    }

    /// <summary>Fetches the destination's live report into the kept ones, so the next ask answers from it.</summary>
    private async Task FetchDestinationWeatherAsync(string icao)
    {
        try { await LiveWx(icao, force: false); }
        catch (Exception e) { _log("info", $"the destination weather for {icao} could not be fetched: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>Posts the kept weather layer where the page holds an older one, and fetches a new one once it is
    /// stale, one fetch at a time.</summary>
    /// <param name="pageHas">The time stamp of the layer the page already shows.</param>
    private void WeatherLayerNow(string pageHas = "")
    {
        (DateTime At, List<WxStation> List)? have;
        lock (_gate) have = _wxLayer;
        // Posting depends only on the page's stamp matching the kept layer's round-trip "o" text,
        // so a page that already shows this layer gets nothing new, while an empty stamp always
        // gets the kept layer.
        if (have is { } shown && shown.At.ToString("o") != pageHas) PostWeatherLayer(shown.At, shown.List);
        // A fresh layer needs no fetch. A stale one is still posted above first, so the page shows
        // something while the new one is fetched.
        if (have is { } held && DateTime.UtcNow - held.At < WxFresh) return;

        // The busy flag is checked and set under the lock, so two callers cannot both start a
        // fetch; it is cleared in the finally whatever the fetch does.
        lock (_gate)
        {
            if (_wxLayerBusy) return;
            _wxLayerBusy = true;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var list = await WeatherLayer.FetchAsync(_http, default);
                var at = DateTime.UtcNow;
                if (list.Count == 0)
                {
                    _log("warn", "the weather layer's file had no airport reports ZENSAVIO could read (the service may have changed its columns)");
                    // The error goes to the page only when nothing was held before, so a page
                    // already showing an older layer keeps it instead of an error.
                    if (have is null)
                        _post("weatherLayer", new { ok = false, error = "The weather service sent nothing ZENSAVIO could read. Try again later." });
                    return;
                }
                lock (_gate) _wxLayer = (at, list);
                _log("info", $"the weather layer: {list.Count} airport reports");
                PostWeatherLayer(at, list);
            }
            catch (Exception e)
            {
                // Network, timeout and I/O failures are reported as "could not be reached"; any
                // other exception is taken as an unreadable reply.
                bool unreachable = e is HttpRequestException or TaskCanceledException or IOException;
                _log("warn", $"the weather layer could not be {(unreachable ? "fetched" : "read")}: {e.GetType().Name}: {e.Message}");
                _post("weatherLayer", new
                {
                    ok = false,
                    error = unreachable
                        ? "The weather service could not be reached. Try again in a moment."
                        : "The weather service sent something ZENSAVIO could not read. Try again later."
                });
            }
            finally
            {
                lock (_gate) _wxLayerBusy = false;
            }
        });
    }

    private void PostWeatherLayer(DateTime at, List<WxStation> list) =>
        _post("weatherLayer", new
        {
            ok = true,
            at = at.ToString("o"),
            stations = list.Select(s => new object[] { s.Icao, s.Lat, s.Lon, s.Category, s.WindDir, s.WindKt, s.GustKt })
        });

    public Func<string, (int, int)?>? SimWindAt { get; set; }

    public Action<double, double, Action<bool, string>>? LoadAircraft { get; set; }

    /// <summary>
    /// Writes a briefing's loadable figures into the aircraft through the sim link: the ramp fuel and the payload,
    /// both in lb.
    /// </summary>
    public void LoadIntoAircraft(Action<bool, string>? done = null)
    {
        Briefing? b;
        lock (_gate) b = _briefing;
        if (b == null)
        {
            done?.Invoke(false, "Get your SimBrief plan first: its fuel and payload are what is loaded.");
            return;
        }
        // The briefing's fuel is in its own units (kg or lb). The sim writes lb, so a kg briefing is converted first.
        double lbPerUnit = b.Units == "lb" ? 1.0 : 2.20462;
        // The ramp figure when the plan has one, else the plan's block estimate.
        double fuel = ((b.Fuel.Ramp ?? (b.Fuel.PlanTakeoff + (b.Fuel.Taxi ?? 0)) ?? 0) * lbPerUnit);
        double payload = (b.Weights.Payload ?? 0) * lbPerUnit;
        // Zero or less is refused, so the sim is never told to empty the tanks.
        if (fuel <= 0) { done?.Invoke(false, "This SimBrief plan has no fuel figure to load."); return; }
        if (LoadAircraft is null) { done?.Invoke(false, "ZENSAVIO has no sim link."); return; }
        _log("info", $"loading SimBrief's fuel ({fuel:#,0} lb) and payload ({payload:#,0} lb) into the aircraft");
        // A caller with no callback still gets a no-op one, so the sim link always has something
        // to call back.
        LoadAircraft(fuel, payload, done ?? ((_, _) => { }));
    }

    public event Action? BriefingArrived;

    /// <summary>The weight unit the fuel is shown in: the aircraft type's own choice where it is kg or lb, else
    /// the briefing's.</summary>
    public string FuelUnits()
    {
        lock (_gate)
        {
            string type = _briefing?.AircraftType ?? "";
            if (type.Length == 0 && _s.Draft is { ValueKind: JsonValueKind.Object } d
                && d.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                type = t.GetString() ?? "";
            string key = ZensaVio.Dispatch.BriefUnits.TypeKey(type);
            // Only kg or lb from the type's own choice is used; any other weight value falls back
            // to the briefing's units.
            if (key is { Length: > 0 } && _s.Units.TryGetValue(key, out var set) && set.Weight is "kg" or "lb")
                return set.Weight;
            return _briefing?.Units == "lb" ? "lb" : "kg";
        }
    }

    /// <summary>Which units the open briefing's aircraft flies in. When there is no briefing, the draft's own
    /// type keys them, then a kg/jet default: the page asks for this before a plan exists.</summary>
    public ZensaVio.Dispatch.BriefUnits UnitsNow()
    {
        lock (_gate)
        {
            string type = _briefing?.AircraftType ?? "";
            if (type.Length == 0 && _s.Draft is { ValueKind: JsonValueKind.Object } d
                && d.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                type = t.GetString() ?? "";
            string key = ZensaVio.Dispatch.BriefUnits.TypeKey(type);
            // A type's kept units are returned whole, without the kg/lb check FuelUnits applies.
            if (key is { Length: > 0 } && _s.Units.TryGetValue(key, out var set)) return set;
            // This default is used whenever the type has no kept units, so its weight follows the
            // briefing, kg when there is none.
            return new ZensaVio.Dispatch.BriefUnits(_briefing?.Units == "lb" ? "lb" : "kg",
                "weight", "jet", "ft", "nm", "kt", "C", "hPa", "utc");
        }
    }

    /// <summary>
    /// What a window following this plan draws it along: the route in order, its airports, and when it was loaded.
    /// Null where the route cannot be placed.
    /// </summary>
    public WidgetRoute? RouteForWidgets()
    {
        Briefing? b;
        System.Text.Json.JsonElement? draft;
        lock (_gate) { b = _briefing; draft = _s.Draft; }

        var codes = new List<string>();
        if (draft is { ValueKind: JsonValueKind.Object } d)
            if (d.TryGetProperty("stops", out var stops) && stops.ValueKind == JsonValueKind.Array)
                foreach (var stop in stops.EnumerateArray())
                    if (stop.ValueKind == JsonValueKind.String && SimBrief.Code(stop.GetString()) is { Length: 3 or 4 } c) codes.Add(c);
        // Without two stops from the draft, whatever the briefing alone gives is shown, including
        // null.
        if (codes.Count < 2) return WidgetsFromBriefing(b);
        // The OFP shows the one that was fetched: a briefing on disk that names other airports is for a plan that
        // has been replaced, and showing it would put the route of one flight and the fuel of another into one window.
        if (b != null && b.Origin.Icao.Equals(codes[0], StringComparison.OrdinalIgnoreCase)
            && b.Destination.Icao.Equals(codes[^1], StringComparison.OrdinalIgnoreCase))
        {
            var shown = WidgetsFromBriefing(b);
            if (shown is not null) return shown;   // else the draft's airports are drawn below
        }

        // The stops between departure and destination. For A, B, C, D this gives B, C; with
        // exactly two stops it is empty.
        var middle = codes.Skip(1).Take(codes.Count - 2).ToList();

        // A .pln's fixes are the route, so where one is loaded for these airports its positions are what draws it.
        var pln = PlnFor(codes);
        // A matching .pln is preferred over the index, because its fixes are the route itself and
        // not just its airports.
        if (pln is not null)
        {
            string dest = codes[^1];
            return new WidgetRoute(dest, pln.Fixes.Select(f => (f.Lat, f.Lon)).ToList(), null,
                pln.Fixes.Select(f => f.Ident).ToList(), middle, null, null, null, pln.LoadedAt);
        }

        // Else the draft's airports, placed by Hangar's index.
        var index = _hangar.Service.Index;
        var pts = new List<(double Lat, double Lon)>();
        foreach (string c in codes)
            if (index.TryPlace(c, out double la, out double lo)) pts.Add((la, lo));
            else return null;   // one the index cannot place refuses the whole route
        string to = codes[^1];
        return new WidgetRoute(to, pts, null,
            codes, middle, null, null, null, null);
    }

    /// <summary>
    /// The briefing as a window draws it: the origin, the fixes on the route and the destination, named, with the
    /// top of descent and the planned fuel at each point where the plan gives it for all. Null when the briefing
    /// cannot place both its airports.
    /// </summary>
    private static WidgetRoute? WidgetsFromBriefing(Briefing? b)
    {
        if (b is null || b.Origin.Lat is not { } olat || b.Origin.Lon is not { } olon
            || b.Destination.Lat is not { } dlat || b.Destination.Lon is not { } dlon) return null;
        var fixes = b.Fixes.Where(f => OnRoute(b, f)).ToList();
        var lb = b.Units == "lb" ? 1.0 : 2.20462;
        List<int?> fuel = [b.Fuel.PlanTakeoff, .. fixes.Select(f => f.FuelOnboard), b.Fuel.Landing];
        return new WidgetRoute(b.Destination.Icao,
            [(olat, olon), .. fixes.Select(f => (f.Lat, f.Lon)), (dlat, dlon)],
            b.Destination.ElevationFt,
            [b.Origin.Icao, .. fixes.Select(f => f.Ident), b.Destination.Icao],
            [],
            b.Tod is { } tod ? (tod.Lat, tod.Lon) : null,
            fuel.All(f => f is not null) ? [.. fuel.Select(f => f!.Value * lb)] : null,
            b.Fuel.Landing * lb,
            b.LoadedAt);
    }

    /// <summary>A fix that is a point of the route between the airports: placed, and not one of the airports itself.</summary>
    private static bool OnRoute(Briefing b, BriefFix f)
        => double.IsFinite(f.Lat) && double.IsFinite(f.Lon) && f.Ident.Length > 0
           && f.Ident != b.Origin.Icao && f.Ident != b.Destination.Icao;

    private static double[] RoutePoint(BriefFix f) => [f.Lat, f.Lon];

    /// <summary>Whether the fix gives the time since take-off and the height it is planned at.</summary>
    private static bool HasProfilePoint(BriefFix f) => f.TimeTotalS is not null && f.AltFt is not null;

    /// <summary>The height profile's point at the fix: seconds since take-off, and feet.</summary>
    private static double[] ProfilePoint(BriefFix f) => [f.TimeTotalS!.Value, f.AltFt!.Value];

    /// <summary>The briefing as the debrief keeps it: the route, the height profile over the flight time, the
    /// times, fuel, weights and the destination's wind.</summary>
    private static PlanSnapshot FromBriefing(Briefing b)
    {
        // OnRoute filters the fixes, and this filtered list feeds both the route and the profile,
        // so they stay consistent.
        var fixes = b.Fixes.Where(f => OnRoute(b, f)).ToList();

        var route = new List<double[]>();
        if (b.Origin.Lat is { } olat && b.Origin.Lon is { } olon) route.Add(new[] { olat, olon });
        route.AddRange(fixes.Select(RoutePoint));
        if (b.Destination.Lat is { } dlat && b.Destination.Lon is { } dlon) route.Add(new[] { dlat, dlon });

        // The profile starts at time 0 at the origin's elevation, or 0 ft when that is unknown.
        var profile = new List<double[]> { new double[] { 0, b.Origin.ElevationFt.GetValueOrDefault() } };
        profile.AddRange(fixes.Where(HasProfilePoint).Select(ProfilePoint));
        // A closing point at the destination is added only when the last fix falls before the
        // airborne time, so time never runs backwards. Fixes after it are kept.
        if (b.Times.EnrouteS is { } air && profile[^1][0] < air)
            profile.Add(new double[] { air, b.Destination.ElevationFt.GetValueOrDefault() });

        return new PlanSnapshot
        {
            Source = "SimBrief",
            Flight = b.Airline.Length > 0 && b.FlightNumber.Length > 0 ? b.Airline + " " + b.FlightNumber : b.Callsign,
            AircraftType = b.AircraftType,
            Reg = b.Reg,
            Units = b.Units,
            Origin = SnapAirport(b.Origin),
            Destination = SnapAirport(b.Destination),
            OriginRunway = b.Origin.Runway,
            DestinationRunway = b.Destination.Runway,
            DestinationRunwayHeading = b.Destination.RunwayWind?.Heading,
            CruiseFt = b.CruiseFt,
            BlockS = b.Times.BlockS,
            AirS = b.Times.EnrouteS,
            Out = SnapTime(b.Times.Out),
            Off = SnapTime(b.Times.Off),
            On = SnapTime(b.Times.On),
            In = SnapTime(b.Times.In),
            FuelTrip = b.Fuel.Trip,
            FuelBlock = b.Fuel.Trip + b.Fuel.Taxi.GetValueOrDefault(),
            RouteNm = b.RouteDistanceNm,
            Payload = b.Weights.Payload,
            Zfw = b.Weights.Zfw,
            Tow = b.Weights.Tow,
            MaxTow = b.Weights.MaxTow,
            MaxLdw = b.Weights.MaxLdw,
            AvgWindComp = b.AvgWindComp,
            AvgWindDir = b.AvgWindDir,
            AvgWindKt = b.AvgWindKt,
            Route = route,
            Profile = profile,
            DestWindDir = b.Destination.Wx?.WindDir,
            DestWindKt = b.Destination.Wx?.WindKt,
            DestGustKt = b.Destination.Wx?.GustKt,
        };
    }

    /// <summary>
    /// Reads the kept settings, the kept plan and the kept SimBrief aircraft list, and fetches the list again when
    /// it is missing or more than a day old.
    /// </summary>
    public void Start()
    {
        try
        {
            if (File.Exists(SettingsPath))
                _s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(SettingsPath), Json) ?? new Saved();
        }
        catch (Exception e) { _log("warn", $"dispatch.json could not be read, starting empty: {e.Message}"); _s = new Saved(); }

        try
        {
            // The plan is kept, not just its id: the OFP is read back from this file, so a restart does not erase it.
            if (_s.PlanSource.Length > 0 && File.Exists(OfpPath))
            {
                var b = SimBrief.Read(File.ReadAllText(OfpPath), _s.PlanSource).Item1;
                // The load time comes from the saved settings because the OFP file does not carry
                // it.
                _briefing = b is null ? null : b with { LoadedAt = _s.PlanLoadedAt };
            }
        }
        catch (Exception e) { _log("warn", $"dispatch-ofp.txt could not be read, starting without the kept plan: {e.Message}"); }

        try
        {
            if (File.Exists(TypesPath)) _simbriefTypes = AircraftTypes.ParseSimBrief(File.ReadAllText(TypesPath));
        }
        catch (Exception e)
        {
            // A corrupt local cache is a warning, not a failure: the types are fetched again below.
            System.Diagnostics.Trace.TraceWarning("dispatch: the kept SimBrief aircraft list could not be read, so it is fetched again: " + e.GetType().Name + ": " + e.Message);
        }
        // A missing types file reads as a very old write time, so an empty list or a missing file
        // both trigger a refresh, as does a copy more than a day old.
        if (_simbriefTypes.Count == 0 || DateTime.UtcNow - File.GetLastWriteTimeUtc(TypesPath) > TimeSpan.FromDays(1))
            _ = System.Threading.Tasks.Task.Run(RefreshTypes);
    }

    /// <summary>Keeps or clears an aircraft type's own units, as the page sent them.</summary>
    /// <param name="msg">The client message.</param>
    private void SetUnits(JsonElement msg)
    {
        string type = BriefUnits.TypeKey(Str(msg, "aircraft"));
        if (type.Length == 0) { _log("warn", "units: the briefing has no aircraft type to keep them for"); return; }
        BriefUnits? set = msg.TryGetProperty("units", out var u) && u.ValueKind == JsonValueKind.Object ? BriefUnits.Clean(u) : null;
        // Null covers both "the page cleared the type's choice" and "the page sent no units field at all"; a present
        // but unreadable units field is reported rather than taken as a clear.
        if (msg.TryGetProperty("units", out var unitsField) && unitsField.ValueKind == JsonValueKind.Object && set is null)
        { _log("warn", $"units: the page sent a choice for {type} that is not one of the known units"); return; }
        lock (_gate)
        {
            // Types already kept may always be updated; new ones stop at 200 so the saved file
            // stays bounded.
            if (set is null) _s.Units.Remove(type);
            else if (_s.Units.ContainsKey(type) || _s.Units.Count < 200) _s.Units[type] = set;
            else { _log("warn", $"units: 200 aircraft types already have their own units; {type} was not kept"); return; }
        }
        // Saving and notifying happen outside the lock, and only after a change was actually made.
        Save();
        Changed();
    }
}
