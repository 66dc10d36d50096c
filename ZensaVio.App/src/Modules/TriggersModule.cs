using System.Linq;
using System.Runtime.InteropServices;
using ZensaVio.Group;
using ZensaVio.Launcher;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using VoiceLink.Config;
using VoiceLink.Ptt;
using Win = System.Windows;

namespace ZensaVio.App.Modules;

/// <summary>
/// The plug-ins in the app. The WORD-match itself lives in the VoiceLink
/// service (zensavio_triggers.py) so a pilot hearing their own interpolated
/// sentence does not run it; this is everything around it — what reaches the
/// service, what runs a trigger, and the program each one opens.
/// 
/// Runaways: a rule that hears its own output, a relaunch that keeps failing,
/// or someone holding a signal. There is one running set for the pilot, one
/// for groupmates, so a pilot cannot be made to start programs by another
/// pilot's link. Caps and a refractory time held on every path.
/// </summary>
public sealed partial class TriggersModule
{
    public const int MaxRunsAMinute = 3;

    private readonly Win.Window _owner;
    private readonly Action<string, object> _post;
    private readonly Action<string, string> _log;
    private readonly SimService _sim;
    private readonly TriggerHost _host;
    private readonly Win.Threading.Dispatcher _ui;

    private readonly Dictionary<string, RunHandle> _runs = [];
    private readonly Dictionary<string, Queue<DateTime>> _recent = [];
    private readonly Dictionary<string, (DateTime at, string why)> _skipped = [];
    private readonly Dictionary<string, DateTime> _heldSaid = [];
    private readonly HashSet<string> _onceDone = [];
    private readonly object _gate = new();
    private int _dirty = 1;

    public IReadOnlyCollection<string> RunningIds
    {
        get { lock (_gate) return [.. _runs.Keys]; }
    }

    public TriggerStore Store { get; }

    // The delete the Triggers page offers back for a while.
    private (Trigger item, int at, DateTime when)? _removed;
    private const double UndoS = 60;

    // The pilot's own actions the sim cannot announce.
    private volatile bool _pausedSeen;
    private bool _cockpitPending;     // fires once seated
    // Set when the cockpit is decided but the title is still unknown,
    // so the few seconds it can take to land do not cost a pilot with aircraft
    // conditions their hello.
    private DateTime? _cockpitWaitSince;
    private DateTime? _seatSince;
    public const double SeatSettleS = 3;

    private DateTime _joinedAt;       // the phase decays to "flight" from lobby
    private string _groupPhase = "none";
    private string _groupCode = "";
    private readonly HashSet<string> _landingsSeen = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pilotsSeen = new(StringComparer.Ordinal);

    private CancellationTokenSource? _testCts;
    private volatile bool _shutDown;   // the window closed: runs cancelled by it end as shut down
    private const double TaxiKt = 30;   // "taxiing" ends well below vRotate

    private readonly object _watch = new();
    private bool _wasActive;   // to seed once when the watch starts
    private bool _seeded;
    private bool? _allRunning; // every engine a jet has = running→dead is a shutdown
    private bool? _brake;
    private bool? _onGround;
    private bool? _gearUp, _gearDown;
    private DateTime? _groundSince;     // when _onGround was first seen true
    private DateTime? _liftSince;       // when _onGround last went false
    private const double WheelsUpHoldS = 3;
    private const double WheelsUpAglFt = 20;
    private double _flaps = double.NaN, _alt = double.NaN, _ias = double.NaN, _lastGs = double.NaN;
    private bool _movedThisFlight, _landedThisFlight, _rollPending;   // a parked plane's landing-light switch is not a landing
    private DateTime? _stillSince;      // the plane is back on the ground
    private DateTime? _levelSince;      // the climb sampling steadied
    private bool _tocDone, _todDone;    // each fires once per flight
    private DateTime _cruiseAskedAt, _todAskedAt;
    private int? _cruise;               // cached cruise; 0 = none
    private readonly Dictionary<string, bool> _crossArmed = [];
    private double _agl = double.NaN, _nmLeft = double.NaN;
    private double _airSeconds;          // seconds airborne so far this flight
    private readonly Dictionary<string, double> _everyNext = [];
    private readonly Dictionary<string, bool> _airborneFor = [];
    private readonly Dictionary<string, (bool clear, DateTime? clearAt)> _taxi = new(StringComparer.Ordinal);
    private DateTime _nmAskedAt;
    private DateTime? _lastAt;

    // Ice, not the pitot heat the sim already announces.
    private bool? _icing, _icingNext, _ap;
    private DateTime _icingSince;
    public const double IcingHoldS = 30;
    public const double TaxiFastS = 3;
    public const double TaxiFastThrottle = 70;   // the wire's 0-100, not the sim's 0-16384
    private const int EnginesRunningGroup = 16384;
    /// <summary>Bits of SimInstruments.ControlGroupsSeen: the control groups SimValues holds shifted up by 8.</summary>
    private static class ControlGroups { public const int Autopilot = (int)SimValues.Autopilot >> 8; }
    public const double CrossVsFpm = 100;  // level flight must not chatter

    // Read on the sim thread, one reference a beat behind.
    private LiveCopy? _live;
    private int _liveVersion;
    public const SimValues TellValues
        = SimValues.Flight | SimValues.FlapsTrim | SimValues.Gear;

    // Waiting on a key. Depth, not a flag: two "until I say" triggers fire together.
    private int _untilWaiting;
    private KeyboardHook? _keyHook;
    private KeyboardHook? _keyCapture;
    private int _swallowKeyUp;
    private (string Id, PttKey Key)? _pendingShortcut;
    private int _looking;
    private const int RecordGiveUpS = 300;

    private string _keySig = "";
    private string _aircraftKey = "";
    private string _aircraftTitle = "";
    private IReadOnlyList<FoundProgram> _found = [];

    public TriggersModule(Win.Window owner, string settingsDir, Action<string, object> post,
        Action<string, string> log, SimService sim, TriggerHost host)
    {
        _owner = owner;
        _post = post;
        _log = log;
        _sim = sim;
        _host = host;
        _ui = owner.Dispatcher;
        Store = new TriggerStore(settingsDir);
        Store.Log += log;
        _ui.BeginInvoke(new Action(SyncKeyHook));   // the UI thread owns the window it listens on

        _sim.InputEventChanged += OnControlMoved;
        _sim.InFlightChanged += OnInCockpit;
        _sim.Aircraft += (title, _) =>
        {
            // An in-flight aircraft switch (ATC's "aircraft_reassigned" / fleet
            // assignment) used to drop to neutral body conditions with no replacement event — so "welcome to the
            // cockpit, captain" never played for a seat change (fresh blocks were covered by BodyToHere's Fire).
            // Now: re-target the body to the new aircraft and, if the pilot is already in the cockpit, fire
            // in_cockpit right away rather than waiting for the seat edge.
            _host.SetCurrentBody?.Invoke(title);
            if (InAircraft())
            {
                // The switch happens in the cockpit; if we already announced "welcome" for the previous type on
                // this leg, repeat it for the new one — otherwise the seat edge stays spent and fires nothing.
                if (Store.Data.Triggers.Any(t => t.On && t.When.Event == "in_cockpit"))
                    _log("info", $"in cockpit: in the cockpit of {title} (switch)");
                Fire("in_cockpit", "");
                Fire("in_cockpit", "", forAircraft: true, aircraft: title);
            }
            // else: arm the seat edge — flying away already spent the flight-start edge, so without this a fleet
            // block with no boarding step never announced even when the pilot later walked into the cockpit.
            else { lock (_gate) _cockpitPending = true; }
        };
        _sim.OnFootChanged += _ => { lock (_gate) _cockpitPending = true; };
        _sim.Connection += (linked, _) =>
        {
            _post("watchState", new
            {
                ok = linked,
                note = linked
                    ? $"{Store.Data.Triggers.Count(t => t.On)} workspace(s) watching"
                    : "waiting for the sim to open"
            });
            if (!linked) ResetWatch();   // tick was the only thing resending values
        };
        _sim.Connection += OnConnection;
        _sim.PausedChanged += OnPaused;
        _sim.Crashed += OnCrashed;
        _sim.Instruments += Watch;
        owner.Closed += (_, _) => { _shutDown = true; Stop(_ => true, ""); };
    }

    public void Start()
    {
        Store.Load();
        Invalidate();
        WantValues();
        MarkDirty();
    }

    /// <summary>
    /// The main window saw a touchdown; this also arms the thirty-knot callout.
    /// </summary>
    public void Landed()
    {
        lock (_watch) _rollPending = true;
        Fire("touchdown");
    }

    public void Bounced() => Fire("bounce");

    // The thirty-knot mark: the touchdown shouts, this one says the procedure
    // is still going. The first time the groundspeed falls below it after a
    // touchdown, nothing since having taken off — so a bounce does not fire it
    // twice.
    public void RolledOut()
    {
        bool fire;
        lock (_watch)
        {
            // Fires only while a touchdown has armed the callout and a finite groundspeed is under
            // 30; clearing the flag here and in Watch means whichever sees it first fires, and the
            // other stays quiet.
            fire = _rollPending && double.IsFinite(_lastGs) && _lastGs < 30;
            if (fire) _rollPending = false;
        }
        if (fire) Fire("taxi_speed");
    }

    // A phrase heard on the pilot's own mic.
    public void PhraseHeard(string id) => Fire("phrase", id);

    public void YourTurn() => Fire("your_turn");

    // SimBrief landed and the aircraft was told who's coming.
    public void PlanLoaded() => Fire("simbrief");

    /// <summary>A SimBrief briefing arrived: the same moment as <see cref="PlanLoaded"/>.</summary>
    public void Briefing() => PlanLoaded();

    /// <summary>The landing's roll is over: the same moment as <see cref="RolledOut"/>.</summary>
    public void LandingToStep() => RolledOut();

    /// <summary>VoiceLink ran a command: a phrase it handled is a phrase heard.</summary>
    public void OnVoice(string command, string text, bool handled)
    {
        if (handled) PhraseHeard(command);
    }

    public void GroupCodeMoved(string from, string to)
    {
        if (_groupCode == from) _groupCode = to;
    }

    private void CheckSeat()
    {
        bool fired = false;
        bool titleKnown = false;
        lock (_gate)
        {
            if (!_cockpitPending) return;
            if (!_sim.InFlight || !_sim.CameraInAircraft || _sim.OnFoot) { _seatSince = null; return; }
            var now = DateTime.UtcNow;
            _seatSince ??= now;
            if ((now - _seatSince.Value).TotalSeconds < SeatSettleS) return;
            _cockpitPending = false;
            fired = true;
            titleKnown = _host.AircraftTitle().Length > 0;
            if (!titleKnown) _cockpitWaitSince = now;   // the title has not landed yet
        }
        if (!fired) return;
        _log("info", "triggers: in the seat: In the cockpit");
        Fire("in_cockpit", "", forAircraft: false);
        if (titleKnown) Fire("in_cockpit", "", forAircraft: true, aircraft: _host.AircraftTitle());
    }

    /// <summary>The heartbeat: sim changes that no control or state message
    /// carries, decided without the sim thread.</summary>
    public void Tick()
    {
        CheckSeat();
        // The title-specific hello, once the title has had ten seconds to land.
        bool cockpitDue;
        lock (_gate)
        {
            // Ten seconds after the seat settled with no title, the title-specific hello fires
            // anyway, with whatever title the host returns then.
            cockpitDue = _cockpitWaitSince != null && (DateTime.UtcNow - _cockpitWaitSince.Value).TotalSeconds >= 10;
            if (cockpitDue) _cockpitWaitSince = null;
        }
        if (cockpitDue)
            Fire("in_cockpit", "", forAircraft: true, aircraft: _host.AircraftTitle());
        var g = _host.Group();
        var phase = g?.Phase ?? "none";
        var code = g?.Code ?? "";
        bool inSession = phase is "leaderLobby" or "lobby" or "flight";
        // A code differing from the last one seen counts as a join, so moving between two sessions
        // reads as a fresh join even with no "none" phase between them.
        bool joined = inSession && code.Length > 0 && code != _groupCode;
        var now = DateTime.UtcNow;
        if (joined)
        {
            _landingsSeen.Clear();     // the last session is not this one
            _joinedAt = now;
            Fire("group_joined");
        }
        // flight_started needs the same code as last tick and a lobby phase last tick, so joining
        // straight into a flight fires group_joined only.
        if (!joined && inSession && phase == "flight" && code == _groupCode
            && _groupPhase is "lobby" or "leaderLobby")
            Fire("flight_started");    // terminal-timer countdown reached → flowing
        // For three seconds after a join the roster is taken as-is: pilots already present and
        // landings already recorded do not fire.
        bool settling = (now - _joinedAt).TotalSeconds < 3;
        foreach (var p in g?.Pilots.Where(p => !p.IsYou && p.Landing != null) ?? [])
            if (_landingsSeen.Add($"{p.Name}|{p.Landing!.At}") && !joined && !settling && inSession)
                Fire("pilot_landed");

        var others = inSession ? g?.Pilots.Where(p => !p.IsYou).ToList() ?? [] : [];
        // Outside a session, on a join or while settling, the seen set is rebuilt from the roster
        // so the next tick only sees real changes.
        if (!inSession || joined || settling)
        {
            _pilotsSeen.Clear();
            foreach (var p in others) _pilotsSeen.Add(p.Name);
        }
        else
        {
            foreach (var p in others)
                if (_pilotsSeen.Add(p.Name) && !p.Reconnecting) Fire("pilot_joined");
            var now2 = others.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
            // ToList copies the names first because the loop removes from the set it reads.
            foreach (var n in _pilotsSeen.Where(n => !now2.Contains(n)).ToList())
            {
                _pilotsSeen.Remove(n);
                Fire("pilot_left");
            }
        }
        _groupPhase = inSession ? phase : "none";
        _groupCode = inSession ? code : "";
    }

    /// <summary>Where a taxi-speed trigger re-arms: a few knots below its
    /// limit, never less than half of it.</summary>
    public static double TaxiRearmBelow(double kt) => Math.Max(kt - 3, kt / 2);

    private void ResetWatch()
    {
        lock (_watch) ResetWatchLocked();
    }

    private void ResetWatchLocked()
    {
        _allRunning = _brake = _onGround = _gearDown = _gearUp = null;
        _groundSince = _liftSince = null;
        _flaps = _alt = _ias = _lastGs = double.NaN;
        _movedThisFlight = _landedThisFlight = _tocDone = _todDone = _rollPending = false;
        _levelSince = _stillSince = null;
        _cruise = null;
        _todAskedAt = _cruiseAskedAt = default;
        _crossArmed.Clear();
        _agl = _nmLeft = double.NaN;
        _nmAskedAt = default;
        _lastAt = null;
        ResetAirborne();
        _taxi.Clear();
        _ap = _icingNext = _icing = null;
        _seeded = false;
    }

    /// <summary>Clock and per-frame arming for everything `every` looks at.
    /// Cleared once parked after a landing - a parked plane does not count up the hours,
    /// and an hour left here would claim the next flight.</summary>
    private void ResetAirborne() { _airSeconds = 0; _everyNext.Clear(); _airborneFor.Clear(); }

    private bool InAircraft() => _host.InAircraft?.Invoke() ?? _sim.InFlight;

    /// <summary>The watcher's aircraft facts, one sim sample. Events are
    /// collected under the lock and fired once it is free. Altitude 200 ft,
    /// speed 5 kt, AGL 50 ft steps.</summary>
    private void Watch(SimInstruments v)
    {
        bool active = Active();
        var fire = new List<string>();
        var run = new List<Trigger>();
        bool seeding;
        void Hit(string e) { if (!seeding) fire.Add(e); }

        lock (_watch)
        {
            if (!active)
            {
                _wasActive = false;
                return;
            }
            // The first active sample after an inactive spell starts from blank state, so a change
            // made while not watching is never announced.
            if (!_wasActive)
            {
                _wasActive = true;
                ResetWatchLocked();
            }
            // The first sample after a reset only seeds state; Hit drops every event on it, so
            // values already set when watching began are not read as edges.
            seeding = !_seeded;
            _seeded = true;
            var now = v.At;
            var data = Live();

            // Engine facts count only when the running-engines group was in this sample; the
            // engine count is rounded and held to 1..4 before reading that many flags.
            if ((v.ControlGroupsSeen & EnginesRunningGroup) != 0 && double.IsFinite(v.Engines) && v.Engines >= 1)
            {
                int count = (int)Math.Clamp(Math.Round(v.Engines), 1, 4);
                bool all = v.Running.Take(count).All(x => x);
                bool none = !v.Running.Take(count).Any(x => x);
                // A partial state (some engines running) leaves _allRunning unchanged, so start
                // and stop fire only on a full all-off to all-on swing or back.
                if (_allRunning == false && all) Hit("engines_started");
                if (_allRunning == true && none) Hit("engines_stopped");
                if (all) _allRunning = true;
                else if (none) _allRunning = false;
            }

            // Bit 8 carries the park brake and gear; without it neither is compared, and the last
            // known values stay for the next sample that has it.
            if ((v.ControlGroupsSeen & 8) != 0)
            {
                if (_brake is bool wasSet && wasSet != v.ParkBrake)
                    Hit(v.ParkBrake ? "brake_set" : "brake_released");
                _brake = v.ParkBrake;
                // Fixed gear gives an empty list, so gear_up and gear_down never fire for it.
                var gear = v.GearRetractable ? v.Gear.Where(double.IsFinite).ToList() : new List<double>();
                if (gear.Count > 0)
                {
                    // Down means every leg at 0.99 or more, up every leg at 0.01 or less; a leg in
                    // between leaves both false, so the next full position fires.
                    bool down = gear.Min() >= 0.99;
                    bool up = gear.Max() <= 0.01;
                    if (_gearDown == false && down) Hit("gear_down");
                    if (_gearUp == false && up) Hit("gear_up");
                    _gearDown = down;
                    _gearUp = up;
                }
            }

            if ((v.ControlGroupsSeen & 2) != 0 && double.IsFinite(v.FlapsIndex))
            {
                // Compared by rounded index, so a flap lever sampled mid-travel does not fire
                // twice for one notch.
                if (double.IsFinite(_flaps) && Math.Round(v.FlapsIndex) != Math.Round(_flaps))
                    Hit("flaps_moved");
                _flaps = v.FlapsIndex;
            }

            // A hop within ten seconds of touching down is not a new lift-off.
            if (_onGround == true && !v.OnGround
                && (_groundSince is not DateTime touched || (now - touched).TotalSeconds > 10))
                _liftSince = now;

            if (v.OnGround) _liftSince = null;
            else if (_liftSince is DateTime lift)
            {
                var held = (now - lift).TotalSeconds;
                // Wheels up needs 3 s off the ground, or at least 1 s once AGL reaches 20 ft, so a
                // bounce on the runway does not count.
                if (held >= WheelsUpHoldS || held >= 1 && double.IsFinite(v.Agl) && v.Agl >= WheelsUpAglFt)
                {
                    _liftSince = null;
                    Hit("wheels_up");
                    // A real lift-off rearms top of climb and descent for the new leg and drops a
                    // pending taxi-speed callout from the last landing.
                    _tocDone = _todDone = false;
                    _rollPending = false;
                }
            }

            if (_onGround == false && v.OnGround)
            {
                _landedThisFlight = true;
                _groundSince = now;
            }
            // With no earlier sample, ground contact is not taken as a touchdown time.
            if (_onGround == null && v.OnGround) _groundSince = null;
            _onGround = v.OnGround;
            if (double.IsFinite(v.Gs)) _lastGs = v.Gs;

            // Joining mid-flight: what already happened is not announced.
            if (seeding && v.OnGround && double.IsFinite(v.Gs) && v.Gs > 3) _movedThisFlight = true;
            // Above 5000 ft and within 300 fpm of level when watching begins counts as past the
            // top of climb.
            if (seeding && !v.OnGround && double.IsFinite(v.Alt) && double.IsFinite(v.Vs)
                && v.Alt > 5000 && Math.Abs(v.Vs) < 300)
                _tocDone = true;

            if (v.OnGround && double.IsFinite(v.Gs))
            {
                if (!_movedThisFlight && !_landedThisFlight && v.Gs > 3)
                {
                    _movedThisFlight = true;
                    Hit("off_blocks");
                }
                if (_landedThisFlight)
                {
                    if (v.Gs < 1)
                    {
                        _stillSince ??= now;
                        // Example: after landing the plane must sit under 1 kt for 60 s before
                        // on_blocks; any faster sample restarts the wait.
                        if ((now - _stillSince.Value).TotalSeconds >= 60)
                        {
                            _landedThisFlight = false;
                            _movedThisFlight = false;
                            _stillSince = null;
                            // Parked after a landing ends the airborne clock, so the next flight's
                            // every-hour rules start again from zero.
                            ResetAirborne();
                            Hit("on_blocks");
                        }
                    }
                    else _stillSince = null;
                }
                if (_rollPending && v.Gs < 30)
                {
                    _rollPending = false;
                    Hit("taxi_speed");
                }
            }

            // Steps are 200 ft altitude, 5 kt speed and 50 ft AGL; the first finite sample only
            // sets the baseline because the previous value is still NaN.
            if (double.IsFinite(v.Alt) && double.IsFinite(_alt))
                Crossed(data, "altitude", _alt, v.Alt, 200, run, seeding, null, v.Vs);
            if (double.IsFinite(v.Ias) && double.IsFinite(_ias))
                Crossed(data, "speed", _ias, v.Ias, 5, run, seeding, null, double.NaN);
            if (double.IsFinite(v.Agl) && double.IsFinite(_agl))
                Crossed(data, "agl", _agl, v.Agl, 50, run, seeding, null, double.NaN);
            if (double.IsFinite(v.Alt)) _alt = v.Alt;
            if (double.IsFinite(v.Ias)) _ias = v.Ias;
            if (double.IsFinite(v.Agl)) _agl = v.Agl;

            WatchMore(v, now, data, seeding, Hit, run);

            if (data.Triggers.Any(t => t.On && t.When.Event == "top_of_climb")
                && !v.OnGround && !_tocDone && double.IsFinite(v.Vs) && double.IsFinite(v.Alt))
            {
                // The host's cruise altitude is asked at most once a second and cached in between.
                if ((now - _cruiseAskedAt).TotalSeconds >= 1)
                {
                    _cruiseAskedAt = now;
                    _cruise = _host.CruiseFt();
                }
                // With a cruise known, the climb tops out within 1000 ft of it; otherwise anything
                // above 5000 ft counts.
                bool atCruise = _cruise is int cruise && cruise > 0
                    ? Math.Abs(v.Alt - cruise) <= 1000
                    : v.Alt > 5000;
                if (atCruise && Math.Abs(v.Vs) < 300)
                {
                    _levelSince ??= now;
                    // Level means under 300 fpm held for 60 s; any faster sample restarts the
                    // wait.
                    if ((now - _levelSince.Value).TotalSeconds >= 60)
                    {
                        _tocDone = true;
                        Hit("top_of_climb");
                    }
                }
                else _levelSince = null;
            }

            if (data.Triggers.Any(t => t.On && t.When.Event == "top_of_descent")
                && !v.OnGround && !_todDone)
            {
                if ((now - _todAskedAt).TotalSeconds >= 1)
                {
                    _todAskedAt = now;
                    double nm = _host.NmToDescent(v);
                    // The top of descent fires once the host puts it 0.5 nm ahead or less, but not
                    // once it is more than 15 nm behind, so a flight joined long after it stays
                    // quiet.
                    if (double.IsFinite(nm) && nm <= 0.5 && nm > -15)
                    {
                        _todDone = true;
                        Hit("top_of_descent");
                    }
                }
            }
        }

        // Events and rule runs are fired only after the watch lock is released, so anything they
        // call back into does not run under it.
        foreach (var e in fire) Fire(e);
        foreach (var t in run) Run(t, "the WHEN", null, 0);
    }

    private Learning? _learn;

    private const double LearnSettleS = 1.5;   // after the speech, before pressing
    private const int LearnRestlessMoves = 6;  // no playback while the mouse moves 6 times
    private const int LearnGiveUpS = 90;

    private List<Trigger>? _importing;
    private IReadOnlyList<string> _importNotes = [];
    private string _importFile = "";
}
