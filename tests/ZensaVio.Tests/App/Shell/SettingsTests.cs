/*
 * Checks how AppSettings reads and writes zensavio.json in the shared test folder. Values
 * round-trip, values outside their choices fall back to defaults, a locked file is neither read
 * nor written over, an unreadable one is renamed aside, and a hand-set relay survives while the
 * legacy address is dropped. AppSettings keeps static state between calls: each Load sets SaveHeld
 * and LoadNote, and the following Save obeys SaveHeld, so Load must come before Save. Some keys
 * are also written to NextSettings, and a file that lacks one of them takes the value from there.
 */
using System.Text.Json.Nodes;
using VoiceLink.Config;
using ZensaVio.App.Config;
using ZensaVio.Hangar;
using ZensaVio.Tests.VoiceLink;

namespace ZensaVio.Tests.App.Shell;

/// <summary>zensavio.json: saved and read back, held while another program has it open, set aside
/// when it will not read; and the relay address the window hands the group client.</summary>
[Collection("VoiceLink folder")]
public class SettingsTests : VoiceFolder
{
    /// <summary>
    /// Full path of the settings file in the test folder; the trailing underscore keeps the name
    /// apart from System.IO.File.
    /// </summary>
    static string File_ => At("zensavio.json");

    [Fact]
    public void Settings_are_saved_and_read_back_and_the_shared_keys_reach_next_settings()
    {
        var s = AppSettings.Load();
        s.PilotName = "Ana";
        s.OverlayOpacity = 40;
        s.RecentCodes = ["AB1"];
        // Virtual key 0x4F with ctrl must read back as the spec "ctrl+o".
        s.OverlayKey = new PttKey { Vk = 0x4F, Mods = ["ctrl"] };
        s.SideRules = true;
        s.Save();

        var back = AppSettings.Load();
        Assert.Equal(("Ana", 40, "AB1", "ctrl+o", true),
            (back.PilotName, back.OverlayOpacity, back.RecentCodes.Single(), back.OverlayKey.Spec, back.SideRules));
        // The keys shared between builds went to next-settings, and a file without one takes it from there.
        Assert.Equal(true, (bool?)NextSettings.Load().Values!["sideRules"]);
        // Taking sideRules out of zensavio.json by hand shows that Load fills a missing shared key
        // from next-settings, not from the default.
        var own = JsonNode.Parse(File.ReadAllText(File_))!.AsObject();
        own.Remove("sideRules");
        File.WriteAllText(File_, own.ToJsonString());
        Assert.True(AppSettings.Load().SideRules);
    }

    [Fact]
    public void Values_outside_their_choices_come_back_as_the_defaults_and_the_old_card_size_is_carried_over()
    {
        // Every value here lies outside its choices or range, and serverHost names another host.
        // The upper-case OVERLAYSIZE key must still be read as overlaySize.
        File.WriteAllText(File_, """
            {"overlayStyle":"huge","overlayOpacity":140,"landingSize":"small","padInk":"purple",
             "cardWind":"mph","serverHost":"elsewhere.example","OVERLAYSIZE":"large"}
            """);
        var s = AppSettings.Load();
        Assert.Equal(("full", 100, "medium", "white", "kt", ServerSite.Host, "large"),
            (s.OverlayStyle, s.OverlayOpacity, s.LandingSize, s.PadInk, s.CardWind, s.ServerHost, s.OverlaySize));
        // The old key is not written back.
        s.Save();
        // After Save the file holds no landingSize key, yet loading it again still yields medium.
        Assert.DoesNotContain("\"landingSize\"", File.ReadAllText(File_));
        Assert.Equal("medium", AppSettings.Load().LandingSize);
    }

    [Fact]
    public void A_file_another_program_holds_loads_the_defaults_and_is_not_saved_over()
    {
        new AppSettings { PilotName = "Ana" }.Save();
        string kept = File.ReadAllText(File_);
        AppSettings held;
        // Opening the file with FileShare.None makes the read fail the way it does while another
        // program has the file open.
        using (new FileStream(File_, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            held = AppSettings.Load();
            Assert.Equal("", held.PilotName);
            Assert.True(AppSettings.SaveHeld);
            Assert.Contains("was in use", AppSettings.LoadNote);
        }
        // The defaults loaded while the file was held must not replace the saved name, so this
        // Save leaves the file exactly as it was.
        held.PilotName = "Defaults";
        held.Save();
        Assert.Equal(kept, File.ReadAllText(File_));
        // Once it reads, saving goes on.
        var s = AppSettings.Load();
        Assert.False(AppSettings.SaveHeld);
        Assert.Equal("Ana", s.PilotName);
        s.PilotName = "Bo";
        s.Save();
        Assert.Equal("Bo", AppSettings.Load().PilotName);
    }

    /// <summary>
    /// Both broken JSON and a literal null count as unreadable.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void A_file_that_will_not_read_is_set_aside_and_the_defaults_are_saved_fresh(string junk)
    {
        File.WriteAllText(File_, junk);
        var s = AppSettings.Load();
        Assert.Equal("", s.PilotName);
        // The file is moved, not copied, to a .unreadable name, and LoadNote names that file.
        Assert.False(File.Exists(File_));
        Assert.Equal(junk, File.ReadAllText(File_ + ".unreadable"));
        Assert.Contains("zensavio.json.unreadable", AppSettings.LoadNote);
        s.PilotName = "Ana";
        s.Save();
        Assert.Equal("Ana", AppSettings.Load().PilotName);
        // The later Save writes a fresh file and leaves the set-aside copy untouched.
        Assert.Equal(junk, File.ReadAllText(File_ + ".unreadable"));
    }

    [Fact]
    public void A_relay_set_by_hand_is_kept_and_the_legacy_address_is_dropped_for_the_sites_own()
    {
        // Spaces around the address are trimmed on load, and the base address swaps ws for http on
        // the same host and port.
        File.WriteAllText(File_, """{"relayUrl":" ws://127.0.0.1:3301 "}""");
        var mine = AppSettings.Load();
        Assert.Equal("ws://127.0.0.1:3301", mine.RelayUrl);
        Assert.Equal("http://127.0.0.1:3301", Places.BaseFromRelay(mine.RelayUrl));
        mine.Save();
        Assert.Equal("ws://127.0.0.1:3301", AppSettings.Load().RelayUrl);

        // The $$ raw string keeps the JSON's single braces literal, while {{...}} inserts the
        // legacy address.
        File.WriteAllText(File_, $$"""{"relayUrl":"{{AppSettings.LegacyRelayUrl}}"}""");
        var old = AppSettings.Load();
        Assert.Null(old.RelayOverride);
        // With no override, the relay follows the site's host over wss, and the base address over
        // https.
        Assert.Equal("wss://" + ServerSite.Host, old.RelayUrl);
        Assert.Equal("https://" + ServerSite.Host, Places.BaseFromRelay(old.RelayUrl));
        // Saved without it, so the file follows the site from now on.
        old.Save();
        Assert.DoesNotContain("relayUrl", File.ReadAllText(File_));
    }
}
