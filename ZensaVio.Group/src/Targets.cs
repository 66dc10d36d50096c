namespace ZensaVio.Group;

/// <summary>A frame that designates a landing target.</summary>
public sealed record TargetPack(LandingTarget Target, double LeftMs, IReadOnlyList<(string Name, double Offset)> Results, bool Mine);

/// <summary>Final results of a finished landing target.</summary>
public sealed record TargetEnd(string Id, string Icao, IReadOnlyList<(string Name, double Offset)> Results);
