/*
 * Flies challenge cards through ChallengeModule end to end. A card is set with Handle, and a first
 * Tick posts it with the pilot "ready". The tracker is then fed ground changes and samples for a
 * leg from EGLL to EGHI, followed by the landing and rollout calls, and a later Tick posts the
 * result that Me reads back. The constructor builds the module on a fresh SimService and replaces
 * GatesOf so that only the EGLL→EGHI leg has gates. Every time used is an offset from _t0.
 */
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Group;
using ZensaVio.Sim;
using Cards = ZensaVio.Group.Challenges;

namespace ZensaVio.Tests.App.Challenges;

/// <summary>A challenge chosen on the page and flown: the tracker fed as the sim feeds it, the score
/// posted to the page and sent as the relay takes it.</summary>
[Collection("VoiceLink folder")]
public sealed class ChallengeFlightTests : ChallengeRig
{
    private static readonly (double Lat, double Lon) Egll = (Airports[0].Lat, Airports[0].Lon), Eghi = (Airports[1].Lat, Airports[1].Lon);
    /// <summary>
    /// A timed card from EGLL to EGHI where each gate missed in the air costs 30 s ("t30each"); the
    /// first test's 130 000 ms is 100 s flown plus one miss.
    /// </summary>
    private const string Hop = """{"id":"hop1","name":"Hop","how":"time","start":"EGLL","finish":"EGHI","rules":[{"what":"gates","is":"every","n":0,"when":"air","cost":"t30each"}]}""";

    /// <summary>
    /// Taken once per test instance, so every sample and tick time within a test is an offset from
    /// this one clock reading.
    /// </summary>
    private readonly DateTime _t0 = DateTime.UtcNow;

    public ChallengeFlightTests()
    {
        Build(new SimService());
        // Two gates between the airports: one on the way, one far off it.
        var mid = Along(Egll, Eghi, 0.5);
        // Both gates are set on the leg's bearing.
        var hdg = LandingTargetMath.Bearing(Egll.Lat, Egll.Lon, Eghi.Lat, Eghi.Lon);
        // The first gate sits halfway along the line, which Fly passes through. The second sits at
        // three quarters of the way but 0.2° of latitude off the line, so a straight flight misses
        // it ("Missed gate 2 of 2"). Any other pair of codes gets no gates.
        Module.GatesOf = (from, to) => from == "EGLL" && to == "EGHI"
            ? [new("towers", mid.Lat, mid.Lon, hdg, 100, 0, ""), new("towers", Along(Egll, Eghi, 0.75).Lat + 0.2, Along(Egll, Eghi, 0.75).Lon, hdg, 100, 0, "")]
            : [];
    }

    /// <summary>
    /// Posts through the module at _t0 plus s seconds, using the group's current snapshot.
    /// </summary>
    private void Tick(double s) => Module.Tick(Group.Snapshot(), true, true, _t0.AddSeconds(s));

    /// <summary>Takes off from EGLL at 10 s and flies to EGHI in 100 steps (a second each unless
    /// told), landing a step after.</summary>
    private void Fly(bool toTheFinish = true, double stepS = 1)
    {
        // A ground sample at EGLL at _t0, so the tracker starts the pilot on the ground at the
        // start.
        Module.Tracker.Sample(At(Egll.Lat, Egll.Lon, true, _t0), _t0);
        // A short flight ends 0.6 of the way to EGHI, and each step's point is a fraction of the
        // way from EGLL to that end.
        var end = toTheFinish ? Eghi : Along(Egll, Eghi, 0.6);
        // i runs from 0 to 100 inclusive: 101 airborne samples over 100 steps. With stepS 1 the
        // last one falls at 110 s.
        for (var i = 0; i <= 100; i++)
        {
            var (lat, lon) = Along(Egll, end, i / 100.0);
            var t = _t0.AddSeconds(10 + i * stepS);
            // Leaving the ground is reported at the first airborne sample, 10 s after _t0.
            if (i == 0) Module.Tracker.Ground(false, t);
            Module.Tracker.Sample(At(lat, lon, false, t), t);
        }
        // Touchdown is reported at the same time as the last airborne sample, followed by a ground
        // sample at the end point.
        var land = _t0.AddSeconds(10 + 100 * stepS);
        Module.Tracker.Ground(true, land);
        Module.Tracker.Sample(At(end.Lat, end.Lon, true, land), land);
    }

    /// <summary>
    /// Reads the "me" object of the latest group.challenge post; it throws if nothing has been
    /// posted under that name.
    /// </summary>
    private JsonElement Me() => Last("group.challenge")!.Value.GetProperty("me");

    [Fact]
    public void A_challenge_set_and_flown_is_scored_posted_and_sent()
    {
        Handle("setChallenge", $$"""{"challenge":{{Hop}}}""");
        Tick(1);
        Assert.Equal("hop1", Last("group.challenge")!.Value.GetProperty("challenge").GetProperty("id").GetString());
        Assert.Equal("ready", Me().GetProperty("state").GetString());

        Fly();
        // The landing and rollout are reported after the flight, so the Tick at 120 s can post a
        // final score.
        Module.Landed(-180, 1.2, 70, Eghi);
        Module.RolledOut(80);
        Tick(120);

        // 100 s flown, and 30 s for the gate missed off the way.
        var me = Me();
        Assert.Equal(("final", 130_000L), (me.GetProperty("state").GetString(), me.GetProperty("ms").GetInt64()));
        Assert.Equal(["Missed gate 2 of 2"], me.GetProperty("lost").EnumerateArray().Select(l => l.GetProperty("text").GetString()));
        var row = Last("group.challenge")!.Value.GetProperty("rows").EnumerateArray().Single();
        Assert.Equal((1, "Tester", true), (row.GetProperty("place").GetInt32(), row.GetProperty("name").GetString(), row.GetProperty("you").GetBoolean()));

        // What goes to the relay reads back as the same score for the others' boards.
        var sent = Cards.ReadScore(JsonSerializer.SerializeToElement(ChallengeTracker.Payload(Module.Tracker.Snapshot(_t0.AddSeconds(120))!)), "Tester")!;
        var card = Group.Snapshot().Challenge!;
        Assert.Equal(("final", 130_000L), (sent.State, Cards.Rank(card, [sent], "Tester").Single().Score.Ms));
        // The card's record is looked for among the earlier records plus the current one, with
        // this pilot placed first.
        Assert.Contains(Module.Earlier().Append(Module.Record()!), r => r.Id == "hop1" && r.Places.Single().Place == 1);
    }

    [Fact]
    public void A_restart_starts_the_card_afresh_and_a_crash_puts_the_pilot_out()
    {
        Handle("setChallenge", $$"""{"challenge":{{Hop}}}""");
        Tick(1);
        Fly();
        Module.RolledOut(80);
        Tick(120);
        Assert.Equal("final", Me().GetProperty("state").GetString());

        Handle("challengeRestart");
        // A restart gives the card a new id, which the next post answers and joins.
        var again = Group.Snapshot().Challenge!.Id;
        Assert.NotEqual("hop1", again);
        Tick(130);
        var post = Last("group.challenge")!.Value;
        Assert.Equal((again, true, true), (post.GetProperty("answerId").GetString(), post.GetProperty("answered").GetBoolean(), post.GetProperty("joined").GetBoolean()));
        Assert.Equal("ready", Me().GetProperty("state").GetString());

        var t = _t0.AddSeconds(140);
        // A short take-off from EGLL at 140 s, then a crash before the Tick at 150 s.
        Module.Tracker.Sample(At(Egll.Lat, Egll.Lon, true, t), t);
        Module.Tracker.Ground(false, t.AddSeconds(1));
        Module.Tracker.Sample(At(Egll.Lat, Egll.Lon + 0.01, false, t.AddSeconds(1)), t.AddSeconds(1));
        Module.Tracker.Crash();
        Tick(150);
        Assert.Equal(("out", "crashed"), (Me().GetProperty("state").GetString(), Me().GetProperty("why").GetString()));
        var watching = Last("group.challenge")!.Value.GetProperty("watching").EnumerateArray().Single();
        // A pilot put out is listed under "watching" with place 0.
        Assert.Equal(("Tester", 0), (watching.GetProperty("name").GetString(), watching.GetProperty("place").GetInt32()));
    }

    [Fact]
    public void A_landing_short_of_the_finish_is_out_and_unplaced()
    {
        Handle("setChallenge", $$"""{"challenge":{{Hop}}}""");
        Tick(1);
        Fly(toTheFinish: false);
        Module.RolledOut(80);
        Tick(120);
        Assert.Equal(("out", "landed away from the finish EGHI"), (Me().GetProperty("state").GetString(), Me().GetProperty("why").GetString()));
        // A pilot put out by landing away gets no row with a place above zero.
        Assert.Empty(Last("group.challenge")!.Value.GetProperty("rows").EnumerateArray().Where(r => r.GetProperty("place").GetInt32() > 0));
    }

    [Fact]
    public void A_balanced_race_is_timed_against_the_aircrafts_par()
    {
        // A C172's listed top speed is its par; the hop is flown at about that speed.
        Module.RaceAircraft = () => new ChallengeTracker.RaceAircraft("C172", "single", RacePar.For("C172", "single", null, null, null));
        Handle("setChallenge", """{"challenge":{"id":"bal1","name":"Balanced hop","how":"time","balanced":true,"start":"EGLL","finish":"EGHI","rules":[]}}""");
        Tick(1);
        var nm = LandingTargetMath.Nm(Egll.Lat, Egll.Lon, Eghi.Lat, Eghi.Lon);
        // Each step is sized so the 100 steps cover the leg at 126 kt: nm / 126 hours, times 3600
        // s, split over 100. For 42 nm that is 1200 s, or 12 s a step.
        Fly(stepS: nm / 126 * 3600 / 100);
        Module.RolledOut(80);
        // The Tick at 2000 s falls after the landing at 10 + 100 × stepS seconds.
        Tick(2000);

        var me = Me();
        var ms = me.GetProperty("ms").GetInt64();
        Assert.Equal((126, "list"), (me.GetProperty("parKt").GetInt32(), me.GetProperty("parFrom").GetString()));
        Assert.Equal(Math.Round(ms * 1.26), me.GetProperty("bms").GetInt64(), 1.0);
        Assert.Contains(Log, l => l.EndsWith("race par: C172 at 126 kt, from list"));
        // The par line is also written to the single race-samples CSV in the test's own folder.
        Assert.Contains("race par: C172", File.ReadAllText(Directory.GetFiles(Dir, "race-samples-*.csv").Single()));
    }

    [Fact]
    public void A_points_card_takes_off_what_each_rule_costs_and_pays_the_landing_band()
    {
        // A points card: a base of 100, two landing bands, an altitude rule charged each time, and
        // two landing rules charged once.
        Handle("setChallenge", """{"challenge":{"id":"pts1","name":"Low and soft","how":"points","start":"EGLL","finish":"EGHI","base":100,"bands":[{"upto":200,"points":15},{"upto":400,"points":5}],"rules":[{"what":"alt","is":"under","n":3000,"when":"any","cost":"p10each"},{"what":"fpm","is":"under","n":300,"when":"land","cost":"p10"},{"what":"bounce","is":"never","n":0,"when":"land","cost":"p20"}]}}""");
        Tick(1);
        // Above 3,000 ft twice on the way: each time costs.
        var high = new HashSet<int> { 20, 21, 50 };
        Module.Tracker.Sample(At(Egll.Lat, Egll.Lon, true, _t0), _t0);
        for (var i = 0; i <= 100; i++)
        {
            var (lat, lon) = Along(Egll, Eghi, i / 100.0);
            var t = _t0.AddSeconds(10 + i);
            if (i == 0) Module.Tracker.Ground(false, t);
            // Samples 20 and 21 are adjacent and count as one stretch above 3000 ft, and sample 50
            // as a second stretch, giving the two altitude charges expected below.
            Module.Tracker.Sample(At(lat, lon, false, t) with { Alt = high.Contains(i) ? 3500 : 2500 }, t);
        }
        Module.Tracker.Ground(true, _t0.AddSeconds(111));
        Module.Tracker.Sample(At(Eghi.Lat, Eghi.Lon, true, _t0.AddSeconds(111)), _t0.AddSeconds(111));
        // The -350 here breaks the under-300 fpm rule, and the bounce breaks the never-bounce
        // rule.
        Module.Landed(-350, 1.4, 70, Eghi);
        Module.Bounced();
        Module.RolledOut(40);
        Tick(120);

        var me = Me();
        // 100, less two altitude charges and the fpm charge, plus the 5-point band, less 20 for
        // the bounce: 65.
        Assert.Equal(("final", 100 - 10 - 10 - 10 + 5 - 20), (me.GetProperty("state").GetString(), me.GetProperty("points").GetInt32()));
        Assert.Equal(["Stay under 3000 ft", "Stay under 3000 ft", "Land under 300 fpm", "Never bounce the landing"],
            me.GetProperty("lost").EnumerateArray().Select(l => l.GetProperty("text").GetString()));
    }

    [Fact]
    public void A_sim_rate_above_1x_for_ten_seconds_puts_the_pilot_out_and_a_shorter_burst_does_not()
    {
        Handle("setChallenge", $$"""{"challenge":{{Hop}}}""");
        Tick(1);
        Module.Tracker.Sample(At(Egll.Lat, Egll.Lon, true, _t0), _t0);
        Module.Tracker.Ground(false, _t0.AddSeconds(10));
        void Rate(int from, int to, double rate)
        {
            for (var s = from; s <= to; s++)
                Module.Tracker.Sample(At(Egll.Lat, Egll.Lon + s * 0.001, false, _t0.AddSeconds(s)) with { SimRate = rate }, _t0.AddSeconds(s));
        }
        // Ten samples at 4x span only 9 s (from 10 to 19), and the rate is back to 1x before the
        // Tick, so the pilot is still flying.
        Rate(10, 19, 4);
        Rate(20, 21, 1);
        Tick(22);
        Assert.Equal("flying", Me().GetProperty("state").GetString());
        // These samples at 2x span the full 10 s (from 22 to 32), which puts the pilot out.
        Rate(22, 32, 2);
        Tick(33);
        Assert.Equal(("out", "the sim rate was above 1x"), (Me().GetProperty("state").GetString(), Me().GetProperty("why").GetString()));
    }
}
