namespace ZensaVio.Hangar;

using System.Diagnostics;

/// <summary>
/// Which sims are installed, where their packages live, and how to start them.
/// </summary>
public static class SimInstalls
{
    /// <summary>
    /// Every installed sim whose Community folder exists, one per edition. When an edition is found
    /// more than once, the install whose UserCfg.opt was written last wins.
    /// </summary>
    public static IReadOnlyList<SimInstall> Find(string? appData = null, string? localAppData = null)
    {
        // Each folder can be passed in so that other profile roots can be searched; a null
        // argument falls back to the current user's folders.
        appData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var found = new List<(SimInstall, DateTime)>();
        // Candidates come per edition with the Store entry before the Steam one, so Pick keeps
        // that edition order and a tie goes to the Store install.
        foreach (var (id, name, userCfg, source) in Candidates(appData, localAppData))
        {
            var packages = PackagesPath(userCfg);
            // An install whose UserCfg.opt is missing, unreadable or names no packages path is
            // skipped entirely.
            if (packages is null)
            {
                continue;
            }
            // The configured path may be a link; the reachable one is what the Community check and
            // the stored packages path both use.
            packages = Reachable(packages);
            var community = Path.Combine(packages, "Community");
            if (Directory.Exists(community))
            {
                // Content.xml is taken beside UserCfg.opt, not under the packages folder.
                found.Add((new SimInstall(id, name, packages, community, source,
                    Path.Combine(Path.GetDirectoryName(userCfg)!, "Content.xml")), LastUsed(userCfg)));
            }
        }
        return Pick(found);
    }

    static IEnumerable<(string Id, string Name, string UserCfg, string Source)> Candidates(string appData, string localAppData)
    {
        yield return ("msfs2024", "MSFS 2024",
            Path.Combine(localAppData, "Packages\\Microsoft.Limitless_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt"), "Microsoft Store");
        yield return ("msfs2024", "MSFS 2024",
            Path.Combine(appData, "Microsoft Flight Simulator 2024\\UserCfg.opt"), "Steam");
        yield return ("msfs2020", "MSFS 2020",
            Path.Combine(localAppData, "Packages\\Microsoft.FlightSimulator_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt"), "Microsoft Store");
        yield return ("msfs2020", "MSFS 2020",
            Path.Combine(appData, "Microsoft Flight Simulator\\UserCfg.opt"), "Steam");
    }

    /// <summary>
    /// The sim the user chose, built from what was saved for it. A packages folder not given is taken
    /// from the most recently used install of that edition, else from the folder above the Community
    /// folder; a Community folder not given lies under the packages folder.
    /// </summary>
    public static SimInstall Chosen(string id, string? community, string? packages = null,
        string? appData = null, string? localAppData = null)
    {
        appData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var name = id == "msfs2024" ? "MSFS 2024" : "MSFS 2020";
        // An install whose UserCfg.opt names no packages path never counts here, however recently
        // it was written.
        var best = Candidates(appData, localAppData)
            .Where(c => c.Id == id && PackagesPath(c.UserCfg) != null)
            .OrderByDescending(c => LastUsed(c.UserCfg))
            .FirstOrDefault();
        // With no usable install the tuple is default and UserCfg is null, so the source falls
        // back to Microsoft Store and the content path to empty.
        var source = best.UserCfg != null ? best.Source : "Microsoft Store";
        var content = best.UserCfg != null ? Path.Combine(Path.GetDirectoryName(best.UserCfg)!, "Content.xml") : "";
        if (packages is null)
        {
            // A configured path wins over one derived from the Community folder. Trimming the
            // trailing separator makes GetDirectoryName give the real parent: D:\Pkgs\Community\
            // gives D:\Pkgs.
            packages = best.UserCfg != null && PackagesPath(best.UserCfg) is { } configured
                ? Reachable(configured)
                : community is null ? null : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(community));
        }
        // When nothing could be derived this is empty, and the Community folder becomes the
        // relative path "Community".
        packages ??= "";
        community ??= Path.Combine(packages, "Community");
        return new SimInstall(id, name, packages, community, source, content);
    }

    /// <summary>
    /// One install per edition: the most recently used, ties going to the one listed first. The
    /// editions keep the order they were listed in.
    /// </summary>
    public static IReadOnlyList<SimInstall> Pick(IEnumerable<(SimInstall Sim, DateTime Used)> candidates)
    {
        return candidates
            .Select((c, i) => (c.Sim, c.Used, Order: i))
            .GroupBy(c => c.Sim.Id)
            .Select(g => g.OrderByDescending(c => c.Used).ThenBy(c => c.Order).First())
            .OrderBy(c => c.Order)
            .Select(c => c.Sim)
            .ToList();
    }

    static DateTime LastUsed(string file)
    {
        try
        {
            return File.GetLastWriteTimeUtc(file);
        }
        catch
        {
            // An unreadable time sorts last, so such an install loses to any whose time could be
            // read.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// The link that starts the sim: Steam's run link, carrying the options when there are any, or
    /// the Microsoft Store app's shell link.
    /// </summary>
    public static string LaunchUri(SimInstall sim, string? options = null)
    {
        var typed = CleanOptions(options);
        // Any source other than Steam gets the shell link, which carries no options; an id other
        // than msfs2024 is treated as MSFS 2020.
        return (sim.Id, sim.Source) switch
        {
            ("msfs2024", "Steam") => typed == "" ? "steam://rungameid/2537590" : SteamRunWith(2537590, typed),
            ("msfs2024", _) => "shell:AppsFolder\\Microsoft.Limitless_8wekyb3d8bbwe!App",
            ("msfs2020", "Steam") => typed == "" ? "steam://rungameid/1250410" : SteamRunWith(1250410, typed),
            _ => "shell:AppsFolder\\Microsoft.FlightSimulator_8wekyb3d8bbwe!App",
        };
    }

    /// <summary>
    /// Options as typed, keeping only letters, digits, spaces and the signs - . = _, with runs of
    /// spaces reduced to one and the length capped at 200.
    /// </summary>
    public static string CleanOptions(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return "";
        }
        // Only ASCII letters and digits pass, so quotes, slashes and non-ASCII letters are dropped
        // before the text goes into a link or argument.
        var kept = new string(typed.Where(c => char.IsAsciiLetterOrDigit(c)
            || c is ' ' or '-' or '.' or '=' or '_').ToArray());
        kept = string.Join(' ', kept.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (kept.Length > 200)
        {
            // Cut at 200 and then trimmed, so a cut that lands just after a space leaves 199
            // characters.
            kept = kept[..200].TrimEnd();
        }
        return kept;
    }

    /// <summary>
    /// The options to pass on the command line, or <c>null</c> when there are none. A Steam install
    /// gets its options through its run link instead, so it gets none here.
    /// </summary>
    public static string? LaunchArgs(SimInstall sim, string? options)
    {
        // Options that clean down to nothing give null, never an empty string.
        return sim.Source != "Steam" && CleanOptions(options) is { Length: > 0 } typed ? typed : null;
    }

    /// <summary>The Steam link that starts a game with the given options.</summary>
    public static string SteamRunWith(int appId, string options)
    {
        // A space is the only character to escape, because CleanOptions keeps nothing but letters,
        // digits, spaces and - . = _.
        return $"steam://run/{appId}//{options.Replace(" ", "%20")}/";
    }

    /// <summary>
    /// The packages folder as it can actually be gone into: the folder itself when it holds a
    /// Community or Official2024 folder, otherwise the target of its link, or of its parent's link.
    /// </summary>
    public static string Reachable(string packages)
    {
        try
        {
            if (Directory.Exists(Path.Combine(packages, "Community"))
                || Directory.Exists(Path.Combine(packages, "Official2024")))
            {
                return packages;
            }
        }
        catch (Exception e)
        {
            Trace.TraceInformation("hangar: a sim's packages folder could not be gone into, so its links are followed: "
                + $"{packages}: {e.GetType().Name}: {e.Message}");
        }
        // This is also reached when the check above threw, once that has been logged.
        var target = Junction.Target(packages);
        if (target != null && Directory.Exists(target))
        {
            return target;
        }
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(packages));
        if (parent != null)
        {
            var parentTarget = Junction.Target(parent);
            if (parentTarget != null)
            {
                // For example, C:\A\Pkgs where C:\A links to E:\B gives E:\B\Pkgs.
                var through = Path.Combine(parentTarget, Path.GetFileName(Path.TrimEndingDirectorySeparator(packages)));
                if (Directory.Exists(through))
                {
                    return through;
                }
            }
        }
        // When no link leads to an existing folder, the path is returned unchanged.
        return packages;
    }

    /// <summary>
    /// The InstalledPackagesPath a sim's UserCfg.opt names, or <c>null</c> when the file is missing,
    /// unreadable or names none.
    /// </summary>
    public static string? PackagesPath(string userCfg)
    {
        try
        {
            if (!File.Exists(userCfg))
            {
                return null;
            }
            foreach (var line in File.ReadLines(userCfg))
            {
                var t = line.Trim();
                // The first matching line with a quoted value wins; a matching line without two
                // quotes is passed over.
                if (!t.StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                int a = t.IndexOf('"'), b = t.LastIndexOf('"');
                if (a >= 0 && b > a)
                {
                    // The value runs from the first quote to the last, so any quotes inside it are
                    // kept.
                    return t[(a + 1)..b];
                }
            }
        }
        catch (Exception e)
        {
            Trace.TraceWarning("hangar: a sim's UserCfg.opt could not be read, so it counts as not installed: "
                + $"{userCfg}: {e.GetType().Name}: {e.Message}");
        }
        return null;
    }
}
