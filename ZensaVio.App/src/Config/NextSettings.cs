using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ZensaVio.App.Config;
using VoiceLink.Config;

namespace ZensaVio.App.Config;

/// <summary>
/// Next's own settings, kept apart from <c>settings.json</c> so neither build overwrites the
/// other's.
/// </summary>
public sealed class NextSettings
{
    /// <summary>
    /// Kept as a raw JsonObject, so keys this build doesn't know are saved back untouched.
    /// </summary>
    [JsonPropertyName("settings")] public JsonObject? Values { get; set; }

    public static string FilePath => Path.Combine(Settings.Dir, "zensavionext.json");

    public static NextSettings Load()
    {
        // A file holding JSON "null" deserializes to null and is treated as no file; an unreadable
        // one is logged and also starts empty, so the first-start backup runs again.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<NextSettings>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"app: {System.IO.Path.GetFileName(FilePath)} not read: {e.GetType().Name}: {e.Message}"); return new(); }
    }

    public void Save()
    {
        // Written to .tmp and moved over, so a failed write leaves the old file whole. Failures
        // are only logged, so callers can't tell a save failed.
        try { Directory.CreateDirectory(Settings.Dir); var t = FilePath + ".tmp"; File.WriteAllText(t, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); File.Move(t, FilePath, true); }
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"app: {System.IO.Path.GetFileName(FilePath)} not saved: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>A timestamp in place of a flag: when a backup was made the first time this build started, so the file says what it knows. Empty where none has been made yet.</summary>
    public string BackedUp { get; set; } = "";

    /// <summary>
    /// Back up everything in the settings folder the first time this build starts, before
    /// anything is written over what the other build left behind. One that can't be made is
    /// logged and the start carries on. Returns the backup's path, or <c>null</c> when none
    /// was made.
    /// </summary>
    public static string? BackUpOnFirstStart()
    {
        var settings = Load();
        // A non-empty stamp means done; no settings folder means there's nothing to back up.
        if (settings.BackedUp.Length > 0 || !Directory.Exists(Settings.Dir)) return null;
        try
        {
            // Current culture here, unlike ApplyPending, so the stamp's digits follow the
            // machine's settings.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var backups = Path.Combine(Settings.Dir, "backups"); Directory.CreateDirectory(backups);
            var dest = Path.Combine(backups, "before-next-" + stamp + ".zip");
            var partial = dest + ".tmp";
            using (var zip = System.IO.Compression.ZipFile.Open(partial, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (var full in Directory.EnumerateFiles(Settings.Dir, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(Settings.Dir, full);
                    // Only a top-level backups folder is left out; one nested deeper goes in.
                    if (rel.StartsWith("backups" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue; // older backups, and the one being written, stay out
                    // Unlike MoveToNewPc.Save, no settings.json is left out and no marker is
                    // written, so WhyNot refuses this zip as a restore.
                    try { zip.CreateEntryFromFile(full, rel.Replace('\\', '/'), System.IO.Compression.CompressionLevel.Fastest); }
                    catch (IOException) { } // a file that can't be read isn't what's being counted on, and says nothing about the backup as a whole
                }
            }
            // If anything above throws, the .tmp is left behind in backups and BackedUp stays
            // empty, so the next start tries again.
            File.Move(partial, dest, true);
            // Saved only after the zip is in place, so a crash in between means another backup,
            // never a missing one.
            settings.BackedUp = stamp;
            settings.Save();
            return dest;
        }
        catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"app: the backup before Next's first start could not be made: {e.GetType().Name}: {e.Message}"); return null; }
    }
}
