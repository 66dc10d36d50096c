using ZensaVio.Launcher;

namespace ZensaVio.Tests.App.Modules;

/// <summary>
/// Launch's jobs through the store and the run its handlers call. The module is the run's host and takes the window,
/// which doesn't load here, so the run is given a host that starts each kind of step as the module does.
/// </summary>
public sealed class LauncherModuleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-app-launcher-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The module's host contract: the sim through the start-up's StartSim with the run's sim and the step's
    /// options, a website through OpenUrl when it is a web address, any other step as a program.</summary>
    sealed class ModuleHost(string runSim) : ILaunchHost
    {
        public readonly List<string> Done = [];
        public StartResult Start(LaunchStep step)
        {
            switch (step.Kind)
            {
                case "sim": Done.Add($"sim {runSim} {step.Args}"); return new(StartOutcome.Started, "");
                case "website" when LauncherStore.IsWebAddress(step.Path): Done.Add("open " + step.Path); return new(StartOutcome.Started, "");
                case "website": return new(StartOutcome.Declined, "not a web address");
                default: return Programs.Start(step);
            }
        }
    }

    [Fact]
    public async Task A_profile_is_made_a_step_added_and_removed_and_its_run_starts_each_step_through_the_host()
    {
        var store = new LauncherStore(_dir);
        store.Load();
        // newProfile, addWebsite twice, removeStep of the second, update as the panel sends it.
        var id = store.NewProfile("Airliner")!;
        Assert.True(store.AddWebsite(id, "Charts", "https://charts.example.com/egll"));
        Assert.True(store.AddWebsite(id, "Weather", "https://wx.example.com"));
        var steps = store.Profile(id)!.Steps;
        Assert.True(store.RemoveStep(id, steps[2].Id));
        Assert.True(store.Update(id, null, [new StepEdit(steps[0].Id, null, null, "after", 1, null, "-FastLaunch")]));
        // Kept in launcher.json for the next start; and a program the pilot pointed at that has gone since.
        var kept = new LauncherStore(_dir);
        kept.Load();
        var profile = kept.Profile(id)!;
        Assert.Equal(["sim", "website"], profile.Steps.Select(s => s.Kind));
        profile.Steps.Add(new LaunchStep { Id = "efb", Kind = "program", Name = "EFB", Path = @"C:\ZensaVio-test\efb.exe", Start = "after", WaitSeconds = 1, On = true });

        var host = new ModuleHost("msfs2024");
        var run = new LaunchRun(profile, host, (_, _) => Task.CompletedTask);
        await run.RunAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(["sim msfs2024 -FastLaunch", "open https://charts.example.com/egll"], host.Done);
        var snap = run.Snapshot();
        Assert.True(snap.Finished);
        Assert.Equal(["started", "started", "missing"], snap.Steps.Select(s => s.State));
    }
}
