using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZensaVio.Sim;

namespace ZensaVio.Overlay;

/// The popup card window. One popup at a time; it draws whatever card the feature has
/// built, and it sits inside the sim window's own monitor.
public sealed class WarningWindow : Window
{
    // Distance of the card from the monitor's top edge, before scaling.
    public const int TopOffset = 150;
    public const string SampleText = "SINK RATE";
    public const string SampleCaption = "Warnings pop up here";

    /// The card's size.
    public const double CardW = 440, CardH = 76;

    public static readonly PopupCard Sample = PopupCard.Warning("SINK RATE", "−1,420", " FPM");

    private static readonly System.Windows.Media.SolidColorBrush BoneB = Theme.Brush(Theme.Bone);

    private nint _hwnd;
    private FrameworkElement? _card;
    private TextBlock? _figure;
    private System.Windows.Media.RotateTransform? _arrow;
    private string _placed = "";
    /// The card's last *drawing* — `_placed` is the whole call and includes the bearing, so
    /// a fresh bearing alone must not rebuild a graphic that has not changed.
    private string _drawn = "";

    public WarningWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        // The window starts far off screen so any first show before placement is not seen.
        Left = -32000;
        Top = -32000;
        (_card, _figure, _arrow) = Build(Sample);
        // The sample is built here so the window already has content and a size before the first
        // Set.
        Content = _card;   // the live card — the settings tile calls Picture()
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The handle exists only from here; until then Set skips placement.
        Native.MakeOverlayStyles(_hwnd, true);
    }

    /// What the card looks like at live size — the settings tile draws this.
    /// `transparency` is the fill's transparency in percent: at 100 the back is gone.
    public static FrameworkElement Picture(PopupCard card, int transparency = 15)
        => Build(card, transparency).Item1;

    /// Warnings given as text use the sample card when `sample` is set (the settings tile
    /// shows "SINK RATE" with a caption); otherwise the card is built from the text and tone.
    public void Set(string text, nint monitor, string place = "top", bool sample = false,
                    string tone = "warn")
        => Set(string.IsNullOrEmpty(text) ? null : sample ? Sample : PopupCard.From(text, tone), monitor, place, sample);

    public void Set(PopupCard? card, nint monitor, string place = "top", bool sample = false)
    {
        if (card is null)
        {
            // An empty popup also clears both keys so the next card is always rebuilt and placed.
            if (IsVisible) Hide();
            _placed = "";
            _drawn = "";
            return;
        }
        // The kind key holds everything that changes the drawing except the figure and bearing,
        // and includes the sample flag because the sample is wrapped in an outline with a caption.
        var kinded = $"{card.Title}|{card.Unit}|{card.Tone}|{card.Disc}|{string.Join(",", card.Gates ?? [])}|{card.Arrow is null}|{sample}|{Theme.Teal}|{place}|{monitor}";
        // The bearing is rounded to whole degrees, so sub-degree jitter is treated as no change
        // and returns early.
        var placing = $"{kinded}|{card.Figure}|{Math.Round(card.Arrow ?? 0)}|{place}|{monitor}";
        // The placing key repeats place and monitor after the kind, so a move alone still reaches
        // the placement below even when the drawing is reused.
        if (placing == _placed && IsVisible) return;   // nothing about this popup changed
        _placed = placing;
        // The card is rebuilt only when its kind changes; a figure or bearing tick only
        // updates the number and the needle in place.
        if (kinded == _drawn && _figure is not null && IsVisible)
        {
            SetFigure(_figure, card);                                       // the number
            if (_arrow is not null && card.Arrow is { } a) _arrow.Angle = a; // and needle
            return;
        }
        else
        {
            _drawn = kinded;
            (_card, _figure, _arrow) = Build(card);
            // Detaching first lets a rebuilt card be set again even when the old one is still held
            // by the outline.
            Content = null;   // the same element cannot have two parents
            Content = sample ? Theme.Outlined(_card, SampleCaption) : _card;
            // Show and lay out first, so the window has its final size before it is placed.
            if (!IsVisible) Show();
            UpdateLayout();
        }
        // Without a handle or a monitor the content is still updated, but the window keeps its
        // last position.
        if (_hwnd == IntPtr.Zero || !Native.TryMonitor(monitor, out var mi)) return;
        var scale = Native.ScaleForMonitor(monitor, System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
        var w = OverlayMath.ToDevice(ActualWidth, scale);
        var h = OverlayMath.ToDevice(ActualHeight, scale);
        int x, y;
        // Any place name OverlayMath does not list falls back to the top placement.
        if (place == "top" || !OverlayMath.Places.Contains(place))
        {
            // Centred horizontally, TopOffset below the monitor's top edge.
            var m = mi.rcMonitor;
            // With the sample outline the window is taller than the card; askew lifts the window
            // by the extra height, so the card itself, not the outline, sits TopOffset below the
            // top edge. The 12 is the outline's added height under the card, before scaling.
            var askew = sample ? h - OverlayMath.ToDevice(_card!.ActualHeight + 12, scale) : 0;
            x = m.left + (m.right - m.left - w) / 2;
            y = m.top + OverlayMath.ToDevice(TopOffset, scale) - askew;
        }
        else (x, y) = OverlayMath.Place(new DeviceRect(mi.rcWork.left, mi.rcWork.top, mi.rcWork.right, mi.rcWork.bottom),
                                        w, h, scale, place);
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
                            Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW | Native.SWP_NOSIZE);
    }

    public void KeepOnTop()
    {
        if (_hwnd != IntPtr.Zero && IsVisible)
            Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
                                Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE);
    }

    /// The card's one colour story: bezel, halo, and the figure's ink
    /// (`popup-geometry.mjs`, `.tone-*`).
    private static System.Windows.Media.Color ToneColour(string tone) => tone switch
    {
        "good" => Theme.Green,
        "bad" => Theme.Red,
        "warn" => Theme.Yellow,
        _ => Theme.Teal,
    };

    /// The figure's runs: the number in the tone's ink and the unit in small bone.
    private static void SetFigure(TextBlock t, PopupCard card)
    {
        t.Inlines.Clear();
        t.Inlines.Add(Theme.Run(card.Figure, Theme.Display, 28, Theme.Brush(ToneColour(card.Tone)),
                                System.Windows.FontWeights.Bold));
        // The unit is left out when either the unit or the figure is empty, so a bare unit never
        // shows alone.
        if (card.Unit.Length > 0 && card.Figure.Length > 0)
            t.Inlines.Add(Theme.Run(card.Unit, Theme.Mono, 10, Theme.Brush(Theme.Bone, 0.62)));
    }

    /// ONE card: the title, the figure, and between them the disc with its ring and
    /// centre (`popup-geometry.mjs`'s title/figure/ring/disc/arrow fractions). The arrow
    /// is returned separately — it is the only part that rolls with the bearing.
    private static (FrameworkElement, TextBlock, System.Windows.Media.RotateTransform?) Build(
        PopupCard c, int transparency = 15)
    {
        // At the default 15 the gate is 0.85, so the fill alpha is 0.86 × 0.85 ≈ 0.73.
        var t = Math.Clamp(transparency, 0, 100) / 100.0;   // the transparency slider's one rule
        var gate = 1 - t;   // every layer's own alpha scales with this
        var toneColour = ToneColour(c.Tone);
        // The ring and bezel never fall below 25% alpha, so the tone stays visible at full
        // transparency.
        var toneDim = Theme.Brush(toneColour, 0.25 + 0.75 * gate);
        // A rounded bar with the disc at its centre: the title on the left, the figure
        // on the right.
        var pill = new System.Windows.Controls.Canvas { Width = CardW, Height = CardH };
        // The bar spans y 15–61, and the circle of radius 37.5 at (220, 38) stands out above and
        // below it, matching the 76 px card height.
        var stadium = new System.Windows.Media.CombinedGeometry(
            System.Windows.Media.GeometryCombineMode.Union,
            new System.Windows.Media.RectangleGeometry(new Rect(1, 15, 438, 46), 11, 11),
            new System.Windows.Media.EllipseGeometry(new System.Windows.Point(220, 38), 37.5, 37.5));
        stadium.Freeze();
        pill.Children.Add(new System.Windows.Shapes.Path
        {
            Data = stadium,
            Fill = Theme.Brush(Theme.Page, 0.86 * gate),
            Stroke = toneDim, StrokeThickness = 2,
        });
        var title = Theme.Text(c.Title.ToUpperInvariant(), Theme.Display, 24,
                               BoneB, System.Windows.FontWeights.Bold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextAlignment = TextAlignment.Right;   // ends before the disc
        title.Width = 154; title.Height = 48;
        title.Padding = new Thickness(0, 9, 0, 0);
        System.Windows.Controls.Canvas.SetLeft(title, 16); System.Windows.Controls.Canvas.SetTop(title, 14);
        pill.Children.Add(title);
        // The figure fills the right side of the bar in the tone's ink.
        var figure = new TextBlock
        {
            TextAlignment = TextAlignment.Right, Width = 154, Height = 48,
            Padding = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        SetFigure(figure, c);
        System.Windows.Controls.Canvas.SetLeft(figure, 270); System.Windows.Controls.Canvas.SetTop(figure, 14);
        pill.Children.Add(figure);
        // The disc: the tone ring around it, the navy cloak inside it.
        var glass = new System.Windows.Shapes.Ellipse { Width = CardH, Height = CardH,
                                                        Stroke = toneDim,
                                                        StrokeThickness = 2 };
        System.Windows.Controls.Canvas.SetLeft(glass, 182); System.Windows.Controls.Canvas.SetTop(glass, 0);
        pill.Children.Add(glass);
        var cloak = new System.Windows.Shapes.Ellipse { Width = 68, Height = 68,
                                                        Fill = Theme.Brush(Theme.Navy, 0.92 * gate) };
        System.Windows.Controls.Canvas.SetLeft(cloak, 186); System.Windows.Controls.Canvas.SetTop(cloak, 4);
        pill.Children.Add(cloak);
        var wide = new System.Windows.Shapes.Ellipse { Width = 62, Height = 62, Stroke =
                        Theme.Brush(Theme.Highest, 0.4 + 0.6 * gate), StrokeThickness = 6 };
        System.Windows.Controls.Canvas.SetLeft(wide, 189); System.Windows.Controls.Canvas.SetTop(wide, 7);
        pill.Children.Add(wide);
        // The ring's base: one full ring in the tone's colour when the feature has no
        // gates to show, the gates ARC otherwise.
        foreach (var (g, gc) in Ring(c, toneColour))
            pill.Children.Add(new System.Windows.Shapes.Path
            {
                Data = g, Stroke = gc, StrokeThickness = 6,
            });
        var (centre, arrow) = Centre(c);
        pill.Children.Add(centre);
        // Shadows are only added past 10% transparency; at 100% their opacity is capped at 0.9.
        if (t > 0.1)
        {
            // Once the back fades, the text and the centre get a soft shadow to stay readable.
            foreach (System.Windows.FrameworkElement text in new UIElement[] { title, figure, centre })
                text.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    ShadowDepth = 0, BlurRadius = 3, Color = System.Windows.Media.Colors.Black,
                    Opacity = Math.Min(1, t * 0.9),
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance,
                };
        }
        return (new Border { Child = pill }, figure, arrow);
    }

    /// The ring's base: one full ring in the tone's colour when the feature has no gates
    /// to show, the gates ARC otherwise (`.ring-mono`/`.ring`/`.ring-gate-with-need`).
    /// Past 12 gates the ring shows the share of passed gates as one arc.
    private static IEnumerable<(System.Windows.Media.Geometry, System.Windows.Media.Brush)> Ring(
        PopupCard c, System.Windows.Media.Color tone)
    {
        if (c.Disc is not ("gates" or "balloon") || c.Gates is not { Count: > 0 } g)
        {
            yield return (Arc(220, 38, 31, 0, 2 * Math.PI), Theme.Brush(tone));
            yield break;
        }
        if (g.Count > 12)
        {
            // Only a gate equal to 1 counts as passed; with 20 gates and 5 passed the arc spans a
            // quarter turn, 90 degrees.
            var met = (double)g.Count(x => x == 1) / g.Count;
            // No arc is drawn when nothing has passed, leaving the ring's base empty.
            if (met > 0)
                yield return (Arc(220, 38, 31, 0, met * 2 * Math.PI), Theme.Brush(Theme.Green));
            yield break;
        }
        var each = 2 * Math.PI / g.Count;
        // The gap is an angle in radians: 4/31 ≈ 0.129 rad, a 4 px chord on the radius. A single
        // gate gets no gap, so its arc is a full turn and is drawn as an ellipse.
        var gap = g.Count == 1 ? 0 : 4.0 / 31;   // a 4 px gap on the 31 px radius
        for (var i = 0; i < g.Count; i++)
        {
            // A gate equal to 0 leaves its segment blank; 1 draws green and any other value red.
            if (g[i] == 0) continue;
            yield return (Arc(220, 38, 31, i * each + gap / 2, (i + 1) * each - gap / 2),
                Theme.Brush(g[i] == 1 ? Theme.Green : Theme.Red));
        }
    }

    /// A stroked arc from `from` to `to` (radians, 0 = straight up, clockwise) —
    /// `popup-geometry.mjs`'s ringArc. A full turn is just an ellipse.
    private static System.Windows.Media.Geometry Arc(double cx, double cy, double r,
                                                    double from, double to)
    {
        // A sweep within 0.001 of a full turn becomes an ellipse, because an ArcSegment whose
        // start and end points coincide draws nothing.
        if (to - from >= 2 * Math.PI - 0.001)
        {
            var full = new System.Windows.Media.EllipseGeometry(
                new System.Windows.Point(cx, cy), r, r);
            full.Freeze();
            return full;
        }
        // Angle 0 is straight up and angles grow clockwise, so x uses the sine and y subtracts the
        // cosine, as screen y grows downward.
        System.Windows.Point P(double a) => new(cx + r * Math.Sin(a), cy - r * Math.Cos(a));
        var fig = new System.Windows.Media.PathFigure { StartPoint = P(from), IsClosed = false };
        fig.Segments.Add(new System.Windows.Media.ArcSegment(P(to), new System.Windows.Size(r, r),
            0, to - from > Math.PI,
            System.Windows.Media.SweepDirection.Clockwise, true));
        var geo = new System.Windows.Media.PathGeometry(new[] { fig });
        geo.Freeze();
        return geo;
    }

    /// The overlay card's centre — what `popup-geometry.mjs`'s discGlyph/discNumber
    /// draw — with the arrow (the only part that rolls) returned separately.
    private static (FrameworkElement, System.Windows.Media.RotateTransform?) Centre(PopupCard c)
    {
        if (c.Arrow is { } angle)
        {
            var bearing = System.Windows.Media.Geometry.Parse("M22,6 L35,36 L22,29 L9,36 Z");
            bearing.Freeze();
            // The needle turns about its own centre, (22, 22) inside a 44 px box placed at (198,
            // 16), which puts that centre at the disc's centre (220, 38).
            var rot = new System.Windows.Media.RotateTransform(angle, 22, 22);
            var p = new System.Windows.Shapes.Path
            {
                Data = bearing,
                Fill = Theme.Brush(Theme.Teal), Stroke = BoneB, StrokeThickness = 1.2,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 44, Height = 44, RenderTransform = rot,
            };
            System.Windows.Controls.Canvas.SetLeft(p, 198); System.Windows.Controls.Canvas.SetTop(p, 16);
            return (p, rot);
        }
        // A count only shows on a gates disc with no arrow; an arrow always takes the centre.
        if (c.Disc == "gates" && c.GateCount.Length > 0)
        {
            var n = Theme.Text(c.GateCount, Theme.Display, c.GateCount.Length > 4 ? 22 : 28,
                               BoneB, System.Windows.FontWeights.Bold);
            n.Width = 68; n.TextAlignment = TextAlignment.Center;
            // The count sits centred on the disc; longer counts use a smaller size and
            // ride a little lower.
            System.Windows.Controls.Canvas.SetLeft(n, 186);
            System.Windows.Controls.Canvas.SetTop(n, c.GateCount.Length > 4 ? 25 : 22);
            return (n, null);
        }
        // The icon faces, centred on the disc.
        var data = c.Disc switch { "warn" => "M13,2 L25,23 L1,23 Z M13,9 L13,15 M13,19 L13,19.5",
            "finish" => "M4,25 L4,2 M4,3 L22,3 L22,15 L4,15 M4,9 L22,9 M10,3 L10,15 M16,3 L16,15",
            "tick" => "M3,14 L10,21 L23,5",
            "balloon" => "M13,1.5 C18.5,1.5 22,5.5 22,10 C22,14.5 17,18 15,19.5 L11,19.5 C9,18 " +
                         "4,14.5 4,10 C4,5.5 7.5,1.5 13,1.5 Z M11,19.5 L10.5,22 M15,19.5 L15.5,22 M10,22 L16,22 " +
                         "L15.5,25 L10.5,25 Z",
            "clock" => "M13,1 A12,12 0 1 1 12.99,1 Z M13,6 L13,13 L18,16",
            _ => "M13,1 A12,12 0 1 1 12.99,1 Z M13,11 L13,19 M13,6.5 L13,7" };
        var g = System.Windows.Media.Geometry.Parse(data);
        g.Freeze();
        var glyph = new System.Windows.Shapes.Path
        {
            Data = g,
            Stroke = BoneB, StrokeThickness = 2.2, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Width = 26, Height = 26,
        };
        System.Windows.Controls.Canvas.SetLeft(glyph, 207); System.Windows.Controls.Canvas.SetTop(glyph, 25);
        return (glyph, null);
    }
}
