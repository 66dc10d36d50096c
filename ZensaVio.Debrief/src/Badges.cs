using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVio.Debrief;

/// <summary>Static reference data a badge earner consults. NoAirportFacts is the honest fallback when you hand over nothing.</summary>
public sealed class NoAirportFacts : IAirportFacts
{
    public int? ElevationFt(string icao) => null;
    public bool Handcrafted(string icao) => false;
    public double? SteepestRunwayPct(string icao) => null;
}

/// <summary>
/// One badge as the wallet wants it: what it is called, what the progress bar says, whether it
/// was won, and — when it was — when and where. <see cref="Progress"/> is derived from the
/// ladder, while <see cref="Earned"/> follows the tier alone.
/// </summary>
/// <param name="What">One line, flight covered when the work is one flight (the card eyebrow).</param>
/// <param name="Detail">Why, with numbers (the expanded card).</param>
/// <param name="Value">Tier metric on the `what` line's own unit.</param>
/// <param name="Lower">True when smaller is better (shortest flight).</param>
/// <param name="Targets">Full ring ladder, 3 ascending for higher-better / descending for lower-better. Null when there is no ladder.</param>
/// <param name="EarnedAt">The flight that won it, UTC; null when unearned.</param>
/// <param name="EarnedWhere">Its origin→destination, or a frozen aircraft name — the card cannot recompute either.</param>
public sealed record Badge(
    string Id, string Name, string Icon, string Tier, string What, string Detail,
    double Value = 0, string Unit = "", bool Lower = false,
    IReadOnlyList<double>? Targets = null, DateTime? EarnedAt = null, string EarnedWhere = "")
{
    /// <summary>
    /// A badge counts as won whenever it has any non-empty tier, whatever its progress.
    /// </summary>
    public bool Earned => Tier.Length > 0;

    /// <summary>
    /// Fraction of the ring this badge draws along its three-rung ladder: full once the last rung
    /// is reached, otherwise the share of the way from the last rung reached to the next one.
    /// Without a three-rung ladder it is all or nothing, following <see cref="Earned"/>.
    /// For lower-better badges with no rung reached, the starting point is twice the current value.
    /// </summary>
    public double Progress
    {
        get
        {
            // Any ladder that is not exactly three rungs, including null, falls back to the tier
            // alone.
            if (Targets is not { Count: 3 }) return Earned ? 1 : 0;
            if (Reached(Targets[2])) return 1;
            var next = Targets.FirstOrDefault(t => !Reached(t), Targets[2]);
            // With no rung reached, a lower-better badge starts from twice its value. For example,
            // Value 40 against a first rung of 30 gives (40−80)/(30−80) = 0.8.
            var behind = Targets.LastOrDefault(t => Reached(t), Lower ? Value * 2 : 0);
            // Equal endpoints would divide by zero, so that case reports an empty ring.
            return next == behind ? 0 : Math.Clamp((Value - behind) / (next - behind), 0, 1);
        }
    }

    /// <summary>
    /// A zero or negative value never counts as reaching a lower-better rung, so an unmeasured
    /// metric earns nothing.
    /// </summary>
    public bool Reached(double target) => Lower ? Value > 0 && Value <= target : Value >= target;
}
