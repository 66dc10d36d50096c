/*
 * Plain data types describe user routines, where each Trigger pairs a TriggerWhen condition with
 * an ordered list of TriggerStep actions, an optional aircraft filter and a record of its last
 * run. TriggerData holds the whole collection along with global settings. Properties are public
 * get/set with non-null defaults, so System.Text.Json can round-trip them, which Clone depends on.
 * TriggerEvent and SimAction are immutable records. The only logic is ForAircraft's matching and
 * Clone's serialize-then-deserialize copy.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZensaVio.Launcher;

public sealed class TriggerStep
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "wait";
    public string Action { get; set; } = "";
    public int Value { get; set; }
    public string Keys { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public int Seconds { get; set; } = 5;
    public string Text { get; set; } = "";
    public string Url { get; set; } = "";
    public bool Front { get; set; }
    public bool Minimised { get; set; }
    public Dictionary<string, TriggerControl>? Controls { get; set; }
    public List<TriggerControl>? Sequence { get; set; }
    public string SequenceKey { get; set; } = "";
    public string SequenceAircraft { get; set; } = "";
    public string Note { get; set; } = "";
}

public sealed class TriggerControl
{
    public string Input { get; set; } = "";
    public double Value { get; set; }
    public string Title { get; set; } = "";
    public bool Shared { get; set; }
}

public sealed class TriggerWhen
{
    public string Event { get; set; } = "";
    public int Value { get; set; }
    public string Way { get; set; } = "up";
    public int KeyVk { get; set; }
    public List<string> KeyMods { get; set; } = new();
    public string KeyShown { get; set; } = "";
    public string Phrase { get; set; } = "";
}

public sealed class TriggerRun
{
    public DateTime At { get; set; }
    public bool Ok { get; set; }
    public int Steps { get; set; }
    public double Seconds { get; set; }
    public string Where { get; set; } = "";
    public string Note { get; set; } = "";
}

public sealed class Trigger
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public TriggerWhen When { get; set; } = new();
    public string Runs { get; set; } = "every";
    public bool On { get; set; }
    public string Aircraft { get; set; } = "";
    public string AircraftKey { get; set; } = "";

    public bool ForAircraft(string title, string key)
    {
        // An empty Aircraft means the routine applies to any aircraft, whatever title or key is
        // passed.
        if (Aircraft.Length == 0)
        {
            return true;
        }
        // The key comparison wins only when both the stored and the supplied key are non-empty,
        // and it is case-sensitive, so "a1" against "A1" returns false even when the titles match.
        if (AircraftKey.Length > 0 && key.Length > 0)
        {
            return string.Equals(AircraftKey, key, StringComparison.Ordinal);
        }
        // Otherwise the titles are compared ignoring case, so "Abc" matches "abc"; a stored key
        // with an empty incoming key also ends up here.
        return string.Equals(Aircraft, title, StringComparison.OrdinalIgnoreCase);
    }

    public List<TriggerStep> Steps { get; set; } = new();

    /// <summary>A copy of the routine, its steps and their controls included, sharing nothing with it.</summary>
    public Trigger Clone() => JsonSerializer.Deserialize<Trigger>(JsonSerializer.Serialize(this))!;

    public TriggerRun? Last { get; set; }
    public bool Imported { get; set; }
    public bool Check { get; set; }
}

public sealed class TriggerData
{
    public int Version { get; set; } = 1;
    public bool Master { get; set; } = true;
    public List<Trigger> Triggers { get; set; } = new();
    public bool Share { get; set; } = true;
    public DateTime? RestoreSeen { get; set; }
}

public sealed record TriggerEvent(
    string Id, string Name, string Group, string Hint, string Says, string Needs,
    string GoodFor, string Icon, string Value = "")
{
    /// <summary>
    /// This explicit declaration replaces the generated positional property; it is initialised from
    /// the constructor argument, which defaults to empty.
    /// </summary>
    public string Value { get; init; } = Value;
}

/// <summary>
/// Sends pairs each input name with an optional unsigned value.
/// </summary>
public sealed record SimAction(
    string Id, string Name, string Group, (string Input, uint? Value)[] Sends);
