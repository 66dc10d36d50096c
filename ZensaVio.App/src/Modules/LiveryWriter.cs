/*
 * Paints a group's livery into the ZENSAVIO Community package. Each object's pictures are drawn
 * with WPF, turned into RGB, box-filtered into a mip chain, encoded as BC1 blocks and wrapped in
 * KTX2 files whose format and key/value blocks are copied from a BC1 file already in the object's
 * texture folder. Write walks the Pictures table and puts the files in a texture.CODE folder
 * beside each object's texture folder. It then adds a [FLTSIM.n] entry to sim.cfg, gives each
 * coloured twin folder its own pictures or a fallback chain, and finally rebuilds layout.json and
 * the manifest size. Look slots are a narrower form: EnsureSlots writes only the SlotStems
 * pictures once, and PaintSlot later overwrites them in place, but only if no file would change
 * length. OnSta provides the STA thread that this WPF drawing needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZensaVio.Hangar;

namespace ZensaVio.App.Modules;

/// <summary>
/// The group livery: ZENSAVIO's BC1 pictures repainted with a group's look and
/// written as a texture variant of each object in ZENSAVIO's Community package.
/// </summary>
public static class LiveryWriter
{
    /// <summary>What version of this writer made a package's pictures; the signature carries it.</summary>
    public const int PainterVersion = 5;

    /// <summary>ZENSAVIO's Community package; an object's folder is underneath it.</summary>
    public const string PackageName = "zensavio-insim";

    /// <summary>
    /// Width-to-height ratio that Fill crops an uploaded tower banner to, about 8.63 to 1.
    /// </summary>
    public const double TowerBannerShape = 302.0 / 35;
    public const double ArchBoardShape = 50.0 / 9;
    /// <summary>
    /// Suffixes added to an object folder's name to find its coloured twin folders; Twins pairs
    /// each one with its accent.
    /// </summary>
    public const string TwinSuffix = "_passed", LaterSuffix = "_later";
    public const string LeftSuffix = "_left", RightSuffix = "_right", AfterSuffix = "_after";

    /// <summary>
    /// Stored group pictures live under settingsDir\liveries with the code upper-cased, so "abc"
    /// and "ABC" share one file, e.g. liveries\ABC-logo.png, ABC-flag.png and ABC-flag-b.png.
    /// </summary>
    public static string LogoFile(string settingsDir, string code) =>
        Path.Combine(settingsDir, "liveries", code.ToUpperInvariant() + "-logo.png");

    public static string FlagFile(string settingsDir, string code) =>
        Path.Combine(settingsDir, "liveries", code.ToUpperInvariant() + "-flag.png");

    public static string FlagFileB(string settingsDir, string code) =>
        Path.Combine(settingsDir, "liveries", code.ToUpperInvariant() + "-flag-b.png");

    /// <summary>
    /// ZENSAVIO's package folder in the 2024 Community folder, or null when no
    /// install holds it.
    /// </summary>
    public static string? PackageFolder(IEnumerable<SimInstall> sims)
    {
        // Only 2024 installs with a Community path set are searched, and the first one holding a
        // usable package wins.
        foreach (var g in sims.Where(s => s.Id == "msfs2024" && s.Community.Length > 0))
        {
            var p = Path.Combine(g.Community, PackageName);
            if (!Directory.Exists(p)) continue;
            // A junction is followed so the returned folder is the real one; when resolving throws
            // IOException, the link path itself is kept.
            try { p = Junction.Resolve(p); }
            catch (IOException) { }
            // The folder counts only when it has a manifest and the SimObjects\Misc tree that the
            // objects live in.
            if (File.Exists(Path.Combine(p, "manifest.json")) &&
                Directory.Exists(Path.Combine(p, "SimObjects", "Misc")))
                return p;
        }
        return null;
    }

    /// <summary>A short hash of what a livery is painted from: the writer's version, the code and each picture.</summary>
    public static string Signature(GroupLivery l, byte[]? logo, byte[]? flag = null, byte[]? flagB = null,
        byte[]? banner = null) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{PainterVersion}|{l.Code}|" +
            (logo == null ? "" : Convert.ToHexString(SHA256.HashData(logo)).Substring(0, 16)) +
            (!l.FlagCode ? "|nocode" : "") +
            (flag == null ? "" : "|flag" + Convert.ToHexString(SHA256.HashData(flag)).Substring(0, 16)) +
            (flagB == null ? "" : "|flagb" + Convert.ToHexString(SHA256.HashData(flagB)).Substring(0, 16)) +
            (banner == null ? "" : "|banner" + Convert.ToHexString(SHA256.HashData(banner)).Substring(0, 16)))))[..16];

    /// <summary>Whether ZENSAVIO's own pictures on this package carry exactly this group.</summary>
    public static bool IsWritten(string? package, string code)
    {
        // A null package or an empty code is never counted as written.
        if (package == null || code.Length == 0) return false;
        try
        {
            // Both the towers and the beacon objects must list the code in sim.cfg and hold a
            // texture.CODE folder. Beyond that, every existing twin folder of the towers and the
            // balloon must list it too. A failure reading these files counts as not written.
            return new[] { "zensavio_towers", "zensavio_beacon" }.All(obj =>
                {
                    var cfg = Path.Combine(package, "SimObjects", "Misc", obj, "sim.cfg");
                    return File.Exists(cfg) &&
                        File.ReadAllText(cfg).Contains(
                            $"texture=\"{code.ToUpperInvariant()}\"", StringComparison.OrdinalIgnoreCase) &&
                        Directory.Exists(Path.Combine(package, "SimObjects", "Misc", obj,
                            "texture." + code.ToUpperInvariant()));
                })
                && !TwinLacks(package, "zensavio_towers", code.ToUpperInvariant())
                && !TwinLacks(package, "zensavio_balloon", code.ToUpperInvariant());
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Names of the object folders that get pictures: the keys of the Pictures table.
    /// </summary>
    public static IEnumerable<string> ObjectFolders => Pictures.Keys;

    /// <summary>
    /// Rule GlowOf uses to build the emissive picture: Whole keeps every pixel, Accent keeps pixels
    /// near the accent colour, and Light also keeps bright pixels that are far from the base
    /// colour.
    /// </summary>
    public enum Glow { Light, Accent, Whole }
    /// <summary>
    /// Outcome of a write: Problem is empty when Ok, Objects counts the object folders painted and
    /// Textures the KTX2 files written.
    /// </summary>
    public sealed record Result(bool Ok, string Problem, int Objects, int Textures, string Folder);

    /// <summary>
    /// Everything a Draw function needs: colours, the decoded wordmark and mark, the upper-cased
    /// code, the font and the optional uploaded pictures. A null picture makes its drawer fall back
    /// to a Brand layout.
    /// </summary>
    public sealed record Look(Color Base, Color Accent, Color Band, BitmapSource Wordmark, BitmapSource Mark,
        string Code, Typeface Font, BitmapSource? FlagImage = null, bool FlagCode = true,
        BitmapSource? FlagImageB = null, BitmapSource? BannerImage = null);

    /// <summary>
    /// One picture of an object. Stem names its base files (Stem_ALBD.PNG.KTX2 and
    /// Stem_EMIS.PNG.KTX2), Draw paints it at a given width and height, and Glow picks its emissive
    /// rule.
    /// </summary>
    private sealed record Picture(string Stem, Func<Look, int, int, BitmapSource> Draw, Glow Glow);

    /// <summary>
    /// The colours are always Navy, Teal and a band derived from Navy, and the wordmark and mark
    /// come from resources\img. Only the code, the FlagCode switch and the optional flag and banner
    /// pictures come from the group.
    /// </summary>
    public static Look LookOf(GroupLivery l, byte[]? logo, string resources, byte[]? flag = null,
        byte[]? flagB = null, byte[]? banner = null)
    {
        var font = FontOf(resources);
        // The band is Navy moved 12% of the way to white in each channel, so (11, 19, 32) becomes
        // (40, 47, 59).
        var band = Color.FromRgb(Mix(Navy.R, 255, 0.12), Mix(Navy.G, 255, 0.12), Mix(Navy.B, 255, 0.12));
        var wordmark = Decode(File.ReadAllBytes(Path.Combine(resources, "img", "logo.png")));
        var mark = Decode(File.ReadAllBytes(Path.Combine(resources, "img", "icon.png")));
        return new Look(Navy, Teal, band, wordmark, mark, l.Code.ToUpperInvariant(), font,
            flag != null ? Decode(flag) : null, l.FlagCode,
            flagB != null ? Decode(flagB) : null,
            banner != null ? Decode(banner) : null);
    }

    /// <summary>
    /// Linear blend from a toward b by t, rounded: Mix(11, 255, 0.12) = round(40.28) = 40.
    /// </summary>
    private static byte Mix(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);

    /// <summary>
    /// Loads the bold Rajdhani face from the fonts folder. The trailing separator makes the Uri a
    /// folder, so the relative "./#Rajdhani" resolves inside it rather than beside it.
    /// </summary>
    private static Typeface FontOf(string resources) =>
        new(new FontFamily(new Uri(Path.Combine(resources, "fonts") + Path.DirectorySeparatorChar), "./#Rajdhani"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    public static BitmapSource Decode(byte[] png)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap no longer depends on the
        // MemoryStream afterwards.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(png);
        img.EndInit();
        // Freezing lets the decoded bitmap be shared across threads.
        img.Freeze();
        // Decoded pictures are converted to premultiplied BGRA, the same format that Render
        // produces.
        return new FormatConvertedBitmap(img, PixelFormats.Pbgra32, null, 0);
    }

    /// <summary>
    /// Text drawn at pixel size px, never below 8, with 1 pixel per DIP to match Render's 96 DPI
    /// targets.
    /// </summary>
    private static FormattedText Text(string s, Typeface font, double px, Color c) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font, Math.Max(8, px),
            new SolidColorBrush(c), 1);

    /// <summary>
    /// Draws into a w × h bitmap at 96 DPI, so drawing units are pixels. Unless transparent is set,
    /// black is laid first so uncovered areas come out opaque black; Preview asks for transparent
    /// so its gaps stay clear.
    /// </summary>
    private static BitmapSource Render(int w, int h, Action<DrawingContext> draw, bool transparent = false)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            if (!transparent) dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, w, h));
            draw(dc);
        }
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    private static Brush B(Color c) => new SolidColorBrush(c);

    /// <summary>
    /// Fills the pixel rectangle between two corners inclusively, in either order. Box(0, 10, 4,
    /// 12) covers x 0–4 and y 10–12, a 5 × 3 area, hence the +1.
    /// </summary>
    private static void Box(DrawingContext dc, Color c, double x0, double y0, double x1, double y1) =>
        dc.DrawRectangle(B(c), null, new Rect(Math.Min(x0, x1), Math.Min(y0, y1),
            Math.Abs(x1 - x0) + 1, Math.Abs(y1 - y0) + 1));

    /// <summary>The wordmark, and beside it a divider and the text, centred on the base colour over an accent band.</summary>
    public static BitmapSource Brand(Look k, int w, int h, string text, double logoScale, double fontScale) =>
        Render(w, h, dc =>
        {
            // Base colour fills the picture and the accent band takes the bottom 6%. For h = 118,
            // (int)7.08 = 7, so the band runs from row 111 down.
            dc.DrawRectangle(B(k.Base), null, new Rect(0, 0, w, h));
            Box(dc, k.Accent, 0, h - (int)(h * 0.06), w, h);
            var logoH = h * logoScale;
            var fontPx = h * fontScale;
            // With no text, the gap and text width collapse to zero, leaving the wordmark alone
            // and centred.
            var gap = text.Length > 0 ? h * 0.4 : 0;
            var textW = text.Length > 0 ? Text(text, k.Font, fontPx, k.Accent).WidthIncludingTrailingWhitespace : 0;
            // The wordmark's width follows its own aspect ratio at the requested height.
            var logoW = logoH * k.Wordmark.PixelWidth / k.Wordmark.PixelHeight;
            // One factor shrinks logo, gap and text together so they span at most 88% of the
            // width, never enlarging. With w = 1024 and a natural span of 1200, fit = 901.12 /
            // 1200 ≈ 0.75.
            var fit = Math.Min(1, w * 0.88 / (logoW + gap + textW));
            logoH *= fit;
            logoW *= fit;
            fontPx *= fit;
            textW *= fit;
            gap *= fit;
            var x = (w - (logoW + gap + textW)) / 2;
            // The wordmark is centred vertically, then lifted by 3% of the height.
            dc.DrawImage(k.Wordmark, new Rect((int)x, (int)((h - logoH) / 2 - h * 0.03), (int)logoW, (int)logoH));
            if (text.Length > 0)
            {
                x += logoW + gap;
                // A 4-pixel divider is centred in the gap from 22% to 72% of the height, then the
                // text is drawn in Bone, centred on 47% of the height.
                Box(dc, Divider, (int)(x - gap / 2 - 2), (int)(h * 0.22), (int)(x - gap / 2 + 2), (int)(h * 0.72));
                var t = Text(text, k.Font, fontPx, Bone);
                dc.DrawText(t, new Point((int)x, (int)(h * 0.47) - t.Height / 2));
            }
        });

    /// <summary>Covers the rectangle with the picture, cropped from its centre to the given shape.</summary>
    private static void Fill(DrawingContext dc, BitmapSource img, Rect r, double shape)
    {
        // cw × ch is the largest centred region with the given width/height ratio. For a 1000 ×
        // 200 image and shape 8.63, ih·shape = 1726 exceeds 1000, so cw = 1000 and ch ≈ 115.9,
        // cropping about 42 rows from the top and the bottom.
        double iw = img.PixelWidth, ih = img.PixelHeight;
        var cw = Math.Min(iw, ih * shape);
        var ch = cw / shape;
        // The whole image is drawn at the scale that maps the crop region onto r, shifted so the
        // crop lands exactly on r; the clip hides the rest.
        var sx = r.Width / cw;
        var sy = r.Height / ch;
        dc.PushClip(new RectangleGeometry(r));
        dc.DrawImage(img, new Rect(r.X - (iw - cw) / 2 * sx, r.Y - (ih - ch) / 2 * sy, iw * sx, ih * sy));
        dc.Pop();
    }

    public static BitmapSource TowerBanner(Look k, int w, int h)
    {
        var img = k.BannerImage;
        // With no uploaded banner, the tower gets the wordmark and code on the base colour
        // instead.
        if (img == null) return Brand(k, w, h, k.Code, 0.5, 0.5);
        return Render(w, h, dc => Fill(dc, img, new Rect(0, 0, w, h), TowerBannerShape));
    }

    public static BitmapSource ArchPanel(Look k, int w, int h, string word)
    {
        var img = k.BannerImage;
        if (img != null)
            return Render(w, h, dc =>
            {
                // The top two thirds, rounded to a whole row, show the banner. For h = 116 that is
                // 77 rows, leaving 39 for the strip.
                var top = Math.Round(h * 2 / 3.0);
                Fill(dc, img, new Rect(0, 0, w, top), 8.333333333333332);
                dc.DrawRectangle(B(k.Base), null, new Rect(0, top, w, h - top));
                Box(dc, k.Accent, 0, h - (int)(h * 0.06), w, h);
                // The strip is the base area above the accent band; the mark and the text are both
                // sized to 62% of it.
                var strip = h - top - h * 0.06;
                var markSize = strip * 0.62;
                var text = Text(word + "  " + k.Code, k.Font, strip * 0.62, Bone);
                var gap = markSize * 0.45;
                var total = markSize + gap + text.WidthIncludingTrailingWhitespace;
                // Mark, gap and text are scaled as one group about (x, y), which is the group's
                // left edge and vertical centre. The group therefore stays centred after shrinking
                // to at most 90% of the width.
                var fit = Math.Min(1, w * 0.9 / total);
                var x = (w - total * fit) / 2;
                var y = top + strip / 2;
                dc.PushTransform(new ScaleTransform(fit, fit, x, y));
                dc.DrawImage(k.Mark, new Rect(x, y - markSize / 2, markSize, markSize));
                dc.DrawText(text, new Point(x + markSize + gap, y - text.Height / 2));
                dc.Pop();
            });
        // Without a banner, the whole panel is a Brand layout of the word and the code.
        return Brand(k, w, h, word + "  " + k.Code, 0.4, 0.5);
    }

    /// <summary>
    /// First and second flag faces. Each uses its own uploaded picture, or a Brand layout of the
    /// code when it has none.
    /// </summary>
    public static BitmapSource Flag(Look k, int w, int h) => Face(k, w, h, k.FlagImage);

    public static BitmapSource FlagB(Look k, int w, int h) => Face(k, w, h, k.FlagImageB);

    private static BitmapSource Face(Look k, int w, int h, BitmapSource? picture) =>
        Render(w, h, dc =>
        {
            if (picture == null)
            {
                // Brand returns a bitmap of its own, so it is drawn as an image filling this
                // render.
                dc.DrawImage(Brand(k, w, h, k.Code, 0.36, 0.42), new Rect(0, 0, w, h));
                return;
            }
            // Cover fit: the larger of the two scale factors fills both dimensions, and the
            // centred overflow is clipped. A 1000 × 1000 picture on 504 × 252 scales by 0.504 to
            // 504 × 504, cutting 126 rows at the top and the bottom.
            var scale = Math.Max((double)w / picture.PixelWidth, (double)h / picture.PixelHeight);
            var pw = picture.PixelWidth * scale;
            var ph = picture.PixelHeight * scale;
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
            dc.DrawImage(picture, new Rect((w - pw) / 2, (h - ph) / 2, pw, ph));
            dc.Pop();
        });

    public static BitmapSource Plate(Look k, int w, int h) =>
        Render(w, h, dc =>
        {
            dc.DrawRectangle(B(k.Base), null, new Rect(0, 0, w, h));
            // The mark sits on the left at half the height, 18% of the height in from the edge.
            // The code, at 60% of the height, is centred on a point 0.3·h right of the middle.
            var size = (int)(h * 0.5);
            dc.DrawImage(k.Mark, new Rect((int)(h * 0.18), (h - size) / 2, size, size));
            var code = Text(k.Code, k.Font, h * 0.6, Bone);
            dc.DrawText(code, new Point((int)(w / 2.0 + h * 0.3) - code.Width / 2, (int)(h * 0.52) - code.Height / 2));
        });

    private static BitmapSource Chevrons(Look k, int w, int h) =>
        Render(w, h, dc =>
        {
            // Chevrons are laid out in a fixed 256 × 1024 space and scaled to the target, so any
            // size gets the same pattern.
            dc.PushTransform(new ScaleTransform(w / 256.0, h / 1024.0));
            dc.DrawRectangle(B(ChevronGround), null, new Rect(0, 0, 256, 1024));
            var pen = new Pen(B(k.Accent), 34) { LineJoin = PenLineJoin.Round };
            for (var i = 0; i < 4; i++)
            {
                // Four right-pointing chevrons centred at y 150, 380, 610 and 840, each 160 units
                // tall.
                double y = 150 + i * 230;
                dc.DrawGeometry(null, pen, Polyline((60, y - 80), (190, y), (60, y + 80)));
            }
            dc.Pop();
        });

    /// <summary>
    /// Builds a path through the points in order; pts must hold at least one point.
    /// </summary>
    private static Geometry Polyline(params (double X, double Y)[] pts)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure is neither filled nor closed, so the pen strokes only the lines.
            ctx.BeginFigure(new Point(pts[0].X, pts[0].Y), false, false);
            foreach (var p in pts.Skip(1))
                ctx.LineTo(new Point(p.X, p.Y), true, true);
        }
        geometry.Freeze();
        return geometry;
    }

    private static BitmapSource Envelope(Look k, int w, int h) =>
        Render(w, h, dc =>
        {
            // Accent ground with base-colour bands over the top 12%, the middle 40–60% and the
            // bottom 8%.
            dc.DrawRectangle(B(k.Accent), null, new Rect(0, 0, w, h));
            Box(dc, k.Base, 0, 0, w, (int)(h * 0.12));
            Box(dc, k.Base, 0, (int)(h * 0.4), w, (int)(h * 0.6));
            Box(dc, k.Base, 0, (int)(h * 0.92), w, h);
            var seam = new Pen(B(k.Base), 2);
            // Sixteen thin base-colour lines at equal spacing, each x rounded down to a whole
            // pixel.
            for (var i = 0; i < 16; i++)
            {
                double x = (int)(i * w / 16.0);
                dc.DrawLine(seam, new Point(x, 0), new Point(x, h));
            }
            var logoW = (int)(w * 0.3);
            var logoH = (int)((double)logoW * k.Wordmark.PixelHeight / k.Wordmark.PixelWidth);
            // The wordmark and code are repeated at the left edge, the centre and the right edge;
            // each edge copy is half cut off by the picture border.
            foreach (var cx in new[] { 0, w / 2, w })
            {
                dc.DrawImage(k.Wordmark, new Rect(cx - logoW / 2, (int)(h * 0.5) - logoH / 2, logoW, logoH));
                var code = Text(k.Code, k.Font, h * 0.11, k.Base);
                dc.DrawText(code, new Point(cx - code.Width / 2, (int)(h * 0.72) - code.Height / 2));
            }
        });

    public static BitmapSource Disc(Look k, int w, int h) =>
        Render(w, h, dc =>
        {
            // The size comes from the width alone, so the disc is laid out as a square.
            double size = w;
            var r = size / 2;
            // Concentric fills from the outside in: a Bone rim, base colour from 94%, a Bone ring
            // from 68%, and base colour inside 64%. Each later ellipse covers the earlier ones.
            foreach (var (f, c) in new[] { (1.0, Bone), (0.94, k.Base), (0.68, Bone), (0.64, k.Base) })
                dc.DrawEllipse(B(c), null, new Point(r, r), f * r, f * r);
            var mark = (int)(size * 0.36);
            dc.DrawImage(k.Mark, new Rect((int)(r - mark / 2.0), (int)(r - mark / 2.0), mark, mark));
            // The mark's rings and links are redrawn in the accent at the mark's own scale out of
            // 256.
            MarkLines(dc, k.Accent, (int)(r - mark / 2.0), (int)(r - mark / 2.0), mark / 256.0);
            // The code is drawn twice: at the top, and rotated 180° about the centre at the
            // bottom, each at 81% of the radius from the centre.
            foreach (var angle in new[] { 0.0, 180.0 })
            {
                var code = Text(k.Code, k.Font, size * 0.09, Bone);
                dc.PushTransform(new RotateTransform(angle, r, r));
                dc.DrawText(code, new Point(r - code.Width / 2, r - 0.81 * r - code.Height / 2));
                dc.Pop();
            }
        });

    /// <summary>The mark's rings and links, redrawn in the accent over a mark drawn at (x0, y0) at scale k of 256.</summary>
    public static void MarkLines(DrawingContext dc, Color accent, double x0, double y0, double k)
    {
        // Ring centres, given in the mark's 256-unit space.
        var rings = new Dictionary<string, Point>
        {
            ["top"] = new Point(128.7, 72.2),
            ["left"] = new Point(69.3, 175.9),
            ["right"] = new Point(188.7, 176),
        };
        Point At(string key) => new(x0 + rings[key].X * k, y0 + rings[key].Y * k);
        var radius = 35.6 * k;
        // The stroke is 8 units scaled, never below 3 pixels; at k = 0.5 that is 4.
        var pen = new Pen(B(accent), Math.Max(3, Math.Round(8 * k)));
        foreach (var key in rings.Keys)
            dc.DrawEllipse(null, pen, At(key), radius, radius);
        // Links run from ring centre to ring centre, trimmed by the radius at both ends so they
        // meet the ring outlines instead of crossing them.
        foreach (var (from, to) in new[] { ("top", "right"), ("left", "right") })
        {
            var a = At(from);
            var b = At(to);
            var dir = b - a;
            dir.Normalize();
            dc.DrawLine(pen, a + dir * radius, b - dir * radius);
        }
    }

    private static BitmapSource PylonSkin(Look k, int w, int h)
    {
        // Two faces sit side by side, each half the width. Heights are in units where fw pixels
        // span 2.5 units and a face is 25 units tall. For w = 512, fw = 256 and tall = 2560, and
        // Y(m) gives the row m units up from the bottom, so Y(16.2) = 901.
        var fw = w / 2;
        var tall = (int)(fw / 2.5 * 25);
        int Y(double m) => (int)(tall - m * fw / 2.5);
        var faces = new BitmapSource[2];
        for (var i = 0; i < 2; i++)
        {
            // The first face carries the wordmark and code; the second carries the band chevrons
            // and the tinted mark.
            var word = i == 0;
            faces[i] = Render(fw, tall, dc =>
            {
                dc.DrawRectangle(B(k.Base), null, new Rect(0, 0, fw, tall));
                // A light panel runs from 16.2 units to the top, with accent rules at 16.2 and
                // 24.1 units and just above the foot.
                Box(dc, Color.FromRgb(226, 224, 218), 0, Y(25), fw, Y(16.2));
                Box(dc, k.Accent, 0, Y(16.2), fw, Y(15.8));
                Box(dc, k.Accent, 0, Y(24.1), fw, Y(23.9));
                Box(dc, k.Accent, 0, Y(1.2), fw, Y(0.9));
                if (word)
                {
                    // The wordmark is 10.5 units long and rotated to run up the face from 3 units.
                    // Rotating about its midpoint keeps that midpoint fixed.
                    var len = (int)(10.5 * fw / 2.5);
                    var thick = (int)((double)len * k.Wordmark.PixelHeight / k.Wordmark.PixelWidth);
                    var cx = fw / 2.0;
                    var cy = Y(3) - len / 2.0;
                    dc.PushTransform(new RotateTransform(-90, cx, cy));
                    dc.DrawImage(k.Wordmark, new Rect(cx - len / 2.0, cy - thick / 2.0, len, thick));
                    dc.Pop();
                    var code = Text(k.Code, k.Font, fw * 0.3, k.Base);
                    dc.DrawText(code, new Point(fw / 2.0 - code.Width / 2, Y(20) - code.Height / 2));
                    return;
                }
                // Three upward-pointing chevrons in the band colour, at 9, 11.2 and 13.4 units.
                var pen = new Pen(B(k.Band), 46) { LineJoin = PenLineJoin.Round };
                for (var n = 0; n < 3; n++)
                {
                    double y = Y(9 + n * 2.2);
                    dc.DrawGeometry(null, pen, Polyline((fw * 0.22, y + 70), (fw / 2.0, y - 40), (fw * 0.78, y + 70)));
                }
                var size = (int)(fw * 0.34);
                dc.DrawImage(Tinted(k.Mark, k.Base), new Rect((fw - size) / 2, Y(20) - size / 2, size, size));
            });
        }
        // Each face is rendered at its full tall height and then squeezed into h. The right face
        // takes w − fw, so an odd width is still fully covered.
        return Render(w, h, dc =>
        {
            dc.DrawImage(faces[0], new Rect(0, 0, fw, h));
            dc.DrawImage(faces[1], new Rect(fw, 0, w - fw, h));
        });
    }

    private static BitmapSource Tinted(BitmapSource src, Color c)
    {
        var w = src.PixelWidth;
        var h = src.PixelHeight;
        // Every pixel's colour is replaced with c while its alpha is kept. The data is
        // premultiplied, so the colour is scaled by alpha/255 and a half-transparent pixel gets
        // half of c.
        var px = new byte[w * h * 4];
        new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0).CopyPixels(px, w * 4, 0);
        for (var i = 0; i < px.Length; i += 4)
        {
            int alpha = px[i + 3];
            px[i] = (byte)(c.B * alpha / 255);
            px[i + 1] = (byte)(c.G * alpha / 255);
            px[i + 2] = (byte)(c.R * alpha / 255);
        }
        var tinted = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, px, w * 4);
        tinted.Freeze();
        return tinted;
    }

    public static byte[] Rgb(BitmapSource b)
    {
        var w = b.PixelWidth;
        var h = b.PixelHeight;
        // The bitmap is converted only when it isn't already premultiplied BGRA.
        var src = b.Format == PixelFormats.Pbgra32 ? b : new FormatConvertedBitmap(b, PixelFormats.Pbgra32, null, 0);
        var bgra = new byte[w * h * 4];
        src.CopyPixels(bgra, w * 4, 0);
        var rgb = new byte[w * h * 3];
        // Reorders BGRA to RGB and drops alpha. Colour stays premultiplied, so partly transparent
        // pixels come out darker.
        for (int s = 0, d = 0; s < bgra.Length; s += 4, d += 3)
        {
            rgb[d] = bgra[s + 2];
            rgb[d + 1] = bgra[s + 1];
            rgb[d + 2] = bgra[s];
        }
        return rgb;
    }

    /// <summary>The emissive picture: all of it, or only the accent (and for Light, the bright parts off the base).</summary>
    public static byte[] GlowOf(byte[] rgb, Glow glow, Color bas, Color accent)
    {
        // Whole returns a clone, so the result never shares the caller's array.
        if (glow == Glow.Whole) return (byte[])rgb.Clone();
        // The new array starts black, and only pixels that pass a test are copied into it.
        var lit = new byte[rgb.Length];
        for (var i = 0; i < rgb.Length; i += 3)
        {
            int r = rgb[i], g = rgb[i + 1], b = rgb[i + 2];
            // A pixel within 70 of the accent always lights. With Light, a pixel also lights when
            // its brightest channel exceeds 150 and it lies more than 90 from the base; Bone text
            // (242, 241, 238) on Navy passes this test.
            if (Dist(r, g, b, accent) < 70 ||
                glow == Glow.Light && Math.Max(r, Math.Max(g, b)) > 150 && Dist(r, g, b, bas) > 90)
            {
                lit[i] = (byte)r;
                lit[i + 1] = (byte)g;
                lit[i + 2] = (byte)b;
            }
        }
        return lit;
    }

    /// <summary>
    /// Euclidean distance in RGB; for example, Teal to Navy is about 288.
    /// </summary>
    private static double Dist(int r, int g, int b, Color c) =>
        Math.Sqrt((r - c.R) * (r - c.R) + (g - c.G) * (g - c.G) + (b - c.B) * (b - c.B));

    /// <summary>Box-filters an RGB picture down to nw × nh.</summary>
    public static byte[] Shrink(byte[] rgb, int w, int h, int nw, int nh)
    {
        // When the size is unchanged, the input array itself is returned, not a copy.
        if (nw == w && nh == h) return rgb;
        var output = new byte[nw * nh * 3];
        for (var y = 0; y < nh; y++)
        {
            // Each output pixel averages source rows y·h/nh up to (y+1)·h/nh, always at least one
            // row. Going from 1024 to 512 averages pairs, and when enlarging each output pixel
            // repeats one source pixel.
            var y0 = y * h / nh;
            var y1 = Math.Max(y0 + 1, (y + 1) * h / nh);
            for (var x = 0; x < nw; x++)
            {
                var x0 = x * w / nw;
                var x1 = Math.Max(x0 + 1, (x + 1) * w / nw);
                long r = 0, g = 0, b = 0, n = 0;
                for (var sy = y0; sy < y1 && sy < h; sy++)
                    for (var sx = x0; sx < x1 && sx < w; sx++)
                    {
                        var s = (sy * w + sx) * 3;
                        r += rgb[s];
                        g += rgb[s + 1];
                        b += rgb[s + 2];
                        n++;
                    }
                var d = (y * nw + x) * 3;
                output[d] = (byte)(r / n);
                output[d + 1] = (byte)(g / n);
                output[d + 2] = (byte)(b / n);
            }
        }
        return output;
    }

    /// <summary>BC1 blocks, the endpoints taken along each block's principal colour axis.</summary>
    public static byte[] Bc1(byte[] rgb, int w, int h)
    {
        // Blocks are 4 × 4 pixels, 8 bytes each; a 6 × 6 picture needs 2 × 2 blocks.
        var bw = (w + 3) / 4;
        var bh = (h + 3) / 4;
        var output = new byte[bw * bh * 8];
        var px = new float[16, 3];
        for (var row = 0; row < bh; row++)
            for (var col = 0; col < bw; col++)
            {
                float mr = 0, mg = 0, mb = 0;
                for (var i = 0; i < 16; i++)
                {
                    // Pixel i sits at column i & 3 and row i >> 2 of the block; past the picture's
                    // edge, the last column or row is repeated.
                    var x = Math.Min(w - 1, col * 4 + (i & 3));
                    var o = (Math.Min(h - 1, row * 4 + (i >> 2)) * w + x) * 3;
                    px[i, 0] = rgb[o];
                    px[i, 1] = rgb[o + 1];
                    px[i, 2] = rgb[o + 2];
                    mr += rgb[o];
                    mg += rgb[o + 1];
                    mb += rgb[o + 2];
                }
                mr /= 16;
                mg /= 16;
                mb /= 16;

                // Covariance of the block's colours around their mean.
                float rr = 0, rg = 0, rb = 0, gg = 0, gb = 0, bb = 0;
                for (var i = 0; i < 16; i++)
                {
                    var dr = px[i, 0] - mr;
                    var dg = px[i, 1] - mg;
                    var db = px[i, 2] - mb;
                    rr += dr * dr;
                    rg += dr * dg;
                    rb += dr * db;
                    gg += dg * dg;
                    gb += dg * db;
                    bb += db * db;
                }

                // Power iteration from (1, 1, 1): eight multiplications by the covariance, each
                // normalised, turn the vector toward the axis of greatest spread. The length floor
                // avoids dividing by zero on a flat block.
                float ar = 1, ag = 1, ab = 1;
                for (var it = 0; it < 8; it++)
                {
                    var nr = rr * ar + rg * ag + rb * ab;
                    var ng = rg * ar + gg * ag + gb * ab;
                    var nb = rb * ar + gb * ag + bb * ab;
                    var len = MathF.Max(MathF.Sqrt(nr * nr + ng * ng + nb * nb), 1e-6f);
                    ar = nr / len;
                    ag = ng / len;
                    ab = nb / len;
                }

                // The pixels with the lowest and highest projection on that axis become the two
                // endpoints.
                int lo = 0, hi = 0;
                float min = float.MaxValue, max = float.MinValue;
                for (var i = 0; i < 16; i++)
                {
                    var t = (px[i, 0] - mr) * ar + (px[i, 1] - mg) * ag + (px[i, 2] - mb) * ab;
                    if (t < min) { min = t; lo = i; }
                    if (t > max) { max = t; hi = i; }
                }

                var c0 = To565(px[hi, 0], px[hi, 1], px[hi, 2]);
                var c1 = To565(px[lo, 0], px[lo, 1], px[lo, 2]);
                // Keeping c0 above c1 selects BC1's four-colour mode. Equal endpoints would select
                // the three-colour mode, so one of them is nudged by a single step.
                if (c0 < c1) (c0, c1) = (c1, c0);
                if (c0 == c1)
                {
                    if (c0 < 0xFFFF) c0++;
                    else if (c1 > 0) c1--;
                }

                var e0 = From565(c0);
                var e1 = From565(c1);
                // The four-colour palette: both endpoints, plus the points one third and two
                // thirds of the way between them.
                var palette = new (float R, float G, float B)[]
                {
                    e0, e1,
                    ((2f * e0.R + e1.R) / 3f, (2f * e0.G + e1.G) / 3f, (2f * e0.B + e1.B) / 3f),
                    ((e0.R + 2f * e1.R) / 3f, (e0.G + 2f * e1.G) / 3f, (e0.B + 2f * e1.B) / 3f),
                };

                uint indices = 0;
                for (var i = 0; i < 16; i++)
                {
                    var best = 0;
                    var bestD = float.MaxValue;
                    for (var c = 0; c < 4; c++)
                    {
                        var dr = px[i, 0] - palette[c].R;
                        var dg = px[i, 1] - palette[c].G;
                        var db = px[i, 2] - palette[c].B;
                        var d = dr * dr + dg * dg + db * db;
                        if (d < bestD) { bestD = d; best = c; }
                    }
                    // Two bits per pixel, with pixel i at bits 2i and 2i+1.
                    indices |= (uint)(best << 2 * i);
                }

                var at = (row * bw + col) * 8;
                // Little-endian output: c0, then c1, then the 32 index bits.
                output[at] = (byte)(c0 & 255);
                output[at + 1] = (byte)(c0 >> 8);
                output[at + 2] = (byte)(c1 & 255);
                output[at + 3] = (byte)(c1 >> 8);
                output[at + 4] = (byte)indices;
                output[at + 5] = (byte)(indices >> 8);
                output[at + 6] = (byte)(indices >> 16);
                output[at + 7] = (byte)(indices >> 24);
            }
        return output;
    }

    /// <summary>
    /// Rounds and clamps each channel, then keeps the top 5, 6 and 5 bits: (255, 128, 0) gives 31
    /// &lt;&lt; 11 | 32 &lt;&lt; 5 = 0xFC00.
    /// </summary>
    private static int To565(float r, float g, float b)
    {
        var ri = Math.Clamp((int)Math.Round((double)r), 0, 255);
        var gi = Math.Clamp((int)Math.Round((double)g), 0, 255);
        var bi = Math.Clamp((int)Math.Round((double)b), 0, 255);
        return ri >> 3 << 11 | gi >> 2 << 5 | bi >> 3;
    }

    /// <summary>
    /// Expands 565 back to 8 bits by repeating the high bits in the low ones, so 31 becomes 255 and
    /// 0 stays 0.
    /// </summary>
    private static (float R, float G, float B) From565(int v)
    {
        var r = v >> 11 & 31;
        var g = v >> 5 & 63;
        var b = v & 31;
        return (r << 3 | r >> 2, g << 2 | g >> 4, b << 3 | b >> 2);
    }

    /// <summary>A KTX2 file's size, and whether it is BC1; null when it isn't a KTX2 file.</summary>
    public static (int W, int H, bool IsBc1)? Ktx2Size(string path)
    {
        try
        {
            // Reads the fixed KTX2 header: bytes 1–3 spell KTX, the format number is at offset 12,
            // and width and height are at 20 and 24. IsBc1 compares the format with the number
            // Ktx2Bytes writes. A missing file throws FileNotFoundException, an IOException, and
            // so gives null.
            using var s = File.OpenRead(path);
            var head = new byte[28];
            if (s.Read(head, 0, 28) < 28 || head[1] != 'K' || head[2] != 'T' || head[3] != 'X') return null;
            return (BitConverter.ToInt32(head, 20), BitConverter.ToInt32(head, 24), BitConverter.ToUInt32(head, 12) == 133);
        }
        catch (IOException) { return null; }
    }

    public static void WriteKtx2(byte[] rgb, int w, int h, byte[] template, string path)
    {
        // A small .json flags file is written beside each KTX2.
        File.WriteAllBytes(path, Ktx2Bytes(rgb, w, h, template));
        File.WriteAllText(path + ".json",
            "{\"Version\":2,\"SourceFileDate\":0,\"Flags\":[\"FL_BITMAP_COMPRESSION\",\"FL_BITMAP_MIPMAP\"]}");
    }

    /// <summary>A BC1 KTX2 with a full mip chain, its data format and key/value blocks copied from the template.</summary>
    public static byte[] Ktx2Bytes(byte[] rgb, int w, int h, byte[] template)
    {
        // The template's data format descriptor and key/value data are reused unchanged, found
        // through the header offsets at 48–60, so the template must itself be BC1.
        if (BitConverter.ToUInt32(template, 12) != 133)
            throw new InvalidDataException("the template KTX2 isn't BC1");
        var dfdOffset = BitConverter.ToInt32(template, 48);
        var dfdLength = BitConverter.ToInt32(template, 52);
        var kvdOffset = BitConverter.ToInt32(template, 56);
        var kvdLength = BitConverter.ToInt32(template, 60);
        var dfd = template.AsSpan(dfdOffset, dfdLength).ToArray();
        var kvd = template.AsSpan(kvdOffset, kvdLength).ToArray();

        // A full mip chain down to 1 × 1. For 1024 × 118, floor(log2 1024) + 1 = 11 levels; each
        // level halves both sides but never goes below 1, so level 7 is 8 × 1.
        var levels = (int)Math.Floor(Math.Log2(Math.Max(w, h))) + 1;
        var mips = new byte[levels][];
        for (var lvl = 0; lvl < levels; lvl++)
        {
            var lw = Math.Max(1, w >> lvl);
            var lh = Math.Max(1, h >> lvl);
            // Every level is box-filtered straight from the full picture, not from the level
            // above.
            mips[lvl] = Bc1(Shrink(rgb, w, h, lw, lh), lw, lh);
        }

        // The level index follows the 80-byte header at 24 bytes per level. Next come the
        // descriptor and key/value data, and the mip data starts at the next multiple of 16.
        var dfdStart = 80 + 24 * levels;
        var kvdStart = dfdStart + dfd.Length;
        var dataStart = (kvdStart + kvd.Length + 15) / 16 * 16;
        var offsets = new long[levels];
        long at = dataStart;
        // Offsets are assigned from the smallest level up, so level 0 comes last in the file while
        // the index still lists level 0 first.
        for (var lvl = levels - 1; lvl >= 0; lvl--)
        {
            offsets[lvl] = at;
            at += mips[lvl].Length;
        }

        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms, Encoding.ASCII, true))
        {
            bw.Write(new byte[] { 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x32, 0x30, 0xBB, 0x0D, 0x0A, 0x1A, 0x0A });
            // Header words: format, type size 1, width, height, depth 0, layer count 0, face count
            // 1, level count, and supercompression 0.
            foreach (var v in new uint[] { 133, 1, (uint)w, (uint)h, 0, 0, 1, (uint)levels, 0 })
                bw.Write(v);
            bw.Write((uint)dfdStart);
            bw.Write((uint)dfd.Length);
            bw.Write((uint)kvdStart);
            bw.Write((uint)kvd.Length);
            // Two zero 64-bit words, meaning no supercompression global data.
            bw.Write(0UL);
            bw.Write(0UL);
            for (var lvl = 0; lvl < levels; lvl++)
            {
                bw.Write((ulong)offsets[lvl]);
                bw.Write((ulong)mips[lvl].Length);
                // The uncompressed length equals the byte length, since no level is
                // supercompressed.
                bw.Write((ulong)mips[lvl].Length);
            }
            bw.Write(dfd);
            bw.Write(kvd);
            while (ms.Position < dataStart) bw.Write((byte)0);
            // Levels are written smallest first, matching the offsets.
            for (var lvl = levels - 1; lvl >= 0; lvl--)
                bw.Write(mips[lvl]);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Paints every picture of every object under the group's own code.
    /// </summary>
    public static Result Write(string package, GroupLivery l, byte[]? logo, string resources, Action<string, string> log,
        byte[]? flag = null, byte[]? flagB = null, byte[]? banner = null) =>
        Write(package, l, logo, resources, log, flag, flagB, banner, null, l.Code);

    private static Result Write(string package, GroupLivery l, byte[]? logo, string resources, Action<string, string> log,
        byte[]? flag, byte[]? flagB, byte[]? banner, IReadOnlyCollection<string>? stems, string name)
    {
        // The code becomes a folder name and a sim.cfg value, so after upper-casing it must be 2
        // to 6 ASCII letters or digits. "ab1" passes as AB1, while "a" and "ab-c" fail.
        var code = name.ToUpperInvariant();
        if (code.Length is < 2 or > 6 || !code.All(char.IsAsciiLetterOrDigit))
            return new Result(false, "A livery needs the group's code", 0, 0, package);

        var look = LookOf(l, logo, resources, flag, flagB, banner);
        var objects = 0;
        var textures = 0;
        foreach (var (folder, all) in Pictures)
        {
            // A stem list narrows each object to those pictures, and objects left with none are
            // passed over.
            var pictures = stems == null ? all : all.Where(p => stems.Contains(p.Stem)).ToArray();
            if (pictures.Length == 0) continue;
            var dir = Path.Combine(package, "SimObjects", "Misc", folder);
            var baseTex = Path.Combine(dir, "texture");
            var cfg = Path.Combine(dir, "sim.cfg");
            // Objects missing from the package, with no sim.cfg or no texture folder, are skipped
            // without a message.
            if (!File.Exists(cfg) || !Directory.Exists(baseTex)) continue;

            // The first BC1 KTX2 in the base folder supplies the template header blocks for every
            // file of this object.
            var source = Directory.GetFiles(baseTex, "*.KTX2")
                .Select(f => (File: f, Size: Ktx2Size(f)))
                .FirstOrDefault(x => x.Size is { IsBc1: true }).File;
            if (source == null)
            {
                log("warn", $"livery {code}: {folder} has no BC1 picture to copy the header from; left out");
                continue;
            }

            var tmpl = File.ReadAllBytes(source);
            var dest = Path.Combine(dir, "texture." + code);
            Directory.CreateDirectory(dest);
            var written = 0;
            written += WritePictures(pictures, look, baseTex, dest, tmpl);
            // texture.cfg falls back to the base folder, so any picture not painted here, whether
            // skipped or outside the stems, shows the base texture.
            File.WriteAllText(Path.Combine(dest, "texture.cfg"), "[fltsim]\r\nfallback.1=..\\texture\r\n");
            AddEntry(cfg, code);
            // Twins get their own repainted pictures only on a full write; with a stem list, Look
            // is null and they get fallback chains only.
            written += Twin(package, folder, code, stems == null ? look : null, pictures, tmpl);
            objects++;
            textures += written;
        }

        // Nothing written at all means the package lacks the objects.
        if (objects == 0)
            return new Result(false, "The package has none of ZENSAVIO's objects: build it with insim\\build.ps1 first", 0, 0, package);
        // layout.json is rebuilt after the files change, so it lists the new files with their
        // sizes.
        WriteLayout(package);
        log("info", $"livery {code}: {objects} objects, {textures} pictures written into {package}");
        return new Result(true, "", objects, textures, package);
    }

    /// <summary>
    /// Objects holding at least one slot picture: towers, arch, start and beacon.
    /// </summary>
    public static IEnumerable<string> SlotFolders =>
        Pictures.Where(kv => kv.Value.Any(p => SlotStems.Contains(p.Stem))).Select(kv => kv.Key);

    public static bool SlotReady(string package, string slot)
    {
        try
        {
            foreach (var folder in SlotFolders)
            {
                var dir = Path.Combine(package, "SimObjects", "Misc", folder);
                var dest = Path.Combine(dir, "texture." + slot);
                var cfg = Path.Combine(dir, "sim.cfg");
                // A slot is ready only when every slot object lists it in sim.cfg, its twins list
                // it too, and each slot picture present in the base texture folder also exists in
                // texture.SLOT. Any read failure counts as not ready.
                if (!File.Exists(cfg) ||
                    !File.ReadAllText(cfg).Contains($"texture=\"{slot}\"", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (TwinLacks(package, folder, slot)) return false;
                foreach (var picture in Pictures[folder].Where(p => SlotStems.Contains(p.Stem)))
                    if (File.Exists(Path.Combine(dir, "texture", picture.Stem + "_ALBD.PNG.KTX2")) &&
                        !File.Exists(Path.Combine(dest, picture.Stem + "_ALBD.PNG.KTX2")))
                        return false;
            }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Writes each look slot the package lacks; returns the slots made.</summary>
    public static List<string> EnsureSlots(string package, string resources, Action<string, string> log)
    {
        var made = new List<string>();
        // Each missing slot is written once, with a livery whose code is the slot name, no
        // uploaded pictures, and only the slot pictures.
        foreach (var slot in LookSlots.Names)
        {
            if (SlotReady(package, slot)) continue;
            var r = Write(package, new GroupLivery { Code = slot }, null, resources, log, null, null, null, SlotStems, slot);
            if (r.Ok) made.Add(slot);
            else log("warn", "look slot " + slot + ": not made: " + r.Problem);
        }
        return made;
    }

    /// <summary>
    /// Repaints a ready slot's pictures in place, only when every new file keeps
    /// its old size, so it can be done while the sim runs.
    /// </summary>
    public static Result PaintSlot(string package, string slot, GroupLivery l, string resources, Action<string, string> log,
        byte[]? flag, byte[]? flagB, byte[]? banner)
    {
        // Painting needs the slot's files already in place; this path never creates folders or
        // sim.cfg entries.
        if (!SlotReady(package, slot))
            return new Result(false, "slot " + slot + " isn't in the package", 0, 0, package);

        var look = LookOf(l, null, resources, flag, flagB, banner);
        // Every new file is built in memory first, so a size mismatch found afterwards leaves the
        // package untouched.
        var files = new List<(string Path, byte[] Bytes)>();
        var objects = 0;
        foreach (var folder in SlotFolders)
        {
            var dir = Path.Combine(package, "SimObjects", "Misc", folder);
            var baseTex = Path.Combine(dir, "texture");
            var dest = Path.Combine(dir, "texture." + slot);
            var source = Directory.GetFiles(baseTex, "*.KTX2")
                .Select(f => (File: f, Size: Ktx2Size(f)))
                .FirstOrDefault(x => x.Size is { IsBc1: true }).File;
            if (source == null) continue;

            var tmpl = File.ReadAllBytes(source);
            foreach (var picture in Pictures[folder].Where(p => SlotStems.Contains(p.Stem)))
            {
                var albd = Path.Combine(baseTex, picture.Stem + "_ALBD.PNG.KTX2");
                var emis = Path.Combine(baseTex, picture.Stem + "_EMIS.PNG.KTX2");
                // Same skip rule as WritePictures: only pictures with a BC1 base albedo are drawn,
                // sized like it, and an emissive is added only when its base exists.
                if (Ktx2Size(albd) is not { IsBc1: true } size) continue;
                var rgb = Rgb(picture.Draw(look, size.W, size.H));
                files.Add((Path.Combine(dest, Path.GetFileName(albd)), Ktx2Bytes(rgb, size.W, size.H, tmpl)));
                if (Ktx2Size(emis) is { IsBc1: true } glow)
                    files.Add((Path.Combine(dest, Path.GetFileName(emis)),
                        Ktx2Bytes(Shrink(GlowOf(rgb, picture.Glow, look.Base, look.Accent), size.W, size.H, glow.W, glow.H),
                            glow.W, glow.H, tmpl)));
            }
            objects++;
        }

        // All-or-nothing check: every target must already exist with exactly the new length.
        // Ktx2Bytes's length depends only on the dimensions and the template's block lengths, so
        // lengths match when those do.
        foreach (var (path, bytes) in files)
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                return new Result(false,
                    $"slot {slot}: {Path.GetFileName(path)} would change size ({(File.Exists(path) ? new FileInfo(path).Length : 0L)} to {bytes.Length}); nothing painted",
                    0, 0, package);

        // Files are overwritten in place. layout.json isn't rewritten here, and the sizes it
        // records stay true because the lengths match.
        foreach (var (path, bytes) in files)
            File.WriteAllBytes(path, bytes);
        log("info", $"look slot {slot}: {l.Code}'s look painted, {files.Count} pictures on {objects} objects, with the sim running");
        return new Result(true, "", objects, files.Count, package);
    }

    /// <summary>
    /// The coloured copies of an object: their own pictures in their accent where the
    /// colour is in the picture, else a texture.cfg falling back to the object's livery.
    /// </summary>
    private static int Twin(string package, string folder, string code, Look? look = null,
        IReadOnlyList<Picture>? pictures = null, byte[]? tmpl = null)
    {
        // For each twin folder that exists, e.g. zensavio_towers_passed, this sets up texture.CODE
        // and a sim.cfg entry.
        var written = 0;
        foreach (var (suffix, accent) in Twins)
        {
            var dir = Path.Combine(package, "SimObjects", "Misc", folder + suffix);
            var cfg = Path.Combine(dir, "sim.cfg");
            if (!File.Exists(cfg)) continue;
            var dest = Path.Combine(dir, "texture." + code);
            Directory.CreateDirectory(dest);
            // Balloon and pylon carry their colour inside the pictures, so on a full write their
            // twins are repainted with the twin's accent, at the twin's own base sizes.
            if (look != null && pictures != null && tmpl != null && ColourInPictures.Contains(folder))
            {
                written += WritePictures(pictures, look with { Accent = accent }, Path.Combine(dir, "texture"), dest, tmpl);
                File.WriteAllText(Path.Combine(dest, "texture.cfg"), "[fltsim]\r\nfallback.1=..\\texture\r\n");
            }
            else
            {
                // Other twins reuse the main object's pictures: first
                // ..\..\zensavio_towers\texture.ABC, then their own base folder.
                File.WriteAllText(Path.Combine(dest, "texture.cfg"),
                    $"[fltsim]\r\nfallback.1=..\\..\\{folder}\\texture.{code}\r\nfallback.2=..\\texture\r\n");
            }
            AddEntry(cfg, code);
        }
        return written;
    }

    private static int WritePictures(IEnumerable<Picture> pictures, Look look, string baseTex, string dest, byte[] tmpl)
    {
        var written = 0;
        foreach (var picture in pictures)
        {
            var albd = Path.Combine(baseTex, picture.Stem + "_ALBD.PNG.KTX2");
            var emis = Path.Combine(baseTex, picture.Stem + "_EMIS.PNG.KTX2");
            // Pictures whose base albedo is missing or isn't BC1 are skipped, since Ktx2Size
            // returns null for a missing file.
            if (Ktx2Size(albd) is not { IsBc1: true } size) continue;
            var rgb = Rgb(picture.Draw(look, size.W, size.H));
            WriteKtx2(rgb, size.W, size.H, tmpl, Path.Combine(dest, Path.GetFileName(albd)));
            written++;
            // The emissive is made from the albedo's RGB and shrunk to the emissive file's own
            // size, which can be smaller than the albedo.
            if (Ktx2Size(emis) is { IsBc1: true } glow)
            {
                WriteKtx2(Shrink(GlowOf(rgb, picture.Glow, look.Base, look.Accent), size.W, size.H, glow.W, glow.H),
                    glow.W, glow.H, tmpl, Path.Combine(dest, Path.GetFileName(emis)));
                written++;
            }
        }
        return written;
    }

    /// <summary>
    /// True when some twin folder exists but its sim.cfg lacks the code; absent twins don't count.
    /// </summary>
    private static bool TwinLacks(string package, string folder, string code) =>
        Twins.Any(t =>
        {
            var cfg = Path.Combine(package, "SimObjects", "Misc", folder + t.Suffix, "sim.cfg");
            return File.Exists(cfg) &&
                !File.ReadAllText(cfg).Contains($"texture=\"{code}\"", StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>Adds a [FLTSIM.n] entry for the code to sim.cfg unless it has one.</summary>
    private static void AddEntry(string cfg, string code)
    {
        var text = File.ReadAllText(cfg);
        // The case-insensitive check stops a second call from adding a duplicate entry.
        if (text.Contains($"texture=\"{code}\"", StringComparison.OrdinalIgnoreCase)) return;
        // The first title= line gives the base name. If there is none, "ZensaVio" is used.
        var title = text.Split('\n').Select(x => x.Trim())
            .FirstOrDefault(x => x.StartsWith("title=", StringComparison.OrdinalIgnoreCase))?[6..] ?? "ZensaVio";
        // The new section's number is the count of existing [FLTSIM.n] headers. With FLTSIM.0 and
        // FLTSIM.1 present it writes FLTSIM.2, which is the next number when sections run from 0
        // without gaps.
        var n = Regex.Matches(text, @"\[FLTSIM\.\d+\]", RegexOptions.IgnoreCase).Count;
        // model is empty, texture names the texture.CODE folder, and the title is the base title
        // followed by the code.
        File.AppendAllText(cfg, $"\r\n[FLTSIM.{n}]\r\ntitle={title} {code}\r\nmodel=\"\"\r\ntexture=\"{code}\"\r\n");
    }

    /// <summary>Rewrites layout.json from the package's files and the manifest's total size.</summary>
    public static void WriteLayout(string package)
    {
        // Every file except layout.json and manifest.json is listed, with its size and last-write
        // time as a UTC FILETIME.
        var files = new List<(string Rel, long Size, long Date)>();
        foreach (var f in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(f);
            if (name.Equals("layout.json", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
                continue;
            var info = new FileInfo(f);
            // Paths are relative to the package, with forward slashes and in lower case:
            // SimObjects\Misc\x\sim.cfg becomes simobjects/misc/x/sim.cfg.
            files.Add((Path.GetRelativePath(package, f).Replace('\\', '/').ToLowerInvariant(), info.Length,
                info.LastWriteTimeUtc.ToFileTimeUtc()));
        }
        // An ordinal sort gives an order that doesn't depend on culture.
        files.Sort((x, y) => string.CompareOrdinal(x.Rel, y.Rel));

        var layout = new JsonObject
        {
            ["content"] = new JsonArray(files.Select(e => (JsonNode)new JsonObject
            {
                ["path"] = e.Rel,
                ["size"] = e.Size,
                ["date"] = e.Date,
            }).ToArray()),
        };
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(Path.Combine(package, "layout.json"), layout.ToJsonString(options));

        var manifestPath = Path.Combine(package, "manifest.json");
        // Only a manifest that parses to an object is updated. total_package_size is written as a
        // string of the summed sizes, which leave out the two JSON files.
        if (JsonNode.Parse(File.ReadAllText(manifestPath)) is JsonObject manifest)
        {
            manifest["total_package_size"] = files.Sum(e => e.Size).ToString(CultureInfo.InvariantCulture);
            File.WriteAllText(manifestPath, manifest.ToJsonString(options));
        }
    }

    /// <summary>A PNG of both flag faces, the tower banner and the start arch.</summary>
    public static byte[] Preview(GroupLivery l, byte[]? logo, string resources, byte[]? flagPicture = null,
        byte[]? flagPictureB = null, byte[]? bannerPicture = null)
    {
        var look = LookOf(l, logo, resources, flagPicture, flagPictureB, bannerPicture);
        // Uses the same drawers as the package pictures, at fixed preview sizes.
        var banner = TowerBanner(look, 1024, 118);
        var arch = ArchPanel(look, 640, 116, "START");
        // A transparent 1024 × 518 sheet: two 504 × 252 flags with a 16-pixel gap, the banner
        // below at y 268, and the 640-wide arch centred at x 192 = (1024 − 640) / 2.
        var sheet = Render(1024, 518, dc =>
        {
            dc.DrawImage(Flag(look, 504, 252), new Rect(0, 0, 504, 252));
            dc.DrawImage(FlagB(look, 504, 252), new Rect(520, 0, 504, 252));
            dc.DrawImage(banner, new Rect(0, 268, 1024, 118));
            dc.DrawImage(arch, new Rect(192, 402, 640, 116));
        }, true);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(sheet));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>The picture as a PNG no larger than 1600 px a side, or null when it can't be read.</summary>
    public static byte[]? CleanLogo(byte[] file)
    {
        BitmapSource img;
        // Decoding failures of these kinds mark an unreadable file and give null; other exceptions
        // propagate.
        try { img = Decode(file); }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException
                                      or IOException or InvalidOperationException)
        {
            return null;
        }
        // The longest side is capped at 1600 and never enlarged, so 3200 × 1000 scales by 0.5 to
        // 1600 × 500.
        var scale = Math.Min(1, 1600.0 / Math.Max(img.PixelWidth, img.PixelHeight));
        BitmapSource sized = scale < 1 ? new TransformedBitmap(img, new ScaleTransform(scale, scale)) : img;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(sized));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Runs the work on a background STA thread, which WPF drawing needs.</summary>
    public static Task<T> OnSta<T>(Func<T> work)
    {
        // A new thread is started per call; the task completes with the work's result or its
        // exception.
        var done = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        })
        { IsBackground = true, Name = "ZENSAVIO livery" };
        // WPF drawing objects such as DrawingVisual need an STA thread. IsBackground keeps the
        // thread from holding the process open.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// Fixed livery colours: Navy is the base and Teal the accent of every Look, and Bone is used
    /// for light text and rings.
    /// </summary>
    public static readonly Color Navy = Color.FromRgb(11, 19, 32);
    public static readonly Color Teal = Color.FromRgb(0, 228, 230);
    public static readonly Color Bone = Color.FromRgb(242, 241, 238);
    private static readonly Color Divider = Color.FromRgb(70, 78, 92);
    private static readonly Color ChevronGround = Color.FromRgb(5, 10, 18);

    /// <summary>
    /// For each object folder, matched case-insensitively, the pictures to paint and their glow
    /// rules. These keys are what ObjectFolders returns and what Write walks.
    /// </summary>
    private static readonly Dictionary<string, Picture[]> Pictures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zensavio_towers"] = new[]
        {
            new Picture("ZENSAVIOTOWERS_BANNER", TowerBanner, Glow.Whole),
            new Picture("ZENSAVIOTOWERS_PLATE", Plate, Glow.Light),
            new Picture("ZENSAVIOTOWERS_CHEVRON", Chevrons, Glow.Accent),
        },
        ["zensavio_ring"] = new[]
        {
            new Picture("ZENSAVIORING_PLINTH", (k, w, h) => Brand(k, w, h, k.Code, 0.46, 0.56), Glow.Light),
        },
        ["zensavio_arch"] = new[]
        {
            new Picture("ZENSAVIOARCH_PANEL", (k, w, h) => ArchPanel(k, w, h, "FINISH"), Glow.Whole),
            new Picture("ZENSAVIOARCH_PLATE", Plate, Glow.Light),
        },
        ["zensavio_start"] = new[]
        {
            new Picture("ZENSAVIOSTARTARCH_PANEL", (k, w, h) => ArchPanel(k, w, h, "START"), Glow.Whole),
            new Picture("ZENSAVIOSTARTARCH_PLATE", Plate, Glow.Light),
        },
        ["zensavio_beacon"] = new[]
        {
            new Picture("ZENSAVIOBEACON_FACEA", Flag, Glow.Whole),
            new Picture("ZENSAVIOBEACON_FACEB", FlagB, Glow.Whole),
        },
        ["zensavio_beam"] = new[]
        {
            new Picture("ZENSAVIOBEAM_PLATE", Plate, Glow.Light),
        },
        ["zensavio_beamday"] = new[]
        {
            new Picture("ZENSAVIOBEAMDAY_PLATE", Plate, Glow.Light),
        },
        ["zensavio_balloon"] = new[]
        {
            new Picture("ZENSAVIOBALLOON_ENVELOPE", Envelope, Glow.Whole),
        },
        ["zensavio_target"] = new[]
        {
            new Picture("ZENSAVIOTARGET_DISC", Disc, Glow.Accent),
        },
        ["zensavio_pylon"] = new[]
        {
            new Picture("ZENSAVIOPYLON", PylonSkin, Glow.Accent),
        },
    };

    /// <summary>
    /// Pictures a look slot carries: both flag faces, the tower banner and both arch panels.
    /// </summary>
    public static readonly string[] SlotStems =
    {
        "ZENSAVIOBEACON_FACEA", "ZENSAVIOBEACON_FACEB", "ZENSAVIOTOWERS_BANNER", "ZENSAVIOARCH_PANEL",
        "ZENSAVIOSTARTARCH_PANEL",
    };

    /// <summary>
    /// Twin folder suffixes and the accent their own pictures use when repainted; left, right and
    /// _teal keep Teal.
    /// </summary>
    private static readonly (string Suffix, Color Accent)[] Twins =
    {
        (TwinSuffix, Color.FromRgb(0, 230, 64)),
        (LaterSuffix, Color.FromRgb(255, 60, 70)),
        (LeftSuffix, Teal),
        (RightSuffix, Teal),
        ("_teal", Teal),
        (AfterSuffix, Color.FromRgb(177, 140, 255)),
    };

    /// <summary>
    /// Objects whose twins differ in colour inside the pictures themselves, so Twin repaints them
    /// instead of giving them a fallback chain.
    /// </summary>
    private static readonly HashSet<string> ColourInPictures = new(StringComparer.OrdinalIgnoreCase)
    {
        "zensavio_balloon", "zensavio_pylon",
    };
}
