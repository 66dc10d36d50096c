namespace VoiceLink.Ptt;

/// <summary>
/// The names keys go by in a key spec ("ctrl+shift+f1"): the same words the routines read, with
/// a name for each Windows virtual-key code it covers and "vk" plus the number for any other.
/// </summary>
public static class KeyNames
{
    private static readonly Dictionary<string, int> Vks = Build();

    /// <summary>Every name a code goes by, the spec's own name first.</summary>
    private static Dictionary<string, int> Build()
    {
        var m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["backspace"] = 0x08, ["tab"] = 0x09, ["enter"] = 0x0D, ["pause"] = 0x13, ["capslock"] = 0x14,
            ["esc"] = 0x1B, ["space"] = 0x20, ["pageup"] = 0x21, ["pagedown"] = 0x22, ["end"] = 0x23,
            ["home"] = 0x24, ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27, ["down"] = 0x28,
            ["printscreen"] = 0x2C, ["insert"] = 0x2D, ["del"] = 0x2E, ["apps"] = 0x5D,
            ["multiply"] = 0x6A, ["add"] = 0x6B, ["subtract"] = 0x6D, ["decimal"] = 0x6E, ["divide"] = 0x6F,
            ["numlock"] = 0x90, ["scrolllock"] = 0x91,
            ["semicolon"] = 0xBA, ["equals"] = 0xBB, ["comma"] = 0xBC, ["minus"] = 0xBD, ["period"] = 0xBE,
            ["slash"] = 0xBF, ["backquote"] = 0xC0, ["lbracket"] = 0xDB, ["backslash"] = 0xDC,
            ["rbracket"] = 0xDD, ["quote"] = 0xDE,
            // The modifiers by their left-hand key, which is what is pressed for them.
            ["shift"] = 0xA0, ["ctrl"] = 0xA2, ["alt"] = 0xA4, ["win"] = 0x5B,
        };
        for (var c = 'a'; c <= 'z'; c++) m[c.ToString()] = char.ToUpperInvariant(c);
        for (var d = 0; d <= 9; d++) { m[d.ToString()] = '0' + d; m["num" + d] = 0x60 + d; }
        for (var f = 1; f <= 24; f++) m["f" + f] = 0x6F + f;
        return m;
    }

    /// <summary>The modifier a key is, whichever side of the keyboard it is on: "ctrl", "shift",
    /// "alt" or "win"; null for any other key.</summary>
    public static string? ModifierOf(int vk) => vk switch
    {
        0x10 or 0xA0 or 0xA1 => "shift",
        0x11 or 0xA2 or 0xA3 => "ctrl",
        0x12 or 0xA4 or 0xA5 => "alt",
        0x5B or 0x5C => "win",
        _ => null,
    };

    /// <summary>The spec's name for a key: "f1", "a", "pageup", "ctrl"; "vk" and its code for a
    /// key the spec has no word for.</summary>
    public static string NameOf(int vk)
    {
        if (ModifierOf(vk) is { } mod) return mod;
        foreach (var (name, code) in Vks) if (code == vk) return name;
        return "vk" + vk;
    }

    /// <summary>The virtual-key code a name stands for, 0 when it names no key.</summary>
    public static int VkOf(string name)
    {
        name = (name ?? "").Trim();
        if (Vks.TryGetValue(name, out var vk)) return vk;
        return name.StartsWith("vk", StringComparison.OrdinalIgnoreCase) && int.TryParse(name[2..], out vk) && vk is > 0 and < 0xFF ? vk : 0;
    }

    /// <summary>The key a typed character is on (US layout): a letter, a digit, a space or the
    /// punctuation the spec names; 0 for anything else.</summary>
    public static int VkOfCharacter(string oneChar)
    {
        if (oneChar is not { Length: 1 }) return 0;
        var c = char.ToLowerInvariant(oneChar[0]);
        if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9')) return VkOf(c.ToString());
        return c switch
        {
            ' ' => 0x20, ';' => 0xBA, '=' => 0xBB, ',' => 0xBC, '-' => 0xBD, '.' => 0xBE, '/' => 0xBF,
            '`' => 0xC0, '[' => 0xDB, '\\' => 0xDC, ']' => 0xDD, '\'' => 0xDE,
            _ => 0,
        };
    }

    /// <summary>Keys Windows sends with the extended flag: the arrows and the block above them,
    /// the right-hand ctrl and alt, the Windows and menu keys, the keypad's divide and num lock.</summary>
    internal static bool IsExtended(int vk) => vk is (>= 0x21 and <= 0x2E) or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5;
}
