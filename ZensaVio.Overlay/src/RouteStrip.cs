using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ZensaVio.Overlay;

/// <summary>Which dot draws as an aircraft glyph: the leader, our own ship
/// and the followed aircraft; every other peer stays a small disc.</summary>
public static class StripPilot
{
    /// <summary>
    /// Only these three roles get the plane shape; OnRender falls back to a disc for the rest even
    /// when a plane shape is available.
    /// </summary>
    public static bool AsAircraft(RouteDot d) => d.IsLeader || d.IsYou || d.IsFollowed;
}

/// <summary>Picks the dot under the pointer on the route strip. Leaving a
/// dot's vertical reach around the line returns null at once, so no name
/// lingers when the pointer never got close to one.</summary>
public static class DotHover
{
    /// <summary>
    /// This is a fraction of the strip height. OnRender and the hover test both round h * LineAt,
    /// so the pointer test and the drawn line agree to the pixel.
    /// </summary>
    public const double LineAt = 0.34;   // where the strip puts its line

    /// <param name="reach">Pointer reach, both along x and away from the line.</param>
    public static string? NameAt(IReadOnlyList<RouteDot>? dots, double w, double h, double x, double y, double reach = 11)
    {
        if (dots is null || dots.Count == 0 || w <= 2 || h <= 2) return null;

        // Round the same way OnRender does so the vertical band is centred on the drawn line.
        double cy = Math.Round(h * LineAt);
        if (Math.Abs(y - cy) > reach) return null;

        RouteDot? best = null;
        double bestD = double.MaxValue;
        // Dots come in drawing order, own ship last. Because ties use <=, a later dot wins over an
        // equal-distance earlier one, so the name shown belongs to the dot painted on top.
        foreach (var d in dots.OrderBy(d => d.Z).ThenBy(d => d.IsYou))
        {
            // Clamp to the same 1..99 range OnRender uses, so an edge dot is hit where it is
            // drawn, not off the strip.
            double dx = Math.Abs(Math.Clamp(d.Pct, 1, 99) / 100 * w - x);
            if (dx <= reach && dx <= bestD) { best = d; bestD = dx; }
        }
        return best?.Name;
    }
}

/// <summary>The route strip: ONE hairline across, the plan's waypoints
/// ticked onto it and every aircraft drawn at its position along the line
/// in its role colour. Hovering a dot shows its name in a pill.</summary>
internal sealed class RouteStrip : FrameworkElement
{
    private static readonly Typeface MonoFace = new(Theme.Mono, FontStyles.Normal, LabelWeight, FontStretches.Normal);
    internal static readonly FontWeight LabelWeight = FontWeights.Normal;

    internal const double LabelScale = 1.2;              // every label
    internal const double LabelGap = 12;                 // waypoint text sits this below the line
    internal const double WpDotR = 5.25;                 // waypoint dot radius
    internal const double LabelStroke = 0.5;             // outline weight of the waypoint text
    internal const double LabelBright = 1.0;             // waypoint text sits at full ink, not dimmed
    internal const double LeaderPx = 26, YouPx = 24, OtherPx = 21;   // leader > own ship > peers

    // The plane shape spans 1.24 units, so a glyph of N px is scaled by N / 1.24.
    internal const double BarPlaneSpan = 1.24;
    internal const double DotPx = 11;

    /// <summary>"Bar plane" — the aircraft glyph on the route strip (12 vertices per side, mirrored across the x axis).</summary>
    internal static readonly Geometry BarPlane = MakeBarPlane();

    /// <summary>One side of the outline is listed; the other side is the same points reversed and mirrored, so the outline closes in one figure.</summary>
    private static Geometry MakeBarPlane()
    {
        (double X, double Y)[] pts =
        {
            (0.53, 0), (0.475, 0.08), (0.36, 0.115), (0.19, 0.115),
            (-0.08, 0.47), (-0.21, 0.47), (-0.13, 0.115), (-0.34, 0.095),
            (-0.43, 0.24), (-0.54, 0.24), (-0.5, 0.065), (-0.55, 0),
        };
        // Reverse().Skip(1) drops the tail point (-0.55, 0), which lies on the axis, so it is not
        // listed twice. The 12 listed points plus 11 mirrored points give 23 vertices in one
        // figure.
        var shape = pts.Concat(pts.Reverse().Skip(1).Select(p => (p.X, Y: -p.Y))).Select(p => new Point(p.X, p.Y)).ToList();
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(shape[0], isFilled: true, isClosed: true);
            c.PolyLineTo(shape.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }
        // Frozen so the single shared geometry can be reused in every render without change
        // tracking.
        g.Freeze();
        return g;
    }
    private readonly double _labelSize;
    private readonly SolidColorBrush _pulse;
    /// <summary>
    /// These lists are private copies made in Set, so a caller mutating its own list cannot change
    /// what is drawn or hovered.
    /// </summary>
    private IReadOnlyList<RouteWaypoint> _wps = Array.Empty<RouteWaypoint>();
    private IReadOnlyList<RouteDot> _dots = Array.Empty<RouteDot>();
    private Color _accent = Theme.Teal;
    /// <summary>
    /// Starts at -1, outside the 0..1 range, so the first Set never matches the cached state and
    /// always renders.
    /// </summary>
    private double _t = -1;

    public RouteStrip(double labelSize)
    {
        _labelSize = labelSize;
        IsHitTestVisible = true;
        MouseMove += (_, e) => {
            var p = e.GetPosition(this);
            // DotPx is passed as the reach, so the hover band is 11 px along x and 11 px above or
            // below the line.
            string? name = DotHover.NameAt(_dots, ActualWidth, ActualHeight, p.X, p.Y, DotPx);
            // Redraw only when the hovered name changes, not on every pointer move.
            if (name == _hoverName) return;
            _hoverName = name;
            InvalidateVisual();
        };
        MouseLeave += (_, _) => { if (_hoverName is not null) { _hoverName = null; InvalidateVisual(); } };
        _pulse = new SolidColorBrush(Theme.Green);
        // Stop the endless animation when the strip leaves the tree. Otherwise the brush keeps
        // animating with nothing to show it.
        Unloaded += (_, _) => PulseWaypoint(on: false);
        // Pulse only while shown and only if some waypoint is arriving. Set re-applies the same
        // rule.
        IsVisibleChanged += (_, _) => PulseWaypoint(IsVisible && _wps.Any(w => w.Arriving));
    }

    private bool _pulsing;
    private void PulseWaypoint(bool on)
    {
        // Calling this with the current state is a no-op, so repeated calls do not restart the
        // animation.
        if (on == _pulsing) return;
        _pulsing = on;
        // Passing null removes the animation, and opacity returns to its base value of 1.
        _pulse.BeginAnimation(Brush.OpacityProperty, on
            ? new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.4, TimeSpan.FromMilliseconds(600)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever }
            : null);
    }

    /// <param name="accent">The leader's colour; flown legs are tinted with it too.</param>
    public void Set(IReadOnlyList<RouteWaypoint> wps, IReadOnlyList<RouteDot> dots, Color accent, double t)
    {
        wps ??= Array.Empty<RouteWaypoint>();
        dots ??= Array.Empty<RouteDot>();
        // Skip the copy and the redraw when nothing changed. The lists are compared item by item
        // with each item's Equals.
        if (accent == _accent && t == _t
            && wps.SequenceEqual(_wps) && dots.SequenceEqual(_dots)) return;
        _wps = wps.ToArray(); _dots = dots.ToArray();
        _accent = accent; _t = t;
        PulseWaypoint(IsVisible && _wps.Any(w => w.Arriving));
        InvalidateVisual();
    }

    /// <summary>Role colours: own ship bone, leader accent, near/followed
    /// green, mid yellow, far red. An unknown role reads as bone — never an
    /// invisible dot.</summary>
    internal static Color RoleColour(string? role, Color accent) => (role ?? "").ToLowerInvariant() switch
    {
        "self" => Theme.Bone,
        "leader" => accent,
        "near" or "followed" => Theme.Green,
        "mid" => Theme.Yellow,
        "far" => Theme.Red,
        _ => Theme.Bone
    };
    private string? _hoverName;

    /// <summary>
    /// The strip asks for no size and takes whatever its parent gives; all layout happens in
    /// OnRender.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(0, 0);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 2 || h <= 2) return;
        double a = Math.Max(0, _t);                   // line alpha 0 (plan) → 1 (live)
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double cy = Math.Round(h * DotHover.LineAt);

        // A transparent fill makes the whole strip hit-testable, so MouseMove fires between dots
        // and the name can clear.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h)); // hit-test area (mouse hover)
        // The 2 px route line.
        dc.DrawRoundedRectangle(Theme.Brush(Theme.Bone, 0.22 + 0.38 * a), null,
            new Rect(0, cy - 1, w, 2), 1, 1);

        // Own ship's position along the route; waypoints behind it count as flown.
        double youPct = _dots.FirstOrDefault(d => d.IsYou)?.Pct ?? -1;

        // waypoint labels: small mono text in bone
        double a2 = 1.0;
        var labelBrush = Theme.Brush(Theme.Bone, a2 + (1 - a2) * a);
        var dotFill = Theme.Brush(Theme.Navy, 0.95);
        var wpPen = Freeze(new Pen(Theme.Brush(Theme.Bone, 0.22 + 0.50 * a), 1.5));
        var tailBrush = Theme.Brush(_accent, 0.25);
        var tailPen = Freeze(new Pen(Theme.Brush(_accent), 1.5));
        var arrBrush = Theme.Brush(Theme.Green, 0.35);
        var arrPen = Freeze(new Pen(Theme.Brush(Theme.Green, 0.8), 1.5));

        foreach (var wp in _wps) // waypoint ticks first: aircraft paint over them
        {
            double x = Math.Clamp(wp.Pos, 0.02, 0.98) * w;
            // Pos is a 0..1 fraction and youPct is a 0..100 value. The 0.5 margin keeps the
            // waypoint the ship is on from counting as flown. Example: Pos 0.40 gives 40, and
            // youPct 40.3 leaves it unflown because 40 < 39.8 is false.
            bool flown = youPct >= 0 && wp.Pos * 100 < youPct - 0.5;
            Brush dotFillBrush; Pen pen;
            if (!wp.Arriving) { dotFillBrush = flown ? tailBrush : dotFill; pen = flown ? tailPen : wpPen; }
            else { dotFillBrush = arrBrush; pen = arrPen; }
            dc.DrawEllipse(dotFillBrush, pen, new Point(x, cy), WpDotR, WpDotR);
            var ft = new FormattedText(wp.Name ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoFace, _labelSize * LabelScale, wp.Arriving ? _pulse : labelBrush, ppd);
            // Centre the label on its dot, then keep it inside the strip. When the text is wider
            // than the strip, it pins to x 0.
            double lx = Math.Clamp(x - ft.Width / 2, 0, Math.Max(0, w - ft.Width));
            var wc = wp.Arriving ? _pulse : labelBrush;
            // The label is drawn as an outlined geometry rather than text, so the LabelStroke pen
            // thickens the glyphs.
            dc.DrawGeometry(wc, new Pen(wc, LabelStroke), ft.BuildGeometry(new Point(Math.Round(lx), cy + LabelGap)));
        }

        // Aircraft: own ship on top, then the leader, then the rest by Z.
        AircraftPlans.Plan? airliner = AircraftPlans.For(null, "airliner");
        // Draw order puts peers first by Z, then the leader, then own ship, so own ship is always
        // on top.
        foreach (var d in _dots.OrderBy(d => d.IsYou ? 2 : d.IsLeader ? 1 : 0).ThenBy(d => d.Z))
        {
            double xx = Math.Clamp(d.Pct, 1, 99) / 100 * w;
            var c = RoleColour(d.Role, _accent);
            double px = d.IsLeader ? LeaderPx : d.IsYou ? YouPx : OtherPx;
            // Role colour fills the glyph; dimmed dots are drawn at 35% opacity.
            bool disc = !StripPilot.AsAircraft(d);
            // Each PushOpacity is paired with the Pop below, gated by the same Dim test.
            if (d.Dim) dc.PushOpacity(0.35);
            if (airliner is null || disc)
            {
                // Peers (and every dot when no plane shape is known): a plain disc.
                dc.DrawEllipse(Theme.Brush(c), Freeze(new Pen(Theme.Brush(Theme.Page, 0.85), 1.5)),
                    new Point(xx, cy), disc ? 5.5 : px / 2, disc ? 5.5 : px / 2);
            }
            else
            {
                // Example: the leader at 26 px scales by 26 / 1.24, about 20.97.
                double s = px / BarPlaneSpan;   // shape units span BarPlaneSpan, not 1
                dc.PushTransform(new TranslateTransform(xx, cy));
                dc.PushTransform(new ScaleTransform(s, s));
                // Dividing the pen by s cancels the scale, so the outline stays 1.6 px at any
                // glyph size.
                dc.DrawGeometry(Theme.Brush(c), new Pen(Theme.Brush(Theme.Page, 0.9), 1.6 / s) { LineJoin = PenLineJoin.Round },
                    BarPlane);
                // Pop in reverse order: first the scale, then the translate.
                dc.Pop(); dc.Pop();
            }
            if (d.Dim) dc.Pop();
        }

        if (_hoverName is not null)
        {
            // The hovered dot is found by name. If two dots share a name, the first one in the
            // list gets the pill.
            var d = _dots.FirstOrDefault(d => d.Name == _hoverName);
            if (d is not null)
            {
                // Pill: page tint mixed with 15% of the role colour, role-colour border and text.
                double dx = Math.Clamp(d.Pct, 1, 99) / 100 * w;
                var pc = RoleColour(d.Role, _accent);
                var pill = new FormattedText(d.Name!.ToUpperInvariant(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, PillFace, _labelSize, Theme.Brush(pc), ppd);
                double pw = pill.Width + 18, ph = pill.Height + 6;
                // Place the pill 10 px to the right of the dot. If it would overflow, flip it to
                // the left side, held at x 0 or more.
                double px = dx + 10 + pw <= w ? dx + 10 : Math.Max(0, dx - 10 - pw);
                double py = Math.Clamp(cy - ph / 2, 0, Math.Max(0, h - ph));
                var pb = Theme.Brush(System.Windows.Media.Color.FromArgb(235,
                    (byte)(Theme.Page.R * 0.85 + pc.R * 0.15), (byte)(Theme.Page.G * 0.85 + pc.G * 0.15), (byte)(Theme.Page.B * 0.85 + pc.B * 0.15)));
                dc.DrawRoundedRectangle(pb, Freeze(new Pen(Theme.Brush(pc, 0.30), 1)), new Rect(px, py, pw, ph), ph / 2, ph / 2);
                dc.DrawText(pill, new Point(Math.Round(px + 9), Math.Round(py + 3)));
            }
        }
    }
    private static Pen Freeze(Pen p) { p.Freeze(); return p; }
    private static readonly Typeface PillFace = new(Theme.Body, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
}
