using System.Diagnostics;
using System.Text;
using ZensaVio.Sim;

namespace ZensaVio.Tests.Sim;

/// <summary>The rules the link's jobs rest on: when a touch is a landing, its rate, presence, ILS needles, the panel mailbox.</summary>
public sealed class SimRulesTests
{
    [Fact]
    public void ATouchCountsAsALandingOnlyAfter15SecondsAloftAndABounceFoldsIntoIt()
    {
        var watch = new TouchdownWatch();
        Assert.Equal((true, false, false), watch.Ground(false, 0));
        // The first touch comes after 10 s aloft, under the 15 s rule.
        Assert.Equal((true, false, false), watch.Ground(true, 10_000));    // 10 s aloft: a hop
        Assert.Equal((true, true, false), watch.Ground(false, 11_000));
        Assert.Equal((true, false, true), watch.Ground(true, 27_000));     // 16 s aloft
        // 27_000 − 11_000 = 16_000 ms aloft.
        Assert.Equal(16_000, watch.LastAirborneMs);
        Assert.Equal((false, false, false), watch.Ground(true, 28_000));
        // Leaving the ground 2 s after the landing is a bounce.
        Assert.Equal((true, true, false), watch.Ground(false, 30_000));    // a bounce
        // The bounce's return is not reported as a second landing.
        Assert.Equal((true, false, false), watch.Ground(true, 50_000));    // folded into the landing
    }

    [Fact]
    public void AZeroRateAtSpeedTakesTheFreshDescentBeforeIt()
    {
        Assert.Equal((400.0, true), SimService.RateOrLastDescent(0, 60, 400, 3));
        Assert.Equal((0.0, false), SimService.RateOrLastDescent(0, 60, 400, 9));    // too old
        Assert.Equal((0.0, false), SimService.RateOrLastDescent(0, 30, 400, 3));    // too slow to be flying
        Assert.Equal((250.0, false), SimService.RateOrLastDescent(250, 60, 400, 3));
    }

    [Fact]
    public void TheAircraftShowsAtOnceAndLeavesOnlyAfterThreeSecondsOut()
    {
        var presence = new AircraftPresence();
        Assert.True(presence.Set(true, 0));
        Assert.Null(presence.Set(false, 1_000));
        // 3_999 − 1_000 is still under 3 s out.
        Assert.Null(presence.Tick(3_999));
        // At 4_000 the aircraft has been out for 3 s.
        Assert.False(presence.Tick(4_000));
        Assert.True(presence.Set(true, 5_000));
        // Drop ends presence at once, with no wait.
        Assert.False(presence.Drop());
    }

    [Fact]
    public void TheFirstReceiverWithALocalizerGivesTheIlsNeedles()
    {
        var v = new double[20];
        v[4] = 1; v[5] = 1; v[6] = 200; v[7] = -59.5;   // receiver 2: localizer, glide slope, needles
        v[17] = 3.0;                                    // its glide slope angle
        Assert.Equal(new SimApproachIls(true, true, 2.0, -1.0, 3.0, 2), SimService.IlsFrom(v));
        // An angle of 12 is not taken as a glide slope angle.
        v[17] = 12;
        Assert.True(double.IsNaN(SimService.IlsFrom(v)!.Value.GsAngle));
        Assert.Null(SimService.IlsFrom(new double[20]));
        // An array of fewer than 16 values gives no needles.
        Assert.Null(SimService.IlsFrom(v[..15]));
    }

    [Fact]
    public void RunwayNamesAndPanelMessagesAreSpelledAsTheSimSpellsThem()
    {
        Assert.Equal(("09L", "NE", "27"), (SimService.RunwayName(9, 1), SimService.RunwayName(38, 0), SimService.RunwayName(27, 7)));
        var bytes = Encoding.UTF8.GetBytes("Départ 27R, ZensaVio ✈");
        var slots = SimService.PackMailbox(bytes);
        // Slot 1 holds the byte length, and the bytes themselves start at slot 2. Multi-byte UTF-8
        // must survive the round trip.
        Assert.Equal(bytes.Length, slots[1]);
        Assert.Equal(bytes, SimService.UnpackMailbox(slots[2..], bytes.Length));
    }

    [Fact]
    public void AProcessIsTheSimOnlyWhileItRunsUnderTheSimsName()
    {
        using var self = Process.GetCurrentProcess();
        Assert.True(SimProcess.Alive(self.Id, self.ProcessName + ".exe"));
        Assert.False(SimProcess.Alive(self.Id, "FlightSimulator2024.exe"));
        // "true" exits at once, so its id no longer belongs to a running process.
        using var gone = Process.Start("true");
        gone.WaitForExit();
        Assert.False(SimProcess.Alive(gone.Id, "true"));
    }
}
