using VoiceLink.Input;

namespace ZensaVio.App.Diagnostics;

/// <summary>
/// Ends the process if the close that has already been decided never finishes.
/// </summary>
/// <remarks>
/// A close the user chose is not optional. The fallback waits only to give a healthy close a
/// moment to finish its steps, on a separate thread that does nothing else: it logs (guarded,
/// because the log file and even stderr may already be closed by the shutdown in progress),
/// releases any keys still held, and exits. Nothing it does depends on the window it is here to
/// recover.
/// </remarks>
public static class QuitFallback
{
    /// <summary>
    /// How long a close may take before the process is ended for it.
    /// </summary>
    public const int DelayMs = 5_000;

    /// <summary>
    /// Arms the exit that runs <paramref name="delayMs"/> from now on a background thread.
    /// <paramref name="exit"/> replaces <c>Environment.Exit(0)</c> when given.
    /// </summary>
    public static void Arm(Action<string, string> say, int delayMs = DelayMs,
        Action? exit = null)
    {
        // A dedicated thread is used, so a hung UI thread cannot delay the exit. Being a
        // background thread, it ends with the process if the close finishes first.
        var thread = new Thread(() =>
        {
            // Nothing cancels this wait. Once armed, the exit runs unless the process has already
            // gone.
            Thread.Sleep(delayMs);
            // Guarded because the log file and even stderr may already be gone by now. The exit
            // below does not depend on this line and must not be lost to it.
            try
            {
                // delayMs 5000 prints "5" and 2500 prints "2.5".
                say("warn", $"app: quitting: still here {delayMs / 1000.0:0.#} s after everything was saved, because the window's last step never ran. Ending ZENSAVIO now");
            }
            catch (Exception x) when (x is ObjectDisposedException or IOException or
                                          InvalidOperationException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceWarning("app: the quit fallback couldn't log: " + x.GetType().Name + ": " + x.Message);
            }
            // A keyboard that refuses is not retried: ending the process is what stops fighting it.
            KeySender.ReleaseAll();
            (exit ?? (() => Environment.Exit(0)))();
        }) { IsBackground = true, Name = "zensavio-quit-fallback" };
        thread.Start();
    }
}
