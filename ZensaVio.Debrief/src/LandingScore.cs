namespace ZensaVio.Debrief;

/// <summary>
/// The landing scoreboard. The idea: show what the pilot did AND why the published
/// numbers differ. "Rule" is the operational checkpoint (103%/125%, 315m/4s) the
/// pilot has to hit; "Of10" is only how we grade it.
/// </summary>
public sealed record RunwayGeo(double Lat1, double Lon1, double Lat2, double Lon2);

/// <summary>
/// Of10 is the grade out of ten; Rule is the checkpoint being graded.
/// </summary>
public sealed record ScoreCheck(string Part, string Text, string Rule, double Of10, int Weight, bool New = false)
{
    /// <summary>
    /// Passes at a mark of 7 or more out of ten, whatever the weight.
    /// </summary>
    public bool Ok => Of10 >= 7;                  // "was it good enough" threshold
    /// <summary>
    /// Points are the mark scaled to the weight, rounded to one decimal: a mark of 8.5 with weight
    /// 3 gives 2.55, stored as 2.6 (or 2.5 if the midpoint rounds to even).
    /// </summary>
    public double Pts => Math.Round(Of10 * Weight / 10.0, 1);
    public int Seq { get; init; }                 // narrative position
    public string Id { get; init; } = "";         // diff key
}

public sealed record LeftOutChecks(string Where, IReadOnlyCollection<string> Ids);

public sealed record ScoreGap(string Part, string Text, string Why, int Weight, bool New = false)   // published vs measured numbers
{
    public int Seq { get; init; }
}

public sealed record LandingScoreResult(
    int Score, string Grade,
    IReadOnlyList<ScoreCheck> Checks,
    string Conditions = "",                       // e.g. "night · gusts 12"
    IReadOnlyList<ScoreGap>? Gaps = null)
{
    public int Base { get; init; }
    public int BonusPoints { get; init; }
    public string BonusWhy { get; init; } = "";
    public double Bonus { get; init; }
}
