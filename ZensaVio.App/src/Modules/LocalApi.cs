/*
 * Runs a loopback-only HTTP listener that turns websocket requests from allowed origins into
 * clients, pushes JSON state to them and hands their airport-resolve requests to subscribers.
 * Start launches AcceptLoop, which passes each websocket to Serve; Serve registers the socket in
 * the shared client map, sends the current Status, then reads messages until close or
 * cancellation. Tick and Broadcast push JSON to every registered client. Stop cancels the shared
 * token, aborts every client and closes the listener. Failures are reported through Log, not
 * thrown.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ZensaVio.App.Modules;

public sealed class LocalApi : IDisposable
{
    public const int Port = 3301;
    /// <summary>
    /// Keyed by a per-connection Guid so Serve can remove its own socket in its finally block;
    /// written by Serve tasks and read by Broadcast and Stop at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WebSocket> _clients = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Also read by /health and Tick; a null result sends nothing to a new client, while /health
    /// answers an empty JSON object.
    /// </summary>
    public Func<object?>? Status; // the current state, sent to every new client
    /// <summary>
    /// Raised from inside Serve's read loop with the non-empty code strings of one resolve_airports
    /// message.
    /// </summary>
    public event Action<IReadOnlyList<string>>? ResolveRequested;
    public event Action<string, string>? Log; // level, text

    public bool Running => _listener is not null;
    /// <summary>
    /// Null until the first Tick, so that first call always broadcasts.
    /// </summary>
    private bool? _simConnected;

    public void Start()
    {
        if (_listener is not null) return;
        try
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{Port}/");
            listener.Start();
            // Set only after listener.Start succeeds, so a failed start leaves Running false and
            // Start can be tried again.
            _listener = listener;
            _stop = new CancellationTokenSource();
            _ = AcceptLoop(listener, _stop.Token);
            Say("info", $"local API listening on ws://localhost:{Port}");
        }
        catch (Exception ex)
        {
            _listener = null;
            Say("error", $"could not start the local API on port {Port}: {ex.Message}");
        }
    }

    public void Stop()
    {
        var l = _listener;
        if (l is null) return;
        // Cleared first, so a repeat call, including the one AcceptLoop makes after repeated
        // failures, returns at the check above.
        _listener = null;
        _stop?.Cancel();
        // Abort makes each pending receive fail, so Serve's finally then removes and disposes that
        // socket.
        foreach (var ws in _clients.Values)
            try { ws.Abort(); } catch { }
        _clients.Clear();
        try { l.Stop(); l.Close(); } catch { }
        Say("info", "local API stopped");
    }

    private async Task AcceptLoop(HttpListener l, CancellationToken ct)
    {
        // Counts consecutive failed accepts; a success resets it, so 9 failures then a success
        // start the count again at 0, and only 10 in a row stop the API.
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // A disposed or stopped listener ends the loop without counting as a failure.
            try { ctx = await l.GetContextAsync(); failures = 0; }
            catch (ObjectDisposedException) { break; }
            catch (Exception) when (ct.IsCancellationRequested || !l.IsListening) { break; }
            catch (Exception ex)
            {
                Say("warn", $"local API: a request failed ({ex.GetType().Name}: {ex.Message})");
                if (++failures >= 10)
                {
                    Say("error", "local API: stopping after repeated failures; turn it off and on to start it again");
                    Stop();
                    return;
                }
                // The delay takes the token, so Stop during the pause ends the loop at once.
                try { await Task.Delay(200, ct); } catch (OperationCanceledException) { break; }
                continue;
            }
            if (ctx.Request.IsWebSocketRequest)
            {
                // A browser page may make the websocket request, so the Origin is checked:
                // only a page served by this machine or a local file may connect.
                var origin = ctx.Request.Headers["Origin"];
                if (!OriginAllowed(origin))
                {
                    Say("warn", $"local API: a connection from the web page {origin} was refused");
                    ctx.Response.StatusCode = 403;
                    ctx.Response.Close();
                    continue;
                }
                // Not awaited, so many clients are served at once while the loop keeps accepting.
                _ = Serve(ctx, ct);
            }
            else if (ctx.Request.Url?.AbsolutePath == "/health")
            {
                // Answers with the same state a websocket client gets.
                var body = JsonSerializer.Serialize(Status?.Invoke() ?? new { });
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = "application/json";
                // A client that has gone away makes the write fail; the error is ignored and the
                // response still closed.
                try { await ctx.Response.OutputStream.WriteAsync(bytes, ct); } catch { }
                ctx.Response.Close();
            }
            else
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }
    }

    /// <summary>
    /// Who may connect: a page served from this machine, or one opened as a local file.
    /// The "null" origin a browser sends for a local file cannot be told from any other.
    /// </summary>
    public static bool OriginAllowed(string? origin)
    {
        // A missing or empty Origin header is let through as well as "null".
        if (string.IsNullOrEmpty(origin) || origin == "null") return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        var scheme = uri.Scheme;
        return (scheme == "http" || scheme == "https") && uri.IsLoopback;
    }

    private async Task Serve(HttpListenerContext ctx, CancellationToken ct)
    {
        WebSocket ws;
        // A failed handshake ends here without the socket being registered.
        try { ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket; }
        catch { return; }
        var id = Guid.NewGuid();
        _clients[id] = ws;
        var status = Status?.Invoke();
        if (status is not null) await SendTo(ws, status);
        var buf = new byte[8192];
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(buf.AsMemory(0, buf.Length), ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(buf.AsMemory(0, r.Count));
                        var root = doc.RootElement;
                        // For {"type":"resolve_airports","codes":["EGLL","",null]} the list is
                        // ["EGLL"]; a non-string element throws and the catch below drops the
                        // whole message.
                        if (root.TryGetProperty("type", out var t) && t.GetString() == "resolve_airports"
                            && root.TryGetProperty("codes", out var codes) && codes.ValueKind == JsonValueKind.Array)
                        {
                            var list = codes.EnumerateArray().Select(c => c.GetString() ?? "").Where(c => c.Length > 0).ToList();
                            // Handler exceptions are swallowed so they cannot end the connection.
                            try { ResolveRequested?.Invoke(list); } catch { }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        finally
        {
            // Runs however the loop ended, so the map holds only sockets still being served.
            _clients.TryRemove(id, out _);
            try { ws.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Every client gets the state again when the sim comes or goes, so none has to ask for it.
    /// </summary>
    public void Tick(bool simConnected)
    {
        // Repeated calls with an unchanged value send nothing.
        if (_simConnected == simConnected) return;
        _simConnected = simConnected;
        if (Status?.Invoke() is { } status) Broadcast(status);
    }

    public void Broadcast(object message)
    {
        if (_clients.IsEmpty) return;
        // Sends are not awaited; each runs on its own and SendTo ignores its failures.
        foreach (var ws in _clients.Values) _ = SendTo(ws, message);
    }

    private static async Task SendTo(WebSocket ws, object message)
    {
        if (ws.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        // Sends take no token, so Stop ends them only through Abort.
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
    }

    private void Say(string level, string text)
    {
        // A throwing Log handler cannot break Start, Stop or the accept loop.
        try { Log?.Invoke(level, text); } catch { }
    }
    /// <summary>
    /// Safe to call repeatedly, as Stop returns early once the listener is cleared.
    /// </summary>
    public void Dispose() => Stop();
}
