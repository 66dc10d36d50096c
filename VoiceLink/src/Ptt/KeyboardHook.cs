using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VoiceLink.Input;

namespace VoiceLink.Ptt;

/// <summary>One key going down or up, as the hook sees it. IsOurs marks a key KeySender pressed.</summary>
public readonly record struct KeyEvent(int Vk, bool Down, bool IsOurs);

/// <summary>
/// A Windows low-level keyboard hook (WH_KEYBOARD_LL) on its own thread, so keys reach it while
/// any program is in front. OnKey sees every key; returning true keeps the key from the program
/// in front. OnKey runs on the hook's thread and must return quickly.
/// </summary>
public sealed class KeyboardHook : IDisposable
{
    /// <summary>The hooks running now, so that a reset reaches every one.</summary>
    private static readonly List<KeyboardHook> Live = new();

    public Func<KeyEvent, bool>? OnKey { get; set; }
    /// <summary>Called when the keys the hook saw go down can no longer be trusted to come up
    /// (see ResetAllHeld).</summary>
    public Action? OnReset { get; set; }

    private Thread? _thread;
    private uint _threadId;
    private IntPtr _hook;
    private HookProc? _proc;
    private volatile bool _disposed;

    public void Start()
    {
        if (_thread != null) return;
        Exception? failed = null;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            try
            {
                _threadId = GetCurrentThreadId();
                // Gives the thread its message queue before anyone can post to it.
                PeekMessageW(out _, IntPtr.Zero, 0, 0, 0);
                // The delegate is held in a field so it is not collected while Windows calls it.
                _proc = Proc;
                _hook = SetWindowsHookExW(WH_KEYBOARD_LL, _proc, GetModuleHandleW(null), 0);
                if (_hook == IntPtr.Zero) failed = new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception ex) { failed = ex; }
            ready.Set();
            if (failed != null) return;
            // The hook is called from inside GetMessage; WM_QUIT from Dispose ends the loop.
            while (GetMessageW(out _, IntPtr.Zero, 0, 0) > 0) { }
            UnhookWindowsHookEx(_hook);
        }) { IsBackground = true, Name = "ZENSAVIO keyboard hook" };
        _thread.Start();
        ready.Wait();
        if (failed != null) throw failed;
        lock (Live) Live.Add(this);
    }

    private IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
    {
        // No exception may leave this callback: it is called from native code.
        if (code >= 0 && !_disposed && OnKey is { } onKey)
        {
            try
            {
                var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                var msg = (int)wParam;
                if (onKey(new KeyEvent((int)k.vkCode, msg is WM_KEYDOWN or WM_SYSKEYDOWN, k.dwExtraInfo == KeySender.Marker)))
                    return (IntPtr)1;
            }
            catch (Exception ex) { Trace.TraceWarning($"voice: a key handler failed: {ex.GetType().Name}: {ex.Message}"); }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>
    /// Tells every running hook to forget which keys it saw go down. Windows can take a key away
    /// while it is held (a lock screen, a prompt over it), and its key-up is then never seen.
    /// </summary>
    public static void ResetAllHeld()
    {
        KeyboardHook[] live;
        lock (Live) live = Live.ToArray();
        foreach (var hook in live)
        {
            try { hook.OnReset?.Invoke(); }
            catch (Exception ex) { Trace.TraceWarning($"voice: a key reset failed: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    /// <summary>Stops the hook. Safe from inside OnKey: the hook's thread unhooks once the
    /// callback has returned.</summary>
    public void Dispose()
    {
        _disposed = true;
        lock (Live) Live.Remove(this);
        if (_threadId != 0) PostThreadMessageW(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
    }

    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    private const uint WM_QUIT = 0x0012;

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookExW(int idHook, HookProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessageW(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string? name);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
