using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZensaVio.Sim;

/// <summary>
/// The simulators' and the Stream Deck's processes, looked up by their image names.
/// </summary>
public static class SimProcess
{
    /// <summary>The pids found by one lookup; 0 where none runs.</summary>
    public sealed record Snapshot(int Pid2024, int Pid2020, int PidStreamDeck);

    public static Snapshot Look() => new(First("FlightSimulator2024"), First("FlightSimulator"), First("StreamDeck"));

    /// <summary>
    /// Whether the process <paramref name="pid"/> still runs as <paramref name="exe"/>: false when it
    /// has gone or the pid now belongs to another program, null when that cannot be told.
    /// </summary>
    public static bool? Alive(int pid, string exe)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return false;
            return string.Equals(p.ProcessName, System.IO.Path.GetFileNameWithoutExtension(exe), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }   // no process with that id
        catch (Exception) { return null; }
    }

    /// <summary>The running sim's main window, or 0.</summary>
    public static nint Window()
    {
        var snap = Look();
        int pid = snap.Pid2024 != 0 ? snap.Pid2024 : snap.Pid2020;
        if (pid == 0) return 0;
        try { using var p = Process.GetProcessById(pid); return p.MainWindowHandle; }
        catch (Exception) { return 0; }
    }

    /// <summary>The full path of the process's executable, or null when it cannot be read.</summary>
    public static string? ImagePath(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.MainModule?.FileName; }
        catch (Exception) { return null; }
    }

    /// <summary>The process that owns the focused window, or null where none can be told.</summary>
    public static Process? Foreground()
    {
        try
        {
            nint w = GetForegroundWindow();
            if (w == 0 || GetWindowThreadProcessId(w, out uint pid) == 0) return null;
            return Process.GetProcessById((int)pid);
        }
        catch (Exception) { return null; }   // no user32 here, or the process has gone
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    private static int First(string name)
    {
        var all = Process.GetProcessesByName(name);
        try { return all.FirstOrDefault(p => !p.HasExited)?.Id ?? 0; }
        catch (Exception) { return 0; }
        finally { foreach (var p in all) p.Dispose(); }
    }
}
