using System.Runtime.InteropServices;
using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

/// <summary>Best-effort bring-to-front of the sim window.</summary>
/// <remarks>
/// The foreground lock (Win10/11) can refuse SetForegroundWindow from a background process, and
/// the window may be minimised rather than merely behind, so it is restored first.
/// </remarks>
public static class SimFront
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, nint pid);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);
    private const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>A key the simulator ignores that still hands the foreground lock over.</summary>
    /// <remarks>
    /// Windows grants SetForegroundWindow only to the process that owns the foreground window or one
    /// that just received input. keybd_event fabricates that input at the system level.
    /// VK 0xE8 is the Microsoft-reserved "unassigned" code, so no window treats it as a command.
    /// </remarks>
    private const byte UnassignedKey = 0xE8;

    public static bool Bring() => BringWindow(GroupOverlayWindow.SimWindow());

    /// <summary>Bring an <em>explicit</em> window forward.</summary>
    public static bool BringWindow(nint sim)
    {
        if (sim == IntPtr.Zero) return false;

        // Needed both for the early return and to find whose input queue to join.
        var fg = GetForegroundWindow();
        // Already in front — nothing to untangle, and the AttachThreadInput dance below is the
        // one thing most likely to leave the other thread's input state stuck.
        if (fg == sim) return true;

        // A minimised window stays minimised after a foreground call, so it is restored first.
        if (IsIconic(sim)) ShowWindow(sim, SW_RESTORE);

        var me = GetCurrentThreadId();
        // With no foreground window there is no thread to attach to.
        var owner = fg == IntPtr.Zero ? 0u : GetWindowThreadProcessId(fg, IntPtr.Zero);
        // Attaching a thread to itself fails, and attaching lets this thread share the foreground
        // thread's input state.
        var attached = owner != 0 && owner != me && AttachThreadInput(me, owner, true);
        try
        {
            // Down and up are both sent so the key is never left held.
            keybd_event(UnassignedKey, 0, 0, 0);
            keybd_event(UnassignedKey, 0, KEYEVENTF_KEYUP, 0);
            BringWindowToTop(sim);
            SetForegroundWindow(sim);
        }
        finally
        {
            // Detach even if one of the calls above throws, or this thread keeps sharing
            // input state with the foreground thread.
            if (attached) AttachThreadInput(me, owner, false);
        }
        // True means an attempt was made, not that the window is now in front; the foreground lock
        // can still refuse it.
        return true;
    }
}
