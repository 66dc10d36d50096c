using ZensaVio.App.Config;
using System.Text.Json;
using VoiceLink;
using VoiceLink.Config;
using VoiceLink.Ptt;
using VoiceLink.Speech;

namespace ZensaVio.App.Modules;

/// <summary>
/// ZENSAVIO's own voice.
///
/// Windows's own speech synthesiser speaks, the sound goes out the device the
/// person chose, and ZENSAVIO's mute key switches it on and off.
///
/// What it says. Each kind of line ZENSAVIO says has a switch of its
/// own, on top of the master one, so a flight can take the answers and leave
/// the routines alone, or the other way round. Read-back follows VoiceLink's
/// own setting. Two things do not ask leave at all: the test, and
/// `speech.stop`, because the point of that one is silence.
///
/// Whether the sound output is kept open is the person's own say-so, applied
/// whenever the settings change.
/// </summary>
public sealed class SpeechModule : IDisposable {
    private readonly AppSettings _app;
    private readonly Action _save;
    private readonly Action<string, string> _log;
    private readonly Action<string, object?> _post;
    private readonly Func<Engine?> _engine;
    private readonly System.Windows.Threading.Dispatcher _ui;

    public Speaker Speaker { get; }

    private KeyboardHook? _hotkey;        // listening for the key that mutes, or not
    private KeyboardHook? _capture;       // listening for a key to bind, or not
    private string _capturing = "";       // what to show while one is being bound
    private int _swallowUp;               // 1 while the earlier press's key-up still has to be swallowed
    public Action<object?>? KeyCheck;     // asks whether a risky key should be kept
    private PttKey? _pendingKey;          // the key waiting on a yes or no

    public SpeechModule(AppSettings app, Action save, Action<string, string> log,
        Action<string, object?> post, Func<Engine?> engine) {
        _app = app;
        _save = save;
        _log = log;
        _post = post;
        _engine = engine;
        _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        Speaker = new Speaker {
            Log = (level, text) => _log(level, text.StartsWith("voice: ", StringComparison.Ordinal) ? text[7..] : text),
        };
        // Whether a line may be said is asked of the switch for what
        // it is at that moment.
        Speaker.Allowed = Allowed;
        // Holding is true only while hold is chosen and the engine is listening; with no engine it
        // is false.
        Speaker.Holding = () => _app.SpeechHold && (_engine()?.Listening ?? false);
        Apply();
        if (!Speaker.Available)
            _log("warn", "Windows has no voice to speak with, so nothing ZENSAVIO says will be heard");
        StartHotkey();
    }

    /// <summary>
    /// Whether a line may be said, for what it is.
    ///
    /// Nothing is said while the master switch is off. Read-back follows
    /// VoiceLink's own setting, and is allowed when there is no engine.
    /// Answers, delivery, routines and pause each have a switch of
    /// ZENSAVIO's own.
    ///
    /// Anything else, the test among it, asks nothing more.
    /// </summary>
    private bool Allowed(SpeechSource s) {
        if (!_app.SpeechOn) return false;
        return s switch {
            SpeechSource.Commands => _engine()?.Settings.ReadBack ?? true,
            SpeechSource.Answers => _app.SpeakAnswers,
            SpeechSource.Delivery => _app.SpeakWingLink,
            SpeechSource.Routines => _app.SpeakRoutines,
            SpeechSource.Pause => _app.SpeakPause,
            _ => true,
        };
    }

    private void Apply() {
        // Clamped again here as well as in Set, since the saved settings may hold values outside
        // the range.
        Speaker.Volume = Math.Clamp(_app.SpeechVolume, 0, 100);
        Speaker.Rate = Math.Clamp(_app.SpeechRate, -10, 10);
        Speaker.Voice = _app.SpeechVoice ?? "";
        Speaker.DeviceId = _app.SpeechDevice ?? "";
        Speaker.Hold(_app.SpeechKeepOpen);
    }

    /// <summary>Say something; a line of ZENSAVIO's own unless it says what it is. True if it will be said.</summary>
    public bool Say(string words, SpeechSource source = SpeechSource.App) => Speaker.Say(words, source);

    /// <summary>The voice phrases a routine can start on: each enabled command's id and its first phrase.</summary>
    public IReadOnlyList<(string Word, string Text)> Phrases() =>
        _engine() is { } e ? [.. e.Record.Enabled.Where(c => c.Phrases.Count > 0).Select(c => (c.Id, c.Phrases[0]))] : [];

    /// <summary>A phrase that only starts routines, added to the voice commands (VoiceModule.AddRoutinePhrase):
    /// its id, or an empty id and why not.</summary>
    public (string Id, string? Error) Add(string say) =>
        VoiceModule.Of(_engine()) is { } voice ? voice.AddRoutinePhrase(say) : ("", "voice commands aren't running");

    /// <summary>Handles a message addressed to the voice.</summary>
    public void Handle(string name, JsonElement msg) {
        switch (name) {
        case "ready":
            Push();
            break;

        case "set":
            Set(msg);
            break;

        case "test":
            if (!Speaker.Available) {
                _log("warn", "Test: Windows has no voice to speak with");
                break;
            }
            Speaker.Say("This is ZENSAVIO. Gear down, three green.", SpeechSource.Test);
            break;

        case "tone":
            // A tone, so the sound output can be checked on its own.
            var open = msg.TryGetProperty("on", out var o) && o.ValueKind == JsonValueKind.True;
            // Only a failure to open is warned about; a failure while closing is not.
            if (!Speaker.Tone(open) && open) _log("warn",
                "Test audio: no sound output would open");
            break;

        case "stop":
            // Stop talking: the line being said and anything waiting, gone.
            Speaker.StopNow();
            _log("info", "ZENSAVIO's voice: Stop talking, the line being said and any waiting were dropped");
            break;

        case "captureKey": CaptureKey(); break;
        case "keepKey": AnswerKey("keep"); break;
        case "dropKey": AnswerKey(""); break;
        case "clearKey": ClearKey(); break;
        case "cancelCapture":
            CancelCapture();
            // Capture turned the mute hook off, so cancelling must put it back.
            StartHotkey();
            Push();
            break;
        }
    }

    private void Set(JsonElement m) {
        bool? b(string n) => m.TryGetProperty(n, out var e)
            && e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : null;
        int? i(string n) => m.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt32(out var v) ? v : null;
        string? s(string n) => m.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;

        if (b("on") is { } on) SetOn(on, spoken: false);
        if (i("volume") is { } vol) _app.SpeechVolume = Math.Clamp(vol, 0, 100);
        if (i("rate") is { } rate) _app.SpeechRate = Math.Clamp(rate, -10, 10);
        // An empty name means the default voice; an unknown name is ignored and the old choice
        // kept.
        if (s("voice") is { } voice) _app.SpeechVoice = voice.Length == 0 || Speaker.Voices().Contains(voice) ? voice : _app.SpeechVoice;
        // A device by its identifier, which is Windows's own and survives a restart; the
        // name rides along only so a device that is asleep can still be spoken of.
        if (s("device") is { } dev) {
            // An empty identifier means the default device and clears the remembered name.
            if (dev.Length == 0) { _app.SpeechDevice = ""; _app.SpeechDeviceName = ""; }
            else {
                var found = Speaker.Devices().FirstOrDefault(d => d.Id == dev);
                // The device is a struct-like value, so no match gives a null Id; an unknown
                // identifier leaves the setting as it was.
                if (found.Id != null) { _app.SpeechDevice = found.Id; _app.SpeechDeviceName = found.Name; }
            }
        }
        if (b("hold") is { } hold) _app.SpeechHold = hold;
        // Only logged when the value really changes; Apply below reapplies it either way.
        if (b("keepOpen") is { } keep && keep != _app.SpeechKeepOpen) {
            _app.SpeechKeepOpen = keep;
            _log("info", "ZENSAVIO's sound " + (keep ? "is kept open (Settings, ZENSAVIO's voice)" : "opens only while it plays"));
        }
        // What it says. Each on its own, like the switch above.
        if (b("answers") is { } answers) _app.SpeakAnswers = answers;
        if (b("winglink") is { } delivery) _app.SpeakWingLink = delivery;
        if (b("routines") is { } routines) _app.SpeakRoutines = routines;
        if (b("pause") is { } pause) _app.SpeakPause = pause;
        // Apply runs after all fields are read, so one message with several changes reaches the
        // speaker once.
        Apply();
        _save();
        Push();
    }

    private void SetOn(bool on, bool spoken) {
        // Same value: no log, no stop and no spoken confirmation.
        if (_app.SpeechOn == on) return;
        _app.SpeechOn = on;
        if (!on) Speaker.StopNow();       // switching it off must stop what it is saying
        _log("info", "ZENSAVIO's voice is " + (on ? "on" : "off") + (spoken ? " (the mute key)" : ""));
        // Spoken as a test so it bypasses the switches; off says nothing since speech was just
        // stopped.
        if (on && spoken) Speaker.Say("Voice on", SpeechSource.Test);
    }

    public void Push() {
        var all = Speaker.Devices();
        // Missing only when a device is chosen and none listed has its identifier.
        bool missing = _app.SpeechDevice.Length > 0 && all.All(d => d.Id != _app.SpeechDevice);
        _post("state", new SpeechState(
            On: _app.SpeechOn,
            Available: Speaker.Available,
            Volume: _app.SpeechVolume,
            Rate: _app.SpeechRate,
            Voice: _app.SpeechVoice,
            Voices: Speaker.Voices(),
            Device: _app.SpeechDevice,
            // Kept even while the device is asleep, so the page can still say which.
            DeviceMissing: missing ? _app.SpeechDeviceName : "",
            Devices: all.Select(d => new SpeechDevice(d.Id, d.Name)).ToList(),
            Hold: _app.SpeechHold,
            KeepOpen: _app.SpeechKeepOpen,
            Answers: _app.SpeakAnswers,
            Winglink: _app.SpeakWingLink,
            Routines: _app.SpeakRoutines,
            Pause: _app.SpeakPause,
            Key: _app.SpeechMuteKey.Vk == 0 ? "" : _app.SpeechMuteKey.Display.ToUpperInvariant(),
            Capturing: _capturing));
    }

    // ------- the mute key -------------------------------------------

    /// <summary>Listen for the configured key, to mute and unmute the voice.</summary>
    private void StartHotkey() {
        // Any earlier hook is dropped first, so repeated calls never leave two hooks toggling the
        // voice.
        _hotkey?.Dispose();
        _hotkey = null;
        var key = _app.SpeechMuteKey;
        // A key code of zero means no mute key, and then nothing listens.
        if (key.Vk == 0) return;

        _hotkey = new KeyboardHook();
        bool down = false;
        // A reset of the hook forgets the held state, so the next press toggles again.
        _hotkey.OnReset = () => down = false;
        _hotkey.OnKey = ev => {
            // Events the program raised itself are ignored, so injected keys never toggle the
            // mute.
            if (ev.IsOurs || ev.Vk != key.Vk) return false;
            if (!ev.Down) {
                down = false;
                // A key-up ends the press; it is swallowed only if the matching key-down was, so
                // the foreground app never sees an unmatched up.
                return Interlocked.Exchange(ref _swallowUp, 0) == 1;
            }
            // Auto-repeat while held: no second toggle, and the repeats are swallowed exactly when
            // the first press was.
            if (down) return _swallowUp == 1;
            down = true;
            // The press is marked down before the modifier check, so a held key with the wrong
            // modifiers still does not toggle on repeat.
            if (!key.Accepts(ModifierState.Held())) return false;
            bool swallow = OverlayController.KeepKeyHere();
            // Set before returning, because the key-up may arrive on the hook before the UI work
            // below has run.
            Interlocked.Exchange(ref _swallowUp, swallow ? 1 : 0);
            // The hook callback must return quickly and is not the UI thread; the toggle, save and
            // push run on the dispatcher.
            _ui.BeginInvoke(() => {
                SetOn(!_app.SpeechOn, spoken: true);
                _save();
                Push();
            });
            return swallow;
        };
        try { _hotkey.Start(); }
        catch (Exception e) { _log("error", "could not listen for the voice's mute key: " + e.Message); }
    }

    /// <summary>Listen for the next key press and use that as the mute key.</summary>
    private void CaptureKey() {
        CancelCapture();
        // With the mute hook still running, pressing the current key would toggle the voice
        // instead of being learned.
        _hotkey?.Dispose(); _hotkey = null;  // let the key be learned even if it is the current one
        _capturing = "press a key...";
        Push();

        var learn = new PttCapture();
        _capture = new KeyboardHook();
        _capture.OnKey = ev => {
            var step = learn.Feed(ev, ModifierState.Held());
            // Rejected and Finished both mean the capture is still going; only the remaining step
            // yields a key.
            if (step is PttCapture.Step.Rejected or PttCapture.Step.Finished) {
                // A modifier: show it filling in.
                var p = learn.Progress;
                // Progress is copied into p here, so the UI shows the text as it stood at this
                // event.
                if (p != null) _ui.BeginInvoke(() => { _capturing = p; Push(); });
                return false;
            }
            var key = learn.Result;
            _ui.BeginInvoke(() => {
                // Stops listening once a key is learned; the null check covers a cancel that ran
                // before this queued work.
                _capture?.Dispose(); _capture = null;
                _capturing = "";
                // A bare or typing key is unsafe as a push-to-talk key or as a voice
                // mute key; warn before using it, and let keeping it be the answer.
                if (key != null) {
                    string? warning = PttKey.SingleKeyWarning(key, "the voice's mute key");
                    // Without a KeyCheck handler the risky key is used straight away.
                    if (warning != null && KeyCheck != null) {
                        _pendingKey = key;
                        KeyCheck(new { name = key.Named, warning });
                        // The mute hook restarts on the old key while the question is open; the
                        // new key only replaces it on "keep".
                        StartHotkey();
                        Push();
                        return;
                    }
                }
                if (key != null) UseKey(key);
                StartHotkey();
                Push();
            });
            return learn.Swallow;
        };
        try { _capture.Start(); }
        catch (Exception e) {
            _log("error", "could not listen for a key: " + e.Message);
            _capturing = "";
            StartHotkey();
            Push();
        }
    }

    private void UseKey(PttKey key) {
        _app.SpeechMuteKey = key;
        _save();
        _log("info", "the voice's mute key is now " + key.Display);
    }

    private void AnswerKey(string answer) {
        var key = _pendingKey;
        // Cleared first, so a second answer finds nothing pending and only pushes state.
        _pendingKey = null;
        if (answer == "keep" && key is not null) {
            UseKey(key);
            StartHotkey();
        }
        Push();
    }

    private void ClearKey() {
        CancelCapture();
        _app.SpeechMuteKey = new PttKey();
        _save();
        StartHotkey();
        _log("info", "the voice's mute key cleared");
        Push();
    }

    public void PageGone() {
        // Nothing to restore unless a capture is in progress.
        if (_capture == null) return;
        CancelCapture();
        StartHotkey();      // the key is free again; put the mute back
        Push();
    }

    private void CancelCapture() {
        if (_capture == null) return;
        _capture.Dispose();
        _capture = null;
        _capturing = "";
    }

    public sealed record SpeechDevice(string Id, string Name);

    /// What it speaks, and what it says -- the person's own switches.
    /// `On` is the master: off speaks nothing at all, whatever the switches
    /// below say.
    public sealed record SpeechState(bool On, bool Available, int Volume, int Rate, string Voice,
        IReadOnlyList<string> Voices, string Device, string DeviceMissing, IReadOnlyList<SpeechDevice> Devices,
        bool Hold, bool KeepOpen, bool Answers, bool Winglink, bool Routines, bool Pause,
        string Key, string Capturing);

    public void Dispose() {
        CancelCapture();
        _hotkey?.Dispose();
        _hotkey = null;
        Speaker.Dispose();
    }
}
