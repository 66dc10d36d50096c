using System.Text.Json;
using ZensaVio.App.Config;
using VoiceLink.Config;
using VoiceLink.Ptt;

namespace ZensaVio.App.Modules;

/// Others' landing cards key, on its own hook, reachable from either window (the
/// overlay overlays the sim, the full app the desktop — same as the debrief, so
/// neither needs activating for the other). Pressing it flips "other pilots'
/// landing cards" on or off — the same switch as the checkbox in Landing. The
/// overlay decides whether a press is kept here or passed on.
public sealed class CardsKey : IDisposable
{
    public sealed record CardsKeyState(string Key, string Capturing);

    private readonly AppSettings _app;
    private readonly Action _save;
    private readonly Action<string, string> _log;
    private readonly Action<string, object> _post;
    private readonly Action _changed;    // keys / cards changed: who refreshes them
    private readonly System.Windows.Threading.Dispatcher _ui;
    private KeyboardHook? _hotkey;
    private KeyboardHook? _capture;
    /// <summary>
    /// 1 while a kept press is down. It is written on the hook's thread and read and cleared there
    /// on key-up.
    /// </summary>
    private int _swallowUp;               // the key-up of a kept press is swallowed too
    /// A single key waiting for the pilot's answer to the warning.
    private PttKey? _pendingKey;
    /// Asks the page whether to keep a single-key choice.
    public Action<object>? KeyCheck;
    private string _capturing = "";

    public CardsKey(AppSettings app, Action save, Action<string, string> log, Action<string, object> post, Action changed)
    {
        _app = app; _save = save; _log = log; _post = post; _changed = changed;
        _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        StartHotkey();
    }

    public void Handle(string name, JsonElement msg)
    {
        switch (name)
        {
            case "ready": Push(); break;
            case "captureKey": CaptureKey(); break;
            case "keepKey": AnswerKey(keep: true); break;
            case "dropKey": AnswerKey(keep: false); break;
            case "clearKey": ClearKey(); break;
            case "cancelCapture": CancelCapture(); StartHotkey(); Push(); break;
        }
    }

    public void Push() => _post("state", new CardsKeyState(
        _app.LandingOthersKey.Vk == 0 ? "" : _app.LandingOthersKey.Display.ToUpperInvariant(),
        _capturing));

    public void Flip()
    {
        _app.LandingOthers = !_app.LandingOthers;
        _save();
        _log("info", "other pilots' landing cards " + (_app.LandingOthers ? "on" : "off") + " (their key)");
        _changed();
    }

    private void StartHotkey()
    {
        _hotkey?.Dispose();
        _hotkey = null;
        var key = _app.LandingOthersKey;
        if (key.Vk == 0) return;
        _hotkey = new KeyboardHook();
        // One per hook. A fresh hook starts not down, and OnReset clears it when the hook loses
        // track of key state.
        var down = false; // key auto-repeat: act once per press
        _hotkey.OnReset = () => down = false;
        _hotkey.OnKey = ev =>
        {
            if (ev.IsOurs || ev.Vk != key.Vk) return false;
            if (!ev.Down)
            {
                down = false;
                // Clears the flag so only one key-up is eaten per kept press.
                return Interlocked.Exchange(ref _swallowUp, 0) == 1; // the key-up of a kept press
            }
            // Auto-repeats of a held key do not flip again, but they are swallowed when the first
            // press was kept, so the other window sees neither the press nor its repeats.
            if (down) return _swallowUp == 1;
            down = true;
            // Only the main key has matched here. With the wrong modifiers held the press passes
            // through unhandled.
            if (!key.Accepts(ModifierState.Held())) return false;
            // The overlay says whether the press stays here (swallowed).
            var keep = OverlayController.KeepKeyHere();
            Interlocked.Exchange(ref _swallowUp, keep ? 1 : 0);
            // The hook callback must return quickly and is off the UI thread, so the flip and save
            // run later on the dispatcher.
            _ui.BeginInvoke(Flip);
            return keep;
        };
        try { _hotkey.Start(); }
        catch (Exception ex) { _log("error", "could not listen for the other pilots' landing cards key: " + ex.Message); }
    }

    private void CaptureKey()
    {
        // The current hook is stopped so the key being learned cannot flip the cards while the
        // pilot presses it.
        CancelCapture();
        _hotkey?.Dispose();
        _hotkey = null; // don't fire while learning a new one
        _capturing = "press a key...";
        Push();
        var learn = new PttCapture(); // push-to-talk's rules
        _capture = new KeyboardHook();
        _capture.OnKey = ev =>
        {
            var step = learn.Feed(ev, ModifierState.Held());
            if (step is PttCapture.Step.FirstKey or PttCapture.Step.Holding)
            {
                if (learn.Progress is { } hint)
                {
                    _ui.BeginInvoke(() => { _capturing = hint; Push(); });
                }
                // Keys pressed mid-capture pass through and the key is not yet taken.
                return false;
            }
            var key = learn.Result;
            _ui.BeginInvoke(() =>
            {
                // Runs on the UI thread after the capture hook has returned its answer, so the
                // hook is disposed here, not inside its own callback.
                _capture?.Dispose();
                _capture = null;
                _capturing = "";
                // A single key on its own may not be a safe choice: ask first.
                if (key is not null && PttKey.SingleKeyWarning(key, "the other pilots' landing cards key") is { } singleWarn
                    && KeyCheck is { } check)
                {
                    // Held until keepKey or dropKey arrives. Until then the old key stays in
                    // settings and the old key's hook runs again.
                    _pendingKey = key;
                    check(new { sim = key.Named, note_html = singleWarn });
                }
                else if (key is not null)
                {
                    UseKey(key);
                }
                StartHotkey();
                Push();
            });
            return learn.Swallow;
        };
        try { _capture.Start(); }
        catch (Exception ex)
        {
            // If the capture hook cannot start, the old key goes back on so the pilot is not left
            // without one.
            _log("error", "could not listen for a key: " + ex.Message);
            _capturing = "";
            StartHotkey();
            Push();
        }
    }

    private void UseKey(PttKey key)
    {
        _app.LandingOthersKey = key;
        _save();
        _log("info", "the other pilots' landing cards key is now " + key.Display);
        _changed();
    }

    /// The pilot's answer to the footgun prompt: keep the single key, or try another.
    private void AnswerKey(bool keep)
    {
        var saved = _pendingKey;
        // Taken and cleared first, so a second answer does nothing.
        _pendingKey = null;
        if (keep && saved is not null)
        {
            UseKey(saved);
            StartHotkey();
        }
        Push();   // the key stays as the label says until the pilot says otherwise
    }

    private void ClearKey()
    {
        CancelCapture();
        // A PttKey with Vk 0 means no key. StartHotkey then installs no hook.
        _app.LandingOthersKey = new PttKey();
        _save();
        StartHotkey();
        _log("info", "the other pilots' landing cards key cleared");
        _changed();
        Push();
    }

    /// The page changed while capturing: stop learning so the global see-the-keys
    /// hook isn't left running, and the real key starts again.
    public void PageGone()
    {
        if (_capture is null) return;
        CancelCapture();
        StartHotkey();
        Push();
    }

    private void CancelCapture()
    {
        if (_capture is null) return;
        _capture.Dispose();
        _capture = null;
        _capturing = "";
    }

    public void Dispose()
    {
        CancelCapture();
        _hotkey?.Dispose();
        _hotkey = null;
    }
}
