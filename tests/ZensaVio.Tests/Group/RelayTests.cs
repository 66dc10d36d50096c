/*
 * Runs real GroupService clients (dev: false) against the in-process Relay, so join, position,
 * landing, challenge, sim time, peek, lead hand-off, markers, ping and code-change messages travel
 * over a websocket. Delivery happens on other threads, so each check after an action waits with
 * Eventually.Until instead of asserting at once. Every test gets its own relay on the port Start
 * returns. Services made through Online are tracked so Dispose can close them before the relay,
 * and Flight sets up the usual two-pilot group.
 */
using ZensaVio.Group;
using ZensaVio.Stubs.Relay;

namespace ZensaVio.Tests.Group;

/// <summary>Waits for what another thread brings about, polling, with a generous limit.</summary>
internal static class Eventually
{
    /// <summary>
    /// Polls every 50 ms until done holds or ms elapse (20 s by default). The condition is tested
    /// before the deadline, so it succeeds if it holds by the last poll; on timeout it throws,
    /// naming what never happened.
    /// </summary>
    public static async Task Until(Func<bool> done, string what, int ms = 20_000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("never happened: " + what);
            await Task.Delay(50);
        }
    }
}

/// <summary>Two group clients through the relay stand-in, as the app joins them: by the relay URL the service is made with.</summary>
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh relay.
    /// </summary>
    private readonly Relay _relay = new();
    private readonly string _url;
    private readonly List<GroupService> _services = [];
    private static readonly AirportFix[] Fixes = [new("EGLL", 51.47, -0.4543), new("EHAM", 52.3105, 4.7683)];

    /// <summary>
    /// Start returns the port the relay listens on, and the client URL is built from it.
    /// </summary>
    public RelayTests() => _url = $"ws://127.0.0.1:{_relay.Start()}";

    public void Dispose()
    {
        // The services are disposed first, then the relay.
        foreach (var s in _services) s.Dispose();
        _relay.Dispose();
    }

    /// <summary>
    /// Returns only once the client reports "online", so calls made right after it do not race the
    /// connection.
    /// </summary>
    private async Task<GroupService> Online(string name)
    {
        var s = new GroupService(_url, dev: false);
        _services.Add(s);
        s.SetName(name);
        s.Start();
        await Eventually.Until(() => s.Snapshot().Conn == "online", name + " online");
        return s;
    }

    /// <summary>
    /// The leader's create must reach "leaderLobby" before the second pilot joins, because joining
    /// a code nobody holds is refused.
    /// </summary>
    private async Task<(GroupService Alice, GroupService Bob)> Flight()
    {
        var alice = await Online("Alice");
        alice.Create("QZX", ["EGLL", "EHAM"], "", Fixes);
        await Eventually.Until(() => alice.Snapshot().Phase == "leaderLobby", "the group created");
        var bob = await Online("Bob");
        bob.Join("QZX");
        await Eventually.Until(() => bob.Snapshot().Phase == "lobby", "Bob joined");
        return (alice, bob);
    }

    [Fact]
    public async Task Two_pilots_fly_together_through_the_relay()
    {
        var (alice, bob) = await Flight();
        // Waits until the leader's list holds the member, so the later checks see a settled group.
        await Eventually.Until(() => alice.Snapshot().Pilots.Any(p => p.Name == "Bob"), "Alice sees Bob");
        Assert.Equal(["EGLL", "EHAM"], bob.Snapshot().FlightPlan);
        Assert.Equal("Alice", bob.Snapshot().LeaderName);

        alice.UpdateOwnPosition(new OwnPosition(51.6, 0.5, 4500, 80, 210));
        // The member sees the leader's position with the sent altitude, flagged as leader.
        await Eventually.Until(() => bob.Snapshot().Traffic.Any(t => t.Name == "Alice" && t.Alt == 4500 && t.IsLeader), "Bob sees Alice's position");

        alice.StartFlight();
        await Eventually.Until(() => bob.Snapshot().Phase == "flight", "the flight started for Bob");
        bob.ReportLanding(120, 1.2, "EHAM");
        // A member's landing reaches the leader's board with its rate and airport.
        await Eventually.Until(() => alice.Snapshot().Board.Any(r => r.Name == "Bob" && r.Fpm == 120 && r.Icao == "EHAM"), "Bob's landing on Alice's board");
        alice.EndFlight();
        // EndFlight returns the member to "lobby" and the leader to "leaderLobby".
        await Eventually.Until(() => bob.Snapshot().Phase == "lobby" && alice.Snapshot().Phase == "leaderLobby", "the flight ended");

        string? left = null;
        // The handler is attached before the member leaves so the notice is not missed; the
        // member's own phase goes to "none".
        alice.PilotLeft += n => left = n;
        bob.Leave();
        await Eventually.Until(() => left == "Bob" && alice.Snapshot().Pilots.All(p => p.Name != "Bob"), "Alice told Bob left");
        Assert.Equal("none", bob.Snapshot().Phase);
    }

    [Fact]
    public async Task A_code_nobody_uses_is_refused_as_the_relay_says()
    {
        var bob = await Online("Bob");
        bob.Join("ZZZ");
        // The answer is a relay message, so the test waits for the hint text. Then it checks that
        // the phase stayed "none" and the code was cleared.
        await Eventually.Until(() => bob.Snapshot().Hints.Join.Length > 0, "the join answered");
        var s = bob.Snapshot();
        Assert.Equal("No flight is using that code", s.Hints.Join);
        Assert.Equal("none", s.Phase);
        Assert.Equal("", s.Code);
    }

    [Fact]
    public async Task The_leaders_challenge_and_sim_time_reach_the_members()
    {
        var (alice, bob) = await Flight();
        (string Code, DateTime Utc)? heard = null;
        // The third argument of the event is not used here.
        bob.GroupTimeHeard += (code, utc, _) => heard = (code, utc);
        var def = new ChallengeDef(GroupService.NewChallengeId(), "Race to EHAM", "time", "race", "EGLL", "EHAM",
            [new Challenges.Rule("stall", "never", 0, "any", "t30each")], "");
        alice.SetChallenge(def);
        await Eventually.Until(() => bob.Snapshot().Challenge?.Id == def.Id, "the challenge reached Bob");
        var got = bob.Snapshot().Challenge!;
        Assert.Equal(("Race to EHAM", "Alice"), (got.Name, got.By));
        // The challenge arrives with its author set to the leader's name and its rules unchanged.
        Assert.Equal(def.Rules, got.Rules);

        var at = new DateTime(2026, 6, 1, 14, 30, 0, DateTimeKind.Utc);
        Assert.True(alice.SendSimTime(at));
        await Eventually.Until(() => heard != null, "the leader's time reached Bob");
        Assert.Equal(("QZX", at), heard!.Value);
        // SendSimTime returns false for a member and sends nothing.
        Assert.False(bob.SendSimTime(at));   // only the leader's clock goes out
    }

    [Fact]
    public async Task A_pilot_peeks_at_a_flight_before_joining_it()
    {
        var (alice, bob) = await Flight();
        alice.StartFlight();
        await Eventually.Until(() => bob.Snapshot().Phase == "flight", "the flight started");
        var cara = await Online("Cara");
        GroupService.GroupPeek? seen = null;
        cara.Peeked += p => seen = p;
        // The code is matched whatever its case. The peek reports the group found, its pin state,
        // pilot count, flying state and route, without joining.
        cara.Peek("qzx");
        await Eventually.Until(() => seen != null, "the peek answered");
        Assert.Equal(("QZX", true, false, 2, true), (seen!.Code, seen.Found, seen.Pin, seen.Pilots, seen.Flying));
        Assert.Equal(["EGLL", "EHAM"], seen.Route);
        Assert.Equal("none", cara.Snapshot().Phase);
    }

    [Fact]
    public async Task The_leader_hands_the_lead_and_the_new_leader_starts_the_flight()
    {
        var (alice, bob) = await Flight();
        await Eventually.Until(() => alice.Snapshot().Pilots.Any(p => p.Name == "Bob"), "Alice sees Bob");
        alice.HandLead("Bob");
        await Eventually.Until(() => bob.Snapshot().IsLeader && !alice.Snapshot().IsLeader, "the lead handed to Bob");
        // Both clients name the new leader, and the new leader can start the flight.
        Assert.Equal(("Bob", "Bob"), (alice.Snapshot().LeaderName, bob.Snapshot().LeaderName));
        bob.StartFlight();
        await Eventually.Until(() => alice.Snapshot().Phase == "flight", "the flight started for Alice");
    }

    [Fact]
    public async Task The_leaders_markers_and_ping_reach_the_members()
    {
        var (alice, bob) = await Flight();
        GroupMarkers? markers = null;
        GroupPing? ping = null;
        bob.MarkersChanged += m => markers = m;
        bob.PingArrived += p => ping = p;
        var plan = new GroupMarkers(["EGLL", "EHAM"], ["beam", "balloon"], ["race"]);
        Assert.True(alice.ShareMarkers(plan));
        Assert.True(alice.SharePing(51.9, 2.1, 3000, 75, beam: true));
        await Eventually.Until(() => markers != null && ping != null, "the markers and the ping reached Bob");
        // Markers are compared by Key, both in the event and in the member's stored Markers.
        Assert.Equal(plan.Key, markers!.Key);
        Assert.Equal(plan.Key, bob.Markers?.Key);
        // The ping arrives stamped with the leader's name.
        Assert.Equal(new GroupPing(51.9, 2.1, 3000, 75, "Alice", false, true), ping);
        // A member cannot ping; SharePing returns false.
        Assert.False(bob.SharePing(51.9, 2.1, 3000, 75));   // only the leader pings
    }

    [Fact]
    public async Task The_leader_moves_the_flight_to_a_new_code_and_everyone_goes_with_it()
    {
        var (alice, bob) = await Flight();
        var moved = new List<(string, string)>();
        // The events fire on other threads, so both handlers add under a lock on the list.
        alice.CodeChanged += (from, to) => { lock (moved) moved.Add((from, to)); };
        bob.CodeChanged += (from, to) => { lock (moved) moved.Add((from, to)); };
        Assert.True(alice.ChangeCode("qzy"));
        await Eventually.Until(() => moved.Count == 2, "both told of the move");
        // Both clients are told of the same move, and the lower-case request has been upper-cased.
        Assert.Equal([("QZX", "QZY"), ("QZX", "QZY")], moved);
        Assert.Equal(("QZY", "QZY"), (alice.Snapshot().Code, bob.Snapshot().Code));
        var cara = await Online("Cara");
        cara.Join("QZY");
        await Eventually.Until(() => cara.Snapshot().Phase == "lobby", "Cara joined QZY");
        // A pilot new to the group joins by the new code and finds the same leader.
        Assert.Equal("Alice", cara.Snapshot().LeaderName);
    }
}
