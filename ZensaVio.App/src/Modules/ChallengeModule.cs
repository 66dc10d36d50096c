using System;
using System.Collections.Generic;
using System.Linq;
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// Group challenge legs, each tracked by its own leg id.
public sealed partial class ChallengeModule
{
    private readonly GroupService _group;
    private readonly SimService _sim;
    private readonly Action<string, object> _post;
    private readonly Action<string, string> _log;
    private readonly Func<string, (double lat, double lon)?> _place;

    private volatile string _movedTo = "";
    private ChallengeView? _view;
    private readonly ChallengeTracker _tracker = new();

    public ChallengeTracker.InAir CarriedLeg { get; set; }

    /// What the sim says right now.
    public ChallengeTracker.InAir InAirNow() => _tracker.InAirNow(DateTime.UtcNow);

    // What the host put a leg our way, keyed by leg id.
    private readonly Dictionary<string, bool> _answers = new(StringComparer.Ordinal);

    private readonly ChallengeStore? _store;

    private ChallengeView? _recordView;
    private bool _perLeg;

    private int _sentRev = -1;
    private string _postedKey = "";
    private DateTime _sentAt = DateTime.MinValue;

    private string _seenId = "";
    private DateTime _seenAt = DateTime.MinValue;

    private string _answerSent = "";
    private string _picked = "";
    private (object? d, string k)? _held;
    private volatile bool _reseated;

    private string _tripId = "";
    private int _leg = -1;

    // Each leg's result, keyed by leg id, so every leg of a trip keeps its own.
    private readonly Dictionary<string, ChallengeTracker.Now> _legDone = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ChallengeView> _doneViews = new();
    private readonly List<string> _legPicks = new();

    /// Carries the leg on past a move (see Carry).
    private DateTime _carryUntil = DateTime.MinValue;

    private string _flightCode = "";
    private string _noticedTrip = "";
    private string _wrongFieldSaid = "";
    private DateTime _wrongFieldLookAt = DateTime.MinValue;
    private readonly HashSet<string> _countedNoted = new(StringComparer.Ordinal);

    private DateTime? _flightSince;
    public const double NoCameraSeatS = 15;

    public ChallengeModule(GroupService group, SimService sim, Action<string, object> post, Action<string, string> log,
        Func<string, (double lat, double lon)?> place, ChallengeStore? store = null)
    {
        _group = group;
        _sim = sim;
        _post = post;
        _log = log;
        _place = place;
        _store = store;
        if (_store is not null) _store.Log += (level, text) => _log(level, text);
        _sim.Instruments += v =>
        {
            // Readings are only fed to the tracker once the pilot is seated; samples from before
            // that are dropped, not queued.
            if (Seated(DateTime.UtcNow)) _tracker.Sample(v, DateTime.UtcNow);
        };
        _sim.GroundChanged += on =>
        {
            // Ground changes are gated the same way as readings, so a touch-down seen before
            // seating is never given to the tracker.
            if (Seated(DateTime.UtcNow)) _tracker.Ground(on, DateTime.UtcNow);
        };
        _sim.InFlightChanged += on =>
        {
            // Leaving flight resets the seat, the flight clock and the take-off record, so the
            // next flight has to seat again and take off again before readings count.
            if (!on)
            {
                _seated = false;
                _flightSince = null;
                _tracker.ForgetTakeOff();
                return;
            }
            // ??= keeps the first time flight began, so repeated true events never push the
            // no-camera seat timer forward.
            _flightSince ??= DateTime.UtcNow;
        };
        _sim.Crashed += () => _tracker.Crash();
        _sim.PausedChanged += on => _tracker.SimPaused(on, DateTime.UtcNow);
        _group.Reseated += () => _reseated = true;
        _group.CodeChanged += (from, to) => _movedTo = to;
        _group.ChallengeNumberReply += OnNumberReply;
        WireRaces();
        _group.Moved += (from, to) =>
        {
            // A move keeps the leg alive for CarrySeconds from now, e.g. a move at 12:00:00
            // carries until 12:01:30.
            Carry(DateTime.UtcNow);
            _log("info", $"group: moving from {from} to {to}: the challenge leg carries on");
        };
    }

    public (string, bool)? Counted { get; private set; }

    public static (string, bool) CountedWords(ChallengeDef trip, ChallengeDef leg, IReadOnlyList<ChallengeDef> legs,
        ChallengeTracker.Now? me, bool optedOut)
    {
        // FindIndex gives -1 when the leg is not in the list, so n becomes 0 and no "LEG n OF m"
        // text is shown; an empty list also gives 0.
        var n = legs.Count > 0 ? legs.ToList().FindIndex(l => l.Id == leg.Id) + 1 : 0;
        var of = n > 0 ? $"LEG {n} OF {legs.Count}" : "";
        var on = of.Length > 0 ? " ON " + of : "";
        // Opting out is checked first, so it wins over any tracker state, and its text never
        // carries the leg position.
        if (optedOut) return ("NOT COUNTED  ·  TAKE PART IN CHALLENGES IS OFF", false);
        if (me?.State == "watching")
            return ("NOT COUNTED" + on + "  ·  YOU JOINED IN THE AIR  ·  COUNTS FROM YOUR NEXT TAKE-OFF", false);
        if (me?.State == "out")
            return ("NOT COUNTED" + on + "  ·  " + (me.Why.Length > 0 ? me.Why.ToUpperInvariant() : "OUT OF THIS LEG"), false);
        // Empty parts are dropped before joining, so a trip with no legs reads "COUNTED  ·  NAME"
        // with no trailing separator.
        return (string.Join("  ·  ", new[] { "COUNTED", trip.Name.ToUpperInvariant(), of }.Where(x => x.Length > 0)), true);
    }

    /// <summary>
    /// Each call restarts the window from the given time instead of extending the old one.
    /// </summary>
    public void Carry(DateTime now) => _carryUntil = now.AddSeconds(CarrySeconds);

    public ChallengeTracker Tracker => _tracker;

    private bool Seated(DateTime now)
    {
        // Once seated, this stays true until the sim reports leaving flight, so the camera is not
        // checked again while flying.
        if (_seated) return true;
        if (_sim.InFlight) _flightSince ??= now;
        // A sim that cannot say where its camera is counts as seated after a while in flight.
        var seat = _sim.CameraKnown
            ? _sim.CameraInAircraft
            : _sim.InFlight && _flightSince is { } s0 && (now - s0).TotalSeconds >= NoCameraSeatS;
        // With a known camera the seat follows it directly; with an unknown one, flight must have
        // run for NoCameraSeatS, e.g. flight from 10:00:00 seats at 10:00:15.
        if (!seat) return false;
        _seated = true;
        // Seating happens once per flight, so the tracker's reseat and this log line come only on
        // the first seated call.
        if (_tracker.Reseat()) _log("info", "group: in the aircraft: the challenge leg starts clean from here");
        return true;
    }
    private volatile bool _seated;
    private DateTime _flightJoinedAt = DateTime.MinValue;
    private bool _flightOptedOut;
    private const double JoinCardS = 10;

    public Action<SoloRun, int, ChallengeTracker.Now>? SeriesLeg { get; set; }
    public SoloRun? Solo { get; set; }
    public Action<SoloRun, ChallengeTracker.Now>? SoloFinished { get; set; }
    public Action<string>? Popup { get; set; }
    public Func<string, (bool known, bool eligible, IReadOnlyList<string> ask)>? AirportCheck { get; set; }
    public Func<double, double, string, bool?>? AtAirport { get; set; }

    public void Landed(double fpm, double g, double kias, (double lat, double lon)? spot) =>
        _tracker.Landed(fpm, g, kias, spot?.lat, spot?.lon);

    public void Bounced() => _tracker.Bounced();

    public void RolledOut(int? score) => _tracker.RolledOut(score, DateTime.UtcNow);

    private bool SoloSend(ChallengeTracker.Now me)
    {
        if (Solo is { Done: false, Series: not null } run)
        {
            IReadOnlyList<ChallengeDef> legs = run.Legs.Count > 0 ? run.Legs : new[] { run.Def };
            var i = legs.ToList().FindIndex(l => l.Id == me.Id);
            var flyAgain = me.State == "out" && ChallengeTracker.FlyAgainOuts.Contains(me.Why);
            // LegsSent.Add only returns true the first time, so each leg is reported once even
            // though ticks repeat; a fly-again out is held back because the leg may still be
            // flown.
            if (i >= 0 && (me.State is "final" or "out") && !flyAgain && run.LegsSent.Add(me.Id))
            {
                SeriesLeg?.Invoke(run, i, me);
                // Only the last leg in list order ends the series, so a final on an earlier leg
                // never finishes the run.
                if (i == legs.Count - 1)
                {
                    run.Done = true;
                    Solo = null;
                    SoloFinished?.Invoke(run, me);
                }
            }
            // A series run always returns here, so the single-leg path below never fires for a
            // series.
            return true;
        }
        // A plain solo run ends only on "final"; an "out" leaves it open.
        if (Solo is { Done: false } solo && me.State == "final")
        {
            solo.Done = true;
            Solo = null;
            SoloFinished?.Invoke(solo, me);
        }
        return true;
    }

    /// <summary>
    /// No entry means the host has not answered for this leg yet, which is null, not false.
    /// </summary>
    private bool? Answer(ChallengeDef c) => _answers.TryGetValue(c.Id, out var a) ? a : null;

    public Action<string>? Notice { get; set; }
    public Action<string>? LegCounted { get; set; }

    public Func<ChallengeTracker.RaceAircraft>? RaceAircraft
    {
        get => _tracker.AircraftNow;
        set => _tracker.AircraftNow = value;
    }
    public Action<double>? RaceReading { get; set; }
    public Func<string, string, IReadOnlyList<ChallengeTracker.Gate>>? GatesOf { get; set; }
    public Func<string>? NoGates
    {
        get => _tracker.NoGates;
        set => _tracker.NoGates = value;
    }
    public Func<ChallengeTracker.Gate, double?>? GateGround
    {
        get => _tracker.GateGround;
        set => _tracker.GateGround = value;
    }
    public Action? RaceClockStarted
    {
        get => _tracker.RaceClockStarted;
        set => _tracker.RaceClockStarted = value;
    }
    public Func<string, IReadOnlyList<(double, double, double, double)>>? RunwaysOf { get; set; }

    public bool TakingPart { get; private set; }
    public bool HasChallenge { get; private set; }

    public void Tick(GroupState gs, bool inAircraft, bool pageOpen) => Tick(gs, inAircraft, pageOpen, DateTime.UtcNow);

    public const double CarrySeconds = 90;
    public const string HuntName = "Treasure hunt";

    private readonly Dictionary<string, int> _boardPilots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _boardAsked = new(StringComparer.Ordinal);

    private readonly HashSet<string> _boardFailed = new(StringComparer.Ordinal);

    public const double HuntGraceS = 120;
    private (HuntPlan.Hunt h, string? field, string answered)? _huntPreview;
    private DateTime? _huntStarted;
    private string _huntLiveId = "";
    private DateTime? _huntSettled;
    private readonly HashSet<string> _numberAsked = new(StringComparer.Ordinal);
    private readonly HashSet<string> _numberHeld = new(StringComparer.Ordinal);
    private ChallengeView? _huntView;

    private QuickCourse.Built? _preview;

    private int _previewSeq;

    private (ChallengeDef d, IReadOnlyList<ChallengeDef> with)? _aside;
    private bool _asideOnRelay;
    private bool _adminHooked;
    private volatile string? _adminRefused;

    private DateTime? _quickSettled;

    public const double QuickSettleS = 20;
    private ChallengeView? _quickView;
    private object? _lastRace;
    public const string QuickName = "Circuit race";

    private QuickCourse.Built? _rallyPreview;

    private int _rallyKt = 120;
    public const int RelayLegs = 2;

    public const string RelayName = "Relay race";

    private QuickCourse.Built? _relayPreview;
    private List<RelayTeams.Team>? _relayDeal;
    private int _dealSeq;
    private string _relayResultTrip = "";
    private List<RelayTeams.TeamResult>? _relayResult;
    private DateTime? _relaySettled;

    private readonly TickerWatch _tickerWatch = new();

    /// <summary>The race clock on the page while a race runs.</summary>
    public ChallengeTracker.RaceClock? RaceClock { get; private set; }

    /// <summary>The running challenge as the board shows it, or null.</summary>
    public ChallengeView? View => _view;

    /// <summary>This pilot's leg as a board row's score.</summary>
    private static ChallengeScore ScoreOf(string name, string id, ChallengeTracker.Now me, DateTime now) =>
        new(name, id, me.State, me.Points, me.Ms, me.FlownS, me.Lost, me.Why, now, me.Bms, me.ParKt, me.ParFrom, me.Found, me.Splits, me.OffS);

    /// <summary>A board row from a score: its place (0 unplaced), whether it is yours, and how far it has left to fly.</summary>
    internal static ChallengeRow RowOf(int place, ChallengeScore s, bool you, double? leftNm) =>
        new(place, s.Name, you, s.State, s.Points, s.State == "watching" ? null : s.Ms, s.FlownS, leftNm, s.Lost, s.Why,
            s.Bms, s.ParKt, s.ParFrom, s.Found, s.Splits, s.OffS);

    /// <summary>How far a pilot in the traffic still has to the finish, in nm, or null.</summary>
    private static double? LeftOf(GroupState gs, string name, (double, double)? fin) =>
        fin is { } f && gs.Traffic.FirstOrDefault(t => !t.Stale && t.Name == name) is { } t
            ? Math.Round(Challenges.Nm(t.Lat, t.Lon, f.Item1, f.Item2), 1) : null;

    /// <summary>A board row for the page.</summary>
    private static object Row(ChallengeRow r) => new
    {
        place = r.Place, name = r.Name, you = r.IsYou, state = r.State, points = r.Points, ms = r.Ms, flownS = r.FlownS,
        leftNm = r.LeftNm, lost = r.Lost.Select(l => new { text = l.Text, cost = l.Cost, at = l.At }), why = r.Why,
        bms = r.Bms, parKt = r.ParKt, parFrom = r.ParFrom, found = r.Found, splits = r.Splits, offS = r.OffS,
    };

    /// <summary>Where an airport is, or null.</summary>
    private (double, double)? Fix(string code) => code.Length == 0 ? null : _place(code);

    /// <summary>The answers to the challenge so far: in, out, none yet, and all the flight's pilots.</summary>
    private static (int, int, int, int) Counts(GroupState gs, bool joined)
    {
        int @in = 0, @out = 0, none = 0;
        foreach (var p in gs.Pilots)
        {
            var a = p.IsYou ? (joined ? "in" : "out") : gs.ChallengeAnswers.TryGetValue(p.Name, out var said) ? said : "";
            if (a == "in") @in++; else if (a == "out") @out++; else none++;
        }
        return (@in, @out, none, gs.Pilots.Count);
    }

    /// <summary>
    /// The leg of a trip this pilot is on: one under way is kept until it is done; on the ground at
    /// the start of a leg not yet flown, that leg is next. A finished leg's result is kept.
    /// </summary>
    private int OnLeg(GroupState gs, IReadOnlyList<ChallengeDef> legs, DateTime now)
    {
        if (_leg < 0 || _leg >= legs.Count) _leg = 0;
        if (_tracker.Def?.Id == legs[_leg].Id && _tracker.State is "flying" or "landed") return _leg;
        if (_sim.LastInstruments is not { OnGround: true } v || !double.IsFinite(v.Lat)) return _leg;
        var next = Enumerable.Range(0, legs.Count).Where(i => i != _leg && !_legDone.ContainsKey(legs[i].Id))
            .FirstOrDefault(i => AtStart(gs, legs[i], v), -1);
        if (next < 0) return _leg;
        if (_tracker.Def?.Id == legs[_leg].Id && _tracker.State is "final" or "out" && _tracker.Snapshot(now) is { } done)
            _legDone[legs[_leg].Id] = done;
        _leg = next;
        return _leg;
    }

    /// <summary>Whether the aircraft on the ground is at a leg's start: within 5 nm of it and, unless
    /// the leg forgives, at that airport as far as the host can tell.</summary>
    private bool AtStart(GroupState gs, ChallengeDef l, SimInstruments v)
    {
        // Coordinates the group resolved win over the module's own lookup.
        var place = gs.Resolved.TryGetValue(l.Start, out var p) && p.Length >= 2 ? (p[0], p[1]) : Fix(l.Start);
        if (place is not var (plat, plon) || Challenges.Nm(v.Lat, v.Lon, plat, plon) > 5) return false;
        return l.Forgive || AtAirport?.Invoke(v.Lat, v.Lon, l.Start) != false;
    }

    /// <summary>A leg left behind, as it stands on the board now, with this pilot's kept result.</summary>
    private ChallengeView DoneLeg(GroupState gs, ChallengeView was, string you, DateTime now)
    {
        var c = was.Def;
        var me = _legDone.TryGetValue(c.Id, out var kept) ? kept : was.Me;
        var scores = gs.ChallengeScores.Where(s => s.Id == c.Id).ToList();
        if (me is not null && was.Joined) scores.Add(ScoreOf(you, c.Id, me, now));
        var rows = Challenges.Rank(c, scores, gs.LeaderName).Select(x => RowOf(x.Place, x.Score, x.Name == you && was.Joined, null)).ToList();
        var watching = scores.Where(s => s.State is "watching" or "out").Select(s => RowOf(0, s, s.Name == you && was.Joined, null)).ToList();
        return was with { Rows = rows, Watching = watching, Me = me! };
    }

    /// <summary>The challenge this flight is flown in, for the debrief: the leg on the board now.</summary>
    public ChallengeRecord? Record() => _recordView is { } v ? RecordOf(v) : null;

    /// <summary>The legs of this trip already left behind, for the debrief.</summary>
    public IReadOnlyList<ChallengeRecord> Earlier() => [.. _doneViews.Values.ToArray().Select(RecordOf)];

    private static ChallengeRecord RecordOf(ChallengeView v) => new()
    {
        Id = v.Def.Id, Name = v.Def.Name, Start = v.Def.Start, Finish = v.Def.Finish,
        Places = [.. v.Rows.Concat(v.Watching).Select(r => new ChallengePlace
        {
            Place = r.Place, IsYou = r.IsYou, Name = r.Name, State = r.State, Points = r.Points, Ms = r.Ms, Bms = r.Bms,
            ParKt = r.ParKt, Why = r.Why,
        })],
    };

    /// <summary>A row's time, the balanced one on a balanced card when it has one.</summary>
    private static string TimeOf(ChallengeView v, ChallengeRow r) =>
        ((v.Def.Balanced ? r.Bms : null) ?? r.Ms) is long t ? Challenges.Clock(t, true) : "";

    /// <summary>One of the top three of a race that is over, in its notice.</summary>
    private static string TopEntry(ChallengeView v, ChallengeRow r) => $"{r.Place} {r.Name} {TimeOf(v, r)}";

    /// <summary>A row of the race just over: its points, else its time, and its balanced time.</summary>
    private static object OverRow(ChallengeView v, ChallengeRow r) => new
    {
        r.Place, r.Name, you = r.IsYou, y = PointsOf(r) is { Length: > 0 } p ? p : TimeOf(v, r),
        z = v.Def.Balanced && r.Bms is { } b ? Challenges.Clock(b, true) : "", r.State, r.Why,
    };

    /// <summary>A row of the race kept as the last one.</summary>
    private static object LastRaceRow(ChallengeView v, ChallengeRow r) => OverRow(v, r);

    /// <summary>A relay team's time, for its notice.</summary>
    private static string RelayWords(RelayTeams.TeamResult r) => r.TotalMs is { } t ? Challenges.Clock(t, true) : "";
}

public sealed record ChallengeRow(
int Place,
string Name,
bool IsYou,
string State,
int? Points,
long? Ms,
double? FlownS,
double? LeftNm,
System.Collections.Generic.IReadOnlyList<ZensaVio.Group.ChallengeLost> Lost,
string Why,
long? Bms = default,
int? ParKt = default,
string ParFrom = "",
int? Found = default,
System.Collections.Generic.IReadOnlyList<long?>? Splits = default,
int? OffS = default);

public sealed record ChallengeView(
ZensaVio.Group.ChallengeDef Def,
bool Joined,
System.Collections.Generic.IReadOnlyList<ChallengeRow> Rows,
System.Collections.Generic.IReadOnlyList<ChallengeRow> Watching,
ChallengeTracker.Now Me,
bool Answered = true);
