using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Group;
using ZensaVio.Sim;
using ZensaVio.Tests.Sim;

namespace ZensaVio.Tests.App.Challenges;

/// <summary>
/// A race, hunt, rally and relay laid out on the fly from the page: each preview is laid round where
/// the simulator's stand-in says the aircraft is, started for the flight, ended, and kept as the last race.
/// </summary>
[Collection("stand-in sim")]
public sealed class QuickRaceTests : ChallengeRig
{
    private readonly StandInSim _sim = new(StandInSim.Flight);
    private readonly DateTime _t0 = DateTime.UtcNow;

    public QuickRaceTests()
    {
        Build(_sim.Sim);
        _sim.Sim.Start();
        _sim.Sim.WantInstruments("group", SimValues.Flight | SimValues.Route);   // as the window asks while a group flight is flown
        try { _sim.Until(() => _sim.Sim.LastInstruments is { } v && double.IsFinite(v.Lat), "the aircraft's position"); }
        catch { Dispose(); throw; }             // no test runs, so nothing else would end the sim's process
    }

    public override void Dispose()
    {
        _sim.Dispose();
        base.Dispose();
    }

    private void Tick(double s) => Module.Tick(Group.Snapshot(), true, true, _t0.AddSeconds(s));

    private JsonElement Preview() => Last("group.quickPreview")!.Value;

    /// <summary>A preview laid round the aircraft; then the sim goes, so the flying here is the test's own.</summary>
    private JsonElement Laid(string action, string json, string posted = "group.quickPreview")
    {
        Handle(action, json);
        _sim.EndProcess();
        _sim.Until(() => !_sim.Sim.Connected, "the sim gone");
        return Last(posted)!.Value;
    }

    /// <summary>Ends what is on once its time is up (counted from its start, a moment ago); the next
    /// tick sees it gone and keeps its result.</summary>
    private JsonElement Over(double afterS = 31 * 60)
    {
        var end = DateTime.UtcNow.AddSeconds(afterS);
        Module.Tick(Group.Snapshot(), true, true, end);
        Assert.Null(Group.Snapshot().Challenge);
        Module.Tick(Group.Snapshot(), true, true, end.AddSeconds(1));
        Posts.Clear();
        Module.PageReady();                     // a page opened again is shown the race just over
        return Last("group.lastRace")!.Value;
    }

    [Fact]
    public void A_circuit_race_is_previewed_started_flown_through_its_arches_and_kept()
    {
        Assert.True(Laid("quickRace", """{"op":"preview"}""").GetProperty("ok").GetBoolean());
        Assert.True(Preview().GetProperty("gates").GetInt32() >= 3);
        Handle("quickRace", """{"op":"start"}""");
        var race = Group.Snapshot().Challenge!;
        Assert.Equal(("Circuit race", true), (race.Name, race.IsQuick));
        Tick(1);

        // Through the start arch, round the gates and out through the finish arch, low and on the line.
        var p = race.Course!.Select(x => (x.Lat, x.Lon)).ToList();
        var path = new List<(double, double)> { Along(p[0], p[1], -0.2) };
        for (var i = 1; i < p.Count; i++)
            for (var k = 1; k <= 40; k++) path.Add(Along(p[i - 1], p[i], k / 40.0));
        path.Add(Along(p[^2], p[^1], 1.2));
        for (var i = 0; i < path.Count; i++)
        {
            var t = _t0.AddSeconds(2 + i);
            Module.Tracker.Sample(At(path[i].Item1, path[i].Item2, false, t) with { Agl = 150 }, t);
        }
        Tick(path.Count + 10);
        var me = Last("group.challenge")!.Value.GetProperty("me");
        Assert.Equal(("final", "done"), (me.GetProperty("state").GetString(), me.GetProperty("arches").GetString()));
        Assert.Equal(0, me.GetProperty("lost").GetArrayLength());

        // Everyone in it done for the settle, the leader's race ends and the flight has no challenge again.
        Tick(path.Count + 10 + ChallengeModule.QuickSettleS + 1);
        Assert.Null(Group.Snapshot().Challenge);
        Tick(path.Count + 40);
        Posts.Clear();
        Module.PageReady();
        var last = Last("group.lastRace")!.Value;
        Assert.Equal("Circuit race", last.GetProperty("name").GetString());
        var row = last.GetProperty("rows").EnumerateArray().Single();
        Assert.Equal((1, "Tester"), (row.GetProperty("Place").GetInt32(), row.GetProperty("Name").GetString()));
    }

    [Fact]
    public void A_treasure_hunt_is_laid_out_hunted_and_kept_when_its_time_is_up()
    {
        Assert.Equal(5, Laid("quickHunt", """{"op":"preview","count":5,"minutes":5}""", "group.huntPreview").GetProperty("count").GetInt32());
        Handle("quickHunt", """{"op":"start"}""");
        var hunt = Group.Snapshot().Challenge!.Hunt!;
        Tick(1);

        // Wheels up, then low over the first treasure.
        var t = _t0.AddSeconds(2);
        Module.Tracker.Sample(At(hunt.Lat, hunt.Lon, false, t), t);
        var gem = hunt.Treasures[0];
        Module.Tracker.Sample(At(gem.Lat, gem.Lon, false, t.AddSeconds(60)) with { Agl = 200 }, t.AddSeconds(60));
        Tick(70);
        Assert.Equal(1, Last("group.challenge")!.Value.GetProperty("me").GetProperty("found").GetInt32());

        var last = Over(5 * 60 + ChallengeModule.HuntGraceS + 10);
        Assert.Equal(("hunt", 5), (last.GetProperty("kind").GetString(), last.GetProperty("hunt").GetInt32()));
        var row = last.GetProperty("rows").EnumerateArray().Single();
        Assert.Equal(("Tester", 1, gem.Worth), (row.GetProperty("Name").GetString(), row.GetProperty("Found").GetInt32(), row.GetProperty("Points").GetInt32()));
    }

    [Fact]
    public void A_rally_is_laid_out_at_the_pilots_speed_and_kept_when_it_closes()
    {
        Laid("quickRally", """{"op":"preview","kt":140}""");
        Assert.Equal(("rally", 140), (Preview().GetProperty("mode").GetString(), Preview().GetProperty("kt").GetInt32()));
        Handle("quickRally", """{"op":"start"}""");
        Assert.Equal(140, Group.Snapshot().Challenge!.RallyKt);
        Tick(1);

        var last = Over();
        Assert.Equal((true, 140), (last.GetProperty("rally").GetBoolean(), last.GetProperty("kt").GetInt32()));
        Assert.Equal("Tester", last.GetProperty("rows").EnumerateArray().Single().GetProperty("Name").GetString());
    }

    [Fact]
    public void A_relay_race_deals_teams_runs_its_laps_and_is_kept_when_it_closes()
    {
        // The dev group's simulated pilots come in a couple of seconds apart.
        _sim.Until(() => Group.Snapshot().Pilots.Count >= 2, "a second pilot in the flight");
        Laid("quickRelay", """{"op":"preview"}""");
        Assert.Equal("relay", Preview().GetProperty("mode").GetString());
        Assert.NotEqual(0, Preview().GetProperty("teams").GetArrayLength());
        Handle("quickRelay", """{"op":"start"}""");
        var gs = Group.Snapshot();
        Assert.Equal((2, "Relay race, lap 1"), (gs.ChallengeLegs.Count, gs.Challenge!.Name));
        Assert.NotEmpty(gs.Teams);
        Tick(1);
        Assert.NotEqual(JsonValueKind.Null, Last("group.challenge")!.Value.GetProperty("relay").ValueKind);

        var last = Over();
        Assert.True(last.GetProperty("relay").GetBoolean());
        Assert.Equal(gs.Teams.Count, last.GetProperty("table").GetArrayLength());
    }
}

/// <summary>A challenge for each leg of the flight: the next leg is taken up on the ground at its start,
/// where the sim's stand-in has the aircraft, and the leg left behind keeps its result for the debrief.</summary>
[Collection("stand-in sim")]
public sealed class ChallengeLegTests : ChallengeRig
{
    private static readonly (double Lat, double Lon) Egll = (Airports[0].Lat, Airports[0].Lon), Eghi = (Airports[1].Lat, Airports[1].Lon);
    private readonly DateTime _t0 = DateTime.UtcNow;

    [Fact]
    public void The_next_leg_is_taken_up_at_its_start_and_the_one_flown_is_kept()
    {
        using var sim = new StandInSim(StandInSim.Flight.Replace("PLANE LATITUDE = 47.5", FormattableString.Invariant($"PLANE LATITUDE = {Eghi.Lat}"))
            .Replace("PLANE LONGITUDE = -122.31", FormattableString.Invariant($"PLANE LONGITUDE = {Eghi.Lon}")).Replace("SIM ON GROUND = 0", "SIM ON GROUND = 1"));
        Build(sim.Sim);
        Handle("setChallenge", """{"challenge":{"id":"x","name":"Out","how":"time","rules":[]},"legs":[{"id":"out1","name":"Out","how":"time","start":"EGLL","finish":"EGHI","rules":[]},{"id":"back1","name":"Back","how":"time","start":"EGHI","finish":"EGLL","rules":[]}]}""");
        Assert.Equal(["out1", "back1"], Group.Snapshot().ChallengeLegs.Select(l => l.Id));
        Module.Tick(Group.Snapshot(), true, true, _t0);

        Module.Tracker.Sample(At(Egll.Lat, Egll.Lon, true, _t0), _t0);
        Module.Tracker.Ground(false, _t0.AddSeconds(10));
        for (var i = 0; i <= 10; i++)
            Module.Tracker.Sample(At(Along(Egll, Eghi, i / 10.0).Lat, Along(Egll, Eghi, i / 10.0).Lon, false, _t0.AddSeconds(10 + 60 * i)), _t0.AddSeconds(10 + 60 * i));
        Module.Tracker.Ground(true, _t0.AddSeconds(610));
        Module.RolledOut(80);
        Module.Tick(Group.Snapshot(), true, true, _t0.AddSeconds(620));
        var post = Last("group.challenge")!.Value;
        Assert.Equal((1, "final"), (post.GetProperty("leg").GetInt32(), post.GetProperty("me").GetProperty("state").GetString()));

        // On the ground at EGHI as the sim says: the way back is the leg now, the way out kept as flown.
        sim.Sim.Start();
        sim.Sim.WantInstruments("group", ZensaVio.Sim.SimValues.Flight | ZensaVio.Sim.SimValues.Route);
        sim.Until(() => sim.Sim.LastInstruments is { OnGround: true } v && double.IsFinite(v.Lat), "on the ground at EGHI");
        Module.Tick(Group.Snapshot(), true, true, _t0.AddSeconds(630));
        post = Last("group.challenge")!.Value;
        Assert.Equal((2, "back1", "ready"), (post.GetProperty("leg").GetInt32(), post.GetProperty("challenge").GetProperty("id").GetString(),
            post.GetProperty("me").GetProperty("state").GetString()));
        var kept = Module.Record()!;
        Assert.Equal(("out1", 1, 600_000L), (kept.Id, kept.Places.Single().Place, kept.Places.Single().Ms));

        // Wheels up on the way back: that leg is the one on the board, the way out one of the earlier ones.
        sim.EndProcess();
        sim.Until(() => !sim.Sim.Connected, "the sim gone");
        Module.Tracker.Ground(false, _t0.AddSeconds(700));
        Module.Tracker.Sample(At(Eghi.Lat, Eghi.Lon + 0.01, false, _t0.AddSeconds(700)), _t0.AddSeconds(700));
        Module.Tick(Group.Snapshot(), true, true, _t0.AddSeconds(710));
        Assert.Equal("back1", Module.Record()!.Id);
        Assert.Equal(("out1", 1), Module.Earlier().Select(r => (r.Id, r.Places.Single().Place)).Single());
    }
}
