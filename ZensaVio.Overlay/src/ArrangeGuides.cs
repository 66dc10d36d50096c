/*
 * Draws a topmost, transparent window over one monitor's work area, showing a faint alignment
 * grid, pink guide lines and small label chips while something is being dragged. ShowOn places and
 * sizes the window and passes the work-area size, grid spacing, scale and origin to the inner
 * Surface. Guides hands over the current guide lines and drag rectangle. Surface keeps all drawing
 * state and redraws only when an input changes. Guide and drag coordinates arrive as absolute
 * device pixels; Surface subtracts the work-area origin and divides by the scale to get local
 * DIPs.
 */
using System.Windows;
using System.Windows.Media;

namespace ZensaVio.Overlay;

/// <summary>
/// A line at device-pixel coordinate At: an x when Vertical, otherwise a y. A negative Gap is
/// labelled "centre" and zero is labelled "0". A positive Gap is in device pixels and is shown
/// divided by the scale.
/// </summary>
public readonly record struct ArrangeGuide(bool Vertical, int At, int Gap = 0);

/// <summary>
/// The dragged rectangle in absolute device pixels. Says, when non-empty, is drawn as a chip above
/// it.
/// </summary>
public readonly record struct ArrangeDrag(int X, int Y, int W, int H, string Says);

public sealed class ArrangeGuideWindow : Window
{
    private static readonly Brush GridB = Theme.Brush(Color.FromArgb(28, 143, 163, 177));
    private static readonly Brush GuideB = Theme.Brush(Color.FromRgb(240, 107, 200));

    private nint _hwnd;
    private readonly Surface _surface = new();

    private sealed class Surface : FrameworkElement
    {
        private static readonly Brush ChipB = Theme.Brush(Color.FromArgb(224, 8, 16, 28));
        private static readonly Brush ChipText = Theme.Brush(Theme.Bone);
        private static readonly Typeface Mono = new(Theme.Mono, FontStyles.Normal,
            FontWeights.Medium, FontStretches.Normal);

        /// <summary>
        /// _w and _h hold the work-area size in device pixels, and _ox and _oy hold its top-left
        /// corner in absolute device pixels.
        /// </summary>
        private int _w, _h, _grid, _ox, _oy;
        private double _scale = 1;
        private IReadOnlyList<ArrangeGuide> _guides = Array.Empty<ArrangeGuide>();
        private ArrangeDrag? _drag;

        public void Set(int w, int h, int grid, double scale)
        {
            // The scale is a double, so it is compared with a tolerance; unchanged inputs skip the
            // redraw.
            if (_w == w && _h == h && _grid == grid && Math.Abs(_scale - scale) < 0.001) return;
            _w = w; _h = h; _grid = grid; _scale = scale;
            InvalidateVisual();
        }

        public void Origin(int x, int y)
        {
            if (_ox == x && _oy == y) return;
            _ox = x; _oy = y;
            InvalidateVisual();
        }

        public void Guides(IReadOnlyList<ArrangeGuide> guides, ArrangeDrag? drag)
        {
            // The redraw is skipped only when both the old and new inputs are empty. Any non-empty
            // list redraws, even the same list again.
            if (_guides.Count == 0 && guides.Count == 0 && _drag is null && drag is null) return;
            _guides = guides;
            _drag = drag;
            InvalidateVisual();
        }

        private void Chip(DrawingContext dc, string text, double cx, double cy, double w, double h)
        {
            var line = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Mono, 11, ChipText,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            const double padX = 5;
            var cw = line.Width + padX * 2;
            var ch = line.Height + 4;
            // Centres the chip on (cx, cy), then clamps it 2 DIPs inside the surface. If the chip
            // is wider than the surface, Max wins and it sits at x = 2.
            var x = Math.Max(2, Math.Min(w - cw - 2, cx - cw / 2));
            var y = Math.Max(2, Math.Min(h - ch - 2, cy - ch / 2));
            dc.DrawRoundedRectangle(ChipB, null, new Rect(x, y, cw, ch), 5, 5);
            dc.DrawText(line, new Point(x + padX, y + 2));
        }

        protected override void OnRender(DrawingContext dc)
        {
            var w = _w / _scale;
            var h = _h / _scale;
            if (_grid > 0)
            {
                var faint = new Pen(GridB, 1);
                // The grid step in device pixels: a grid of 10 at scale 1.5 gives 15. It is kept
                // at least 1 so the loops always advance.
                var step = Math.Max(1, (int)Math.Round(_grid * _scale));
                // Gives the local offset of the first line that falls on an absolute multiple of
                // step, so grids on neighbouring monitors line up. Example: origin 100, step 15
                // gives (-10 + 15) % 15 = 5, and 100 + 5 = 105 = 7 × 15. Adding step handles C#'s
                // sign-keeping %.
                int First(int origin) => ((-origin % step) + step) % step;
                // For grids finer than 8, only lines at even absolute indexes are drawn, halving
                // their density.
                for (var x = First(_ox); x < _w; x += step)
                    if (_grid >= 8 || (_ox + x) / step % 2 == 0)
                        dc.DrawLine(faint, new Point(x / _scale, 0), new Point(x / _scale, h));
                for (var y = First(_oy); y < _h; y += step)
                    if (_grid >= 8 || (_oy + y) / step % 2 == 0)
                        dc.DrawLine(faint, new Point(0, y / _scale), new Point(w, y / _scale));
            }
            var pen = new Pen(GuideB, 1.5);
            var drag = _drag;
            // The drag rectangle's top-left corner in local DIPs, used to place the chips.
            var dragX = drag is { } d0 ? (d0.X - _ox) / _scale : 0;
            var dragY = drag is { } d1 ? (d1.Y - _oy) / _scale : 0;
            foreach (var g in _guides)
            {
                var at = (g.At - (g.Vertical ? _ox : _oy)) / _scale;
                if (g.Vertical) dc.DrawLine(pen, new Point(at, 0), new Point(at, h));
                else dc.DrawLine(pen, new Point(0, at), new Point(w, at));
                if (drag is { } d)
                {
                    var text = g.Gap < 0 ? "centre" : g.Gap == 0 ? "0" : (g.Gap / _scale).ToString("0");
                    // A vertical guide's chip sits on the line at the drag rectangle's vertical
                    // middle; a horizontal guide's chip sits at its horizontal middle.
                    if (g.Vertical) Chip(dc, text, at, dragY + d.H / _scale / 2, w, h);
                    else Chip(dc, text, dragX + d.W / _scale / 2, at, w, h);
                }
            }
            // The Says chip is centred 14 DIPs above the drag rectangle's top edge, then clamped
            // like the others.
            if (drag is { } d2 && d2.Says.Length > 0)
                Chip(dc, d2.Says, dragX + d2.W / _scale / 2, dragY - 14, w, h);
        }
    }

    public ArrangeGuideWindow()
    {
        Title = "ZENSAVIO overlay grid";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        UseLayoutRounding = true;
        // Parked off-screen at 1×1 until ShowOn places it.
        Left = -32000;
        Top = -32000;
        Width = 1;
        Height = 1;
        Content = _surface;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle exists only from here on; an earlier ShowOn sets Left/Top/Width/Height but
        // skips SetWindowPos.
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        Native.MakeOverlayStyles(_hwnd, true);
    }

    public void ShowOn(nint monitor, int grid)
    {
        // If the monitor lookup fails, the grid is hidden instead of drawn at a stale place.
        if (!Native.TryMonitor(monitor, out var mi)) { Hide(); return; }
        var scale = Native.ScaleForMonitor(monitor, VisualTreeHelper.GetDpi(this).DpiScaleX);
        if (!IsVisible) Show();
        // The surface gets the work area in device pixels; the window bounds below are the same
        // area divided by the scale into DIPs.
        _surface.Set(mi.rcWork.right - mi.rcWork.left, mi.rcWork.bottom - mi.rcWork.top, grid, scale);
        Left = mi.rcWork.left / scale;
        Top = mi.rcWork.top / scale;
        Width = (mi.rcWork.right - mi.rcWork.left) / scale;
        Height = (mi.rcWork.bottom - mi.rcWork.top) / scale;
        // Also places the window in exact device pixels through Win32, keeping it topmost without
        // activating it.
        if (_hwnd != IntPtr.Zero)
            Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST,
                mi.rcWork.left, mi.rcWork.top, mi.rcWork.right - mi.rcWork.left,
                mi.rcWork.bottom - mi.rcWork.top, Native.SWP_NOACTIVATE);
        _surface.Origin(mi.rcWork.left, mi.rcWork.top);
    }

    public void Guides(IReadOnlyList<ArrangeGuide> guides, ArrangeDrag? drag = null)
        => _surface.Guides(guides, drag);
}
