using Microsoft.Win32;

namespace ZensaVio.App.Config;

/// <summary>
/// Starting ZENSAVIO at login: a value under the per-user Run key that starts this program with
/// <c>--minimised</c>. Each method that changes something returns what went wrong, or null.
/// </summary>
public static class StartWithWindows
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The value VoiceLink left there, taken over once by <see cref="Adopt"/>.</summary>
    private const string VoiceLinkName = "VoiceLink";

    /// <summary>This copy's program file.</summary>
    private static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, Flavour.Exe + ".exe");

    /// <summary>The command the Run value holds for this copy.</summary>
    private static string Command => $"\"{Exe}\" --minimised";

    /// <summary>Whether ZENSAVIO starts at login.</summary>
    public static bool Enabled
    {
        get
        {
            try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(Flavour.Name) is string; }
            catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"app: the start with Windows entry could not be read: {e.GetType().Name}: {e.Message}"); return false; }
        }
    }

    /// <summary>Turns starting at login on (for this copy) or off.</summary>
    public static string? Set(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (on) k.SetValue(Flavour.Name, Command, RegistryValueKind.String);
            else k.DeleteValue(Flavour.Name, false);
            return null;
        }
        catch (Exception e) { return $"{e.GetType().Name}: {e.Message}"; }
    }

    /// <summary>
    /// Checks the entry at start-up. One that points at a program file no longer there (an
    /// install moved) is pointed at this copy; one that starts another copy is left alone. Says
    /// what it found, or null when there was nothing to say.
    /// </summary>
    public static string? Follow()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (k?.GetValue(Flavour.Name) is not string cmd) return null;
            string target = ExeOf(cmd);
            if (string.Equals(target, Exe, StringComparison.OrdinalIgnoreCase)) return null;
            if (File.Exists(target)) return $"start with Windows starts {target}, not this copy ({Exe})";
            k.SetValue(Flavour.Name, Command, RegistryValueKind.String);
            return $"start with Windows pointed at {target}, which is gone; it now starts {Exe}";
        }
        catch (Exception e) { return $"start with Windows could not be checked: {e.GetType().Name}: {e.Message}"; }
    }

    /// <summary>
    /// Takes over VoiceLink's entry: where VoiceLink started at login, ZENSAVIO now does, and
    /// VoiceLink's entry goes. Null when done or when there was none.
    /// </summary>
    public static string? Adopt()
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (k?.GetValue(VoiceLinkName) is null) return null;
                k.DeleteValue(VoiceLinkName, false);
            }
            return Set(true);
        }
        catch (Exception e) { return $"{e.GetType().Name}: {e.Message}"; }
    }

    /// <summary>The program file a Run command starts: the quoted first part, or up to the first space.</summary>
    private static string ExeOf(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.StartsWith('"')) { int end = cmd.IndexOf('"', 1); return end > 0 ? cmd[1..end] : cmd.Trim('"'); }
        int space = cmd.IndexOf(' ');
        return space > 0 ? cmd[..space] : cmd;
    }
}
