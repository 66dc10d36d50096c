/*
 * Drives SimHealthModule directly, with XDG_CONFIG_HOME and XDG_DATA_HOME pointed into a temporary
 * folder so the sim's UserCfg.opt and the stutter history land there. Watching opens a session by
 * showing the page and sampling once for a pid. Tests then fire the sim link's events through
 * reflection, and open new sessions by changing the pid SimPid returns and sampling again. Results
 * are read from the Posts recorder, which blocks until a matching post arrives, and from
 * stutters.json on disk.
 */
using System.Reflection;
using ZensaVio.App.Modules;
using ZensaVio.Health;
using ZensaVio.Sim;
using ZensaVio.Tests.Sim;
using static ZensaVio.Tests.App.Health.Posts;

namespace ZensaVio.Tests.App.Health;

/// <summary>
/// The live watch: stutters seen in the sim's frames kept in the history, and the sim's settings
/// compared between its sessions. The settings folder and the sim's UserCfg.opt follow
/// XDG_CONFIG_HOME, and the sim's stand-in is a process of the sim's name, so these tests run alone.
/// </summary>
[Collection("stand-in sim")]
public class StuttersTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-stutters-").FullName;
    /// <summary>
    /// The earlier values are kept so Dispose can put them back; a null puts the variable back to
    /// unset.
    /// </summary>
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly Posts _posts = new();
    readonly SimService _sim = new();
    /// <summary>
    /// Not readonly: a test swaps the list between sessions, and Watching's lambda reads the field
    /// on each call, so the module sees the change.
    /// </summary>
    List<string> _addons = ["acme-mesh", "zed-fly"];

    public StuttersTests()
    {
        // Set in the constructor, before any module is built, so every path the module resolves
        // falls inside the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName);
    }

    public void Dispose()
    {
        _sim.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // A recursive delete also removes the config, data and crashes folders the tests made
        // under it.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A property rather than a stored field, so the path is worked out afresh on each read.
    /// </summary>
    static string History => Path.Combine(global::VoiceLink.Config.Settings.Dir, "health", "stutters.json");

    void UserCfg(string quality, string limit)
    {
        var d = Directory.CreateDirectory(Path.Combine(_dir, "config", "Microsoft Flight Simulator 2024")).FullName;
        // Doubled braces are literal braces in the interpolated string. The two values written are
        // the ones the settings test later sees reported as "Texture resolution" and "Frame rate
        // limit".
        File.WriteAllText(Path.Combine(d, "UserCfg.opt"),
            $"Version 1\r\n{{Graphics\r\n\t{{Texture\r\n\t\tQuality {quality}\r\n\t}}\r\n}}\r\n{{Video\r\n\tFrameLimiter {limit}\r\n}}\r\n");
    }

    /// <summary>One of the sim link's events, raised as the link raises it (the stand-in sends no frame events).</summary>
    static void Raise<T>(SimService sim, string evt, Action<T> call) where T : Delegate =>
        call((T)typeof(SimService).GetField(evt, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sim)!);

    /// <summary>The page shown, the watch's tick run for a sim process (an id no process has), and the session it opened.</summary>
    SimHealthModule Watching(int pid)
    {
        // The crashes folder is named but not created here; the crash test creates it itself.
        var m = _posts.Module(_sim, Path.Combine(_dir, "crashes"));
        m.SimPid = () => pid;
        m.CommunityAddons = () => _addons;
        m.Handle("shown", Msg(new { on = true }));
        m.Sample();
        // Blocks for up to a minute until a live post carries a non-empty Started, meaning the
        // sample opened a session.
        _posts.Wait<SimHealthModule.LivePayload>("live", l => l.Started.Length > 0);
        return m;
    }

    [Fact]
    public void A_stutter_in_the_frames_is_kept_in_the_history_and_posted_with_its_advice()
    {
        UserCfg("2", "60");
        using (var m = Watching(2_000_000_001))
        {
            Raise<Action<bool>>(_sim, "InFlightChanged", e => e(true));
            // The pause before the frame event sets the gap that is checked against the 400 ms
            // lower bound below.
            Thread.Sleep(450);
            Raise<Action<float, float>>(_sim, "Frame", e => e(30f, 1f));

            // The stutters request is sent while the module is still open; the using block then
            // disposes it before the payload is checked.
            m.Handle("stutters", Msg(new { day = "" }));
        }
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var p = _posts.Wait<SimHealthModule.StuttersPayload>("stutters");
        Assert.Equal(new SimHealthModule.StutterDayRow(today, 1, false), Assert.Single(p.Days));
        var card = Assert.Single(p.Open!.Cards!);
        Assert.True(card.Now);
        var row = Assert.Single(card.Stutters);
        Assert.InRange(row.Ms, 400, 60_000);
        // The freeze flag must match the FreezeMs threshold whichever side of it the measured gap
        // falls.
        Assert.Equal(row.Ms >= FrameWatch.FreezeMs, row.Freeze);
        var advice = Assert.Single(p.Open.Try!);
        Assert.Equal(1, advice.Count);
        Assert.Contains(_posts.Log, l => l.StartsWith($"info: health: stutter facts: {{\"Ms\":{row.Ms},\"cause\":\"{advice.Cause}\""));

        // Kept in stutters.json: a module started afresh shows the same day.
        Assert.Equal(row.At, Assert.Single(StutterHistory.Load(History).Sessions).List.Single().At);
        // A second recorder and module read the same stutters.json, so the row found there must
        // have come from the file.
        var again = new Posts();
        using var next = again.Module(_sim, Path.Combine(_dir, "crashes"));
        next.Handle("stutters", Msg(new { day = today }));
        Assert.Equal(row.At, again.Wait<SimHealthModule.StuttersPayload>("stutters").Open!.Cards!.Single().Stutters.Single().At);
    }

    [Fact]
    public void The_sims_settings_changed_between_two_sessions_are_told_and_shown_as_what_changed()
    {
        UserCfg("2", "60");
        using var m = Watching(2_000_000_001);
        // The settings are rewritten after the first session has opened. The new pid at 241 makes
        // the next sample count as a new session and compare the two files.
        UserCfg("3", "30");

        m.SimPid = () => 2_000_000_002;
        m.Sample();

        var live = _posts.Wait<SimHealthModule.LivePayload>("live", l => l.Advice?.Helped is not null);
        Assert.Equal("Frame rate limit 60 to 30; Texture resolution 2 to 3", live.Advice!.Helped!.What);
        Assert.Equal("Fly 30 more minutes to see whether it helped.", live.Advice.Waiting);
        Assert.Contains("info: health: the sim's settings changed since its last session: Frame rate limit 60 to 30; Texture resolution 2 to 3", _posts.Log);

        // The same settings next time, with an add-on taken out: the last change is what is shown.
        _addons = ["acme-mesh"];
        // Same settings and a new pid, with zed-fly gone from the add-on list; the change shown
        // becomes the removal.
        m.SimPid = () => 2_000_000_003;
        m.Sample();
        Assert.Equal("Took out zed-fly", _posts.Wait<SimHealthModule.LivePayload>("live", l => l.Advice?.Helped?.What.StartsWith("Took") == true).Advice!.Helped!.What);
    }

    [Fact]
    public void The_dashboard_of_the_session_a_crash_ended_goes_with_the_crashs_detail()
    {
        using var m = Watching(2_000_000_001);
        // A pid of 0 ends the session before the crash report exists.
        m.SimPid = () => 0;
        m.Sample();
        var crashes = Directory.CreateDirectory(Path.Combine(_dir, "crashes")).FullName;
        // The report is stamped with the current UTC time so it falls at the end of the session
        // just closed.
        File.WriteAllText(Path.Combine(crashes, "AsoboReport-Crash-1.txt"),
            $"CRASH REPORT\n[Engine]\nTimeUTC={DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}\nTimeSpentRunningMs=60000\nFrameCount=900\n");

        m.Handle("crashes", Msg(new { }));
        _posts.Wait<SimHealthModule.CrashesPayload>("crashes");
        // The crash list is requested and waited for before the detail is asked for by the
        // report's file name.
        m.Handle("detail", Msg(new { id = "AsoboReport-Crash-1.txt" }));

        var dash = _posts.Wait<SimHealthModule.CrashDetail>("detail").Dashboard;
        Assert.NotNull(dash);
        Assert.Contains(dash.Session, e => e.Kind == "start");
        Assert.NotEmpty(dash.Seconds);
    }

    [Fact]
    public void A_stutter_while_flying_says_where_the_plane_was_and_whose_scenery_the_airport_near_is()
    {
        using var s = new StandInSim(StandInSim.Flight);
        var app = new ZensaVio.App.Config.AppSettings { HealthAccepted = true, HealthWording = SimHealthModule.Wording, HealthFolder = _dir };
        // The airport lookup always answers KZVA "Zed Field", and IsAddonAirport marks only that
        // code, so the stutter's note must name it as add-on scenery.
        using var m = new SimHealthModule(null!, app, () => { }, _posts.Add, _posts.Say, s.Sim,
            (_, _, _) => ("KZVA", "Zed Field"), () => "", () => [], "", "", () => false);
        m.IsAddonAirport = icao => icao == "KZVA";
        m.Handle("shown", Msg(new { on = true }));
        s.Sim.Start();
        // The sim's own process, in the aircraft: a session is open and the flight is watched.
        _posts.Wait<SimHealthModule.LivePayload>("live", l => l.Running && l.InFlight && l.Started.Length > 0);

        Thread.Sleep(400);
        Raise<Action<float, float>>(s.Sim, "Frame", e => e(30f, 1f));
        m.Handle("stutters", Msg(new { day = "" }));

        var row = _posts.Wait<SimHealthModule.StuttersPayload>("stutters").Open!.Cards!.Single().Stutters.Single();
        Assert.Contains(" near Zed Field (your add-on scenery)", row.Note);
    }
}
