/*
 * Keeps a per-profile list of heard phrases that matched no command, counting repeats, and stores
 * it as JSON in the settings folder. All access goes through one lock. Changes only set a dirty
 * flag, so nothing reaches disk until SaveIfDirty runs. Load starts empty if the file is absent or
 * unreadable.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using VoiceLink.Config;

namespace VoiceLink.Speech;

/// <summary>A phrase that was heard but matched no command. The user needs to see it, so it is here, not in a log no one reads.</summary>
public sealed class Rejection
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("lastSeen")] public DateTime LastSeen { get; set; }
    [JsonPropertyName("done")] public bool Done { get; set; }          // resolved (mapped, or fixed by a tune)
    [JsonPropertyName("profile")] public string Profile { get; set; } = "";
}

/// <summary>The Review queue. Thread-safe: the watcher writes here from the capture thread.</summary>
public sealed class Rejections
{
    private readonly object _gate = new();
    private readonly List<Rejection> _items = new();
    private bool _dirty;

    private static string Path_ => System.IO.Path.Combine(Settings.Dir, "rejections.json");

    /// <summary>
    /// Returns a new list holding the live Rejection objects, ordered by count and then by most
    /// recent sighting.
    /// </summary>
    public List<Rejection> Outstanding(string? profile = null)
    {
        lock (_gate) return _items.Where(r => !r.Done).Where(r => profile is null || r.Profile == profile)
                                  .OrderByDescending(r => r.Count).ThenByDescending(r => r.LastSeen).ToList();
    }

    public int OutstandingCount(string? profile = null) => Outstanding(profile).Count;

    public int Add(string text, string profile)
    {
        // Text is stored trimmed and lower-cased, so " Open Door " and "open door" share one
        // entry; a return of 0 means nothing was recorded.
        text = (text ?? "").Trim().ToLowerInvariant();
        if (text.Length == 0 || text == "[unk]") return 0;
        lock (_gate)
        {
            var r = _items.FirstOrDefault(x => string.Equals(x.Text, text, StringComparison.OrdinalIgnoreCase) && x.Profile == profile);
            if (r is null) { r = new Rejection { Text = text, Profile = profile }; _items.Add(r); }
            if (r.Done && r.Count > 0) r.Done = false;       // it came back, so it is not fixed after all
            r.Count++;
            r.LastSeen = DateTime.Now;
            _dirty = true;
            return r.Count;
        }
    }

    public void Resolve(string text, string profile)
    {
        lock (_gate)
        {
            // Flags every entry in that profile whose text matches case-insensitively; entries
            // stay in the list.
            foreach (var r in _items.Where(x => string.Equals(x.Text, text, StringComparison.OrdinalIgnoreCase) && x.Profile == profile))
                r.Done = true;
            _dirty = true;
        }
    }

    public void Clear(string? profile = null)
    {
        lock (_gate)
        {
            // Entries are flagged done, not removed; a null profile clears all profiles.
            foreach (var r in _items.Where(x => profile is null || x.Profile == profile)) r.Done = true;
            _dirty = true;
        }
    }

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static Rejections Load()
    {
        var r = new Rejections();
        try
        {
            if (File.Exists(Path_) && JsonSerializer.Deserialize<List<Rejection>>(File.ReadAllText(Path_), Opts) is { } list)
                r._items.AddRange(list);
        }
        catch (Exception ex) { Trace.TraceWarning($"voice: the Review list could not be read, so it starts empty: {ex.GetType().Name}: {ex.Message}"); }
        return r;
    }

    public void SaveIfDirty()
    {
        lock (_gate)
        {
            if (!_dirty) return;
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                // Never let a year of wrong guesses grow this without bound.
                var keep = _items.Where(r => !r.Done || r.LastSeen > DateTime.Now.AddDays(-30)).OrderByDescending(r => r.LastSeen).Take(500).ToList();
                SafeFile.Write(Path_, JsonSerializer.Serialize(keep, Opts));
                // The flag is cleared only after a successful write, so a failed save is tried
                // again on the next call.
                _dirty = false;
            }
            catch (Exception ex) { Trace.TraceWarning($"voice: the Review list could not be saved: {ex.GetType().Name}: {ex.Message}"); }
        }
    }
}
