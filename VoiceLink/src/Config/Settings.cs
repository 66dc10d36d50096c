using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VoiceLink.Config;

public sealed class JoyButton
{
    [JsonPropertyName("vid")] public int Vid { get; set; }
    [JsonPropertyName("pid")] public int Pid { get; set; }
    [JsonPropertyName("device")] public string Device { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("button")] public int Button { get; set; }

    [JsonIgnore] public string Display => $"{Device} button {Button}";

    /// When two sticks are the same make and model a bare vid/pid match cannot
    /// tell them apart, so when the path is known the button has to come off the
    /// stick it was chosen on. A button saved without a path, or whose stick is
    /// no longer connected under that path, matches by id alone.
    public bool Matches(Ptt.JoystickDevice device, int button, Func<IEnumerable<Ptt.JoystickDevice>>? connected = null)
    {
        // All three ids must agree before the path is looked at at all; a differing button or
        // vid/pid never matches.
        if (button != Button || device.Vid != Vid || device.Pid != Pid) return false;
        // A button saved without a path matches any stick with the same ids, and a path match
        // ignores case.
        if (Path.Length == 0 || string.Equals(device.Path, Path, StringComparison.OrdinalIgnoreCase)) return true;

        // Tests can pass their own list of sticks; otherwise the live list is asked for.
        connected ??= Ptt.JoystickInput.Connected;
        // The path differs here, so this matches only when no connected stick carries the saved
        // path, meaning the chosen stick has gone or moved.
        return !connected().Any(d => string.Equals(d.Path, Path, StringComparison.OrdinalIgnoreCase));
    }
}

/// Where the settings live. Application data, not Documents: nothing here is
/// something the user wants in their file tree.
public sealed class Settings
{
    public const string Donate = "https://donate.example/voice";

    public static string AppName { get; set; } = "VoiceLink";
    public static long LogRollBytes { get; set; } = 1_000_000;

    public static string Dir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
    public static string LogName => AppName.ToLowerInvariant() + ".log";
    public static string OldLogName => AppName.ToLowerInvariant() + ".1.log";
    private static string Path_ => System.IO.Path.Combine(Dir, "settings.json");

    [JsonPropertyName("pttButton")] public JoyButton? PttButton { get; set; }

    [JsonIgnore]
    public string PttSummary => string.Join(" / ",
        new[] { Ptt.Chosen ? Ptt.ToString() : null, PttButton?.Display }
        .Where(s => !string.IsNullOrEmpty(s)));
    [JsonPropertyName("micOnlyWhileHeld")] public bool MicOnlyWhileHeld { get; set; }

    [JsonPropertyName("mic")] public string Mic { get; set; } = "";
    [JsonPropertyName("model")] public string Model { get; set; } = "small";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "hold";
    [JsonPropertyName("ptt")] public PttKey Ptt { get; set; } = new();
    [JsonPropertyName("acceptAt")] public float AcceptAt { get; set; } = 0.75f;
    [JsonPropertyName("unsureAt")] public float UnsureAt { get; set; } = 0.55f;
    [JsonPropertyName("exactAt")] public float ExactAt { get; set; } = 0.50f;
    [JsonPropertyName("preRollMs")] public int PreRollMs { get; set; } = 500;
    [JsonPropertyName("tailMs")] public int TailMs { get; set; } = 250;
    [JsonPropertyName("maxHoldMs")] public int MaxHoldMs { get; set; } = 15_000;
    [JsonPropertyName("modifierSwap")] public string ModifierSwap { get; set; } = "auto";
    [JsonPropertyName("armedOnStart")] public bool ArmedOnStart { get; set; } = true;
    [JsonPropertyName("enforceForeground")] public bool EnforceForeground { get; set; } = true;
    [JsonPropertyName("beeps")] public bool Beeps { get; set; } = true;
    [JsonPropertyName("readBack")] public bool ReadBack { get; set; } = true;
    [JsonPropertyName("overlay")] public bool Overlay { get; set; } = true;
    [JsonPropertyName("overlayIdleDot")] public bool OverlayIdleDot { get; set; } = true;
    [JsonPropertyName("closeToTray")] public bool CloseToTray { get; set; } = true;
    [JsonPropertyName("startMinimised")] public bool StartMinimised { get; set; }
    [JsonPropertyName("startWithWindows")] public bool StartWithWindows { get; set; }

    [JsonPropertyName("setUp")] public bool SetUp { get; set; }
    [JsonPropertyName("lastVersion")] public string LastVersion { get; set; } = "";
    // Compared with on load, so a file still holding an old link picks up the
    // current one on the next run.
    public static readonly string[] OldDonateUrls = new[] { "https://old-donate.example/voice" };
    [JsonPropertyName("donateUrl")] public string DonateUrl { get; set; } = "https://donate.example/voice";

    /// Why a settings file was set aside, when it could not be read at all.
    /// Null when it loaded cleanly.
    public static string? LoadNote { get; private set; }

    public static Settings Load()
    {
        LoadNote = null;
        // No file yet is a first run, not an error, so no note is set.
        if (!File.Exists(Path_)) return new Settings();

        string json;
        try { json = SafeFile.ReadAllText(Path_); }
        catch (Exception ex) when (SafeFile.IsLocked(ex))
        {
            // Leave the file where it is, so Save cannot write over it, and say so
            // in the note. The next load, once the lock has cleared, reads it as usual.
            SafeFile.Hold(Path_);
            LoadNote = "settings.json was in use and could not be read (" + ex.Message +
                ") - using the defaults for this run; the file is left as it is and nothing is saved over it";
            return new Settings();
        }
        catch (FileNotFoundException) { return new Settings(); }   // removed between the check and the read
        // Reached only after a successful read, so a hold placed by an earlier locked load is
        // lifted and Save may write again.
        SafeFile.Release(Path_);                                   // the read saw it, so it is no longer locked

        try
        {
            // Parse throws on bad JSON and on a file that deserialises to null, and both go to
            // recovery.
            return Parse(json);
        }
        catch (Exception ex)
        {
            // Put back the newest backup that reads, and only fall to the defaults
            // when none does.
            string? from = null;
            // Reads is the test each backup must pass, so a backup that would itself fail to parse
            // is never put back.
            try { from = Backups.Recover("settings.json", Reads, Dir); }
            catch (Exception rx) { Trace.TraceWarning("voice: no backup of settings.json could be put back: " + rx.GetType().Name + ": " + rx.Message); }
            if (from != null)
            {
                try
                {
                    // Recover has written the backup over settings.json, so it is read again from
                    // the usual path rather than from the backup.
                    var recovered = Parse(File.ReadAllText(Path_));
                    LoadNote = "settings.json could not be read (" + ex.Message + ") - put back the copy from backup " + from;
                    return recovered;
                }
                catch { }
            }
            LoadNote = "settings.json could not be read (" + ex.Message +
                ") and no backup of it reads - starting from the defaults. The old file is kept as settings.json.unreadable.";
            return new Settings();
        }
    }

    /// <summary>
    /// Used as the backup test: true only when Parse would succeed.
    /// </summary>
    private static bool Reads(string json)
    {
        try { Parse(json); return true; }
        catch { return false; }
    }

    private static Settings Parse(string json)
    {
        var parsed = JsonSerializer.Deserialize<Settings>(json, Opts) ?? throw new InvalidDataException("the file is empty");

        // Keep only valid modes.
        if (parsed.Mode != "hold" && parsed.Mode != "toggle") parsed.Mode = "hold";
        // A blank value or a known old link is replaced by the current one.
        if (string.IsNullOrWhiteSpace(parsed.DonateUrl) || OldDonateUrls.Contains(parsed.DonateUrl.Trim()))
            parsed.DonateUrl = Donate;
        return parsed;
    }

    /// <summary>
    /// Written through SafeFile, which is what honours the hold set when the file was locked on
    /// load.
    /// </summary>
    public void Save() => SafeFile.Write(Path_, JsonSerializer.Serialize(this, Opts));

    /// <summary>Settings in settings.json that no property here holds, kept so a save keeps them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>One setting of the saved settings.json by its name, as text; the fallback when it
    /// is not there, is empty or the file does not read.</summary>
    public static string Value(string key, string fallback = "")
    {
        if (!File.Exists(Path_)) return fallback;
        try
        {
            using var doc = JsonDocument.Parse(SafeFile.ReadAllText(Path_));
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                    return (p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText()) is { Length: > 0 } v ? v : fallback;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        return fallback;
    }

    /// <summary>
    /// Sets one setting by its name in settings.json and saves: a value as JSON gives it
    /// ("true", "0.8"), text for a text setting, and an empty value its default. A name no
    /// property has is kept beside them. Returns what it is now, to show.
    /// </summary>
    public string SaveTo(string field, string value)
    {
        var prop = typeof(Settings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .FirstOrDefault(p => p.CanWrite && p.Name != nameof(Extra) && (p.GetCustomAttributes(typeof(JsonPropertyNameAttribute), false)
                .OfType<JsonPropertyNameAttribute>().FirstOrDefault()?.Name ?? p.Name).Equals(field, StringComparison.OrdinalIgnoreCase));
        string shown = value;
        if (prop is null)
        {
            Extra ??= new();
            if (value.Length == 0) Extra.Remove(field);
            else Extra[field] = JsonSerializer.SerializeToElement(value);
        }
        else
        {
            var v = value.Length == 0 ? prop.GetValue(new Settings())
                  : prop.PropertyType == typeof(string) ? value
                  : JsonSerializer.Deserialize(value, prop.PropertyType, Opts);
            prop.SetValue(this, v);
            shown = v as string ?? JsonSerializer.Serialize(v, prop.PropertyType, Opts);
        }
        Save();
        return $"{field} is now {shown}";
    }

    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
}
