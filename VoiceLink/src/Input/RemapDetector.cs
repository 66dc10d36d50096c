using Microsoft.Win32;

namespace VoiceLink.Input;

/// <summary>
/// Finds modifier keys Windows swaps for the whole PC (the "Scancode Map" of the keyboard
/// layout), so that a combination can be shown as the keys the pilot really presses for it.
/// </summary>
public static class RemapDetector
{
    /// <summary>The scan codes of the modifier keys, both sides.</summary>
    private static readonly Dictionary<int, string> Modifiers = new()
    {
        [0x1D] = "ctrl", [0xE01D] = "ctrl", [0x2A] = "shift", [0x36] = "shift",
        [0x38] = "alt", [0xE038] = "alt", [0xE05B] = "win", [0xE05C] = "win",
    };

    /// <summary>
    /// The swap for a setting: with "auto" the one Windows' keyboard map makes, as modifier sent
    /// to the modifier key pressed for it ("ctrl" to "alt" when the alt key gives ctrl); any
    /// other setting swaps nothing. The note says what was found, for the log and the settings.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SwapFor(string setting, out string note)
    {
        var swap = new Dictionary<string, string>();
        if (setting != "auto")
        {
            note = "modifier swap off - combinations are shown as they are sent";
            return swap;
        }
        byte[]? map;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layout");
            map = key?.GetValue("Scancode Map") as byte[];
        }
        catch (Exception ex)
        {
            note = $"could not read Windows' keyboard map ({ex.GetType().Name}: {ex.Message}) - combinations are shown as they are sent";
            return swap;
        }
        // 8 bytes of header, the entry count (with its closing null entry), then one entry of 4
        // bytes each: the scan code the key now gives, then the key's own.
        for (var at = 12; map is not null && at + 4 <= map.Length; at += 4)
        {
            int gives = BitConverter.ToUInt16(map, at), key = BitConverter.ToUInt16(map, at + 2);
            if (Modifiers.TryGetValue(gives, out var sent) && Modifiers.TryGetValue(key, out var pressed) && sent != pressed)
                swap.TryAdd(sent, pressed);
        }
        note = swap.Count == 0
            ? "Windows' keyboard map swaps no modifier keys"
            : "Windows' keyboard map swaps modifier keys: " + string.Join(", ", swap.Select(s => $"{s.Key} is the {s.Value} key"));
        return swap;
    }
}
