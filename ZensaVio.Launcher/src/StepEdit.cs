/*
 * Nullable values for launch step fields; Minimised may be omitted.
 */
namespace ZensaVio.Launcher;
public sealed record StepEdit(
    string? Id,
    string? Name,
    bool?   On,
    string? Start,
    int?    WaitSeconds,
    bool?   Admin,
    string? Args,
    bool?   Minimised = null);
