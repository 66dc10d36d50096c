using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZensaVio.App.Modules;

// A marker kind for each airport and each leg of a route, kept so that a route
// flown before can be marked again from the same plan.
public sealed class MarkerPlan
{
    /// <summary>
    /// The most plans Remember keeps, newest first.
    /// </summary>
    public const int KeptRoutes = 20;

    // Clean rejects a route with more airports than this.
    public const int MaxAirports = 20;

    [JsonPropertyName("airports")]
    public List<string> Airports { get; set; } = new();

    // One marker kind to each airport, and to the leg that leaves it.
    [JsonPropertyName("at")]
    public List<string> At { get; set; } = new();

    /// <summary>
    /// One entry per leg, so always one fewer than Airports when built by Clean.
    /// </summary>
    [JsonPropertyName("legs")]
    public List<string> Legs { get; set; } = new();

    /// <summary>
    /// True when at least one airport or leg has a non-empty kind.
    /// </summary>
    [JsonIgnore]
    public bool Any => At.Any(k => k.Length > 0) || Legs.Any(k => k.Length > 0);

    // Whether `codes` is the route the plan was shaped for — everything else is read
    // down from that shape, so this is what stops a plan for one flight marking another.
    public bool Fits(IReadOnlyList<string> codes)
        => codes.Count >= 2 && codes.Count == Airports.Count && codes.Zip(Airports).All(
            p => string.Equals(p.First.Trim(), p.Second, StringComparison.OrdinalIgnoreCase));

    // The plan to carry on from: the pinned one while its route still stands, else the
    // newest kept plan that still fits — so rebuilding a previously flown trip is free.
    public static MarkerPlan? For(IReadOnlyList<string> codes, IEnumerable<MarkerPlan>? kept, MarkerPlan? last)
        => last is { Any: true } l && l.Fits(codes)
            ? l
            : kept?.FirstOrDefault(p => p.Any && p.Fits(codes));

    // The same plan with the race marker taken off its legs.
    public MarkerPlan WithoutRace() => !Legs.Contains("race") ? this : new MarkerPlan
    {
        Airports = Airports,
        At = At,
        Legs = Legs.Select(k => k == "race" ? "" : k).ToList(),
    };

    // Newest plan first: a kept plan for the same route is replaced, and no more than
    // KeptRoutes plans are kept.
    public static void Remember(List<MarkerPlan> kept, IReadOnlyList<string> airports, MarkerPlan? plan)
    {
        // Any kept plan for this route is dropped even when the new plan is null or empty, so
        // saving an empty plan forgets the route.
        kept.RemoveAll(p => p.Fits(airports));

        // Race markers are never kept, and a plan left with no kinds is not stored.
        if (plan?.WithoutRace() is { Any: true } r) kept.Insert(0, r);
        // With KeptRoutes at 20, a 21st plan drops the oldest, the one at the end.
        if (kept.Count > KeptRoutes) kept.RemoveRange(KeptRoutes, kept.Count - KeptRoutes);
    }

    // Only kind ids go in, so only those are checked: a value that is not a known kind
    // is read as "none", and every other mark is kept.
    public static MarkerPlan? Clean(IReadOnlyList<string>? airports, IReadOnlyList<string>? at, IReadOnlyList<string>? legs)
    {
        // A route needs at least one leg, so fewer than two airports yields no plan, as do null
        // and more than MaxAirports.
        if (airports is not { Count: >= 2 and <= MaxAirports }) return null;
        // Codes are stored trimmed and upper-cased; Fits trims only the incoming side and compares
        // ignoring case.
        var codes = airports.Select(a => (a ?? "").Trim().ToUpperInvariant()).ToList();
        if (codes.Any(c => c.Length is < 2 or > 8 || !c.All(char.IsAsciiLetterOrDigit))) return null;

        return new MarkerPlan
        {
            Airports = codes,
            At = codes.Select((_, i) => At_(at, i, true)).ToList(),
            Legs = Enumerable.Range(0, codes.Count - 1).Select(i => At_(legs, i, false)).ToList(),
        };
    }

    internal static string At_(IReadOnlyList<string>? list, int i, bool airport)
    {
        // An index past the end of the list, a null list or a null entry reads as no kind.
        var kind = RouteMarkers.Kind(list is not null && i < list.Count ? (list[i] ?? "").Trim().ToLowerInvariant() : "");
        // A kind is kept only where it may appear: airport kinds at airports, route kinds on legs.
        return kind is not null && (airport ? kind.Airport : kind.Route) ? kind.Key : "";
    }
}

public sealed record MarkerKind(
    string Key, string Title, string Name, string Note, bool Airport, bool Route);

// Where a mark on a course sits: `AlongNm` is its distance along the course and
// `Leg` the part of the course it belongs to.
public sealed record MarkerSpot(
    string Key, string Kind, string Title, double Lat, double Lon, double Hdg,
    bool InAir, double AlongNm, int Leg, string Airport);

// A resolved course: the polyline, the running distance to each of its points,
// the marks placed on it and its notes.
public sealed record MarkerCourse(
    IReadOnlyList<(string Id, double Lat, double Lon)> Points,
    double[] CumNm,
    IReadOnlyList<MarkerSpot> Spots,
    IReadOnlyList<string> Notes);
