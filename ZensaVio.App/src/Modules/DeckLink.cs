using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.App.Modules;

/// <summary>
/// The Stream Deck plugin's connection: a WebSocket on ws://localhost:3303/, one plugin at a
/// time (a new connection replaces the last), JSON text messages both ways.
/// </summary>
public sealed class DeckLink : IDisposable
{
    public const int Port = 3303;

    /// <summary>How the deck's messages are written: camelCase, and a number with no value
    /// written as a name rather than failing the whole message.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    private readonly Action<string, string> _say;
    private readonly int _port;
    private readonly SemaphoreSlim _sending = new(1, 1);
    private HttpListener? _listener;
    private CancellationTokenSource? _stop;
    private WebSocket? _ws;
    // A port that could not be taken is tried again a minute later, not on every tick.
    private DateTime _retryAt = DateTime.MinValue;

    /// <summary>A message from the plugin, on the link's own thread.</summary>
    public event Action<JsonElement>? Received;

    /// <summary>The plugin connected or went, on the link's own thread.</summary>
    public event Action? ConnectionChanged;

    public DeckLink(Action<string, string> say, int port = Port)
    {
        _say = say;
        _port = port;
    }

    public bool Listening => _listener is not null;
    public bool Connected => _ws?.State == WebSocketState.Open;

    public void Start()
    {
        if (_listener is not null || DateTime.UtcNow < _retryAt) return;
        try
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{_port}/");
            listener.Start();
            _listener = listener;
            _stop = new CancellationTokenSource();
            _ = AcceptLoop(listener, _stop.Token);
            _say("info", $"deck: waiting for the Stream Deck plugin on ws://localhost:{_port}");
        }
        catch (Exception e)
        {
            _retryAt = DateTime.UtcNow.AddMinutes(1);
            _say("error", $"deck: could not listen for the Stream Deck plugin on port {_port}: {e.Message}");
        }
    }

    public void Stop()
    {
        var l = _listener;
        if (l is null) return;
        _listener = null;
        _stop?.Cancel();
        Drop(_ws);
        try { l.Stop(); l.Close(); } catch { }
        _say("info", "deck: stopped listening for the Stream Deck plugin");
    }

    /// <summary>Sends one message to the plugin, if one is connected. Never waits: sends go out in
    /// order on their own.</summary>
    public bool Send(object message)
    {
        if (_ws is not { State: WebSocketState.Open } ws) return false;
        _ = SendAsync(ws, JsonSerializer.SerializeToUtf8Bytes(message, Json));
        return true;
    }

    private async Task SendAsync(WebSocket ws, byte[] bytes)
    {
        await _sending.WaitAsync().ConfigureAwait(false);
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException) { } // gone: the read loop says so
        finally { _sending.Release(); }
    }

    private async Task AcceptLoop(HttpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (ct.IsCancellationRequested || !l.IsListening) { break; }
            catch (Exception e) { _say("warn", $"deck: a connection failed ({e.GetType().Name}: {e.Message})"); continue; }
            // The plugin is not a web page: a page from elsewhere may not drive the app.
            if (!ctx.Request.IsWebSocketRequest || !LocalApi.OriginAllowed(ctx.Request.Headers["Origin"]))
            {
                ctx.Response.StatusCode = ctx.Request.IsWebSocketRequest ? 403 : 404;
                ctx.Response.Close();
                continue;
            }
            _ = Serve(ctx, ct);
        }
    }

    private async Task Serve(HttpListenerContext ctx, CancellationToken ct)
    {
        WebSocket ws;
        try { ws = (await ctx.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket; }
        catch { return; }
        var old = Interlocked.Exchange(ref _ws, ws);
        Drop(old);
        ConnectionChanged?.Invoke();
        var buf = new byte[16384];
        var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(buf.AsMemory(), ct).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(message.ToArray());
                        if (doc.RootElement.ValueKind == JsonValueKind.Object) Received?.Invoke(doc.RootElement.Clone());
                    }
                    catch (JsonException e) { _say("warn", $"deck: a message from the plugin was not JSON: {e.Message}"); }
                }
                message.SetLength(0);
            }
        }
        catch (Exception) { } // the plugin went away: the same as a close
        // Only the connection still current is cleared; one replaced by a newer plugin says nothing.
        if (Interlocked.CompareExchange(ref _ws, null, ws) == ws)
        {
            Drop(ws);
            ConnectionChanged?.Invoke();
        }
    }

    private static void Drop(WebSocket? ws)
    {
        try { ws?.Abort(); ws?.Dispose(); } catch { }
    }

    public void Dispose() => Stop();
}
