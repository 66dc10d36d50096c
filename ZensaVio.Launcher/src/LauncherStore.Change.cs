namespace ZensaVio.Launcher;

/// The other half of the store: the one path every change to the profiles takes.
public sealed partial class LauncherStore
{
    /// <summary>
    /// Runs a change against the saved data and writes it out, as <see cref="TriggerStore.Edit"/> does
    /// for the routines: the change and the save happen under one lock, so another change cannot slip
    /// between them. What the change returns is handed back to its caller.
    /// </summary>
    private T Change<T>(Func<LauncherData, T> change)
    {
        T result;
        lock (_gate)
        {
            result = change(_data);
            Save();
        }
        // Raised outside the lock, so a handler can read Snapshot straight away.
        Changed?.Invoke();
        return result;
    }
}
