using System.Globalization;
using System.Text;
using System.Text.Json;
using ZensaVio.App.Modules;
using ZensaVio.Hangar;
using ZensaVio.Sim;
using ZensaVio.Tests.Sim;

namespace ZensaVio.Tests.App.Overlay;

/// <summary>
/// The in-sim panel and the card in the sim's screens: their packages put where the sim reads them
/// (the per-user copy under a data folder of the test's own, linked from a Community folder it makes),
/// and their mailboxes through the simulator's stand-in.
/// </summary>
[Collection("stand-in sim")]
public sealed class InSimTests : IDisposable
{
    readonly string? _was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string _dir = Directory.CreateTempSubdirectory("zv-insim-").FullName;
    readonly string _community;

    public InSimTests()
    {
        // The data folder is taken only where it exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName);
        _community = Directory.CreateDirectory(Path.Combine(_dir, "Community")).FullName;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _was);
        Directory.Delete(_dir, true);
    }

    SimInstall[] Sims => [new SimInstall("msfs2024", "MSFS 2024", "", _community, "t")];

    /// <summary>
    /// An earlier version's copy, linked into Community as Windows links it with a junction (here a
    /// symbolic link, which the junction's reader takes the same way).
    /// </summary>
    string Linked(string name, string copy)
    {
        Directory.CreateDirectory(copy);
        File.WriteAllText(Path.Combine(copy, "ship.txt"), "0");
        var link = Path.Combine(_community, name);
        Directory.CreateSymbolicLink(link, copy);
        return link;
    }

    [Fact]
    public void A_newer_panel_and_card_replace_the_copies_Community_links_to()
    {
        var panel = Linked("zensavio-insim", InSimInstall.Copy);
        var card = Linked(InSimUi.PackageName, InSimUi.Copy);
        Assert.True(InSimUi.Waiting());

        // Nothing is touched while the sim runs.
        Assert.Null(InSimInstall.Ensure(Sims, true));
        Assert.Null(InSimUi.Ensure(Sims, true, true));
        Assert.False(File.Exists(Path.Combine(panel, "manifest.json")));

        Assert.StartsWith("the in-sim add-on 1 copied into ", InSimInstall.Ensure(Sims, false));
        Assert.StartsWith("ZENSAVIO's card in the sim's screens: version ", InSimUi.Ensure(Sims, false, true));
        Assert.True(File.Exists(Path.Combine(panel, "InGamePanels", "zensavio-panel.xml")));
        Assert.Equal(panel, File.ReadAllText(Path.Combine(InSimInstall.Home, "linked.txt")));
        var data = Path.Combine(card, "html_ui", "ZensaVioUI", "data.json");
        Assert.Equal(InSimUi.DataSize, new FileInfo(data).Length);
        Assert.Contains("html_ui/ZensaVioUI/data.json", File.ReadAllText(Path.Combine(card, "layout.json")));
        Assert.False(InSimUi.Waiting());
        Assert.True(InSimUi.Linked(Sims));
        // Done once: the next reading finds it all in place.
        Assert.Null(InSimInstall.Ensure(Sims, false));
        Assert.Null(InSimUi.Ensure(Sims, false, true));

        // Turned off, the card's link goes and its files stay.
        Assert.Contains("its link taken out of Community", InSimUi.Ensure(Sims, false, false));
        Assert.False(Directory.Exists(card));
        Assert.True(File.Exists(InSimUi.DataFile));
    }

    /// <summary>The card's message as it packs it: six bytes a slot, lowest first, with its weighted sum.</summary>
    static double[] Packed(string text, double out_)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var m = new double[3 + 32];
        m[0] = out_; m[1] = bytes.Length;
        long sum = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            m[3 + i / 6] += (double)((long)bytes[i] << 8 * (i % 6));
            sum = (sum + bytes[i] * (i + 1)) % 65521;
        }
        m[2] = sum;
        return m;
    }

    [Fact]
    public void The_cards_message_is_acknowledged_and_taken()
    {
        var m = Packed("""{"k":"w","f":1}""", 1);
        var names = new[] { "OUT", "LEN", "SUM" }.Concat(Enumerable.Range(0, 32).Select(i => "D" + i)).ToArray();
        var flight = StandInSim.Flight + "at 0\nL:ZENSAVIO_UI_HB = 7\n"
            + string.Concat(names.Select((n, i) => $"L:ZENSAVIO_UI_{n} = {m[i].ToString("R", CultureInfo.InvariantCulture)}\n"));
        using var s = new StandInSim(flight);
        Linked(InSimUi.PackageName, InSimUi.Copy);
        Assert.StartsWith("ZENSAVIO's card in the sim's screens: version ", InSimUi.Ensure(Sims, false, true));
        var said = new List<string>();
        var ui = new InSimUi(() => s.Sim, (l, t) => { lock (said) said.Add(l + ": " + t); }, (_, _) => { });
        s.Sim.Start();
        s.Until(() => s.Sim.InFlight, "in the aircraft");

        var feed = new UiFeed(null, [], false, new Dictionary<string, UiAirport>());
        s.Until(() => { ui.Tick(feed, true); return s.Journal.Split('\n').Contains("set L:ZENSAVIO_UI_ACK 1"); }, "the message is acknowledged");

        lock (said) Assert.Contains(said, t => t.StartsWith("info: in the sim's screens: the card says in the aircraft at "));
        var journal = s.Journal.Split('\n');
        Assert.Contains("set L:ZENSAVIO_UI_FLYING 1", journal);
        Assert.Contains("set L:ZENSAVIO_UI_SEQ 1", journal);
        using var data = JsonDocument.Parse(File.ReadAllText(InSimUi.DataFile).TrimEnd());
        Assert.Equal(1, data.RootElement.GetProperty("seq").GetInt32());
        Assert.True(data.RootElement.GetProperty("flying").GetBoolean());
    }

    [Fact]
    public void A_half_written_message_is_not_read()
    {
        var m = Packed("""{"k":"w","f":1}""", 1);
        Assert.Equal("""{"k":"w","f":1}""", InSimUi.Decode(m));
        m[4] += 1;   // the second slot, still being written
        Assert.Null(InSimUi.Decode(m));
    }

    [Fact]
    public void The_panel_hears_the_state_and_its_button_reaches_the_app()
    {
        using var s = new StandInSim(StandInSim.Flight + "at 0\nL:ZENSAVIO_OPEN = 1\nL:ZENSAVIO_CMD = 0\nL:ZENSAVIO_CMD_ID = 2\n");
        var toggled = 0;
        var host = new InSimHost { Group = () => null, Version = "t", Sets = () => ["Approach"], ToggleOverlays = () => toggled++ };
        using var insim = new InSimModule(s.Sim, (_, _) => { }, host);
        s.Sim.PanelCommand += insim.Command;
        s.Sim.Start();
        s.Until(() => s.Sim.InFlight && s.Sim.PanelOpen, "the panel is open");

        insim.Tick();
        s.Until(() => s.Journal.Contains("set L:ZENSAVIO_SEQ 1\n"), "the panel's state is written");
        var set = s.Journal.Split('\n').Where(l => l.StartsWith("set L:ZENSAVIO_")).Select(l => l.Split(' '))
            .GroupBy(l => l[1]).ToDictionary(g => g.Key, g => double.Parse(g.First()[2], CultureInfo.InvariantCulture));
        var len = (int)set["L:ZENSAVIO_LEN"];
        var slots = Enumerable.Range(0, (len + 5) / 6).Select(i => set["L:ZENSAVIO_D" + i]).ToList();
        using var state = JsonDocument.Parse(SimService.UnpackMailbox(slots, len));
        Assert.Equal("state", state.RootElement.GetProperty("k").GetString());
        Assert.Equal("t", state.RootElement.GetProperty("v").GetString());
        Assert.Equal("Approach", state.RootElement.GetProperty("sets")[0].GetString());

        // The panel's button: a new count, with the overlays' command.
        Assert.True(s.Sim.Set("L:ZENSAVIO_CMD", "number", 1));
        s.Until(() => toggled == 1, "the overlays are toggled");
    }
}
