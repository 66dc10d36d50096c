/*
 * Exercises the one-time import of earlier installs' settings with HOME and the XDG folders
 * pointed at a temporary root, so the real user folders are never read or written. VoiceLink's
 * files are looked for under the config folder and WingLink's under each app folder in Downloads;
 * Migration.RunOnce copies what it finds and records in AppSettings that each import is done, so
 * later runs take nothing. ImportWingLink is also called directly to check how single files are
 * read. The constructor sets the variables and Dispose restores them before deleting the root.
 */
using VoiceLink.Config;
using ZensaVio.App.Config;
using ZensaVio.Tests.VoiceLink;

namespace ZensaVio.Tests.App.Shell;

/// <summary>The one-time move of an earlier install's settings: VoiceLink's folder on a fresh start,
/// WingLink's settings wherever a download left them. The user folders point at a temporary home.</summary>
[Collection("VoiceLink folder")]
public class MigrationTests : VoiceFolder
{
    static readonly string[] Vars = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
    /// <summary>
    /// Field initialisers run before the constructor, so these are the values from before the test
    /// changed them.
    /// </summary>
    readonly Dictionary<string, string?> _was = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    readonly string _root = Path.Combine(Path.GetTempPath(), "zv-migration-" + Guid.NewGuid().ToString("N"));

    string Config => Path.Combine(_root, "config");
    string Home => Path.Combine(_root, "home");

    public MigrationTests()
    {
        Directory.CreateDirectory(Config);
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
    }

    public override void Dispose()
    {
        // Setting a variable to null removes it, so one that was unset before is unset again.
        foreach (var (v, was) in _was) Environment.SetEnvironmentVariable(v, was);
        Directory.Delete(_root, true);
        base.Dispose();
    }

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// WingLink settings are looked for under an app folder in Downloads, in its .storage folder.
    /// </summary>
    string WingLink(string app) => Path.Combine(Home, "Downloads", app, ".storage", "winglink_settings.neustorage");

    [Fact]
    public void VoiceLinks_folder_and_WingLinks_settings_are_brought_across_once()
    {
        string voice = Path.Combine(Config, "VoiceLink");
        // Mode goes to VoiceLink's own settings; the tray and start-up choices go to AppSettings.
        Write(Path.Combine(voice, "settings.json"), """{"closeToTray":false,"startMinimised":true,"mode":"toggle"}""");
        Write(Path.Combine(voice, "phrases", "cessna.txt"), "flaps");
        Write(Path.Combine(voice, "adopt-journal.json"), "{}");
        // Fed to the import: a code too long, an unknown style, an opacity out of range, and a key
        // with two modifiers.
        Write(WingLink("WingLink"), """
            {"pilotName":"Ana","recentCodes":["AB1","TOOLONG","XY2"],"overlayStyle":"weird","overlayOpacity":250,
             "keybind":{"key":"O","mod":"shift","mod2":"ctrl"}}
            """);
        Assert.False(Directory.Exists(Settings.Dir));

        var notes = Migration.RunOnce();

        // Two files are copied, settings.json and the phrase list; the journal stays behind.
        Assert.Contains("brought 2 files across from VoiceLink - your microphone, key, profiles and phrase lists", notes);
        Assert.Contains("brought your WingLink settings across (pilot name, transparency, recent codes, overlay key) from "
                        + Path.Combine(Home, "Downloads", "WingLink"), notes);
        Assert.Equal("toggle", Settings.Load().Mode);
        Assert.True(File.Exists(Path.Combine(Settings.Dir, "phrases", "cessna.txt")));
        Assert.False(File.Exists(Path.Combine(Settings.Dir, "adopt-journal.json")));
        var s = AppSettings.Load();
        Assert.Equal((true, true, false, true), (s.MigratedVoiceLink, s.MigratedWingLink, s.CloseToTray, s.StartMinimised));
        // The unknown style falls back to "full", 250 is held to 100, and the modifiers come out
        // in a fixed order: ctrl, shift, then the key.
        Assert.Equal(("Ana", "full", 100, "ctrl+shift+o"), (s.PilotName, s.OverlayStyle, s.OverlayOpacity, s.OverlayKey.Spec));
        // The code too long is dropped and the order of the others kept.
        Assert.Equal(["AB1", "XY2"], s.RecentCodes);
        Assert.Equal(WingLink("WingLink"), s.WingLinkImportedFrom);

        // Once only: what changes later is not taken again.
        Write(WingLink("WingLink"), """{"pilotName":"Bo"}""");
        File.Delete(Path.Combine(Settings.Dir, "phrases", "cessna.txt"));
        Assert.Empty(Migration.RunOnce());
        Assert.Equal("Ana", AppSettings.Load().PilotName);
        Assert.False(File.Exists(Path.Combine(Settings.Dir, "phrases", "cessna.txt")));
    }

    [Fact]
    public void An_install_with_its_own_folder_keeps_it_and_a_search_that_finds_nothing_is_not_made_again()
    {
        Write(Path.Combine(Config, "VoiceLink", "settings.json"), """{"mode":"toggle"}""");
        Directory.CreateDirectory(Settings.Dir);
        new AppSettings { PilotName = "Mine" }.Save();

        // A settings folder that already holds ZENSAVIO's settings keeps them, and nothing is
        // copied from VoiceLink.
        Assert.Empty(Migration.RunOnce());
        Assert.False(File.Exists(Path.Combine(Settings.Dir, "settings.json")));
        var s = AppSettings.Load();
        // The WingLink search found nothing and is still marked as done, so the file written below
        // is never taken.
        Assert.Equal(("Mine", false, true), (s.PilotName, s.MigratedVoiceLink, s.MigratedWingLink));

        Write(WingLink("WingLink"), """{"pilotName":"Ana"}""");
        Assert.Empty(Migration.RunOnce());
        Assert.Equal("Mine", AppSettings.Load().PilotName);
    }

    [Fact]
    public void The_newest_WingLink_file_is_the_one_taken_and_one_with_nothing_usable_is_not_recorded()
    {
        Write(WingLink("Old"), """{"pilotName":"Old"}""");
        // Dated two days back, so the New file is the newest one and the only one taken.
        File.SetLastWriteTimeUtc(WingLink("Old"), DateTime.UtcNow.AddDays(-2));
        Write(WingLink("New"), """{"pilotName":"New","keybind":{"key":"F1","mod":"ctrl"}}""");

        Assert.Equal(["brought your WingLink settings across (pilot name) from " + Path.Combine(Home, "Downloads", "New")],
            Migration.RunOnce());
        var s = AppSettings.Load();
        // A key with a longer name than one character is not mapped.
        Assert.Equal(("New", false), (s.PilotName, s.OverlayKey.Chosen));

        // With no usable field there, nothing is recorded: null comes back, and neither the source
        // nor the style is touched.
        Write(WingLink("Empty"), """{"overlayStyle":"weird","recentCodes":[]}""");
        var none = new AppSettings();
        Assert.Null(Migration.ImportWingLink(WingLink("Empty"), none));
        Assert.Equal(("", "full"), (none.WingLinkImportedFrom, none.OverlayStyle));
        Write(WingLink("Decimal"), """{"overlayOpacity":62.6}""");
        Assert.NotNull(Migration.ImportWingLink(WingLink("Decimal"), none));
        // A decimal opacity is rounded: 62.6 becomes 63.
        Assert.Equal(63, none.OverlayOpacity);
        Write(WingLink("Broken"), "{");
        // A file that isn't valid JSON gives a message naming its path, rather than throwing.
        Assert.StartsWith("could not read the WingLink settings in " + WingLink("Broken"), Migration.ImportWingLink(WingLink("Broken"), none));
    }
}
