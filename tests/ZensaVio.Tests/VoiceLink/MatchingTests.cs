using VoiceLink.Speech;

namespace ZensaVio.Tests.VoiceLink;

/// <summary>What was heard, matched to a command and judged by its confidence; and commands
/// pointed at the controls of the aircraft loaded.</summary>
public class MatchingTests
{
    static readonly Dictionary<string, string> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gear up"] = "gear.up", ["gear down"] = "gear.down", ["flaps"] = "flaps", ["landing lights on"] = "lights",
    };

    static string Judge(string heard, float confidence)
    {
        var id = PhraseMatcher.Match(PhraseMatcher.Plain(heard), Table, out var exact);
        return Confidence.Decide(id, exact, confidence, exactAt: 0.5f, acceptAt: 0.75f, unsureAt: 0.55f) + " " + id;
    }

    [Fact]
    public void An_exact_phrase_is_accepted_a_loose_one_is_unsure_and_one_that_names_nothing_is_rejected()
    {
        // An exact phrase passes at the lower of its two points.
        Assert.Equal("accepted gear.up", Judge("  Gear   UP ", 0.6f));
        Assert.Equal("unsure gear.up", Judge("well gear up", 0.6f));
        Assert.Equal("accepted gear.up", Judge("well gear up", 0.8f));
        Assert.Equal("rejected ", Judge("hangar doors", 0.99f));
        Assert.Equal("rejected gear.up", Judge("gear up", 0.4f));
    }

    [Fact]
    public void A_loose_match_needs_one_command_covering_half_the_words()
    {
        // Two commands inside one utterance name neither.
        Assert.Null(PhraseMatcher.Match("gear up gear down", Table, out _));
        // A short phrase in a long sentence is not a command.
        Assert.Null(PhraseMatcher.Match("put the flaps where they were", Table, out _));
        // A longer phrase holding a shorter one is the one that counts.
        Assert.Equal("lights", PhraseMatcher.Match("landing lights on please", Table, out var exact));
        Assert.False(exact);
        // Single words never match loosely.
        Assert.Null(PhraseMatcher.Match("gears", Table, out _));
        Assert.Equal("rock n'roll cafe", PhraseMatcher.Plain("Rock  N’Roll Café"));
    }

    [Fact]
    public void A_command_is_pointed_at_the_one_control_of_the_aircraft_that_fits_it()
    {
        var commands = new[]
        {
            new Command { Id = "ll", Phrases = ["landing lights off"] },
            new Command { Id = "gear", Phrases = ["gear down"] },
            new Command { Id = "beacon", Phrases = ["beacon on"], SimMine = true },
            new Command { Id = "strobe", Phrases = ["strobe on"] },
        };
        string[] controls = ["LIGHT_LANDING_2", "GEAR_HANDLE", "BEACON_SWITCH", "STROBE_LEFT_1", "StrobeRight"];
        var changes = AircraftMatch.Match(commands, controls, out var keptYours);

        Assert.Equal([("ll", "LIGHT_LANDING_2", 0.0), ("gear", "GEAR_HANDLE", 1.0)],
            changes.Select(c => (c.Id, c.Input, c.Value)));
        // The pilot's own binding is counted and left alone; strobes may only be asked off.
        Assert.Equal(1, keptYours);
        Assert.Equal(AircraftMatch.KeyOf(controls.Reverse()), AircraftMatch.KeyOf(controls));
        Assert.Matches("^in:[0-9a-f]{12}$", AircraftMatch.KeyOf(controls));
    }
}
