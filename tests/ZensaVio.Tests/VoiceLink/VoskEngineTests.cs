using Vosk;
using VoiceLink.Speech;

namespace ZensaVio.Tests.VoiceLink;

/// <summary>The recogniser fed audio directly, with no microphone. What the Vosk stand-in
/// "hears" is set here (VoskRecognizer.Hear is global, so these run in one class).</summary>
public class VoskEngineTests : IDisposable
{
    readonly string _model = Directory.CreateTempSubdirectory("zv-vosk-model-").FullName;
    public void Dispose() => Directory.Delete(_model, true);

    static readonly CommandSet Set = new()
    {
        Commands =
        [
            new Command { Id = "gear", Phrases = ["gear up"], Action = new ActionSpec { Keys = "g" } },
            new Command { Id = "off", Enabled = false, Phrases = ["parking brake"], Action = new ActionSpec { Keys = "ctrl+p" } },
        ],
    };

    /// <summary>One hold: the key goes down, a second of audio comes, the key comes up.</summary>
    List<Heard> Hold(CommandSet set, string words, float confidence, bool audio = true)
    {
        // The using disposes the engine when Hold returns. Device -1 means no audio input is
        // opened, and audio comes only through Feed.
        using var engine = new VoskEngine(_model, deviceNumber: -1) { TailMs = 0 };
        var heard = new List<Heard>();
        engine.Result += heard.Add;
        engine.LoadGrammar(set);
        // Hear is global, so each hold sets it again before starting.
        VoskRecognizer.Hear(words, confidence);
        engine.Start();
        // The buffer is all zeros; its size makes the one second of audio the hold is meant to
        // carry.
        var second = new byte[32000];
        if (audio) engine.Feed(second, second.Length);
        engine.StopAndFlush();
        return heard;
    }

    [Fact]
    public void What_the_recogniser_hears_becomes_a_heard_command_with_its_confidence()
    {
        var h = Assert.Single(Hold(Set, "gear up", 0.9f));
        // An exact phrase at 0.9 is accepted and not loose. With an extra word, the loose match at
        // 0.6 is only unsure.
        Assert.Equal(("gear up", 0.9f, "gear", "accepted", false), (h.Text, h.Confidence, h.CommandId, h.Outcome, h.Loose));

        h = Assert.Single(Hold(Set, "well gear up", 0.6f));
        Assert.Equal(("gear", "unsure", true), (h.CommandId, h.Outcome, h.Loose));
    }

    [Fact]
    public void Words_outside_the_enabled_list_and_an_empty_hold_are_rejected()
    {
        // "parking brake" belongs to a disabled command, so it is rejected even at full
        // confidence.
        Assert.Equal("rejected", Assert.Single(Hold(Set, "parking brake", 1f)).Outcome);
        var h = Assert.Single(Hold(Set, "gear up", 1f, audio: false));
        // Without audio the text is empty and rejected, even though Hear was given "gear up".
        Assert.Equal(("", "rejected"), (h.Text, h.Outcome));
        // With nothing enabled there is nothing to listen for.
        using var engine = new VoskEngine(_model, -1);
        // A set with no enabled phrases throws, and the engine stays without a grammar.
        Assert.Throws<InvalidOperationException>(() => engine.LoadGrammar(new CommandSet()));
        Assert.False(engine.HasGrammar);
        // A model folder that does not exist fails already in the constructor.
        Assert.Throws<DirectoryNotFoundException>(() => new VoskEngine(Path.Combine(_model, "none"), -1));
    }

    [Fact]
    public void With_the_sims_extras_a_spoken_figure_goes_to_the_number_command()
    {
        // SimExtras adds built-in commands: a spoken figure goes to sim.number, "fuel remaining"
        // to q.fuel, and a sim phrase missing from the list, such as "gear down", to sim.said.
        var set = new CommandSet { Commands = Set.Commands, SimExtras = true };
        var h = Assert.Single(Hold(set, "heading two seven zero", 1f));
        Assert.Equal(("sim.number", "accepted"), (h.CommandId, h.Outcome));
        Assert.Equal("q.fuel", Assert.Single(Hold(set, "fuel remaining", 1f)).CommandId);
        Assert.Equal("sim.said", Assert.Single(Hold(set, "gear down", 1f)).CommandId);
    }
}
