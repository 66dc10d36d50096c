/*
 * Keeps this group session's landing history, builds leaderboards from it, and holds medal facts,
 * kudos, race, follow and own-position state. Public entry points wrap their work in Run(fx =>
 * ...) and report side effects through fx flags such as Changed, Persist, Log and Needed. The
 * history list _allLandings feeds both the per-airport boards and kudos targeting, and Note and
 * NoteScore update it. BoardRows ranks the _board and _boardScore dictionaries, and BestScore
 * keeps _boardScore up to date. KudosOf joins the kudos list onto every row by recipient and
 * landing time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;

namespace ZensaVio.Group;

public sealed partial class GroupService : IDisposable
{
    private void Note(string name, GroupLanding landing)
    {
        // A landing counts as a duplicate when the same name has the same At stamp, so a repeated
        // event is ignored before any airport state changes.
        if (_allLandings.Any(x => x.Name == name && x.Landing.At == landing.At)) return;
        _allLandings.Add((name, landing));
        // The history is capped at AllLandingsMax; once over the cap, the oldest entry at index 0
        // is dropped.
        if (_allLandings.Count > AllLandingsMax) _allLandings.RemoveAt(0);
        string icao = (landing.Icao ?? "").Trim().ToUpperInvariant();
        if (icao == "") return;
        _anyAirport = icao;
        // The leader's airport is tracked separately from the most recent airport of any pilot, so
        // LatestAirport can prefer it.
        if (name == _leaderName || (_isLeader && name == CallSign)) _leaderAirport = icao;
    }

    private void NoteScore(string name, string at, int score, bool bounced)
    {
        int i = _allLandings.FindLastIndex(x => x.Name == name && x.Landing.At == at);
        if (i < 0) return;
        GroupLanding l = _allLandings[i].Landing;
        // Bounced is sticky: once either report says bounced, it stays true even if a later score
        // says otherwise.
        _allLandings[i] = (name, l with {Score = score, Bounced = l.Bounced || bounced});
    }

    private string LatestAirport => _leaderAirport != "" ? _leaderAirport : _anyAirport;

    private BoardRow[] AirportRows(string you, string icao)
    {
        return AirportRows(you, icao, _bestBy);
    }

    private BoardRow[] AirportRows(string you, string icao, string by)
    {
        // An empty code returns no rows rather than matching landings whose Icao is empty.
        if (icao == "") return Array.Empty<BoardRow>();
        List<(string Name, GroupLanding Landing)> rows =
            _allLandings.Where(x => string.Equals(x.Landing.Icao, icao, StringComparison.OrdinalIgnoreCase)).ToList();
        Dictionary<string, GroupLanding> best = new(StringComparer.Ordinal);
        foreach ((string name, GroupLanding l) in rows)
        {
            // Each pilot keeps one best landing. By "fpm" the lowest Fpm wins. Otherwise the
            // higher score wins, with a missing score counting as -1, and equal scores fall back
            // to the lower Fpm. For example, scores 80 at 120 fpm and 80 at 90 fpm keep the 90 fpm
            // landing.
            if (!best.TryGetValue(name, out GroupLanding cur))
                best[name] = l;
            else if (by == "fpm"
                ? l.Fpm < cur.Fpm
                : l.Score.GetValueOrDefault(-1) > cur.Score.GetValueOrDefault(-1)
                  || (l.Score.GetValueOrDefault(-1) == cur.Score.GetValueOrDefault(-1) && l.Fpm < cur.Fpm))
                best[name] = l;
        }

        // In score order, scored rows come before unscored ones, then higher score, then lower
        // Fpm, then the earlier At string under ordinal comparison.
        var ordered = by == "fpm"
            ? best.OrderBy(kv => kv.Value.Fpm).ThenBy(kv => kv.Value.At, StringComparer.Ordinal)
            : best.OrderBy(kv => kv.Value.Score.HasValue ? 0 : 1)
                .ThenByDescending(kv => kv.Value.Score ?? 0)
                .ThenBy(kv => kv.Value.Fpm)
                .ThenBy(kv => kv.Value.At, StringComparer.Ordinal);
        // Ranks start at 1 in sorted order, and each row carries the kudos matched to that exact
        // landing.
        return ordered.Select((kv, i) => new BoardRow(i + 1, kv.Key, kv.Key == you, kv.Value.Fpm,
            kv.Value.G, kv.Value.Icao, kv.Value.At, kv.Value.Score, KudosOf(kv.Key, kv.Value.At))).ToArray();
    }

    private AirportBoard[] AirportBoards(string you)
    {
        var airports = new List<string>();
        foreach ((string _, GroupLanding l) in _allLandings)
        {
            string code = (l.Icao ?? "").Trim().ToUpperInvariant();
            // Only codes on the current route are included, once each, in the order they first
            // appear in the history.
            if (code.Length > 0 && !airports.Contains(code) && OnRoute(code)) airports.Add(code);
        }
        if (airports.Count == 0) return Array.Empty<AirportBoard>();
        var idx = airports.Select((code, i) => (code, i))
            .OrderBy(x => x.i).ThenBy(x => x.i)
            .Select(x => x.code).ToList();
        // The names list holds connected pilots plus the caller, so the caller appears even when
        // absent from _pilots.
        List<string> names = _pilots.Where(p => !p.Reconnecting).Select(p => p.Name)
            .Append(you).Distinct().ToList();
        // Each airport gets two independent boards, one ranked by score and one by fpm, whatever
        // _bestBy is set to.
        return idx.Select(code => new AirportBoard(code, AirportRows(you, code, "score"), AirportRows(you, code, "fpm"), names.ToArray())).ToArray();
    }

    private PilotGroupFacts[] PilotGroupFactsNow(string you)
    {
        // Join order only grows. The leader (or the caller when no leader name is set) is offered
        // first, then the pilots, then the caller, and names are deduplicated case-insensitively.
        // Each pilot's position in this list plus 1 is reported with their drop count.
        foreach (string n in _pilots.Select(p => p.Name).Prepend(_leaderName ?? you).Append(you))
            if (!string.IsNullOrEmpty(n) && !_joinOrder.Contains(n, StringComparer.OrdinalIgnoreCase))
                _joinOrder.Add(n);
        return _joinOrder.Select((n, i) =>
            new PilotGroupFacts(n, i + 1, _drops.TryGetValue(n, out int d) ? d : 0)).ToArray();
    }

    public void SendMedalFacts(string icao, IReadOnlyDictionary<string, double> facts, int version, bool share = true) =>
        Run(fx =>
        {
            icao = (icao ?? "").Trim().ToUpperInvariant();
            // Nothing is stored outside a group, for codes shorter than 3 or longer than 5
            // characters, or for airports off the route.
            if (_code == "" || icao.Length is < 3 or > 5 || facts.Count == 0 || !OnRoute(icao)) return;
            var clean = CleanFacts(facts);
            if (clean.Count == 0) return;
            string me = CallSign;
            // Keyed by "name|ICAO", so a new set for the same airport replaces the previous one.
            _medalFacts[me + "|" + icao] = new MedalSet(me, icao, version, clean);
            _medalRev++;
            fx.Changed = true;
            // The local copy is stored and flagged as changed before this check, so dev mode or
            // share=false still updates the local view without broadcasting.
            if (_dev || !share) return;
            Send(new { type = "medal_facts", icao, v = version, f = clean });
        });

    /// <summary>Fold one wl.medal-facts event in; true only when stored or replaced.</summary>
    private bool NoteMedalFacts(JsonElement e)
    {
        string name = Str(e, "name");
        // Events missing a name, an icao, or an object-valued "f" are rejected outright.
        if (name == null || Str(e, "icao") is not string icao || !e.TryGetProperty("f", out JsonElement f)
            || f.ValueKind != JsonValueKind.Object) return false;
        icao = icao.Trim().ToUpperInvariant();
        // Facts from this pilot's own call sign are ignored, since local sets come through
        // SendMedalFacts.
        if (icao.Length is < 3 or > 5 || name == CallSign || !OnRoute(icao)) return false;
        var facts = new Dictionary<string, double>();
        foreach (JsonProperty p in f.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetDouble(out double d)) facts[p.Name] = d;
        Dictionary<string, double> clean = CleanFacts(facts);
        if (clean.Count == 0) return false;
        string key = name + "|" + icao;
        // At most 1000 distinct name/airport keys are kept; replacing an existing key is always
        // allowed.
        if (!_medalFacts.ContainsKey(key) && _medalFacts.Count >= 1000) return false;
        // The version must be in [1, 1000), otherwise it becomes 1; the cast truncates, so 2.7
        // becomes 2.
        double v = Num(e, "v") is double dv && dv >= 1 && dv < 1000 ? dv : 1;
        _medalFacts[key] = new MedalSet(name, icao, (int)v, clean);
        _medalRev++;
        return true;
    }

    private static Dictionary<string, double> CleanFacts(IReadOnlyDictionary<string, double> facts)
    {
        var clean = new Dictionary<string, double>();
        foreach ((string k, double v) in facts)
        {
            // The limit counts kept keys, so rejected keys do not use up the MedalFactKeysMax
            // budget.
            if (clean.Count >= MedalFactKeysMax) break;
            // Keys must be 1 to 12 lowercase ASCII letters or digits, and values must be finite
            // with magnitude at most 1e10.
            if (k.Length is < 1 or > 12 || !k.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9')
                || !double.IsFinite(v) || Math.Abs(v) > 1e10) continue;
            // Values are rounded to three decimals, so 1.23456 is stored as 1.235.
            clean[k] = Math.Round(v, 3);
        }
        return clean;
    }

    private void BestScore(string name, GroupLanding landing, string at, int score)
    {
        if (_code == "") return;
        // A score for the landing already held for this pilot is applied to that landing
        // unconditionally, even when it is lower than before.
        if (_boardScore.TryGetValue(name, out GroupLanding cur) && cur.At == at)
        {
            _boardScore[name] = cur with {Score = score};
            return;
        }
        // A different landing replaces the score entry only for pilots on _board, and only when
        // there was no entry, no score, or a strictly higher score.
        if (landing != null && _board.ContainsKey(name) && (cur == null || cur.Score == null || score > cur.Score))
            _boardScore[name] = landing with {Score = score};
    }

    private BoardRow[] BoardRows(string you)
    {
        return BoardRows(you, _bestBy);
    }

    private BoardRow[] BoardRows(string you, string by)
    {
        // The fpm order reads _board directly, while the score order swaps in each pilot's
        // _boardScore landing when there is one.
        var ordered = by == "fpm"
            ? _board.OrderBy(kv => kv.Value.Fpm).ThenBy(kv => kv.Value.At, StringComparer.Ordinal)
            : _board.Select(kv => _boardScore.TryGetValue(kv.Key, out GroupLanding v) ? new KeyValuePair<string, GroupLanding>(kv.Key, v) : kv)
                .OrderBy(kv => kv.Value.Score.HasValue ? 0 : 1)
                .ThenByDescending(kv => kv.Value.Score ?? 0)
                .ThenBy(kv => kv.Value.Fpm)
                .ThenBy(kv => kv.Value.At, StringComparer.Ordinal);
        return ordered.Select((kv, i) => new BoardRow(i + 1, kv.Key, kv.Key == you, kv.Value.Fpm, kv.Value.G,
            kv.Value.Icao, kv.Value.At, kv.Value.Score, KudosOf(kv.Key, kv.Value.At))).ToArray();
    }

    private IReadOnlyList<string> KudosOf(string name, string at)
    {
        // An unparsable landing time yields no kudos. Otherwise every entry for the recipient
        // within KudosMatchS seconds contributes its givers, deduplicated case-insensitively.
        if (_kudos.Count == 0 || !TryUtc(at, out DateTime when)) return Array.Empty<string>();
        return _kudos.Where(k => string.Equals(k.To, name, StringComparison.OrdinalIgnoreCase)
            && Math.Abs((k.At - when).TotalSeconds) <= KudosMatchS)
            .SelectMany(k => k.From).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private GroupLanding WithKudos(string name, GroupLanding l, string you)
    {
        if (l == null) return null;
        IReadOnlyList<string> from = KudosOf(name, l.At);
        // The landing is copied only when kudos exist; KudosMine tells the caller whether they are
        // among the givers.
        return from.Count == 0 ? l : l with {KudosFrom = from, KudosMine = from.Contains(you, StringComparer.OrdinalIgnoreCase)};
    }

    /// <summary>
    /// Times without a zone are read as UTC, and times with an offset are converted to UTC.
    /// </summary>
    private static bool TryUtc(string s, out DateTime at) => DateTime.TryParse(
        s, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out at);

    private bool NoteKudos(string to, string at, string from)
    {
        if (to.Length == 0 || from.Length == 0 || !TryUtc(at, out DateTime when)) return false;
        // A kudos is merged into the first entry for the same recipient whose time is within
        // KudosMatchS seconds, so nearby stamps share one entry.
        int i = _kudos.FindIndex(k => string.Equals(k.To, to, StringComparison.OrdinalIgnoreCase)
            && Math.Abs((k.At - when).TotalSeconds) <= KudosMatchS);
        if (i < 0)
        {
            // New entries stop once there are 500. Givers can still be added to
            // existing entries.
            if (_kudos.Count >= 500) return false;
            _kudos.Add((to, when, new List<string> {from}));
            return true;
        }
        // A repeat giver returns false, so callers can tell that nothing new was recorded.
        if (_kudos[i].From.Contains(from, StringComparer.OrdinalIgnoreCase)) return false;
        _kudos[i].From.Add(from);
        return true;
    }

    public void GiveKudos(string name, string at = null) => Run(_ =>
    {
        string peerName = (name ?? "").Trim();
        if (_code == "" || peerName == "" || peerName == CallSign || _dev) return;
        // An explicit time must match a recorded landing of that pilot; without one, the pilot's
        // current landing is used.
        string landingAt = !string.IsNullOrEmpty(at)
            ? _allLandings.Where(x => x.Name == peerName && x.Landing.At == at).Select(x => x.Landing.At).FirstOrDefault()
            : _pilots.FirstOrDefault(p => p.Name == peerName)?.Landing?.At;
        // Nothing is sent when no landing is found or when this call sign already appears among
        // that landing's givers.
        if (landingAt == null || KudosOf(peerName, landingAt).Contains(CallSign, StringComparer.OrdinalIgnoreCase)) return;
        Send(new {type = "kudos", to = peerName, at = landingAt});
    });

    private void AddLanding(string name, bool isYou, GroupLanding landing, bool board = true)
    {
        Pilot p = _pilots.FirstOrDefault(x => x.Name == name);
        if (p != null) p.Landing = landing;
        // The board parameter lets a landing go into the feed and the pilot's current slot without
        // entering the leaderboard.
        if (board) Best(name, landing);
        // _landingSeq is incremented before use, so card ids start at 1 and strictly increase; the
        // feed is capped at LandingFeedMax.
        _landingFeed.Add(new LandingCard(++_landingSeq, name, isYou,
            landing.Fpm, landing.G, landing.Icao, landing.Score, landing.Bounced, 0)
        { AirborneS = landing.AirborneS });
        if (_landingFeed.Count > LandingFeedMax) _landingFeed.RemoveAt(0);
    }

    public void HandLead(string name) => Run(fx =>
    {
        string next = (name ?? "").Trim();
        // Only the current leader may hand over the lead, and only to another connected,
        // non-reconnecting pilot.
        if (!_isLeader || _code == "" || next == "" || next == CallSign
            || !_pilots.Any(p => p.Name == next && !p.Reconnecting)) return;
        fx.Log("info", "Handing the lead of " + _code + " to " + next + ".");
        Send(new {type = "hand_lead", name = next});
    });

    public void Follow(string name) => Run(fx =>
    {
        string next = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // Choosing the same target while no race is on does nothing; any other choice turns race
        // mode off and is persisted.
        if (next == _follow && !_raceOn) return;
        _follow = next;
        _raceOn = false;
        fx.Persist = true;
        fx.Changed = true;
    });

    public void FollowRace() => Run(fx =>
    {
        // Race following needs a known gate; a repeat call while already on is a no-op.
        if (_raceGate == null || _raceOn) return;
        _raceOn = true;
        fx.Changed = true;
    });

    public RaceGate RaceNextNow => _code != "" ? _raceGate : null;

    public void SetRace(RaceGate next, bool newRace, bool finished) => Run(fx =>
    {
        bool wasOn = _raceOn;
        string prev = _raceGate?.Name;
        // Crossing the finish while racing clears the follow target, and the log line says the
        // arrow returns to the leader.
        if (finished && _raceOn)
        {
            _raceOn = false;
            _follow = null;
            fx.Persist = true;
            fx.Log("info", "race: through the finish arch, the arrow is back on the leader");
        }
        _raceGate = next;
        // A new race turns race mode on only when it was off; a plain gate update keeps the
        // current mode.
        if (next != null && newRace && !_raceOn)
        {
            _raceOn = true;
            fx.Log("info", "race: the WingLink arrow points at " + next.Name);
        }
        // Listeners are notified only when the race mode or the gate name actually changed.
        if (_raceOn != wasOn || next?.Name != prev)
        {
            fx.Changed = true;
        }
    });

    public void SetNextPoint(RaceGate next) => Run(_ => _nextPoint = next);

    private PeerPosition RaceTarget()
    {
        // The gate is returned as a synthetic peer position with zero heading and speed, so it can
        // be used wherever a peer position is.
        if (!_raceOn || _raceGate is not { } g) return null;
        return new PeerPosition {Name = g.Name, Lat = g.Lat, Lon = g.Lon, Alt = g.AltFt, Hdg = 0, Spd = 0};
    }

    public void RequestAirports(IEnumerable<string> codes) => Run(fx =>
    {
        // Codes are trimmed and upper-cased; those shorter than 2 characters or already in _fixes
        // are dropped, and the rest are queued on fx.Needed.
        List<string> need = (codes ?? Enumerable.Empty<string>()).Select(c => (c ?? "").Trim().ToUpperInvariant())
            .Where(c => c.Length >= 2 && !_fixes.ContainsKey(c)).Distinct().ToList();
        if (need.Count > 0) (fx.Needed ??= new List<string>()).AddRange(need);
    });

    public void ClearToast()
    {
        // The toast is cleared under the lock directly, without going through Run.
        lock (_gate) _toast = null;
    }

    public void SetSimConnected(bool connected) => Run(fx =>
    {
        if (connected == _simConnected) return;
        _simConnected = connected;
        // On reconnect, unresolved route points are requested again when in a group or when the
        // plan has at least 2 points.
        if (connected && (_code != "" || _plan.Count >= 2)) RequestUnresolved(fx);
    });

    public void SetStripWaypoints(bool on) => Run(fx =>
    {
        if (on == _stripWaypoints) return;
        _stripWaypoints = on;
        ResolveRoute();
        fx.Changed = true;
    });

    public void SetAircraftKind(string kind) => Run(_ => _kind = Validation.Kind(kind));

    public void SetAircraftType(string type) => Run(_ => _acType = Validation.AcType(type));

    public void UpdateOwnPosition(OwnPosition p)
    {
        // Non-finite values are rejected before Run, so a bad sample never replaces _own.
        if (!double.IsFinite(p.Lat) || !double.IsFinite(p.Lon) || !double.IsFinite(p.Alt)
            || !double.IsFinite(p.Hdg) || !double.IsFinite(p.Spd)) return;
        Run(fx =>
        {
            bool first = _own == null;
            _own = p;
            // The first fix retries route resolution when the route has fewer than two points.
            if (first && _route.Count < 2) ResolveRoute();
            NoteProgress("\u0001own", p.Lat, p.Lon);
            long now = Environment.TickCount64;
            // While in flight with an unresolved route, retries are throttled to one per 3000 ms
            // using Environment.TickCount64.
            if (_inFlight && _route.Count < 2 && _wpNames.Length >= 2 && now - _lastRouteRetryMs > 3000)
            {
                _lastRouteRetryMs = now;
                if (_simConnected) RequestUnresolved(fx);
                ResolveRoute();
            }
            // The position is sent, and a change signalled, only while in a group.
            if (_code != "")
            {
                SendPosition(false);
                fx.Changed = true;
            }
        });
    }
}
