namespace ZensaVio.Group;

/// <summary>
/// One saved challenge: its definition, the route frozen with it, when it was saved and
/// whether it was imported.
/// </summary>
public sealed record SavedChallenge(
    ChallengeDef Def,
    IReadOnlyList<ChallengePoint> Route,
    DateTime Saved,
    bool Imported = false)
{
    /// <summary>Def id plus the hash of the route.</summary>
    public string NumberKey => Def.Id + ChallengeStore.RouteHash(Route);
}

/// <summary>
/// A point may have null Lat and Lon, so consumers must handle points that carry only an id.
/// </summary>
public sealed record ChallengePoint(string Id, double? Lat, double? Lon);
