using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace ZensaVio.Group;

public sealed partial class GroupService : IDisposable
{
    /// <summary>Grip on restore: called from the service thread before any enumeration.</summary>
    public void Restore(string pilotName, IEnumerable<string> recentCodes, string creatorGroupCode,
                        string followTarget, IEnumerable<LeaderKey>? leaderKeys = null)
    {
        Run(fx =>
        {
            // Only keys that are still alive are kept.
            _leaderKeys.Clear();
            // At most four keys are restored. Keys that are malformed, expired, or repeat a code
            // are skipped, and the first one for a code wins.
            foreach (var k in leaderKeys ?? [])
            {
                var code = Validation.LettersOnly(k?.Code ?? "");
                if ((code.Length != 3 && !IsFamilyCode(code)) || string.IsNullOrEmpty(k!.Token)) continue;
                if (DateTime.UtcNow - k.At > LeaderKeyLife) continue;               // already dead
                if (_leaderKeys.Any(x => x.Code == code)) continue;
                _leaderKeys.Add(new LeaderKey { Code = code, Token = k.Token, At = k.At });
                if (_leaderKeys.Count == 4) break;
            }
            _name = (pilotName ?? "").Trim();
            _recent.Clear();
            foreach (var c in recentCodes ?? [])
            {
                var code = Validation.LettersOnly(c);
                if (code.Length == 3 && !_recent.Contains(code)) _recent.Add(code);
                if (_recent.Count == 4) break;
            }
            var creator = Validation.LettersOnly(creatorGroupCode);
            // The stored creator code holds at most three letters, so a family code typed earlier
            // is cut back to its first three.
            _creatorCode = creator.Length > 3 ? creator[..3] : creator;
            _follow = string.IsNullOrWhiteSpace(followTarget) ? null : followTarget.Trim();
            fx.Changed = true;
        });
    }

    /// <summary>Stop every service-owned timer.</summary>
    public void Dispose()
    {
        Stop();
        WatchNetwork(false);
        lock (_gate)
        {
            // Stop and WatchNetwork run on every call. Only the timers are guarded against a
            // second Dispose.
            if (_disposed) return;
            _disposed = true;
            foreach (var t in _timers) t.Dispose();
            _timers.Clear();
        }
        _heartbeat.Dispose();
        _pinger.Dispose();
        _devTick.Dispose();
    }

    public void SetName(string name) => Run(fx =>
    {
        var n = (name ?? "").Trim();
        if (n != _name)
        {
            _name = n;
            fx.Persist = true;
            fx.Changed = true;
            // So the relay answers to the live callsign, not the one it connected with.
            SendAppVersion();
        }
        if (_nameHint != "" && Validation.NameHint(n) == "") { _nameHint = ""; fx.Changed = true; }
    });

    /// <summary>
    /// Check the creation field as the pilot types. Until three letters are in,
    /// the server is not asked.
    /// </summary>
    public void CheckCode(string code) => Run(fx =>
    {
        var hint = Validation.CodeHint(code, out var group);
        // The field is saved as the pilot types, but only up to three letters.
        if (group.Length <= 3 && group != _creatorCode) { _creatorCode = group; fx.Persist = true; }
        fx.Changed = true;
        // Under three letters the hints and the claim-key prompt are cleared, and the server is
        // not asked.
        if (group.Length < 3) { _codeHint = new CodeHint("", ""); _claimKeyNeeded = false; }   // nothing to say yet
        else if (hint != "") { _codeHint = new CodeHint(hint, "error"); _claimKeyNeeded = false; }
        else if (_dev) _codeHint = new CodeHint("Code available", "ok");
        else if (!Send(new { type = "check_code", code = group }))
            _codeHint = new CodeHint("Offline - code not checked", "");      // not sent: the link is reconnecting
    });

    public event Action<GroupPeek>? Peeked;

    /// <summary>Ask the relay about a group's code while joining it. Nothing is joined.</summary>
    public void Peek(string code) => Run(fx =>
    {
        var c = (code ?? "").Trim().ToUpperInvariant();
        // Only 3 or 4 ASCII letters or digits are sent. Anything else, or dev mode, gets no peek
        // and no Peeked event.
        if (_dev || c.Length < 3 || c.Length > 4 || !c.All(char.IsAsciiLetterOrDigit)) return;
        Send(new { type = "peek_group", code = c });
    });

    public void Create(string code, IReadOnlyList<string> flightPlan, string claimKey,
                       IReadOnlyList<AirportFix> extraAirports, string? pin = null,
                       IReadOnlyList<AirportFix>? route = null)
    {
        Run(fx =>
        {
            if (InGroupOrPending) { fx.Log("warn", "Create ignored: already in or joining a group."); return; }
            fx.Changed = true;
            _nameHint = Validation.NameHint(_name);
            if (_nameHint != "") return;

            var plan = Validation.PlanCodes(flightPlan);
            if (plan.Count < 2) { fx.Log("warn", "Departure and arrival airports are required to create a group."); return; }
            var typed = (code ?? "").Trim().ToUpperInvariant();
            var standing = StandingOpenNow;
            // Typing the standing group's open code opens it again.
            var reopen = standing != "" && typed == standing;
            // Reopening skips the code check, so the four-letter standing code gets past the
            // three-letter rule.
            var hint = reopen ? "" : Validation.CodeHint(code, out var challenge);
            var letters = reopen ? standing : Validation.LettersOnly(code);
            if (!reopen && letters.Length <= 3 && letters != _creatorCode)
            {
                _creatorCode = letters; fx.Persist = true;                   // remember the group code
            }
            // Any family code that is not a reopen is refused here.
            if (IsFamilyCode(typed) && !reopen)
            {
                _codeHint = new CodeHint("A four-letter code is only opened from its standing group's tab", "error");
                return;
            }
            if (hint != "") { _codeHint = new CodeHint(hint, "error"); return; }
            if (!Validation.Pin(pin, out var pinOut))
            {
                _codeHint = new CodeHint("A PIN is 4 digits", "error");
                return;
            }
            MergeFixes(extraAirports);
            _path = CleanPath(route);
            SetPlan(plan);
            RequestUnresolved(fx);
            _codeHint = new CodeHint("", "");
            _joinHint = "";

            if (_dev) { DevCreate(fx, letters); return; }
            // Not while the link is reconnecting: an unsent create would leave the UI sitting
            // in a group nobody else can reach.
            if (!IsOpen) { _codeHint = new CodeHint("Not connected to the server", "error"); return; }
            // Leader and pending state are set only once the create is sure to be sent. Returning
            // earlier leaves this pilot outside any group.
            _isLeader = true;
            _createPending = true;
            _pendingCode = letters;
            _pin = pinOut;
            var create = new Dictionary<string, object?>
            {
                { "type", "create_group" }, { "code", letters }, { "name", CallSign },
                { "flightPlan", plan }, { "resolvedAirports", FixesPayload() }, { "resume", true }
            };
            if (_path.Count > 0) create["route"] = PathPayload();
            var look = CreateLook;
            // The creating tab's look travels with the group; a family code goes without one.
            if (look != null && !IsFamilyCode(letters)) create["look"] = look.Payload();
            if (!string.IsNullOrWhiteSpace(claimKey)) create["claimKey"] = claimKey.Trim();
            if (pinOut != "") create["pin"] = pinOut;
            Send(create);
        });
    }

    /// <summary>Edit the flight plan of the group the leader has set up.</summary>
    public void LoadPlan(IReadOnlyList<string> flightPlan, IReadOnlyList<AirportFix> extraAirports,
                         IReadOnlyList<AirportFix>? route = null)
    {
        Run(fx =>
        {
            if (!_isLeader || _code == "") { fx.Log("warn", "Only the group leader can load a new flight plan."); return; }
            var plan = Validation.PlanCodes(flightPlan);
            if (plan.Count < 2) { fx.Log("warn", "Departure and arrival airports are required."); return; }
            if (RefuseOffline(fx, "the new route")) return;
            MergeFixes(extraAirports);
            _path = CleanPath(route);
            SetPlan(plan);
            RequestUnresolved(fx);
            fx.Changed = true;
            if (_dev) { _peers.Clear(); _inFlight = false; return; }
            // The route goes with the plan.
            Send(new { type = "load_flight_plan", flightPlan = plan,
                       resolvedAirports = FixesPayload(), route = PathPayload() });
        });
    }

    /// <summary>
    /// Change the group's flight plan while it is flying, keeping the standing plan, route,
    /// picks and marks so that <see cref="SwapBack"/> can bring the plan back.
    /// </summary>
    public void SwapPlan(IReadOnlyList<string> flightPlan, IReadOnlyList<AirportFix> extraAirports,
                         IReadOnlyList<AirportFix> route, IReadOnlyList<string> picks,
                         IReadOnlyList<string>? markAt = null, IReadOnlyList<string>? markLegs = null)
    {
        Run(fx =>
        {
            if (!_isLeader || _code == "" || !_inFlight) return;
            var plan = Validation.PlanCodes(flightPlan);
            if (plan.Count < 2) return;
            // The swap snapshot is tied to the group code. SwapBack refuses to bring back a plan
            // from another group.
            _swapCode = _code;
            _swapPlan = _plan.ToList();
            _swapPath = _path.ToList();
            _swapPicks = picks.ToList();
            _swapMarkAt = markAt?.ToList();
            _swapMarkLegs = markLegs?.ToList();
            ReplacePlan(fx, plan, extraAirports, route);
        });
    }

    /// <summary>Bring the standing plan back once the swapped flight is done.</summary>
    public void SwapBack() => Run(fx =>
    {
        if (!_isLeader || _code == "" || !_inFlight || _swapCode != _code
            || _swapPlan is not { } plan) return;
        var route = _swapPath;
        _swapPlan = null; _swapPath = null; _swapPicks = null; _swapMarkAt = null; _swapMarkLegs = null;
        // The swapped-back plan keeps the fixes it already has, so no extra airports are merged.
        ReplacePlan(fx, plan, [], route);
    });

    private void ReplacePlan(GroupService.Fx fx, IReadOnlyList<string> plan, IReadOnlyList<AirportFix> extraAirports, IReadOnlyList<AirportFix> route)
    {
        MergeFixes(extraAirports);
        _path = CleanPath(route);
        SetPlan(plan.ToList());
        RequestUnresolved(fx);
        // This lets StartFlight run again while already in flight.
        _swapStart = true;     // lets the leader start the swapped flight
        fx.Changed = true;
        fx.Later(() => PlanSwapped?.Invoke(_code));
        if (_dev) { _peers.Clear(); return; }
        // The route travels with the plan.
        Send(new { type = "load_flight_plan", flightPlan = plan,
                   resolvedAirports = FixesPayload(), route = PathPayload() });
    }

    /// <summary>
    /// Change where the drawn band goes while the plan stays the same. A repeat of the
    /// current shape is dropped.
    /// </summary>
    public void UpdateRoute(IReadOnlyList<AirportFix> route)
    {
        Run(fx =>
        {
            if (!_isLeader || _code == "" || _dev) return;
            var path = CleanPath(route);
            // Fixes are compared by exact equality of ICAO code and coordinates, and order counts.
            if (path.Count == _path.Count &&
                path.Zip(_path).All(p => p.First.Icao == p.Second.Icao &&
                    p.First.Lat == p.Second.Lat && p.First.Lon == p.Second.Lon)) return;
            _path = path;
            fx.Changed = true;
            Send(new { type = "group_route", route = PathPayload() });
        });
    }

    public void Join(string code, string? pin = null)
    {
        Run(fx =>
        {
            if (InGroupOrPending) { fx.Log("warn", "Join ignored: already in or joining a group."); return; }
            fx.Changed = true;
            _nameHint = Validation.NameHint(_name);
            if (_nameHint != "") return;

            var typed = (code ?? "").Trim().ToUpperInvariant();
            var c = IsFamilyCode(typed) ? typed : Validation.LettersOnly(code);
            if (c.Length != 3 && !IsFamilyCode(c)) { _joinHint = "Enter exactly 3 letters"; return; }
            if (!Validation.Pin(pin, out var pinOut)) { _joinHint = "A PIN is 4 digits"; _pinNeeded = true; return; }

            _code = c;
            _joinHint = "";
            // Clearing this lets a new PIN prompt show up for this code.
            _rejoinPinCode = "";           // acting on this code now; a fresh label can be raised
            _pin = pinOut;
            if (_dev) { DevJoin(fx); return; }

            _joinPending = true;
            var join = new Dictionary<string, object?>
                { { "type", "join_group" }, { "code", c }, { "name", CallSign }, { "resume", true } };
            if (pinOut != "") join["pin"] = pinOut;
            // A stored leader key for this code that is under LeaderKeyLife old lets the relay
            // treat this pilot as the creator.
            var key = _leaderKeys.FirstOrDefault(k => k.Code == c && DateTime.UtcNow - k.At <= LeaderKeyLife);
            if (key != null) { join["token"] = key.Token; fx.Log("info", $"Joining {c} as the pilot who created it."); }
            _joinMsg = join;
            Send(join);
            // Give up on a code that does not answer.
            var seq = ++_joinSeq;
            After(5000, f =>
            {
                if (seq != _joinSeq || !_joinPending) return;
                _joinPending = false;
                _joinHint = "No response. Check the code and try again.";
                _code = "";        // do not sit in a phantom group with no links
                f.Changed = true;
            });
        });
    }

    public void Leave() => Run(fx =>
    {
        // Drop any move in progress.
        _move = null;
        _seriesLive = null;
        // Moving the sequence on cancels any pending move callbacks, even when not in a group.
        _moveSeq++;
        if (!InGroupOrPending) return;
        if (_code != "") Send(new { type = "leave_group" });
        if (_code != "") fx.Log("info", $"Left group {_code}.");
        ClearGroup(fx, false);
    });

    /// <summary>Clear the results screen once it has been shown.</summary>
    public void ResultsSeen() => Run(fx => { if (_results == null) return; _results = null; fx.Changed = true; });

    /// <summary>The group's own scoreboard, frozen at the finish, with this pilot's row picked out.</summary>
    private void TakeResults(string how)
    {
        // Nothing is frozen without a group or with an empty board, so the last results shown stay
        // as they were.
        if (_code == "" || _board.Count == 0) return;
        var me = CallSign;
        _results = new FlightResults(_code, _leaderName ?? "", how, DateTime.UtcNow.ToString("o"), LatestAirport,
            _leaderAirport != "", BoardRows(me, "score"), BoardRows(me, "fpm"), AirportRows(me, LatestAirport, "score"), AirportRows(me, LatestAirport, "fpm"),
            _isLeader);
    }

    // ---- challenge mode ----

    /// <summary>Set the flight's challenge, with the legs of a whole flight when given.</summary>
    public void SetChallenge(ChallengeDef? c, IReadOnlyList<ChallengeDef>? legs = null, SeriesTag? series = null) => Run(fx =>
    {
        var was = _challenge;
        // The leader's card, legs and series go to the flight through the relay.
        ChallengeAccept(fx, c, legs, series, null);
        // Without a challenge set, _challengeAt is left alone.
        if (_challenge != null) _challengeAt = Environment.TickCount64;   // the clock starts here
        fx.Changed = true;
        // ChallengeStarted only fires going from no challenge to one. Swapping one challenge for
        // another does not raise it again.
        if (_challenge is { } set && was == null) fx.Later(() => ChallengeStarted?.Invoke(set, _challengeSeries));
    });

    /// <summary>
    /// Restart the current challenge: its scores are cleared and its clock starts again.
    /// Returns whether there was one.
    /// </summary>
    public bool RestartChallenge()
    {
        var done = false;
        Run(fx =>
        {
            if (_challenge == null) return;
            var id = _challenge.Id;
            ChallengeReload(fx);
            // ChallengeReload gives a restarted card a new id; one it refused keeps its own.
            if (_challenge.Id == id) return;
            _challengeAt = Environment.TickCount64;
            fx.Changed = true;
            fx.Later(() => ChallengeRestarted?.Invoke());
            done = true;
        });
        return done;
    }

    /// <summary>A new random challenge id.</summary>
    public static string NewChallengeId()
    {
        var letters = new StringBuilder();
        // Each of the 6 random bytes picks one of 32 symbols; 256 is a multiple of 32, so b % 32
        // gives every symbol the same chance. This symbol set leaves out l, o, 0 and 1.
        foreach (var b in RandomNumberGenerator.GetBytes(6)) letters.Append("abcdefghijkmnpqrstuvwxyz23456789"[b % 32]);
        const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        var t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var ms = new char[4];
        // The low four base-36 digits of the Unix milliseconds, most significant first. They wrap
        // every 36^4 ms (1,679,616 ms, about 28 minutes), so they only tell apart ids made close
        // together. The id is always 10 characters.
        for (var i = 3; i >= 0; i--) { ms[i] = alphabet[(int)(t % 36)]; t /= 36; }
        return letters.Append(ms).ToString();
    }

    /// <summary>
    /// A finished leg's score, sent to the group. Returns false only when a send was tried and failed.
    /// </summary>
    public bool SendChallengeScore(object score)
    {
        var sent = true;
        // Returns true when nothing was tried, for example with no group, no challenge, or dev
        // mode.
        Run(fx => { if (_code != "" && _challenge != null && !_dev) sent = Send(score); });
        return sent;
    }

    /// <summary>
    /// A pilot's answer to the current challenge. Returns false only when a send was tried and failed.
    /// </summary>
    public bool SendChallengeAnswer(string id, string answer)
    {
        var sent = true;
        // An answer is only sent for the challenge with this id. An answer to an old challenge is
        // dropped without a word.
        Run(fx => { if (_code != "" && _challenge is { } c && c.Id == id && !_dev) sent = Send(new { type = "challenge_answer", id, answer }); });
        return sent;
    }

    /// <summary>
    /// Whether an action that must reach the relay can be asked for now; if not, the pilot is told.
    /// </summary>
    private bool RefuseOffline(GroupService.Fx fx, string what)
    {
        if (_dev || IsOpen) return false;
        ShowNotice(fx, $"You're reconnecting, so {what} didn't go through. Try again when the connection is back.", "", "cyan", true);
        fx.Log("warn", $"{what} was not sent: the connection to the relay is down.");
        return true;
    }

    public void StartFlight()
    {
        Run(fx =>
        {
            // && binds before ||, so while in flight a start is only allowed after a swap.
            if (!_isLeader || _code == "" || _inFlight && !_swapStart || _createPending) return;
            if (RefuseOffline(fx, "Start flight")) return;
            _swapStart = false;
            Send(new { type = "start_flight" });
            EnterFlight(fx);
        });
    }

    public void EndFlight() => Run(fx =>
    {
        if (!_isLeader || _code == "") return;
        // No relay in dev mode.
        if (_dev) { ReturnToLobby(fx); return; }
        Send(new { type = "end_flight" });
    });

    /// <summary>Close the leader's group.</summary>
    public void Close() => Run(fx =>
    {
        if (!_isLeader || _code == "") return;
        if (_dev) { Dissolve(fx, "Leader closed the group"); return; }
        Send(new { type = "close_group" });
    });

    /// <summary>
    /// This pilot's landing. One away from the group's route only goes on the feed; one on it
    /// is counted and, when shared, sent to the group.
    /// </summary>
    public void ReportLanding(double fpm, double g, string icao, bool share = true, int? score = null,
                              double airborneS = double.NaN, string? country = null) => Run(fx =>
    {
        if (!double.IsFinite(fpm) || fpm < 0) return;
        // Scores are kept to the 0..100 range everywhere, for example 130 becomes 100 and -5
        // becomes 0.
        if (score is int s) score = Math.Clamp(s, 0, 100);
        // Seconds airborne are rounded and capped at one day (86400). A negative or non-finite
        // value means none was given.
        int? airborne = double.IsFinite(airborneS) && airborneS >= 0
            ? (int)Math.Min(Math.Round(airborneS), 86400)
            : null;
        var landing = new GroupLanding(Math.Round(fpm), double.IsFinite(g) ? Math.Round(g, 2) : 0, icao ?? "",
            DateTime.UtcNow.ToString("o")) { Score = score, AirborneS = airborne };
        if (!OnRoute(icao))
        {
            _landingFeed.Add(new LandingCard(++_landingSeq, CallSign, true, landing.Fpm, landing.G, landing.Icao,
                landing.Score, landing.Bounced, 0) { AirborneS = landing.AirborneS });
            // The feed is a bounded queue: the oldest card drops once it holds more than
            // LandingFeedMax.
            if (_landingFeed.Count > LandingFeedMax) _landingFeed.RemoveAt(0);
            // counted=false marks a card that exists only in the feed, so a later bounce or
            // rescore changes the card and never the board.
            _ownLanding = (_landingSeq, false, Environment.TickCount64, false);
            fx.Log("info", $"Landed at {icao}, which is not on {_code}'s route: not counted for the group.");
            fx.Changed = true;
            return;
        }
        // LandingGap.Take can turn sharing off, for example for a landing too soon after the last
        // one counted. Such a landing is still recorded locally through AddLanding, just not sent.
        share = share && LandingGap.Take(_landingCounted, CallSign, Environment.TickCount64);
        AddLanding(CallSign, true, landing, share);
        // shared is true only when the landing actually went to a group. ReportBounce and
        // ReportScore read it to decide whether to tell the relay.
        _ownLanding = (_landingSeq, share && _code != "", Environment.TickCount64, true);
        if (share && _code != "" && !_dev)
        {
            var msg = new Dictionary<string, object?>
                { ["type"] = "landing", ["fpm"] = landing.Fpm, ["g"] = landing.G, ["icao"] = landing.Icao };
            if (score is int sc) msg["score"] = sc;
            if (airborne is int air) msg["airborneS"] = air;
            if (country is { Length: 2 } && country.All(char.IsAsciiLetterUpper)) msg["country"] = country;
            var sent = Send(msg);
            _unsentLanding = (new Dictionary<string, object?>(msg), _code, _landingSeq, Environment.TickCount64, sent);
        }
        fx.Changed = true;
    });

    /// <summary>Send the last landing again if it may have been lost with the connection.</summary>
    private void ResendLanding(GroupService.Fx fx)
    {
        if (_unsentLanding is not { } unsent) return;
        _unsentLanding = null;
        var (msg, code, seq, at, _) = unsent;
        // A resend is only for the same group, and only within ResendLandingMs of the first try.
        // After that, or once the pilot has left or changed group, the saved landing is dropped.
        if (_dev || _code == "" || code != _code || Environment.TickCount64 - at > ResendLandingMs) return;
        var again = new Dictionary<string, object?>(msg);
        var card = _landingFeed.FirstOrDefault(c => c.Seq == seq);
        // Take the score from the feed card rather than the saved message, so a bounce or rescore
        // made since the first send goes out with it.
        if (card?.Score is int score) again["score"] = score;
        if (Send(again)) fx.Log("info", "Sent your last landing again: the connection dropped as it went.");
    }

    public void ReportBounce(int score) => Run(fx =>
    {
        var (seq, shared, at, counted) = _ownLanding;
        if (seq == 0 || Environment.TickCount64 - at > BounceChangeMs) return;
        score = Math.Clamp(score, 0, 100);
        if (!Bounce(CallSign, seq, score, !counted)) return;
        if (shared && _code != "" && !_dev) Send(new { type = "landing_bounce", score });
        fx.Changed = true;
    });

    public void ReportScore(int score) => Run(fx =>
    {
        var (seq, shared, at, counted) = _ownLanding;
        // Only one rescore is taken per landing, even if it fails below. _rescored is set first,
        // so a second ReportScore for the same seq is dropped.
        if (seq == 0 || Environment.TickCount64 - at > RescoreWithinMs || _rescored == seq) return;
        _rescored = seq;
        score = Math.Clamp(score, 0, 100);
        if (!Rescore(CallSign, seq, score, !counted)) return;
        if (shared && _code != "" && !_dev) Send(new { type = "landing_score", score });
        fx.Changed = true;
    });

    private bool Rescore(string name, long seq, int score, bool cardOnly = false)
    {
        // A seq above 0 finds the own card. 0 means a peer's update, so the newest card from that
        // name that isn't this pilot's is used.
        var i = seq > 0
            ? _landingFeed.FindLastIndex(c => c.Seq == seq)
            : _landingFeed.FindLastIndex(c => c.Name == name && !c.IsYou);
        if (i < 0) return false;
        var card = _landingFeed[i];
        // An unchanged score is not a change, so nothing is marked dirty or rebroadcast.
        if (card.Score == score) return false;
        // Cards are immutable records. Bumping Rev lets a view spot a card that changed in place.
        _landingFeed[i] = card with { Score = score, Rev = ++_landingRev };
        if (cardOnly) return true;

        var pilot = _pilots.FirstOrDefault(p => p.Name == name);
        var at = pilot?.Landing?.At ?? "";
        if (pilot?.Landing is { } landing) pilot.Landing = landing with { Score = score };
        // The board entry is changed only if it is this same landing, matched by its timestamp. A
        // better earlier landing stays as it was.
        if (_board.TryGetValue(name, out var best) && best.At == at) _board[name] = best with { Score = score };
        BestScore(name, pilot?.Landing is { } now && now.At == at ? now : null, at, score);
        NoteScore(name, at, score, false);
        return true;
    }

    private bool Bounce(string name, long seq, int score, bool cardOnly = false)
    {
        var i = seq > 0
            ? _landingFeed.FindLastIndex(c => c.Seq == seq)
            : _landingFeed.FindLastIndex(c => c.Name == name && !c.IsYou);
        if (i < 0) return false;
        var card = _landingFeed[i];
        // A bounce can only lower a score and only happens once per card. A card with no score yet
        // always takes it.
        if (card.Bounced || card.Score is int old && score >= old) return false;
        _landingFeed[i] = card with { Score = score, Bounced = true, Rev = ++_landingRev };
        if (cardOnly) return true;

        var pilot = _pilots.FirstOrDefault(p => p.Name == name);
        var at = pilot?.Landing?.At ?? "";
        if (pilot?.Landing is { Bounced: false } landing) pilot.Landing = landing with { Score = score, Bounced = true };
        if (_board.TryGetValue(name, out var best) && best.At == at)
            _board[name] = best with { Score = score, Bounced = true };
        BestScore(name, pilot?.Landing is { } now && now.At == at ? now : null, at, score);
        NoteScore(name, at, score, true);
        return true;
    }

    /// <summary>Keep a pilot's softest landing and their best-scored one on the group's board.</summary>
    private void Best(string name, GroupLanding landing)
    {
        if (_code == "" || !OnRoute(landing.Icao)) return;
        // The board keeps the lowest fpm as the softest landing. The best score is tracked on its
        // own, and ties keep the earlier landing.
        if (!_board.TryGetValue(name, out var best) || landing.Fpm < best.Fpm) _board[name] = landing;
        if (landing.Score is int score
            && !(_boardScore.TryGetValue(name, out var top) && top.Score is int topScore && score <= topScore))
            _boardScore[name] = landing;
        Note(name, landing);
    }
}
