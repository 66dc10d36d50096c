using System.ComponentModel;
using System.Runtime.InteropServices;
using VoiceLink.Ptt;

namespace VoiceLink.Input;

/// <summary>
/// Presses keys in whatever program is in front, through Windows' SendInput. A key spec is a key
/// with any of ctrl, shift, alt and win before it: "ctrl+shift+f1". Every key pressed is marked
/// (<see cref="Marker"/>), so ZENSAVIO's own hooks can tell them from the pilot's.
/// </summary>
public sealed class KeySender
{
    /// <summary>Carried in each key's extra info: "ZVLK".</summary>
    public static readonly IntPtr Marker = (IntPtr)0x5A564C4B;

    /// <summary>How long a key is held down, long enough for a sim that reads the keyboard once a frame.</summary>
    private const int HoldMs = 40;

    /// <summary>Keys pressed and not let go yet, across every sender.</summary>
    private static readonly HashSet<int> Down = new();

    /// <summary>Which modifier is really pressed for which (see RemapDetector); empty for none.</summary>
    public IReadOnlyDictionary<string, string> ModifierSwap { get; set; } = new Dictionary<string, string>();

    /// <summary>Presses the keys of a spec together and lets them go, the key last down and first up.</summary>
    public void Send(string keySpec)
    {
        var keys = Keys(keySpec, out var why) ?? throw new ArgumentException(why);
        try
        {
            foreach (var vk in keys) Press(vk, down: true);
            Thread.Sleep(HoldMs);
        }
        finally
        {
            for (var i = keys.Count - 1; i >= 0; i--) Press(keys[i], down: false);
        }
    }

    /// <summary>
    /// The keys a spec is pressed with on this keyboard: Windows turns them into the spec's
    /// keys when its modifiers are swapped. The same spec back when nothing is swapped, written
    /// the spec's own way ("Shift+Ctrl+A" gives "ctrl+shift+a").
    /// </summary>
    public string Compensate(string simSideSpec)
    {
        var keys = Keys(simSideSpec, out _);
        if (keys is null) return simSideSpec;
        var names = keys.Select(vk => KeyNames.NameOf(vk)).Select(n => ModifierSwap.TryGetValue(n, out var pressed) ? pressed : n).ToList();
        var key = names[^1];
        return string.Join("+", ModifierState.Order.Where(m => m != key && names.Contains(m)).Append(key));
    }

    /// <summary>Why a spec can't be pressed, for the editor; null when it can.</summary>
    public static string? WhyNot(string keySpec) => Keys(keySpec, out var why) is null ? why : null;

    /// <summary>Lets go of every key a sender pressed and has not let go, such as a modifier left
    /// down when a send failed halfway.</summary>
    public static void ReleaseAll()
    {
        int[] down;
        lock (Down) down = Down.ToArray();
        foreach (var vk in down) Press(vk, down: false);
    }

    /// <summary>The modifiers a sender has pressed and not let go.</summary>
    public static IEnumerable<string> StuckModifiers()
    {
        lock (Down) return Down.Select(KeyNames.ModifierOf).OfType<string>().Distinct().ToList();
    }

    /// <summary>The keys of a spec, modifiers first and the key last; null, with why, when it is
    /// not a spec.</summary>
    private static List<int>? Keys(string spec, out string? why)
    {
        why = null;
        var parts = (spec ?? "").Trim().Split('+', StringSplitOptions.TrimEntries);
        if (parts is [""]) { why = "give it a keystroke"; return null; }
        var keys = new List<int>();
        for (var i = 0; i < parts.Length; i++)
        {
            var vk = KeyNames.VkOf(parts[i]);
            if (vk == 0) why = parts[i].Length == 0 ? $"\"{spec}\" has a + with no key beside it" : $"\"{parts[i]}\" is not a key ZENSAVIO can press";
            else if (i < parts.Length - 1 && KeyNames.ModifierOf(vk) is null) why = $"in \"{spec}\" only ctrl, shift, alt and win can come before the key";
            else if (keys.Contains(vk)) why = $"\"{parts[i]}\" is in \"{spec}\" twice";
            if (why is not null) return null;
            keys.Add(vk);
        }
        return keys;
    }

    /// <summary>One key down or up, through SendInput, marked as ZENSAVIO's.</summary>
    internal static void Press(int vk, bool down)
    {
        var input = new INPUT
        {
            type = INPUT_KEYBOARD,
            u = new INPUTUNION { ki = new KEYBDINPUT
            {
                wVk = (ushort)vk,
                wScan = (ushort)MapVirtualKeyW((uint)vk, MAPVK_VK_TO_VSC),
                dwFlags = (KeyNames.IsExtended(vk) ? KEYEVENTF_EXTENDEDKEY : 0) | (down ? 0 : KEYEVENTF_KEYUP),
                dwExtraInfo = Marker,
            } },
        };
        if (SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>()) != 1)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Windows did not take {KeyNames.NameOf(vk)} {(down ? "down" : "up")}");
        lock (Down) { if (down) Down.Add(vk); else Down.Remove(vk); }
    }

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;
    private const uint MAPVK_VK_TO_VSC = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
    /// <summary>The union is as wide as its widest member, the mouse's, or SendInput refuses the size.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION { [FieldOffset(0)] public KEYBDINPUT ki; [FieldOffset(0)] public MOUSEINPUT mi; }
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public INPUTUNION u; }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] private static extern uint MapVirtualKeyW(uint code, uint mapType);
}
