using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZensaVio.App.Config;

/// <summary>What turns up inside a ZENSAVIO settings folder, and the judgement calls about it.</summary>
public static class MoveToNewPc
{
    /// <summary>The backup the new PC has been handed, waiting until the next time ZENSAVIO starts to be put back. Put back then and not now, because the folder it belongs in belongs to the old PC while the new one is running.</summary>
    public const string Pending = "restore-pending.zip";

    /// <summary>A note left where a backup has been put back, read out in the main window until someone acts on it.</summary>
    public const string RestoredAt = "restored-at.txt";

    /// <summary>The backup's first line when ZENSAVIO made it. Older backups don't have one, and those are taken as ZensaVio's.</summary>
    private const string Marker = "zensavio-backup.txt";

    /// <summary>The line that ties a backup to the edition that made it, in the settings files as well as the zip.</summary>
    private const string FlavourLine = "flavour: ";

    /// <summary>True for anything that stays where it is when a backup is taken, because the backup is being taken out of it and putting it back would point somewhere that isn't here.</summary>
    private static bool Left(string relative)
    {
        // Both separators are split on, so a relative path from either a Windows folder or a zip
        // entry is judged the same way; any folder along the path can put the whole file out.
        var parts = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A folder that behaves the same on every PC, gets filled from the world, or only means something on the PC it was left on.
        if (parts.Any(p => Skip.Contains(p)) || parts.Any(p => p.StartsWith("restore-pending", StringComparison.OrdinalIgnoreCase))) return true;
        // The last part is the file's own name; for a path with no separator it is the whole
        // string.
        var name = parts[^1];
        // One that's being written to rather than settled: captured mid-write it comes back clipped. It's remade next write.
        if (Migration.InFlight(name)) return true;
        // Left from earlier runs (rotated logs, a .bak no longer wanted, files holding someone else's settings) as much as what this PC holds now, so copying them brings yesterday's back.
        return name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".unreadable", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".part", StringComparison.OrdinalIgnoreCase) || name.Contains(".log.", StringComparison.OrdinalIgnoreCase) || name.Contains(".bak", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Write a zip of what is in there. It is written to one side, only taken over when it is whole, and a failure leaves what was there before. <paramref name="version"/> is put in the file, so it's known which build a backup was taken with; <paramref name="flavour"/> says which ZENSAVIO, so the wrong one can't be handed it.
    /// </summary>
    public static int Save(string dir, string zipPath, string version, string? flavour = null)
    {
        flavour ??= "ZensaVio";
        // Written beside the target under ".part", a name Left always skips, so a half-made zip is
        // never itself backed up.
        var part = zipPath + ".part";
        var kept = 0;
        try
        {
            // A .part from an earlier run that died is cleared first, because
            // ZipArchiveMode.Create would not open over it.
            if (File.Exists(part)) File.Delete(part);
            using (var zip = System.IO.Compression.ZipFile.Open(part, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (var full in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(dir, full);
                    if (Left(rel)) continue;
                    try
                    {
                        byte[] bytes;
                        // ReadWrite and Delete sharing let a file another program still has open
                        // be read; it goes through memory so dispatch.json can be changed before
                        // it goes in.
                        using (var src = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            using var ms = new MemoryStream();
                            src.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                        // The loaded plan in dispatch.json belongs to this PC's flight, so it's taken out of the copy; the rest of the file goes in as it is.
                        if (rel.Equals("dispatch.json", StringComparison.OrdinalIgnoreCase)) bytes = WithoutPlan(bytes);
                        // Zip entries always use '/', so a backup made on Windows reads back
                        // anywhere.
                        var entry = zip.CreateEntry(rel.Replace('\\', '/'), System.IO.Compression.CompressionLevel.Optimal);
                        using var o = entry.Open();
                        o.Write(bytes);
                        kept++;
                    }
                    // One file caught mid-write or holding another program shut must not cost the rest; it's named, and a backup with one file out of date is still recovery where it previously had nothing.
                    catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"app: a file was left out of the backup: {rel}: {e.GetType().Name}: {e.Message}"); }
                }
                // Content rather than just the name, because the zip's own name doesn't survive being copied or renamed.
                using (var tag = new StreamWriter(zip.CreateEntry(Marker).Open()))
                {
                    tag.WriteLine($"A ZENSAVIO backup, made by {version} on {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC, {kept} files.");
                    tag.WriteLine(FlavourLine + flavour);
                }
            }
            // The move only comes after the zip is disposed and its central directory written;
            // overwrite=true replaces an older backup in one step.
            File.Move(part, zipPath, true);
            return kept;
        }
        catch (Exception)
        {
            // A partial zip would pass for a good one by its size, so it's removed rather than left where the next start would take it.
            try { if (File.Exists(part)) File.Delete(part); }
            catch (Exception ce) { System.Diagnostics.Trace.TraceWarning($"app: a half-written backup could not be removed: {part}: {ce.GetType().Name}: {ce.Message}"); }
            // The error still goes up to the caller after the .part is gone; ApplyPending relies
            // on this to stop before it touches anything.
            throw;
        }
    }

    /// <summary>Everything except the plan, out of a copy of dispatch.json that's bound for the backup.</summary>
    private static byte[] WithoutPlan(byte[] json)
    {
        try
        {
            // Anything that isn't a JSON object (an array, a bare value) goes in untouched.
            if (JsonNode.Parse(json) is not JsonObject o) return json;
            // The keys are copied to a list first, because removing from a JsonObject while
            // enumerating it would throw.
            foreach (var k in o.Select(p => p.Key).Where(k => k is "draft" or "pln" or "planSource" or "planLoadedAt").ToList()) o.Remove(k);
            return System.Text.Encoding.UTF8.GetBytes(o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (JsonException) { return json; }
    }

    /// <summary>How a flavour is named to a person reading the paragraph, reusing the wordmark's turn.</summary>
    private static string Shown(string flavour) =>
        flavour.Equals("ZensaVioDev", StringComparison.OrdinalIgnoreCase) ? "ZENSAVIO DEV" : "ZENSAVIO";

    /// <summary>What's wrong with a backup, or <c>null</c> when it will do. It has to come from ZENSAVIO's "Back up everything": a zip with settings.json in it could just be someone's unzipped copy of their own.</summary>
    public static string? WhyNot(string zipPath, string? flavour = null)
    {
        flavour ??= "ZensaVio";
        try
        {
            // OpenRead throws InvalidDataException for a file that isn't a zip; a missing file
            // throws otherwise and is not caught here.
            using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
            var made = zip.GetEntry(Marker);
            if (made is null) return "That zip wasn't made by ZENSAVIO's Back up everything.";
            // Edition before anything else, so a backup from the other edition reads as that and not as a problem with the file.
            string? from = null;
            using (var r = new StreamReader(made.Open()))
                for (var line = r.ReadLine(); line is not null; line = r.ReadLine())
                    if (line.StartsWith(FlavourLine, StringComparison.Ordinal)) from = line[FlavourLine.Length..].Trim();
            // An empty or absent flavour line counts as a match, which is how older backups
            // without one still go in.
            if (from is { Length: > 0 } && !from.Equals(flavour, StringComparison.OrdinalIgnoreCase))
                return $"That backup was made by {Shown(from)} and this is {Shown(flavour)}. Put it back in {Shown(from)}, or make a new backup here.";
            // Only top-level entries count; a settings file in a subfolder doesn't satisfy this.
            if (zip.Entries.All(e => e.FullName is not ("zensavio.json" or "settings.json"))) return "That backup has no settings in it.";
            // Refused rather than skipped, so a zip with a path leaving the folder is never partly
            // used.
            if (zip.Entries.Any(e => e.FullName.Contains("..") || Path.IsPathRooted(e.FullName))) return "That backup has paths in it ZENSAVIO won't write.";
            return null;
        }
        catch (InvalidDataException) { return "That file isn't a zip that can be read."; }
    }

    /// <summary>Set the backup where this folder can find it at the next start. It travels as one file rather than unpacked, and is checked and put back by <see cref="ApplyPending"/>.</summary>
    public static void Stage(string dir, string zipPath) => File.Copy(zipPath, Path.Combine(dir, Pending), true);

    /// <summary>Put a staged backup back, if there is one. <c>null</c> when nothing was staged: that's every start after the first one of a backup being handed over.</summary>
    public static Outcome? ApplyPending(string dir, string? flavour = null)
    {
        flavour ??= "ZensaVio";
        var pending = Path.Combine(dir, Pending);
        if (!File.Exists(pending)) return null;

        // Local time, second resolution; the staging folder, the copy kept and a failed zip from
        // the same attempt share this stamp.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var sep = Path.DirectorySeparatorChar;
        // The trailing separator makes the prefix test below exact: "C:\a" would otherwise accept
        // "C:\ab\x".
        var root = Path.GetFullPath(dir).TrimEnd(sep) + sep;
        var staging = Path.Combine(dir, "restore-pending.staging-" + stamp);
        var stagingRoot = Path.GetFullPath(staging).TrimEnd(sep) + sep;
        var kept = Path.Combine(dir, "backups", "before-restore-" + stamp + ".zip");
        // Read before any file is overwritten, since the restored hangar.json would carry the
        // other PC's id.
        var idOnThisPc = ReportIdIn(Path.Combine(dir, "hangar.json"));
        var moved = new List<(string entry, string target, string staged, bool existed)>();
        var made = false;
        int n = 0;
        try
        {
            var notWhole = WhyNot(pending, flavour);
            // Nothing has been changed yet, so Failed can truthfully say so.
            if (notWhole is not null) return Failed(dir, pending, staging, stamp, notWhole);
            // The copy of what's overwritten goes in first, because a backup that didn't restore cleanly isn't what putting it back was for.
            Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
            // If this throws, made stays false and moved is empty, so the catch sets the pending
            // zip aside without a rollback.
            Save(dir, kept, "the copy taken before a backup was put back", flavour);
            made = true;
            // Read out and checked before anything over here is touched: an entry that didn't come back at its recorded size cost nothing to find out.
            var read = new List<(string rel, string staged)>();
            using (var zip = System.IO.Compression.ZipFile.OpenRead(pending))
            {
                foreach (var e in zip.Entries)
                {
                    // Trailing '/' or '\' marks a folder entry, which has no bytes to extract.
                    if (e.FullName == Marker || e.FullName.EndsWith('/') || e.FullName.EndsWith('\\')) continue;   // the label, and the folder entries that only say a folder exists
                    var rel = e.FullName.Replace('/', sep).Replace('\\', sep);
                    if (Left(rel)) continue;
                    var src = Path.GetFullPath(Path.Combine(staging, rel));
                    // Compared ignoring case, as Windows paths are; such an entry is dropped
                    // silently rather than failing the restore.
                    if (!src.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase)) continue;   // one with ".." in it: a zip made by and for this PC doesn't, but one that's wrong shouldn't be able to write outside the folder anyway
                    Directory.CreateDirectory(Path.GetDirectoryName(src)!);
                    e.ExtractToFile(src, true);
                    // The container can pass CRC checks while the file inside was cut short, and a hangar state file that lost its end is the damage this exists to prevent.
                    if (new FileInfo(src).Length != e.Length || Crc32(src) != e.Crc32) throw new InvalidDataException(e.FullName + " did not read back whole");
                    read.Add((rel, src));
                }
            }
            foreach (var (rel, src) in read)
            {
                var target = Path.GetFullPath(Path.Combine(dir, rel));
                // A second check against the settings folder itself, the same rule as for staging.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                // Whether the file was there decides its rollback: a new one is moved back out, an
                // old one is rewritten from the copy kept.
                var existed = File.Exists(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Staging sits inside dir, so this is a rename on one volume rather than a copy.
                File.Move(src, target, true);
                moved.Add((rel, target, src, existed));
                n++;
            }
        }
        catch (Exception e)
        {
            // Files already over here are put back rather than described over: a restore that failed half way has still changed the folder. The copy taken just above is where they all are again.
            var rolledBack = moved.Count == 0 ? "" : RollBack(made ? kept : null, moved);
            // The pending zip is renamed to a failed name here, so the next start doesn't try it
            // again.
            return Failed(dir, pending, staging, stamp, e.GetType().Name + ": " + e.Message + rolledBack);
        }
        // It stays where it is until every file is back in place - that's what keeps a restore that can't finish retryable at the next start.
        try
        {
            // Only reached once every file is in place; the pending zip going is what marks the
            // restore as done.
            File.Delete(pending);
            Directory.Delete(staging, true);
        }
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning("app: the staged backup could not be tidied away after it went in: " + e.GetType().Name + ": " + e.Message); }

        // Round-trip "o" format in UTC, so the note reads the same on any culture.
        try { var note = Path.Combine(dir, RestoredAt); File.WriteAllText(note, DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)); }
        // The note failing to land costs a line and not the restore.
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"app: {RestoredAt} could not be written: {e.GetType().Name}: {e.Message}"); }
        string foldersNote;
        // Runs after the restore, so paths from the old PC are checked against this PC's disk.
        try { foldersNote = CheckHangarFolders(Path.Combine(dir, "hangar.json")); }
        // Without the check the add-on folders may still be out of reach the first time someone opens the Hangar; losing this sentence costs nothing that restoring didn't already decide.
        catch (Exception e) { foldersNote = $"; the add-on folders could not be checked ({e.GetType().Name}: {e.Message}), so ZENSAVIO will look for them itself"; }
        // Comes after CheckHangarFolders, which rewrites hangar.json too; doing it the other way
        // round would still work, as each reads the file fresh.
        try { KeepReportId(Path.Combine(dir, "hangar.json"), idOnThisPc); }
        // The report id is the one thing that has to stay this PC's own (see ReportIdIn), so failing to set it is said out loud.
        catch (Exception e) { foldersNote += $"; the add-ons' report id could not be set for this PC ({e.GetType().Name}: {e.Message})"; }
        return new Outcome($"put back a backup: {n} files (what was here before is in backups\\{Path.GetFileName(kept)})" + foldersNote, false);
    }

    /// <summary>
    /// Set a pending backup aside so the next attempt doesn't reach for it again, and so there is something to ask for when the answer is wanted. Nothing over here was changed before this is called, and it says that.
    /// </summary>
    private static Outcome Failed(string dir, string pending, string staging, string stamp, string why)
    {
        var name = "restore-pending.failed-" + stamp + ".zip";
        // Trimmed so the sentence built below doesn't end in "..".
        why = why.TrimEnd('.', ' ');
        // overwrite=true because two failures in the same second would share a name.
        try { File.Move(pending, Path.Combine(dir, name), true); }
        catch (Exception e) { why += $"; and it could not be set aside ({e.GetType().Name}: {e.Message})"; }
        try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"app: a backup's read-out folder could not be removed: {staging}: {e.GetType().Name}: {e.Message}"); }
        return new Outcome($"the backup could not be put back, so nothing was changed: {why}. It was set aside as {name} in the settings folder.", true);
    }

    /// <summary>Put the files that had been moved (see <see cref="ApplyPending"/>) back where they were, out of the copy taken just before, so a new file goes back to not existing and an old one back to what it was. Nothing that can raise is let out of this: a half-rollback is recovered from by putting back the copy by hand, which is what it says. Returns what to add to that sentence.</summary>
    private static string RollBack(string? kept, List<(string entry, string target, string staged, bool existed)> moved)
    {
        int lost = 0;
        System.IO.Compression.ZipArchive? copy = null;
        try
        {
            // With no copy kept, every file that had existed counts as lost.
            if (kept is not null && File.Exists(kept)) copy = System.IO.Compression.ZipFile.OpenRead(kept);
            // Undone newest first, the reverse of the order they went in.
            foreach (var m in moved.Reverse<(string entry, string target, string staged, bool existed)>())
                try
                {
                    // A file the restore added is moved back into staging, so the folder is as it
                    // was; staging is deleted later by Failed.
                    if (!m.existed) { File.Move(m.target, m.staged, true); continue; }
                    var e = copy?.GetEntry(m.entry.Replace('\\', '/'));
                    // An entry absent from the copy was itself left out of the backup (by Left or
                    // a read failure), so it can't be restored and is counted.
                    if (e is not null) e.ExtractToFile(m.target, true); else lost++;
                }
                catch (Exception e) { lost++; System.Diagnostics.Trace.TraceError($"app: a file could not be put back as it was: {m.target}: {e.GetType().Name}: {e.Message}"); }
        }
        finally { copy?.Dispose(); }
        // Example: lost = 2 gives " (2 files could not be put back as it was: ...)".
        return lost == 0 ? " (what had gone in was put back as it was)" : $" ({lost} file{(lost == 1 ? "" : "s")} could not be put back as it was: the copy in backups has them)";
    }

    /// <summary>The report id this PC has, out of the hangar settings it has (<c>null</c> when there's nothing there to read one out of) - read before a restore and written back after, because <c>reportId</c> is this PC's identity and the file that holds it travels in the backup. Missing or unreadable is the same as there being none.</summary>
    private static string? ReportIdIn(string hangarJson)
    {
        try
        {
            if (!File.Exists(hangarJson)) return null;
            // A reportId that is a number or object reads as none.
            return (JsonNode.Parse(File.ReadAllText(hangarJson)) as JsonObject)?["reportId"] is JsonValue v1 && v1.TryGetValue<string>(out var s) ? s : null;
        }
        // Failing to read it out leaves nothing to lose - the restore still goes through.
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning("app: this PC's report id could not be read before a put back: " + e.GetType().Name + ": " + e.Message); return null; }
    }

    /// <summary>Set <c>reportId</c> to this PC's own again (<paramref name="thisPcsId"/> <c>null</c> when there was none, which is written as <c>""</c>), so a restored hangar.json doesn't keep the other PC's id. Left alone when there's nothing to change, including when there was no id and the file has none either.</summary>
    public static void KeepReportId(string hangarJson, string? thisPcsId)
    {
        // A file that doesn't parse throws here; the caller turns that into a sentence.
        if (File.Exists(hangarJson) is false || JsonNode.Parse(File.ReadAllText(hangarJson)) is not JsonObject hangarFile) return;
        var wantId = thisPcsId ?? "";
        if (hangarFile["reportId"] is JsonValue v && v.TryGetValue<string>(out var onFile) && onFile == wantId) return;
        // A missing key and no id to keep are already the same thing, so the file isn't rewritten.
        if (hangarFile["reportId"] is null && wantId.Length == 0) return;
        hangarFile["reportId"] = wantId;
        VoiceLink.Config.SafeFile.Write(hangarJson, hangarFile.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Where the chosen add-ons live, and whether each place is still there. A settings folder that travels between PCs carries paths that point at the old PC's disk. A place that's gone is taken out rather than left to point at nothing. Says out loud when it took some out; blank when everything was still there.
    /// </summary>
    public static string CheckHangarFolders(string hangarJson)
    {
        if (!File.Exists(hangarJson)) return "";
        if (JsonNode.Parse(File.ReadAllText(hangarJson)) is not JsonObject f) return "";
        var gone = new List<string>();
        // Iterated over a copy, because library is assigned into f during the loop.
        foreach (var (key, node) in f.ToList())
        {
            // The library folder the add-ons are found in.
            if (key.Equals("library", StringComparison.OrdinalIgnoreCase) && node is JsonValue lib && lib.TryGetValue<string>(out var libPath) && libPath.Length > 0 && !Directory.Exists(libPath))
            // "" rather than another folder: the one that was there belongs to the other PC's disk.
            { f[key] = ""; gone.Add(libPath); }
            // The chosen-folder maps: each folder that isn't here is taken out of its map.
            if ((key.Equals("communityChosen", StringComparison.OrdinalIgnoreCase) || key.Equals("packagesChosen", StringComparison.OrdinalIgnoreCase))
                && node is JsonObject map)
                foreach (var (folderKey, folderNode) in map.ToList())
                    if (folderNode is JsonValue v && v.TryGetValue<string>(out var folder) && !Directory.Exists(folder))
                    { map.Remove(folderKey); gone.Add(folder); }
        }
        // Nothing removed means nothing written, so an untouched file keeps its formatting.
        if (gone.Count == 0) return "";
        VoiceLink.Config.SafeFile.Write(hangarJson, f.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return $"; {gone.Count} add-on folder{(gone.Count == 1 ? "" : "s")} from the old PC not found here, so ZENSAVIO looks for the sim's own";
    }

    /// <summary>
    /// Reflected CRC-32 (polynomial 0xEDB88320, start and final xor all ones), the form the zip
    /// format records, so it compares directly with ZipArchiveEntry.Crc32.
    /// </summary>
    private static uint Crc32(string path)
    {
        uint crc = 0xFFFFFFFFu;
        // 80 KiB buffer, so large files aren't read into memory at once.
        var buf = new byte[81920];
        using var fs = File.OpenRead(path);
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            for (int i = 0; i < n; i++) crc = CrcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
    /// <summary>
    /// Matched ignoring case against each part of a relative path, so a folder or file name
    /// anywhere in the path counts.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
    {
        "airports.json", "places.json",
        "backups", "WebView2", "recording.partial", ".trash",
        // A journal written while work is under way, so it's on disk in the off-moment the backup is read
        "adopt-journal.json",
        // Planning help belonging to this PC's flight
        "dispatch-ofp.txt",
        // Left by a backup that was put back, so a backup of the new PC would say it had just been done
        "restored-at.txt",
    };
    /// <summary>
    /// Built on first use; two threads racing here would each build the same table, so either
    /// result is right.
    /// </summary>
    private static uint[]? crcTable;
    private static uint[] CrcTable => crcTable ??= Enumerable.Range(0, 256).Select(i =>
    {
        uint v = (uint)i;
        // One byte's worth of shifts: eight steps, xoring the polynomial in whenever the bit
        // shifted out is 1.
        for (int k = 0; k < 8; k++) v = (v & 1) != 0 ? 0xEDB88320u ^ (v >> 1) : v >> 1;
        return v;
    }).ToArray();

    /// <summary>What putting a backup back came to: the sentence to show, and whether it failed with nothing changed.</summary>
    public sealed record Outcome(string Text, bool Failed);
}
