namespace VoiceLink.Speech;

/// <summary>
/// The three verdicts a recognized phrase can earn from its own confidence.
/// The strings are fixed here; the numbers they are decided from are passed in.
/// </summary>
public static class Confidence
{
    public const string Accepted = "accepted";
    public const string Unsure = "unsure";
    public const string Rejected = "rejected";

    /// <summary>
    /// Accepted at or above the accept point, unsure at or above the unsure
    /// point, otherwise rejected. No command is always a miss.
    /// </summary>
    public static string Decide(string? id, bool exact, float confidence,
                                float exactAt, float acceptAt, float unsureAt)
    {
        if (id is null) return Rejected;
        // An exact phrase counts at whichever of its points is lower.
        var need = exact ? Math.Min(exactAt, acceptAt) : acceptAt;
        // A value between unsureAt and the accept point is unsure; unsureAt is expected to be no
        // higher than the accept point.
        return confidence >= need ? Accepted : confidence >= unsureAt ? Unsure : Rejected;
    }
}
