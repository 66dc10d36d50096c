using System.IO;
using System.Runtime.InteropServices;

namespace ZensaVio.App.Config;

/// <summary>Where this install actually is.</summary>
public static class InstallPlace
{
    /// <summary>This build's installer identity.</summary>
    public const string AppId = "{4F6AE217-A034-4FB9-9950-18B718B78C0A}";

    /// <summary>The sibling build's installer identity.</summary>
    public const string SiblingAppId = "";

    public const string SiblingExe = "";

    /// <summary>Expands short-name path components.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string shortPath,
                                               System.Text.StringBuilder longPath, uint bufferLength);

    /// <summary>
    /// The per-user programs folder under local app data, where a per-user install goes.
    /// </summary>
    private static string Programs =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Programs");

    /// <summary>The folder a per-user Inno install defaults to, and the one this
    /// build is always installed to.</summary>
    public static string DefaultFolder =>
        Path.Combine(Programs, Flavour.InstallFolder);

    /// <summary>Where the sibling build is, if this machine has it.</summary>
    public static string SiblingPath() =>
        Path.Combine(Recorded(SiblingAppId)
                     ?? Path.Combine(Programs, Flavour.Sibling), SiblingExe);

    /// <summary>The sibling build's install folder by name, for the page to switch to as it quits;
    /// null when this machine has no sibling build.</summary>
    public static string? SiblingIndex()
    {
        if (SiblingExe.Length == 0) return null;
        string exe = SiblingPath();
        return File.Exists(exe) ? Path.GetFileName(Path.GetDirectoryName(exe)) : null;
    }

    /// <summary>Where the installer recorded this build's folder, or null if
    /// nothing is recorded.</summary>
    public static string? Recorded(string appId = AppId)
    {
        // Looks in the per-user uninstall key only; the Inno entry is the AppId with "_is1" added.
        try
        {
            using Microsoft.Win32.RegistryKey? k =
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appId + "_is1");
            string? dir = k?.GetValue("InstallLocation") as string;
            // Blank or missing values give null; otherwise the path is made absolute with no
            // trailing backslash, so it compares equal to other results here.
            return !string.IsNullOrWhiteSpace(dir)
                ? Path.GetFullPath(dir.Trim()).TrimEnd('\\')
                : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                    or UnauthorizedAccessException
                                    or IOException
                                    or ArgumentException)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"app: the install folder could not be read from the uninstall entry: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Expands any <c>~</c> short-name components to the full names.</summary>
    public static string LongPath(string path)
    {
        string full = Path.GetFullPath(path).TrimEnd('\\');
        // Only a path with "~" can hold short-name parts, so other paths skip the system call.
        if (!full.Contains('~'))
            return full;
        var sb = new System.Text.StringBuilder(1024);
        // GetLongPathName returns 0 on failure, or the size needed when the buffer is too small;
        // both cases keep the input path.
        uint n = GetLongPathName(full, sb, (uint)sb.Capacity);
        return n > 0 && n < sb.Capacity ? sb.ToString().TrimEnd('\\') : full;
    }

    /// <summary>Folders to look in, the recorded one first.</summary>
    public static IEnumerable<string> Folders()
    {
        // The recorded folder is tried first; the default folder is always yielded after it, even
        // when the two are the same.
        if (Recorded() is { } recorded)
            yield return recorded;
        yield return Path.GetFullPath(DefaultFolder).TrimEnd('\\');
    }
}
