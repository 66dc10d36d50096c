using System.Diagnostics;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using VoiceLink.Audio;

namespace VoiceLink.Speech;

/// <summary>
/// System.Speech.Recognition wrapper: picks a recogniser, loads one command
/// grammar, feeds it 16 kHz mono audio and reports each result as a Heard.
/// </summary>
public sealed class SapiRecognizer : IDisposable
{
    public const float DefaultAccept = 0.75f;
    public const float DefaultUnsure = 0.55f;

    private readonly SpeechRecognitionEngine _engine;
    private volatile bool _running;
    private volatile bool _draining;
    private readonly object _gate = new();
    private readonly Stopwatch _sinceStop = new();
    private Heard? _lastRejected;

    public float AcceptAt    { get; set; } = DefaultAccept;
    public float UnsureAt    { get; set; } = DefaultUnsure;
    public float ExactAt     { get; set; } = 0.50f;
    public string? RejectionThresholdNote { get; private set; }

    public int LastAudioLevel { get; private set; } = -1;

    public RecognizerInfo Info { get; }
    public int GrammarPhrases { get; private set; }

    public event Action<Heard>? Result;
    public event Action<int>?   AudioLevel;

    /// <param name="cultureName">
    /// Requested recogniser culture, e.g. "en-GB". If not found, take the first
    /// recogniser whose language matches, else installed 0.
    /// </param>
    public SapiRecognizer(string cultureName = "en-GB")
    {
        Info    = PickRecognizer(cultureName);
        _engine = new SpeechRecognitionEngine(Info);

        // Gives up on an utterance after 3 s of opening silence or 2 s of babble; 300 ms of
        // trailing silence ends an unambiguous phrase, 500 ms an ambiguous one.
        _engine.InitialSilenceTimeout      = TimeSpan.FromSeconds(3);
        _engine.EndSilenceTimeout          = TimeSpan.FromMilliseconds(300);
        _engine.EndSilenceTimeoutAmbiguous = TimeSpan.FromMilliseconds(500);
        _engine.BabbleTimeout              = TimeSpan.FromSeconds(2);
        // Threshold 0 leaves acceptance to Classify's own cut-offs; when the recogniser refuses
        // the setting, the exception type name is kept in RejectionThresholdNote and construction
        // goes on.
        try { _engine.UpdateRecognizerSetting("CFGConfidenceRejectionThreshold", 0); }
        catch (Exception e) { RejectionThresholdNote = e.GetType().Name; }

        _engine.AudioLevelUpdated += (_, e) => { LastAudioLevel = e.AudioLevel; AudioLevel?.Invoke(e.AudioLevel); };
        _engine.SpeechRecognized  += (_, e) => Report(e.Result);
        // Once a graceful stop has drained, a Start made meanwhile begins recognition here.
        _engine.RecognizeCompleted += (_, _) =>
        {
            lock (_gate)
            {
                if (!_draining) return;
                _draining = false;
                if (_running) _engine.RecognizeAsync(RecognizeMode.Multiple);
            }
        };
        _engine.SpeechRecognitionRejected += (_, e) =>
        {
            // The rejected EventArgs can still carry a Result whose confidence
            // is below threshold — surface it as a miss so the caller can
            // distinguish "no confidence" from "recogniser gave up".
            _lastRejected = e.Result is null ? new Heard("", 0, null, "rejected", Elapsed()) :
                    new Heard(e.Result.Text, e.Result.Confidence, CommandIdOf(e.Result), "rejected", Elapsed());
            Result?.Invoke(_lastRejected);
        };
    }

    public static RecognizerInfo PickRecognizer(string cultureName)
    {
        var all = SpeechRecognitionEngine.InstalledRecognizers();
        if (all.Count == 0)
            throw new InvalidOperationException("no SAPI recognisers installed. Check HKLM\\SOFTWARE\\Microsoft\\Speech\\Recognizers\\Tokens.");
        // A null culture skips both matches and takes the first installed recogniser.
        if (cultureName is not null)
        {
            var exact = all.FirstOrDefault(r => string.Equals(r.Culture.Name, cultureName, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return exact;
            // "en-GB" gives "en", so a recogniser for another region of the same language is taken
            // before falling back to the first installed one.
            var lang = cultureName.Split('-')[0];
            var sameLang = all.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == lang);
            if (sameLang is not null) return sameLang;
        }
        return all[0];
    }

    public static IEnumerable<RecognizerInfo> Installed() => SpeechRecognitionEngine.InstalledRecognizers();

    /// <summary>Build the single <word> grammar and load it — the whole cost of "selecting a command set".</summary>
    public TimeSpan LoadGrammar(CommandSet set)
    {
        var sw = Stopwatch.StartNew();
        // Build in Info.Culture so the grammar matches the recogniser we load into.
        var grammar = GrammarFactory.Build(set, Info.Culture);
        // Only one grammar is ever loaded, so an earlier command set can never match alongside the
        // new one.
        _engine.UnloadAllGrammars();
        _engine.LoadGrammar(grammar);
        GrammarPhrases = set.PhraseCount;
        sw.Stop();
        return sw.Elapsed;
    }

    /// <summary>Feed ONE persistent BlockingAudioStream.</summary>
    public void SetInput(BlockingAudioStream stream)
    {
        // The format must match the bytes the stream delivers: 16000 Hz, 16-bit, mono PCM, so one
        // second is 32000 bytes.
        _engine.SetInputToAudioStream(stream, new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
    }

    public void SetInput(Stream raw16kMono)
    {
        _engine.SetInputToAudioStream(raw16kMono, new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
    }

    public void SetInputToWavFile(string path) => _engine.SetInputToWaveFile(path);
    public void SetInputToDefaultDevice()      => _engine.SetInputToDefaultAudioDevice();
    public void DetachInput()                  => _engine.SetInputToNull();

    /// <summary>One utterance, synchronously.</summary>
    public Heard? RecognizeOnce(TimeSpan? timeout = null)
    {
        // Cleared first so a rejection left over from an earlier call is never returned for this
        // one.
        _lastRejected = null;
        var sw = Stopwatch.StartNew();
        RecognitionResult? r = timeout is null ? _engine.Recognize() : _engine.Recognize(timeout.Value);
        sw.Stop();
        // Rejected utterances make Recognize return null, so the rejection handler's Heard is
        // returned with the measured time; null only when nothing was heard at all or the timeout
        // ran out.
        return r is null ? _lastRejected is null ? null : _lastRejected with { Ms = sw.ElapsedMilliseconds }
                         : Classify(r, sw.ElapsedMilliseconds);
    }

    public void Start()
    {
        // The flag stops a second RecognizeAsync on an engine that is already running.
        lock (_gate)
        {
            if (_running) return;
            _running = true;
            if (!_draining) _engine.RecognizeAsync(RecognizeMode.Multiple);
        }
    }

    /// <summary>Graceful stop: flushes the buffered audio, so the final utterance counts.</summary>
    public void StopAndFlush()
    {
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
            // Restarted before the stop call so results from the flushed tail are timed from this
            // point.
            _sinceStop.Restart();
            _draining = true;
            _engine.RecognizeAsyncStop();
        }
    }

    public void Cancel()
    {
        _running = false;
        _engine.RecognizeAsyncCancel();
    }

    /// <summary>
    /// Times are counted from the last StopAndFlush, so results raised while the flushed audio
    /// drains show how long after the stop they came; 0 before any stop.
    /// </summary>
    private long Elapsed() => _sinceStop.IsRunning ? _sinceStop.ElapsedMilliseconds : 0;

    private void Report(RecognitionResult r) => Result?.Invoke(Classify(r, Elapsed()));

    /// <summary>
    /// Command id of a result: the "command" semantic entry if present,
    /// otherwise the root semantic value, otherwise null.
    /// </summary>
    private static string? CommandIdOf(RecognitionResult r)
    {
        // A "command" entry with a null value falls through to the root semantic value.
        if (((IDictionary<string, SemanticValue>)r.Semantics).TryGetValue("command", out var sv) && sv.Value is not null) return sv.Value.ToString();
        return r.Semantics.Value?.ToString();
    }

    private Heard Classify(RecognitionResult r, long ms)
    {
        var cmd = CommandIdOf(r);

        // The verdict comes from Confidence.Decide; the command id is reported
        // whatever the verdict.
        var verdict = Confidence.Decide(cmd, exact: true, confidence: r.Confidence,
                                        exactAt: ExactAt, acceptAt: AcceptAt, unsureAt: UnsureAt);
        return new Heard(r.Text, r.Confidence, verdict == "accepted" ? cmd : cmd, verdict, ms);
    }

    public void Dispose()
    {
        // Cancel may throw on an engine that never started; that is ignored so Dispose always
        // reaches the engine.
        _running = false;
        try { _engine.RecognizeAsyncCancel(); } catch { }
        _engine.Dispose();
    }
}

public sealed record SimSend(string Event, uint? Value = null, string Words = "", string Spoken = "");
