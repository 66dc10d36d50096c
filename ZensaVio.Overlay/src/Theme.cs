using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ZensaVio.Overlay;

/// <summary>The overlay's sheet: near-black blue surfaces, bone ink and
/// one mutable accent (teal by default). Status reads green / yellow /
/// orange / red. Rajdhani, Martian Mono and Switzer are loaded from the
/// assembly's resources.</summary>
public static class Theme
{
    public static readonly Color Page = Rgb(8, 16, 28);
    public static readonly Color Navy = Rgb(11, 19, 32);    // sheet floor under the panes
    // Surface ladder: raised panels, input wells, elevated hovers
    public static readonly Color Raised = Rgb(19, 28, 46);
    public static readonly Color Elevated = Rgb(27, 39, 60);
    public static readonly Color Highest = Rgb(34, 48, 74);
    public static readonly Color Bone = Rgb(242, 241, 238);  // primary ink
    public static readonly Color DefaultTeal = Rgb(0, 228, 230);   // the default accent
    public static Color Teal { get; private set; } = DefaultTeal;  // mutable: the current accent
    public static SolidColorBrush TealBrush { get; private set; } = Brush(DefaultTeal);
    public static Color OnTeal { get; private set; } = Page;
    // Status posture
    public static readonly Color Green = Rgb(0, 230, 64);
    public static readonly Color Yellow = Rgb(255, 176, 0);
    public static readonly Color Orange = Rgb(254, 93, 14);
    public static readonly Color Red = Rgb(255, 59, 92);

    // Opacity rungs over Bone for chrome.
public const double Muted = 0.6;
    public const double Faint = 0.45;
    public const double Line = 0.08;
    public const double LineStrong = 0.14;
    public const double LineActive = 0.22;

    public static int AccentVersion { get; private set; }

    /// <summary>Compares the colour's contrast against the page colour (#080E1C) with the contrast white text would need on it; false for anything that isn't #RRGGBB.</summary>
    public static bool WhiteReadsBetter(string? hex)
    {
        // Relative luminance with the sRGB linearisation; the last parameter is the blue channel.
        double Lum(int r, int g, int d) { double D(double v) { v /= 255; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); } return .2126 * D(r) + .7152 * D(g) + .0722 * D(d); }
        if (hex is null || hex.Length != 7 || hex[0] != '#' || !int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out int v)) return false;
        double l = Lum((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF), navy = Lum(8, 16, 28);
        // WCAG contrast ratio of the colour against the page, compared with white text on the
        // colour. White has luminance 1, so its ratio is 1.05 / (l + .05).
        return (l + .05) / (navy + .05) < 1.05 / (l + .05);
    }

    /// <summary>Sets the accent from a #RRGGBB string (anything else falls back to DefaultTeal) and the ink drawn on it; returns false when nothing changed.</summary>
    public static bool SetAccent(string? hex, bool whiteInk = false)
    {
        Color c = DefaultTeal;
        // Only an exact seven-character #RRGGBB string parses; a null, short or malformed value
        // leaves c at DefaultTeal.
        if (hex is not null && hex.Length == 7 && hex[0] == '#' &&
            int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out int v))
            c = Rgb((byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF));
        Color ink = whiteInk ? Bone : Page;
        // Returns false when neither colour nor ink changed, so callers can skip rebuilding their
        // visuals.
        if (c == Teal && ink == OnTeal) return false;
        Teal = c; OnTeal = ink; TealBrush = Brush(c);
        // Bumped on every real change, so holders of old accent brushes can tell theirs are stale.
        AccentVersion++;
        return true;
    }

    /// <summary>The logo image, loaded once from the assembly's resources.</summary>
    private static ImageSource? _logo;
    public static ImageSource Logo
    {
        get
        {
            if (_logo is not null) return _logo;
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(Base, "Images/logo.png");
            // OnLoad decodes the image immediately and releases the resource stream; Freeze then
            // lets any thread share the image.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit(); bi.Freeze();
            return _logo = bi;
        }
    }
    /// <summary>
    /// Pack URI into this assembly's resources; the logo and the three font families all resolve
    /// against it.
    /// </summary>
    private static readonly Uri Base = new("pack://application:,,,/ZensaVio.Overlay;component/");
    // Display for captions and labels, Mono for figures, Body for UI copy.
    public static readonly FontFamily Display = new(Base, "./Fonts/#Rajdhani");
    public static readonly FontFamily Mono = new(Base, "./Fonts/#Martian Mono");
    public static readonly FontFamily Body = new(Base, "./Fonts/#Switzer");
    public static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
    public static Color WithAlpha(Color c, double a) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);
    /// <summary>
    /// Every theme brush is frozen, so none can be animated; RouteStrip keeps its own unfrozen
    /// brush to pulse.
    /// </summary>
    public static SolidColorBrush Brush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    public static SolidColorBrush Brush(Color c, double a) => Brush(WithAlpha(c, a));

    /// <summary>Frames a control with a dashed accent border and puts an accent caption above it.</summary>
    internal static FrameworkElement Outlined(FrameworkElement inner, string caption)
    {
        var line = new Rectangle
        {
            Stroke = Brush(Teal), StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 10, RadiusY = 10, Margin = new Thickness(-6), IsHitTestVisible = false
        };
        var frame = new Grid { Margin = new Thickness(6) };
        frame.Children.Add(inner); frame.Children.Add(line);
        var cap = Text(caption, Body, 12, Brush(Teal), FontWeights.SemiBold);
        cap.Margin = new Thickness(6, 4, 6, 0);
        // The dark shadow keeps the accent caption readable over any background.
        cap.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.9 };
        return new StackPanel { Orientation = Orientation.Vertical, Children = { cap, frame } };
    }

    internal static TextBlock Text(string text, FontFamily family, double size, Brush fg, FontWeight? weight = null)
    {
        var tb = new TextBlock
        {
            Text = text, FontFamily = family, FontSize = size,
            Foreground = fg, FontWeight = weight ?? FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
        TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Ideal);
        return tb;
    }

    internal static Run Run(string text, FontFamily family, double size, Brush fg, FontWeight? weight = null) =>
        new(text) { FontFamily = family, FontSize = size, Foreground = fg, FontWeight = weight ?? FontWeights.Normal };

    /// <summary>The logo at the given height, scaled uniformly with high-quality resampling.</summary>
    internal static Image LogoImage(double height)
    {
        var img = new Image
        {
            Source = Logo, Height = height, Stretch = System.Windows.Media.Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    /// <summary>A filled circle of the given diameter.</summary>
    internal static Ellipse Dot(double size, Brush fill) => new()
    {
        Width = size, Height = size, Fill = fill,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>Stroked affordance glyphs on a 24-unit grid: tick, cross and down chevron.</summary>
    internal static Path Tick(double size, Brush stroke) => Icon(
        "M20,6 L9,17 L4,12", size, stroke);

    internal static Path Cross(double size, Brush stroke) => Icon(
        "M6,6 L18,18 M18,6 L6,18", size, stroke);
    internal static Path Chevron(double size, Brush stroke) => Icon(
        "M6,9 L12,15 L18,9", size, stroke);

    private static Path Icon(string data, double size, Brush stroke)
    {
        // Clone before Transform: the parsed geometry is frozen and can't be changed.
        var g = Geometry.Parse(data).Clone();
        // Icon paths are drawn on a 24-unit grid, so size / 24 maps them onto the requested box.
        g.Transform = new ScaleTransform(size / 24, size / 24);
        g.Freeze();
        return new Path
        {
            Data = g, Stroke = stroke, StrokeThickness = Math.Max(1.5, size / 7),
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = size, Height = size, Stretch = System.Windows.Media.Stretch.None,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
