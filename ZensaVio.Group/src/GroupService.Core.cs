using System.Text.Json;

namespace ZensaVio.Group;

/// <summary>
/// The service's core: its state, its timers, the events the app listens to, starting and
/// stopping the relay link, and what the app sets and asks of it.
/// </summary>
public sealed partial class GroupService : IDisposable
{
    // ---- limits and timings ----
    private const int LandingFeedMax = 20;
    private const int CloseWaitMs = 3000;
    private const int FlightResolveRetryMs = 4000;
    private const int MaxFixes = 200;
    private const int AllLandingsMax = 500;
    private const long ResendLandingMs = 120_000;
    private const long RescoreWithinMs = 60_000;
    private const long BounceChangeMs = 30_000;
    private const int RateLimitedRetryMs = 3000;
    private const int BackoffMaxMs = 60_000;
    private const int DevJoinDelayMs = 1500;
    private const int HeartbeatWatchMs = 25_000;
    private const double KudosMatchS = 5;
    private const int MedalFactKeysMax = 24;
    private const double ArrivingMinKt = 40;

    // ---- the link ----
    private readonly object _gate = new();
    private readonly string _relayUrl;
    private bool _dev, _started, _disposed, _failLogged;
    private readonly Timer _heartbeat, _pinger, _devTick;
    private readonly List<Timer> _timers = [];
    private Connection? _connection;
    private CancellationTokenSource? _loopCts, _wake;
    private int _backoffMs, _watchingNetwork;
    private string _conn = "offline", _connText = "Not connected", _relayConn = "", _expiry = "";
    private string _appVersion = "", _installTag = "", _installProof = "", _build = "";
    private int _terms;
    private UpdateNotice? _update;

    // ---- who and where ----
    private string _name = "", _creatorCode = "", _code = "", _pendingCode = "", _pin = "", _resumeToken = "";
    private string? _follow, _leaderName, _toast;
    private readonly List<string> _recent = [];
    private readonly List<LeaderKey> _leaderKeys = [];
    private bool _isLeader, _inFlight, _createPending, _joinPending, _devJoinPending, _rejoinPending, _restoringLeader;
    private bool _pinNeeded, _claimKeyNeeded, _swapStart, _simConnected, _stripWaypoints = true, _raceOn;
    private int _joinSeq, _rejoinSeq, _noticeSeq, _moveSeq, _groupSeq, _duplicateRetries, _spacing, _arrivalNm;
    private Dictionary<string, object?>? _joinMsg;
    private CodeHint _codeHint = new("", "");
    private string _joinHint = "", _nameHint = "", _rejoinPinCode = "";
    private GroupNotice? _notice, _flightEndedNotice;
    private GroupPeek? _peek;
    private DepartureNews? _departureSeen;
    private DateTime _timeSentAt;
    private readonly List<Pilot> _pilots = [];
    private readonly List<PeerPosition> _peers = [];
    private OwnPosition? _own;
    private string _kind = "", _acType = "";
    private long _lastPositionSentMs, _lastMapPositionMs, _lastRouteRetryMs, _devLastTickMs;
    private readonly Dictionary<string, int> _drops = new(StringComparer.Ordinal);
    private readonly List<string> _joinOrder = [];
    private readonly Random _rng = new();
    private readonly List<SimPilot> _sims = [];

    // ---- plan, route and strip ----
    private List<string> _plan = [];
    private List<AirportFix> _path = [];
    private readonly Dictionary<string, (double Lat, double Lon)> _fixes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _fixesOwn = new(StringComparer.Ordinal);
    private bool _fixesChanged = true;
    private IReadOnlyDictionary<string, double[]> _resolvedCopy = new Dictionary<string, double[]>();
    private string[] _wpNames = RouteMath.WaypointNames([]);
    private double[] _wpPos = RouteMath.EvenPositions(2);
    private (string[], double[], bool[])? _stripAll;
    private List<RoutePoint> _route = [];
    private double _routeTotal;
    private readonly Dictionary<string, double> _progress = new(StringComparer.Ordinal);
    private SoloStrip? _solo;
    private string _soloKey = "";
    private readonly Dictionary<string, double> _soloLast = new(StringComparer.Ordinal);
    private string? _swapCode;
    private List<string>? _swapPlan, _swapPicks, _swapMarkAt, _swapMarkLegs;
    private List<AirportFix>? _swapPath;
    private RaceGate? _raceGate, _nextPoint;
    private List<string> _raceAdmins = [];
    private readonly List<string> _frameFaults = [];

    // ---- landings, board and medals ----
    private readonly List<LandingCard> _landingFeed = [];
    private long _landingSeq, _landingRev, _rescored, _medalRev;
    private (long Seq, bool Shared, long At, bool Counted) _ownLanding;
    private (Dictionary<string, object?> Msg, string Code, long Seq, long At, bool Sent)? _unsentLanding;
    private readonly Dictionary<string, long> _landingCounted = new(StringComparer.Ordinal);
    private readonly HashSet<string> _offRoute = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GroupLanding> _board = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GroupLanding> _boardScore = new(StringComparer.Ordinal);
    private readonly List<(string Name, GroupLanding Landing)> _allLandings = [];
    private readonly List<(string To, DateTime At, List<string> From)> _kudos = [];
    private readonly Dictionary<string, MedalSet> _medalFacts = new(StringComparer.Ordinal);
    private string _anyAirport = "", _leaderAirport = "", _bestBy = "fpm";
    private FlightResults? _results;

    // ---- challenges ----
    private ChallengeDef? _challenge;
    private List<ChallengeDef> _challengeLegs = [];
    private SeriesTag? _challengeSeries;
    private List<RelayTeams.Team>? _challengeTeams;
    private long _challengeAt;
    private readonly Dictionary<string, ChallengeScore> _challengeScores = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ChallengeScore> _challengeMines = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _challengeAnswers = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<string, string> _challengeAnswersView = NoAnswers;

    // ---- markers, targets, maps and standing groups ----
    private MarkerLook? _look;
    private GroupMarkers? _markers;
    private (string, string, DateTime)? _targetAt;
    private string _mapKey = "";
    private List<string> _mapCodes = [], _mapAirports = [];
    private IReadOnlyList<AirportFix>? _mapRoute;
    private StandingInfo? _standing;
    private string _standingOpen = "";
    private DateTime _standingOpenUntil;
    private readonly HashSet<string> _standingSeen = new(StringComparer.Ordinal);
    private readonly Dictionary<long, string> _standingFlights = [];
    private MovePlan? _move;
    private SeriesLiveOffer? _seriesLive;
    private Waiting? _waiting;
    private GoLiveRun? _goLive;

    // ---- events ----
    public event Action<string, string>? Log;
    public event Action<string[]>? AirportsNeeded;
    public event Action? Persist;
    public event Action<UpdateNotice>? UpdateAvailable;
    public event Action? StateChanged;
    public event Action<string>? PlanSwapped;
    public event Action<ChallengeDef, SeriesTag?>? ChallengeStarted;
    public event Action? ChallengeRestarted;
    public event Action? Reseated;
    /// <summary>The leader's sim time reached this member: the flight's code, the time (UTC), whether it is a replay.</summary>
    public event Action<string, DateTime, bool>? GroupTimeHeard;
    /// <summary>A departure call in the flight, this pilot's own included.</summary>
    public event Action<DepartureNews>? DepartureHeard;
    public event Action<string>? PilotLeft;
    /// <summary>A short line for the pilot about what the flight did.</summary>
    public event Action<string>? NicknameToast;
    /// <summary>A pilot's link dropped and the relay is holding their place.</summary>
    public event Action<string>? ConnectionCheck;
    /// <summary>A rejoin was refused for the name: the pilot has to join again under a free one.</summary>
    public event Action? RejoinNeedsName;
    public event Action<string>? RaceAdminRefused;
    public event Action<string, JsonElement>? ChallengeNumberReply;

    public GroupService(string relayUrl, bool dev)
    {
        _relayUrl = relayUrl ?? "";
        _dev = dev;
        _heartbeat = new Timer(_ => Run(HeartbeatExpired), null, Timeout.Infinite, Timeout.Infinite);
        _pinger = new Timer(_ => Run(Ping), null, Timeout.Infinite, Timeout.Infinite);
        _devTick = new Timer(_ => Run(DevTick), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Reach the relay (or, in dev mode, get ready to simulate a group).</summary>
    public void Start()
    {
        Run(fx =>
        {
            if (_started) return;
            _started = true;
            if (!_dev) StartLoop();
        });
        WatchNetwork(true);
    }

    /// <summary>Close the link to the relay; the group's seat is left for the relay to hold.</summary>
    public void Stop() => Run(fx =>
    {
        _started = false;
        StopLoop();
        _devTick.Change(Timeout.Infinite, Timeout.Infinite);
        SetConn(fx, "offline", "Not connected");
    });

    private void StopLoop()
    {
        try { _loopCts?.Cancel(); _connection?.Cts.Cancel(); }
        catch (ObjectDisposedException) { }
        _loopCts = null;
        _connection = null;
        _heartbeat.Change(Timeout.Infinite, Timeout.Infinite);
        _pinger.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Dev mode simulates a group with no relay; switching leaves the group this pilot is in.</summary>
    public void SetDevMode(bool on) => Run(fx =>
    {
        if (on == _dev) return;
        if (InGroupOrPending) ClearGroup(fx, true);
        _dev = on;
        if (!_started) return;
        if (on) { StopLoop(); SetConn(fx, "offline", "Dev mode"); }
        else StartLoop();
        fx.Changed = true;
    });

    /// <summary>How the board ranks landings: "score" or "fpm".</summary>
    public string BestBy
    {
        get { lock (_gate) return _bestBy; }
        set => Run(fx => { _bestBy = value == "score" ? "score" : "fpm"; fx.Changed = true; });
    }

    public void SetTerms(int version) => Run(_ => _terms = version);
    public void SetAppVersion(string version) => Run(_ => _appVersion = (version ?? "").Trim());
    public void SetInstallTag(string tag) => Run(_ => _installTag = tag ?? "");
    public void SetInstallProof(string proof) => Run(_ => _installProof = proof ?? "");
    public void SetBuild(string build) => Run(_ => _build = build ?? "");

    public string PilotName { get { lock (_gate) return _name; } }
    public IReadOnlyList<LeaderKey> LeaderKeys { get { lock (_gate) return _leaderKeys.ToList(); } }
    public IReadOnlyList<string> RecentCodes { get { lock (_gate) return _recent.ToList(); } }
    public string CreatorGroupCode { get { lock (_gate) return _creatorCode; } }
    public string FollowTarget { get { lock (_gate) return _follow ?? ""; } }
    /// <summary>The newer version the relay told of, or null.</summary>
    public UpdateNotice? Update { get { lock (_gate) return _update; } }
    public IReadOnlyDictionary<string, double> RacePars { get; private set; } = new Dictionary<string, double>();

    /// <summary>The seat to take back after the app restarts for an update; null when in no group.</summary>
    public ResumeTicket? DetachForUpdate()
    {
        ResumeTicket? t = null;
        Run(_ =>
        {
            if (_dev || _code == "") return;
            t = new ResumeTicket { Code = _code, Token = _resumeToken, Pin = _pin, Name = _name, Leader = _isLeader, InFlight = _inFlight, At = DateTime.UtcNow };
        });
        return t;
    }

    /// <summary>Take back the seat an update restart left, when it is still fresh: the rejoin goes out once the link is up.</summary>
    public void ResumeAfterUpdate(ResumeTicket t) => Run(fx =>
    {
        var code = Validation.LettersOnly(t?.Code ?? "");
        if (t == null || _dev || InGroupOrPending || (code.Length != 3 && !IsFamilyCode(t.Code)) || DateTime.UtcNow - t.At > ResumeLife) return;
        _code = IsFamilyCode(t.Code) ? t.Code : code;
        _resumeToken = t.Token ?? ""; _pin = t.Pin ?? ""; _restoringLeader = t.Leader; _inFlight = t.InFlight;
        if (_name == "") _name = (t.Name ?? "").Trim();
        fx.Log("info", $"Taking back your place in {_code} after the update.");
        fx.Changed = true;
    });

    /// <summary>The leader's sim time, for the members to match. False when not sent.</summary>
    public bool SendSimTime(DateTime utc)
    {
        var sent = false;
        Run(_ =>
        {
            if (_dev || !_isLeader || _code == "") return;
            sent = Send(new { type = "group_time", utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("o") });
            if (sent) _timeSentAt = DateTime.UtcNow;
        });
        return sent;
    }

    /// <summary>This pilot's departure call: lined_up, rolled or left, at an airport.</summary>
    public void ReportDeparture(string kind, string icao) => Run(_ =>
    {
        if (_dev || _code == "" || kind is not ("lined_up" or "rolled" or "left") || string.IsNullOrWhiteSpace(icao)) return;
        Send(new { type = "departure", kind, icao = icao.Trim().ToUpperInvariant() });
    });

    /// <summary>Minutes between takeoffs (0-3), set by the leader for the flight.</summary>
    public void SetSpacing(int minutes) => Run(fx =>
    {
        if (!_isLeader || _code == "") return;
        _spacing = Math.Clamp(minutes, 0, 3);
        SendSpacing(fx);
    });

    /// <summary>Miles between arrivals (0-4), set by the leader for the flight.</summary>
    public void SetArrivalSpacing(int nm) => Run(fx =>
    {
        if (!_isLeader || _code == "") return;
        _arrivalNm = Math.Clamp(nm, 0, 4);
        SendSpacing(fx);
    });

    private void SendSpacing(Fx fx)
    {
        fx.Changed = true;
        if (!_dev) Send(new { type = "spacing", minutes = _spacing, arrivalNm = _arrivalNm });
    }

    // ---- race admins ----

    /// <summary>Whether this pilot may start and end races in the flight without leading it.</summary>
    private bool RaceAdminNow => _code != "" && _raceAdmins.Contains(CallSign, StringComparer.OrdinalIgnoreCase);

    /// <summary>The leader makes a pilot a race admin, or takes it back.</summary>
    public void SetRaceAdmin(string name, bool on) => Run(_ =>
    {
        if (_dev || !_isLeader || _code == "" || string.IsNullOrWhiteSpace(name)) return;
        Send(new { type = "race_admin", name = name.Trim(), on });
    });

    /// <summary>A race admin sends a race to the flight through the relay. False when it didn't go.</summary>
    public bool StartRaceAsAdmin(ChallengeDef c)
    {
        var sent = false;
        Run(_ => { if (!_dev && _code != "" && RaceAdminNow) sent = Send(new { type = "race_start", challenge = QuickRally.Wire(c with { By = CallSign }) }); });
        return sent;
    }

    /// <summary>Ends the race with this id; the relay hands the flight's own challenge back.</summary>
    public void EndRace(string id) => Run(_ =>
    {
        if (!_dev && _code != "" && (_isLeader || RaceAdminNow)) Send(new { type = "race_end", id });
    });

    private void OnRaceAdmins(Fx fx, JsonElement m)
    {
        if (m.TryGetProperty("admins", out var a) && a.ValueKind == JsonValueKind.Array)
        {
            _raceAdmins = a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "")
                .Where(x => x.Length > 0).Take(20).ToList();
            fx.Changed = true;
        }
        if (Str(m, "why") is { Length: > 0 } why) fx.Later(() => RaceAdminRefused?.Invoke(why));
    }

    /// <summary>A card a pilot lays out on the fly: a quick race or a treasure hunt.</summary>
    public static bool OnTheFly(ChallengeDef? c) => c is not null && (c.IsQuick || c.Hunt is not null);

    // ---- challenge numbers ----

    /// <summary>Asks the relay for a number for a saved race, sending its file. False when it didn't go.</summary>
    public bool ShareChallengeNumber(string key, string json)
    {
        var sent = false;
        Run(_ => { if (!_dev) sent = Send(new { type = "challenge_number", key, file = json }); });
        return sent;
    }

    /// <summary>Asks the relay for the race filed under a number: null when the number isn't one, false when it didn't go.</summary>
    public bool? FetchChallengeNumber(string number)
    {
        number = Challenges.CleanNumber(number);
        if (number.Length == 0) return null;
        var sent = false;
        Run(_ => { if (!_dev) sent = Send(new { type = "challenge_fetch", number }); });
        return sent;
    }

    private void OnChallengeNumber(Fx fx, string type, JsonElement m)
    {
        var copy = m.Clone();
        fx.Later(() => ChallengeNumberReply?.Invoke(type, copy));
    }

    // ---- challenge state ----

    private bool ChallengeHas(string id) => _challenge?.Id == id || _challengeLegs.Any(l => l.Id == id);

    /// <summary>Scores and answers belong to the card they were given for: a new card starts without them.</summary>
    private void ChallengeForget()
    {
        _challengeScores.Clear();
        _challengeMines.Clear();
        _challengeAnswers.Clear();
        AnswersChanged();
    }

    private void AnswersChanged() => _challengeAnswersView = new Dictionary<string, string>(_challengeAnswers, StringComparer.OrdinalIgnoreCase);

    // ---- route helpers ----

    /// <summary>Whether an airport is on the group's route; with no group, every airport is.</summary>
    private bool OnRoute(string? icao)
    {
        if (_code == "") return true;
        var c = (icao ?? "").Trim().ToUpperInvariant();
        return c.Length > 0 && (_plan.Contains(c) || _path.Any(p => RouteMath.Eq(p.Icao, c)));
    }

    /// <summary>A drawn route as kept: usable points only, ids trimmed and upper-cased, thinned to 250; none under two points.</summary>
    private static List<AirportFix> CleanPath(IReadOnlyList<AirportFix>? route)
    {
        var pts = Thin((route ?? []).Where(p => p != null).Select(p => new AirportFix((p.Icao ?? "").Trim().ToUpperInvariant(), p.Lat, p.Lon)).ToList(), 250);
        return pts.Count >= 2 ? pts.ToList() : [];
    }

    /// <summary>The route as the relay takes it: [{id, lat, lon}].</summary>
    private object[] PathPayload() => _path.Select(p => (object)new { id = p.Icao, lat = p.Lat, lon = p.Lon }).ToArray();

    // ---- events handed on from the protocol ----

    private enum Ev { PeekReady, SeriesUpdateNeeded, NicknameToast, ConnectionCheck, PilotLeft, GroupTimeReceived, DepartureCall, RejoinNeedsName, StandingIdle }

    private sealed partial class Fx
    {
        public GroupService Owner = null!;

        /// <summary>Hands an event the protocol raised to its typed event. Runs after Run's lock is released.</summary>
        public void AppRaise(Ev ev, Dictionary<string, string>? a = null)
        {
            var s = Owner;
            string A(string k) => a != null && a.TryGetValue(k, out var v) ? v : "";
            switch (ev)
            {
                case Ev.PeekReady: if (s._peek is { } pk) s.Peeked?.Invoke(pk); break;
                case Ev.SeriesUpdateNeeded: s.UpdateNeeded?.Invoke(A("version")); break;
                case Ev.NicknameToast: s.NicknameToast?.Invoke(A("message")); break;
                case Ev.ConnectionCheck: s.ConnectionCheck?.Invoke(A("name")); break;
                case Ev.PilotLeft: s.PilotLeft?.Invoke(A("name")); break;
                case Ev.GroupTimeReceived:
                    if (DateTime.TryParse(A("utc"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var utc))
                        s.GroupTimeHeard?.Invoke(A("timeCode"), utc.ToUniversalTime(), A("replay") == "true");
                    break;
                case Ev.DepartureCall: if (s._departureSeen is { } news) s.DepartureHeard?.Invoke(news); break;
                case Ev.RejoinNeedsName: s.RejoinNeedsName?.Invoke(); break;
                case Ev.StandingIdle: s.StandingIdle?.Invoke(A("code"), A("name")); break;
            }
        }
    }
}
