namespace ZensaVio.Health;

/// <summary>
///     One stall: a freeze and/or a not-responding spell, how long it lasted, and the frame rate just before
/// </summary>
public sealed record StallEvent(DateTime At, bool Freeze, long Ms, double FpsBefore, bool NotResponding);
