/*
 * The tests write a JSON command list to a temporary folder and read it with CommandSet's strict
 * Load and its forgiving ParseUsable. They also check how SimCommands turns spoken or typed
 * figures into a sim event, a value and its wording, and how an edited entry is judged before
 * Upsert adds it. The constructor switches the current culture to invariant for the test. Dispose
 * puts back the culture captured beforehand and deletes the folder.
 */
using System.Globalization;
using VoiceLink.Speech;

namespace ZensaVio.Tests.VoiceLink;

/// <summary>A command list read from its file, and what a phrase gives: keys, or a figure for
/// the sim.</summary>
public class CommandTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-commands-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the machine's culture
    /// before the constructor replaces it, and Dispose can restore it.
    /// </summary>
    readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public CommandTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The // line shows that Load accepts comments. The three entries hold four phrases in all (2
    /// + 1 + 1), which PhraseCount must report. "lights" takes its AllKeys from the two steps of
    /// its sequence. "brake" has a sim event but empty keys, so it is both HasSim and MissingKeys.
    /// The list is under "Commands" here and under "commands" in the ParseUsable test, and both are
    /// read.
    /// </summary>
    const string Pack = """
        { "format": "voicelink-commands-1", "keyConvention": "sim-side",
          // comments are allowed
          "Commands": [
            { "id": "gear", "group": "Gear", "phrases": ["Gear Up", "landing gear up"], "action": { "keys": "g" } },
            { "id": "lights", "phrases": ["lights"], "action": { "type": "sequence", "steps": [ { "keys": "ctrl+l" }, { "keys": "shift+l" } ] } },
            { "id": "brake", "phrases": ["brake"], "sim_event": "PARKING_BRAKES", "action": { "keys": "" } }
          ] }
        """;

    [Fact]
    public void A_command_list_is_read_from_its_file_and_a_phrase_gives_its_keys_or_a_figure_for_the_sim()
    {
        var path = Path.Combine(_dir, "pack.json");
        File.WriteAllText(path, Pack);
        var set = CommandSet.Load(path);

        Assert.Equal(4, set.PhraseCount);
        Assert.Equal(["ctrl+l", "shift+l"], set.Commands[1].AllKeys);
        Assert.True(set.Commands[2].HasSim && set.Commands[2].MissingKeys);

        // "three six zero" gives 360, a flight level in hundreds of feet, so the value is 36000
        // and the words are FL360.
        var fl = SimCommands.ParseNumber("flight level three six zero")!;
        Assert.Equal(("AP_ALT_VAR_SET_ENGLISH", 36000u, "FL360"), (fl.Event, fl.Value, fl.Words));
        // "one zero thousand" reads as 10 thousand, and with "two hundred" added the value is
        // 10200; Spoken gives the words back with "feet".
        var alt = SimCommands.ParseNumber("altitude one zero thousand two hundred")!;
        Assert.Equal((10200u, "one zero thousand two hundred feet"), (alt.Value, alt.Spoken));
        // The frequency value is in hertz. The spoken digits 118 and decimals 0 2 come out as
        // 118.025 MHz, which is 118025000, shown as "COM 1 118.025".
        var com = SimCommands.ParseNumber("com one one one eight decimal zero two")!;
        Assert.Equal((118025000u, "COM 1 118.025"), (com.Value, com.Words));
        // ForSaid trims the phrase and ignores case. NameOf turns the event name back into
        // lower-case words.
        Assert.Equal("GEAR_UP", SimCommands.ForSaid("  Landing Gear UP ")!.Event);
        Assert.Equal("gear up", SimCommands.NameOf("GEAR_UP"));
    }

    [Fact]
    public void A_spoken_figure_outside_its_kind_is_no_figure()
    {
        // An 8 is no octal digit, so this squawk gives null.
        Assert.Null(SimCommands.ParseNumber("squawk one two eight zero"));   // octal digits only
        Assert.Null(SimCommands.ParseNumber("heading zero zero zero"));
        // 350 is not a whole number of hundreds, and neither is 8005 in the next case, so both are
        // refused.
        Assert.Null(SimCommands.ParseNumber("altitude three five zero"));    // whole hundreds only
        Assert.Null(SimCommands.ParseNumber("altitude eight thousand five"));
        // Three decimals after the point is one more than the frequency accepts.
        Assert.Null(SimCommands.ParseNumber("com one one one eight decimal zero two zero"));
        Assert.Equal(8000u, SimCommands.ParseNumber("altitude eight thousand")!.Value);
        // The vertical speed value is unsigned, so -1500 is carried in two's complement:
        // 4294965796.
        Assert.Equal(unchecked((uint)-1500), SimCommands.ParseNumber("vertical speed minus one five zero zero")!.Value);
        Assert.Equal(35u, SimCommands.ForTyped("heading", "35")!.Value);
        // A typed squawk keeps each digit as one hex digit, so 7000 becomes 0x7000, which is
        // 28672.
        Assert.Equal(0x7000u, SimCommands.ForTyped("squawk", "7000")!.Value);
    }

    [Fact]
    public void The_users_own_list_keeps_every_usable_entry_and_says_what_it_set_aside()
    {
        // Entry "a" keeps "gear up" and drops the blank phrase. The second "a" becomes "a.2": its
        // "Gear Up" matches "gear up" ignoring case and is noted, while "wheels up" stays. "b" has
        // no keystroke and is set aside. The null entry is dropped, and setAside gets no line for
        // it.
        var set = CommandSet.ParseUsable("""
            { "commands": [
              { "id": "a", "phrases": ["gear up", " "], "action": { "keys": "g" } },
              { "id": "a", "phrases": ["Gear Up", "wheels up"], "action": { "keys": "g" } },
              { "id": "b", "phrases": ["nothing"], "action": { "keys": "" } },
              null
            ] }
            """, out var setAside);
        Assert.Equal([("a", "gear up"), ("a.2", "wheels up")], set.Commands.Select(c => (c.Id, string.Join(",", c.Phrases))));
        Assert.Equal(["a: \"Gear Up\" already belongs to another entry", "b: no keystroke"], setAside);
        // The strict reader refuses the same kind of file whole.
        var path = Path.Combine(_dir, "bad.json");
        // The strict Load rejects the whole file on a duplicate id and throws InvalidDataException
        // naming that id.
        File.WriteAllText(path, """{ "commands": [ { "id": "a", "phrases": ["x"], "action": { "keys": "g" } }, { "id": "a", "phrases": ["y"], "action": { "keys": "h" } } ] }""");
        Assert.Contains("duplicate id: a", Assert.Throws<InvalidDataException>(() => CommandSet.Load(path)).Message);
    }

    [Fact]
    public void An_edited_entry_is_refused_for_a_key_that_is_no_key_or_a_phrase_another_has()
    {
        var set = new CommandSet { Commands = [new Command { Id = "gear", Group = "Gear", Phrases = ["gear up", "wheels up"], Action = new() { Keys = "g" } }] };
        // Each candidate gets the id "new" and the given keys and phrases, so WhyNot judges it
        // against the one "gear" entry.
        Command Edit(string keys, params string[] phrases) => new() { Id = "new", Phrases = [.. phrases], Action = new() { Keys = keys } };

        Assert.Null(set.WhyNot(Edit("ctrl+shift+F1", "flaps")));
        Assert.Equal("give it a keystroke", set.WhyNot(Edit("", "flaps")));
        Assert.Equal("\"hyper\" is not a key ZENSAVIO can press", set.WhyNot(Edit("hyper+a", "flaps")));
        // Only modifiers may come before the key, so "a+ctrl" is refused.
        Assert.Equal("in \"a+ctrl\" only ctrl, shift, alt and win can come before the key", set.WhyNot(Edit("a+ctrl", "flaps")));
        // The clash is found ignoring case. The message names a phrase of the other entry ("wheels
        // up") and its group.
        Assert.Equal("\"Gear Up\" is already a phrase of \"wheels up\" in Gear: remove it there first, or say it another way",
            set.WhyNot(Edit("g", "Gear Up")));
        // Upsert trims and lower-cases " Flaps " and adds it after the existing entry's phrases.
        Assert.True(set.Upsert(Edit("f", " Flaps "), out _));
        Assert.Equal(["gear up", "wheels up", "flaps"], set.Commands.SelectMany(c => c.Phrases));
        // The id "Gear Up!" would give, user.gear.up, is already taken, so NewId answers with a .2
        // suffix.
        Assert.Equal("user.gear.up.2", new CommandSet { Commands = [new() { Id = "user.gear.up" }] }.NewId("Gear Up!"));
    }
}
