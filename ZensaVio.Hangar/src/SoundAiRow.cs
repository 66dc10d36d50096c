/*
 * Immutable record holding one package entry's identifiers, size and several true/false state
 * flags.
 */
namespace ZensaVio.Hangar;

public sealed record SoundAiRow(
    string Id,
    string Package,
    string Title,
    string Rel,
    long Size,
    bool On,
    bool Changed,
    bool Jetway,
    string Icao,
    string Thumb,
    bool Restored,
    bool Gone);
