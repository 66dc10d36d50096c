/*
 * Builds and runs quick circuit races, and gets numbers and leaderboards for saved races from the
 * server. QuickPreview builds a course around a map pick or a point ahead of the aircraft and
 * keeps it in _preview. QuickStart sends that course to the flight and keeps the flight's earlier
 * challenge in _aside, so QuickEnd can put it back after QuickWatch sees the time run out or the
 * field settle. Saving an edited race may turn it into a copy with its own number. Number requests
 * go out one at a time through _numberAsked; keys in _numberHeld wait until the relay opens again.
 */
using System.Text.Json;
using ZensaVio.Group;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

public sealed partial class ChallengeModule
{
    /// <summary>The map pick a preview asks for: both values numbers, finite, and the latitude
    /// within 80 degrees.</summary>
    static bool MapPick(JsonElement msg, out double lat, out double lon)
    {
        // Both outputs start as NaN, so a failed check leaves no half-read pick behind.
        lat = lon = double.NaN;
        // For example, {"lat": 85, "lon": 10} fails the 80-degree limit, and a latitude sent as
        // the string "12" fails the Number kind check; the IsFinite checks reject any infinity.
        return msg.TryGetProperty("lat", out var la) && la.ValueKind == JsonValueKind.Number && la.TryGetDouble(out lat)
            && msg.TryGetProperty("lon", out var lo) && lo.ValueKind == JsonValueKind.Number && lo.TryGetDouble(out lon)
            && double.IsFinite(lat) && double.IsFinite(lon) && Math.Abs(lat) <= 80;
    }

    void QuickPreview(GroupState gs, JsonElement msg, DateTime now)
    {
        var me = _sim.LastInstruments;
        // A position only counts when both coordinates are finite numbers; QuickRefusal gets this
        // flag along with the group state.
        var placed = me != null && double.IsFinite(me.Lat) && double.IsFinite(me.Lon);
        var refusal = QuickRefusal(gs, placed);
        if (refusal.Length > 0) { _post("group.quickPreview", new { ok = false, reason = refusal }); return; }

        // A heading that isn't finite falls back to 0.
        var hdg = double.IsFinite(me!.HdgTrue) ? me.HdgTrue : 0;
        double lat, lon;
        // With no usable pick, the centre is the point QuickCourse.Ahead gives 5 along the current
        // heading.
        if (MapPick(msg, out var pickLat, out var pickLon))
        {
            lat = pickLat;
            lon = pickLon;
            // A pick under 2 nm away keeps the aircraft's heading. A farther one sets the course
            // heading to the bearing from the aircraft to the pick.
            if (LandingTargetMath.Nm(me.Lat, me.Lon, lat, lon) >= 2) hdg = LandingTargetMath.Bearing(me.Lat, me.Lon, lat, lon);   // a pick far enough off points the course at it
        }
        else (lat, lon) = QuickCourse.Ahead(me.Lat, me.Lon, hdg, 5);

        // With no AirportsNear delegate, the list is empty, so the gate test below passes every
        // point.
        var airports = AirportsNear?.Invoke(lat, lon, 40) ?? Array.Empty<(double, double)>();
        // The first argument joins the group code, the time in ticks and a counter that rises on
        // every call, so no two previews pass the same string. The predicate accepts a point only
        // if it lies at least 1.5 nm from every listed airport.
        var built = QuickCourse.RaceNear($"{gs.Code}|{now.Ticks}|{++_previewSeq}", lat, lon, hdg,
            (a, b) => airports.All(x => LandingTargetMath.Nm(x.Item1, x.Item2, a, b) >= 1.5), out var moved);
        if (built == null)
        {
            // When nothing fits but an earlier preview is held, that preview is posted again with
            // moved 0 and a note.
            if (_preview is { } kept) { _post("group.quickPreview", QuickPreviewPayload(kept, gs, 0, "No other circuit fits round here, so this one stays.")); return; }
            _post("group.quickPreview", new { ok = false, reason = "ZENSAVIO couldn't fit a circuit within 12 nm of there without a gate beside an airport. Try another spot on the map." });
            return;
        }
        // A new circuit preview drops any rally or relay preview, so only one kind waits to be
        // started.
        _preview = built;
        _rallyPreview = null;
        _relayPreview = null;
        _post("group.quickPreview", QuickPreviewPayload(built, gs, moved, ""));
    }

    static object QuickPreviewPayload(QuickCourse.Built b, GroupState gs, double moved = 0, string note = "")
    {
        // The payload's replaces field names the flight's challenge only when it is neither quick
        // nor on the fly, the same test QuickStart uses to set a challenge aside.
        var c = gs.Challenge;
        return new
        {
            moved = Math.Round(moved, 1),
            note,
            ok = true,
            points = QuickCourse.Payload(b.Points),
            nm = b.Nm,
            gates = b.Gates,
            shape = b.Shape,
            line = b.Line == null ? null : QuickCourse.Payload(b.Line),
            minutes = (int)Math.Round(b.Nm / 200 * 60),
            open = 30,
            replaces = c != null && !c.IsQuick && !OnTheFly(c) ? c.Name : ""
        };
    }

    void QuickStart(GroupState gs, DateTime now)
    {
        // Without a held preview the call does nothing. The refusal check runs again because the
        // group may have changed since the preview, and placed is passed as true.
        var built = _preview;
        if (built == null) return;
        var refusal = QuickRefusal(gs, true);
        if (refusal.Length > 0) { _post("group.quickPreview", new { ok = false, reason = refusal }); return; }

        // The rules come from the "airrace" start; First throws if that key is missing.
        var start = Challenges.Starts("").First(s => s.Key == "airrace");
        // The race closes 30 minutes from now, in Unix milliseconds, matching the open value of 30
        // in the preview payload and the deadline QuickWatch checks.
        var until = new DateTimeOffset(now.AddMinutes(30)).ToUnixTimeMilliseconds();
        var def = new ChallengeDef(GroupService.NewChallengeId(), QuickName, "time", "airrace", "", "", start.Rules, "", 100, null, "", false, true, 0, null, built.Points, until, built.Line, false, "", 0);

        // Someone who isn't the leader starts the race through the admin path. On success, the
        // admin refusal event is hooked and the aside is marked as on the relay with nothing to
        // restore, so QuickEnd only ends the race.
        if (!gs.IsLeader)
        {
            if (!_group.StartRaceAsAdmin(def))
            {
                _post("group.quickPreview", new { ok = false, reason = "The race couldn't go to the flight (offline?). Try again in a moment." });
                return;
            }
            HookAdmin();
            _aside = (null, Array.Empty<ChallengeDef>());
            _asideOnRelay = true;
        }
        else if (gs.Challenge is { } was && !was.IsQuick && !OnTheFly(was))
        {
            // The leader's real challenge and its legs are kept so QuickEnd can set them again.
            _aside = (was, gs.ChallengeLegs.ToList());
            _asideOnRelay = false;
        }
        else if (_aside == null)
        {
            // A leader with no challenge gets an empty aside, so QuickEnd clears the challenge. An
            // aside already held from an earlier quick race is left as it is.
            _asideOnRelay = false;
            _aside = (null, Array.Empty<ChallengeDef>());
        }

        _answers[def.Id] = true;
        _quickSettled = null;
        // Only the leader sets the challenge directly; the admin path has already sent it.
        if (gs.IsLeader) _group.SetChallenge(def, null, null);
        _preview = null;
        // The new race hides the result card of the last one.
        ForgetLastRace();
        _post("group.quickPreview", new { open = false, sent = true });
        _log("info", $"group: a circuit race laid out on the fly and sent to the flight: {built.Gates} gates, {built.Nm:0.0} nm, {built.Shape}, open 30 minutes");
    }

    void QuickEnd(string why)
    {
        // The aside state is read and reset before either branch runs, so it is cleared whichever
        // way the race ends.
        var aside = _aside;
        var onRelay = _asideOnRelay;
        _aside = null;
        _asideOnRelay = false;
        _quickSettled = null;

        if (onRelay || aside == null)
        {
            var c = _group.Snapshot().Challenge;
            // The race is ended by id only when the current challenge is quick; otherwise an empty
            // id is passed.
            _group.EndRace(c != null && c.IsQuick ? c.Id : "");
            _log("info", "group: the circuit race is over (" + why + "); the relay hands the flight's own challenge back");
            return;
        }

        var (one, relay) = aside.Value;
        if (one != null)
        {
            // The relay legs, or the single challenge when there are none, are marked in _answers.
            // The legs go to SetChallenge only when there are at least two.
            foreach (var d in relay.Count > 0 ? relay : new[] { one }) _answers[d.Id] = true;
            _group.SetChallenge(one, relay.Count >= 2 ? relay : null, null);
        }
        else _group.SetChallenge(null, null, null);
        _log("info", "group: the circuit race is over (" + why + "); " + (one != null ? "the flight's challenge " + one.Name + " is back" : "the flight has no challenge again"));
    }

    void QuickWatch(GroupState gs, ChallengeDef c, IReadOnlyList<ChallengeRow> rows, IReadOnlyList<ChallengeRow> watching, DateTime now)
    {
        if (!c.IsQuick) return;
        // _quickView is taken for every quick race, even one this client doesn't manage.
        _quickView = _view;
        if (gs.Teams.Count > 0) return;
        // Only the leader, or a member whose race went out through the relay and for whom RaceByMe
        // is set, can end it. Team races are left alone.
        if (_aside == null || !gs.IsLeader && (!_asideOnRelay || !gs.RaceByMe)) return;

        // The race ends 5 seconds after its Until time.
        if (c.Until > 0 && now >= DateTimeOffset.FromUnixTimeMilliseconds(c.Until).UtcDateTime.AddSeconds(5)) { QuickEnd("its time is up"); return; }

        // The race is settled when there is at least one row or watcher, every row is final, out
        // or watching, and at least one row is final. A field of watchers only passes All but
        // fails Any, and a "landed" row keeps it open.
        var settled = rows.Count + watching.Count > 0
            && rows.All(r => r.State is "final" or "out" or "watching")
            && rows.Any(r => r.State == "final");
        if (!settled) { _quickSettled = null; return; }
        // The timer starts on the first settled pass and resets whenever the race stops being
        // settled; the race ends once it has stayed settled for QuickSettleS seconds.
        _quickSettled ??= now;
        if ((now - _quickSettled.Value).TotalSeconds >= QuickSettleS) QuickEnd("everyone in it has finished or is out");
    }

    void HookAdmin()
    {
        // The flag keeps the handler from being added more than once.
        if (_adminHooked) return;
        _adminHooked = true;
        _group.RaceAdminRefused += why => _adminRefused = why;
    }

    void QuickHeld(ChallengeDef? trip, bool raceWent, bool huntWent = false)
    {
        var onTheFly = trip != null && OnTheFly(trip);
        var refused = _adminRefused;
        // A refusal saved by the HookAdmin handler is posted once. A relay-based aside is dropped
        // unless the trip is on the fly.
        if (refused != null)
        {
            _adminRefused = null;
            if (_asideOnRelay && !onTheFly) { _aside = null; _asideOnRelay = false; }
            _post("group.quickPreview", new { ok = false, reason = refused });
        }
        // Once a race or hunt has actually gone out, and it isn't on the fly, the aside and the
        // settle and hunt timers are cleared.
        if ((raceWent || huntWent) && _aside != null && !onTheFly)
        {
            _aside = null;
            _asideOnRelay = false;
            _quickSettled = null;
            _huntSettled = null;
            _huntStarted = null;
            _huntLiveId = "";
        }
    }

    internal static string YouFinal(IEnumerable<ChallengeRow> rows, Func<ChallengeRow, string> result)
    {
        // With no own non-watching row the result is "". A final or landed row with result "X"
        // gives "you X"; anything else gives "you didn't finish".
        var you = rows.FirstOrDefault(r => r.IsYou && r.State != "watching");
        if (you == null) return "";
        var got = you.State is "final" or "landed" ? result(you) : "";
        return got.Length > 0 ? "you " + got : "you didn't finish";
    }

    /// <summary>
    /// A row with no Ms value yields "".
    /// </summary>
    internal static string FlownOf(ChallengeRow r) => r.Ms is long ms ? Challenges.Clock(ms, true) : "";

    /// <summary>
    /// For example, 1 gives "1 pt", and 3 or 0 gives "3 pts" or "0 pts".
    /// </summary>
    internal static string PointsOf(ChallengeRow r) => r.Points is int p ? p + (p == 1 ? " pt" : " pts") : "";

    /// <summary>
    /// For example, 11, 12, 13 and 112 take "th", 22 gives "22nd", and 101 gives "101st".
    /// </summary>
    internal static string Ordinal(int n) => n % 100 is >= 11 and <= 13
        ? n + "th"
        : (n % 10) switch { 1 => n + "st", 2 => n + "nd", 3 => n + "rd", _ => n + "th" };

    /// <summary>
    /// Empty parts are dropped, so ("RACE OVER", "", ["1st A"]) gives "RACE OVER  ·  1st A".
    /// </summary>
    internal static string OverLine(string head, string you, IEnumerable<string> top)
        => string.Join("  ·  ", new[] { head, you }.Concat(top).Where(x => x.Length > 0));

    void QuickOver(ChallengeView v)
    {
        // Relay and rally results are posted by their own handlers.
        if (RelayOver(v)) return;
        if (v.Def.IsRally) { RallyOver(v); return; }

        // Only rows with a place above 0 count as finished; the notice shows at most the first
        // three.
        var placed = v.Rows.Where(r => r.Place > 0).OrderBy(r => r.Place).ToList();
        var top = placed.Take(3).Select(r => TopEntry(v, r));
        Notice?.Invoke(placed.Count == 0 ? "RACE OVER  ·  nobody finished" : OverLine("RACE OVER", YouFinal(v.Rows, FlownOf), top));

        // The kept card lists placed rows in order, then unplaced rows, then watchers. It stays
        // until ForgetLastRace clears it.
        _lastRace = new
        {
            name = v.Def.Name,
            balanced = v.Def.Balanced,
            at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            rows = placed.Concat(v.Rows.Where(r => r.Place <= 0)).Concat(v.Watching).Select(r => LastRaceRow(v, r)).ToArray()
        };
        _post("group.lastRace", _lastRace);
        _post("group.raceOver", new { name = v.Def.Name, balanced = v.Def.Balanced, rows = v.Rows.Concat(v.Watching).Select(r => OverRow(v, r)).ToArray() });
        _log("info", "group: the circuit race is over: " + (placed.Count == 0 ? "nobody finished" : string.Join(", ", placed.Select(r => r.Place + " " + r.Name))));
    }

    void ForgetLastRace()
    {
        // The cleared message goes out only when a card was being shown.
        if (_lastRace == null) return;
        _lastRace = null;
        _post("group.lastRace", new { cleared = true });
    }

    public Action<IReadOnlyList<string>, IReadOnlyList<(int, IReadOnlyList<(string, double, double)>)>>? RaceRoute { get; set; }

    void WireRaces()
    {
        _group.RaceReply += OnRaceReply;
        _group.RelayOpened += () =>
        {
            // When the relay opens, held and pending keys are forgotten, so every race without a
            // number is tried again.
            _numberHeld.Clear();
            _numberAsked.Clear();
            AskNumbers();
        };
    }

    public void AskNumbers()
    {
        // Nothing starts while a request is pending.
        if (_store == null || _numberAsked.Count > 0) return;                // one at a time keeps the server's answers in order
        foreach (var ch in _store.NeedingNumber())
        {
            var key = ch.NumberKey;
            if (_numberHeld.Contains(key)) continue;
            // A request that goes out waits for NumberArrived or NumberRefused, and each of those
            // calls back here for the next race.
            if (_group.ShareChallengeNumber(key, ChallengeStore.Export(ch, VoiceLink.Engine.Version)))
            { _numberAsked.Add(key); return; }
            _numberHeld.Add(key);                                            // offline is not refusal: it asks again when the relay opens
            _post("group.challengeNumber", new { id = ch.Def.Id, ok = false, reason = "ZENSAVIO can't reach the server just now, so there's no number yet. It asks again as soon as it can." });
            return;
        }
    }

    /// <summary>
    /// Editing a race has to end the way every other save does - a new stamp and a new number - rather than rewriting the one the room has posted.
    /// Someone may already be flying it, and a record keyed to its old course would change what their score means. The leaderboard keeps the old number.
    /// </summary>
    static bool SameCourse(SavedChallenge was, JsonElement challenge, JsonElement? route)
    {
        // A challenge that can't be read counts as the same course, so the save goes ahead without
        // a copy.
        var now = Challenges.Read(challenge, "");
        if (now == null) return true;
        var newRoute = route != null && route.Value.ValueKind == JsonValueKind.Array ? ChallengeStore.ReadRoute(route.Value, now.Race ? 62 : 40) : null;
        // SameCourse compares RaceKey of the stored course with the new one, passing a null route
        // when the new one has none.
        if (newRoute is { Count: < 2 }) newRoute = null;                     // a path without two points is no course, same as no route
        return RaceKey(was.Def, was.Route!) == RaceKey(now, newRoute!);
    }

    string? SaveRace(JsonElement challenge, JsonElement? route)
    {
        // An id that matches a stored entry makes this an edit rather than a new save.
        var key = Str(challenge, "id");
        var was = _store!.Get(key);

        if (was != null && !SameCourse(was, challenge, route))
        {
            // Only an own race with a number can be taken, and only when BoardTaken says its board
            // shows others.
            var taken = was.Def.Race && !was.Imported && was.Def.Number.Length > 0 && BoardTaken(was.Def.Number);

            if (was.Imported || taken)
            {
                // The copy's id is "cp" plus the first 10 hex characters of a new GUID.
                var mine = "cp" + Guid.NewGuid().ToString("N")[..10];
                var copy = System.Text.Json.Nodes.JsonNode.Parse(challenge.GetRawText())!.AsObject();
                copy["id"] = mine;
                // FreeName is given every stored name, so the copy's name doesn't clash with one
                // of them.
                copy["name"] = ChallengeStore.FreeName(Str(challenge, "name"), _store!.List().Select(x => x.Def.Name).ToList());
                copy.Remove("number");                                      // whatever number the file carried, this copy didn't earn it
                using var doc = JsonDocument.Parse(copy.ToJsonString());
                var saved = _store!.Put(doc.RootElement, route, DateTime.UtcNow);
                // A failed save returns "" to the caller.
                if (saved == null) return "";

                _log("info", taken
                    ? "group: a race others have flown was changed, so it is a new race with a number of its own"
                    : "group: an imported race was changed, so it is the pilot's own copy with a number of its own");
                _post("group.challengeCopied", new {
                    id = key, as2 = mine,
                    why = taken
                        ? (_boardPilots.ContainsKey(was.Def.Number) ? "Other pilots have flown " + was.Def.Name + ", so your change made a new race with its own number. The old one keeps its leaderboard." : "ZENSAVIO couldn't check " + was.Def.Name + "'s leaderboard, so your change made a new race with its own number. The old one keeps its leaderboard.")
                        : "" });
                // Because the copy carries no number, a race copy asks for one straight away.
                if (saved.Def.Race) AskNumbers();
                return mine;
            }
        }

        // An own numbered entry whose name or course changed needs the server told, so its number
        // points to the new version.
        var changedName = was != null && !was.Imported && was.Def.Number.Length > 0 && (was.Def.Name != Str(challenge, "name") || !SameCourse(was, challenge, route));
        var s = _store!.Put(challenge, route, DateTime.UtcNow);
        if (s == null) return "";

        if (changedName && s.Def.Number.Length > 0)
        {
            // If the server can't be reached, the number stays attached to the copy the server
            // already has.
            if (_group.ShareChallengeNumber(s.NumberKey, ChallengeStore.Export(s, VoiceLink.Engine.Version))) _numberAsked.Add(s.NumberKey);
            else _log("warn", "group: " + s.Def.Name + " changed but the server couldn't be told, so its number still gives the old copy");
        }
        // A race still without a number is asked for again, even if it was held back before.
        if (s.Def.Race && s.Def.Number.Length == 0) { _numberHeld.Remove(s.NumberKey); AskNumbers(); }
        // The returned id is the stored entry's, or the copy's id in the branch above.
        return s.Def.Id;
    }

    void ShareNumber(SavedChallenge nc)
    {
        // Without a route of at least two points, no number is given.
        if (nc.Route == null || nc.Route.Count < 2)
        {
            _post("group.challengeNumber", new { id = nc.Def.Id, ok = false, reason = "Only a race or a challenge with its own route gets a number. Export file shares this one." });
            return;
        }
        // An existing number is posted again and no request is made.
        if (nc.Def.Number.Length > 0)
        {
            _post("group.challengeNumber", new { id = nc.Def.Id, ok = true, number = nc.Def.Number });
            return;
        }
        var key = nc.NumberKey;
        if (_group.ShareChallengeNumber(key, ChallengeStore.Export(nc, VoiceLink.Engine.Version))) { _numberAsked.Add(key); return; }
        _post("group.challengeNumber", new { id = nc.Def.Id, ok = false, reason = "ZENSAVIO can't reach the server just now, so there's no number yet. Export file works without it." });
    }

    void NumberArrived(string key, string number)
    {
        // Removing the key lets AskNumbers start the next request.
        _numberAsked.Remove(key);
        // An unknown key yields no saved entry; the next race is asked for anyway.
        var saved = _store?.SetNumber(key, number);
        if (saved != null)
        {
            _log("info", "group: \"" + saved.Def.Name + "\" has its number");
            PostSaved();
            _post("group.challengeNumber", new { id = saved.Def.Id, ok = true, number = saved.Def.Number });
        }
        AskNumbers();
    }

    void NumberRefused(string key, string why)
    {
        _numberAsked.Remove(key);
        // A refused key is held, so AskNumbers skips it until the relay opens again or the race is
        // saved again.
        _numberHeld.Add(key);
        _post("group.challengeNumber", new { id = _store?.ByKey(key)?.Def.Id ?? key, ok = false, reason = why });
        AskNumbers();
    }

    void BoardGet(JsonElement msg)
    {
        // A number that cleans to nothing asks for nothing. The club goes along only when it has
        // three letters.
        var number = Challenges.CleanNumber(Str(msg, "number"));
        if (number.Length == 0) return;
        var club = Str(msg, "club").ToUpperInvariant();
        var pilotOnly = Str(msg, "view") == "class";
        if (!_group.GetBoard(number, club.Length == 3 ? club : null, pilotOnly))
            _post("group.board", new { number, club, view = pilotOnly ? "class" : "balanced", ok = false, reason = "ZENSAVIO can't reach the server just now, so there's no leaderboard to show." });
    }

    void ClubRacesGet(JsonElement msg)
    {
        var code = Str(msg, "code").ToUpperInvariant();
        // A club code must be three characters; anything else is ignored.
        if (code.Length != 3) return;
        if (!_group.GetClubRaces(code)) _post("group.clubRaces", new { code, ok = false, reason = "ZENSAVIO can't reach the server just now." });
    }

    void ClubRaceChange(JsonElement msg, bool add)
    {
        var code = Str(msg, "code").ToUpperInvariant();
        var number = Challenges.CleanNumber(Str(msg, "number"));
        // The same reply covers a bad club code and a bad number.
        if (code.Length != 3 || number.Length == 0) { _post("group.clubRaces", new { code, ok = false, reason = "A race or challenge number is 8 digits." }); return; }
        if (!_group.ChangeClubRace(code, number, add)) _post("group.clubRaces", new { code, ok = false, reason = "ZENSAVIO can't reach the server just now." });
    }

    /// <summary>True when the board has someone on it who wasn't flying the same thing.</summary>
    bool BoardTaken(string number)
    {
        // A known pilot count decides. A board that failed counts as taken. Otherwise the board is
        // asked for now, and the answer is no for this call.
        if (_boardPilots.TryGetValue(number, out var n)) return BoardTakenBy(n);
        if (_boardFailed.Contains(number)) return BoardTakenBy(null);
        KnowBoard(number);                                                   // nobody has asked yet: ask now, so a later save has the answer
        return false;
    }

    /// <summary>
    /// True when the board's pilot count says others have flown the race; a count that couldn't be read counts as taken.
    /// </summary>
    public static bool BoardTakenBy(int? pilots) => pilots is not int n || n > 1;

    void KnowBoard(string number)
    {
        // The same number is asked for at most once every 60 seconds.
        if (number.Length == 0 || (_boardAsked.TryGetValue(number, out var at) && (DateTime.UtcNow - at).TotalSeconds < 60)) return;
        _boardAsked[number] = DateTime.UtcNow;
        _group.GetBoard(number, null, false);                                // no club and not pilot-only: the whole board, to see who is on it
    }
}
