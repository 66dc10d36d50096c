namespace ZensaVio.Debrief;

/// <summary>A round robin of two or more legs shares a group code, so those legs arrive as
/// unrelated rows. Legs with the same code and sample flag are taken in time order, and a gap
/// longer than <see cref="Gap"/> after a leg's end starts a new trip. Each leg of a trip gets
/// the trip's first leg, its own number and the leg count; the first is the key.
/// Rows without a group code stay out of this.
/// </summary>
public static class GroupTrips
{
    public static readonly TimeSpan Gap = TimeSpan.FromHours(3);

    /// <summary>When a leg ends — start plus block time, else landing, else start plus air time, else the start.</summary>
    public static DateTime EndOf(FlightSummary r)
        => r.BlockS is { } b ? r.Date.AddSeconds(b)
           : r.LandedAt ?? (r.AirS is { } a ? r.Date.AddSeconds(a) : r.Date);

    /// <summary>Marks each row's round robin among <paramref name="rows"/>; the first leg of a trip leads it.</summary>
    public static IReadOnlyList<FlightSummary> Mark(IEnumerable<FlightSummary> rows)
    {
        var all = rows.ToList();
        // Ids matching case-insensitively collapse into one entry, and the last such row wins.
        var byId = new Dictionary<string, FlightSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in all) byId[r.Id] = r;

        // Group codes compare case-insensitively; rows with an empty code are never grouped.
        foreach (var group in all.Where(r => r.GroupCode.Length > 0)
            .GroupBy(r => (r.GroupCode.ToUpperInvariant(), r.Sample)))
        {
            var run = new List<FlightSummary>();
            void flush()
            {
                // A lone leg is left unmarked.
                if (run.Count >= 2)
                    for (var i = 0; i < run.Count; i++)
                        byId[run[i].Id] = run[i] with { Trip = run[0].Id, Leg = i + 1, Legs = run.Count };
                run.Clear();
            }
            foreach (var leg in group.OrderBy(r => r.Date).ToList())
            {
                // The gap runs from the previous leg's computed end, not its start, so a long leg
                // followed by a quick turnaround stays in the same trip; exactly three hours does
                // not split.
                if (run.Count > 0 && leg.Date - EndOf(run[^1]) > Gap) flush();
                run.Add(leg);
            }
            flush();
        }
        return all.Select(r => byId[r.Id]).ToList();
    }
}
