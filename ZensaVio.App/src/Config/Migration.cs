using System.Diagnostics;
using System.Text.Json;
using VoiceLink.Config;
using VoiceLink.Ptt;

namespace ZensaVio.App.Config;

/// <summary>Brings the older apps' settings across, each of them once: VoiceLink's
/// settings folder on a fresh start, and the newest WingLink settings that can be found.</summary>
public static class Migration
{
    // %APPDATA%\VoiceLink, spelled out rather than named through Settings.Dir.
    static string OldVoiceDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VoiceLink");

    static string RealZensaVioDir => "";

    /// <summary>Runs the once-only moves and says what it did. Returns the lines
    /// so the front end, which has somewhere to put them, can show them to the
    /// person.</summary>
    public static IReadOnlyList<string> RunOnce()
    {
        var did = new List<string>();

        // VoiceLink's settings carry the microphone, the PTT key, the folders, the
        // profiles and the phrase lists. Only on a genuinely fresh start - never
        // over this build's own settings.
        if (!Directory.Exists(Settings.Dir) && Directory.Exists(OldVoiceDir))
        {
            int n = CopyTree(OldVoiceDir, Settings.Dir);

            // Tray and minimise are taken over from VoiceLink's own settings.
            var mine = AppSettings.Load();
            // Settings.Load below reads the files just copied, so the tray and minimise values
            // come from VoiceLink's copy, not defaults.
            mine.MigratedVoiceLink = true;   // set before the save, so one save, not two
            var theirs = Settings.Load();
            mine.CloseToTray = theirs.CloseToTray;
            mine.StartMinimised = theirs.StartMinimised;
            mine.Save();

            did.Add($"brought {n} files across from VoiceLink - your microphone, key, profiles and phrase lists");

            // And start-with-Windows, which the file copy would otherwise strand.
            string? so = StartWithWindows.Adopt();
            if (so != null) did.Add("could not take over VoiceLink's start-with-Windows entry: " + so);
        }

        // WingLink's settings, once.
        var settings = AppSettings.Load();
        if (!settings.MigratedWingLink)
        {
            // The flag is set before anything is looked for, so a run that finds nothing, or finds
            // an unreadable file, still never searches again.
            settings.MigratedWingLink = true;   // even when nothing was found: not every run

            // Several copies may turn up; the most recently written one is taken.
            string? src = WingLinkStorageCandidates()
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

            if (src != null)
            {
                string? so = ImportWingLink(src, settings);
                if (so != null) did.Add(so);
            }
            // Saved whether or not an import happened, so the flag above sticks.
            settings.Save();
        }
        return did;
    }

    /// <summary>Where WingLink's settings could be: looked for under the places
    /// people put a download, a few folders deep.</summary>
    public static IEnumerable<string> WingLinkStorageCandidates()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        IEnumerable<string> found = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(home, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        }.Where(r => r.Length > 0 && Directory.Exists(r)).Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (string root in found)
            foreach (string hit in Search(root, depth: 3))
                yield return hit;
    }

    static IEnumerable<string> Search(string dir, int depth)
    {
        string hit = Path.Combine(dir, ".storage", "winglink_settings.neustorage");
        if (File.Exists(hit)) yield return hit;
        // Depth 3 checks the root and three levels below it for .storage.
        if (depth == 0) yield break;
        List<string> subs;
        try
        {
            subs = Directory.EnumerateDirectories(dir).ToList();
        }
        catch
        {
            // The folder's own hit, if any, has already been returned before this point.
            yield break;   // permission-walled folders are the norm, not the exception
        }
        foreach (string sub in subs)
        {
            string name = Path.GetFileName(sub);
            // Dot folders and build or package folders are skipped to keep the walk short;
            // .storage itself is reached by the direct check above.
            if (name.StartsWith('.') || name == "node_modules" || name == "bin" || name == "obj") continue;
            foreach (string h in Search(sub, depth - 1)) yield return h;
        }
    }

    /// <returns>The line for the front end, if there was anything to take.</returns>
    public static string? ImportWingLink(string path, AppSettings s)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(File.ReadAllText(path)).RootElement; }
        catch (Exception e) { return $"could not read the WingLink settings in {path}: {e.Message}"; }
        // A file that parses but is not an object is treated as nothing to take, with no line for
        // the front end.
        if (root.ValueKind != JsonValueKind.Object) return null;

        var got = new List<string>();
        string? S(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        string? name = S("pilotName");
        if (name is { Length: > 0 }) { s.PilotName = name; got.Add("pilot name"); }

        string? code = S("creatorGroupCode");
        if (code is { Length: > 0 }) { s.CreatorGroupCode = code; got.Add("group code"); }

        string? style = S("overlayStyle");
        // Only the known style names are taken; anything else leaves this build's value alone.
        if (style is "full" or "compact" or "combined") { s.OverlayStyle = S("overlayStyle")!; got.Add("overlay style"); }

        string? size = S("overlaySize");
        if (size is "small" or "medium" or "large" or "xlarge") { s.OverlaySize = S("overlaySize")!; got.Add("overlay size"); }

        if (root.TryGetProperty("overlayOpacity", out var op) && op.ValueKind == JsonValueKind.Number && op.TryGetDouble(out double opv))
        { s.OverlayOpacity = (int)Math.Round(Math.Clamp(opv, 0, 100)); got.Add("transparency"); }

        string? follow = S("followTarget");
        // Taken quietly: the follow target is not listed among what was brought across.
        if (follow is { Length: > 0 }) s.FollowTarget = follow;

        if (root.TryGetProperty("recentCodes", out var recent) && recent.ValueKind == JsonValueKind.Array)
        {
            // Only three-character codes are kept, at most four, in the file's order. An array
            // with none replaces the existing list with an empty one.
            s.RecentCodes = recent.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())
                .Where(x => x != null && x.Length == 3).Take(4).ToList()!;
            if (s.RecentCodes.Count > 0) got.Add("recent codes");
        }

        // The overlay's key, which in WingLink is the only one it has.
        if (root.TryGetProperty("keybind", out var kb) && kb.ValueKind == JsonValueKind.Object)
        {
            string? T(string n) => kb.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            string key = (T("key") ?? "").ToLowerInvariant();
            // Both modifier slots are read, unknown names dropped and duplicates removed, so
            // "ctrl" in both slots counts once.
            var mods = new[] { "mod", "mod2" }.Select(m => (T(m) ?? "").ToLowerInvariant())
                       .Where(m => m is "ctrl" or "shift" or "alt" or "win")
                       .Distinct().ToList();
            // Only a single-character key is mapped; longer names such as function keys give 0 and
            // no overlay key is set.
            int vk = key.Length == 1 ? KeyNames.VkOfCharacter(key) : 0;
            if (vk > 0)
            {
                // Modifiers are put in ModifierState.Order rather than the order WingLink stored
                // them in.
                var k = new PttKey { Vk = vk, Mods = ModifierState.Order.Where(mods.Contains).ToList() };
                k.Display = k.Spec;   // ZensaVio's vocabulary, said the way it says them
                s.OverlayKey = k;
                got.Add("overlay key");
            }
        }

        // Nothing usable found: the path is not recorded and no line is returned.
        if (got.Count == 0) return null;
        s.WingLinkImportedFrom = path;
        // The settings file sits in .storage, which sits in the app's folder - the
        // person is told where they have been, not only that the files came.
        string? app = Path.GetDirectoryName(Path.GetDirectoryName(path));
        return "brought your WingLink settings across (" + string.Join(", ", got) + ") from " + app;
    }

    /// <summary>The app's own bookkeeping for a job that is still being done or
    /// still waiting to be done, plus the crash finder's flag - none of them
    /// ours to hand to the new app.</summary>
    public static bool InFlight(string fileName)
        => fileName.Equals("adopt-journal.json", StringComparison.OrdinalIgnoreCase)
        || fileName.StartsWith("library-move.json", StringComparison.OrdinalIgnoreCase)
        || fileName.Equals("crash-finder.json", StringComparison.OrdinalIgnoreCase)
        || fileName.Equals("recording.partial", StringComparison.OrdinalIgnoreCase)
        || fileName.StartsWith("restore-pending", StringComparison.OrdinalIgnoreCase);

    static int CopyTree(string from, string to)
    {
        int n = 0;
        Directory.CreateDirectory(to);
        foreach (string f in Directory.EnumerateFiles(from))
        {
            // In-flight bookkeeping is skipped so the new app does not pick up a half-done job or
            // the crash finder's flag from VoiceLink.
            if (InFlight(Path.GetFileName(f))) continue;
            try
            {
                // overwrite: false means a file already in place is kept; the resulting
                // file-exists IOException lands in the bare catch below and is not counted.
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), overwrite: false);
                n++;
            }
            catch (Exception e) when (e is not IOException { HResult: unchecked((int)0x80070050) })
                                     // ERROR_FILE_EXISTS is not a failure here
            { Trace.TraceWarning($"app: a file could not be brought across from the old app: {f}: {e.GetType().Name}: {e.Message}"); }
            catch { /* already there - left as it is */ }
        }
        // Subfolders are copied after the files of each level, and the count returned is files
        // only, summed over the whole tree.
        foreach (string d in Directory.EnumerateDirectories(from))
            n += CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
        return n;
    }
}
