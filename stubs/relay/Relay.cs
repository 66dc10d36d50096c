// Stand-in for the group relay server (a game's server, which is not rebuilt here): a WebSocket
// server on loopback that keeps groups by code and relays between their pilots what the client
// sends, in the messages the client reads (gaps/group.md section 3). No sign-in, no persistence.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZensaVio.Stubs.Relay;

public sealed class Relay : IDisposable
{
    private sealed class Client(WebSocket socket, string conn)
    {
        public readonly WebSocket Socket = socket;
        public readonly string Conn = conn;
        public readonly SemaphoreSlim Sending = new(1, 1);
        public string Name = "";
        public Group? Group;
    }

    private sealed class Group(string code, Client leader)
    {
        public readonly string Code = code;
        public Client Leader = leader;
        public readonly List<Client> Members = [leader];
        public JsonNode? Plan, Fixes, Route;
        public string Pin = "";
        public bool Started;
        public long Departures;
    }

    private TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, Group> _groups = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _numbered = new(StringComparer.Ordinal);   // challenge number -> its file
    private int _conns;

    /// <summary>Starts listening on loopback at the port given (0: a free one) and returns the port.</summary>
    public int Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(AcceptLoop);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(tcp));
        }
    }

    private async Task Serve(TcpClient tcp)
    {
        using var _ = tcp;
        var stream = tcp.GetStream();
        // The HTTP upgrade: read the request's headers, answer with the key's accept value.
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            if (await stream.ReadAsync(one, _stop.Token) == 0 || head.Length > 8192) return;
            else head.Append((char)one[0]);
        var key = head.ToString().Split("\r\n").Select(l => l.Split(':', 2))
            .FirstOrDefault(h => h.Length == 2 && h[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
        if (key == null) return;
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), _stop.Token);
        using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
        var me = new Client(socket, "c" + Interlocked.Increment(ref _conns));
        await SendTo(me, new JsonObject { ["type"] = "connected", ["conn"] = me.Conn, ["expiry"] = "" });
        var buffer = new byte[1 << 16];
        var text = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var r = await socket.ReceiveAsync(buffer, _stop.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var msg = JsonNode.Parse(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length)) as JsonObject;
                text.SetLength(0);
                if (msg != null) await Handle(me, msg);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.Text.Json.JsonException or IOException) { }
        await Leave(me);
    }

    private async Task Handle(Client me, JsonObject m)
    {
        string S(string k) => m[k] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
        var code = S("code").ToUpperInvariant();
        switch (S("type"))
        {
            case "ping": await SendTo(me, new JsonObject { ["type"] = "pong" }); break;
            case "identify": me.Name = S("name"); break;
            case "check_code":
                if (!GoodCode(code)) { await Error(me, "A group code is 3 letters"); break; }
                bool taken; lock (_gate) taken = _groups.ContainsKey(code);
                await SendTo(me, new JsonObject { ["type"] = "code_status", ["code"] = code, ["available"] = !taken, ["reserved"] = false });
                break;
            case "create_group":
            {
                if (!GoodCode(code)) { await Error(me, "A group code is 3 letters"); break; }
                Group g;
                lock (_gate)
                {
                    if (me.Group != null || _groups.ContainsKey(code)) g = null!;
                    else _groups[code] = g = me.Group = new Group(code, me) { Plan = m["flightPlan"]?.DeepClone(), Fixes = m["resolvedAirports"]?.DeepClone(), Route = m["route"]?.DeepClone(), Pin = S("pin") };
                    me.Name = S("name");
                }
                if (g == null) { await Error(me, "Code already in use"); break; }
                await SendTo(me, new JsonObject { ["type"] = "group_created", ["code"] = code, ["resumeToken"] = Guid.NewGuid().ToString("N") });
                break;
            }
            case "join_group": case "rejoin_group":
            {
                var rejoin = S("type") == "rejoin_group";
                Group? g; string? refused = null;
                lock (_gate)
                {
                    _groups.TryGetValue(code, out g);
                    if (g == null) refused = GoodCode(code) ? "No flight is using that code" : "A group code is 3 letters";
                    else if (g.Pin.Length > 0 && S("pin") != g.Pin) refused = "pin";
                    else if (g.Members.Any(c => c != me && c.Name == S("name"))) refused = "taken";
                    else { me.Name = S("name"); me.Group = g; if (!g.Members.Contains(me)) g.Members.Add(me); }
                }
                if (rejoin && refused != null)
                    await SendTo(me, new JsonObject { ["type"] = "rejoin_failed", ["reason"] = g == null ? "group_gone" : refused == "taken" ? "duplicate_name" : refused });
                else if (refused == "taken") await SendTo(me, new JsonObject { ["type"] = "name_rejected", ["reason"] = "taken" });
                else if (refused == "pin") await SendTo(me, new JsonObject { ["type"] = "error", ["message"] = "That flight needs its PIN", ["reason"] = "pin_wrong" });
                else if (refused != null) await Error(me, refused);
                else
                {
                    JsonObject reply;
                    lock (_gate)
                        reply = new JsonObject
                        {
                            ["type"] = rejoin ? "group_rejoined" : "group_joined", ["code"] = g!.Code, ["resumeToken"] = Guid.NewGuid().ToString("N"),
                            ["flightPlan"] = g.Plan?.DeepClone(), ["resolvedAirports"] = g.Fixes?.DeepClone(), ["route"] = g.Route?.DeepClone(),
                            ["pilots"] = new JsonArray(g.Members.Select(c => (JsonNode)new JsonObject { ["name"] = c.Name, ["isLeader"] = c == g.Leader, ["reconnecting"] = false }).ToArray()),
                            ["flightStarted"] = g.Started,
                        };
                    await SendTo(me, reply);
                    await ToGroup(me, new JsonObject { ["type"] = rejoin ? "pilot_resumed" : "pilot_joined" }, false);
                }
                break;
            }
            case "leave_group": await Leave(me); break;
            case "close_group":
            {
                List<Client> all;
                lock (_gate)
                {
                    if (me.Group is not { } g || g.Leader != me) return;
                    all = [.. g.Members];
                    _groups.Remove(g.Code);
                    foreach (var c in all) c.Group = null;
                }
                foreach (var c in all) await SendTo(c, new JsonObject { ["type"] = "group_dissolved", ["reason"] = "Leader closed the group" });
                break;
            }
            case "start_flight": case "end_flight":
                lock (_gate) { if (me.Group is not { } g || g.Leader != me) return; g.Started = S("type") == "start_flight"; }
                await ToGroup(me, new JsonObject { ["type"] = S("type") == "start_flight" ? "flight_started" : "flight_ended" }, S("type") == "end_flight");
                break;
            case "position":
                await ToGroup(me, new JsonObject
                {
                    ["type"] = "position", ["lat"] = m["lat"]?.DeepClone(), ["lon"] = m["lon"]?.DeepClone(), ["alt"] = m["altFt"]?.DeepClone(),
                    ["hdg"] = m["hdg"]?.DeepClone(), ["spd"] = m["spd"]?.DeepClone(), ["isLeader"] = me.Group?.Leader == me,
                    ["kind"] = m["kind"]?.DeepClone(), ["actype"] = m["acType"]?.DeepClone(),
                }, false);
                break;
            case "landing":
                m["at"] = DateTime.UtcNow.ToString("o");
                await ToGroup(me, m, false);
                break;
            case "load_flight_plan":
                lock (_gate) { if (me.Group is not { } g || g.Leader != me) return; g.Plan = m["flightPlan"]?.DeepClone(); g.Fixes = m["resolvedAirports"]?.DeepClone(); g.Route = m["route"]?.DeepClone(); }
                m["type"] = "flight_reset";
                await ToGroup(me, m, false);
                break;
            case "challenge":
                m["by"] = me.Name;
                await ToGroup(me, m, false);
                break;
            case "departure":
                lock (_gate) m["seq"] = me.Group is { } dg ? ++dg.Departures : 0;
                await ToGroup(me, m, true);
                break;
            case "kudos":
                m["from"] = me.Name;
                await ToGroup(me, m, true);
                break;
            case "group_time":
                m["replay"] = false;
                await ToGroup(me, m, false);
                break;
            case "challenge_number":
            {
                // Files the card under an 8-digit number that its key and file always give.
                if (S("file").Length == 0) { await SendTo(me, new JsonObject { ["type"] = "challenge_number_refused", ["key"] = S("key"), ["why"] = "No challenge came with that." }); break; }
                var number = (BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(S("key") + "\n" + S("file")))) % 100_000_000).ToString("D8");
                lock (_gate) _numbered[number] = S("file");
                await SendTo(me, new JsonObject { ["type"] = "challenge_number", ["key"] = S("key"), ["number"] = number });
                break;
            }
            case "challenge_fetch":
            {
                string? file;
                lock (_gate) _numbered.TryGetValue(S("number"), out file);
                await SendTo(me, file is null
                    ? new JsonObject { ["type"] = "challenge_number_refused", ["number"] = S("number"), ["why"] = "No challenge has that number." }
                    : new JsonObject { ["type"] = "challenge_fetched", ["number"] = S("number"), ["file"] = file });
                break;
            }
            case "landing_score": case "landing_bounce": case "challenge_score": case "challenge_answer":
            case "airport_coords": case "group_route": case "spacing":
                await ToGroup(me, m, false);
                break;
        }
    }

    private async Task Leave(Client me)
    {
        Group? g;
        Client? next = null;
        lock (_gate)
        {
            g = me.Group;
            if (g == null) return;
            me.Group = null;
            g.Members.Remove(me);
            if (g.Members.Count == 0) _groups.Remove(g.Code);
            else if (g.Leader == me) g.Leader = next = g.Members[0];
        }
        foreach (var c in Members(g)) await SendTo(c, new JsonObject { ["type"] = "pilot_left", ["name"] = me.Name });
        if (next == null) return;
        foreach (var c in Members(g)) await SendTo(c, new JsonObject { ["type"] = "new_leader", ["name"] = next.Name });
        await SendTo(next, new JsonObject { ["type"] = "you_are_leader" });
    }

    /// <summary>A message from a pilot to the others in their group (and back to them when <paramref name="all"/>), with their name on it.</summary>
    private async Task ToGroup(Client me, JsonObject m, bool all)
    {
        if (me.Group is not { } g) return;
        m["name"] = me.Name;
        foreach (var c in Members(g).Where(c => all || c != me)) await SendTo(c, m.DeepClone().AsObject());
    }

    private List<Client> Members(Group g) { lock (_gate) return [.. g.Members]; }

    private static bool GoodCode(string code) => code.Length == 3 && code.All(char.IsAsciiLetterUpper);

    private static Task Error(Client c, string message) => SendTo(c, new JsonObject { ["type"] = "error", ["message"] = message });

    private static async Task SendTo(Client c, JsonObject m)
    {
        await c.Sending.WaitAsync();
        try { await c.Socket.SendAsync(Encoding.UTF8.GetBytes(m.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or IOException) { }
        finally { c.Sending.Release(); }
    }
}
