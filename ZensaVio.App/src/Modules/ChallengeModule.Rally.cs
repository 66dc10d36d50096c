using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZensaVio.Group;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

public sealed partial class ChallengeModule
{
    /// <summary>A reply to a board or club-race request. A settled board read is kept per number
    /// and a refused one marked as failed; either way the reply goes on to the page.</summary>
    private void OnRaceReply(string type, JsonElement m)
    {
        // A board reply carrying a club is a club board, not a per-number read, so it is neither
        // kept nor cleared here.
        if (type == "board" && !m.TryGetProperty("club", out _))
        {
            var n = Str(m, "number");
            if (n.Length > 0 && m.TryGetProperty("total", out var t) && t.TryGetInt32(out var total))
            {
                _boardPilots[n] = total;
                _boardFailed.Remove(n);   // a settled read is the answer, not a failure
            }
        }
        if (type == "board_refused" && Str(m, "club").Length == 0)
        {
            var n = Str(m, "number");
            // A refusal never marks a number failed once a settled total is on hand for it; the
            // settled read stays the answer.
            if (n.Length > 0 && !_boardPilots.ContainsKey(n))
                _boardFailed.Add(n);
        }
        // Any type beginning "board", refused or not, goes to the board intent; everything else,
        // its refusals included, goes to club races.
        var intent = type.StartsWith("board", StringComparison.Ordinal) ? "group.board" : "group.clubRaces";
        var refused = type.EndsWith("_refused", StringComparison.Ordinal);
        var body = JsonNode.Parse(m.GetRawText()) as JsonObject ?? new JsonObject();
        body.Remove("type"); // the service's marker becomes the intent the page listens on
        // The page reads "ok" to tell a taken reply from a refused one; a refused reply that gives
        // no reason still gets a line to show.
        body["ok"] = !refused;
        if (refused && body["why"] == null) body["why"] = "The server didn't take that.";
        _post(intent, body);
    }

    /// <summary>The flight's route from the page: its airport codes (at most nine) and, for each
    /// leg naming a saved race between that leg's two airports, the race's points with their
    /// places. A point with no place of its own is looked up; a race with a point nobody can
    /// place is left out.</summary>
    private void RaceRouteSet(JsonElement msg)
    {
        if (RaceRoute == null || _store == null) return;
        var codes = msg.TryGetProperty("codes", out var codesE) && codesE.ValueKind == JsonValueKind.Array
            ? codesE.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!.Trim().ToUpperInvariant()).Where(x => x.Length > 0).Take(9).ToList()
            : new List<string>();
        var legs = new List<(int Leg, IReadOnlyList<(string Id, double Lat, double Lon)> Points)>();
        if (msg.TryGetProperty("legs", out var legsE) && legsE.ValueKind == JsonValueKind.Array)
        {
            foreach (var l in legsE.EnumerateArray())
            {
                // A leg index must name a pair of codes: with three codes only legs 0 and 1 are
                // taken, since leg + 1 has to stay inside the list.
                if (l.ValueKind != JsonValueKind.Object || !l.TryGetProperty("leg", out var legE)
                    || !legE.TryGetInt32(out var leg) || leg < 0 || leg + 1 >= codes.Count)
                    continue;
                var saved = _store.Get(Str(l, "id"));
                // Only a saved race with at least two route points can be a leg; anything else is
                // skipped without a word in the log.
                if (saved?.Def is not { Race: true } def || saved.Route is not { Count: >= 2 } route) continue;
                // The race must run from this leg's first airport to its second, in that order;
                // the same pair reversed doesn't count.
                if (!string.Equals(def.Start, codes[leg], StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(def.Finish, codes[leg + 1], StringComparison.OrdinalIgnoreCase))
                    continue;
                var points = new List<(string Id, double Lat, double Lon)>();
                foreach (var p in route)
                {
                    // A point's own coordinates win; the lookup is asked only when either one is
                    // missing.
                    if (p.Lat is double lat && p.Lon is double lon)
                    {
                        points.Add((p.Id, lat, lon));
                        continue;
                    }
                    var at = _place(p.Id);
                    if (at is { } place)
                        points.Add((p.Id, place.Item1, place.Item2));
                    else
                    {
                        _log("warn", $"group: race {def.Name} left out of the flight's route: ZENSAVIO doesn't know where its point {p.Id} is");
                        // One unplaced point drops the whole race, so the leg never carries a
                        // route with a gap in it.
                        points.Clear();
                        break;
                    }
                }
                // Legs whose points were cleared fall out here; the page still gets the codes,
                // even with no legs at all.
                if (points.Count >= 2) legs.Add((leg, points));
            }
        }
        // Always called once the route source and store are present, so an empty or malformed
        // message clears the flight's route rather than leaving the old one.
        RaceRoute(codes, legs);
    }

    /// <summary>The page's quick rally controls: preview, start, cancel and end.</summary>
    private void QuickRally(JsonElement msg, DateTime now)
    {
        var gs = _group.Snapshot();
        switch (Str(msg, "op"))
        {
            case "preview":
                RallyPreview(gs, msg, now);
                break;
            case "start":
                RallyStart(gs, now);
                break;
            case "cancel":
                _rallyPreview = null;
                _post("group.quickPreview", new { open = false });
                break;
            case "end":
                // Only the leader ends a quick rally for the flight.
                if (gs.IsLeader && gs.Challenge is { IsQuick: true, IsRally: true })
                    QuickEnd("the leader ended the rally");
                break;
        }
    }

    /// <summary>Lay the rally circuit out: centred on the map point the pilot picked, else 5 nm
    /// ahead of the aircraft, with every checkpoint at least 1.5 nm from any airport within
    /// 30 nm. A "keep" request shows the circuit already laid out again.</summary>
    private void RallyPreview(GroupState gs, JsonElement msg, DateTime now)
    {
        // An invalid kt leaves the last good speed in place, and the preview goes on with it.
        if (msg.TryGetProperty("kt", out var ktE) && ktE.TryGetDouble(out var ktD)
            && RallyClock.ValidKt(ktD))
            _rallyKt = (int)ktD;
        // "keep" with no circuit laid out yet falls through and lays a new one.
        if (msg.TryGetProperty("keep", out var keepE) && keepE.ValueKind == JsonValueKind.True)
        {
            var kept = _rallyPreview;
            if (kept != null) { _post("group.quickPreview", RallyPreviewPayload(kept, gs)); return; }
        }
        var o = _sim.LastInstruments;
        // The refusal text is worded for races, so its phrases are swapped to name a rally.
        var reason = QuickRefusal(gs, o != null && double.IsFinite(o.Lat) && double.IsFinite(o.Lon)).Replace("A race is", "A rally is").Replace("start a race", "start a rally").Replace("the race is", "the rally is");
        if (reason.Length > 0) { _post("group.quickPreview", new { open = false, why = reason, mode = "rally" }); return; }
        // With a missing heading the circuit is laid as though the aircraft pointed true north.
        double hdg = double.IsFinite(o!.HdgTrue) ? o.HdgTrue : 0;
        // A map point centres the circuit; two nm or more from the aircraft it also sets the heading.
        var picked = MapPick(msg, out var clat, out var clon);
        if (picked && LandingTargetMath.Nm(o.Lat, o.Lon, clat, clon) >= 2)
            hdg = LandingTargetMath.Bearing(o.Lat, o.Lon, clat, clon);
        // A map point within 2 nm still centres the circuit, but the heading stays the aircraft's;
        // with no usable point the centre is 5 nm along the heading.
        var (clat2, clon2) = picked ? (clat, clon) : QuickCourse.Ahead(o.Lat, o.Lon, hdg, 5);
        // The airports the checkpoints must keep clear of.
        IReadOnlyList<(double Lat, double Lon)> airports = AirportsNear?.Invoke(clat2, clon2, 30) ?? Array.Empty<(double Lat, double Lon)>();
        // The sequence number makes each preview's seed new, so asking again in the same tick
        // still gives a fresh layout.
        var built = QuickCourse.Race($"{gs.Code}|rally|{now.Ticks}|{++_previewSeq}", clat2, clon2, hdg,
            (a, b) => airports.All(x => LandingTargetMath.Nm(x.Lat, x.Lon, a, b) >= 1.5), true);
        if (built is null)
        { _post("group.quickPreview", new { open = false, mode = "rally", why = "ZENSAVIO couldn't fit a circuit there without a checkpoint beside an airport. Try another spot on the map." }); return; }
        // One preview at a time: the rally replaces any other open one.
        _preview = null; _relayPreview = null; _rallyPreview = built;
        _post("group.quickPreview", RallyPreviewPayload(built, gs));
    }

    /// <summary>
    /// "would" is minutes at the chosen speed: a 20 nm circuit at 120 kt gives 20 / 120 × 60 = 10.
    /// </summary>
    private object RallyPreviewPayload(QuickCourse.Built b, GroupState gs) => new { open = true, mode = "rally", kt = _rallyKt, d = QuickCourse.Payload(b.Points), nm = b.Nm, gates = b.Gates, shape = b.Shape, would = (int)Math.Round(b.Nm / _rallyKt * 60), cap = 30, tickS = 40, epoch = 400, name = gs.Challenge is { IsQuick: false } c ? c.Name : "" };

    /// <summary>Fly the circuit: the preview's build, unchanged, at the pilot's kt with a
    /// 30-minute window and a new challenge id.</summary>
    private void RallyStart(GroupState gs, DateTime now)
    {
        var b = _rallyPreview;
        if (b == null) return;
        // The aircraft's position was already checked at preview, so only the flight's state is
        // checked again here.
        var why = QuickRefusal(gs, true).Replace("A race is", "A rally is").Replace("start a race", "start a rally");
        if (why.Length > 0) { _post("group.quickPreview", new { open = false, why, mode = "rally" }); return; }
        // The deadline is local time 30 minutes on, turned into Unix milliseconds.
        var dl = new DateTimeOffset(now.AddMinutes(30)).ToUnixTimeMilliseconds();
        var def = ZensaVio.Group.QuickRally.Def(GroupService.NewChallengeId(), b.Points, _rallyKt, dl);
        // A course being flown that is not a quick one is set aside with its legs.
        if (gs.Challenge is { } priorRally && !priorRally.IsQuick && !OnTheFly(priorRally))
        {
            // The current legs are kept with it so the course can be picked up again once the
            // rally ends.
            _aside = (priorRally, gs.ChallengeLegs.ToList());
            _asideOnRelay = false;
        }
        else
        {
            // An earlier set-aside course is not overwritten; with nothing set aside an empty
            // marker is stored.
            if (_aside is null) _asideOnRelay = false;
            _aside ??= (null, Array.Empty<ChallengeDef>());
        }
        // The starter's own answer to the new challenge is recorded as yes before it reaches the
        // flight.
        _answers[def.Id] = true;
        _quickSettled = null;
        _group.SetChallenge(def, null, null);
        _rallyPreview = null; ForgetLastRace();
        _post("group.quickPreview", new { open = false, sent = true, mode = "rally" });
        // The checkpoint count is the gate count plus one.
        _log("info", $"group: a circuit rally laid out on the fly and sent to the flight: {b.Gates + 1} checkpoints, {b.Nm:0.0} nm at {_rallyKt} kt, {b.Shape}, open {30} minutes");
    }

    /// <summary>Everyone's view of the laid circuit: the line a pilot's tab names.</summary>
    private static string RallyOnNotice(GroupState gs, ChallengeDef c) =>
        $"RALLY ON  ·  {(gs.IsLeader ? "you laid out" : (gs.LeaderName ?? "the leader") + " laid out")} a circuit at {c.RallyKt} kt  ·  follow the arrow to the start arch";

    /// <summary>A rally is over on the server: the notice names the first three, and the
    /// result goes to the page as the last race.</summary>
    private void RallyOver(ChallengeView v)
    {
        // Only placed rows are finishers; the rest follow them unordered in the last-race list,
        // then those watching.
        var done = v.Rows.Where(r => r.Place > 0).OrderBy(r => r.Place).ToList();
        Notice?.Invoke(done.Count == 0 ? "RALLY OVER  ·  nobody finished"
            : OverLine("RALLY OVER", YouFinal(v.Rows, PointsOf), done.Take(3).Select(r => $"{r.Place} {r.Name} {PointsOf(r)}")));
        _lastRace = new { name = v.Def.Name, quick = false, rally = true, kt = v.Def.RallyKt, endedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), rows = done.Concat(v.Rows.Where(r => r.Place <= 0)).Concat(v.Watching).Select(r => new { r.Place, r.Name, you = r.IsYou, y = PointsOf(r), z = OffText(r), r.Points, r.OffS, r.State, r.Why }).ToArray() };
        _post("group.lastRace", _lastRace);
        _post("group.raceOver", new { name = v.Def.Name, quick = false, rally = true, rows = v.Rows.Concat(v.Watching).Select(r => new { r.Place, r.Name, you = r.IsYou, y = PointsOf(r), z = OffText(r), r.State, r.Why }).ToArray() });
        _log("info", "group: the circuit rally is over: " + (done.Count == 0 ? "nobody finished" : string.Join(", ", done.Select(r => $"{r.Place} {r.Name} {r.Points} ({r.OffS} s off)"))));
    }

    // ---- the relay race ----

    /// <summary>The page's relay race controls: preview, shuffle (a new deal on the same
    /// circuit), start, cancel and end.</summary>
    private void QuickRelay(JsonElement msg, DateTime now)
    {
        var gs = _group.Snapshot();
        switch (Str(msg, "op"))
        {
            case "preview":
                RelayPreview(gs, msg, now);
                break;
            // A shuffle is ignored unless a relay preview is open; the laid circuit stays as it
            // is.
            case "shuffle":                            // one more dealing, the same course and the same legs
                if (_relayPreview is { } sb)
                {
                    _relayDeal = Deal(gs, now);
                    _post("group.quickPreview", RelayPreviewPayload(sb, gs));
                }
                break;
            case "start":
                RelayStart(gs, now);
                break;
            case "cancel":
                _relayPreview = null;
                _relayDeal = null;
                _post("group.quickPreview", new { open = false });
                break;
            case "end":
                // Only the leader can end it, and only a quick challenge that has teams.
                if (gs.IsLeader && gs.Challenge is { IsQuick: true } && gs.Teams.Count > 0)
                    QuickEnd("the leader ended the relay race");
                break;
        }
    }

    /// <summary>Deal the flight's pilots into teams of two: every pilot still connected, and
    /// this pilot always. Null is too few pilots.</summary>
    private List<RelayTeams.Team>? Deal(GroupState gs, DateTime now)
    {
        // A pilot who is reconnecting is left out of the deal, unless that pilot is this one.
        var pool = gs.Pilots.Where(p => !p.Reconnecting || p.IsYou).Select(p => p.Name).ToList();
        return RelayTeams.Deal(pool, 2, $"{gs.Code}|deal|{now.Ticks}|{++_dealSeq}");
    }

    private static string RelayWords(string s) =>
        s.Replace("A race is", "A relay race is").Replace("start a race", "start a relay race").Replace("the race is", "the relay race is");

    /// <summary>Lay one circuit, placed like the rally's, and deal the teams beside it.</summary>
    private void RelayPreview(GroupState gs, JsonElement msg, DateTime now)
    {
        var o = _sim.LastInstruments;
        var pre = RelayWords(QuickRefusal(gs, o != null && double.IsFinite(o.Lat) && double.IsFinite(o.Lon)));
        // Dealing happens only when nothing else refused, and a null deal is reported as too few
        // pilots.
        var deal = pre.Length == 0 ? Deal(gs, now) : null;
        if (pre.Length == 0 && deal is null) pre = "A relay race needs at least two pilots in the flight, one for each team.";
        if (pre.Length > 0) { _post("group.quickPreview", new { open = false, why = pre, mode = "relay" }); return; }
        double hdg = double.IsFinite(o!.HdgTrue) ? o.HdgTrue : 0;
        var picked = MapPick(msg, out var clat, out var clon);
        if (picked && LandingTargetMath.Nm(o.Lat, o.Lon, clat, clon) >= 2)
            hdg = LandingTargetMath.Bearing(o.Lat, o.Lon, clat, clon);
        var (clat2, clon2) = picked ? (clat, clon) : QuickCourse.Ahead(o.Lat, o.Lon, hdg, 5);
        IReadOnlyList<(double Lat, double Lon)> airports = AirportsNear?.Invoke(clat2, clon2, 30) ?? Array.Empty<(double Lat, double Lon)>();
        var built = QuickCourse.Race($"{gs.Code}|relay|{now.Ticks}|{++_previewSeq}", clat2, clon2, hdg,
            (a, b) => airports.All(x => LandingTargetMath.Nm(x.Lat, x.Lon, a, b) >= 1.5), true);
        if (built is null)
        { _post("group.quickPreview", new { open = false, mode = "relay", why = "ZENSAVIO couldn't fit a circuit there without a gate beside an airport. Try another spot on the map." }); return; }
        // Opening the relay preview closes the race and rally previews; the deal is kept with the
        // circuit it goes with.
        _preview = null; _rallyPreview = null; _relayPreview = built; _relayDeal = deal; // one preview at a time
        _post("group.quickPreview", RelayPreviewPayload(built, gs));
    }

    private object RelayPreviewPayload(QuickCourse.Built b, GroupState gs)
    {
        var teams = _relayDeal ?? new List<RelayTeams.Team>();
        var dealt = teams.SelectMany(t => t.Pilots).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // "would" here uses a fixed 200 kt: a 20 nm circuit shows 6 minutes. Pilots not in any
        // team are listed as standby.
        return new { open = true, mode = "relay", kt = 200, d = QuickCourse.Payload(b.Points), nm = b.Nm, gates = b.Gates, shape = b.Shape, would = (int)Math.Round(b.Nm / 200 * 60), cap = 30, teams = RelayTeams.Payload(teams), standby = gs.Pilots.Select(p => p.Name).Where(n => !dealt.Contains(n)).ToArray(), name = gs.Challenge is { IsQuick: false } c ? c.Name : "" };
    }
}
