namespace ZensaVio.Launcher;

/// <summary>
/// The key chords ZENSAVIO won't press for a routine, nor listen for as a routine's shortcut: the
/// ones that work Windows rather than the sim. A chord is written the way <see cref="TriggerWords.Keys"/>
/// writes it: lower case, the modifiers (ctrl, shift, alt, win) and then one key, joined by '+'.
/// </summary>
public static class TriggerKeys
{
    /// <summary>
    /// Null when the chord may be pressed; otherwise why not, in words that follow
    /// "ZENSAVIO won't press alt+f4: ". No key at all is not refused: that is "no key chosen".
    /// </summary>
    public static string? Refused(string keys)
    {
        var parts = (keys ?? "").ToLowerInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return null;
        // The modifiers count in any order, so "alt+ctrl+del" is the same chord as "ctrl+alt+del".
        var mods = parts[..^1].ToHashSet();
        var key = parts[^1];
        if (key == "win" || mods.Contains("win")) return "the Windows key's shortcuts work Windows, not the sim";
        bool ctrl = mods.Contains("ctrl"), alt = mods.Contains("alt");
        if (ctrl && alt && key is "del" or "delete") return "Windows keeps that one for itself";
        if (alt && key == "f4") return "it closes the window in front, which is usually the sim";
        if (alt && key is "tab" or "esc") return "it switches away from the sim";
        // Ctrl+Esc opens the Start menu, and Ctrl+Shift+Esc the Task Manager, over the sim.
        if (ctrl && key == "esc") return "it opens a Windows menu over the sim";
        return null;
    }
}
