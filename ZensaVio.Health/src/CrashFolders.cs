using System.Diagnostics;

namespace ZensaVio.Health;

/// <summary>
///     Where MSFS keeps its crash reports: the Steam install under the roaming application data, the Store package under "Packages\\Microsoft.Limitless...\\LocalState\\"
/// </summary>
public static class CrashFolders
{
    public const string OldCrashes = "AsoboReport-OldCrashes";
    public const string RunningSession = "AsoboReport-RunningSession.txt";

    public static string SteamBase => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024");

    /// <summary>
    /// The Store package folder name is fixed here; IsStore matches on its prefix.
    /// </summary>
    public static string StoreBase => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState");

    /// <summary>
    ///     The old-crashes folder of whichever install is on disk right now; with neither present, the Steam path
    /// </summary>
    public static string Usual()
    {
        // Steam is checked first, so with both installs present the Steam folder is returned.
        foreach (var b in new[] { SteamBase, StoreBase })
            if (Directory.Exists(b))
                return Path.Combine(b, OldCrashes);
        return Path.Combine(SteamBase, OldCrashes);
    }

    public static bool IsStore(string folder) => folder.Contains("Microsoft.Limitless_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///     The base folder above a crash folder: the parent when it is the old-crashes folder, otherwise the folder itself
    /// </summary>
    public static string BaseOf(string crashFolder)
    {
        var t = Path.TrimEndingDirectorySeparator(crashFolder);
        // "…\\AsoboReport-OldCrashes\\" gives its parent; any other folder is returned unchanged,
        // trailing separator removed.
        return Path.GetFileName(t).Equals(OldCrashes, StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(t) ?? t
            : t;
    }

    /// <summary>
    ///     All the crash reports in a folder (or a base folder), old reports in OldCrashes included, newest first. A folder the simulator has not made yet is none
    /// </summary>
    public static List<string> Files(string folder)
    {
        var found = new List<string>();
        // A report found through both paths counts once, through the case-insensitive Distinct
        // below.
        foreach (var d in new[] { folder, Path.Combine(folder, OldCrashes) })
            try
            {
                if (Directory.Exists(d)) found.AddRange(Directory.EnumerateFiles(d, "AsoboReport-Crash-*.txt"));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"health: a crash folder could not be listed: {d}: {ex.GetType().Name}: {ex.Message}");
            }

        return found.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(f =>
        {
            try
            {
                return File.GetLastWriteTimeUtc(f);
            }
            catch
            {
                // A file whose time cannot be read sorts last instead of stopping the listing.
                return DateTime.MinValue;
            }
        }).ToList();
    }

    /// <summary>
    ///     The running-session record beside a crash folder, or nothing when there is none
    /// </summary>
    public static string? Running(string crashFolder)
    {
        var c = Path.Combine(BaseOf(crashFolder), RunningSession);
        return File.Exists(c) ? c : null;
    }
}
