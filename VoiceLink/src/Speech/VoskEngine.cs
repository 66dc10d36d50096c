using System.Diagnostics;
using System.Text.Json;
using Vosk;
using VoiceLink.Audio;

namespace VoiceLink.Speech;

/// <summary>
/// Offline recognition with Vosk, constrained to the enabled command list.
///
/// Why the grammar: without it Vosk transcribes everything it hears, and the text then has to
/// be matched against the command set afterwards. That is fuzzy, slow, and gets worse as the
/// list grows. Restricting the decoder to the enabled phrases means what you said can *only* be
/// one of those phrases or unknown-ness, and it returns the word it decided on.
///
/// The model is one instance per model directory, shared by every engine (see SharedModel below).
/// </summary>
public sealed class VoskEngine : IRecognizer, IDisposable
{
    /// <summary>One instance per model directory, never released (see SharedModel).</summary>
    private readonly Model _model;

    private VoiceLink.Audio.MicCapture? _mic;
    private VoskRecognizer? _rec;

    /// <summary>Whether the loaded grammar includes the sim's questions, numbers and step
    /// phrases.</summary>
    private bool _simExtras;

    private volatile bool _heardThisHold;

    /// <summary>True from hold until the final result is taken.</summary>
    private volatile bool _listening;

    private volatile bool _micRunning;
    private volatile bool _micDown;
    private double _level;

    public bool HasGrammar { get; private set; }

    public bool MicDown => _micDown;
    public event Action<string>? MicStopped;

    public string Name => "vosk";
    public string Detail { get; }
    public double Level => _level;
    public string MicName => _mic?.DeviceName ?? "(fed directly)";

    public int MicNumber => _mic?.DeviceNumber ?? -1;
    public int PreRollMs { get; }

    public float AcceptAt { get; set; } = 0.75f;
    public float UnsureAt { get; set; } = 0.55f;
    public float ExactAt { get; set; } = 0.5f;

    public int TailMs { get; set; } = 250;

    /// <summary>
    /// When set, the microphone is closed again after each hold.
    /// </summary>
    public bool MicOnlyWhileHeld { get; set; }

    public event Action<Heard>? Result;

    /// <summary>Model directories already loaded, shared across instances.</summary>
    private static readonly Dictionary<string, Model> Models = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One Model per full model path, shared by every engine pointed at it and never disposed.
    /// The recogniser is the part that must not share, because it binds a grammar.
    /// </summary>
    private static Model SharedModel(string modelPath)
    {
        var key = Path.GetFullPath(modelPath);
        lock (Models)
            return Models.TryGetValue(key, out var m) ? m : Models[key] = new Model(modelPath);
    }

    // Recognizer objects are not safe for concurrent use. The mic callback runs on its own
    // thread, and the final result can be drained from the configured tail window
    // on another - so all access to _rec goes through this lock.
    private readonly object _gate = new();

    /// <summary>Serialises the hold's mic open in Start against the pooled close after a hold.</summary>
    private readonly object _micGate = new();

    /// <summary>Phrase -> command Id for the current grammar. Replaced whole by LoadGrammar,
    /// so a reference swap is all the synchronisation it needs.</summary>
    private Dictionary<string, string> _phraseToId = new(StringComparer.OrdinalIgnoreCase);

    private string _grammarJson = "[]";
    private string _micWanted = "";

    /// <summary>Times the current hold; _finalHoldMs is its length when StopAndFlush ran.</summary>
    private readonly Stopwatch _holdWatch = new();
    /// <summary>
    /// Starts at long.MaxValue so a final reported before any StopAndFlush is never treated as a
    /// short hold.
    /// </summary>
    private long _finalHoldMs = long.MaxValue;

    /// <summary>Peak level while the current hold was open (written by the mic thread), and the
    /// one the *final* result was handed (written by whatever thread flushes). StopAndFlush may
    /// drain from a timer, so the peak has to be remembered rather than measured then.</summary>
    private volatile float _holdPeakF;
    private volatile float _finalPeakF;

    /// <summary>Holds shorter than this report no peak (-1).</summary>
    private const long ShortHoldMs = 400;

    /// <summary>Pre-roll: audio that arrived before the key went down, kept in a circular buffer
    /// fed from the mic callback between holds. Without it the first word after a hold regularly
    /// goes missing.
    ///
    /// Start rebuilds the recogniser before feeding it: pre-roll fed into a decoder that was
    /// reset afterwards would be thrown away.</summary>
    private readonly byte[] _ring;
    private int _ringAt;
    private bool _ringFull;
    private Timer? _tailTimer;
    private bool _draining;

    public VoskEngine(string modelPath, int deviceNumber, int preRollMs = 500)
    {
        if (!Directory.Exists(modelPath))
            throw new DirectoryNotFoundException(
                $"Vosk model not found at {modelPath}. See tools/get-model.ps1");

        // Native logging would otherwise go to the process's stderr.
        Vosk.Vosk.SetLogLevel(-1);

        _model = SharedModel(modelPath);
        Detail = Path.GetFileName(modelPath);
        PreRollMs = Math.Max(0, preRollMs);
        // Whole bytes, a whole number of 2-byte frames.
        int preRollBytes = MicCapture.Format.AverageBytesPerSecond * PreRollMs / 1000;
        // Rounded down to an even byte count and kept at least one sample long, so the modulo in
        // KeepForPreRoll never divides by zero even when PreRollMs is 0. At 500 ms of 16 kHz mono
        // PCM16 (32000 bytes/s) this is 16000 bytes.
        _ring = new byte[Math.Max(2, preRollBytes & ~1)];

        if (deviceNumber >= 0)
        {
            _mic = Attach(new MicCapture(deviceNumber, 50));
            _micWanted = _mic.DeviceName;
        }
    }

    /// <summary>
    /// Wires a capture's samples and its failure to this engine.
    /// </summary>
    private MicCapture Attach(MicCapture mic)
    {
        // Keyed on the instance, not on "the current one": by the time a callback runs,
        // RecoverMic may have swapped _mic out, and a capture replaced out from under it
        // must not be able to declare the new one down.
        mic.Samples += OnSamples;
        mic.Failed += ex =>
        {
            if (!ReferenceEquals(mic, _mic))
                return;
            _micRunning = false;
            _micDown = true;
            MicStopped?.Invoke($"{mic.DeviceName}: {ex.GetType().Name}: {ex.Message}");
        };
        return mic;
    }

    /// <summary>
    /// Reinstate the open microphone by its remembered name after <c>MicDown</c> - the
    /// recovery affordance for a capture device that died mid-run. Swaps in a capture
    /// for the same device and starts it; if the new capture cannot be created, the old,
    /// dead one is kept.
    /// </summary>
    public bool RecoverMic()
    {
        // Returns true when the mic is not down (nothing to recover). Returns false when it is
        // down but no device name was remembered.
        if (!_micDown || _micWanted.Length == 0)
            return !_micDown;

        int num = MicCapture.Find(_micWanted);
        if (num < 0)
            return false;

        MicCapture fresh;
        try { fresh = Attach(new MicCapture(num, 50)); }
        catch (Exception ex)
        {
            // Recovery is best-effort - the dead capture stays put and the caller's own
            // message is the user-visible one.
            Trace.TraceWarning("voice: reopening the microphone: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
        var old = _mic;
        // Swapped before Start so that the Failed handler, which checks the instance, treats
        // failures of the fresh capture as current.
        _mic = fresh;
        try { fresh.Start(); }
        catch (Exception ex)
        {
            Trace.TraceWarning("voice: reopening the microphone: " + ex.GetType().Name + ": " + ex.Message);
            // The fresh capture stays installed but _micDown stays true, so a later StartMic tries
            // recovery again.
            return false;
        }
        _micRunning = true;
        _micDown = false;
        if (old != null)
        {
            // Unsubscribe first so a late callback from the old capture isn't fed in.
            old.Samples -= OnSamples;
            try { old.Dispose(); }
            catch (Exception ex)
            {
                Trace.TraceWarning("voice: closing the old microphone: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        // The ring holds raw pre-hold audio from the dead device; recognising it first next
        // press would feed the new device a previous session's tail.
        lock (_gate)
        {
            _ringAt = 0;
            _ringFull = false;
        }
        return true;
    }

    /// <summary>Feed raw PCM16 directly, bypassing the microphone.
    /// Honours the hold and pre-roll identically to live mic input.
    /// count must be a whole number of 2-byte samples, or the recogniser and the pre-roll handoff disagree about where sample boundaries are.</summary>
    public void Feed(byte[] pcm16kMono, int count) => OnSamples(pcm16kMono, count);

    /// <summary>
    /// Build the grammar from <paramref name="set"/>'s enabled phrases and drop an idle
    /// recogniser so the next Start uses it. On success <see cref="HasGrammar"/> goes true;
    /// with no enabled phrases it goes false and this throws.
    /// </summary>
    public TimeSpan LoadGrammar(CommandSet set)
    {
        var sw = Stopwatch.StartNew();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();

        foreach (var c in set.Enabled)
            foreach (var raw in c.Phrases)
            {
                var p = PhraseMatcher.Plain(raw);
                // The first command to claim a phrase keeps it.
                if (p.Length > 0 && !map.ContainsKey(p))
                {
                    map[p] = c.Id;
                    list.Add(p);
                }
            }

        _simExtras = set.SimExtras;
        if (set.SimExtras)
        {
            foreach (var (id, phrase) in SimCommands.Questions)
                if (!map.ContainsKey(phrase)) { map[phrase] = id; list.Add(phrase); }
            // Number words go into the grammar only, not into the map. Report routes them through
            // ParseNumber instead.
            foreach (var w in SimCommands.NumberWords) if (!list.Contains(w)) list.Add(w);
            foreach (var p in SimCommands.ByPhrase.Keys)
                if (!map.ContainsKey(p)) { map[p] = "sim.said"; list.Add(p); }
        }

        // An empty grammar would match nothing and, worse, make Start silently do nothing on
        // hold. This happens when a user has disabled all commands.
        if (list.Count == 0)
        {
            _phraseToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _grammarJson = "[]";
            HasGrammar = false;
            // Still drop any recogniser bound to the old grammar.
            lock (_gate) { _rec?.Dispose(); _rec = null; }
            throw new InvalidOperationException("no enabled phrases - the grammar would match nothing");
        }

        HasGrammar = true;
        // "[unk]" catches the audio that is none of the phrases - meaning it comes back as that
        // one word with nothing else in it, which Match reports as no match while the user spoke.
        list.Add("[unk]");
        _phraseToId = map;
        _grammarJson = JsonSerializer.Serialize(list);

        // Drop an idle recogniser bound to the old grammar; one in use is left to its session.
        lock (_gate)
            if (!_listening && !_draining)
            {
                _rec?.Dispose();
                _rec = null;
            }
        sw.Stop();
        return sw.Elapsed;
    }

    public void StartMic()
    {
        if (_mic == null || _micRunning) return;
        // Recovery is attempted here rather than calling Start on the dead capture. The return
        // value is ignored, so _micRunning stays false if recovery fails.
        if (_micDown) { RecoverMic(); return; }     // re-borrow by name; no-op on failure
        _mic.Start();
        _micRunning = true;
    }

    /// <summary>
    /// Releases the microphone but keeps the engine usable. Calling <c>Start</c>
    /// afterwards reopens it.
    /// </summary>
    public void StopMic()
    {
        if (_mic == null || !_micRunning)
            return;
        _mic.Stop();
        _micRunning = false;
        // Don't replay a fragment from the end of the previous dictation on the next open.
        lock (_gate) { _ringAt = 0; _ringFull = false; }
    }

    public void Start()
    {
        string? carried = null;
        byte[]? ringData;
        int ringBytes;

        lock (_gate)
        {
            // A new Start while a tail is still pending must not lose the pending
            // session's result.
            if (_draining)
                carried = TakeFinalLocked(closeMic: false);
            CancelTailLocked();
            _draining = false;
            _heardThisHold = false;

            _rec?.Dispose();
            // Built fresh on every hold so it binds the current grammar and so the pre-roll fed
            // below is not lost to a later reset. 16000 matches the 16 kHz mono capture format.
            _rec = new VoskRecognizer(_model, 16000f, _grammarJson);
            // Per-word results carry the confidences Report reads.
            _rec.SetWords(true);

            // Snapshot pre-roll and reset the ring while still holding the same lock
            // KeepForPreRoll uses, so no audio queued before Stop is read after we clear.
            (ringData, ringBytes) = TakeRingLocked();

            // Seed the hold's peak from the pre-roll.
            _holdPeakF = (float)PeakOf(ringData, ringBytes);
            _holdWatch.Restart();
            _listening = true;

            // Feed the pre-roll before any live audio.
            if (ringData is { Length: > 0 } && ringBytes > 0)
                _rec.AcceptWaveform(ringData, ringBytes);
        }

        lock (_micGate) StartMic();
        // Start must not replace the last transcript before its result has been delivered.
        if (carried != null)
            Report(carried, final: true);
    }

    public void StopAndFlush()
    {
        lock (_gate)
        {
            // Does nothing when there is no session or a tail is already pending, so a repeated
            // release cannot restart the tail timer.
            if (_rec == null || _draining)
                return;
            _finalHoldMs = _holdWatch.ElapsedMilliseconds;
            // With no tail, finish now; otherwise let the tail's audio arrive first.
            if (TailMs <= 0)
            {
                FinishAndReportLocked();
                return;
            }
            _draining = true;
            // This is a one-shot timer. Finish rechecks _draining under the lock, so a Start or
            // Cancel that runs first turns it into a no-op.
            _tailTimer = new Timer(_ => Finish(), null, TailMs, Timeout.Infinite);
        }
    }

    /// <summary>Tail timer: take and report the final result.</summary>
    private void Finish()
    {
        string? final;
        lock (_gate)
        {
            if (_rec == null || !_draining)
                return;
            final = TakeFinalLocked(closeMic: true);
        }
        if (final != null)
            Report(final, final: true);
    }

    private void FinishAndReportLocked()
    {
        // Runs under _gate; Report only fires handlers and handlers must not need _gate.
        var final = TakeFinalLocked();
        if (final != null)
            Report(final, final: true);
    }

    /// <summary>Must hold _gate. Clears the tail timer and session state, takes the final
    /// result.</summary>
    private string? TakeFinalLocked(bool closeMic = true)
    {
        CancelTailLocked();
        _draining = false;
        _listening = false;
        // MsSince counts from here, so later results report how long after the hold's end they
        // arrived.
        _sinceStop.Restart();
        // The peak is captured now because the mic thread keeps writing _holdPeakF, and the next
        // Start reseeds it.
        _finalPeakF = _holdPeakF;
        if (_rec == null) return null;
        var final = _rec.FinalResult();
        // Mic only open during a hold. Closed on the pool, never here: StopMic
        // takes _gate and may wait on the mic thread.
        if (MicOnlyWhileHeld && closeMic)
            ThreadPool.QueueUserWorkItem(_ => { lock (_micGate) if (!_listening) StopMic(); });
        return final;
    }

    private void CancelTailLocked()
    {
        _tailTimer?.Dispose();
        _tailTimer = null;
    }

    public void Cancel()
    {
        lock (_gate)
        {
            CancelTailLocked();
            _draining = false;
            _listening = false;
            _rec?.Dispose();
            _rec = null;
            _ringAt = 0;
            _ringFull = false;
        }
        if (MicOnlyWhileHeld)
            StopMic();
    }

    private void OnSamples(byte[] buffer, int count)
    {
        // Peak level, smoothed so the bar reacts to speech rather than frames.
        double peak = 0;
        // Stops before a trailing odd byte so ToInt16 never reads past count.
        for (int i = 0; i + 1 < count; i += 2)
        {
            var v = Math.Abs(BitConverter.ToInt16(buffer, i)) / 32768.0;
            if (v > peak) peak = v;
        }
        // The level decays by 30% per callback. For example, a peak of 0.8 followed by silence
        // reads 0.56, then 0.39.
        _level = Math.Max(peak, _level * 0.7);

        // While the hold is open this is also its peak. Outside a hold _holdPeakF keeps
        // the last hold's peak until the next Start seeds it from the pre-roll.
        if (_listening && peak > _holdPeakF)
            _holdPeakF = (float)peak;

        // Between holds, don't recognise - but keep the most recent audio, because
        // pre-roll needs it (see the comment on _ring).
        if (!_listening)
        {
            KeepForPreRoll(buffer, count);
            return;
        }

        string? result = null;
        lock (_gate)
        {
            // Cancel may have disposed the recogniser since the _listening check above;
            // AcceptWaveform against a disposed recogniser is undefined in the native binding.
            if (_rec == null)
                return;
            // AcceptWaveform returns true at an utterance boundary. The partial result taken then
            // is reported as non-final.
            if (_rec.AcceptWaveform(buffer, count))
                result = _rec.Result();
        }
        if (result != null)
            Report(result, final: false);
    }

    /// <summary>Append mic audio to the circular pre-roll buffer.</summary>
    private void KeepForPreRoll(byte[] buffer, int count)
    {
        if (PreRollMs <= 0 || count <= 0) return;
        lock (_gate)
        {
            // A block at least as big as the ring replaces it outright with its newest bytes,
            // leaving the write position at 0 and the ring full.
            if (count >= _ring.Length)
            {
                Buffer.BlockCopy(buffer, count - _ring.Length, _ring, 0, _ring.Length);
                _ringAt = 0;
                _ringFull = true;
                return;
            }
            // Copies up to the end of the ring, then wraps the rest to the front. A wrap means
            // older audio was overwritten, so the ring counts as full from then on.
            int first = Math.Min(count, _ring.Length - _ringAt);
            Buffer.BlockCopy(buffer, 0, _ring, _ringAt, first);
            if (first < count)
            {
                Buffer.BlockCopy(buffer, first, _ring, 0, count - first);
                _ringFull = true;
            }
            _ringAt = (_ringAt + count) % _ring.Length;
            // Landing exactly on the end also fills the ring. Without this check a full ring with
            // _ringAt at 0 would read as empty in TakeRingLocked.
            if (_ringAt == 0) _ringFull = true;
        }
    }

    /// <summary>Snapshot recent mic audio, oldest first, and reset the ring. Must hold _gate.</summary>
    private (byte[]? data, int length) TakeRingLocked()
    {
        if (PreRollMs <= 0 || (!_ringFull && _ringAt == 0))
            return (null, 0);

        int n = _ringFull ? _ring.Length : _ringAt;
        var data = new byte[n];
        if (_ringFull)
        {
            // Oldest byte is at _ringAt (next write position) when the ring has wrapped.
            int tail = _ring.Length - _ringAt;
            Buffer.BlockCopy(_ring, _ringAt, data, 0, tail);
            Buffer.BlockCopy(_ring, 0, data, tail, _ringAt);
        }
        else
        {
            Buffer.BlockCopy(_ring, 0, data, 0, n);
        }
        _ringAt = 0;
        _ringFull = false;
        // A ring that was never filled can hold an odd byte count if callers fed odd blocks, so
        // the length is trimmed to whole samples.
        return (data, n & ~1);   // whole samples
    }

    private void Report(string json, bool final)
    {
        string text = "";
        float conf = 1f;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            text = root.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";

            // With words on, each word in "result" carries a conf; the lowest one stands
            // for the whole phrase.
            if (root.TryGetProperty("result", out var words) && words.ValueKind == JsonValueKind.Array)
            {
                bool any = false;
                foreach (var w in words.EnumerateArray())
                {
                    if (w.TryGetProperty("conf", out var c))
                    {
                        // The confidence starts at 1, so the weakest word decides. For example,
                        // confidences 0.9 and 0.6 give 0.6.
                        conf = Math.Min(conf, (float)c.GetDouble());
                        any = true;
                    }
                }
                // A results array with no conf values counts as zero confidence.
                if (!any) conf = 0f;
            }
            else if (text.Length > 0)
            {
                // Text without word detail reads as not confident.
                conf = 0f;
            }
        }
        catch (Exception ex)
        {
            // A result that cannot be parsed is still reported, with no match and no peak, rather
            // than being dropped.
            Result?.Invoke(new("", 0, null, "parse error: " + ex.Message,
                                    MsSince(), false, -1));
            return;
        }


        // The peak as it was when *this* result closed out: StopAndFlush may drain from a
        // timer after the hold, by which time the mic is quiet. _finalHoldMs for the same
        // reason: measured when the hold ended, not when the timer fires.
        double peak = final ? _finalPeakF : _holdPeakF;
        // A final result uses the hold length frozen at release. A partial result uses the length
        // still running.
        if ((final ? _finalHoldMs : _holdWatch.ElapsedMilliseconds) < ShortHoldMs)
            peak = -1;

        text = text.Trim();
        // "[unk]" is one of the grammar's own phrases, and which one fits a given utterance is
        // up to the decoder - so the same "no match" comes back as "" on one listen and
        // as "[unk]" on the next.
        if (text.Length == 0 || text == "[unk]")
        {
            // A final result arrives even if a partial already reported; only
            // say "rejected" when the hold produced no accepted heard at all.
            if (final && text.Length == 0 && _heardThisHold)
                return;
            // An empty partial result is never reported. "[unk]" is reported either way.
            if (final || text.Length > 0)
                Result?.Invoke(new(text, 0, null, "rejected", MsSince(), false, peak));
            return;
        }

        _heardThisHold = true;

        // With the sim extras on, a spoken number goes to the number command, and a phrase
        // match that merely starts like a number is dropped.
        string? match = null;
        bool extra;
        if (_simExtras && SimCommands.ParseNumber(text) != null)
        {
            match = "sim.number";
            extra = true;
        }
        else
        {
            match = PhraseMatcher.Match(text, _phraseToId, out extra);
            // Only a direct match is dropped here. A match found through an extra path is kept
            // even if it starts like a number.
            if (_simExtras && match != null && !extra && SimCommands.StartsLikeNumber(text))
                match = null;
        }
        var decision = Confidence.Decide(match, extra, conf, ExactAt, AcceptAt, UnsureAt);

        // "matched" = a phrase matched directly, not through an extra path.
        Result?.Invoke(new(text, conf, match, decision,
                                MsSince(), extra == false && match != null, peak));
    }

    /// <summary>
    /// Highest sample level in a PCM16 block, or 0 when there is none. Used to seed the
    /// hold's peak from the pre-roll.
    /// </summary>
    private static double PeakOf(byte[]? buffer, int count)
    {
        double peak = 0;
        if (buffer == null) return 0;
        for (int i = 0; i + 1 < count; i += 2)
            peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(buffer, i)) / 32768.0);
        return peak;
    }

    private readonly Stopwatch _sinceStop = new();
    /// <summary>
    /// Reads 0 until the first hold has ended.
    /// </summary>
    private long MsSince() => _sinceStop.IsRunning ? _sinceStop.ElapsedMilliseconds : 0;

    public void Dispose()
    {
        Cancel();
        // Cancel already stops the mic when MicOnlyWhileHeld is set. This call covers the other
        // case and returns early if the mic is already stopped.
        StopMic();
        if (_mic != null)
        {
            // Unsubscribe before disposing so a callback in flight while the device
            // winds down is dropped.
            _mic.Samples -= OnSamples;
            _mic.Dispose();
        }
    }
}
