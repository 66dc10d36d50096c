/*
 * Feeds a FlightRecorder a scripted EGLL to LFPG flight and checks what it saves. Fly makes the
 * recorder calls in order: Connected and Aircraft once, then Position, Flight and Tick at each
 * sample's time stamp. Ground and Landed mark take-off and touchdown, and until cuts the script
 * short for the crash test. Saved flights reach the test through the Saved event, and the Progress
 * snapshots are what the logbook keeps so a flight cut off by a crash can be restored later.
 */
using ZensaVio.Debrief;

namespace ZensaVio.Tests.Debrief;

public class RecorderTests
{
    static readonly DateTime T0 = new(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc);
    static readonly Place Egll = new() { Icao = "EGLL", Name = "London Heathrow", Lat = 51.4775, Lon = -0.4614 };
    static readonly Place Lfpg = new() { Icao = "LFPG", Name = "Paris Charles de Gaulle", Lat = 49.0097, Lon = 2.5479 };

    /// <summary>
    /// Returns the first of the two airports within nm nautical miles of the point, or null; this
    /// is the recorder's airport lookup in these tests.
    /// </summary>
    static Place? Nearest(double lat, double lon, double nm) =>
        new[] { Egll, Lfpg }.FirstOrDefault(p => Geo.Nm(lat, lon, p.Lat!.Value, p.Lon!.Value) < nm);

    static FlightRecorder Recorder(bool everything, List<FlightLog> saved)
    {
        // The first two callbacks return null and the last does nothing, so only Nearest does real
        // work. With RecordEverything false, flights with no plan or group stay out of Saved.
        var rec = new FlightRecorder(() => null!, (_, _) => null!, Nearest!, (_, _) => { }) { RecordEverything = everything };
        rec.Saved += saved.Add;
        return rec;
    }

    /// <summary>EGLL to LFPG as the sim reports it, with the App's ticks, up to <paramref name="until"/> seconds.</summary>
    static void Fly(FlightRecorder rec, double until = double.MaxValue)
    {
        var t = T0;
        // Moves the clock to s seconds after T0 and says whether to go on; every step checks it,
        // so Fly returns at the first time past until.
        bool At(double s) { t = T0.AddSeconds(s); return s <= until; }
        void Feed(double lat, double lon, double alt, double gs)
        {
            rec.Position(lat, lon, alt, 100, gs, t);
            rec.Flight(0, gs, 9000, 270, 10, true, t);
            rec.Tick(t);
        }

        rec.Connected(true, "MSFS 2024", t);
        rec.Aircraft("Airbus A320neo", "G-EUYA");
        Feed(51.4775, -0.4614, 83, 0);
        // Ten taxi samples at 12 kt from 10 s to 120 s, the first moving one setting off-blocks at
        // 10 s.
        for (var s = 10; s <= 120; s += 10) { if (!At(s)) return; Feed(51.4775, -0.4614 + s * 0.00001, 83, 12); }
        if (!At(130)) return;
        rec.Ground(false, t);
        // Thirty minutes in the air, every thirty seconds, up to 20,000 ft and back down.
        for (var i = 1; i <= 60; i++)
        {
            if (!At(130 + i * 30)) return;
            // k runs from 1/60 to 1, moving the aircraft in a straight line and raising altitude
            // on a half sine. At k = 0.5 it peaks at 83 + 20,000 = 20,083 ft.
            var k = i / 60.0;
            Feed(51.4775 + (49.0097 - 51.4775) * k, -0.4614 + (2.5479 + 0.4614) * k, 83 + 20000 * Math.Sin(Math.PI * k), 300);
        }
        if (!At(1940)) return;
        rec.Ground(true, t);
        rec.Landed(150, 1.2, 130, 49.0097, 2.5479, t);
        // Roll-out in 5 s steps, with ground speed falling 2.5 kt a second from 100; it reaches 0
        // at 1980 s, the expected on-blocks time.
        for (var s = 1945; s <= 1990; s += 5) { if (!At(s)) return; Feed(49.0097, 2.5479, 392, Math.Max(0, 100 - (s - 1940) * 2.5)); }
        // The aircraft then stays still, so the stop is seen to last.
        for (var s = 2000; s <= 2080; s += 10) { if (!At(s)) return; Feed(49.0098, 2.5480, 392, 0); }
    }

    [Fact]
    public void A_flight_from_blocks_to_blocks_is_saved_with_its_events_and_track()
    {
        var saved = new List<FlightLog>();
        Fly(Recorder(true, saved));

        var f = Assert.Single(saved);
        Assert.Equal(("EGLL", "LFPG", "own"), (f.From.Icao, f.To.Icao, f.Kind));
        // Takeoff and landing are taken from the Ground calls at 130 s and 1940 s.
        Assert.Equal((T0.AddSeconds(10), T0.AddSeconds(130), T0.AddSeconds(1940)), (f.OffBlocks, f.Takeoff, f.Landed));
        Assert.Equal(T0.AddSeconds(1980), f.OnBlocks);
        Assert.Equal(150, f.Landing!.Fpm);
        var kinds = f.Events.Select(e => e.Kind).Where(k => k is "offBlocks" or "takeoff" or "landing" or "onBlocks").ToList();
        Assert.Equal(new[] { "offBlocks", "takeoff", "landing", "onBlocks" }, kinds);
        Assert.Equal("Landed at LFPG · 150 fpm", f.Events.Single(e => e.Kind == "landing").Text);
        Assert.Contains(f.Events, e => e.Kind == "toc" && e.AltFt > 19000);
        Assert.True(f.Track.Count > 60);
        Assert.Equal(20083, f.MaxAltFt, 0);
        Assert.InRange(f.DistanceNm, 180, 200);
        // The id is the off-blocks time in UTC, followed by the departure and arrival airports.
        Assert.Equal("20250601-100010-EGLL-LFPG", f.Id);
    }

    [Fact]
    public void A_flight_with_no_plan_or_group_is_left_out_until_the_pilot_keeps_it()
    {
        var saved = new List<FlightLog>();
        var rec = Recorder(false, saved);
        Fly(rec);

        Assert.Empty(saved);
        // LeftOut holds the held-back flight until KeepLeftOut saves it and clears it.
        Assert.Equal(("EGLL", "LFPG"), (rec.LeftOut()!.Value.From, rec.LeftOut()!.Value.To));
        Assert.True(rec.KeepLeftOut());
        Assert.Equal("own", Assert.Single(saved).Kind);
        Assert.Null(rec.LeftOut());
    }

    [Fact]
    public void A_recording_cut_off_by_a_crash_is_taken_back_from_the_logbook_at_the_next_start()
    {
        using var dir = new TempDir();
        var snaps = new List<RecordingSnapshot?>();
        var rec = Recorder(true, []);
        rec.Progress += snaps.Add;
        Fly(rec, until: 1000);
        // The last non-null snapshot is written as the partial recording.
        new Logbook(dir.Path).SavePartial(snaps.Last(s => s is not null)!);

        // The next start, long after: too late to carry on, so it is kept as it stood.
        var saved = new List<FlightLog>();
        var snap = new Logbook(dir.Path).LoadPartial((_, _) => { });
        // Restored two hours after T0, long after the last sample at 1000 s, the recording is
        // closed and saved as it stood, with no landing.
        Recorder(true, saved).Restore(snap!, T0.AddHours(2));

        var f = Assert.Single(saved);
        Assert.Equal(("EGLL", null), (f.From.Icao, f.Landed));
        Assert.Equal("Recording ended: ZENSAVIO closed during the flight", f.Events[^1].Text);
    }
}
