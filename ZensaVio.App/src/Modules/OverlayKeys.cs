using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

/// Overlay keys: "size:id:pick" for the placement. For small and medium, pick
/// indexes Choices. For large, the third field is the look and indexes Looks
/// instead. And "l:id" still parses and is a large's first look.
public static class OverlayKeys
{
    public static string Of(string id, string size, int pick, int look = 0)
    {
        size = WidgetSizes.Clean(size);
        var d = WidgetCatalog.Find(id);
        if (size == "l")
            return d?.Looks is { Count: > 1 } ? "l:" + id + ":" + Math.Clamp(look, 0, d.Looks.Count - 1) : "l:" + id;
        // A widget missing from the catalog, or one with no choices, still has one pick, so the
        // clamp below never gets an upper bound under zero.
        int n = d == null ? 1 : Math.Max(1, d.Choices.Count);
        return size + ":" + id + ":" + Math.Clamp(pick, 0, n - 1);
    }

    /// Without the large's look.
    public static bool TryParse(string key, out string id, out string size, out int pick)
        => TryParse(key, out id, out size, out pick, out _);

    /// With a large's look too; "l:id" reads as look 0.
    public static bool TryParse(string key, out string id, out string size, out int pick, out int look)
    {
        // The outs are set before any return, so a failed parse leaves id empty, size "m" and both
        // indexes at zero.
        id = ""; size = "m"; pick = 0; look = 0;
        if (string.IsNullOrEmpty(key)) return false;
        var b = key.Split(':');
        // The two-field form only exists for large; "s:id" or "m:id" fall to the last branch and
        // fail.
        if (b.Length == 2 && b[0] == "l") { size = "l"; id = b[1]; }
        else if (b.Length == 3 && b[0] == "l" && int.TryParse(b[2], out look)) { size = "l"; id = b[1]; }
        else if (b.Length == 3 && (b[0] is "s" or "m") && int.TryParse(b[2], out pick)) { size = b[0]; id = b[1]; }
        else return false;
        // The look is checked, not clamped: one out of range does not parse.
        var d = WidgetCatalog.Find(id);
        // A key naming a widget gone from the catalog does not parse, and Clean drops it.
        if (d == null) return false;
        return size switch
        {
            "l" => look == 0 || (d.Looks is { Count: > 1 } && look > 0 && look < d.Looks.Count),
            _ => !d.LargeOnly && pick >= 0 && pick < Math.Max(1, d.Choices.Count),
        };
    }

    /// The key with a stale pick or look folded back into its widget's range,
    /// so the layout is never asked to place a cell that isn't drawn.
    public static string? Clean(string key)
        => TryParse(key, out var id, out var size, out var pick, out var look) ? Of(id, size, pick, look) : null;

    /// The label, or its choice, or the label plus a large's look, so the
    /// checkboxes read like the widgets do.
    public static string Name(string key)
    {
        if (!TryParse(key, out var id, out var size, out var pick, out var look)) return key;
        // TryParse has already failed for any id Find cannot resolve, so d is not null here.
        var d = WidgetCatalog.Find(id)!;
        if (size == "l")
            return d.Looks is { Count: > 1 } ? d.Label + " " + d.Looks[look].ToLowerInvariant() : d.Label;
        return d.Choices.Count > 1 ? d.Choices[pick] : d.Label;
    }

    public static string SizeWord(string size) => size switch
    {
        "s" => "small",
        "l" => "large",
        _ => "medium",
    };

    /// Every key a saved layout may hold, small and medium first and in catalog
    /// order within each size.
    public static IEnumerable<string> All()
    {
        // Large-only widgets are left out of the small and medium keys, the same rule TryParse
        // keeps.
        foreach (var size in new[] { "s", "m" })
            foreach (var d in WidgetCatalog.All.Where(d => !d.LargeOnly))
                for (int i = 0; i < Math.Max(1, d.Choices.Count); i++)
                    yield return Of(d.Id, size, i);
        // Then every look of every large.
        foreach (var d in WidgetCatalog.All)
            for (int i = 0; i < Math.Max(1, d.Looks?.Count ?? 0); i++)
                yield return Of(d.Id, "l", 0, i);
    }
}
