using VoiceLink.Config;

namespace ZensaVio.App.Modules;

/// <summary>
/// Working out which talk keys the same key answers to.
///
/// ZENSAVIO can answer to several reconfigurable keys. If two of those are bound
/// to the same key, the same keystroke means two different things and nothing is
/// easy to get back, so the settings say so instead of picking a winner quietly.
/// </summary>
public static class KeyClash
{
    /// <summary>Which of these keys collide, one note per pair.</summary>
    public static List<string> Find(IEnumerable<(string Label, PttKey? Key)> keys)
    {
        // Keys with no virtual key (null or Vk of zero) are unbound and never clash. An empty or
        // all-unbound list gives no notes.
        var set = keys.Where(k => k.Key is { Vk: > 0 }).Select(k => (k.Label, K: k.Key!)).ToList();
        var notes = new List<string>();
        for (var i = 0; i < set.Count; i++)
        {
            // Starting at i + 1 compares each pair once, so three keys on the same key give three
            // notes, not six.
            for (var j = i + 1; j < set.Count; j++)
            {
                if (Same(set[i].K, set[j].K))
                    notes.Add($"{set[i].Label} and {set[j].Label} are both {Show(set[i].K)}");
            }
        }
        return notes;
    }

    private static bool Same(PttKey a, PttKey b)
    {
        // The plain virtual key is what counts.
        if (a.Vk != b.Vk) return false;
        // A null modifier list is read as empty, so it takes the any-modifier path below.
        var am = a.Mods ?? new List<string>();
        var bm = b.Mods ?? new List<string>();
        // A key bound without modifiers answers with any, and an absent list is the
        // same as an empty one. Two keys that both name modifiers need the same ones.
        if (am.Count == 0 || bm.Count == 0) return true;
        // Case and order are ignored: "Ctrl, Shift" matches "shift, ctrl". Duplicates still count,
        // so "ctrl, ctrl" does not match "ctrl".
        return am.Select(m => m.ToLowerInvariant()).OrderBy(m => m)
            .SequenceEqual(bm.Select(m => m.ToLowerInvariant()).OrderBy(m => m));
    }

    /// <summary>
    /// An empty Display still gives a readable note instead of ending the sentence on nothing.
    /// </summary>
    private static string Show(PttKey k) => k.Display.Length > 0 ? k.Display : "the same key";
}
