using ZensaVio.Group;
using static ZensaVio.Group.Challenges;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

public sealed partial class ChallengeModule
{
    /// <summary>A challenge card a pilot starts themselves, on the fly (a quick race, a treasure hunt).</summary>
    private static bool OnTheFly(ChallengeDef c) => c.IsQuick || c.Hunt is not null;

    /// <summary>The wall clock a hunt on the page runs against.</summary>
    public ChallengeTracker.HuntClockNow? HuntClock { get; private set; }

    /// <summary>This pilot's finds (their stamps, then the scored flag), or null.</summary>
    public (IReadOnlyList<DateTime?> Stamps, bool Scored)? HuntFinds(string id) => _tracker.HuntFinds(id);

    /// <summary>Nearby airports (lat, lon) within a radius in nm of a point, or null.</summary>
    public Func<double, double, double, IReadOnlyList<(double lat, double lon)>>? AirportsNear { get; set; }

    /// <summary>
    /// The pilot's on-the-fly hunt setup: preview, start, cancel, and the leader's end.
    /// </summary>
    private void QuickHunt(System.Text.Json.JsonElement msg, DateTime now)
    {
        var gs = _group.Snapshot();
        switch (Str(msg, "op"))
        {
            case "preview":
                HuntPreview(gs, msg, now);
                break;
            case "start":
                HuntStart(gs, now);
                break;
            case "cancel":
                _huntPreview = null;
                _post("group.huntPreview", new { ok = false });
                break;
            case "end":
                if (gs.IsLeader && gs.Challenge?.Hunt is not null)
                    HuntEnd("the leader ended it");
                break;
        }
    }

    /// <summary>Why a hunt can't be started right now, or empty: the same checklist as
    /// QuickRefusal, minus its race-already-on test.</summary>
    public static string HuntRefusal(GroupState gs, bool inAircraft)
    {
        if (gs.Code.Length == 0 || gs.Phase == "none")
            return "A treasure hunt is flown in a group flight. Start or join one first.";
        if (!(gs.IsLeader || gs.IsRaceAdmin))
            return "Only the flight's leader, or a pilot they gave race control, can start a treasure hunt.";
        if (gs.Series is not null)
            return "Not during a series flight: its legs are scores in the series.";
        if (!inAircraft)
            return "Get in the aircraft first: the hunt is laid out round where you are.";
        return "";
    }

    /// <summary>The size a preview asks for (count, radius, minutes), each clamped to its
    /// bounds; a missing or non-numeric value takes the default.</summary>
    public static (int Count, int RadiusNm, int Minutes) HuntSize(System.Text.Json.JsonElement msg)
    {
        static int I(System.Text.Json.JsonElement msg, string k, int dflt, int lo, int hi)
        {
            if (msg.ValueKind != System.Text.Json.JsonValueKind.Object
                || !msg.TryGetProperty(k, out var p)
                || p.ValueKind != System.Text.Json.JsonValueKind.Number
                || !p.TryGetDouble(out var d) || !double.IsFinite(d))
                return dflt;
            return (int)Math.Clamp(Math.Round(d), lo, hi);
        }
        return (I(msg, "count", 30, 5, 30), I(msg, "radiusNm", 5, 5, 50), I(msg, "minutes", 10, 5, 60));
    }

    /// <summary>Lays out a hunt round the aircraft (or the map point the page sent) and posts
    /// it for the pilot to look over; sending it again spins a new one.</summary>
    private void HuntPreview(GroupState gs, System.Text.Json.JsonElement msg, DateTime now)
    {
        var sim = _sim.LastInstruments;
        bool inAircraft = sim is not null && double.IsFinite(sim.Lat) && double.IsFinite(sim.Lon);
        var why = HuntRefusal(gs, inAircraft);
        if (why.Length > 0) { _post("group.huntPreview", new { ok = false, message = why }); return; }
        double lat = sim!.Lat, lon = sim.Lon;
        if (MapPick(msg, out var la, out var lo))
        { lat = la; lon = lo; }
        var (count, radius, minutes) = HuntSize(msg);
        var id = GroupService.NewChallengeId();
        // Airports a little past the hunt's radius, each handed to the spin as a keep-out.
        var airports = (AirportsNear?.Invoke(lat, lon, radius + 2)
                        ?? System.Array.Empty<(double, double)>())
                      .Select(a => new HuntPlan.Airport(a.lat, a.lon)).ToList();
        var h = HuntPlan.Make(lat, lon, radius, minutes, count, id, airports);
        if (h is null)
        {
            _post("group.huntPreview", new { ok = false, message = "ZENSAVIO couldn't fit any treasures there clear of the airports. Try another spot on the map." });
            return;
        }
        var land = NearestAirportCode?.Invoke(lat, lon) ?? "";
        _huntPreview = (h, id, land);
        _post("group.huntPreview", HuntPreviewPayload(h, land, gs));
    }

    /// <summary>The preview the page shows: the laid-out hunt, its size and points, where to
    /// land, and the flight's own challenge it would sit on top of.</summary>
    /// <param name="land">The nearest airport code, or empty.</param>
    private static object HuntPreviewPayload(HuntPlan.Hunt h, string land, GroupState gs) => new
    {
        ok = true,
        cur = HuntPlan.Payload(h), count = h.Treasures.Count, radiusNm = h.RadiusNm,
        minutes = h.Minutes, totalPoints = h.Treasures.Sum(t => t.Worth), land,
        fly = gs.Challenge is { } ch && !OnTheFly(ch) ? ch.Name : "",
    };

    /// <summary>Starts the hunt the pilot just laid out. The leader sets it as the flight's
    /// challenge and keeps their own aside to hand back; a race admin starts it on the relay.</summary>
    private void HuntStart(GroupState gs, DateTime now)
    {
        if (_huntPreview is not { } pre) return;
        var why = HuntRefusal(gs, inAircraft: true);
        if (why.Length > 0) { _post("group.huntPreview", new { ok = false, message = why }); return; }
        var (hunt, id, land) = pre;
        var c = new ChallengeDef(id, HuntName, "points", "hunt", land, land, System.Array.Empty<Rule>(), "", 0, null, "", false, false, 0, hunt, null);
        if (!gs.IsLeader)
        {
            if (!_group.StartRaceAsAdmin(c))
            {
                _post("group.huntPreview", new { ok = false, message = "The hunt couldn't go to the flight (offline?). Try again in a moment." });
                return;
            }
            HookAdmin();
            _aside = (null, System.Array.Empty<ChallengeDef>());
            _asideOnRelay = true;
        }
        else if (gs.Challenge is { } cur && !OnTheFly(cur))
        { _aside = (cur, gs.ChallengeLegs.ToList()); _asideOnRelay = false; }
        else
        {
            if (_aside is null) _asideOnRelay = false;
            _aside ??= (null, System.Array.Empty<ChallengeDef>());
        }
        _answers[c.Id] = true; _huntSettled = null; _quickSettled = null;
        _huntStarted = now; _huntLiveId = c.Id;
        if (gs.IsLeader) _group.SetChallenge(c);
        _huntPreview = null; ForgetLastRace();
        _post("group.huntPreview", new { ok = false, laid = true });
        _log("info", $"group: a treasure hunt laid out on the fly and sent to the flight: {hunt.Treasures.Count} treasures over {hunt.RadiusNm} nm, {hunt.Minutes} minutes" + (land.Length > 0 ? ", land at " + land : ""));
    }

    /// <summary>Ends the hunt: a relay hunt (or one with nothing aside) is ended on the relay;
    /// otherwise the leader's own challenge is set back, or none.</summary>
    private void HuntEnd(string why)
    {
        // Everything the hunt held is cleared before the flight moves on, whichever way it goes.
        var aside = _aside;
        bool raced = _asideOnRelay;
        var huntId = _huntLiveId; _aside = null; _asideOnRelay = false;
        _huntSettled = null; _huntStarted = null; _huntLiveId = "";
        if (raced || aside is null)
        {
            _group.EndRace(_group.Snapshot().Challenge is { Hunt: not null } ch ? ch.Id : huntId);
            _log("info", $"group: the treasure hunt is over ({why}); the relay hands the flight's own challenge back");
            return;
        }
        else if (aside is (var def, var sets))
        {
            if (def is not null)
            {
                foreach (var set in sets.Count > 0 ? sets : (IReadOnlyList<ChallengeDef>)new[] { def })
                    _answers[set.Id] = true;
                _group.SetChallenge(def, sets.Count >= 2 ? sets : null);
            }
            else _group.SetChallenge(null);
        }
        _log("info", $"group: the treasure hunt is over ({why}); " + (aside?.Item1 is { } d ? "the flight's challenge " + d.Name + " is back" : "the flight has no challenge again"));
    }

    /// <summary>Run every tick while a hunt is on: ends it once its time and grace are up, or
    /// once everyone in it has been done for QuickSettleS.</summary>
    private void HuntWatch(GroupState gs, ChallengeDef c, IReadOnlyList<ChallengeRow> rows, IReadOnlyList<ChallengeRow> watching, DateTime now)
    {
        var hunt = c.Hunt;
        if (hunt is null) return;
        _huntView = _view;
        if (!(gs.IsLeader || (_asideOnRelay && gs.RaceByMe)) || _aside is not { } aside || c.Id != _huntLiveId || _huntStarted is not { } started) return;
        if (now >= started.AddMinutes(hunt.Minutes) + TimeSpan.FromSeconds(HuntGraceS)) { HuntEnd("its time is up"); return; }
        // Everyone in the flight is done: end it early, after the same settle as the race.
        bool settled = rows.Count + watching.Count > 0
            && rows.All(r => r.State is "final" or "out" or "watching")
            && rows.Any(r => r.State == "final");
        if (!settled) { _huntSettled = null; return; }
        _huntSettled ??= now;
        if ((now - _huntSettled.Value).TotalSeconds >= QuickSettleS) HuntEnd("everyone in it is done");
    }

    /// <summary>The words for an open hunt, naming who laid it out.</summary>
    private static string HuntOnWords(GroupState gs, HuntPlan.Hunt h, string by = "")
        => $"TREASURE HUNT ON  ·  "
            + (by.Length > 0
                ? (gs.Pilots.Any(p => p.IsYou && string.Equals(p.Name, by, StringComparison.OrdinalIgnoreCase)) ? "you laid out" : by + " laid out")
                : gs.IsLeader ? "you laid out" : (gs.LeaderName ?? "the leader") + " laid out")
            + $" {h.Treasures.Count} treasures for {h.Minutes} minutes  ·  look out of the window";

    /// <summary>The hunt's final leaderboard: shown, kept as the last race and posted.</summary>
    private void HuntOver(ChallengeView v)
    {
        // The placed rows in place order; with none placed, those that found or scored
        // anything, ranked by points, then finds.
        var placed = v.Rows.Where(r => r.Place > 0).OrderBy(r => r.Place).ToList();
        if (placed.Count == 0)
            placed = v.Rows.Where(r => (r.Found ?? 0) > 0 || (r.Points ?? 0) > 0)
                .OrderByDescending(r => r.Points ?? 0).ThenByDescending(r => r.Found ?? 0)
                .Select((r, i) => r with { Place = i + 1 }).ToList();
        var placedNames = placed.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Notice?.Invoke(placed.Count == 0 ? "HUNT OVER  ·  nobody found any"
            : OverLine("HUNT OVER",
                v.Rows.FirstOrDefault(r => r.IsYou && r.State != "watching") is { } you ? "you " + (PointsOf(you) is { Length: > 0 } p ? p : "0 pts") : "",
                placed.Take(3).Select(r => $"{r.Place} {r.Name} {PointsOf(r)}")));
        // A hunt's result is kept as the last race, marked kind "hunt".
        var hunt = v.Def.Hunt?.Treasures.Count ?? 0;
        _lastRace = new { kind = "hunt", name = v.Def.Name, hunt, left = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), rows = placed.Concat(v.Rows.Where(r => !placedNames.Contains(r.Name))).Concat(v.Watching).Select(r => new { r.Place, r.Name, r.IsYou, r.Points, r.Found, r.State, r.Why }).ToArray() };
        _post("group.lastRace", _lastRace);
        _post("group.huntOver", new { name = v.Def.Name, hunt, rows = placed.Concat(v.Rows.Where(r => !placedNames.Contains(r.Name))).Concat(v.Watching).Select(r => new { r.Place, r.Name, r.IsYou, r.Points, r.Found, r.State, r.Why }).ToArray() });
        _log("info", "group: the treasure hunt is over: " + (placed.Count == 0 ? "nobody placed" : string.Join(", ", placed.Select(r => $"{r.Place} {r.Name} {r.Points}"))));
    }

    /// <summary>
    /// The hunt's part of a challenge entry: null outside one; for a joined pilot, which
    /// treasures they've found, whether they're scored, and the seconds left on the clock.
    /// </summary>
    private object? HuntPagePart(ChallengeDef c, bool joined, DateTime now)
    {
        if (c.Hunt is null) return null;
        var finds = joined ? _tracker.HuntFinds(c.Id) : ((IReadOnlyList<DateTime?> Stamps, bool Scored)?)null;
        // Only treasures with a stamp are marked found.
        var found = finds is { } f ? f.Stamps.Select((s, i) => (s, i)).Where(p => p.s is not null).Select(p => p.i).ToArray() : System.Array.Empty<int>();
        bool scored = finds is { } h && h.Scored;
        int? endsIn = joined && _tracker.HuntClock() is { } hc ? Math.Max(0, (int)Math.Ceiling((hc.Ends - now).TotalSeconds)) : null;
        return new { found, scored, endsIn };
    }

    /// <summary>
    /// The pilot's on-the-fly race setup: preview, start, cancel, and the leader's end.
    /// </summary>
    private void QuickRace(System.Text.Json.JsonElement msg, DateTime now)
    {
        var gs = _group.Snapshot();
        switch (Str(msg, "op"))
        {
            case "preview":
                QuickPreview(gs, msg, now);
                break;
            case "start":
                QuickStart(gs, now);
                break;
            case "cancel":
                _preview = null;
                _post("group.quickPreview", new { ok = false });
                break;
            case "end":
                if (gs.Challenge is { IsQuick: true } && gs.IsLeader)
                    QuickEnd("the leader ended the race");
                break;
        }
    }

    /// <summary>Why a race can't be started right now, or empty.</summary>
    public static string QuickRefusal(GroupState gs, bool inAircraft)
    {
        if (gs.Code.Length == 0 || gs.Phase == "none")
            return "A race is flown in a group flight. Start or join one first.";
        if (!(gs.IsLeader || gs.IsRaceAdmin))
            return "Only the flight's leader, or a pilot they gave race control, can start a race.";
        if (gs.Series is not null)
            return "Not during a series flight: its legs are scores in the series.";
        if (!gs.IsLeader && GroupService.OnTheFly(gs.Challenge))
            return "A race is already on. Start yours once it's over.";
        if (!inAircraft)
            return "Get in the aircraft first: the race is laid out from where you are.";
        return "";
    }
}
