using System.Text.Json;
using ZensaVio.Group;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>
/// ZENSAVIO inside the sim: the in-sim panel (its state through the sim's mailbox, its buttons and
/// the Flow tiles' commands back), the leader's pings and landing targets, and the route's markers
/// placed in the scene near the aircraft, with the Air Race refereed through them.
///
/// Everything here runs on the app's thread; only the sim's answers to a placement arrive on the
/// sim's, and they are kept under a lock.
/// </summary>
public sealed class InSimModule : IDisposable
{
    // The panel's and the Flow tiles' commands (L:ZENSAVIO_CMD_ID), with their argument.
    public const int CmdHello = 1, CmdOverlays = 2, CmdSet = 3, CmdMute = 4, CmdFlowOverlay = 5,
        CmdFlowSet = 6, CmdBeacons = 7, CmdPingHere = 8, CmdClearTarget = 9;

    // The objects of the package that are not marker kinds.
    public const string BalloonTitle = "ZensaVio Balloon", BeamTitle = "ZensaVio Beam",
        TargetTitle = "ZensaVio Target", BeaconTitle = "ZensaVio Beacon";

    /// <summary>How long a ping stays up.</summary>
    public static readonly TimeSpan PingFor = TimeSpan.FromSeconds(90);

    /// <summary>How near the aircraft the markers and beacons are put in the scene.</summary>
    public const double SceneNm = 30;

    /// <summary>Beacons on the route's corners at the most, nearest first.</summary>
    public const int MaxBeacons = 8;

    /// <summary>An Air Race leg: its start arch this far in, its finish as far before the end, towers between.</summary>
    public const double ArchInNm = 1, TowersEveryNm = 2;

    /// <summary>Any other marker kind along a leg stands this far apart.</summary>
    public const double LegEveryNm = 5;

    /// <summary>Whether the app reads the sim's mailbox: the Flow tiles are written only then.</summary>
    public static bool MailboxRead { get; private set; }

    private readonly SimService _sim;
    private readonly Action<string, string> _log;
    private readonly InSimHost _host;
    private readonly RaceWatch _race = new();
    private readonly FinishShow _show;

    private string _panelSent = "";
    private DateTime _panelAt;
    private volatile bool _resend;
    private bool _disposed;

    private (double lat, double lon, string callsign, bool beam, DateTime until)? _ping;
    private TargetRound? _round;
    private TargetPack? _target;
    private TargetEnd? _ended;
    private readonly List<LandingTarget> _targets = [];   // this session's targets, newest last

    private MarkerCourse? _course;
    private string _courseKey = "";
    private string _courseWhy = "";
    private List<string> _courseAirports = [];
    private string _racing = "";
    private DateTime? _finishedAt;

    // What is in the scene, by key; the sim's answers land on its own thread.
    private readonly object _gate = new();
    private readonly Dictionary<string, Placed> _scene = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _ground = new(StringComparer.Ordinal);

    private sealed record Want(string Title, string Livery, double Lat, double Lon, double AltFt, double Hdg, bool OnGround);

    private sealed class Placed(Want want)
    {
        public readonly Want Want = want;
        public uint? Id;
        public bool Refused;
    }

    /// <summary>The ping changed: put up, taken down or run out.</summary>
    public event Action? MapPingChanged;

    /// <summary>The landing target changed: set, a result in, cleared or ended.</summary>
    public event Action? TargetStateChanged;

    public InSimModule(SimService sim, Action<string, string> log, InSimHost host)
    {
        _sim = sim; _log = log; _host = host;
        _show = new FinishShow(sim, log, VoiceLink.Config.Settings.Dir, () => _host.SoundDevice()) { GroundOf = GroundOf };
        _sim.PanelOpenChanged += OnPanelOpen;
        MailboxRead = true;
    }

    private void OnPanelOpen(bool open)
    {
        // The panel reads the mailbox only while it is open, so it is told everything again.
        if (open) _resend = true;
    }

    // ---- the group's route ------------------------------------------------------------------------------

    /// <summary>The route the group flies, as its fixes: the resolved route when there is one, else
    /// the plan's codes that have a position.</summary>
    public static IReadOnlyList<(string, double, double)> RoutePoints(GroupState group)
    {
        if (group.Route is { Count: >= 2 } route)
            return route.Select(f => (f.Icao, f.Lat, f.Lon)).ToList();
        return (group.FlightPlan ?? [])
            .Where(c => group.Resolved?.TryGetValue(c, out var p) == true && p.Length >= 2)
            .Select(c => (c, group.Resolved![c][0], group.Resolved[c][1])).ToList();
    }

    // ---- every tick -------------------------------------------------------------------------------------

    /// <summary>
    /// Settles everything on what holds now: the ping and the target run out, the panel hears what
    /// changed, and the scene is made to hold the markers near the aircraft and nothing else.
    /// </summary>
    public void Tick()
    {
        if (_disposed) return;
        if (_ping is { } p && p.until <= DateTime.UtcNow) { _ping = null; MapPingChanged?.Invoke(); }
        if (_target is not null && _round is { } r && DateTime.UtcNow > r.Until && _ended is null)
        { _target = null; TargetStateChanged?.Invoke(); }
        var group = _host.Group();
        BuildCourse(group);
        Referee();
        Panel(group);
        Scene(group);
    }

    // ---- the panel --------------------------------------------------------------------------------------

    /// <summary>Writes the panel's state into the mailbox when it changed, or when the panel asks again.</summary>
    private void Panel(GroupState? group)
    {
        if (!_sim.Connected) { _panelSent = ""; return; }
        var state = JsonSerializer.Serialize(PanelState(group));
        // The panel drops a message it has seen; the same one is sent again only when it asks, or
        // every ten seconds while it is open, in case one was missed.
        var again = _resend || _sim.PanelOpen && DateTime.UtcNow - _panelAt > TimeSpan.FromSeconds(10);
        if (state == _panelSent && !again) return;
        if (!_sim.WritePanel(state)) return;
        _resend = false;
        _panelSent = state;
        _panelAt = DateTime.UtcNow;
    }

    /// <summary>The panel's state as it stands, for the page.</summary>
    public object PanelState() => PanelState(_host.Group());

    private object PanelState(GroupState? group)
    {
        var sets = _host.Sets();
        var me = _sim.Last;
        return new
        {
            k = "state",
            v = _host.Version,
            on = _host.OverlaysShown(),
            // The names are clipped so a long list still fits the mailbox.
            sets = sets.Take(12).Select(n => n.Length > 24 ? n[..24] : n),
            set = _host.ActiveSet(),
            voice = _host.VoiceArmed(),
            flow = _host.FlowOn(),
            flowSet = _host.FlowActiveSet(),
            beacons = _host.RouteBeacons(),
            code = group?.Code ?? "",
            pilots = group?.Pilots?.Count ?? 0,
            counted = _host.Counted()?.ident ?? "",
            spacing = _host.Spacing() ?? "",
            ping = _ping is { } p ? new { lat = Math.Round(p.lat, 5), lon = Math.Round(p.lon, 5), by = p.callsign } : null,
            target = _target is { } t && _round is { } r ? new
            {
                icao = t.Target.Icao, end = t.Target.End,
                nm = me is { } m ? Math.Round(LandingTargetMath.Nm(m.Lat, m.Lon, t.Target.Lat, t.Target.Lon), 1) : (double?)null,
                left = Math.Max(0, (int)(r.Until - DateTime.UtcNow).TotalSeconds),
                best = r.Top(5).Select(x => new object[] { x.Item1, Math.Round(x.Item2) }),
            } : null,
            race = _racing,
        };
    }

    /// <summary>A command from the in-sim panel or a Flow tile: its number and its argument.</summary>
    public void Command(int id, int arg)
    {
        if (_disposed) return;
        switch (id)
        {
            case CmdHello: _resend = true; break;
            case CmdOverlays: _host.ToggleOverlays(); break;
            case CmdSet:
                // The panel names a set by where it stands in the list it was sent.
                var sets = _host.Sets();
                if (arg >= 0 && arg < sets.Count) _host.ToggleSet(sets[arg]);
                break;
            case CmdMute: _host.ToggleMute(); break;
            case CmdFlowOverlay: _host.FlowOverlay(arg); break;
            case CmdFlowSet: _host.FlowSet(arg); break;
            case CmdBeacons: _host.SetRouteBeacons(!_host.RouteBeacons()); break;
            case CmdPingHere:
                if (_sim.Last is { } me) _host.SharePing(me.Lat, me.Lon, me.Alt, me.Hdg, arg == 1);
                break;
            case CmdClearTarget:
                if (TakeTargetAway() is { } why) _host.TargetNotice(why, "warn");
                break;
            default:
                _log("info", $"insim: the panel sent a command this app doesn't know ({id}, {arg})");
                return;
        }
        Tick();
    }

    // ---- pings ------------------------------------------------------------------------------------------

    /// <summary>The ping on show: where, whose, whether it stands in the sim's scene, and until when.</summary>
    public (double lat, double lon, string callsign, bool canSee, DateTime until)? MapPing =>
        _ping is { } p ? (p.lat, p.lon, p.callsign, Seen("ping"), p.until) : null;

    /// <summary>The leader pings a spot from the map; null when it went, else why not.</summary>
    public string? PingAt(double lat, double lon, bool beam)
    {
        var group = _host.Group();
        if (group is not { Code.Length: > 0 }) return "Join a group flight to ping its pilots";
        if (!group.IsLeader) return "Only the group's leader pings the group";
        var me = _sim.Last;
        var hdg = me is { } m ? LandingTargetMath.Bearing(m.Lat, m.Lon, lat, lon) : 0;
        _host.SharePing(lat, lon, 0, hdg, beam);
        // The leader sees their own ping at once, without waiting for the relay's echo.
        _ping = (lat, lon, _host.PilotName(), beam, DateTime.UtcNow.Add(PingFor));
        MapPingChanged?.Invoke();
        Tick();
        return null;
    }

    /// <summary>A ping from the group: put up, or taken down when it is a clear.</summary>
    public void OnGroupPing(GroupPing p)
    {
        _ping = p.Clear ? null : (p.Lat, p.Lon, p.By, p.Beam, DateTime.UtcNow.Add(PingFor));
        _log("info", p.Clear ? "insim: the ping was taken down" : $"insim: {p.By} pinged {p.Lat:0.000}, {p.Lon:0.000}");
        MapPingChanged?.Invoke();
        Tick();
    }

    // ---- landing targets --------------------------------------------------------------------------------

    /// <summary>The leader puts a target on the runway end nearest the spot; null when it went, else why not.</summary>
    public string? PutTargetAt(string icao, double lat, double lon)
    {
        icao = (icao ?? "").Trim().ToUpperInvariant();
        if (icao.Length == 0) return "Click on an airport's runway";
        var ends = _host.Runways(icao) ?? [];
        var runways = ends.Where(e => e.Lat is not null && e.Lon is not null && e.OppositeLat is not null && e.OppositeLon is not null)
            .Select(e => new LandingTargetMath.Runway(e.Lat!.Value, e.Lon!.Value, e.OppositeLat!.Value, e.OppositeLon!.Value,
                e.Ident, e.Opposite ?? ""))
            .ToList();
        if (runways.Count == 0) return $"{icao}'s runways aren't known here";
        var t = LandingTargetMath.Place(icao, lat, lon, runways);
        if (t is null) return $"No runway end of {icao} is within {LandingTargetMath.ReachNm} nm of there";
        return _host.ShareTarget(t) ? null : "Only the leader of a group flight sets a landing target";
    }

    /// <summary>The leader takes their target away; null when it went, else why not.</summary>
    public string? TakeTargetAway() =>
        _host.ClearTargetShared() ? null : "Only the leader of a group flight takes the target away";

    /// <summary>The group's target, new or again; null takes it away.</summary>
    public void OnTargetChanged(TargetPack? p)
    {
        if (p is null) { OnTargetCleared(""); return; }
        var fresh = _target?.Target.Id != p.Target.Id;
        if (fresh)
        {
            _round = new TargetRound(p.Target, DateTime.UtcNow.AddMilliseconds(p.LeftMs));
            _ended = null;
            _targets.RemoveAll(x => x.Id == p.Target.Id);
            _targets.Add(p.Target);
            if (_targets.Count > 5) _targets.RemoveAt(0);
            _host.TargetNotice($"{Who(p.Target)} set a landing target: {p.Target.Icao} {p.Target.End}", "good");
        }
        foreach (var (name, m) in p.Results) _round!.Note(name, m);
        _target = p;
        TargetStateChanged?.Invoke();
        Tick();
    }

    /// <summary>A pilot's distance from the target, for the round of that id.</summary>
    public void OnTargetResult(string id, string name, double m)
    {
        if (_target?.Target.Id != id || _round is null) return;
        if (_round.Note(name, m)) TargetStateChanged?.Invoke();
    }

    /// <summary>The leader took the target away; an empty id is whatever target there is.</summary>
    public void OnTargetCleared(string id)
    {
        if (_target is null || id.Length > 0 && _target.Target.Id != id) return;
        _host.TargetNotice($"{Who(_target.Target)} took the landing target at {_target.Target.Icao} away", "warn");
        _target = null;
        TargetStateChanged?.Invoke();
        Tick();
    }

    /// <summary>A round is over: its results stand on the board until the next target.</summary>
    public void OnTargetEnded(TargetEnd e)
    {
        if ((_target?.Target ?? _round?.Target)?.Id != e.Id) return;
        _ended = e;
        _target = null;
        foreach (var (name, m) in e.Results) _round?.Note(name, m);
        var best = e.Results.OrderBy(r => r.Offset).FirstOrDefault();
        _host.TargetNotice(best.Name is { Length: > 0 }
            ? $"The landing target at {e.Icao} is over: {best.Name} was nearest, {best.Offset:0} m"
            : $"The landing target at {e.Icao} is over, with nobody on it", "good");
        TargetStateChanged?.Invoke();
        Tick();
    }

    /// <summary>This pilot landed: on the target's airport, the distance from it goes to the group.</summary>
    public void TargetLanded(string icao, double lat, double lon, double fpm)
    {
        if (_target?.Target is not { } t || _round is null) return;
        if (!string.Equals(t.Icao, icao, StringComparison.OrdinalIgnoreCase)) return;
        if (!LandingTargetMath.Counts(t, icao, fpm))
        {
            _host.TargetNotice($"That landing at {Math.Abs(fpm):0} fpm doesn't count for the target", "warn");
            return;
        }
        var m = LandingTargetMath.DistanceM(t, lat, lon);
        _host.SendTargetResult(t.Id, m);
        var better = _round.Note(_host.PilotName(), m);
        _host.TargetNotice($"{m:0} m from the target{(better ? "" : ", not your best this round")}", better ? "good" : "warn");
        TargetStateChanged?.Invoke();
    }

    /// <summary>The live target as the pilot flies to it: who set it and in what, how far and where,
    /// how long at this speed, the time the round has left, and how many are nearer or further.</summary>
    public (string callsign, string vehicle, double distanceNm, double brgDeg, int? eta, int gap, int ahead, int behind)? TargetState()
    {
        if (_target?.Target is not { } t || _round is null || _sim.Last is not { } me) return null;
        var nm = LandingTargetMath.Nm(me.Lat, me.Lon, t.Lat, t.Lon);
        // Spd is the ground speed in knots; at a crawl there is no arrival time worth giving.
        int? eta = me.Spd > 30 ? (int)Math.Round(nm / me.Spd * 3600) : null;
        var vehicle = _host.Group()?.Traffic?.FirstOrDefault(x => string.Equals(x.Name, Who(t), StringComparison.OrdinalIgnoreCase))?.Type ?? "";
        var (place, count) = _round.PlaceOf(_host.PilotName());
        var ahead = place > 0 ? place - 1 : count;
        return (Who(t), vehicle, Math.Round(nm, 1), Math.Round(LandingTargetMath.Bearing(me.Lat, me.Lon, t.Lat, t.Lon)),
            eta, Math.Max(0, (int)(_round.Until - DateTime.UtcNow).TotalSeconds), ahead, place > 0 ? count - place : 0);
    }

    /// <summary>The target's board: live or over, its line, the way to it, this session's targets,
    /// and everyone's distance with whether they were beaten.</summary>
    public (bool live, string sub, double? bearing, int? eta, IReadOnlyList<(string id, string name, double nm, string code)> my,
        IReadOnlyList<(string name, bool lost)> board)? TargetBoard()
    {
        if (_round is null) return null;
        var t = _round.Target;
        var live = _target is not null;
        var me = _sim.Last;
        var state = TargetState();
        var sub = live
            ? $"{t.Icao} {t.End} · {TimeSpan.FromSeconds(state?.gap ?? Math.Max(0, (_round.Until - DateTime.UtcNow).TotalSeconds)):m\\:ss} left"
            : _ended is not null || DateTime.UtcNow > _round.Until ? $"{t.Icao} {t.End} · over" : $"{t.Icao} {t.End} · taken away";
        var my = _targets.Select(x => (x.Id, $"{x.Icao} {x.End}",
            me is { } m ? LandingTargetMath.Nm(m.Lat, m.Lon, x.Lat, x.Lon) : double.NaN, x.Icao)).ToList();
        var ranked = _round.Ranked();
        var board = ranked.Select((x, i) => ($"{x.Item1} · {x.Item2:0} m", i > 0)).ToList();
        return (live, sub, state?.brgDeg, state?.eta, my, board);
    }

    /// <summary>The ticker's line for the target: nearest first, this pilot marked; null with no round.</summary>
    public RaceTickerFeed? TargetTicker(DateTime now)
    {
        if (_round is null || _target is null && _ended is null) return null;
        var t = _round.Target;
        var me = _host.PilotName();
        var entries = _round.Ranked().Select((x, i) => new TickerEntry(i + 1, x.Item1, $"{x.Item2:0} m",
            i == 0 ? "good" : "", string.Equals(x.Item1, me, StringComparison.OrdinalIgnoreCase))).ToList();
        var left = _round.Until - now;
        var title = _target is null ? $"TARGET {t.Icao} {t.End} · OVER"
            : $"TARGET {t.Icao} {t.End} · {(left > TimeSpan.Zero ? left : TimeSpan.Zero):m\\:ss}";
        return new RaceTickerFeed(title, entries);
    }

    private static string Who(LandingTarget t) => t.By.Length > 0 ? t.By.TrimStart('@') : "The leader";

    // ---- the route's markers -------------------------------------------------------------------------------

    /// <summary>
    /// The course the markers stand on: the route's fixes, split at the airports of the markers'
    /// plan (the group's when it has one, else the pilot's own), with each airport's and each leg's
    /// marks placed along it.
    /// </summary>
    private void BuildCourse(GroupState? group)
    {
        var points = group is not null ? RoutePoints(group) : [];
        if (points.Count < 2 && _host.Route() is { Points.Count: >= 2 } route)
            points = route.Points.Select((p, i) => (route.Names is { } n && i < n.Count ? n[i] : "", p.Lat, p.Lon)).ToList();
        var plan = _host.GroupMarkers() is { Any: true } shared ? shared : _host.Markers();
        var key = string.Join(";", points.Select(p => $"{p.Item1}@{p.Item2:0.0000},{p.Item3:0.0000}"))
            + "|" + (plan is null ? "" : string.Join(",", plan.Airports) + "/" + string.Join(",", plan.At) + "/" + string.Join(",", plan.Legs));
        if (key == _courseKey) return;
        _courseKey = key;
        _course = null;
        _race.Reset();
        if (points.Count < 2) { _courseWhy = "There is no route to mark"; return; }
        if (plan is not { Any: true }) { _courseWhy = "No markers are set for this route"; return; }

        // Each of the plan's airports is found along the route, in order.
        var at = new List<int>();
        var from = 0;
        foreach (var code in plan.Airports)
        {
            var i = Enumerable.Range(from, points.Count - from)
                .FirstOrDefault(j => string.Equals(points[j].Item1, code, StringComparison.OrdinalIgnoreCase), -1);
            if (i < 0) { _courseWhy = "The markers were set for another route"; return; }
            at.Add(i);
            from = i;
        }
        var cum = new double[points.Count];
        for (var i = 1; i < points.Count; i++)
            cum[i] = cum[i - 1] + LandingTargetMath.Nm(points[i - 1].Item2, points[i - 1].Item3, points[i].Item2, points[i].Item3);

        var spots = new List<MarkerSpot>();
        var notes = new List<string>();
        for (var a = 0; a < at.Count; a++)
        {
            if (plan.At.ElementAtOrDefault(a) is not { Length: > 0 } kind) continue;
            var leg = Math.Min(a, at.Count - 2);
            var (_, _, hdg) = Along(points, cum, a < at.Count - 1 ? cum[at[a]] : cum[at[a]] - 0.01);
            var p = points[at[a]];
            spots.Add(new MarkerSpot($"a{a}:{kind}", kind, RouteMarkers.Kind(kind)?.Title ?? "", p.Item2, p.Item3, hdg,
                false, cum[at[a]], leg, plan.Airports[a]));
        }
        for (var l = 0; l + 1 < at.Count; l++)
        {
            if (plan.Legs.ElementAtOrDefault(l) is not { Length: > 0 } kind) continue;
            double start = cum[at[l]], end = cum[at[l + 1]];
            var marks = new List<(string Kind, double Nm)>();
            if (kind == "race")
            {
                if (end - start < 3 * ArchInNm) { notes.Add($"The race leg {plan.Airports[l]}-{plan.Airports[l + 1]} is too short for its gates"); continue; }
                marks.Add(("start", start + ArchInNm));
                for (var d = start + ArchInNm + TowersEveryNm; d < end - ArchInNm - TowersEveryNm / 2; d += TowersEveryNm) marks.Add(("towers", d));
                marks.Add(("finish", end - ArchInNm));
            }
            else
                for (var d = start + LegEveryNm; d < end - LegEveryNm / 2; d += LegEveryNm) marks.Add((kind, d));
            foreach (var (k, d) in marks)
            {
                var (lat, lon, hdg) = Along(points, cum, d);
                spots.Add(new MarkerSpot($"l{l}:{k}@{d:0.00}", k, RouteMarkers.Kind(k)?.Title ?? "", lat, lon, hdg,
                    false, d, l, plan.Airports[l]));
            }
        }
        foreach (var k in spots.Where(s => s.Title.Length == 0).Select(s => s.Kind).Distinct())
            notes.Add($"The package has no object for the {k} marker");
        _course = new MarkerCourse(points, cum, spots, notes);
        _courseAirports = plan.Airports.ToList();
        _courseWhy = "";
    }

    /// <summary>The point a distance along the course, and the course's heading there.</summary>
    private static (double Lat, double Lon, double Hdg) Along(IReadOnlyList<(string, double, double)> points, double[] cum, double nm)
    {
        var i = 1;
        while (i < points.Count - 1 && cum[i] < nm) i++;
        var (a, b) = (points[i - 1], points[i]);
        var len = cum[i] - cum[i - 1];
        var f = len > 0 ? Math.Clamp((nm - cum[i - 1]) / len, 0, 1) : 0;
        return (a.Item2 + (b.Item2 - a.Item2) * f, a.Item3 + (b.Item3 - a.Item3) * f,
            LandingTargetMath.Bearing(a.Item2, a.Item3, b.Item2, b.Item3));
    }

    /// <summary>The markers for the page: whether they are on, what the course holds and what stands in the scene.</summary>
    public object MarkersState()
    {
        int placed, refused;
        lock (_gate)
        {
            placed = _scene.Count(kv => kv.Key.StartsWith("m:", StringComparison.Ordinal) && kv.Value.Id is not null);
            refused = _scene.Count(kv => kv.Value.Refused);
        }
        return new
        {
            on = _host.RouteBeacons(),
            connected = _sim.Connected && _sim.InFlight,
            marks = _course?.Spots.Count ?? 0,
            placed,
            refused,
            race = _course?.Spots.Any(RaceWatch.IsRaceGate) ?? false,
            note = _courseWhy.Length > 0 ? _courseWhy : string.Join("; ", _course?.Notes ?? []),
        };
    }

    /// <summary>The Air Race gates on the legs from one airport to another, in the order they are flown.</summary>
    public IReadOnlyList<ChallengeTracker.Gate> GatesBetween(string start, string finish)
    {
        if (_course is null) return [];
        var a = _courseAirports.FindIndex(c => string.Equals(c, start, StringComparison.OrdinalIgnoreCase));
        var b = a < 0 ? -1 : _courseAirports.FindIndex(a + 1, c => string.Equals(c, finish, StringComparison.OrdinalIgnoreCase));
        if (b < 0) return [];
        return _course.Spots.Where(s => RaceWatch.IsRaceGate(s) && s.Leg >= a && s.Leg < b)
            .OrderBy(s => s.AlongNm)
            .Select(s => RouteMarkers.GateSize(s.Kind) is { } size
                ? new ChallengeTracker.Gate(s.Kind, s.Lat, s.Lon, s.Hdg, size.Width, size.Height, s.Key)
                : new ChallengeTracker.Gate(s.Kind, s.Lat, s.Lon, s.Hdg, 0, 0, s.Key))
            .ToList();
    }

    /// <summary>Why the route has no Air Race gates, or null when it has.</summary>
    public string? RaceNoGates() =>
        _course?.Spots.Any(RaceWatch.IsRaceGate) == true ? null
        : _courseWhy.Length > 0 ? _courseWhy : "No leg of these markers is an Air Race";

    /// <summary>The ground under a placed marker, in feet, as the sim read it; null before it was read.</summary>
    public double? GroundOf(string spot)
    {
        lock (_gate) return _ground.TryGetValue(spot, out var g) ? g : null;
    }

    /// <summary>Whether the finish show is playing: the race finished moments ago, and there is a show.</summary>
    public bool ShowRunning => _show.Available && _finishedAt is { } at && DateTime.UtcNow - at < TimeSpan.FromSeconds(FinishShow.KeepS);

    /// <summary>The Air Race along the markers: the gate called next, and what crossing one says.</summary>
    private void Referee()
    {
        if (_sim.Last is not { } me || !_sim.InFlight) return;
        // The instruments know the ground best; without them, a few feet above it counts as on it.
        var onGround = _sim.LastInstruments?.OnGround ?? me.Agl < 10;
        var step = _race.Next(_course, me.Lat, me.Lon, onGround);
        if (RaceWatch.Notice(step) is { } n) _host.GateNotice(n.Text, n.Tone);
        if (step.Finished) _finishedAt = DateTime.UtcNow;
        if (step.Gate is { } g)
        {
            var gate = new RaceGate(step.Name, g.Lat, g.Lon, double.NaN);
            if (step.NewRace && g.Kind == "start") _host.RaceBegun();
            if (step.NewRace || step.Passed.Length > 0) _host.SetRace(gate, step.NewRace, false);
        }
        else if (step.Finished && _course?.Spots.LastOrDefault(s => s.Kind == "finish") is { } f)
            _host.SetRace(new RaceGate("Finish arch", f.Lat, f.Lon, double.NaN), false, true);
        _racing = step.Gate is null ? "" : step.Name;
        _show.Near(step.Gate is { Kind: "finish" } finish ? finish : null, _courseKey);
        _show.Tick(me);
    }

    // ---- the scene --------------------------------------------------------------------------------------

    /// <summary>
    /// What should stand in the scene now: the ping, the target and, while the route beacons are on,
    /// the route's corners and the markers near the aircraft, nearest first, within the sim's room.
    /// </summary>
    private void Scene(GroupState? group)
    {
        if (!_sim.Connected || !_sim.InFlight || !_sim.CanPlaceObjects)
        {
            // The sim took its objects with it: nothing here is placed any more.
            lock (_gate) { _scene.Clear(); }
            return;
        }
        var livery = group is not null ? _host.LiveryCode(group).Item1 : "";
        var want = new Dictionary<string, Want>(StringComparer.Ordinal);
        if (_ping is { } p)
            want["ping"] = new Want(p.beam ? BeamTitle : BalloonTitle, livery, p.lat, p.lon, 0, 0, true);
        if (_target?.Target is { } t)
            want["target"] = new Want(TargetTitle, livery, t.Lat, t.Lon, 0, t.Hdg, true);
        if (_host.RouteBeacons() && _sim.Last is { } me)
        {
            double Nm(double lat, double lon) => LandingTargetMath.Nm(me.Lat, me.Lon, lat, lon);
            var room = Math.Max(0, SimService.ObjectCap - 2 - want.Count);
            if (_host.Route() is { Points.Count: >= 2 } route)
                foreach (var (c, i) in route.Points.Select((c, i) => (c, i)).Where(x => Nm(x.c.Lat, x.c.Lon) <= SceneNm)
                             .OrderBy(x => Nm(x.c.Lat, x.c.Lon)).Take(Math.Min(MaxBeacons, room)))
                    want[$"b:{i}"] = new Want(BeaconTitle, livery, c.Lat, c.Lon, 0, 0, true);
            room = Math.Max(0, SimService.ObjectCap - 2 - want.Count);
            foreach (var s in (_course?.Spots ?? []).Where(s => s.Title.Length > 0 && Nm(s.Lat, s.Lon) <= SceneNm)
                         .OrderBy(s => Nm(s.Lat, s.Lon)).Take(room))
                want["m:" + s.Key] = new Want(s.Title, livery, s.Lat, s.Lon, 0, s.Hdg, true);
        }
        lock (_gate)
        {
            foreach (var (key, had) in _scene.Where(kv => !want.TryGetValue(kv.Key, out var w) || w != kv.Value.Want).ToList())
            {
                _scene.Remove(key);
                if (had.Id is { } id) _sim.RemoveObject(id);
            }
            foreach (var (key, w) in want)
            {
                if (_scene.ContainsKey(key)) continue;
                var placed = new Placed(w);
                _scene[key] = placed;
                if (!_sim.PlaceObject(w.Title, w.Livery, w.Lat, w.Lon, w.AltFt, w.Hdg, w.OnGround, id => Landed(key, placed, id)))
                    placed.Refused = true;
            }
        }
    }

    /// <summary>The sim's answer to a placement: kept, or taken away again when it is no longer wanted.</summary>
    private void Landed(string key, Placed placed, uint? id)
    {
        if (id is not { } got) { lock (_gate) placed.Refused = true; return; }
        lock (_gate)
        {
            if (!_scene.TryGetValue(key, out var now) || now != placed) { _sim.RemoveObject(got); return; }
            placed.Id = got;
        }
        // A marker stands on the ground, so its own altitude is the ground's height there.
        if (key.StartsWith("m:", StringComparison.Ordinal))
            _sim.ReadObjectOnce(got, [("PLANE ALTITUDE", "feet")], v =>
            {
                if (v is { Length: > 0 } && double.IsFinite(v[0])) lock (_gate) _ground[key[2..]] = v[0];
            });
    }

    /// <summary>Whether the object under this key stands in the scene.</summary>
    private bool Seen(string key)
    {
        lock (_gate) return _scene.TryGetValue(key, out var p) && p.Id is not null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _sim.PanelOpenChanged -= OnPanelOpen;
        _show.Dispose();
        lock (_gate)
        {
            foreach (var p in _scene.Values) if (p.Id is { } id) _sim.RemoveObject(id);
            _scene.Clear();
        }
    }
}
