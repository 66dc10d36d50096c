namespace ZensaVio.Hangar;

using System.Diagnostics;

/// <summary>One AI sound folder of an add-on, as listed for the user.</summary>
public sealed record SoundAiFolder(string Package, string Rel, long Size, bool On, bool Jetway, bool Restored);

/// <summary>
/// An add-on's AI engine sounds: the <c>soundai</c> folders under its SimObjects. They are switched
/// off by being moved into ZENSAVIO's own folder beside the library, and switched on by being moved
/// back, so nothing is ever deleted.
/// </summary>
public static class SoundAi
{
    /// <summary>The folder the switched-off sounds are moved into.</summary>
    public const string FolderName = "ZensaVio AI sounds off";

    public static string Root(string library)
    {
        // The folder is a sibling of the library; a library at a drive root has no parent, so
        // there the folder goes inside it.
        return Path.Combine(
            Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(library)) ?? library,
            FolderName);
    }

    /// <summary>
    /// The AI sounds an add-on still carries, as package-relative paths under SimObjects/.
    /// </summary>
    public static List<(string Rel, long Size)> InPackage(string packageFolder)
    {
        var found = new List<(string, long)>();
        var sim = Path.Combine(packageFolder, "SimObjects");
        if (!Directory.Exists(sim))
        {
            return found;
        }
        try
        {
            // The search goes at most 6 levels below SimObjects and skips links, so linked content
            // is neither listed nor measured.
            foreach (var folder in Directory.EnumerateDirectories(sim, "soundai", Dirs))
            {
                found.Add((Path.GetRelativePath(packageFolder, folder), SizeOf(folder)));
            }
        }
        catch (Exception e)
        {
            Trace.TraceWarning("hangar: an add-on's AI sounds could not be looked for: "
                + $"{packageFolder}: {e.GetType().Name}: {e.Message}");
        }
        return found;
    }

    /// <summary>
    /// The AI sounds set aside in <paramref name="root"/>, keyed by the folder name of the package
    /// they came from, as paths relative to that package.
    /// </summary>
    public static Dictionary<string, List<(string Rel, long Size)>> SetAside(string root)
    {
        var map = new Dictionary<string, List<(string, long)>>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(root))
        {
            return map;
        }
        try
        {
            foreach (var entry in Directory.EnumerateDirectories(root))
            {
                var found = new List<(string, long)>();
                foreach (var folder in Directory.EnumerateDirectories(entry, "soundai", Dirs))
                {
                    // Paths are relative to the package's entry, matching what InPackage gives, so
                    // a folder goes back to the same place in the package.
                    found.Add((Path.GetRelativePath(entry, folder), SizeOf(folder)));
                }
                if (found.Count > 0)
                {
                    map[Path.GetFileName(entry)] = found; // the package's folder name, how it is asked after
                }
            }
        }
        catch (Exception e)
        {
            Trace.TraceWarning("hangar: the AI sounds set aside could not be read: "
                + $"{root}: {e.GetType().Name}: {e.Message}");
        }
        return map;
    }

    /// <summary>Whether the folder lies under a Landmarks folder, where jetways live.</summary>
    public static bool IsJetway(string rel)
    {
        // The second test also catches a path that begins SimObjects\Landmarks with no separator
        // after it.
        return rel.Contains(Path.DirectorySeparatorChar + "Landmarks" + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            || rel.StartsWith("SimObjects" + Path.DirectorySeparatorChar + "Landmarks",
                StringComparison.OrdinalIgnoreCase);
    }

    public static string Id(string package, string rel)
    {
        // Forward slashes become backslashes, so one folder gives one id whichever separator its
        // path was written with.
        return package + "|" + rel.Replace('/', '\\');
    }

    /// <summary>
    /// Switches one off by moving it aside. Returns <c>null</c> on success, otherwise a plain-English
    /// reason.
    /// </summary>
    public static string? SwitchOff(string packageFolder, string package, string rel, string root)
    {
        var from = Path.Combine(packageFolder, rel);
        var to = Path.Combine(root, package, rel);
        if (!Directory.Exists(from))
        {
            return "that AI sound is not in the add-on any more";
        }
        // The drive is checked before anything is created, so a refused switch leaves no empty
        // folders behind.
        if (!SameDrive(from, root))
        {
            return "the add-on is on a different drive from ZENSAVIO's AI sounds folder, so switching it off would copy it";
        }
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (Directory.Exists(to))
        {
            // A copy already set aside is kept under a time-stamped name rather than deleted.
            Directory.Move(to, to + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        }
        // The drive check above is what keeps this move a rename.
        Directory.Move(from, to);
        return null;
    }

    public static string? SwitchOn(string packageFolder, string package, string rel, string root)
    {
        var from = Path.Combine(root, package, rel);
        var to = Path.Combine(packageFolder, rel);
        if (!Directory.Exists(from))
        {
            return "ZENSAVIO has no copy of that AI sound set aside";
        }
        // An existing folder is never overwritten, and the set-aside copy stays where it is.
        if (Directory.Exists(to))
        {
            return "the add-on already has that AI sound again, from an update";
        }
        // The parent is not recreated, so a sound is never put back into an aircraft folder that
        // has been removed.
        if (!Directory.Exists(Path.GetDirectoryName(to)!))
        {
            return "the aircraft folder it came from is not in the add-on any more";
        }
        if (!SameDrive(from, to))
        {
            return "the add-on is on a different drive from ZENSAVIO's AI sounds folder";
        }
        Directory.Move(from, to);
        return null;
    }

    /// <summary>
    /// Whether two paths lie on the same drive once their links are followed, so that a move is a
    /// rename and not a copy.
    /// </summary>
    static bool SameDrive(string a, string b)
    {
        // Links are followed first, so a junction that leads to another drive is not taken for the
        // same drive.
        return string.Equals(Path.GetPathRoot(Junction.Resolve(a)), Path.GetPathRoot(Junction.Resolve(b)), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Size including whatever is nested underneath, and never following a link out of it.</summary>
    static long SizeOf(string dir)
    {
        long n = 0;
        try
        {
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            }))
            {
                // Inaccessible files are skipped, and a failure part way through returns the total
                // counted so far.
                n += f.Length;
            }
        }
        catch (Exception e)
        {
            Trace.TraceWarning("hangar: an AI sound's size could not be measured: "
                + $"{dir}: {e.GetType().Name}: {e.Message}");
        }
        return n;
    }

    static readonly EnumerationOptions Dirs = new()
    {
        RecurseSubdirectories = true, MaxRecursionDepth = 6, MatchCasing = MatchCasing.CaseInsensitive,
        IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint,
    };
}
