/*
 * Hosts one widget card in a transparent, top-most window that never takes focus, with an outline
 * border around the card. In arranging mode the outline shows and a left press starts a drag.
 * OnPress records the cursor and window rectangle, and a 15 ms timer then polls the physical
 * button. OnDrag moves the window by the cursor delta, through Snap if that is set. EndPress
 * raises Moved with the final top-left and the monitor's device name, but only if the window
 * actually moved. A double-click raises ResetRequested instead. Placement, position and scale are
 * in device pixels and need the handle set in OnSourceInitialized.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZensaVio.Overlay;

public sealed class WidgetWindow : Window
{
 private static readonly Brush OutlineB = Theme.Brush(Color.FromArgb(0xB3, 0x2B, 0xD9, 0xDF));
 private static readonly Brush DraggingB = Theme.Brush(Color.FromRgb(0xF5, 0xB8, 0x3D));
 /// <summary>
 /// This fill has an alpha of 1 rather than 0, so the card area in the layered window still takes
 /// mouse hits while arranging.
 /// </summary>
 private static readonly Brush CatchB = Theme.Brush(Color.FromArgb(0x01, 0, 0, 0));

 private nint _hwnd;
 public nint Handle => _hwnd;
 public string Id { get; }

 public event Action<WidgetWindow, int, int, string>? Moved;
 public Func<WidgetWindow, DeviceRect, (int X, int Y)>? Snap { get; set; }
 public event Action<WidgetWindow>? ResetRequested;

 /// <summary>
 /// The outline's 3 padding plus its 1 border equals this 4, which is the room between the window
 /// edge and the card.
 /// </summary>
 private const double Pad = 4;
 private readonly Border _outline;
 private readonly Border _card;
 private readonly WidgetView _view = new();
 private readonly DispatcherTimer _dragPoll;
 private bool _arranging, _pressed, _dragging;
 private Native.POINT _pressAt;
 private Native.RECT _pressRect;

 public WidgetWindow(string id, string size)
 {
 Id = id;
 Title = "ZENSAVIO widget";
 WindowStyle = WindowStyle.None;
 AllowsTransparency = true;
 Background = Brushes.Transparent;
 Topmost = true;
 ShowActivated = false;
 ShowInTaskbar = false;
 Focusable = false;
 ResizeMode = ResizeMode.NoResize;
 SizeToContent = SizeToContent.WidthAndHeight;
 UseLayoutRounding = true;
 Left = -32000;
 Top = -32000;

 _view.SizeName = size;
 _card = new Border
 {
  CornerRadius = new CornerRadius(10),
  Background = Brushes.Transparent,
  Child = _view
 };
 _outline = new Border
 {
  Padding = new Thickness(3),
  BorderThickness = new Thickness(1),
  CornerRadius = new CornerRadius(10 + 3),
  BorderBrush = Brushes.Transparent,
  Background = Brushes.Transparent,
  Child = _card
 };
 Content = _outline;

 PreviewMouseLeftButtonDown += OnPress;
 // Release ends the press here. The poll timer also ends it if the button is seen up without this
 // event arriving.
 PreviewMouseLeftButtonUp += (_, e) =>
 {
  e.Handled = true;
  if (_pressed)
  EndPress();
 };
 _dragPoll = new DispatcherTimer(DispatcherPriority.Input)
  { Interval = TimeSpan.FromMilliseconds(15) };
 _dragPoll.Tick += (_, _) =>
 {
  if (!_pressed)
  {
   _dragPoll.Stop();
   return;
  }

  // The button state is read from the system rather than from WPF events, so a release outside the
  // window still ends the drag.
  if (!Native.PrimaryButtonDown())
  {
   EndPress();
   return;
  }

  OnDrag();
 };
 }

 public string SizeName
 {
  get => _view.SizeName;
  set => _view.SizeName = value;
 }

 public void Set(WidgetModel model) => _view.Set(model);

 public void SetLook(int transparency, string accent) => _view.SetLook(transparency, accent);

 public static Size Outer(string size)
 {
  var card = WidgetSizes.Of(size);
  return new Size(card.Width + Pad * 2, card.Height + Pad * 2);
 }

 public static double OutlineRoom => Pad;

 public void SetArranging(bool on)
 {
  _arranging = on;
  _outline.BorderBrush = on ? OutlineB : Brushes.Transparent;
  _card.Background = on ? CatchB : Brushes.Transparent;
  Cursor = on ? Cursors.SizeAll : null;
  if (_hwnd != nint.Zero)
  Native.MakeOverlayStyles(_hwnd, paintOnly: !on);
  if (!on && _pressed)
  EndPress();
 }

 public void PlaceAt(int x, int y)
 {
  if (_hwnd == nint.Zero)
  return;
  Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
   Native.SWP_NOACTIVATE | Native.SWP_NOSIZE | Native.SWP_SHOWWINDOW);
 }

 public (int X, int Y)? Position
 {
  get
  {
  // This returns null before the handle exists or if the window rectangle cannot be read.
  if (_hwnd == nint.Zero ||
   !Native.GetWindowRect(_hwnd, out var r))
  return null;
  return (r.left, r.top);
  }
 }

 public string MonitorKey
 {
  get
  {
  if (_hwnd == nint.Zero ||
   !Native.TryMonitor(Native.MonitorFromWindow(_hwnd, Native.MONITOR_DEFAULTTONEAREST),
    out var mi))
  return "";
  return mi.szDevice;
  }
 }

 public void ShowWidget()
 {
  if (!IsVisible)
  Show();
 }

 public void KeepOnTop()
 {
  if (_hwnd == nint.Zero || !IsVisible)
  return;
  Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
   Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
 }

 protected override void OnSourceInitialized(EventArgs e)
 {
 base.OnSourceInitialized(e);
 _hwnd = new WindowInteropHelper(this).Handle;
 Native.MakeOverlayStyles(_hwnd, paintOnly: !_arranging);
 HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
 }

 private static nint WndProc(nint hwnd, int msg, nint w, nint l, ref bool handled)
 {
  if (msg == Native.WM_MOUSEACTIVATE)
  {
  handled = true;
  return (nint)Native.MA_NOACTIVATE;
  }

  return nint.Zero;
 }

 private void OnPress(object sender, MouseButtonEventArgs e)
 {
  e.Handled = true;
  // The press is always swallowed, but it only acts while arranging.
  if (!_arranging || _hwnd == nint.Zero)
  return;

  if (e.ClickCount >= 2)
  {
  ResetRequested?.Invoke(this);
  return;
  }

  // The starting cursor and window rectangle are snapshotted so every later move is computed from
  // the original spot, not accumulated.
  if (!Native.GetCursorPos(out _pressAt) || !Native.GetWindowRect(_hwnd, out _pressRect))
  return;
  _pressed = true;
  _dragging = false;
  CaptureMouse();
  _dragPoll.Start();
 }

 private void OnDrag()
 {
  if (!_pressed || !Native.GetCursorPos(out var cur))
  return;

  int dx = cur.x - _pressAt.x, dy = cur.y - _pressAt.y;
  if (!_dragging)
  {
  // A move counts as a drag only once the cursor has gone 4 or more pixels on either axis. Smaller
  // jitter leaves the window where it is.
  if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4)
   return;
  _dragging = true;
  _outline.BorderBrush = DraggingB;
  }

  var raw = new DeviceRect(_pressRect.left + dx, _pressRect.top + dy,
  _pressRect.right + dx, _pressRect.bottom + dy);
  // If Snap is set, it chooses the final top-left from the unsnapped rectangle. Otherwise the raw
  // position is used.
  var (x, y) = Snap?.Invoke(this, raw) ?? (raw.Left, raw.Top);
  Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
   Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
 }

 public bool Dragging => _dragging;

 private static Brush LitB => Theme.TealBrush;

 public void Light(TimeSpan span, bool blink = false)
 {
  // Any earlier highlight is cancelled. Its tick handler would otherwise restore the outline on
  // its own schedule.
  _lit?.Stop();
  _outline.BorderBrush = LitB;
  // Border 3 plus padding 1 keeps the total at 4, so the card does not shift while lit.
  _outline.BorderThickness = new Thickness(3);
  _outline.Padding = new Thickness(1);

  int ticks = 0;
  _lit = new DispatcherTimer { Interval = blink ? TimeSpan.FromMilliseconds(250) : span };
  _lit.Tick += (_, _) =>
  {
  // With blink set, the timer ticks every 250 ms and toggles the outline until ticks*250 reaches
  // the span. For a 1 s span, ticks 1–3 toggle and tick 4 restores the normal outline. Without
  // blink, a single tick after the span restores it.
  if (blink && ++ticks * 250 < span.TotalMilliseconds)
  {
   _outline.BorderBrush = ticks % 2 == 0 ? LitB : Brushes.Transparent;
   return;
  }

  _lit.Stop();
  _outline.BorderThickness = new Thickness(1);
  _outline.Padding = new Thickness(3);
  _outline.BorderBrush = _arranging ? OutlineB : Brushes.Transparent;
  };
  _lit.Start();
 }

 private DispatcherTimer? _lit;

 public bool Rect(out DeviceRect r)
 {
  r = default;
  if (_hwnd == nint.Zero || !Native.GetWindowRect(_hwnd, out var wr))
  return false;
  r = new DeviceRect(wr.left, wr.top, wr.right, wr.bottom);
  return true;
 }

 /// <summary>
 /// The card on screen, the window less its outline room; null while the window is not showing.
 /// </summary>
 public DeviceRect? DragRect => IsVisible && Rect(out var r) ? r.Inset(OverlayMath.ToDevice(OutlineRoom, Scale)) : null;

 public double Scale => Native.ScaleForMonitor(
  Native.MonitorFromWindow(_hwnd, Native.MONITOR_DEFAULTTONEAREST), 1);

 private void EndPress()
 {
 // The drag flag is read before it is cleared, because it decides whether Moved fires.
 bool dropped = _dragging;
 _dragPoll.Stop();
 _pressed = false;
 _dragging = false;
 if (IsMouseCaptured)
  ReleaseMouseCapture();
 _outline.BorderBrush = _arranging ? OutlineB : Brushes.Transparent;
 if (dropped && _hwnd != nint.Zero && Native.GetWindowRect(_hwnd, out var r))
  Moved?.Invoke(this, r.left, r.top, MonitorKey);
 }
}
