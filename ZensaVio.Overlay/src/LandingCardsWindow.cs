using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZensaVio.Overlay;

/// <summary>
/// A landing as its card shows it: the pilot (empty for your own with the name option off), whether it is
/// yours, the rate (fpm) and G at touchdown, the airport, when the card goes, the score once there is one,
/// a bounce, and the landing's number that a later score finds it by.
/// </summary>
public sealed record LandingCardView(string Name, bool IsYou, double Fpm, double G, string Icao, DateTime Until,
    int? Score, bool Bounced = false, long Seq = 0);

/// <summary>
/// The landing cards: a stack of up to five, oldest first, in one of the named places of the sim's
/// monitor, each gone when its time is up. A card placed at the top keeps clear of the bar above it.
///
/// No activation, topmost, ignoring mouse.
/// </summary>
public sealed class LandingCardsWindow : Window
{
    public const int MaxCards = 5;
    public const string SampleCaption = "Landings show here";
    /// <summary>A rescored card stays up at least this much longer.</summary>
    public static readonly TimeSpan RescoreFor = TimeSpan.FromSeconds(4);

    private nint _hwnd;
    private readonly List<LandingCardView> _cards = [];
    private readonly DispatcherTimer _timer;
    private LandingCardView? _sample;
    /// <summary>When the sample goes; null holds it until it is taken away.</summary>
    private DateTime? _sampleUntil;

    public int Count => _cards.Count;
    /// <summary>The bar a card at the top must not cover, asked at each placing; null for none.</summary>
    public Func<DeviceRect?>? KeepClearOf { get; set; }
    /// <summary>One of <see cref="OverlayMath.Places"/>.</summary>
    public string Place { get; set; } = "bottom-right";
    public int Transparency { get; set; } = 15;
    /// <summary>"small", "medium" or "large".</summary>
    public string Size { get; set; } = "large";
    public bool ShowScore { get; set; } = true;
    public bool ShowMyName { get; set; } = true;
    /// <summary>The device name of the monitor the cards were last put on; empty before.</summary>
    public string MonitorName { get; private set; } = "";
    public bool SampleShowing => _sample is not null;
    public bool SampleHeld => _sample is not null && _sampleUntil is null;

    public LandingCardsWindow()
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
        Left = Top = -32000;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Cards go when their time is up, checked twice a second while any is showing.
        _timer.Tick += (_, _) =>
        {
            var now = DateTime.UtcNow;
            if (_cards.Any(c => c.Until <= now) || _sampleUntil <= now) Redraw();
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        Native.MakeOverlayStyles(_hwnd, paintOnly: true);
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        base.OnClosed(e);
    }

    /// <summary>A new card under the others; past five, the oldest goes.</summary>
    public void Add(LandingCardView card)
    {
        _cards.Add(card);
        while (_cards.Count > MaxCards) _cards.RemoveAt(0);
        Redraw();
    }

    /// <summary>
    /// A later score or bounce for a card on screen, which then stays at least <see cref="RescoreFor"/>;
    /// false when no card of that number is showing.
    /// </summary>
    public bool Update(long seq, int? score, bool bounced)
    {
        int i = _cards.FindIndex(c => c.Seq == seq);
        if (i < 0) return false;
        var c = _cards[i];
        var until = DateTime.UtcNow + RescoreFor;
        _cards[i] = c with { Score = score, Bounced = bounced, Until = c.Until < until ? until : c.Until };
        Redraw();
        return true;
    }

    /// <summary>
    /// The sample card with the current look: for a time, held with no time (null), or taken away (zero).
    /// </summary>
    public void Sample(TimeSpan? showFor)
    {
        if (showFor == TimeSpan.Zero) _sample = null;
        else
        {
            _sample = new LandingCardView(ShowMyName ? "You" : "", true, 142, 1.18, "EGLL", DateTime.MaxValue, 88);
            _sampleUntil = showFor is { } t ? DateTime.UtcNow + t : null;
        }
        Redraw();
    }

    /// <summary>Re-asserts TOPMOST without activating.</summary>
    public void KeepOnTop()
    {
        if (_hwnd == 0 || !IsVisible) return;
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    /// <summary>
    /// One card: the pilot and airport over the rate in its tone, the G beside it, and the score's badge
    /// when it is shown. A sample is framed with its caption.
    /// </summary>
    public static FrameworkElement Build(LandingCardView v, int transparency, string size, bool sample, bool showScore)
    {
        double k = size switch { "small" => 0.8, "medium" => 1, _ => 1.2 };
        var gate = 1 - Math.Clamp(transparency, 0, 100) / 100.0;
        // The rate's tone: soft to 300 fpm, firm to 500, hard past that.
        var tone = v.Fpm <= 300 ? Theme.Green : v.Fpm <= 500 ? Theme.Yellow : Theme.Red;
        var inv = CultureInfo.InvariantCulture;

        var who = Theme.Text(v.Name.ToUpperInvariant(), Theme.Display, 14 * k,
            v.IsYou ? Theme.Brush(Theme.Teal) : Theme.Brush(Theme.Bone), FontWeights.Bold);
        who.TextTrimming = TextTrimming.CharacterEllipsis;
        var where = Theme.Text(v.Icao, Theme.Mono, 10 * k, Theme.Brush(Theme.Bone, Theme.Muted));
        where.Margin = new Thickness(v.Name.Length > 0 ? 8 * k : 0, 0, 0, 0);
        var top = new StackPanel { Orientation = Orientation.Horizontal, Children = { who, where } };

        var figure = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        figure.Inlines.Add(Theme.Run(Math.Round(v.Fpm).ToString("0", inv), Theme.Display, 30 * k, Theme.Brush(tone), FontWeights.Bold));
        figure.Inlines.Add(Theme.Run(" FPM", Theme.Mono, 10 * k, Theme.Brush(Theme.Bone, .62)));
        figure.Inlines.Add(Theme.Run("   " + v.G.ToString("0.00", inv) + " G", Theme.Mono, 12 * k, Theme.Brush(Theme.Bone)));
        var left = new StackPanel { Children = { top, figure }, VerticalAlignment = VerticalAlignment.Center };
        if (v.Bounced)
            left.Children.Add(Theme.Text("BOUNCED", Theme.Mono, 10 * k, Theme.Brush(Theme.Orange), FontWeights.Bold));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(left);
        if (showScore)
        {
            var score = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12 * k, 0, 0, 0) };
            var figureScore = Theme.Text(v.Score?.ToString(inv) ?? "--", Theme.Display, 28 * k, Theme.TealBrush, FontWeights.Bold);
            figureScore.HorizontalAlignment = HorizontalAlignment.Center;
            var caption = Theme.Text("SCORE", Theme.Mono, 9 * k, Theme.Brush(Theme.Bone, Theme.Faint));
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            score.Children.Add(figureScore);
            score.Children.Add(caption);
            Grid.SetColumn(score, 1);
            grid.Children.Add(score);
        }
        var card = new Border
        {
            Width = 280 * k, Child = grid, Margin = new Thickness(0, 0, 0, 8 * k),
            Padding = new Thickness(14 * k, 8 * k, 14 * k, 8 * k), CornerRadius = new CornerRadius(12 * k),
            Background = Theme.Brush(Theme.Page, .86 * gate),
            BorderBrush = Theme.Brush(tone, .25 + .75 * gate), BorderThickness = new Thickness(1.5),
        };
        return sample ? Theme.Outlined(card, SampleCaption) : card;
    }

    /// <summary>Drops what is over, draws the rest, and puts the window in its place; hidden when empty.</summary>
    private void Redraw()
    {
        var now = DateTime.UtcNow;
        _cards.RemoveAll(c => c.Until <= now);
        if (_sampleUntil <= now) { _sample = null; _sampleUntil = null; }
        if (_cards.Count == 0 && _sample is null)
        {
            _timer.Stop();
            Content = null;
            if (IsVisible) Hide();
            return;
        }
        var stack = new StackPanel();
        foreach (var c in _cards) stack.Children.Add(Build(c, Transparency, Size, false, ShowScore));
        if (_sample is { } s) stack.Children.Add(Build(s, Transparency, Size, true, ShowScore));
        Content = stack;
        if (!IsVisible) Show();
        UpdateLayout();
        PlaceNow();
        if (!_timer.IsEnabled) _timer.Start();
    }

    private void PlaceNow()
    {
        var monitor = GroupOverlayWindow.SimMonitor();
        if (_hwnd == 0 || !Native.TryMonitor(monitor, out var mi)) return;
        MonitorName = mi.szDevice;
        var scale = Native.ScaleForMonitor(monitor, VisualTreeHelper.GetDpi(this).DpiScaleX);
        int w = OverlayMath.ToDevice(ActualWidth, scale), h = OverlayMath.ToDevice(ActualHeight, scale);
        var work = new DeviceRect(mi.rcWork.left, mi.rcWork.top, mi.rcWork.right, mi.rcWork.bottom);
        var place = OverlayMath.Places.Contains(Place) ? Place : "bottom-right";
        var (x, y) = OverlayMath.Place(work, w, h, scale, place);
        // At the top, a bar across the cards' columns pushes them down below it.
        if (place.StartsWith("top") && KeepClearOf?.Invoke() is { } bar && bar.Left < x + w && x < bar.Right && bar.Bottom > y)
            y = bar.Bottom + OverlayMath.ToDevice(8, scale);
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
    }
}
