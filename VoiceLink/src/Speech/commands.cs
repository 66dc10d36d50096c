using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
namespace VoiceLink.Speech {
public sealed class Command
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";

    // Which section the command is listed under
    [JsonPropertyName("group")] public string Group { get; set; } = "";

    [JsonPropertyName("note")] public string? Note { get; set; }

    // Where the command came from.
    [JsonPropertyName("source")] public string Source { get; set; } = "user";

    // Turn a command off without losing it
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;

    // What the command is called.
    [JsonPropertyName("phrases")] public List<string> Phrases { get; set; } = new();

    [JsonPropertyName("action")] public ActionSpec Action { get; set; } = new();

    [JsonPropertyName("say")] public string? Say { get; set; }

    [JsonPropertyName("sim")] public string? Sim { get; set; }
    [JsonPropertyName("sim_event")] public string? SimEvent { get; set; }
    [JsonPropertyName("sim_value")] public uint? SimValue { get; set; }
    /// <summary>
    /// When set, AircraftMatch.Match leaves this command out of its changes and only counts it in
    /// keptYours.
    /// </summary>
    [JsonPropertyName("sim_mine")] public bool SimMine { get; set; }

    [JsonPropertyName("routine")] public bool Routine { get; set; }
    /// <summary>
    /// True only for a routine with no simulator binding and no key combination in any step; an
    /// empty Steps list falls back to the action's own keys.
    /// </summary>
    [JsonIgnore] public bool RoutineOnly => Routine && !HasSim && AllKeys.All(string.IsNullOrWhiteSpace);

    [JsonPropertyName("aircraft")] public Dictionary<string, AircraftControl>? Aircraft { get; set; }
    /// <summary>
    /// An empty Aircraft map counts as no binding, the same as null.
    /// </summary>
    [JsonIgnore] public bool HasSim =>
        !string.IsNullOrWhiteSpace(SimEvent) || (Aircraft is { Count: > 0 });

    /// <summary>
    /// True if any step, or the action itself when there are no steps, has blank keys, so one empty
    /// step is enough.
    /// </summary>
    [JsonIgnore] public bool MissingKeys =>
        AllKeys.Any(string.IsNullOrWhiteSpace);

    // Every key combination this command uses: the steps' keys for a sequence,
    // otherwise the action's own keys.
    public IEnumerable<string> AllKeys =>
        Action.Steps is { Count: > 0 } steps
            ? steps.Select(s => s.Keys ?? "")
            : new[] { Action.Keys ?? "" };
}
// What a command DOES. A key SEQUENCE is just steps run in order.

public sealed class ActionSpec
{
    [JsonPropertyName("type")] public string Type { get; set; } = "keys";
    [JsonPropertyName("keys")] public string? Keys { get; set; }

    [JsonPropertyName("gap_ms")] public int GapMs { get; set; } = 15;
    [JsonPropertyName("hold_ms")] public int HoldMs { get; set; } = 40;
    /// <summary>
    /// When non-empty, these steps replace the action's own Keys in AllKeys.
    /// </summary>
    [JsonPropertyName("steps")] public List<ActionSpec>? Steps { get; set; }  // for type "sequence"
}
public sealed class AircraftControl
{
    [JsonPropertyName("value")] public double Value { get; set; }

    // The control's title, so a pilot can see what the numeric 'input' is doing.
    [JsonPropertyName("title")] public string? Title { get; set; }

    /// <summary>
    /// Filled from the matched control name, while Value holds the 0 or 1 taken from the spoken
    /// direction.
    /// </summary>
    [JsonPropertyName("input")] public string Input { get; set; } = "";
}
}
