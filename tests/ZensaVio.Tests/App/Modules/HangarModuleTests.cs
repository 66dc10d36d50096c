using ZensaVio.App.Modules;
using ZensaVio.Tests.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.App.Modules;

/// <summary>
/// Add-ons' jobs through the service its handlers call (the module itself takes the window): a rescan that the
/// airports of the add-ons that are on follow, a rule added, and the pilot's own Fleet names and merges.
/// </summary>
public sealed class HangarModuleTests : IDisposable
{
    readonly HangarWorld _w = new();
    readonly List<string> _logged = [];
    public void Dispose() => _w.Dispose();

    [Fact]
    public void A_rescan_puts_the_airports_of_the_addons_switched_on_where_their_files_say_and_a_rule_is_added()
    {
        var hangar = _w.Start();
        var overrides = new AirportOverrides(hangar);
        Assert.Empty(overrides.Places(51.48, -0.46));

        // Scenery arrives while ZENSAVIO runs: Heathrow with its own airport file, Paris known only from its name,
        // and a mesh; Heathrow and Paris are switched on in Community.
        var egll = Addon(_w.Library, "acme-egll", "Acme Heathrow");
        Directory.CreateDirectory(Path.Combine(egll, "scenery"));
        File.WriteAllBytes(Path.Combine(egll, "scenery", "egll.bgl"), Bgl("EGLL", 51.48, -0.46));
        var lfpg = Addon(_w.Library, "acme-lfpg", "Acme Paris");
        Addon(_w.Library, "acme-mesh", "Acme Mesh", "MISC");
        var link = Path.Combine(_w.Community, "acme-egll");
        Directory.CreateSymbolicLink(link, egll);
        Directory.CreateSymbolicLink(Path.Combine(_w.Community, "acme-lfpg"), lfpg);
        hangar.Scan();

        // Heathrow stands where the add-on puts it, for a mile around; Paris's place is still the sim's own.
        var at = Assert.Single(overrides.Places(51.48, -0.46));
        Assert.Equal(("EGLL", 51.48, -0.46), (at.Code, Math.Round(at.Lat, 4), Math.Round(at.Lon, 4)));
        Assert.Single(overrides.Places(51.49, -0.46));
        Assert.Empty(overrides.Places(51.50, -0.46));
        Assert.Contains(hangar.Snapshot().Airports, a => a.Icao == "LFPG" && a.Guessed);
        Assert.Empty(overrides.Places(49.0097, 2.5479));

        // The rule the page adds is kept, and shown by the add-ons' titles.
        Assert.Null(hangar.AddRule("needs", "acme-egll", "acme-mesh"));
        Assert.Equal("That isn't a rule ZENSAVIO knows.", hangar.AddRule("wants", "acme-egll", "acme-mesh"));
        var rule = Assert.Single(hangar.Snapshot().Rules!);
        Assert.Equal(("needs", "Acme Heathrow", "Acme Mesh"), (rule.Kind, rule.ATitle, rule.BTitle));

        // Switched off outside ZENSAVIO and scanned again: the sim's own Heathrow stands.
        Directory.Delete(link);
        hangar.Scan();
        Assert.Empty(overrides.Places(51.48, -0.46));
    }

    [Fact]
    public void Fleet_names_and_merges_are_kept_in_editions_json_and_an_empty_one_takes_them_out()
    {
        var settings = Path.Combine(_w.Root, "settings");
        Directory.CreateDirectory(settings);
        var editions = new Editions(settings, (level, text) => _logged.Add(level + " " + text));
        editions.Name("A20N|G-EUYA", "Yankee Alpha");
        editions.Merge("A20N", "A339");
        editions.Merge("B38M", "B738");
        editions.Merge("B38M", "");

        var again = new Editions(settings, (level, text) => _logged.Add(level + " " + text));
        Assert.Equal("Yankee Alpha", again.Names["A20N|G-EUYA"]);
        Assert.Equal(new Dictionary<string, string> { ["A20N"] = "A339" }, again.Merges());
        // What the debrief's Fleet shows comes through the merges kept.
        Assert.Equal("A339", DebriefModule.ResolveMerge("A20N", again.Merges()));
        Assert.Empty(_logged);

        // A file that won't read starts the run with nothing, and says so.
        File.WriteAllText(Path.Combine(settings, "editions.json"), "{ names");
        var broken = new Editions(settings, (level, text) => _logged.Add(level + " " + text));
        Assert.Empty(broken.Names);
        Assert.Empty(broken.Merges());
        Assert.StartsWith("warn hangar: editions.json wouldn't read", Assert.Single(_logged));
    }
}
