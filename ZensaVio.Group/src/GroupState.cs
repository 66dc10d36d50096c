/*
 * Holds one immutable snapshot of a group's state as a positional record plus init-only
 * properties, so a changed state is made with a with-expression, not by mutation. Members
 * serialize through System.Text.Json except those marked JsonIgnore, which live in memory only.
 * Record equality compares members by value, but list and dictionary members compare by reference,
 * so two snapshots holding equal contents in separate lists are not equal.
 */
namespace ZensaVio.Group;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// 群組的整份狀態快照。
/// </summary>
public sealed record GroupState(
    string Conn,
    string ConnText,
    string Expiry,
    string Phase,
    string Code,
    bool IsLeader,
    string LeaderName,
    IReadOnlyList<GroupPilot> Pilots,
    IReadOnlyList<string> FlightPlan,
    // 解析後的航路座標
    IReadOnlyDictionary<string, double[]> Resolved,
    IReadOnlyList<string> Unresolved,
    string FollowTarget,
    IReadOnlyList<string> RecentCodes,
    string CreatorGroupCode,
    GroupHints Hints,
    GroupNotice Notice,
    string Toast,
    NavData Nav,
    IReadOnlyList<BoardRow> Board,
    IReadOnlyList<TrafficPilot> Traffic,
    string Pin = "",
    IReadOnlyList<RouteDot> Dots = null,
    int Spacing = 0,
    IReadOnlyList<AirportFix> Route = null,
    int ArrivalNm = 0,
    // 看板的排序軸
    string BoardBy = "fpm")
{
    public string Airport { get; init; } = "";           // 指定機場四碼；空字串 = 沒指定
    public bool AirportByLeader { get; init; }
    /// <summary>
    /// These four swap lists have no initializer, so unlike the board lists they are null unless
    /// set and must be checked before enumerating.
    /// </summary>
    public IReadOnlyList<string> SwapBack { get; init; }
    public IReadOnlyList<string> SwapPicks { get; init; }
    public IReadOnlyList<string> SwapMarkAt { get; init; }
    public IReadOnlyList<string> SwapMarkLegs { get; init; }
    /// <summary>
    /// Each board list defaults to a shared empty array, so readers can enumerate without a null
    /// check.
    /// </summary>
    public IReadOnlyList<BoardRow> AirportBoard { get; init; } = System.Array.Empty<BoardRow>(); // 指定機場看板
    public IReadOnlyList<BoardRow> BoardByRate { get; init; } = System.Array.Empty<BoardRow>();  // 依速率排的看板
    public IReadOnlyList<BoardRow> BoardByScore { get; init; } = System.Array.Empty<BoardRow>(); // 依計分排的看板
    public IReadOnlyList<BoardRow> AirportByRate { get; init; } = System.Array.Empty<BoardRow>(); // 依速率排的機場看板
    public IReadOnlyList<BoardRow> AirportByScore { get; init; } = System.Array.Empty<BoardRow>(); // 依計分排的機場看板

    /// <summary>
    /// 這趟飛完以後的結算。
    /// </summary>
    public FlightResults Results { get; init; }

    // ── 挑戰 ───────────────────

    public ChallengeDef Challenge { get; init; }                   // null = 這一趟沒設
    /// <summary>
    /// Standing has no initializer and stays null unless set, while StandingOpen defaults to an
    /// empty string.
    /// </summary>
    public StandingInfo Standing { get; init; }
    public string StandingOpen { get; init; } = "";
    public SeriesTag Series { get; init; } = null;
    public IReadOnlyList<RelayTeams.Team> Teams { get; init; } = System.Array.Empty<RelayTeams.Team>(); // 接力隊伍
    public IReadOnlyList<RouteWaypoint> Strip { get; init; } = System.Array.Empty<RouteWaypoint>();
    public string RaceGate { get; init; }
    public bool RaceOn { get; init; }
    /// <summary>
    /// RaceNext and NextPoint are never written to JSON, so they come back null after a serialize
    /// and deserialize round trip.
    /// </summary>
    [JsonIgnore]
    public RaceGate RaceNext { get; init; }
    [JsonIgnore]
    public RaceGate NextPoint { get; init; }
    public IReadOnlyList<ChallengeDef> ChallengeLegs { get; init; } = System.Array.Empty<ChallengeDef>();
    public IReadOnlyList<ChallengeScore> ChallengeScores { get; init; } = System.Array.Empty<ChallengeScore>();
    public ChallengeScore ChallengeMine { get; init; } = null;
    public IReadOnlyList<ChallengeScore> ChallengeMines { get; init; } = System.Array.Empty<ChallengeScore>();
    /// <summary>
    /// The default is a new dictionary per instance, and a with-expression copy shares that same
    /// dictionary with its source.
    /// </summary>
    public IReadOnlyDictionary<string, string> ChallengeAnswers { get; init; } = new Dictionary<string, string>();

    // 各機場的看板
    public IReadOnlyList<AirportBoard> Airports { get; init; } = System.Array.Empty<AirportBoard>();

    // ── 獎章 ────────────────────────────
    // 以下是線下狀態，不進 JSON。

    [JsonIgnore]
    public IReadOnlyList<MedalSet> MedalFacts { get; init; } = System.Array.Empty<MedalSet>();

    /// <summary>
    /// Not serialized, so a state read back from JSON always has 0 here.
    /// </summary>
    [JsonIgnore]
    public long MedalRev { get; init; }

    [JsonIgnore]
    public IReadOnlyList<PilotGroupFacts> PilotFacts { get; init; } = System.Array.Empty<PilotGroupFacts>();
    /// <summary>
    /// Unlike the three members above, these three have no JsonIgnore and are serialized.
    /// </summary>
    public IReadOnlyList<string> RaceAdmins { get; init; } = System.Array.Empty<string>();
    public bool IsRaceAdmin { get; init; }
    public bool RaceByMe { get; init; }
};
