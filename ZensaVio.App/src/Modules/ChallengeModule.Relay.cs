using System.Diagnostics;
using ZensaVio.Group;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

public sealed partial class ChallengeModule
{
    private void RelayStart(GroupState gs, DateTime now)
    {
        if (_relayPreview is not { } b)
        {
            return;
        }
        var bad = RelayWords(QuickRefusal(gs, true));
        var here = gs.Pilots.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The earlier deal is reused only if every pilot in it is still in the flight. If anyone
        // has left, the teams are dealt again.
        var teams = _relayDeal is { } nd && nd.All(t => t.Pilots.All(here.Contains))
            ? nd
            : Deal(gs, now);
        // Deal yields null only when there are too few pilots. Any refusal from QuickRefusal is
        // reported first.
        if (bad.Length == 0 && teams == null)
        {
            bad = "A relay race needs at least two pilots in the flight, one for each team.";
        }
        if (bad.Length > 0)
        {
            _post("group.quickPreview", new { ok = false, message = bad, challenge = "relay" });
            return;
        }
        var air = ZensaVio.Group.Challenges.Starts("").First(s => s.Key == "airrace");
        // Both laps share one deadline 30 minutes from now. For example, a start at 20:00 gives
        // both laps an end of 20:30.
        var until = new DateTimeOffset(now.AddMinutes(30)).ToUnixTimeMilliseconds();
        var legs = Enumerable.Range(0, 2).Select(i => new ChallengeDef(
            GroupService.NewChallengeId(), $"{RelayName}, lap {i + 1}", "time", "airrace",
            $"LAP{i + 1}", $"LAP{i + 1}", air.Rules, "", 100, null, "", false, true, 0, null,
            b.Points, until, null, false, "", 0)).ToList();
        // The running challenge is captured before SetRelayRace replaces it, so it can be put back
        // once the relay ends. Quick challenges and ones laid out on the fly are not kept.
        var aside = gs.Challenge is { IsQuick: false } h && !OnTheFly(h)
            ? ((ChallengeDef Def, IReadOnlyList<ChallengeDef> Legs)?)(h, gs.ChallengeLegs.ToList())
            : null;
        if (!_group.SetRelayRace(legs, teams))
        {
            _post("group.quickPreview", new { ok = false, message = "ZENSAVIO couldn't make teams of these pilots. Shuffle and try again.", challenge = "relay" });
            return;
        }
        // When nothing was running, an empty aside is still set. RelayWatch takes a non-null
        // _aside to mean the leader may end this race.
        if (aside is { } keep)
        {
            _aside = keep;
            _asideOnRelay = false;
        }
        else if (_aside == null)
        {
            _asideOnRelay = false;
            _aside = (null, Array.Empty<ChallengeDef>());
        }
        foreach (var l in legs)
        {
            // Both laps are marked as answered, so no pilot is asked to join them.
            _answers[l.Id] = true;
        }
        _quickSettled = _relaySettled = null;
        _relayPreview = null;
        _relayDeal = null;
        ForgetLastRace();
        // ok is false with quick set, which closes the preview on the page rather than showing an
        // error.
        _post("group.quickPreview", new { ok = false, quick = true, challenge = "relay" });
        _log("info", $"group: a relay race laid out on the fly and sent to the flight: {teams.Count} teams, {legs.Count} laps of {b.Nm:0.0} nm, {b.Shape}");
    }

    private static string RelayOnNotice(GroupState gs)
    {
        var me = gs.Pilots.FirstOrDefault(p => p.IsYou)?.Name ?? "";
        var mine = RelayTeams.MyLegs(gs.Teams, me);
        if (mine == null)
        {
            return "RELAY RACE ON  ·  you're watching: every team has its pilots";
        }
        var laps = mine.Legs.Count == 1 ? $"lap {mine.Legs[0] + 1}" : "laps " + string.Join(" and ", mine.Legs.Select(l => l + 1));
        // Lap 0 starts at the arch. On a later lap, the pilot before her in the team's list flies
        // the lap before hers, so she waits for that pilot.
        return mine.Legs[0] == 0
            ? $"RELAY RACE ON  ·  {mine.Team.Name}, you fly {laps}  ·  follow the arrow to the start arch"
            : $"RELAY RACE ON  ·  {mine.Team.Name}, you fly {laps}  ·  wait by the start arch for {mine.Team.Pilots[mine.Legs[0] - 1]}";
    }

    /// <summary>
    /// The leg of the relay race this pilot is flying right now. She starts at the
    /// first of her laps, and once that lap is final or out the tracker's snapshot
    /// is kept and the next of her laps is the one she flies. A pilot with nothing
    /// to fly gets leg 0.
    /// </summary>
    private int RelayLeg(GroupState gs, IReadOnlyList<ChallengeDef> legs, DateTime now)
    {
        var me = gs.Pilots.FirstOrDefault(p => p.IsYou)?.Name ?? "";
        var mine = RelayTeams.MyLegs(gs.Teams, me);
        if (mine == null)
        {
            _leg = 0;
            return 0;
        }
        // Laps at or past legs.Count are dropped, so a team layout with more laps than were sent
        // cannot index past the list.
        var mineLegs = mine.Legs.Where(l => l < legs.Count).ToList();
        if (mineLegs.Count == 0)
        {
            _leg = 0;
            return 0;
        }
        // Too early in the night to have a number for her leg, she sits on the first.
        if (_leg < 0 || !mineLegs.Contains(_leg))
        {
            _leg = mineLegs[0];
        }
        int i = mineLegs.IndexOf(_leg);
        // Once the tracked leg is final or out and the flight has what was sent,
        // she moves on to the next of her laps.
        var done = i + 1 < mineLegs.Count
                   && _tracker.Def?.Id == legs[_leg].Id && _tracker.State is "final" or "out";
        // She only moves on once the flight has the tracker's latest revision. This way her final
        // or out state for the lap is sent before the tracker turns to the next lap.
        if (done && _sentRev == _tracker.Rev)
        {
            // The frozen snapshot keeps her finished lap counted in RelayScores after the tracker
            // has moved on to another lap.
            if (_tracker.Snapshot(now) is { } frozen)
            {
                _legDone[legs[_leg].Id] = frozen;
            }
            _leg = mineLegs[i + 1];
            _log("info", $"group: relay race, on to lap {_leg + 1} of {legs.Count}, back to back");
        }
        return _leg;
    }

    /// <summary>
    /// Shows the baton pass for the leg being flown, from the relay scores so far.
    /// A pilot in no team only watches.
    /// </summary>
    private void RelayBaton(GroupState gs, IReadOnlyList<ChallengeDef> legs, ChallengeDef c, DateTime now)
    {
        var me = gs.Pilots.FirstOrDefault(p => p.IsYou)?.Name ?? "";
        if (RelayTeams.MyLegs(gs.Teams, me) == null)
        {
            _tracker.Spectate("Not in a team");
            return;
        }
        int li = legs.ToList().FindIndex(l => l.Id == c.Id);
        if (li < 0)
        {
            return;
        }
        // The baton is worked out from the live scores of the whole flight together with her own
        // frozen laps and current lap.
        var baton = RelayTeams.Baton(gs.Teams, legs.Select(l => l.Id).ToList(), RelayScores(gs, legs, me, now), me, li);
        _tracker.Baton(baton.Passed, baton.Waiting, now);
    }

    private List<ChallengeScore> RelayScores(GroupState gs, IReadOnlyList<ChallengeDef> legs, string you, DateTime now)
    {
        var scores = gs.ChallengeScores.Where(s => legs.Any(l => l.Id == s.Id)).ToList();
        foreach (var (id, frozen) in _legDone)
        {
            if (legs.Any(l => l.Id == id))
            {
                scores.Add(ScoreOf(you, id, frozen, now));
            }
        }
        if (_tracker.Def is { } live && legs.Any(l => l.Id == live.Id) && _tracker.Snapshot(now) is { } lived)
        {
            scores.Add(ScoreOf(you, live.Id, lived, now));
        }
        return scores;
    }

    /// <summary>
    /// Shows the relay race standings, and checks whether it is over: a whole race
    /// ends when its time is up or every team's laps are in.
    /// </summary>
    private object? RelayWatch(GroupState gs, IReadOnlyList<ChallengeDef> legs, ChallengeDef trip, DateTime now)
    {
        if (gs.Teams.Count == 0 || legs.Count < 2)
        {
            _relayResult = null;
            return null;
        }
        var me = gs.Pilots.FirstOrDefault(p => p.IsYou)?.Name ?? "";
        var ids = legs.Select(l => l.Id).ToList();
        var results = RelayTeams.Results(gs.Teams, ids, RelayScores(gs, legs, me, now), trip.Balanced);
        _relayResult = results;
        _relayResultTrip = trip.Id;
        _quickView = _view;
        if (gs.IsLeader && _aside != null)
        {
            // A 5 second grace past Until gives the last results time to arrive before the race is
            // ended.
            if (trip.Until > 0 && now >= DateTimeOffset.FromUnixTimeMilliseconds(trip.Until).UtcDateTime.AddSeconds(5))
            {
                QuickEnd("its time is up");
            }
            else if (results.All(r => r.Legs.All(l => l.State is "finished" or "out" or "none")))
            {
                // The settle clock starts the first time every lap is finished, out or none. The
                // race ends only after QuickSettleS seconds of that.
                _relaySettled ??= now;
                if ((now - _relaySettled.Value).TotalSeconds >= QuickSettleS)
                {
                    QuickEnd("every team's laps are in");
                }
            }
            else
            {
                // If any lap is running again, the settle clock starts over.
                _relaySettled = null;
            }
        }
        return RelayTable(results, me);
    }

    /// <summary>One row per team, in the shape the renderer draws them.</summary>
    private static object RelayTable(IReadOnlyList<RelayTeams.TeamResult> results, string you)
    {
        return results.Select(r => new
        {
            place = r.Place,
            team = r.Team.Name,
            complete = r.Complete,
            legsDone = r.LegsDone,
            total = r.TotalMs is { } t ? Challenges.Clock(t, true) : "",
            balanced = r.BalancedMs is { } bal ? Challenges.Clock(bal, true) : "",
            mine = r.Team.Pilots.Any(p => string.Equals(p, you, StringComparison.OrdinalIgnoreCase)),
            pilots = r.Legs.Select(l => new { lap = l.Leg + 1, pilot = l.Pilot, state = l.State, time = l.Ms is { } m ? Challenges.Clock(m, true) : "" }).ToArray()
        }).ToArray();
    }

    /// <summary>
    /// Clears a finished relay race and posts its result as the last race. False
    /// while there is nothing to clear.
    /// </summary>
    private bool RelayOver(ChallengeView v)
    {
        if (_relayResult is not { } results || !v.Def.IsQuick || v.Def.IsRally)
        {
            return false;
        }
        // The result is cleared first, so a finished relay is announced and posted only once.
        _relayResult = null;
        // Only complete teams get a place on the board. Teams that did not finish show up only in
        // the full table.
        var board = results.Where(r => r.Complete).OrderBy(r => r.Place).ToList();
        var you = _group.Snapshot().Pilots.FirstOrDefault(p => p.IsYou)?.Name ?? "";
        var mine = board.FirstOrDefault(r => r.Team.Pilots.Any(p => string.Equals(p, you, StringComparison.OrdinalIgnoreCase)));
        // "didn't finish" is used when your team is in the results but not on the board. A pilot
        // in no team gets no personal line.
        var mineLeg = mine != null && RelayWords(mine).Length > 0 ? "your team " + RelayWords(mine)
            : results.Any(r => r.Team.Pilots.Any(p => string.Equals(p, you, StringComparison.OrdinalIgnoreCase))) ? "your team didn't finish"
            : "";
        Notice?.Invoke(board.Count == 0
            ? $"RELAY RACE OVER  ·  no team finished"
            : OverLine($"RELAY RACE OVER", mineLeg, board.Take(3).Select(r => $"{Ordinal(r.Place)} {r.Team.Name} {(r.TotalMs is { } t ? Challenges.Clock(t, true) : "")}")));
        _lastRace = new { task = RelayName, balanced = v.Def.Balanced, relay = true, at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), table = RelayTable(results, you) };
        _post("group.lastRace", _lastRace);
        _post("group.raceOver", new { task = RelayName, balanced = v.Def.Balanced, relay = true, table = RelayTable(results, you) });
        _log("info", "group: the relay race is over: " + (board.Count == 0 ? "no team finished" : string.Join(", ", board.Select(r => $"{r.Team.Name} {(r.Complete ? Ordinal(r.Place) : "")}"))));
        return true;
    }

    /// <summary>
    /// Whether the finish show is on the screen right now.
    /// </summary>
    public Func<bool>? FinishShowRunning { get; set; }

    /// <summary>
    /// The race ticker feed, or null when there is nothing to show.
    /// </summary>
    public ZensaVio.Overlay.RaceTickerFeed? Ticker { get; private set; }

    /// <summary>Updates the ticker feed, or clears it when there is nothing to show.</summary>
    private void TickerTick(GroupState gs, ChallengeDef? c, bool joined, ChallengeTracker.Now? me, DateTime now)
    {
        var benched = false;
        try
        {
            // A failing host callback is only traced, and the ticker goes on as if the finish show
            // were not running.
            benched = FinishShowRunning?.Invoke() ?? false;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("challenge: the finish show could not be asked about for the ticker: " + ex.GetType().Name + ": " + ex.Message);
        }
        // On a hunt trip the hold is just done or running, not the arch count.
        var trip = c is { Hunt: not null } && joined && me != null;
        var hold = trip
            ? me!.State is "final" or "landed" or "out" ? "done" : "running"
            : me?.Arches ?? "";
        // The watch is fed a null id when there is nothing to follow. When it declines, the ticker
        // is cleared.
        if (!_tickerWatch.Update((c != null && joined && me?.Arches is { Length: > 0 }) || trip ? c!.Id : null, hold, me?.State ?? "", benched, now)
            || _view is not { } v || c == null)
        {
            Ticker = null;
            return;
        }
        var totals = gs.ChallengeScores.Where(s => s.Id == c.Id).ToList();
        var (entries, highlight) = TickerGaps(v, totals, _tracker.Clock()?.Start);
        Ticker = new ZensaVio.Overlay.RaceTickerFeed(highlight > 0 ? $"{TickerTitle(c)} · GATE {highlight}" : TickerTitle(c), entries);
    }
}
