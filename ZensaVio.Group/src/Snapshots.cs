namespace ZensaVio.Group;

using System.Linq;

/// <summary>
/// Immutable record of one medal set, with its facts keyed by name. Version travels with the data,
/// and as a record it takes part in value equality, so two sets differing only in Version are not
/// equal.
/// </summary>
public sealed record MedalSet(
    string Name,
    string Icao,
    int Version,
    IReadOnlyDictionary<string, double> Facts);

/// <summary>
/// Standing for one airport: the same rows ranked two ways, by score and by rate, plus the pilots
/// who departed and still await release.
/// </summary>
public sealed record AirportBoard(
    string Icao,
    IReadOnlyList<BoardRow> ByScore,
    IReadOnlyList<BoardRow> ByRate,
    IReadOnlyList<string> Waiting);          // departed, waiting for a dispatcher's release

/// <summary>What a pilot has done across the group, shown on their own pilot card (R4): the
/// flights they have joined and the flights they have gone missing from.</summary>
public sealed record PilotGroupFacts(string Name, int Joined, int Drops);

/// <summary>One decoded flight results page (R3 — a flight's results are its leader's share). A
/// participant holds the whole board; a non-participant holds only the host's airport.</summary>
public sealed record FlightResults(
    string Code,
    string Leader,                              // empty when the renderer could not show who led
    string How,
    string At,                                  // the renderer's display form of the end time
    string Airport,
    bool AirportByLeader,                       // true when Airport is the leader's, not the host's
    IReadOnlyList<BoardRow> ByScore,
    IReadOnlyList<BoardRow> ByRate,
    IReadOnlyList<BoardRow> AirportByScore,
    IReadOnlyList<BoardRow> AirportByRate,
    bool Mine = false);             // the viewer flew this flight — "Your best flight" (R57)
