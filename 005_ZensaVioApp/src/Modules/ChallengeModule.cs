using System;
using System.Collections.Generic;
using System.Linq;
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
    public Func<string, (bool, bool, IReadOnlyList<string>)>? AirportCheck { get; set; }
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
}
