/*
 * Turns the update part of a server message into an UpdateNotice, and derives two short hex values
 * from a 32-hex-digit install id. Parse accepts a notice only when its version compares newer than
 * the running one through Compare and its url is absolute https. It then keeps the change sections
 * whose version lies after the running version and not after the offered one, sorted newest first.
 * Compare reads both strings through Split, while Str and Text pull strings out of the JSON and
 * flatten them to one clamped line.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZensaVio.Group;

/// <summary>
/// What the account service shouts when a newer version is out. The relay parses
/// the <c>update</c> part of the server shout with <see cref="Parse"/>, which keeps
/// ONLY data: good sections NEWER than the running version (so someone who skipped
/// three versions still sees what changed), with every byte clamped.
/// </summary>
public sealed record UpdateNotice(
    string Version, string Date, string Url, long Bytes,
    IReadOnlyList<ChangeSection> Changes, bool Test = false)
{
    /// <summary>
    /// Any id that is not exactly 32 hex digits yields an empty string; otherwise the lower-cased
    /// id is hashed and its first 8 bytes become 16 lower-case hex characters.
    /// </summary>
    public static string InstallTag(string? id) =>
        id is { Length: 32 } h && h.All(char.IsAsciiHexDigit)
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(h.ToLowerInvariant()))[..8]).ToLowerInvariant()
            : "";
    /// <summary>
    /// Uses the same id check as InstallTag, but the hash covers a fixed prefix plus the id and
    /// keeps 16 bytes, giving 32 hex characters.
    /// </summary>
    public static string InstallProof(string? id) =>
        id is { Length: 32 } h && h.All(char.IsAsciiHexDigit)
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("zensavio-install-proof-v1|" + h.ToLowerInvariant()))[..16]).ToLowerInvariant()
            : "";
    /// <summary>Parse the server shout's update part; null if there is nothing news.</summary>
    public static UpdateNotice? Parse(JsonElement m, string running)
    {
        if (m.ValueKind != JsonValueKind.Object) return null;
        var version = Str(m, "version")?.Trim();
        // A null Compare result, from an unparseable version on either side, fails the
        // is-not-greater test, so it counts as nothing new.
        if (version is null || Compare(version, running) is not > 0) return null;
        var url = Str(m, "url");
        if (url is null || url.Length > MaxText
            || !Uri.TryCreate(url, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps)
            return null;
        // A missing, non-numeric, non-integer or non-positive size becomes 0.
        var bytes = m.TryGetProperty("bytes", out var b) && b.ValueKind == JsonValueKind.Number
                    && b.TryGetInt64(out var n) && n > 0 ? n : 0L;
        var changes = new List<ChangeSection>();
        if (m.TryGetProperty("changes", out var ch) && ch.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in ch.EnumerateArray())
            {
                if (changes.Count >= MaxSections) break;
                var v = Str(s, "version")?.Trim();
                // Keeps sections in the window after the running version, up to the offered one:
                // running 1.1.3 with version 1.1.5 keeps 1.1.4 and 1.1.5 and skips 1.1.3 and
                // 1.1.6.
                if (v is null || Compare(v, running) is not > 0 || Compare(v, version) is > 0)
                    continue;
                var items = new List<string>();
                // Each item goes through Text, and an item that is empty after cleaning is dropped
                // instead of counting toward MaxItems.
                if (s.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array)
                    foreach (var i in it.EnumerateArray())
                        if (items.Count < MaxItems && i.ValueKind == JsonValueKind.String
                            && Text(i.GetString()) is { Length: > 0 } t)
                            items.Add(t);
                changes.Add(new ChangeSection(v, Text(Str(s, "date"), 10), items));
            }
        }
        // The arguments are reversed so the newest section comes first; every kept version has
        // already parsed, so the null default is not reached.
        changes.Sort((x, y) => Compare(y.Version, x.Version).GetValueOrDefault());
        // Only a JSON true sets the flag; the string "true" does not.
        var test = m.TryGetProperty("test", out var te) && te.ValueKind == JsonValueKind.True;
        return new UpdateNotice(version, Text(Str(m, "date"), 10), url, bytes, changes, test);
    }

    /// <summary>SemVer-ish ("1.1.4" > "1.1.3" > "1.1.3-beta.1"); null = unparseable.</summary>
    public static int? Compare(string a, string b)
    {
        var x = Split(a); var y = Split(b);
        if (x is null || y is null) return null;
        // Numeric parts are compared first; a missing fourth part counts as 0, so 1.1.3 equals
        // 1.1.3.0.
        for (var i = 0; i < 4; i++)
            if (x.Value.n[i] != y.Value.n[i]) return x.Value.n[i].CompareTo(y.Value.n[i]);
        if (x.Value.p == y.Value.p) return 0;
        if (x.Value.p.Length == 0) return 1;            // a release beats its prerelease
        if (y.Value.p.Length == 0) return -1;
        var px = x.Value.p.Split('.'); var py = y.Value.p.Split('.');
        for (var i = 0; i < Math.Max(px.Length, py.Length); i++)
        {
            // When all shared identifiers match, the shorter prerelease sorts first, so beta is
            // below beta.1.
            if (i >= px.Length) return -1;
            if (i >= py.Length) return 1;
            // An identifier counts as numeric only if it is all digits and fits in a long, so
            // beta.2 is below beta.10 because 2 and 10 compare as numbers.
            bool da = long.TryParse(px[i], out var va) && px[i].All(char.IsAsciiDigit);
            bool db = long.TryParse(py[i], out var vb) && py[i].All(char.IsAsciiDigit);
            if (da && db && va != vb) return va.CompareTo(vb);
            if (da != db) return da ? -1 : 1;           // numeric before alphabetic
            var c = string.CompareOrdinal(px[i], py[i]);
            if (c != 0) return Math.Sign(c);
        }
        return 0;
    }
    const int MaxSections = 20, MaxItems = 30, MaxText = 300;
    static (long[] n, string p)? Split(string v)
    {
        // Accepts three or four dot-separated parts of at most six digits each, plus an optional
        // prerelease of up to 32 letters, digits and dots; anything else makes Compare return
        // null.
        var m = Regex.Match(v.Trim(), @"^(\d{1,6})\.(\d{1,6})\.(\d{1,6})(?:\.(\d{1,6}))?(?:-([0-9A-Za-z.]{1,32}))?$");
        if (!m.Success) return null;
        return (new[] { long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value),
                        long.Parse(m.Groups[3].Value), m.Groups[4].Success ? long.Parse(m.Groups[4].Value) : 0 },
                m.Groups[5].Value);
    }
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.String
            ? x.GetString() : null;

    /// <summary>Single-line, trimmed, control characters removed — release notes are server-supplied, so they must not break the layout or forge fake lines.</summary>
    static string Text(string? s, int max = MaxText)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Control characters become spaces rather than vanishing, so words split by a newline stay
        // apart; inner runs of spaces are not collapsed.
        var t = new string(s.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()).Trim();
        // Dates are cut at 10 characters and other text at MaxText.
        return t.Length <= max ? t : t[..max];
    }
}
