using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ZensaVio.Shared;

namespace ZensaVio.Group;

/// <summary>
///     GROUPS (plan/10): create a private group and share a code; members appear on your screen as markers.
///     Only the positions you're told about — you can't look up anyone else. Off unless the pilot joins.
/// </summary>
public sealed partial class GroupService : IDisposable
{
    private void SendPosition(bool force)
    {
        if (_own is not { } p || _code == "") return;
        var now = Environment.TickCount64;
        // Positions go out at most about once every 900 ms unless forced. The timestamp moves only
        // when Send succeeds, so a failed send is retried on the next call.
        if (!force && now - _lastPositionSentMs < 900) return;
        if (Send(new { type = "position", lat = p.Lat, lon = p.Lon, altFt = p.Alt, hdg = p.Hdg, spd = p.Spd,
                kind = _kind, acType = _acType }))
            _lastPositionSentMs = now;
    }

    private void UpsertPeer(string name, double lat, double lon, double alt, double hdg, double spd, bool isLeader,
        string? kind = null, string? acType = null)
    {
        var peer = _peers.Find(x => x.Name == name);
        if (peer == null)
        {
            peer = new PeerPosition { Name = name };
            _peers.Add(peer);
        }
        // A null kind or type leaves the last value the peer reported in place.
        if (kind != null) peer.Kind = Validation.Kind(kind);
        if (acType != null) peer.AcType = Validation.AcType(acType);
        peer.Lat = lat;
        peer.Lon = lon;
        peer.Alt = alt;
        peer.Hdg = hdg;
        peer.Spd = spd;
        peer.IsLeader = isLeader;
        // Every update marks the peer fresh and stamps the time, so its stale state is judged from
        // this moment.
        peer.Stale = false;
        peer.AtMs = Environment.TickCount64;
        NoteProgress(name, lat, lon);
    }

    private void NoteProgress(string key, double lat, double lon)
    {
        // Route progress needs at least one leg, so it is skipped with fewer than two route
        // points.
        if (_route.Count < 2) return;
        _progress[key] = RouteMath.Progress(_route, _routeTotal, lat, lon,
            _progress.TryGetValue(key, out var last) ? last : (double?)null);
    }

    private static string Serialize(object msg) => JsonSerializer.Serialize(msg);

    private void RememberLeaderKey(Fx fx, string code, string token)
    {
        // Only three-letter or family codes with a token are kept. The list is capped at four, and
        // the oldest goes first.
        if ((code.Length != 3 && !IsFamilyCode(code)) || token == "") return;
        // One key per code, newest first; expired keys are dropped on the way.
        _leaderKeys.RemoveAll(k => k.Code == code || DateTime.UtcNow - k.At > LeaderKeyLife);
        _leaderKeys.Insert(0, new LeaderKey { Code = code, Token = token, At = DateTime.UtcNow });
        while (_leaderKeys.Count > 4) _leaderKeys.RemoveAt(_leaderKeys.Count - 1);
        fx.Persist = true;
    }

    private void DevCreate(Fx fx, string code)
    {
        _code = code;
        _isLeader = true;
        _inFlight = false;
        _pilots.Clear();
        _pilots.Add(new Pilot { Name = CallSign, IsLeader = true });
        fx.Persist = true;
        fx.Changed = true;
        fx.Log("info", "DEV MODE: created group " + code + ".");
        var seq = _groupSeq;
        var names = SimPilotNames.Where(n => n != CallSign).OrderBy(_ => _rng.Next()).Take(4 + _rng.Next(3)).ToList();
        for (var i = 0; i < names.Count; i++)
        {
            var name = names[i];
            // Simulated members trickle in a couple of seconds apart.
            After(2_000 + i * 2_000 + _rng.Next(1000), f =>
            {
                // The group may have been left or replaced, or dev mode turned off, before the
                // delay ends; the sequence check drops those stale callbacks, and the name check
                // stops a sim being added twice.
                if (seq != _groupSeq || !_dev || _pilots.Any(p => p.Name == name)) return;
                _pilots.Add(new Pilot { Name = name });
                AddSim(name);
                f.Changed = true;
            });
        }
        StartDevTick();
    }

    private void DevJoin(Fx fx)
    {
        _devJoinPending = true;
        var seq = _groupSeq;
        After(DevJoinDelayMs, f =>
        {
            // Dropped if the group changed or the pending join was cancelled during the delay.
            if (seq != _groupSeq || !_devJoinPending) return;
            _devJoinPending = false;
            _isLeader = false;
            foreach (var (icao, lat, lon) in SimRoute) _fixes[icao] = (lat, lon);
            _fixesChanged = true;
            SetPlan(SimRoute.Select(r => r.Item1).ToList());
            _pilots.Clear();
            _pilots.Add(new Pilot { Name = SimPilotNames[0], IsLeader = true });
            _leaderName = SimPilotNames[0];
            foreach (var name in SimPilotNames.Skip(1).Take(2 + _rng.Next(2)))
                _pilots.Add(new Pilot { Name = name });
            // Sims are added before the pilot's own entry, and AddSim skips CallSign in any case,
            // so the pilot never gets a fake twin.
            foreach (var pilot in _pilots) AddSim(pilot.Name);
            _pilots.Add(new Pilot { Name = CallSign });
            StartDevTick();
            f.Changed = true;
            f.Log("info", "DEV MODE: joined simulated group " + _code + ".");
            After(5000, g =>
            {
                // Enters flight only if the same group is still open and not already flying.
                if (seq != _groupSeq || _inFlight || _code == "") return;
                EnterFlight(g);
            });
        });
        fx.Changed = true;
    }

    private void AddSim(string name)
    {
        // One sim per name; the pilot's own call sign is never simulated.
        if (name == CallSign || _sims.Any(s => s.Name == name)) return;
        _sims.Add(new SimPilot
        {
            Name = name,
            OffN = _rng.NextDouble() * 30 - 15,
            OffE = _rng.NextDouble() * 30 - 15,
            Phase = _rng.NextDouble() * Math.PI * 2,
            Speed = 140 + _rng.NextDouble() * 120,
            AltOff = _rng.Next(-8, 9) * 100,
            Alt = 3000 + _rng.Next(0, 31) * 200,
            Along = _rng.NextDouble() * 25,
            Lateral = _rng.NextDouble() * 6 - 3
        });
    }

    private void StartDevTick()
    {
        _devLastTickMs = 0;
        _devTick.Change(1000, 1000);
    }

    private void DevTick(Fx fx)
    {
        if (!_dev || _code == "" || _sims.Count == 0) return;
        var now = Environment.TickCount64;
        // The first tick after a start counts as one second; later gaps are capped at 5 s so a
        // stall can't make sims jump far along the route.
        var dt = _devLastTickMs == 0 ? 1d : Math.Clamp((now - _devLastTickMs) / 1000d, 0d, 5d);
        _devLastTickMs = now;
        var t = now / 1000d;
        var moved = false;
        foreach (var sim in _sims)
        {
            var pilot = _pilots.Find(p => p.Name == sim.Name);
            if (pilot == null) continue;
            double lat, lon, hdg, spd, alt;
            if (_own is { } own)
            {
                // Loose formation around the pilot, drifting slowly about each sim's own offset.
                var offN = sim.OffN + 1.5 * Math.Sin(t / 15 + sim.Phase);
                var offE = sim.OffE + 1.5 * Math.Cos(t / 15 + sim.Phase);
                // Offsets are in nautical miles; one degree of latitude is 60 NM, and the clamp
                // keeps the marker off the poles.
                lat = Math.Clamp(own.Lat + offN / 60, -89.9, 89.9);
                // Dividing by cos(lat) turns east nautical miles into degrees of longitude; the
                // 0.05 floor keeps this finite near the poles. Example: 6 NM east at 60° latitude
                // is 6 / (60 * 0.5) = 0.2°.
                lon = WrapLon(own.Lon + offE / (60 * Math.Max(0.05, Math.Cos(lat * Math.PI / 180))));
                hdg = own.Hdg;
                spd = own.Spd > 30 ? own.Spd + sim.Speed / 40 - 5 : sim.Speed;
                alt = Math.Max(0, own.Alt + sim.AltOff);
            }
            else
            {
                // Not flying: the sims follow the planned route.
                if (_route.Count <= 0) continue;
                // Speed is in knots, so speed / 3600 * dt is nautical miles covered in dt seconds.
                sim.Along += sim.Speed / 3600 * dt;
                (lat, lon, hdg) = AlongRoute(sim.Along, sim.Lateral);
                spd = sim.Speed;
                alt = sim.Alt;
            }
            // The kind comes from the sum of the name's characters, so each sim keeps the same
            // kind on every tick.
            var kind = DevKinds[sim.Name.Sum(c => (int)c) % DevKinds.Length];
            UpsertPeer(sim.Name, lat, lon, alt, hdg, spd, pilot.IsLeader, kind);
            moved = true;
        }
        if (moved) fx.Changed = true;
    }

    private (double Lat, double Lon, double Hdg) AlongRoute(double along, double lateral)
    {
        // With one fix or no distance between fixes there is no leg to follow, so the sim drifts
        // due east of that fix and reports heading 90.
        if (_route.Count == 1 || _routeTotal <= 0)
        {
            var only = _route[0];
            var onlyLat = only.Lat + lateral / 60;
            return (onlyLat,
                WrapLon(only.Lon + along / (60 * Math.Max(0.05, Math.Cos(onlyLat * Math.PI / 180)))), 90);
        }
        // The distance flown wraps around the route total, so sims loop the route endlessly
        // instead of stopping at its end.
        var dist = along % _routeTotal;
        var leg = 0;
        while (leg < _route.Count - 2 && _route[leg + 1].CumDist < dist) leg++;
        var from = _route[leg];
        var to = _route[leg + 1];
        var len = to.CumDist - from.CumDist;
        // A zero-length leg (two fixes at the same spot) would divide by zero, so it counts as the
        // leg's start.
        var frac = len > 0 ? Math.Clamp((dist - from.CumDist) / len, 0d, 1d) : 0d;
        var brg = RouteMath.Bearing(from.Lat, from.Lon, to.Lat, to.Lon);
        var lat = from.Lat + (to.Lat - from.Lat) * frac;
        var lon = from.Lon + (to.Lon - from.Lon) * frac;
        // Offset sideways, square to the leg.
        var side = (brg + 90) * Math.PI / 180;
        lat += lateral * Math.Cos(side) / 60;
        lon += lateral * Math.Sin(side) / (60 * Math.Max(0.05, Math.Cos(lat * Math.PI / 180)));
        return (lat, WrapLon(lon), brg);
    }

    /// <summary>
    /// Maps any longitude back into -180..180 by shifting into positive range before the modulo.
    /// Example: 190 becomes (730 % 360) - 180 = -170. Input far below -540 would stay negative.
    /// </summary>
    private static double WrapLon(double lon) => (lon + 540) % 360 - 180;

    public MarkerLook CreateLook { get; set; }

    /// <summary>The current group leader's marker look, or null when not in a group.</summary>
    public MarkerLook GroupLook
    {
        get
        {
            MarkerLook l = null;
            Run(fx => l = _code == "" ? null : _look);
            return l;
        }
    }

    /// <summary>A look changed for the group with this code.</summary>
    public event Action<string, MarkerLook> LookChanged;

    /// <summary>True once the relay has taken the last <see cref="SetGroupLook"/>. TransponderList re-sends until then,
    /// because a GroupList that arrives while the socket is still connecting is sent to nobody and dropped.</summary>
    public bool SetGroupLook(MarkerLook look)
    {
        var sent = false;
        Run(fx =>
        {
            // Dev mode has no relay to say it to, and a standing group has no leader GROUP wants a say over.
            if (_dev || _code == "" || !_isLeader || IsFamilyCode(_code)) return;
            sent = Send(new Dictionary<string, object?> { ["type"] = "group_look", ["look"] = look?.Payload() });
        });
        return sent;
    }

    /// <summary>Set your look on a standing group. Per code, per account on the relay: the room does not move.</summary>
    public bool SetStandingLook(string code, MarkerLook look)
    {
        var sent = false;
        Run(fx =>
        {
            if (_dev) return;
            sent = Send(new Dictionary<string, object?>
                { ["type"] = "standing_look", ["code"] = code, ["look"] = look?.Payload() });
        });
        return sent;
    }

    private void NoteLook(Fx fx, JsonElement m, string code)
    {
        if (!m.TryGetProperty("look", out var lp) || code.Length == 0) return;
        var look = MarkerLook.From(lp);
        // Only the group's own messages set the group look; every change is still reported.
        if (Str(m, "type") is "group_look" or "group_created" or "group_joined" or "group_rejoined") _look = look;
        fx.Later(() => LookChanged?.Invoke(code, look));
        return;
    }

    /// <summary>Replace what this pilot is shown on: up to 10 groups, plus up to 8 airports of the route he is planning or
    /// flying. Sent only when it changed.</summary>
    public void SetMapShare(IReadOnlyList<string> codes, IReadOnlyList<AirportFix> route,
        IReadOnlyList<string> airports)
    {
        Run(fx =>
        {
            var clean = codes.Where(c => c.Length == 3 && c.All(char.IsAsciiLetterUpper))
                .Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).Take(10).ToList();
            // A route is shared only when some group is shared and the route has a leg; it is
            // thinned to at most 250 points.
            var trimmed = clean.Count > 0 && route is { Count: >= 2 } ? Thin(route, 250) : null;
            // The key covers codes and route points rounded to four decimals, so tiny coordinate
            // noise doesn't trigger a resend.
            var key = string.Join(",", clean) + "|"
                + (trimmed == null ? "" : string.Join(";", trimmed.Select(p => $"{p.Icao}:{p.Lat:F4}:{p.Lon:F4}")));
            if (key == _mapKey) return;                       // the snapshot reapply after every reconnect lands here
            var was = _mapCodes.Count > 0;
            _mapKey = key; _mapCodes = clean; _mapRoute = trimmed;
            // Airports go out only with a route, up to eight of them.
            _mapAirports = trimmed == null ? [] : airports.Where(AirportCode.IsAnyCase).Take(8).ToList();
            // Logs only when sharing turns on or off, not on every change of the code list.
            if ((clean.Count > 0) != was)
                fx.Log("info", clean.Count > 0
                    ? "Showing you on the " + string.Join(", ", clean) + " map while you fly."
                    : "No longer showing you on any standing group's map.");
            SendMapShare(true);
            // A pilot turning sharing on shows up on the map right away, not at the next five-second send.
            if (clean.Count > 0) _lastMapPositionMs = 0;
        });
    }

    /// <summary>The pilot's own position while map sharing is on, at most every 5 s. Nothing is sent while no group
    /// is shared.</summary>
    public void MapPosition(OwnPosition p, string aircraft)
    {
        // JSON has no encoding for Infinity/NaN, so one non-finite value would make the send throw inside Run.
        if (!double.IsFinite(p.Lat) || !double.IsFinite(p.Lon) || !double.IsFinite(p.Alt) || !double.IsFinite(p.Hdg) ||
            !double.IsFinite(p.Spd)) return;
        Run(fx =>
        {
            if (_mapCodes.Count == 0) return;                 // share off: the pilot is not shown, so stay silent
            var now = Environment.TickCount64;
            // Zero means send now; it is set after sharing is switched on.
            if (_lastMapPositionMs != 0 && now - _lastMapPositionMs < TimeSpan.FromSeconds(5).TotalMilliseconds)
                return;
            if (Send(new { type = "map_position", lat = p.Lat, lon = p.Lon, altFt = p.Alt, hdg = p.Hdg, spd = p.Spd,
                    kind = _kind, acType = _acType, aircraft =
                        aircraft.Length > 40 ? aircraft[..40] : aircraft }))
                _lastMapPositionMs = now;
        });
    }

    /// <summary>Watch these standing groups' maps (up to 10 valid codes); fresh is passed on to the relay.</summary>
    public void MapWatch(IReadOnlyList<string> codes, bool fresh)
    {
        Run(fx =>
        {
            var clean = codes.Where(c => c.Length == 3 && c.All(char.IsAsciiLetterUpper)).Distinct(StringComparer.Ordinal)
                .Take(10).ToList();
            if (clean.Count > 0) Send(new { type = "map_watch", codes = clean, fresh });
        });
    }

    private void SendMapShare(bool changed)
    {
        if (!changed && _mapCodes.Count == 0) return;         // idle steps with nothing shown owe the relay nothing
        var msg = new Dictionary<string, object?> { ["type"] = "map_share", ["codes"] = _mapCodes };
        if (_mapRoute != null)
        {
            msg["route"] = _mapRoute.Select(p => new { icao = p.Icao, lat = p.Lat, lon = p.Lon })
                .ToList<object?>();
            msg["airports"] = _mapAirports;
        }
        Send(msg);
    }

    private void OnMapShared(Fx fx, JsonElement m)
    {
        if (!m.TryGetProperty("codes", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        var took = arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "")
            .ToHashSet(StringComparer.Ordinal);
        // Codes the relay left out of its reply are the ones it refused.
        var missed = _mapCodes.Where(c => !took.Contains(c)).ToList();
        if (missed.Count > 0) fx.Log("warn", "The relay won't show you on the " + string.Join(", ", missed) +
                                              " map: it doesn't count you as a member.");
    }

    /// <summary>The relay's map traffic, forwarded as the raw message.</summary>
    public event Action<string> MapTraffic;

    private void OnMapTraffic(Fx fx, JsonElement m)
    {
        // Forwarded raw.
        var raw = m.GetRawText();
        fx.Later(() => MapTraffic?.Invoke(raw));
    }

    internal static IReadOnlyList<AirportFix> Thin(IReadOnlyList<AirportFix> route, int max)
    {
        // Drops non-finite and out-of-range points first, so the count and the spacing are based
        // only on usable points.
        var pts = route.Where(p => double.IsFinite(p.Lat) && double.IsFinite(p.Lon) &&
                                   Math.Abs(p.Lat) <= 90 && Math.Abs(p.Lon) <= 180).ToList();
        if (pts.Count <= max) return pts;
        var thin = new List<AirportFix>(max);
        for (var i = 0; i < max; i++)
            thin.Add(pts[(int)Math.Round((double)i * (pts.Count - 1) / (max - 1))]);
        return thin;
    }

    /// <summary>DETAILS (plan/10:156): the leader's shared vertical markers for the current group, or null. Cleared when not in a group.</summary>
    public GroupMarkers Markers
    {
        get { GroupMarkers m = null; Run(fx => m = _code == "" ? null : _markers); return m; }
    }

    /// <summary>The group's markers changed.</summary>
    public event Action<GroupMarkers> MarkersChanged;

    /// <summary>A member pinged a spot (balloon, ping.mp3). Transient, never stored (plan/10:156).</summary>
    public event Action<GroupPing> PingArrived;

    /// <summary>Leader only, send-once: share the vertical markers you're holding onto the group (null clears them).</summary>
    public bool ShareMarkers(GroupMarkers plan)
    {
        var has = false;
        Run(fx =>
        {
            if (_dev || _code == "" || !_isLeader) return;
            // Sharing the same markers again counts as done without sending anything.
            if ((plan?.Key ?? "") == (_markers?.Key ?? "")) { has = true; return; }
            has = Send(new { type = "group_markers", plan = plan?.Payload() });
            // Local markers change only once the relay has taken them, so a failed send can be
            // retried.
            if (has) _markers = plan;
        });
        return has;
    }

    /// <summary>Leader only: ping a spot to the group, as a balloon or, for a ridge, a beam.</summary>
    public bool SharePing(double lat, double lon, double altFt, double hdg, bool beam = false)
    {
        var sent = false;
        Run(fx =>
        {
            if (_dev || _code == "" || !_isLeader) return;
            sent = Send(new { type = "group_ping", lat, lon, altFt, hdg,
                kind = beam ? "beam" : "balloon" });
        });
        return sent;
    }

    private void NoteMarkers(Fx fx, JsonElement m)
    {
        if (!m.TryGetProperty(Str(m, "type") == "group_markers" ? "plan" : "markers", out var mp)) return;
        var plan = GroupMarkers.From(mp);
        // An unchanged key raises no event, so an echo of the group's own share is ignored.
        if ((plan?.Key ?? "") == (_markers?.Key ?? "")) return;
        _markers = plan;
        fx.Later(() => MarkersChanged?.Invoke(plan));
        return;
    }

    private void OnGroupPing(Fx fx, JsonElement m)
    {
        if (_code == "") return;
        var by = Str(m, "by") ?? "";
        if (m.TryGetProperty("clear", out var cl) && cl.ValueKind == JsonValueKind.True)
        { fx.Later(() => PingArrived?.Invoke(new GroupPing(0, 0, 0, 0, by, true, false))); return; }
        static double N(JsonElement o, string n) =>
            o.TryGetProperty(n, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN;
        var lat = N(m, "lat"); var lon = N(m, "lon"); var alt = N(m, "altFt"); var hdg = N(m, "hdg");
        // Pings with a missing or out-of-range position are dropped; a missing heading becomes 0.
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || !double.IsFinite(alt) ||
            Math.Abs(lat) > 90 || Math.Abs(lon) > 180) return;
        var beam = Str(m, "kind") == "beam";
        fx.Later(() => PingArrived?.Invoke(new GroupPing(lat, lon, alt, double.IsFinite(hdg) ? hdg : 0, by, false, beam)));
    }

    private string ConnSuffix => _relayConn != "" ? " (connection " + _relayConn + ")" : "";

    private void OnMessage(Fx fx, Connection conn, string text)
    {
        // A message from a connection that has since been replaced is ignored.
        if (!ReferenceEquals(_connection, conn)) return;
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(text);
        }
        catch (JsonException e)
        {
            Trace.TraceWarning("group: a message from the relay was not JSON and was ignored: " + e.Message);
            return;
        }
        // The heartbeat resets only for messages that parse, so a stream of garbage doesn't keep a
        // dead link looking alive.
        ResetHeartbeat();
        using (doc)
        {
            var root = doc.RootElement;
            // Only JSON objects are handled; arrays and plain values are ignored.
            if (root.ValueKind != JsonValueKind.Object) return;
            Handle(fx, root);
        }
    }

    internal void HandleForTest(string json)
    {
        Run(fx =>
        {
            using var doc = JsonDocument.Parse(json);
            Handle(fx, doc.RootElement);
        });
    }
}
