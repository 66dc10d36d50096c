using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Border = System.Windows.Controls.Border;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.Windows.Shapes.Path;
namespace ZensaVio.Overlay;

/// <summary>
/// The in-sim overlay. A second always-on-top, click-through WPF window carrying the
/// group flight strip. The window is <c>WS_EX_TRANSPARENT</c> unless it is being arranged,
/// so clicks reach the sim underneath.
/// </summary>
public sealed class GroupOverlayWindow : Window
{
    // Fixed card widths for the compact style, by size.
    public const double CardSmall = 248;
    public const double CardLarge = 372;
    public const double CardXLarge = 496;

    /// <summary>The full bar: width as a percentage of the monitor, bar height, and scale.</summary>
    private sealed record FullCfg(int Pct, double BarH, double K);
    private static FullCfg FullSize(string s) => s switch
    {
        "small"  => new(60, 52, 1),
        "large"  => new(99, 52, 1),
        "xlarge" => new(99, 52, 1),
        _        => new(80, 52, 1),
    };

    /// <summary>The card: width, compass diameter, text sizes and scale.</summary>
    private sealed record CardCfg(double W, double Compass, double Val, double ValSm, double Label, double Unit, double Logo, double K);
    private static CardCfg CardSize(string s) => s switch
    {
        "large"  => new(CardLarge,  80,  24, 19, 11, 11, 15, 1.15),
        "xlarge" => new(CardXLarge, 100, 30, 24, 13, 13, 19, 1.4),
        _        => new(CardSmall,  68,  20, 16, 9,  9,  13, 1),
    };

    /// <summary>The logo's height in the full bar at scale 1.</summary>
    internal const double BarLogoPx = 17;

    private static SolidColorBrush TealB => Theme.TealBrush;
    public event Action<int, int, string>? Moved;

    /// <summary>
    /// A double-click on the strip. The app decides what that means.
    /// </summary>
    public event Action? ResetRequested;
    /// <summary>
    /// Snapping while a drag is in flight. Given the dragged bar's rect and the window's scale,
    /// it returns the bar's snapped top-left.
    /// </summary>
    public Func<DeviceRect, double, (int X, int Y)>? Snap { get; set; }

    /// <summary>The monitor width to size the bar against when there isn't a real monitor to ask.</summary>
    public double? PreviewMonitorWidth { get; set; }

    // The brushes are stable references recoloured in place from the opacity setting, so an
    // opacity change writes Color values instead of rebuilding the visual tree.
    private readonly SolidColorBrush _bg = new(), _edge = new(), _faint = new(), _muted = new(), _hair = new(), _ring = new(), _ringFill = new();
    private readonly SolidColorBrush _accent = new(Theme.Teal);
    private readonly SolidColorBrush _accentSoft = new(Theme.WithAlpha(Theme.Teal, 0.12));
    private readonly DropShadowEffect _halo = new() { ShadowDepth = 0, BlurRadius = 3, Color = Colors.Black, Opacity = 0, RenderingBias = RenderingBias.Performance };

    /// <summary>The last applied opacity, 0–1; -1 until the first paint.</summary>
    private double _t = -1;

    private readonly StackPanel _frame;
    private readonly Border _outline;
    private readonly Border _captionBox;
    private readonly Border _countedBox;
    private readonly TextBlock _countedText;
    private readonly Path _countedTick;

    private GroupOverlayModel? _model;
    private Parts _p = new();
    private string _shapeKey = "";
    private nint _hwnd;
    private bool _arranging;
    private bool _placing;
    private (int X, int Y)? _explicit;
    private double _placeScale = 1;
    private int _monitorDeviceWidth;

    /// <summary>The theme accent version the accent brushes were last coloured for.</summary>
    private int _accentVersion;

    public GroupOverlayWindow()
    {
        Title = "ZENSAVIO group overlay";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        IsHitTestVisible = true;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        // The window starts far off-screen so that it never flashes at a default spot before the
        // first placement.
        Left = -32000;
        Top = -32000;
        // This runs before any shape is built, so it only colours the brushes; the empty halo list
        // means no effects are touched.
        ApplyOpacity(25);

        _frame = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };

        // Arranging rings the strip in teal and shows a caption to say what to do.
        _outline = new Border
        {
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            BorderBrush = Brushes.Transparent,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            // A nearly transparent fill so the whole surface stays hit-testable.
            Background = CatchBrush,
        };
        _frame.Children.Add(_outline);

        // The caption shown while arranging; never wider than the strip.
        var caption = Theme.Text("Drag to move, double-click to reset - finish from the tray or the app", Theme.Mono, 11, TealB);
        caption.TextWrapping = TextWrapping.Wrap;
        caption.TextAlignment = TextAlignment.Center;
        _captionBox = new Border
        {
            Background = Theme.Brush(Theme.Page, 0.92),
            BorderBrush = TealB,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        _captionBox.Child = caption;
        // The binding keeps the caption's maximum width equal to the strip's width, so the wrapped
        // text grows taller, never wider.
        _captionBox.SetBinding(MaxWidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = _outline });

        _countedText = Theme.Text("", Theme.Mono, 13, Brushes.White);
        _countedTick = new Path
        {
            Data = Geometry.Parse("M 20 6 L 9 17 L 4 12"),
            StrokeThickness = 2.2,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var countedLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        countedLine.Children.Add(_countedTick);
        countedLine.Children.Add(_countedText);
        // A notification in its own pill below the strip, never wider than it.
        _countedBox = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(240, 6, 11, 20)),
            BorderThickness = new Thickness(1, 0, 1, 1),
            CornerRadius = new CornerRadius(0, 0, 10, 10),
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(16, 0, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _countedBox.Child = countedLine;
        _countedText.TextTrimming = TextTrimming.CharacterEllipsis;
        // Like the caption, the notification pill is capped at the strip's width, and long text is
        // trimmed with an ellipsis.
        _countedBox.SetBinding(MaxWidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = _outline });
        _frame.Children.Add(_countedBox);
        _frame.Children.Add(_captionBox);

        Content = _frame;

        // Layout passes triggered by PlaceNow's own UpdateLayout, and size changes during a press,
        // must not schedule another placement. Doing so would loop or fight the drag.
        SizeChanged += (_, _) => { if (!_placing && !_pressed) SchedulePlace(); };

        // Mouse down -> drag the window around; double-click -> reset.
        PreviewMouseLeftButtonDown += OnPress;
        PreviewMouseMove += OnDrag;
        PreviewMouseLeftButtonUp += OnRelease;
        // The release may never reach the window, so while a press is live the button state
        // is polled as a failsafe.
        _dragPoll = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
        _dragPoll.Tick += (_, _) =>
        {
            // The timer stops itself once no press is live, so it only runs between a press and
            // its end.
            if (!_pressed) { _dragPoll.Stop(); return; }
            // With the button up, the press ends here only if a drag is underway or capture was
            // lost. A plain click that still holds capture is left for OnRelease, so its mouse-up
            // is not swallowed.
            if (!Native.PrimaryButtonDown()) { if (_dragging || !IsMouseCaptured) EndPress(); return; }
            // The poll also drives moves, so the window keeps following the cursor when no
            // mouse-move events arrive. OnDrag never reads its event args.
            OnDrag(this, null!);
        };
    }

    private readonly DispatcherTimer _dragPoll;

    private bool _pressed, _dragging;
    private Native.POINT _pressAt;
    private Native.RECT _pressRect;
    /// <summary>The bar's device rect at press time, for snapping while it moves.</summary>
    private DeviceRect? _barAtPress;

    /// <summary>Whether the overlay is being arranged; see <see cref="SetArranging"/>.</summary>
    public bool Arranging => _arranging;
    /// <summary>The device name of the monitor the overlay window is on.</summary>
    public string MonitorKey
    {
        get
        {
            if (_hwnd == IntPtr.Zero) return "";
            var m = Native.MonitorFromWindow(_hwnd, Native.MONITOR_DEFAULTTONEAREST);
            return Native.TryMonitor(m, out var mi) ? mi.szDevice : "";
        }
    }

    /// <summary>
    /// The bar's rect on the desktop in device pixels, inside the outline's border.
    /// </summary>
    public DeviceRect? BarRect()
    {
        // A null result means the rect cannot be measured: no handle, the window hidden, or no
        // layout yet. PointToScreen throws when the visual is not connected to a presentation
        // source.
        if (_hwnd == IntPtr.Zero || !IsVisible || _outline.ActualWidth < 1) return null;
        try
        {
            // The border thickness is inset so the rect covers the bar itself and excludes the 2
            // px arranging outline.
            double b = _outline.BorderThickness.Left;
            var tl = _outline.PointToScreen(new Point(b, b));
            var br = _outline.PointToScreen(new Point(_outline.ActualWidth - b, _outline.ActualHeight - b));
            // Rounding outward with floor and ceiling makes the rect cover every device pixel the
            // bar touches.
            return new DeviceRect((int)Math.Floor(tl.X), (int)Math.Floor(tl.Y),
                (int)Math.Ceiling(br.X), (int)Math.Ceiling(br.Y));
        }
        catch (InvalidOperationException) { return null; }
    }

    public void Update(GroupOverlayModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Re-tinting happens when the model's accent changes or the theme's accent version moves
        // on, even if the model keeps the same accent name.
        if (!string.Equals(m.Accent, _model?.Accent, StringComparison.OrdinalIgnoreCase)
            || _accentVersion != Theme.AccentVersion)
            ApplyAccent(m.Accent);
        string key = ShapeKey(m);
        bool shape = key != _shapeKey;
        if (shape)
        {
            _shapeKey = key;
            _p = Build();
            _outline.Child = _p.Root;
        }
        // A rebuilt shape needs its opacity applied even if the value hasn't changed.
        if (shape || m.Opacity != _model?.Opacity) ApplyOpacity(m.Opacity);
        Fill(m);
        _model = m;
        // Placement follows only a shape change, because only that alters the window's size.
        if (shape && IsVisible) SchedulePlace();
    }

    public void ShowOverlay()
    {
        // An anchor monitor is only chosen when there is neither an explicit point nor an existing
        // anchor, so showing the overlay again does not move it to where the sim is now.
        if (_explicit == null && _anchorMonitor == IntPtr.Zero) _anchorMonitor = SimMonitor();
        if (!IsVisible) Show();
        PlaceNow();
        KeepOnTop();
    }

    public void HideOverlay()
    {
        if (_arranging) SetArranging(false);
        if (IsVisible) Hide();
    }

    /// <summary>Whether a desktop point lands on a monitor at all.</summary>
    public static bool OnAMonitor(int x, int y)
        => Native.MonitorFromPoint(new Native.POINT { x = x, y = y }, Native.MONITOR_DEFAULTTONULL) != IntPtr.Zero;

    /// <summary>The monitor the sim's window is on, or the primary monitor when there is no sim window.</summary>
    public static IntPtr SimMonitor()
    {
        var sim = SimWindow();
        return sim == IntPtr.Zero ? Native.MonitorFromPoint(default, Native.MONITOR_DEFAULTTOPRIMARY)
            : Native.MonitorFromWindow(sim, Native.MONITOR_DEFAULTTONEAREST);
    }

    /// <summary>The sim's window, looked up at most every five seconds unless it has gone away.</summary>
    public static nint SimWindow()
    {
        // The lock makes the time check and the update one step for callers on any thread.
        lock (SimWindowGate)
        {
            long now = Environment.TickCount64;
            // The cached handle is looked up again after 5000 ms, or at once if the window it
            // points to no longer exists. TickCount64 does not wrap, so the subtraction stays
            // valid.
            if (now - _simWindowAt > 5000 || (_simWindow != IntPtr.Zero && !Native.IsWindow(_simWindow)))
            { _simWindow = FindSimWindow(); _simWindowAt = now; }
            return _simWindow;
        }
    }

    private static nint _simWindow;
    private static long _simWindowAt;
    private static readonly object SimWindowGate = new();

    private static nint FindSimWindow()
    {
        return Sim.SimProcess.Window();
    }

    private nint _centreOn;

    /// <summary>
    /// Centre the overlay on a monitor. The centring happens on the next placement that can
    /// measure the window.
    /// </summary>
    public void CentreOn(IntPtr monitor)
    {
        // A centring pick overrides any explicit point. The same monitor also becomes the anchor,
        // so a later fall back to the default spot stays on it.
        _centreOn = monitor; _explicit = null; _anchorMonitor = monitor;
        PlaceNow();
    }

    /// <summary>
    /// Place at an explicit desktop point when both coordinates are given; otherwise fall back
    /// to the default spot on the anchor monitor.
    /// </summary>
    public void PlaceAt(int? x, int? y)
    {
        if (x is int px && y is int py) { _explicit = (px, py); _centreOn = IntPtr.Zero; }
        else { _explicit = null; _anchorMonitor = _centreOn != IntPtr.Zero ? _centreOn : SimMonitor(); }
        PlaceNow();
    }

    /// <summary>Place at the default spot on the given monitor.</summary>
    public void PlaceDefaultOn(IntPtr monitor)
    {
        _explicit = null; _centreOn = IntPtr.Zero; _anchorMonitor = monitor;
        PlaceNow();
    }

    private nint _anchorMonitor;

    /// <summary>The rect of the monitor nearest a point, or null if it can't be read.</summary>
    public static DeviceRect? ScreenAt(int x, int y)
    {
        var mon = Native.MonitorFromPoint(new Native.POINT { x = x, y = y }, Native.MONITOR_DEFAULTTONEAREST);
        return !Native.TryMonitor(mon, out var mi) ? null
            : new DeviceRect(mi.rcMonitor.left, mi.rcMonitor.top, mi.rcMonitor.right, mi.rcMonitor.bottom);
    }

    /// <summary>The monitor a point sits on, or zero beyond every monitor.</summary>
    public static IntPtr MonitorAt(int x, int y)
        => Native.MonitorFromPoint(new Native.POINT { x = x, y = y }, Native.MONITOR_DEFAULTTONULL);

    /// <summary>
    /// The DPI scale of the monitor nearest a desktop point.
    /// </summary>
    public static double ScaleAt(int x, int y)
        => Native.ScaleForMonitor(Native.MonitorFromPoint(
            new Native.POINT { x = x, y = y }, Native.MONITOR_DEFAULTTONEAREST), 1.0);

    /// <summary>
    /// The DPI scale of the monitor the window is on, asked of the system.
    /// </summary>
    public double Scale => _hwnd == IntPtr.Zero
        ? 1
        : Native.ScaleForMonitor(Native.MonitorFromWindow(_hwnd, Native.MONITOR_DEFAULTTONEAREST), 1);

    /// <summary>
    /// Tint the outline teal and show the caption while arranging; clear when done.
    /// The window takes the mouse only while arranging.
    /// </summary>
    public void SetArranging(bool on)
    {
        _arranging = on;

        // Without a handle there is nothing to restyle yet; OnSourceInitialized applies the
        // recorded state later.
        if (_hwnd != IntPtr.Zero)
            Native.MakeOverlayStyles(_hwnd, paintOnly: !on);

        _outline.BorderBrush = on ? TealB : Brushes.Transparent;
        _captionBox.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        KeepOnTop();
    }

    /// <summary>
    /// Reassert the window above everything; other topmost windows can be raised above it later.
    /// </summary>
    public void KeepOnTop()
    {
        if (_hwnd == IntPtr.Zero || !IsVisible) return;
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The styles are applied as soon as the handle exists and reflect the current arranging
        // state. SetArranging before this point only records the flag.
        Native.MakeOverlayStyles(_hwnd, paintOnly: !_arranging);
        // Clicking the overlay must never activate it and take focus from the sim.
        System.Windows.Interop.HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
    }

    private const int WM_MOUSEACTIVATE = 0x0021, MA_NOACTIVATE = 3;
    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg == WM_MOUSEACTIVATE)
        {
            // MA_NOACTIVATE lets the click be processed but leaves the window inactive, so
            // keyboard focus stays with the sim.
            handled = true;
            return new IntPtr(MA_NOACTIVATE);
        }
        return IntPtr.Zero;
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // A DPI change alters the scale used to size and clamp the strip, so the window is placed
        // again.
        SchedulePlace();
    }

    /// <summary>
    /// Mouse down on the strip: remember where the press started and capture the mouse so the
    /// drag keeps tracking even if it leaves the strip. Double-click raises <see cref="ResetRequested"/>.
    /// </summary>
    private void OnPress(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_hwnd == IntPtr.Zero) return;
        // The second click of a double-click only raises the reset event and starts no press or
        // drag.
        if (e.ClickCount >= 2) { ResetRequested?.Invoke(); return; }
        if (!Native.GetCursorPos(out _pressAt)) return;
        if (!Native.GetWindowRect(_hwnd, out _pressRect)) return;
        // The bar rect is taken at press time because the window moves during the drag. It may be
        // null, in which case the drag runs without snapping.
        _barAtPress = BarRect();

        _pressed = true;
        _dragging = false;
        // Capture for the move path; the release is also polled, as it may never arrive.
        CaptureMouse();
        _dragPoll.Start();
    }

    private void OnDrag(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_pressed || !Native.GetCursorPos(out var now)) return;
        int dx = now.x - _pressAt.x, dy = now.y - _pressAt.y;

        if (!_dragging)
        {
            // Movement under 4 device pixels on both axes counts as a click. Nothing moves, so a
            // double-click does not nudge the window.
            if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return;   // a click, not a drag
            _dragging = true;
            Cursor = System.Windows.Input.Cursors.SizeAll;
        }

        // The new position is the window's press-time rect plus the cursor delta, all in device
        // pixels from GetCursorPos and GetWindowRect. This makes it independent of WPF's logical
        // units and per-monitor DPI.
        int x = _pressRect.left + dx, y = _pressRect.top + dy;
        if (Snap != null)
        {
            var cur = _barAtPress;
            if (cur != null)
            {
                var c = cur.Value;
                // The candidate bar rect is the press-time rect moved by the cursor delta. Using
                // the press-time rect rather than the live one keeps the snapped result from
                // feeding back into the next move.
                var target = new DeviceRect(c.Left + dx, c.Top + dy, c.Right + dx, c.Bottom + dy);
                var (sx, sy) = Snap(target, Scale);
                // Snap works on the bar's rect, but the window is what moves. The snapped bar
                // origin is shifted back by the bar's offset inside the window at press time. For
                // example, with the window at 100 and the bar at 102, a snap to 500 puts the
                // window at 498.
                x = sx - (c.Left - _pressRect.left);
                y = sy - (c.Top - _pressRect.top);
            }
        }
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }
    private void OnRelease(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_pressed) EndPress();
    }

    /// <summary>End the press: release capture, stop the poller, and report a finished drag.</summary>
    private void EndPress()
    {
        bool wasDrag = _dragging;
        _dragPoll.Stop();
        _pressed = false; _dragging = false; Cursor = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // A press that never became a drag leaves the position and its bookkeeping alone and
        // reports nothing.
        if (!wasDrag || _hwnd == IntPtr.Zero) return;
        if (!Native.GetWindowRect(_hwnd, out var r)) return;
        // Pin the window where it was dropped and report it up.
        _explicit = (r.left, r.top); _centreOn = IntPtr.Zero;
        PlaceNow();
        Moved?.Invoke(r.left, r.top, MonitorKey);
    }

    /// <summary>
    /// The monitor the foreground window is on, falling back to the primary.
    /// </summary>
    private static nint ForegroundMonitor()
    {
        nint fg = Native.GetForegroundWindow();
        return fg != IntPtr.Zero ? Native.MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST)
            : Native.MonitorFromPoint(default, Native.MONITOR_DEFAULTTOPRIMARY);
    }

    /// <summary>
    /// Coalesce placement to one pass per dispatcher cycle.
    /// </summary>
    private bool _placePending;
    private void SchedulePlace()
    {
        if (_placePending) return;
        _placePending = true;
        // Loaded priority runs after layout, so the pass measures the new size. The pending flag
        // folds any number of requests within one dispatcher cycle into a single placement.
        Dispatcher.BeginInvoke(new Action(() => { _placePending = false; PlaceNow(); }), DispatcherPriority.Loaded);
    }

    private void PlaceNow()
    {
        if (_hwnd == IntPtr.Zero || !IsVisible) return;
        // While a drag is in flight, the window's current spot is the explicit one.
        if (_pressed && Native.GetWindowRect(_hwnd, out var w)) { _explicit = (w.left, w.top); _centreOn = IntPtr.Zero; }

        // The monitor to place on: a centring pick, else the explicit point's monitor, else the
        // anchor monitor, else the foreground window's.
        nint mon;
        if (_centreOn != IntPtr.Zero) mon = _centreOn;
        else if (_explicit is { } p)
            mon = Native.MonitorFromPoint(
                new Native.POINT { x = p.X, y = p.Y }, Native.MONITOR_DEFAULTTONEAREST);
        else mon = _anchorMonitor != IntPtr.Zero ? _anchorMonitor : ForegroundMonitor();

        // A handle from an earlier call may point at a monitor that has since gone. In that case
        // the foreground monitor is used, and placement stops if that cannot be read either.
        if (!Native.TryMonitor(mon, out var mi))
        {   // not a valid monitor — fall back to the foreground monitor
            mon = ForegroundMonitor();
            if (!Native.TryMonitor(mon, out mi)) return;
        }
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // The window's current DPI is passed as the fallback for when the monitor's own scale
        // cannot be read.
        _placeScale = Native.ScaleForMonitor(mon, dpi);
        _monitorDeviceWidth = mi.rcMonitor.right - mi.rcMonitor.left;
        var rc = mi.rcMonitor;

        _placing = true;
        try
        {
            // The full bar's width depends on the monitor it lands on, so it is reset after that
            // monitor is known and before measuring.
            if (_p.Bar != null) _p.Bar.Width = BarWidth(_p.Pct);
            UpdateLayout();
            // Before the first layout, ActualWidth is 0, so the measured DesiredSize is used as
            // the width.
            int hPx = OverlayMath.ToDevice(_outline.ActualWidth > 0 ? _outline.ActualWidth : _outline.DesiredSize.Width, _placeScale);

            int x, y;
            // The default origin depends on the strip's device width and on whether the shape sits
            // at the top right. Both are read after layout.
            if (_explicit == null) (x, y) = OverlayMath.DefaultOrigin(new DeviceRect(rc.left, rc.top, rc.right, rc.bottom), hPx, _p.TopRight, _placeScale);
            else { x = _explicit.Value.X; y = _explicit.Value.Y; }

            // A centring pick puts the window in the middle of the monitor and then keeps that
            // spot as the explicit one.
            bool centred = _centreOn != IntPtr.Zero;
            if (centred)
            {
                int hPict = OverlayMath.ToDevice(_outline.ActualHeight > 0 ? _outline.ActualHeight : _outline.DesiredSize.Height, _placeScale);
                // Centring uses integer division in device pixels. On a monitor spanning 0..1920
                // with a 601 px strip, x = (0 + 1920 - 601) / 2 = 659.
                y = (rc.top + rc.bottom - hPict) / 2; x = (rc.left + rc.right - hPx) / 2;
                // The centred spot becomes the explicit position and the centring pick is cleared,
                // so later placements keep it and do not centre again.
                _explicit = (x, y);
                _centreOn = IntPtr.Zero;
            }
            // Clamp only the horizontal position so the strip can't run off the side of the monitor.
            if (!_pressed && !centred && hPx < rc.right - rc.left) x = Math.Max(rc.left, Math.Min(x, rc.right - hPx));

            Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);

            // A centred placement is reported so it can be remembered.
            if (centred) Moved?.Invoke(x, y, MonitorKey);
        }
        finally { _placing = false; }
    }

    /// <summary>The full bar's logical width: a percentage of the monitor it's placed on.</summary>
    private double BarWidth(int pct)
    {
        // Once a monitor has been measured, the width comes from that monitor's device pixels and
        // scale.
        if (_monitorDeviceWidth > 0) return OverlayMath.BarLogicalWidth(_monitorDeviceWidth, pct, _placeScale);
        // With no measured monitor, a logical width is used instead: the preview width, or else
        // the primary screen's. For example, 1920 × 80 / 100 = 1536.
        return Math.Floor((PreviewMonitorWidth ?? SystemParameters.PrimaryScreenWidth) * pct / 100);
    }

    private void ApplyAccent(string? accent)
    {
        _accentVersion = Theme.AccentVersion;
        var colour = WidgetView.AccentColour(accent, Theme.DefaultTeal);
        _accent.Color = colour;
        _accentSoft.Color = Theme.WithAlpha(colour, 0.12);
    }

    /// <summary>Recolours the shared brushes for an opacity setting of 0–100.</summary>
    private void ApplyOpacity(int opacity)
    {
        // The setting is clamped to 0–100 before scaling. At 25, t = 0.25: the page background
        // gets alpha 0.75, faint text 0.5875 and muted text 0.7. Higher settings fade the fills
        // and strengthen the text.
        double t = Math.Clamp(opacity, 0, 100) / 100.0;
        _t = t;
        _bg.Color = Theme.WithAlpha(Theme.Page, 1 - t);
        _edge.Color = Theme.WithAlpha(Theme.Bone, 0.14 * (1 - t));
        _faint.Color = Theme.WithAlpha(Theme.Bone, 0.45 + 0.55 * t);
        _muted.Color = Theme.WithAlpha(Theme.Bone, 0.6 + 0.4 * t);
        _hair.Color = Theme.WithAlpha(Theme.Bone, 0.14 + 0.16 * t);
        _ring.Color = Theme.WithAlpha(Theme.Bone, 0.22 + 0.33 * t);
        _ringFill.Color = Theme.WithAlpha(Theme.Navy, 1 - t);
        _halo.Opacity = Math.Min(1, t * 0.9);
        // The text halo is attached only above t = 0.1. Below that the effect is removed entirely
        // rather than kept at near-zero opacity.
        var effect = t > 0.1 ? _halo : null;
        foreach (var e in _p.Halo) e.Effect = effect;
    }

    private void Fill(GroupOverlayModel m)
    {
        FillCounted(m);

        var p = _p;
        if (p.Code != null) p.Code.Text = (m.Code ?? "").ToUpperInvariant();
        // The tight combined bar shows only the number; otherwise the label is singular for
        // exactly 1 pilot.
        if (p.Pilots != null) p.Pilots.Text = p.Tight ? m.PilotCount.ToString(Inv) : m.PilotCount == 1 ? "1 PILOT" : $"{m.PilotCount} PILOTS";
        p.Route?.Set(m.Waypoints, m.Dots, _accent.Color, _t);

        // A missing nav block is treated as no data, so every stat shows dashes.
        var nav = m.Nav ?? new NavData(false, 0, 0, 0, null, 0, 0, null);
        bool hasData = nav.HasData;
        if (p.Dist != null) p.Dist.Text = hasData ? nav.Dist.ToString("0.0", Inv) : "--";
        // Normalise the rounded bearing to 0..359 even when it is negative or 360 or more. For
        // example, -3 becomes (-3 + 360) % 360 = 357 and shows "357", and 359.6 rounds to 360 and
        // shows "000".
        if (p.Hdg != null) p.Hdg.Text = hasData ? (((int)Math.Round(nav.Brg) % 360 + 360) % 360).ToString("000", Inv) : "---";
        // For example, 12345.4 shows as "12,345". The invariant culture keeps the comma group
        // separator on every system locale.
        if (p.Alt != null) p.Alt.Text = hasData && nav.TargetAlt is double a ? Math.Round(a).ToString("#,0", Inv) : "---";
        if (p.DAlt != null)
        {
            p.DAlt.Text = hasData ? (nav.AltDiff > 0 ? "+" : "") + Math.Round(nav.AltDiff).ToString("0", Inv) : "---";
            // The altitude difference is green within 1000 ft either way and yellow beyond. With
            // no data it uses the accent.
            p.DAlt.Foreground = !hasData ? _accent : Math.Abs(nav.AltDiff) < 1000 ? GreenB : YellowB;
        }
        if (p.Spd != null) p.Spd.Text = hasData ? Math.Round(nav.TargetSpd).ToString("0", Inv) : "---";
        p.Compass?.Set(hasData, nav.ArrowAngle);

        if (p.Follow != null)
            p.Follow.Text = string.IsNullOrWhiteSpace(m.FollowName) ? "Leader" : m.FollowName;

        // The voice zone hides outright when idle.
        if (p.Voice != null && p.VoiceZone != null)
        {
            var v = m.Voice;
            // Only a non-idle voice line shows the zone; a null line counts as idle.
            bool show = v is { State: not VoiceState.Idle };
            p.VoiceZone.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) p.Voice.Set(v!);
        }
    }

    private void FillCounted(GroupOverlayModel m)
    {
        var c = m.Counted;
        if (c == null || string.IsNullOrWhiteSpace(c.Text))
        {
            _countedBox.Visibility = Visibility.Collapsed;
            return;
        }
        string text = c.Text;
        // The compact card drops the second segment of a good notification.
        if (m.Style == "compact" && c.Good)
        {
            var parts = text.Split("  ·  ");
            // Only text with at least three segments changes. For example, "A  ·  B  ·  C  ·  D"
            // becomes "A  ·  C  ·  D"; two or fewer segments are left whole.
            if (parts.Length >= 3) text = parts[0] + "  ·  " + string.Join("  ·  ", parts[2..]);
        }
        // A new brush is made on each call, and the same brush is shared by the text, tick and
        // border of the pill.
        var brush = new SolidColorBrush(c.Good ? Theme.Green : Theme.Yellow);
        _countedText.Text = text;
        _countedText.Foreground = brush;
        _countedTick.Stroke = brush;
        _countedTick.Visibility = c.Good ? Visibility.Visible : Visibility.Collapsed;
        _countedBox.BorderBrush = brush;
        _countedBox.Visibility = Visibility.Visible;
    }

    // ---- styles ----

    private static readonly SolidColorBrush BoneB = Theme.Brush(Theme.Bone), GreenB = Theme.Brush(Theme.Green), YellowB = Theme.Brush(Theme.Yellow),
        RedB = Theme.Brush(Theme.Red), CatchBrush = Theme.Brush(Color.FromArgb(0x01, 0, 0, 0));
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static string ShapeKey(GroupOverlayModel m)
    {
        string style = (m.Style ?? "").ToLowerInvariant();
        // An unrecognised size falls back to medium.
        string size = (m.Size ?? "").ToLowerInvariant() switch { "small" => "small", "large" => "large", "xlarge" => "xlarge", _ => "medium" };
        return style switch
        {
            "compact" => size == "small" ? "slim|small" : $"compact|{size}",
            "combined" => $"combined|{size}",
            _ => $"full|{size}",
        };
    }

    private Parts Build()
    {
        // Every shape key holds a '|', so key[1] is always present.
        var key = _shapeKey.Split('|');
        return key[0] switch
        {
            "compact" => BuildCard(CardSize(key[1])),
            "slim" => BuildSlim(),
            _ => BuildBar(FullSize(key[1]), key[0] == "combined"),
        };
    }

    /// <summary>
    /// The full strip: logo, code, pilot count, the route, the stats line (combined only)
    /// and the voice line.
    /// </summary>
    private Parts BuildBar(FullCfg cfg, bool combined)
    {
        // Only the combined bar under 70% of the monitor shows the bare pilot number. Of the sizes
        // listed, that means small, at 60%.
        var p = new Parts { Pct = cfg.Pct, TopRight = false, Tight = combined && cfg.Pct < 70 };
        double k = cfg.K;
        double logoPx = BarLogoPx * k;
        var grid = new Grid { Height = cfg.BarH - 2 };
        foreach (var w in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

        // Column 0: the logo.
        var logo = Theme.LogoImage(logoPx);
        logo.Margin = new Thickness(0, 0, 14 * k, 0);
        Grid.SetColumn(logo, 0);
        grid.Children.Add(logo);

        // Column 1: the code badge.
        var badge = Badge(p, k);
        badge.Margin = new Thickness(0, 0, 14 * k, 0);
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);

        // Column 2: the pilot count.
        var codeStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16 * k, 0) };
        codeStack.Children.Add(Theme.Dot(8 * k, GreenB));
        p.Pilots = Theme.Text("", Theme.Mono, 11 * k, _muted);
        p.Pilots.Margin = new Thickness(8 * k, 0, 0, 0);
        codeStack.Children.Add(p.Pilots);
        Grid.SetColumn(codeStack, 2);
        grid.Children.Add(codeStack);

        p.Route = new RouteStrip(10 * k)
        {
            Height = cfg.BarH - 8,
            MinWidth = 80,
            Margin = new Thickness(6 * k, 0, 6 * k, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(p.Route, 3);
        grid.Children.Add(p.Route);

        if (combined)
        {
            var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            p.Compass = new Compass(26 * k, false, _accent, _ring, _ringFill);
            p.Compass.Root.Margin = new Thickness(0, 0, 12 * k, 0);
            line.Children.Add(p.Compass.Root);
            line.Children.Add(InlineStats(p, k));
            var followStack = FollowStack(p, k);
            followStack.Margin = new Thickness(16 * k, 0, 0, 0);
            line.Children.Add(followStack);
            var statsCol = LeftRuled(line, k, pad: 14);
            Grid.SetColumn(statsCol, 4);
            grid.Children.Add(statsCol);
        }

        p.Voice = new VoicePart(k, false, _faint);
        p.VoiceZone = LeftRuled(p.Voice.Root, k, pad: 12);
        Grid.SetColumn(p.VoiceZone, 5);
        grid.Children.Add(p.VoiceZone);

        p.Halo.Add(grid);
        var shape = new Border
        {
            Background = _bg,
            BorderBrush = _edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16 * k, 0, 16 * k, 0),
        };
        shape.Child = grid;
        // The bar's width is set here and set again on every placement once the monitor is known.
        shape.Width = BarWidth(cfg.Pct);
        // Clipping keeps the star-sized route column and its neighbours from drawing past the
        // rounded bar when content is wider than the set width.
        shape.ClipToBounds = true;
        p.Bar = shape;
        p.Root = p.Bar;
        return p;
    }

    /// <summary>
    /// One inline stat: label, value and unit. Its minimum width is its widest possible value,
    /// so the layout doesn't move as the number changes.
    /// </summary>
    private TextBlock InlineStat(string label, string unit, double k, out Run value, double gapAfter, params string[] widest)
    {
        var tb = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, gapAfter, 0) };
        AddLabel(tb, label + " ", 8 * k, _faint);
        value = Theme.Run("", Theme.Display, 16 * k, _accent, System.Windows.FontWeights.SemiBold);
        tb.Inlines.Add(value);
        if (unit.Length > 0)
            tb.Inlines.Add(Theme.Run(unit == "°" ? unit : " " + unit, Theme.Mono, 8 * k, _faint));
        // A fixed minimum width stops neighbouring stats from shifting as values change length.
        tb.MinWidth = StatWidth(tb, value, widest);
        return tb;
    }

    /// <summary>
    /// The widest the text block gets over the given patterns ('#' stands for any digit) and "---".
    /// </summary>
    internal static double StatWidth(TextBlock tb, Run value, IEnumerable<string> widest)
    {
        double max = 0;
        // Each '#' pattern is expanded into ten strings, with every '#' replaced by the same
        // digit: "###" gives "000" to "999" in steps of 111. The widest result across these
        // strings and "---" is the one measured.
        foreach (var s in widest.SelectMany(pat => pat.Contains('#') ? "0123456789".Select(d => pat.Replace('#', d)) : new[] { pat }).Append("---"))
        {
            value.Text = s;
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            max = Math.Max(max, tb.DesiredSize.Width);
        }
        // The measuring text is cleared afterwards, and the width is rounded up to a whole unit.
        value.Text = "";
        return Math.Ceiling(max);
    }

    /// <summary>
    /// The stats on one line: distance, heading, a rule, altitude, altitude difference and speed.
    /// </summary>
    private StackPanel InlineStats(Parts p, double k)
    {
        var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        line.Children.Add(InlineStat("DST", "nm", k, out var dist, 14 * k, "###.#"));
        line.Children.Add(InlineStat("HDG", "°", k, out var hdg, 12 * k, "###"));
        line.Children.Add(new Rectangle { Width = 1, Height = 16 * k, Fill = _hair, Margin = new Thickness(0, 0, 12 * k, 0), VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(InlineStat("ALT", "ft", k, out var alt, 14 * k, "##,###"));
        line.Children.Add(InlineStat("ΔALT", "ft", k, out var dAlt, 14 * k, "+####", "-####"));
        line.Children.Add(InlineStat("SPD", "kt", k, out var spd, 0, "###"));
        p.Dist = dist; p.Hdg = hdg; p.Alt = alt; p.DAlt = dAlt; p.Spd = spd;
        return line;
    }

    /// <summary>
    /// The FOLLOWING label over the followed pilot's name, trimmed with an ellipsis.
    /// </summary>
    private FrameworkElement FollowStack(Parts p, double k)
    {
        var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(Theme.Text("FOLLOWING", Theme.Mono, 7.5 * k, _faint));
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        p.Follow = Theme.Text("", Theme.Mono, 11 * k, _accent);
        // The name field has a fixed 96 px width at scale 1, so different names never change the
        // strip's width; longer names are trimmed.
        p.Follow.MaxWidth = 120 * k; p.Follow.Width = 96 * k;
        p.Follow.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(p.Follow);
        sp.Children.Add(row);
        return sp;
    }

    /// <summary>A column with a 1-pixel rule on its left edge and some padding.</summary>
    private Border LeftRuled(UIElement child, double k, double pad)
    {
        var b = new Border { BorderBrush = _hair, BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(pad * k, 0, 0, 0), Margin = new Thickness(14 * k, 0, 0, 0) };
        b.Child = child;
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>The compact card: logo and code on top, then the compass next to the stats,
    /// the followed pilot and the voice line.</summary>
    private Parts BuildCard(CardCfg c)
    {
        var p = new Parts { TopRight = true };
        double k = c.K;
        var col = new StackPanel { Width = c.W };

        // The top plate: logo on the left, code badge on the right.
        var badge = Badge(p, k);
        var top = new Grid();
        // The card logo is 1.2 times the configured logo size, rounded to a whole unit.
        var logo = Theme.LogoImage(Math.Round(c.Logo * 1.2));
        logo.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        top.Children.Add(logo);
        badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        top.Children.Add(badge);
        p.Halo.Add(top);
        col.Children.Add(new Border { Background = _bg, BorderBrush = _edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12 * k, 6 * k, 8 * k, 6 * k), Child = top });

        // compass | stats, then the followed pilot under the whole block.
        var body = new StackPanel();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        p.Compass = new Compass(c.Compass, true, _accent, _ring, _ringFill);
        grid.Children.Add(p.Compass.Root);
        var stats = new StackPanel { Margin = new Thickness(16 * k, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        stats.Children.Add(CardRow("DIST", "nm", c.Val, c, out var dist));
        stats.Children.Add(CardRow("HDG", "°", c.Val, c, out var hdg));
        stats.Children.Add(new Rectangle { Height = 1, Fill = _hair, Margin = new Thickness(0, 2 * k, 0, 7 * k) });
        stats.Children.Add(CardRow("ALT", "ft", c.ValSm, c, out var alt));
        stats.Children.Add(CardRow("ΔALT", "ft", c.ValSm, c, out var dAlt));
        stats.Children.Add(CardRow("LDR SPD", "kt", c.ValSm, c, out var spd, last: true));
        p.Dist = dist; p.Hdg = hdg; p.Alt = alt; p.DAlt = dAlt; p.Spd = spd;
        Grid.SetColumn(stats, 1);
        grid.Children.Add(stats);
        body.Children.Add(grid);

        var fRow = new DockPanel { Margin = new Thickness(0, 12 * k, 0, 0), LastChildFill = true };
        var fLabel = Theme.Text("FOLLOWING", Theme.Mono, c.Label, _faint);
        DockPanel.SetDock(fLabel, Dock.Left);
        fRow.Children.Add(fLabel);
        p.Follow = Theme.Text("", Theme.Mono, c.Label + 2, _accent);
        p.Follow.Margin = new Thickness(10 * k, 0, 0, 0);
        p.Follow.TextTrimming = TextTrimming.CharacterEllipsis;
        p.Follow.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        fRow.Children.Add(p.Follow);
        body.Children.Add(fRow);

        // The voice line sits under a rule at the bottom of the card.
        p.Voice = new VoicePart(k, true, _faint);
        p.VoiceZone = new Border { BorderBrush = _hair, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 10 * k, 0, 0), Padding = new Thickness(0, 9 * k, 0, 0),
            Child = p.Voice.Root };
        body.Children.Add(p.VoiceZone);

        p.Halo.Add(body);
        col.Children.Add(new Border { Background = _bg, BorderBrush = _edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14 * k, 12 * k, 14 * k, 14 * k), Margin = new Thickness(0, 4, 0, 0), Child = body });

        p.Root = col;
        return p;
    }

    /// <summary>A stat row: the label at the left, baseline-aligned with the value and unit at the right.</summary>
    private Grid CardRow(string label, string unit, double valSize, CardCfg c, out Run value, bool last = false)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, last ? 0 : 6 * c.K) };
        var lbl = Theme.Text("", Theme.Mono, c.Label, _faint);
        AddLabel(lbl, label, c.Label, _faint);
        lbl.VerticalAlignment = VerticalAlignment.Bottom;
        lbl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Pad the label so its baseline lines up with the value's.
        double pad = Descent(Theme.Display, valSize) - Descent(Theme.Mono, c.Label);
        lbl.Margin = new Thickness(0, 0, 0, Math.Max(0, pad));
        grid.Children.Add(lbl);
        var val = new TextBlock { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        value = Theme.Run("", Theme.Display, valSize, _accent, System.Windows.FontWeights.SemiBold);
        val.Inlines.Add(value);
        val.Inlines.Add(Theme.Run(unit == "°" ? " °" : " " + unit, Theme.Mono, c.Unit, _faint));
        grid.Children.Add(val);
        return grid;
    }

    /// <summary>A label, with a leading Δ drawn in the body font slightly larger.</summary>
    private static void AddLabel(TextBlock tb, string text, double size, Brush fg)
    {
        if (text.StartsWith('Δ'))
        {
            tb.Inlines.Add(Theme.Run("Δ", Theme.Body, size * 1.1, fg, System.Windows.FontWeights.Medium));
            text = text[1..];
        }
        tb.Inlines.Add(Theme.Run(text, Theme.Mono, size, fg));
    }

    /// <summary>
    /// The descent is the part of the line spacing below the baseline, scaled to the font size;
    /// both values are per unit em.
    /// </summary>
    private static double Descent(System.Windows.Media.FontFamily f, double size) => (f.LineSpacing - f.Baseline) * size;

    /// <summary>
    /// The slim strip: compass, stats, followed pilot and voice line in one 26-pixel row.
    /// </summary>
    private Parts BuildSlim()
    {
        var p = new Parts { TopRight = true };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Height = 26 };

        p.Compass = new Compass(22, false, _accent, _ring, _ringFill);
        p.Compass.Root.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(p.Compass.Root);
        row.Children.Add(InlineStats(p, k: 1));
        var followStack = FollowStack(p, k: 1);
        followStack.Margin = new Thickness(16, 0, 0, 0);
        row.Children.Add(followStack);

        p.Voice = new VoicePart(k: 1, false, _faint);
        p.VoiceZone = LeftRuled(p.Voice.Root, k: 1, pad: 12);
        row.Children.Add(p.VoiceZone);

        p.Halo.Add(row);
        var pill = new Border
        {
            Background = _bg,
            BorderBrush = _edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 6, 14, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        pill.Child = row;
        p.Root = pill;
        return p;
    }

    /// <summary>The code badge: the group code in an accent-bordered, accent-tinted box.</summary>
    private Border Badge(Parts p, double k)
    {
        const int sz = 12;
        p.Code = Theme.Text("", Theme.Mono, sz * k, _accent);
        var rect = new Border
        {
            BorderBrush = _accent, BorderThickness = new Thickness(1),
            Background = _accentSoft,
            CornerRadius = new CornerRadius(4), Height = 26.4 * k,
            Padding = new Thickness(9.6 * k, 0, 9.6 * k, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        rect.Child = p.Code;
        return rect;
    }

    /// <summary>The parts of a built shape that <see cref="Fill"/> writes to.</summary>
    private sealed class Parts
    {
        public Border? Bar;
        public int Pct;
        public bool TopRight;
        public bool Tight;
        public TextBlock? Code;
        public TextBlock? Pilots;
        public TextBlock? Follow;
        public RouteStrip? Route;
        public GroupOverlayWindow.Compass? Compass;
        public Run? Dist;
        public Run? Hdg;
        public Run? Alt;
        public Run? DAlt;
        public Run? Spd;
        public VoicePart? Voice;
        public FrameworkElement? VoiceZone;
        /// <summary>
        /// A placeholder Border means Root is never null before the first build.
        /// </summary>
        public FrameworkElement Root = new Border();
        public readonly List<UIElement> Halo = new();
    }

    /// <summary>
    /// The direction arrow, optionally over a ring. It turns the short way to each new angle.
    /// </summary>
    private sealed class Compass
    {
        public readonly Grid Root;
        private readonly RotateTransform _rot;
        private readonly Path _arrow;
        private double _angle;

        /// <param name="ring">Whether to draw the ring behind the arrow.</param>
        public Compass(double d, bool ring, Brush accent, Brush ringStroke, Brush ringFill)
        {
            Root = new Grid { Width = d, Height = d, VerticalAlignment = VerticalAlignment.Center };
            if (ring)
            {
                Root.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = ringStroke, StrokeThickness = 1.5, Fill = ringFill });
            }
            // With a ring, the arrow fits within 46% of the diameter so it clears the ring's
            // stroke. Without one, it uses 86%.
            double mid = d / 2, outer = ring ? d * 0.46 : d * 0.86, petal = outer * 0.34;
            var apex = new Point(mid, mid - outer * 0.55);
            var geo = new StreamGeometry();
            using (var c = geo.Open())
            {
                c.BeginFigure(apex, true, true);
                c.LineTo(new Point(mid + petal, mid + outer * 0.45), true, true);
                c.LineTo(new Point(mid, mid + outer * 0.22), true, true);
                c.LineTo(new Point(mid - petal, mid + outer * 0.45), true, true);
            }
            geo.Freeze();
            _rot = new RotateTransform(0, mid, mid);
            _arrow = new Path { Data = geo, Fill = accent, RenderTransform = _rot };
            Root.Children.Add(_arrow);
        }

        public void Set(bool has, double angle)
        {
            _arrow.Opacity = has ? 1 : 0.35;
            // A missing or non-finite angle points the arrow straight up rather than feeding NaN
            // or infinity into the transform.
            double target = has && double.IsFinite(angle) ? angle : 0;
            // Fold the turn into -180..180 so the arrow takes the short way. Going from 10° to
            // 350°: (350 - 10) % 360 = 340, then (340 + 540) % 360 - 180 = -20, a 20° turn back.
            // Going from 350° to 10°: -340 becomes (200 % 360) - 180 = +20. C# % keeps the sign of
            // the dividend, which is why the second line adds 540 before taking the modulus again.
            double delta = (target - _angle) % 360;         // fold to the short way
            delta = (delta + 540) % 360 - 180;
            // Changes under 0.05° are skipped so that repeated fills with the same bearing do not
            // restart the animation every time.
            if (Math.Abs(delta) < 0.05) return;
            // _angle accumulates without wrapping, so it can grow past 360 or below 0. That keeps
            // every animation a short turn and never sends it back across 0.
            _angle += delta;
            // Not loaded yet: set the angle directly instead of animating.
            if (!Root.IsLoaded)
            {
                // Clearing the animation first is needed because a running animation would
                // override the local Angle value set on the next line.
                _rot.BeginAnimation(RotateTransform.AngleProperty, null);
                _rot.Angle = _angle;
                return;
            }

            // SnapshotAndReplace starts the new turn from wherever the current animation has
            // reached, so a quick run of updates never makes the arrow jump.
            _rot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(_angle, TimeSpan.FromMilliseconds(240)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } }, HandoffBehavior.SnapshotAndReplace);
        }
    }

    // ---------------- voice ----------------

    /// <summary>
    /// The voice feedback line. Built once; <see cref="Set"/> rewrites marker and text only:
    /// a green check, a red cross, a yellow cross or a pulsing dot while listening.
    /// </summary>
    sealed class VoicePart
    {
        public readonly System.Windows.FrameworkElement Root;
        private readonly Path _tick, _crossRed, _crossYellow;
        private readonly Ellipse _dot;
        private readonly TextBlock _phrase;
        private readonly TextBlock _keys;
        private bool _pulsing;

        public VoicePart(double k, bool card, Brush faint)
        {
            // One box holds every marker, so swapping them never shifts the text.
            double sz = 12 * k;
            _tick = Theme.Tick(sz, GreenB);
            _crossRed = Theme.Cross(sz, RedB);
            _crossYellow = Theme.Cross(sz, YellowB);
            _dot = Theme.Dot(8 * k, TealB);
            _dot.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

            // Every marker sits in one box of fixed size, so only visibility changes between
            // states and the phrase never moves.
            var box = new Grid { Width = sz, Height = sz, Margin = new Thickness(0, 0, 8 * k, 0), VerticalAlignment = VerticalAlignment.Center };
            foreach (UIElement m in new UIElement[] { _tick, _crossRed, _crossYellow, _dot }) box.Children.Add(m);

            _phrase = Theme.Text("", Theme.Mono, 11 * k, BoneB);
            _keys = Theme.Text("", Theme.Mono, 10 * k, faint);
            _keys.Margin = new Thickness(10 * k, 0, 0, 0);

            if (card)
            {
                // The keys dock right so the phrase can wrap into the remaining width.
                var grid = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(box, Dock.Left);
                DockPanel.SetDock(_keys, Dock.Right);
                _phrase.TextWrapping = TextWrapping.Wrap;
                grid.Children.Add(box);
                grid.Children.Add(_keys);
                grid.Children.Add(_phrase);
                Root = grid;
            }
            else
            {
                _phrase.MaxWidth = 260 * k;
                _phrase.TextTrimming = TextTrimming.CharacterEllipsis;
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(box);
                row.Children.Add(_phrase);
                row.Children.Add(_keys);
                Root = row;
            }
        }

        public void Set(VoiceLine v)
        {
            _tick.Visibility = v.State == VoiceState.Accepted ? Visibility.Visible : Visibility.Collapsed;
            _crossRed.Visibility = v.State == VoiceState.Rejected ? Visibility.Visible : Visibility.Collapsed;
            _crossYellow.Visibility = v.State == VoiceState.Blocked ? Visibility.Visible : Visibility.Collapsed;
            _dot.Visibility = v.State == VoiceState.Listening ? Visibility.Visible : Visibility.Collapsed;

            bool hasText = !string.IsNullOrWhiteSpace(v.Text);
            _phrase.Text = v.State switch
            {
                VoiceState.Listening => "listening…",
                VoiceState.Rejected => hasText ? v.Text! : "didn’t catch that",
                VoiceState.Blocked => hasText ? v.Text! : "not in the sim",
                _ => v.Text ?? "",
            };
            bool showKeys = v.State == VoiceState.Accepted && !string.IsNullOrWhiteSpace(v.Keys);
            _keys.Text = showKeys ? v.Keys!.ToUpperInvariant() : "";
            _keys.Visibility = showKeys ? Visibility.Visible : Visibility.Collapsed;

            bool listening = v.State == VoiceState.Listening;
            // The pulse is started or stopped only when the listening state flips. Repeated
            // listening updates would otherwise restart the animation from full opacity.
            if (listening == _pulsing) return;       // only when the state actually flips
            _pulsing = listening;
            // Passing null removes the pulse, and the dot returns to its base opacity.
            _dot.BeginAnimation(UIElement.OpacityProperty,
                listening ? new DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(550)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever } : null);
        }
    }
}
