namespace ZensaVio.Group;

public static partial class RelayTeams {
    // A leg is done once its pilot is down ("landed") or judged ("final") with a time.
    public static bool Done(ChallengeScore? s) => s is { State: "landed" or "final", Ms: not null };
}
