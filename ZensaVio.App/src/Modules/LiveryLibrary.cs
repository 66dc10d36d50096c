using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZensaVio.Group;
using ZensaVio.Hangar;

namespace ZensaVio.App.Modules;

/// Shared liveries. The ZENSAVIO server serves every picture it knows
/// (`/liveries/pictures/{id}.jpg`), so a picture is fetched once and kept in a disk
/// cache. The server's `/liveries/look` gives the look a group set for a code.
public sealed class LiveryLibrary {
    /// What a picture is framed like. `W` x `H` is the size a picture is scaled to
    /// (2048 x 1024 for a light box, 4096 x 480 for a banner), `MinW` x `MinH` the
    /// smallest crop that is taken: 1024 x 512 for the light box, 2048 x 240 for the banner.
    public sealed record Kind(string Key, int W, int H, int MinW, int MinH, string Name);
    public static readonly Kind LightBox = new("lightbox", 2048, 1024, 1024, 512, "light box");
    public static readonly Kind Banner = new("banner", 4096, 480, 2048, 240, "banner");
    /// <summary>
    /// Any other key, including a differently-cased one, gives null.
    /// </summary>
    public static Kind? KindOf(string key) => key == "lightbox" ? LightBox : key == "banner" ? Banner : null;

    /// One picture as the server lists it: `{id, kind, name, share}`.
    public sealed record Pic(string Id, string Kind, string Name, bool Share);

    /// A picture cut to its frame's shape, as a JPEG, with the preview the drawer shows.
    /// `Crisp` is whether the crop was at least the frame's full width, so it wasn't scaled up.
    public sealed record Prepared(Kind Kind, byte[] Jpeg, string Preview,
        int SrcW, int SrcH, int CropW, int CropH, bool Crisp);

    public const int MaxJpeg = 1_000_000;

    private readonly string _base;
    private readonly string _cache;           // <settings>/liveries/cache
    private readonly Action<string, string> _log;

    public LiveryLibrary(string serverBase, string settingsDir, Action<string, string> log) {
        _base = serverBase;
        _cache = Path.Combine(settingsDir, "liveries", "cache");
        _log = log;
    }

    // --- the disk cache: one `<cleaned-id>.jpg` each --------------------------------------------

    /// The cached picture's path, or null. `id` is cleaned to what the server names pictures by.
    public string? Cached(string id) {
        // An id that doesn't clean has no cache path.
        var ok = MarkerLook.CleanId(id);
        if (ok == null) return null;
        var p = Path.Combine(_cache, ok + ".jpg");
        return File.Exists(p) ? p : null;
    }

    /// The cached picture's bytes, or null.
    /// The path is read and written by cleaned ids alone, so nothing here is a choice
    /// of where to read.
    public byte[]? Bytes(string id) {
        var p = Cached(id);
        if (p == null) return null;
        // A read error counts as not cached.
        try { return File.ReadAllBytes(p); }
        catch (IOException) { return null; }
    }

    // --------------------------------------------------------------------------------------------

    // A picture that couldn't be fetched isn't tried again for a minute.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _failedAt = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<string?>> _fetching = new();

    /// Make sure `id`'s picture is in the cache, fetching it from the server if not.
    /// Resolves with the cached path, or null. Concurrent asks for one id share one fetch.
    public Task<string?> EnsureAsync(string id) {
        var ok = MarkerLook.CleanId(id);
        if (ok == null || _base == null) return Task.FromResult<string?>(null);
        // A cached picture is returned straight away. The server is never asked again for a
        // picture already on disk.
        if (Cached(ok) is { } have) return Task.FromResult<string?>(have);
        // A recent failure answers null at once for a minute, instead of asking the server again.
        if (_failedAt.TryGetValue(ok, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(1))
            return Task.FromResult<string?>(null);
        // Concurrent callers for one id share this task. It removes itself once done, so the next
        // ask checks the disk cache again. A null result starts the one-minute wait, and a success
        // clears it.
        return _fetching.GetOrAdd(ok, k => FetchAsync(k).ContinueWith(t => {
            _fetching.TryRemove(k, out _);
            if (t.Result == null) _failedAt[k] = DateTime.UtcNow;
            else _failedAt.TryRemove(k, out _);
            return t.Result;
        }, TaskScheduler.Default));
    }

    private async Task<string?> FetchAsync(string ok) {
        try {
            using var res = await _http.GetAsync($"{_base}/liveries/pictures/{ok}.jpg");
            if (!res.IsSuccessStatusCode) { _log("warn", $"livery: picture {ok} couldn't be fetched ({(int)res.StatusCode})"); return null; }
            var b = await res.Content.ReadAsByteArrayAsync();
            // Only a body that starts with the JPEG start marker (FF D8) and is at most 4,000,000
            // bytes is kept. Anything else counts as a failed fetch.
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8 || b.Length > 4_000_000) {
                _log("warn", $"livery: picture {ok} wasn't a JPEG"); return null;
            }
            Directory.CreateDirectory(_cache);
            var file = Path.Combine(_cache, ok + ".jpg");
            // The bytes go to a `.part` file first, then are moved over the real name. Cached
            // therefore never finds a half-written picture.
            var tmp = file + ".part";
            await File.WriteAllBytesAsync(tmp, b);
            // The overwrite flag lets a newer fetch replace a file that another fetch already
            // wrote.
            File.Move(tmp, file, true);
            return file;
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) {
            _log("info", $"livery: picture {ok} couldn't be fetched: {e.GetType().Name}: {e.Message}"); return null;
        }
    }

    private readonly HttpClient _http = ZensaVio.Hangar.Places.Client();

    /// `(pics, left)`: your own pictures as the server lists them, and the
    /// `waiting` count it gives. Null if there's no server to ask or it couldn't be read.
    public async Task<(IReadOnlyList<Pic> pics, int left)?> MineAsync(string install) {
        var d = await GetJson($"/liveries/mine?install={Uri.EscapeDataString(install)}");
        if (d is not { } doc) return null;
        // A missing or non-integer `waiting` counts as 0.
        var waiting = doc.TryGetProperty("waiting", out var w) && w.TryGetInt32(out var wi) ? wi : 0;
        return (Pics(doc), waiting);
    }

    /// The building-blocks library: the shared pictures the server keeps.
    public async Task<IReadOnlyList<Pic>?> LibraryAsync()
        => await GetJson("/liveries/library") is { } d ? Pics(d) : null;

    /// The look the server holds for a code. `Set` is whether the server was read
    /// at all; `Look` is null if it holds none.
    public async Task<(bool Set, MarkerLook? Look)> LookAsync(string code) {
        var d = await GetJson($"/liveries/look?code={Uri.EscapeDataString(code)}");
        if (d is not { } doc) return (false, null);
        // Set is true whenever the server answered, even when it holds no look for the code.
        return (true, doc.TryGetProperty("look", out var l) ? MarkerLook.From(l) : null);
    }

    private static IReadOnlyList<Pic> Pics(JsonElement d) {
        if (!d.TryGetProperty("pictures", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<Pic>();
        return arr.EnumerateArray()
            .Select(p => new Pic(MarkerLook.CleanId(S(p, "id")) ?? "", S(p, "kind") ?? "",
                (S(p, "name") ?? "").Trim(),
                p.TryGetProperty("share", out var sh) && sh.ValueKind == JsonValueKind.True))
            .Where(p => p.Id.Length > 0 && KindOf(p.Kind) != null).Take(200).ToList();
    }

    private static string? S(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// GET a server path and return its body (as a JSON element the caller keeps reading from,
    /// or null: no server, not there, or not JSON).
    private async Task<JsonElement?> GetJson(string path) {
        if (_base == null) return null;
        try {
            using var res = await _http.GetAsync(_base + path);
            // A non-success status is returned as null without a log line. Only exceptions are
            // logged.
            if (!res.IsSuccessStatusCode) return null;
            // The document is disposed when this method returns. The root is cloned so the caller
            // can keep reading it.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsByteArrayAsync());
            return doc.RootElement.Clone();
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) {
            // Only the path before `?` is logged, so the install id and code in the query stay out
            // of the log.
            _log("info", $"livery: {path.Split('?')[0]} couldn't be read: {e.GetType().Name}"); return null;
        }
    }

    // --- preparing a picture: cut it to its frame's shape, at its full size ------------------

    /// Decode a picture and cut it to `kind`'s shape, as the largest centred rectangle of
    /// that shape it holds, then scale it to `kind`'s full `W` x `H`.
    /// A picture too small to fill the frame is refused, rather than sent blurry.
    public static (Prepared? Ready, string? Err) Prepare(byte[] file, Kind kind) {
        BitmapSource src;
        try { src = LiveryWriter.Decode(file); }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException or IOException or InvalidOperationException)
        { return (null, "That isn't a picture ZENSAVIO can read."); }
        int sw = src.PixelWidth, sh = src.PixelHeight;

        // The largest `kind`-shaped rectangle the picture holds, centred into the source.
        double ar = (double)kind.W / kind.H;
        // The crop keeps the frame's ratio. For a 3000 x 2000 picture as a light box (ratio 2), cw
        // = min(3000, 4000) = 3000 and ch = 1500. As a banner (ratio 8.53), cw = 3000 and ch =
        // round(351.6) = 352.
        int cw = (int)Math.Min(sw, Math.Round(sh * ar)), ch = (int)Math.Round(cw / ar);
        // The check is against the minimum crop, not the full size. A 1500-wide light-box crop
        // passes but is scaled up and not crisp.
        if (cw < kind.MinW || ch < kind.MinH)
            return (null, $"That picture is too small: the {kind.Name} needs at least {kind.MinW} x {kind.MinH} once cropped to its shape (yours comes to {cw} x {ch}).");

        // The width and height are scaled separately, so rounding in ch still lands on exactly W x
        // H.
        BitmapSource img = new TransformedBitmap(
            new CroppedBitmap(src, new System.Windows.Int32Rect((sw - cw) / 2, (sh - ch) / 2, cw, ch)),
            new ScaleTransform(kind.W / (double)cw, kind.H / (double)ch));

        // Sent as a JPEG under MaxJpeg bytes: quality steps down from 88 until it fits.
        var jpeg = Encode(img, 88);
        // Quality goes 88, 80, 70, 60, 50, so there are at most five encodes before the picture is
        // refused.
        for (var q = 80; jpeg.Length > MaxJpeg && q >= 50; q -= 10) jpeg = Encode(img, q);
        if (jpeg.Length > MaxJpeg) return (null, "That picture has too much detail to send at 1 MB. Try a simpler one.");

        // The preview: the whole picture, at most 640 wide.
        var sc = Math.Min(1.0, 640.0 / kind.W);
        var small = Encode(new TransformedBitmap(img, new ScaleTransform(sc, sc)), 80);
        // Crisp is true only when the crop was at least the full frame width, so it was never
        // enlarged.
        return (new Prepared(kind, jpeg, "data:image/jpeg;base64," + Convert.ToBase64String(small), sw, sh, cw, ch, cw >= kind.W),
                null);
    }

    private static byte[] Encode(BitmapSource b, int quality) {
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        // The pixels are converted to Bgr24 first, so every source format reaches the JPEG encoder
        // as plain 24-bit colour.
        enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(b, PixelFormats.Bgr24, null, 0)));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// POST the prepared picture for approval: kind, the group's code, its name.
    /// Returns null on success, or the reason a person should be told: the server's
    /// own reason, or that the server couldn't be reached or isn't there.
    public async Task<string?> SendAsync(Prepared p, string install, string build, string code,
                                         string name, bool share, string pilot, string version) {
        if (_base == null) return "ZENSAVIO has no server to send to.";
        var body = JsonSerializer.Serialize(new {
            install, build, kind = p.Kind.Key, code, name, share, pilot, version,
            jpeg = Convert.ToBase64String(p.Jpeg),
        });
        try {
            using var res = await _http.PostAsync($"{_base}/liveries",
                new StringContent(body, Encoding.UTF8, "application/json"));
            var txt = await res.Content.ReadAsStringAsync();
            if (res.IsSuccessStatusCode) {
                // The size is whole kilobytes, rounded down.
                _log("info", $"livery: a {p.Kind.Name} picture sent for approval ({p.Jpeg.Length / 1024} KB)" +
                             (code.Length > 0 ? $" for {code}" : ""));
                return null;
            }
            string? why = null;
            // A body that isn't JSON just leaves `why` null, so the generic message is shown.
            try { using var doc = JsonDocument.Parse(txt); why = S(doc.RootElement, "why"); } catch (JsonException) { }
            _log("warn", $"livery: the server didn't take a {p.Kind.Name} picture ({(int)res.StatusCode}{(why is { Length: > 0 } ? ": " + why : "")})");
            // The server's reason is shown to the person with a full stop added.
            return why is { Length: > 0 } ? why + "." : "The ZENSAVIO server didn't take it. Try again in a little while.";
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException) {
            _log("info", $"livery: couldn't reach the server to send a picture ({e.GetType().Name})");
            return "The ZENSAVIO server couldn't be reached. Check you're online and try again.";
        }
    }
}
