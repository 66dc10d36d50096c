/*
 * Tests for switching add-ons and the file moves around it. Toggle queues a change and Apply
 * carries it out by adding or removing Community links, unless the sim is running. ReadyToDelete
 * removes links and moves folders aside, keeping a journal that the next Start replays or sets
 * aside. The last tests cover sound AI folders moved out and back, checks for file clashes and
 * broken add-ons, and reading Content.xml.
 */
using System.Text.Json;
using ZensaVio.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.Hangar;

/// <summary>Switching add-ons. Making a junction is Windows-only (kernel32); taking a link away, moving folders and
/// reading links run here, on symbolic links the tests make.</summary>
public class SwitchTests
{
    [Fact]
    public void Apply_switches_an_addon_off_by_taking_its_link_away()
    {
        using var w = new HangarWorld();
        var lib = Addon(w.Library, "acme-mesh", "Acme Mesh", "MISC");
        var link = Path.Combine(w.Community, "acme-mesh");
        Directory.CreateSymbolicLink(link, lib);
        var hangar = w.Start();

        // Toggle only queues the change. Apply carries it out and returns the counts.
        Assert.Null(hangar.Toggle("acme-mesh", false));
        var r = hangar.Apply();

        Assert.Equal((0, 1), (r.On, r.Off));
        Assert.Empty(r.Failed);
        Assert.False(Path.Exists(link));
        // Only the link goes; the library folder and its manifest stay.
        Assert.True(File.Exists(Path.Combine(lib, "manifest.json")));
        Assert.False(hangar.Snapshot().Packages.Single().On);
    }

    [Fact]
    public void Apply_refuses_while_the_sim_runs()
    {
        using var w = new HangarWorld();
        Directory.CreateSymbolicLink(Path.Combine(w.Community, "acme-mesh"), Addon(w.Library, "acme-mesh", "Acme Mesh", "MISC"));
        // The hangar's running callback returns this name, which matches the sim's name.
        w.Running = "MSFS 2024";
        var hangar = w.Start();
        // The toggle itself is accepted; the refusal comes at Apply.
        hangar.Toggle("acme-mesh", false);

        var r = hangar.Apply();

        Assert.Equal(0, r.Off);
        // Nothing is switched: there is one failure, and the link is still there.
        Assert.Contains("is running", Assert.Single(r.Failed));
        Assert.True(Path.Exists(Path.Combine(w.Community, "acme-mesh")));
    }

    [Fact]
    public void Ready_to_delete_takes_the_links_off_and_moves_the_folder_aside()
    {
        using var w = new HangarWorld();
        var lib = Addon(w.Library, "acme-mesh", "Acme Mesh", "MISC");
        Directory.CreateSymbolicLink(Path.Combine(w.Community, "acme-mesh"), lib);
        var hangar = w.Start();

        var r = hangar.ReadyToDelete(["acme-mesh"]);

        Assert.Equal(1, r.Moved);
        // The aside folder sits in the root, beside the library.
        Assert.Equal(Path.Combine(w.Root, HangarService.RemovedAsideName), r.To);
        Assert.True(File.Exists(Path.Combine(r.To, "acme-mesh", "manifest.json")));
        Assert.False(Path.Exists(Path.Combine(w.Community, "acme-mesh")) || Directory.Exists(lib));
        // The journal is removed once every step has finished.
        Assert.False(File.Exists(hangar.JournalPath));
    }

    [Fact]
    public void The_journal_of_an_interrupted_move_is_put_right_at_the_next_start()
    {
        using var w = new HangarWorld();
        var lib = Addon(w.Library, "half-aside", "Half aside", "MISC");
        var link = Path.Combine(w.Community, "half-aside");
        Directory.CreateSymbolicLink(link, lib);
        var aside = Path.Combine(w.Root, HangarService.RemovedAsideName, "half-aside");
        var both = Addon(w.Library, "both", "Both", "MISC");
        var bothAside = Addon(Path.Combine(w.Root, HangarService.RemovedAsideName), "both", "Both", "MISC");
        Directory.CreateDirectory(w.Settings);
        // The three steps leave three states: half-aside still has its source and link but no
        // target; both has source and target; gone has neither.
        File.WriteAllText(Path.Combine(w.Settings, "adopt-journal.json"), JsonSerializer.Serialize(new[]
        {
            new AdoptStep { Name = "half-aside", From = lib, To = aside, Aside = true, Relinks = [link] },
            new AdoptStep { Name = "both", From = both, To = bothAside, Aside = true },
            new AdoptStep { Name = "gone", From = Path.Combine(w.Library, "gone"), To = Path.Combine(w.Community, "gone") },
        }));

        // Start replays the journal before the test looks.
        var hangar = w.Start();

        // Cut off after the note: the link comes off and the folder goes aside, as Ready to delete meant.
        Assert.False(Path.Exists(link) || Directory.Exists(lib));
        Assert.True(Directory.Exists(aside));
        // A copy in both places is left for the pilot; one in neither has nothing left to do.
        var kept = JsonSerializer.Deserialize<List<AdoptStep>>(File.ReadAllText(hangar.JournalPath))!;
        // Only the step with a copy in both places stays in the journal.
        Assert.Equal(["both"], kept.Select(s => s.Name));
        Assert.True(Directory.Exists(both) && Directory.Exists(bothAside));
    }

    [Fact]
    public void An_unreadable_journal_is_set_aside()
    {
        using var w = new HangarWorld();
        Directory.CreateDirectory(w.Settings);
        File.WriteAllText(Path.Combine(w.Settings, "adopt-journal.json"), "{ not json");

        var hangar = w.Start();

        Assert.False(File.Exists(hangar.JournalPath));
        // The unreadable journal is renamed with ".unreadable" rather than deleted.
        Assert.True(File.Exists(hangar.JournalPath + ".unreadable"));
    }

    /// <summary>The hangar names a sound by a Windows path (SoundAi.Id), so this goes through SoundAi as Apply does.</summary>
    [Fact]
    public void Sound_ai_is_switched_off_into_its_own_folder_and_back_on()
    {
        using var w = new HangarWorld();
        var pkg = Addon(w.Library, "acme-a320", "Acme A320", "MISC", files: [("SimObjects/Airplanes/a320/soundai/sound.xml", "<x/>")]);
        var root = SoundAi.Root(w.Library);
        // The sound file's text "<x/>" is 4 bytes, so the reported size is 4.
        var (rel, size) = Assert.Single(SoundAi.InPackage(pkg));
        Assert.Equal(4, size);

        // SwitchOff moves the soundai folder out of the package, so InPackage finds none.
        Assert.Null(SoundAi.SwitchOff(pkg, "acme-a320", rel, root));
        Assert.Empty(SoundAi.InPackage(pkg));
        // SetAside groups what was moved out by package name under the sound AI folder in the test
        // root.
        Assert.Equal([rel], SoundAi.SetAside(Path.Combine(w.Root, SoundAi.FolderName))["acme-a320"].Select(x => x.Rel));

        Assert.Null(SoundAi.SwitchOn(pkg, "acme-a320", rel, root));
        Assert.True(File.Exists(Path.Combine(pkg, rel, "sound.xml")));
        // A second SwitchOn has nothing to bring back and returns a message.
        Assert.NotNull(SoundAi.SwitchOn(pkg, "acme-a320", rel, root));   // nothing set aside any more
    }

    [Fact]
    public void Checks_find_clashes_and_broken_addons()
    {
        using var w = new HangarWorld();
        // Both packages use the same layout, which lists the same two paths. Only "one" has both
        // files on disk.
        const string Layout = """{"content":[{"path":"scenery/shared.bgl","size":1},{"path":"scenery/own.bgl","size":1}]}""";
        Addon(w.Community, "one", "One", files: [("layout.json", Layout), ("scenery/shared.bgl", "x"), ("scenery/own.bgl", "x")]);
        Addon(w.Community, "two", "Two", files: [("layout.json", Layout), ("scenery/shared.bgl", "x")]);
        Addon(Path.Combine(w.Community, "deep"), "inner", "Inner");
        var hangar = w.Start();

        var report = hangar.RunChecks();

        var clash = Assert.Single(report.Clashes);
        // Both layouts list the same two paths, so the clash counts 2 files, and shared.bgl is the
        // first example.
        Assert.Equal((2, "scenery/shared.bgl"), (clash.Files, clash.Examples[0]));
        // "two" is broken because its layout names a file it lacks. "deep" is broken because its
        // add-on sits one folder too deep.
        Assert.Equal(["deep:deep", "two:layout"], report.Broken.Select(b => b.Name + ":" + b.What).Order());
    }

    [Fact]
    public void Content_xml_tells_which_packages_the_user_switched_off()
    {
        using var w = new HangarWorld();
        var file = Path.Combine(w.Root, "Content.xml");
        File.WriteAllText(file, """
            <Content>
              <Package name="fs-base" active="true"/>
              <Package active="UserDisabled" name="acme-egll"/>
              <Package name="acme-mesh" active="false"/>
            </Content>
            """);

        // Only "UserDisabled" counts as switched off: "false" does not, and attribute order makes
        // no difference.
        Assert.Equal(["acme-egll"], HangarService.ContentDisabled(file));
        // A missing file gives an empty list instead of an error.
        Assert.Empty(HangarService.ContentDisabled(Path.Combine(w.Root, "missing.xml")));
    }
}
