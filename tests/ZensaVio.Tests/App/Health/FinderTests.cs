using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Health;
using ZensaVio.Sim;
using ZensaVio.Tests.Hangar;
using static ZensaVio.Tests.App.Health.Posts;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.App.Health;

/// <summary>
/// The crash finder. CrashFinder switches through HangarModule, which takes a WPF window: the start
/// and its switching run here through the hangar's service and the hunt as CrashFinder joins them,
/// and CrashFinder itself carries on a hunt it kept.
/// </summary>
public class FinderTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-finder-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_hunt_begins_over_the_add_on_units_with_every_searched_one_switched_off()
    {
        using var w = new HangarWorld();
        foreach (var (name, title) in new[] { ("acme-egll", "Acme Heathrow"), ("acme-mesh", "Acme Mesh"), ("keep-me", "Keep Me"), ("zed-fly", "Zed Fly") })
            Directory.CreateSymbolicLink(Path.Combine(w.Community, name), Addon(w.Library, name, title, "MISC"));
        var hangar = w.Start();
        Assert.Null(hangar.FinishSetup());
        Assert.Null(hangar.AddRule("needs", "acme-egll", "acme-mesh"));

        // As CrashFinder begins: the add-ons that need one another are one unit, and a kept one stays out of the search.
        var info = hangar.FinderInfo();
        Assert.Null(info.Problem);
        var on = info.On.Select(a => a.Name).ToList();
        var units = CrashHunt.Units(on, n => info.Needs.TryGetValue(n, out var g) ? g : []);
        Assert.Equal([["acme-egll", "acme-mesh"], ["keep-me"], ["zed-fly"]], units);
        var hunt = CrashHunt.Begin(on, units.Where(u => !u.Contains("keep-me")).ToList(), ["keep-me"], DateTime.UtcNow);

        var r = hangar.FinderSwitch(hunt.OnNow(), hunt.OffNow());
        Assert.Empty(r.Failed);
        Assert.Equal(["keep-me"], Directory.GetFileSystemEntries(w.Community).Select(Path.GetFileName));

        // It didn't crash with them all off: the next launch has the first unit back on, whole.
        Assert.Equal("", hunt.Answer(false, DateTime.UtcNow));
        Assert.Equal(["acme-egll", "acme-mesh", "keep-me"], hunt.OnNow());
    }

    [Fact]
    public void An_automatic_hunt_answers_its_round_from_the_sims_crash_report_and_ends_on_the_unit_to_blame()
    {
        var crashes = Directory.CreateDirectory(Path.Combine(_dir, "crashes")).FullName;
        var started = DateTime.UtcNow.AddMinutes(-1);
        // A hunt kept from before: the first launch, with everything off, did not crash; this one flies with acme-mesh on.
        var hunt = CrashHunt.Begin(["acme-mesh", "zed-fly"], [["acme-mesh"], ["zed-fly"]], [], started.AddMinutes(-10));
        hunt.Answer(false, started);
        (hunt.Step, hunt.RoundStarted, hunt.Auto) = ("flying", started.ToString("o"), true);
        hunt.Titles["acme-mesh"] = "Acme Mesh";
        File.WriteAllText(Path.Combine(_dir, "crash-finder.json"), JsonSerializer.Serialize(hunt));

        var posts = new Posts();
        var running = "MSFS 2024";
        using var sim = new SimService();
        using var health = posts.Module(sim, crashes);
        using var finder = new CrashFinder(_dir, null!, posts.Add, posts.Say, _ => { }, () => running);
        health.Finder = finder;
        finder.Start();
        health.Start();

        // A report stamped before the round began is not this round's.
        finder.CrashReport(started.AddSeconds(-6));
        Assert.DoesNotContain(posts.Types(), t => t == "finder");
        File.WriteAllText(Path.Combine(crashes, "AsoboReport-Crash-9.txt"),
            $"CRASH REPORT\n[Engine]\nBuildVersion=1.4.20.0\nTimeUTC={DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}\nTimeSpentRunningMs=60000\nFrameCount=900\n");
        posts.Wait<CrashFinder.FinderPayload>("finder", p => p.CrashSeen.Length > 0);
        posts.WaitJson("newCrash");
        running = "";

        var notice = posts.WaitJson("notice").GetProperty("notice").GetString();
        Assert.StartsWith("Crash finder found Acme Mesh. Your add-ons are still off", notice);
        var done = posts.Wait<CrashFinder.FinderPayload>("finder", p => p.Result.Length > 0);
        Assert.Equal(("found", "found"), (done.Result, done.Step));
        Assert.Equal([new CrashFinder.FinderItem("acme-mesh", "Acme Mesh")], done.Found);
        Assert.Equal([false, true], done.Rounds.Select(x => x.Crashed));
    }
}
