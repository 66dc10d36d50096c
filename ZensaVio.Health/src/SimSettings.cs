using System.Security.Cryptography;
using System.Text;

namespace ZensaVio.Health;

/// <summary>
/// The graphics and video settings in the DevMode's UserCfg.opt, as flat dotted keys.
///
/// The file is the sim's own settings document: unnamed braced blocks nested inside one another,
/// one "name value" pair per line. The nesting already says where each key sits, so a key's
/// section is its block chain, nothing more. Window and eye-tracking state are kept out: they
/// change with the window, not the player, and comparing them would read every resize as a change.
/// </summary>
public static class SimSettings
{
    /// <summary>
    /// Plain words, in ZENSAVIO's voice, for the settings a player can change, keyed the way
    /// <see cref="Read"/> returns them. Unknown keys fall through to their own name.
    /// </summary>
    static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["Graphics.Texture.Quality"] = "Texture resolution",
        ["Graphics.Texture.MaxAnisotropy"] = "Anisotropic filtering",
        ["Graphics.Terrain.LoDFactor"] = "Terrain level of detail",
        ["Graphics.ObjectsLoD.LoDFactor"] = "Objects level of detail",
        ["Graphics.OffscreenTerrainPreCaching.Quality"] = "Off-screen terrain pre-caching",
        ["Graphics.VolumetricClouds.Quality"] = "Clouds",
        ["Graphics.Shadows.Size"] = "Shadow maps",
        ["Graphics.Buildings.Quality"] = "Buildings",
        ["Graphics.Procedural.TreesQuality"] = "Trees",
        ["Graphics.Procedural.GrassQuality"] = "Grass",
        ["Graphics.Traffic.AircraftTrafficQuantity"] = "Aircraft traffic quantity",
        ["Graphics.Traffic.AirportsServicesQuantity"] = "Airport services quantity",
        ["Graphics.Traffic.ParkedAircraftQuantity"] = "Parked aircraft",
        ["Graphics.Traffic.RoadQuality"] = "Road traffic",
        ["Graphics.Traffic.SeaQuality"] = "Sea traffic",
        ["Graphics.Characters.Quantity"] = "People",
        ["Graphics.Fauna.Quantity"] = "Wildlife",
        ["Graphics.Water.FFTSize"] = "Water waves",
        ["Graphics.SSR.Quality"] = "Reflections",
        ["Video.DLSSMode"] = "DLSS",
        ["Video.FSRMode"] = "FSR",
        ["Video.AntiAliasing"] = "Anti-aliasing",
        ["Video.FrameGeneration"] = "Frame generation",
        ["Video.PrimaryScaling"] = "Render scaling",
        ["Video.Resolution"] = "Resolution",
        ["Video.FrameLimiter"] = "Frame rate limit",
        ["Video.VSync"] = "V-Sync",
        ["Video.Reflex"] = "Reflex",
        ["Video.TargetFrameRate"] = "Target frame rate",
        ["Graphics.Preset"] = "Graphics preset",
    };

    /// <summary>
    /// The settings in the UserCfg.opt text, keyed by their dotted path. A block that was opened
    /// but not closed by the end of the file is closed anyway: a settings file truncated by a
    /// crash should still say what it can.
    /// </summary>
    public static Dictionary<string, string> Read(string text)
    {
        // Keys are compared ordinally: settings that differ only in case stay separate keys.
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        var stack = new List<string>();
        // Splitting on '\n' alone is enough, because Trim takes off the '\r' of a CRLF line.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line is "")
                continue;
            // The text after an opening brace names the block: "{Graphics" opens Graphics. A bare
            // "{" opens a block with an empty name, which still adds a level to the key.
            if (line.StartsWith('{'))
            {
                stack.Add(line[1..].Trim());
                continue;
            }
            if (line is "}")
            {
                // A closing brace with no block open is ignored instead of throwing, so a stray
                // brace leaves the rest of the file readable.
                if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                continue;
            }
            if (stack.Count == 0)
                continue; // Outside any block: nothing to compare against.
            // Only the outermost block decides what is kept; anything nested deeper is kept or
            // dropped together with it.
            var section = stack[0];
            // The window and the eye tracking are the player's desk, not their settings.
            if (section is "Graphics" or "Video")
            {
                var split = line.IndexOfAny([' ', '\t']);
                // A line without a space or tab, or one that starts with one, has no name and is
                // skipped. Trim has already removed leading blanks, so split is 0 only on a
                // nameless line.
                if (split > 0)
                {
                    var name = line[..split];
                    if (section is "Video"
                        && (name.EndsWith("VR", StringComparison.Ordinal)
                            || name is "PosX" or "PosY" or "WindowActive" or "Monitor"
                                or "IntelMessageBoxDisplayed" or "CurrentGPUDriverVersion"
                                or "DoNotShowGpuDriverRequirementPopup"))
                        continue;
                    // Everything after the first blank is the value, spaces inside it included,
                    // such as a resolution written as two numbers.
                    var value = line[(split + 1)..].Trim();
                    // The key is the whole block chain plus the name, e.g. Graphics, Texture,
                    // Quality gives "Graphics.Texture.Quality". When a name is repeated, the last
                    // one wins.
                    settings[string.Join('.', stack.Append(name))] = value;
                }
            }
        }
        return settings;
    }

    /// <summary>The settings in the file at the path, or nothing if the file is not there.</summary>
    public static Dictionary<string, string> ReadFile(string path)
    {
        try
        {
            // A missing file and an unreadable one both give an empty set, so a compare against it
            // shows no changes instead of failing.
            return File.Exists(path) ? Read(File.ReadAllText(path)) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught. Anything else still propagates.
            return [];
        }
    }

    /// <summary>
    /// What changed between two sets of settings, in the same dotted keys: every key that changed
    /// value, with the value it had and the one it has now.
    /// </summary>
    public static List<(string key, string name, string before, string after)> Diff(
            IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after) =>
        [.. (from kv in after
            where before.TryGetValue(kv.Key, out var was) && was != kv.Value
            select (kv.Key, Name(kv.Key), before[kv.Key], kv.Value))
            .OrderBy(x => x.Item2, StringComparer.Ordinal)];

    /// <summary>The plain-English name of a key, or the key itself when there is no name for it.</summary>
    public static string Name(string key) => Names.TryGetValue(key, out var name)
        ? name
        : key.Replace("Graphics.", "").Replace("Video.", "").Replace('.', ' ');

    /// <summary>
    /// A fingerprint of a whole settings set: twelve hex characters of the SHA-256 of the sorted
    /// key=value lines. Stable across runs and machines, which is the whole point of using it as a
    /// label that isn't built-in.
    /// </summary>
    public static string Print(IReadOnlyDictionary<string, string> s)
    {
        // The keys are sorted ordinally and joined with \n, so the same settings give the same
        // text whatever order the dictionary holds them in, and the same hash on every machine.
        var text = string.Join("\n", s.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
        // ToHexString gives upper-case hex, so the fingerprint is upper case.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        // Twelve hex characters are the first 48 bits of the hash.
        return hex[..12];
    }
}
