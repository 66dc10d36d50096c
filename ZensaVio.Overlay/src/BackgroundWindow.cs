/*
 * A borderless, topmost window filled with a solid colour and sized in device pixels, which can be
 * dragged with the mouse in arrange mode. In arrange mode it shows an outline and a size label. A
 * press records the cursor and window rectangle, captures the mouse and starts a 15 ms timer. Each
 * tick reads the real cursor, lets the Snap callback adjust the new position and moves the window
 * with SetWindowPos. The press ends on mouse-up, when a tick finds the button released, or when
 * arrange mode is turned off. Moved is raised with the final top-left and monitor name only if the
 * drag passed the slop. A double-click raises ResetRequested instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZensaVio.Overlay;

/// <summary>
/// The sim's background canvas as a window, always present. Its outline is the arrange-mode handle.
/// </summary>
public sealed class BackgroundWindow : Window
{
    private static readonly Brush OutlineB = Theme.Brush(Color.FromArgb(179, 43, 217, 223));
    private static readonly Brush DraggingB = Theme.Brush(Color.FromRgb(245, 184, 61));
    private static readonly Brush NavyB = Theme.Brush(Color.FromRgb(11, 19, 32));
    private static readonly Brush BlackB = Theme.Brush(Colors.Black);
    private static readonly Brush GreenB = Theme.Brush(Color.FromRgb(0, 255, 0));

    private readonly Border _outline;
    private readonly TextBlock _says;
    private readonly DispatcherTimer _dragPoll;
    private nint _hwnd;
    private bool _arranging;
    private bool _pressed;
    private bool _dragging;
    private Native.POINT _pressAt;
    private Native.RECT _pressRect;
    /// <summary>
    /// The size in device pixels until SetLook supplies one.
    /// </summary>
    private int _w = 1280, _h = 720;
    private string _colour = ""; // "" is the navy field

    /// <summary>The drag ended at this point on this monitor.</summary>
    public event Action<int, int, string>? Moved;

    /// <summary>This rect's snap: the x and y to settle at.</summary>
    public Func<DeviceRect, (int X, int Y)>? Snap { get; set; }

    /// <summary>
    /// Raised on a double-click while arranging.
    /// </summary>
    public event Action? ResetRequested;

    public BackgroundWindow()
    {
        Title = "ZENSAVIO background";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Manual;
        UseLayoutRounding = true;
        Left = -32000; // off-screen until placed
        Top = -32000;

        _says = Theme.Text("", Theme.Mono, 13, Theme.Brush(Color.FromArgb(153, 242, 241, 238)));
        _says.HorizontalAlignment = HorizontalAlignment.Center;
        _says.VerticalAlignment = VerticalAlignment.Center;
        _says.Visibility = Visibility.Collapsed;
        _outline = new Border
        {
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            Background = NavyB,
            Child = _says,
        };
        Content = _outline;

        PreviewMouseLeftButtonDown += OnPress;
        // Mouse-up is always marked handled; it ends the press only if one is under way.
        PreviewMouseLeftButtonUp += (_, e) => { e.Handled = true; if (_pressed) EndPress(); };

        // Polling reads the cursor and button state directly, so a release this window never sees
        // still ends the press on the next tick.
        _dragPoll = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
        _dragPoll.Tick += (_, _) =>
        {
            if (!_pressed) { _dragPoll.Stop(); return; }
            if (!Native.PrimaryButtonDown()) { EndPress(); return; }
            OnDrag();
        };

        // The size is stored in device pixels, so a DPI change needs the DIP size recomputed.
        DpiChanged += (_, _) => FitSize();
    }

    /// <summary>Set the size in device pixels and the colour.</summary>
    public void SetLook(int width, int height, string colour)
    {
        // The window is refitted only when the size changed. The brush is swapped only when the
        // colour changed; any colour other than "black" or "green" gives navy.
        var size = width != _w || height != _h;
        _w = width;
        _h = height;
        if (colour != _colour)
        {
            _colour = colour;
            _outline.Background = colour == "black" ? BlackB : colour == "green" ? GreenB : NavyB;
        }
        _says.Text = $"BACKGROUND · {_w} x {_h} px";
        if (size) FitSize();
    }

    private void FitSize()
    {
        // Before the handle exists, a scale of 1 is assumed. Example: 1920 × 1080 at scale 1.5
        // gives 1280 × 720 DIPs.
        var dpi = _hwnd != IntPtr.Zero ? Native.ScaleForMonitor(Native.MonitorFromWindow(_hwnd, Native.MONITOR_DEFAULTTONEAREST), 1) : 1.0;
        Width = _w / dpi;
        Height = _h / dpi;
    }

    public void SetArranging(bool on)
    {
        if (_arranging == on) return;
        _arranging = on;
        _outline.BorderBrush = on ? OutlineB : Brushes.Transparent;
        _says.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Cursor = on ? System.Windows.Input.Cursors.SizeAll : null;
        // Passes the opposite of on, so the overlay flag is off while arranging.
        if (_hwnd != IntPtr.Zero) Native.MakeOverlayStyles(_hwnd, !on);
        // Leaving arrange mode mid-press ends the press, which still raises Moved if a drag was
        // under way.
        if (!on && _pressed) EndPress();
    }

    public void ShowBackground()
    {
        if (!IsVisible) Show();
        FitSize();
    }

    public void PlaceAt(int x, int y)
    {
        if (_hwnd == IntPtr.Zero) return;
        // Moves to a device-pixel position and keeps the size, then refits because the new
        // monitor's scale may differ.
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | 0x0040);
        FitSize();
    }

    /// <summary>Raise the window to the top, or just below the given window.</summary>
    public void KeepOnTop(nint lowest = 0)
    {
        // Does nothing before the handle exists or while hidden.
        if (_hwnd == IntPtr.Zero || !IsVisible) return;
        Native.SetWindowPos(_hwnd, lowest == 0 ? Native.HWND_TOPMOST : lowest, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    public bool Rect(out DeviceRect r)
    {
        r = default;
        // Returns false, leaving r at default, when there is no handle, the window is hidden or
        // GetWindowRect fails.
        if (_hwnd == IntPtr.Zero || !IsVisible || !Native.GetWindowRect(_hwnd, out var rect)) return false;
        r = new DeviceRect(rect.left, rect.top, rect.right, rect.bottom);
        return true;
    }

    /// <summary>
    /// The device name of the nearest monitor, or "" when there is no handle or the lookup fails.
    /// </summary>
    public string MonitorKey => _hwnd == IntPtr.Zero ? "" :
        Native.TryMonitor(Native.MonitorFromWindow(_hwnd, Native.MONITOR_DEFAULTTONEAREST), out var mi) ? mi.szDevice : "";

    public bool Dragging => _dragging;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Applies the styles for the current arranging state, because a SetArranging call made
        // before the handle existed skipped this step.
        Native.MakeOverlayStyles(_hwnd, !_arranging);
        // A click never activates the window.
        System.Windows.Interop.HwndSource.FromHwnd(_hwnd)?.AddHook((nint h, int msg, nint w, nint l, ref bool handled) =>
{
    if (msg == 0x21) { handled = true; return new IntPtr(3); }   // MA_NOACTIVATE, never MA_ACTIVATE
    return IntPtr.Zero;
});
    }

    private void OnPress(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!_arranging || _hwnd == IntPtr.Zero) return;
        // A double-click requests a reset and does not start a press.
        if (e.ClickCount >= 2) { ResetRequested?.Invoke(); return; }
        // If either the cursor or the window rectangle can't be read, no press starts.
        if (!Native.GetCursorPos(out _pressAt) || !Native.GetWindowRect(_hwnd, out _pressRect)) return;
        _pressed = true;
        _dragging = false;
        // Capturing the mouse makes mouse-up return here even when the cursor leaves the window.
        CaptureMouse();
        _dragPoll.Start();
    }

    private void OnDrag()
    {
        if (!_pressed || !Native.GetCursorPos(out var at)) return;
        // The offset from the press point is added to the rectangle recorded at the press, not to
        // the current position, so snap corrections don't build up. Example: press at (100,100) on
        // a rectangle at left 500, top 300; the cursor at (130,95) gives (530,295) before Snap.
        int dx = at.x - _pressAt.x, dy = at.y - _pressAt.y;
        if (!_dragging)
        {
            if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return; // a 4 device px slop
            _dragging = true;
            _outline.BorderBrush = DraggingB; // amber while dragging
        }
        // The window follows the cursor, Snap pulling it where it should settle.
        var moved = new DeviceRect(_pressRect.left + dx, _pressRect.top + dy, _pressRect.right + dx, _pressRect.bottom + dy);
        // Without a Snap callback, the raw position is used.
        var snap = Snap?.Invoke(moved) ?? (moved.Left, moved.Top);
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, snap.X, snap.Y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    private void EndPress()
    {
        // Whether a real drag happened must be read before the flags are cleared.
        var was = _dragging;
        _dragPoll.Stop();
        _pressed = false;
        _dragging = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Restores the outline after the amber drag colour.
        _outline.BorderBrush = _arranging ? OutlineB : Brushes.Transparent;
        // Only a real drag reports. FitSize runs first because the window may now sit on a monitor
        // with a different scale.
        if (was && _hwnd != IntPtr.Zero && Native.GetWindowRect(_hwnd, out var rect))
        {
            FitSize();
            Moved?.Invoke(rect.left, rect.top, MonitorKey);
        }
    }
}
