/*
 * Checks GroupService in dev mode, where a simulated group takes the place of any socket. A join
 * goes from "joining" to "lobby" by itself, simulated pilots show up as traffic and start the
 * flight, and the connection stays "offline". Creating a group makes this pilot leader at once,
 * StartFlight takes effect immediately, and Leave resets both phase and code.
 */
using ZensaVio.Group;

namespace ZensaVio.Tests.Group;

/// <summary>Dev mode: a simulated group with no socket at all.</summary>
public sealed class DevModeTests
{
    [Fact]
    public async Task Joining_in_dev_mode_seats_a_simulated_group_that_flies()
    {
        // The loopback URL is never dialled: the test later asserts the connection stays
        // "offline".
        using var s = new GroupService("ws://127.0.0.1:1", dev: true);
        s.SetName("Tester");
        s.Start();
        s.Join("ABC");
        // Join returns before the simulated join completes, so the phase reads "joining" first.
        Assert.Equal("joining", s.Snapshot().Phase);
        await Eventually.Until(() => s.Snapshot().Phase == "lobby", "the simulated join");
        var st = s.Snapshot();
        Assert.Equal(["EGLL", "EHAM", "EDDF", "LSZH"], st.FlightPlan);
        Assert.Equal("SkyHawk_42", st.LeaderName);
        Assert.Contains(st.Pilots, p => p.IsYou && p.Name == "Tester");
        Assert.True(st.Pilots.Count >= 4);
        // The simulated pilots move along the route, and the flight starts on its own.
        await Eventually.Until(() => s.Snapshot().Traffic.Count >= 3, "simulated traffic");
        await Eventually.Until(() => s.Snapshot().Phase == "flight", "the simulated flight start");
        Assert.Equal("offline", s.Snapshot().Conn);   // never a socket
    }

    [Fact]
    public void Creating_in_dev_mode_leads_at_once_and_leaving_clears_the_group()
    {
        using var s = new GroupService("ws://127.0.0.1:1", dev: true);
        s.SetName("Tester");
        // Both route airports come with fixes, so none is left unresolved.
        s.Create("ABC", ["EGLL", "EHAM"], "", [new AirportFix("EGLL", 51.47, -0.45), new AirportFix("EHAM", 52.31, 4.77)]);
        var st = s.Snapshot();
        Assert.Equal(("leaderLobby", "ABC", true), (st.Phase, st.Code, st.IsLeader));
        Assert.Empty(st.Unresolved);
        s.StartFlight();
        Assert.Equal("flight", s.Snapshot().Phase);
        s.Leave();
        // Leave clears the code as well as the phase.
        Assert.Equal(("none", ""), (s.Snapshot().Phase, s.Snapshot().Code));
    }
}
