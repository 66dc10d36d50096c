using System.Collections.Generic;
using System.Windows;

namespace ZensaVio.Overlay;

/// <summary>
/// Screen widget sizes on the 56-px grid.
/// </summary>
public static class WidgetSizes
{
    public const double Unit = 56;
    public const double Column = 124;

    public static readonly IReadOnlyList<string> All = new[] { "s", "m", "l" };

    /// <summary>
    /// Example: "l" gives 248 by 224, "s" gives 124 by 56. Any other string, null included, falls
    /// to m at 248 by 112.
    /// </summary>
    public static Size Of(string size) => size switch
    {
        "s" => new Size(Column, Unit),
        "l" => new Size(2 * Column, 4 * Unit),
        _ => new Size(2 * Column, 2 * Unit),
    };

    /// <summary>One of s, m, l; anything else means m.</summary>
    public static string Clean(string size) => size is "s" or "m" || size == "l" ? size : "m";
}
