using System;
using System.Net.WebSockets;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZensaVio.Group
{
    /// <summary>
    /// Group session. This part holds the airport fixes, the snapshot and overlay frame built from
    /// the state, and the session plumbing every other part runs through.
    /// </summary>
    public sealed partial class GroupService : IDisposable
    {
        // ---- airport fixes from the sim ----

        /// <summary>
        /// The sim has resolved airport fixes: merge them as our own, send the new ones to the group
        /// when in one, and re-resolve the path.
        /// </summary>
        public void AirportsResolved(IEnumerable<AirportFix> fixes)
        {
            Run(fx =>
            {
                var added = MergeFixes(fixes, ownSim: true);
                if (added.Count == 0) return;
                // Fixes are sent to the group only while in one; an empty code means no group.
                if (_code != "")
                {
                    Send(new { type = "airport_coords", airports = added.Select(a => new { icao = a.Icao, lat = a.Lat, lon = a.Lon }).ToArray() });
                }
                // Re-resolving here lets the new fixes replace the even split with real positions.
                ResolveRoute();     // the path re-resolves with the new fixes
                fx.Changed = true;
            });
        }

        /// <summary>Fixes from the airport list: merge them and re-resolve the path.</summary>
        public void AirportsFromList(IEnumerable<AirportFix> fixes)
        {
            Run(fx =>
            {
                if (MergeFixes(fixes).Count == 0) return;
                ResolveRoute();
                fx.Changed = true;
            });
        }

        /// <summary>What the group window is built from.</summary>
        public GroupState Snapshot()
        {
            try
            {
                lock (_gate)
                {
                    string you = CallSign;
                    // The copy given to the window is rebuilt only after the fixes change, so
                    // repeated snapshots share one dictionary.
                    if (_fixesChanged)
                    {
                        var copy = new Dictionary<string, double[]>(StringComparer.Ordinal);
                        foreach (var kv in _fixes) copy[kv.Key] = new[] { kv.Value.Lat, kv.Value.Lon };
                        _resolvedCopy = copy;
                        _fixesChanged = false;
                    }
                    var resolved = _resolvedCopy;
                    // A race gate, when there is one, takes precedence over the followed pilot as
                    // the nav target.
                    var nav = RouteMath.Nav(_own, RaceTarget() ?? RouteMath.NavTarget(_peers, _follow, _isLeader, _own, _leaderName));
                    bool inGroup = _code != "";
                    bool challengeOn = inGroup && _challenge != null;
                    // Swap data shows only while the swap belongs to the group this pilot is in
                    // now.
                    bool swap = _swapCode == _code && inGroup;
                    var state = new GroupState(_conn, _connText, _expiry, Phase, _code, _isLeader, _leaderName,
                        _pilots.Select(p => new GroupPilot(p.Name, p.IsLeader, p.Name == you, WithKudos(p.Name, p.Landing, you), p.Reconnecting)).ToArray(),
                        _plan.ToArray(), resolved,
                        _plan.Where(c => !_fixes.ContainsKey(c) && !_path.Any(p => p.Icao == c)).Distinct().ToArray(),
                        _follow, _recent.ToArray(), _creatorCode,
                        new GroupHints(_codeHint, _joinHint, _nameHint, _claimKeyNeeded, _pinNeeded, _rejoinPinCode),
                        _notice, _toast, nav, BoardRows(you),
                        _peers.Where(p => p.Name != you).Select(p => new TrafficPilot(p.Name, p.Lat, p.Lon, p.Alt, p.Hdg, p.Spd, p.IsLeader, p.Stale, p.Kind, p.AcType)).ToArray(),
                        _isLeader && inGroup ? _pin : "",
                        RouteMath.Dots(you, _isLeader, _own, _peers, _follow, _wpPos, _route, _routeTotal, _progress, _acType, _kind),
                        inGroup ? _spacing : 0,
                        inGroup ? _path.ToArray() : Array.Empty<AirportFix>(),
                        inGroup ? _arrivalNm : 0,
                        _bestBy)
                    {
                        Airport = inGroup ? LatestAirport : "",
                        AirportByLeader = _leaderAirport != "",
                        SwapBack = swap ? _swapPlan : null,
                        SwapPicks = swap ? _swapPicks : null,
                        SwapMarkAt = swap ? _swapMarkAt : null,
                        SwapMarkLegs = swap ? _swapMarkLegs : null,
                        AirportBoard = inGroup ? AirportRows(you, LatestAirport) : Array.Empty<BoardRow>(),
                        BoardByRate = BoardRows(you, "fpm"),
                        BoardByScore = BoardRows(you, "score"),
                        AirportByRate = inGroup ? AirportRows(you, LatestAirport, "fpm") : Array.Empty<BoardRow>(),
                        AirportByScore = inGroup ? AirportRows(you, LatestAirport, "score") : Array.Empty<BoardRow>(),
                        Results = _results,
                        Challenge = inGroup ? _challenge : null,
                        ChallengeLegs = challengeOn ? _challengeLegs.ToArray() : Array.Empty<ChallengeDef>(),
                        ChallengeScores = challengeOn ? _challengeScores.Values.Where(c => ChallengeHas(c.Id)).ToArray() : Array.Empty<ChallengeScore>(),
                    };
                    ChallengeScore mine = null;
                    if (challengeOn) _challengeMines.TryGetValue(_challenge.Id, out mine);
                    state = state with
                    {
                        ChallengeMine = mine,
                        ChallengeMines = challengeOn ? _challengeMines.Values.Where(c => ChallengeHas(c.Id)).ToArray() : Array.Empty<ChallengeScore>(),
                        ChallengeAnswers = challengeOn ? _challengeAnswersView : NoAnswers,
                        Airports = inGroup ? AirportBoards(you) : Array.Empty<AirportBoard>(),
                        MedalFacts = inGroup ? _medalFacts.Values.ToArray() : Array.Empty<MedalSet>(),
                        MedalRev = _medalRev,
                        PilotFacts = inGroup ? PilotGroupFactsNow(you) : Array.Empty<PilotGroupFacts>(),
                        Standing = inGroup ? _standing : null,
                        StandingOpen = StandingOpenNow,
                        Series = challengeOn ? _challengeSeries : null,
                        Teams = challengeOn && _challengeTeams != null ? _challengeTeams.ToArray() : Array.Empty<RelayTeams.Team>(),
                    };
                    RouteWaypoint[] strip;
                    if (!inGroup) strip = Array.Empty<RouteWaypoint>();
                    else if (_stripAll is { } sa) strip = sa.Item1.Select((n, i) => new RouteWaypoint(n, sa.Item2[i], false, sa.Item3[i])).ToArray();
                    else strip = _wpNames.Select((n, i) => new RouteWaypoint(n, i < _wpPos.Length ? _wpPos[i] : 0, false, true)).ToArray();
                    state = state with
                    {
                        Strip = strip,
                        RaceGate = inGroup ? _raceGate?.Name : null,
                        RaceOn = inGroup && _raceOn && _raceGate != null,
                        RaceNext = inGroup ? _raceGate : null,
                        NextPoint = inGroup ? _nextPoint : null,
                        RaceAdmins = inGroup ? _raceAdmins.ToArray() : Array.Empty<string>(),
                        IsRaceAdmin = RaceAdminNow,
                        RaceByMe = inGroup && OnTheFly(_challenge) && string.Equals(_challenge.By, you, StringComparison.OrdinalIgnoreCase),
                    };
                    return state;
                }
            }
            catch
            {
                // On any fault the window gets an empty offline state, never an exception.
                return new GroupState("offline", "", "", "none", "", false, null, Array.Empty<GroupPilot>(), Array.Empty<string>(),
                    new Dictionary<string, double[]>(), Array.Empty<string>(), null, Array.Empty<string>(), "",
                    new GroupHints(new CodeHint("", ""), "", "", false, false, ""), null, null,
                    new NavData(false, 0, 0, 0, null, 0, 0, null), Array.Empty<BoardRow>(), Array.Empty<TrafficPilot>(), "",
                    null, 0, null, 0, "fpm");
            }
        }

        /// <summary>What the in-flight overlay is built from.</summary>
        public OverlayFrame OverlayFrame()
        {
            try
            {
                lock (_gate)
                {
                    // The race gate when a race is on, else whoever this pilot follows.
                    var race = RaceTarget();
                    var arNav = race ?? RouteMath.NavTarget(_peers, _follow, _isLeader, _own, _leaderName);
                    var nav = RouteMath.Nav(_own, arNav);
                    var frame = SoloFrame(nav);
                    if (frame != null) return frame;

                    var dots = RouteMath.Dots(CallSign, _isLeader, _own, _peers, _follow, _wpPos, _route, _routeTotal, _progress, _acType, _kind);
                    // Where this pilot is along the route, in the same units as the waypoint positions.
                    double ownAlong = _own.HasValue && _wpPos.Length > 0 ? _wpPos[0] + dots[0].Progress * (_wpPos[_wpPos.Length - 1] - _wpPos[0]) : double.NaN;
                    // A named mark reads as the airport the pilot is over when moving at arrival speed
                    // within 2 nm of its fix; of repeated marks, only the one nearest along the route.
                    var wps = new List<RouteWaypoint>(_wpNames.Length);
                    for (int i = 0; i < _wpNames.Length; i++)
                    {
                        // An airport counts as under the pilot only at arrival speed and within 2
                        // nm of its fix; a name with no fix never lights up.
                        bool airHere = _own.HasValue && _own.Value.Spd >= ArrivingMinKt
                            && _fixes.TryGetValue(_wpNames[i], out var af)
                            && RouteMath.Haversine(_own.Value.Lat, _own.Value.Lon, af.Lat, af.Lon) < 2;
                        bool air = airHere;
                        for (int j = 0; air && j < _wpNames.Length; j++)
                        {
                            if (j == i || _wpNames[j] != _wpNames[i]) continue;
                            // Of repeated marks, only the one nearest this pilot's position along
                            // the route keeps the over-airport flag; on an exact tie the earlier
                            // index wins, so exactly one copy lights up.
                            if (Math.Abs(_wpPos[j] - ownAlong) < Math.Abs(_wpPos[i] - ownAlong) || (Math.Abs(_wpPos[j] - ownAlong) == Math.Abs(_wpPos[i] - ownAlong) && j < i)) air = false;
                        }
                        wps.Add(new RouteWaypoint(_wpNames[i], _wpPos[i], air, true));
                    }
                    // The strip's unnamed points go in as dots.
                    if (_stripAll.HasValue)
                    {
                        var stripAll = _stripAll.Value;
                        AddUnnamedDots(wps, stripAll.Item2, stripAll.Item3);
                    }
                    string you = CallSign;
                    return new OverlayFrame(_code, _peers.Count + 1, race?.Name ?? RouteMath.FollowName(_follow, _isLeader, arNav?.Name, _leaderName), nav, wps, dots)
                    {
                        Pilots = _pilots.Where(p => p.Name != you).Select(p => p.Name).ToArray(),
                        // A copy, never the live list.
                        Landings = _landingFeed.ToArray(),
                    };
                }
            }
            catch (Exception ex)
            {
                // Fault text is kept only up to 20 entries, so a frame that fails
                // every tick cannot grow the list without limit.
                if (_frameFaults.Count < 20) _frameFaults.Add(ex.GetType().Name + ": " + ex.Message);
                LandingCard[] landings;
                // The fallback frame still carries the landing feed, copied under the lock.
                lock (_gate) landings = _landingFeed.ToArray();
                return new OverlayFrame("", 1, "Leader", new NavData(false, 0, 0, 0, null, 0, 0, null), Array.Empty<RouteWaypoint>(), Array.Empty<RouteDot>()) { Landings = landings };
            }
        }

        // ---- wire format to the relay ----

        private void SendAppVersion()
        {
            if (_appVersion.Length == 0) return;
            var msg = new Dictionary<string, object> { ["type"] = "app_version", ["version"] = _appVersion };
            // The install tag is sent only at 16 characters, and the proof only together with such
            // a tag at 32 characters.
            if (_installTag.Length == 16) msg["install"] = _installTag;
            if (_installTag.Length == 16 && _installProof.Length == 32) msg["proof"] = _installProof;
            if (_name.Length > 0) msg["pilot"] = _name;
            if (_build.Length > 0) msg["build"] = _build;
            // The terms this client has accepted, if any.
            if (_terms > 0) msg["terms"] = _terms;
            // What this app is able to do.
            msg["caps"] = AppCaps;
            Send(msg);
        }

        // ---- session plumbing ----

        private string CallSign
        {
            get
            {
                string name = Validation.Printable(_name, 24);
                // An empty or non-printable name shows as "Pilot"; names are cut to 24 printable
                // characters.
                return !string.IsNullOrEmpty(name) ? name : "Pilot";
            }
        }

        private bool InGroupOrPending => _code != "" || _createPending || _joinPending || _devJoinPending;

        /// <summary>
        /// The pending states come first, so a pending create or join reads as such even while a
        /// code is set.
        /// </summary>
        private string Phase =>
            _createPending ? "creating" :
            _joinPending || _devJoinPending ? "joining" :
            _code == "" ? "none" :
            _inFlight ? "flight" :
            _isLeader ? "leaderLobby" : "lobby";

        /// <summary>
        /// Runs a state change under the lock and raises everything it gathered afterwards: log lines,
        /// airport requests, the state-changed notice. Raising is always after the lock, so no
        /// subscriber can call back into an un-released lock. An exception thrown by a subscriber is
        /// swallowed and logged; one thrown inside <paramref name="body"/> is logged too.
        /// </summary>
        private void Run(Action<Fx> body)
        {
            var fx = new Fx { Owner = this };
            try
            {
                lock (_gate)
                {
                    // After dispose, the body never runs, but the empty Fx is still raised, which
                    // raises nothing.
                    if (_disposed) return;
                    body(fx);
                }
            }
            catch (Exception ex)
            {
                // A fault in the body is logged, and whatever it had already gathered in fx is
                // still raised below.
                fx.Log("error", "Group service fault: " + ex.Message);
            }
            // Raising happens outside the lock, so a subscriber that calls back into this service
            // cannot deadlock.
            Raise(fx);
        }

        private void Raise(Fx fx)
        {
            if (fx.Logs != null)
                foreach (var (level, text) in fx.Logs)
                    Safe(() => Log?.Invoke(level, text));
            if (fx.Needed != null && fx.Needed.Count > 0)
            {
                // The same airport asked for by more than one step in the body is requested once.
                var needed = fx.Needed.Distinct().ToArray();
                Safe(() => AirportsNeeded?.Invoke(needed));
            }
            if (fx.Persist) Safe(() => Persist?.Invoke());
            if (fx.Update != null) { var u = fx.Update; Safe(() => UpdateAvailable?.Invoke(u)); }
            foreach (var raise in fx.Raise ?? new List<Action>()) Safe(raise);
            // The state-changed notice goes last, after logs, requests and queued raises, so
            // listeners see the finished state.
            if (fx.Changed) Safe(() => StateChanged?.Invoke());
        }

        /// <summary>A subscriber's failure is its own to handle: logged, and never thrown back across the component.</summary>
        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("group: something showing the group failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Run <paramref name="body"/> on a timer after <paramref name="ms"/> milliseconds. The timer
        /// is kept in <c>_timers</c> until it fires.
        /// </summary>
        private void After(int ms, Action<Fx> body)
        {
            Timer t = null;
            t = new Timer(_ =>
            {
                // The timer removes itself under the lock before running the body, so _timers only
                // holds timers that have not fired yet; t is captured by the callback, which is
                // why it is declared before being assigned.
                lock (_gate) { if (t != null) _timers.Remove(t); }
                t?.Dispose();
                Run(body);
            });
            _timers.Add(t);
            // The timer is created without a due time and started only after it is in _timers, so
            // the callback never fires before it has been added.
            t.Change(ms, Timeout.Infinite);
        }

        private void SetConn(Fx fx, string state, string text)
        {
            // An identical state and text raises no change.
            if (_conn == state && _connText == text) return;
            _conn = state; _connText = text; fx.Changed = true;
        }

        /// <summary>
        /// Back to no group. <paramref name="keepOwn"/> keeps the last own position, which is
        /// what the solo overlay dots use.
        /// </summary>
        private void ClearGroup(Fx fx, bool keepOwn)
        {
            _code = ""; _look = null; _markers = null; _raceAdmins = new(); _pendingCode = "";
            _isLeader = false; _inFlight = false; _createPending = false; _joinPending = false; _devJoinPending = false;
            _resumeToken = ""; _pin = ""; _pinNeeded = false; _rejoinPinCode = "";
            _spacing = 0; _arrivalNm = 0; _path = new(); _timeSentAt = default; _restoringLeader = false; _rejoinPending = false; _duplicateRetries = 0; _leaderName = null;
            // Only this pilot's own landing cards survive the clear; everyone else's belong to the
            // old group. _medalRev moves forward so the window rebuilds its medals.
            _pilots.Clear(); _peers.Clear(); _progress.Clear(); _sims.Clear(); _landingFeed.RemoveAll(c => !c.IsYou); _board.Clear(); _kudos.Clear(); _challenge = null; _standing = null; _challengeLegs = new(); _challengeSeries = null; _challengeTeams = null; ChallengeForget(); _boardScore.Clear(); _allLandings.Clear(); _medalFacts.Clear(); _joinOrder.Clear(); _drops.Clear(); _medalRev++; _leaderAirport = _anyAirport = ""; _landingCounted.Clear(); _offRoute.Clear(); _notice = null;
            // Bumping every sequence number makes any callback captured before the clear see a
            // mismatch and do nothing: pending join answers, notice timers and group messages from
            // the old group.
            _joinSeq++; _rejoinSeq++; _noticeSeq++; _groupSeq++;     // any outstanding join/re-join has now answered; an old notice timer does nothing; no old group message is still in flight
            _devTick.Change(Timeout.Infinite, Timeout.Infinite);
            if (!keepOwn) _own = null;
            fx.Changed = true;
        }

        private void Dissolve(Fx fx, string reason)
        {
            // The results are taken before the clear wipes the group.
            TakeResults("closed");
            // The group's code and leader, kept for the exit card before the clear below wipes them.
            string gone = _code, closed = string.IsNullOrEmpty(_leaderName) ? "The leader" : _leaderName;
            string card = reason == "Idle"
                ? "You were taken out of flight " + gone + ": your aircraft hadn't moved for 4 hours. Join again any time."
                : _isLeader ? "You closed flight " + gone + "."
                : reason == "Group ended while disconnected" ? "Flight " + gone + " closed while you were disconnected."
                : reason == "Session expired" ? "Flight " + gone + " closed: nothing had happened in it for 6 hours."
                : reason == "Leader closed the group" ? closed + " closed flight " + gone + "."
                : "Flight " + gone + " has closed.";
            // _code still holds the group here; after ClearGroup it is empty.
            fx.Log("info", "Group " + _code + " ended: " + (reason ?? "no reason given") + ".");
            ClearGroup(fx, keepOwn: false);
            // The toast is set after ClearGroup, since the clear does not touch _toast and the
            // card must outlive the group.
            _toast = card;
        }

        private void EnterFlight(Fx fx)
        {
            _inFlight = true;
            _results = null;       // the last flight's results close
            // Marking the standing as seen before the flight opens keeps an older standing from
            // announcing its result during play.
            NoteStandingSeen(fx);  // a standing opened before this flight must not announce its result once play is open
            // The "returned to the waiting room" notice is over once a flight starts.
            if (_notice == _flightEndedNotice && _notice != null)
            {
                _notice = null;
                // Bumping the sequence makes any timer still pending for an older notice find
                // nothing to clear.
                _noticeSeq++;       // an older notice timer finds nothing to clear
            }
            fx.Changed = true;
            // Ask for the plan's unresolved airports now, and again after a retry delay.
            RequestUnresolved(fx);
            int seq = _groupSeq;
            // The retry is tied to this group and this flight: if the group changed (_groupSeq
            // moved) or the flight ended before the delay, it asks for nothing.
            After(FlightResolveRetryMs, f => { if (seq == _groupSeq && _inFlight) RequestUnresolved(f); });
        }

        private void ReturnToLobby(Fx fx)
        {
            // A flight that was on ends here, so its results are taken.
            if (_inFlight) TakeResults("ended");
            _inFlight = false; _peers.Clear(); _own = null;
            // The notice is dropped with the peers because it can refer to them.
            _notice = null;        // peers died with the flight
            _noticeSeq++;
            fx.Changed = true;
        }

        /// <summary>
        /// The leader has ended the flight and everyone is back in the waiting room, still connected
        /// to the group.
        /// </summary>
        private void ShowFlightEnded(Fx fx)
        {
            string who = string.IsNullOrEmpty(_leaderName) ? "The leader" : _leaderName;
            ShowNotice(fx, who + " has returned everyone to the waiting room. You're still connected on " +
                _code + ": stay here and the next flight starts for you when they press Start flight.", "", "cyan", timed: false);
            // Remembered so the next flight's start clears it.
            _flightEndedNotice = _notice;
        }

        /// <summary>
        /// The banner over the cards. A timed notice clears after 5 s unless a newer one replaced it first.
        /// </summary>
        private void ShowNotice(Fx fx, string text, string countdown, string kind, bool timed)
        {
            _notice = new GroupNotice(text, countdown, kind);
            int seq = ++_noticeSeq;
            fx.Changed = true;
            if (timed)
            {
                After(5000, f =>
                {
                    // Only the notice that armed this timer is cleared; a newer notice bumped
                    // _noticeSeq and stays up.
                    if (seq == _noticeSeq) { _notice = null; f.Changed = true; }
                });
            }
        }

        private void SetPlan(List<string> plan)
        {
            _plan = plan;
            _progress.Clear();
            _wpNames = RouteMath.WaypointNames(plan);
            _wpPos = RouteMath.EvenPositions(_wpNames.Length);
            _stripAll = null;           // recomputed by ResolveRoute against the (possibly new) path
            ResolveRoute();
        }

        /// <summary>Use the true path where we have it; without it, the even split stands.</summary>
        private void ResolveRoute()
        {
            var known = RouteMath.PathStrip(_path, _plan, _stripWaypoints);
            if (known is { } sp)
            {
                // Waypoint progress is kept only while the strip's names are unchanged; a
                // different strip starts progress over.
                if (!sp.names.SequenceEqual(_wpNames)) _progress.Clear();   // a new strip has no history to resume
                _wpNames = sp.names; _wpPos = sp.pos;
                _stripAll = (sp.Item5, sp.Item6, sp.Item7);
                _route = sp.route; _routeTotal = sp.total;
                return;
            }
            _stripAll = null;
            var names = RouteMath.WaypointNames(_plan);
            // The even split is rebuilt only when the names changed, so an unchanged plan keeps
            // whatever positions it already had.
            if (!names.SequenceEqual(_wpNames))
            {
                _wpNames = names;
                _wpPos = RouteMath.EvenPositions(names.Length);
                _progress.Clear();
            }
            _route = RouteMath.Resolve(_wpNames, _fixes, _own, out _routeTotal);
            // Positions along the resolved route where the fixes allow; otherwise the even split stands.
            var onRoute = RouteMath.WaypointPositions(_wpNames, _route, _routeTotal);
            // When the fixes cannot place the waypoints, the previous positions (the even split)
            // stand.
            _wpPos = onRoute ?? _wpPos;
        }

        /// <summary>Ask for every plan airport that has no fix yet.</summary>
        private void RequestUnresolved(Fx fx)
        {
            // A plan with fewer than two airports is not a route, so nothing is requested.
            if (_plan.Count < 2) return;
            var gaps = _plan.Where(c => !_fixes.ContainsKey(c)).Distinct().ToList();
            if (gaps.Count > 0)
            {
                var req = fx.Needed ?? (fx.Needed = new List<string>());
                req.AddRange(gaps);
            }
        }

        private List<AirportFix> MergeFixes(IEnumerable<AirportFix> fixes, bool ownSim = false)
        {
            var added = new List<AirportFix>();
            foreach (var f in fixes ?? Enumerable.Empty<AirportFix>())
            {
                if (f == null) continue;
                string icao = (f.Icao ?? "").Trim().ToUpperInvariant();
                // Codes are trimmed and upper-cased before the check, so "egll " and "EGLL" land
                // on the same key; empty or longer than 8 characters is dropped.
                if (icao.Length == 0 || icao.Length > 8) continue;
                // NaN, infinities and coordinates out of range are dropped.
                if (!double.IsFinite(f.Lat) || !double.IsFinite(f.Lon) || Math.Abs(f.Lat) > 90 || Math.Abs(f.Lon) > 180) continue;
                // A fix our own sim supplied is kept over one heard from the group, so a peer's
                // coordinates never overwrite our own.
                if (!ownSim && _fixesOwn.Contains(icao)) continue; // a fix from our own sim is not overwritten by one heard from elsewhere
                // An identical fix is not counted as added, so it does not trigger a send or a
                // re-resolve; if our own sim confirms it, it is still marked as ours.
                if (_fixes.TryGetValue(icao, out var seen) && seen.Lat == f.Lat && seen.Lon == f.Lon)
                { if (ownSim) _fixesOwn.Add(icao); continue; }   // unchanged; one our own sim confirms is marked as ours
                _fixes[icao] = (f.Lat, f.Lon);
                if (ownSim) _fixesOwn.Add(icao);
                added.Add(new AirportFix(icao, f.Lat, f.Lon));
            }
            // Trimming runs only when something was added, because only an addition can push the
            // count over the cap.
            if (added.Count > 0) { _fixesChanged = true; TrimFixes(); }
            return added;
        }

        /// <summary>Over the cap, drop every fix the plan doesn't use.</summary>
        private void TrimFixes()
        {
            // When over the cap, every fix outside the plan goes at once, not just the oldest, and
            // its own-sim mark goes with it.
            if (_fixes.Count <= MaxFixes) return;
            var keep = new HashSet<string>(_plan, StringComparer.Ordinal);
            foreach (var k in _fixes.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                _fixes.Remove(k);
                _fixesOwn.Remove(k);
            }
            _fixesChanged = true;
        }

        private object[] FixesPayload() =>
            _fixes.Select(kv => (object)new { icao = kv.Key, lat = kv.Value.Lat, lon = kv.Value.Lon }).ToArray();

        private void AddRecentCode(Fx fx, string code)
        {
            // Removing the code first moves a repeat to the front instead of listing it twice; the
            // list keeps the four most recent.
            _recent.Remove(code);          // most recent first, without repeats
            _recent.Insert(0, code);
            while (_recent.Count > 4) _recent.RemoveAt(_recent.Count - 1);
            fx.Persist = true;
        }
    }
}
