using System.Text;

namespace ZensaVio.Group;
/// <summary>
/// What the join form checks, and what a relay re-checks when an old client doesn't.
/// Separate from the form so it can be tested, and because a hint has to SAY what
/// is wrong — "the name is taken" on its own reads as "always taken".
/// </summary>
internal static class Validation
{
    public const string NameEmpty = "Enter a pilot name first";
    // “one you may not use” read, to a pilot who'd picked a perfectly fine name, as the
    // name being in use; say what it is, and give the way out, exactly like the others.
    public const string NameBanned = "That name isn't allowed. Choose another pilot name";
    // While a dropped link's place is being held, "taken" on its own read as "always
    // taken" and left a pilot sure they had to change their name -- say the wait is
    // for them, and that the only other way in is under another name.
    public const string NameTaken = "Someone in the flight already has that name. If it's you after a dropped connection, your place is kept for 5 minutes: try again after that, or join under another name.";
    public const string CodeLength = "Enter exactly 3 letters";
    public const string PinLength = "A PIN is 4 digits";
    public const string CodeBanned = "That code is not allowed";

    /// The most codes a flight plan keeps. When a plan is longer, the last code (the
    /// destination) is kept and stopovers before it are dropped.
    public const int MaxPlan = 20;

    public static bool Pin(string? raw, out string pin)
    {
        // Spaces are stripped before checking, so "12 34" is kept as "1234".
        pin = (raw ?? "").Replace(" ", "");
        // An empty PIN is accepted: it means no PIN, not a wrong one.
        return pin.Length == 0 || (pin.Length == 4 && pin.All(char.IsAsciiDigit));
    }

    /// Shown dimmed under the pilot-name field as they type, so a join isn't a surprise:
    /// an empty name or a banned one.
    public static string NameHint(string? name)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0) return NameEmpty;
        return BannedWords.ContainsBannedWord(n) ? NameBanned : "";
    }

    /// An aircraft type: 2-4 letters and digits, trimmed and up-cased; "" when the box holds no type at all.
    public static string AcType(string? raw)
    {
        var t = (raw ?? "").Trim().ToUpperInvariant();
        // The letters-and-digits test is ASCII only, so an accented or non-Latin character rejects
        // the whole type and gives "".
        return t.Length is >= 2 and <= 4 && t.All(c => 'A' <= c && c <= 'Z' || '0' <= c && c <= '9') ? t : "";
    }

    /// A marker kind: a small word of lower-case letters, at most 12.
    public static string Kind(string? raw)
    {
        var t = (raw ?? "").Trim();
        // Anything outside a to z, upper case included, gives "" rather than a partial kind.
        return 0 < t.Length && t.Length <= 12 && t.All(c => 'a' <= c && c <= 'z') ? t : "";
    }
    /// <summary>Letters only, up-cased — what the code box keeps; easier to keep in step than to draw the same filter twice.</summary>
    public static string LettersOnly(string? raw) =>
        new string((raw ?? "").Where(c => 'A' <= c && c <= 'Z' || 'a' <= c && c <= 'z').ToArray()).ToUpperInvariant();

    /// How the callsign-code box shows AND keeps it: exactly three letters.
    public static string CodeHint(string? raw, out string code)
    {
        code = LettersOnly(raw);
        // The code comes back through out even when it is the wrong length, so the box can show
        // what it kept.
        if (code.Length != 3) return CodeLength;
        return BannedWords.IsCodeBanned(code) ? CodeBanned : "";
    }

    /// <summary>The codes out of whatever the flight-plan box held: letters and digits only, up-cased, cut to fifteen, at least two of them, in order — and capped by <see cref="KeepEnd"/> so the destination survives when there are more than <see cref="MaxPlan"/>.</summary>
    public static List<string> PlanCodes(IEnumerable<string> plan) => KeepEnd((plan ?? [])
        .Select(c => new string((c ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant())
        .Select(c => c.Length > 15 ? c[..15] : c)
        .Where(c => c.Length >= 2).ToList());

    /// <summary>A name the screen can paint: whatever a pilot typed or a roster held, turned into plain printable text only — control characters, format characters, the invisible Hangul fillers, and astral format/private-use characters are gone, runs of blanks are single; empty comes out as "".</summary>
    public static string Printable(string? raw, int max = 24)
    {
        // cap the work first: a pilot or a roster can hold a name of absurd length, and this
        // rebuilds it character by character — only a screenful of it ever shows
        var src = raw ?? "";
        // The cap falls before normalising and filtering, so a name padded with 200 invisible
        // characters can come out empty.
        if (src.Length > 200) src = src[..200];
        // Composing first turns a letter plus combining mark into one character where one exists,
        // so the max cut below is less likely to split them.
        src = src.Normalize(NormalizationForm.FormC);
        var sb = new System.Text.StringBuilder(src.Length);
        var blank = false;
        for (var i = 0; i < src.Length; i++)
        {
            var ch = src[i];
            // astral format/private-use as a surrogate pair — this walks the string by code unit,
            // so seeing only the high half is how a format character gets through and paints as a box
            if (char.IsHighSurrogate(ch) && i + 1 < src.Length && char.IsLowSurrogate(src[i + 1]))
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(src, i);
                if (cat is not (System.Globalization.UnicodeCategory.Format or System.Globalization.UnicodeCategory.PrivateUse))
                { if (blank) { sb.Append(' '); blank = false; } sb.Append(ch).Append(src[i + 1]); }
                // The low half has been handled together with the high one, so it is skipped here.
                i++;
                continue;
            }
            // A lone surrogate half with no partner is dropped.
            if (char.IsSurrogate(ch)) continue;
            var c = char.GetUnicodeCategory(ch);
            if (c is System.Globalization.UnicodeCategory.Format or System.Globalization.UnicodeCategory.PrivateUse
                  || ch is '\u115F' or '\u1160' or '\u3164' or '\uFFA0') continue;
            // Any run of whitespace becomes one space, written only before the next kept
            // character, so no blank is left at the end.
            if (char.IsWhiteSpace(ch)) blank = true;
            else if (c != System.Globalization.UnicodeCategory.Control)
            {
                if (blank) { sb.Append(' '); blank = false; }
                sb.Append(ch);
            }
        }
        var s = sb.ToString().Trim();
        // Trimming again stops a cut that lands just after a space from leaving a trailing blank.
        if (s.Length > max) s = s[..max].Trim();
        // the cut can fall between a surrogate pair's two halves — a lone half would paint as the same kind of box
        if (s.Length > 0 && char.IsHighSurrogate(s[^1])) s = s[..^1];
        return s;
    }

    /// <summary>The relay's own cap on what it takes off the wire, whatever an old client sent. When it has to cut, it keeps the destination's room and drops stopovers instead.</summary>
    public static List<string> KeepEnd(List<string> plan) =>
        plan.Count <= MaxPlan ? plan : [.. plan.Take(MaxPlan - 1), plan[^1]];
}
