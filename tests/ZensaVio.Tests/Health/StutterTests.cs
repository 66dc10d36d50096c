using ZensaVio.Health;

namespace ZensaVio.Tests.Health;

/// <summary>The stall watch, the causes put to a stutter, and the stutter history kept in stutters.json.</summary>
public class StutterTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-stutter-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static readonly DateTime T0 = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void The_stall_watch_finds_hitches_and_freezes_in_the_aircraft_and_not_while_paused()
    {
        var w = new FrameWatch();
        Assert.Null(w.Frame(0, T0, 60));                   // not in the aircraft yet
        w.InAircraft(true, 1000);
        Assert.Null(w.Frame(1016, T0, 60));
        var hitch = w.Frame(1416, T0.AddSeconds(1), 30)!;
        Assert.Equal(new StallEvent(T0.AddMilliseconds(600), false, 400, 60, false), hitch);
        Assert.Equal(0, w.FreezingFor(3000));
        Assert.Equal(2084, w.FreezingFor(3500));
        w.Hung(true);
        var freeze = w.Frame(4416, T0.AddSeconds(4), 60)!;
        Assert.True(freeze.Freeze && freeze.NotResponding);
        Assert.Equal(30, freeze.FpsBefore);
        // Minutes of pause are no stall, nor is the first frame after it.
        w.Paused(true, 5000);
        Assert.Null(w.Frame(65000, T0.AddSeconds(65), 60));
        w.Paused(false, 65000);
        Assert.Null(w.Frame(65016, T0.AddSeconds(65), 60));
        Assert.Equal(2, w.Events().Count);
    }

    [Fact]
    public void Each_second_of_the_stall_watch_averages_its_frames_and_shows_a_live_gap_as_zero()
    {
        var w = new FrameWatch();
        w.InAircraft(true, 0);
        w.Frame(10, T0, 50);
        w.Frame(20, T0, 30);
        w.Frame(30, T0, float.NaN);
        Assert.Equal(new FrameSecond(T0, 40, 30), w.Tick(1000, T0));
        Assert.Equal(0, w.Tick(2000, T0).Fps);
        w.Paused(true, 2000);
        Assert.True(double.IsNaN(w.Tick(4000, T0).Fps));
        Assert.Equal(3, w.Seconds().Count);
    }

    static readonly StutterFacts Calm = new(4, 10, 80, 8, 32, -1, -1, -1, -1, 0, 0, "", 40);

    [Fact]
    public void A_stutter_is_put_down_to_the_first_cause_in_a_fixed_order()
    {
        StutterCause Why(StutterFacts f) => StutterAdvice.Why(f).Cause;
        Assert.Equal(StutterCause.None, Why(Calm));
        // The sim's menus and the load window come before any counter.
        Assert.Equal("Sim loading", StutterAdvice.Why(Calm with { Camera = 12, VideoGb = 10 }).Tag);
        Assert.Equal(StutterCause.LoadIn, Why(Calm with { EnteredAgoMs = 15_000 }));
        Assert.Equal(StutterCause.ViewChange, Why(Calm with { EnteredAgoMs = 15_001, ViewAgoMs = 100 }));
        Assert.Equal(StutterCause.Moved, Why(Calm with { SlewAgoMs = 10_000, ViewAgoMs = 100 }));
        // A full card makes the graphics card look busy too, so it is asked first.
        Assert.Equal(StutterCause.VideoMemory, Why(Calm with { VideoGb = 9.6, GpuPct = 99 }));
        Assert.Equal(StutterCause.GraphicsCard, Why(Calm with { GpuPct = 99 }));
        // Spill needs a gigabyte over the baseline and the card at 85% of its target.
        var spill = Calm with { SharedVideoGb = 3, SharedBaseGb = 1.5, VideoGb = 8.6 };
        Assert.Equal(StutterCause.VideoMemory, Why(spill));
        Assert.Equal(StutterCause.None, Why(spill with { VideoGb = 8 }));
        Assert.Equal(StutterCause.PcMemory, Why(Calm with { PcUsedGb = 29.5 }));
        Assert.Equal(StutterCause.Processor, Why(Calm with { BusiestThreadPct = 95, TrafficAdded = 2 }));
        Assert.Equal(StutterCause.Traffic, Why(Calm with { BusiestThreadPct = 95, TrafficAdded = 3 }));
        // A capped sim idling its card is not the processor holding it up.
        Assert.Equal(StutterCause.Processor, Why(Calm with { GpuPct = 40 }));
        Assert.Equal(StutterCause.None, Why(Calm with { GpuPct = 40, FrameCap = 60, FpsBefore = 55 }));
        Assert.Equal(StutterCause.Traffic, Why(Calm with { FrameCap = 60, FpsBefore = 55, TrafficAdded = 4 }));
        Assert.Equal(StutterCause.Disk, Why(Calm with { DiskReadBytes = 60L << 20, NetMBps = 9 }));
        Assert.Equal(StutterCause.None, Why(Calm with { NetMBps = 9, AglFt = 20_000 }));
        Assert.Equal(StutterCause.Streaming, Why(Calm with { NetMBps = 9, AglFt = 500 }));
    }

    [Fact]
    public void Causes_rank_by_count_then_what_can_be_changed()
    {
        var ranked = StutterAdvice.Rank([StutterCause.LoadIn, StutterCause.Disk, StutterCause.Moved,
            StutterCause.LoadIn, StutterCause.VideoMemory, StutterCause.Disk]);
        Assert.Equal([(StutterCause.Disk, 2), (StutterCause.LoadIn, 2), (StutterCause.VideoMemory, 1), (StutterCause.Moved, 1)],
            ranked.Select(r => (r.suggestion.Cause, r.count)));
        Assert.True(ranked[1].suggestion.NothingToChange);
    }

    static StutterHistory.Reading R(double videoGb, double fps = 40) =>
        new(fps, 80, videoGb, 10, double.NaN, 50, 8, 32, 12, double.NaN);

    [Fact]
    public void The_end_of_a_flight_is_judged_on_the_worst_of_its_last_twelve_readings()
    {
        Assert.Equal("Not clear", StutterAdvice.AtTheEnd([], 60).Tag);
        var last = Enumerable.Range(0, 13).Select(_ => R(5)).ToList();
        last[0] = R(9.9);
        Assert.Equal(StutterCause.None, StutterAdvice.AtTheEnd(last, 60).Cause);
        last[1] = R(9.7);
        last[12] = R(double.NaN);
        Assert.Equal(StutterCause.VideoMemory, StutterAdvice.AtTheEnd(last, 60).Cause);
    }

    [Fact]
    public void The_stutter_history_is_saved_loaded_pruned_and_listed_by_day()
    {
        var now = DateTime.UtcNow;
        var facts = Calm with { AltFt = 3500, Near = "EGLL" };
        var stutter = new StutterHistory.StutterRecord(now.AddDays(-2).ToString("o"), 400, false, "Disk", facts);
        var h = new StutterHistory();
        var recent = new StutterHistory.Session
        {
            Start = now.AddDays(-2).AddHours(-1).ToString("o"), Settings = { ["Video.FrameLimiter"] = "60" }, Print = "ABCDEF012345",
            Aircraft = { "Cessna 172" }, List = { stutter }, FlyingS = 3600,
            EndedBadly = new(now.AddDays(-1).ToString("o"), "Cessna 172", "near EGLL", "VideoMemory", "Video memory was full", [R(9.9)], [stutter]),
        };
        h.Sessions.AddRange([new() { Start = now.AddDays(-40).ToString("o"), List = { stutter with { At = now.AddDays(-40).ToString("o") } } },
            recent, new() { Start = "not a time" }, new() { Start = now.ToString("o") }]);
        var path = Path.Combine(_dir, "snap", "stutters.json");
        h.Save(path);

        var back = StutterHistory.Load(path);
        Assert.Equal(4, back.Sessions.Count);
        var got = back.Sessions[1];
        Assert.Equal(facts, got.List[0].Facts);                  // NaN facts come back as NaN
        Assert.Equal("60", got.Settings["Video.FrameLimiter"]);
        Assert.Equal(R(9.9), got.EndedBadly!.Last[0]);
        Assert.Equal("Video memory was full", got.EndedBadly.Why);

        back.Prune();
        Assert.Equal([recent.Start, now.ToString("o")], back.Sessions.Select(s => s.Start));
        // The days with a stutter, and the day a session ended badly, newest first.
        Assert.Equal([now.AddDays(-1).ToLocalTime().Date, now.AddDays(-2).ToLocalTime().Date], back.StutterDays());

        File.WriteAllText(path, "{ not json");
        Assert.Empty(StutterHistory.Load(path).Sessions);
        Assert.Empty(StutterHistory.Load(Path.Combine(_dir, "none.json")).Sessions);
    }
}
