/*
 * Checks whether a command phrase will be recognised by speaking it with the system synthesiser as
 * 16 kHz 16-bit mono audio, feeding that audio to a fresh recogniser loaded with the command set,
 * and classifying the first result. Each Check builds and disposes its own engine, while the one
 * synthesiser lives as long as the tester.
 */
using System.Speech.Synthesis;

namespace VoiceLink.Speech;

/// <summary>One phrase, judged. The UI reads <see cref="Message"/> straight out.</summary>
public sealed record PhraseCheck(string Phrase, PhraseVerdict Verdict, float Confidence, string HeardAs, string Message)
{
    public bool Usable => Verdict == PhraseVerdict.Good;
}

public sealed class PhraseTester : IDisposable
{
    private readonly string? _modelPath;
    private readonly SpeechSynthesizer _synth = new();

    public PhraseTester(string? modelPath)
    {
        _modelPath = modelPath;
        // Prefers an enabled British English voice, then any enabled English one; if neither
        // exists, the synthesiser's default voice stays selected.
        var voice = _synth.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.Name == "en-GB")
                 ?? _synth.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "en");
        if (voice is not null) _synth.SelectVoice(voice.VoiceInfo.Name);
    }

    /// <summary>Speaks the phrase into a recogniser loaded with the set and judges the first result that comes back.</summary>
    public PhraseCheck Check(CommandSet set, string phrase, string expectedId)
    {
        phrase = phrase.Trim();
        if (phrase.Length == 0) return new PhraseCheck(phrase, PhraseVerdict.Deaf, 0, "", "empty phrase");

        using var engine = new VoskEngine(_modelPath, deviceNumber: -1, preRollMs: 500) { TailMs = 0 };
        engine.LoadGrammar(set);

        PhraseCheck? verdict = null;
        // Only the first result is judged; later results are ignored because verdict is already
        // set.
        void On(Heard h) { if (verdict is null) verdict = Judge(phrase, expectedId, h); }
        engine.Result += On;

        var audio = Synthesise(phrase);
        engine.Start();
        // Feeds the audio in 3200-byte chunks, which is 100 ms each at 16 kHz 16-bit mono; 35000
        // bytes gives ten full chunks and a last one of 3000.
        for (var i = 0; i < audio.Length; i += 3200)
        {
            var n = Math.Min(3200, audio.Length - i);
            var chunk = new byte[n];
            Array.Copy(audio, i, chunk, 0, n);
            engine.Feed(chunk, n);
        }
        engine.StopAndFlush();
        engine.Result -= On;

        return verdict ?? new PhraseCheck(phrase, PhraseVerdict.Deaf, 0, "", "nothing came back - try different words");
    }

    private static PhraseCheck Judge(string phrase, string expectedId, Heard h)
    {
        var heard = h.Text.Trim();
        if (heard.Length == 0 || heard == "[unk]")
            return new PhraseCheck(phrase, PhraseVerdict.Deaf, h.Confidence, heard, "nothing came back - try different words");

        // Right command: an accepted outcome is Good and any other outcome is Weak, with the
        // confidence shown as a whole percentage, so 0.62 reads as 62%.
        if (h.CommandId == expectedId)
            return h.Outcome == "accepted"
                ? new PhraseCheck(phrase, PhraseVerdict.Good, h.Confidence, heard, "good")
                : new PhraseCheck(phrase, PhraseVerdict.Weak, h.Confidence, heard,
                    $"heard, but only {h.Confidence:P0} sure - a longer or more distinctive phrase is safer");

        // It matched something else. Two very different causes, and only one of them is the user's problem to fix.
        var said = PhraseMatcher.Plain(phrase).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var back = PhraseMatcher.Plain(heard).Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A word that is *not in the model at all* can only ever come back as something else.
        // This is detectable; a word that just sounds like another word is not.
        var missing = said.Where(w => !back.Contains(w)).ToList();
        // Unknown word only when words were lost and none were added: said "open the vault", heard
        // "open the" gives missing [vault]; heard "open the door" adds door, so it falls through
        // to Collides.
        if (missing.Count > 0 && back.All(w => said.Contains(w)))
        {
            // Any missing word with an apostrophe switches the advice to dropping the apostrophe.
            var advice = missing.Any(m => m.Contains('\'')) ? " - try it without the apostrophe" : " - try splitting it or using another word";
            return new PhraseCheck(phrase, PhraseVerdict.UnknownWord, h.Confidence, heard,
                missing.Count == 1
                    ? $"the model does not know the word \"{missing[0]}\"{advice}"
                    : $"the model does not know: {string.Join(", ", missing.Select(m => $"\"{m}\""))}{advice}");
        }

        return new PhraseCheck(phrase, PhraseVerdict.Collides, h.Confidence, heard,
            $"came back as \"{heard}\" - too close to another phrase");
    }

    private byte[] Synthesise(string phrase, int leadMs = 250, int tailMs = 700)
    {
        using var raw = new MemoryStream();
        // Default lead-in is 250 ms × 16 samples per ms × 2 bytes = 8000 zero bytes of silence, in
        // the same format the synthesiser is set to next.
        raw.Write(new byte[leadMs * 16 * 2]);
        _synth.SetOutputToAudioStream(raw, new System.Speech.AudioFormat.SpeechAudioFormatInfo(
            16000, System.Speech.AudioFormat.AudioBitsPerSample.Sixteen, System.Speech.AudioFormat.AudioChannel.Mono));
        _synth.Speak(phrase);
        _synth.SetOutputToNull();
        raw.Write(new byte[tailMs * 16 * 2]);
        return raw.ToArray();
    }

    public void Dispose() => _synth.Dispose();
}
