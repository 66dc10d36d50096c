// Stand-in for the Vosk offline speech library, which no package registry here serves. It is
// not Vosk: it recognises no speech. What it hears is set by its caller (VoskRecognizer.Hear),
// and it answers in the JSON shape Vosk gives and VoiceLink's VoskEngine reads. It holds only
// the members VoskEngine calls.
using System.Text.Json;

namespace Vosk;

/// <summary>Stand-in: the library's switches. Logging is the only one VoskEngine sets, and the
/// stand-in logs nothing.</summary>
public static class Vosk
{
    public static void SetLogLevel(int level) { }
}

/// <summary>Stand-in: a speech model, named by its folder. It holds no model.</summary>
public class Model
{
    public string Path { get; }

    public Model(string modelPath)
    {
        if (!Directory.Exists(modelPath)) throw new DirectoryNotFoundException("no model folder at " + modelPath);
        Path = modelPath;
    }
}

/// <summary>
/// Stand-in: a recogniser bound to one grammar. Audio fed to it is counted, not listened to;
/// once some has come, the final result is the words its caller set with Hear, each with the
/// confidence given there.
/// </summary>
public class VoskRecognizer : IDisposable
{
    private static string _words = "";
    private static float _confidence = 1f;

    private bool _withWords;
    private long _fed;

    /// <summary>The grammar (a JSON list of phrases) is what Vosk would limit itself to; the
    /// stand-in hears only what it is told.</summary>
    public VoskRecognizer(Model model, float sampleRate, string grammar) { }

    /// <summary>What every recogniser "hears" in the audio fed to it from now on.</summary>
    public static void Hear(string words, float confidence = 1f)
    {
        _words = words;
        _confidence = confidence;
    }

    public void SetWords(bool words) => _withWords = words;

    /// <summary>Takes the audio. The stand-in finds no pause inside it, so a result only comes at
    /// the end (FinalResult).</summary>
    public bool AcceptWaveform(byte[] data, int len)
    {
        _fed += len;
        return false;
    }

    public string Result() => Take();

    public string FinalResult() => Take();

    /// <summary>{"text": ...}, with {"result": [{"word", "conf"}...]} when words are on; the
    /// audio counted so far is used up by it.</summary>
    private string Take()
    {
        var text = _fed > 0 ? _words.Trim() : "";
        _fed = 0;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        object answer = _withWords && words.Length > 0
            ? new { result = words.Select(w => new { conf = _confidence, word = w }), text }
            : new { text };
        return JsonSerializer.Serialize(answer);
    }

    public void Dispose() { }
}
