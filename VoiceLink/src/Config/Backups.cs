using System.Globalization;

namespace VoiceLink.Config;

/// <summary>
/// Copies of the voice files - settings, profiles and phrase lists - in a backups folder beside
/// them, one folder per copy, named for when it was taken and why.
/// </summary>
public static class Backups
{
    private const string Stamp = "yyyyMMdd-HHmmss-fffffff";

    /// <summary>The files each copy takes from the folder.</summary>
    private static readonly string[] Files = { "settings.json", "profiles.json", "commands*.json" };

    public sealed record Backup(string Name, DateTime When, string Reason);

    public static string Root => RootOf(Settings.Dir);

    public static string RootOf(string dir) => Path.Combine(dir, "backups");

    /// <summary>Copies the voice files, and the named extra files of the same folder, into a new
    /// backup. Returns its name.</summary>
    public static string Take(string reason, string? dir, IEnumerable<string>? extraFiles = null)
    {
        dir ??= Settings.Dir;
        var name = DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture) + "-" + reason;
        var to = Path.Combine(RootOf(dir), name);
        // Two taken at the same moment for the same reason get a number.
        for (var n = 2; Directory.Exists(to); n++) to = Path.Combine(RootOf(dir), name + "-" + n);
        Directory.CreateDirectory(to);
        var files = Directory.Exists(dir) ? Files.SelectMany(f => Directory.GetFiles(dir, f)).ToList() : new List<string>();
        files.AddRange((extraFiles ?? []).Select(f => Path.Combine(dir, f)).Where(File.Exists));
        foreach (var file in files.Distinct()) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        return Path.GetFileName(to);
    }

    /// <summary>Takes a backup when the newest one for this reason is older than every.</summary>
    public static void TakeIfDue(string reason, TimeSpan every, string? dir)
    {
        var last = List(dir).FirstOrDefault(b => b.Reason == reason);
        if (last is null || DateTime.Now - last.When >= every) Take(reason, dir);
    }

    /// <summary>The backups, newest first.</summary>
    public static IEnumerable<Backup> List(string? dir)
    {
        var root = RootOf(dir ?? Settings.Dir);
        if (!Directory.Exists(root)) return [];
        return Directory.GetDirectories(root).Select(Path.GetFileName).OfType<string>()
            .Select(n => DateTime.TryParseExact(n.Length > Stamp.Length ? n[..Stamp.Length] : "", Stamp,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
                ? new Backup(n, when, n[(Stamp.Length + 1)..])
                : null)
            .OfType<Backup>()
            .OrderByDescending(b => b.When).ThenByDescending(b => b.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Puts a backup's files back, after backing up what is there now. Returns how many
    /// files it put back.</summary>
    public static int Restore(string name, string? dir)
    {
        dir ??= Settings.Dir;
        var from = Path.Combine(RootOf(dir), name);
        if (Path.GetFileName(name) != name || !Directory.Exists(from))
            throw new DirectoryNotFoundException($"there is no backup {name}");
        var files = Directory.GetFiles(from);
        Take("before-restore", dir, files.Select(Path.GetFileName).OfType<string>());
        foreach (var file in files) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        return files.Length;
    }

    /// <summary>
    /// For a file that would not read: sets it aside as name.unreadable and puts back the newest
    /// copy of it that passes reads. Returns the backup it came from, or null when none does.
    /// </summary>
    public static string? Recover(string fileName, Func<string, bool> reads, string? dir)
    {
        dir ??= Settings.Dir;
        var path = Path.Combine(dir, fileName);
        if (File.Exists(path)) SafeFile.SetAside(path);
        foreach (var backup in List(dir))
        {
            var copy = Path.Combine(RootOf(dir), backup.Name, fileName);
            if (!File.Exists(copy) || !reads(File.ReadAllText(copy))) continue;
            File.Copy(copy, path, true);
            return backup.Name;
        }
        return null;
    }

    /// <summary>Why a backup was taken, in words.</summary>
    public static string Describe(string reason)
    {
        string After(string prefix) => reason[prefix.Length..];
        return reason switch
        {
            "start" => "when ZENSAVIO started",
            "auto" => "while you were editing",
            "before-cleanup" => "before a phrase list was cleaned up",
            "before-restore" => "before a backup was put back",
            _ when reason.StartsWith("before-delete-") => $"before the profile {After("before-delete-")} was removed",
            _ when reason.StartsWith("before-reset-") => $"before {After("before-reset-")} was reset to the shipped list",
            _ when reason.StartsWith("upgrade-") => "before the upgrade from " + After("upgrade-").Replace("-to-", " to "),
            _ => reason,
        };
    }
}
