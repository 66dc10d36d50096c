/*
 * Holds the fixed catalog of widgets the app can show, plus a few lookup tables and formatting
 * helpers. Each entry in All gives a short id, a display name, a group string, a text naming its
 * data source, and the values it can show. One entry also lists display options, and the map entry
 * passes two more arguments. All keeps the order in which entries are written, so entries with the
 * same group string are not all next to each other (airport, controls and atis come after WingLink
 * entries), and a grouped view has to filter by that string. Every member is static and readonly
 * and is set when the type initializes, so there is no call order to follow and nothing changes
 * after startup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZensaVio.Group;
using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

public static partial class WidgetCatalog
{
    /// <summary>How old a reading may be before the tile stops being trusted.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Both helpers format through the invariant culture, so a machine set to another locale still
    /// gets '.' and ',' as the separators. MinusFeet ignores the sign it is given: -1234.6 and
    /// 1234.6 both become "−1,235", with U+2212 in front, not a hyphen. LeverPercent returns Dash
    /// for NaN or infinity and "Reverse" below -1. From -1 up to 0 it clamps, so -0.6 gives "0%".
    /// Math.Round rounds halves to even by default, so 48.5 gives "48%" and 49.5 gives "50%".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Every widget, with its group, where its data comes from and what it can show.</summary>
    public static readonly IReadOnlyList<WidgetDef> All = new[]
    {
        // ---------------------------------------------------------------- Flight
        new WidgetDef("ias", "Indicated airspeed", "Flight", "AIRSPEED INDICATED",
            new[] { "Indicated airspeed", "Speed bug" }),
        new WidgetDef("gs", "Ground speed", "Flight", "GROUND VELOCITY",
            new[] { "Ground speed", "True airspeed", "Wind component", "Mach" }),
        new WidgetDef("vs", "Vertical speed", "Flight", "VERTICAL SPEED",
            new[] { "Vertical speed", "V/S bug" }),
        new WidgetDef("alt", "Altitude", "Flight", "INDICATED ALTITUDE",
            new[] { "Altitude", "Altimeter setting", "Altitude bug" }),
        new WidgetDef("agl", "Height above ground", "Flight", "PLANE ALT ABOVE GROUND",
            new[] { "Height above ground", "Ground elevation" }),
        new WidgetDef("hdg", "Heading", "Flight", "PLANE HEADING DEGREES MAGNETIC",
            new[] { "Heading", "Heading bug", "Track" }),
        new WidgetDef("att", "Attitude", "Flight", "PLANE PITCH DEGREES", new[] { "Pitch", "Bank" }),
        new WidgetDef("slip", "Turn and slip", "Flight", "TURN INDICATOR RATE",
            new[] { "Rate of turn", "Slip ball" }),
        new WidgetDef("g", "G force", "Flight", "G FORCE", new[] { "G force", "Highest G" }),

        // ----------------------------------------- Navigation and outside
        new WidgetDef("wp", "Next waypoint", "Navigation and outside", "GPS WP NEXT ID",
            new[] { "Next waypoint", "Waypoint distance", "Waypoint time to go", "Desired track" }),
        new WidgetDef("dest", "Final destination", "Navigation and outside", "Your plan · GPS ETE",
            new[] { "Final destination", "Distance left", "Time to go", "Arrival" }),
        new WidgetDef("descent", "Descent", "Navigation and outside",
            "worked out on 3 nm a 1,000 ft",
            new[] { "Top of descent", "Needed V/S", "Descent path", "Down to" }),
        new WidgetDef("appr", "Approach", "Navigation and outside", "NAV CDI:1 · NAV GSI:1 · NAV DME:1",
            new[] { "Localiser", "Glideslope", "DME", "Station", "Approach needles" }),
        new WidgetDef("wind", "Wind", "Navigation and outside", "AMBIENT WIND DIRECTION",
            new[] { "Wind", "Headwind", "Crosswind" }),
        new WidgetDef("time", "Time", "Navigation and outside", "ZULU TIME",
            new[] { "UTC", "Local time", "Sim rate", "Airborne" }),
        new WidgetDef("radio", "Radios", "Navigation and outside", "COM ACTIVE FREQUENCY:1/2 · TRANSPONDER CODE:1",
            new[] { "COM 1", "COM 2", "NAV 1", "Transponder" }),
        new WidgetDef("env", "Outside", "Navigation and outside", "AMBIENT TEMPERATURE · SEA LEVEL PRESSURE",
            new[] { "Outside air", "QNH", "Visibility", "Precipitation" }),

        // ---------------------------------------------------- Aircraft controls
        new WidgetDef("fuel", "Fuel", "Aircraft controls",
            "FUEL TOTAL QUANTITY WEIGHT · ENG FUEL FLOW PPH:n",
            new[] { "Fuel on board", "Fuel flow", "Endurance", "Fuel percent", "Fuel at destination" }),
        new WidgetDef("thr", "Throttle", "Aircraft controls", "GENERAL ENG THROTTLE LEVER POSITION:n",
            new[] { "Throttle", "Autothrottle", "Throttle bars" }),
        new WidgetDef("flaps", "Flaps and spoilers", "Aircraft controls",
            "FLAPS HANDLE INDEX · SPOILERS HANDLE POSITION",
            new[] { "Flaps", "Spoilers", "Flap positions" }),
        new WidgetDef("trim", "Trim", "Aircraft controls",
            "ELEVATOR TRIM POSITION · RUDDER TRIM PCT · AILERON TRIM PCT",
            new[] { "Elevator trim", "Rudder trim", "Aileron trim", "Trim bars" }),
        new WidgetDef("gear", "Gear and brakes", "Aircraft controls",
            "GEAR POSITION:n · BRAKE PARKING POSITION · AUTO BRAKE SWITCH CB",
            new[] { "Gear", "Park brake", "Autobrake", "Gear lights" }),
        new WidgetDef("ap", "Autopilot", "Aircraft controls",
            "AUTOPILOT MASTER · HEADING, ALTITUDE, VERTICAL, APPROACH HOLD", Array.Empty<string>()),
        new WidgetDef("lights", "Lights", "Aircraft controls",
            "LIGHT LANDING · TAXI · BEACON · STROBE · NAV · LOGO", Array.Empty<string>()),
        new WidgetDef("warn", "Warnings", "Aircraft controls",
            "STALL WARNING · OVERSPEED WARNING · ENG ON FIRE:n · EXIT OPEN:0", Array.Empty<string>()),
        new WidgetDef("taxi", "Taxi speed", "Aircraft controls", "GROUND VELOCITY · PUSHBACK STATE",
            new[] { "Taxi speed", "Pushback" }),

        // --------------------------------------------- Engines and systems
        new WidgetDef("eng", "Engines", "Engines and systems", "TURB ENG N1:n · GENERAL ENG RPM:n · ENG EXHAUST GAS TEMPERATURE:n",
            new[] { "Engines", "Exhaust gas temperature" }),
        new WidgetDef("engh", "Engine health", "Engines and systems",
            "GENERAL ENG OIL PRESSURE:1 · OIL TEMPERATURE:1 · TURB ENG ITT:1 · PROP RPM:1",
            new[] { "Oil pressure", "Oil temperature", "ITT", "Prop RPM" }),
        new WidgetDef("elec", "Electrics", "Engines and systems",
            "ELECTRICAL MAIN BUS VOLTAGE · BATTERY VOLTAGE · APU PCT RPM",
            new[] { "Main bus", "Battery", "APU" }),
        new WidgetDef("cabin", "Cabin", "Engines and systems",
            "PRESSURIZATION CABIN ALTITUDE · PRESSURE DIFFERENTIAL",
            new[] { "Cabin altitude", "Cabin rate", "Pressure difference", "Aircraft altitude" }),
        new WidgetDef("ice", "Ice", "Engines and systems",
            "PITOT HEAT · ENG ANTI ICE:1 · STRUCTURAL ICE PCT", Array.Empty<string>()),
        new WidgetDef("wb", "Weight and balance", "Engines and systems",
            "TOTAL WEIGHT · MAX GROSS WEIGHT · CG PERCENT",
            new[] { "Gross weight", "Centre of gravity", "Max weight" }),

        // ------------------------------------------ From ZENSAVIO and WingLink
        new WidgetDef("landing", "Last landing", "From ZENSAVIO",
            "ZENSAVIO landing: PLANE TOUCHDOWN NORMAL VELOCITY",
            new[] { "Landing rate", "G at touchdown", "Landing speed", "Landed at", "Landing score" }),
        new WidgetDef("timer", "Flight timer", "From ZENSAVIO",
            "ZENSAVIO Logbook: off blocks, take-off, touchdown, distance flown",
            new[] { "Block time", "Airborne time", "Off blocks", "Recording", "Distance flown" }),
        new WidgetDef("group", "Group", "WingLink", "ZENSAVIO Group flight: the group and your position",
            new[] { "Distance to leader", "Bearing to leader", "Pilots", "Their height" }),
        new WidgetDef("board", "Landings: best overall rate", "WingLink",
            "ZENSAVIO Group flight: the group's softest landings, with medals",
            new[] { "Best in the flight", "Your best", "Your place", "Second best", "Third best" }),
        new WidgetDef("formation", "Formation", "WingLink",
            "ZENSAVIO Group flight: where they are from your nose",
            new[] { "Formation distance", "Closing speed", "Height difference", "Their speed", "Slot" },
            new[] { "Radar", "Numbers", "Slot" }),
        new WidgetDef("airport", "Airport around you", "Navigation and outside",
            "The sim's own airport: taxiways, their names and parking",
            new[] { "Taxiway", "Runway into wind" }),
        new WidgetDef("controls", "Controls", "Aircraft controls",
            "YOKE X/Y POSITION · RUDDER PEDAL POSITION · BRAKE LEFT/RIGHT POSITION · throttle levers",
            new[] { "Stick", "Pitch input", "Roll input", "Rudder", "Brakes", "Controls picture" }),
        new WidgetDef("atis", "ATIS", "From ZENSAVIO",
            "ZENSAVIO: the ATIS you wrote down on the map",
            new[] { "Information", "Runway", "Wind", "QNH" }),
        new WidgetDef("map", "Map", "From ZENSAVIO",
            "ZENSAVIO: where you are, your route and the group, on the offline map", Array.Empty<string>(),
            null, true),
        new WidgetDef("apboard", "Landings: best rate at last airport", "WingLink",
            "ZENSAVIO Group flight: the softest landings where the leader last landed",
            new[] { "Best there", "Your best there", "Your place there", "Second there", "Third there" }),
        new WidgetDef("boardscore", "Landings: best overall score", "WingLink",
            "ZENSAVIO Group flight: the group's best landing scores, with medals",
            new[] { "Best in the flight", "Your best", "Your place", "Second best", "Third best" }),
        new WidgetDef("apboardscore", "Landings: best score at last airport", "WingLink",
            "ZENSAVIO Group flight: the best landing scores where the leader last landed",
            new[] { "Best there", "Your best there", "Your place there", "Second there", "Third there" }),
        new WidgetDef("challenge", "Challenge", "WingLink",
            "ZENSAVIO Group flight: the flight's challenge, live",
            new[] { "Your time or points", "Your place", "In first place" }),
        new WidgetDef("nextapt", "Next airport", "Navigation and outside",
            "Your plan: its next stop, else its destination",
            new[] { "Next airport", "Distance", "Time to go", "Top of descent" }),
        new WidgetDef("race", "Next gate", "WingLink",
            "ZENSAVIO Group flight: the race course's next gate, from your nose",
            new[] { "Distance to gate", "Next gate", "Time to gate", "Race time" }),
        new WidgetDef("markradar", "Route radar", "WingLink",
            "ZENSAVIO Group flight: the route's next airport or waypoint, or a race's next gate, from your nose",
            new[] { "Route radar", "Distance", "Time to it" }),
        };

    /// <summary>The range options the map widget steps between.</summary>
    public static readonly IReadOnlyList<double> MapRanges = new[] { 2.0, 5, 10, 20, 40, 80 };

    /// <summary>
    /// These three tables climb in order from smallest to largest. Nothing in this file reads them,
    /// so whatever depends on their order or length is not shown here. The heights carry no unit in
    /// this file, so don't assume feet when changing them.
    /// </summary>
    private static readonly double[] AutoHeights = { 1500, 5000, 15000 };
    /// <summary>
    /// This table has four entries, while AutoHeights and AutoSpeeds have three each. Every value
    /// here also appears in MapRanges, so an automatically chosen range always lands on one of the
    /// map's manual steps. Keep that true when adding or removing a value here or in MapRanges.
    /// </summary>
    private static readonly double[] AutoRanges = { 5, 10, 20, 40 };       // nm
    /// <summary>
    /// Speeds here and ranges above share the same rising order. If you add a threshold, keep each
    /// array sorted from smallest to largest.
    /// </summary>
    private static readonly double[] AutoSpeeds = { 75, 150, 300 };        // kt

    /// <summary>
    /// For each widget that can be drawn more than one way: how many pictures it has,
    /// and the name of the last one.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (int Count, string Last)> Pictures =
        new Dictionary<string, (int, string)>
        {
            // Keys are widget ids and must match the first argument of a WidgetDef in All exactly:
            // the dictionary uses the default case-sensitive comparer, so "Trim" would not find
            // "trim". The initializer sets entries through the indexer, so a repeated key silently
            // replaces the earlier value instead of throwing. Count is the number of pictures and
            // Last is the name of the final one. For example, "controls" has five pictures, and
            // the last is "stick".
            ["trim"] = (3, "bars"), ["formation"] = (4, "slot"), ["appr"] = (4, "needles"),
            ["thr"] = (2, "levers"), ["flaps"] = (2, "stops"), ["gear"] = (3, "lamps"),
            ["controls"] = (5, "stick"),
        };

    /// <summary>
    /// This table and LightWords are parallel, six entries each. The entry at an index in one
    /// belongs to the entry at the same index in the other: index 2 is "BEACON" and "beacon". Their
    /// order matches the lights widget's source text (landing, taxi, beacon, strobe, nav, logo).
    /// Reorder, add or remove entries in both arrays together, or names and words will drift apart.
    /// </summary>
    private static readonly string[] LightNames = { "LAND", "TAXI", "BEACON", "STROBE", "NAV", "LOGO" };
    /// <summary>
    /// These are the lower-case counterparts of LightNames, in the same order and of the same
    /// length.
    /// </summary>
    private static readonly string[] LightWords = { "land", "taxi", "beacon", "strobe", "nav", "logo" };

    /// <summary>A lever position, -100 (idle reverse) to 100 (full): negatives on the wire are reverse, shown as such.</summary>
    internal static string LeverPercent(double p) => double.IsFinite(p) ? (p < -1 ? "Reverse" : Math.Round(Math.Max(0, p)).ToString(Inv) + "%") : Dash;

    /// <summary>
    /// Returns the Value of the first pair whose Key equals name, ignoring case with ordinal rules,
    /// so with two "Wind" lines only the first counts. When nothing matches, including an empty
    /// list or a null name, FirstOrDefault yields a default KeyValuePair and the result is null.
    /// Callers therefore have to handle a null string.
    /// </summary>
    private static string LineValue(string name, IReadOnlyList<KeyValuePair<string, string>> lines) => lines.FirstOrDefault(l => l.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Whole feet with a minus sign in front: a rate of descent.</summary>
    internal static string MinusFeet(double f) => "−" + Math.Round(Math.Abs(f)).ToString("#,0", Inv);
}
