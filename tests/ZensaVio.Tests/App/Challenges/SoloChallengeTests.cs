using System.Diagnostics;
using ZensaVio.App.Modules;
using ZensaVio.Group;
using ZensaVio.Sim;
using ZensaVio.Tests.Sim;
using Cards = ZensaVio.Group.Challenges;

namespace ZensaVio.Tests.App.Challenges;

/// <summary>A group's challenge flown later, alone: no group and nothing else asking the sim for
/// values, the module ticked as the window ticks a solo run and fed by the sim's stand-in.</summary>
[Collection("stand-in sim")]
public sealed class SoloChallengeTests() : ChallengeRig(new GroupService("", dev: true))
{
    private static readonly (double Lat, double Lon) Egll = (Airports[0].Lat, Airports[0].Lon), Eghi = (Airports[1].Lat, Airports[1].Lon);

    /// <summary>The stand-in's twin at the point that far from EGLL to EGHI, from that many seconds on.</summary>
    private static string Spot(double s, double f, bool ground) =>
        FormattableString.Invariant($"at {s}\nPLANE LATITUDE = {Along(Egll, Eghi, f).Lat}\nPLANE LONGITUDE = {Along(Egll, Eghi, f).Lon}\nSIM ON GROUND = {(ground ? 1 : 0)}\n");

    private const string Hop = """{"id":"hop1","name":"Hop","how":"time","start":"EGLL","finish":"EGHI","rules":[{"what":"gates","is":"every","n":0,"when":"air","cost":"t30each"}]}""";

    /// <summary>The module on the sim, with the hop set as StartSoloChallenge sets it and a gate half way.</summary>
    private void Set(StandInSim sim)
    {
        Build(sim.Sim);
        var mid = Along(Egll, Eghi, 0.5);
        Module.GatesOf = (from, to) => [new("towers", mid.Lat, mid.Lon, LandingTargetMath.Bearing(Egll.Lat, Egll.Lon, Eghi.Lat, Eghi.Lon), 100, 0, "")];
        Module.Solo = new ChallengeModule.SoloRun("ABC", 1, Cards.Read(J(Hop), "Leader")!, ["EGLL", "EGHI"], DateTime.UtcNow.AddHours(1));
    }

    /// <summary>Flown until the test has what it waits for (or 30 s): the module ticked as the window
    /// ticks a solo run.</summary>
    private void Fly(StandInSim sim, Func<bool> until)
    {
        sim.Sim.Start();
        var clock = Stopwatch.StartNew();
        while (!until() && clock.Elapsed < TimeSpan.FromSeconds(30))
        {
            var gs = Group.Snapshot();
            var inGroup = gs.Phase is "leaderLobby" or "lobby" or "flight";
            Module.Tick(gs, Module.Solo is not null && !inGroup && sim.Sim.Connected && sim.Sim.InFlight, true);
            if (Module.Tracker.State == "landed") Module.RolledOut(80);   // as the recorder says once the roll is over
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void A_solo_challenge_flown_alone_passes_its_gate_and_finishes()
    {
        // On the ground at EGLL; off at 8 s, through the gate half way, down at EGHI at 14 s.
        using var sim = new StandInSim(StandInSim.Flight + Spot(0, 0, true) + Spot(8, 0.02, false) + Spot(10, 0.49, false)
            + Spot(11, 0.51, false) + Spot(12, 0.98, false) + Spot(14, 1, true));
        Set(sim);
        ChallengeTracker.Now? done = null;
        Module.SoloFinished = (_, me) => done = me;
        Fly(sim, () => done is not null);
        Assert.NotNull(done);
        Assert.Equal("final", done.State);
        Assert.Empty(done.Lost);                // the gate flown: not lost as missed
        Assert.Null(Module.Solo);
    }

    [Fact]
    public void A_solo_challenge_flown_at_a_faster_sim_rate_is_out()
    {
        using var sim = new StandInSim(StandInSim.Flight + Spot(0, 0, true) + Spot(3, 0.02, false) + "SIMULATION RATE = 4\n");
        Set(sim);
        Fly(sim, () => Module.Tracker.State == "out");
        Assert.Equal("the sim rate was above 1x", Module.Tracker.Snapshot(DateTime.UtcNow)!.Why);
    }
}
