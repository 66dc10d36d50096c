/*
 * Plain settings classes with no logic, describing one sound setup for System.Text.Json. SoundDef
 * holds a ten-value Simple array, a list of BandDef entries, one LoudDef, one StereoDef, and
 * naming and volume fields. Each property has a public setter and an initializer. On load, only
 * the values present in the JSON are set, and the rest keep these defaults.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.App.Modules;

public sealed class BandDef
{
    public string Type { get; set; } = "bell";
    public double Freq { get; set; } = 1000;
    public double Gain { get; set; }
    public double Width { get; set; } = 1;
    public bool On { get; set; } = true;
}

public sealed class LoudDef
{
    public double Threshold { get; set; } = -24;
    public double Ratio { get; set; } = 3;
    public double Attack { get; set; } = 10;
    public double Release { get; set; } = 200;
    public double Makeup { get; set; } = 4;
    public bool Even { get; set; }
    public bool Fuller { get; set; }
    public bool Ceiling { get; set; } = true;
    public double CeilingDb { get; set; } = -1;
    public string Listen { get; set; } = "quiet";
}

public sealed class StereoDef
{
    public double Width { get; set; } = 100;
    public double Balance { get; set; }
    public bool Blend { get; set; }
    public double BlendAmount { get; set; } = 30;
    public bool Mono { get; set; }
    public bool Swap { get; set; }
}

public sealed class SoundDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string From { get; set; } = "";
    /// <summary>
    /// Starts as ten zeros. JSON replaces the whole array, so a stored array of another length
    /// keeps that length.
    /// </summary>
    public double[] Simple { get; set; } = new double[10];
    public bool Detailed { get; set; }
    public List<BandDef> Bands { get; set; } = new();
    public LoudDef Loud { get; set; } = new();
    public StereoDef Stereo { get; set; } = new();
    public double Volume { get; set; }
    /// <summary>
    /// Skipped in both directions, so a loaded SoundDef starts with an empty Device list whatever
    /// the file holds.
    /// </summary>
    [JsonIgnore]
    public List<BandDef> Device { get; set; } = new();
}
