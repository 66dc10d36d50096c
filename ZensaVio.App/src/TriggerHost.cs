using System.Collections.Generic;
using ZensaVio.App.Modules;
using ZensaVio.Launcher;
using ZensaVio.Sim;

namespace ZensaVio.App;

/// <summary>What a time trigger or a voice phrase can do, handed over when the triggers are set up. Each
/// optional callback has a harmless default for when it is left out.</summary>
public sealed class TriggerHost
{
    /// <summary>The choosable programs.</summary>
    public required Func<IReadOnlyList<FoundProgram>> ChosenPrograms { get; init; }
    /// <summary>Remembers the file a program was launched from, under its key.</summary>
    public required Action<string, string> RememberProgram { get; init; }
    /// <summary>Turns the words of a voice phrase into the condition it makes, as a kind and a value.</summary>
    public required Func<string, (string Kind, string Value)> AddPhrase { get; init; }
    /// <summary>
    /// Required like the callbacks above, with no default.
    /// </summary>
    public required ControlShare Shared { get; init; }
    /// <summary>Whether the pilot is in an aircraft; left out, the sim's own in-flight state.</summary>
    public Func<bool>? InAircraft { get; init; }

    /// <summary>The latest reading of the flight; left out, the sim's last one.</summary>
    public Func<SimInstruments?>? Values { get; init; }
    /// <summary>Loads the fuel and weight data, handing back whether it worked and a message.</summary>
    public required Action<Action<bool, string>> LoadFuel { get; init; }
    /// <summary>The aircraft now loaded — its title and its key — or a blank one with nothing loaded.</summary>
    public Func<string> AircraftTitle { get; init; } = () => "";
    /// <summary>
    /// Both default to empty, so callers must treat "" as no aircraft loaded.
    /// </summary>
    public Func<string> AircraftKey { get; init; } = () => "";
    /// <summary>Told the title of an aircraft the pilot was moved into; nothing when left out.</summary>
    public Action<string>? SetCurrentBody { get; init; }
    /// <summary>The airport at a position, or none.</summary>
    public Func<double, double, string?> AirportAt { get; init; } = (_, _) => null!;

    /// <summary>The quick sets of settings that can have a voice phrase, by name.</summary>
    public Func<IReadOnlyList<string>> OverlaySets { get; init; } = () => Array.Empty<string>();
    /// <summary>Brings a voice phrase's quick set in.</summary>
    public Action<string> ApplySet { get; init; } = _ => { };

    /// <summary>Reads a sentence out as speech.</summary>
    public Action<string> Say { get; init; } = _ => { };

    /// <summary>Sends a key to the simulator.</summary>
    public Action<string> SendKey { get; init; } = _ => { };

    /// <summary>Whether the simulator is the window in front.</summary>
    public Func<bool> SimInFront { get; init; } = () => false;

    /// <summary>Brings the simulator in front; true when it is in front now.</summary>
    public Func<bool> BringSimToFront { get; init; } = () => false;

    /// <summary>The group's state, or none.</summary>
    public Func<ZensaVio.Group.GroupState?> Group { get; init; } = () => null!;
    /// <summary>A voice phrase's name for a rule, by its key.</summary>
    public Func<string, string> PhraseName { get; init; } = id => id;
    /// <summary>The phrases there are — their keys and their names.</summary>
    public Func<IReadOnlyList<(string Id, string Name)>> Phrases { get; init; } = () => Array.Empty<(string, string)>();
    /// <summary>How far it is to the descent point.</summary>
    public Func<SimInstruments, double> NmToDescent { get; init; } = _ => double.NaN;

    /// <summary>The cruise height, once it is known.</summary>
    public Func<int?> CruiseFt { get; init; } = () => null;

    /// <summary>Looks up the aircraft's controls and hands back two names and the input events, or none when
    /// there aren't any.</summary>
    public Action<Action<string, string, IReadOnlyList<SimInputEvent>?>> AircraftControls { get; init; } =
        done => done("", "", null!);
    /// <summary>How far the flight path still has left.</summary>
    public Func<SimInstruments, double> NmLeft { get; init; } = _ => double.NaN;

    /// <summary>A message on the tray, with how long it shows.</summary>
    public Action<string, int> ShowMessage { get; init; } = (_, _) => { };
    /// <summary>Opens a web page.</summary>
    public Action<string> OpenUrl { get; init; } = _ => { };

    /// <summary>
    /// The answer to a phrase that names an overlay — showing it, hiding it, moving it, and what it is.
    /// </summary>
    public Func<string, string> Overlays { get; init; } = _ => "no overlays here";

    /// <summary>
    /// The answer to a voice request, by the words it is asked in: null when it was done, else why not.
    /// </summary>
    public Func<string, string, string?> Voice { get; init; } = (_, _) => "Voice commands aren't here";

    /// <summary>The voice profiles there are — their keys and their names.</summary>
    public Func<IReadOnlyList<(string Id, string Name)>> VoiceProfiles { get; init; } = () => Array.Empty<(string, string)>();

    /// <summary>
    /// Marks a phrase by its key as heard. The answer for one of them is read through Answer; `null` when
    /// there is none.
    /// </summary>
    public Func<string, bool> Mark { get; init; } = _ => false;
    /// <summary>
    /// Returns null for a key with no answer, matching the summary above; callers must check before
    /// reading it out.
    /// </summary>
    public Func<string, string?> Answer { get; init; } = _ => null!;
}
