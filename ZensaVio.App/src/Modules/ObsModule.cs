using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

/// <summary>
/// A local HTTP server (http://localhost:3302/) so OBS Studio can use ZENSAVIO as a Browser source.
///
/// Everything a browser source needs is served from localhost: JSON, files, and PNGs of the app's own
/// WPF controls, rendered with RenderTargetBitmap over a transparent background.
/// </summary>
public sealed partial class ObsModule : IDisposable
{
    public const int Port = 3302;
    private readonly int _port;
    private readonly string _resources; // the folder holding the data-overlay web bundles
    private readonly Action<string, string> _log;
    private readonly Dispatcher _ui;
    private HttpListener? _listener;
    private CancellationTokenSource? _stop;
    private Painter? _painter;
    private (DateTime at, Dictionary<string, int[]> held)? _sizes;

    public static string Base => $"http://localhost:{Port}/";

    /// <summary>The map overlay's view of the world, or null while it doesn't exist yet. Read on the UI thread.</summary>
    public Func<object?>? MapData { get; set; }

    /// <summary>The bar's current proposal, its width and height — null when the bar isn't built.</summary>
    public Func<(GroupOverlayModel, double, double)?>? Bar { get; set; }

    /// <summary>The landing cards, their size, transparency, score toggle and scale.</summary>
    public Func<(IReadOnlyList<LandingCardView>, string, int, bool, double)>? Cards { get; set; }

    /// <summary>An object set's current frame — null when it is deleted. Read on the UI thread.</summary>
    public Func<string, WidgetsModule.ObsSetFrame?>? Set { get; set; }
    public bool Running => _listener != null;
    public string Problem { get; private set; } = "";
    public DateTime LastAsked { get; private set; }
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _asked =
        new(StringComparer.Ordinal);

    /// <summary>The sources OBS has asked about in the last ten seconds.</summary>
    public IReadOnlyList<string> SeenBy()
    {
        var now = DateTime.UtcNow;
        return _asked.Where(kv => now - kv.Value < TimeSpan.FromSeconds(10)).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Keys are lowercased so that differently cased paths count as one source in SeenBy.
    /// </summary>
    private void Asked(string key) => _asked[key.ToLowerInvariant()] = DateTime.UtcNow;

    public ObsModule(string resources, Action<string, string> log, Dispatcher ui, int port = Port)
    {
        _port = port;
        _resources = resources; _log = log; _ui = ui;
    }

    public void Start()
    {
        if (_listener != null) return;
        try
        {
            var l = new HttpListener();
            l.Prefixes.Add($"http://localhost:{_port}/");
            l.Start();
            _listener = l; _stop = new CancellationTokenSource();
            _painter ??= new Painter(_log);
            Problem = "";
            _ = AcceptLoop(l, _stop.Token);
            _log("info", $"OBS: listening on {Base} for OBS's Browser sources");
        }
        catch (Exception ex)
        {
            _listener = null;
            // Port in use is the common cause (another ZENSAVIO, or anything else, already has it) —
            // say which port so the fix is obvious.
            var inUse = ex is HttpListenerException h && (h.ErrorCode == 32 || h.ErrorCode == 183);
            Problem = inUse ? $"Another program is using port {_port}." : ex.Message;
            _log("error", $"OBS: could not listen on {Base}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Stop()
    {
        var l = _listener;
        if (l == null) return;
        // The field is cleared before cancelling, so Running reads false at once and a second Stop
        // returns early.
        _listener = null;
        _stop?.Cancel();
        // Stopping the listener faults the pending GetContextAsync, and that is what actually ends
        // AcceptLoop. The token alone only stops it after the next request.
        try { l.Stop(); l.Close(); } catch (Exception ex) when (ex is ObjectDisposedException or HttpListenerException) { }
        // A later Start builds a fresh painter, because this one's dispatcher has been shut down.
        _painter?.Dispose(); _painter = null;
        _log("info", "OBS: stopped listening");
    }

    public void Dispose() => Stop();

    private async Task AcceptLoop(HttpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }
            // Each request runs on its own without being awaited, so one slow picture does not
            // hold up accepting the next request.
            _ = Serve(ctx);
        }
    }

    private static readonly Dictionary<string, string> Types = new()
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript", [".mjs"] = "text/javascript",
        [".css"] = "text/css", [".json"] = "application/json", [".pbf"] = "application/x-protobuf",
        [".png"] = "image/png", [".pmtiles"] = "application/octet-stream"
    };

    /// <summary>1x1 transparent PNG — an overlay that has no canvas yet (so there is nothing to draw).</summary>
    public static readonly byte[] ClearPixel = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    // ── answers ───────────────────────────────────────────────────────────

    private static async Task Json(HttpListenerResponse res, object o)
    {
        var utf8 = JsonSerializer.SerializeToUtf8Bytes(o, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        });
        res.ContentType = "application/json";
        res.ContentLength64 = utf8.Length;
        await res.OutputStream.WriteAsync(utf8);
    }

    /// <summary>An empty landing-cards overlay is a transparent frame, not an error — OBS would otherwise
    /// show its own broken-source placeholder. Asked with a `?v=` it is null.</summary>
    private static byte[]? Empty(HttpListenerContext ctx) =>
        ctx.Request.QueryString["v"] == null ? ClearPixel : null;

    private static async Task Png(HttpListenerResponse res, byte[]? png)
    {
        if (png == null) { res.StatusCode = 204; return; }   // nothing to show → a transparent frame
        res.ContentType = "image/png";
        res.ContentLength64 = png.Length;
        await res.OutputStream.WriteAsync(png);
    }

    private static async Task File(HttpListenerResponse res, string f, string? range)
    {
        if (!System.IO.File.Exists(f)) { res.StatusCode = 404; return; }
        res.ContentType = Types.TryGetValue(Path.GetExtension(f).ToLowerInvariant(), out var t) ? t : "application/octet-stream";
        res.Headers["Accept-Ranges"] = "bytes";

        // CEF resolves pmtiles:// with byte-range requests; answering with everything every time would
        // still work, but serving the requested window is what a server is for.
        await using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var size = fs.Length;
        long start = 0, end = size - 1;
        if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal))
        {
            var m = range[6..].Split('-');
            if (m.Length == 2)
            {
                // A suffix range "bytes=-N" asks for the last N bytes; a suffix past the file's
                // size is clamped to the whole file. For a 1000-byte file, "bytes=-200" gives
                // 800-999.
                if (m[0].Length == 0 && long.TryParse(m[1], out var suffix)) start = Math.Max(0, size - suffix);
                else { if (long.TryParse(m[0], out start)) end = long.TryParse(m[1], out var e) ? Math.Min(e, size - 1) : size - 1; }
                // An unparsable start leaves start at 0 and end at size - 1, so a malformed header
                // still gets a 206 for the whole file. An empty file always lands here: size - 1
                // is -1, so any range is answered 416.
                if (start > end || start >= size) { res.StatusCode = 416; res.Headers["Content-Range"] = $"bytes */{size}"; return; }
                res.StatusCode = 206;
                res.Headers["Content-Range"] = $"bytes {start}-{end}/{size}";
            }
        }
        // Without a usable range this is the whole file, since start stays 0 and end stays size -
        // 1. For "bytes=100-199" it is 100 bytes.
        var count = end - start + 1;
        res.ContentLength64 = count;
        fs.Seek(start, SeekOrigin.Begin);
        var buf = new byte[81920];
        while (count > 0)
        {
            var n = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, count)));
            // A file that shrinks while being sent ends the body short instead of looping forever.
            if (n <= 0) break;
            await res.OutputStream.WriteAsync(buf.AsMemory(0, n));
            count -= n;
        }
    }

    /// <summary>
    /// This uses Background priority, so reads wait behind the UI's own input and rendering work.
    /// </summary>
    private Task<T> OnUi<T>(Func<T> f) => _ui.InvokeAsync(f, DispatcherPriority.Background).Task;

    /// <summary>What each picture is, to OBS. One cached reading, since a page asks on every refresh.</summary>
    public async Task<Dictionary<string, int[]>> Sizes()
    {
        // A reading younger than two seconds is returned as is. Two callers racing past this check
        // both paint, and the later one wins the cache.
        if (_sizes is { } s && DateTime.UtcNow - s.at < TimeSpan.FromSeconds(2)) return s.held;
        var r = new Dictionary<string, int[]>();
        if (_painter is { } p)
        {
            // The delegate is read on the UI thread, but the painting happens on the painter's
            // thread. Only the model crosses between them.
            if (await OnUi(() => Bar?.Invoke()) is { } b)
                if (PngSize(await p.Bar(b.Item1, b.Item2, b.Item3)) is { } d) r["bar"] = d;
            if (await OnUi(() => Cards?.Invoke()) is { } c)
                if (PngSize(await p.CardsCanvas(c.Item2, c.Item3, c.Item4, c.Item5)) is { } d) r["cards"] = d;
        }
        // An empty result is cached too, so a bar or cards overlay that is missing is not retried
        // for two seconds.
        _sizes = (DateTime.UtcNow, r);
        return r;
    }

    /// <summary>The width and height a PNG holds — null for anything else, so it never throws.</summary>
    public static int[]? PngSize(byte[]? png)
    {
        // Only the second byte is checked against 'P', so this is a quick guard and not a full
        // signature test. Anything of 24 bytes or fewer cannot hold both IHDR fields.
        if (png == null || png.Length <= 24 || png[1] != 0x50) return null; // "PNG"
        // Width and height are big-endian int32s sitting in the IHDR chunk, 16 bytes in.
        return new[] { (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19],
                       (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23] };
    }

    private object ReadMapData() => MapData?.Invoke() ?? new { };
    private (GroupOverlayModel, double, double)? ReadBar() => Bar?.Invoke();
    private (IReadOnlyList<LandingCardView>, string, int, bool, double)? ReadCards() => Cards?.Invoke();

    // ── pictures ──────────────────────────────────────────────────────────

    /// <summary>
    /// Draws the app's own controls to PNG on one STA thread that stays alive for the server's life.
    ///
    /// The bar reuses the visual tree of one GroupOverlayWindow that nobody sees; the cards are built
    /// as a plain tree off-window.
    /// </summary>
    private sealed class Painter : IDisposable
    {
        private readonly Thread _thread;
        private readonly Action<string, string> _log;
        private GroupOverlayWindow? _bar;                      // the bar keeps a live window
        private FrameworkElement? _barRoot;                    // its visual tree, restored for picturing
        private readonly TaskCompletionSource<Dispatcher> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The page re-fetches within a couple of seconds whatever it is for, so most answers to a second
        // person asking are the one already painted. Keeping it briefly turns them into a memory read.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime at, byte[]? png)> _kept = new(StringComparer.Ordinal);

        public Painter(Action<string, string> log)
        {
            _log = log;
            // The dispatcher is published before Run starts its loop. Work posted in that gap
            // queues and runs once the loop begins.
            _thread = new Thread(() => { _ready.SetResult(Dispatcher.CurrentDispatcher); Dispatcher.Run(); })
            { IsBackground = true, Name = "ZENSAVIO OBS pictures" };
            // WPF elements and RenderTargetBitmap need an STA thread.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        // ── one card, reproduced from live data ───────────────────────────

        private readonly Dictionary<string, WidgetView> _views = new(StringComparer.Ordinal);
        public Task<byte[]?> Widget(WidgetsModule.ObsWidget w, double scale) => Paint("w|" + w.Key, () =>
        {
            // Views are kept per widget key, so one widget's look and model persist between
            // paints, and the set of views only grows.
            if (!_views.TryGetValue(w.Key, out var v)) _views[w.Key] = v = new WidgetView { SizeName = w.Size };
            v.SetLook(w.Transparency, w.Accent);
            v.Set(w.Model);
            var sz = WidgetSizes.Of(w.Size);
            v.Measure(sz); v.Arrange(new Rect(sz));
            return Encode(v, sz, scale);
        });

        public Task<byte[]?> Bar(GroupOverlayModel model, double screenWidth, double scale) => Paint("bar", () =>
        {
            // One window for the life of the server; we borrow its measured visual tree.
            if (_bar == null || _barRoot == null)
            {
                _bar = new GroupOverlayWindow();
                _barRoot = (FrameworkElement)_bar.Content;
                // The root is detached from the window so it can be measured and rendered
                // standalone.
                _bar.Content = null;   // a visual has one parent
            }
            _bar.PreviewMonitorWidth = screenWidth;
            _bar.Update(model);
            // Measuring with infinite space lets the bar take its natural size instead of the
            // window's.
            _barRoot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _barRoot.Arrange(new Rect(_barRoot.DesiredSize));
            // Flushes layout *before* it's drawn.
            _barRoot.UpdateLayout();
            return Encode(_barRoot, _barRoot.DesiredSize, scale);
        });

        public Task<byte[]?> Cards(IReadOnlyList<LandingCardView> cards, string size, int transparency, bool showScore, double scale)
            => Paint("cards", () => DrawCards(cards, size, transparency, showScore, scale));

        /// <summary>The cards canvas with no cards on it — drawn for its size.</summary>
        public Task<byte[]?> CardsCanvas(string size, int transparency, bool showScore, double scale)
            => Paint("cardscanvas", () => DrawCards(Array.Empty<LandingCardView>(), size, transparency, showScore, scale));

        /// <summary>Every card built into one StackPanel off-window and painted in a single render.</summary>
        private static byte[] DrawCards(IReadOnlyList<LandingCardView> cards, string size, int transparency, bool showScore, double scale)
        {
            // Five placeholder cards set the canvas's size — the most it ever shows.
            var five = new LandingCardView("", false, 142, 1.1, "", DateTime.MaxValue, 88, false, 0);
            var measure = new StackPanel();
            // Measuring five placeholder cards keeps the canvas the same size whether zero or five
            // real cards are shown, so the OBS source does not resize.
            for (var i = 0; i < 5; i++) measure.Children.Add(LandingCardsWindow.Build(five, transparency, size, false, showScore));
            measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var sz = new Size(measure.DesiredSize.Width, measure.DesiredSize.Height);

            // The five newest, oldest first
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left };
            // With fewer than five cards, the bottom alignment places them at the canvas's lower
            // edge.
            foreach (var c in cards.TakeLast(5))
                panel.Children.Add(LandingCardsWindow.Build(c, transparency, size, false, showScore));

            // An explicit size stops the grid from shrinking to fit fewer cards.
            var host = new Grid { Width = sz.Width, Height = sz.Height };   // fixed size, not measure-to-content
            host.Children.Add(panel);
            host.Measure(sz); host.Arrange(new Rect(sz));
            // The layout is flushed so that Render draws what was just arranged, not a stale pass.
            host.UpdateLayout();
            return Encode(host, sz, scale);
        }

        /// <summary>A second asking moments later gets what was just painted — see <see cref="_kept"/>.</summary>
        private Task<byte[]?> Paint(string id, Func<byte[]?> draw)
        {
            // The 150 ms window only merges near-simultaneous requests; later ones repaint from
            // live data.
            if (_kept.TryGetValue(id, out var k) && DateTime.UtcNow - k.at < TimeSpan.FromMilliseconds(150))
                return Task.FromResult<byte[]?>(k.png);
            return Run(id, draw);
        }

        /// <summary>Draws on the painter's thread; a failure is logged and answered with null.</summary>
        private async Task<byte[]?> Run(string id, Func<byte[]?> draw)
        {
            // This waits for the painter thread to publish its dispatcher, so a paint asked for
            // right after construction still works.
            var d = await _ready.Task.ConfigureAwait(false);
            try
            {
                var png = await d.InvokeAsync(draw, DispatcherPriority.Background).Task.ConfigureAwait(false);
                // A null result is kept as well, so a blank picture is not redrawn within the
                // window.
                _kept[id] = (DateTime.UtcNow, png);
                return png;
            }
            catch (Exception ex)
            {
                _log("warn", $"OBS: a picture could not be drawn: {id}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Renders at the visual's own size, at physical-pixel resolution.</summary>
        private static byte[] Encode(Visual v, Size sz, double scale)
        {
            // Rounding up and a minimum of 1 keep a zero or fractional size from giving an empty
            // or too-small bitmap. For example, 300.2 × 1.5 gives 451.
            var w = Math.Max(1, (int)Math.Ceiling(sz.Width  * scale));
            var h = Math.Max(1, (int)Math.Ceiling(sz.Height * scale));
            // 96 × scale keeps the drawing filling the bitmap at every scale.
            var rtb = new RenderTargetBitmap(w, h, 96d * scale, 96d * scale, PixelFormats.Pbgra32);
            rtb.Render(v);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        public void Dispose()
        {
            // If the painter thread never started its dispatcher, there is nothing to shut down.
            if (!_ready.Task.IsCompleted) return;
            var d = _ready.Task.Result;
            // The window is closed on its own thread before the shutdown, which is queued after
            // it.
            d.BeginInvoke(() => { try { _bar?.Close(); } catch (InvalidOperationException) { } });
            d.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
