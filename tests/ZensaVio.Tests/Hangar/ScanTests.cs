/*
 * Tests that starting the hangar scans the library and Community into one snapshot. Each package
 * row gets its title, source, airport, size, thumbnail and on state. Rules, sets and notes given
 * through the hangar are written to hangar.json and come back on a fresh start. A second test
 * checks that Toggle follows "needs" and "not" rules when it switches an add-on on.
 */
using ZensaVio.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.Hangar;

public class ScanTests
{
    [Fact]
    public void Scan_reads_library_and_community_into_the_snapshot_and_keeps_rules_sets_and_notes()
    {
        using var w = new HangarWorld();
        // The layout lists 136 + 64 bytes, which is where the Size of 200 below comes from. The
        // BGL written next is 92 + 44 = 136 bytes.
        var egll = Addon(w.Library, "acme-egll", "Acme Heathrow",
            files: [("layout.json", """{"content":[{"path":"scenery/egll.bgl","size":136},{"path":"ContentInfo/thumbnail.jpg","size":64}]}"""),
                    ("ContentInfo/thumbnail.jpg", "jpeg")]);
        Directory.CreateDirectory(Path.Combine(egll, "scenery"));
        File.WriteAllBytes(Path.Combine(egll, "scenery", "egll.bgl"), Bgl("EGLL", 51.47, -0.4543));
        var mesh = Addon(w.Library, "acme-mesh", "Acme Mesh", "MISC");
        // A link in Community pointing at a library folder counts as on.
        Directory.CreateSymbolicLink(Path.Combine(w.Community, "acme-mesh"), mesh);
        // A real folder placed straight in Community reports "community" as its source.
        Addon(w.Community, "loose-one", "Loose One", "MISC");

        var hangar = w.Start();
        var s = hangar.Snapshot();

        var row = s.Packages.Single(p => p.Name == "acme-egll");
        Assert.Equal(("Acme Heathrow", "library", "EGLL", 200L, false), (row.Title, row.Source, row.Icao, row.Size, row.On));
        Assert.NotEqual("", row.Thumb);
        Assert.True(s.Packages.Single(p => p.Name == "acme-mesh").On);   // ZENSAVIO's link in Community
        Assert.Equal("community", s.Packages.Single(p => p.Name == "loose-one").Source);
        var pin = Assert.Single(s.Airports);
        Assert.Equal("EGLL", pin.Icao);
        Assert.Equal(51.47, pin.Lat!.Value, 3);
        Assert.Contains(s.Health, h => h.Title == "1 add-on is always on");

        // Each call returns null when it is accepted.
        Assert.Null(hangar.AddRule("needs", "acme-egll", "acme-mesh"));
        Assert.Null(hangar.SaveSet("London"));
        Assert.Null(hangar.SetNote("acme-egll", "for the Heathrow flights"));

        // What was decided is kept in hangar.json, so the next start has it.
        var again = w.Start().Snapshot();
        var rule = Assert.Single(again.Rules!);
        Assert.Equal(("needs", "Acme Heathrow", "Acme Mesh"), (rule.Kind, rule.ATitle, rule.BTitle));
        // The set "London" holds what was on when it was saved, and only acme-mesh was on.
        Assert.Equal(["acme-mesh"], Assert.Single(again.Sets).Items!.Select(i => i.Name));
        Assert.Equal("for the Heathrow flights", again.Notes["acme-egll"]);
        // The package row shows the rule as its Needs list.
        Assert.Equal(["acme-mesh"], again.Packages.Single(p => p.Name == "acme-egll").Needs!);
    }

    [Fact]
    public void Switching_on_brings_what_it_needs_and_takes_off_what_it_is_never_with()
    {
        using var w = new HangarWorld();
        // There are three MISC add-ons, a, b and c. Only c is linked into Community, so only c
        // starts on.
        foreach (var n in new[] { "a", "b", "c" }) Addon(w.Library, n, n.ToUpperInvariant() + " title", "MISC");
        Directory.CreateSymbolicLink(Path.Combine(w.Community, "c"), Path.Combine(w.Library, "c"));
        var hangar = w.Start();
        Assert.Null(hangar.AddRule("needs", "a", "b"));
        Assert.Null(hangar.AddRule("not", "a", "c"));
        // A "needs" rule that contradicts an existing "not" rule is refused with a message.
        Assert.NotNull(hangar.AddRule("needs", "a", "c"));   // can't need what it is never with

        // Switching a on brings b on through "needs" and takes c off through "not".
        Assert.Null(hangar.Toggle("a", true));

        var rows = hangar.Snapshot().Packages.ToDictionary(p => p.Name);
        Assert.Equal((true, true, false), (rows["a"].On, rows["b"].On, rows["c"].On));
        // Why names the rule kind and the title of the add-on that caused the change.
        Assert.Equal("needs:A title", rows["b"].Why);
        Assert.Equal("for:A title", rows["c"].Why);
        // NeededByOn lists the add-ons that are on and need b.
        Assert.Equal(["a"], rows["b"].NeededByOn!);
    }
}
