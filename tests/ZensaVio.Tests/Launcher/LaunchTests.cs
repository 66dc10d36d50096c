using ZensaVio.Launcher;

namespace ZensaVio.Tests.Launcher;

/// <summary>Launch profiles kept in launcher.json, and a launch run through its host.</summary>
public class LaunchTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-launcher-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    LauncherStore Store()
    {
        var s = new LauncherStore(_dir);
        s.Load();
        return s;
    }

    [Fact]
    public void A_profile_is_added_edited_and_a_removed_step_comes_back_and_all_is_kept_in_launcher_json()
    {
        var store = Store();
        int changed = 0;
        store.Changed += () => changed++;
        var id = store.NewProfile("  Airliner\n")!;
        Assert.True(store.AddWebsite(id, "", "https://www.simbrief.com/home"));
        var (sim, web) = (store.Profile(id)!.Steps[0], store.Profile(id)!.Steps[1]);
        Assert.Equal(("sim", "www.simbrief.com"), (sim.Kind, web.Name));

        Assert.True(store.Update(id, [web.Id, sim.Id], [new StepEdit(sim.Id, null, null, "wait", 900, true, "  -fastlaunch ")]));
        Assert.True(store.RemoveStep(id, web.Id));
        Assert.True(store.UndoRemove(id));
        Assert.Equal(5, changed);

        var p = Store().Profile(id)!;
        Assert.Equal("Airliner", p.Name);
        Assert.Equal([web.Id, sim.Id], p.Steps.Select(s => s.Id));
        var s = p.Steps[1];
        // The wait is held to ten minutes, and only a program runs as administrator.
        Assert.Equal(("wait", 600, false, "-fastlaunch"), (s.Start, s.WaitSeconds, s.Admin, s.Args));
        Assert.True(File.Exists(Path.Combine(_dir, "launcher.json")));
    }

    [Fact]
    public void Profile_names_stay_unique_and_the_limits_hold()
    {
        var store = Store();
        var a = store.NewProfile("Airliner")!;
        var copy = store.Duplicate(a)!;
        Assert.Equal("Airliner copy", store.Profile(copy)!.Name);
        Assert.Equal("Airliner copy 2", store.Profile(store.Duplicate(a)!)!.Name);
        Assert.NotEqual(store.Profile(a)!.Steps[0].Id, store.Profile(copy)!.Steps[0].Id);
        Assert.True(store.Rename(copy, "AIRLINER"));
        Assert.Equal("AIRLINER 2", store.Profile(copy)!.Name);

        Assert.True(store.SetLaunchWith(copy));
        Assert.False(store.SetLaunchWith("nope"));
        Assert.True(store.DeleteProfile(copy));
        Assert.Equal("", store.Snapshot().LaunchWith);

        Assert.False(store.AddWebsite(a, "", "ftp://example.com"));
        Assert.False(store.AddSim(a));                       // one sim a profile
        // An order that repeats a step is not taken; the edits still are.
        var sim = store.Profile(a)!.Steps[0].Id;
        store.AddWebsite(a, "Charts", "https://charts.example.com");
        var web = store.Profile(a)!.Steps[1].Id;
        Assert.True(store.Update(a, [web, web], [new StepEdit(web, "Maps", null, "nonsense", 0, null, "x")]));
        var w = store.Profile(a)!.Steps[1];
        Assert.Equal((web, "Maps", "after", 1, ""), (w.Id, w.Name, w.Start, w.WaitSeconds, w.Args));

        // Only the last removal comes back, and only into its own profile.
        var b = store.NewProfile("Other")!;
        store.RemoveStep(a, sim);
        store.RemoveStep(a, web);
        Assert.False(store.UndoRemove(b));
        Assert.True(store.UndoRemove(a));
        Assert.False(store.UndoRemove(a));
        Assert.Equal([web], store.Profile(a)!.Steps.Select(s => s.Id));

        while (store.Snapshot().Profiles.Count < LauncherStore.MaxProfiles) store.NewProfile("More");
        Assert.Null(store.NewProfile("One too many"));
    }

    [Fact]
    public void A_hand_edited_launcher_json_is_tidied_and_one_that_will_not_read_is_set_aside()
    {
        var file = Path.Combine(_dir, "launcher.json");
        File.WriteAllText(file, """
            {"profiles":[{"id":"p1","name":"","steps":[
              {"id":"s1","kind":"sim","start":"menu","admin":true},
              {"id":"s2","kind":"script","path":"x"},
              {"id":"","kind":"website","path":"https://a.example.com","waitSeconds":9999}]}],
             "launchWith":"gone"}
            """);
        var d = Store().Snapshot();
        var p = Assert.Single(d.Profiles);
        Assert.Equal("My profile", p.Name);
        Assert.Equal(["sim", "website"], p.Steps.Select(s => s.Kind));
        Assert.Equal(("wait", 60, false), (p.Steps[0].Start, p.Steps[0].WaitSeconds, p.Steps[0].Admin));
        Assert.Equal(600, p.Steps[1].WaitSeconds);
        Assert.NotEqual("", p.Steps[1].Id);
        Assert.Equal("", d.LaunchWith);

        File.WriteAllText(file, "{ broken");
        var store = new LauncherStore(_dir);
        var logged = new List<string>();
        store.Log += (level, _) => logged.Add(level);
        store.Load();
        Assert.Empty(store.Snapshot().Profiles);
        Assert.Equal(["warn"], logged);
        Assert.Equal("{ broken", File.ReadAllText(file + ".unreadable"));
    }

    sealed class Host(Func<LaunchStep, StartResult> start) : ILaunchHost
    {
        public readonly List<string> Started = [];
        public StartResult Start(LaunchStep step) { Started.Add(step.Id); return start(step); }
    }

    static LaunchStep Step(string id, string kind = "program", string start = "after", int wait = 5, bool on = true, bool admin = false) =>
        new() { Id = id, Kind = kind, Name = id, Start = start, WaitSeconds = wait, On = on, Admin = admin };

    [Fact]
    public async Task A_launch_runs_each_step_through_its_host_and_says_how_each_went()
    {
        var profile = new LaunchProfile
        {
            Id = "p", Name = "Airliner",
            Steps = [Step("sim", "sim"), Step("efb", start: "wait", wait: 3, admin: true), Step("off", on: false),
                     Step("boom"), Step("no"), Step("open"), Step("gone")],
        };
        var host = new Host(s => s.Id switch
        {
            "boom" => throw new InvalidOperationException("boom"),
            "no" => new StartResult(StartOutcome.Declined),
            "open" => new StartResult(StartOutcome.AlreadyOpen),
            "gone" => new StartResult(StartOutcome.Missing),
            _ => new StartResult(StartOutcome.Started),
        });
        var waits = new List<TimeSpan>();
        var run = new LaunchRun(profile, host, (t, _) => { waits.Add(t); return Task.CompletedTask; },
            () => new DateTime(2025, 3, 1, 9, 30, 15));
        var countdown = new List<string>();
        run.Changed += () => countdown.AddRange(run.Snapshot().Steps.Where(s => s.State == "countdown").Select(s => s.Text));

        Assert.Equal("off", run.Snapshot().Steps[2].State);
        await run.RunAsync().WaitAsync(TimeSpan.FromSeconds(30));

        var snap = run.Snapshot();
        Assert.True(snap.Finished && !snap.Stopped);
        Assert.Equal(["started", "started", "off", "failed", "declined", "open", "missing"], snap.Steps.Select(s => s.State));
        Assert.Equal(["Started through its launcher", "Started as administrator", "Didn't start: boom"],
            [snap.Steps[0].Text, snap.Steps[1].Text, snap.Steps[3].Text]);
        Assert.Equal("09:30:15", snap.Steps[0].At);
        Assert.DoesNotContain("off", host.Started);
        Assert.Equal(3, waits.Count);
        Assert.Equal(["Starts in 3 s", "Starts in 2 s", "Starts in 1 s"], countdown.Distinct());
    }

    [Fact]
    public async Task A_stopped_launch_starts_nothing_more_and_says_so()
    {
        var profile = new LaunchProfile { Id = "p", Name = "P", Steps = [Step("a"), Step("b", start: "wait"), Step("c")] };
        var host = new Host(_ => new StartResult(StartOutcome.Started));
        LaunchRun? run = null;
        run = new LaunchRun(profile, host, (_, token) => { run!.Stop(); token.ThrowIfCancellationRequested(); return Task.CompletedTask; });
        await run.RunAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var snap = run.Snapshot();
        Assert.True(snap.Stopped && snap.Finished);
        Assert.Equal(["started", "stopped", "stopped"], snap.Steps.Select(s => s.State));
        Assert.Equal(["a"], host.Started);
        run.Stop();                                          // a late stop is harmless
        // A step whose program isn't there is missing before anything is run.
        Assert.Equal(StartOutcome.Missing, Programs.Start(new LaunchStep { Path = @"C:\ZensaVio-test\none.exe" }).Outcome);
    }
}
