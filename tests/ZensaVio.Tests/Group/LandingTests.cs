/*
 * Covers the landing helpers. GroupArrivals turns successive pilot lists into joined and left
 * names and words them. LandingGap throttles repeat landings under one name. LandingRule accepts
 * or rejects a touchdown with a reason. LandingTargetMath places a target past a runway threshold
 * and judges landings on it, and TargetRound keeps each pilot's best. One test drives a dev-mode
 * GroupService to show that a landing off the route reaches the overlay feed but not the board.
 */
using ZensaVio.Group;

namespace ZensaVio.Tests.Group;

/// <summary>Arrivals said aloud, the gap between two landings, the landing rule and landing targets.</summary>
public sealed class LandingTests
{
    /// <summary>
    /// The back flag marks a pilot who is reconnecting, and arrivals do not announce such a pilot
    /// as joining.
    /// </summary>
    private static GroupPilot P(string name, bool you = false, bool back = false) => new(name, false, you, null, back);

    [Fact]
    public void Arrivals_are_quiet_while_seeding_then_announce_joins_and_leaves()
    {
        var a = new GroupArrivals();
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The first steps for a code only seed the known pilots. Even the pilot added two seconds
        // later is taken in without being announced.
        Assert.Equal((0, 0), Count(a.Step("lobby", "ABC", [P("Me", true), P("Ann")], t0)));
        Assert.Equal((0, 0), Count(a.Step("lobby", "ABC", [P("Me", true), P("Ann"), P("Bob")], t0.AddSeconds(2))));
        // At four seconds the changes are reported: one new pilot, one gone, and a returning pilot
        // left out of the joins.
        var (joined, left) = a.Step("lobby", "ABC", [P("Me", true), P("Bob"), P("Cat"), P("Dan", back: true)], t0.AddSeconds(4));
        Assert.Equal(["Cat"], joined);                 // Dan is only reconnecting
        Assert.Equal(["Ann"], left);
        Assert.Equal("Cat joined, Ann left · 3 pilots", GroupArrivals.Words(joined, left, 3));
        // More than two joins are folded into "and N others", and a count of one takes the
        // singular.
        Assert.Equal("Bob and 2 others joined · 1 pilot", GroupArrivals.Words(["Bob", "Cat", "Dan"], [], 1));
        Assert.Equal("", GroupArrivals.Words([], [], 2));
        // A new code seeds silently again.
        Assert.Equal((0, 0), Count(a.Step("flight", "XYZ", [P("Me", true), P("Eve")], t0.AddSeconds(5))));

        // Reduces a step's result to its two counts.
        static (int, int) Count((List<string> J, List<string> L) r) => (r.J.Count, r.L.Count);
    }

    [Fact]
    public void A_second_landing_at_one_name_counts_only_after_the_gap()
    {
        // The map keeps, per name, the time in milliseconds of the last landing counted.
        var counted = new Dictionary<string, long>();
        Assert.True(LandingGap.Take(counted, "Bob", 1_000));
        // 179999 ms after the first landing is still inside the 180000 ms gap, so it is refused.
        // Exactly 180000 ms later it counts, and other names are unaffected.
        Assert.False(LandingGap.Take(counted, "Bob", 1_000 + 179_999));
        Assert.True(LandingGap.Take(counted, "Ann", 2_000));
        Assert.True(LandingGap.Take(counted, "Bob", 1_000 + 180_000));
    }

    [Fact]
    public void The_landing_rule_needs_an_airport_and_a_rate()
    {
        // A rate of -2.5 counts and 2.4 does not; NaN and a missing rate never count.
        Assert.True(LandingRule.CountsAsLanding(-2.5));
        Assert.False(LandingRule.CountsAsLanding(2.4));
        Assert.False(LandingRule.CountsAsLanding(double.NaN));
        Assert.False(LandingRule.CountsAsLanding(null));
        // Null means the touchdown is accepted. Otherwise the text gives the reason, such as no
        // airport, or water unless water landings are allowed.
        Assert.Null(LandingRule.NotALanding("EGLL", 180));
        Assert.Equal("Touched down away from an airport", LandingRule.NotALanding("", 180));
        Assert.Equal("Touched down on water near EGLL", LandingRule.NotALanding("EGLL", 180, onWater: true));
        Assert.Null(LandingRule.NotALanding("EGLL", 180, onWater: true, canLandOnWater: true));
        // An infinite rate is refused and worded as 0 fpm.
        Assert.Equal("Touched down at 0 fpm at EGLL", LandingRule.NotALanding("EGLL", double.PositiveInfinity));
    }

    [Fact]
    public void A_landing_off_the_groups_route_goes_on_the_feed_but_not_the_board()
    {
        using var s = new GroupService("", dev: true);
        s.SetName("Tester");
        s.Create("ABC", ["EGLL", "EHAM"], "", []);
        // This airport is not on the group's route, so no board row appears.
        s.ReportLanding(150, 1.3, "LFPG");
        Assert.Empty(s.Snapshot().Board);
        s.ReportLanding(90, 1.1, "EHAM", score: 130);
        var row = Assert.Single(s.Snapshot().Board);
        // The board shows 100 for a reported score of 130.
        Assert.Equal(("Tester", 90.0, 100), (row.Name, row.Fpm, row.Score));
        // The overlay feed keeps both landings in the order reported.
        Assert.Equal(["LFPG", "EHAM"], s.OverlayFrame().Landings.Select(l => l.Icao));
    }

    // A runway of about 2 nm running east from 51.0, 0.0.
    private static readonly LandingTargetMath.Runway Rwy = new(51.0, 0.0, 51.0, 0.053, "09", "27");

    [Fact]
    public void A_target_goes_1000_ft_past_the_threshold_nearest_the_click()
    {
        // The click at longitude 0.06 lies just past the east end (0.053), so end "27" is chosen,
        // heading 270. The target sits 1000 ft (304.8 m) in from that threshold, and the code
        // comes back upper-cased.
        var t = LandingTargetMath.Place("egxx", 51.0, 0.06, [Rwy])!;
        Assert.Equal(("EGXX", "27"), (t.Icao, t.End));
        Assert.Equal(270, t.Hdg, 0);
        Assert.Equal(1000 * 0.3048, LandingTargetMath.DistanceM(t, 51.0, 0.053), 1);
        // 0.1 degree north is about 6 nm from the runway, too far to place a target.
        Assert.Null(LandingTargetMath.Place("EGXX", 51.1, 0.0, [Rwy]));                              // 6 nm off
        // A runway 0.001 degree long is too short for a target.
        Assert.Null(LandingTargetMath.Place("EGXX", 51.0, 0.0, [new(51.0, 0, 51.0, 0.001, "09", "27")]));  // too short
        // The airport code is matched without case. A value of -250 counts, 600 does not, and a
        // different airport never counts.
        Assert.True(LandingTargetMath.Counts(t, "egxx", -250));
        Assert.False(LandingTargetMath.Counts(t, "EGXX", 600));
        Assert.False(LandingTargetMath.Counts(t, "EGYY", 250));
    }

    [Fact]
    public void A_target_round_keeps_each_pilots_best_closest_first()
    {
        // A round for a target whose time ends ten minutes from now.
        var round = new TargetRound(new LandingTarget("", "EGXX", "27", 51, 0, 270, ""), DateTime.UtcNow.AddMinutes(10));
        Assert.True(round.Note("Bob", 40));
        Assert.True(round.Note("Ann", 12.5));
        // Names match without case, and only a smaller distance replaces the best. NaN is refused.
        Assert.False(round.Note("bob", 55));   // not better, and names match without case
        Assert.True(round.Note("BOB", 7));
        Assert.False(round.Note("Cat", double.NaN));
        // Ranked lists closest first and keeps the spelling first noted.
        Assert.Equal([("Bob", 7.0), ("Ann", 12.5)], round.Ranked());
        // PlaceOf gives place and field size; a pilot with no entry gets place 0.
        Assert.Equal((2, 2), round.PlaceOf("ann"));
        Assert.Equal((0, 2), round.PlaceOf("Cat"));
        round.SetId("t1", "Lead");
        Assert.Equal(("t1", "Lead"), (round.Target.Id, round.Target.By));
    }
}
