using System.Net;

namespace ZensaVio.App.Modules;

// What each address on the OBS server answers with.
public sealed partial class ObsModule
{
    /// <summary>
    /// One request. JSON: /sizes.json, /map.json and /set/NAME.json (a set's frame); pictures:
    /// /bar.png, /cards.png and /set/NAME/KEY.png (one widget of a set); anything else is a file
    /// under the resources folder, answered with the byte range asked for. An address that is none
    /// of these is answered 404, and a request that is not GET or HEAD 405.
    /// </summary>
    private async Task Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            LastAsked = DateTime.UtcNow;
            // Every answer is live: a browser source must never show yesterday's picture from its cache.
            res.Headers["Cache-Control"] = "no-store";
            if (ctx.Request.HttpMethod is not ("GET" or "HEAD")) { res.StatusCode = 405; return; }
            var path = Uri.UnescapeDataString(ctx.Request.Url?.AbsolutePath ?? "/");
            var lower = path.ToLowerInvariant();
            switch (lower)
            {
                case "/sizes.json":
                    Asked("sizes");
                    await Json(res, await Sizes());
                    return;
                case "/map.json":
                    Asked("map");
                    await Json(res, await OnUi(ReadMapData));
                    return;
                case "/bar.png":
                {
                    Asked("bar");
                    var b = await OnUi(ReadBar);
                    await Png(res, b is { } bar && _painter is { } p ? await p.Bar(bar.Item1, bar.Item2, bar.Item3) : Empty(ctx));
                    return;
                }
                case "/cards.png":
                {
                    Asked("cards");
                    var c = await OnUi(ReadCards);
                    // No cards is a transparent frame, not a picture of an empty canvas.
                    await Png(res, c is { Item1.Count: > 0 } cards && _painter is { } p
                        ? await p.Cards(cards.Item1, cards.Item2, cards.Item3, cards.Item4, cards.Item5) : Empty(ctx));
                    return;
                }
            }
            if (lower.StartsWith("/set/", StringComparison.Ordinal))
            {
                var rest = path[5..];
                var slash = rest.IndexOf('/');
                if (slash < 0 && lower.EndsWith(".json", StringComparison.Ordinal))
                {
                    var name = rest[..^5];
                    Asked("set " + name);
                    // A set that is deleted, or never was, has no frame.
                    if (await OnUi(() => Set?.Invoke(name)) is { } frame) await Json(res, frame);
                    else res.StatusCode = 404;
                    return;
                }
                if (slash > 0 && lower.EndsWith(".png", StringComparison.Ordinal))
                {
                    var name = rest[..slash];
                    var key = rest[(slash + 1)..^4];
                    Asked("set " + name);
                    var frame = await OnUi(() => Set?.Invoke(name));
                    var w = frame?.Widgets.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                    await Png(res, w is not null && _painter is { } p ? await p.Widget(w, frame!.Scale) : Empty(ctx));
                    return;
                }
            }
            // A file of the resources folder; "/" is the page the sources are made with.
            var rel = path.TrimStart('/');
            if (rel.Length == 0) rel = "obs/index.html";
            var root = Path.GetFullPath(_resources);
            var full = Path.GetFullPath(Path.Combine(root, rel));
            // Nothing outside the resources folder is served, however the path is spelled.
            if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            { res.StatusCode = 404; return; }
            if (Directory.Exists(full)) full = Path.Combine(full, "index.html");
            if (full.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) Asked(rel);
            await File(res, full, ctx.Request.Headers["Range"]);
        }
        catch (Exception ex)
        {
            _log("warn", $"OBS: {ctx.Request.Url?.AbsolutePath} was not answered: {ex.GetType().Name}: {ex.Message}");
            // The status can only change while nothing has been sent.
            try { res.StatusCode = 500; } catch (InvalidOperationException) { }
        }
        finally
        {
            try { res.Close(); } catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
        }
    }
}
