using System.Globalization;
using System.Speech.Recognition;

namespace VoiceLink.Speech;

/// <summary>
/// One compiled grammar over every enabled command. Each alternative carries
/// its command id as semantics, so a hit names the command, including
/// alternates. An optional wake word fronts the whole choice.
/// </summary>
public static class GrammarFactory
{
    // The results' key, one name for the grammar and for the code reading results.
    public const string SemanticKey = "command";

    public static Grammar Build(CommandSet set, CultureInfo culture, string? wakeWord = null)
    {
        var choices = new Choices();
        var n = 0;
        foreach (var command in set.Enabled)
            foreach (var phrase in command.Phrases)
            {
                if (string.IsNullOrWhiteSpace(phrase)) continue;
                // The phrase's text is what is heard and the command id is what comes back, so
                // several phrases can map to one id.
                choices.Add(new GrammarBuilder(new SemanticResultValue(phrase.Trim(), command.Id)));
                n++;
            }
        // A grammar with no alternatives cannot be built, so an empty set fails here with a clear
        // message.
        if (n == 0) throw new InvalidOperationException("no enabled phrases - the grammar would match nothing");
        var gb = new GrammarBuilder { Culture = culture };
        // With a wake word set, a command is recognised only when said right after it.
        if (!string.IsNullOrWhiteSpace(wakeWord)) gb.Append(wakeWord.Trim());
        gb.Append(new SemanticResultKey(SemanticKey, choices));
        return new Grammar(gb) { Name = "voicelink" };
    }
}
