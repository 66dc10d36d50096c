/*
 * Shows a borderless, transparent, top-most pill with an "ARRANGING" label and a "Done" button
 * while overlays are being arranged, and raises Done when that button is clicked. The window
 * avoids taking focus in three ways: it is created without activation, it never has focus, and its
 * message hook answers mouse-activation with no-activate. The handle is stored in
 * OnSourceInitialized. SetDragging's style call and every ShowOn or KeepOnTop repositioning do
 * nothing until that handle is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace ZensaVio.Overlay;

public sealed class ArrangeBannerWindow : Window
{
 private nint _hwnd;
 public event Action? Done;

 public ArrangeBannerWindow()
 {
 Title = "ZENSAVIO arranging overlays";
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
 // The window is parked far off-screen until ShowOn moves it in device pixels.
 Left = -32000;
 Top = -32000;

 var teal = Theme.Brush(Color.FromRgb(0x2B, 0xD9, 0xDF));
 var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
 var label = Theme.Text("ARRANGING", Theme.Mono, 12, teal, FontWeights.SemiBold);
 label.Margin = new Thickness(0, 0, 12, 0);
 bar.Children.Add(label);
 var done = new Border
 {
  Height = 32,
  Padding = new Thickness(14, 0, 14, 0),
  CornerRadius = new CornerRadius(16),
  Background = teal,
  Cursor = Cursors.Hand,
  Child = Theme.Text("Done", Theme.Body, 14, Theme.Brush(Color.FromRgb(0x08, 0x10, 0x1C)),
  FontWeights.SemiBold)
 };
 done.MouseLeftButtonUp += (_, e) =>
 {
  // The click is marked handled here so it goes no further once Done has been raised.
  e.Handled = true;
  Done?.Invoke();
 };
 bar.Children.Add(done);

 var pill = new Border
 {
  Padding = new Thickness(18, 8, 10, 8),
  CornerRadius = new CornerRadius(24),
  BorderThickness = new Thickness(1),
  BorderBrush = teal,
  Background = Theme.Brush(Color.FromArgb(0xEB, 0x0A, 0x14, 0x22)),
  Child = bar
 };
 Content = pill;
 }

 protected override void OnSourceInitialized(EventArgs e)
 {
 base.OnSourceInitialized(e);
 _hwnd = new WindowInteropHelper(this).Handle;
 Native.MakeOverlayStyles(_hwnd, paintOnly: false);
 // Mouse-activation messages are answered with no-activate, so clicking Done does not take focus
 // from the foreground app. Every other message is left unhandled.
 HwndSource.FromHwnd(_hwnd)?.AddHook((nint h, int msg, nint w, nint l, ref bool handled) =>
 {
  if (msg == Native.WM_MOUSEACTIVATE)
  {
  handled = true;
  return (nint)Native.MA_NOACTIVATE;
  }

  return nint.Zero;
 });
 }

 public void SetDragging(bool dragging)
 {
 // While a widget is dragged, the banner fades to a quarter opacity and its overlay styles get
 // paintOnly set to true.
 Opacity = dragging ? 0.25 : 1.0;
 if (_hwnd != nint.Zero)
  Native.MakeOverlayStyles(_hwnd, paintOnly: dragging);
 }

 public void ShowOn(nint monitor)
 {
 if (!IsVisible)
  Show();
 // This forces a layout pass so that ActualWidth and ActualHeight reflect SizeToContent before
 // they are converted to device pixels.
 UpdateLayout();
 if (_hwnd == nint.Zero ||
  !Native.TryMonitor(monitor, out var mi))
  return;

 double scale = Native.ScaleForMonitor(monitor, System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
 int w = OverlayMath.ToDevice(ActualWidth, scale);
 int h = OverlayMath.ToDevice(ActualHeight, scale);
 int margin = OverlayMath.ToDevice(16, scale);
 var work = mi.rcWork;

 // The banner is pinned to the bottom-right of the work area. For example, with the work area's
 // right edge at 1920 and bottom at 1040, a 200x48 banner and a 16 margin at scale 1 land at
 // (1704, 976).
 Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST,
  work.right - w - margin, work.bottom - h - margin, 0, 0,
  Native.SWP_NOACTIVATE | Native.SWP_NOSIZE | Native.SWP_SHOWWINDOW);
 }

 public void KeepOnTop()
 {
  if (_hwnd == nint.Zero || !IsVisible)
  return;
  Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
  Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
 }
}
