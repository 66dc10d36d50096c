using System.Text.Json.Serialization;

namespace ZensaVio.App.Modules;

/// <summary>
/// The live tracker of one challenge leg: fed the sim's readings, it keeps the leg's clock, its
/// rules and what they cost, and gives the leg's state as a snapshot.
/// </summary>
public sealed partial class ChallengeTracker
{
    /// <summary>A leg that was in the air when ZENSAVIO closed: its id, when its clock started and
    /// how many of its gates were flown, kept in the settings to carry it on at the next start.</summary>
    public sealed record InAir(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("since")] DateTime Since,
        [property: JsonPropertyName("gates")] int Gates = 0);
}
