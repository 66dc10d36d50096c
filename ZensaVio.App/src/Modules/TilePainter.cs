/*
 * Draws overlay example pictures on one background STA thread running its own WPF dispatcher, away
 * from the UI thread. Each request becomes a task cached under a string name, so repeat callers
 * share it; the task waits for the dispatcher, then queues drawing at Background priority, and a
 * failure is logged and cached as null.
 */
using System.Collections.Concurrent;
using System.Windows.Threading;
using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

/// <summary>One worker, on its own thread, that paints example pictures — the picture an overlay shows of
/// itself. Kept off the UI thread; each picture is drawn once and kept, and several callers asking for it
/// get the same one.</summary>
public sealed class TilePainter : IDisposable
{
    private readonly Thread _thread;
    private readonly Action<string, string> _log;
    /// <summary>
    /// Holds tasks rather than results; GetOrAdd may run a factory twice under a race, but callers
    /// only get the one stored task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<byte[]?>> _done = new(StringComparer.Ordinal);
    /// <summary>
    /// Asynchronous continuations stop awaiting callers from resuming on the painter thread inside
    /// SetResult, before Dispatcher.Run starts.
    /// </summary>
    private readonly TaskCompletionSource<Dispatcher> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TilePainter(Action<string, string> log)
    {
        _log = log;
        _thread = new Thread(() => { _ready.SetResult(Dispatcher.CurrentDispatcher); Dispatcher.Run(); })
            { IsBackground = true, Name = "ZENSAVIO tile pictures" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public Task<byte[]?> Png(string key, int transparency, string accent)
    {
        // Key "clock", transparency 30 and accent "red" give "clock|30|red".
        var name = $"{key}|{transparency}|{accent}";
        return _done.GetOrAdd(name, _ => Draw(key, transparency, accent));
    }

    public Task<byte[]?> UiPng(string name) => _done.GetOrAdd("ui|" + name, async _ =>
    {
        var dispatcher = await _ready.Task.ConfigureAwait(false);
        try { return await dispatcher.InvokeAsync(() => WidgetSamples.UiPng(name), DispatcherPriority.Background).Task.ConfigureAwait(false); }
        catch (Exception ex) { _log("warn", $"a picture for the Overlays page could not be drawn: {name}: {ex.GetType().Name}: {ex.Message}"); return null; }
    });

    private async Task<byte[]?> Draw(string key, int transparency, string accent)
    {
        var dispatcher = await _ready.Task.ConfigureAwait(false);
        try { return await dispatcher.InvokeAsync(() => WidgetSamples.Png(key, transparency, accent), DispatcherPriority.Background).Task.ConfigureAwait(false); }
        catch (Exception ex) { _log("warn", $"an overlay's example picture could not be drawn: {key}: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    public void Dispose()
    {
        // Skipped when no dispatcher was published; as a background thread it does not hold the
        // process open.
        if (_ready.Task.IsCompleted)
            _ready.Task.Result.BeginInvokeShutdown(DispatcherPriority.Normal);
    }
}
