namespace ZensaVio.Hangar;

/// <summary>What an entry in a sim's Community folder is.</summary>
public enum Kind { Folder, OurLink, OtherLink, BrokenLink }

/// <summary>
/// One entry of a Community folder as the scan found it: a real folder, ZENSAVIO's link into the
/// library, another app's link, or a link whose target has gone. Target is where a link points.
/// </summary>
public sealed record Entry(string Name, string Path, Kind Kind, string? Target, Package? Package = null);
