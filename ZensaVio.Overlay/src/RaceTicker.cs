using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ZensaVio.Overlay;

/// <summary>One horse's row in the ticker.</summary>
/// <param name="RunningFrom">When the horse started running. null → no clock.</param>
public sealed record TickerEntry(int Place, string Name, string Figure, string State, bool IsYou = false,
    DateTime? RunningFrom = null);

/// <summary>What the bottom ticker shows for either track. null Feed → nothing worth drawing yet.</summary>
public sealed record RaceTickerFeed(string Title, IReadOnlyList<TickerEntry> Entries);

/// <summary>
/// A full-width strip along the bottom of the monitor: the race name, then every horse in order.
/// When the whole line is longer than the bar it marquees, two copies end to end so the seam never
/// shows; when it fits, it's centred and still.
///
/// No activation, topmost, ignoring mouse.
/// </summary>
public sealed partial class RaceTickerWindow : Window
{
    /// <summary>Bar height in DIPs.</summary>
    public const double BarH = 40;
    /// <summary>Marquee speed in DIPs per second — slow enough to read a whole row once around.</summary>
    public const double SpeedPx = 60;
    /// <summary>Gap between the two copies of the marquee: the "end" of one and the "start" of the next.</summary>
    public const double LoopGap = 72;

    /// <summary>The glass behind the bar.</summary>
    private const double Alpha = .85;

    private nint _hwnd;
    private Built? _built;
    private readonly DispatcherTimer _timer;
    private double _offset, _scale = 1;
    private string _sig = "";
    private DateTime?[] _from = Array.Empty<DateTime?>();
    /// <summary>Time since the last step, for moving the marquee.</summary>
    private readonly Stopwatch _clock = new();
    /// <summary>UTC seconds at the last clock refresh; -1 forces the first one.</summary>
    private long _second = -1;

    public RaceTickerWindow()
    {
        WindowStyle = WindowStyle.None;
        // Transparent rather than null, so the glass is painted by the bar's Border and the window
        // itself stays see-through.
        AllowsTransparency = true;           // with no Background the window is not hit-testable at all
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        // Parked off-screen until Set positions it on its monitor with device coordinates.
        Left = Top = -32000;
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(20) };
        _timer.Tick += (_, _) => Step();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        // Makes the window an overlay at the Win32 level too, so clicks go to whatever is
        // underneath.
        Native.MakeOverlayStyles(_hwnd, paintOnly: true);
    }

    /// <summary>How long a horse has been running: 1:42 up to the hour, then 1:01:42. Never negative.</summary>
    public static string Running(TimeSpan t)
    {
        // Truncates toward zero, so 59.9 s shows 0:59; a negative span, such as a start in the
        // future, shows 0:00.
        var s = Math.Max(0L, (long)t.TotalSeconds);
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }

    /// <summary>Everything the bar draws from the entries, so an unchanged feed skips the rebuild.</summary>
    public static string Signature(string title, IReadOnlyList<TickerEntry> entries) =>
        title + "\n" + string.Join("\n", entries.Select(e => $"{e.Place}|{e.Name}|{e.Figure}|{e.State}|{e.IsYou}|{e.RunningFrom}"));

    /// <summary>The marquee only runs when the text is strictly wider than the bar. A line that fits is
    /// centred and still.</summary>
    public static bool Scrolls(double listW, double regionW) => listW > regionW + .5;

    /// <summary>The bar for these entries at a fixed width, at the given offset and with "now" pinned.</summary>
    public static FrameworkElement Picture(string title, IReadOnlyList<TickerEntry> entries,
        double width, DateTime now, double offset = 0)
    {
        var b = Build(title, entries, width, now);
        // Loop is the distance from one copy's start to the next, so offset 0 and offset Loop give
        // the same picture.
        if (b.Scrolls) b.Move.X = -(offset % b.Loop);
        return b.Bar;
    }

    /// <summary>Shows, updates or hides the bar. <paramref name="feed"/> null or empty hides; a new horse
    /// list or monitor rebuilds.</summary>
    public void Set(RaceTickerFeed? feed, nint monitor)
    {
        if (feed is not { Entries.Count: > 0 })
        {
            _timer.Stop();
            _clock.Reset();
            if (IsVisible) Hide();
            _sig = "";
            _built = null;
            Content = null;
            return;
        }

        var now = DateTime.UtcNow;
        // The accent version is part of the key, so a palette change rebuilds even when nothing else moved.
        var sig = Signature(feed.Title, feed.Entries) + "|" + monitor + "|" + Theme.AccentVersion;
        // All three must hold: a hidden window or a cleared build still rebuilds even with a
        // matching signature.
        if (sig == _sig && IsVisible && _built is not null)
        {
            // Only the clocks can have moved under a matching signature — a ticking race re-reports with
            // identical text, so don't rebuild (and snap the marquee back to 0) for that.
            for (var k = 0; k < feed.Entries.Count && k < _from.Length; k++) _from[k] = feed.Entries[k].RunningFrom;
            return;
        }

        // With no monitor info, the old signature and build stay as they are, so the same feed is
        // tried again on the next call.
        if (!Native.TryMonitor(monitor, out var mi)) return;
        _sig = sig;
        var r = mi.rcMonitor;
        // _scale turns the monitor's device pixels into DIPs for the bar width, then DIPs back
        // into device pixels for the height and the snapping in Step.
        _scale = Native.ScaleForMonitor(monitor, VisualTreeHelper.GetDpi(this).DpiScaleX);
        var width = OverlayMath.ToLogical(r.right - r.left, _scale);
        var wasScrolls = _built?.Scrolls ?? false;
        _built = Build(feed.Title, feed.Entries, width, now);

        // The strip is cached in device pixels at the monitor's scale.
        _built.Strip.CacheMode = new BitmapCache { RenderAtScale = _scale, SnapsToDevicePixels = true };
        _from = feed.Entries.Select(e => e.RunningFrom).ToArray();
        Content = _built.Bar;
        if (!IsVisible) Show();
        // ActualHeight below needs this layout pass, because SizeToContent only sizes the window
        // once it is laid out.
        UpdateLayout();

        // Keep the offset across a wording refresh so the marquee doesn't twitch, but only while the strip
        // still scrolls — left over from a scroll, a stale offset would leave a short list parked off-bar.
        if (_built.Scrolls && wasScrolls) _offset %= _built.Loop;
        else _offset = 0;
        _built.Move.X = _offset;
        // Forces Step to repaint the clocks right away, not up to a second later.
        _second = -1;
        Step();

        // The tick only does something once there is a strip to move or a clock to advance.
        if (_built.Scrolls || _built.Clocks.Count > 0)
        {
            // 20 ms keeps the marquee smooth; a still strip with clocks only needs a tick often
            // enough to catch each second.
            _timer.Interval = TimeSpan.FromMilliseconds(_built.Scrolls ? 20 : 250);
            if (!_clock.IsRunning) _clock.Restart();
            if (!_timer.IsEnabled) _timer.Start();
        }
        else { _timer.Stop(); _clock.Reset(); }

        if (_hwnd == 0) return;
        var h = OverlayMath.ToDevice(ActualHeight, _scale);
        // The bottom edge sits on rcMonitor.bottom, which covers the whole monitor including any
        // taskbar area, in device pixels.
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, r.left, r.bottom - h, 0, 0, 0x51u);   // NOSIZE | NOACTIVATE | SHOWWINDOW
    }

    /// <summary>Re-asserts TOPMOST without activating — cheap no-op when nothing else raised a window.</summary>
    public void KeepOnTop()
    {
        if (_hwnd == 0 || !IsVisible) return;
        // Rerunning the call is harmless, so it can be made often.
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, 0x13u);   // NOSIZE | NOMOVE | NOACTIVATE
    }

    private void Step()
    {
        var b = _built;
        if (b is null) return;
        if (b.Scrolls)
        {
            var secs = _clock.Elapsed.TotalSeconds;
            _clock.Restart();
            // Clamped so a profiler pause or a starved dispatcher can't fling the strip a whole width in
            // one frame; the slightly slower marquee for that moment is invisible.
            _offset -= SpeedPx * Math.Min(secs, .25);
            // Moving left, so the offset runs from 0 down to -Loop; adding Loop back lands on the
            // same picture, since the second copy sits exactly Loop to the right of the first.
            if (_offset <= -b.Loop) _offset += b.Loop;
            // At scale 1.5 an offset of -10.2 becomes -15.3 device pixels, rounded to -15, then
            // back to -10 DIPs.
            b.Move.X = Math.Round(_offset * _scale) / _scale;   // device pixels, or the glyphs shimmer
        }

        // The clocks advance on their own: once a second the bar re-paints them from the horses'
        // recorded start times, and only when something is timing.
        var now = DateTime.UtcNow;
        // Whole UTC seconds since year 1; the clocks repaint once when this value changes, not on
        // every 20 ms tick.
        var sec = now.Ticks / 10_000_000;
        if (sec == _second || b.Clocks.Count == 0) return;
        _second = sec;
        var widened = false;
        foreach (var (tb, i) in b.Clocks)
        {
            // A clock whose index has no recorded start, or a start that is now null, keeps the
            // text it was built with.
            if (i >= _from.Length || _from[i] is not DateTime from) continue;
            var text = Running(now - from);
            if (text == tb.Text) continue;
            // A clock gaining a digit (9:59 → 10:00) is the one tick that can make the line longer, so the
            // marquee's loop distance is re-measured then and nowhere else.
            widened |= text.Length > tb.Text.Length;
            tb.Text = text;
        }
        if (widened && b.Scrolls)
        {
            b.One.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            b.Loop = b.One.DesiredSize.Width + LoopGap;
        }
    }

    /// <summary>The state's colour: green for final/behind, red for out/ahead, a dimmed bone for start.</summary>
    private static Color ToneOf(string state) => state switch
    {
        "final" or "behind" => Theme.Green,
        "out" or "ahead" => Theme.Red,
        "start" => Theme.WithAlpha(Theme.Bone, .45),
        _ => Theme.Bone,
    };

    private static Built Build(string title, IReadOnlyList<TickerEntry> entries, double width, DateTime now)
    {
        var teal = Theme.Teal;
        var clocks = new List<(TextBlock, int)>();

        // Pinned, never part of the marquee — the race name stays while the numbers move.
        var pin = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
        var mark = System.Windows.Media.Geometry.Parse(
            "M4,25 L4,2 M4,3 L22,3 L22,15 L4,15 M4,9 L22,9 M10,3 L10,15 M16,3 L16,15");
        mark.Freeze();
        pin.Children.Add(new Path
        {
            Data = mark, Stroke = Theme.Brush(teal), StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new ScaleTransform(.8, .8, 13, 13),
        });
        // Very long race names are cut at 260 DIPs with an ellipsis, so the pin never takes over
        // the marquee.
        var name = Theme.Text(title.ToUpperInvariant(), Theme.Display, 20, Theme.Brush(teal), FontWeights.Bold);
        name.Margin = new Thickness(6, 0, 0, 0);
        name.MaxWidth = 260;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        pin.Children.Add(name);
        pin.Children.Add(new Rectangle { Width = 1, Height = 22, Fill = Theme.Brush(Theme.Bone, .22), Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });

        pin.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The marquee region is whatever width the pin leaves, minus the canvas's 12 DIP left
        // margin, and never less than BarH.
        var region = Math.Max(BarH, width - pin.DesiredSize.Width - 12);

        var one = Copy(entries, now, clocks);
        one.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var oneW = one.DesiredSize.Width;
        // Measured at infinite width so the line's natural width is known; that width alone
        // decides between scrolling and centring.
        var scrolls = Scrolls(oneW, region);

        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        strip.Children.Add(one);
        if (scrolls)
        {
            strip.Children.Add(new Border { Width = LoopGap });     // the seam between the end and the start
            // The second copy adds its clocks to the same list, so each entry index appears twice,
            // and both copies tick together.
            strip.Children.Add(Copy(entries, now, clocks));
        }
        var move = new TranslateTransform();
        strip.RenderTransform = move;

        var canvas = new Canvas { Width = region, Height = BarH, ClipToBounds = true };
        Canvas.SetTop(strip, 5);
        // Rounded so a centred line starts on a whole DIP.
        Canvas.SetLeft(strip, scrolls ? 0 : Math.Round((region - oneW) / 2));
        canvas.Children.Add(strip);

        // Faded ends, and only where the strip overflows. OpacityMask alpha is opacity: the glass behind
        // shows through.
        if (scrolls)
        {
            var fade = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, 0), EndPoint = new Point(region, 0) };
            // Each fade covers at most 10% of the region and never more than 48 DIPs; a 1200-DIP
            // region gives e = 0.04, a 48-DIP fade.
            var e = Math.Min(.1, 48 / region);
            fade.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            fade.GradientStops.Add(new GradientStop(Colors.Black, e));
            fade.GradientStops.Add(new GradientStop(Colors.Black, 1 - e));
            fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            fade.Freeze();
            canvas.OpacityMask = fade;
        }

        var content = new Grid { Height = BarH };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(pin);
        Grid.SetColumn(canvas, 1);
        canvas.Margin = new Thickness(12, 0, 0, 0);
        canvas.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(canvas);
        var bar = new Border
        {
            Width = width,
            Child = content,
            Background = Theme.Brush(Theme.Page, .731),
            BorderBrush = Theme.Brush(teal, .8875),
            BorderThickness = new Thickness(0, 2, 0, 0),            // one teal line along the top
        };
        return new Built
        {
            Bar = bar, Strip = strip, One = one, Move = move, Clocks = clocks,
            Scrolls = scrolls, Loop = oneW + LoopGap,
        };
    }

    /// <summary>One full copy of the line: every entry, with a thin divider between neighbours.</summary>
    private static StackPanel Copy(IReadOnlyList<TickerEntry> entries, DateTime now, List<(TextBlock, int)> clocks)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < entries.Count; i++)
        {
            // Dividers go only between neighbours, so a single entry has none.
            if (i > 0) row.Children.Add(new Rectangle { Width = 1, Height = 18, Fill = Theme.Brush(Theme.Bone, .14), Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(Entry(entries[i], i, now, clocks));
        }
        return row;
    }

    private static readonly SolidColorBrush BoneB = Theme.Brush(Theme.Bone);

    /// <summary>How wide a clock under the hour can be, measured once from "88:88" in the clock's own font.</summary>
    private static double _clockMin = -1;
    private static double ClockMin()
    {
        // Cached for the process; a change to Theme.Mono afterwards would not re-measure it.
        if (_clockMin < 0)      // measured once, in the runtime's own font renderer — the one that draws it
        {
            var probe = new TextBlock { Text = "88:88", FontFamily = Theme.Mono, FontSize = 14, FontWeight = FontWeights.Medium };
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _clockMin = Math.Ceiling(probe.DesiredSize.Width);
        }
        return _clockMin;
    }

    private sealed class Built
    {
        public required Border Bar;
        public required StackPanel Strip;
        public required FrameworkElement One;
        public required TranslateTransform Move;
        public required List<(TextBlock, int)> Clocks;
        public required bool Scrolls;
        public double Loop;
    }
}
