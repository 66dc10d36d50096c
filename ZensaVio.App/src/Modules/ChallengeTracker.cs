using System.Globalization;
using System.Text.Json.Serialization;
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>
/// The live tracker of one challenge leg. Fed the sim's readings, its ground changes and the
/// recorder's landing, it keeps the leg's clock, the gates or checkpoints of its course, the finds
/// of a hunt and what each rule of the card costs, and gives the leg's state as a snapshot.
/// </summary>
/// <remarks>
/// A leg between two airports starts at a take-off from its start and ends when the aircraft rolls
/// out at its finish. A quick race starts at its start arch and ends through its finish arch; a
/// rally runs on its checkpoints' clock; a hunt runs from wheels up for its minutes. Fair play: a
/// sim rate above 1x for 10 seconds, slew or a crash puts the pilot out; a pause is allowed.
/// </remarks>
public sealed partial class ChallengeTracker
{
    /// <summary>A leg that was in the air when ZENSAVIO closed: its id, when its clock started and
    /// how many of its gates were flown, kept in the settings to carry it on at the next start.</summary>
    public sealed record InAir(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("since")] DateTime Since,
        [property: JsonPropertyName("gates")] int Gates = 0);

    /// <summary>The leg as it stands: the figures the board, the page and the relay are given.</summary>
    public sealed record Now(
        string Id, string State, string Why, int? Points, long? Ms, double? FlownS, double AddedS,
        IReadOnlyList<ChallengeLost> Lost, IReadOnlyList<string> Breaking, int? Fpm, bool Crashed, string Arches,
        long? Bms, int? ParKt, string ParFrom, int? Found, string Waiting, IReadOnlyList<long?>? Splits, int? OffS,
        double? LeftNm, string Next);

    /// <summary>A gate of a course: its kind, where it stands, the way it faces, half its opening in
    /// metres, the top of its opening in feet above its ground (0: no top) and the marker it is.</summary>
    public sealed record Gate(string Kind, double Lat, double Lon, double Hdg, double Width, double Height, string Spot);

    /// <summary>A race's running clock: when it started, the gate strip (0 ahead, 1 flown, 2 missed)
    /// and, on a rally, the next checkpoint's clock.</summary>
    public sealed record RaceClock(DateTime Start, IReadOnlyList<int> Gates, RallyNow? Rally);

    /// <summary>The next rally checkpoint: its number of all, how far off its time the pilot would
    /// be at this speed, the speed that makes it, and where it is.</summary>
    public sealed record RallyNow(int Next, int Of, double? OffS, double? NeedKt, double Lat, double Lon);

    /// <summary>A hunt's clock: when it ends, the treasures found of all, and one mark a treasure.</summary>
    public sealed record HuntClockNow(DateTime Ends, int Found, int Of, IReadOnlyList<int> Marks);

    /// <summary>The aircraft a race is flown in, and the par its time is balanced against.</summary>
    public sealed record RaceAircraft(string Type = "", string Kind = "", RacePar.Par? Par = null, string Title = "")
    {
        public string Key { get; init; } = "";
    }

    /// <summary>Where the leg runs: its start and finish (NaN when unknown), the route, the lead
    /// aircraft and the rest of the traffic, the start and finish codes and the gates between them.</summary>
    public sealed record Places(double FromLat, double FromLon, double FinLat, double FinLon,
        IReadOnlyList<(double Lat, double Lon)> Plan, (double Lat, double Lon)? Lead,
        IReadOnlyList<(double Lat, double Lon)> Traffic, string Start, string Finish, IReadOnlyList<Gate> Gates);

    /// <summary>The outs after which the leg can still be flown: none of them is the pilot's flying.</summary>
    public static readonly IReadOnlySet<string> FlyAgainOuts = new HashSet<string>(StringComparer.Ordinal) { LeftWhy };

    public const string LeftWhy = "left the aircraft";
    public const double StartNm = 3, ForgiveNm = 5, LeftGraceS = 20, RateOutS = 10;

    private readonly object _gate = new();
    private ChallengeDef? _def;
    private Places? _places;
    private string _state = "", _why = "", _waiting = "", _adopted = "", _parLine = "";
    private int _rev;
    private bool? _air;
    private SimInstruments? _v;
    private (double Lat, double Lon)? _prev;
    private DateTime? _clock, _end, _leftSince, _rateSince, _pausedAt;
    private bool _crashed, _touchedAway, _spectating, _batonPassed = true, _noGatesSaid, _landingDone;
    private int? _fpm;
    private readonly List<ChallengeLost> _lost = [];
    private double _addedS, _pointsLost, _bandPoints;
    private readonly List<string> _fresh = [];
    private ChallengeScore? _held;

    // the course: its gates, each one's state (0 ahead, 1 flown, 2 missed) and split
    private List<Gate> _course = [];
    private int[] _gateState = [];
    private long?[] _splits = [];
    private bool _quick;
    private RallyClock.Tracker? _rally;
    private DateTime?[] _finds = [];

    // each rule's run: since when it is broken, how often and how much it has cost
    private sealed class Run { public DateTime? Since; public bool On; public int Times; public double Cost, Stretch; public int Entry = -1; }
    private Run[] _runs = [];

    private RacePar.Par? _par;
    private readonly EnergySpeed _energy = new();
    private readonly ParReadings _readings = new();
    private double? _reading, _taken;
    private string _type = "";
    private DateTime _sampledAt;

    /// <summary>The aircraft being flown, for a race's par.</summary>
    public Func<RaceAircraft>? AircraftNow { get; set; }
    /// <summary>Why there are no gates to fly where a card asks for them, when the course has none.</summary>
    public Func<string>? NoGates { get; set; }
    /// <summary>The ground's height under a gate, in feet, when known.</summary>
    public Func<Gate, double?>? GateGround { get; set; }
    /// <summary>A race clock has just started.</summary>
    public Action? RaceClockStarted { get; set; }
    /// <summary>Whether a point is at an airport: null when that can't be told, and the distance decides.</summary>
    public Func<double, double, string, bool?>? IsAt { get; set; }

    /// <summary>Goes up with every change worth sending.</summary>
    public int Rev { get { lock (_gate) return _rev; } }
    public string State { get { lock (_gate) return _state; } }
    public ChallengeDef? Def { get { lock (_gate) return _def; } }
    /// <summary>Whose baton a relay lap waits for, or empty.</summary>
    public string WaitingFor { get { lock (_gate) return _state == "pending" ? _waiting : ""; } }

    /// <summary>The instruments a leg needs while it is flown.</summary>
    public static SimValues ValuesFor(ChallengeDef c)
    {
        // where the aircraft is comes with the GPS route's values, the sim rate with the outside ones
        var v = SimValues.Flight | SimValues.Fair | SimValues.Route | SimValues.Outside;
        if (c.Rules.Any(r => r.What == "stall")) v |= SimValues.Lights;
        // a race also reads its aircraft flat out, for the par
        if (c.How == "time") v |= SimValues.Throttle | SimValues.FlapsTrim;
        return v;
    }

    /// <summary>The leg's score as the relay takes it (the challenge_score message).</summary>
    public static object Payload(Now n) => new
    {
        type = "challenge_score", id = n.Id, state = n.State, points = n.Points, ms = n.Ms, flownS = n.FlownS,
        lost = n.Lost.Select(l => new { text = l.Text, cost = l.Cost, at = l.At }).ToArray(),
        why = n.Why, bms = n.Bms, parKt = n.ParKt, parFrom = n.ParFrom, found = n.Found, splits = n.Splits, offS = n.OffS,
    };

    /// <summary>Sets the leg to track; a different leg starts afresh.</summary>
    public void Set(ChallengeDef? c)
    {
        lock (_gate)
        {
            if (c?.Id == _def?.Id) { _def = c; return; }
            _def = c;
            Fresh();
            Change();
        }
    }

    /// <summary>Where the leg runs. The gates of a leg not under way follow the places.</summary>
    public void SetPlaces(Places p)
    {
        lock (_gate)
        {
            var gatesChanged = _places is null || !_places.Gates.SequenceEqual(p.Gates);
            _places = p;
            if (gatesChanged && _def is { IsQuick: false, Hunt: null } && _clock is null) Course(_def);
        }
    }

    public void Sample(SimInstruments v, DateTime t)
    {
        lock (_gate)
        {
            _v = v;
            _leftSince = null;
            if (_air is null)
            {
                _air = !v.OnGround;
                // first seen in the air: a hunt runs from now, a leg between airports is only watched
                if (_air == true && _state == "ready" && _def is { IsQuick: false } d)
                {
                    if (d.Hunt is not null) StartClock(d, t);
                    else if (!_spectating) { _state = "watching"; Change(); }
                }
            }
            else if (_air == v.OnGround) GroundChange(v.OnGround, t);
            Reading(v, t);
            if (_def is not { } c) { _prev = null; return; }
            if (_state == "watching" && !_spectating && v.OnGround) { _state = "ready"; _why = ""; Change(); }
            var live = _state is "flying" or "landed" || _state is "ready" or "pending" && !v.OnGround;
            if (live && v.Slew) Out("slew was on", t);
            else if (live && v.Crashed) Out("crashed", t, true);
            if (live && double.IsFinite(v.SimRate) && v.SimRate > 1.01)
            {
                _rateSince ??= t;
                if ((t - _rateSince.Value).TotalSeconds >= RateOutS) Out("the sim rate was above 1x", t);
            }
            else _rateSince = null;
            if (double.IsFinite(v.Lat) && double.IsFinite(v.Lon))
            {
                if (_prev is { } p) Crossings(c, p.Lat, p.Lon, v, t);
                _prev = (v.Lat, v.Lon);
            }
            if (_state == "flying")
            {
                Finds(c, v, t);
                Rules(c, v, t);
                if (c.Until > 0 && t > DateTimeOffset.FromUnixTimeMilliseconds(c.Until).UtcDateTime)
                    Out("didn't finish before the race closed", t);
            }
        }
    }

    /// <summary>The sim's on-the-ground changes: a take-off, or a touchdown.</summary>
    public void Ground(bool on, DateTime t)
    {
        lock (_gate) if (_air != !on) GroundChange(on, t);
    }

    private void GroundChange(bool on, DateTime t)
    {
        _air = !on;
        if (_def is not { } c) return;
        if (!on) TakeOff(c, t);
        else if (_state == "flying")
        {
            // at the finish the clock stops at the touchdown; anywhere else the roll-out decides
            if (c is { IsQuick: false, Hunt: null } && At(_places?.Finish ?? "", _places?.FinLat, _places?.FinLon))
            {
                _state = "landed"; _end = t;
                // the gates not flown by the finish are missed
                for (var j = Array.IndexOf(_gateState, 0); j >= 0; j = Array.IndexOf(_gateState, 0)) Miss(c, j, t);
                Change();
            }
            else _touchedAway = true;
        }
    }

    /// <summary>The landing the recorder measured.</summary>
    public void Landed(double fpm, double g, double kias, double? lat, double? lon)
    {
        lock (_gate)
        {
            if (_def is not { } c || !double.IsFinite(fpm)) return;
            _fpm = (int)Math.Round(Math.Abs(fpm));
            if (_state == "landed") Landing(c);
            Change();
        }
    }

    /// <summary>The landing's own rules and, on a points card, the points its rate earns; once a leg.</summary>
    private void Landing(ChallengeDef c)
    {
        if (_landingDone || _fpm is not { } fpm) return;
        _landingDone = true;
        for (var i = 0; i < c.Rules.Count; i++)
            if (c.Rules[i] is { What: "fpm", When: "land" or "any" } r && fpm > r.N) Charge(c, i, _end ?? DateTime.UtcNow);
        if (c.How == "points" && (c.Bands ?? []).FirstOrDefault(b => fpm <= b.Upto) is { } band)
        {
            _bandPoints = band.Points;
            Pop($"{(band.Points >= 0 ? "+" : "")}{band.Points} {(Math.Abs(band.Points) == 1 ? "point" : "points")}  ·  Landing {fpm:N0} fpm");
        }
    }

    public void Bounced()
    {
        lock (_gate)
        {
            if (_def is not { } c || _state != "landed") return;
            for (var i = 0; i < c.Rules.Count; i++)
                if (c.Rules[i].What == "bounce") Charge(c, i, _end ?? DateTime.UtcNow);
        }
    }

    /// <summary>The landing roll is over: at the finish the leg is done; away from it, it is out.</summary>
    public void RolledOut(int? score, DateTime t)
    {
        lock (_gate)
        {
            if (_def is not { } c) return;
            if (_state == "landed") { Landing(c); Final(t); }
            else if (_state == "flying" && _touchedAway)
            {
                if (c.Hunt is not null) { _end = t; Final(t); }
                else if (_rally is { } rally)
                {
                    // a rally landed is over: the checkpoints not reached are missed
                    foreach (var r in rally.Finish()) Checkpoint(c, rally, r, t);
                    _end = t; Final(t);
                }
                else Out(c.IsQuick ? "landed before the finish arch" : $"landed away from the finish{(c.Finish.Length > 0 ? " " + c.Finish : "")}", t);
            }
            _touchedAway = false;
        }
    }

    public void Crash()
    {
        lock (_gate) if (_state is "flying" or "landed" or "pending") Out("crashed", DateTime.UtcNow, true);
    }

    /// <summary>A pause holds a rally's clock; any other clock keeps running.</summary>
    public void SimPaused(bool on, DateTime t)
    {
        lock (_gate)
        {
            if (on) { _pausedAt ??= t; return; }
            if (_pausedAt is { } at) _rally?.Hold(t - at);
            _pausedAt = null;
        }
    }

    /// <summary>The flight has ended: the next one must be seen taking off.</summary>
    public void ForgetTakeOff()
    {
        lock (_gate) { _air = null; _prev = null; }
    }

    /// <summary>The pilot is in the aircraft again: a leg not yet done starts clean. True when it did.</summary>
    public bool Reseat()
    {
        lock (_gate)
        {
            if (_def is null || _state == "final" || _state == "out" && !FlyAgainOuts.Contains(_why) || _held is not null) return false;
            var spectating = _spectating;
            Fresh();
            _spectating = spectating;
            Change();
            return true;
        }
    }

    /// <summary>The pilot is out of the aircraft: a leg in the air is out after a short grace.</summary>
    public void LeftAircraft(DateTime t)
    {
        lock (_gate)
        {
            if (_state is not ("flying" or "landed")) { _leftSince = null; return; }
            _leftSince ??= t;
            if ((t - _leftSince.Value).TotalSeconds >= LeftGraceS) Out(LeftWhy, t);
        }
    }

    /// <summary>The leg in the air right now, to carry across a restart, or null.</summary>
    public InAir? InAirNow(DateTime now)
    {
        lock (_gate)
            return _def is { } c && _state == "flying" && _clock is { } since ? new InAir(c.Id, since, _gateState.Count(g => g != 0)) : null;
    }

    /// <summary>Takes on this pilot's own score as the relay kept it, once a leg: a result already in
    /// stays, and a leg that was in the air carries on. True when it was taken on.</summary>
    public bool Adopt(ChallengeScore mine, InAir? leg, DateTime now)
    {
        lock (_gate)
        {
            if (_def is not { } c || mine.Id != c.Id || _adopted == c.Id) return false;
            // not known to be in the air yet: asked again on the next tick
            if (mine.State == "flying" && _air is null) return false;
            _adopted = c.Id;
            if (_state is not ("ready" or "watching" or "pending") || _spectating) return false;
            if (mine.State is "final" or "out")
            {
                _held = mine; _state = mine.State; _why = mine.Why;
                Change();
                return true;
            }
            if (mine.State != "flying" || _air != true || leg is not null && leg.Id != c.Id) return false;
            _clock = leg?.Since ?? (mine.FlownS is { } f ? mine.Got.AddSeconds(-f) : now);
            _state = "flying"; _why = "";
            foreach (var l in mine.Lost) Lose(c, l.Text, l.Cost, l.At);
            var flown = Math.Min(_gateState.Length, leg?.Gates ?? (mine.Splits?.Count(s => s is not null) ?? 0) + (_quick ? 1 : 0));
            for (var i = 0; i < flown; i++) _gateState[i] = 1;
            if (_quick && _gateState.Length > 0) _gateState[0] = 1;
            Pop("BACK IN  ·  the leg carries on from where it was");
            Change();
            return true;
        }
    }

    /// <summary>Watch only: a pilot the leg isn't for.</summary>
    public void Spectate(string why)
    {
        lock (_gate)
        {
            if (_def is null || _spectating && _why == why) return;
            _spectating = true; _state = "watching"; _why = why;
            Change();
        }
    }

    /// <summary>A relay lap's baton: passed, or whom it waits for.</summary>
    public void Baton(bool passed, string waiting, DateTime now)
    {
        lock (_gate)
        {
            if (_def is null || passed == _batonPassed && waiting == _waiting) return;
            _batonPassed = passed; _waiting = passed ? "" : waiting;
            if (passed && _state == "pending") { _state = "ready"; Pop("BATON  ·  it's yours: through the start arch"); }
            else if (!passed && _state == "ready") { _state = "pending"; Pop($"RELAY  ·  wait by the start arch for {waiting}"); }
            Change();
        }
    }

    /// <summary>A hunt ends when its minutes are up.</summary>
    public void HuntClockTick(DateTime now)
    {
        lock (_gate)
        {
            if (_def?.Hunt is not { } h || _state != "flying" || _clock is not { } start || now < start.AddMinutes(h.Minutes)) return;
            _end = start.AddMinutes(h.Minutes);
            Final(now);
        }
    }

    /// <summary>This pilot's finds on the hunt with this id: each treasure's stamp, and whether it is scored.</summary>
    public (IReadOnlyList<DateTime?> Stamps, bool Scored)? HuntFinds(string id)
    {
        lock (_gate) return _def is { Hunt: not null } c && c.Id == id ? (_finds.ToArray(), _state == "final") : null;
    }

    /// <summary>The race clock while one runs, or null.</summary>
    public RaceClock? Clock()
    {
        lock (_gate)
        {
            if (_def is not { } c || _state != "flying" || _clock is not { } start || c.Hunt is not null) return null;
            if (c.How != "time" && _rally is null && _course.Count == 0) return null;
            RallyNow? rally = null;
            if (_rally is { } r && _v is { } v && r.HintAt(DateTime.UtcNow, v.Lat, v.Lon, v.Gs) is { } hint)
            {
                var cp = QuickRally.Checkpoints(c)[hint.Next];
                rally = new RallyNow(hint.Next, r.Count - 1, hint.OffS, hint.NeededKt, cp.Lat, cp.Lon);
            }
            return new RaceClock(start, Strip(), rally);
        }
    }

    /// <summary>A hunt's clock while it runs, or null.</summary>
    public HuntClockNow? HuntClock()
    {
        lock (_gate)
            return _def?.Hunt is { } h && _state == "flying" && _clock is { } start
                ? new HuntClockNow(start.AddMinutes(h.Minutes), _finds.Count(f => f is not null), h.Treasures.Count, [.. _finds.Select(f => f is null ? 0 : 1)])
                : null;
    }

    /// <summary>What the leg flies to next: its next gate or checkpoint, or a hunt's nearest treasure.</summary>
    public RaceGate? NextGate
    {
        get
        {
            lock (_gate)
            {
                if (_def is not { } c || _state is not ("flying" or "ready" or "pending")) return null;
                if (c.Hunt is { } h && _v is { } v)
                {
                    var i = HuntPlan.Nearest(h, [.. _finds.Select(f => f is not null)], v.Lat, v.Lon);
                    return i < 0 ? null : new RaceGate(h.Treasures[i].Name is { Length: > 0 } n ? n : $"Treasure {i + 1}", h.Treasures[i].Lat, h.Treasures[i].Lon, double.NaN);
                }
                if (_rally is { Next: >= 0 } r)
                {
                    var cp = QuickRally.Checkpoints(c)[r.Next];
                    return new RaceGate(r.Next == 0 ? "Start arch" : $"Checkpoint {r.Next} of {r.Count - 1}", cp.Lat, cp.Lon, double.NaN);
                }
                var next = Array.IndexOf(_gateState, 0);
                return next < 0 ? null : new RaceGate(GateName(next), _course[next].Lat, _course[next].Lon, double.NaN);
            }
        }
    }

    /// <summary>The cards to show since last asked.</summary>
    public IReadOnlyList<string> TakeFresh()
    {
        lock (_gate) { var f = _fresh.ToArray(); _fresh.Clear(); return f; }
    }

    /// <summary>A new flat-out reading of the aircraft's speed since last asked, or null.</summary>
    public double? TakeReading()
    {
        lock (_gate)
        {
            if (_reading is not { } r || _taken is { } t && Math.Abs(r - t) < 1) return null;
            _taken = r;
            return r;
        }
    }

    /// <summary>The par a race is being balanced against, once a leg, or null.</summary>
    public string? TakeParLine()
    {
        lock (_gate) { var l = _parLine; _parLine = ""; return l; }
    }

    public Now? Snapshot(DateTime now)
    {
        lock (_gate)
        {
            if (_def is not { } c) return null;
            if (_held is { } h)
                return new Now(c.Id, h.State, h.Why, h.Points, h.Ms, h.FlownS, 0, h.Lost, [], _fpm, _crashed, "", h.Bms, h.ParKt,
                    h.ParFrom, h.Found, "", h.Splits, h.OffS, null, "");
            double? flown = _clock is { } s ? Math.Round(((_end ?? now) - s).TotalSeconds, 3) : null;
            var done = _state is "final" or "landed";
            long? ms = c.How == "time" && done && flown is { } f ? (long)Math.Round((f + _addedS) * 1000) : null;
            int? points = c.Hunt is { } hunt ? HuntPlan.WorthFound(hunt, [.. _finds.Select(x => x is not null)])
                : c.How == "points" && _clock is not null ? (int)Math.Round(c.Base - _pointsLost - (_rally?.PointsLost ?? 0) + _bandPoints) : null;
            long? bms = null;
            int? parKt = _par is { } par ? (int)Math.Round(par.Kt) : null;
            var parFrom = _par?.From ?? "";
            if (ms is { } m && c.Balanced && flown is > 0)
            {
                var b = RacePar.Balance(m / 1000.0, CourseNm(c) / (flown.Value / 3600), _par);
                (bms, parKt, parFrom) = ((long)Math.Round(b.BalancedS * 1000), (int)b.ParKt, b.From);
            }
            var arches = !_quick ? "" : _clock is null ? "waiting" : _state == "flying" ? "running" : "done";
            if (_rally is not null && _clock is not null) arches = _state == "flying" ? "running" : "done";
            double? left = _state == "flying" && _v is { } v && _places is { } pl && double.IsFinite(pl.FinLat)
                ? Math.Round(LandingTargetMath.Nm(v.Lat, v.Lon, pl.FinLat, pl.FinLon), 1) : null;
            var breaking = c.Rules.Select((r, i) => (r, i)).Where(x => x.i < _runs.Length && _runs[x.i].Since is not null)
                .Select(x => Challenges.BriefOf(x.r, c.How).Title).ToArray();
            var next = Array.IndexOf(_gateState, 0);
            return new Now(c.Id, _state, _why, points, ms, flown, _addedS, [.. _lost], breaking, _fpm, _crashed, arches,
                bms, parKt, parFrom, c.Hunt is null ? null : _finds.Count(x => x is not null), _state == "pending" ? _waiting : "",
                _splits.Length > 0 ? [.. _splits] : null, _rally is { } rc && _clock is not null ? rc.TotalOffS : null, left,
                next < 0 ? "" : GateName(next));
        }
    }

    // ---- the leg's course and clock ----

    private void Fresh()
    {
        _state = _def is null ? "" : _air == true && _def is { IsQuick: false, Hunt: null } ? "watching" : "ready";
        _why = ""; _waiting = ""; _adopted = ""; _held = null;
        _clock = _end = _leftSince = _rateSince = null;
        _crashed = _touchedAway = _spectating = _noGatesSaid = _landingDone = false;
        _batonPassed = true;
        _fpm = null;
        _lost.Clear(); _addedS = _pointsLost = _bandPoints = 0;
        _runs = _def is null ? [] : [.. _def.Rules.Select(_ => new Run())];
        _finds = _def?.Hunt is { } h ? new DateTime?[h.Treasures.Count] : [];
        _par = null; _parLine = ""; _type = "";
        _energy.Clear(); _readings.Clear(); _reading = _taken = null;
        if (_def is { } c) Course(c);
        else { _course = []; _gateState = []; _splits = []; _rally = null; _quick = false; }
        // a hunt set while in the air runs from now
        if (_def?.Hunt is not null && _air == true) { _clock = DateTime.UtcNow; _state = "flying"; }
    }

    /// <summary>The gates the leg is flown through: a quick course's own, else the ones between its airports.</summary>
    private void Course(ChallengeDef c)
    {
        _rally = c.IsRally && QuickRally.Checkpoints(c) is { Count: >= 2 } cps ? new RallyClock.Tracker(cps, lookAhead: QuickRally.LookAhead) : null;
        _quick = c.IsQuick && _rally is null;
        _course = [];
        if (_quick)
        {
            var p = c.Course!;
            for (var i = 0; i < p.Count; i++)
            {
                var a = p[Math.Max(0, i - 1)]; var b = p[Math.Min(p.Count - 1, i + 1)];
                var kind = i == 0 ? "start" : i == p.Count - 1 ? "finish" : "towers";
                var size = RouteMarkers.GateSize(kind)!.Value;
                _course.Add(new Gate(kind, p[i].Lat, p[i].Lon, LandingTargetMath.Bearing(a.Lat, a.Lon, b.Lat, b.Lon), size.Width, size.Height, ""));
            }
        }
        else if (_rally is null && c.Hunt is null && _places is { } pl) _course = [.. pl.Gates];
        _gateState = new int[_course.Count];
        _splits = _quick ? new long?[Math.Max(0, _course.Count - 1)] : _rally is { } r ? new long?[r.Count - 1] : [];
    }

    private void TakeOff(ChallengeDef c, DateTime t)
    {
        if (_state == "watching" && !_spectating) _state = "ready";
        if (_state == "landed") { _state = "flying"; _end = null; Change(); return; }
        _touchedAway = false;
        if (_state != "ready" || _quick || _rally is not null) return;
        if (c.Hunt is null && _places is { } p && double.IsFinite(p.FromLat)
            && !At(p.Start, p.FromLat, p.FromLon, c.Forgive ? ForgiveNm : StartNm))
        {
            Pop($"NOT COUNTED  ·  this leg starts with a take-off from {(p.Start.Length > 0 ? p.Start : "its start")}");
            return;
        }
        StartClock(c, t);
        if (c.Hunt is null && _course.Count == 0 && c.Rules.Any(r => r.What == "gates") && !_noGatesSaid)
        {
            _noGatesSaid = true;
            if (NoGates?.Invoke() is { Length: > 0 } note) Pop(note);
        }
    }

    private void StartClock(ChallengeDef c, DateTime t)
    {
        _clock = t; _end = null; _state = "flying"; _why = "";
        if (c.How == "time" && AircraftNow?.Invoke() is { } ac)
        {
            (_par, _type) = (ac.Par, ac.Type.Length > 0 ? ac.Type : ac.Title);
            if (_par is { } par) _parLine = $"race par: {_type} at {par.Kt:0} kt, from {par.From}";
        }
        if (c.How == "time" || _rally is not null) RaceClockStarted?.Invoke();
        Change();
    }

    /// <summary>Every gate or checkpoint the last stretch of flying went through.</summary>
    private void Crossings(ChallengeDef c, double lat0, double lon0, SimInstruments v, DateTime t)
    {
        if (_rally is { } rally && _state is "ready" or "pending" or "flying")
        {
            foreach (var r in rally.Feed(v.Lat, v.Lon, t)) Checkpoint(c, rally, r, t);
            return;
        }
        if (_course.Count == 0 || _state is not ("ready" or "pending" or "flying") || !_quick && _state != "flying") return;
        for (var i = Array.IndexOf(_gateState, 0); i >= 0 && i < _course.Count; i++)
        {
            if (_gateState[i] != 0) continue;
            var g = _course[i];
            var ground = GateGround?.Invoke(g) is { } gr && double.IsFinite(v.Alt) ? v.Alt - gr : v.Agl;
            var cross = Crossing(g, lat0, lon0, v.Lat, v.Lon, ground);
            if (cross == 0) continue;
            if (_quick && i == 0)
            {
                if (cross == 2) { Pop("START ARCH MISSED  ·  go round and fly through it"); return; }
                _gateState[0] = 1;
                if (!_batonPassed) Lose(c, "Through the start arch before the baton", RelayTeams.EarlyTakeOffMs / 1000.0, "0:00");
                StartClock(c, t);
                Pop("START ARCH  ·  the clock is running");
                return;
            }
            if (_quick && _clock is null) return;
            if (_quick && i == _course.Count - 1 && cross == 2) { Pop("FINISH ARCH MISSED  ·  go round and fly through it"); return; }
            // a gate flown passes every gate still ahead of it as missed
            for (var j = Array.IndexOf(_gateState, 0); j < i; j++) Miss(c, j, t);
            if (cross == 2) { Miss(c, i, t); continue; }
            _gateState[i] = 1;
            if (_clock is { } s && Split(i) is { } k && k < _splits.Length) _splits[k] = (long)(t - s).TotalMilliseconds;
            var clock = _clock is { } st ? Challenges.Clock((long)(t - st).TotalMilliseconds, false) : "";
            if (_quick && i == _course.Count - 1)
            {
                _end = t;
                Pop($"FINISH ARCH  ·  {clock}");
                Final(t);
                return;
            }
            Pop($"GATE {GateNumber(i)} OF {GateCount()}{(clock.Length > 0 ? "  ·  " + clock : "")}");
            Change();
        }
    }

    private void Miss(ChallengeDef c, int i, DateTime t)
    {
        _gateState[i] = 2;
        var gates = c.Rules.Select((r, n) => (r, n)).FirstOrDefault(x => x.r.What == "gates");
        var name = _course[i].Kind == "start" ? "the start arch" : _course[i].Kind == "finish" ? "the finish arch" : $"gate {GateNumber(i)} of {GateCount()}";
        if (gates.r is not null && Charge(c, gates.n, t, "Missed " + name) is { } cost) Pop($"{cost}  ·  Missed {name}");
        else Pop($"Missed {name}");
        Change();
    }

    private void Checkpoint(ChallengeDef c, RallyClock.Tracker rally, RallyClock.Result r, DateTime t)
    {
        var of = rally.Count - 1;
        if (r.Status == RallyClock.Status.Passed && r.OffS is null)
        {
            StartClock(c, t);
            Pop("RALLY START  ·  the clock is running");
        }
        else if (r.Index > 0)
        {
            if (_clock is { } s && r.Status == RallyClock.Status.Passed) _splits[r.Index - 1] = (long)(t - s).TotalMilliseconds;
            var at = _clock is { } st ? Challenges.Clock((long)(t - st).TotalMilliseconds, false) : "";
            var lost = r.Lost > 0 ? $"  ·  −{r.Lost} {(r.Lost == 1 ? "point" : "points")}" : "";
            if (r.Lost > 0) _lost.Add(new ChallengeLost($"Checkpoint {r.Index}: {r.Why}", r.Lost, at));
            Pop(r.Status == RallyClock.Status.Missed
                ? $"MISSED CHECKPOINT {r.Index} OF {of}{lost}"
                : $"CHECKPOINT {r.Index} OF {of}  ·  {QuickRally.OffWords(r.OffS ?? 0)}{lost}");
        }
        Change();
        if (rally.Done && _state == "flying") { _end = t; Final(t); }
    }

    /// <summary>A hunt's treasures found on the last reading.</summary>
    private void Finds(ChallengeDef c, SimInstruments v, DateTime t)
    {
        if (c.Hunt is not { } h) return;
        for (var i = 0; i < h.Treasures.Count; i++)
        {
            if (_finds[i] is not null || !HuntPlan.Found(h.Treasures[i], v.Lat, v.Lon, v.Agl)) continue;
            _finds[i] = t;
            var w = h.Treasures[i].Worth;
            Pop($"TREASURE FOUND  ·  {(h.Treasures[i].Name is { Length: > 0 } n ? n : $"treasure {i + 1}")}  ·  +{w} {(w == 1 ? "point" : "points")}");
            Change();
        }
    }

    /// <summary>The card's rules read in the air: height, speed and stall.</summary>
    private void Rules(ChallengeDef c, SimInstruments v, DateTime t)
    {
        for (var i = 0; i < c.Rules.Count; i++)
        {
            var r = c.Rules[i];
            if (r.When == "land" || r.When == "air" && v.OnGround) { _runs[i].Since = null; _runs[i].On = false; continue; }
            bool? broken = r.What switch
            {
                "alt" => double.IsFinite(v.Alt) && (r.Is == "under" ? v.Alt > r.N : v.Alt < r.N),
                "spd" => double.IsFinite(v.Ias) && (r.Is == "under" ? v.Ias > r.N : v.Ias < r.N),
                "stall" => v.Stall,
                _ => null,
            };
            if (broken is not { } b) continue;
            var run = _runs[i];
            if (!b) { if (run.Since is not null) Change(); run.Since = null; run.On = false; continue; }
            if (run.Since is null) Change();
            run.Since ??= t;
            var held = (t - run.Since.Value).TotalSeconds - r.Wn;
            if (held < 0) continue;
            if (r.Cost == "past")
            {
                // a point (or a second) for every step past the margin, on one line a stretch
                if (!run.On) { run.On = true; run.Entry = -1; run.Stretch = 0; }
                var owed = Math.Floor(held / (r.Step > 0 ? r.Step : 1)) + 1 - run.Stretch;
                if (owed >= 1) { run.Stretch += owed; Charge(c, i, t, null, owed); }
            }
            else if (!run.On) { run.On = true; Charge(c, i, t); }
        }
    }

    /// <summary>Charges a broken rule what it costs; its words, or null when it cost nothing.</summary>
    private string? Charge(ChallengeDef c, int i, DateTime t, string? text = null, double past = 0)
    {
        var r = c.Rules[i]; var run = _runs[i];
        text ??= Challenges.BriefOf(r, c.How).Title;
        if (r.Cost == "none") return null;
        if (r.Cost == "out") { Out(text.ToLowerInvariant(), t); return null; }
        var each = r.Cost.EndsWith("each", StringComparison.Ordinal);
        if (r.Cost != "past" && (!each && run.Times > 0 || r.Cn > 0 && run.Times >= r.Cn)) return null;
        var n = r.Cost == "past" ? past : double.Parse(new string(r.Cost.Where(char.IsAsciiDigit).ToArray()), CultureInfo.InvariantCulture);
        if (r.Cs > 0) n = Math.Min(n, r.Cs - run.Cost);
        if (n <= 0) return null;
        run.Times++; run.Cost += n;
        var time = r.Cost.StartsWith('t') || r.Cost == "past" && c.How == "time";
        var at = _clock is { } s ? Challenges.Clock((long)(t - s).TotalMilliseconds, false) : "";
        if (r.Cost == "past" && run.Entry >= 0)
        {
            // one line for a stretch past the margin, growing while it lasts
            _lost[run.Entry] = _lost[run.Entry] with { Cost = _lost[run.Entry].Cost + n };
            if (time) _addedS += n; else _pointsLost += n;
            Change();
            return null;
        }
        Lose(c, text, n, at, time);
        if (r.Cost == "past") run.Entry = _lost.Count - 1;
        var words = time ? $"+{n:0} s" : $"-{n:0} {(n == 1 ? "point" : "points")}";
        if (!text.StartsWith("Missed ", StringComparison.Ordinal)) Pop($"{words}  ·  {text}");
        return words;
    }

    private void Lose(ChallengeDef c, string text, double cost, string at, bool? time = null)
    {
        _lost.Add(new ChallengeLost(text, cost, at));
        if (time ?? c.How == "time") _addedS += cost; else _pointsLost += cost;
        Change();
    }

    private void Final(DateTime t)
    {
        if (_state is "final" or "out") return;
        _end ??= t;
        _state = "final";
        Change();
    }

    private void Out(string why, DateTime t, bool crashed = false)
    {
        if (_state is "final" or "out" or "" || _spectating) return;
        _crashed |= crashed;
        _state = "out"; _why = why; _end ??= t;
        Pop("OUT OF THE CHALLENGE  ·  " + why);
        Change();
    }

    private void Change() => _rev++;
    private void Pop(string text) => _fresh.Add(text);

    /// <summary>The flat-out readings a race keeps of the aircraft, for its par.</summary>
    private void Reading(SimInstruments v, DateTime t)
    {
        if (_def is not { How: "time" } c || _state != "flying") return;
        var settled = _energy.Add(t, v.Tas, v.Alt, EnergySpeed.FullPower(v));
        if ((t - _sampledAt).TotalSeconds >= 1) { _sampledAt = t; RaceSamples.Sample(v, t, c.Id, _type, _state, _clock is not null, settled); }
        if (settled is not { } kt) return;
        _readings.Add(kt);
        _reading = _readings.Top;
    }

    /// <summary>Whether a point is at an airport: what the host knows, else within the distance.</summary>
    private bool At(string code, double? lat, double? lon, double nm = StartNm)
    {
        if (_v is not { } v || !double.IsFinite(v.Lat)) return false;
        if (code.Length > 0 && IsAt?.Invoke(v.Lat, v.Lon, code) is { } known) return known;
        return lat is { } la && lon is { } lo && double.IsFinite(la) && LandingTargetMath.Nm(v.Lat, v.Lon, la, lo) <= nm;
    }

    private double CourseNm(ChallengeDef c) => c.Course is { Count: >= 2 } p ? QuickCourse.LapNm(p)
        : _places is { } pl && double.IsFinite(pl.FromLat) && double.IsFinite(pl.FinLat) ? LandingTargetMath.Nm(pl.FromLat, pl.FromLon, pl.FinLat, pl.FinLon) : double.NaN;

    /// <summary>The strip: one mark a gate after the start arch, or a checkpoint after the first.</summary>
    private int[] Strip()
    {
        if (_rally is { } r)
            return [.. Enumerable.Range(1, r.Count - 1).Select(i => r.StatusOf(i) switch { RallyClock.Status.Passed => 1, RallyClock.Status.Missed => 2, _ => 0 })];
        return [.. _gateState.Skip(_quick ? 1 : 0)];
    }

    private int? Split(int i) => _quick ? i - 1 : null;
    private int GateNumber(int i) => _quick ? i : i + 1;
    private int GateCount() => _quick ? _course.Count - 1 : _course.Count;
    private string GateName(int i) => _course[i].Kind == "start" && (_quick || i == 0) ? "Start arch"
        : _course[i].Kind == "finish" ? "Finish arch" : $"Gate {GateNumber(i)} of {GateCount()}";

    // ---- geometry ----

    /// <summary>A point in a gate's own frame, in metres: forward along the way it faces, and right of it.</summary>
    public static (double Fwd, double Right) GateFrame(Gate g, double lat, double lon) =>
        RallyClock.Frame(new RallyClock.Checkpoint(g.Lat, g.Lon, g.Hdg, 0, 0), lat, lon);

    /// <summary>Whether the stretch from one point to the next went through the gate's opening, the
    /// way it faces, at a height above its ground (feet, NaN when unknown) under its top.</summary>
    public static bool FlewThrough(Gate g, double lat0, double lon0, double lat, double lon, double ground) =>
        Crossing(g, lat0, lon0, lat, lon, ground) == 1;

    /// <summary>0: the stretch didn't cross the gate's line near it; 1: through the opening; 2: past it, wide or high.</summary>
    private static int Crossing(Gate g, double lat0, double lon0, double lat, double lon, double ground)
    {
        var (f0, r0) = GateFrame(g, lat0, lon0);
        var (f1, r1) = GateFrame(g, lat, lon);
        if (!(f0 < 0 && f1 >= 0)) return 0;
        var across = Math.Abs(r0 + (r1 - r0) * (-f0 / (f1 - f0)));
        // a crossing a mile out along the line is not at this gate at all
        if (across > 1852) return 0;
        var high = g.Height > 0 && double.IsFinite(ground) && ground > g.Height;
        return across <= (g.Width > 0 ? g.Width : 60) && !high ? 1 : 2;
    }

    /// <summary>Whether the aircraft is lined up on one of the runway ends (threshold, heading, length):
    /// heading along it, and coming at its threshold down its centreline.</summary>
    public static bool LinedUp(IReadOnlyList<(double Lat, double Lon, double Heading, double Length)> ends, double lat, double lon, double hdg)
    {
        static double Off(double a, double b) => Math.Abs((a - b + 540) % 360 - 180);
        foreach (var e in ends)
        {
            if (!double.IsFinite(hdg) || Off(hdg, e.Heading) > 30) continue;
            var d = LandingTargetMath.Nm(lat, lon, e.Lat, e.Lon);
            if (d < 0.3 || Off(LandingTargetMath.Bearing(lat, lon, e.Lat, e.Lon), e.Heading) <= 10) return true;
        }
        return false;
    }

    /// <summary>Where on a runway a touchdown was, in feet: across its centreline (right positive) and
    /// along it from the threshold landed over; null when it was on none of them.</summary>
    public static (double x, double y)? Spot(IEnumerable<(double Lat1, double Lon1, double Lat2, double Lon2)> runways, double lat, double lon, double hdgTrue)
    {
        (double x, double y)? best = null;
        foreach (var (a1, o1, a2, o2) in runways)
        {
            var brg = Geo.Bearing(a1, o1, a2, o2);
            var off = Math.Abs((hdgTrue - brg + 540) % 360 - 180);
            if (off > 45 && off < 135) continue;
            var rw = off <= 45 ? new RunwayGeo(a1, o1, a2, o2) : new RunwayGeo(a2, o2, a1, o1);
            var (along, across, len) = LandingScore.AlongAcross(rw, lat, lon);
            if (len <= 0 || along < -200 || along > len + 200 || Math.Abs(across) > 300) continue;
            if (best is null || Math.Abs(across) < Math.Abs(best.Value.x)) best = (across, along);
        }
        return best;
    }
}
