namespace ZensaVio.Group;

/// <summary>
/// One judged result as shown on the board: the challenge it was flown against, its state,
/// the points and times, the lost rounds, the verdict text and when it was received.
/// </summary>
public sealed record ChallengeScore(
    string Name,
    string Id,
    string State,
    int? Points,
    long? Ms,
    double? FlownS,
    IReadOnlyList<ChallengeLost> Lost,
    string Why,
    DateTime Got,
    long? Bms = null,
    int? ParKt = null,
    string ParFrom = "",
    int? Found = null,
    IReadOnlyList<long?>? Splits = null,
    int? OffS = null);
