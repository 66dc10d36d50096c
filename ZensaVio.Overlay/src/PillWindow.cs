using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ZensaVio.Overlay;

/// <summary>
/// The voice pill: a small glass pill at the bottom of the sim's monitor that says what voice commands
/// are doing. At rest it shows the resting state, or nothing; a flash shows what was just heard or done,
/// with the keys sent, for a few seconds and then falls back to rest.
///
/// No activation, topmost, ignoring mouse.
/// </summary>
public sealed class PillWindow : Window
{
    /// <summary>How long a flash stays before the pill falls back to its resting state.</summary>
    public static readonly TimeSpan FlashFor = TimeSpan.FromSeconds(3);

    private nint _hwnd;
    private PillState _resting = PillState.Hidden;
    private readonly DispatcherTimer _flash;
    private readonly Border _pill;
    private readonly Ellipse _dot;
    private readonly TextBlock _text, _keys;
    private bool _pulsing;

    /// <summary>Whether the quiet dot shows while voice is set up but off (Idle); otherwise Idle shows nothing.</summary>
    public bool ShowIdleDot { get; set; } = true;

    public PillWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        // Parked off-screen until placed on the sim's monitor in device pixels.
        Left = Top = -32000;

        _dot = Theme.Dot(10, Theme.TealBrush);
        _text = Theme.Text("", Theme.Body, 14, Theme.Brush(Theme.Bone), FontWeights.SemiBold);
        _text.Margin = new Thickness(10, 0, 0, 0);
        _text.MaxWidth = 420;
        _text.TextTrimming = TextTrimming.CharacterEllipsis;
        _keys = Theme.Text("", Theme.Mono, 11, Theme.Brush(Theme.Bone, Theme.Muted));
        _keys.Margin = new Thickness(12, 0, 0, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { _dot, _text, _keys } };
        _pill = new Border
        {
            Child = row, Padding = new Thickness(12, 8, 14, 8), CornerRadius = new CornerRadius(18),
            Background = Theme.Brush(Theme.Page, .86), BorderThickness = new Thickness(1),
        };
        Content = _pill;

        _flash = new DispatcherTimer { Interval = FlashFor };
        _flash.Tick += (_, _) => { _flash.Stop(); Draw(_resting, "", ""); };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        Native.MakeOverlayStyles(_hwnd, paintOnly: true);
    }

    protected override void OnClosed(EventArgs e)
    {
        _flash.Stop();
        base.OnClosed(e);
    }

    /// <summary>What the pill shows when nothing is happening; a flash on screen finishes first.</summary>
    public void SetResting(PillState state)
    {
        _resting = state;
        if (!_flash.IsEnabled) Draw(state, "", "");
    }

    /// <summary>Shows what voice just did for <see cref="FlashFor"/>, then the resting state again.</summary>
    public void Flash(PillState state, string? text, string? keys)
    {
        _flash.Stop();
        Draw(state, text ?? "", keys ?? "");
        _flash.Start();
    }

    /// <summary>Re-asserts TOPMOST without activating.</summary>
    public void KeepOnTop()
    {
        if (_hwnd == 0 || !IsVisible) return;
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    /// <summary>The state's colour and words: the phrase given, or the state's own words when there is none.</summary>
    private static (Color Colour, string Words) Look(PillState state, string text) => state switch
    {
        PillState.Idle => (Theme.WithAlpha(Theme.Bone, Theme.Faint), text),
        PillState.Muted => (Theme.Orange, text.Length > 0 ? text : "voice commands muted"),
        PillState.Listening or PillState.Live => (Theme.Teal, text.Length > 0 ? text : "listening…"),
        PillState.Accepted or PillState.Heard or PillState.Sent or PillState.Dialog => (Theme.Green, text),
        PillState.Rejected or PillState.Missed => (Theme.Red, text.Length > 0 ? text : "didn’t catch that"),
        PillState.Cancel => (Theme.Red, text.Length > 0 ? text : "cancelled"),
        PillState.Blocked => (Theme.Yellow, text.Length > 0 ? text : "not in the sim"),
        PillState.Practice => (Theme.Yellow, text.Length > 0 ? "practice: " + text : "practice"),
        _ => (Theme.Teal, text),
    };

    private void Draw(PillState state, string text, string keys)
    {
        // Hidden, or idle with the quiet dot switched off: nothing on screen.
        if (state == PillState.Hidden || (state == PillState.Idle && !ShowIdleDot))
        {
            if (IsVisible) Hide();
            return;
        }
        var (colour, words) = Look(state, text);
        _dot.Fill = Theme.Brush(colour);
        _pill.BorderBrush = Theme.Brush(colour, .45);
        _text.Text = words;
        _text.Visibility = words.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _keys.Text = keys.ToUpperInvariant();
        _keys.Visibility = keys.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A bare dot is a small round pill.
        _pill.Padding = words.Length + keys.Length > 0 ? new Thickness(12, 8, 14, 8) : new Thickness(8);

        // The dot pulses only while listening, started or stopped when that flips.
        bool listening = state is PillState.Listening or PillState.Live;
        if (listening != _pulsing)
        {
            _pulsing = listening;
            _dot.BeginAnimation(OpacityProperty, listening
                ? new DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(550)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
                : null);
        }

        if (!IsVisible) Show();
        UpdateLayout();
        Place();
    }

    /// <summary>At the bottom of the sim's monitor's work area, centred.</summary>
    private void Place()
    {
        var monitor = GroupOverlayWindow.SimMonitor();
        if (_hwnd == 0 || !Native.TryMonitor(monitor, out var mi)) return;
        var scale = Native.ScaleForMonitor(monitor, VisualTreeHelper.GetDpi(this).DpiScaleX);
        var work = new DeviceRect(mi.rcWork.left, mi.rcWork.top, mi.rcWork.right, mi.rcWork.bottom);
        var (x, y) = OverlayMath.Place(work, OverlayMath.ToDevice(ActualWidth, scale), OverlayMath.ToDevice(ActualHeight, scale), scale, "bottom");
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
    }
}
