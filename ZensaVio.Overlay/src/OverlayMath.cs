namespace ZensaVio.Overlay;

/// <summary>
/// The sums the overlay windows place themselves with, in device pixels: logical units scaled per
/// monitor, a card put in one of the named places, the bar's default spot and snapping to others.
/// </summary>
public static class OverlayMath
{
    /// <summary>How far a card placed by name keeps from the work area's edges, in logical units.</summary>
    public const int PlaceMargin = 24;

    /// <summary>The places a card can be put by name.</summary>
    public static readonly IReadOnlySet<string> Places = new HashSet<string>(StringComparer.Ordinal)
    {
        "top-left", "top", "top-right", "bottom-left", "bottom", "bottom-right",
    };

    /// <summary>Logical units to device pixels, rounded to the nearest: 100 at scale 1.25 is 125.</summary>
    public static int ToDevice(double logical, double scale) => (int)Math.Round(logical * scale);

    public static double ToLogical(int device, double scale) => device / scale;

    /// <summary>
    /// Where a window w by h device pixels goes for a place name: against the named edges of the work
    /// area, a margin away, and centred along an edge it doesn't name ("top" is top and centre).
    /// </summary>
    public static (int X, int Y) Place(DeviceRect work, int w, int h, double scale, string place)
    {
        int m = ToDevice(PlaceMargin, scale);
        int x = place.EndsWith("left") ? work.Left + m
              : place.EndsWith("right") ? work.Right - w - m
              : work.Left + (work.Width - w) / 2;
        int y = place.StartsWith("bottom") ? work.Bottom - h - m : work.Top + m;
        return (x, y);
    }

    /// <summary>
    /// The bar's own spot on a monitor: the full-width bar hangs from the top edge, centred; the card
    /// styles sit in the top-right corner, a margin in.
    /// </summary>
    public static (int X, int Y) DefaultOrigin(DeviceRect monitor, int widthPx, bool topRight, double scale)
    {
        if (!topRight) return (monitor.Left + (monitor.Width - widthPx) / 2, monitor.Top);
        int m = ToDevice(WidgetLayout.EdgeMargin, scale);
        return (monitor.Right - widthPx - m, monitor.Top + m);
    }

    /// <summary>The full bar's logical width: pct per cent of the monitor, whole units.</summary>
    public static double BarLogicalWidth(int monitorWidthPx, int pct, double scale) =>
        Math.Floor(ToLogical(monitorWidthPx, scale) * pct / 100);

    /// <summary>
    /// Lines a dragged card up with the others' edges: on each axis the nearest edge within reach
    /// pixels, the card's near edge to it or its far edge, and the line it lines up on (null for none).
    /// </summary>
    public static (int X, int Y, int? V, int? H) SnapToOthers(DeviceRect card, IReadOnlyList<DeviceRect> others, int reach)
    {
        var (x, v) = Snap(card.Left, card.Width, others.SelectMany(o => new[] { o.Left, o.Right }), reach);
        var (y, h) = Snap(card.Top, card.Height, others.SelectMany(o => new[] { o.Top, o.Bottom }), reach);
        return (x, y, v, h);
    }

    private static (int At, int? Line) Snap(int from, int size, IEnumerable<int> lines, int reach)
    {
        int at = from, best = reach + 1;
        int? line = null;
        foreach (int l in lines)
        {
            // The near edge onto the line, then the far edge onto it; the first nearest wins a tie.
            if (Math.Abs(l - from) < best) { best = Math.Abs(l - from); at = l; line = l; }
            if (Math.Abs(l - (from + size)) < best) { best = Math.Abs(l - (from + size)); at = l - size; line = l; }
        }
        return (at, line);
    }
}
