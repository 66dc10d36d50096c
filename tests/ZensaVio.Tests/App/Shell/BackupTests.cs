/*
 * Runs the move to a new PC end to end inside a settings folder of the test's own: Save writes the
 * folder into a zip, WhyNot says whether that zip will do, Stage leaves it for the next start, and
 * ApplyPending puts it back or sets it aside. The calls come in that order, as they would across
 * two starts. Zip builds hand-made backups so that broken, foreign and partly unwritable ones can
 * be tried. The zip path is shared by each test's steps and removed in Dispose.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using ZensaVio.App.Config;
using ZensaVio.Tests.VoiceLink;

namespace ZensaVio.Tests.App.Shell;

/// <summary>Moving to a new PC: the backup zip made, checked, staged, and put back at the next start;
/// one that is damaged or fails half way leaves the folder as it was and is set aside.</summary>
[Collection("VoiceLink folder")]
public class BackupTests : VoiceFolder
{
    /// <summary>
    /// A new name for each test instance, outside the settings folder so that Save never takes in
    /// its own output.
    /// </summary>
    readonly string _zip = Path.Combine(Path.GetTempPath(), "zv-backup-" + Guid.NewGuid().ToString("N") + ".zip");

    public override void Dispose()
    {
        // File.Delete does nothing when the file is missing, so tests that never made a zip still
        // clean up.
        File.Delete(_zip);
        base.Dispose();
    }

    static void Write(string rel, string text)
    {
        // Parent folders are made first so that nested paths such as profiles/cessna.json can be
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(At(rel))!);
        File.WriteAllText(At(rel), text);
    }

    static string Read(string rel) => File.ReadAllText(At(rel));

    /// <summary>A zip as Back up everything writes one, its entries stored as they are, in this order.</summary>
    void Zip(params (string name, string text)[] entries)
    {
        // Create mode opens the path with FileMode.CreateNew, so a test that builds a second zip
        // deletes the first beforehand.
        using var zip = ZipFile.Open(_zip, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Stored uncompressed so that each entry's text lies as-is in the file, which the
            // damaged-backup test relies on.
            using var o = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
            o.Write(Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>
    /// The marker entry WhyNot looks for: without it the zip is refused, and with another flavour
    /// it is taken as a backup of another edition.
    /// </summary>
    static readonly (string, string) Marker = ("zensavio-backup.txt", "A ZENSAVIO backup\nflavour: ZensaVio\n");

    [Fact]
    public void A_backup_made_here_is_put_back_at_the_next_start_keeping_this_PCs_own()
    {
        Write("zensavio.json", """{"pilotName":"Old PC"}""");
        Write("profiles/cessna.json", "{}");
        Write("dispatch.json", """{"draft":"EGLL EHAM","route":"kept"}""");
        Write("hangar.json", """{"reportId":"old-pc","library":"/no/such/library"}""");
        Write("zensavio.log", "a log line");
        Write("backups/before-next.zip", "older");
        // Four files go in: zensavio.json, the profile, dispatch.json and hangar.json; the log and
        // the backups folder are left out.
        Assert.Equal(4, MoveToNewPc.Save(Dir, _zip, "1.2.3"));
        Assert.Null(MoveToNewPc.WhyNot(_zip));

        // The new PC, with its own settings and id.
        Write("zensavio.json", """{"pilotName":"New PC"}""");
        Write("hangar.json", """{"reportId":"new-pc"}""");
        // Stage only leaves the zip for later; nothing in the folder changes until ApplyPending
        // runs at the next start.
        MoveToNewPc.Stage(Dir, _zip);
        var done = MoveToNewPc.ApplyPending(Dir);

        Assert.NotNull(done);
        Assert.False(done.Failed);
        Assert.StartsWith("put back a backup: 4 files (what was here before is in backups", done.Text);
        // The one add-on folder is the old PC's library path, which does not exist here.
        Assert.EndsWith("; 1 add-on folder from the old PC not found here, so ZENSAVIO looks for the sim's own", done.Text);
        Assert.Equal("""{"pilotName":"Old PC"}""", Read("zensavio.json"));
        Assert.True(File.Exists(At("profiles/cessna.json")));
        var dispatch = JsonNode.Parse(Read("dispatch.json"))!.AsObject();
        // The route is kept from the backup while the draft is dropped.
        Assert.Equal(("kept", false), ((string?)dispatch["route"], dispatch.ContainsKey("draft")));
        var hangar = JsonNode.Parse(Read("hangar.json"))!;
        // This PC's own report id stays, and the library not found here is emptied.
        Assert.Equal(("new-pc", ""), ((string?)hangar["reportId"], (string?)hangar["library"]));
        Assert.True(File.Exists(At(MoveToNewPc.RestoredAt)));
        Assert.False(File.Exists(At(MoveToNewPc.Pending)));
        // The staged zip and any working folder are gone, leaving only the note that a restore
        // happened.
        Assert.Empty(Directory.GetDirectories(Dir, "restore-pending*"));
        // What was here before is kept.
        string before = Directory.GetFiles(At("backups"), "before-restore-*.zip").Single();
        using (var kept = ZipFile.OpenRead(before))
        using (var r = new StreamReader(kept.GetEntry("zensavio.json")!.Open()))
            Assert.Equal("""{"pilotName":"New PC"}""", r.ReadToEnd());
        // Nothing staged, nothing to do.
        Assert.Null(MoveToNewPc.ApplyPending(Dir));
    }

    [Fact]
    public void Only_a_whole_backup_of_this_edition_with_settings_in_it_will_do()
    {
        // The checks come in turn: a readable zip, the marker, the same edition, settings at the
        // top, and only paths inside the folder.
        File.WriteAllText(_zip, "not a zip");
        Assert.Equal("That file isn't a zip that can be read.", MoveToNewPc.WhyNot(_zip));
        File.Delete(_zip);
        Zip(("zensavio.json", "{}"));
        Assert.Equal("That zip wasn't made by ZENSAVIO's Back up everything.", MoveToNewPc.WhyNot(_zip));
        File.Delete(_zip);
        Zip(("zensavio-backup.txt", "flavour: ZensaVioDev\n"), ("zensavio.json", "{}"));
        Assert.StartsWith("That backup was made by ZENSAVIO DEV and this is ZENSAVIO.", MoveToNewPc.WhyNot(_zip));
        File.Delete(_zip);
        // zensavio.json inside a subfolder doesn't count as the settings.
        Zip(Marker, ("profiles/zensavio.json", "{}"));
        Assert.Equal("That backup has no settings in it.", MoveToNewPc.WhyNot(_zip));
        File.Delete(_zip);
        // settings.json counts as settings, so the check goes on and stops at the path that climbs
        // out of the folder.
        Zip(Marker, ("settings.json", "{}"), ("../outside.json", "{}"));
        Assert.Equal("That backup has paths in it ZENSAVIO won't write.", MoveToNewPc.WhyNot(_zip));
    }

    [Fact]
    public void A_damaged_backup_changes_nothing_and_is_set_aside()
    {
        Write("zensavio.json", """{"pilotName":"New PC"}""");
        Zip(Marker, ("settings.json", "{}"), ("zensavio.json", """{"pilotName":"Old PC"}"""));
        // One entry's bytes no longer match what the zip recorded for it.
        var bytes = File.ReadAllBytes(_zip);
        // ASCII decoding gives one character per byte, so this index is the byte offset of the
        // stored text, which is there to find because nothing was compressed.
        int at = Encoding.ASCII.GetString(bytes).IndexOf("Old PC", StringComparison.Ordinal);
        // The entry's bytes no longer match its recorded checksum, so reading it throws
        // InvalidDataException.
        bytes[at] = (byte)'B';
        File.WriteAllBytes(_zip, bytes);
        MoveToNewPc.Stage(Dir, _zip);

        var failed = MoveToNewPc.ApplyPending(Dir);

        Assert.True(failed!.Failed);
        Assert.StartsWith("the backup could not be put back, so nothing was changed: InvalidDataException", failed.Text);
        Assert.Equal("""{"pilotName":"New PC"}""", Read("zensavio.json"));
        Assert.False(File.Exists(At("settings.json")));
        Assert.False(File.Exists(At(MoveToNewPc.Pending)));
        // The staged zip is renamed aside as failed rather than left pending, so the next start
        // ignores it.
        Assert.Single(Directory.GetFiles(Dir, "restore-pending.failed-*.zip"));
        Assert.Empty(Directory.GetDirectories(Dir, "restore-pending*"));
        // It is not tried again at the next start.
        Assert.Null(MoveToNewPc.ApplyPending(Dir));
    }

    [Fact]
    public void A_backup_that_fails_half_way_in_is_rolled_back()
    {
        Write("zensavio.json", """{"pilotName":"New PC"}""");
        // A folder stands where the backup's last file would go.
        Directory.CreateDirectory(At("blocked.json"));
        Zip(Marker, ("zensavio.json", """{"pilotName":"Old PC"}"""), ("new.json", "{}"), ("blocked.json", "{}"));
        MoveToNewPc.Stage(Dir, _zip);

        var failed = MoveToNewPc.ApplyPending(Dir);

        Assert.True(failed!.Failed);
        Assert.Contains("(what had gone in was put back as it was)", failed.Text);
        // The settings file overwritten earlier in the run holds this PC's text again and the file
        // the run added is gone.
        Assert.Equal("""{"pilotName":"New PC"}""", Read("zensavio.json"));
        Assert.False(File.Exists(At("new.json")));
        Assert.Single(Directory.GetFiles(Dir, "restore-pending.failed-*.zip"));
        Assert.Empty(Directory.GetDirectories(Dir, "restore-pending*"));
    }
}
