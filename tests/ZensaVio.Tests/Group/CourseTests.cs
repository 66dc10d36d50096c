/*
 * Exercises the group course helpers. It checks rally checkpoint timing and scoring through a
 * Tracker fed pairs of position fixes, and rally and hunt definitions that survive a JSON round
 * trip. It checks that hunts and quick courses come out the same for the same seed and keep clear
 * of what a predicate excludes, and covers relay teams being dealt, the baton passed and results
 * scored. Where a rule is computed, the expected values come from the same helpers (PointsFor,
 * ApartNm, LapNm, OutPenaltyMs), so the tests follow the rule rather than fixed numbers.
 */
using System.Text.Json;
using ZensaVio.Group;

namespace ZensaVio.Tests.Group;

/// <summary>The rally clock, hunt plans, quick courses and relay teams.</summary>
public sealed class CourseTests
{
    /// <summary>
    /// Fixed UTC base instant. Every tracker fix and score time is an offset from it, so these
    /// tests never depend on the real clock.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void The_rally_clock_starts_at_the_first_checkpoint_and_scores_the_rest()
    {
        // Four points due north, 0.1 degree of latitude apart (about 6 nm each), flown at 120 kt.
        var cps = RallyClock.Checkpoints([new(50.0, 0), new(50.1, 0), new(50.2, 0), new(50.3, 0)], 120);
        Assert.Equal(4, cps.Count);
        // The target time is along-track distance over speed, in seconds: about 6 nm at 120 kt
        // gives 6 / 120 * 3600 = 180 s.
        Assert.Equal(cps[1].AlongNm / 120 * 3600, cps[1].TargetS, 6);
        var t = new RallyClock.Tracker(cps);
        t.Feed(49.99, 0, T0.AddSeconds(-10));
        // A crossing is found between two fixes on either side of a checkpoint. The first one
        // crossed is the start, so it scores Passed with nothing lost, at about T0.
        var start = Assert.Single(t.Feed(50.01, 0, T0.AddSeconds(10)));
        Assert.Equal((RallyClock.Status.Passed, 0), (start.Status, start.Lost));
        // The second checkpoint is crossed about five seconds behind its time.
        t.Feed(50.09, 0, T0.AddSeconds(170));
        // The fixes at 170 s and 200 s straddle 50.1, so the crossing falls near 185 s against a
        // target near 180 s. The range 4 to 6 allows for the exact distances.
        var late = Assert.Single(t.Feed(50.11, 0, T0.AddSeconds(200)));
        Assert.InRange(late.OffS!.Value, 4, 6);
        Assert.Equal(RallyClock.PointsFor(late.OffS.Value, 2, 1), late.Lost);
        // Wide of the third by a mile: missed.
        t.Feed(50.19, 0.03, T0.AddSeconds(350));
        var wide = Assert.Single(t.Feed(50.21, 0.03, T0.AddSeconds(370)));
        Assert.Equal((RallyClock.Status.Missed, RallyClock.MissedPts), (wide.Status, wide.Lost));
        // Finish closes out the checkpoint that was never reached, the one at index 3, as a single
        // result.
        Assert.Equal(3, Assert.Single(t.Finish()).Index);
        Assert.True(t.Done);
        // The total is the late crossing's points plus two misses: the wide third checkpoint and
        // the unreached fourth.
        Assert.Equal(late.Lost + 2 * RallyClock.MissedPts, t.PointsLost);
    }

    [Fact]
    public void A_rally_sent_as_its_wire_reads_back_as_the_rally()
    {
        // A predicate that accepts every position lets the course be laid without moving.
        var built = QuickCourse.Race("rally", 51, -1, 0, (_, _) => true, lap: true)!;
        var def = QuickRally.Def("r1", built.Points, 150, 0);
        var wire = JsonSerializer.SerializeToElement(QuickRally.Wire(def));
        // On the wire a rally travels as a time challenge marked as coming from a rally. Read
        // turns it back into a points rally and records the second argument as its author.
        Assert.Equal(("time", "rally"), (wire.GetProperty("how").GetString(), wire.GetProperty("from").GetString()));
        var back = Challenges.Read(wire, "Lead")!;
        Assert.Equal((150, "points", true, "Lead"), (back.RallyKt, back.How, back.IsRally, back.By));
        Assert.Equal(def.Rules, back.Rules);
        Assert.Equal(def.Course, back.Course);
        Assert.Equal(QuickRally.Checkpoints(def).Count, QuickRally.Checkpoints(back).Count);
        // A speed of 37 kt is refused by Def, which falls back to 120 kt.
        Assert.Equal(120, QuickRally.Def("r2", built.Points, 37, 0).RallyKt);   // an invalid speed takes the default
    }

    [Fact]
    public void A_hunt_is_seeded_spread_out_clear_of_airports_and_reads_back()
    {
        var airport = new HuntPlan.Airport(51.02, 0.02);
        // The hunt is centred on 51, 0 with a 10 nm radius, seeded by a string, and kept clear of
        // one airport.
        var h = HuntPlan.Make(51, 0, 10, 20, 8, "seed", [airport])!;
        // The same arguments and seed give an equal hunt, so the seeding is deterministic.
        Assert.Equal(HuntPlan.Make(51, 0, 10, 20, 8, "seed", [airport]), h, new HuntEq());
        Assert.InRange(h.Treasures.Count, 1, 8);
        foreach (var x in h.Treasures)
        {
            Assert.True(Challenges.Nm(51, 0, x.Lat, x.Lon) <= 10);
            Assert.True(Challenges.Nm(airport.Lat, airport.Lon, x.Lat, x.Lon) >= 1);
            // Every pair of treasures is at least ApartNm(10) apart.
            Assert.All(h.Treasures.Where(y => y != x), y => Assert.True(Challenges.Nm(x.Lat, x.Lon, y.Lat, y.Lon) >= HuntPlan.ApartNm(10)));
        }
        var first = h.Treasures[0];
        Assert.True(HuntPlan.Found(first, first.Lat, first.Lon, 1200));
        // At the treasure's own position the last argument alone decides: 1200 is accepted and
        // 3500 is not.
        Assert.False(HuntPlan.Found(first, first.Lat, first.Lon, 3500));
        var found = h.Treasures.Select((_, i) => i == 0).ToList();
        // Only the first treasure is flagged as found, so the worth found equals its worth alone.
        Assert.Equal(first.Worth, HuntPlan.WorthFound(h, found));
        // Standing on the found first treasure, Nearest still points elsewhere, so treasures
        // already found are passed over.
        Assert.NotEqual(0, HuntPlan.Nearest(h, found, first.Lat, first.Lon));
        Assert.Equal(h, HuntPlan.Read(JsonSerializer.SerializeToElement(HuntPlan.Payload(h))), new HuntEq());
        // No hunt can be made centred at latitude 86.
        Assert.Null(HuntPlan.Make(86, 0, 10, 20, 8, "seed"));
    }

    private sealed class HuntEq : IEqualityComparer<HuntPlan.Hunt?>
    {
        /// <summary>
        /// Treasures are compared element by element, and every other field by record equality once
        /// the treasure lists are blanked on both sides.
        /// </summary>
        public bool Equals(HuntPlan.Hunt? a, HuntPlan.Hunt? b) => a!.Treasures.SequenceEqual(b!.Treasures) && a with { Treasures = [] } == b with { Treasures = [] };
        /// <summary>
        /// A constant hash is enough here, because the asserts only call Equals.
        /// </summary>
        public int GetHashCode(HuntPlan.Hunt? h) => 0;
    }

    [Fact]
    public void A_quick_course_is_laid_round_the_spot_clear_of_what_it_must_avoid()
    {
        var built = QuickCourse.Race("abc", 51, -1, 90, (_, _) => true)!;
        // The same seed string gives the same points.
        Assert.Equal(built.Points, QuickCourse.Race("abc", 51, -1, 90, (_, _) => true)!.Points);
        Assert.True(built.Points.Count >= 5);
        // One gate fewer than points, and the length is LapNm of those points to one decimal.
        Assert.Equal(built.Points.Count - 1, built.Gates);
        Assert.Equal(QuickCourse.LapNm(built.Points), built.Nm, 1);
        // The points average out to the given spot, so the course is laid round it.
        Assert.Equal(51, built.Points.Average(p => p.Lat), 1);
        Assert.Equal(-1, built.Points.Average(p => p.Lon), 1);
        var def = new ChallengeDef("q", "Quick", "time", "airrace", "", "", [], "", Course: built.Points);
        Assert.True(def.IsQuick && GroupService.OnTheFly(def));

        // Nothing may lie within 6 nm of the spot: the course is laid further off, and says how far.
        bool Clear(double la, double lo) => Challenges.Nm(51, -1, la, lo) > 6;
        // A course centred on the spot cannot keep out of a 6 nm exclusion round that spot, so
        // Race gives null. RaceNear moves the centre and reports the shift in moved.
        Assert.Null(QuickCourse.Race("abc", 51, -1, 90, Clear));
        var near = QuickCourse.RaceNear("abc", 51, -1, 90, Clear, out var moved)!;
        Assert.InRange(moved, 3, QuickCourse.NearNm);
        Assert.All(near.Points, p => Assert.True(Clear(p.Lat, p.Lon)));
        // When no position is ever clear, even a moved course cannot be laid.
        Assert.Null(QuickCourse.RaceNear("abc", 51, -1, 90, (_, _) => false, out _));

        // Ahead projects 30 nm along bearing 90; the distance and bearing are checked back with
        // the library's own math.
        var (lat, lon) = QuickCourse.Ahead(51, -1, 90, 30);
        Assert.Equal(30, Challenges.Nm(51, -1, lat, lon), 3);
        Assert.Equal(90, RouteBearing(51, -1, lat, lon), 0);
    }

    private static double RouteBearing(double la1, double lo1, double la2, double lo2) =>
        LandingTargetMath.Bearing(la1, lo1, la2, lo2);

    /// <summary>
    /// Builds a score with only pilot, leg, state and time set, stamped at T0.
    /// </summary>
    private static ChallengeScore S(string name, string leg, string state, long? ms) =>
        new(name, leg, state, null, ms, null, [], "", T0);

    [Fact]
    public void Relay_teams_are_dealt_whole_and_scored_leg_by_leg()
    {
        // The lower-case duplicate name is merged away, leaving five pilots. Teams of two come to
        // three full teams, so one pilot fills a second seat, and Distinct still yields the five
        // names.
        var teams = RelayTeams.Deal(["Ann", "Bob", "Cat", "Dan", "Eve", "ann"], 2, "seed")!;
        Assert.Equal(3, teams.Count);
        Assert.All(teams, t => Assert.Equal(2, t.Pilots.Count));
        Assert.Equal(["Ann", "Bob", "Cat", "Dan", "Eve"], teams.SelectMany(t => t.Pilots).Distinct().Order());
        // The same seed deals the same teams with or without the duplicate name.
        Assert.Equal(teams, RelayTeams.Deal(["Ann", "Bob", "Cat", "Dan", "Eve"], 2, "seed"), new TeamsEq());
        // A single pilot cannot fill a team of two.
        Assert.Null(RelayTeams.Deal(["Ann"], 2, "seed"));
        // A pilot named in two teams is refused even when the case differs.
        Assert.Null(RelayTeams.Clean([new("A", ["Ann", "Bob"]), new("B", ["bob", "Cat"])], 2));   // Bob in two teams

        IReadOnlyList<RelayTeams.Team> two = [new("Red", ["Ann", "Bob"]), new("Blue", ["Cat", "Dan"])];
        List<ChallengeScore> scores = [S("Ann", "l1", "landed", 60_000), S("Cat", "l1", "final", 50_000)];
        // The second-leg pilot may fly once the teammate's first-leg score is landed.
        Assert.Equal(new RelayTeams.BatonState(true, ""), RelayTeams.Baton(two, ["l1", "l2"], scores, "Bob", 1));
        // While the teammate is still flying, the baton is not passed, and the state names who
        // holds it.
        Assert.Equal(new RelayTeams.BatonState(false, "Ann"), RelayTeams.Baton(two, ["l1", "l2"], [S("Ann", "l1", "flying", null)], "Bob", 1));
        scores.Add(S("Bob", "l2", "landed", 70_000));
        scores.Add(S("Dan", "l2", "out", null));
        var board = RelayTeams.Results(two, ["l1", "l2"], scores);
        // Dan is out: the slowest time on his leg plus the penalty.
        Assert.Equal([("Red", 1, 130_000L), ("Blue", 2, 50_000 + 70_000 + RelayTeams.OutPenaltyMs)],
            board.Select(r => (r.Team.Name, r.Place, r.TotalMs!.Value)));
        // A score counts as done only with both a finishing state and a time.
        Assert.False(RelayTeams.Done(S("Eve", "l1", "landed", null)));
        Assert.False(RelayTeams.Done(S("Eve", "l1", "flying", 1)));
    }

    private sealed class TeamsEq : IEqualityComparer<List<RelayTeams.Team>?>
    {
        /// <summary>
        /// Teams match by name and by pilots in the same order.
        /// </summary>
        public bool Equals(List<RelayTeams.Team>? a, List<RelayTeams.Team>? b) =>
            a!.Count == b!.Count && a.Zip(b).All(p => p.First.Name == p.Second.Name && p.First.Pilots.SequenceEqual(p.Second.Pilots));
        public int GetHashCode(List<RelayTeams.Team>? t) => 0;
    }
}
