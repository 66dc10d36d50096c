namespace ZensaVio.Debrief;

/// <summary>
/// The challenge a group flight was flown in, as the group had it when the flight was kept: its
/// id, its name, the start and finish airports and the places so far. Kept inside the flight file,
/// so a later result for the same id can be merged into it.
/// </summary>
public sealed class ChallengeRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>ICAO code of the airport the challenge starts from; "" when it has none.</summary>
    public string Start { get; set; } = "";
    public string Finish { get; set; } = "";
    public List<ChallengePlace> Places { get; set; } = new();
}
