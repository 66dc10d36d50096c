/*
 * Draws one overlay panel as a single WPF element that paints everything itself in OnRender
 * instead of building child controls. Set stores a new WidgetModel and repaints only when its
 * content differs. SetLook rebuilds the frozen ground, edge and accent brushes from a transparency
 * of 0 to 100 and an accent name. SizeName picks the footprint that WidgetSizes reports, and
 * OnRender routes to the small, medium or large painter, which then branches on the model's
 * SmallDraw or Kind. Every painter positions text through the shared Text, Centred, Fits and
 * Format helpers, so trimming, anchoring and letter spacing behave the same in every panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ZensaVio.Overlay;

/// <summary>
/// One sim-window panel: a dark glass ground, the accent title, and the body drawn per widget kind.
///
/// One FrameworkElement rather than a tree of them: the whole panel is one visual, re-drawn only when the model
/// or the look changes.
///
/// Transparency fades the panel's ground and edge; text keeps its full opacity and gains a soft drop shadow once
/// the panel is see-through enough.  At 0 the panel draws as a solid ground with no extra effect.
/// </summary>
public sealed class WidgetView : FrameworkElement
{
    /// <summary>
    /// Converts degrees to radians for Math.Cos and Math.Sin; every angle in the painters is kept
    /// in degrees until it is multiplied by this.
    /// </summary>
    private const double Deg = Math.PI / 180;
    /// <summary>
    /// Extra scale applied, on top of the caller's scale, to the AircraftShapes geometry that
    /// MapShape draws when no aircraft plan is found.
    /// </summary>
    private const double PlaneUnit = 0.64;

    /// <summary>"green", "accent", a "#rrggbb" colour (kept upper-case), or "teal" for anything else.</summary>
    public static string CleanAccent(string? accent)
    {
        // Lower-casing first lets "Green" or "ACCENT" match the named cases. A hex string is
        // returned upper-case, so two spellings of one colour compare equal in SetLook's change
        // test. Null, empty and unrecognised input all fall through to "teal".
        var lower = accent?.ToLowerInvariant();
        return lower switch
        {
            "green" => "green",
            "accent" => "accent",
            { Length: 7 } when HexColour(lower).HasValue => lower.ToUpperInvariant(),
            _ => "teal",
        };
    }

    /// <summary>
    /// Accepts only a '#' followed by six hex digits, and returns null for anything else. Each
    /// channel comes from shifting the parsed 24-bit number, and the byte cast keeps the low 8
    /// bits: "#FF8000" parses to 0xFF8000, giving R 255, G 128, B 0.
    /// </summary>
    public static System.Windows.Media.Color? HexColour(string? hex)
    {
        if (hex is null || hex.Length != 7 || hex[0] != '#'
            || !int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, null, out var rgb)) return null;
        return System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>
    /// Resolves a raw accent setting to a colour, using the caller's teal as the fallback. "accent"
    /// follows Theme.Teal only when the theme has moved it away from Theme.DefaultTeal. A hex value
    /// that somehow fails to parse also drops back to the caller's teal.
    /// </summary>
    public static System.Windows.Media.Color AccentColour(string? accent, System.Windows.Media.Color teal)
    {
        var clean = CleanAccent(accent);
        return clean switch
        {
            "green" => Theme.Green,
            "accent" => Theme.Teal != Theme.DefaultTeal ? Theme.Teal : teal,
            "teal" => teal,
            _ => HexColour(clean) ?? teal,
        };
    }

    /// <summary>
    /// The last transparency applied by SetLook, from 0 to 100. MapLarge reads it as well, to dim
    /// the map ground.
    /// </summary>
    private int _transparency = 0;
    /// <summary>
    /// False until the first SetLook, so the first call always builds brushes, even when its
    /// arguments match the defaults.
    /// </summary>
    private bool _looked;
    /// <summary>What Theme.AccentVersion said when the brushes were last cut, so a theme recolour redraws.</summary>
    private int _accentVersion;

    /// <summary>
    /// Clamps transparency to 0..100 and normalises the accent, then returns early when
    /// transparency, accent and Theme.AccentVersion are all unchanged since the last applied look.
    /// Otherwise it replaces every look-dependent brush and pen, and switches the drop shadow on or
    /// off. It must run on the element's thread, because it sets Effect and invalidates the visual.
    /// </summary>
    public void SetLook(int transparency, string? accent)
    {
        // Brushes and pens are frozen, so a new look replaces them rather than changing them.
        transparency = Math.Clamp(transparency, 0, 100);
        accent = CleanAccent(accent);
        // Skipping here keeps repeated calls with the same settings from allocating brushes and
        // forcing a repaint.
        if (_looked && transparency == _transparency && accent == _accent && _accentVersion == Theme.AccentVersion) return;
        _looked = true;
        _accentVersion = Theme.AccentVersion;
        _transparency = transparency;
        _accent = accent;
        // The fraction of see-through. At transparency 50, visible is 0.5: the ground alpha
        // becomes round(127.5) = 128, the panel alpha round(255 × 0.6) = 153, and the edge alpha
        // round(38.5) = 38 under Math.Round's default to-even rule.
        double visible = transparency / 100d;
        var tealValue = AccentColour(accent, TealC);
        _accentB = Theme.Brush(tealValue);
        // Alpha 31 of 255 gives the faint accent wash that fills the slot target square and draws
        // the stick line.
        _accentSoftB = Theme.Brush(System.Windows.Media.Color.FromArgb(31, tealValue.R, tealValue.G, tealValue.B));
        // The panel ground fades to nothing: alpha 255 at transparency 0 and alpha 0 at 100.
        _groundB = Theme.Brush(System.Windows.Media.Color.FromArgb((byte)Math.Round(255 * (1 - visible)), 10, 20, 34));
        // Inner panels such as the tape's value box fade only to 80 %, so at transparency 100 they
        // keep alpha round(255 × 0.2) = 51 and still separate the value from the scale behind it.
        _panelB = Theme.Brush(System.Windows.Media.Color.FromArgb((byte)Math.Round(255 * (1 - visible * 0.8)), 10, 20, 34));
        // The edge starts from alpha 77 and fades out together with the ground. The pen is frozen
        // right away, like the shared pens.
        _edge = new System.Windows.Media.Pen(Theme.Brush(
            System.Windows.Media.Color.FromArgb((byte)Math.Round(77d * (1 - visible)), tealValue.R, tealValue.G, tealValue.B)), 1); _edge.Freeze();
        // The drop shadow lifts text off a bright scene only while the panel is see-through (> 0.1).
        _halo.Opacity = Math.Min(1, visible * 0.9);
        // The halo's opacity rises to 0.9 at full transparency. Below 0.1 the Effect is removed
        // entirely, so an almost solid panel is not rendered through a shadow effect.
        Effect = visible > 0.1 ? _halo : null;
        InvalidateVisual();
    }

    /// <summary>
    /// These starting values match the look SetLook builds for transparency 0 with the teal accent,
    /// so a panel renders correctly before any SetLook call.
    /// </summary>
    private System.Windows.Media.Brush _groundB = Ground;
    private System.Windows.Media.Brush _accentB = Theme.Brush(TealC);
    private System.Windows.Media.Brush _accentSoftB = Theme.Brush(System.Windows.Media.Color.FromArgb(31, 43, 217, 223));
    private System.Windows.Media.Brush _panelB = Theme.Brush(System.Windows.Media.Color.FromRgb(10, 20, 34));
    private System.Windows.Media.Pen _edge = Edge;
    private string _accent = "teal";
    /// <summary>
    /// A cached pen for the stick line. StickBox rebuilds it whenever the soft accent brush is a
    /// different object from the one it was made with.
    /// </summary>
    private System.Windows.Media.Pen? _stickPen;
    private static System.Windows.Media.Pen FrozenPen(System.Windows.Media.Pen p) { p.Freeze(); return p; }
    /// <summary>
    /// The drop shadow reused as Effect. Zero depth with a small blur gives a soft halo around the
    /// text, and its Opacity is updated by SetLook.
    /// </summary>
    private readonly DropShadowEffect _halo = new()
    {
        ShadowDepth = 0, BlurRadius = 3, Color = System.Windows.Media.Colors.Black,
        Opacity = 0, RenderingBias = RenderingBias.Performance,
    };
    private static readonly System.Windows.Media.Brush Ground = Theme.Brush(System.Windows.Media.Color.FromArgb(255, 10, 20, 34));
    private static readonly System.Windows.Media.Pen Edge = FrozenPen(new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(77, 43, 217, 223)), 1));
    private static readonly System.Windows.Media.Color TealC = System.Windows.Media.Color.FromRgb(43, 217, 223);
    private static readonly System.Windows.Media.Brush TextB = Theme.Brush(System.Windows.Media.Color.FromRgb(242, 247, 249));
    private static readonly System.Windows.Media.Brush UnitB = Theme.Brush(System.Windows.Media.Color.FromRgb(217, 210, 195));
    private static readonly System.Windows.Media.Brush SubB = Theme.Brush(System.Windows.Media.Color.FromRgb(143, 163, 177));
    private static readonly System.Windows.Media.Brush GoodB = Theme.Brush(System.Windows.Media.Color.FromRgb(74, 222, 128));
    private static readonly System.Windows.Media.Brush WarnB = Theme.Brush(System.Windows.Media.Color.FromRgb(245, 184, 61));
    private static readonly System.Windows.Media.Brush BadB = Theme.Brush(System.Windows.Media.Color.FromRgb(255, 92, 108));
    private static readonly System.Windows.Media.Brush BugB = Theme.Brush(System.Windows.Media.Color.FromRgb(192, 132, 252));
    private static readonly System.Windows.Media.Brush TrackB = Theme.Brush(System.Windows.Media.Color.FromArgb(89, 143, 163, 177));
    private static readonly System.Windows.Media.Brush FaintLineB = Theme.Brush(System.Windows.Media.Color.FromArgb(56, 143, 163, 177));
    private static readonly System.Windows.Media.Brush SkyB = Theme.Brush(System.Windows.Media.Color.FromRgb(27, 78, 116));
    private static readonly System.Windows.Media.Brush EarthB = Theme.Brush(System.Windows.Media.Color.FromRgb(83, 58, 34));
    private static readonly Typeface Display600 = new(Theme.Display, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Display700 = new(Theme.Display, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface Display500 = new(Theme.Display, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
    private static readonly Typeface Mono = new(Theme.Mono, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly System.Windows.Media.Brush MapBgB = Theme.Brush(System.Windows.Media.Color.FromRgb(11, 21, 36));
    private static readonly System.Windows.Media.Brush LaneB = Theme.Brush(System.Windows.Media.Color.FromRgb(38, 52, 74));
    private static readonly System.Windows.Media.Brush CentreB = Theme.Brush(System.Windows.Media.Color.FromRgb(233, 183, 46));
    private static readonly System.Windows.Media.Brush RunwayB = Theme.Brush(System.Windows.Media.Color.FromRgb(23, 31, 44));
    private static readonly System.Windows.Media.Brush MarkB = Theme.Brush(System.Windows.Media.Color.FromArgb(192, 232, 236, 242));
    private static readonly System.Windows.Media.Brush SignB = Theme.Brush(System.Windows.Media.Color.FromRgb(10, 14, 20));
    private static readonly System.Windows.Media.Brush PlaneB = Theme.Brush(System.Windows.Media.Color.FromRgb(0, 230, 64));
    private static readonly System.Windows.Media.Brush PillOffB = Theme.Brush(System.Windows.Media.Color.FromRgb(42, 53, 72));
    private static readonly System.Windows.Media.Brush StandB = Theme.Brush(System.Windows.Media.Color.FromRgb(90, 106, 130));
    private static readonly System.Windows.Media.Brush StandTextB = Theme.Brush(System.Windows.Media.Color.FromRgb(201, 211, 224));
    private static readonly System.Windows.Media.Brush SeaB = Theme.Brush(System.Windows.Media.Color.FromRgb(5, 11, 21));
    private static readonly System.Windows.Media.Brush LandB = Theme.Brush(System.Windows.Media.Color.FromRgb(31, 45, 69));
    private static readonly System.Windows.Media.Brush BorderB = Theme.Brush(System.Windows.Media.Color.FromArgb(72, 242, 241, 238));
    private static readonly System.Windows.Media.Brush MeB = Theme.Brush(Theme.Green);
    private static readonly System.Windows.Media.Brush CreditB = Theme.Brush(System.Windows.Media.Color.FromArgb(140, 242, 241, 238));
    private static readonly System.Windows.Media.Brush ShadowB = Theme.Brush(System.Windows.Media.Color.FromRgb(5, 11, 21));
    /// <summary>The dark outline the map's aircraft wear.</summary>
    private static readonly System.Windows.Media.Color PlaneEdgeC = System.Windows.Media.Color.FromRgb(5, 11, 21);
    private static readonly System.Windows.Media.Pen PlaneEdge = FrozenPen(
        new System.Windows.Media.Pen(Theme.Brush(PlaneEdgeC), 3) { LineJoin = PenLineJoin.Round });
    /// <summary>
    /// Candidate scale-bar lengths in nautical miles, in ascending order, so LastOrDefault in
    /// MapLarge picks the largest one that fits.
    /// </summary>
    private static readonly double[] Nice = [0.5, 1, 2, 5, 10, 20, 50, 100];
    /// <summary>An unlit lamp's fill and border.</summary>
    private static readonly System.Windows.Media.Brush OffFill = Theme.Brush(System.Windows.Media.Color.FromArgb(15, 143, 163, 177));
    private static readonly System.Windows.Media.Brush OffEdge = Theme.Brush(System.Windows.Media.Color.FromArgb(77, 143, 163, 177));
    /// <summary>The stick box's frame and fill, and the track of the control bars.</summary>
    private static readonly System.Windows.Media.Brush BoxLineB = Theme.Brush(System.Windows.Media.Color.FromArgb(51, 143, 163, 177));
    private static readonly System.Windows.Media.Pen BoxLine = FrozenPen(new System.Windows.Media.Pen(BoxLineB, 1));
    private static readonly System.Windows.Media.Brush BoxFillB = Theme.Brush(System.Windows.Media.Color.FromArgb(26, 143, 163, 177));
    private static readonly System.Windows.Media.Brush BarTrackB = Theme.Brush(System.Windows.Media.Color.FromArgb(64, 143, 163, 177));
    /// <summary>The leaderboard's three medal discs, ringed in the medal text colour.</summary>
    private static readonly System.Windows.Media.Brush GoldB = Theme.Brush(System.Windows.Media.Color.FromRgb(242, 193, 78));
    private static readonly System.Windows.Media.Brush SilverB = Theme.Brush(System.Windows.Media.Color.FromRgb(201, 211, 220));
    private static readonly System.Windows.Media.Brush BronzeB = Theme.Brush(System.Windows.Media.Color.FromRgb(208, 138, 79));
    private static readonly System.Windows.Media.Brush MedalTextB = Theme.Brush(System.Windows.Media.Color.FromRgb(11, 19, 32));
    private static readonly System.Windows.Media.Pen MedalRim = FrozenPen(new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(102, 11, 19, 32)), 1.5));
    private static readonly System.Windows.Media.Pen PlaceRim = FrozenPen(new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(128, 143, 163, 177)), 1.2));

    /// <summary>A small compass pointer: a ring with a north tick and an arrow turned clockwise by degrees.</summary>
    private void Pointer(System.Windows.Media.DrawingContext dc, double degrees, double cx, double cy, double r)
    {
        // The north tick sits on the ring from 1 px above it to 4 px inside it, and it stays
        // outside the rotation so it always marks straight up.
        dc.DrawEllipse(null, new System.Windows.Media.Pen(TrackB, 1.5), new Point(cx, cy), r, r);
        dc.DrawLine(new System.Windows.Media.Pen(SubB, 2), new Point(cx, cy - r - 1), new Point(cx, cy - r + 4));
        // WPF rotation is clockwise for positive angles in this y-down space, so 90 points the
        // arrow right.
        dc.PushTransform(new RotateTransform(degrees, cx, cy));
        // Arrow proportions scale with the radius: with r 14 the tip is 10.92 px above centre, the
        // wings 5.88 px to each side, and the tail notch reaches up to 0.2 × notch below centre,
        // which gives the arrow its swallowtail.
        double tip = r * 0.78, notch = r * 0.62, wing = r * 0.42;
        dc.DrawGeometry(_accentB, null, Poly(new Point(cx, cy - tip), new Point(cx + wing, cy + notch * 0.55),
            new Point(cx,cy + notch*0.2),new Point(cx-wing,cy+notch*0.55)));
        dc.Pop();
    }

    /// <summary>
    /// The size code behind SizeName. OnRender treats "s" and "m" specially and anything else as
    /// large.
    /// </summary>
    private string _size = "m";
    public string SizeName
    {
        get => _size;
        // The size changes both the measured footprint and the painter, so both measure and visual
        // are invalidated.
        set { _size = WidgetSizes.Clean(value)!; InvalidateMeasure(); InvalidateVisual(); }
    }

    /// <summary>
    /// Snapping and layout rounding keep the 1 px edge and the thin ticks on whole device pixels.
    /// </summary>
    public WidgetView() { SnapsToDevicePixels = true; UseLayoutRounding = true; }

    private WidgetModel _model = new();

    public void Set(WidgetModel model)
    {
        // A null model is replaced with an empty one, so the painters never see null.
        model ??= new WidgetModel();
        // Content compared, not the reference: an identical state report does not redraw the panel.
        if (Same(model, _model)) return;
        _model = model;
        InvalidateVisual();
    }

    /// <summary>
    /// Equality by content, used by Set to skip redundant repaints. Collections are compared
    /// element by element. Choices also differ when exactly one side is null, because an empty list
    /// and null would otherwise look the same. Maps count as equal when their Key values match,
    /// whatever else they hold.
    /// </summary>
    public static bool Same(WidgetModel a, WidgetModel b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (!a.Rows.SequenceEqual(b.Rows) || !a.Ranks.SequenceEqual(b.Ranks) || !a.Bars.SequenceEqual(b.Bars)
            || !a.Lamps.SequenceEqual(b.Lamps) || !a.Levers.SequenceEqual(b.Levers) || !a.Ticks.SequenceEqual(b.Ticks)
            || !(a.Choices ?? []).SequenceEqual(b.Choices ?? []) || a.Choices is null != (b.Choices is null)
            || !a.Segs.SequenceEqual(b.Segs) || (a.Map?.Key ?? "") != (b.Map?.Key ?? "")) return false;
        // Copying b's collection references and Map into a copy of a means the final == only
        // compares the remaining scalar members, because the collections would otherwise be
        // compared by reference.
        return a with { Rows = b.Rows, Ranks = b.Ranks, Bars = b.Bars, Lamps = b.Lamps,
                Levers = b.Levers, Ticks = b.Ticks, Choices = b.Choices, Segs = b.Segs,
                Map = b.Map, }
            == b;
    }

    /// <summary>
    /// The panel is always exactly its size's footprint, whatever room the parent offers.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => WidgetSizes.Of(_size);

    /// <summary>
    /// Maps a model tone to a text brush. Unknown or null tones read as plain text, unlike Tone,
    /// which defaults to the accent.
    /// </summary>
    public static System.Windows.Media.Brush ToneBrush(string? tone) => tone switch
    {
        "good" => GoodB,
        "warn" => WarnB,
        "bad" => BadB,
        "muted" => SubB,
        _ => TextB,
    };

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        // The ground rect is inset by half a pixel, so the 1 px edge pen lands on whole pixels
        // instead of straddling two.
        var sz = WidgetSizes.Of(_size);
        dc.DrawRoundedRectangle(_groundB, _edge,
            new Rect(0.5, 0.5, sz.Width - 1, sz.Height - 1), 10, 10);
        // The clip uses the same 10 px corner radius as the ground, so no painter can draw past
        // the rounded corners; the Pop below removes it.
        dc.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(0, 0, sz.Width, sz.Height), 10, 10));
        var m = _model;
        // Only "s" and "m" get their own painters; any other size string is drawn as large.
        if (_size == "s") Small(dc, m, sz);
        else if (_size == "m") Medium(dc, m, sz);
        else Large(dc, m, sz);
        dc.Pop();
    }

    /// <summary>The model's i-th extra reading, or an absent one.</summary>
    private static WidgetShown ChoiceOf(WidgetModel m, int i) => m.Choices is { } cs && i < cs.Count
        ? cs[i]
        : new WidgetShown("", "", "---", "", "", "");

    /// <summary>The small size.</summary>
    private void Small(System.Windows.Media.DrawingContext dc, WidgetModel m, Size sz)
    {
        // The small and medium painters read the model's chosen reading from Shown, rather than
        // its top-level value.
        var t = m.Shown;
        // SmallDraw picks a dedicated small drawing; anything not listed falls to the default
        // label-and-value layout.
        switch (m.SmallDraw)
        {
            case "bars": SmallBars(dc, m, sz); return;
            case "needles": SmallNeedles(dc, m); return;
            case "lamps": SmallLamps(dc, m); return;
            case "levers": SmallLevers(dc, m); return;
            case "stops": SmallStops(dc, m); return;
            case "stick": SmallStick(dc, m, sz); return;
            case "radar":
                Text(dc, SmallLabel(t, 62), Mono, 9, _accentB, 10, 18, 0, 62, .08);
                var aheadW = Text(dc, t.Value, Display600, Fits(t.Value, Display600, 24, 56), ToneBrush(t.Tone), 10, 45, 0, 60);
                if (t.Unit.Length > 0 && t.Value != "---")
                    Text(dc, t.Unit, Display500, 12, UnitB, 10 + aheadW + 3, 45, 0, 24);
                RadarPicture(dc, m, 96, 28, 19.4, 4, false);
                return;
            case "slot":
                Text(dc, "SLOT", Mono, 9, _accentB, 10, 18, 0, 60, .08);
                var aheadS = Text(dc, t.Value, Display600, Fits(t.Value, Display600, 24, 50), ToneBrush(t.Tone), 10, 45, 0, 54);
                if (t.Unit.Length > 0 && t.Value != "---")
                    Text(dc, t.Unit, Display500, 12, UnitB, 10 + aheadS + 3, 45, 0, 30);
                SlotBox(dc, m, sz.Width - 7 - 42, 7, 42);
                return;
            default:
                // 34 px on the right is reserved for the compass pointer only when Pointer is a
                // finite number.
                var check = double.IsFinite(m.Pointer) ? 34 : 0;
                Text(dc, SmallLabel(t, sz.Width - 24 - check), Mono, 9, _accentB, 12, 20, 0, sz.Width - 24 - check, .08);
                // The value's fitting width also leaves 26 px for the unit when there is one, so
                // Fits shrinks the value instead of letting the unit be pushed out.
                var mainW = sz.Width - 24 - check - (t.Unit.Length > 0 ? 26 : 0);
                double vw = Text(dc, t.Value, Display600, Fits(t.Value, Display600, 24, mainW), ToneBrush(t.Tone), 12, 43, 0, sz.Width - 24 - check);
                if (t.Unit.Length > 0)
                    Text(dc, t.Unit, Display500, 12, UnitB, 12 + vw + 4, 43, 0, Math.Max(1, sz.Width - 28 - vw - check));
                // The pointer is centred vertically in the panel, 26 px in from the right edge,
                // with a radius of 14.
                if (check > 0) Pointer(dc, m.Pointer, sz.Width - 26, sz.Height / 2, 14);
                return;
        }
    }

    /// <summary>The full label when it fits the room left, the short one when it does not.</summary>
    private string SmallLabel(WidgetShown s, double room)
    {
        // The full label is measured with the same hair spacing, face and size that Text will use,
        // so the test matches what is drawn. An empty label or one that is too wide gives the
        // upper-cased Short text.
        var full = s.Label.ToUpperInvariant();
        return full.Length > 0 && Format(Spaced(full), Mono, 9, _accentB).WidthIncludingTrailingWhitespace <= room
            ? full : s.Short.ToUpperInvariant();
    }

    /// <summary>The medium size.</summary>
    private void Medium(System.Windows.Media.DrawingContext dc, WidgetModel m, Size sz)
    {
        // Mirrors Small at the medium size, with larger type and more room for a sub line.
        var t = m.Shown;
        switch (m.SmallDraw)
        {
            case "bars": MediumBars(dc, m, sz); return;
            case "needles": MediumNeedles(dc, m); return;
            case "lamps": MediumLamps(dc, m); return;
            case "levers": MediumLevers(dc, m); return;
            case "stops": MediumStops(dc, m); return;
            case "stick": MediumStick(dc, m); return;
            // Slot and radar share one layout: the picture on the left, the value and sub line to
            // its right.
            case "slot" or "radar":
                var radar = m.SmallDraw == "radar";
                Text(dc, (radar ? m.Label : "Slot").ToUpperInvariant(), Mono, 10, _accentB, 14, 24, 0, 220, .08);
                if (radar) RadarPicture(dc, m, 50, 66, 35.2, 4, false); else SlotBox(dc, m, 14, 30, 72);
                var aheadM = Text(dc, t.Value, Display600, Fits(t.Value, Display600, 34, 100), ToneBrush(t.Tone), 104, 67, 0, 110);
                if (t.Unit.Length > 0 && t.Value != "---" && radar)
                    Text(dc, t.Unit, Display500, 13, UnitB, 104 + aheadM + 3, 67, 0, 30);
                // For radar an empty tone becomes "sub", because Tone would otherwise give the
                // accent. The slot's sub line always stays muted.
                Text(dc, t.Sub, Display600, 13, radar ? Tone(t.Tone is "" ? "sub" : t.Tone) : SubB, 104, 88, 0, 134);
                return;
            default:
                // 46 px is reserved for a larger pointer when Pointer is finite.
                var check = double.IsFinite(m.Pointer) ? 46 : 0;
                Text(dc, t.Label.ToUpperInvariant(), Mono, 10, _accentB, 14, 24, 0, sz.Width - 28, .08);
                var medMain = sz.Width - 28 - check - (t.Unit.Length > 0 ? 34 : 0);
                double vw2 = Text(dc, t.Value, Display600, Fits(t.Value, Display600, 44, medMain), ToneBrush(t.Tone), 14, 72, 0, sz.Width - 28 - check);
                if (t.Unit.Length > 0)
                    Text(dc, t.Unit, Display500, 15, UnitB, 14 + vw2 + 6, 72, 0, Math.Max(1, sz.Width - 34 - vw2 - check));
                Text(dc, t.Sub, Display500, 13, SubB, 14, 96, 0, sz.Width - 28);
                if (check > 0) Pointer(dc, m.Pointer, sz.Width - 34, 57, 18);
                return;
        }
    }

    /// <summary>At the large (l) size.</summary>
    private void Large(System.Windows.Media.DrawingContext dc, WidgetModel m, Size sz)
    {
        // The map fills the whole panel rather than sitting under a title.
        if (m.Kind == "map") { MapLarge(dc, m, sz); return; }
        // The caption depends on the kind: slot has a fixed caption, a board uses its Tag, an
        // airport uses its Unit, and each falls back to Label when the field is empty.
        var caption = m.Kind == "slot" ? "Slot · 0.3 nm behind"
            : m.Kind == "board" && m.Tag.Length > 0 ? m.Tag
            : m.Kind == "airport" && m.Unit.Length > 0 ? m.Unit // "EDDF"
            : m.Label;
        Text(dc, caption.ToUpperInvariant(), Mono, 10, _accentB, 14, 24, 0, 220, .08);
        // Every large painter draws in coordinates whose origin is 32 px down, below the caption;
        // the Pop after the switch restores it.
        dc.PushTransform(new TranslateTransform(0, 32));
        switch (m.Kind)
        {
            case "tape":  Tape(dc, m); break;
            case "dial":  Dial(dc, m); break;
            case "arc":   Arc(dc, m); break;
            case "horizon": Horizon(dc, m); break;
            case "slip":    Slip(dc, m); break;
            case "bars":  Bars(dc, m); break;
            case "ils":   Ils(dc, m); break;
            case "radar": Radar(dc, m); break;
            case "slot":  Slot(dc, m); break;
            case "state": State(dc, m); break;
            case "airport": AirportMap(dc, m); break;
            case "board": Board(dc, m); break;
            case "race": RaceArrow(dc, m); break;
            case "controls": Controls(dc, m); break;
            default:      TextRows(dc, m); break;
        }
        dc.Pop();
    }

    /// <summary>A scrolling tape around the value, with major ticks labelled and the bug marked on the right.</summary>
    private void Tape(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // The tape scrolls so that the current value is always at y 95, with higher values drawn
        // higher up.
        var minor = new System.Windows.Media.Pen(SubB, 1);
        var major = new System.Windows.Media.Pen(SubB, 2);
        if (double.IsFinite(m.Num))
        {
            // A step of 10 and 4 px per unit are used when the model gives none or gives one that
            // is not positive.
            double step = m.TapeStep > 0 ? m.TapeStep : 10;
            double pxPer = m.TapePx > 0 ? m.TapePx : 4;
            double value = m.Num, half = step / 2;
            // Steps in half-steps over the values that fit within 95 px above or below the centre.
            // With value 123, step 10 and 4 px per unit, it runs from 95 to 146.75.
            for (double v = Math.Floor((value - 95 / pxPer) / half) * half; v <= value + 95 / pxPer; v += half)
            {
                // In that example v = 105 lands at y 95 − (105 − 123) × 4 = 167; values outside
                // 6..184 are skipped.
                double y = 95 - (v - value) * pxPer;
                if (y < 6 || y > 184) continue;
                // A mark counts as major when it is within a quarter of a half-step of a whole
                // step, which tolerates floating-point drift from repeated addition.
                bool isMajor = Math.Abs(Math.Round(v / step) * step - v) < half / 4;
                dc.DrawLine(isMajor ? major : minor, new Point(isMajor ? 132 : 140, y), new Point(150, y));
                // Major labels stay at least 22 px from the centre, clear of the value box between
                // y 78 and 112, and above y 160, clear of the sub line.
                if (isMajor && Math.Abs(y - 95) >= 22 && y <= 160)
                    Text(dc, Math.Round(v).ToString(CultureInfo.InvariantCulture), Display600, 17, UnitB, 126, y + 6, 1);
            }
            if (double.IsFinite(m.Bug))
            {
                // The bug is clamped to the tape's visible span, so a far-off target still shows
                // at the end nearest to it.
                double by = Math.Clamp(95 - (m.Bug - value) * pxPer, 6, 158);
                dc.DrawGeometry(BugB, null, Poly(new Point(150, by - 7), new Point(160, by), new Point(150, by + 7)));
            }
        }
        dc.DrawLine(new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(128, 143, 163, 177)), 1), new Point(150, 6), new Point(150, 184));
        // The pointed value box: a pentagon from x 44 to 152 whose tip at x 164 touches the scale
        // line at the value's height.
        dc.DrawGeometry(_panelB, new System.Windows.Media.Pen(_accentB, 1.5), Poly(new Point(44, 78), new Point(152, 78),
            new Point(164, 95), new Point(152, 112), new Point(44, 112)));
        Text(dc, m.Value, Display700, 30, ToneBrush(m.Tone), 146, 104, 1, 100);
        Text(dc, m.Unit, Display500, 15, UnitB, 238, 100, 1);
        Text(dc, m.Sub, Display500, 14, SubB, 238, 176, 1, 224);
    }

    /// <summary>A heading card turned by the heading, with the bug, and an inbound wind arrow when a wind is known.</summary>
    private void Dial(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // A known wind shrinks the card from radius 68 to 58 so the wind arrow fits outside the
        // ring.
        bool wind = double.IsFinite(m.WindFrom);
        double cy = wind ? 84 : 92, r = wind ? 58 : 68, labelR = wind ? 40 : 46, boxW = wind ? 25 : 30, boxH = wind ? 13 : 16;
        double hdg = double.IsFinite(m.Num) ? m.Num : 0;
        dc.DrawEllipse(null, new System.Windows.Media.Pen(TrackB, 1), new Point(124, cy), r, r);
        var cardinals = new Dictionary<int, string> { [0] = "N", [90] = "E", [180] = "S", [270] = "W" };
        for (int deg = 0; deg < 360; deg += 5)
        {
            // Subtracting the heading turns the card, and subtracting 90 moves zero to the top.
            // With a heading of 90, the 90 mark gets angle −90 and so "E" sits at the top.
            double ang = (deg - hdg - 90) * Deg;
            // Tick length shows the grade: 30-degree marks are long and bold, 10-degree marks 7
            // px, and 5-degree marks 4 px.
            double len = deg % 30 == 0 ? (wind ? 10 : 12) : deg % 10 == 0 ? 7 : 4;
            dc.DrawLine(new System.Windows.Media.Pen(deg % 30 == 0 ? TextB : SubB, deg % 30 == 0 ? 2 : 1),
                new Point(124 + Math.Cos(ang) * r, cy + Math.Sin(ang) * r),
                new Point(124 + Math.Cos(ang) * (r - len), cy + Math.Sin(ang) * (r - len)));
            if (deg % 30 == 0)
            {
                bool named = cardinals.TryGetValue(deg, out var letter);
                // The cardinal points get letters in the accent; the other 30-degree marks show
                // the degrees divided by 10, so 120 reads "12".
                Centred(dc, named ? letter! : (deg / 10).ToString(CultureInfo.InvariantCulture), Display600,
                    named ? (wind ? 15 : 17) : (wind ? 12 : 14), named ? _accentB : UnitB,
                    124 + Math.Cos(ang) * labelR, cy + Math.Sin(ang) * labelR);
            }
        }
        if (double.IsFinite(m.Bug))
        {
            // The bug is a triangle whose base lies 2 px outside the ring and whose tip points 10
            // px inside it; side is the direction square to the radius, used to spread the base.
            double ang = (m.Bug - hdg - 90) * Deg, side = ang + Math.PI / 2;
            double bx = 124 + Math.Cos(ang) * (r + 2), by = cy + Math.Sin(ang) * (r + 2);
            dc.DrawGeometry(BugB, null, Poly(new Point(bx + Math.Cos(side) * 7, by + Math.Sin(side) * 7),
                new Point(124 + Math.Cos(ang) * (r - 10), cy + Math.Sin(ang) * (r - 10)),
                new Point(bx - Math.Cos(side) * 7, by - Math.Sin(side) * 7)));
        }
        if (wind)
        {
            double ang = (m.WindFrom - hdg - 90) * Deg, side = ang + Math.PI / 2;
            // The arrow's line runs inward from r + 22 to r + 11, and its head's tip rests at r +
            // 4, so the arrow points toward the centre from the side the wind comes from.
            double tail = r + 22, tip = r + 4, head = tip + 12;
            var start = new Point(124 + Math.Cos(ang) * tail, cy + Math.Sin(ang) * tail);
            var end = new Point(124 + Math.Cos(ang) * (head - 1), cy + Math.Sin(ang) * (head - 1));
            var point = new Point(124 + Math.Cos(ang) * tip, cy + Math.Sin(ang) * tip);
            dc.DrawLine(new System.Windows.Media.Pen(WarnB, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, start, end);
            dc.DrawGeometry(WarnB, null, Poly(point,
                new Point(124 + Math.Cos(ang) * head + Math.Cos(side) * 6.5, cy + Math.Sin(ang) * head + Math.Sin(side) * 6.5),
                new Point(124 + Math.Cos(ang) * head - Math.Cos(side) * 6.5, cy + Math.Sin(ang) * head - Math.Sin(side) * 6.5)));
        }
        // The fixed lubber mark at the top points down onto the card: inside the ring when there
        // is wind, above it otherwise.
        dc.DrawGeometry(_accentB, null, wind
            ? Poly(new Point(124, cy - r + 11), new Point(118, cy - r + 1), new Point(130, cy - r + 1))
            : Poly(new Point(124, cy - r - 2), new Point(118, cy - r - 12), new Point(130, cy - r - 12)));
        dc.DrawRoundedRectangle(_panelB, new System.Windows.Media.Pen(_accentB, 1.2), new Rect(124 - boxW, cy - boxH, boxW * 2, boxH * 2), 6, 6);
        Centred(dc, m.Value, Display700, wind ? 22 : 26, ToneBrush(m.Tone), 124, cy + 1);
        Text(dc, m.Sub, Display500, 14, SubB, 124, 180, .5, 224);
    }

    /// <summary>A 240-degree gauge: the track, the fill from the zero point to the value, the needle and tick labels.</summary>
    private void Arc(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // A max that is not above min is replaced by min + 1, so the angle map never divides by
        // zero.
        double mn = m.Min, mx = m.Max > m.Min ? m.Max : m.Min + 1;
        // Maps a value to 150 degrees plus its share of a 240-degree sweep, so the gauge runs
        // clockwise from lower left, over the top, to lower right. With min 0 and max 100, 50
        // lands at 270 degrees, straight up.
        double Ang(double v) => (150 + (Math.Clamp(v, mn, mx) - mn) / (mx - mn) * 240) * Deg;
        Point At(double v, double rr) => new(124 + Math.Cos(Ang(v)) * rr, 112 + Math.Sin(Ang(v)) * rr);
        var tone = ToneBrush(m.Tone);
        dc.DrawGeometry(null, new System.Windows.Media.Pen(TrackB, 8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            ArcPath(At(mn, 70), At(mx, 70), 70, true, true));
        double zero = Math.Clamp(m.Zero, mn, mx);
        if (double.IsFinite(m.Num))
        {
            double v = Math.Clamp(m.Num, mn, mx);
            // The fill is skipped when the value is within a thousandth of the range from the zero
            // point. Its large-arc flag is set when the two angles differ by more than 180
            // degrees, and it sweeps clockwise when the value is at or above zero.
            if (Math.Abs(v - zero) > (mx - mn) / 1000)
                dc.DrawGeometry(null, new System.Windows.Media.Pen(ReferenceEquals(tone, TextB) ? _accentB : tone, 8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                    ArcPath(At(zero, 70), At(v, 70), 70, Math.Abs(Ang(v) - Ang(zero)) > Math.PI, v >= zero));
            // The needle follows the clamped value, so a reading off either end rests on the stop.
            dc.DrawLine(new System.Windows.Media.Pen(TextB, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new Point(124, 112), At(v, 54));
        }
        foreach (var tick in m.Ticks)
        {
            var p = At(tick.At, 88);
            Centred(dc, tick.Text, Display600, 14, SubB, p.X, p.Y);
        }
        dc.DrawEllipse(TextB, null, new Point(124, 112), 6, 6);
        Text(dc, m.Value, Display700, 34, tone, 124, 156, .5, 220);
        Text(dc, string.Join(" · ", new[] { m.Unit, m.Sub }.Where(s => s.Length > 0)), Display500, 14, UnitB, 124, 178, .5, 230);
    }

    /// <summary>An attitude ball: sky and earth turned by the bank and shifted by the pitch, with the fixed wings.</summary>
    private void Horizon(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // Pitch is clamped to ±30 degrees and drawn at 3 px per degree, a shift of up to 90 px.
        double pitch = double.IsFinite(m.Pitch) ? Math.Clamp(m.Pitch, -30, 30) : 0;
        double bank = double.IsFinite(m.Bank) ? m.Bank : 0;
        dc.PushClip(new EllipseGeometry(new Point(124, 96), 80, 80));
        // The rotation is pushed before the pitch shift, so the shift runs along the banked
        // vertical, as on a real attitude ball.
        dc.PushTransform(new RotateTransform(-bank, 124, 96));
        dc.PushTransform(new TranslateTransform(0, pitch * 3));
        // The sky and earth rectangles are far larger than the 80 px circle, so no edge shows at
        // the largest shift at any bank angle.
        dc.DrawRectangle(SkyB, null, new Rect(-100, -260, 448, 356));
        dc.DrawRectangle(EarthB, null, new Rect(-100, 96, 448, 356));
        dc.DrawLine(new System.Windows.Media.Pen(TextB, 2), new Point(-100, 96), new Point(348, 96));
        foreach (int p in new[] { -10, -5, 5, 10 })
        {
            double half = Math.Abs(p) == 10 ? 30 : 18;
            // Ladder lines use the same 3 px per degree, so the 10-degree line sits 30 px from the
            // horizon.
            double y = 96 - p * 3;
            dc.DrawLine(new System.Windows.Media.Pen(TextB, 1.5), new Point(124 - half, y), new Point(124 + half, y));
            Centred(dc, Math.Abs(p).ToString(CultureInfo.InvariantCulture), Display600, 12, TextB, 124 + half + 10, y);
        }
        dc.Pop();
        dc.Pop();
        dc.Pop();
        dc.DrawEllipse(null, new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(128, 43, 217, 223)), 1.5), new Point(124, 96), 80, 80);
        var wings = new System.Windows.Media.Pen(WarnB, 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        dc.DrawGeometry(null, wings, Geometry.Parse("M 78 96 H 108 L 116 104 M 170 96 H 140 L 132 104"));
        dc.DrawEllipse(WarnB, null, new Point(124, 96), 3, 3);
        Text(dc, m.Value, Display600, 15, UnitB, 12, 184, 0, 110);
        Text(dc, m.Sub, Display500, 15, SubB, 236, 184, 1, 120);
    }

    /// <summary>A turn coordinator: the standard-rate marks, the aircraft turned by the rate, and the slip ball.</summary>
    private void Slip(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // A half circle of radius 70 over centre (124, 96); the marks drawn after it sit on its
        // ends, level and then turned ±20 degrees.
        dc.DrawGeometry(null, new System.Windows.Media.Pen(TrackB, 1.5), Geometry.Parse("M 54 96 A 70 70 0 0 1 194 96"));
        dc.DrawLine(new System.Windows.Media.Pen(SubB, 2), new Point(54, 96), new Point(40, 96));
        dc.DrawLine(new System.Windows.Media.Pen(SubB, 2), new Point(194, 96), new Point(208, 96));
        // The marks turned by ±20 degrees are the standard-rate marks the aircraft lines up with.
        dc.PushTransform(new RotateTransform(-20, 124, 96));
        dc.DrawLine(new System.Windows.Media.Pen(TextB, 3), new Point(54, 96), new Point(40, 96));
        dc.Pop();
        dc.PushTransform(new RotateTransform(20, 124, 96));
        dc.DrawLine(new System.Windows.Media.Pen(TextB, 3), new Point(194, 96), new Point(208, 96));
        dc.Pop();
        Text(dc, "L", Display600, 14, SubB, 30, 136);
        Text(dc, "R", Display600, 14, SubB, 210, 136);
        // A rate of 3 turns the aircraft 20 degrees, onto the rate marks; 1.5 gives 10 degrees,
        // and the tilt is clamped to ±30.
        double turn = double.IsFinite(m.Rate) ? Math.Clamp(m.Rate / 3 * 20, -30, 30) : 0;
        dc.PushTransform(new RotateTransform(turn, 124, 96));
        dc.DrawGeometry(null, new System.Windows.Media.Pen(WarnB, 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            Geometry.Parse("M 66 96 H 112 M 136 96 H 182 M 124 84 V 90"));
        dc.DrawEllipse(WarnB, null, new Point(124, 96), 6, 6);
        dc.Pop();
        dc.DrawRoundedRectangle(Theme.Brush(System.Windows.Media.Color.FromArgb(31, 143, 163, 177)),
            new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(128, 143, 163, 177)), 1), new Rect(70, 124, 108, 26), 13, 13);
        dc.DrawLine(new System.Windows.Media.Pen(TextB, 1.5), new Point(111, 124), new Point(111, 150));
        dc.DrawLine(new System.Windows.Media.Pen(TextB, 1.5), new Point(137, 124), new Point(137, 150));
        // The ball moves 48 px per unit of Ball, clamped to ±1; the two lines at 111 and 137 mark
        // its centred position.
        double ball = 124 + (double.IsFinite(m.Ball) ? Math.Clamp(m.Ball, -1, 1) : 0) * 48;
        dc.DrawEllipse(TextB, null, new Point(ball, 137), 10, 10);
        Text(dc, (m.Value + " " + m.Unit).Trim(), Display600, 15, UnitB, 12, 184, 0, 110);
        Text(dc, m.Sub, Display500, 14, SubB, 236, 184, 1, 120);
    }

    /// <summary>The radar picture at full size, with the target named and its distance below.</summary>
    private void Radar(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // Radius 73.9 is the full-size reference that RadarPicture compares against to pick its
        // glyph scale.
        RadarPicture(dc, m, 124, 80, 73.9, 5, true);
        double w = Text(dc, m.Value, Display600, 22, TextB, 14, 178, 0, 110);
        if (m.Value != "---" && m.Unit.Length > 0) Text(dc, m.Unit, Display500, 12, UnitB, 14 + w + 3, 178, 0, 30);
        Text(dc, m.Sub, Display600, 13, Tone(m.Tone == "" ? "sub" : m.Tone), 234, 178, 1, 140);
    }

    /// <summary>Range rings around the own aircraft and a dot at the target's bearing and scaled distance; a target
    /// beyond the range sits hollow on the outer ring.</summary>
    private void RadarPicture(System.Windows.Media.DrawingContext dc, WidgetModel m, double cx, double cy, double r, double dot, bool named)
    {
        dc.DrawEllipse(null, new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(64, 242, 241, 238)), 1), new Point(cx, cy), r, r);
        dc.DrawEllipse(null, new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(46, 242, 241, 238)),1){DashStyle = new DashStyle([3,3],0)},new Point(cx,cy),r/2,r/2);
        var lines = new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(31, 242, 241, 238)), 1);
        dc.DrawLine(lines, new Point(cx,cy-r),new Point(cx,cy+r));
        dc.DrawLine(lines, new Point(cx-r,cy),new Point(cx+r,cy));
        // The own-aircraft glyph is drawn at 0.7 scale once the radius is under half the full-size
        // 73.9; the small (19.4) and medium (35.2) pictures both use it.
        var scale = r/73.9<.5 ? .7:1;
        dc.DrawGeometry(Theme.Brush(System.Windows.Media.Color.FromRgb(242, 241, 238)), null, Poly(new Point(cx, cy - 7 * scale), new Point(cx + 5 * scale, cy + 6 * scale), new Point(cx, cy + 3 * scale), new Point(cx - 5 * scale, cy + 6 * scale)));
        if (!double.IsFinite(m.Num) || !double.IsFinite(m.Pointer)) return;
        // Num is the distance and Max the outer-ring range, with 1 used when Max is not positive.
        // With Max 10 and Num 5, the dot sits half-way out.
        double scaleMax = m.Max > 0 ? m.Max : 1;
        double range = m.Num / scaleMax;
        double dist = Math.Min(1, range) * r;
        double pitch = m.Pointer * Deg;
        // Pointer is the bearing in degrees clockwise from up, so sin gives x and −cos gives y: a
        // bearing of 90 with half range puts the dot r / 2 to the right.
        double tx = cx + Math.Sin(pitch) * dist, ty = cy - Math.Cos(pitch) * dist;
        // A range fraction above 1 keeps the dot pinned to the ring by the Math.Min above, and
        // draws it hollow to show it is off scale.
        if (range > 1) dc.DrawEllipse(_panelB, new System.Windows.Media.Pen(_accentB, 2), new Point(tx, ty), dot, dot);
        else dc.DrawEllipse(_accentB, null, new Point(tx, ty), dot, dot);
        if (named && m.Tag.Length > 0)
        {
            // The name flips to the dot's left when the dot is more than 0.3 r right of centre,
            // keeping it inside the picture.
            bool right = tx > cx + r * .3;
            Text(dc, m.Tag, Display700, 12, TextB, right ? tx - 9 : tx + 9, ty - 5, right?1:0, 100);
        }
    }

    /// <summary>The formation slot at full size: the two-axis box, a height rail beside it, and the readings below.</summary>
    private void Slot(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // The box spans y −2 to 144, and the height rail beside it uses the same top and height.
        SlotBox(dc, m, 14, -2, 146);
        const double top = -2;
        dc.DrawRoundedRectangle(Theme.Brush(System.Windows.Media.Color.FromArgb(36, 242, 241, 238)), null, new Rect(177, top, 4, 146), 2, 2);
        dc.DrawRectangle(_accentB, null, new Rect(173, top + 72, 12, 2));
        var tone = Tone(m.Tone);
        // Gs moves the height dot up to 66 px above or below the rail's centre mark, clamped to
        // ±1.
        if (double.IsFinite(m.Gs)) dc.DrawEllipse(tone, null, new Point(179, top + 73+Math.Clamp(m.Gs,-1,1)*66), 5, 5);
        Text(dc, "high", Display600, 12, SubB, 194, top + 11, 0, 50);
        // The low reading takes the tone only once the height is off by more than .27.
        var lowW = m.Rows.Count > 2 ? m.Rows[2].Value : "";
        // Rows are read by position: 0 is the distance back, 1 the side reading, and 2 the height
        // reading shown by the rail. A missing row draws nothing.
        Text(dc, lowW, Display600, 12, double.IsFinite(m.Gs) && Math.Abs(m.Gs) > .27 ? tone : SubB, 194, top + 79, 0, 50);
        Text(dc, m.Rows.Count > 0 ? m.Rows[0].Value + " back" : "", Display600, 18, tone, 14, 180, 0, 140);
        Text(dc, m.Rows.Count > 1 ? m.Rows[1].Value : "", Display600, 18, TextB, 234, 180, 1, 90);
    }

    /// <summary>The slot's two-axis box on its own: frame, cross, the dashed target square and the position dot.</summary>
    private void SlotBox(System.Windows.Media.DrawingContext dc, WidgetModel m, double x, double y, double size)
    {
        // The dashed target square's side is 24 % of the box, centred on the cross.
        double center = size / 2, half = size * .24;
        dc.DrawRoundedRectangle(null, new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(46, 242, 241, 238)), 1), new Rect(x + 1, y + 1, size - 2, size - 2), 6, 6);
        var axis = new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(36, 242, 241, 238)), 1);
        dc.DrawLine(axis, new Point(x + center, y + 4), new Point(x + center, y + size - 4));
        dc.DrawLine(axis, new Point(x + 4, y + center), new Point(x + size - 4, y + center));
        dc.DrawRoundedRectangle(_accentSoftB, new System.Windows.Media.Pen(_accentB, 1) { DashStyle = new DashStyle([3, 2], 0) }, new Rect(x + center - half / 2, y + center - half / 2, half, half), 3, 3);
        if (!double.IsFinite(m.Loc) || !double.IsFinite(m.Gs)) return;
        // The two readings are independent axes, so each is clamped on its own.
        var half2 = center - Math.Max(3, size / 25) - 3;
        // The dot's reach is the half-size minus its own radius and 3 px, so at ±1 it stays inside
        // the frame. With size 146, the radius is 5.84 and the reach 64.16.
        dc.DrawEllipse(Tone(m.Tone), null, new Point(x + center + Math.Clamp(m.Loc, -1, 1) * half2,
            y + center + Math.Clamp(m.Gs, -1, 1) * half2), Math.Max(3, size / 25), Math.Max(3, size / 25));
    }

    /// <summary>Up to three centred bars with their initials.</summary>
    private void SmallBars(System.Windows.Media.DrawingContext dc, WidgetModel m, Size sz)
    {
        Text(dc, m.Label.ToUpperInvariant(), Mono, 9, _accentB, 10, 16, 0, 100, .08);
        for (int i = 0; i < Math.Min(3, m.Bars.Count); i++)
        {
            var bar = m.Bars[i];
            // Rows are 11 px apart, and each shows only the first letter of its key.
            double y = 20 + i * 11;
            Text(dc, bar.Key.Length > 0 ? bar.Key.Substring(0, 1) : "", Display600, 10, UnitB, 10, y + 6, 0, 14);
            CentredBar(dc, bar, 26, y + 2, 86, 4);
        }
    }

    /// <summary>Up to three centred bars with short names and their values.</summary>
    private void MediumBars(System.Windows.Media.DrawingContext dc, WidgetModel m, Size sz)
    {
        Text(dc, m.Label.ToUpperInvariant(), Mono, 10, _accentB, 14, 24, 0, 220, .08);
        for (int i = 0; i < Math.Min(3, m.Bars.Count); i++)
        {
            var bar = m.Bars[i];
            double y = 34 + i * 24;
            // Keys longer than 4 characters are cut to 3, or to 4 when they start with "Elev":
            // "Aileron" becomes "Ail", "Elevator" becomes "Elev", and "Rudder" becomes "Rud".
            var key = bar.Key.Length > 4 ? bar.Key.Substring(0, bar.Key.StartsWith("Elev") ? 4 : 3) : bar.Key;
            Text(dc, key, Display600, 13, UnitB, 14, y + 12, 0, 40);
            CentredBar(dc, bar, 56, y + 6, 120, 6);
            // "Neutral" shows as "0", and degree signs are dropped to fit the 58 px column.
            var value = bar.Value == "Neutral" ? "0" : bar.Value.Replace("°", "");
            Text(dc, value, Display600, 14, TextB, sz.Width - 14, y + 13, 1, 58);
        }
    }

    /// <summary>A bar's track with a mid tick and the fill growing from the centre to its fraction.</summary>
    private void CentredBar(System.Windows.Media.DrawingContext dc, WidgetBar b, double x, double y, double w, double h)
    {
        dc.DrawRoundedRectangle(Theme.Brush(System.Windows.Media.Color.FromArgb(64, 143, 163, 177)), null, new Rect(x, y, w, h), h / 2, h / 2);
        double mid = x + w / 2;
        dc.DrawRectangle(SubB, null, new Rect(mid - 1, y - 2, 2, h + 4));
        if (!double.IsFinite(b.Fraction)) return;
        // The fraction runs 0..1 with 0.5 at the mid tick; the fill runs from the centre to the
        // fraction, on whichever side it lies.
        double tx = x + w * Math.Clamp(b.Fraction, 0, 1);
        double l = Math.Min(tx, mid), r = Math.Max(tx, mid);
        // A fill narrower than 3 px is widened around its centre, so a neutral input still shows a
        // mark.
        if (r - l < 3) { l -= 1.5; r += 1.5; }
        dc.DrawRoundedRectangle(b.Tone == "plain" || b.Tone == "" ? UnitB : ToneBrush(b.Tone), null, new Rect(l, y, r - l, h), h / 2, h / 2);
    }

    /// <summary>The small size's thrust: the value, then up to four levers right-aligned against the panel's middle.</summary>
    private void SmallLevers(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        Text(dc, "THR", Mono, 9, _accentB, 10, 15, 0, 40, .08);
        bool reverse = m.Value == "REV";
        var lv = m.Levers;
        int shown = Math.Min(4, lv.Count);
        // The value gets 104 px when no levers are drawn, and 56 px when levers take the right
        // half.
        double maxW = shown == 0 ? 104 : 56;
        var head = Text(dc, m.Value, Display600, Fits(m.Value, Display600, 22, maxW - 14), reverse ? WarnB : ToneBrush(m.Tone), 10, 42, 0, maxW);
        if (m.Unit.Length > 0 && m.Value != "---") Text(dc, m.Unit, Display500, 11, SubB, 10 + head + 2, 42, 0, 14);
        if (shown == 0) return;
        // One or two levers are 12 px wide with 8 px gaps; three or four are 8 px wide with 4 px
        // gaps.
        double pitch = shown <= 2 ? 12 : 8, gap = shown <= 2 ? 8 : 4;
        // Right-aligned, so more levers grow to the left.
        double x0 = 112 - (shown * pitch + (shown - 1) * gap);
        // The group ends at x 112: four levers take 4 × 8 + 3 × 4 = 44 px and start at 68, while
        // two take 32 px and start at 80.
        for (int i = 0; i < shown; i++) Lever(dc, lv[i], x0 + i * (pitch + gap), 10, pitch, 38);
    }

    /// <summary>The medium size's thrust: up to four levers with their percentages, and the A/THR state on the right.</summary>
    private void MediumLevers(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        Text(dc, m.Label.ToUpperInvariant(), Mono, 10, _accentB, 14, 24, 0, 140, .08);
        // Choice 1 is shown as the A/THR state, lit green only when its tone is "good".
        var obst = ChoiceOf(m, 1);
        if (obst.Value != "---")
            Text(dc, "A/THR " + obst.Value.ToUpperInvariant(), Mono, 9, obst.Tone == "good" ? GoodB : SubB, 234, 24, 1, 80, .08);
        var lv = m.Levers;
        int shown = Math.Min(4, lv.Count);
        // With no levers, the sub line stands in, or "---" when the value is missing.
        if (shown == 0) { Text(dc, m.Value == "---" ? "---" : m.Sub, Display600, 16, SubB, 14, 70, 0, 220); return; }
        // The 220 px width is split evenly and each lever is centred in its share: two levers sit
        // at x 69 and 179.
        double pitch = 220.0 / shown;
        for (int i = 0; i < shown; i++)
        {
            double x = 14 + pitch * (i + .5);
            var v = lv[i];
            Lever(dc, v, x - 8, 32, 16, 54);
            // Lever values are percentages; below −1 they mean reverse and read "REV" in warn, and
            // otherwise they are rounded with negatives shown as 0.
            var text = !double.IsFinite(v) ? "---" : v < -1 ? "REV" : Math.Round(Math.Max(0, v)).ToString(CultureInfo.InvariantCulture);
            Centred(dc, text, Display600, 13, v < -1 ? WarnB : TextB, x, 99);
        }
    }

    /// <summary>One lever: a recess with a fill rising from the bottom, or a warn stripe at the base in reverse
    /// (below -1).  Under 1 pixel of fill draws nothing.</summary>
    private void Lever(System.Windows.Media.DrawingContext dc, double p, double x, double top, double w, double h)
    {
        dc.DrawRoundedRectangle(TrackB, null, new Rect(x, top, w, h), 3, 3);
        // A missing value leaves only the empty recess.
        if (!double.IsFinite(p)) return;
        if (p < -1)
            dc.DrawRoundedRectangle(WarnB, null, new Rect(x, top + h - 8, w, 8), 3, 3);
        else
        {
            // The fill height is the percentage of the lever's height: 50 on a 38 px lever gives
            // 19 px.
            double pct = Math.Clamp(p / 100, 0, 1) * h;
            if (pct >= 1) dc.DrawRoundedRectangle(UnitB, null, new Rect(x, top + h - pct, w, pct), 3, 3);
        }
    }

    /// <summary>The flap track: a baseline, one tick per stop, the lit part up to the current stop and the handle.</summary>
    private void FlapTrack(System.Windows.Media.DrawingContext dc, WidgetModel m, double x0, double x1, double y, double tick, double hw, double hh)
    {
        dc.DrawLine(new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(115, 143, 163, 177)), 2), new Point(x0, y), new Point(x1, y));
        // With no stops only the baseline is drawn, with no ticks or handle.
        if (m.Stops < 1) return;
        // Stops counts the intervals, so there are Stops + 1 ticks, and Stop is clamped onto them
        // when the handle is placed.
        double pitch = (x1 - x0) / m.Stops;
        for (int i = 0; i <= m.Stops; i++)
            dc.DrawLine(new System.Windows.Media.Pen(SubB, 1.5), new Point(x0 + i * pitch, y - tick), new Point(x0 + i * pitch, y + tick));
        // The lit line is drawn only when the handle has moved off the first tick.
        double handle = x0 + Math.Clamp(m.Stop, 0, m.Stops) * pitch;
        if (handle > x0)
            dc.DrawLine(new System.Windows.Media.Pen(UnitB, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new Point(x0, y), new Point(handle, y));
        dc.DrawRoundedRectangle(TextB, null, new Rect(handle - hw / 2, y - hh / 2, hw, hh), 2.5, 2.5);
    }

    /// <summary>The small size's flaps: label, the track, and the value on the right.</summary>
    private void SmallStops(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        Text(dc, "FLAPS", Mono, 9, _accentB, 10, 15, 0, 60, .08);
        FlapTrack(dc, m, 12, 78, 40, 5, 10, 16);
        Text(dc, m.Value, Display600, Fits(m.Value, Display600, 22, 30), TextB, 114, 45, 1, 32);
    }

    /// <summary>The medium size: the stop number, the track with its stop labels, and the spoiler bar below.</summary>
    private void MediumStops(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        Text(dc, m.Label.ToUpperInvariant(), Mono, 10, _accentB, 14, 24, 0, 150, .08);
        if (m.Stops >= 1)
        {
            // "of N" is right-aligned at 234, and the current stop number is placed just to its
            // left, using the width that was returned.
            var of = Text(dc, "of " + m.Stops.ToString(CultureInfo.InvariantCulture), Display600, 11, SubB, 234, 24, 1, 40);
            Text(dc, m.Stop.ToString(CultureInfo.InvariantCulture), Display600, 18, TextB, 234 - of - 4, 24, 1, 30);
        }
        else Text(dc, m.Value, Display600, 18, TextB, 234, 24, 1, 60);
        FlapTrack(dc, m, 24, 176, 48, 6, 12, 18);
        // Every stop is labelled while they are at least 14 px apart; closer, only the first, current and last.
        if (m.Stops >= 1)
        {
            // 152 px is the track's length from 24 to 176. With 5 stops the pitch is 30.4 and
            // every label is drawn; with 12 it is about 12.7, so only UP, the current stop and the
            // last are kept.
            double pitch = 152.0 / m.Stops;
            for (int i = 0; i <= m.Stops; i++)
            {
                if (!(pitch >= 14) && i != 0 && i != m.Stop && i != m.Stops) continue;
                Centred(dc, i == 0 ? "UP" : i.ToString(CultureInfo.InvariantCulture), Display600, 11,
                    i == m.Stop ? TextB : SubB, 24 + i * pitch, 67);
            }
        }
        var spoil = ChoiceOf(m, 1);
        Text(dc, "SPOIL", Mono, 9, _accentB, 14, 96, 0, 46, .08);
        dc.DrawRoundedRectangle(TrackB, null, new Rect(62, 89, 114, 6), 3, 3);
        // Bar 1 is the spoiler fraction; a missing or non-finite one counts as 0.
        var fill = m.Bars.Count > 1 && double.IsFinite(m.Bars[1].Fraction) ? Math.Clamp(m.Bars[1].Fraction, 0, 1) : 0;
        // A fill at or below 2 % is not drawn, and a visible one is at least 6 px wide so its
        // rounded ends fit.
        if (fill > 0.02) dc.DrawRoundedRectangle(WarnB, null, new Rect(62, 89, Math.Max(6, 114 * fill), 6), 3, 3);
        Text(dc, spoil.Value, Display600, 14, ToneBrush(spoil.Tone), 234, 97, 1, 52);
    }

    /// <summary>A plain circle, for the lamp markers.</summary>
    private static Geometry Arc(double cx, double cy, double r) => new EllipseGeometry(new Point(cx, cy), r, r);

    /// <summary>
    /// The accent is the default here, so untoned status text takes the panel's colour; "sub" asks
    /// explicitly for the muted brush.
    /// </summary>
    private System.Windows.Media.Brush Tone(string? tone) => tone switch { "good" => GoodB, "warn" => WarnB, "bad" => BadB, "sub" => SubB, _ => _accentB };

    private void State(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        var lamps = m.Lamps;
        for (int i = 0; i < Math.Min(6, lamps.Count); i++)
        {
            var lp = lamps[i];
            // Lamps fill a three-column grid, 76 px across and 52 px down, and only the first six
            // are drawn.
            double x = 14 + i % 3 * 76, y = 12 + i / 3 * 52;
            // Each tone gives text, border and fill together; unknown tones draw as an unlit lamp.
            var (text, border, fill) = lp.Tone switch
            {
                "on" => (_accentB, _accentB, _accentSoftB),
                "good" => (GoodB, GoodB, Theme.Brush(System.Windows.Media.Color.FromArgb(31, 74, 222, 128))),
                "warn" => (WarnB, WarnB, Theme.Brush(System.Windows.Media.Color.FromArgb(36, 245, 184, 61))),
                "bad" => (BadB, BadB, Theme.Brush(System.Windows.Media.Color.FromArgb(41, 255, 92, 108))),
                _ => (SubB, OffEdge, OffFill)
            };
            dc.DrawRoundedRectangle(fill, new System.Windows.Media.Pen(border, 1), new Rect(x + .5, y + .5, 67, 43), 6, 6);
            Text(dc, lp.Key, Display700, 15, text, x + 34, y + 20, .5, 62);
            Text(dc, lp.Value, Display500, 12, text, x + 34, y + 35, .5, 62);
        }
        Text(dc, m.Value, Display700, 24, ToneBrush(m.Tone), 14, 146, 0, 220);
        Text(dc, m.Sub, Display500, 14, SubB, 14, 174, 0, 220);
    }

    /// <summary>Bar labels left aligned over right aligned values, a rounded track per bar — or, for a centred bar,
    /// a mid-track tick with the fill growing from the centre.</summary>
    private void Bars(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        var w = Text(dc, m.Value, Display700, 36, ToneBrush(m.Tone), 14, 40, 0, 170);
        if (m.Unit.Length > 0) Text(dc, m.Unit, Display500, 15, UnitB, 14 + w + 6, 40, 0, 0);
        double y = 56;
        foreach (var b in m.Bars.Take(3))
        {
            Text(dc, b.Key, Display600, 14, UnitB, 14, y + 14, 0, 120);
            Text(dc, b.Value, Display600, 14, TextB, 234, y + 14, 1, 100);
            dc.DrawRoundedRectangle(Theme.Brush(System.Windows.Media.Color.FromArgb(64, 143, 163, 177)), null, new Rect(14, y + 20, 220, 8), 4, 4);
            // "plain" uses the unit colour, another non-empty tone uses ToneBrush, and an empty
            // tone uses the accent.
            var fillB = b.Tone == "plain" ? UnitB : b.Tone.Length > 0 ? ToneBrush(b.Tone) : _accentB;
            if (b.Centred)
            {
                dc.DrawRectangle(SubB, null, new Rect(123, y + 17, 2, 14));
                if (double.IsFinite(b.Fraction))
                {
                    double tx = 14 + 220 * Math.Clamp(b.Fraction, 0, 1), mid = 124;
                    double l = Math.Min(tx, mid), r = Math.Max(tx, mid);
                    // A centred fill narrower than 4 px is widened by 2 px on each side, so zero
                    // still shows.
                    if (r - l < 4) { l -= 2; r += 2; }
                    dc.DrawRoundedRectangle(fillB, null, new Rect(l, y + 20, r - l, 8), 4, 4);
                }
            }
            else
            {
                double pos = double.IsFinite(b.Fraction) ? Math.Clamp(b.Fraction, 0, 1) : 0;
                // A left-growing fill is at least 8 px wide once it is above zero, which keeps its
                // 4 px corners round.
                if (pos > 0) dc.DrawRoundedRectangle(fillB, null, new Rect(14, y + 20, Math.Max(8, 220 * pos), 8), 4, 4);
            }
            y += 40;
        }
        Text(dc, m.Sub, Display500, 14, SubB, 14, 180, 0, 220);
    }

    /// <summary>A bar's fraction, or NaN when the bar is absent or has no value yet.</summary>
    private static double BarAt(WidgetModel m, int i) => i >= m.Bars.Count || !double.IsFinite(m.Bars[i].Fraction)
        ? double.NaN : m.Bars[i].Fraction;

    /// <summary>The stick box: an inset frame with its centring cross, a line from the centre and a dot where the
    /// stick is.</summary>
    private void StickBox(System.Windows.Media.DrawingContext dc, WidgetModel m, double x, double y, double size, double dot)
    {
        dc.DrawRoundedRectangle(BoxFillB, BoxLine, new Rect(x, y, size, size), 6, 6);
        dc.DrawLine(BoxLine, new Point(x + size / 2, y + 4), new Point(x + size / 2, y + size - 4));
        dc.DrawLine(BoxLine, new Point(x + 4, y + size / 2), new Point(x + size - 4, y + size / 2));
        // Bar 0 drives the vertical axis and bar 1 the horizontal one, both as fractions with 0.5
        // at the centre; either one missing hides the line and the dot.
        double pitch = BarAt(m, 0), roll = BarAt(m, 1);
        if (!double.IsFinite(roll) || !double.IsFinite(pitch)) return;
        double half = size / 2 - dot - 2;
        // (f × 2 − 1) maps 0..1 to −1..1 of the reach. In the controls box (size 104, dot 7) the
        // reach is 43, so a roll of 0.75 moves the dot 21.5 px right.
        var p = new Point(x + size / 2 + (roll * 2 - 1) * half, y + size / 2 + (pitch * 2 - 1) * half);
        // The soft accent brush changes object only when SetLook runs, so the frozen pen is
        // rebuilt at most once per look.
        if (_stickPen is null || _stickPen.Brush != _accentSoftB) _stickPen = FrozenPen(new System.Windows.Media.Pen(_accentSoftB, 2));
        dc.DrawLine(_stickPen, new Point(x + size / 2, y + size / 2), p);
        dc.DrawEllipse(_accentB, null, p, dot, dot);
    }

    /// <summary>Half-filled track with a mid tick, filled from the centre to the fraction.</summary>
    private void CentredBar(System.Windows.Media.DrawingContext dc, double f, double x, double y, double w, double h)
    {
        dc.DrawRoundedRectangle(BarTrackB, null, new Rect(x, y, w, h), h / 2, h / 2);
        dc.DrawRectangle(SubB, null, new Rect(x + w / 2 - 1, y - 3, 2, h + 6));
        if (!double.IsFinite(f)) return;
        double tx = x + w * Math.Clamp(f, 0, 1), mid = x + w / 2;
        double l = Math.Min(tx, mid), r = Math.Max(tx, mid);
        // Like the WidgetBar overload, but always filled in the accent and widened to at least 4
        // px.
        if (r - l < 4) { l -= 2; r += 2; }
        dc.DrawRoundedRectangle(_accentB, null, new Rect(l, y, r - l, h), h / 2, h / 2);
    }

    /// <summary>A vertical bar: a plain track with its fill rising from the bottom — throttles and brakes.</summary>
    private void UpBar(System.Windows.Media.DrawingContext dc, double f, double x, double y, double w, double h, System.Windows.Media.Brush fill)
    {
        dc.DrawRoundedRectangle(BarTrackB, null, new Rect(x, y, w, h), 3, 3);
        // Values at or below 0.005 draw only the track.
        if (!double.IsFinite(f) || f <= .005) return;
        // A visible fill is at least 4 px high.
        double fh = Math.Max(4, h * Math.Clamp(f, 0, 1));
        dc.DrawRoundedRectangle(fill, null, new Rect(x, y + h - fh, w, fh), 3, 3);
    }

    /// <summary>The control inputs: stick box and rudder bar on the left, throttle levers and the two brakes on
    /// the right.</summary>
    private void Controls(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        StickBox(dc, m, 14, 8, 104, 7);
        CentredBar(dc, BarAt(m, 2), 14, 124, 104, 8);
        Text(dc, "RUDDER", Mono, 9, SubB, 14, 150, 0, 0, .08);
        // Up to four throttle columns, followed by two brake columns.
        int levers = Math.Min(4, m.Levers.Count);
        int count = levers + 2;
        double gap = 7;
        // Columns share 98 px with 7 px gaps, capped at 16 px wide: two levers give four columns
        // of 16, and four levers give six columns of 10.5.
        double barW = Math.Min(16, (98 - gap * (count - 1)) / count);
        double x0 = 234 - (count * barW + (count - 1) * gap);
        for (int i = 0; i < levers; i++)
        {
            double v = m.Levers[i];
            double x = x0 + i * (barW + gap);
            // Lever percentages become fractions, with negatives treated as 0; below −1 the colour
            // switches to warn.
            UpBar(dc, double.IsFinite(v) ? Math.Max(0, v) / 100 : double.NaN, x, 8, barW, 104, v < -1 ? WarnB : UnitB);
            Centred(dc, (i + 1).ToString(CultureInfo.InvariantCulture), Mono, 10, SubB, x + barW / 2, 124);
        }
        // Bars 3 and 4 are the left and right brakes, placed after the levers.
        for (int k = 0; k < 2; k++)
        {
            double x = x0 + (levers + k) * (barW + gap);
            UpBar(dc, BarAt(m, 3 + k), x, 8, barW, 104, WarnB);
            Centred(dc, k == 0 ? "L" : "R", Mono, 10, SubB, x + barW / 2, 124);
        }
        if (levers > 0) Text(dc, "THR", Mono, 9, SubB, x0, 150, 0, 0, .08);
        Text(dc, "BRAKES", Mono, 9, SubB, 234, 150, 1, 0, .08);
        Text(dc, m.Sub, Display500, 13, TextB, 14, 176, 0, 220);
    }

    /// <summary>The small size's stick: the value beside a small stick box.</summary>
    private void SmallStick(System.Windows.Media.DrawingContext dc, WidgetModel m, Size sz)
    {
        var t = m.Shown;
        Text(dc, "STICK", Mono, 9, _accentB, 10, 18, 0, 60, .08);
        Text(dc, t.Value, Display600, Fits(t.Value, Display600, 18, 62), ToneBrush(t.Tone), 10, 44, 0, 64);
        StickBox(dc, m, sz.Width - 8 - 42, 7, 42, 4);
    }

    /// <summary>The medium size's stick: the box, the rudder bar and the readings beside them.</summary>
    private void MediumStick(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        Text(dc, m.Label.ToUpperInvariant(), Mono, 10, _accentB, 14, 24, 0, 220, .08);
        StickBox(dc, m, 14, 32, 70, 5);
        CentredBar(dc, BarAt(m, 2), 96, 94, 138, 6);
        Text(dc, m.Shown.Value, Display600, 18, TextB, 96, 58, 0, 138);
        Text(dc, m.Shown.Sub, Display500, 13, SubB, 96, 80, 0, 138);
    }

    /// <summary>The leaderboard: up to five rows with a medal or place ring, the name and the value.</summary>
    private void Board(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        var ranks = m.Ranks;
        if (ranks.Count == 0) { Text(dc, m.Value, Display700, 38, TextB, 14, 60, 0, 200); Text(dc, m.Sub, Display500, 14, SubB, 14, 90, 0, 220); return; }
        // Rows and their type step down with the count so five rows still fit.
        double rowH = ranks.Count <= 3 ? 54 : ranks.Count == 4 ? 44 : 37;
        // Rows are 54 px for up to three entries, 44 for four and 37 for five, so five rows take
        // 185 px.
        double top = 2;
        // Label, value and medal sizes drop once there are more than three rows.
        double fLabel = ranks.Count <= 3 ? 18 : 16, fValue = ranks.Count <= 3 ? 24 : 20, medalR = ranks.Count <= 3 ? 12 : 10.5;
        for (int i = 0; i < Math.Min(5, ranks.Count); i++)
        {
            var r = ranks[i];
            double cy = top + i * rowH + rowH / 2;
            if (i > 0) dc.DrawLine(new System.Windows.Media.Pen(FaintLineB, 1), new Point(14, top + i * rowH + .5), new Point(234, top + i * rowH + .5));
            // The top three wear medal colours.
            System.Windows.Media.Brush? medal = r.Rank switch { 1 => GoldB, 2 => SilverB, 3 => BronzeB, _ => null };
            if (medal is not null) dc.DrawEllipse(medal, MedalRim, new Point(26, cy), medalR, medalR);
            else dc.DrawEllipse(null, PlaceRim, new Point(26, cy), medalR - 1, medalR - 1);
            // Rank 0 gets a small accent dot instead of a number; ranks above 3 get a number
            // inside a plain ring.
            if (r.Rank == 0) dc.DrawEllipse(_accentB, null, new Point(26, cy), 3.5, 3.5);
            else Centred(dc, r.Rank.ToString(CultureInfo.InvariantCulture), Display700, ranks.Count <= 3 ? 14 : 12.5, medal is null ? SubB : MedalTextB, 26, cy);
            // The value is right-aligned with the row's right edge; the name gets what is left.
            double ny = cy + fLabel * .34;
            double uw = r.Unit.Length > 0 ? Text(dc, r.Unit, Display500, 12, UnitB, 234, ny, 1, 40) : 0;
            double vw = Text(dc, r.Value, Display700, Fits(r.Value, Display700, fValue, 84), ToneBrush(r.Tone), 234 - uw - (uw > 0 ? 4 : 0), ny + 1, 1, 84);
            // This is the room left for the name: with no unit and a 60 px value, 234 − 60 − 10 −
            // 46 leaves 118 px, and never less than 20.
            double nameRight = 234 - uw - (uw > 0 ? 4 : 0) - vw - 10 - 46;
            Text(dc, r.IsYou ? "You" : r.Name, Display600, fLabel, r.IsYou ? _accentB : TextB, 46, ny, 0,
                Math.Max(20, nameRight));
        }
    }

    /// <summary>The race arrow: a ring with an arrow pointing at the target, its name and distance below.</summary>
    private void RaceArrow(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // Row 2, when present, is shown at y −8, which is the caption line because of the 32 px
        // shift.
        var time = m.Rows.Count > 2 ? m.Rows[2].Value : "";
        if (time.Length > 0 && time != "---") Text(dc, time, Mono, 11, TextB, 234, -8, 1, 110);
        dc.DrawEllipse(null, new System.Windows.Media.Pen(TrackB, 2), new Point(124, 62), 56, 56);
        dc.DrawLine(new System.Windows.Media.Pen(SubB, 2.5), new Point(124, 4), new Point(124, 12));
        if (double.IsFinite(m.Pointer))
        {
            // The arrow is drawn pointing up and then turned by Pointer degrees about the ring's
            // centre.
            dc.PushTransform(new RotateTransform(m.Pointer, 124, 62));
            dc.DrawGeometry(_accentB, null, Poly(new Point(124, 14), new Point(154, 52), new Point(135, 52),
                new Point(135, 102), new Point(113, 102), new Point(113, 52), new Point(94, 52)));
            dc.Pop();
        }
        var tag = m.Tag.Length > 0 && m.Tag != "---" ? m.Tag : "";
        if (tag.Length > 0)
        {
            Text(dc, tag, Display700, Fits(tag, Display700, 24, 220), TextB, 124, 148, .5, 220);
            // Row 1 is added to the distance after a dot when it is not "---".
            var distance = m.Value == "---" ? ""
                : m.Value + " nm" + (m.Rows.Count > 1 && m.Rows[1].Value != "---" ? " · " + m.Rows[1].Value : "");
            Text(dc, distance, Display600, 16, SubB, 124, 174, .5, 220);
            return;
        }
        Text(dc, m.Sub, Display600, 15, SubB, 124, 160, .5, 220);
    }

    /// <summary>The value with an optional pointer, then up to three key/value rows.</summary>
    private void TextRows(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // A finite Pointer reserves 50 px on the right for a radius-20 compass.
        double pointer = double.IsFinite(m.Pointer) ? 50 : 0;
        double vw = Text(dc, m.Value, Display700, 38, ToneBrush(m.Tone), 14, 46, 0, 190 - pointer);
        if (m.Unit.Length > 0) Text(dc, m.Unit, Display500, 15, UnitB, 14 + vw + 6, 46, 0, Math.Max(1, 214 - vw - pointer));
        if (pointer > 0) Pointer(dc, m.Pointer, 212, 30, 20);
        double y = 58;
        foreach (var r in m.Rows.Take(3))
        {
            dc.DrawLine(new System.Windows.Media.Pen(FaintLineB, 1), new Point(14, y + .5), new Point(234, y + .5));
            double kw = Text(dc, r.Key, Display500, 14, SubB, 14, y + 25, 0, 110);
            // Each row's value is fitted and trimmed to the width its key leaves, 210 − key width.
            Text(dc, r.Value, Display600, Fits(r.Value, Display600, 20, 210 - kw), TextB, 234, y + 25, 1, 210 - kw);
            y += 36;
        }
    }

    /// <summary>The ILS at full size: the dotted scales, the fixed aircraft reference and the two deviation bars.</summary>
    private void Ils(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        dc.DrawRoundedRectangle(null, new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromArgb(89, 143, 163, 177)), 1), new Rect(54, 22, 140, 140), 8, 8);
        var dotsPen = new System.Windows.Media.Pen(UnitB, 1.5);
        // Full deflection is 60 px, so the dots at 30 and 60 mark half and full scale on both
        // axes.
        foreach (int i in new[] { -60, -30, 30, 60 })
        {
            dc.DrawEllipse(null, dotsPen, new Point(124 + i, 92), 4, 4);
            dc.DrawEllipse(null, dotsPen, new Point(124, 92 + i), 4, 4);
        }
        // The amber aircraft reference, then the green deviation bars.
        var needle = new System.Windows.Media.Pen(WarnB, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(needle, new Point(110, 92), new Point(138, 92));
        dc.DrawLine(needle, new Point(124, 78), new Point(124, 106));
        var bearNeedle = new System.Windows.Media.Pen(GoodB, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (double.IsFinite(m.Loc))
        {
            // Loc moves the vertical bar sideways, clamped to ±1.
            double x = 124 + Math.Clamp(m.Loc, -1, 1) * 60;
            dc.DrawLine(bearNeedle, new Point(x, 26), new Point(x, 158));
        }
        if (double.IsFinite(m.Gs))
        {
            double y = 92 + Math.Clamp(m.Gs, -1, 1) * 60;
            dc.DrawLine(bearNeedle, new Point(58, y), new Point(190, y));
        }
        Text(dc, m.Value == "---" ? "LOC ---" : ("LOC " + m.Value + " " + m.Unit).Trim(), Display600, 15, UnitB, 12, 184, 0, 110);
        Text(dc, m.Sub, Display500, 14, SubB, 236, 184, 1, 120);
    }


    /// <summary>
    /// Deviations under 0.125 in magnitude read green: 0.1 is good, 0.2 takes the accent.
    /// </summary>
    private System.Windows.Media.Brush NeedleB(double v) => Math.Abs(v) * 2 < .25 ? GoodB : _accentB;

    /// <summary>A deviation marker as a diamond.</summary>
    private void Diamond(System.Windows.Media.DrawingContext dc, System.Windows.Media.Brush b, double x, double y, double rx, double ry) =>
        dc.DrawGeometry(b, null, Poly(new Point(x, y - ry), new Point(x + rx, y), new Point(x, y + ry), new Point(x - rx, y)));

    /// <summary>The small ILS: the approach name, the DME, and two dotted scales with diamond markers.</summary>
    private void SmallNeedles(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // Choice 3 is the approach name and choice 2 the DME distance; missing ones read "---".
        var approach = ChoiceOf(m, 3).Value;
        Text(dc, approach is "---" or "" ? "ILS" : "ILS " + approach,
            Mono, 9, _accentB, 10, 15, 0, 90, .08);
        var dme = ChoiceOf(m, 2);
        var dw = Text(dc, dme.Value, Display600, 14, TextB, 10, 31, 0, 60);
        if (dme.Value != "---") Text(dc, "nm", Display500, 10, SubB, 10 + dw + 3, 31, 0, 20);
        var lat = new System.Windows.Media.Pen(SubB, 1.5);
        // The lateral scale is centred at x 56, with dots every 18 px; the vertical one is centred
        // at y 30, with dots every 8 px.
        foreach (int i in new[] { -36, -18, 18, 36 })
            dc.DrawEllipse(SubB, null, new Point(56 + i, 44), 1.8, 1.8);
        dc.DrawLine(lat, new Point(56, 39), new Point(56, 49));
        foreach (int i in new[] { -16, -8, 8, 16 })
            dc.DrawEllipse(SubB, null, new Point(112, 30 + i), 1.6, 1.6);
        dc.DrawLine(lat, new Point(107, 30), new Point(117, 30));
        if (double.IsFinite(m.Loc))
        {
            // The diamonds travel 36 px sideways and 16 px up or down at full deflection.
            double x = 56 + Math.Clamp(m.Loc, -1, 1) * 36;
            Diamond(dc, NeedleB(m.Loc), x, 44, 5, 6);
        }
        if (double.IsFinite(m.Gs))
        {
            double y = 30 + Math.Clamp(m.Gs, -1, 1) * 16;
            Diamond(dc, NeedleB(m.Gs), 112, y, 4.5, 5);
        }
    }

    /// <summary>The medium ILS: the dotted cross with both needles and the aircraft mark, and LOC/G/S/DME readings
    /// beside it.</summary>
    private void MediumNeedles(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        var approach = ChoiceOf(m, 3).Value;
        Text(dc, (approach is "---" or "" ? "Approach" : "Approach · " + approach).ToUpperInvariant(),
            Mono, 10, _accentB, 14, 24, 0, 220, .08);
        foreach (int i in new[] { -40, -20, 20, 40 })
            dc.DrawEllipse(SubB, null, new Point(70 + i, 66), 2, 2);
        foreach (int i in new[] { -26, -13, 13, 26 })
            dc.DrawEllipse(SubB, null, new Point(70, 66 + i), 2, 2);
        System.Windows.Media.Pen Bar(System.Windows.Media.Brush b) => new(b, 2.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (double.IsFinite(m.Loc))
        {
            double x = 70 + Math.Clamp(m.Loc, -1, 1) * 40;
            dc.DrawLine(Bar(NeedleB(m.Loc)), new Point(x, 34), new Point(x, 98));
        }
        if (double.IsFinite(m.Gs))
        {
            double y = 66 + Math.Clamp(m.Gs, -1, 1) * 26;
            dc.DrawLine(Bar(NeedleB(m.Gs)), new Point(24, y), new Point(116, y));
        }
        var armed = new System.Windows.Media.Pen(WarnB, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(armed, new Point(60, 66), new Point(80, 66));
        dc.DrawLine(armed, new Point(70, 66), new Point(70, 71));
        // Choices 0, 1 and 2 fill the LOC, G/S and DME rows in order, and only DME gets a unit
        // appended.
        var captions = new[] { "LOC", "G/S", "DME" };
        for (int i = 0; i < 3; i++)
        {
            var tile = ChoiceOf(m, i);
            double y = 47 + i * 24;
            Text(dc, captions[i], Mono, 9, _accentB, 140, y - 1, 0, 40, .08);
            var num = i == 2 && tile.Value != "---" ? tile.Value + " nm" : tile.Value;
            Text(dc, num, Display600, Fits(num, Display600, 16, 62), TextB, 234, y, 1, 62);
        }
    }

    /// <summary>
    /// Draws lamps at the three points given in order; medium labels them N, L and R.
    /// </summary>
    private void GearLamps(System.Windows.Media.DrawingContext dc, WidgetModel m, Point[] at, double r)
    {
        for (int i = 0; i < 3; i++)
        {
            var tone = i < m.Lamps.Count ? m.Lamps[i].Tone : "";
            // Only good, warn and bad tones light a lamp; any other tone, or a missing lamp, draws
            // a hollow ring.
            if (tone == "good" || tone == "warn" || tone == "bad")
                dc.DrawEllipse(ToneBrush(tone), null, at[i], r, r);
            else dc.DrawEllipse(null, new System.Windows.Media.Pen(SubB, 1.6), at[i], r - .8, r - .8);
        }
    }

    /// <summary>The small gear: the three lamps, the gear state beside them and the parking brake below it.</summary>
    private void SmallLamps(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        Text(dc, "GEAR", Mono, 9, _accentB, 10, 15, 0, 60, .08);
        GearLamps(dc, m, [new Point(30, 27), new Point(18, 42), new Point(42, 42)], 5.5);
        Text(dc, m.Value, Display600, Fits(m.Value, Display600, 20, 58), ToneBrush(m.Tone), 58, 36, 0, 58);
        // Choice 1 is the parking brake, shown lower-cased after "Park" and left out when missing.
        var park = ChoiceOf(m, 1).Value;
        if (park != "---") Text(dc, "Park " + park.ToLowerInvariant(), Display600, 10, SubB, 58, 49, 0, 58);
    }

    /// <summary>The medium gear: the labelled lamps and the GEAR/PARK/AUTOBRK readings.</summary>
    private void MediumLamps(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        Text(dc, m.Label.ToUpperInvariant(), Mono, 10, _accentB, 14, 24, 0, 220, .08);
        GearLamps(dc, m, [new Point(52, 46), new Point(32, 76), new Point(72, 76)], 9);
        Centred(dc, "N", Display600, 10, SubB, 52, 62);
        Centred(dc, "L", Display600, 10, SubB, 32, 94);
        Centred(dc, "R", Display600, 10, SubB, 72, 94);
        var readings = new[] { "GEAR", "PARK", "AUTOBRK" };
        for (int i = 0; i < 3; i++)
        {
            var r = ChoiceOf(m, i);
            double y = 47 + i * 24;
            Text(dc, readings[i], Mono, 9, _accentB, 108, y - 1, 0, 70, .08);
            Text(dc, r.Value, Display600, 16, ToneBrush(r.Tone), 234, y, 1, 60);
        }
    }

    /// <summary>The airport diagram: runways, taxiways with their centrelines, runway end plates, taxiway signs,
    /// stands, and the aircraft at the centre.</summary>
    private void AirportMap(System.Windows.Media.DrawingContext dc, WidgetModel m)
    {
        // The map sits 8 px in and 158 px tall, leaving the bottom line for the value.
        var rect = new Rect(8, 0, 232, 158);
        dc.PushClip(new System.Windows.Media.RectangleGeometry(rect, 6, 6));
        dc.DrawRectangle(MapBgB, null, rect);
        double cx = rect.X + rect.Width / 2, cy = rect.Y + rect.Height / 2;
        const double unitsPerNm = 0.38666666666666666;
        // Segment coordinates are scaled by the same factor as their widths; x runs right and y
        // runs up, hence the minus.
        Point px(double x, double y) => new(cx + x * unitsPerNm, cy - y * unitsPerNm);
        var lanePen = new Func<System.Windows.Media.Brush, double, System.Windows.Media.Pen>((b, w) =>
            { var p = new System.Windows.Media.Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round}; p.Freeze(); return p; });
        // Runway strips first, then the taxiway lanes, then their centrelines on top.
        foreach (var r in m.Segs.Where(s => s.Runway))
        {
            // Runways are at least 6 px wide and taxiways at least 3 px, so narrow ones still show
            // at this scale.
            double widthPx = Math.Max(6, r.WidthM * unitsPerNm);
            dc.DrawLine(new System.Windows.Media.Pen(RunwayB, widthPx), px(r.X1, r.Y1), px(r.X2, r.Y2));
            var stripe = new System.Windows.Media.Pen(MarkB, 1.2) { DashStyle = new DashStyle([6, 5], 0) };
            dc.DrawLine(stripe, px(r.X1, r.Y1), px(r.X2, r.Y2));
        }
        foreach (var s in m.Segs.Where(s => !s.Runway && !s.Parking))
        {
            double lw = Math.Max(3, s.WidthM * unitsPerNm);
            dc.DrawLine(lanePen(LaneB, lw), px(s.X1, s.Y1), px(s.X2, s.Y2));
        }
        // Centrelines are drawn in a second pass over the same taxiways, so no lane covers another
        // lane's line.
        var yellow = lanePen(CentreB, 1.1);
        foreach (var s in m.Segs.Where(s => !s.Runway && !s.Parking))
            dc.DrawLine(yellow, px(s.X1, s.Y1), px(s.X2, s.Y2));
        foreach (var s in m.Segs.Where(s => s.Runway))
        {
            // "16L|34R" is one runway: each end gets its own plate, 40 units beyond that end along the runway.
            var pair = s.Name.Split('|');
            for (int i = 0; i < 2 && i < pair.Length; i++)
            {
                if (pair[i].Length == 0) continue;
                double fromN, fromE, toN, toE;
                // The first name belongs to the (X1, Y1) end and the second to the (X2, Y2) end.
                if (i == 0) { fromN = s.X1; fromE = s.Y1; toN = s.X2; toE = s.Y2; }
                else { fromN = s.X2; fromE = s.Y2; toN = s.X1; toE = s.Y1; }
                // Clamping the length to at least 1 avoids dividing by zero for a runway with
                // matching ends.
                double runwayLength = Math.Max(1, Math.Sqrt((toN - fromN) * (toN - fromN) + (toE - fromE) * (toE - fromE)));
                // The plate goes 40 units past the named end, away from the other end, along the
                // runway's direction.
                var pt = px(fromN - (toN - fromN) / runwayLength * 40, fromE - (toE - fromE) / runwayLength * 40);
                // Only the name equal to the model's Tag gets the lit plate.
                bool mine = pair[i] == m.Tag;
                var width = Measure(pair[i], Mono, 9) + 8;
                var plate = new Rect(pt.X - width / 2, pt.Y - 7, width, 14);
                // The tagged runway's plate is lit in the accent; the others stay quiet.
                dc.DrawRoundedRectangle(mine ? Theme.TealBrush : PillOffB, null,
                    plate, 4, 4);
                Text(dc, pair[i], Mono, 9, mine ? Theme.Brush(Theme.OnTeal) : Theme.Brush(System.Windows.Media.Color.FromRgb(201, 211, 222)), pt.X, pt.Y + 3.5, .5);
            }
        }
        // One sign per taxiway name, on the first of its segments that is on the map and clear of other labels.
        var drawnLabels = new List<Rect>();
        static bool Overlaps(IEnumerable<Rect> placed, Rect q) { foreach (var p in placed) if (p.IntersectsWith(q)) return true; return false; }
        // Segments are grouped by name, so each taxiway name gets at most one sign.
        foreach (var group in m.Segs.Where(s => !s.Runway && !s.Parking && s.Name.Length > 0).GroupBy(s => s.Name))
            foreach (var s in group)
            {
                var sp = px((s.X1 + s.X2) / 2, (s.Y1 + s.Y2) / 2);
                // A segment whose midpoint falls outside the map is skipped, and the next segment
                // of that taxiway is tried.
                if (!rect.Contains(sp)) continue;
                var wpx = Measure(s.Name, Mono, 9) + 8;
                var lpt = new Rect(sp.X - wpx / 2, sp.Y - 7, wpx, 14);
                // A sign that would touch one already placed is skipped; the break below ends the
                // group after the first sign drawn.
                if (Overlaps(drawnLabels, lpt)) continue;
                drawnLabels.Add(lpt);
                dc.DrawRoundedRectangle(SignB, new System.Windows.Media.Pen(CentreB,1),
                    lpt, 3, 3);
                Text(dc, s.Name, Mono, 9, CentreB, sp.X, sp.Y + 3.5, .5);
                break;
            }
        // Stands are drawn after the signs, so their labels give way to signs already in
        // drawnLabels.
        foreach (var s in m.Segs.Where(s => s.Parking))
        {
            var sp = px(s.X1, s.Y1);
            if (!rect.Contains(sp)) continue;
            dc.DrawEllipse(StandB, null, sp, 2, 2);
            if (s.Name.Length == 0) continue;
            var wpx = Measure(s.Name, Mono, 8);
            var lpt = new Rect(sp.X - wpx / 2 - 1, sp.Y + 3, wpx + 2, 11);
            // A stand's label is also dropped when it would reach past the map's edge.
            if (Overlaps(drawnLabels, lpt) || !rect.Contains(lpt)) continue; drawnLabels.Add(lpt);
            Text(dc, s.Name, Mono, 8, StandTextB, sp.X, sp.Y + 12, .5);
        }
        if (double.IsFinite(m.Num))
        {
            // The aircraft at the centre, nose turned to its heading.
            var arrow = Poly(new Point(0, -9), new Point(6.5, 7), new Point(0, 3.5), new Point(-6.5, 7));
            // The arrow is built around (0, 0), so it is moved to the centre first and then turned
            // by Num degrees.
            dc.PushTransform(new TranslateTransform(cx, cy));
            dc.PushTransform(new RotateTransform(m.Num));
            dc.DrawGeometry(PlaneB, new System.Windows.Media.Pen(Theme.Brush(System.Windows.Media.Color.FromRgb(8, 16, 28)), 1.5), arrow);
            dc.Pop(); dc.Pop();
        }
        // With no segments, a note replaces the diagram; the sub text is used when one is given.
        if (m.Segs.Count == 0)
            Text(dc, m.Sub.Length > 0 ? m.Sub : "Taxiways show once you are at an airport", Display500, 12, SubB, cx, cy + 4, .5, 216);
        // Ends the map clip before the value is drawn below the map.
        dc.Pop();
        Text(dc, m.Value.ToUpperInvariant(), Display600, 13, TextB, 14, 180, 0, 220);
    }

    /// <summary>The moving map filling the large panel: land, water and borders from the world tiles, the route
    /// with its waypoints, other pilots, the own aircraft, and a scale bar.  Track-up when the map asks for it.</summary>
    private void MapLarge(System.Windows.Media.DrawingContext dc, WidgetModel m, Size sz)
    {
        var map = m.Map;
        double w = sz.Width, h = sz.Height;
        // The map is drawn instead of the usual ground, so it uses the transparency directly.
        double visible = _transparency / 100d;
        // At transparency 100 the map layer keeps 15 % opacity.
        dc.PushOpacity(1 - visible * .85); // the ground and the world fade with the transparency
        dc.DrawRectangle(SeaB, null, new Rect(0, 0, w, h));
        // A missing map, a non-finite position or a range that is not positive shows a waiting
        // note instead; the dimming layer is popped first.
        if (map is null || !double.IsFinite(map.Lat) || !double.IsFinite(map.Lon) || map.RangeNm <= 0)
        {
            dc.Pop();
            Text(dc, "MAP", Mono, 10, _accentB, 12, 20, 0, 0, .08);
            Text(dc, m.Sub.Length > 0 ? m.Sub : "Waiting for the sim", Display500, 13, SubB, w / 2, h / 2 + 4, .5, w - 24);
            return;
        }
        // In track-up the aircraft sits at 62 % of the height, giving more room ahead of it.
        double cx = w / 2, cy = map.TrackUp ? h * 0.62 : h / 2;
        // The range spans from the aircraft to 4 px short of the top: with cy 100 and a 12 nm
        // range, that is 8 px per nm.
        double pxPerNm = (cy - 4) / map.RangeNm;
        // f converts world units to pixels, using WorldMap's units per nm at this latitude.
        double upm = WorldMap.UnitsPerNm(map.Lat), f = pxPerNm / upm;
        // Track up rotates the chart under the plane by -track.
        double rot = map.TrackUp && double.IsFinite(map.Track) ? -map.Track : 0;
        var c = WorldMap.World(map.Lat, map.Lon);
        // The view matrix moves the aircraft to the origin, scales to pixels, turns the chart and
        // then moves it to the screen anchor; later passes use the same matrix.
        var view = System.Windows.Media.Matrix.Identity;
        view.Translate(-c.X, -c.Y);
        view.Scale(f, f);
        view.Rotate(rot);
        view.Translate(cx, cy);
        int maxZoom = WorldMap.MaxZoom;
        if (maxZoom >= 0)
        {
            // Picks the zoom whose tiles span between 256 and 512 px on screen. With f = 16,
            // log2(16 × 256 / 512) = 3, so z is 3, within 0..MaxZoom.
            int z = (int)Math.Clamp(Math.Ceiling(Math.Log2(f * 256 / 512)), 0, maxZoom);
            // The world is 256 units across, so a tile at zoom z covers 256 / 2^z units: 32 at
            // zoom 3, which is 512 px at f 16.
            double ts = 256.0 / (1 << z);
            // Using the diagonal as the reach in every direction covers the panel at any track-up
            // rotation.
            double reach = Math.Sqrt(w * w + h * h) / f; // the panel's diagonal, in world units
            int x0 = (int)Math.Floor((c.X - reach) / ts), x1 = (int)Math.Floor((c.X + reach) / ts);
            // Rows are clamped to the grid's 0..2^z − 1, while columns are not clamped; tiles
            // WorldMap.Get does not return are skipped.
            int y0 = Math.Max(0, (int)Math.Floor((c.Y - reach) / ts)), y1 = Math.Min((1 << z) - 1, (int)Math.Floor((c.Y + reach) / ts));
            var tiles = new List<(WorldMap.Tile T, System.Windows.Media.Matrix M, double F)>();
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    var tile = WorldMap.Get(z, x, y);
                    if (tile is null) continue;
                    var tM = System.Windows.Media.Matrix.Identity;
                    // Each tile's own coordinates, 0..Extent, are scaled to the tile's world size,
                    // moved to its place, and then passed through the view.
                    tM.Scale(ts / tile.Extent, ts / tile.Extent);
                    tM.Translate(x * ts, y * ts);
                    tM.Append(view);
                    // The stored factor is screen pixels per tile unit, which the border pass uses
                    // to keep its line width.
                    tiles.Add((tile, tM, f * ts / tile.Extent));
                }
            foreach (var (tile, tM, _) in tiles)
            {
                var land = tile.Land;
                if (land is not null)
                {
                    dc.PushTransform(new MatrixTransform(tM)); dc.DrawGeometry(LandB, null, land); dc.Pop();
                }
            }
            // Water drawn over the land, tile by tile.
            foreach (var (tile, tM, _) in tiles)
            {
                var water = tile.Water;
                if (water is not null) { dc.PushTransform(new MatrixTransform(tM)); dc.DrawGeometry(SeaB, null, water); dc.Pop(); }
            }
            // Borders last, at a constant on-screen width.
            foreach (var (tile, tM, tf) in tiles)
            {
                var borders = tile.Borders;
                if (borders is not null)
                {
                    // Dividing by the tile's scale keeps borders 0.9 px wide on screen at every
                    // zoom.
                    var pen = new System.Windows.Media.Pen(BorderB, 0.9 / tf); pen.Freeze();
                    dc.PushTransform(new MatrixTransform(tM)); dc.DrawGeometry(null, pen, borders); dc.Pop();
                }
            }
        }
        dc.Pop(); // ends the dimmed draw: what follows stays at full brightness

        // Points up to 30 px outside the panel still draw, so shapes at the edge are not cut off abruptly.
        var inside = new Rect(-30, -30, w + 60, h + 60);
        // A route needs at least two points to draw a line.
        if (map.Route.Count >= 2)
        {
            var geo = new System.Windows.Media.StreamGeometry();
            // The route is built by WorldMap relative to the centre's x, and every point is passed
            // through the same view as the tiles.
            var pts = WorldMap.RouteLine(map.Route, c.X).ConvertAll(view.Transform);
            using (var g = geo.Open()) { g.BeginFigure(pts[0], isFilled: false, false); g.PolyLineTo(pts.Skip(1).ToList(), true, true); }
            geo.Freeze();
            dc.DrawGeometry(null, new System.Windows.Media.Pen(_accentB, 2.5) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geo);
        }
        // Labels are placed in order and skipped where one already sits; the title and scale strips are reserved.
        var placed = new List<Rect> { new Rect(0, 0, w, 30), new Rect(0, h - 20, w, 20) };
        // Airports are accent-ringed circles, other waypoints solid dots.
        foreach (var pt in map.Route)
        {
            // Waypoints are taken near the centre's x in the same way and skipped when they fall
            // outside the 30 px margin.
            var ut = view.Transform(WorldMap.Near(WorldMap.World(pt.Lat, pt.Lon), c.X));
            if (!inside.Contains(ut)) continue;
            if (pt.Airport) dc.DrawEllipse(ShadowB, new System.Windows.Media.Pen(_accentB, 2), ut, 4.5, 4.5);
            else dc.DrawEllipse(_accentB, null, ut, 2.6, 2.6);
            if (pt.Name.Length == 0) continue;
            {
                var wpx = Measure(pt.Name, Mono, 9);
                var lpt = new Rect(ut.X + 6, ut.Y - 12, wpx + 2, 12);
                if (placed.Any(q => q.IntersectsWith(lpt))) continue;
                placed.Add(lpt);
                Text(dc, pt.Name, Mono, 9, _accentB, ut.X + 7, ut.Y - 3);
            }
        }
        // Other pilots first, the leader in the accent over them, and the own aircraft on top.
        foreach (var p in map.Pilots.Where(p => p.Role != "leader"))
            MapShape(p.Lat, p.Lon, p.Heading, TextB, .85, p.Name, p.Kind, p.Type);
        // The leader is drawn after the other pilots, and the own aircraft after both, so each is
        // drawn above the previous ones.
        foreach (var p in map.Pilots.Where(p => p.Role == "leader"))
            MapShape(p.Lat, p.Lon, p.Heading, _accentB, .85, p.Name, p.Kind, p.Type);
        MapShape(map.Lat, map.Lon, map.Heading, MeB, 1.05, "", map.Kind, map.Type);
        Text(dc, map.TrackUp ? "MAP · TRACK UP" : "MAP", Mono, 10, _accentB, 12, 20, 0, 120, .08);
        if (m.Value.Length > 0) Text(dc, m.Value, Display700, 15, TextB, w - 10, 22, 1, 140);
        // The largest nice distance whose bar fits in 64 px.
        var unitNm = Nice.LastOrDefault(n => n * pxPerNm <= 64, Nice[0]);
        // The largest entry in Nice whose bar fits 64 px, or 0.5 when none fits. At 5 px per nm,
        // 10 nm gives 50 px and 20 nm would need 100, so the bar shows 10 nm.
        double barPx = unitNm * pxPerNm;
        var barPen = new System.Windows.Media.Pen(TextB, 1.5);
        dc.DrawLine(barPen, new Point(10, h - 10), new Point(10 + barPx, h - 10));
        dc.DrawLine(barPen, new Point(10, h - 15), new Point(10, h - 10));
        dc.DrawLine(barPen, new Point(10 + barPx, h - 15), new Point(10 + barPx, h - 10));
        // Lengths under 1 show one decimal, as in "0.5 nm", and an auto range adds "· auto".
        Text(dc, (unitNm < 1 ? unitNm.ToString("0.#", CultureInfo.InvariantCulture) : unitNm.ToString(CultureInfo.InvariantCulture)) + " nm" + (map.Auto ? " · auto" : ""), Mono, 9, TextB, 16 + barPx, h - 9);
        Text(dc, "© OpenStreetMap", Display500, 8, CreditB, w - 8, h - 6, 1);

        // One aircraft where the world puts it, nose turned by its heading (plus the track-up rotation), labelled
        // with its name where there is room.
        void MapShape(double lat, double lon, double heading, System.Windows.Media.Brush b,
            double scale, string name, string? kind, string? type = "")
        {
            // A local function that shares view, c, rot, inside and placed with MapLarge, so it
            // can only run after the view has been built.
            var u = view.Transform(WorldMap.Near(WorldMap.World(lat, lon), c.X));
            if (!inside.Contains(u)) return;
            dc.PushTransform(new TranslateTransform(u.X, u.Y));
            dc.PushTransform(new RotateTransform((double.IsFinite(heading) ? heading : 0) + rot));
            // A plan is used only when the brush is a SolidColorBrush, because the plan drawing
            // needs a single Color.
            var plan = AircraftPlans.For(type, kind);
            if (plan is not null && b is System.Windows.Media.SolidColorBrush sb)
            {
                // The plan is scaled so its span comes out at 96 % of its map size, times the
                // caller's scale.
                double outline = AircraftPlans.MapPx(plan) * 0.96 * scale;
                AircraftPlans.Draw(dc, plan, outline / plan.MapSpan, sb.Color, PlaneEdgeC, 1);
            }
            else
            {
                dc.PushTransform(new ScaleTransform(scale * PlaneUnit, scale * PlaneUnit));
                var shape = AircraftShapes.Of(kind);
                // Every outline is drawn before any fill, so the outlines show only around the
                // aircraft's edge and never across its parts.
                foreach (var g in shape) dc.DrawGeometry(null, PlaneEdge, g);
                foreach (var g in shape) dc.DrawGeometry(b, null, g);
                dc.Pop();
            }
            dc.Pop(); dc.Pop();
            if (name.Length == 0) return;
            var width = Measure(name, Display600, 12);
            // The name box starts 12 px right of the aircraft and is skipped if it would touch any
            // label placed so far.
            var r = new Rect(u.X + 12, u.Y - 10, width, 14);
            if (placed.Any(q => q.IntersectsWith(r))) return;
            placed.Add(r);
            Text(dc, name, Display600, 12, b, u.X + 12, u.Y + 1, 0, 110);
        }
    }

    /// <summary>
    /// Measures with a fixed 1.25 pixels per dip, independent of this element, so the map and
    /// airport painters can size labels without a DPI lookup.
    /// </summary>
    private static double Measure(string text, System.Windows.Media.Typeface face, double size) =>
        new System.Windows.Media.FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, System.Windows.Media.Brushes.White, 1.25)
        .WidthIncludingTrailingWhitespace;

    /// <summary>The largest size, stepping down by 2 to 55%, at which the text fits the width.</summary>
    private double Fits(string text, Typeface face, double size, double maxWidth)
    {
        // Empty text or no width limit keeps the requested size.
        if (string.IsNullOrEmpty(text) || maxWidth <= 0) return size;
        // Steps down by 2 while above 55 % of the start. From 24 it tries 24, 22, 20, 18, 16 and
        // 14, then returns 13.2 when none of them fit.
        for (double s = size; s > size * 0.55; s -= 2)
            if (Format(text, face, s, TextB).WidthIncludingTrailingWhitespace <= maxWidth) return s;
        return size * 0.55;
    }

    /// <summary>Draws one line of text on a baseline, anchored at x (0 left, .5 centre, 1 right), trimmed with an
    /// ellipsis past maxWidth; returns the width drawn.</summary>
    private double Text(System.Windows.Media.DrawingContext dc, string text, Typeface face, double size, System.Windows.Media.Brush brush,
        double x, double baseline, double anchor = 0, double maxWidth = 0, double spacing = 0)
    {
        // Empty text draws nothing and reports zero width, so callers placing a unit after it just
        // add their gap.
        if (string.IsNullOrEmpty(text)) return 0;
        var ft = Format(spacing > 0 ? Spaced(text) : text, face, size, brush);
        // Trimming is set only when the text is too wide, so the measured width of text that fits
        // is left unchanged.
        if (maxWidth > 0 && ft.WidthIncludingTrailingWhitespace > maxWidth)
        {
            ft.MaxTextWidth = maxWidth;
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }
        // A maxWidth of 0 means no limit; otherwise the width used for anchoring never exceeds the
        // limit.
        double width = Math.Min(ft.WidthIncludingTrailingWhitespace, maxWidth > 0 ? maxWidth : double.MaxValue);
        // The anchor shifts x by that share of the width, and subtracting Baseline puts the text's
        // baseline on the given y.
        dc.DrawText(ft, new Point(x - width * anchor, baseline - ft.Baseline));
        return width;
    }

    /// <summary>Draws text centred on a point.</summary>
    private void Centred(System.Windows.Media.DrawingContext dc, string text, Typeface face, double size, System.Windows.Media.Brush brush, double x, double y)
    {
        if (string.IsNullOrEmpty(text)) return;
        var ft = Format(text, face, size, brush);
        // size × 0.36 approximates half the cap height below the baseline, so y marks the visual
        // middle of the line rather than its baseline.
        dc.DrawText(ft, new Point(x - ft.WidthIncludingTrailingWhitespace / 2, y - ft.Baseline + size * 0.36));
    }

    private System.Windows.Media.FormattedText Format(string text, Typeface face, double size, System.Windows.Media.Brush brush)
    {
        // Reads the DPI of the element's current display, so measurements match the pixels
        // actually drawn.
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return new System.Windows.Media.FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush, pixelsPerDip);
    }

    /// <summary>Letter-spaces a caption with hair spaces.</summary>
    private static string Spaced(string s) => s.Length > 1 ? string.Join<char>("\u200A", s) : s;

    /// <summary>
    /// Builds a closed, filled polygon from the first point through the rest; at least one point is
    /// required, and the geometry is frozen.
    /// </summary>
    private static Geometry Poly(params Point[] pts)
    {
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(pts[0], true, true);
            g.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }
        geo.Freeze();
        return geo;
    }

    /// <summary>
    /// Builds an open, unfilled arc of radius r, used with round-capped pens; large and clockwise
    /// are passed through to the arc segment.
    /// </summary>
    private static Geometry ArcPath(Point from, Point to, double r, bool large, bool clockwise)
    {
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(from, false, false);
            g.ArcTo(to, new Size(r, r), 0, large, clockwise ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, true);
        }
        geo.Freeze();
        return geo;
    }
}
