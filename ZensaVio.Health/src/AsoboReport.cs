using System.Globalization;
using System.Text;

namespace ZensaVio.Health;

/// <summary>
///     Reader for the AsoboReport-Crash-*.txt file MSFS writes after every crash: MSFS's own notes about its final moments, in sections and "Key=value" pairs
/// </summary>
public sealed class AsoboReport
{
    public bool IsCrash { get; private set; }

    public IEnumerable<string> Sections => _sections.Keys;

    private readonly Dictionary<string, List<KeyValuePair<string, string>>> _sections =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     The frame log from the "Csv" value of [Frames]: its header, and the rows split on their commas
    /// </summary>
    public IReadOnlyList<string> FramesHeader { get; private set; } = Array.Empty<string>();

    public IReadOnlyList<string[]> FramesRows { get; private set; } = Array.Empty<string[]>();

    public static AsoboReport Parse(string text)
    {
        var r = new AsoboReport();
        if (string.IsNullOrEmpty(text)) return r;
        var section = "";
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            // Only the very first line can mark the report as a crash; a "CRASH" later in the file
            // leaves IsCrash false.
            if (i == 0 && raw.Contains("CRASH", StringComparison.OrdinalIgnoreCase)) r.IsCrash = true;
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // A bracketed line holding "=" is a key whose name happens to start with '[', not a
            // section header.
            if (line.StartsWith('[') && line.EndsWith(']') && !line.Contains('='))
            {
                section = line[1..^1].Trim();
                // An empty section is still registered, so it shows in Sections even with no
                // entries.
                if (!r._sections.ContainsKey(section)) r._sections[section] = [];
                continue;
            }

            var kEnd = KeyEnd(line);
            // A line with no unquoted "=", or with "=" as its first character, carries no key and
            // is skipped.
            if (kEnd <= 0) continue;
            var key = Unquote(line[..kEnd].Trim());
            var value = line[(kEnd + 1)..].Trim();
            if (value.StartsWith("\"\"\"")) // a value in triple quotes runs over the following lines up to the closing """
            {
                var rows = new List<string>();
                // Text after the opening quotes becomes the first row; if the closing quotes are
                // on the same line, nothing is added and the loop below never runs.
                var first = value[3..]; // usually nothing else on the opening line
                if (first.Length > 0 && !first.StartsWith("\"\"\""))
                    rows.Add(first);
                // Without a closing line this consumes every line to the end of the file, and the
                // outer loop then stops.
                while (!first.Contains("\"\"\"") && ++i < lines.Length)
                {
                    var l = lines[i];
                    var close = l.IndexOf("\"\"\"", StringComparison.Ordinal);
                    if (close >= 0)
                    {
                        // Text before the closing quotes is kept; anything after them on that line
                        // is dropped.
                        if (close > 0) rows.Add(l[..close]);
                        break;
                    }

                    rows.Add(l);
                }

                if (section.Equals("Frames", StringComparison.OrdinalIgnoreCase) && key.Equals("Csv", StringComparison.OrdinalIgnoreCase))
                {
                    var lines2 = rows.Select(b => b.Trim()).Where(b => b.Length > 0).ToList();
                    if (lines2.Count > 0)
                    {
                        r.FramesHeader = lines2[0].Split(',').Select(x => x.Trim()).ToArray();
                        // A trailing comma is trimmed, so "1,2," gives two cells, not a third
                        // empty one; rows can still differ in length from the header.
                        r.FramesRows = lines2.Skip(1).Select(x => x.TrimEnd(',').Split(',')).ToList();
                    }
                }

                // The Csv value is stored raw as well, with its rows joined by '\n'.
                r.Add(section, key, string.Join('\n', rows));
                continue;
            }

            // Text between a key and a section header lands under the empty section name "".
            r.Add(section, key, StripComment(value));
        }

        return r;
    }

    private void Add(string section, string key, string value)
    {
        if (!_sections.TryGetValue(section, out var list)) _sections[section] = list = [];
        list.Add(new KeyValuePair<string, string>(key, value));
    }

    /// <summary>
    ///     The "=" that ends the key: the first one outside the quotes around it, so keys that quote characters survive
    /// </summary>
    private static int KeyEnd(string t)
    {
        var q = false;
        for (var i = 0; i < t.Length; i++)
        {
            // Each quote toggles the state, so an unbalanced quote hides every later "=" and the
            // line yields no key.
            if (t[i] == '"') q = !q;
            else if (t[i] == '=' && !q) return i;
        }

        return -1;
    }

    /// <summary>
    ///     A " # comment" after an unquoted value; '#' inside quotes or right after a non-space character is data
    /// </summary>
    private static string StripComment(string v)
    {
        var q = false;
        for (var i = 0; i < v.Length; i++)
        {
            if (v[i] == '"') q = !q;
            else if (v[i] == '#' && !q && i > 0 && char.IsWhiteSpace(v[i - 1])) return v[..i].TrimEnd();
        }

        return v;
    }

    public static string Unquote(string v) => v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1] : v;

    /// <summary>
    ///     MSFS uses "&lt;blank&gt;" where it has nothing to say
    /// </summary>
    public static bool IsPlaceholder(string v) => v.Length >= 2 && v[0] == '<' && v[^1] == '>';

    public string Get(string section, string key)
    {
        if (!_sections.TryGetValue(section, out var list)) return "";
        // With duplicate keys in one section, the first entry wins.
        foreach (var kv in list)
            if (kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                var v = Unquote(kv.Value);
                return IsPlaceholder(v) ? "" : v;
            }

        return "";
    }

    /// <summary>
    ///     Numbers as MSFS writes them: plain decimals, or hex values prefixed with "0x"
    /// </summary>
    public double Number(string section, string key)
    {
        var v = Get(section, key);
        // "0x1F" gives 31; a hex value that fails to parse falls through to the decimal parse,
        // which also fails and gives NaN.
        if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(v[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hx)) return hx;
        // An empty or placeholder value gives NaN, never 0.
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
            ? num
            : double.NaN;
    }

    public bool? Bool(string section, string key) => Get(section, key).ToLowerInvariant() switch
    {
        "true" or "1" => true,
        "false" or "0" => false,
        _ => null
    };

    public IReadOnlyList<KeyValuePair<string, string>> Entries(string section) =>
        _sections.TryGetValue(section, out var list) ? list : Array.Empty<KeyValuePair<string, string>>();

    /// <summary>
    ///     A value's fields: "[a9, 1e-05]" split on the commas, "a9" taken the same whether the list carries its quotes ('[Inf, "A31"]') or not
    /// </summary>
    public static string[] Fields(string raw)
    {
        raw = raw.Trim();
        if (!raw.StartsWith('[') || !raw.EndsWith(']')) return [Unquote(raw)];
        var fields = new List<string>();
        var cur = new StringBuilder();
        var inQ = false;
        foreach (var ch in raw[1..^1])
        {
            // Quotes are dropped from the field, so '"A31"' and A31 both give A31; commas inside
            // quotes do not split.
            if (ch == '"') inQ = !inQ;
            else if (ch == ',' && !inQ)
            {
                fields.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }

        fields.Add(cur.ToString().Trim());
        return fields.ToArray();
    }
}
