using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZensaVio.Debrief
{
    /// <summary>The shape a saved flight file has, and how an older one is
    /// brought up to date.
    ///
    /// A later version cannot remove or rename a field a consumer already
    /// relies on - add one, give old records a reading for it in
    /// <see cref="Steps"/>, and move <see cref="Current"/> up.</summary>
    public static class FlightFormat
    {
        /// <summary>
        /// Raise only together with adding the step that reaches the new number.
        /// </summary>
        public const int Current = 1;

        /// <summary>One step per version: <c>Steps[0]</c> turns a version 1
        /// object into version 2, and so on. There are none yet.</summary>
        public static readonly IReadOnlyList<Func<JsonObject, JsonObject>> Steps =
            Array.Empty<Func<JsonObject, JsonObject>>();

        /// <summary>A record from its JSON, settled to the current version; null
        /// when the text is not an object at all.</summary>
        public static FlightLog? Read(string json, JsonSerializerOptions options) =>
            Read(json, options, Steps, Current);

        /// <param name="steps">The migration steps, <c>steps[n]</c> turning a
        /// version <c>n+1</c> object into version <c>n+2</c> - indexed from
        /// version 1. A version with no step is refused.</param>
        public static FlightLog? Read(string json, JsonSerializerOptions options, IReadOnlyList<Func<JsonObject, JsonObject>> steps, int current)
        {
            // Invalid JSON throws from the parser; valid JSON that is not an object gives null.
            if (JsonNode.Parse(json) is not JsonObject raw) return null;

            // Which version wrote this decides how it is shaped. A record
            // without the field is version 1.
            int version = VersionOf(raw);
            // A newer file is refused rather than read, since fields it relies on may be unknown
            // here.
            if (version > current)
                throw new InvalidDataException(
                    $"written by a newer ZENSAVIO (flight file version {version}, this one reads up to {current}) - update ZENSAVIO to see it");
            if (version < 1)
                throw new InvalidDataException(
                    $"flight file version {version} is not one ZENSAVIO has written");

            JsonObject work = raw;
            // Each step runs in turn, stamping the new version after it, so a step need not set
            // the field itself.
            for (int v = version; v < current; v++)
            {
                // A step missing for a version in range is an error rather than a silent skip.
                if (v - 1 >= steps.Count)
                    throw new InvalidDataException(
                        $"no way to bring a version {v} flight file up to date");
                work = steps[v - 1](work);
                work["version"] = v + 1;
            }
            // Zero rates are cleaned after deserialising, so every record read has them removed
            // whatever its version.
            return NoZeroRates(JsonSerializer.Deserialize<FlightLog>(work, options));
        }

        /// <summary>Drops a landing rate that rounds to no measured descent,
        /// for the flight's own landing and every group pilot's.</summary>
        public static FlightLog? NoZeroRates(FlightLog? f)
        {
            if (f == null) return null;
            // A rate under half a foot per minute rounds to 0 and counts as no reading; -0.4 is
            // dropped, -0.6 kept.
            if (f.Landing is LandingRecord l && l.Fpm is double v && Math.Round(v) == 0)
                l.Fpm = null;
            if (f.Group != null)
                foreach (PilotLanding p in f.Group.Pilots)
                    if (p.Fpm is double w && Math.Round(w) == 0)
                        p.Fpm = null;
            return f;
        }

        private static int VersionOf(JsonObject o)
        {
            // The first key matching regardless of case decides; later duplicates are ignored.
            foreach ((string key, JsonNode? node) in o)
                // The key is matched regardless of case; a value that is not
                // a whole number reads as 0 and is refused.
                if (string.Equals(key, "version", StringComparison.OrdinalIgnoreCase))
                    return node is JsonValue jv && jv.TryGetValue(out int v) ? v : 0;
            // No version field at all means version 1.
            return 1;
        }
    }

    /// <summary>The record a flight file holds: the fixed columns, and the
    /// position track a map needs - one <c>[secondsFromStart, lat, lon,
    /// altFt, ...]</c> a point.</summary>
    public sealed class FlightLog
    {
        /// <summary>Which format wrote this record; missing means version 1.</summary>
        public int Version { get; set; } = FlightFormat.Current;

        /// <summary>Sample files carry real, plausible data and must be
        /// loudly labelled downstream so nobody mistakes them for a real
        /// flight.</summary>
        public bool Sample { get; set; }

        public string Id { get; set; } = "";

        // The simulator the flight was recorded in, or "".
        public string Sim { get; set; } = "";

        public DateTime Start { get; set; }
        public DateTime? OffBlocks { get; set; }
        public DateTime? Takeoff { get; set; }
        public DateTime? Landed { get; set; }
        public DateTime? OnBlocks { get; set; }

        // Block time and air time are both derived, never stored a second time
        // (`OnBlocks - OffBlocks` and `Landed - Takeoff`).
        /// <summary>Block seconds, off blocks to on blocks - null when either
        /// is missing or they are out of order.</summary>
        public int? BlockS
        {
            get
            {
                // Equal or reversed times give null, never zero or a negative duration.
                if (OffBlocks is not DateTime a || OnBlocks is not DateTime b || b <= a) return null;
                // Fractions of a second are cut off, not rounded.
                return (int)(b - a).TotalSeconds;
            }
        }

        public int? AirS
        {
            get
            {
                // Same rule as block time, from takeoff to landing.
                if (Takeoff is not DateTime a || Landed is not DateTime b || b <= a) return null;
                return (int)(b - a).TotalSeconds;
            }
        }

        /// <summary>What the aircraft is called.</summary>
        public string AircraftTitle { get; set; } = "";
        public string AircraftType { get; set; } = "";
        public string Reg { get; set; } = "";
        public string Callsign { get; set; } = "";
        public string Kind { get; set; } = "";

        public Place From { get; set; } = new();
        public Place To { get; set; } = new();

        public double? FuelOffBlocksLb { get; set; }
        public double? FuelTakeoffLb { get; set; }
        public double? FuelLandingLb { get; set; }
        public double? FuelOnBlocksLb { get; set; }
        public double? WeightTakeoffLb { get; set; }
        public double? WeightLandingLb { get; set; }

        public double DistanceNm { get; set; }
        public double MaxAltFt { get; set; }
        public int TouchAndGoes { get; set; }

        public LandingRecord? Landing { get; set; }

        /// <summary>The route filed in the sim at the time.</summary>
        public PlanSnapshot? Plan { get; set; }

        /// <summary>The group the flight took part in and its pilots'
        /// landings, if any.</summary>
        public GroupSnapshot? Group { get; set; }

        /// <summary>Every position sample. Kept whole: a replay is the point
        /// of the file.</summary>
        public List<double[]> Track { get; set; } = new();

        /// <summary>The phase journal.</summary>
        public List<FlightEvent> Events { get; set; } = new();

        /// <summary>Airports the flight was observed at, oldest first.</summary>
        public List<string> Visited { get; set; } = new();

        /// <summary>Which pad the landing registered on, or "".</summary>
        public string Pad { get; set; } = "";
    }
}
