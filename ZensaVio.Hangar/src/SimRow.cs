/*
 * Immutable record for one sim entry; Packages and Community default to empty, and Chosen to
 * false.
 */
namespace ZensaVio.Hangar;

public sealed record SimRow(string Id, string Name, bool Running, string Packages = "",
    string Community = "", bool Chosen = false);
