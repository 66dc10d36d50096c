using NAudio.Wave;

namespace VoiceLink.Speech;

/// One way voice becomes words.
public interface IRecognizer : IDisposable
{
    string Name { get; }
    /// Shown in settings as what has been chosen.
    string Detail { get; }

    float AcceptAt { get; set; }
    float UnsureAt { get; set; }
    float ExactAt { get; set; }

    /// <summary>
    /// Raised with what was heard, once listening produces a result.
    /// </summary>
    event Action<Heard> Result;

    /// Install a grammar. Splitting this from the start of listening lets the
    /// speech model be warm while the microphone is still closed.
    TimeSpan LoadGrammar(CommandSet set);

    void Start();
    /// Return the words being heard once the speaker has stopped.
    void StopAndFlush();
    /// Clear whatever has been heard since Start, keeping the model loaded.
    void Cancel();
    /// Loudness of the gated stream, 0 to 1, for the meter.
    double Level { get; }
}

/// <summary>
/// How a candidate command phrase was judged against the recogniser.
/// </summary>
public enum PhraseVerdict
{
    Good,
    Weak,
    Collides,
    UnknownWord,
    Deaf,
}
