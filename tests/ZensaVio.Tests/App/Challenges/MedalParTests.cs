using ZensaVio.App.Modules;
using ZensaVio.Sim;

namespace ZensaVio.Tests.App.Challenges;

/// <summary>A medal earned in the aircraft and given on the group's board; a race's par and the time balanced to it.</summary>
[Collection("VoiceLink folder")]
public sealed class MedalParTests : ChallengeRig
{
    private static SimInstruments Watched(bool ground, DateTime t, bool beacon = false, bool landingLight = true) =>
        At(50.9, -1.3, ground, t) with { Bank = 5, G = 1.1, Vs = 0, Lights = [landingLight, false, beacon, false, false, false] };

    [Fact]
    public void A_flight_with_the_beacon_off_at_take_off_earns_its_medal_on_the_arrivals_board()
    {
        var watch = new MedalWatch();
        var t = DateTime.UtcNow;
        watch.Sample(Watched(true, t), t);
        for (var s = 1; s <= 60; s++) watch.Sample(Watched(false, t.AddSeconds(s)), t.AddSeconds(s));
        watch.Sample(Watched(true, t.AddSeconds(61)), t.AddSeconds(61));
        var leg = watch.LastLeg();
        Assert.Equal(1, leg["beaconoff"]);
        Assert.False(leg.ContainsKey("lightsoff"));

        // The landing and the leg's facts go to the group as the window sends them; the board gives the medals.
        Group.ReportLanding(180, 1.2, "EGHI");
        Group.SendMedalFacts("EGHI", leg, 1);
        var (boards, route) = MedalBoard.Build(Group.Snapshot());
        Assert.Equal("beacon", boards.Single(b => b.Icao == "EGHI").Medals["Tester"].Id);
        Assert.Equal("beacon", route!.Medals["Tester"].Id);

        // A hop under 30 s in the air, such as a bounce, keeps the leg already landed.
        t = t.AddMinutes(5);
        watch.Sample(Watched(false, t), t);
        watch.Sample(Watched(true, t.AddSeconds(20)), t.AddSeconds(20));
        Assert.Equal(leg, watch.LastLeg());
    }

    [Fact]
    public void The_par_comes_from_the_best_source_there_is()
    {
        var learnt = new Dictionary<string, double> { ["C172"] = 140 };
        Assert.Equal(new RacePar.Par(131, "reading"), RacePar.For("C172", "single", 120, 150, learnt, 131));
        Assert.Equal(new RacePar.Par(140, "learnt"), RacePar.For("c172 ", "single", 120, 150, learnt));
        // A learnt par far above the sim's maximum is not trusted: the sim's cruise, capped at its
        // maximum, is raised to the listed top speed.
        Assert.Equal(new RacePar.Par(126, "list"), RacePar.For("C172", "single", 120, 100, learnt));
        Assert.Equal(new RacePar.Par(340, "sim"), RacePar.For("B738", "airliner", 460, null, null));
        Assert.Equal(new RacePar.Par(115, "kind"), RacePar.For("ZZZZ", "single", null, null, null));
        Assert.Null(RacePar.For("ZZZZ", "", null, null, null));
    }

    [Fact]
    public void A_time_is_balanced_to_the_par_with_a_fast_run_credited_less_and_a_wild_one_shown_as_flown()
    {
        var par = new RacePar.Par(100, "list");
        // Up to 1.2 times par a run is balanced as if flown at par.
        Assert.Equal(new RacePar.Result(1000, 100, "list", false), RacePar.Balance(1000, 110, par));
        // A head wind is taken off the speed flown, at most half the par.
        Assert.Equal(1500, RacePar.Balance(1000, 100, par, windKt: 80).BalancedS, 6);
        // 1.3 times par is caught: only a tenth of the speed past 1.2 counts.
        var caught = RacePar.Balance(1000, 130, par);
        Assert.Equal(1000 * 130 / 1.21 / 100, caught.BalancedS, 6);
        Assert.True(caught.Caught);
        // Past 1.5 times par the par is taken to be wrong, and the speed flown stands in for it.
        Assert.Equal((300, "flown"), (RacePar.Balance(1000, 300, par).ParKt, RacePar.Balance(1000, 300, par).From));
        Assert.Equal(new RacePar.Result(900, 90, "flown", true), RacePar.Balance(1000, 90, null));
        Assert.Equal(new RacePar.Result(0, 0, "none", false), RacePar.Balance(0, 90, par));
    }
}
