namespace ZensaVio.Group;

using static Challenges;                   // Rule, Band
using static HuntPlan;                     // Hunt
using static QuickCourse;                  // Point (QC-only, for the one shape)


//
//  CHALLENGE DEFS — THE DEFINITION OF THE NEXT THING  (v3.9.178).
//
//  From the design session (Document 5): a CHALLENGE DEF is the complement of a STORM
//  CHART. Storm Chart invites WITHOUT destinations; Challenge Def TARGETS with TIME
//  LIMITS. Different lifecycle (invite → target → dispute → rank → done), different
//  UX.
//
//  THIS FILE IS THE DATA MODEL — the records every other layer stands on:
//
//    ChallengeDef   the definition (3.9.178) — who, what, how it's scored, when,
//                   the time limit, the vehicle. A mission statement with a
//                   clock; not a chat-ID. [mandatory: stall-out info w/ time limit,
//                   vehicle class info]
//    ChallengeLost  the scar def (3.9.181) — what a miss writes to the group's
//                   log. It's a SCAR, not a sin; the log holds the TRACE, not a
//                   tally. [stated: scar-based not violation-tracking]
//
//  WHAT THIS FILE IS NOT: no challenge is BUILT here, none is RUN — and NO POLICY IS
//  ENCODED. This is the SHAPES + the HOOKS.
//

/// <summary>
/// A challenge definition — the structured thing the user writes once (3.9.178).
/// Immutable: a def is the AGREEMENT the runs score against, so it cannot change under
/// the runs scored against it.
/// </summary>
///
/// <param name="From">The restart checkpoint's NAME (3.9.179) — where a participant is
/// sent back to when the clock runs out.</param>
/// <param name="Crash">Restart notes — conditions the restart involves, free text.</param>
/// <param name="Forgive">Forgive reversed fixes — a STATED POLICY for this def (3.9.179),
/// NOT a default.</param>
/// <param name="Balanced">Balanced — a later pass may repair time/distance balance.</param>
/// <param name="Race">Whether the def is a race — the cue a spectator view draws from.</param>
/// <param name="Number">STORM CHART / RALLY CAR NUMBER — the operator's eight-letter
/// pick sheet. An empty CHART is "".</param>
/// <param name="Class">STORM CHART / RALLY CLASS — the vehicle class (0/Off-Road,
/// 1/Motorcycle, 2/Bike, 3/Nat-Bike, 4/On Foot).</param>
public sealed record ChallengeDef(
    string Id, string Name, string How, string From,
    string Start, string Finish,
    IReadOnlyList<Rule> Rules,
    string By,
    int Base = 100,
    IReadOnlyList<Band>? Bands = null,
    string Crash = "", bool Forgive = false, bool Balanced = false,
    int RallyKt = 0,                         // ← the committed average speed, in knots.
                                               // 0 = not a rally.
    HuntPlan.Hunt? Hunt = null,
    // ── THE LIVING COURSE (v1.0.291) — the points still ahead on the course. ──
    IReadOnlyList<QuickCourse.Point>? Course = null,
    long Until = 0L,                         // ← QUICK COURSE: END TIME, in effect — Unix
                                               // ms. 0 = none.
    IReadOnlyList<QuickCourse.Point>? Line = null,
                                               // ← THE TRAVEL LINE (3.9.185): the
                                               // OPERATOR's named moments — both endpoints
                                               // included — in the authored order.
                                               // Separate from Course by DESIGN: the
                                               // Course is the whole map TILE; Line is a
                                               // PATH through it. null = a def with no
                                               // named line.
    bool Race = false,
    string Number = "",
    int Class = 0)
{
    /// <summary>The def carries a full eight-letter car number.</summary>
    public bool HasNumber
        => Number.Length == 8;

    /// <summary>A Quick Course def — a course of at least four points.</summary>
    public bool IsQuick
        => Course is { Count: >= 4 };

    /// <summary>A Rally def — a committed average speed is declared.</summary>
    public bool IsRally
        => RallyKt > 0;
}

/// <summary>
/// THE SCAR DEF (3.9.181): what a miss costs, and where it lands. A SCAR on a
/// group's progress — not a sin against it. The log gets the TRACE, not a tally.
/// The SCAR belongs to the GROUP, always — there is no per-member field here, by design.
/// </summary>
public sealed record ChallengeLost(string Text, double Cost, string At);
