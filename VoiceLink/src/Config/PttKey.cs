using System.Text.Json.Serialization;
using VoiceLink.Ptt;

namespace VoiceLink.Config;

/// <summary>
/// A key to listen for: one key with the modifiers that must be held with it. A key with no
/// virtual-key code (a new one) is no key at all.
/// </summary>
public sealed class PttKey
{
    [JsonPropertyName("vk")] public int Vk { get; set; }
    /// <summary>"ctrl", "shift", "alt" or "win". None means the key answers whatever is held.</summary>
    [JsonPropertyName("mods")] public List<string> Mods { get; set; } = new();
    /// <summary>Whether the key is kept from the program in front while it is ours (see
    /// Engine.KeepKeyHere).</summary>
    [JsonPropertyName("swallow")] public bool Swallow { get; set; } = true;
    /// <summary>The key as the pilot knows it; empty until one is learnt.</summary>
    [JsonPropertyName("display")] public string Display { get; set; } = "";

    [JsonIgnore] public bool Chosen => Vk > 0;

    /// <summary>The key as a key spec, modifiers first: "ctrl+shift+f1". Empty for no key.</summary>
    [JsonIgnore]
    public string Spec => Vk <= 0 ? "" : string.Join("+",
        ModifierState.Order.Where(m => Mods.Contains(m, StringComparer.OrdinalIgnoreCase)).Append(KeyNames.NameOf(Vk)));

    /// <summary>What the key is called when the pilot is asked about it.</summary>
    [JsonIgnore] public string Named => Display.Length > 0 ? Display : Spec;

    /// <summary>
    /// Whether a press with these modifiers held is this key's. A key bound without modifiers
    /// answers with any held; one with modifiers needs exactly those, so "ctrl+f" and
    /// "ctrl+shift+f" are two keys.
    /// </summary>
    public bool Accepts(IReadOnlyCollection<string> held)
    {
        if (Mods.Count == 0) return true;
        var need = Mods.Select(m => m.ToLowerInvariant()).Distinct().ToList();
        return held.Count == need.Count && need.All(held.Contains);
    }

    /// <summary>
    /// A warning for a key pressed on its own, or with shift alone on a key that types: it does
    /// something in every other program as well. Null for a combination with ctrl, alt or win.
    /// </summary>
    public static string? SingleKeyWarning(PttKey key, string purpose)
    {
        if (!key.Chosen || key.Mods.Any(m => !m.Equals("shift", StringComparison.OrdinalIgnoreCase))) return null;
        // Letters, digits, punctuation, the keypad, space, enter, tab and backspace.
        var types = key.Vk is (>= 0x30 and <= 0x5A) or (>= 0xBA and <= 0xDF) or (>= 0x60 and <= 0x6F) or 0x08 or 0x09 or 0x0D or 0x20;
        if (key.Mods.Count > 0 && !types) return null;
        return $"{key.Named} is a key other programs use too{(types ? " - it types" : "")}. As {purpose} it is also " +
               "pressed there whenever you use it, so a combination with ctrl or alt is safer. Keep it anyway?";
    }

    public override string ToString() => Named;
}
