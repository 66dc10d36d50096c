using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Win32;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Shared;

namespace ZensaVio.App.Modules;

public sealed partial class DispatchModule
{
    /// <summary>
    /// A SimBrief plan, picked from the disk with the file dialog. A file too big to be a plan is turned away; one
    /// that reads is used the same way any other SimBrief plan is.
    /// </summary>
    void LoadFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Load a SimBrief plan - in SimBrief, Download, then the XML file",
            Filter = "SimBrief plan (*.xml)|*.xml|All files|*.*",
        };
        if (dlg.ShowDialog(_owner) != true) return;
        try
        {
            var info = new FileInfo(dlg.FileName);
            // Checked before reading, so a huge file is never pulled into memory.
            if (info.Length > 20_000_000)
            {
                Notice("SimBrief", "That file is too big to be a SimBrief plan.", "warn");
                return;
            }
            var xml = File.ReadAllText(dlg.FileName);
            var (plan, err) = SimBrief.Read(xml, info.Name);
            if (plan is null) { Notice("SimBrief", err, "warn"); return; }
            Use(plan, xml, info.Name);
        }
        catch (Exception ex) { Notice("SimBrief", "That file could not be read: " + ex.Message, "warn"); }
    }

    /// <summary>
    /// Is the plan that was just chosen the one already being flown - by its time of generation, its id and its two
    /// airports. A plan with no time on it is never the same twice.
    /// </summary>
    public static bool SamePlan(Briefing? had, Briefing got)
        => had is not null && got.GeneratedAt is { } at && had.GeneratedAt == at
            && had.StaticId == got.StaticId && had.Origin.Icao == got.Origin.Icao && had.Destination.Icao == got.Destination.Icao;

    void Use(Briefing plan, string raw, string source)
    {
        // The plan and its source are swapped under the same gate, so a reader never sees one
        // without the other.
        lock (_gate) { _briefing = plan; _s.PlanSource = source; _s.PlanLoadedAt = plan.LoadedAt; }
        // kept next to the settings, so the plan comes up again the next time ZENSAVIO opens - the pilot picks up
        // where he was left, and does not load the SimBrief XML again for the same flight
        try
        {
            // The plan is written to a temporary file and then moved over the old one, so a failed
            // write does not leave a half-written plan for the next start.
            lock (_saveGate) { File.WriteAllText(OfpPath + ".tmp", raw); File.Move(OfpPath + ".tmp", OfpPath, true); }
        }
        catch (Exception ex) { _log("warn", "the SimBrief plan could not be kept for next time: " + ex.Message); }
        Save();
        _log("info", $"SimBrief plan {plan.Origin.Icao} to {plan.Destination.Icao} ({plan.AircraftType}) from {source}, {plan.Fixes.Count} fixes");
        Changed();
        _post("briefingLoaded", new { });
        // A handler that throws is logged here, so the load that has already happened still
        // counts.
        try { BriefingArrived?.Invoke(); } catch (Exception ex) { _log("error", "a SimBrief plan's arrival could not be passed on: " + ex.GetType().Name + ": " + ex.Message); }
    }

    // The coordinates of the airports the screen asks for, from the Hangar's airport index. A code not in it gets no
    // line. While the index is still loading, the answer waits for it, up to half a minute.
    void Lookup(JsonElement m)
    {
        var codes = Strings(m, "codes").Take(20).ToList();
        // Polls every half second, up to 60 times (30 s). The answer is sent even if the index
        // never loads, and then holds only the codes it can place.
        if (!_hangar.Service.IndexLoaded) { _ = Task.Run(async () => { for (var i = 0; i < 60 && !_hangar.Service.IndexLoaded; i++) await Task.Delay(500); Answer(codes); }); return; }
        Answer(codes);
    }

    // Where a race's start and finish are, read through the same index as any other airport code, answered once the
    // index is loaded.
    void RaceEnds(JsonElement m)
    {
        // The seq number is echoed back in the answer, so the screen can match it to its request;
        // it is 0 when missing or not an int.
        var seq = m.TryGetProperty("seq", out var s) && s.TryGetInt32(out var v) ? v : 0;
        var start = Str(m, "start"); var finish = Str(m, "finish");
        // The same wait as Lookup, but 360 tries, up to three minutes.
        if (!_hangar.Service.IndexLoaded) { _ = Task.Run(async () => { for (var i = 0; i < 360 && !_hangar.Service.IndexLoaded; i++) await Task.Delay(500); Answer(); }); return; }
        Answer();
        void Answer() => _post("raceEnds", new { seq, start = Pl(_hangar.Service.Index, start), finish = Pl(_hangar.Service.Index, finish) });
    }

    void Answer(List<string> codes)
    {
        var ix = _hangar.Service.Index;
        var hit = new Dictionary<string, object?>();
        foreach (var code in codes)
            if (ix.TryPlace(code, out var lat, out var lon)) hit[code] = new { name = ix.Name(code), lat, lon };
        _post("airports", hit);
    }

    // A .pln picked from the disk, loaded into Dispatch. The screen is told the file's name, its airports, its cruise
    // and how many route points it has.
    void LoadPln()
    {
        var open = new OpenFileDialog { Filter = "MSFS flight plan (*.pln)|*.pln", Title = "Load a flight plan" };
        if (open.ShowDialog(_owner) != true) return;
        var name = Path.GetFileName(open.FileName);
        try
        {
            if (new FileInfo(open.FileName).Length > 2_000_000) { Notice("Flight plan", name + " is too big to be a flight plan.", "warn"); return; }
            // TryPlace is handed over so FromPln can place the plan's airports through the
            // Hangar's index.
            var (plan, err) = FromPln(Pln.Parse(File.ReadAllText(open.FileName), open.FileName), name, DateTime.UtcNow, _hangar.Service.Index.TryPlace);
            if (plan is null) { Notice("Flight plan", err, "warn"); return; }
            lock (_gate) _s.Pln = plan;
            Save(); Changed();
            _log("info", $"loaded {name}: {string.Join(" ", plan.Codes)}, {plan.Fixes.Count} route points");
            // The cruise text is empty when the plan has no cruise above zero, or when
            // SimBrief.Cruise gives null.
            var cruise = plan.CruiseFt > 0 ? SimBrief.Cruise(plan.CruiseFt.ToString(CultureInfo.InvariantCulture)) ?? "" : "";
            _post("plnLoaded", new { name, codes = plan.Codes, cruise, points = plan.Fixes.Count });
        }
        catch (Exception ex) { _log("warn", name + " could not be read as a flight plan: " + ex.Message); Notice("Flight plan", name + " could not be read as a flight plan. Is it an MSFS .pln?", "warn"); }
    }

    /// <summary>A .pln the pilot picks, for a challenge's zone or a race's start: its path, or null when none is picked.</summary>
    public string? OpenPln()
    {
        var open = new OpenFileDialog { Filter = "MSFS flight plan (*.pln)|*.pln", Title = "Load a flight plan" };
        return open.ShowDialog(_owner) == true ? open.FileName : null;
    }

    // A race's own route: its stops, placed by the airport index or else by the race's own leg points, with each leg's
    // inner points after the stop it starts from. A stop that cannot be placed at all drops the race route.
    public void SetRaceRoute(IReadOnlyList<string> codes, IReadOnlyList<(int Leg, IReadOnlyList<(string Code, double Lat, double Lon)> Path)> legs)
    {
        // Drops only a race route that is already held. A wing route of any other kind is left
        // alone.
        if (legs.Count == 0 || codes.Count < 2) { lock (_gate) if (_wingPln is { File: "Race route" }) _wingPln = null; return; }
        var ix = _hangar.Service.Index;
        var fixes = new List<PlnFix>();
        for (var i = 0; i < codes.Count; i++)
        {
            if (!ix.TryPlace(codes[i], out var lat, out var lon))
            {
                // Falls back to the first leg point with the same code, ignoring case. A missing
                // match gives a default tuple with a null Code.
                var (pCode, pLat, pLon) = legs.SelectMany(l => l.Path).FirstOrDefault(p => p.Code.Equals(codes[i], StringComparison.OrdinalIgnoreCase));
                if (pCode is null) { lock (_gate) if (_wingPln is { File: "Race route" }) _wingPln = null; _log("warn", "dispatch: a race's route can't go to the group: ZENSAVIO doesn't know where " + codes[i] + " is"); return; }
                (lat, lon) = (pLat, pLon);
            }
            fixes.Add(new PlnFix(codes[i], "Airport", lat, lon, 0));
            // Leg i starts from stop i. Its first and last path points are taken to be the stops
            // themselves, so only the inner points are added. A leg with fewer than three points
            // adds none.
            var leg = legs.FirstOrDefault(l => l.Leg == i).Path;
            if (leg is { Count: >= 2 }) fixes.AddRange(leg.Skip(1).Take(leg.Count - 2).Select(p => new PlnFix(p.Code, "Waypoint", p.Lat, p.Lon, 0)));
        }
        var plan = new LoadedPln("Race route", "Race route", codes.ToList(), TidyNames(fixes), 0, DateTime.UtcNow);
        lock (_gate) _wingPln = plan;
        _log("info", $"dispatch: a race's route for the flight: {string.Join(" ", codes)}, {plan.Fixes.Count} points");
    }

    // The route to hand the group for a plan, each checked by the plan's two ends: a race's route first, then the
    // route the Map's points built, then the widgets' named route.
    public IReadOnlyList<AirportFix>? RouteForGroup(IReadOnlyList<string> plan)
    {
        static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
        if (plan.Count < 2) return null;
        var orig = plan[0]; var dest = plan[^1];
        LoadedPln? pln; lock (_gate) pln = _wingPln;
        // The race route needs at least two fixes as well as matching ends, so an empty route
        // falls through to the next source.
        if (pln is { Codes.Count: >= 2 } && Same(pln.Codes[0], orig) && Same(pln.Codes[^1], dest) && pln.Fixes.Count >= 2)
            return pln.Fixes.Select(f => new AirportFix(f.Ident ?? "", f.Lat, f.Lon)).ToList();
        pln = PlnFor(plan);
        if (pln is { Title: TourTitle } && Same(pln.Codes[0], orig) && Same(pln.Codes[^1], dest))
            return pln.Fixes.Select(f => new AirportFix(f.Ident ?? "", f.Lat, f.Lon)).ToList();
        // the widgets' named route: its points in order, from the first airport to the last, without SimBrief's marks
        var named = RouteForWidgets();
        // The names and points must pair one to one, or the indexing below would run past the
        // points. The end is checked against Dest, not the last name.
        if (named is { Names: { Count: >= 2 } n } && named.Points.Count == n.Count && Same(n[0], orig) && Same(named.Dest, dest))
            return n.Select((nm, i) => new AirportFix(nm, named.Points[i].Lat, named.Points[i].Lon)).Where(f => !SimBriefMark(f.Icao)).ToList();
        return null;
    }

    // SimBrief's top of climb and top of descent: marks along the route, not points on it.
    public static bool SimBriefMark(string ident) => ident == "TOC" || ident == "TOD";

    // A group route from the leader: the plan's airports the index knows, twenty at most, placed along the leader's
    // path when there is one, else by the placed points or the index. Quiet leaves out the notices and also resets the
    // draft's stops and points to the group's route.
    public void UseGroupRoute(string code, string leader, IReadOnlyList<string> plan, IReadOnlyList<AirportFix> path, IReadOnlyDictionary<string, double[]> placed, bool quiet = false)
    {
        var ix = _hangar.Service.Index;
        if (plan.Count < 2) { if (!quiet) Notice("Group route", "The group has no route yet.", "warn"); return; }
        var codes = new List<string> { plan[0] };
        // Only the inner stops are filtered; the first and last plan entries are always kept, even
        // when the index cannot place them.
        foreach (var c in plan.Skip(1).Take(plan.Count - 2))
            if (AirportCode.IsAnyCase(c) && ix.TryPlace(c, out _, out _)) codes.Add(c);
        codes.Add(plan[^1]);
        // Keeps twenty stops at most while always keeping the destination: with 25 codes, the
        // first 19 are kept and the 25th is added as the 20th.
        if (codes.Count > 20) codes = codes.Take(19).Append(codes[^1]).ToList();
        var fixes = new List<PlnFix>();
        // With a leader's path, every fix comes from the path except SimBrief's marks. A fix is an
        // airport only when its ident is one of the kept stops.
        if (path.Count >= 2)
            fixes.AddRange(path.Where(f => !SimBriefMark(f.Icao)).Select(f => new PlnFix(f.Icao, codes.Contains(f.Icao) ? "Airport" : "Waypoint", f.Lat, f.Lon, 0)));
        else foreach (var c in plan)
                if (placed.TryGetValue(c, out var p) && p.Length >= 2) fixes.Add(new PlnFix(c, codes.Contains(c) ? "Airport" : "Waypoint", p[0], p[1], 0));
                else if (ix.TryPlace(c, out var lat, out var lon)) fixes.Add(new PlnFix(c, "Airport", lat, lon, 0));
        // With fewer than two placed fixes nothing is stored, so whatever plan was held before
        // stays.
        if (fixes.Count < 2) { if (!quiet) Notice("Group route", "ZENSAVIO can't place the group's route yet. Try again in a moment.", "warn"); return; }
        var title = leader.Length > 0 ? leader + "'s route" : "The group's route";
        var flt = new LoadedPln(title, code.Length > 0 ? "Group flight " + code : "Group flight", codes, fixes, 0, DateTime.UtcNow);
        lock (_gate)
        {
            _s.Pln = flt;
            // Only a quiet call rewrites the draft. The draft is copied through a JsonObject,
            // given the group's stops, cleared of points and the wing route, and stored back as a
            // new element.
            if (quiet && _s.Draft is { ValueKind: JsonValueKind.Object } d && JsonNode.Parse(d.GetRawText()) is JsonObject obj)
            {
                obj["stops"] = new JsonArray(codes.Select(c => (JsonNode?)c).ToArray());
                obj["points"] = new JsonArray();
                obj.Remove("wingRoute");
                _s.Draft = JsonSerializer.SerializeToElement(obj);
            }
        }
        Save(); Changed();
        _log("info", $"the group's route into Dispatch ({code}): {string.Join(" ", codes)}, {fixes.Count} route points, {(path.Count >= 2 ? "the leader's own" : "from the plan's points")}");
        _post("plnLoaded", new { name = title, codes, cruise = "", points = fixes.Count, source = "group", quiet });
    }

    // Whether Dispatch is holding the route of the group with that code.
    public bool HoldsGroupRoute(string code)
    { lock (_gate) return _s.Pln is { } pln && code.Length > 0 && pln.Title == "Group flight " + code; }

    // The same check, where a three-letter code also matches a four-letter one that starts with it.
    public bool HoldsGroupRouteOf(string code)
    {
        if (code.Length == 0) return false;
        // "Group flight " is 13 characters, so t[13..] is the code the title was built with in
        // UseGroupRoute; a three-letter held code still matches a four-letter one that begins with
        // it.
        lock (_gate) return _s.Pln?.Title is { } t && t.StartsWith("Group flight ", StringComparison.Ordinal) && t[13..] is var sub
            && (sub == code || (sub.Length == 3 && code.Length == 4 && code.StartsWith(sub, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Same check as HoldsGroupRouteOf, and the held plan's first and last airports must also match
    /// the plan's, ignoring case.
    /// </summary>
    public bool HoldsGroupRoute(string code, IReadOnlyList<string> plan)
    {
        if (code.Length == 0 || plan.Count < 2) return false;
        lock (_gate) return _s.Pln?.Title is { } t && t.StartsWith("Group flight ", StringComparison.Ordinal) && t[13..] is var sub
            && (sub == code || (sub.Length == 3 && code.Length == 4 && code.StartsWith(sub, StringComparison.Ordinal)))
            && _s.Pln!.Codes.Count >= 2 && _s.Pln.Codes[0].Equals(plan[0], StringComparison.OrdinalIgnoreCase)
            && _s.Pln.Codes[^1].Equals(plan[^1], StringComparison.OrdinalIgnoreCase);
    }

    // The route the Map's points make, built on the airports the pilot put them between, placed by the same index the
    // Hangar uses. A point goes on the leg it names, or on the last leg when it names none; a point with bad coordinates
    // stays off the route. With no point left, the plan goes back to the one it was built on. An airport the index does
    // not know leaves the plan as it is.
    void Tour(JsonElement m)
    {
        var ix = _hangar.Service.Index;
        var codes = Strings(m, "codes").Select(SimBrief.Code).Where(c => c.Length >= 3).Take(20).ToList();
        var points = new List<(PlnFix Fix, int Leg)>();
        // With two codes there is one leg, index 0. With fewer than two, last is still 0, and a
        // route is never built below.
        var last = Math.Max(0, codes.Count - 2);   // a point with no leg of its own goes on the last leg
        if (m.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Array)
            foreach (var p in pts.EnumerateArray())
            {
                if (points.Count >= MaxTourPoints) break;
                if (p.ValueKind != JsonValueKind.Object) continue;
                var lat = p.TryGetProperty("lat", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetDouble() : double.NaN;
                var lon = p.TryGetProperty("lon", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetDouble() : double.NaN;
                if (!double.IsFinite(lat) || !double.IsFinite(lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180) continue;
                var name = p.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                // A leg number is clamped into the legs the codes make, so a stale or out-of-range
                // leg lands on the first or last leg.
                var leg = p.TryGetProperty("leg", out var l) && l.ValueKind == JsonValueKind.Number && l.TryGetInt32(out var g) ? Math.Clamp(g, 0, last) : last;
                // The identifier number counts the points kept so far, so points skipped for bad
                // coordinates leave no gaps.
                points.Add((new PlnFix(TourIdent(name, points.Count + 1), "User", Math.Round(lat, 6), Math.Round(lon, 6), 0), leg));
            }
        var cur = (LoadedPln?)null;
        lock (_gate) cur = _s.Pln;
        // When the held plan is already a map-points route, its Base is used. This keeps a rebuild
        // from stacking one map route on top of another.
        var resume = cur is { Title: TourTitle };
        var basePlan = resume ? cur!.Base : cur;
        // When the stops were changed on the map, the base plan is re-stopped; basePlan may come
        // back null.
        if (basePlan is not null && !basePlan.Codes.SequenceEqual(codes, StringComparer.OrdinalIgnoreCase))
        {
            var fixed_ = Restopped(basePlan, codes);
            basePlan = fixed_?.Pln;
            if (fixed_ is { } f && points.Count > 0) RestopNotice(f.Pln, f.Kept, f.Direct);
        }
        if (points.Count == 0 || codes.Count < 2)   // no points, no built route
        {
            // With no built route held, nothing changed, so nothing is saved.
            if (!resume) return;   // already the plan's own: nothing changed
            lock (_gate) _s.Pln = basePlan;
            Save(); Changed();
            return;
        }
        var places = new List<PlnFix>();
        // Every stop must be placed, or the held plan is left as it is.
        foreach (var c in codes)
            if (ix.TryPlace(c, out var lat, out var lon)) places.Add(new PlnFix(c, "Airport", lat, lon, 0));
            else return;   // an airport the index does not know cannot carry the route
        var fixes = TourRoute(places, basePlan?.Fixes, points);
        var plan = new LoadedPln(basePlan?.File ?? "Your map points", TourTitle, codes, TidyNames(fixes), basePlan?.CruiseFt ?? 0, DateTime.UtcNow) { Base = basePlan };
        lock (_gate) _s.Pln = plan;
        Save(); Changed();
        _log("info", $"map points in the plan: {string.Join(" ", codes)}, {points.Count} point(s) on leg(s) {string.Join(",", points.Select(p => p.Leg + 1).Distinct())}"
            + (basePlan is null ? "" : $", over {basePlan.File}'s {basePlan.Fixes.Count} route points"));
    }
}
