using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ZensaVio.Group
{
    public sealed partial class GroupService : IDisposable
    {
        /// <summary>
        /// Each branch sets both the hint and the key-field flag, so a verdict never leaves a stale
        /// PIN field from an earlier answer.
        /// </summary>
        private void OnCodeStatus(Fx fx, JsonElement m)
        {
            // The server's verdict on the letters in the box: free, reserved, in use, or a standing cell's own flight.
            bool avail = Bool(m, "available"), reserved = Bool(m, "reserved");
            if (Bool(m, "standing"))
            {
                string code = Str(m, "code") ?? "";
                // For a standing code, "available" decides between the flying-now error and the
                // owner check, and the owner only gets an "ok" hint while the code is free.
                _codeHint = !avail ? new CodeHint(code + " is flying now: join it, or start a " + code + " flight on the " + code + " tab", "error")
                          : Bool(m, "owner") ? new CodeHint("Yours, as " + code + "'s owner", "ok")
                          : new CodeHint(code + " is its owner's own flight. Start a " + code + " flight on the " + code + " tab", "error");
                _claimKeyNeeded = false;
            }
            else if (avail)
            {
                _codeHint = reserved ? new CodeHint("Reserved: type its PIN, or pick another", "") : new CodeHint("Code available", "ok");
                _claimKeyNeeded = reserved;    // a PIN'd code shows a key field once it's free to type
            }
            else { _codeHint = new CodeHint(reserved ? "Its owner is using this code now. Pick another" : Str(m, "reason") ?? "Code already in use", "error"); _claimKeyNeeded = false; }
            fx.Changed = true;
        }

        private void OnGroupCreated(Fx fx, JsonElement m)
        {
            // This path also keeps the leader key, the roster and the board from being touched,
            // since it returns before any of them are set.
            if (!_createPending) { Send(new { type = "leave_group" }); return; }   // a create lost its race: don't inherit someone else's plan / challenge / flight
            _createPending = false;
            _resumeToken = Str(m, "resumeToken") ?? "";    // remembered so a reconnect resumes: never logged
            // If the reply names no code, the code we asked for stands in, and the pending code is
            // cleared either way.
            _code = Str(m, "code") ?? _pendingCode;
            _pendingCode = "";
            _isLeader = true;
            RememberLeaderKey(fx, _code, _resumeToken);
            _inFlight = false;
            // The roster is rebuilt with us as its only pilot and leader, so a create never
            // carries over pilots from an earlier group.
            _pilots.Clear();
            _pilots.Add(new Pilot { Name = CallSign, IsLeader = true });
            _board.Clear();
            _codeHint = new CodeHint("", "");
            _claimKeyNeeded = false;
            fx.Persist = true;
            fx.Changed = true;
            fx.Log("info", "Created group " + _code + ".");
            // The position goes out before the move steps, so our dot exists in the new group
            // before any flight starts.
            SendPosition(true);
            // The move runs before the go-live step: MoveCreated only acts on a move whose target
            // is this new code.
            MoveCreated(fx);
            GoLiveCreated(fx);
        }

        private void OnGroupJoined(Fx fx, JsonElement m)
        {
            _rejoinSeq++;   // recovery finished
            _rejoinPending = false;
            _duplicateRetries = 0;
            // A token in the reply always wins. Without one, a restored leader keeps the token it
            // already holds, and a plain join ends up with an empty token.
            _resumeToken = Str(m, "resumeToken") ?? ((Bool(m, "restoredAsLeader")) ? _resumeToken : "");   // the server's grant (a restored leader keeps its own); a plain join holds none
            _joinPending = false;
            _joinSeq++;
            _pinNeeded = false;
            _isLeader = false;
            _code = Str(m, "code") ?? _code;
            AddRecentCode(fx, _code);
            var serverPlan = StrList(m, "flightPlan");
            // Fixes are merged before the plan is set, so the plan's codes can resolve against the
            // airports this reply carried.
            MergeFixes(FixList(m, "resolvedAirports"), false);
            _path = PathList(m);
            // The event is deferred through fx.Later, so listeners see the group state only after
            // this handler has finished updating it.
            if (_path.Count >= 2) fx.Later(() => RouteChanged?.Invoke(_code));   // a join carrying its route re-measures the map line before any flight starts
            // A plan of fewer than two codes is no route, so the plan is set to an empty list
            // rather than a single stop.
            SetPlan(serverPlan != null && serverPlan.Count >= 2 ? Validation.PlanCodes(serverPlan) : new List<string>());
            ReplacePilots(m);
            _board.Clear();   // a join's board is the leader's word on it
            // A restored leader takes the full board from the reply. Any other joiner gets only
            // its medal facts, capped at 1000 entries.
            if (Bool(m, "restoredAsLeader")) MergeBoard(m);
            else if (m.TryGetProperty("medalFacts", out var facts) && facts.ValueKind == JsonValueKind.Array)
                foreach (var g in facts.EnumerateArray().Take(1000)) NoteMedalFacts(g);   // a joiner's own earnings ride the join
            ResetFollowIfGone(fx);
            _joinHint = "";
            // A join always settles the flight state one way or the other, so no flying state
            // survives from the previous group.
            if (Bool(m, "flightStarted")) EnterFlight(fx);
            else _inFlight = false;
            _spacing = 0;
            _restoringLeader = Bool(m, "restoredAsLeader");
            fx.Later(() => Reseated?.Invoke());
            // Only a restored leader re-sends its landing here. A plain joiner has no earlier
            // landing in this group.
            if (Bool(m, "restoredAsLeader")) ResendLanding(fx);
            fx.Changed = true;
            fx.Log("info", Bool(m, "restoredAsLeader") ? "Restored as leader of group " + _code + "." : "Joined group " + _code + ".");
            SendPosition(true);   // land our own map dot immediately
            MoveJoined(fx);
        }

        /// The socket closed and came back (a network blip, the screen off and on, a resume after the
        /// app was backgrounded). The rejoin resumes the pilot's actual state: a mid-flight reconnect re-enters
        /// flying, and a flight that ended meanwhile returns to the lobby.
        private void OnGroupRejoined(Fx fx, JsonElement m)
        {
            _rejoinSeq++;   // recovery finished
            _rejoinPending = false;
            _joinPending = false;
            _joinSeq++;
            _duplicateRetries = 0;
            _resumeToken = Str(m, "resumeToken") ?? _resumeToken;
            _code = Str(m, "code") ?? _code;
            ReplacePilots(m);
            MergeBoard(m);
            _isLeader = false;
            MergeFixes(FixList(m, "resolvedAirports"), false);
            var serverPlan = StrList(m, "flightPlan");
            // The path is replaced only when the reply has a "route" field. If it is absent, the
            // current path stays; if it is present but empty, the path is cleared.
            if (m.TryGetProperty("route", out _))
            {
                _path = PathList(m);
                if (_path.Count >= 2) fx.Later(() => RouteChanged?.Invoke(_code));   // the leader re-measured while we were gone: the map line follows
            }
            // Without a server plan of at least two codes, the route is rebuilt locally from what
            // we already hold.
            if (serverPlan != null && serverPlan.Count >= 2) SetPlan(Validation.PlanCodes(serverPlan));
            else ResolveRoute();
            ResetFollowIfGone(fx);
            SendPosition(true);
            // Only a change triggers a transition: we enter flight if the server says flying and
            // we are not, and go back to the lobby in the opposite case. A matching state is left
            // alone.
            if (Bool(m, "flightStarted") && !_inFlight) EnterFlight(fx);
            else if (!Bool(m, "flightStarted") && _inFlight) ReturnToLobby(fx);
            _spacing = 0;
            // Unlike a join, a rejoin never restores leadership, so the restoring flag is always
            // cleared.
            _restoringLeader = false;
            fx.Later(() => Reseated?.Invoke());
            ResendLanding(fx);
            fx.Changed = true;
            fx.Log("info", "Rejoined group " + _code + " after reconnecting.");
        }

        /// Publishes the group's pilots from a join reply, carrying each one's landing across a resume (the list is
        /// re-sent whole on every rejoin, so a reconnect mid-flight would otherwise blank every landing until each
        /// pilot's next one). The resume is matched by callsign.
        private void ReplacePilots(JsonElement m)
        {
            // The old list is copied before clearing so each pilot's landing can be looked up by
            // name afterwards.
            var previous = _pilots.ToList();
            _pilots.Clear();
            // If the reply has no pilot array, the roster stays empty and the peer and follow
            // pruning below is skipped.
            if (!m.TryGetProperty("pilots", out var pilots) || pilots.ValueKind != JsonValueKind.Array) return;
            foreach (var p in pilots.EnumerateArray())
            {
                var name = Str(p, "name");
                // Rows without a string name are dropped. If a name repeats, each row takes its
                // landing from the first earlier pilot with that name.
                if (name == null) continue;
                var isLeader = Bool(p, "isLeader");
                var landing = previous.FirstOrDefault(x => x.Name == name)?.Landing;
                var reconnecting = Bool(p, "reconnecting");
                _pilots.Add(new Pilot { Name = name, IsLeader = isLeader, Landing = landing, Reconnecting = reconnecting });
                // A peer already on the map keeps its dot, marked stale while the roster says it is reconnecting.
                foreach (var pp in _peers.Where(x => x.Name == name)) pp.Stale = reconnecting;
                if (isLeader) _leaderName = name;
            }
            // Map dots for pilots no longer in the roster are removed, so the map never shows
            // someone who left.
            _peers.RemoveAll(x => !_pilots.Any(p => p.Name == x.Name));
            if (_follow != null && !_pilots.Any(p => p.Name == _follow)) _follow = null;
        }

        /// Merges a join reply's kudos, medal facts and board rows into the live board.
        private void MergeBoard(JsonElement m)
        {
            if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("kudos", out var rowsJ) && rowsJ.ValueKind == JsonValueKind.Array)
                foreach (var k in rowsJ.EnumerateArray())
                {
                    var to = Str(k, "to");
                    if (to == null) continue;
                    var at = Str(k, "at");
                    // A kudos row needs both a "to" and an "at". Only the first 50 givers per row
                    // are read, and non-string entries are skipped.
                    if (at != null && k.TryGetProperty("from", out var fromsJ) && fromsJ.ValueKind == JsonValueKind.Array)
                        foreach (var f in fromsJ.EnumerateArray().Take(50))
                            if (f.ValueKind == JsonValueKind.String && f.GetString() is { } from) NoteKudos(to, at, from);
                }
            // The medal facts travel apart from the board.
            if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("medalFacts", out var factsJ) && factsJ.ValueKind == JsonValueKind.Array)
                foreach (var g in factsJ.EnumerateArray().Take(1000))
                    NoteMedalFacts(g);
            if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("board", out var board) || board.ValueKind != JsonValueKind.Array) return;
            foreach (var row in board.EnumerateArray())
            {
                var name = Str(row, "name");
                // A row without a finite numeric "fpm" is not a landing and is skipped. A missing
                // "g" counts as 0, and a missing icao or time counts as empty.
                if (name == null || Num(row, "fpm") is not { } fpm) continue;
                Best(name, new GroupLanding(fpm, Num(row, "g") ?? 0, Str(row, "icao") ?? "", Str(row, "at") ?? "")
                {
                    Score = Score(row),
                    Bounced = Bool(row, "bounced"),
                });
            }
        }

        /// <summary>
        /// Scores outside 0–100 become null. Rounding uses Math.Round's default round-half-to-even:
        /// 86.5 gives 86, 87.5 gives 88.
        /// </summary>
        private static int? Score(JsonElement m)
            => Num(m, "score") is { } s && s is >= 0 and <= 100 ? (int)Math.Round(s) : null;

        /// Clears the reconnecting mark from everything that shows a pilot: the roster row and the peer's map dot.
        private void MarkBack(string name)
        {
            foreach (var p in _pilots.Where(p => p.Name == name)) p.Reconnecting = false;
            foreach (var p in _peers.Where(p => p.Name == name)) p.Stale = false;
        }

        /// Moves the leader badge to `name` wherever it lives in the roster and the map.
        private void SetLeader(string name)
        {
            _leaderName = name;
            foreach (var p in _pilots) p.IsLeader = p.Name == name;
            foreach (var p in _peers) p.IsLeader = p.Name == name;
        }

        /// Clears a stored follow target that a non-empty roster no longer holds.
        private void ResetFollowIfGone(Fx fx)
        {
            // An empty roster keeps the follow target, because ReplacePilots leaves the roster
            // empty when a reply carries no pilot list.
            if (_follow == null || _pilots.Count == 0 || _pilots.Any(p => p.Name == _follow)) return;
            _follow = null;
            fx.Persist = true;
        }

        /// <summary>
        /// Rounds to whole seconds in the invariant culture: 12.6 gives "13s".
        /// </summary>
        private static string Seconds(double s) => ((long)Math.Round(s)).ToString(CultureInfo.InvariantCulture) + "s";

        private static string? Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Only a JSON true counts. The string "true", 1, a missing field and null all read as
        /// false.
        /// </summary>
        private static bool Bool(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// NaN and infinities are rejected, so callers only ever get finite numbers or null.
        /// </summary>
        private static double? Num(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;

        /// the string elements of a JSON array field
        private static List<string>? StrList(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToList() : null;

        /// the route array field: rows without coordinates are skipped
        private static List<AirportFix> PathList(JsonElement e)
        {
            var path = new List<AirportFix>();
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("route", out var r) || r.ValueKind != JsonValueKind.Array) return path;
            foreach (var f in r.EnumerateArray()) if (Num(f, "lat") is { } la && Num(f, "lon") is { } lo) path.Add(new AirportFix(Str(f, "id") ?? "", la, lo));
            return CleanPath(path);
        }

        private static List<AirportFix> FixList(JsonElement e, string name)
        {
            var fixes = new List<AirportFix>();
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var lst) || lst.ValueKind != JsonValueKind.Array) return fixes;
            foreach (var f in lst.EnumerateArray())
                if (Str(f, "icao") is { } i && Num(f, "lat") is { } la && Num(f, "lon") is { } lo) fixes.Add(new AirportFix(i, la, lo));
            return fixes;
        }

        // ---- Moving cells ----

        /// Fires after a move has dismantled the old group, with the old and the new code.
        public event Action<string, string>? Moved;

        /// The series flight's live cell is up: a group at the family code can move across to fly it.
        public event Action<SeriesLiveOffer>? SeriesLive;

        /// The route was re-measured for the given group code.
        public event Action<string>? RouteChanged;

        /// The offer from our series flight's live cell, null once it passes or we act on it.
        public SeriesLiveOffer? SeriesLiveNow
        {
            get
            {
                SeriesLiveOffer? offer = null;
                // The offer is only shown while it was made from the code we are in now. After we
                // leave that group, it reads as null.
                Run(fx => offer = _seriesLive is { } s && s.From == _code ? s : null);
                return offer;
            }
        }

        /// Leaves a four-letter family cell for its three-letter live flight, carrying the plan and the challenge
        /// legs across. Returns whether the move is now under way.
        public bool MoveAcross(string to)
        {
            bool ok = false;
            Run(fx =>
            {
                to = (to ?? "").Trim().ToUpperInvariant();
                // The target must be our own four-letter code minus its last letter: from "ABCD",
                // "abc" is trimmed and upper-cased to "ABC" and accepted, while "ABX" is refused.
                if (_code == "" || to.Length != 3 || _code.Length != 4 || !_code.StartsWith(to, StringComparison.Ordinal) || _dev)
                    return;
                // The move is captured before leaving and clearing, because Capture reads the
                // code, plan and legs of the group being left.
                _move = Capture(to, false, false, false);
                _seriesLive = null;   // acting on the offer: the plain move above carries the route (its series tag with it, via Capture)
                Send(new { type = "leave_group" });
                fx.Log("info", $"Moving from {_code} into {to}'s live flight, the challenge leg carried across.");
                ClearGroup(fx, keepOwn: true);   // keep the move; clear the old group's state
                StartMove(fx, CloseWaitMs);
                ok = true;
            });
            return ok;
        }

        private MovePlan Capture(string to, bool create, bool lead, bool relay) => new()
        {
            From = _code, To = to, Create = create, Lead = lead, Relay = relay,
            Plan = _plan.ToList(), Legs = _challengeLegs.Count > 0 ? _challengeLegs.ToList() : (_challenge == null ? new() : new() { _challenge }),
            // The whole block of legs rides along, and the series tag with it.
            Series = _challengeSeries,
            Until = DateTime.UtcNow.AddMinutes(2),
        };

        /// The live flight we belong to closed while this device flies one of its legs: park a relay move to the
        /// named family code, created and led by us when the server says so.
        private void OnStandingMove(Fx fx, JsonElement m)
        {
            var to = Str(m, "to") ?? ""; var from = Str(m, "from") ?? "";
            // The request is ignored unless it is about the group we are in now and names a family
            // code.
            if (_code == "" || from != _code || !IsFamilyCode(to) || _dev) return;
            bool lead = Bool(m, "lead");
            _move = Capture(to, lead, lead, true);
            // The open window lasts 4.5 minutes. MoveRefused only switches from joining to
            // creating while StandingOpenNow still names the target.
            _standingOpen = to; _standingOpenUntil = DateTime.UtcNow.AddMinutes(4.5);
            // Only park the move here: the close that the server sends straight after carries it out through
            // MoveOnDissolve.
            fx.Log("info", from + "'s live flight closed while you were flying a leg: moving you to " + to + (lead ? ", which you'll lead." : "."));
        }

        /// The group is going down and a relay move was parked: clear the old group and start the move to the new cell.
        private bool MoveOnDissolve(Fx fx)
        {
            // Only a parked relay move that leaves this very code is carried out. Any other
            // dissolve is left to the caller.
            var mv = _move; if (mv == null || !mv.Relay || mv.From != _code) return false;
            ClearGroup(fx, keepOwn: true);   // keep the move and the roster; clear the old group's flight state
            _toast = "Moved to " + mv.To + ": the live flight closed while you were flying a leg, and your leg carries on there";
            // A cell we create waits CloseWaitMs, while a join waits only 2.5 s.
            StartMove(fx, mv.Create ? CloseWaitMs : 2500);
            return true;
        }

        private void StartMove(Fx fx, int ms)
        {
            var mv = _move!;
            fx.Later(() => Moved?.Invoke(mv.From, mv.To));
            fx.Changed = true;
            ScheduleMove(ms);
        }

        /// One pending move attempt, dropped if a newer one has been scheduled since.
        private void ScheduleMove(int ms)
        {
            // Each schedule bumps the sequence, so an older timer that fires later finds a
            // different value and does nothing.
            int seq = ++_moveSeq;
            After(ms, f => { if (seq == _moveSeq) DoMove(f); });
        }

        private void DoMove(Fx fx)
        {
            var mv = _move; if (mv == null) return;
            // A move stops after 8 tries or once its deadline has passed, whichever comes first.
            if (DateTime.UtcNow > mv.Until || mv.Tries >= 8)
            {
                fx.Log("warn", $"Moving to {mv.To} gave up after {mv.Tries} tries."); _move = null; fx.Changed = true; return;
            }
            // This check returns before the try is counted, so time spent already in a group does
            // not use up tries.
            if (InGroupOrPending) return;     // already in a group or asking for one
            mv.Tries++;
            if (mv.Create && mv.Plan.Count >= 2)
                fx.Later(() => Create(mv.To, mv.Plan, null, Array.Empty<AirportFix>(), null, null));
            else
                fx.Later(() => Join(mv.To, null));
        }

        /// The moved-to cell was just created: set its challenge legs and start the flight.
        private void MoveCreated(Fx fx)
        {
            var mv = _move;
            if (mv is not { Create: true } || _code != mv.To) return;
            // The move is cleared here, so a refused start is not retried as a move.
            _move = null;   // a move's "done" is the group formed, not its start succeeding (that can still refuse)
            var legs = mv.Legs;
            if (legs.Count > 0)
                fx.Later(() => { SetChallenge(legs[0], legs, mv.Series); StartFlight(); });
            else
                fx.Later(StartFlight);
            fx.Log("info", $"Opened {mv.To} with the same route and legs; the leg you were flying carries on.");
        }

        private void MoveJoined(Fx fx)
        {
            var mv = _move;
            // Any move whose target is this code ends on joining, whether it was a relay or a
            // plain move.
            if (mv == null || _code != mv.To) return;
            _move = null;
            fx.Log("info", $"In {mv.To} now; the leg you were flying carries on.");
        }

        /// A refused join/create during a move: switch between creating and joining as the refusal suggests, and retry.
        private void MoveRefused(Fx fx, string? message)
        {
            var mv = _move; if (mv == null) return;
            var msg = message ?? "";
            // "in use" means a cell is collecting under the code, so joining it is the only way
            // in. A relay switches to creating only after 3 tries and while the code is still open
            // for moving.
            if (mv.Create && msg.Contains("in use", StringComparison.OrdinalIgnoreCase))
                mv.Create = false;   // a cell is collecting under the code now: join it
            else if (!mv.Create && mv.Relay && mv.Tries >= 3 && StandingOpenNow == mv.To)
                mv.Create = true;    // the move target did not reopen while the code is still open for moving: create it
            _joinHint = ""; _codeHint = new CodeHint("", "");
            ScheduleMove(mv.Create ? CloseWaitMs : FlightResolveRetryMs);
        }

        /// Every member reloads the series flight's route from the server's update, so the whole
        /// group re-measures at one agreed moment.
        private void OnRouteUpdate(Fx fx, JsonElement m)
        {
            // An update with fewer than two route codes, or arriving while we are in no group,
            // leaves the plan unchanged.
            if (_code == "" || StrList(m, "flightPlan") is not { Count: >= 2 } plan) return;
            SetPlan(Validation.PlanCodes(plan));
            RequestUnresolved(fx);   // only an unseen leg asks
            fx.Log("info", "The series flight was edited: its route is now " + string.Join(" ", _plan) + ".");
            fx.Changed = true;
        }

        /// A member of our series flight started its live cell: the offer to move across stands until we act on it.
        private void OnSeriesLive(Fx fx, JsonElement m)
        {
            var from = Str(m, "from") ?? ""; var code = Str(m, "code") ?? "";
            // Only an offer from our own group that names a three-letter live code is kept.
            if (_code == "" || from != _code || code.Length != 3) return;
            var differs = StrList(m, "differs") ?? new();
            // If the leader's name is missing, the live code stands in for it.
            var offer = new SeriesLiveOffer(from, code, Str(m, "leader") ?? code,
                StrList(m, "route") ?? new List<string>(),
                m.TryGetProperty("legs", out var l) && l.TryGetInt32(out var legs) ? legs : 0,
                differs);
            _seriesLive = offer;
            fx.Log("info", $"{code}'s live flight started on the same series flight" + (differs.Count == 0 ? ": moving across is offered." : $", but its {string.Join(" and ", differs)} differ."));
            fx.Later(() => SeriesLive?.Invoke(offer));
            fx.Changed = true;
        }

        public event Action<string, string>? CodeChanged;

        /// The current standing-flight wait (null: not waiting).
        public (string Code, long Id, bool Ready)? WaitingFor
        {
            get
            {
                (string Code, long Id, bool Ready)? waiting = null;
                Run(_ => waiting = _waiting is { } w ? (w.Code, w.Id, w.Ready) : null);
                return waiting;
            }
        }

        /// Test seam: plants a standing-flight wait without a live link.
        internal void WaitForTest(string code, long id, bool ready) => Run(_ => _waiting = new Waiting(code, id, ready));

        private static long? AsLong(object? v) => v switch
        {
            long l => l,
            int i => i,
            JsonElement { ValueKind: JsonValueKind.Number } e when e.TryGetInt64(out var l) => l,
            string s when long.TryParse(s, out var l) => l,
            _ => null,
        };

        private void NoteStandingAsk(IReadOnlyDictionary<string, object?> msg)
        {
            // Tracks our own standing-flight wait from a standing_wait or standing_unwait message.
            var type = msg["type"] as string;
            // The id may arrive as a long, an int, a JSON number or a numeric string. The ready
            // flag counts as true when it is either a bool true or a JSON true.
            if (type == "standing_wait" && msg.TryGetValue("code", out var code) && code is string c && AsLong(msg.GetValueOrDefault("id")) is { } id)
                _waiting = new Waiting(c, id, msg.GetValueOrDefault("ready") is true || (msg.GetValueOrDefault("ready") is JsonElement { ValueKind: JsonValueKind.True }));
            else if (type == "standing_unwait")
                _waiting = null;
        }

        /// Flips the ready lamp of the current wait and tells the server.
        public void SetWaitReady(bool ready) => Run(fx =>
        {
            // Setting the ready lamp to the value it already has sends nothing.
            if (_dev || _waiting is not { } w || w.Ready == ready) return;
            _waiting = w with { Ready = ready };
            Send(new Dictionary<string, object?> { ["type"] = "standing_wait", ["code"] = w.Code, ["id"] = w.Id, ["ready"] = ready });
        });

        /// Re-sends the standing wait, e.g. after the socket has reopened.
        private void ResendWaiting()
        {
            if (_dev || _waiting is not { } w) return;
            Send(new Dictionary<string, object?> { ["type"] = "standing_wait", ["code"] = w.Code, ["id"] = w.Id, ["ready"] = w.Ready });
        }

        // ---- Planned changeover go-live state ----
        private void PostGoLive(Fx fx, string stage, string why = "")
        {
            // When there is no run, the reply goes out with id 0 and an empty base code.
            var id = _goLive?.Id ?? 0;
            var json = JsonSerializer.Serialize(new { type = "planned_golive", baseCode = _goLive?.Base ?? "", id, stage, why });
            fx.Later(() => StandingReply?.Invoke(json));
        }

        public bool GoLive(string baseCode, long id)
        {
            bool ok = false;
            Run(fx =>
            {
                baseCode = (baseCode ?? "").Trim().ToUpperInvariant();
                bool leads = _code == baseCode && _isLeader;   // the leader of this very cell may go live from it
                // A planned flight can go live from an open link with a valid code and id, and
                // only when we are in no group, or lead the very cell being opened.
                if (_dev || baseCode.Length != 3 || id <= 0 || !IsOpen || (InGroupOrPending && !leads))
                {
                    // A short-lived run is set so the failure reply carries the asked base and id,
                    // and it is cleared straight afterwards.
                    _goLive = new GoLiveRun { Base = baseCode, Id = id };
                    PostGoLive(fx, "failed", InGroupOrPending && !leads ? "in_another_flight" : "offline");
                    _goLive = null;
                    return;
                }
                _goLive = new GoLiveRun { Base = baseCode, Id = id, Until = DateTime.UtcNow.AddMinutes(2) };
                ok = Send(new Dictionary<string, object?> { ["type"] = "standing_plan_get", ["code"] = baseCode, ["id"] = id });
                PostGoLive(fx, ok ? "fetching" : "failed", ok ? "" : "offline");
                // A send that failed drops the run, so a later plan reply cannot act on it.
                if (!ok) _goLive = null;
            });
            return ok;
        }

        private void OnStandingPlan(Fx fx, JsonElement m)
        {
            // The reply still serves the standing window; a go-live in progress then takes the plan from it.
            OnStandingReply(fx, m);
            var run = _goLive;
            // Replies are ignored when there is no run, when a plan was already taken, or after
            // the two-minute limit has passed, so a repeated reply is not applied twice.
            if (run == null || run.Plan != null || DateTime.UtcNow > run.Until) return;
            var plan = PlannedFlight.Parse(m);
            // A plan for a different id or base code fails the run, so it never opens the wrong
            // flight.
            if (plan == null || plan.Id != run.Id || (Str(m, "code") ?? run.Base) != run.Base)
            { PostGoLive(fx, "failed", "unreadable"); _goLive = null; return; }
            run.Plan = plan;
            // A leader already hosting the base loads the plan in place. Creating a cell here
            // would hit its own code.
            if (_code == run.Base && _isLeader)                       // this cell is already hosted: load the plan here
            {
                fx.Later(() => { LoadPlan(plan.Route, Array.Empty<AirportFix>(), plan.Points); FinishGoLive(plan); });
                return;
            }
            PostGoLive(fx, "opening", "");
            fx.Later(() => Create(run.Base, plan.Route, null, Array.Empty<AirportFix>(), null, plan.Points));
        }
    }
}
