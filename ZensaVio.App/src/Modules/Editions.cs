using System.Text.Json;
using System.Text.Json.Serialization;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

/// <summary>
/// The pilot's own words for the Fleet's aircraft, kept in editions.json: a name given to an aircraft,
/// by its Fleet key, and the types merged into another ("A20N" shown and counted as "A339").
/// </summary>
public sealed class Editions
{
    private readonly string _path;
    private readonly Action<string, string> _log;
    private readonly object _gate = new();
    private readonly Kept _kept = new();

    public Editions(string settingsDir, Action<string, string> log)
    {
        _path = Path.Combine(settingsDir, "editions.json");
        _log = log;
        // A missing file is the start: nothing named, nothing merged.
        try { if (File.Exists(_path)) _kept = JsonSerializer.Deserialize<Kept>(SafeFile.ReadAllText(_path)) ?? new(); }
        catch (Exception e) { _log("warn", $"hangar: editions.json wouldn't read ({e.GetType().Name}: {e.Message}), so no Fleet names or merges this run"); }
        _kept.Names ??= [];
        _kept.Merges ??= [];
    }

    /// <summary>The names by Fleet key, as a copy.</summary>
    public IReadOnlyDictionary<string, string> Names { get { lock (_gate) return new Dictionary<string, string>(_kept.Names); } }

    /// <summary>Each merged type and the type it is counted as, as a copy.</summary>
    public IReadOnlyDictionary<string, string> Merges() { lock (_gate) return new Dictionary<string, string>(_kept.Merges); }

    /// <summary>An empty name takes the key's name out.</summary>
    public void Name(string key, string name) => Set(_kept.Names, key, name);

    /// <summary>An empty type takes the merge out.</summary>
    public void Merge(string was, string into) => Set(_kept.Merges, was, into);

    private void Set(Dictionary<string, string> list, string key, string value)
    {
        string text;
        lock (_gate)
        {
            if (value.Length == 0) list.Remove(key);
            else list[key] = value;
            text = JsonSerializer.Serialize(_kept);
        }
        try { SafeFile.Write(_path, text); }
        catch (Exception e) { _log("warn", "hangar: editions.json wasn't saved: " + e.GetType().Name + ": " + e.Message); }
    }

    private sealed class Kept
    {
        [JsonPropertyName("names")] public Dictionary<string, string> Names { get; set; } = [];
        [JsonPropertyName("merges")] public Dictionary<string, string> Merges { get; set; } = [];
    }
}
