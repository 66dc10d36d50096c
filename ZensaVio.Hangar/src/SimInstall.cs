namespace ZensaVio.Hangar;

/// <summary>
/// One simulator INSTALL: its id, display name, package folders, community folder,
/// provenance and, optionally, its deployed content configuration.
/// </summary>
/// <param name="Source">Provenance of the install, reported alongside it.</param>
public sealed record SimInstall(string Id, string Name, string Packages, string Community, string Source,
    string ContentXml = "");
