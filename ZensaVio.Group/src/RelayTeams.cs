using System.Text.Json;
using static ZensaVio.Group.HuntPlan;

namespace ZensaVio.Group;

// Relay teams — each named team runs a fixed order of pilots, one leg each,
// passing the baton on. Pure state, re-checked by Clean wherever a roster
// comes in.
public static partial class RelayTeams {
    public const int MinTeams = 2, MaxTeams = 8, MinLegs = 2, MaxLegs = 8, MaxNameLength = 24;

    // ---- Scoring -------------------------------------------------------
    // A leg whose pilot is `out` counts as the slowest finisher's time on
    // that leg plus this penalty.
    public const long OutPenaltyMs = 120_000;
    public const long EarlyTakeOffMs = 60_000;

    // Reads a roster array [{name, pilots: [...]}]. Null when the payload is
    // not an array, the shape is wrong or the roster does not validate.
    public static List<Team> Read(JsonElement e, int legCount) {
        if (e.ValueKind != JsonValueKind.Array || legCount is < MinLegs or > MaxLegs) return null;
        var raw = new List<Team>();
        foreach (var t in e.EnumerateArray()) {
            // A roster with more than MaxTeams entries, or with a non-object entry, is rejected
            // outright.
            if (raw.Count >= MaxTeams || t.ValueKind != JsonValueKind.Object) return null;
            var name = t.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
            var pilots = new List<string>();
            if (t.TryGetProperty("pilots", out var p) && p.ValueKind == JsonValueKind.Array)
                foreach (var x in p.EnumerateArray()) {
                    // This check stops reading oversized pilot arrays early. The exact count is
                    // still enforced by Clean.
                    if (pilots.Count > MaxLegs) return null; // shape guard before Clean's exact-count check
                    pilots.Add(x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "");
                }
            raw.Add(new Team(name, pilots));
        }
        return Clean(raw, legCount);
    }

    // Shared validation + normalization for every caller: 2-8 named teams,
    // EXACTLY legCount members each (a fixed order needs a full roster), no
    // pilot shared between teams.
    public static List<Team> Clean(IReadOnlyList<Team> teams, int legCount) {
        if (teams == null || teams.Count is < MinTeams or > MaxTeams || legCount is < MinLegs or > MaxLegs) return null;
        // Names compare case-insensitively across all teams, so "Ana" and "ana" count as one
        // pilot.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<Team>();
        for (var t = 0; t < teams.Count; t++) {
            var team = teams[t];
            if (team.Pilots == null || team.Pilots.Count != legCount) return null;
            var name = Validation.Printable(team.Name, MaxNameLength);
            // A blank or unprintable team name falls back to its 1-based position, e.g. the third
            // team becomes "Team 3".
            if (name.Length == 0) name = "Team " + (t + 1);
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pilots = new List<string>();
            foreach (var raw in team.Pilots) {
                var p = Validation.Printable(raw, MaxNameLength);
                if (p.Length == 0 || Validation.NameHint(p).Length > 0) return null; // legs need names; within-team repeats are allowed
                // A repeat inside the same team is already in `own`, so it skips the cross-team
                // check; `seen.Add` runs only on a pilot's first appearance in this team, and
                // failing there means an earlier team holds the name.
                if (!own.Contains(p) && !seen.Add(p)) return null; // another TEAM already claims them
                own.Add(p);
                pilots.Add(p);
            }
            result.Add(new Team(name, pilots));
        }
        return result;
    }

    // Deals a shortlist of pilots into teams after a seeded shuffle. A team
    // with fewer members than legs repeats members. Returns null with <2
    // pilots.
    public static List<Team> Deal(IReadOnlyList<string> pilots, int legCount, string seed) {
        var distinct = pilots.Select(p => Validation.Printable(p, MaxNameLength))
            .Where(p => p.Length > 0 && Validation.NameHint(p).Length == 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count < MinTeams || legCount is < MinLegs or > MaxLegs) return null;
        var rng = new Rng(seed);                          // dedicated, seeded
        for (var i = distinct.Count - 1; i > 0; i--) {    // Fisher-Yates
            // The scaled double gives j in [0, i], as each Fisher-Yates step needs. The same seed
            // always yields the same deal.
            var j = (int)(rng.NextDouble() * (i + 1));
            (distinct[i], distinct[j]) = (distinct[j], distinct[i]);
        }
        // The number of teams is the pilot count divided by legs, rounded up, then clamped to 2–8.
        // For example, 5 pilots and 3 legs give (5+2)/3 = 2 teams, and 20 pilots and 2 legs give
        // 10, which is clamped to 8.
        var teams = Math.Clamp((distinct.Count + legCount - 1) / legCount, MinTeams, MaxTeams);
        // With 8 teams of 2 legs, only the first 16 shuffled pilots are kept and the rest are left
        // out.
        distinct = distinct.Take(teams * legCount).ToList(); // more than teams×legs would overflow the pool
        // Members are dealt round-robin; leg l of a team takes member
        // l·m/legs (m = that team's member count), so every member runs and
        // a short team repeats members in order.
        var result = new List<Team>();
        for (var t = 0; t < teams; t++) {
            // Pilot i goes to team i mod teams, so the team sizes differ by at most one.
            var members = distinct.Where((_, i) => i % teams == t).ToList();
            var roster = Enumerable.Range(0, legCount)
                .Select(l => members[l * members.Count / legCount]).ToList();
            result.Add(new Team("Team " + (t + 1), roster));
        }
        return Clean(result, legCount);
    }

    // On the board the roster is embedded as [{name, pilots: [...]}], the
    // shape Read takes back.
    public static object Payload(IReadOnlyList<Team> teams)
        => teams.Select(t => new { name = t.Name, pilots = t.Pilots.ToArray() }).ToArray();

    // The pilot's own team and the leg indices they run, or null when the
    // roster names nobody by that name. A pilot drawn twice in one team
    // (possible only when a short team repeats members) runs both legs.
    public static Mine MyLegs(IReadOnlyList<Team> teams, string myName) {
        // An empty name never matches, so it is treated as not on any team.
        if (teams == null || myName.Length == 0) return null;
        for (var i = 0; i < teams.Count; i++) {
            var legs = new List<int>();
            for (var l = 0; l < teams[i].Pilots.Count; l++)
                if (string.Equals(teams[i].Pilots[l], myName, StringComparison.OrdinalIgnoreCase)) legs.Add(l);
            // Only the first team that names the pilot is returned. Clean keeps a name from
            // appearing in two teams.
            if (legs.Count > 0) return new Mine(i, teams[i], legs);
        }
        return null;
    }

    // Whether the baton has arrived for one of my legs. Leg 0 has it from the
    // start; every later leg waits on the preceding pilot's score being
    // "landed", "final" or "out". `Waiting` names who the baton comes from
    // and is empty once it has passed. A leg that is not mine reports not
    // passed.
    public static BatonState Baton(IReadOnlyList<Team> teams, IReadOnlyList<string> legIds,
        IEnumerable<ChallengeScore> scores, string myName, int legIndex) {
        var mine = MyLegs(teams, myName);
        // A leg past the end of legIds cannot be looked up, so it reports not passed, the same as
        // a leg that belongs to someone else.
        if (mine == null || !mine.Legs.Contains(legIndex) || legIndex >= legIds.Count) return new BatonState(false, "");
        if (legIndex == 0) return new BatonState(true, "");
        var mate = mine.Team.Pilots[legIndex - 1];
        // When the same pilot runs consecutive legs, there is no teammate to wait for, so the
        // baton counts as passed.
        if (string.Equals(mate, myName, StringComparison.OrdinalIgnoreCase)) return new BatonState(true, ""); // own previous leg is always done
        // Only the latest score by the previous pilot on the previous leg's id counts. An earlier
        // "landed" that was followed by another state does not pass the baton.
        var s = scores.LastOrDefault(x => x.Id == legIds[legIndex - 1] && string.Equals(x.Name, mate, StringComparison.OrdinalIgnoreCase));
        return s is not null and { State: "landed" or "final" or "out" } ? new BatonState(true, "") : new BatonState(false, mate);
    }

    // Race-page ranking. A team's total counts its legs in order; a leg that
    // is neither done nor measurable as out leaves the team incomplete.
    //
    // Complete teams rank first by time — balanced time when asked for and
    // every complete team has one, raw time otherwise — with equal times
    // sharing a place. Incomplete teams follow, by legs done.
    public static List<TeamResult> Results(IReadOnlyList<Team> teams, IReadOnlyList<string> legIds, IEnumerable<ChallengeScore> scores, bool balanced = false) {
        var all = scores.ToList();
        // Per-leg scoring basis for pilots who are out: the slowest finished
        // time on that leg, raw and balanced.
        var basis = new long?[legIds.Count]; var balancedBasis = new long?[legIds.Count];
        for (var leg = 0; leg < legIds.Count; leg++) {
            // Only finished scores set the out basis. A leg where nobody finished has no basis, so
            // an out pilot there cannot be measured.
            var finished = all.Where(x => x.Id == legIds[leg] && Done(x)).ToList();
            if (finished.Count > 0) basis[leg] = finished.Max(x => x.Ms.Value);
            var balancedScores = finished.Where(x => x.Bms != null).ToList();
            // The balanced basis exists only when every finisher on the leg has a balanced time. A
            // partial set would understate the slowest time.
            if (balancedScores.Count == finished.Count && balancedScores.Count > 0) balancedBasis[leg] = balancedScores.Max(x => x.Bms.Value);
        }

        // Each pilot's last score on a leg wins, matched case-insensitively, just as in Baton.
        ChallengeScore At(int leg, string pilot) => all.LastOrDefault(x => x.Id == legIds[leg] && string.Equals(x.Name, pilot, StringComparison.OrdinalIgnoreCase));
        var complete = teams.Select((team, i) => {
            var legs = new List<LegResult>();
            long total = 0, balancedTotal = 0; bool all = true, allB = true;
            int done = 0;
            for (var leg = 0; leg < team.Pilots.Count && leg < legIds.Count; leg++) {
                var pilot = team.Pilots[leg]; var s = At(leg, pilot);
                if (Done(s)) {
                    done++;
                    legs.Add(new LegResult(leg, pilot, "finished", s.Ms, s.Bms));
                    total += s.Ms.Value;
                    if (s.Bms != null) balancedTotal += s.Bms.Value; else allB = false;
                } else if (s is { State: "out" } && basis[leg] is { } drift) {
                    // An out leg gets a balanced time only when its leg has a balanced basis.
                    // Otherwise the team loses its balanced total.
                    long? driftB = balancedBasis[leg] is { } db ? db + OutPenaltyMs : null;
                    legs.Add(new LegResult(leg, pilot, "out", drift + OutPenaltyMs, driftB));
                    total += drift + OutPenaltyMs;
                    if (driftB != null) balancedTotal += driftB.Value; else allB = false;
                } else if (s is { State: "out" }) { legs.Add(new LegResult(leg, pilot, "none", null, null)); all = false; } // nothing to measure: shown, but the team stays incomplete
                else { legs.Add(new LegResult(leg, pilot, "pending", null, null)); all = false; }
            }
            // The balanced total is reported only if the team is complete and every leg
            // contributed a balanced time.
            return new TeamResult(i, team, legs, all ? total : null, all && allB ? balancedTotal : null, all, done, 0);
        }).ToList();
        // The Any check matters because All over no complete teams is true. Without it, balanced
        // mode would switch on with nothing to rank.
        var useB = balanced && complete.Where(r => r.Complete).All(r => r.BalancedMs != null) && complete.Any(r => r.Complete);
        long Time(TeamResult r) => useB ? r.BalancedMs.Value : r.TotalMs.Value;
        // Ties in time share a place; incomplete teams tied on legs done do too.
        var ranked = complete.Where(r => r.Complete).OrderBy(Time).ThenBy(r => r.TeamIndex).ToList();
        var unranked = complete.Where(r => !r.Complete).OrderByDescending(r => r.LegsDone).ThenBy(r => r.TeamIndex).ToList();
        var placed = new List<TeamResult>();
        // Equal times copy the previous place, so times 100, 100 and 120 give places 1, 1 and 3.
        for (var i = 0; i < ranked.Count; i++) placed.Add(ranked[i] with { Place = i > 0 && Time(ranked[i]) == Time(ranked[i - 1]) ? placed[i - 1].Place : i + 1 });
        // Incomplete places continue after the ranked ones. With 2 ranked teams, incomplete teams
        // at 3, 3 and 1 legs done get places 3, 3 and 5.
        for (var i = 0; i < unranked.Count; i++) placed.Add(unranked[i] with { Place = i > 0 && unranked[i].LegsDone == unranked[i - 1].LegsDone ? placed[^1].Place : ranked.Count + i + 1 });
        return placed;
    }

    public sealed record Team(string Name, IReadOnlyList<string> Pilots);
    public sealed record Mine(int TeamIndex, Team Team, IReadOnlyList<int> Legs);
    public sealed record BatonState(bool Passed, string Waiting);
    public sealed record LegResult(int Leg, string Pilot, string State, long? Ms, long? Bms);
    public sealed record TeamResult(int TeamIndex, Team Team, IReadOnlyList<LegResult> Legs, long? TotalMs, long? BalancedMs, bool Complete, int LegsDone, int Place);
}
