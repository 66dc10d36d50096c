namespace ZensaVio.Launcher;

/// <summary>
/// What a shared routines file gave, read by <see cref="TriggerStore.ReadShared"/>. A null
/// <paramref name="Triggers"/> means the file as a whole was refused, and <paramref name="Refusal"/>
/// says why; <paramref name="Dropped"/> lists what was left out of a file that was read.
/// </summary>
public sealed record TriggerImport(List<Trigger>? Triggers, string Refusal, List<string> Dropped);
