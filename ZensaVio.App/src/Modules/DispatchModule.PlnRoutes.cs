using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;
using ZensaVio.Shared;

namespace ZensaVio.App.Modules;

public sealed partial class DispatchModule
{
    // ---------------------------------------------------------------- routes

    public static List<PlnFix> TourRoute(IReadOnlyList<PlnFix> airports, IReadOnlyList<PlnFix>? under,
                                       IReadOnlyList<(PlnFix Fix, int Leg)> points)
    {
        // The legs between the airports. With the file to hand those are its own, as long as it holds every
        // airport in order with nothing before the first; otherwise every leg is left empty and flown direct.
        var legs = Enumerable.Range(0, Math.Max(0, airports.Count - 1))
            .Select(_ => new List<PlnFix>()).ToList();
        if (under is { Count: >= 2 })
        {
            var leg = 0;
            var leg0 = -1;
            var ok = true;
            foreach (var f in under)
            {
                // Read greedily: an airport whose spelling turns up between the ones already taken would
                // otherwise be counted as the airport that is there now, and the total would catch it.
                if (leg < airports.Count && string.Equals(f.Ident, airports[leg].Ident, StringComparison.OrdinalIgnoreCase))
                {
                    leg0 = leg;
                    leg++;
                }
                else if (leg0 < 0 || leg0 >= legs.Count) { ok = false; break; }
                else legs[leg0].Add(f);
            }
            // A file that misses an airport, skips one or puts fixes before the first leaves no
            // leg of it to trust, so all legs fall back to direct.
            if (!ok || leg != airports.Count) legs.ForEach(l => l.Clear());
        }

        // Each point of a leg goes where it adds the least distance, never ahead of the point before it.
        var route = new List<PlnFix>();
        for (var leg = 0; leg < airports.Count; leg++)
        {
            route.Add(airports[leg]);
            if (leg == airports.Count - 1) break;
            var under2 = legs[leg];
            // ends holds the leg's airports with the file's fixes between them, so a leg with no
            // fixes has one segment, the direct line.
            List<PlnFix> ends = [airports[leg], .. under2, airports[leg + 1]];
            var pinned = new List<(int, PlnFix)>();
            var from = 0;
            foreach (var p in points.Where(p => p.Leg == leg).Select(p => p.Fix))
            {
                var at = from;
                var detour = double.MaxValue;
                for (var i = from; i < ends.Count - 1; i++)
                {
                    // Detour is the extra distance of going from ends[i] to ends[i+1] by way of
                    // the point: zero when it lies on the segment, growing as it strays. For
                    // example, 30 + 40 - 50 gives 20 nm.
                    var d = Places.DistanceNm(ends[i].Lat, ends[i].Lon, p.Lat, p.Lon)
                          + Places.DistanceNm(p.Lat, p.Lon, ends[i + 1].Lat, ends[i + 1].Lon)
                          - Places.DistanceNm(ends[i].Lat, ends[i].Lon, ends[i + 1].Lat, ends[i + 1].Lon);
                    // The small margin keeps the earliest segment on a near tie, so two equal
                    // detours don't push a point further along than it needs to go.
                    if (d < detour - 1e-9) { detour = d; at = i; }
                }
                pinned.Add((at, p));
                // The next point of the same leg starts its search at this segment, so the points
                // keep the order they were given and never land behind one another.
                from = at;
            }
            // Slot i is the segment just after ends[i]. Pinned points go in before the fix
            // under2[i], which is ends[i+1]; the last slot holds points that go just before the
            // next airport.
            for (var i = 0; i <= under2.Count; i++)
            {
                route.AddRange(pinned.Where(x => x.Item1 == i).Select(x => x.Item2));
                if (i < under2.Count) route.Add(under2[i]);
            }
        }
        return route;
    }

    private void Restop(JsonElement m)
    {
        // Codes shorter than three characters are dropped and at most 20 are taken. Fewer than two
        // stops leave no leg to refit.
        var codes = Strings(m, "codes").Select(SimBrief.Code).Where(c => c.Length >= 3).Take(20).ToList();
        if (codes.Count < 2) return;
        LoadedPln? loaded;
        lock (_gate) loaded = _s.Pln;
        // A tour plan is refitted from the plan it was built on, not from the map points added to
        // it.
        var pln = loaded is { Title: TourTitle } t ? t.Base : loaded;
        // Nothing to carry: the route is already these stops, or there is none to be different from.
        if (pln is null || pln.Codes.SequenceEqual(codes, StringComparer.OrdinalIgnoreCase)) return;
        if (Restopped(pln, codes) is not (var r, var kept, var direct)) return;
        lock (_gate) _s.Pln = r;
        Save();
        Changed();
        _log("info", $"{pln.File}'s route follows the Plan form: {string.Join(" ", codes)}, {kept} leg(s) of the file kept"
            + (direct.Count > 0 ? ", " + string.Join(", ", direct) + " direct" : ""));
        RestopNotice(r, kept, direct);
    }

    /// <summary>
    /// Tells the pilot which legs kept the file's route and which are flown direct, when any leg is.
    /// </summary>
    void RestopNotice(LoadedPln pln, int kept, List<string> direct)
    {
        if (direct.Count == 0) return; // Every leg kept the file's route: nothing to say.
        const string stop = "Flight plan";
        Notice(stop,
            $"The route from {pln.File} is kept on {(kept == 1 ? "the leg" : "the legs")} whose airports haven't changed. "
            + $"{string.Join(" and ", direct)} {(direct.Count == 1 ? "is" : "are")} flown direct.",
            "good");
    }

    /// <summary>
    /// Carries a loaded pln to a new set of stops — the airports, in order — the way the Plan form
    /// says, always starting from the file as it was loaded: each leg that is still between the same
    /// two airports in the same order keeps the route the file gave it, each other leg is flown direct,
    /// and the file's cruise is kept. Null when a stop can't be placed or no leg of the file is kept.
    /// </summary>
    private (LoadedPln Pln, int Kept, List<string> Direct)? Restopped(LoadedPln src, IReadOnlyList<string> codes)
    {
        // Always working from the file as loaded means repeated edits never build on an earlier
        // refit, and going back to the original stops gives the original plan back whole.
        var original = src.Original ?? src;
        if (original.Codes.SequenceEqual(codes, StringComparer.OrdinalIgnoreCase))
            return (original, original.Codes.Count - 1, new List<string>());
        var index = _hangar.Service.Index;
        var airports = new List<PlnFix>();
        foreach (var code in codes)
        {
            // One stop that the index can't place makes the whole refit fail, rather than dropping
            // that stop.
            if (!index.TryPlace(code, out var lat, out var lon)) return null;
            airports.Add(new PlnFix(code, "Airport", lat, lon, 0));
        }
        if (RestopRoute(original.Codes, original.Fixes, airports) is not (var route, var kept, var direct)) return null;
        // Original is carried along so the next refit starts from the file again.
        return (new LoadedPln(original.File, original.Title, codes, route, original.CruiseFt, original.LoadedAt) { Original = original },
                kept, direct);
    }

    /// <summary>
    /// The file's fixes put back where the file says, one leg at a time: each airport keeps the file's
    /// own fix where the file has it, each leg between two airports that are still together in the same
    /// order keeps what lay on it, and every other leg is named in the direct list. Null when the file's
    /// fixes don't hold its airports in order, or when no leg is kept.
    /// </summary>
    public static (List<PlnFix> Route, int Kept, List<string> Direct)? RestopRoute(IReadOnlyList<string> oldCodes,
        IReadOnlyList<PlnFix> fixes, IReadOnlyList<PlnFix> airports)
    {
        if (oldCodes.Count < 2 || airports.Count < 2) return null;
        var legs = Enumerable.Range(0, oldCodes.Count - 1).Select(_ => new List<PlnFix>()).ToList();
        var placed = new Dictionary<string, PlnFix>(StringComparer.OrdinalIgnoreCase);
        var next = 0;
        var leg = -1;
        foreach (var f in fixes)
        {
            // Matching only the next expected code keeps an airport ident that shows up again
            // mid-leg as a plain fix. It also fills legs in order.
            if (next < oldCodes.Count && string.Equals(f.Ident, oldCodes[next], StringComparison.OrdinalIgnoreCase))
            {
                // TryAdd keeps the first fix for an airport that appears twice in the codes, so a
                // route that comes back to its start reuses the departure fix.
                placed.TryAdd(f.Ident, f);
                leg = next++;
            }
            else if (leg < 0 || leg >= legs.Count) return null;
            else legs[leg].Add(f);
        }
        // Every old airport has to be found in order, or the legs can't be told apart and the file
        // isn't used.
        if (next != oldCodes.Count) return null;

        var route = new List<PlnFix>();
        var direct = new List<string>();
        var kept = 0;
        for (var i = 0; i < airports.Count; i++)
        {
            route.Add(placed.TryGetValue(airports[i].Ident, out var fix) ? fix : airports[i]);
            if (i == airports.Count - 1) break;
            var from = airports[i].Ident;
            var to = airports[i + 1].Ident;
            // A leg is kept only when the same two airports stand next to each other in the same
            // order in the old codes. A reversed leg is flown direct. The first match wins when a
            // pair repeats.
            var old = Enumerable.Range(0, oldCodes.Count - 1).FirstOrDefault(k =>
                string.Equals(oldCodes[k], from, StringComparison.OrdinalIgnoreCase)
                && string.Equals(oldCodes[k + 1], to, StringComparison.OrdinalIgnoreCase), -1);
            if (old >= 0)
            {
                route.AddRange(legs[old]);
                kept++;
            }
            else direct.Add(from + " to " + to);
        }
        // With no leg kept, nothing of the file is carried over, so the caller leaves the plan as
        // it was.
        if (kept == 0) return null;
        return (route, kept, direct);
    }

    /// <summary>A map point's name as a waypoint ident: ASCII letters and digits, upper case, at most 15.</summary>
    public static string TourIdent(string name, int n)
    {
        // FormD splits accented letters into a base letter and a mark. Keeping only ASCII letters
        // and digits then keeps the base, so an accented letter becomes its plain one.
        var ident = new string((name ?? "").Normalize(NormalizationForm.FormD)
            .Where(ch => ch < 128 && char.IsLetterOrDigit(ch)).ToArray()).ToUpperInvariant();
        // A name with nothing usable gets a numbered ident from n.
        if (ident.Length == 0) return "WP" + n;
        return ident.Length <= 15 ? ident : ident[..15];
    }

    void PlnForWing() => PlnForWing(false);
    public void PlnForChallenge() => PlnForWing(true);
    public void PlnForRace() => PlnForWing(true, replyName: "plnForRace", maxStops: 62);

    /// <summary>
    /// Reads a .pln the pilot picks and posts its points — the fixes in order, airports marked — for a
    /// group flight, a challenge or a race. <paramref name="replyName"/> is where the answer goes;
    /// <paramref name="maxStops"/> caps the points: 40 unless asked otherwise, 62 for a race. A group
    /// flight's plan is also kept as the one the group flies.
    /// </summary>
    void PlnForWing(bool challenge, string? replyName = null, int maxStops = 40)
    {
        var reply = replyName ?? (challenge ? "plnForChallenge" : "plnForWing");
        var dlg = new OpenFileDialog
        {
            Filter = "MSFS flight plan (*.pln)|*.pln",
            Title = challenge ? "Load a flight plan for the challenge" : "Load a flight plan for the group",
        };
        if (dlg.ShowDialog(_owner) != true) return;
        var name = Path.GetFileName(dlg.FileName);
        try
        {
            // Files over 2,000,000 bytes are turned down before they are read into memory.
            if (new FileInfo(dlg.FileName).Length > 2_000_000)
            { _post(reply, new { ok = false, file = name, error = "That file is too big to be a flight plan." }); return; }

            var (pln, error) = FromPln(Hangar.Pln.Parse(File.ReadAllText(dlg.FileName), dlg.FileName),
                                       name, DateTime.UtcNow,
                                       _hangar.Service.Index.TryPlace);
            if (pln is null) { _post(reply, new { ok = false, file = name, error }); return; }

            // Only a group flight's plan is kept. Challenges and races just post the points.
            if (!challenge) lock (_gate) _wingPln = pln;
            var mark = new List<object>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var last = new List<string>();
            foreach (var f in pln.Fixes)
            {
                // The points are the fixes, not an airport-only filter of them, which would draw the
                // airports alone as a straight line. The airports are the stops; the named points between
                // them make it the route the sim draws. A point with no usable name gets a numbered one;
                // two that read as the same name are told apart, and a repeat of the one before is skipped.
                var point = new string((f.Ident ?? "").ToUpperInvariant()
                    .Where(char.IsAsciiLetterOrDigit).Take(15).ToArray());
                // An airport is marked only when its type says Airport and its ident reads as an
                // airport code. A named fix of type Airport is drawn as a plain point.
                var airport = f.Type.Equals("Airport", StringComparison.OrdinalIgnoreCase) && AirportCode.Is(point);
                if (point.Length < 2) point = "WP" + (mark.Count + 1);
                // Airports may repeat, for example on a round trip. Other repeats get the running
                // count added to them so each point name is unique.
                if (!airport && !used.Add(point)) point += (mark.Count + 1).ToString();
                // The check is made after renaming, so only an airport repeated right after itself
                // is skipped.
                if (last.Count > 0 && last[^1] == point) continue;
                last.Add(point);
                mark.Add(new { ident = point, @airport = airport, lat = Math.Round(f.Lat, 6), lon = Math.Round(f.Lon, 6) });
                // The cap counts posted points, so skipped repeats don't use it up. Points past
                // the cap are dropped, including a final airport.
                if (mark.Count >= maxStops) break;
            }
            _log("info", $"a .pln for {(challenge ? "a challenge" : "WingLink")}: {name}, {mark.Count} points");
            _post(reply, new { ok = true, file = name, mark });
        }
        catch (Exception x)
        {
            _log("warn", $"{name} could not be read as a flight plan for WingLink: {x.GetType().Name}: {x.Message}");
            _post(reply, new { ok = false, file = name, error = "It could not be read as a flight plan. Is it an MSFS .pln?" });
        }
    }

    // ------------------------------------------------------------------- .pln

    private (string? Text, string Stem, string Error) BuildPln(string what, JsonElement m)
    {
        if (what == "briefing")
        {
            Briefing? b;
            lock (_gate) b = _briefing;
            if (b is null) return (null, "", "Get your SimBrief plan first.");
            if (b.Origin.Lat is not { } olat || b.Origin.Lon is not { } olon ||
                b.Destination.Lat is not { } dlat || b.Destination.Lon is not { } dlon)
                return (null, "", "SimBrief's plan has no position for its airports.");
            var o = new PlnPoint(b.Origin.Icao, "Airport", olat, olon, b.Origin.ElevationFt ?? 0, "", b.Origin.Name);
            var d = new PlnPoint(b.Destination.Icao, "Airport", dlat, dlon, b.Destination.ElevationFt ?? 0, "", b.Destination.Name);
            // TOC and TOD are left out, along with any fix named like either end, so the writer's
            // own end points aren't doubled. Via is cleared on SID and STAR fixes and on direct
            // legs.
            var mid = b.Fixes.Where(f => f.Ident != "TOC" && f.Ident != "TOD" && f.Ident.Length > 0
                    && f.Ident != b.Origin.Icao && f.Ident != b.Destination.Icao)
                .Select(f => new PlnPoint(f.Ident, PlnWriter.TypeOf(f.Type), f.Lat, f.Lon, f.AltFt ?? 0,
                                          f.SidStar || f.Via is "" or "DCT" ? "" : f.Via, f.Name)).ToList();
            return (PlnWriter.Write(o, d, mid, b.CruiseFt ?? 0, addTodBoc: true), b.Origin.Icao + "-" + b.Destination.Icao, "");
        }
        var codes = Strings(m, "codes");
        if (codes.Count < 2) return (null, "", "Enter where you are flying from and to.");
        var index = _hangar.Service.Index;
        var cruise = SimBrief.Cruise(Str(m, "cruise")) is { } c
            ? c.StartsWith("FL") ? int.Parse(c[2..]) * 100 : int.Parse(c)
            : 0;
        if (PlnFor(codes) is { } loaded)
        {
            var stops = loaded.Fixes.Select(f => new PlnPoint(
                f.Ident.Length > 0 ? f.Ident : "WP", f.Type, f.Lat, f.Lon, f.AltFt,
                "", f.Ident == codes[0] || f.Ident == codes[^1] ? index.Name(f.Ident) : "")).ToList();
            // The last argument asks for TOD and BOC points only when the cruise is at least 18000
            // ft. A cruise typed on the form wins over the file's.
            return (PlnWriter.Write(stops[0], stops[^1], stops.Skip(1).Take(stops.Count - 2).ToList(),
                cruise > 0 ? cruise : loaded.CruiseFt, (cruise > 0 ? cruise : loaded.CruiseFt) >= 18000),
                string.Join("-", codes), "");
        }
        var route = new List<PlnPoint>();
        foreach (var code in codes)
        {
            if (!index.TryPlace(code, out var ala, out var aloN))
                return (null, "", code + " is not an airport ZENSAVIO knows.");
            route.Add(new PlnPoint(code, "Airport", ala, aloN, 0, "", index.Name(code)));
        }
        // With no matching loaded plan, the stops are written airport to airport with no fixes
        // between them.
        return (PlnWriter.Write(route[0], route[^1], route.Skip(1).Take(route.Count - 2).ToList(), cruise, cruise >= 18000),
                string.Join("-", codes), "");
    }

    private void SavePln(string what, JsonElement m)
    {
        var (text, stem, error) = BuildPln(what, m);
        if (text is null) { Notice("Flight plan", error, "warn"); return; }
        var dlg = new SaveFileDialog
        {
            FileName = stem + ".pln",
            DefaultExt = ".pln",
            Filter = "MSFS flight plan (*.pln)|*.pln",
            Title = "Save the flight plan for the sim",
        };
        if (dlg.ShowDialog(_owner) != true) return;
        try
        {
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(dlg.FileName, text, new UTF8Encoding(false));
            Notice("Flight plan saved", Path.GetFileName(dlg.FileName) + ". Load it from the sim's world map.", "good");
            _post("plnSaved", new { path = Path.GetFileName(dlg.FileName), what });
        }
        catch (Exception x) { Notice("Flight plan", "It could not be saved: " + x.Message, "bad"); }
    }

    /// <summary>GTN navigator flight plan folders ("GTN 650" or "GTN 750") in the sims' Community folders.</summary>
    internal List<(string Name, string Folder)> GtnFolders()
    {
        var found = new List<(string, string)>();
        try
        {
            foreach (var sim in _hangar.Service.Installs)
                foreach (var community in new[] { sim.Community, Path.Combine(
                    Path.GetDirectoryName(sim.Community.TrimEnd('\\')) ?? "", "Community2024") }.Distinct())
                    foreach (var pkg in GtnPackages)
                    {
                        // An install with no Community path would otherwise combine into a
                        // relative path.
                        if (community.Length == 0) continue;
                        var group = Path.Combine(community, pkg);
                        if (!Directory.Exists(group)) continue;
                        // Follow a junctioned navigator to its own folder.
                        var root = Directory.ResolveLinkTarget(group, true)?.FullName ?? group;
                        var fpl = Path.Combine(root, "fpl");
                        // The same fpl folder can be reached through two packages or two sims, for
                        // example by a junction, and is listed once.
                        if (Directory.Exists(fpl) && !found.Any(f => string.Equals(f.Item2, fpl, StringComparison.OrdinalIgnoreCase)))
                            found.Add((pkg.EndsWith("650") ? "GTN 650" : "GTN 750", fpl));
                    }
        }
        catch (Exception x) { Trace.TraceWarning("dispatch: the GTN's flight plan folder could not be looked for: " + x.GetType().Name + ": " + x.Message); }
        return found;
    }
}
