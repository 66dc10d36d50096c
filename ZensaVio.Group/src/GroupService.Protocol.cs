using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ZensaVio.Group;

/// <summary>
/// Owns the WebSocket to the group relay for this instance: the group code, the flight, and the
/// pilots in it.
/// </summary>
public sealed partial class GroupService : IDisposable
{
    // --- protocol (relay + app) ---
    private void Handle(Fx fx, JsonElement m)
    {
        // A missing or unknown type matches no case, so the message is dropped with no effect.
        // Each branch reports through fx: Changed marks state for redraw, Persist marks settings
        // to save, and work passed to fx.Later is deferred rather than run inline.
        switch (Str(m, "type"))
        {
            case "pong": break;
            // Runs on each (re)connect. A missing expiry keeps the old one, and a missing
            // connection name becomes empty and is not logged. Identify goes out only when the
            // call sign is not the default "Pilot"; it carries the flight code and resume token so
            // the relay can put this seat back. Identify is sent first, then the app version, any
            // waiting messages and the map share.
            case "connected": _expiry = Str(m, "expiry") ?? _expiry; fx.Changed = true; _relayConn = Str(m, "conn") ?? ""; if (_relayConn != "") fx.Log("info", $"The relay calls this connection {_relayConn}."); if (CallSign != "Pilot") Send(new { type = "identify", name = CallSign, code = _code, resume = _resumeToken }); SendAppVersion(); ResendWaiting(); SendMapShare(false); break;
            case "map_share": OnMapShared(fx, m); break;
            case "map_traffic": OnMapTraffic(fx, m); break;
            case "update_available":
                // Parse weighs the notice against the running version and may return null, which
                // is ignored.
                var upd = UpdateNotice.Parse(m, _appVersion);
                // A notice is kept only when it is newer than the one already held. Holding 2.1, a
                // later 2.0 notice is ignored and a 2.2 notice replaces it.
                if (upd != null && (_update == null || UpdateNotice.Compare(upd.Version, _update.Version) > 0))
                {
                    _update = upd;
                    fx.Update = upd;
                    fx.Log("info", $"ZENSAVIO {upd.Version}{(upd.Test ? " is out for testers" : " is out")} (this is {_appVersion}).");
                }
                break;
            case "heartbeat": ResetHeartbeat(); break;
            case "race_pars":
                // Without a "pars" object the whole message is ignored and RacePars keeps its
                // earlier value.
                if (!(m.TryGetProperty("pars", out var rp) && rp.ValueKind == JsonValueKind.Object)) break;
                var pars = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                // The pair count is capped at 4000. Names must be 2 to 4 ASCII
                // letters or digits, and values must lie in 20..2000, so 15 or NaN is skipped
                // while 20 and 2000 are kept.
                foreach (var p in rp.EnumerateObject().Take(4000))
                {
                    // "A3" and "B738" pass; "A" and "B7378" fail the length check; "A-3" fails the
                    // letter-or-digit check.
                    if (p.Name.Length is < 2 or > 4 || !p.Name.All(char.IsAsciiLetterOrDigit)) continue;
                    if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetDouble(out var v) || !(v >= 20 && v <= 2000)) continue;
                    // Keys are stored upper-case in a case-insensitive map, so "a320" and then
                    // "A320" end as one entry holding the later value.
                    pars[p.Name.ToUpperInvariant()] = v;
                }
                // The table is replaced outright. An object with no valid pairs clears every par
                // learnt before, and nothing is logged.
                RacePars = pars;
                if (pars.Count > 0) fx.Log("info", $"race pars learnt from real races: {pars.Count} aircraft types");
                break;
            case "group_peek":
            {
                // Which flight this code is, read-only.
                var code2 = Str(m, "code") ?? "";
                // Only string entries of 3 to 5 characters are kept, capped at 20; a
                // route that is not an array gives an empty list.
                var route = m.TryGetProperty("route", out var rt) && rt.ValueKind == JsonValueKind.Array
                    ? rt.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString() ?? "").Where(x => x.Length is >= 3 and <= 5)
                        .Take(20).ToArray()
                    : Array.Empty<string>();
                // The count is clamped: -3 gives 0, 5000 gives 999, and a missing or non-number
                // field gives 0.
                var pilots = m.TryGetProperty("pilots", out var pc) && pc.ValueKind == JsonValueKind.Number ? Math.Clamp(pc.GetInt32(), 0, 999) : 0;
                var peek = new GroupPeek(code2, Bool(m, "found"), Bool(m, "pin"), route, pilots, Bool(m, "flying"));
                // _peek is set inside the deferred action before PeekReady is raised, so a
                // listener that reads it sees this peek.
                fx.Later(() => { _peek = peek; fx.AppRaise(Ev.PeekReady); });
                break;
            }
            case "code_status": OnCodeStatus(fx, m); break;
            case "standing":
                OnStanding(fx, m);
                // A "standing" message updates the standing first and then notes its look under
                // the message's code, which is empty when the code is missing.
                NoteLook(fx, m, Str(m, "code") ?? "");
                break;
            case "standing_look":
                NoteLook(fx, m, Str(m, "code") ?? "");
                // Here the look is noted before the reply handler runs, the reverse of the
                // "standing" order.
                OnStandingReply(fx, m);
                break;
            case "group_look":
                // With no code in the message, the look is filed under the current flight's code.
                NoteLook(fx, m, Str(m, "code") ?? _code);
                break;
            case "group_markers": NoteMarkers(fx, m); break;
            case "group_ping": OnGroupPing(fx, m); break;
            case "group_target": OnGroupTarget(fx, m); break;
            case "target_result": OnTargetResult(fx, m); break;
            case "group_target_end": OnTargetEnd(fx, m); break;
            case "race_admins": OnRaceAdmins(fx, m); break;
            // The rest of that exchange goes to the one reply handler.
            case "standing_start": case "standing_page": case "standing_waiting":
            // All of these share one handler, which tells them apart from the message itself.
            case "standing_h2h": case "standing_left": case "standing_join":
            case "standing_result": case "standing_flight": case "standing_refused":
            case "standing_series_result": case "standing_series_flight":
            case "standing_plan_saved":
                OnStandingReply(fx, m); break;
            case "standing_owned": OnStandingOwned(fx, m); break;
            case "standing_plan": OnStandingPlan(fx, m); break;
            case "standing_unwaited": OnStandingUnwaited(fx, m); break;
            case "standing_golive": OnStandingGoLive(fx, m); break;
            case "standing_golive_done": OnGoLiveDone(fx, m); break;
            case "code_changed": OnCodeChanged(fx, m); break;
            case "challenge_number": case "challenge_fetched": case "challenge_number_refused":
                // The type string is passed along so one handler can serve all three outcomes.
                OnChallengeNumber(fx, Str(m, "type") ?? "", m); break;
            // The relay kept a run off its leaderboard: say why.
            case "race_left_off":
            {
                // A missing reason becomes empty; the log then ends after the colon, while the
                // notice drops the colon and the reason altogether.
                var why = Str(m, "why") ?? "";
                fx.Log("warn", $"your run on race {Str(m, "number")} was left off its leaderboard: {why}");
                ShowNotice(fx, $"Your run didn't go on the leaderboard{(why.Length > 0 ? $": {why}" : "")}",
                    "", "", true);
                break;
            }
            case "board": case "board_refused": case "club_races": case "club_races_refused":
                OnRaceReply(fx, Str(m, "type") ?? "", m); break;
            case "update_needed":
            {
                // This series flight needs a newer build.
                var min = Str(m, "min") ?? "";
                fx.Log("warn", $"Relay: this series flight needs ZENSAVIO {min} or newer");
                // The event carries the minimum version as text, empty when the relay sent none.
                fx.Later(() => fx.AppRaise(Ev.SeriesUpdateNeeded,
                    new Dictionary<string, string> { ["version"] = min }));
                break;
            }
            // Creating notes only the look; joining and rejoining also take the markers and any
            // running target from the same reply.
            case "group_created": OnGroupCreated(fx, m); NoteLook(fx, m, Str(m, "code") ?? _code); break;
            case "group_joined": OnGroupJoined(fx, m); NoteLook(fx, m, Str(m, "code") ?? _code); NoteMarkers(fx, m); NoteTarget(fx, m); break;
            case "group_rejoined":
                OnGroupRejoined(fx, m);
                NoteLook(fx, m, Str(m, "code") ?? _code);
                NoteMarkers(fx, m);
                NoteTarget(fx, m);
                break;
            case "rejoin_failed":
            {
                // Ignored when no flight is held, since there is nothing to get back into.
                if (_code == "") break;
                var reason = Str(m, "reason") ?? "";
                if (reason == "group_gone")
                {
                    fx.Log("warn", $"Group {_code} ended while we were disconnected.");
                    // The flight is gone, so local state is dissolved instead of retried.
                    Dissolve(fx, "Group ended while disconnected");
                }
                else if (reason == "duplicate_name" && _duplicateRetries < 6)
                {
                    // The counter starts at zero, so six retries 5 s apart are made; a seventh
                    // duplicate_name reply falls through to the last branch.
                    _duplicateRetries++;
                    fx.Log("info", $"The relay still has our old connection to group {_code} - trying again in 5 s.");
                    RetryRejoin(5000);
                }
                else if (reason == "pin")
                {
                    fx.Log("warn", $"Group {_code} asks for its PIN again after reconnecting.");
                    // The code is copied to a local before ClearGroup runs, and the copy is what
                    // fills _rejoinPinCode and the hint texts.
                    var code = _code;
                    ClearGroup(fx, keepOwn: false);
                    _rejoinPinCode = code;
                    // Setting _pinNeeded with the code held in _rejoinPinCode sets the join up to
                    // ask for the PIN.
                    _pinNeeded = true;
                    _joinHint = $"Flight {code} needs its PIN to let you back in.";
                    _toast = $"Flight {code} needs its PIN to let you back in";
                }
                else
                {
                    fx.Log("warn", $"Could not get back into group {_code} after reconnecting ({reason}).");
                    // The code goes back into the join box.
                    var code = _code;
                    // Same copy-then-clear order as the PIN case, but no PIN is asked for; the
                    // pilot presses Join with the code already filled in.
                    ClearGroup(fx, keepOwn: false);
                    _rejoinPinCode = code;
                    _toast = $"You're out of flight {code}. Join is filled in: press Join flight to go back in";
                    fx.Later(() => fx.AppRaise(Ev.NicknameToast, new Dictionary<string, string> { ["message"] = $"You're out of flight {code}" }));
                }
                break;
            }
            case "pilot_reconnecting":
            {
                var name = Str(m, "name");
                // Our own reconnecting notice is ignored.
                if (name == null || name == CallSign) break;
                var seat = _pilots.FirstOrDefault(p => p.Name == name);
                if (seat != null) seat.Reconnecting = true;
                else _pilots.Add(new Pilot { Name = name, Reconnecting = true });
                // Counts drops per pilot: the first gives 1, the next 2.
                _drops[name] = _drops.TryGetValue(name, out var d) ? d + 1 : 1;
                // Their map peers are kept but marked stale instead of removed, so the place stays
                // while the relay holds it.
                foreach (var p in _peers.Where(p => p.Name == name)) p.Stale = true;
                fx.Later(() => fx.AppRaise(Ev.ConnectionCheck, new Dictionary<string, string> { ["name"] = name }));
                fx.Log("info", $"{name} lost their connection - the relay is holding their place.");
                fx.Changed = true;
                break;
            }
            case "pilot_resumed":
            {
                var name = Str(m, "name");
                if (name == null) break;
                // MarkBack handles the return, undoing the reconnecting state set by
                // pilot_reconnecting.
                MarkBack(name);
                fx.Log("info", $"{name} is back.");
                fx.Changed = true;
                break;
            }
            case "pilot_joined":
            {
                var name = Str(m, "name");
                if (name == null || _code == "") break;
                // The leader resends its airport fixes on each join so the newcomer can resolve
                // the route.
                if (_isLeader && _fixes.Count > 0) Send(new { type = "airport_coords", airports = FixesPayload() });
                // A repeated join adds no second panel entry, but MarkBack still runs.
                if (!_pilots.Any(p => p.Name == name)) _pilots.Add(new Pilot { Name = name });
                MarkBack(name);
                fx.Changed = true;
                break;
            }
            case "pilot_left":
            {
                var name = Str(m, "name");
                if (name == null) break;
                _pilots.RemoveAll(p => p.Name == name);
                _peers.RemoveAll(p => p.Name == name);
                // Following a pilot who left is cleared, and the change is persisted.
                if (_follow == name) { _follow = null; fx.Persist = true; }
                fx.Later(() => fx.AppRaise(Ev.PilotLeft, new Dictionary<string, string> { ["name"] = name }));
                fx.Changed = true;
                break;
            }
            case "position":
            {
                var name = Str(m, "name");
                var lat = Num(m, "lat"); var lon = Num(m, "lon"); var alt = Num(m, "alt"); var hdg = Num(m, "hdg"); var spd = Num(m, "spd");
                // All five numbers and the name must be present and a flight held; one missing
                // value drops the whole update.
                if (name == null || lat == null || lon == null || alt == null || hdg == null || spd == null || _code == "") break;
                bool isLeader = Bool(m, "isLeader");
                UpsertPeer(name, lat.Value, lon.Value, alt.Value, hdg.Value, spd.Value, isLeader, Str(m, "kind") ?? "", Str(m, "actype") ?? "");
                var seat = _pilots.FirstOrDefault(p => p.Name == name);
                // A fresh position shows the pilot is back, so any reconnecting flag is cleared.
                if (seat != null && seat.Reconnecting) seat.Reconnecting = false;
                // A position flagged as the leader's sets the leader name; a position without the
                // flag never clears it.
                if (isLeader) _leaderName = name;
                fx.Changed = true;
                break;
            }
            // Another pilot's touchdown, counted only when it is on the route.
            case "landing":
            {
                var name = Str(m, "name");
                if (name == null || name == CallSign || _code == "") break;
                // A touchdown without a sink rate is ignored.
                if (Num(m, "fpm") is not { } sink) break;
                if (!OnRoute(Str(m, "icao")))
                {
                    // The pilot is marked off route, which makes the later score and bounce
                    // messages for them be ignored.
                    _offRoute.Add(name);
                    break;
                }
                // An on-route touchdown takes the pilot off the off-route set again.
                _offRoute.Remove(name);
                // Once per touchdown report.
                if (!LandingGap.Take(_landingCounted, name, Environment.TickCount64)) break;
                // G defaults to 0, the airport to empty, and the time to the current UTC in
                // round-trip format. Airborne seconds are kept only within 0..86400 and are
                // rounded, so 3599.6 gives 3600 while 90000 gives null.
                AddLanding(name, false, new GroupLanding(sink, Num(m, "g") ?? 0, Str(m, "icao") ?? "", Str(m, "at") ?? DateTime.UtcNow.ToString("o")) { Score = Score(m), AirborneS = Num(m, "airborneS") is { } ab && ab is >= 0 and <= 86400 ? (int?)Math.Round(ab) : null });
                fx.Changed = true;
                break;
            }
            case "landing_score":
            {
                var name = Str(m, "name");
                if (name == null || name == CallSign) break;
                if (Score(m) is not { } score) break;
                // Off-route pilots are skipped; otherwise the change is flagged only when Rescore
                // reports that it applied the score.
                if (_offRoute.Contains(name) || !Rescore(name, 0L, score, false)) break;
                fx.Changed = true;
                break;
            }
            case "landing_bounce":
            {
                var name = Str(m, "name");
                if (name == null || name == CallSign) break;
                if (Score(m) is not { } score) break;
                // Same gate as the score message, with Bounce doing the update.
                if (_offRoute.Contains(name) || !Bounce(name, 0L, score, false)) break;
                fx.Changed = true;
                break;
            }
            case "medal_facts":
            {
                // Needs a flight; the flag is set only when NoteMedalFacts reports a change.
                if (_code == "" || !NoteMedalFacts(m)) break;
                fx.Changed = true;
                break;
            }
            case "kudos":
            {
                var name = Str(m, "to"); if (name == null) break;
                var icao = Str(m, "at"); if (icao == null) break;
                var from = Str(m, "from"); if (from == null) break;
                // All three names are needed, and NoteKudos decides whether anything changed.
                if (!NoteKudos(name, icao, from)) break;
                fx.Changed = true;
                break;
            }
            // The leader set the challenge.
            case "challenge":
            {
                if (_code == "") break;
                // The setter falls back to the known leader's name, then to empty.
                var by = Str(m, "by") ?? _leaderName ?? "";
                // With no "challenge" property, set is null, meaning the challenge was taken off.
                var set = m.TryGetProperty("challenge", out var cDef) ? Challenges.Read(cDef, by) : null;
                // Legs are read only alongside a set. At most 8 are read, unreadable ones are
                // dropped, and each kept leg needs a start and a finish.
                var legs = set != null && m.TryGetProperty("legs", out var lg) && lg.ValueKind == JsonValueKind.Array
                    ? lg.EnumerateArray().Take(8).Select(x => Challenges.Read(x, by)).OfType<ChallengeDef>()
                        .Where(x => x.Start.Length > 0 && x.Finish.Length > 0).ToList()
                    : new List<ChallengeDef>();
                SeriesTag? tag = null;
                // The series tag needs a three-character code, a 64-bit id and an integer flight
                // number, or stays null.
                if (m.TryGetProperty("series", out var sr) && sr.ValueKind == JsonValueKind.Object
                    && Str(sr, "code") is { } sc && sc.Length == 3 && sr.TryGetProperty("id", out var si) && si.TryGetInt64(out var sid)
                    && sr.TryGetProperty("flight", out var sf) && sf.TryGetInt32(out var sfn))
                    tag = new SeriesTag(sc, sid, sfn);
                // A relay needs two legs without a series tag and one with it. One untagged leg is
                // cleared, leaving a single challenge; one tagged leg stays.
                if (legs.Count < (tag == null ? 2 : 1)) legs.Clear();
                // When legs are kept, the first leg becomes the current challenge.
                if (legs.Count >= 1) set = legs[0];
                // The same challenge id, the same leg ids in the same order and an equal tag mean
                // a repeat, so nothing is reset.
                if (set?.Id == _challenge?.Id && legs.Select(x => x.Id).SequenceEqual(_challengeLegs.Select(x => x.Id)) && tag == _challengeSeries) break;
                // A series tag is kept only while a challenge is set.
                _challengeSeries = set == null ? null : tag;
                var replaced = _challenge != null;
                _challenge = set; _challengeLegs = legs;
                // Teams are read only for a relay of two or more legs and are otherwise cleared.
                _challengeTeams = legs.Count >= 2 && m.TryGetProperty("teams", out var cTeams) ? RelayTeams.Read(cTeams, legs.Count) : null;
                // ChallengeForget runs after the new definitions are stored.
                ChallengeForget();
                // Logs only when a challenge is set or an old one is replaced. Taking off when
                // none was set stays silent.
                if (set != null || replaced) fx.Log("info", set == null ? "The leader took the challenge off." : legs.Count > 0 ? $"{by} set a challenge for each of {legs.Count} legs." : $"{by} set the challenge \"{set.Name}\".");
                fx.Changed = true;
                break;
            }
            // Another pilot's score on the running challenge.
            case "challenge_score":
            {
                var pilot = Str(m, "name");
                if (_code == "" || pilot == null || pilot == CallSign || _challenge == null) break;
                // A score is kept only when it reads and belongs to the running challenge or one
                // of its legs.
                if (Challenges.ReadScore(m, pilot) is not { } sc || !ChallengeHas(sc.Id)) break;
                // Scores are keyed "id|pilot", so a pilot holds one score per leg and a newer one
                // overwrites the older.
                _challengeScores[$"{sc.Id}|{pilot}"] = sc;
                fx.Changed = true;
                break;
            }
            // Everyone's current score, on joining or rejoining.
            case "challenge_scores":
                // The full-list form; at most 200 entries are read.
                if (_code == "" || _challenge == null || !m.TryGetProperty("scores", out var cs) || cs.ValueKind != JsonValueKind.Array) break;
                foreach (var s in cs.EnumerateArray().Take(200))
                {
                    var pilot = Str(s, "name");
                    if (pilot == null) continue;
                    if (Challenges.ReadScore(s, pilot) is not { } sc || !ChallengeHas(sc.Id)) continue;
                    // Our own entry, matched without regard to case, goes to _challengeMines and
                    // not into the others' scores.
                    if (string.Equals(pilot, CallSign, StringComparison.OrdinalIgnoreCase)) _challengeMines[sc.Id] = sc;
                    else _challengeScores[$"{sc.Id}|{pilot}"] = sc;
                }
                fx.Changed = true;
                break;
            // A pilot's in/out/open answer.
            case "challenge_answer":
            {
                var pilot = Str(m, "name");
                // Answers for any challenge but the running one are ignored.
                if (_code == "" || pilot == null || _challenge == null || Str(m, "id") != _challenge.Id) break;
                if (Str(m, "answer") is not ("in" or "out" or "open")) break;
                // Our own answer is held locally, so the echo is dropped.
                if (string.Equals(pilot, CallSign, StringComparison.OrdinalIgnoreCase)) break; // we always know our own
                _challengeAnswers[pilot] = Str(m, "answer");
                AnswersChanged();
                fx.Changed = true;
                break;
            }
            case "challenge_answers":
                if (_code == "" || _challenge == null || Str(m, "id") != _challenge.Id
                    || !m.TryGetProperty("answers", out var asw) || asw.ValueKind != JsonValueKind.Array) break;
                // At most 50 answers are read. Pilots not listed keep their earlier answers, since
                // the map is only added to.
                foreach (var a in asw.EnumerateArray().Take(50))
                {
                    var pilot = Str(a, "name");
                    if (pilot == null || string.Equals(pilot, CallSign, StringComparison.OrdinalIgnoreCase)) continue;
                    if (Str(a, "answer") is ("in" or "out" or "open"))
                        _challengeAnswers[pilot] = Str(a, "answer");
                }
                AnswersChanged();
                fx.Changed = true;
                break;
            case "group_time":
            {
                // The leader's clock; the leader's own seat never takes one.
                if (_isLeader || _restoringLeader || _code == "") break;
                var stamp = Str(m, "utc");
                var replay = Bool(m, "replay");
                // The flight the clock was read for rides along with it.
                var timeCode = _code;
                // A stamp without a zone is taken as UTC and the result is kept in UTC; an
                // unparsable stamp drops the message.
                if (stamp == null || !DateTime.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var at)) break;
                // The flight code goes out under both the timeCode and tag keys.
                fx.Later(() => fx.AppRaise(Ev.GroupTimeReceived, new Dictionary<string, string> { ["timeCode"] = timeCode, ["tag"] = timeCode, ["utc"] = at.ToString("o"), ["replay"] = replay ? "true" : "false" }));
                break;
            }
            // The leader's spacing: minutes between takeoffs (0..3) and miles between arrivals (0..4).
            case "spacing":
            {
                if (_code == "") break;
                // Minutes round and clamp to 0..3: 2.6 gives 3, 7 gives 3, -1 gives 0. A missing
                // value keeps the current spacing.
                var mins = Num(m, "minutes") is { } mv ? (int)Math.Clamp(Math.Round(mv), 0, 3) : _spacing;
                // Arrival miles clamp to 0..4, but a missing value gives 0 rather than keeping the
                // old one.
                var arrival = (int)Math.Clamp(Math.Round(Num(m, "arrivalNm") ?? 0), 0, 4);
                // An unchanged pair leaves state and the change flag alone.
                if (mins == _spacing && arrival == _arrivalNm) break;
                _spacing = mins;
                _arrivalNm = arrival;
                fx.Changed = true;
                break;
            }
            // Somebody's departure call; our own echoes back as well.
            case "departure":
            {
                var name = Str(m, "name"); var kind = Str(m, "kind"); var icao = Str(m, "icao");
                // Unknown kinds are dropped.
                if (_code == "" || name == null || kind is not ("lined_up" or "rolled" or "left") || icao == null) break;
                // A relay that sends no sequence number gives 0.
                var seq = Num(m, "seq") is { } sq && sq >= 1 && sq < 9e15 ? (long)sq : 0L;
                // The last argument marks our own echoed call.
                var news = new DepartureNews(name, kind, icao, seq, name == CallSign);
                // The call is stored in the deferred action before the event is raised, so
                // listeners read this one.
                fx.Later(() => { _departureSeen = news; fx.AppRaise(Ev.DepartureCall); });
                break;
            }
            case "airport_coords":
                // Relay fixes merge in as not from our own sim before the route is resolved
                // against them.
                MergeFixes(FixList(m, "airports"), ownSim: false);
                ResolveRoute();
                fx.Changed = true;
                break;
            case "flight_started":
                // Entering the flight needs a held code.
                if (_code != "") EnterFlight(fx);
                break;
            case "flight_ended":
                if (_code == "") break;
                // Every pilot returns to the lobby before the end is shown.
                ReturnToLobby(fx);
                // Only the pilots who don't lead are told.
                if (!_isLeader) ShowFlightEnded(fx);
                break;
            case "flight_reset":
            {
                // A missing plan keeps the current one; a present one is passed through PlanCodes
                // first.
                var plan = StrList(m, "flightPlan");
                // Fixes are merged before the path and plan are set, so the new plan can resolve
                // against them.
                MergeFixes(FixList(m, "resolvedAirports"), ownSim: false);
                _path = PathList(m);
                SetPlan(plan != null ? Validation.PlanCodes(plan) : _plan);
                fx.Log("info", "The leader loaded a new flight plan.");
                fx.Changed = true;
                // Only non-leaders get the toast, since the leader loaded the flight.
                if (!_isLeader) fx.Later(() => fx.AppRaise(Ev.NicknameToast, new Dictionary<string, string> { ["message"] = "The leader loaded a new flight from one of its routes" }));
                break;
            }
            case "group_route":
                // The leader ignores its own route echo.
                if (_code == "" || _isLeader) break;
                _path = PathList(m);
                fx.Log("info", $"The leader changed the route: {_path.Count} points.");
                fx.Changed = true;
                fx.Later(() => fx.AppRaise(Ev.NicknameToast, new Dictionary<string, string> { ["message"] = $"The leader changed the route: {_path.Count} points" }));
                break;
            case "group_dissolved":
                // When MoveOnDissolve handles the dissolve, the normal dissolve is skipped.
                if (MoveOnDissolve(fx)) break;
                Dissolve(fx, Str(m, "reason"));
                break;
            case "standing_move":
                OnStandingMove(fx, m);
                break;
            case "series_live":
                OnSeriesLive(fx, m);
                break;
            case "route_update":
                OnRouteUpdate(fx, m);
                break;
            case "leader_disconnected":
            {
                var leader = Str(m, "leaderName");
                // A leader who is reconnecting keeps their place.
                var away = leader != null && _pilots.Any(p => p.Name == leader && p.Reconnecting);
                if (leader != null && !away) _peers.RemoveAll(p => p.Name == leader);
                // The grace countdown defaults to 10 s when the relay sends none.
                ShowNotice(fx, "The leader's connection dropped. If they're not back when this runs out, someone else leads.", Seconds(Num(m, "graceSeconds") ?? 10), "", false);
                break;
            }
            case "leader_grace_countdown":
                // Countdown ticks update only a notice already on screen; a tick without seconds
                // is ignored.
                if (_notice == null) break;
                if (Num(m, "secondsRemaining") is not { } left) break;
                // The notice is copied with the new countdown rather than changed in place.
                _notice = _notice with { Countdown = Seconds(left) };
                fx.Changed = true;
                break;
            case "leader_reconnected":
            {
                var name = Str(m, "name");
                // Without a name the notice is generic and nothing else changes.
                ShowNotice(fx, $"{name ?? "The leader"} is back and leading again", "", "green", true);
                if (name == null) break;
                MarkBack(name);
                SetLeader(name);
                // Another pilot leading means this seat no longer leads.
                if (name != CallSign) _isLeader = false;
                break;
            }
            case "new_leader":
            {
                var name = Str(m, "name") ?? "";
                ShowNotice(fx, $"{name} is now the leader", "", "cyan", true);
                var was = _leaderName;
                // Runs only when the lead was not handed over and the previous leader is known,
                // differs from the new one, is not us and has no panel entry.
                if (string.IsNullOrEmpty(Str(m, "handedBy")) && was != null && was != name && was != CallSign && !_pilots.Any(p => p.Name == was))
                {
                    // A leader who left the flight drops off the panel; one still here keeps their place.
                    _pilots.RemoveAll(p => p.Name == was);
                    _peers.RemoveAll(p => p.Name == was);
                    // As with pilot_left, following that leader is cleared and persisted.
                    if (_follow == was) { _follow = null; fx.Persist = true; }
                    fx.Later(() => fx.AppRaise(Ev.PilotLeft, new Dictionary<string, string> { ["name"] = was }));
                }
                if (name != "") SetLeader(name);
                // A different pilot leading ends our lead; an empty name changes nothing.
                if (name != ""  && name != CallSign && _isLeader) _isLeader = false;
                fx.Changed = true;
                break;
            }
            case "you_are_leader":
                _isLeader = true;
                // Any pending restore of the lead ends here.
                _restoringLeader = false; // explicit confirmation outranks the optimistic return
                ShowNotice(fx, "You're now the leader", "", "green", true);
                // A handed-over lead is remembered under this flight's code.
                if (Bool(m, "handed") && _code != "" && _resumeToken != "") RememberLeaderKey(fx, _code, _resumeToken);
                // A pilot list in the message replaces the panel.
                if (m.TryGetProperty("pilots", out _)) ReplacePilots(m);
                // The message may carry the flight's code, which then replaces ours.
                if (Str(m, "code") is { } ngCode) _code = ngCode;
                break;
            case "name_rejected":
            {
                var reason = Str(m, "reason") ?? "";
                // "taken" sets the join hint; any other reason, including none, sets the name hint
                // instead.
                if (reason == "taken") _joinHint = "Someone in the flight already has that name. If it's you after a dropped connection, your place is kept for 5 minutes: try again after that, or join under another name.";
                else _nameHint = "That name isn't allowed. Choose another pilot name";
                fx.Log("warn", $"The relay refused the pilot name ({(reason.Length > 0 ? reason : "no reason")})."); _createPending = false;
                // A pending join is cancelled, its sequence bumped and the code cleared.
                if (_joinPending) { _joinPending = false; _joinSeq++; _code = ""; }
                // A rejoin refused for the name leaves the pilot out of the flight with its code filled in.
                if (_rejoinPending && _code != "")
                {
                    fx.Log("warn", $"The rejoin to {_code} was refused for the name; join again when it is free.");
                    var code = _code;
                    ClearGroup(fx, keepOwn: false);
                    _rejoinPinCode = code;
                    fx.Later(() => fx.AppRaise(Ev.RejoinNeedsName));
                }
                // With no flight left, this seat cannot lead.
                if (_code == "") _isLeader = false;
                fx.Changed = true;
                break;
            }
            case "code_reserved":
                // The code is reserved: its PIN claims it.
                _createPending = false;
                // The create failed, so the leader flag set for it is undone and the claim key is
                // asked for.
                _isLeader = false;
                _codeHint = new CodeHint("Reserved: type its PIN, or pick another", "");
                _claimKeyNeeded = true;
                fx.Changed = true;
                break;
            case "error":
            {
                // A refused rejoin retries shortly.
                var message = Str(m, "message");
                // While a rejoin is pending, any error only schedules a retry and skips the rest,
                // including the log below.
                if (_rejoinPending && _code != "")
                {
                    fx.Log("warn", $"Relay: {message ?? "error"} - asking to rejoin again shortly.");
                    RetryRejoin(RateLimitedRetryMs);
                    break;
                }
                // A failed create clears the code and leader flag, and the hint falls back to
                // "Code already in use".
                if (_createPending) { _createPending = false; _isLeader = false; _code = ""; _codeHint = new CodeHint(message ?? "Code already in use", "error"); }
                else if (_joinPending) { _joinPending = false; _joinSeq++; _joinHint = message ?? "Could not join that flight"; if (Str(m, "reason") == "standing_idle") { var idle = Str(m, "code"); if (idle != null && idle.Length == 3) { var idleName = Str(m, "name") ?? idle; _joinHint = $"{idle} has no flight on right now"; fx.Later(() => fx.AppRaise(Ev.StandingIdle, new Dictionary<string, string> { ["code"] = idle, ["name"] = idleName })); } } _code = ""; if ((Str(m, "reason") ?? "").StartsWith("pin_", StringComparison.Ordinal)) { _pinNeeded = true; _pin = ""; } }
                fx.Log("warn", $"Relay: {message ?? "error"}");
                // A pending move is refused only when no flight is held or being joined once the
                // above has run.
                if (_move != null && !InGroupOrPending) MoveRefused(fx, message);
                fx.Changed = true;
                break;
            }
        }
    }
}
