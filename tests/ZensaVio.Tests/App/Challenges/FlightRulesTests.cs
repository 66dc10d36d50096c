using System.Globalization;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Sim;

namespace ZensaVio.Tests.App.Challenges;

/// <summary>The group flight's own rules round a challenge: departure and arrival spacing, the
/// group's sim time, and the pause at the top of descent.</summary>
public sealed class FlightRulesTests
{
    private static readonly DateTime T0 = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan Spacing = TimeSpan.FromMinutes(2);

    [Fact]
    public void Departure_spacing_holds_behind_the_one_lined_up_first_then_for_the_spacing_then_says_go()
    {
        var d = new DepartureSpacing();
        d.Heard(new DepartureNews("Bob", "lined_up", "EGLL", 1, false), T0);
        var first = d.Tick("EGLL", true, true, true, Spacing, T0.AddSeconds(1));
        Assert.Equal(("lined_up", DepartureSpacing.Finding), (first.Report, first.Show));
        d.Heard(new DepartureNews("Tester", "lined_up", "EGLL", 2, true), T0.AddSeconds(2));   // the relay's order comes back

        var behind = d.Tick("EGLL", true, true, true, Spacing, T0.AddSeconds(3));
        Assert.Equal(("HOLD  ·  number 2 for departure, 1 ahead", "Hold, number 2 for departure"), (behind.Show, behind.Say));
        d.Heard(new DepartureNews("Bob", "rolled", "EGLL", 0, false), T0.AddSeconds(30));
        Assert.Equal("HOLD  ·  1:30 of spacing after the last departure", d.Tick("EGLL", true, true, true, Spacing, T0.AddSeconds(60)).Show);
        var go = d.Tick("EGLL", true, true, true, Spacing, T0.AddSeconds(151));
        Assert.Equal((DepartureSpacing.YourTurn, "Your turn, roll when ready"), (go.Show, go.Say));
        Assert.Null(d.Tick("EGLL", true, true, true, Spacing, T0.AddSeconds(152)).Say);   // said once

        // Off the runway a moment is a take-off roll; off it for ten seconds is leaving the queue.
        Assert.Null(d.Tick("EGLL", true, false, true, Spacing, T0.AddSeconds(160)).Report);
        Assert.Equal("left", d.Tick("EGLL", true, false, true, Spacing, T0.AddSeconds(171)).Report);
        Assert.Equal("lined_up", d.Tick("EGLL", true, true, true, Spacing, T0.AddSeconds(172)).Report);
        Assert.Equal("rolled", d.Tick("EGLL", false, false, true, Spacing, T0.AddSeconds(180)).Report);
    }

    private static TrafficPilot Ahead(string name, double lat) => new(name, lat, 0, 3000, 180, 140, false, false);

    [Fact]
    public void Arrival_spacing_numbers_the_queue_on_final_and_warns_too_close_until_clear_again()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;     // the distances are written in the pilot's own culture
        try { ArrivalQueue(); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    private static void ArrivalQueue()
    {
        var a = new ArrivalSpacing();
        // The field at 50N 0E; this aircraft 20 nm north of it, another 12 nm north.
        Assert.Equal(new ArrivalSpacing.Step(null, null), a.Tick(50.5, 0, false, [Ahead("Bob", 50.2)], 50, 0, 3, T0));  // 30 nm out: not on final yet
        var step = a.Tick(50 + 20 / 60.0, 0, false, [Ahead("Bob", 50.2)], 50, 0, 3, T0);
        Assert.Equal(("NUMBER 2  ·  behind Bob, 8.0 nm", "Number 2, behind Bob"), (step.Show, step.Say));
        var close = a.Tick(50 + 14 / 60.0, 0, false, [Ahead("Bob", 50.2)], 50, 0, 3, T0.AddSeconds(60));
        Assert.Equal(("TOO CLOSE  ·  Bob 2.0 nm ahead, slow down", "Too close to Bob, slow down"), (close.Show, close.Say));
        // 3.2 nm behind is still too close once warned: clear again only at the gap and a little more.
        Assert.StartsWith("TOO CLOSE", a.Tick(50 + 15.2 / 60.0, 0, false, [Ahead("Bob", 50.2)], 50, 0, 3, T0.AddSeconds(70)).Show);
        Assert.StartsWith("NUMBER 2", a.Tick(50 + 15.5 / 60.0, 0, false, [Ahead("Bob", 50.2)], 50, 0, 3, T0.AddSeconds(80)).Show);
        // Bob down and slow: number one.
        var first = a.Tick(50 + 10 / 60.0, 0, false, [Ahead("Bob", 50.2) with { Lat = 50.0, Spd = 20 }, Ahead("Amy", 50.4)], 50, 0, 3, T0.AddSeconds(200));
        Assert.Equal(("NUMBER 1  ·  to land", "Number one to land"), (first.Show, first.Say));
    }

    private static SimInstruments Clock(DateTime sim, DateTime now, bool ground = true) => new()
    {
        ZuluYear = sim.Year, ZuluMonth = sim.Month, ZuluDay = sim.Day, ZuluSec = sim.TimeOfDay.TotalSeconds, OnGround = ground, At = now,
    };

    [Fact]
    public void A_member_sets_the_leaders_time_only_when_more_than_two_minutes_off_it()
    {
        var g = new GroupTime();
        g.Heard("ABC", T0, replay: false, T0);
        Assert.True(g.Waiting);
        var now = T0.AddSeconds(30);
        // A minute off: nothing to set, and the leader's time is used up.
        Assert.Null(g.MemberShouldSet("ABC", false, true, GroupTime.SimUtc(Clock(T0.AddMinutes(1), now), now), now));
        Assert.False(g.Waiting);

        g.Heard("ABC", T0, replay: false, T0);
        var wanted = g.MemberShouldSet("ABC", false, true, GroupTime.SimUtc(Clock(T0.AddHours(5), now), now), now);
        Assert.Equal(T0.AddSeconds(30), wanted);
        Assert.Equal([("ZULU_YEAR_SET", 2026u), ("ZULU_DAY_SET", 121u), ("ZULU_MINUTES_SET", 0u), ("ZULU_HOURS_SET", 12u)], GroupTime.Commands(wanted!.Value));

        // A replayed time is taken only on the ground; another group's, or one's own as leader, never.
        g.Heard("ABC", T0, replay: true, T0);
        Assert.Null(g.MemberShouldSet("ABC", false, false, T0.AddHours(5), now));
        g.Heard("XYZ", T0, replay: false, T0);
        Assert.Null(g.MemberShouldSet("ABC", false, true, T0.AddHours(5), now));
        Assert.False(g.Waiting);
    }

    [Fact]
    public void A_leaders_clock_jump_is_believed_only_when_it_repeats_and_a_drift_sends_the_time_again()
    {
        var g = new GroupTime();
        Assert.Equal(T0, g.Checked(T0, 1, T0));
        Assert.Null(g.Checked(T0.AddHours(3), 1, T0.AddSeconds(1)));                       // a failed read, or a real jump
        Assert.Equal(T0.AddHours(3).AddSeconds(1), g.Checked(T0.AddHours(3).AddSeconds(1), 1, T0.AddSeconds(2)));

        Assert.True(g.LeaderShouldSend("ABC", false, T0, T0));
        g.LeaderSent(T0, T0);
        Assert.False(g.LeaderShouldSend("ABC", false, T0.AddSeconds(20), T0.AddSeconds(20)));
        Assert.True(g.LeaderShouldSend("ABC", false, T0.AddMinutes(5), T0.AddSeconds(40)));    // drifted past two minutes
    }

    [Fact]
    public void The_sim_pauses_once_at_the_top_of_descent_after_ten_minutes_up_and_again_next_flight()
    {
        var p = new PauseAtDescent();
        var route = new WidgetRoute("EGHI", [(51.0, -3.0), (51.0, 0.0)], 50);
        SimInstruments Cruise(double lon, DateTime t) => new() { Lat = 51.0, Lon = lon, Alt = 12000, Vs = 0, At = t };
        // 12,000 ft to lose to 3,000 ft above the field: 27 nm, plus 10, before the arrival.
        var tod = WidgetCatalog.DistanceLeft(route, 51.0, -1.0) - WidgetCatalog.NmToDescent(route, Cruise(-1.0, T0)).Nm;
        var at = -(tod - 0.2) / (60 * Math.Cos(51 * Math.PI / 180));

        Assert.False(p.Check(Cruise(-2.5, T0), route, null, T0).Asked);
        Assert.False(p.Check(Cruise(at, T0.AddMinutes(5)), route, null, T0.AddMinutes(5)).Asked);    // not ten minutes up yet
        Assert.False(p.Check(Cruise(-1.5, T0.AddMinutes(11)), route, null, T0.AddMinutes(11)).Asked);
        var (asked, why) = p.Check(Cruise(at, T0.AddMinutes(12)), route, null, T0.AddMinutes(12));
        Assert.True(asked);
        Assert.StartsWith("the top of descent for EGHI", why);
        Assert.False(p.Check(Cruise(at + 0.01, T0.AddMinutes(12.1)), route, null, T0.AddMinutes(12.1)).Asked);

        // Landed, and up again for ten minutes: the next top of descent pauses too.
        p.Check(Cruise(0, T0.AddMinutes(30)) with { OnGround = true }, route, null, T0.AddMinutes(30));
        p.Check(Cruise(-2.5, T0.AddMinutes(31)), route, null, T0.AddMinutes(31));
        Assert.True(p.Check(Cruise(at, T0.AddMinutes(42)), route, null, T0.AddMinutes(42)).Asked);
    }
}
