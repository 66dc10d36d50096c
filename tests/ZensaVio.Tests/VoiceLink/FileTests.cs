/*
 * Each test runs alone in a fresh folder from VoiceFolder and exercises Settings, ProfileSet,
 * Backups, SeedSplitter and UserLists on real files there. The tests cover round trips through
 * disk and a file locked by another handle. They also cover broken files brought back from the
 * newest backup that reads, or set aside, and backups being taken, listed and restored. A shipped
 * phrase list is split into one list per profile, and single settings are read and written by
 * name. LoadNote is static and carries the last load's message.
 */
using VoiceLink;
using VoiceLink.Config;
using VoiceLink.Speech;

namespace ZensaVio.Tests.VoiceLink;

/// <summary>Settings, profiles and phrase lists kept on disk: saved, read back, and what happens
/// to a file another program holds or one that will not read.</summary>
[Collection("VoiceLink folder")]
public class FileTests : VoiceFolder
{
    [Fact]
    public void Settings_and_profiles_are_saved_and_read_back_and_the_profile_follows_the_program_in_front()
    {
        var s = Settings.Load();
        // A first load from the empty folder reads defaults and leaves no note.
        Assert.Null(Settings.LoadNote);
        s.Mode = "toggle";
        s.Ptt = new PttKey { Vk = 0x70, Mods = ["ctrl"] };
        s.Save();
        var back = Settings.Load();
        // Spec writes the modifiers, then the lower-case key name: 0x70 with ctrl gives ctrl+f1.
        Assert.Equal(("toggle", "ctrl+f1"), (back.Mode, back.Ptt.Spec));

        var profiles = ProfileSet.Load();
        // NewId lower-cases the name, turns the space into a dash and drops the "!".
        var id = profiles.NewId("X-Plane 12!");
        Assert.Equal("x-plane-12", id);
        profiles.Profiles.Add(new Profile { Id = id, Name = "X-Plane", Processes = ["X-Plane"], File = "commands-" + id + ".json" });
        profiles.Profiles.RemoveAll(p => p.Id == "msfs2020");
        profiles.Removed.Add("msfs2020");
        profiles.Active = id;
        profiles.Save();

        profiles = ProfileSet.Load();
        Assert.Equal(["msfs2024", "x-plane-12"], profiles.Profiles.Select(p => p.Id));
        // PathOf joins the settings folder and the profile's File name.
        Assert.Equal(("X-Plane", At("commands-x-plane-12.json")), (profiles.Current!.Name, profiles.PathOf(profiles.Current)));
        // Process names match ignoring case, and the ".exe" of the process name is not needed in
        // Processes, as "X-Plane.exe" finds "X-Plane".
        Assert.Equal("msfs2024", profiles.ForProcess("flightsimulator2024.exe")!.Id);
        Assert.Equal(id, profiles.ForProcess("X-Plane.exe")!.Id);
        Assert.Null(profiles.ForProcess("notepad.exe"));
        // The key stays here only for ZENSAVIO itself and the profile's own programs.
        Assert.True(Engine.KeepKey("FlightSimulator2024.exe", "ZensaVio.exe", profiles.ForProcess("FlightSimulator2024.exe")));
        // ZensaVio's own process is matched ignoring case, even for a profile whose programs do
        // not include it.
        Assert.True(Engine.KeepKey("zensavio.exe", "ZensaVio.exe", profiles.Current));
        Assert.False(Engine.KeepKey("notepad.exe", "ZensaVio.exe", profiles.Current));
    }

    [Fact]
    public void A_settings_file_another_program_holds_is_left_alone_until_it_reads()
    {
        new Settings { Mode = "toggle" }.Save();
        Settings held;
        // FileShare.None keeps Load from reading the file, so it falls back to the defaults (mode
        // hold) and says so in LoadNote.
        using (new FileStream(At("settings.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            held = Settings.Load();
            Assert.Equal("hold", held.Mode);
            Assert.Contains("was in use", Settings.LoadNote);
        }
        // The defaults in use for the run are never saved over the pilot's file.
        held.Save();
        Assert.Equal("toggle", Settings.Load().Mode);
        Assert.Null(Settings.LoadNote);
        // After a load that read the file and cleared the note, the same object's save does write,
        // and hold replaces toggle.
        held.Save();
        Assert.Equal("hold", Settings.Load().Mode);
    }

    [Fact]
    public void A_broken_file_is_put_back_from_the_newest_backup_that_reads_or_else_set_aside()
    {
        new Settings { Mode = "toggle" }.Save();
        // Take returns the new backup's name. This first backup holds the good settings.
        var first = Backups.Take("start", null);
        File.WriteAllText(At("settings.json"), "{ not json");
        Backups.Take("auto", null);   // a newer backup, of the broken file

        // The newest backup holds the broken copy and is passed over, so the settings come from
        // "first". The unreadable text is kept as settings.json.unreadable.
        var s = Settings.Load();
        Assert.Equal("toggle", s.Mode);
        Assert.EndsWith("put back the copy from backup " + first, Settings.LoadNote);
        Assert.Equal("{ not json", File.ReadAllText(At("settings.json.unreadable")));

        // "null" parses as JSON but gives no profiles. Neither backup above holds a profiles.json,
        // so the defaults come back and the file is set aside.
        File.WriteAllText(At("profiles.json"), "null");
        Assert.Equal(["msfs2020", "msfs2024"], ProfileSet.Load().Profiles.Select(p => p.Id));
        Assert.Contains("no backup of it reads", ProfileSet.LoadNote);
        Assert.True(File.Exists(At("profiles.json.unreadable")));
    }

    [Fact]
    public void A_backup_is_listed_described_and_restored_after_what_it_replaces_is_backed_up()
    {
        File.WriteAllText(At("commands-msfs2024.json"), "old");
        File.WriteAllText(At("zensavio.json"), "app");
        // The extra names are backed up beside the folder's own files; missing.json does not
        // exist, so only two files end up restorable.
        var name = Backups.Take("upgrade-1.0-to-1.1", null, ["zensavio.json", "missing.json"]);
        File.WriteAllText(At("commands-msfs2024.json"), "new");

        // Restore returns the number of files put back. It first takes a "before-restore" backup,
        // which holds the "new" text.
        Assert.Equal(2, Backups.Restore(name, null));
        Assert.Equal("old", File.ReadAllText(At("commands-msfs2024.json")));
        var list = Backups.List(null).ToList();
        // List gives the newest backup first.
        Assert.Equal(["before-restore", "upgrade-1.0-to-1.1"], list.Select(b => b.Reason));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Backups.Root, list[0].Name, "commands-msfs2024.json")));
        Assert.Equal("before the upgrade from 1.0 to 1.1", Backups.Describe(list[1].Reason));
        Assert.Throws<DirectoryNotFoundException>(() => Backups.Restore("nothing", null));

        // A backup is due only once the last one for the reason is old enough.
        Backups.TakeIfDue("auto", TimeSpan.FromMinutes(20), null);
        // The second call falls within 20 minutes of the first, so no second "auto" backup is
        // taken.
        Backups.TakeIfDue("auto", TimeSpan.FromMinutes(20), null);
        Assert.Single(Backups.List(null), b => b.Reason == "auto");
    }

    [Fact]
    public void A_phrase_list_that_will_not_read_comes_back_from_a_backup_and_a_shipped_list_is_split_by_profile()
    {
        var profiles = ProfileSet.Default();
        var seed = new CommandSet
        {
            Commands =
            [
                new Command { Id = "gear", Phrases = ["gear up"], Action = new() { Keys = "g" } },
                new Command { Id = "fs24", Sim = "msfs2024", Phrases = ["pushback"], Action = new() { Keys = "shift+p" } },
            ],
        };
        // Split writes a list for each profile that has none and returns those profiles' names.
        // The command marked for msfs2024 goes to that profile's list, and the unmarked "gear"
        // goes with it.
        Assert.Equal(["Flight Simulator 2020", "Flight Simulator 2024"], SeedSplitter.Split(seed, profiles));
        var path = profiles.PathOf(profiles.Profiles[1]);
        Assert.Equal(["gear", "fs24"], CommandSet.Load(path).Commands.Select(c => c.Id));
        // A profile that has its list already keeps it.
        Assert.Empty(SeedSplitter.Split(seed, profiles));

        var said = new List<string>();
        // This backup is taken after the split, so it holds the readable msfs2024 list.
        Backups.Take("start", null);
        File.WriteAllText(path, "[1, 2");
        // UserLists.Load reports the broken file once as a warning and returns the two commands
        // from the backup.
        var set = UserLists.Load(path, (level, text) => said.Add(level + ": " + text));
        Assert.Equal(2, set.Commands.Count);
        Assert.StartsWith("warn: commands-msfs2024.json could not be read", Assert.Single(said));
    }

    [Fact]
    public void One_setting_is_read_from_the_saved_file_by_name_and_one_is_set_by_name()
    {
        // The name is not set yet, so the given default comes back.
        Assert.Equal("C:\\MSFS", Settings.Value("SimFolder", "C:\\MSFS"));
        var s = new Settings();
        // SaveTo writes the one value to the file at once and returns a line saying what it is
        // now.
        Assert.Equal("SimFolder is now D:\\Sims", s.SaveTo("SimFolder", "D:\\Sims"));
        Assert.Equal("acceptAt is now 0.8", s.SaveTo("acceptAt", "0.8"));
        Assert.Equal("Mode is now toggle", s.SaveTo("Mode", "toggle"));
        // Names are matched ignoring case: "simfolder" finds SimFolder.
        Assert.Equal("D:\\Sims", Settings.Value("simfolder"));
        Assert.Equal("0.8", Settings.Value("acceptAt"));
        // Kept through a load and a save of the whole file.
        Settings.Load().Save();
        Assert.Equal("D:\\Sims", Settings.Value("SimFolder"));
        Assert.Equal(0.8f, Settings.Load().AcceptAt);

        // An empty value removes the setting: AcceptAt falls back to 0.75, and Value falls back to
        // the default given.
        s.SaveTo("acceptAt", "");
        s.SaveTo("SimFolder", "");
        Assert.Equal((0.75f, "none"), (Settings.Load().AcceptAt, Settings.Value("SimFolder", "none")));
    }
}
