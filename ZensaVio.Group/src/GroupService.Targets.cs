/*
 * Handles standings replies and group landing targets, and holds the constants and nested types
 * that the rest of GroupService uses. Each handler receives an Fx, changes the service's fields,
 * and queues logs and event raises on that Fx instead of firing them directly. Standing flights
 * are kept as raw JSON by id and parsed again when asked for. The current landing target is kept
 * as a tuple of group code, airport and expiry, which OnTarget checks against the present group
 * and time.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace ZensaVio.Group;

public sealed partial class GroupService : IDisposable
{
    /// <summary>
    /// Keeps only groups whose code is exactly three ASCII capital letters, and at most the first
    /// ten of those; "ABC" passes while "abc", "ABCD" or a missing code (read as "") are dropped.
    /// If nothing passes, nothing is logged or raised.
    /// </summary>
    private void OnStandingOwned(Fx fx, JsonElement m)
    {
        if (!m.TryGetProperty("groups", out var gs) || gs.ValueKind != JsonValueKind.Array) return;
        var owned = gs.EnumerateArray()
            .Select(g => (Code: Str(g, "code") ?? "", Name: Str(g, "name") ?? ""))
            .Where(g => g.Code.Length == 3 && g.Code.All(char.IsAsciiLetterUpper))
            .Take(10).ToList();
        if (owned.Count == 0) return;
        fx.Log("info", "This install owns " + string.Join(", ", owned.Select(g => g.Code)) + ": their tabs are shown.");
        fx.Later(() => StandingOwned?.Invoke(owned));                             // after Run's lock releases
    }

    /// <summary>
    /// The cache is read inside Run, but parsing happens outside it. The result is cloned because
    /// the JsonDocument is disposed when this method returns. An id that was never cached, or was
    /// lost when the cache was emptied, gives null.
    /// </summary>
    public JsonElement? StandingFlight(long id)
    {
        string? json = null;
        Run(fx => _standingFlights.TryGetValue(id, out json));
        if (json is null) return null;
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.Clone();
    }

    public static string? NameProblem(string name) => Validation.NameHint(name);

    /// <summary>
    /// Sub and name both fall back to the code. A code that is not three characters long leaves the
    /// current standing unchanged. The new standing replaces the old one, and it counts as seen at
    /// once if a flight is already in progress.
    /// </summary>
    private void OnStanding(Fx fx, JsonElement m)
    {
        var code = Str(m, "code") ?? "";
        var sub = Str(m, "sub") ?? code;
        if (code.Length != 3) return;
        if (_code == "") return; // the group ended while the answer was on its way
        _standing = new StandingInfo(code, sub, Str(m, "name") ?? code, Bool(m, "owner"));
        fx.Changed = true;
        if (_inFlight) NoteStandingSeen(fx);
    }

    private void NoteStandingSeen(Fx fx)
    {
        var s = _standing;
        // The _standingSeen set makes the log and the event happen only once per code. The
        // standing is copied to a local so the deferred event uses this standing even if _standing
        // is replaced before it fires.
        if (s is null || !_standingSeen.Add(s.Code)) return;
        fx.Log("info", "In " + s.Sub + " while its flight is on: " + s.Code + "'s tab is shown from now on.");
        fx.Later(() => StandingSeen?.Invoke(s.Code, s.Name));   // after Run's lock releases
    }

    /// <summary>
    /// Every reply raises StandingReply with its raw JSON, whatever its type. Only standing_start
    /// and standing_flight also change state here.
    /// </summary>
    private void OnStandingReply(Fx fx, JsonElement m)
    {
        var type = Str(m, "type") ?? "";
        if (type == "standing_start")
        {
            var open = Str(m, "open");
            // An open code is accepted if it has three characters or passes IsFamilyCode. It stays
            // open for four and a half minutes from now.
            if (open is not null && (open.Length == 3 || IsFamilyCode(open)))
            {
                _standingOpen = open; _standingOpenUntil = DateTime.UtcNow.AddMinutes(4.5);
            }
        }
        if (type == "standing_flight" && m.TryGetProperty("flight", out var f) && f.ValueKind == JsonValueKind.Object
            && f.TryGetProperty("id", out var fid) && fid.TryGetInt64(out var id))
        {
            // The cache is not trimmed entry by entry; once it holds more than 20
            // flights it is emptied whole, so it never holds more than 21.
            if (_standingFlights.Count > 20) _standingFlights.Clear();
            // Storing the same id again overwrites the earlier text.
            _standingFlights[id] = f.GetRawText();
        }
        var raw = m.GetRawText();
        fx.Later(() => StandingReply?.Invoke(raw));                    // after Run's lock releases
    }

    public event Action<TargetPack?>? TargetChanged;
    public event Action<string, string, double>? TargetResultArrived;
    public event Action<string>? TargetCleared;
    public event Action<TargetEnd>? TargetEnded;

    /// <summary>
    /// True only for a kept target from the current group whose expiry, plus the five-second grace,
    /// has not passed, and whose airport matches ignoring case. Example: a target kept with LeftMs
    /// 60000 at 12:00:00 expires at 12:01:00 and still matches until 12:01:05.
    /// </summary>
    private bool OnTarget(string icao)
    {
        if (_targetAt is { } t && t.Item1 == _code && DateTime.UtcNow <= t.Item3 + TargetGrace)
            return string.Equals(t.Item2, icao, StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>
    /// The expiry is counted from now using the target's remaining milliseconds. Passing null
    /// forgets the target.
    /// </summary>
    private void KeepTarget(TargetPack? p) =>
        _targetAt = p is null ? null : (_code, p.Target.Icao, DateTime.UtcNow.AddMilliseconds(p.LeftMs));

    /// <summary>
    /// Returns Send's result, or false without sending when in dev mode, outside a group, or not
    /// the leader.
    /// </summary>
    public bool ShareTarget(LandingTarget t)
    {
        var sent = false;
        Run(fx =>
        {
            if (_dev || _code == "" || !_isLeader) return;          // only a leader of a real group sets targets
            sent = Send(new Dictionary<string, object?>
            {
                ["type"] = "group_target", ["icao"] = t.Icao, ["end"] = t.End,
                ["lat"] = t.Lat, ["lon"] = t.Lon, ["hdg"] = t.Hdg,
            });
        });
        return sent;
    }

    // Leader clears its own target (`group_target` without an airport).
    public bool ClearTarget()
    {
        var sent = false;
        Run(fx =>
        {
            if (!_dev && _code != "" && _isLeader)
                sent = Send(new Dictionary<string, object?> { ["type"] = "group_target", ["clear"] = true });
        });
        return sent;
    }

    /// <summary>
    /// Any member of a real group may report. The distance is rounded to one decimal place, so
    /// 12.38 is sent as 12.4.
    /// </summary>
    public bool SendTargetResult(string id, double metres)
    {
        var sent = false;
        Run(fx =>
        {
            if (!_dev && _code != "")
                sent = Send(new Dictionary<string, object?> { ["type"] = "target_result", ["id"] = id, ["m"] = Math.Round(metres, 1) });
        });
        return sent;
    }

    /// <summary>
    /// A missing or non-numeric property gives NaN, so callers test the result with
    /// double.IsFinite.
    /// </summary>
    private static double Nd(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

    /// <summary>
    /// Only the first 60 entries are looked at. Entries that are not objects, or lack a string name
    /// or a finite distance, are skipped.
    /// </summary>
    private static IReadOnlyList<(string, double)> ReadResults(JsonElement m)
    {
        var results = new List<(string, double)>();
        if (m.TryGetProperty("results", out var rs) && rs.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rs.EnumerateArray().Take(60))
            {
                if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("name", out var n)
                    && n.ValueKind == JsonValueKind.String && double.IsFinite(Nd(r, "m")))
                    results.Add((n.GetString() ?? "", Nd(r, "m")));
            }
        }
        return results;
    }

    /// <summary>
    /// Returns null for a missing id, an airport shorter than three characters, or coordinates that
    /// are not finite or lie outside ±90/±180. A missing heading becomes 0. Remaining time is
    /// clamped into the full window: -50 becomes 0, an oversized value becomes the full length, and
    /// a missing value means the full window.
    /// </summary>
    private static TargetPack? ReadTarget(JsonElement t)
    {
        if (t.ValueKind != JsonValueKind.Object) return null;
        var id = Str(t, "id") ?? "";
        var icao = Str(t, "icao") ?? "";
        double lat = Nd(t, "lat"), lon = Nd(t, "lon"), hdg = Nd(t, "hdg"), left = Nd(t, "leftMs");
        if (id.Length == 0 || icao.Length < 3 || !double.IsFinite(lat) || !double.IsFinite(lon)
            || Math.Abs(lat) > 90 || Math.Abs(lon) > 180) return null;
        var mine = t.TryGetProperty("mine", out var mv) && mv.ValueKind == JsonValueKind.True;
        var full = LandingTargetMath.For.TotalMilliseconds;
        return new TargetPack(
            new LandingTarget(id, icao, Str(t, "end") ?? "", lat, lon, double.IsFinite(hdg) ? hdg : 0, Str(t, "by") ?? ""),
            double.IsFinite(left) ? Math.Clamp(left, 0, full) : full,
            ReadResults(t), mine);
    }

    private void OnGroupTarget(Fx fx, JsonElement m)
    {
        if (_code == "") return;
        // A clear message forgets the kept target and passes on its id, which may be "".
        if (m.TryGetProperty("clear", out var clear) && clear.ValueKind == JsonValueKind.True)
        {
            _targetAt = null;
            var cid = Str(m, "id") ?? "";
            fx.Later(() => TargetCleared?.Invoke(cid));                       // after Run's lock releases
            return;
        }
        var pack = ReadTarget(m);
        // An invalid target is ignored, and the kept target stays as it was.
        if (pack is null) return;
        KeepTarget(pack);
        fx.Later(() => TargetChanged?.Invoke(pack));
    }

    /// <summary>
    /// Unlike OnGroupTarget, a target property that is present but unreadable gives a null pack.
    /// That forgets the kept target and raises TargetChanged with null. Only an absent property
    /// leaves things unchanged.
    /// </summary>
    private void NoteTarget(Fx fx, JsonElement m)
    {
        if (!m.TryGetProperty("target", out var t)) return;
        var pack = ReadTarget(t);
        KeepTarget(pack);
        fx.Later(() => TargetChanged?.Invoke(pack));
    }

    private void OnTargetResult(Fx fx, JsonElement m)
    {
        if (_code == "") return;
        var id = Str(m, "id") ?? "";
        var name = Str(m, "name") ?? "";
        var metres = Nd(m, "m");
        // Results missing an id or a name, or with a non-finite distance, are dropped.
        if (id.Length == 0 || name.Length == 0 || !double.IsFinite(metres)) return;
        fx.Later(() => TargetResultArrived?.Invoke(id, name, metres));
    }

    private void OnTargetEnd(Fx fx, JsonElement m)
    {
        if (_code == "") return;
        // Ending a target forgets the kept one, whatever id the end message carries.
        _targetAt = null;
        var end = new TargetEnd(Str(m, "id") ?? "", Str(m, "icao") ?? "", ReadResults(m));
        fx.Later(() => TargetEnded?.Invoke(end));
    }

    private object? TeamsPayload => _challengeTeams is null ? null : RelayTeams.Payload(_challengeTeams);

    /// <summary>
    /// Needs the leader of a group and at least two legs, all of them timed. Teams are cleaned
    /// against at most eight legs, and only the first eight legs are kept, each stamped with this
    /// pilot's call sign. The first leg becomes the current challenge. In dev mode nothing is sent,
    /// but the race is still set locally, and the method returns true once it is set whatever Send
    /// reports.
    /// </summary>
    public bool SetRelayRace(IReadOnlyList<ChallengeDef> legs, IReadOnlyList<RelayTeams.Team> teams)
    {
        var done = false;
        Run(fx =>
        {
            if (!_isLeader || _code == "" || legs.Count < 2
                || legs.Any(l => l.How != "time")) return;                          // touch legs aren't a relay kind
            var cast = RelayTeams.Clean(teams, Math.Min(legs.Count, 8));
            if (cast is null) return;                                               // no full team = no race
            _challengeLegs = legs.Take(8).Select(l => l with { By = CallSign }).ToList();
            _challenge = _challengeLegs[0];
            _challengeSeries = null;                                               // this replaces any series
            _challengeTeams = cast;
            ChallengeForget();
            if (!_dev) Send(new Dictionary<string, object?>
            {
                ["type"] = "challenge",
                ["challenge"] = QuickRally.Wire(_challenge),
                ["legs"] = _challengeLegs.Select(QuickRally.Wire).ToArray(),
                ["teams"] = RelayTeams.Payload(cast),
            });
            fx.Log("info", $"Set a relay race: {cast.Count} teams over {_challengeLegs.Count} legs.");
            fx.Changed = true;
            done = true;
        });
        return done;
    }

    private static readonly TimeSpan LeaderKeyLife = TimeSpan.FromHours(24);

    private static readonly IReadOnlyDictionary<string, string> NoAnswers = new Dictionary<string, string>();

    public static readonly TimeSpan SimTimeEvery = TimeSpan.FromSeconds(9);

    public static readonly TimeSpan ResumeLife = TimeSpan.FromMinutes(5);

    private static readonly string[] AppCaps = ["code_change", "waiting_room"];

    private static readonly string[] SimPilotNames =
        ["SkyHawk_42", "CloudRunner", "BlueBaron", "TailWind_7", "IronEagle", "NightOwl_03", "StormChaser", "WingTip_99"];
    private static readonly (string Icao, double Lat, double Lon)[] SimRoute =
    [
        ("EGLL", 51.47, -0.4543), ("EHAM", 52.3105, 4.7683), ("EDDF", 50.0379, 8.5622), ("LSZH", 47.4582, 8.5555),
    ];
    private static readonly string[] DevKinds =
        ["jumbo", "widebody", "airliner", "regional", "jet", "propliner", "twin", "single", "heli", "glider", ""];

    /// <summary>
    /// The ordinal comparer makes matching case-sensitive.
    /// </summary>
    public static readonly IReadOnlySet<string> StandingAsks = new HashSet<string>(StringComparer.Ordinal)
    {
        "standing_start", "standing_page", "standing_h2h", "standing_keep", "standing_name",
        "standing_word", "standing_next", "standing_remove", "standing_fly",
        "standing_series_new", "standing_series_close", "standing_series_delete",
        "standing_series_fly", "standing_join", "standing_leave", "standing_series_edit", "standing_series_reopen",
        "standing_plan", "standing_plan_get", "standing_plan_remove", "standing_wait", "standing_unwait",
    };

    /// <summary>
    /// Matches three capitals followed by either a hyphen and a digit from 2 to 9 or a fourth
    /// capital: "ABC-2" and "ABCD" match, but "ABC-1" does not.
    /// </summary>
    private static readonly Regex Family = new("^[A-Z]{3}(-[2-9]|[A-Z])$",
                                                    RegexOptions.CultureInvariant);

    private static readonly TimeSpan TargetGrace = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A code counts as unknown only if it is neither a key in _fixes nor the airport of any
    /// waypoint on the path.
    /// </summary>
    private bool IsUnknownFix(string c) => !_fixes.ContainsKey(c) && !_path.Any(p => p.Icao == c);

    private bool HasScore(ChallengeScore c) => ChallengeHas(c.Id);
    private bool HasBest(ChallengeScore c) => ChallengeHas(c.Id);

    /// <summary>
    /// An index beyond the known positions gets position 0.
    /// </summary>
    private RouteWaypoint WaypointAt(string n, int i) => new(n, i < _wpPos.Length ? _wpPos[i] : 0, false, true);

    private sealed class Pilot
    {
        public string Name = "";
        public bool IsLeader;
        public GroupLanding? Landing;
        public bool Reconnecting;
    }

    private sealed partial class Fx
    {
        public bool Changed;
        public bool Persist;
        public List<string>? Needed;
        public UpdateNotice? Update;
        public List<(string Level, string Text)>? Logs;
        public List<Action>? Raise;                                     // raised after Run's lock releases
        /// <summary>
        /// Logs and Raise are created on first use, so null means nothing was queued.
        /// </summary>
        public void Log(string level, string text) => (Logs ??= []).Add((level, text));
        public void Later(Action a) => (Raise ??= []).Add(a);
    }

    public sealed record GroupPeek(string Code, bool Found, bool Pin, IReadOnlyList<string> Route, int Pilots, bool Flying);

    private sealed class SimPilot
    {
        public string Name = "";
        public double OffN, OffE;
        public double Phase, Speed, AltOff, Alt, Along, Lateral;
    }

    private sealed class MovePlan
    {
        public string From = "", To = "";
        public bool Create;
        public List<string> Plan = [];
        public List<ChallengeDef> Legs = [];
        public SeriesTag? Series;
        public bool Lead;
        public bool Relay;
        public DateTime Until;
        public int Tries;
    }

    private sealed record Waiting(string? Code, long Id, bool Ready);

    private sealed class GoLiveRun
    {
        public string Base = "";
        public PlannedFlight? Plan;
        public long Id;
        public DateTime Until;
    }

    // A WebSocket session: one socket plus one writer; the single-reader outbox serializes every write.
    private sealed class Connection(ClientWebSocket socket, CancellationTokenSource cts)
    {
        public readonly ClientWebSocket Socket = socket;
        public readonly CancellationTokenSource Cts = cts;

        /// <summary>
        /// Starts out completed so it can be awaited before any sender task has been assigned.
        /// </summary>
        public Task Sender = Task.CompletedTask;

        /// <summary>
        /// Continuations run asynchronously, so whoever completes the task does not run waiters'
        /// code inline.
        /// </summary>
        public readonly TaskCompletionSource ReceiveDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Being unbounded, writes never wait for room.
        /// </summary>
        public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>(
            new UnboundedChannelOptions { SingleReader = true });
    }
}
