/*
 * Reads and edits a game's ReShade configuration and presets, and parses effect (.fx) sources to
 * learn which settings and techniques each effect offers. Read gathers a Setup from ReShade.ini:
 * the preset in use, nearby preset files, effect search paths and preset shortcuts. Ini keeps the
 * file as a list of lines, so Get, Set and Save change only the touched entries and keep the
 * encoding and BOM it was loaded with. Shortcut writing, technique switching and value setting
 * only edit an Ini in memory, so the caller must Save it afterwards. ParseFx strips comments
 * before matching declarations.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZensaVio.App.Modules;

/// The game-side ReShade: its configuration, its presets, and what is enabled
/// with what effect settings (an effect is on while its technique is listed).
/// It reads ReShade.ini and each effect's own declarations, writes back only
/// what changed, and never touches anything else in the file.
public static class ReShadeFiles
{
    /// <summary>
    /// Slot n maps to key code FirstKey + n with the three modifier flags set, so slot 0 is 124 and
    /// slot 11 is 135.
    /// </summary>
    public const int FirstKey = 124;            // VK_F13
    public const int Slots = 12;                // F13-F24 with the modifiers

    /// <summary>
    /// Slot 0 gives f13 and slot 11 gives f24; both this and KeyShown expect a slot from 0 to Slots
    /// - 1.
    /// </summary>
    public static string KeyName(int slot) =>
        $"ctrl+shift+alt+f{13 + slot}";
    public static string KeyShown(int slot) =>
        $"Ctrl+Shift+Alt+F{13 + slot}";

    /// ReShade's own lists: commas, with commas doubled inside entries.
    public static List<string> SplitList(string value)
    {
        // A single comma separates entries and a doubled comma is a literal comma, so "a,,b,c"
        // gives ["a,b", "c"]. Empty entries are dropped, so "a,,,b" gives ["a,", "b"] and null or
        // "" gives an empty list.
        var parts = new List<string>();
        if (string.IsNullOrEmpty(value)) return parts;
        var current = new StringBuilder();
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == ',')
            {
                if (i + 1 < value.Length && value[i + 1] == ',')
                {
                    current.Append(',');
                    i++;
                }
                else
                {
                    if (current.Length > 0) parts.Add(current.ToString());
                    current.Clear();
                }
            }
            else current.Append(value[i]);
        }
        if (current.Length > 0) parts.Add(current.ToString());
        return parts;
    }

    /// <summary>
    /// The inverse of SplitList: empty values are dropped and commas are doubled, so ["a,b", "c"]
    /// becomes "a,,b,c".
    /// </summary>
    public static string JoinList(IEnumerable<string> values) =>
        string.Join(",", values.Where(v => v.Length > 0).Select(v => v.Replace(",", ",,")));

    public static string Resolve(string folder, string path)
    {
        // Surrounding whitespace and quotes are removed, and a relative path is taken against
        // folder. The result is "" for an empty path or for one that Path.GetFullPath rejects.
        path = path.Trim().Trim('"');
        if (path.Length == 0) return "";
        try
        {
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(folder, path));
        }
        catch (Exception) { return ""; }
    }

    public static string? IniIn(string folder)
    {
        // Returns null when the folder is empty, does not exist or has no ReShade.ini.
        if (folder.Length == 0 || !Directory.Exists(folder)) return null;
        var path = Path.Combine(folder, "ReShade.ini");
        return File.Exists(path) ? path : null;
    }

    /// A preset is recognised by what it says, not by what it is called.
    public static bool IsPreset(string path)
    {
        try
        {
            // Files over 512 KiB are rejected before they are loaded, and any read or parse error
            // counts as not a preset.
            if (new FileInfo(path).Length > 512 * 1024) return false;
            var ini = Ini.Load(path);
            // Both keys are looked up in the unnamed section before the first [header], which is
            // where a preset keeps them.
            return ini.Get("", "Techniques") != null || ini.Get("", "TechniqueSorting") != null;
        }
        catch (Exception) { return false; }
    }

    public static Setup Read(string iniPath)
    {
        string folder = Path.GetDirectoryName(iniPath) ?? "";
        var ini = Ini.Load(iniPath);
        string current = Resolve(folder, ini.Get("GENERAL", "PresetPath") ?? "");

        // Preset files are looked for in the ini's folder, the current preset's folder and the
        // folder of every shortcut target. The set ignores case, so each folder is scanned once.
        var keys = Shortcuts(ini, folder);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { folder };
        if (current.Length > 0) { var d = Path.GetDirectoryName(current); if (d != null) folders.Add(d); }
        foreach (var (_, path) in keys)
        {
            var d = Path.GetDirectoryName(path);
            if (d != null) folders.Add(d);
        }

        var presets = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder2 in folders)
        {
            if (!Directory.Exists(folder2)) continue;
            // At most 400 .ini files are checked per folder. The sorted, case-insensitive set
            // keeps full paths in order without duplicates.
            foreach (var file in Directory.EnumerateFiles(folder2, "*.ini").Take(400))
            {
                if (Path.GetFileName(file).Equals("ReShade.ini", StringComparison.OrdinalIgnoreCase)) continue;
                if (IsPreset(file)) presets.Add(Path.GetFullPath(file));
            }
        }
        // The current preset is added even if IsPreset rejected it or its folder was not scanned,
        // as long as the file exists.
        if (current.Length > 0 && File.Exists(current)) presets.Add(current);

        var paths = SplitList(ini.Get("GENERAL", "EffectSearchPaths"))
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        // With no EffectSearchPaths listed, the usual shader folder under the game folder is
        // searched recursively.
        if (paths.Count == 0) paths.Add(@".\reshade-shaders\Shaders\**");

        return new Setup(folder, iniPath, current, presets.ToList(), paths, keys);
    }

    public static List<(int[] Key, string Path)> Shortcuts(Ini ini, string folder)
    {
        // PresetShortcutKeys is a flat list with four numbers per shortcut, paired by position
        // with PresetShortcutPaths. A key that is not a number becomes 0.
        var keys = SplitList(ini.Get("GENERAL", "PresetShortcutKeys"))
            .Select(k => int.TryParse(k.Trim(), out var v) ? v : 0).ToList();
        var paths = SplitList(ini.Get("GENERAL", "PresetShortcutPaths"));
        var result = new List<(int[], string)>();
        // Pairs are taken while both lists last, and an incomplete group of four is ignored. For
        // example, keys "124,1,1,1,125,1,1,1" and paths "a.ini,b.ini" give two shortcuts.
        for (int i = 0; i * 4 + 3 < keys.Count && i < paths.Count; i++)
            result.Add((keys.Skip(i * 4).Take(4).ToArray(), Resolve(folder, paths[i])));
        return result;
    }

    public static int SlotOf(int[] key)
    {
        // Only a cycle key of exactly four numbers counts: a code from 124 to 135 followed by
        // three 1 flags. So [126,1,1,1] is slot 2, and [126,1,0,1] or a three-number key is -1.
        if (key.Length != 4 || key[0] < FirstKey || key[0] >= FirstKey + Slots ||
            key[1] != 1 || key[2] != 1 || key[3] != 1) return -1;
        return key[0] - FirstKey;
    }

    /// Builds the shortcut list the game cycle needs: every foreign shortcut kept
    /// as it is, plus one F13-F24 (ctrl+shift+alt) per cycled preset, appended
    /// after them. Returns each cycled file's slot; the caller saves the ini.
    public static Dictionary<string, int> WriteShortcuts(Ini ini, string folder,
        IEnumerable<string> presets)
    {
        // Blank and duplicate paths are removed, ignoring case, and anything past the twelfth
        // preset gets no slot.
        var cycled = presets.Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Slots).ToList();
        // Existing cycle shortcuts are dropped here, so writing again replaces them instead of
        // adding more.
        var kept = Shortcuts(ini, folder).Where(s => SlotOf(s.Key) < 0).ToList();

        var slots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var keys = new List<string>();
        var paths = new List<string>();
        foreach (var (key, path) in kept)
        {
            // Foreign shortcuts come first, unchanged. Their keys are numbers, so a plain comma
            // join needs no escaping.
            keys.AddRange(key.Select(x => x.ToString(CultureInfo.InvariantCulture)));
            paths.Add(path);
        }
        for (int i = 0; i < cycled.Count; i++)
        {
            // A preset's slot is its position in the cycled list, so the third preset gets key
            // code 126.
            slots[cycled[i]] = i;
            keys.AddRange([(FirstKey + i).ToString(CultureInfo.InvariantCulture), "1", "1", "1"]);
            paths.Add(cycled[i]);
        }
        ini.Set("GENERAL", "PresetShortcutKeys", string.Join(",", keys));
        ini.Set("GENERAL", "PresetShortcutPaths", JoinList(paths));
        return slots;
    }

    /// The cycle slot every cycled preset of this setup sits in.
    public static Dictionary<string, int> SlotsIn(Setup s)
    {
        var slots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // If two cycle shortcuts point at the same path, the later one's slot is kept.
        foreach (var (key, path) in s.Shortcuts)
        {
            int n = SlotOf(key);
            if (n >= 0) slots[path] = n;
        }
        return slots;
    }

    /// The .fx files on the search paths, in the order they are listed. A path
    /// ending in `**` is searched in its subfolders too. An effect named twice
    /// resolves to its first.
    public static List<string> EffectFiles(string folder, IEnumerable<string> searchPaths)
    {
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in searchPaths)
        {
            // A trailing ** after optional slashes turns on recursion. For
            // ".\reshade-shaders\Shaders\**" the ** and the slash are removed before the folder is
            // resolved against the game folder.
            bool recurse = raw.TrimEnd('\\', '/').EndsWith("**", StringComparison.Ordinal);
            string path = Resolve(folder, raw.Replace("**", "").TrimEnd('\\', '/'));
            if (path.Length == 0 || !Directory.Exists(path)) continue;
            try
            {
                // Recursion stops at six levels and folders that cannot be read are skipped.
                foreach (var file in Directory.EnumerateFiles(path, "*.fx",
                    new EnumerationOptions { RecurseSubdirectories = recurse, MaxRecursionDepth = 6, IgnoreInaccessible = true }))
                {
                    // TryAdd keeps the first file found for each file name, ignoring case. Once
                    // 600 names are held, the scan of the current path stops.
                    byName.TryAdd(Path.GetFileName(file), file);
                    if (byName.Count >= 600) break;
                }
            }
            catch (Exception e) { Trace.TraceWarning($"av: ReShade's effects: {path}: {e.GetType().Name}: {e.Message}"); }
        }
        return byName.Values.ToList();
    }

    // Uniform and technique declarations with their annotations, strings in
    // quotes with \" for a quote inside one and \n for a line break.
    private static readonly Regex Uniform = new(
        @"\buniform\s+(\w+)\s+(\w+)\s*(?:<(.*?)>)?\s*(?:=\s*([^;]*))?;",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Captures the technique name and its optional annotation block, and only matches when an
    /// opening brace follows.
    /// </summary>
    private static readonly Regex Technique = new(
        @"\btechnique\s+(\w+)\s*(?:<(.*?)>)?\s*\{", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// A value is either one or more quoted strings in a row or anything up to the next semicolon.
    /// </summary>
    private static readonly Regex Annotation = new(
        "(\\w+)\\s*=\\s*((?:\"(?:[^\"\\\\]|\\\\.)*\"\\s*)+|[^;]+?)\\s*;",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Matches a signed decimal with an optional exponent, so "0.5f" yields "0.5".
    /// </summary>
    private static readonly Regex Number = new(
        @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);

    public static FxFile ParseFx(string path, string text)
    {
        // Comments are removed first, so declarations that are commented out are not read.
        string source = StripComments(text);
        var settings = new List<FxSetting>();
        foreach (Match m in Uniform.Matches(source))
        {
            string type = m.Groups[1].Value, name = m.Groups[2].Value;
            var ann = Annotations(m.Groups[3].Value);
            // Reads a numeric annotation such as ui_min. It is null when the key is absent or
            // holds no number.
            double? D(string key) => ann.TryGetValue(key, out var v) &&
                double.TryParse(Number.Match(v).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
            if (ann.ContainsKey("source")) continue;              // ReShade fills the uniform itself
            if (ann.TryGetValue("hidden", out var hidden) && hidden is "true" or "1") continue;
            // Only bool and scalar or vector int, uint and float are kept. Types such as float4x4
            // make TypeOf return "" and the uniform is skipped.
            var (kind, size) = TypeOf(type); if (kind.Length == 0) continue;
            // Items are split on the two characters backslash and zero, which Annotations leaves
            // as written. So "A\0B\0" gives ["A", "B"].
            var items = ann.TryGetValue("ui_items", out var list) ? list.Split("\\0").Where(s => s.Length > 0).ToList() : new List<string>();
            // Without ui_type, a bool shows as a checkbox and anything else as a drag.
            var ui = ann.GetValueOrDefault("ui_type", kind == "bool" ? "checkbox" : "drag");
            var defaults = ParseValues(m.Groups[4].Value, kind, size);
            settings.Add(new FxSetting(name, kind, size,
                ann.GetValueOrDefault("ui_label", name), ann.GetValueOrDefault("ui_tooltip", ""),
                ann.GetValueOrDefault("ui_category", ""), ui, D("ui_min"), D("ui_max"), D("ui_step"),
                items, defaults));
        }
        var techniques = new List<FxTechnique>();
        foreach (Match m in Technique.Matches(source))
        {
            var ann = Annotations(m.Groups[2].Value);
            if (ann.TryGetValue("hidden", out var hidden) && hidden is "true" or "1") continue;
            // A technique without ui_label is shown by its name.
            techniques.Add(new FxTechnique(m.Groups[1].Value, ann.GetValueOrDefault("ui_label", m.Groups[1].Value)));
        }
        return new FxFile(Path.GetFileName(path), path, techniques, settings);
    }

    /// <summary>
    /// For a vector, the last character is its size and the rest is its kind, so "float3" gives
    /// ("float", 3) and "uint2" gives ("uint", 2).
    /// </summary>
    private static (string Kind, int Size) TypeOf(string t) => t switch
    {
        "bool" => ("bool", 1),
        "int" or "uint" or "float" => (t, 1),
        _ when Regex.IsMatch(t, @"^(int|uint|float)[2-4]$") => (t[..^1], t[^1] - '0'),
        _ => ("", 0)
    };

    private static Dictionary<string, string> Annotations(string block)
    {
        // Keys compare by exact case, and a repeated key keeps its last value.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match m in Annotation.Matches(block))
        {
            string value = m.Groups[2].Value.Trim();
            // Adjacent quoted parts are joined, and then \n and \" are unescaped. So "a" "b\n"
            // becomes a, b and a line break.
            if (value.StartsWith('"'))
                value = string.Concat(Regex.Matches(value, "\"((?:[^\"\\\\]|\\\\.)*)\"").Select(x => x.Groups[1].Value))
                    .Replace("\\n", "\n").Replace("\\\"", "\"");
            result[m.Groups[1].Value] = value;
        }
        return result;
    }

    /// The values in a text as ints and float3 are written: several numbers make
    /// a vector, one number stands for all of it.
    public static double[] ParseValues(string text, string type, int size)
    {
        text = text.Trim();
        var values = new List<double>();
        // For bool, each comma-separated part is 1 if it is true, 1 or a nonzero number, and 0
        // otherwise.
        if (type == "bool")
        {
            foreach (var v in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                values.Add(v is "true" or "1" ? 1 :
                    v is "false" or "0" ? 0 :
                    double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d != 0 ? 1 : 0);
        }
        else
        {
            int open = text.IndexOf('('), close = text.LastIndexOf(')');
            // Only numbers inside the outer parentheses are read, so the 3 in "float3(0.5, 1, 2)"
            // is not taken as a value; that text gives [0.5, 1, 2].
            string inner = open >= 0 && close > open ? text[(open + 1)..close] : text;
            foreach (Match m in Number.Matches(inner))
                values.Add(double.Parse(m.Value, CultureInfo.InvariantCulture));
        }
        // With no value the result is all zeros. One value fills the vector, so "1.0" with size 3
        // gives [1, 1, 1]. Otherwise the values are cut or padded to size, so "1,2" gives [1, 2,
        // 0].
        if (values.Count == 0) return new double[size];
        if (values.Count == 1 && size > 1) return Enumerable.Repeat(values[0], size).ToArray();
        return values.Take(size).Concat(Enumerable.Repeat(0.0, Math.Max(0, size - values.Count))).ToArray();
    }

    /// <summary>
    /// Floats get six decimals, so 0.5 is "0.500000". Bools become 0 or 1. Other types are rounded,
    /// and Math.Round sends halves to the even number, so 2.5 becomes "2".
    /// </summary>
    public static string FormatValues(double[] v, string type) =>
        string.Join(",", v.Select(x => type switch
        {
            "float" => x.ToString("0.000000", CultureInfo.InvariantCulture),
            "bool" => x == 0 ? "0" : "1",
            _ => Math.Round(x).ToString(CultureInfo.InvariantCulture)
        }));

    /// Removes comments so a declaration inside one is not read as code.
    public static string StripComments(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"')
            {
                // A string literal is copied as it is, so a // inside quotes stays. The literal
                // ends at its closing quote or at the line end, and a backslash skips the next
                // character.
                int j = i + 1;
                for (; j < s.Length && s[j] != '"' && s[j] != '\n'; j++)
                    if (s[j] == '\\') j++;
                sb.Append(s, i, Math.Min(j + 1, s.Length) - i);
                i = j;
            }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') i++;
                // The while loop stops on the newline, and the loop's i++ then skips it, so this
                // append keeps the line structure.
                sb.Append('\n');
            }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed block comment removes the rest of the text. Otherwise i lands on the
                // closing '/'.
                i = end < 0 ? s.Length : end + 1;
                sb.Append(' ');
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Enabled techniques are written as Technique@File in the unnamed section.
    /// </summary>
    public static List<string> On(Ini preset) => SplitList(preset.Get("", "Techniques")).Select(t => t.Trim()).ToList();

    public static void SetOn(Ini preset, string technique, string file, bool on)
    {
        string id = technique + "@" + file;
        // The id is removed first, so switching on never lists it twice and switching off removes
        // every case variant. TechniqueSorting is left alone when switching off.
        var list = On(preset).Where(t => !t.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
        if (on)
        {
            list.Add(id);
            // A technique new to the preset is appended to TechniqueSorting so it has a place in
            // the order.
            var order = SplitList(preset.Get("", "TechniqueSorting"));
            if (!order.Any(t => t.Equals(id, StringComparison.OrdinalIgnoreCase)))
            {
                order.Add(id);
                preset.Set("", "TechniqueSorting", JoinList(order));
            }
            // What is switched on is listed in the preset's own order.
            var pos = order.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i, StringComparer.OrdinalIgnoreCase);
            // Entries missing from TechniqueSorting go last, and OrderBy is stable, so they keep
            // their relative order.
            list = list.OrderBy(t => pos.TryGetValue(t, out var p) ? p : int.MaxValue).ToList();
        }
        preset.Set("", "Techniques", JoinList(list));
    }

    /// <summary>
    /// Each effect's values sit in a section named after its file, keyed by the uniform name.
    /// </summary>
    public static void SetValue(Ini preset, string file, string name, double[] values, string type) =>
        preset.Set(file, name, FormatValues(values, type));

    /// An ini file edited in place. Keys are case-insensitive; every other line
    /// keeps its position, its spacing and any ; comments. The text is read as
    /// UTF-8, UTF-16 or Latin-1 and written back the same way.
    public sealed class Ini
    {
        /// <summary>
        /// Lines are held without line endings; Text adds CRLF after each one, so a file that used
        /// LF is saved with CRLF.
        /// </summary>
        private readonly List<string> _lines;

        /// <summary>
        /// Bom and Enc are set by Load and used by Save to write the file back in the same form.
        /// </summary>
        public bool Bom { get; init; }
        public Encoding Enc { get; init; } = new UTF8Encoding(false);

        public Ini(string text)
        {
            _lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            // The empty element after a final newline is dropped so saving does not add a blank
            // line each time.
            if (_lines.Count > 0 && _lines[^1].Length == 0) _lines.RemoveAt(_lines.Count - 1);
        }

        public static Ini Load(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            bool hasBom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
            // The UTF-16 BOMs are checked first. The encodings created here emit their BOM as
            // preamble, so Save writes it back.
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                return new Ini(Encoding.Unicode.GetString(raw, 2, raw.Length - 2)) { Bom = true, Enc = new UnicodeEncoding(false, true) };
            if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
                return new Ini(Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2)) { Bom = true, Enc = new UnicodeEncoding(true, true) };
            try
            {
                // Strict UTF-8 decoding throws on invalid bytes, which sends the file to the
                // Latin-1 branch. A UTF-8 BOM is stripped here and remembered in Bom.
                return new Ini(new UTF8Encoding(false, true).GetString(raw, hasBom ? 3 : 0, raw.Length - (hasBom ? 3 : 0))) { Bom = hasBom };
            }
            catch (DecoderFallbackException)
            {
                // Not valid UTF-8: Latin-1 keeps every byte one-to-one.
                return new Ini(Encoding.Latin1.GetString(raw)) { Bom = false, Enc = Encoding.Latin1 };
            }
        }

        public string Text => string.Join("\r\n", _lines) + "\r\n";

        public void Save(string path)
        {
            byte[] body = Enc.GetBytes(Text);
            // The UTF-8 encoding made without a BOM has an empty preamble, so the three BOM bytes
            // are written explicitly.
            byte[] all = Bom ? [.. (Enc is UTF8Encoding ? new byte[] { 0xEF, 0xBB, 0xBF } : Enc.GetPreamble()), .. body] : body;
            string tmp = path + ".zensavio-new";
            // The whole text goes to a side file first and then replaces the original, so a failed
            // write leaves the original file intact.
            File.WriteAllBytes(tmp, all);
            File.Move(tmp, path, overwrite: true);
        }

        private static bool IsSection(string line, out string name)
        {
            string t = line.Trim();
            // A trimmed line in brackets is a header, and its name is trimmed too, so "[ GENERAL
            // ]" is GENERAL.
            name = t.Length >= 2 && t[0] == '[' && t[^1] == ']' ? t[1..^1].Trim() : "";
            return t.Length >= 2 && t[0] == '[' && t[^1] == ']';
        }

        public IEnumerable<string> Sections()
        {
            // The unnamed section before the first header is always listed. A header that appears
            // twice is listed twice.
            yield return "";
            foreach (var line in _lines) if (IsSection(line, out string name)) yield return name;
        }

        public IEnumerable<(string Key, string Value)> Entries(string section)
        {
            string cur = "";
            foreach (var line in _lines)
            {
                if (IsSection(line, out string name)) { cur = name; continue; }
                // Every block with a matching header is read, even when the header is repeated
                // further down.
                if (!cur.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
                int eq = line.IndexOf('=');
                // Lines without '=', lines starting with '=' and ; or # comments are skipped. Keys
                // and values are trimmed but quotes are kept.
                if (eq <= 0 || line.TrimStart().StartsWith(';') || line.TrimStart().StartsWith('#')) continue;
                yield return (line[..eq].Trim(), line[(eq + 1)..].Trim());
            }
        }

        public string? Get(string section, string key)
        {
            // When a key appears more than once, the first one wins.
            foreach (var (k, v) in Entries(section)) if (k.Equals(key, StringComparison.OrdinalIgnoreCase)) return v;
            return null;
        }

        public void Set(string section, string key, string value)
        {
            string cur = "";
            // For the unnamed section, start is 0 from the beginning, so no header is ever added
            // for it.
            int sectionEnd = -1, lastEntry = -1, start = section.Length == 0 ? 0 : -1;
            for (int i = 0; i < _lines.Count; i++)
            {
                if (IsSection(_lines[i], out string name))
                {
                    // sectionEnd marks where the first block of the section ends, at the next
                    // header.
                    if (cur.Equals(section, StringComparison.OrdinalIgnoreCase) && start >= 0 && sectionEnd < 0) sectionEnd = i;
                    cur = name;
                    if (cur.Equals(section, StringComparison.OrdinalIgnoreCase)) start = i + 1;
                    continue;
                }
                if (!cur.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
                int eq = _lines[i].IndexOf('=');
                // The whole line is rewritten as key=value, so its spacing and key case are
                // replaced by the given ones.
                if (eq > 0 && _lines[i][..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) { _lines[i] = key + "=" + value; return; }
            }
            if (start < 0)
            {
                // When the section is missing, it is added at the end after one blank separator
                // line.
                if (_lines.Count > 0 && _lines[^1].Trim().Length > 0) _lines.Add("");
                _lines.Add("[" + section + "]");
                _lines.Add(key + "=" + value);
                return;
            }
            if (sectionEnd < 0) sectionEnd = _lines.Count;
            int at = sectionEnd;
            while (at > start && _lines[at - 1].Trim().Length == 0) at--;
            _lines.Insert(at, key + "=" + value);
        }
    }

    /// A game's ReShade setup as read from its ini: the presets found next to it
    /// and its shortcuts, the effect search paths, and the preset in use.
    public sealed record Setup(string Folder, string IniPath, string CurrentPreset,
        List<string> Presets, List<string> SearchPaths, List<(int[] Key, string Path)> Shortcuts);

    /// An effect's own declarations: its techniques and its settings in the
    /// order they are declared.
    public sealed record FxFile(string File, string Path, List<FxTechnique> Techniques, List<FxSetting> Settings);
    /// <summary>
    /// Label falls back to Name when the technique has no ui_label.
    /// </summary>
    public sealed record FxTechnique(string Name, string Label);
    /// <summary>
    /// Default always has Size values. Min, Max and Step are null when the annotation is absent or
    /// holds no number.
    /// </summary>
    public sealed record FxSetting(string Name, string Type, int Size, string Label, string Tooltip, string Category,
        string UiType, double? Min, double? Max, double? Step, List<string> Items, double[] Default);
}
