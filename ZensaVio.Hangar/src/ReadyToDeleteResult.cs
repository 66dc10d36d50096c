namespace ZensaVio.Hangar;

/// <summary>The result of preparing an add-on for deletion.</summary>
public sealed record ReadyToDeleteResult(int Moved, string Why, string To);
