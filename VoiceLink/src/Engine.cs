using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VoiceLink.Config;
using VoiceLink.Input;
using VoiceLink.Ptt;
using VoiceLink.Speech;
using VoiceLink.Audio;

namespace VoiceLink;

public sealed class Engine : IDisposable
{
    private readonly object _gate = new();

    /// <summary>The name ZENSAVIO runs under, so its own front can be told apart from the
    /// sim's.</summary>
    public static readonly string SelfName = Process.GetCurrentProcess().ProcessName + ".exe";
    private readonly KeySender _sender = new();
    private VoiceLink.Speech.VoskEngine? _rec;
    private KeyboardHook? _hook;
    private int _held;
    private const int FromKey = 1, FromButton = 2, FromDeck = 4;
    private int _pttDown;
    private volatile bool _pttKeep;
    private readonly List<LogLine> _log = new();
    private readonly object _logGate = new();
    private DateTime _lastFire = DateTime.MinValue;
    private string _lastForeground = "";
    private readonly SilentStreak _silent = new();
    private CancellationTokenSource? _test;
    private Timer? _holdCap;
    private Timer? _foregroundWatch;
    private DateTime _mutedSaid = DateTime.MinValue;

    public Settings Settings { get; private set; } = new();
    public VoiceLink.Speech.CommandSet Record { get; private set; } = new();
    public ProfileSet Profiles { get; private set; } = ProfileSet.Default();
    /// <summary>The voice profiles, by id and name, for the routines' editor.</summary>
    public IEnumerable<Profile> Voices => Profiles.Profiles;
    public Rejections Review { get; } = Rejections.Load();
    public string ModelPath { get; private set; } = "";

    public bool Armed { get; private set; }
    public bool Listening { get; private set; }
    public double Level => _rec?.Level ?? 0;
    public bool Practice { get; set; }
    public Speaker? Speaker { get; set; }

    /// <summary>Sends a command to the sim; returns null on success or the reason it did not go.</summary>
    public Func<VoiceLink.Speech.Command, string?>? SendToSim { get; set; }
    /// <summary>Sends a spoken figure or word-for-word sim command; returns null on success or the reason.</summary>
    public Func<SimSend, string?>? SendNumber { get; set; }
    /// <summary>Answers a question id with what the sim says.</summary>
    public Func<string, string?>? Answer { get; set; }

    public event Action<Heard>? Heard;
    public event Action<string, string, bool>? Executed;
    /// <summary>A command was heard and did not go through; (id, why). Lets the drawing show a cross.</summary>
    public event Action<string, string>? NotSent;
    /// <summary>A press came in while ZENSAVIO is muted. Throttled to one every 1.5 seconds, so a burst of
    /// ignored key repeats is one beep rather than a wall of noise.</summary>
    public event Action? PressedWhileMuted;
    /// <summary>A run of held transmissions came back empty, so push-to-talk is open but hearing
    /// nothing. The text is what the tip box should say.</summary>
    public event Action<string>? SilentHolds;
    /// <summary>Test state: (id, state, seconds left) with state one of sent, waiting, timeout, failed, replaced, practice.</summary>
    public event Action<string, string, int>? TestProgress;
    public event Action<LogLine>? Logged;
    public event Action? StatusChanged;
    public event Action? ProfileChanged;
    /// <summary>While practising, every recognition is offered here and nothing is sent.</summary>
    public event Action<Heard>? Practised;
    /// <summary>A number, sim word or question went to the sim: (what was heard, what was set or said, success).</summary>
    public event Action<string, string, bool>? SimSaid;

    public void Start(Settings settings, ProfileSet profiles, VoiceLink.Speech.CommandSet record, string modelPath)
    {
        // Stop first, so a second Start never leaves the old recogniser, hook, timers or joystick
        // handler running next to the new ones.
        Stop();
        Settings = settings;
        Profiles = profiles;
        Record = record;
        ModelPath = modelPath;
        // Releases any key the sender may have left down before, so no modifier carries over into
        // the new session.
        KeySender.ReleaseAll();
        ApplyModifierSwap();

        int device = MicIndex(settings.Mic);
        // A negative index means either no microphone was chosen or none matched; the engine stays
        // stopped, with no hook and not armed.
        if (device < 0)
        {
            Say("error", settings.Mic.Length == 0
                ? "no microphone chosen - pick one on the start screen"
                : $"no capture device matching \"{settings.Mic}\" - pick another in Voice commands");
            return;
        }

        try
        {
            _rec = new VoiceLink.Speech.VoskEngine(modelPath, device, settings.PreRollMs)
            {
                AcceptAt = settings.AcceptAt,
                UnsureAt = settings.UnsureAt,
                ExactAt = settings.ExactAt,
                TailMs = settings.TailMs,
                MicOnlyWhileHeld = settings.MicOnlyWhileHeld,
            };
            _rec.Result += OnHeard;
            _rec.MicStopped += why =>
            {
                Say("error", $"voice: the microphone stopped ({why}); it is reopened on the next press, or when Windows wakes");
                StatusChanged?.Invoke();
            };
            // With MicOnlyWhileHeld the microphone opens only when a transmission starts;
            // otherwise it runs all the time so the pre-roll has audio to take from.
            if (!settings.MicOnlyWhileHeld) _rec.StartMic();
            try
            {
                // The grammar is loaded after the microphone starts; an empty grammar throws
                // InvalidOperationException, which is caught below so the hook and the profile
                // switch still get set up.
                var ready = _rec.LoadGrammar(Prepared(record));
                Say("info", $"{record.PhraseCount} phrases ready in {ready.TotalMilliseconds:F0}ms " +
                            $"({Path.GetFileName(modelPath)}, mic: {_rec.MicName}, " +
                            $"profile: {Profiles.Current?.Name ?? "none"})");
            }
            catch (InvalidOperationException e)
            {
                // A grammar with nothing in it - usually every command switched off. The app
                // should still start, or there is no way to switch one back on.
                Say("warn", $"voice is ready but has nothing to listen for: {e.Message}");
            }
        }
        catch (Exception e)
        {
            Say("error", $"could not start the recogniser: {e.Message}");
            // Any other failure leaves the engine without a hook, foreground watch or armed state,
            // so no press can reach a recogniser that is not there.
            return;
        }

        // The hook is set up only once the recogniser exists, so a press can never call Press with
        // _rec still null.
        StartHook();
        StartForegroundWatch();
        Armed = settings.ArmedOnStart;
        StatusChanged?.Invoke();
    }

    public void Stop()
    {
        StopListening();
        // The timers, hook and recogniser are torn down under _gate, so StartListening and
        // StopListeningAndFlush never see a recogniser halfway through disposal.
        lock (_gate)
        {
            _holdCap?.Dispose();
            _holdCap = null;
            _foregroundWatch?.Dispose();
            _foregroundWatch = null;
            _hook?.Dispose();
            _hook = null;
            VoiceLink.Ptt.JoystickInput.Shared.Button -= OnJoyButton;
            // The handler is detached before Dispose, so a late result from the recogniser being
            // closed is not acted on.
            if (_rec is not null) { _rec.Result -= OnHeard; _rec.Dispose(); _rec = null; }
        }
        Review.SaveIfDirty();
        KeySender.ReleaseAll();
    }

    public void SetArmed(bool on)
    {
        Armed = on;
        Say("info", on ? "listening" : "muted");
        if (!on)
        {
            // Muting throws away a transmission already in progress rather than acting on it, and
            // clears the held mask so the next press after unmuting starts a fresh one.
            StopListening();
            Interlocked.Exchange(ref _held, 0);
        }
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Work out which modifier swap the sim uses, and apply it to the sender.
    ///
    /// Run when the engine starts, when the swap setting changes, and when the last read
    /// has gone stale.
    /// </summary>
    private void ApplyModifierSwap()
    {
        var swap = RemapDetector.SwapFor(Settings.ModifierSwap, out string note);
        _sender.ModifierSwap = swap;
        _swapReadAt = DateTime.UtcNow;
        // The note is logged only when it changes, so the read every 30 seconds does not fill the
        // log.
        if (note != RemapNote) Say("info", note);
        RemapNote = note;
    }

    /// <summary>Re-read the swap when the last read is more than 30 seconds old.</summary>
    private void ReadSwapIfStale()
    {
        // Example: a read at 12:00:00 is used until 12:00:30; the first AsPressed or SendKey after
        // that reads it again.
        if ((DateTime.UtcNow - _swapReadAt).TotalSeconds > 30) ApplyModifierSwap();
    }

    /// <summary>Load a profile's word list and switch the recogniser to it. Returns false if the id is unknown.</summary>
    public bool UseProfile(string id, bool sayWhy = true)
    {
        var p = Profiles.Profiles.FirstOrDefault(x => x.Id == id);
        if (p == null) { Say("warn", $"no profile \"{id}\""); return false; }
        // Choosing the active profile again does nothing, unless its list is still empty and has
        // to be loaded.
        if (Profiles.Active == id && Record.Commands.Count > 0) return true;

        VoiceLink.Speech.CommandSet set;
        try
        {
            // Loaded before the active profile is changed, so a file that will not load leaves the
            // current profile and grammar as they were.
            set = UserLists.Load(Profiles.PathOf(p), Say);
        }
        catch (Exception e)
        {
            Say("error", $"could not load {p.Name}: {e.Message}");
            return false;
        }
        Profiles.Active = id;
        Profiles.Save();
        Record = set;
        ReloadRecord(set, quiet: true);
        if (sayWhy) Say("info", $"profile {p.Name} - {set.PhraseCount} phrases");
        ProfileChanged?.Invoke();
        StatusChanged?.Invoke();
        return true;
    }

    private void StartForegroundWatch()
    {
        _foregroundWatch = new Timer(_ =>
        {
            try
            {
                var fg = ForegroundProcess();
                // Polled every 500 ms; the status and the profile switch act only when the process
                // in front changes.
                if (fg == _lastForeground) return;
                _lastForeground = fg;
                StatusChanged?.Invoke();
                if (!Profiles.AutoSwitch) return;
                var p = Profiles.ForProcess(fg);
                // Switching only when the matched profile is not the active one keeps the 500 ms
                // poll from reloading the same grammar again and again.
                if (p != null && p.Id != Profiles.Active)
                {
                    Say("info", $"{fg} is in front - switching to {p.Name}");
                    UseProfile(p.Id, sayWhy: false);
                }
            }
            catch { }
        }, null, 500, 500);
    }

    private void StartHook()
    {
        try
        {
            _hook = new KeyboardHook { OnKey = OnKey };
            _hook.Start();
        }
        catch (Exception e) { Say("error", $"push-to-talk key could not be captured: {e.Message}"); }

        // Unsubscribe first, so a restart never leaves two handlers attached.
        JoystickInput.Shared.Button -= OnJoyButton;
        JoystickInput.Shared.Button += OnJoyButton;
        // Joystick reading starts only when a button is configured, but the handler stays attached
        // so a button set later can take effect.
        if (Settings.PttButton is not null)
        {
            try { JoystickInput.Shared.Start(); }
            catch (Exception e) { Say("error", $"joystick buttons could not be read: {e.Message}"); }
        }
    }

    /// <summary>
    /// Clear "is the key still down" without sending anything.
    ///
    /// For when Windows takes the key away while it is held. A lock screen or a SmartScreen prompt
    /// answers the key in its place, the key-up is then lost, and the hook reads next keystroke as
    /// one still in progress. Called when the machine wakes, and when ZENSAVIO comes back to the
    /// foreground.
    /// </summary>
    public void ResetHeld()
    {
        // Both the key flag and the held mask are cleared, so the next press is taken as a new one
        // and not as the release of the lost one.
        Interlocked.Exchange(ref _pttDown, 0);
        Interlocked.Exchange(ref _held, 0);
        // Only hold mode ends the transmission here; in toggle mode a lost key-up changes nothing,
        // so listening is left as it is.
        if (Listening && Settings.Mode == "hold")
        {
            Say("info", "voice: push-to-talk let go (Windows slept, locked or showed a prompt over the key)");
            try { StopListeningAndFlush(); }
            catch (Exception e) { Say("error", $"letting go of push-to-talk failed: {e.Message}"); }
        }
    }

    private bool OnKey(KeyEvent ev)
    {
        // When swallowing, a down Settings.Ptt.Accepts already let through is not enough: ZENSAVIO
        // may have just taken the foreground, and swallowing from there strands the key inside
        // ZENSAVIO. So the keep-it decision is taken at key-DOWN and the same decision is returned
        // for the key-up.

        // IsOurs first: nearly every keystroke on the PC lands here.
        if (ev.IsOurs || !Settings.Ptt.Chosen || ev.Vk != Settings.Ptt.Vk) return false;
        bool firstDown = false;
        if (ev.Down)
        {
            // Arm only once the held modifiers are as the key required.
            if (_pttDown == 0)
            {
                if (!Settings.Ptt.Accepts(ModifierState.Held())) return false;
                // Plain writes are enough for the down side because the key-up clears the flag
                // with Interlocked.Exchange, and only one up can see the 1 and go on to Press.
                _pttDown = 1; firstDown = true;
                // The keep decision is taken once, here at the first key-down, and stored; the
                // key-up returns the same value even if the foreground has changed in between, so
                // a down and its up are never split between swallowed and passed on.
                _pttKeep = Settings.Ptt.Swallow && KeepKeyHere();
                // Alt and win are the two that start something the moment they are released,
                // the usual one being stranded on a window's menu bar with the cursor gone.
                // Masked while swallowed, and only then.
                if (_pttKeep && (Settings.Ptt.Mods.Contains("alt") || Settings.Ptt.Mods.Contains("win")))
                    VoiceLink.Ptt.ModifierState.Mask();
            }
        }
        else if (Interlocked.Exchange(ref _pttDown, 0) == 0)
        {
            return false;
        }
        bool keepKey = _pttKeep;

        // An unarmed press stops here, so it never reaches Press and starts listening.
        if (!Armed)
        {
            // A press beep says the key was heard and is being ignored, instead of nothing at all.
            if (firstDown) MutedPress();
            // The keep decision stands while muted too, so a swallowed key's down and up still
            // both stay here.
            return keepKey;
        }

        try { Press(FromKey, ev.Down, firstDown); }
        catch (Exception e) { Say("error", $"push-to-talk failed: {e.Message}"); }

        return keepKey;
    }

    /// <summary>Whether the PTT key is kept here for the program in front.</summary>
    public bool KeepKeyHere() => KeepKey(ForegroundProcess(), SelfName, Profiles.Current);

    /// <summary>
    /// Keep the key when ZENSAVIO itself is in front, or when the program in front is one
    /// the profile covers.
    /// </summary>
    public static bool KeepKey(string foreground, string self, Profile? profile)
    {
        // The name is compared without regard to case, since process names from Windows can differ
        // in case from the stored ".exe" form.
        if (foreground.Equals(self, StringComparison.OrdinalIgnoreCase)) return true;
        // A profile that names nothing means any program qualifies.
        return profile is null || profile.Processes.Count == 0 || profile.Matches(foreground);
    }

    /// <summary>
    /// Push-to-talk from the Stream Deck. Same Press() as the keyboard and a joystick button,
    /// and its own bit of the held mask. A release is only honoured if the press was.
    /// </summary>
    public void DeckTalk(bool down)
    {
        // While muted a deck press only beeps, and no bit is set; its release is then dropped by
        // the check below.
        if (down && !Armed) { MutedPress(); return; }
        // A deck release counts only when the deck's own bit is set, so a release that comes after
        // SetArmed(false) or ResetHeld cleared the mask does not end a transmission held by
        // another control.
        if (!down && (_held & FromDeck) == 0) return;
        try { Press(FromDeck, down, first: down); }
        catch (Exception e) { Say("error", $"push-to-talk from the Stream Deck failed: {e.Message}"); }
    }

    /// <summary>Say something happened, at most once every 1.5 seconds.</summary>
    private void MutedPress()
    {
        var now = DateTime.UtcNow;
        // Example: presses at 0.0 s, 0.8 s and 1.6 s give beeps at 0.0 s and 1.6 s only.
        if ((now - _mutedSaid).TotalSeconds < 1.5) return;
        _mutedSaid = now;
        try { PressedWhileMuted?.Invoke(); }
        catch (Exception e) { Say("error", $"a muted-press handler failed: {e.Message}"); }
    }

    /// <summary>Tell a subscriber no key was pressed, and record it in the session log.</summary>
    private void NotSentBecause(string id, string why, string keys = "")
    {
        try { NotSent?.Invoke(id, why); }
        catch (Exception e) { Say("error", $"a not-sent handler failed: {e.Message}"); }
        // Executed is raised with false, so the log and the drawing record the same outcome
        // NotSent reports.
        Executed?.Invoke(id, keys, false);
    }

    /// <summary>
    /// The process name without its .exe, for the screen.
    /// </summary>
    private static string ProgramName(string process)
        => process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? process[..^4]
            : process;

    /// <summary>
    /// A button on the control you already use, for those who want one.
    ///
    /// Held only while it is down: releasing it is what hands the transmission in.
    /// </summary>
    private void OnJoyButton(JoyButtonEvent ev)
    {
        var b = Settings.PttButton;
        if (b is null || !b.Matches(ev.Device, ev.Button, null)) return;
        // An unarmed press stops here too, so it never reaches Press.
        if (!Armed)
        {
            // It is a press of the talk button and it was heard; only the key-up is dropped.
            if (ev.Down) MutedPress();
            return;
        }
        try { Press(FromButton, ev.Down, first: ev.Down); }
        catch (Exception e) { Say("error", $"push-to-talk failed: {e.Message}"); }
    }

    private void Press(int source, bool down, bool first)
    {
        if (Settings.Mode == "hold")
        {
            var (before, after) = Hold(source, down);
            // Listening starts only when the mask was 0 before, so a second control pressed while
            // one is held adds its bit and nothing else.
            if (down && before == 0) { StartListening(); return; }
            // Only when this release is the one that lets go. A second control still held
            // keeps the transmission open, so what that control hears is not lost.
            if (!down && before != 0 && after == 0) { StopListeningAndFlush(); return; }
            return;
        }

        // Toggle: a press flips, and only the first control down counts, so reaching for the
        // other one mid-word does not start a second transmission on top of it.
        if (Settings.Mode != "toggle" || !first) return;
        // Toggle flips on the first down only; key repeats and key-ups arrive with first false and
        // are ignored.
        if (Listening) StopListeningAndFlush();
        else StartListening();
    }

    /// <summary>Set or clear one control's bit, and return the mask before and after.</summary>
    private (int before, int after) Hold(int source, bool down)
    {
        // Compare-and-swap loop: keyboard hook, joystick and deck callbacks can change the mask at
        // once, and a plain read-modify-write could lose one control's bit. Example: the key and
        // the button held gives before 3; releasing the key gives after 2, so listening goes on.
        while (true)
        {
            int before = _held;
            int after = down ? before | source : before & ~source;
            if (Interlocked.CompareExchange(ref _held, after, before) == before) return (before, after);
        }
    }

    /// <summary>What a command will really reach the sim as, for the drawing: not what it means.</summary>
    public string AsPressed(string simSide)
    {
        ReadSwapIfStale();
        return _sender.Compensate(simSide);
    }

    /// <summary>Send one key through the sender the lesson uses, so what it draws is what is sent.</summary>
    public void SendKey(string simSide)
    {
        ReadSwapIfStale();
        try { _sender.Send(simSide); }
        finally { KeySender.ReleaseAll(); }
    }

    private void StartListening()
    {
        lock (_gate)
        {
            // Does nothing when there is no recogniser or a transmission is already open, so a
            // second start cannot restart one in progress.
            if (_rec is null || Listening) return;
            // An empty grammar has nothing to match.
            if (!_rec.HasGrammar)
            {
                Say("warn", "no phrases are switched on in this profile, so there is nothing to listen for");
                return;
            }
            // Listening is set and the cap started under the same lock that StopListening* takes,
            // so a stop cannot run between them.
            _rec.Start();
            Listening = true;
            ArmHoldCap();
        }
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// A transmission cannot run on past the configured cap. The cap is read from the setting
    /// at each start, so a change applies from the next hold.
    /// </summary>
    private void ArmHoldCap()
    {
        // Disposed before being replaced, so a restart while one is pending never leaves two
        // timers that could both end the same transmission.
        _holdCap?.Dispose();
        int ms = Settings.MaxHoldMs;
        // Zero or a negative cap turns the cap off completely.
        if (ms <= 0) { _holdCap = null; return; }
        // A one-shot timer (period Infinite) started at each StartListening; StopListening and
        // StopListeningAndFlush dispose it, so it fires only when a transmission outlives
        // MaxHoldMs. Example: 30000 ms is logged as "after 30s".
        _holdCap = new Timer(_ =>
        {
            // The timer can fire just after a normal release; when listening has already ended it
            // does nothing, so a cap that fires late never clears a new hold.
            if (!Listening) return;
            // The key-up that would end the transmission was lost, so clearing the
            // bits is what makes the next press start one rather than release one.
            Interlocked.Exchange(ref _held, 0);
            Interlocked.Exchange(ref _pttDown, 0);
            Say("warn", $"stopped listening after {ms / 1000}s - the key-up was never seen");
            StopListeningAndFlush();
        }, null, ms, Timeout.Infinite);
    }

    /// <summary>Finish what was said and act on it. Used when a press-to-talk ends normally.</summary>
    private void StopListeningAndFlush()
    {
        lock (_gate)
        {
            _holdCap?.Dispose();
            _holdCap = null;
            if (_rec is null || !Listening) return;
            // Listening is cleared before StopAndFlush, so the result the flush triggers arrives
            // with Listening already false and a new press can start a transmission.
            Listening = false;
            _rec.StopAndFlush();
        }
        StatusChanged?.Invoke();
    }

    /// <summary>Stop without acting on what was heard. Used when the work is being discarded.</summary>
    private void StopListening()
    {
        lock (_gate)
        {
            _holdCap?.Dispose();
            _holdCap = null;
            if (_rec is null || !Listening) return;
            Listening = false;
            _rec.Cancel();
        }
        StatusChanged?.Invoke();
    }

    /// <summary>Rebuild the recogniser's grammar from the current record.</summary>
    public void ReloadRecord(VoiceLink.Speech.CommandSet record, bool quiet = false)
    {
        Record = record;
        try
        {
            lock (_gate)
            {
                if (_rec is null) return;
                var took = _rec.LoadGrammar(Prepared(record));
                if (!quiet) Say("info", $"{record.PhraseCount} phrases reloaded in {took.TotalMilliseconds:F0}ms" +
                                        (record.SimExtras ? ", with numbers and questions (SimConnect)" : ""));
            }
        }
        catch (Exception e) { Say("error", $"could not rebuild the grammar: {e.Message}"); }
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// The record as the recogniser is given it: with the sim's numbers and questions when the
    /// current profile goes through the sim, and without when it does not.
    /// </summary>
    private VoiceLink.Speech.CommandSet Prepared(VoiceLink.Speech.CommandSet record)
    {
        // This changes SimExtras on the record that was passed in, not on a copy, so PhraseCount
        // and what is reloaded follow the current profile.
        record.SimExtras = Profiles.Current?.ViaSim ?? false;
        return record;
    }

    /// <summary>Applies settings that need to restart the recogniser. Returns true if
    /// anything actually changes for the recogniser, so the caller can skip the rebuild after
    /// a no-op save.</summary>
    public bool ApplySettings(Settings s)
    {
        // Any setting a fresh Start() would consume must be compared here; otherwise a
        // running recogniser silently ignores a setting the user just changed.
        bool changed = s.Mic != Settings.Mic
                       || s.Model != Settings.Model
                       || s.PreRollMs != Settings.PreRollMs
                       || s.MicOnlyWhileHeld != Settings.MicOnlyWhileHeld;
        string oldSwap = Settings.ModifierSwap;
        Settings = s;
        if (_rec is not null)
        {
            // The thresholds and tail can be changed on a running recogniser, so they are applied
            // directly and not counted as a change.
            _rec.AcceptAt = s.AcceptAt;
            _rec.UnsureAt = s.UnsureAt;
            _rec.ExactAt = s.ExactAt;
            _rec.TailMs = s.TailMs;
        }
        // Reapply only when the swap setting itself changed.
        if (oldSwap != s.ModifierSwap) ApplyModifierSwap();
        StatusChanged?.Invoke();
        return changed;
    }

    private DateTime _swapReadAt = DateTime.MinValue;

    /// <summary>
    /// What the swap detection said last, so a re-read does not log it again.
    /// </summary>
    public string RemapNote { get; private set; } = "";

    // A double-tap of the same question is not a way to get twice the answer.
    private string _lastQuestion = "";
    private DateTime _lastAsked = DateTime.MinValue;

    internal void OnHeard(Heard h)
    {
        string device = _rec?.MicName ?? Settings.Mic;
        // A negative peak means the result carries no hold level, so the silent-hold check is
        // skipped.
        if (h.Peak >= 0)
        {
            // The device is named with the peak, to tell "nothing said" apart from
            // "the wrong microphone is selected".
            Say("info", $"voice: hold peak {h.Peak:0.0000} on {device}");
            // Returns true once a run of silent holds is long enough to warn about; the list of
            // capture devices is built only then.
            if (_silent.Note(h.Silent))
            {
                var known = new List<string>();
                try
                {
                    foreach (var (_, name, inputs) in MicCapture.Devices())
                        if (inputs > 0) known.Add(name);
                }
                catch (Exception e) { Trace.TraceWarning($"voice: could not list the microphones: {e.GetType().Name}: {e.Message}"); }
                var text = HoldAudio.NoticeText(device, known);
                Say("warn", $"voice: {text}");
                try { SilentHolds?.Invoke(text); }
                catch (Exception e) { Say("error", $"a SilentHolds handler failed: {e.Message}"); }
            }
        }
        // A subscriber that throws must not cost the log line below, and cannot reach
        // the Practised one further down if left to propagate.
        try { Heard?.Invoke(h); }
        catch (Exception e) { Say("error", $"a Heard handler failed: {e.Message}"); }

        if (Practice)
        {
            // While practising, nothing below runs: no key, no sim event and no readback.
            var matched = h.CommandId is null
                ? null
                : Record.Commands.FirstOrDefault(c => c.Id == h.CommandId);
            Say("practice", h.Text.Length == 0
                ? "heard nothing it recognised"
                : matched is not null && h.Outcome == "accepted"
                    ? $"\"{h.Text}\" {h.Confidence:P0} -> {matched.Id}" + (h.Loose ? " (loose)" : "")
                    : $"\"{h.Text}\" {h.Confidence:P0} - {h.Outcome}");
            // A phrase that ought to have worked is recorded here too, alongside a practice
            // mistake.
            if (h.Outcome != "accepted" && h.Text.Length > 0)
            {
                Review.Add(h.Text, Profiles.Active);
                Review.SaveIfDirty();
            }
            try { Practised?.Invoke(h); }
            catch (Exception e) { Say("error", $"a practice handler failed: {e.Message}"); }
            return;
        }

        // Anything not accepted, or accepted with no command id, is logged and stops here.
        if (h.Outcome != "accepted" || h.CommandId is null)
        {
            // A rejection is often just a voice not trained to this microphone, so it is
            // kept, and the same phrase twice becomes one entry with a count: "hangar doors
            // five times" is a thing to fix and five lines of it is not.
            if (h.Text.Length > 0)
            {
                var times = Review.Add(h.Text, Profiles.Active);
                Review.SaveIfDirty();
                Say("hear", $"\"{h.Text}\" {h.Confidence:P0} - {h.Outcome}" +
                            (times > 1 ? $" (said {times} times - see Review)" : ""));
            }
            else if (h.Silent)
            {
                // Say how hot the mic was when push-to-talk caught nothing.
                Say("hear", HoldAudio.SilentLog(h.Peak, device));
            }
            else
            {
                Say("hear", "heard nothing it recognised - rejected");
            }
            return;
        }

        // ZENSAVIO's own numbers and questions arrive as fixed ids.
        if (h.CommandId == "sim.number") { FireNumber(h); return; }
        if (h.CommandId.StartsWith("q.", StringComparison.Ordinal)) { AnswerQuestion(h); return; }
        if (h.CommandId == "sim.said") { FireSaid(h); return; }

        var cmd = Record.Commands.FirstOrDefault(c => c.Id == h.CommandId);
        if (cmd is null) { Say("warn", $"no entry for {h.CommandId}"); return; }
        if (!cmd.Enabled)
        {
            Say("warn", $"\"{h.Text}\" is switched off, so nothing was sent");
            return;
        }

        // A loose match that says which way when the nearest phrase does not could be the
        // opposite command, so it is refused rather than sent.
        if (h.Loose
            && SimCommands.AddsDirection(h.Text, cmd.Phrases))
        {
            Say("warn", $"\"{h.Text}\" not sent - it says which way but the nearest phrase, " +
                        $"\"{cmd.Phrases.FirstOrDefault()}\", doesn't; add the wording in Phrases");
            // Said to the review queue as well, not just logged.
            Review.Add(h.Text, Profiles.Active);
            Review.SaveIfDirty();
            NotSentBecause(cmd.Id, "it says which way and the phrase doesn't: add the wording");
            return;
        }

        // The recogniser can re-fire a phrase; sending it twice is not wanted.
        if ((DateTime.UtcNow - _lastFire).TotalMilliseconds < 300)
        {
            Say("warn", $"ignored a repeat of \"{h.Text}\" within 300ms");
            return;
        }

        // A routine-only command sends no key.
        if (cmd.RoutineOnly)
        {
            _lastFire = DateTime.UtcNow;
            Say("fire", $"\"{h.Text}\" -> routines only, nothing sent");
            Executed?.Invoke(cmd.Id, "", true);
            return;
        }

        // On a SimConnect build a spoken command goes to the sim as an event, whatever its
        // key is.
        if ((Profiles.Current?.ViaSim ?? false) || cmd.MissingKeys)
        {
            if (cmd.HasSim && SendToSim is { } toSim)
            {
                string? simError;
                try { simError = toSim(cmd); }
                catch (Exception ex) { simError = ex.Message; }
                if (simError is null)
                {
                    _lastFire = DateTime.UtcNow;
                    Say("fire", $"\"{h.Text}\" -> sim {cmd.SimEvent ?? "control"}" +
                                (cmd.SimEvent is not null && cmd.SimValue is { } v ? $" {v}" : "") +
                                (h.Loose ? $" (matched {cmd.Id} loosely - add the wording in Phrases)" : ""));
                    if (h.Loose) { Review.Add(h.Text, Profiles.Active); Review.SaveIfDirty(); }
                    // The readback confirms the change was heard. It is optional, and goes
                    // through the speaker's own switch like every other utterance.
                    if (Settings.ReadBack) Speaker?.Say(cmd.Say ?? h.Text, SpeechSource.ReadBack);
                    Executed?.Invoke(cmd.Id, "sim", true);
                    return;
                }

                // A command without keys is one nothing else can do, so the failure is reported.
                if (cmd.MissingKeys)
                {
                    Say("warn", $"\"{h.Text}\" not sent - {simError} and it has no key to use instead");
                    NotSentBecause(cmd.Id, simError ?? "the sim didn't take it");
                    return;
                }
                // Falls through to the foreground check and key sending below, so on a failed sim
                // send a command that has keys still goes as keys.
                Say("info", $"\"{h.Text}\" through SimConnect did not go ({simError}), so its key is used");
            }
        }

        // Reached when the sim path was skipped (no SendToSim, or no sim event) for a command that
        // has no keys.
        if (cmd.MissingKeys)
        {
            Say("warn", $"\"{h.Text}\" not sent - it has only a sim command and ZENSAVIO has no sim link");
            NotSentBecause(cmd.Id, "no sim link, and it has no key");
            return;
        }

        if (!ForegroundAllows(cmd, out string foreground))
        {
            Say("warn", $"\"{h.Text}\" not sent - {foreground} is in front, not the sim");
            NotSentBecause(cmd.Id,
                foreground is "(none)" or "(unknown)" or ""
                    ? "the sim isn't in front"
                    : $"{ProgramName(foreground)} is in front, not the sim");
            return;
        }

        // Set before sending, so a send that throws partway still blocks a repeat within 300 ms.
        _lastFire = DateTime.UtcNow;
        string keysDown = string.Join(" then ", cmd.AllKeys);
        try
        {
            foreach (var key in cmd.AllKeys)
            {
                _sender.Send(key);
                // Each key sent separately, with a gap when the action has steps, so a
                // sequence arrives in order rather than as one chord.
                if (cmd.Action.Steps is { Count: > 0 }) Thread.Sleep(cmd.Action.GapMs);
            }
            Say("fire", h.Loose
                ? $"\"{h.Text}\" -> {keysDown} (matched {cmd.Id} loosely - add the wording in Phrases)"
                : $"\"{h.Text}\" -> {keysDown}");
            if (h.Loose) { Review.Add(h.Text, Profiles.Active); Review.SaveIfDirty(); }
            if (Settings.ReadBack) Speaker?.Say(cmd.Say ?? h.Text, SpeechSource.ReadBack);
            Executed?.Invoke(cmd.Id, keysDown, true);
        }
        catch (Exception e)
        {
            Say("error", $"could not send {keysDown}: {e.Message}");
            NotSentBecause(cmd.Id, "Windows wouldn't send the key (see the log)", keysDown);
        }
    }

    /// <summary>A sim command spoken word for word, routed to the sim like any other.</summary>
    private void FireSaid(Heard h)
    {
        // Only an exact match of the sim vocabulary; a loose match never gets here.
        SimSend? cmd = h.Loose ? null : SimCommands.ForSaid(h.Text);
        if (cmd is null) { Say("warn", $"\"{h.Text}\" is not a sim command ZENSAVIO knows word for word"); return; }

        if ((DateTime.UtcNow - _lastFire).TotalMilliseconds < 300)
        {
            Say("warn", $"ignored a repeat of \"{h.Text}\" within 300ms");
            return;
        }

        var send = SendNumber;
        var simError = send is not null ? Safe(() => send(cmd), SimFailed) : "ZENSAVIO has no sim link";
        if (simError is not null)
        {
            Say("warn", $"\"{h.Text}\" not sent - {simError}");
            SimSaid?.Invoke(h.Text, "", false);
            return;
        }

        _lastFire = DateTime.UtcNow;
        Say("fire", $"\"{h.Text}\" -> sim {cmd.Event}" + (cmd.Value is { } v ? $" {v}" : ""));
        if (Settings.ReadBack) Speaker?.Say(h.Text, SpeechSource.ReadBack);
        SimSaid?.Invoke(h.Text, "", true);
    }

    /// <summary>
    /// A spoken figure sent to the sim, and spoken back as what was accepted rather than what
    /// was heard.
    /// </summary>
    private void FireNumber(Heard h)
    {
        var cmd = SimCommands.ParseNumber(h.Text);
        if (cmd is null) { Say("warn", $"\"{h.Text}\" is not a number ZENSAVIO can set"); return; }

        if ((DateTime.UtcNow - _lastFire).TotalMilliseconds < 300)
        {
            Say("warn", $"ignored a repeat of \"{h.Text}\" within 300ms");
            return;
        }

        var send = SendNumber;
        var simError = send is not null ? Safe(() => send(cmd), SimFailed) : "ZENSAVIO has no sim link";
        if (simError is not null)
        {
            Say("warn", $"\"{h.Text}\" not set - {simError}");
            SimSaid?.Invoke(h.Text, cmd.Words, false);
            return;
        }

        _lastFire = DateTime.UtcNow;
        Say("fire", $"\"{h.Text}\" -> {cmd.Event} {cmd.Words}");
        if (Settings.ReadBack) Speaker?.Say(cmd.Spoken.Length > 0 ? cmd.Spoken : cmd.Words, SpeechSource.ReadBack);
        SimSaid?.Invoke(h.Text, cmd.Words, true);
    }

    /// <summary>A query answered out loud with what the sim says.</summary>
    private void AnswerQuestion(Heard h)
    {
        // The 2 s block applies only to the same question id; a different question asked right
        // away is answered.
        if (h.CommandId == _lastQuestion && (DateTime.UtcNow - _lastAsked).TotalSeconds < 2)
        {
            Say("warn", $"ignored a repeat of \"{h.Text}\" within 2 s");
            return;
        }
        _lastQuestion = h.CommandId;
        _lastAsked = DateTime.UtcNow;

        // A null answer, whether there is no handler, the handler returned null or it threw, is
        // spoken as the "doesn't know" text.
        string? reply = Safe(() => Answer?.Invoke(h.CommandId!), null) ?? "ZENSAVIO doesn't know that yet";
        Say("fire", $"\"{h.Text}\" -> said \"{reply}\"");
        Speaker?.Say(reply, SpeechSource.Answer);
        SimSaid?.Invoke(h.Text, reply, true);
    }

    /// <summary>
    /// Run a sim send and turn a failure into a message, for the log and the tip box. The
    /// exception's type goes to the log as well.
    ///
    /// A throw escaping OnHeard would reach the recogniser's callback thread.
    /// </summary>
    private string? Safe(Func<string?> f, string? onError)
    {
        try { return f(); }
        catch (Exception e)
        {
            Say("warn", $"the sim part of voice commands failed: {e.GetType().Name}: {e.Message}");
            return onError;
        }
    }

    private const string SimFailed = "the sim part of voice commands failed (see the log)";

    /// <summary>
    /// True if this command may be sent to whatever is in front. Always true when the
    /// foreground is not enforced, or when the current profile names no programs.
    /// </summary>
    private bool ForegroundAllows(VoiceLink.Speech.Command cmd, out string foreground)
    {
        string fg = ForegroundProcess();
        foreground = fg;
        if (!Settings.EnforceForeground) return true;
        var profile = Profiles.Current;
        if (profile == null || profile.Processes.Count == 0) return true;
        return profile.Matches(fg);
    }

    public static string ForegroundProcess()
    {
        // The executable's name with ".exe"; "(none)" when no window is in front and
        // "(unknown)" when it could not be read.
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return "(none)";
            GetWindowThreadProcessId(hwnd, out uint pid);

            // Keyed by the window and the pid, so the name is only looked up again when
            // either changes.
            lock (ForegroundGate)
            {
                // The cache is read and written under the lock because the foreground timer, the
                // hook and the test task all call this.
                if (hwnd == _fgWindow && pid == _fgPid) return _fgName;
            }
            // Looked up outside the lock, so a slow process lookup does not hold up other callers.
            using var p = Process.GetProcessById((int)pid);
            var name = p.ProcessName + ".exe";
            lock (ForegroundGate) { _fgWindow = hwnd; _fgPid = pid; _fgName = name; }
            return name;
        }
        catch { return "(unknown)"; }
    }

    private static readonly object ForegroundGate = new();
    private static string _fgName = "";
    private static IntPtr _fgWindow;
    private static uint _fgPid;

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    /// <summary>
    /// Send one command now and say what happened, for the record editor's Test button.
    ///
    /// While the sim is not in front the key is held for up to 10 s, reported as a countdown,
    /// rather than sent anyway. At the 10 s bound it reports the failure rather than silence.
    /// </summary>
    public void TestCommand(string id)
    {
        var cmd = Record.Commands.FirstOrDefault(c => c.Id == id);
        if (cmd is null) { Say("warn", $"no entry {id}"); return; }

        // The reply must name what happened.
        if (Practice)
        {
            // What the help text promises, and what the command itself would do anyway.
            Say("warn", $"test {id} not sent - practice is on and nothing is sent while practising");
            ReportTest(id, "practice", 0);
            return;
        }

        // On a SimConnect build a testable command means the sim, for the same reason as a
        // spoken one.
        if ((Profiles.Current?.ViaSim ?? false) || cmd.MissingKeys)
        {
            // A sim send here is finished at once: no countdown and no foreground wait.
            if (cmd.HasSim && SendToSim is { } sim)
            {
                // An exception escaping here would take the caller with it.
                var simError = Safe(() => sim(cmd), SimFailed);
                Say(simError is null ? "fire" : "warn",
                    simError is null
                        ? $"test {id} -> sim {cmd.SimEvent ?? "control"}"
                        : $"test {id} not sent - {simError}");
                ReportTest(id, simError is null ? "sent" : "failed", 0);
                return;
            }
        }

        var cts = new CancellationTokenSource();
        // Swapping in the new source and cancelling the old one means only one test waits at a
        // time; the older test's loop ends through OperationCanceledException and reports
        // "replaced".
        Interlocked.Exchange(ref _test, cts)?.Cancel();

        string self = Process.GetCurrentProcess().ProcessName + ".exe";
        string where = Profiles.Current?.Name ?? "the sim";
        const int seconds = 10;
        Say("info", $"test {id} - switch to {where} within {seconds} s and the key is sent there");

        Task.Run(async () =>
        {
            var clock = Stopwatch.StartNew();
            int shown = -1;
            try
            {
                while (true)
                {
                    // One call decides, so this gate and any other reads the same rule
                    // rather than two copies of it that can drift apart.
                    var step = TestGate.Decide(ForegroundProcess(), self,
                        ForegroundAllows(cmd, out _), clock.ElapsedMilliseconds,
                        seconds * 1000);

                    if (step is TestStep.TimedOut)
                    {
                        // Not silence: the cause and how long it waited.
                        Say("warn", $"test {id} not sent - {where} did not come to the front within {seconds} s");
                        ReportTest(id, "timeout", 0);
                        return;
                    }

                    if (step is TestStep.Send)
                    {
                        // Re-check across the delay: a careless click a moment
                        // before could still be in front.
                        await Task.Delay(300, cts.Token);
                        // Passing 0 as the elapsed time means this second check can only say send
                        // or not send, never time out.
                        if (TestGate.Decide(ForegroundProcess(), self,
                                ForegroundAllows(cmd, out _), 0, seconds * 1000) is not TestStep.Send) continue;
                        foreach (var key in cmd.AllKeys)
                        {
                            _sender.Send(key);
                            // Unlike a spoken command, the test always waits GapMs after each key,
                            // whether or not the action has steps.
                            Thread.Sleep(cmd.Action.GapMs);
                        }
                        Say("fire", $"test {id} -> {string.Join(" then ", cmd.AllKeys)}");
                        ReportTest(id, "sent", 0);
                        return;
                    }

                    // Countdown in the box, once per second - and only then, since the
                    // poll is 10x finer than what is worth printing.
                    int left = (int)Math.Ceiling((seconds * 1000L - clock.ElapsedMilliseconds) / 1000.0);
                    if (left != shown)
                    {
                        shown = left;
                        ReportTest(id, "waiting", left);
                    }
                    // Polls every 100 ms; the token makes a newer test or Dispose end the wait
                    // straight away.
                    await Task.Delay(100, cts.Token);
                }
            }
            catch (OperationCanceledException) { ReportTest(id, "replaced", 0); /* a newer test or shutdown */ }
            catch (Exception e)
            {
                Say("error", $"test failed: {e.Message}");
                ReportTest(id, "failed", 0);
            }
            finally
            {
                // Only clears the slot if it still holds this test's source; a newer TestCommand
                // may already have put its own there, and that one must not be wiped.
                Interlocked.CompareExchange(ref _test, null, cts);
            }
        });
    }

    /// <summary>For the record editor's reply box. Nobody subscribing is fine.</summary>
    private void ReportTest(string id, string state, int seconds)
    {
        // state: "sent", "waiting" (seconds = countdown left), "timeout", "failed",
        // "replaced" (a newer one took the slot), "practice" (refused while practising).
        // A subscriber that throws must not end the test's own loop, so this cannot be
        // left to every caller to protect.
        try { TestProgress?.Invoke(id, state, seconds); }
        catch (Exception e) { Say("error", $"a test progress handler failed: {e.Message}"); }
    }

    public Status Snapshot()
    {
        var profile = Profiles.Current;
        string fg = ForegroundProcess();
        // Unlike ForegroundAllows, this ignores EnforceForeground, so the status says whether the
        // sim is in front even when sending does not check.
        bool foregroundOk = profile == null || profile.Processes.Count == 0 || profile.Matches(fg);
        return new Status(
            Armed, Listening,
            _rec?.MicName ?? Settings.Mic,
            _rec is not null && !_rec.MicDown,
            Settings.PttSummary, Settings.Mode,
            fg, foregroundOk,
            Record.PhraseCount, Path.GetFileName(ModelPath),
            KeySender.StuckModifiers().ToArray(),
            profile?.Name ?? "none", profile?.Id ?? "",
            Review.OutstandingCount(Profiles.Active), Version);
    }

    /// <summary>
    /// Reopen the microphone after it stopped on its own, and says so. Without this the app stays
    /// muted until it is restarted.
    /// </summary>
    public void RecoverMic()
    {
        var rec = _rec;
        if (rec is null || !rec.MicDown) return;
        // Read once into a local so Stop clearing _rec cannot make it null between the check and
        // the call.
        bool back = rec.RecoverMic();
        Say(back ? "info" : "warn", back
            ? $"voice: the microphone is back ({rec.MicName})"
            : $"voice: the microphone is still not there ({rec.MicName}); the next press tries again");
        StatusChanged?.Invoke();
    }

    /// <summary>A UI never knows a device's number, only the name it was shown, so this converts
    /// one to the other in the engine that was shown it.</summary>
    public static int MicIndex(string fragment) =>
        string.IsNullOrWhiteSpace(fragment) ? -1 : MicCapture.Find(fragment);

    public void Say(string level, string text)
    {
        var line = new LogLine(DateTime.Now, level, text);
        lock (_logGate)
        {
            _log.Add(line);
            // Once past 500 lines, the oldest 100 are dropped in one go rather than one per line,
            // so the list stays between 400 and 500.
            if (_log.Count > 500) _log.RemoveRange(0, 100);
            // Written under the same lock as the list, so lines from several threads reach the
            // file in the order they were added.
            WriteToFile(line);
        }
        // A throwing Logged subscriber is ignored; reporting it through Say would call the same
        // subscriber again.
        try { Logged?.Invoke(line); } catch { }
    }

    public IReadOnlyList<LogLine> Log { get { lock (_logGate) return _log.ToList(); } }

    // ---------- the session log, on disk ----------
    //
    // What was said and what it was decided into is the only record of why a command appeared
    // to do nothing, so it is worth keeping after the window is closed. Written line by line
    // rather than only at exit: the common way to stop this app is to kill it.
    private StreamWriter? _file;
    private bool _fileFailed;

    private void WriteToFile(LogLine line)
    {
        if (_fileFailed) return;
        try
        {
            if (_file is null)
            {
                Directory.CreateDirectory(Settings.Dir);
                string path = Path.Combine(Settings.Dir, Settings.LogName);
                // Rolled over once it grows past the limit, so the log never grows for ever.
                if (File.Exists(path) && new FileInfo(path).Length > Settings.LogRollBytes)
                    File.Move(path, Path.Combine(Settings.Dir, Settings.OldLogName), overwrite: true);
                // Opened for append with ReadWrite sharing so the log can be read while the app
                // runs; AutoFlush puts each line on disk at once, so it survives the process being
                // killed.
                _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        { AutoFlush = true };
                _file.WriteLine();
                _file.WriteLine($"---- {Settings.AppName} {Version} started {DateTime.Now:yyyy-MM-dd HH:mm:ss} ----");
            }
            _file.WriteLine($"{line.At:HH:mm:ss.fff} {line.Level,-5} {line.Text}");
        }
        catch
        {
            // Logging must never be what stops the program - and nothing else can report a
            // failure to log, so the app runs on with the file switched off rather than retrying
            // (and failing) on every Say, which are called from several threads.
            _fileFailed = true;
        }
    }

    public static string Version
    {
        get
        {
            return System.Reflection.Assembly.GetEntryAssembly()?
                       .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                       .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                       .FirstOrDefault()?.InformationalVersion.Split('+')[0]
                   ?? "0.0";
        }
    }

    public void Dispose()
    {
        // The pending test is cancelled first so its loop does not send a key while the engine
        // shuts down.
        Interlocked.Exchange(ref _test, null)?.Cancel();
        Stop();
        lock (_logGate) { _file?.Dispose(); _file = null; }
    }
}
