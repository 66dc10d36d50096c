// Stand-in for the group relay server (a game's server, which is not rebuilt here): a WebSocket
// server on loopback that keeps groups by code and relays between their pilots what the client
// sends, with the sender's name, in the messages the client reads.
// It answers from what it holds in memory: groups, their pilots, leader, code, look, markers,
// landing target, race admins and a board of the landings relayed; challenges filed by number
// and clubs' race lists. It keeps no standing groups (every standing_* ask gets standing_refused)
// and no race leaderboards (board_get gets board_refused); app_version is taken and not answered.
// No sign-in, no persistence.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZensaVio.Stubs.Relay;

/// <summary>
/// Start binds the loopback listener and starts AcceptLoop, which hands each TCP connection to
/// Serve. Serve answers the WebSocket upgrade itself, joins frames into whole JSON objects, passes
/// each one to Handle to dispatch on its type, and calls Leave once its receive loop ends. The
/// group table, filed challenges and club lists are read and changed only under _gate, and every
/// send is awaited outside that lock. A client's Sending semaphore keeps its socket to one send at
/// a time. ToGroup gives each recipient its own clone of the message with the sender's name on it.
/// </summary>
public sealed class Relay : IDisposable
{
    private sealed class Client(WebSocket socket, string conn)
    {
        public readonly WebSocket Socket = socket;
        public readonly string Conn = conn;
        public readonly SemaphoreSlim Sending = new(1, 1);
        public string Name = "";
        public Group? Group;
        public string[] MapCodes = [];
        public JsonObject? MapAt;
    }

    private sealed class Group(string code, Client leader)
    {
        public string Code = code;
        public Client Leader = leader;
        public readonly List<Client> Members = [leader];
        public JsonNode? Plan, Fixes, Route, Look, Markers;
        public string Pin = "";
        public bool Started;
        public long Departures;
        public JsonObject? Challenge, Target;                    // the leader's own challenge; the landing target on now
        public string Race = "";                                 // the id of a race admin's race on now
        public readonly List<string> Admins = [];
        public readonly Dictionary<string, double> Results = [];  // the target's nearest landing per pilot, in metres
        public DateTime TargetUntil;
        public readonly JsonArray Board = [];
    }

    private static readonly TimeSpan TargetFor = TimeSpan.FromMinutes(10);   // as long as the client's LandingTargetMath.For

    private TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, Group> _groups = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _numbered = new(StringComparer.Ordinal);   // challenge number -> its file
    private readonly Dictionary<string, List<string>> _clubRaces = new(StringComparer.Ordinal);   // club code -> its race numbers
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
        bool B(string k) => m[k] is JsonValue v && v.TryGetValue(out bool b) && b;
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
                    else _groups[code] = g = me.Group = new Group(code, me) { Plan = m["flightPlan"]?.DeepClone(), Fixes = m["resolvedAirports"]?.DeepClone(), Route = m["route"]?.DeepClone(), Look = m["look"]?.DeepClone(), Pin = S("pin") };
                    me.Name = S("name");
                }
                if (g == null) { await Error(me, "Code already in use"); break; }
                var created = new JsonObject { ["type"] = "group_created", ["code"] = code, ["resumeToken"] = Guid.NewGuid().ToString("N") };
                if (g.Look != null) created["look"] = g.Look.DeepClone();
                await SendTo(me, created);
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
                    {
                        reply = new JsonObject
                        {
                            ["type"] = rejoin ? "group_rejoined" : "group_joined", ["code"] = g!.Code, ["resumeToken"] = Guid.NewGuid().ToString("N"),
                            ["flightPlan"] = g.Plan?.DeepClone(), ["resolvedAirports"] = g.Fixes?.DeepClone(), ["route"] = g.Route?.DeepClone(),
                            ["pilots"] = new JsonArray(g.Members.Select(c => (JsonNode)new JsonObject { ["name"] = c.Name, ["isLeader"] = c == g.Leader, ["reconnecting"] = false }).ToArray()),
                            ["flightStarted"] = g.Started, ["board"] = g.Board.DeepClone(),
                        };
                        if (g.Look != null) reply["look"] = g.Look.DeepClone();
                        if (g.Markers != null) reply["markers"] = g.Markers.DeepClone();
                        if (g.Target != null) reply["target"] = TargetNow(g, me);
                    }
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
                m["name"] = me.Name;
                lock (_gate) me.Group?.Board.Add(m.DeepClone());
                await ToGroup(me, m, false);
                break;
            case "load_flight_plan":
                lock (_gate) { if (me.Group is not { } g || g.Leader != me) return; g.Plan = m["flightPlan"]?.DeepClone(); g.Fixes = m["resolvedAirports"]?.DeepClone(); g.Route = m["route"]?.DeepClone(); }
                m["type"] = "flight_reset";
                await ToGroup(me, m, false);
                break;
            case "challenge":
                m["by"] = me.Name;
                lock (_gate) if (me.Group is { } cg) { cg.Challenge = m.DeepClone().AsObject(); cg.Race = ""; }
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
            case "airport_coords": case "group_route": case "spacing": case "medal_facts":
                await ToGroup(me, m, false);
                break;
            case "peek_group":
            {
                JsonObject peek;
                lock (_gate)
                    peek = _groups.TryGetValue(code, out var g)
                        ? new JsonObject { ["type"] = "group_peek", ["code"] = code, ["found"] = true, ["pin"] = g.Pin.Length > 0, ["route"] = g.Plan?.DeepClone(), ["pilots"] = g.Members.Count, ["flying"] = g.Started }
                        : new JsonObject { ["type"] = "group_peek", ["code"] = code, ["found"] = false };
                await SendTo(me, peek);
                break;
            }
            case "hand_lead":
            {
                Group g; Client? next;
                lock (_gate)
                {
                    if (me.Group is not { } hg || hg.Leader != me) return;
                    g = hg;
                    next = g.Members.FirstOrDefault(c => c != me && c.Name == S("name"));
                    if (next != null) g.Leader = next;
                }
                if (next == null) break;
                foreach (var c in Members(g)) await SendTo(c, new JsonObject { ["type"] = "new_leader", ["name"] = next.Name, ["handedBy"] = me.Name });
                await SendTo(next, new JsonObject { ["type"] = "you_are_leader", ["handed"] = true });
                break;
            }
            case "change_code":
            {
                // Moves the whole group to the new code (or, with check, only says whether it could).
                var to = S("to").ToUpperInvariant();
                string from = "", why = "";
                List<Client> told = [me];
                lock (_gate)
                {
                    var g = me.Group;
                    from = g?.Code ?? "";
                    if (g == null || g.Leader != me) why = "Only the flight's leader changes its code";
                    else if (!GoodCode(to)) why = "A group code is 3 letters";
                    else if (_groups.ContainsKey(to)) why = "Code already in use";
                    else if (!B("check")) { _groups.Remove(from); _groups[to] = g; g.Code = to; told = [.. g.Members]; }
                }
                var changed = new JsonObject { ["type"] = "code_changed", ["ok"] = why.Length == 0, ["check"] = B("check"), ["from"] = from, ["to"] = to };
                if (why.Length > 0) changed["why"] = why;
                foreach (var c in told) await SendTo(c, changed.DeepClone().AsObject());
                break;
            }
            case "group_look": case "group_markers": case "group_ping":
                lock (_gate)
                {
                    if (me.Group is not { } g || g.Leader != me) return;
                    if (S("type") == "group_look") { g.Look = m["look"]?.DeepClone(); m["code"] = g.Code; }
                    if (S("type") == "group_markers") g.Markers = m["plan"]?.DeepClone();
                }
                if (S("type") == "group_ping") m["by"] = me.Name;
                await ToGroup(me, m, S("type") != "group_markers");   // the leader keeps its markers as sent, and hears its look and ping back
                break;
            case "group_target":
            {
                // A target of the relay's own id, on for TargetFor; or, with clear, none.
                Group g; var id = Guid.NewGuid().ToString("N")[..12];
                lock (_gate)
                {
                    if (me.Group is not { } tg || tg.Leader != me) return;
                    g = tg;
                    if (B("clear")) { m["id"] = (string?)g.Target?["id"] ?? ""; g.Target = null; }
                    else
                    {
                        g.Target = new JsonObject
                        {
                            ["id"] = id, ["icao"] = S("icao"), ["end"] = S("end"),
                            ["lat"] = m["lat"]?.DeepClone(), ["lon"] = m["lon"]?.DeepClone(), ["hdg"] = m["hdg"]?.DeepClone(), ["by"] = me.Name,
                        };
                        g.TargetUntil = DateTime.UtcNow + TargetFor;
                        g.Results.Clear();
                    }
                }
                if (B("clear")) { await ToGroup(me, m, true); break; }
                foreach (var c in Members(g))
                {
                    JsonObject t;
                    lock (_gate) { t = TargetNow(g, c); t["type"] = "group_target"; }
                    await SendTo(c, t);
                }
                _ = EndTarget(g, id);
                break;
            }
            case "target_result":
            {
                var metres = m["m"] is JsonValue mv && mv.TryGetValue(out double d) ? d : double.NaN;
                lock (_gate)
                {
                    if (me.Group is not { } g || (string?)g.Target?["id"] != S("id") || !double.IsFinite(metres)) return;
                    g.Results[me.Name] = Math.Min(metres, g.Results.GetValueOrDefault(me.Name, double.MaxValue));
                }
                await ToGroup(me, m, true);
                break;
            }
            case "race_admin":
            {
                Group g; var why = "";
                lock (_gate)
                {
                    if (me.Group is not { } ag) return;
                    g = ag;
                    if (g.Leader != me) why = "Only the flight's leader names race admins";
                    else if (!g.Members.Any(c => c.Name == S("name"))) why = S("name") + " isn't in this flight";
                    else if (!B("on")) g.Admins.Remove(S("name"));
                    else if (!g.Admins.Contains(S("name"))) g.Admins.Add(S("name"));
                }
                if (why.Length > 0) await SendTo(me, RaceAdmins(g, why));
                else foreach (var c in Members(g)) await SendTo(c, RaceAdmins(g, ""));
                break;
            }
            case "race_start": case "race_end":
            {
                // An admin's race stands in for the leader's challenge until it ends; then that comes back.
                Group g; JsonObject? send = null; bool admin;
                lock (_gate)
                {
                    if (me.Group is not { } rg) return;
                    g = rg;
                    admin = g.Admins.Contains(me.Name);
                    if (S("type") == "race_start" && admin && m["challenge"] is JsonObject race && race["id"] is JsonValue id && id.TryGetValue(out string? raceId))
                    {
                        g.Race = raceId;
                        send = new JsonObject { ["type"] = "challenge", ["challenge"] = m["challenge"]!.DeepClone(), ["by"] = me.Name };
                    }
                    else if (S("type") == "race_end" && (admin || g.Leader == me) && g.Race.Length > 0 && (S("id").Length == 0 || S("id") == g.Race))
                    {
                        g.Race = "";
                        send = g.Challenge?.DeepClone().AsObject() ?? new JsonObject { ["type"] = "challenge", ["challenge"] = null, ["by"] = g.Leader.Name };
                    }
                }
                if (send != null) await ToGroup(me, send, true);
                else if (S("type") == "race_start") await SendTo(me, RaceAdmins(g, admin ? "That race has no id" : "You aren't a race admin in this flight"));
                break;
            }
            case "map_share":
            {
                // Shows the pilot on the maps of the groups they are in: the one live group they fly with.
                string[] took;
                lock (_gate)
                    me.MapCodes = took = (m["codes"] as JsonArray ?? []).Select(c => c?.ToString() ?? "").Where(c => c == me.Group?.Code).ToArray();
                await SendTo(me, new JsonObject { ["type"] = "map_share", ["codes"] = new JsonArray(took.Select(c => (JsonNode)c).ToArray()) });
                break;
            }
            case "map_position":
                lock (_gate)
                    me.MapAt = new JsonObject
                    {
                        ["name"] = me.Name, ["lat"] = m["lat"]?.DeepClone(), ["lon"] = m["lon"]?.DeepClone(), ["alt"] = m["altFt"]?.DeepClone(),
                        ["hdg"] = m["hdg"]?.DeepClone(), ["kind"] = m["kind"]?.DeepClone(), ["actype"] = m["acType"]?.DeepClone(),
                    };
                break;
            case "map_watch":
            {
                var watched = (m["codes"] as JsonArray ?? []).Select(c => c?.ToString() ?? "").ToHashSet();
                JsonArray pilots;
                lock (_gate)
                    pilots = new JsonArray(_groups.Values.Where(g => watched.Contains(g.Code))
                        .SelectMany(g => g.Members.Where(c => c.MapAt != null && c.MapCodes.Contains(g.Code)).Select(c =>
                        {
                            var p = c.MapAt!.DeepClone().AsObject();
                            p["code"] = g.Code;
                            return (JsonNode)p;
                        })).ToArray());
                await SendTo(me, new JsonObject { ["type"] = "map_traffic", ["pilots"] = pilots });
                break;
            }
            case "board_get":
            {
                var refused = new JsonObject { ["type"] = "board_refused", ["number"] = S("number"), ["why"] = "This relay keeps no race leaderboards." };
                if (S("club").Length > 0) refused["club"] = S("club");
                await SendTo(me, refused);
                break;
            }
            case "club_races_get": case "club_race_add": case "club_race_remove":
            {
                // A club's list of race numbers, kept by club code; only a number filed here goes on it.
                var number = S("number");
                var why = GoodCode(code) ? "" : "A club code is 3 letters";
                string[] races = [];
                lock (_gate)
                {
                    if (why.Length == 0)
                    {
                        if (!_clubRaces.TryGetValue(code, out var list)) _clubRaces[code] = list = [];
                        if (S("type") == "club_race_add" && !_numbered.ContainsKey(number)) why = "No race or challenge has that number.";
                        else if (S("type") == "club_race_add" && !list.Contains(number)) list.Add(number);
                        else if (S("type") == "club_race_remove" && !list.Remove(number)) why = "That race isn't on the club's list.";
                        races = [.. list];
                    }
                }
                await SendTo(me, why.Length > 0
                    ? new JsonObject { ["type"] = "club_races_refused", ["code"] = code, ["number"] = number, ["why"] = why }
                    : new JsonObject { ["type"] = "club_races", ["code"] = code, ["numbers"] = new JsonArray(races.Select(n => (JsonNode)n).ToArray()) });
                break;
            }
            case var ask when ask.StartsWith("standing_", StringComparison.Ordinal):
                await SendTo(me, new JsonObject { ["type"] = "standing_refused", ["ask"] = ask, ["code"] = code, ["why"] = "This relay keeps no standing groups." });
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

    /// <summary>The group's target as a pilot is told it: its time left, the results so far, and whether it is theirs.</summary>
    private static JsonObject TargetNow(Group g, Client c)
    {
        var t = g.Target!.DeepClone().AsObject();
        t["leftMs"] = Math.Max(0, (g.TargetUntil - DateTime.UtcNow).TotalMilliseconds);
        t["results"] = Results(g);
        t["mine"] = (string?)t["by"] == c.Name;
        return t;
    }

    private static JsonArray Results(Group g) =>
        new(g.Results.Select(r => (JsonNode)new JsonObject { ["name"] = r.Key, ["m"] = r.Value }).ToArray());

    /// <summary>Ends the target after TargetFor, with its results, unless another one or a clear came first.</summary>
    private async Task EndTarget(Group g, string id)
    {
        try { await Task.Delay(TargetFor, _stop.Token); } catch (OperationCanceledException) { return; }
        JsonObject end;
        lock (_gate)
        {
            if ((string?)g.Target?["id"] != id) return;
            end = new JsonObject { ["type"] = "group_target_end", ["id"] = id, ["icao"] = g.Target!["icao"]!.DeepClone(), ["results"] = Results(g) };
            g.Target = null;
        }
        foreach (var c in Members(g)) await SendTo(c, end.DeepClone().AsObject());
    }

    private JsonObject RaceAdmins(Group g, string why)
    {
        lock (_gate)
        {
            var m = new JsonObject { ["type"] = "race_admins", ["admins"] = new JsonArray(g.Admins.Select(a => (JsonNode)a).ToArray()) };
            if (why.Length > 0) m["why"] = why;
            return m;
        }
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
