namespace VoiceLink.Speech;

/// <summary>
/// Normalised phrase table with an exact lookup on the fast path and a
/// word-span fallback for recogniser output that puts small wording around a
/// command.
/// </summary>
public static class PhraseMatcher
{
    /// <summary>Lower case, apostrophes folded to straight, accents dropped,
    /// whitespace collapsed.</summary>
    public static string Plain(string phrase) => string.Join(' ',
        (phrase ?? "").Trim().ToLowerInvariant()
            // Every apostrophe a phrase can be written with, folded to the one
            // grammars are written with.
            .Replace('\u2019', '\'')
            .Replace('\u2018', '\'')
            .Replace('\u02bc', '\'')
            .Replace('`', '\'')
            .Replace('\u00b4', '\'')
            .Normalize(System.Text.NormalizationForm.FormD)
            .Aggregate(new System.Text.StringBuilder(), (sb, ch) =>
                {
                    // decomposed accents would miss the dictionary otherwise
                    if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                        != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(ch);
                    return sb;
                })
            .ToString().Normalize(System.Text.NormalizationForm.FormC)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Pick a command for what was heard. Exact match wins outright; otherwise
    /// the longest phrase of the table found as a run of words inside the
    /// utterance, provided all such phrases name one command. Caller checks the
    /// grammar confidence: that is the gate against misrecognition, this is only
    /// about extra words.
    /// </summary>
    public static string? Match(string heard, IReadOnlyDictionary<string, string> phraseToId, out bool exact)
    {
        exact = false;
        if (string.IsNullOrWhiteSpace(heard)) return null;
        heard = heard.Trim();
        // The exact lookup uses trimmed text only; keys and heard text are assumed already passed
        // through Plain.
        if (phraseToId.TryGetValue(heard, out var id)) { exact = true; return id; }
        var h = heard.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word either matches exactly or not at all.
        if (h.Length < 2) return null; // single-word near-misses stay misses: too risky
        // Word spans, not character ones: a command is said in words.
        var hits = new List<Span>();
        for (var i = 0; i < h.Length; i++)
            for (var j = i + 1; j <= h.Length; j++)
            {
                // The full span was just tried as the exact lookup.
                if ((j - i) == h.Length) continue; // whole utterance already missed exactly
                var sub = string.Join(' ', h[i..j]);
                if (phraseToId.TryGetValue(sub, out var cid))
                    hits.Add(new(i, j, cid, sub));
            }
        if (hits.Count == 0) return null;
        // contained = covered by a longer hit at the same region
        var kept = hits.Where(h => !hits.Any(o => !o.Equals(h) && o.Start <= h.Start
                                   && o.End >= h.End && (o.End - o.Start) > (h.End - h.Start))).ToList();
        var ids = kept.Select(h => h.Id).Distinct().ToList();
        // Hits left over that name different commands make the utterance ambiguous, so nothing is
        // picked.
        if (ids.Count != 1) return null; // containment ambiguity
        var best = kept.OrderByDescending(h => h.End - h.Start).First();
        // A phrase must cover at least half the spoken words: below that it is a
        // short phrase found inside unrelated speech, not a command.
        if ((best.End - best.Start) * 2 < h.Length) return null;
        return ids[0];
    }

    readonly record struct Span(int Start, int End, string Id, string Phrase);
}
