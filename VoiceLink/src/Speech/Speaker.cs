using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace VoiceLink.Speech;

/// <summary>Says lines in one of Windows' voices on one output, which can be any of the PC's, with its own volume, rate and voice. Lines are queued by kind: read-backs first, then callouts, then everything else. Also plays a test tone on the same output.</summary>
public sealed class Speaker : IDisposable {
    /// <summary>Whether a line of the given kind may be said. Test lines are always said.</summary>
    public Func<SpeechSource, bool> Allowed { get; set; } = _ => true;
    /// <summary>True while another voice is still speaking: lines wait for it, and a line being played pauses, instead of talking over it.</summary>
    public Func<bool> Holding { get; set; } = () => false;
    public int Volume { get; set; } = 100;
    public int Rate { get; set; } = 2;
    public string Voice { get; set; } = "";
    public string DeviceId { get; set; } = "";
    /// <summary>The most lines, read-backs aside, that can be waiting: beyond that a new line is dropped, or for a callout the last line waiting, with a warning in the log.</summary>
    public const int MaxWaiting = 3;

    /// <summary>Longest a line can wait to be said at all, by kind: a line that has waited longer is not said.</summary>
    public static TimeSpan MaxAge(SpeechSource s) => s switch {
        SpeechSource.ReadBack => TimeSpan.FromSeconds(4),
        SpeechSource.Callout => TimeSpan.FromSeconds(1),
        _ => TimeSpan.FromSeconds(15),
    };

    public Action<string, string>? Log { get; set; }
    public bool Available { get; }

    private readonly object _gate = new(), _ttsGate = new();
    private readonly LinkedList<Line> _queue = new();
    private readonly SemaphoreSlim _wake = new(0);
    private readonly Thread _thread;
    private volatile bool _disposed;
    private Line? _current;
    private volatile bool _cut;
    private SpeechSynthesizer? _tts;
    private Line? _last;
    private string _windowsVoice = ""; // Windows' own default voice, selected again when no voice is picked
    private string _deviceWarned = "";

    public Speaker() {
        try {
            _tts = new SpeechSynthesizer();
            Available = _tts.GetInstalledVoices().Any(v => v.Enabled);
            _windowsVoice = _tts.Voice?.Name ?? "";
        } catch (Exception ex) {
            Available = false;
            Trace.TraceWarning($"voice: Windows' voice could not be started: {ex.GetType().Name}: {ex.Message}");
        }
        // It runs as a background thread so it never keeps the process alive on exit. Dispose
        // still waits briefly for it.
        _thread = new Thread(Run) { IsBackground = true, Name = "ZENSAVIO voice" };
        _thread.Start();
    }

    /// <summary>The voices installed on this PC, or nothing if they can't be listed.</summary>
    public static IReadOnlyList<string> Voices() {
        try {
            using var s = new SpeechSynthesizer();
            return s.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
        } catch (Exception ex) {
            Trace.TraceWarning($"voice: the list of Windows' voices could not be read: {ex.GetType().Name}: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    /// <summary>The active audio outputs as (id, name) pairs, or nothing if they can't be listed.</summary>
    public static IReadOnlyList<(string Id, string Name)> Devices() {
        try {
            using var e = new MMDeviceEnumerator();
            return e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Select(d => (d.ID, d.FriendlyName)).ToList();
        } catch (Exception ex) {
            Trace.TraceWarning($"voice: the list of outputs could not be read: {ex.GetType().Name}: {ex.Message}");
            return Array.Empty<(string, string)>();
        }
    }

    /// <summary>Queues Text to be said; returns false if there's nothing to say it with, the line's kind isn't allowed, or MaxWaiting lines are already waiting (with a warning in the log).</summary>
    public bool Say(string text, SpeechSource source) {
        if (_disposed || !Available || string.IsNullOrWhiteSpace(text)) return false;
        // Test lines skip Allowed so a check of the voice works even with every kind turned off.
        if (source != SpeechSource.Test && !Allowed(source)) return false;
        // The time queued is what MaxAge is measured from. A callout not started within 1 s is
        // skipped.
        var line = new Line(text.Trim(), source, DateTime.UtcNow);
        lock (_gate) {
            if (source == SpeechSource.ReadBack) {
                // The newest reading is the one that matters: older read-backs
                // waiting are dropped and one being said is cut off.
                for (var n = _queue.First; n != null;) {
                    var next = n.Next;
                    if (n.Value.Source == SpeechSource.ReadBack) _queue.Remove(n);
                    n = next;
                }
                _queue.AddFirst(line);
                // Only a read-back being said is cut. Other kinds finish, with the new read-back
                // next in line.
                if (_current?.Source == SpeechSource.ReadBack) _cut = true;
            } else if (source == SpeechSource.Callout) {
                // A new callout replaces any callout waiting and goes right
                // after the read-backs, ahead of everything else.
                for (var n = _queue.First; n != null;) {
                    var next = n.Next;
                    if (n.Value.Source == SpeechSource.Callout) _queue.Remove(n);
                    n = next;
                }
                // Read-backs don't count toward MaxWaiting. A read-back never waits behind a full
                // queue, and only the newest one is kept.
                if (_queue.Count(l => l.Source != SpeechSource.ReadBack) >= MaxWaiting) {
                    // A callout is never skipped for not fitting: the last
                    // line waiting is dropped to make room for it.
                    if (_queue.Last is { } last && last.Value.Source != SpeechSource.ReadBack) {
                        Log?.Invoke("warn", $"voice: a line was dropped for a callout, {MaxWaiting} already waiting: {last.Value.Text}");
                        _queue.RemoveLast();
                    }
                }
                var node = _queue.First;
                while (node?.Next != null && node.Next.Value.Source == SpeechSource.ReadBack) node = node.Next;
                if (node != null && node.Value.Source == SpeechSource.ReadBack) _queue.AddAfter(node, line); else _queue.AddFirst(line);
            } else {
                if (_queue.Count(l => l.Source != SpeechSource.ReadBack) >= MaxWaiting) {
                    Log?.Invoke("warn", $"voice: a line was dropped, {MaxWaiting} already waiting: {line.Text}");
                    return false;
                }
                _queue.AddLast(line);
            }
        }
        _wake.Release();
        return true;
    }

    /// <summary>Says the last line said (test lines aside) again; false if there is none.</summary>
    public bool SayAgain() {
        Line? last;
        lock (_gate) last = _last;
        // SayAgain goes through Say, so the line gets a fresh timestamp and Allowed is checked
        // again.
        return last != null && Say(last.Text, last.Source);
    }

    public bool HasLast { get { lock (_gate) return _last != null; } }

    /// <summary>What's waiting to be said, with its kind, and what's being said now (null if nothing is).</summary>
    public (IReadOnlyList<(string Text, SpeechSource Source)> Waiting, string? Current) Snapshot() {
        lock (_gate) return (_queue.Select(l => (l.Text, l.Source)).ToList(), _current?.Text);
    }

    /// <summary>Drops what hasn't been said yet and cuts off what's being said.</summary>
    public void StopNow() {
        lock (_gate) {
            _queue.Clear();
            if (_current != null) _cut = true;
        }
    }

    private void Run() {
        while (!_disposed) {
            try { _wake.Wait(); } catch (ObjectDisposedException) { return; }
            if (_disposed) return;
            Line line;
            bool more;
            lock (_gate) {
                // The semaphore can be released more times than there are lines, because queued
                // lines may be removed by replacement or StopNow. An empty queue just goes back to
                // waiting.
                if (_queue.First?.Value is not { } l) continue;
                _queue.RemoveFirst(); _current = l; line = l;
                // Test lines never become _last, so SayAgain repeats only real announcements.
                if (l.Source != SpeechSource.Test) _last = l;
                // _cut is reset under the same lock that makes the line current. A cut meant for
                // the previous line then can't leak onto this one, and one set after this point
                // applies to this line.
                _cut = false;
            }
            try { Speak(line); } catch (Exception ex) { Log?.Invoke("warn", $"voice: a line could not be said: {ex.GetType().Name}: {ex.Message}"); }
            finally { lock (_gate) _current = null; }
            lock (_gate) more = _queue.Count > 0;
            // Releasing again while lines remain means the queue keeps draining even if earlier
            // releases were already used up.
            if (more) _wake.Release();
        }
    }

    // Waits while another voice is speaking, skips a line that has waited
    // longer than MaxAge, then renders it and plays it on the output.
    // Math.Clamp: an out-of-range Setting (a hand-edited config) would
    // otherwise run the engine past its documented ranges.
    private void Speak(Line line) {
        while (Holding() && !_cut && !_disposed) Thread.Sleep(40);
        if (_cut || _disposed) return;
        if (DateTime.UtcNow - line.At > MaxAge(line.Source)) {
            Log?.Invoke("info", $"voice: not said, it had waited {(DateTime.UtcNow - line.At).TotalSeconds:0} s: {line.Text}");
            return;
        }
        // Allowed is asked again here because it may have changed while the line waited. Test
        // lines still bypass it.
        if (line.Source != SpeechSource.Test && !Allowed(line.Source)) return;
        byte[] audio;
        // This format must match the WaveFormat used for playback below (22050 Hz, 16-bit, mono).
        // Otherwise the audio plays at the wrong pitch or speed.
        var format = new SpeechAudioFormatInfo(22050, AudioBitsPerSample.Sixteen, AudioChannel.Mono);
        lock (_ttsGate) {
            if (_tts == null) return;
            using var ms = new MemoryStream();
            _tts.Volume = Math.Clamp(Volume, 0, 100);
            _tts.Rate = Math.Clamp(Rate, -10, 10);
            // A Setting names one of the PC's voices. A voice that's no longer
            // installed (moved between computers with the Settings file) falls
            // back, and says which: speaking in a different voice than the
            // listener configured, with nothing said about it, reads as a fault.
            if (Voice.Length > 0) {
                try { _tts.SelectVoice(Voice); }
                catch (ArgumentException) { Log?.Invoke("warn", $"voice: \"{Voice}\" is not on this PC any more, so Windows' default voice is used"); Voice = ""; }
            }
            // With no voice picked, Windows' default voice is selected again
            // in case an earlier line picked another.
            if (Voice.Length == 0 && _windowsVoice.Length > 0 && _tts.Voice?.Name != _windowsVoice)
                try { _tts.SelectVoice(_windowsVoice); } catch (ArgumentException) { _windowsVoice = ""; }
            _tts.SetOutputToAudioStream(ms, format);
            try { _tts.Speak(line.Text); }
            finally { _tts.SetOutputToNull(); }
            audio = ms.ToArray();
        }
        // _cut is checked again because rendering can take a while, and StopNow or a newer
        // read-back may have come in meanwhile.
        if (audio.Length == 0 || _cut) return;
        // Played through WASAPI on the chosen output, or through WaveOut when no
        // output could be opened; paused while another voice is holding.
        using var device = Output();
        using var reader = new RawSourceWaveStream(new MemoryStream(audio), new WaveFormat(22050, 16, 1));
        using var wasapi = device == null ? null : new WasapiOut(device, AudioClientShareMode.Shared, true, 80);
        using var winmm = wasapi == null ? new WaveOutEvent() : null;
        // Exactly one of wasapi and winmm is non-null, so the null-forgiving fallback always holds
        // a player.
        IWavePlayer player = (IWavePlayer?)wasapi ?? winmm!;
        player.Init(reader);
        player.Play();
        var paused = false;
        // Pause and resume are polled every 30 ms. A cut stops playback at once, even while
        // paused.
        while (player.PlaybackState != PlaybackState.Stopped) {
            if (_cut || _disposed) { player.Stop(); return; }
            var holding = Holding();
            if (holding && !paused) { player.Pause(); paused = true; }
            else if (!holding && paused) { player.Play(); paused = false; }
            Thread.Sleep(30);
        }
    }

    /// <summary>The active output with this id, or failing that Windows' default output, or null if there is none.</summary>
    public static MMDevice? OutputFor(string deviceId) {
        using var e = new MMDeviceEnumerator();
        if (deviceId.Length > 0) {
            try {
                var d = e.GetDevice(deviceId);
                if (d.State == DeviceState.Active) return d;
            } catch (Exception ex) when (ex is COMException or ArgumentException) { }
        }
        // The caller owns and must dispose the returned device.
        try { return e.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); }
        catch (COMException) { return null; }
    }

    private MMDevice? Output() {
        try {
            using var e = new MMDeviceEnumerator();
            // The output picked in Settings, or Windows' default output when it isn't connected (warned once per device).
            if (DeviceId.Length > 0) {
                try {
                    var d = e.GetDevice(DeviceId);
                    if (d.State == DeviceState.Active) { _deviceWarned = ""; return d; }
                } catch (Exception ex) when (ex is COMException or ArgumentException) { }
                // The warning is given once per device id. Finding the device active again resets
                // this, so a later disconnect warns again.
                if (_deviceWarned != DeviceId) { _deviceWarned = DeviceId; Log?.Invoke("warn", "voice: the output picked for ZENSAVIO's voice is not connected, so Windows' default output is used"); }
            }
            return e.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        } catch (Exception ex) { Log?.Invoke("warn", $"voice: no output could be opened: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    /// <summary>Seconds the test tone's output stays open after the tone is let go.</summary>
    public const int ToneTailS = 30;
    /// <summary>Longest the test tone plays before it's turned off on its own, in seconds.</summary>
    public const int ToneMaxS = 60;

    private WasapiOut? _toneOut;
    private MMDevice? _toneDevice;
    private ToneSource? _tone;
    private Timer? _toneTimer;
    private DateTime _toneHeldAt, _toneQuietAt;
    private bool _keepOpen;
    private volatile bool _toneBroken;
    private readonly object _toneGate = new();

    private string _toneDeviceId = "";
    /// <summary>Keeps the test tone's output open while keep is true. An output that's no longer the one picked is closed when the tone isn't playing, and opened again on the new one.</summary>
    public void Hold(bool keep) {
        lock (_toneGate) {
            if (_disposed) return;
            _keepOpen = keep;
            var playing = _tone is { Playing: true };
            // An output is never closed while the tone is audible. A device change takes effect
            // once the tone is off.
            if (_toneOut != null && !playing && (!keep || _toneDeviceId != DeviceId)) CloseTone();
            if (keep && _toneOut == null) OpenTone("kept open (Settings, ZENSAVIO's voice)");
        }
    }

    public bool Tone(bool on) {
        lock (_toneGate) {
            if (_disposed) return false;
            if (!on) {
                // Turning the tone off when no output is open is not an error.
                if (_tone == null) return true;
                _tone.Playing = false; _toneQuietAt = DateTime.UtcNow;
                return true;
            }
            if (_toneOut == null && !OpenTone($"test audio, held open {ToneTailS} s after it's let go")) return false;
            // The mixer level is logged because a muted or lowered session explains a silent tone.
            if (_toneDevice is { } dev) Log?.Invoke("info", $"voice: test audio on {dev.FriendlyName}; {SessionLevel(dev)}");
            // Volume maps to at most a quarter of full scale. For example, 100 gives 0.25 and 50
            // gives 0.125.
            _tone!.Level = Math.Clamp(Volume, 0, 100) / 100f * 0.25f;
            _tone.Playing = true;
            _toneHeldAt = DateTime.UtcNow;
            return true;
        }
    }

    /// <summary>What Windows' mixer has this app's session on the output at, for the log: a muted or lowered session is inaudible however loud the tone is.</summary>
    private static string SessionLevel(MMDevice device) {
        try { var v = device.AudioSessionManager.SimpleAudioVolume; return $"Windows' mixer has ZENSAVIO there at {v.Volume * 100:0}%{(v.Mute ? ", muted" : "")}"; }
        catch (Exception ex) { return $"Windows' mixer level for it couldn't be read ({ex.GetType().Name})"; }
    }

    private bool OpenTone(string why) {
        var device = Output();
        if (device == null) return false;
        try {
            _tone = new ToneSource();
            _toneOut = new WasapiOut(device, AudioClientShareMode.Shared, true, 80);
            // A stop caused by an error only sets a flag. ToneTick does the closing and reopening
            // under _toneGate on its next tick.
            _toneOut.PlaybackStopped += (_, e) => { if (e.Exception != null) _toneBroken = true; };
            _toneOut.Init(_tone);
            _toneOut.Play();
            Log?.Invoke("info", $"voice: ZENSAVIO's sound open on {device.FriendlyName}: {why}");
        } catch (Exception ex) {
            Log?.Invoke("warn", $"voice: ZENSAVIO's sound could not be opened on {device.FriendlyName}: {ex.GetType().Name}: {ex.Message}");
            // _toneDevice isn't set yet, so the device is disposed here. CloseTone clears whatever
            // was partly created.
            device.Dispose(); CloseTone(); return false;
        }
        _toneDevice = device; _toneDeviceId = DeviceId;
        _toneBroken = false;
        // The 250 ms timer drives the maximum play time, the tail close and recovery after the
        // output goes away.
        _toneTimer = new Timer(_ => ToneTick(), null, 250, 250);
        return true;
    }

    private void ToneTick() {
        lock (_toneGate) {
            if (_tone == null) return;
            var now = DateTime.UtcNow;
            if (_toneBroken) {
                Log?.Invoke("warn", "voice: ZENSAVIO's open sound stopped (its output went away)");
                CloseTone();
                if (_keepOpen) OpenTone("opened again after its output went away");
                return;
            }
            // After ToneMaxS (60 s) of play, the tone goes quiet on its own. The 30 s tail then
            // counts from that moment.
            if (_tone.Playing && now - _toneHeldAt > TimeSpan.FromSeconds(ToneMaxS)) { _tone.Playing = false; _toneQuietAt = now; }
            // While Hold keeps the output open, the tail never closes it.
            if (!_tone.Playing && !_keepOpen && now - _toneQuietAt > TimeSpan.FromSeconds(ToneTailS)) CloseTone();
        }
    }

    private void CloseTone() {
        _toneTimer?.Dispose();
        _toneTimer = null;
        try { _toneOut?.Stop(); _toneOut?.Dispose(); }
        catch (Exception ex) { Log?.Invoke("warn", $"voice: test audio did not close cleanly: {ex.GetType().Name}: {ex.Message}"); }
        _toneDevice?.Dispose();
        _toneOut = null; _tone = null; _toneDevice = null;
    }
    public void Dispose() {
        // The flag is set first so the wait and playback loops exit. The release wakes the thread
        // if it is waiting for a line.
        _disposed = true;
        lock (_toneGate) CloseTone();
        StopNow();
        _wake.Release();
        // Waits at most 1 s. The background thread can't block exit past that.
        _thread.Join(1000);
        // The engine is disposed under _ttsGate, so it never goes away in the middle of rendering
        // a line.
        lock (_ttsGate) { _tts?.Dispose(); _tts = null; }
    }
    private sealed record Line(string Text, SpeechSource Source, DateTime At);

    /// <summary>A 440 Hz sine at 48 kHz that fades in and out over 20 ms as Playing changes.</summary>
    private sealed class ToneSource : ISampleProvider {
        /// <summary>
        /// At 48 kHz, 1/960 per sample takes the gain from 0 to 1 in 960 samples, which is 20 ms.
        /// This avoids clicks at start and stop.
        /// </summary>
        private const float GainStep = 1f / 960;
        /// <summary>
        /// The step is 2π·440/48000, about 0.0576 radians per sample.
        /// </summary>
        private const double PhaseStep = 2 * Math.PI * 440 / 48000;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);
        public volatile bool Playing;
        public float Level = 0.25f; // set by Tone()
        private double _phase;
        private float _gain; // 0..1 over the fade
        public int Read(float[] buffer, int offset, int count) {
            for (var k = 0; k < count; k++) {
                // The gain ramps toward Playing on every sample, so toggling in the middle of a
                // fade reverses it smoothly.
                _gain = Playing ? Math.Min(1, _gain + GainStep) : Math.Max(0, _gain - GainStep);
                buffer[offset + k] = (float)Math.Sin(_phase) * Level * _gain;
                _phase += PhaseStep;
                // Wrapping keeps the phase small, so Sin stays precise however long the tone
                // plays.
                if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            }
            // Always returns count and never ends the stream. The output keeps running silent
            // until closed.
            return count;
        }
    }
}
