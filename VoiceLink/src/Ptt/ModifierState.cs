using System.Runtime.InteropServices;
using VoiceLink.Input;

namespace VoiceLink.Ptt;

/// <summary>Which of ctrl, shift, alt and win Windows reads as held down right now.</summary>
public static class ModifierState
{
    /// <summary>The modifiers in the order a key spec names them.</summary>
    public static IEnumerable<string> Order { get; } = new[] { "ctrl", "shift", "alt", "win" };

    /// <summary>The modifiers held now, either side of the keyboard, in <see cref="Order"/>.</summary>
    public static IReadOnlyCollection<string> Held()
    {
        var held = new List<string>(4);
        if (Down(0x11)) held.Add("ctrl");
        if (Down(0x10)) held.Add("shift");
        if (Down(0x12)) held.Add("alt");
        if (Down(0x5B) || Down(0x5C)) held.Add("win");
        return held;
    }

    /// <summary>
    /// Alt or win let go on its own opens the window's menu or the Start menu. A key tapped while
    /// it is held (0xE8, a code no key has) tells Windows it was part of a combination.
    /// </summary>
    public static void Mask()
    {
        KeySender.Press(0xE8, down: true);
        KeySender.Press(0xE8, down: false);
    }

    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
}
