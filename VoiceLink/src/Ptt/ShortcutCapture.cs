namespace VoiceLink.Ptt;

/// <summary>
/// Learns the keystroke a command sends, on its own hook and by push-to-talk's rules
/// (<see cref="PttCapture"/>). Captured gets the key spec, or null when Esc cancelled it.
/// Both callbacks run on the hook's thread.
/// </summary>
public sealed class ShortcutCapture
{
    private KeyboardHook? _hook;

    public Action<string>? Progress { get; set; }
    public Action<string?>? Captured { get; set; }

    public void Start()
    {
        Cancel();
        var learn = new PttCapture();
        var hook = new KeyboardHook();
        hook.OnKey = ev =>
        {
            if (learn.Feed(ev, ModifierState.Held()) is not PttCapture.Step.Done)
            {
                if (learn.Progress is { } p) Progress?.Invoke(p);
                return false;
            }
            Cancel();
            Captured?.Invoke(learn.Result?.Spec);
            return learn.Swallow;
        };
        // Set before the hook starts, so a key that ends the capture at once still finds it.
        _hook = hook;
        try { hook.Start(); }
        catch { Cancel(); throw; }
    }

    /// <summary>Stops listening; nothing more is reported.</summary>
    public void Cancel() => Interlocked.Exchange(ref _hook, null)?.Dispose();
}
