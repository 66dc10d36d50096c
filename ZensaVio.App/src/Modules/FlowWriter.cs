using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZensaVio.App.Modules;

/// <summary>
/// Writes the launcher package's script template. It holds one toggle script per overlay,
/// one per overlay set, and one that toggles every overlay. The scripts' code comes from
/// the resources (resources/flow) and is filled in here.
/// </summary>
public static class FlowWriter
{
    // '.' rather than '+': app_version is {major}.{minor}.{patch}.{build-metadata}.
    private const string AppVersion = "2023.30.4.13";

    // The most scripts the template carries of each kind.
    public const int MaxOverlays = 40;
    public const int MaxSets = 20;

    /// <summary>Stable action id for a key text (overlay key, set:name).</summary>
    public static int IdOf(string text)
    {
        // FNV-1a over the UTF-8 bytes: the same key gives the same id in every run, unlike
        // string.GetHashCode, which is randomised per process.
        uint h = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(text)) { h ^= b; h *= 16777619; }
        // Only the low 24 bits are kept, so ids run from 1 to 16777215; two keys can collide.
        int v = (int)(h & 0xFFFFFF);
        // A hash of zero is moved to 1, so an id is never 0.
        return v == 0 ? 1 : v;
    }

    /// <summary>
    /// Trimmed and lower-cased, so "Climb " and "climb" share one id; the "set:" prefix keeps a set
    /// apart from an overlay with the same key.
    /// </summary>
    public static int SetId(string name) => IdOf("set:" + (name ?? "").Trim().ToLowerInvariant());

    public static string TemplatePath(string package) => Path.Combine(package, "Flow", "templates", "zensavio-insim.json");

    private static string Uid(string what)
    {
        // The prefix and the key text fix the uid, so a rewrite gives each script the same uid it
        // had before.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("zensavio-flow|" + what));
        // The first 16 of the 32 hash bytes make the Guid.
        return new Guid(hash.AsSpan(0, 16)).ToString();
    }

    /// <summary>Drops control characters and ':' (the name's own separator in the script title).</summary>
    public static string CleanName(string name) => new string(Enumerable.Where(name ?? "", c => !char.IsControl(c)).ToArray()).Replace(':', ' ').Trim();

    public static string Build(bool all, IReadOnlyList<(string Key, string Name, string Group)> overlays,
                               IReadOnlyList<string> sets, string resources)
    {
        // The name is put in as a JSON string literal, quotes and escapes included, so the
        // script's "__NAME__" placeholder must stand where a string expression goes.
        static string Fill(string script, int id, string name) =>
            script.Replace("__ID__", id.ToString()).Replace("__NAME__", JsonSerializer.Serialize(name));

        string dir = Path.Combine(resources, "flow");
        // The mailbox helper heads every script.
        string head = "// Written by ZENSAVIO (FlowWriter) from its resources\\flow: changes here are overwritten.\n\n"
                    + File.ReadAllText(Path.Combine(dir, "mailbox.js")) + "\n";
        string overlay = File.ReadAllText(Path.Combine(dir, "overlay.js"));
        string set = File.ReadAllText(Path.Combine(dir, "set.js"));
        JsonArray scripts = new JsonArray();
        // The "all" script is written first, so it heads the list.
        if (all) Add("all", "ZENSAVIO All overlays", "mdi:layers",
                     "Shows or hides every ZENSAVIO overlay, as the overlay key does.", File.ReadAllText(Path.Combine(dir, "all.js")));
        // Overlays are told apart by group in their titles.
        foreach (var (key, name, group) in overlays.Take(MaxOverlays))
        {
            // The overlay's id comes from its key and not its cleaned name, so renaming an overlay
            // keeps its action id.
            string clean = CleanName(name);
            Add("overlay|" + key, $"ZENSAVIO {clean} ({group})", "mdi:monitor-dashboard",
                $"Switches ZENSAVIO's {clean} overlay ({group}) on or off.", Fill(overlay, IdOf(key), clean));
        }
        foreach (string name in sets.Take(MaxSets))
        {
            string clean = CleanName(name);
            // The uid key uses the trimmed, lower-cased name, matching SetId, so sets differing
            // only in case or spaces share a uid.
            Add("set|" + name.Trim().ToLowerInvariant(), "ZENSAVIO " + clean + " set", "mdi:layers-outline",
                "Switches ZENSAVIO's " + clean + " overlay set on, or off when it's the one on.", Fill(set, SetId(name), clean));
        }
        // Add is a local function that appends to scripts, so every call above it has already run
        // by the time this line serialises.
        return new JsonObject { ["app_version"] = AppVersion, ["scripts"] = scripts }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true });

        void Add(string what, string name, string icon, string description, string code) => scripts.Add(new JsonObject
        {
            ["code"] = "javascript", ["uid"] = Uid(what), ["short"] = icon, ["name"] = name,
            ["params"] = new JsonObject
            {
                ["tags"] = "ZENSAVIO", ["description"] = description, ["code_js"] = head + code,
                ["code_css"] = "", ["code_html"] = "", ["last_edit"] = 0,
                ["search_prefix"] = new JsonArray("zensavio"), ["can_otto"] = true,
                ["aircraft"] = null, ["creator"] = "PanelWright", ["package"] = "zensavio-insim"
            }
        });
    }

    // last_edit is a wall-clock stamp; ignore it so checking a write doesn't stamp one in.
    private static string Same(string json) => Regex.Replace(json, "\"last_edit\"\\s*:\\s*\\d+", "\"last_edit\": 0");

    /// <summary>Writes the template when changed; false when it's already current.</summary>
    public static bool Write(string package, string json)
    {
        string path = TemplatePath(package);
        // last_edit is set to 0 on both sides, so a template that differs only in its stamp counts
        // as current.
        if (File.Exists(path) && Same(File.ReadAllText(path)) == Same(json)) return false;
        // A template with no scripts is not written where none exists yet.
        if (!File.Exists(path) && JsonNode.Parse(json)?["scripts"] is JsonArray { Count: 0 }) return false;
        // Every last_edit of 0 becomes the write time in milliseconds, including the 0 each script
        // gets from Build.
        json = Regex.Replace(json, "\"last_edit\"\\s*:\\s*0", "\"last_edit\": " + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // It writes to a .tmp file, then moves it over the template, so a reader never sees a
        // half-written file.
        File.WriteAllText(path + ".tmp", json);
        File.Move(path + ".tmp", path, true);
        LiveryWriter.WriteLayout(package);
        return true;
    }
}
