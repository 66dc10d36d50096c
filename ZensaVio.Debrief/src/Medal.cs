namespace ZensaVio.Debrief;

/// <summary>
/// Which existing facts feed each medal: the per-medal → fact wiring.
/// </summary>

public sealed record MedalFact(
    /// <summary>Medal id (1, 2, 5a, …).</summary>
    string Id,
    /// <summary>Fact key (i_fold / i_proxy / i_flow).</summary>
    string Unit,
    /// <summary>sum | file_count | max.</summary>
    string Agg,
    /// <summary>Constraint appended to the fact's base WHERE so it's per medal.</summary>
    string Need = "");


/// <summary>
/// A medal's count comes from the MedalFact entries with the same Id. Low reverses the ranking so a
/// smaller count scores better. Leaving out Rare and Since keeps the medal shown when its count is
/// zero and lets it count from the first round.
/// </summary>
public sealed record Medal(
    /// <summary>1, 2, 5a…</summary>
    string Id,
    /// <summary>human | fast | safe | proper | true</summary>
    string Group,
    /// <summary>The medal's name — surfaced in the human-readable debrief ("Tell me more").</summary>
    string Name,
    /// <summary>What the agent achieved (engaging "one short line").</summary>
    string Detail,
    /// <summary>How the C# proved it (human "one short line"), citing log/config evidence.</summary>
    string Fact,
    /// <summary>true = count DOWN is good.</summary>
    bool Low,
    /// <summary>Hide when 0 (autonomous / dedicated claims).</summary>
    bool Rare = false,
    /// <summary>Minimum round at which this medal can count.</summary>
    int Since = 1);
