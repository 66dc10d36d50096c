
/*
 * Holds the fixed tables SimService works from: facility query sentences for airport facts and
 * probes, named variable lists with units for instrument groups, event and exception names looked
 * up by position, and a settable object cap. ControlGroups pairs each group of simulation
 * variables with a lambda that takes a state record s and a value reader v, and returns a copy of
 * s with only that group's fields replaced. FactsBuild is the mutable holder for one airport's
 * facts, and its Left counter is seeded from the number of FactsGroups sentences. Float32At
 * decodes a four-byte float from a byte span. Outgoing is a base record whose mz returns a copy of
 * itself.
 */
namespace ZensaVio.Sim;

public sealed partial class SimService : IDisposable {

    /// <summary>
    /// Static and settable, so a change applies to every SimService in the process. It defaults to
    /// 40, and nothing here checks its range, so zero or negative values pass through unchanged.
    /// </summary>
    public static int ObjectCap { get; set; } = 40;
    
    /// <summary>
    /// Four sentences. In each, every "OPEN X" is matched by a later "CLOSE X". Frequencies,
    /// approaches and runways nest inside AIRPORT, and the VASI and threshold blocks nest inside
    /// RUNWAY. In the runway sentence, TYPE and ANGLE each appear four times, once per VASI block,
    /// so a field name alone does not fix its position; the enclosing OPEN does. The array's
    /// length, 4, seeds FactsBuild.Left.
    /// </summary>
    static readonly string[][] FactsGroups = [
        ["OPEN AIRPORT", "ALTITUDE", "TRANSITION_ALTITUDE", "N_TAXI_PARKINGS", "N_JETWAYS", "CLOSE AIRPORT"],
        ["OPEN AIRPORT", "OPEN FREQUENCY", "TYPE", "FREQUENCY", "NAME", "CLOSE FREQUENCY", "CLOSE AIRPORT"],
        ["OPEN AIRPORT", "OPEN APPROACH", "TYPE", "RUNWAY_NUMBER", "RUNWAY_DESIGNATOR", "CLOSE APPROACH", "CLOSE AIRPORT"],
        ["OPEN AIRPORT", "OPEN RUNWAY", "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR",
         "WIDTH", "PATTERN_ALTITUDE", "OPEN PRIMARY_LEFT_VASI", "TYPE", "ANGLE", "CLOSE PRIMARY_LEFT_VASI",
         "OPEN PRIMARY_RIGHT_VASI", "TYPE", "ANGLE", "CLOSE PRIMARY_RIGHT_VASI", "OPEN SECONDARY_LEFT_VASI", "TYPE", "ANGLE", "CLOSE SECONDARY_LEFT_VASI",
         "OPEN SECONDARY_RIGHT_VASI", "TYPE", "ANGLE", "CLOSE SECONDARY_RIGHT_VASI", "OPEN PRIMARY_THRESHOLD", "LENGTH", "CLOSE PRIMARY_THRESHOLD",
         "OPEN SECONDARY_THRESHOLD", "LENGTH", "CLOSE SECONDARY_THRESHOLD", "CLOSE RUNWAY", "CLOSE AIRPORT"]];

    // Probes: one per kind of facility field, each enumerating a different amount of data.
    static readonly (string Name, string[] Sentence)[] CardProbeGroups = [
        ("airport", ["OPEN AIRPORT", "ALTITUDE", "MAGVAR", "TRANSITION_ALTITUDE", "TRANSITION_LEVEL", "N_FREQUENCIES", "N_APPROACHES", "N_TAXI_PARKINGS", "N_JETWAYS", "CLOSE AIRPORT"]),
        ("frequency", ["OPEN AIRPORT", "OPEN FREQUENCY", "TYPE", "FREQUENCY", "NAME", "CLOSE FREQUENCY", "CLOSE AIRPORT"]),
        ("runway", ["OPEN AIRPORT", "OPEN RUNWAY", "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "LENGTH", "WIDTH", "PATTERN_ALTITUDE", "SURFACE", "CLOSE RUNWAY", "CLOSE AIRPORT"]),
        ("papi", ["OPEN AIRPORT", "OPEN RUNWAY", "PRIMARY_NUMBER", "OPEN PRIMARY_LEFT_VASI", "TYPE", "ANGLE", "CLOSE PRIMARY_LEFT_VASI",
         "OPEN PRIMARY_RIGHT_VASI", "TYPE", "ANGLE", "CLOSE PRIMARY_RIGHT_VASI", "CLOSE RUNWAY", "CLOSE AIRPORT"]),
        ("lights", ["OPEN AIRPORT", "OPEN RUNWAY", "PRIMARY_NUMBER", "OPEN PRIMARY_APPROACH_LIGHTS", "SYSTEM", "STROBE_COUNT",
         "HAS_REIL_LIGHTS", "CLOSE PRIMARY_APPROACH_LIGHTS", "CLOSE RUNWAY", "CLOSE AIRPORT"]),
        ("threshold", ["OPEN AIRPORT", "OPEN RUNWAY", "PRIMARY_NUMBER", "OPEN PRIMARY_THRESHOLD", "LENGTH", "CLOSE PRIMARY_THRESHOLD", "CLOSE RUNWAY", "CLOSE AIRPORT"]),
        ("approach", ["OPEN AIRPORT", "OPEN APPROACH", "TYPE", "RUNWAY_NUMBER", "RUNWAY_DESIGNATOR", "CLOSE APPROACH", "CLOSE AIRPORT"]),
        ("ilsid", ["OPEN AIRPORT", "OPEN RUNWAY", "PRIMARY_ILS_ICAO", "PRIMARY_ILS_REGION", "CLOSE RUNWAY", "CLOSE AIRPORT"]),
        ("dme", ["OPEN VOR", "FREQUENCY", "HAS_DME", "HAS_NAV_SIGNAL", "HAS_LOCALIZER", "HAS_GLIDE_SLOPE", "TYPE", "CLOSE VOR"])];

    /// <summary>
    /// Seventeen names, with "none" at index 0. Most of the rest come in start/end pairs:
    /// loading/loaded, teleport, back on track, skip, cutscene, replay, and flight started/ended.
    /// "back to the main menu" and "aircraft crashed" stand alone.
    /// </summary>
    public static readonly string[] FlowEventNames = [
        "none", "flight loading", "flight loaded", "teleport starting", "teleport done",
        "back on track starting", "back on track done", "skip starting", "skip done",
        "back to the main menu", "real-time cutscene starting", "real-time cutscene ended",
        "replay starting", "replay ended", "flight started", "flight ended", "aircraft crashed"];

    /// <summary>
    /// Static, so a single lock object is shared by every SimService instance rather than one per
    /// instance.
    /// </summary>
    static readonly object RunningGate = new();
    /// <summary>
    /// Both start as empty strings rather than null. Being static, they are shared across all
    /// instances.
    /// </summary>
    static string _running = "", _runningAll = "";
    /// <summary>
    /// Four request names. HashSet built this way uses the default string comparer, which is
    /// ordinal and case-sensitive, so "Aircraft request" would not match "aircraft request".
    /// </summary>
    public static readonly IReadOnlySet<string> AskedOnEntering = new HashSet<string>([ "aircraft request", "aircraft kind request", "aircraft speeds request", "on-ground ask" ]);

    // Enumerator, in the published order.
    static readonly string[] ExceptionNames = [
        "NONE",                     "ERROR",                        "SIZE_MISMATCH",                "UNRECOGNIZED_ID",
        "UNOPENED",                 "VERSION_MISMATCH",             "TOO_MANY_GROUPS",              "NAME_UNRECOGNIZED",       "TOO_MANY_EVENT_NAMES",
        "EVENT_ID_DUPLICATE",       "TOO_MANY_MAPS",                "TOO_MANY_OBJECTS",             "TOO_MANY_REQUESTS",       "WEATHER_INVALID_PORT",
        "WEATHER_INVALID_METAR",    "WEATHER_UNABLE_TO_GET_OBSERVATION", "WEATHER_UNABLE_TO_CREATE_STATION", "WEATHER_UNABLE_TO_REMOVE_STATION",
        "INVALID_DATA_TYPE",        "INVALID_DATA_SIZE",            "DATA_ERROR",                   "INVALID_ARRAY",           "CREATE_OBJECT_FAILED",
        "LOAD_FLIGHTPLAN_FAILED",   "OPERATION_INVALID_FOR_OBJECT_TYPE", "ILLEGAL_OPERATION",       "ALREADY_SUBSCRIBED",      "INVALID_ENUM",
        "DEFINITION_ERROR",         "DUPLICATE_ID",                 "DATUM_ID",                     "OUT_OF_BOUNDS",           "ALREADY_CREATED",
        "OBJECT_OUTSIDE_REALITY_BUBBLE", "OBJECT_CONTAINER",        "OBJECT_AI",                    "OBJECT_ATC",              "OBJECT_SCHEDULE",
        "JETWAY_DATA",              "ACTION_NOT_FOUND",             "NOT_AN_ACTION",                "INCORRECT_ACTION_PARAMS", "GET_INPUT_EVENT_FAILED",
        "SET_INPUT_EVENT_FAILED",   "INTERNAL"];

    // An airport's facts, gathered in one go before any of it is reported.
    sealed class FactsBuild {
        /// <summary>
        /// Marked required, so every object initializer for FactsBuild must set Icao or the code
        /// will not compile.
        /// </summary>
        public required string Icao;
        /// <summary>
        /// NaN marks a value not yet filled in. NaN compares false with everything, including
        /// itself, so any test for it must use double.IsNaN.
        /// </summary>
        public double ElevationM = double.NaN, TransitionM = double.NaN;
        /// <summary>
        /// Only Left has an initializer. It starts at FactsGroups.Length, 4, one per facts
        /// sentence. Vasi, Threshold, Stands and Jetways start at 0.
        /// </summary>
        public int Left = FactsGroups.Length, Vasi, Threshold, Stands, Jetways;
        /// <summary>
        /// The reference is readonly but the list's contents are not. It starts empty, and items
        /// are added in place.
        /// </summary>
        public readonly List<AirportFrequency> Frequencies = [];
        /// <summary>
        /// Approaches are kept as plain ints, not as a richer record type like Frequencies and
        /// Runways.
        /// </summary>
        public readonly List<int> Approaches = [];
        /// <summary>
        /// Starts empty, like the other two lists, and is filled in place.
        /// </summary>
        public readonly List<AirportRunwayFacts> Runways = [];
    };

    /// <summary>
    /// Sixteen groups, each with its own mask bit from 0x1 to 0x8000, so any set of groups fits in
    /// 16 bits. Each lambda reads values by position, with v(0) as the first listed variable, so
    /// reordering a list shifts every index after it. Bools become true at v &gt;= 0.5. Fuel
    /// capacity is gallons times pounds per gallon: 50 × 6.0 = 300 lb. Fuel flow sums only finite,
    /// positive readings, so 1200, 1180, NaN and 0 give 2380. Fire is true if any of the four
    /// engines reports it. Brake results are clamped to 0..1, so 1.2 becomes 1.
    /// </summary>
    static readonly InstrGroup[] ControlGroups = [
        new("throttle", 16, 29, [("NUMBER OF ENGINES", "number"), ("GENERAL ENG THROTTLE LEVER POSITION:1", "percent"), ("GENERAL ENG THROTTLE LEVER POSITION:2", "percent"), ("GENERAL ENG THROTTLE LEVER POSITION:3", "percent"), ("GENERAL ENG THROTTLE LEVER POSITION:4", "percent")], true, 0x1,
            (s, v) => s with { Engines = F(v(0)), Throttle = [F(v(1)), F(v(2)), F(v(3)), F(v(4))] }),
        new("flaps and trim", 17, 30, [("FLAPS HANDLE INDEX", "number"), ("FLAPS NUM HANDLE POSITIONS", "number"), ("SPOILERS HANDLE POSITION", "percent"), ("SPOILERS ARMED", "bool"), ("ELEVATOR TRIM POSITION", "degrees"), ("ELEVATOR TRIM PCT", "percent over 100"), ("RUDDER TRIM PCT", "percent over 100"), ("AILERON TRIM PCT", "percent over 100")], true, 0x2,
            (s, v) => s with { FlapsIndex = F(v(0)), FlapsStops = F(v(1)), Spoilers = F(v(2)), SpoilersArmed = v(3) >= 0.5, ElevTrimDeg = F(v(4)), ElevTrim = F(v(5)), RudderTrim = F(v(6)), AileronTrim = F(v(7)) }),
        new("fuel", 18, 31, [("FUEL TOTAL QUANTITY WEIGHT", "pounds"), ("FUEL TOTAL CAPACITY", "gallons"), ("FUEL WEIGHT PER GALLON", "pounds"), ("ENG FUEL FLOW PPH:1", "pounds per hour"), ("ENG FUEL FLOW PPH:2", "pounds per hour"), ("ENG FUEL FLOW PPH:3", "pounds per hour"), ("ENG FUEL FLOW PPH:4", "pounds per hour")], false, 0x4,
            (s, v) => s with { FuelLb = F(v(0)), FuelCapacityLb = F(v(1) * v(2)), FuelFlowPph = new[] { v(3), v(4), v(5), v(6) }.Where(double.IsFinite).Where(x => x > 0).Sum() }),
        new("gear and brakes", 19, 32, [("IS GEAR RETRACTABLE", "bool"), ("GEAR CENTER POSITION", "percent over 100"), ("GEAR LEFT POSITION", "percent over 100"), ("GEAR RIGHT POSITION", "percent over 100"), ("BRAKE PARKING POSITION", "bool"), ("AUTO BRAKE SWITCH CB", "number"), ("TURB ENG REVERSE NOZZLE PERCENT:1", "percent"), ("PUSHBACK STATE", "enum")], false, 0x8,
            (s, v) => s with { GearRetractable = v(0) >= 0.5, Gear = [F(v(1)), F(v(2)), F(v(3))], ParkBrake = v(4) >= 0.5, AutoBrake = F(v(5)), Reverser = F(v(6)), Pushback = F(v(7)) }),
        new("autopilot", 20, 33, [("AUTOPILOT MASTER", "bool"), ("AUTOPILOT THROTTLE ARM", "bool"), ("AUTOPILOT HEADING LOCK", "bool"), ("AUTOPILOT ALTITUDE LOCK", "bool"), ("AUTOPILOT VERTICAL HOLD", "bool"), ("AUTOPILOT APPROACH HOLD", "bool"), ("AUTOPILOT APPROACH ARM", "bool")], false, 0x10,
            (s, v) => s with { ApMaster = v(0) >= 0.5, ApThrottle = v(1) >= 0.5, ApHdg = v(2) >= 0.5, ApAlt = v(3) >= 0.5, ApVs = v(4) >= 0.5, ApAppr = v(5) >= 0.5, ApApprArmed = v(6) >= 0.5 }),
        new("lights and warnings", 21, 34, [("LIGHT LANDING", "bool"), ("LIGHT TAXI", "bool"), ("LIGHT BEACON", "bool"), ("LIGHT STROBE", "bool"), ("LIGHT NAV", "bool"), ("LIGHT LOGO", "bool"), ("STALL WARNING", "bool"), ("OVERSPEED WARNING", "bool"), ("ENG ON FIRE:1", "bool"), ("ENG ON FIRE:2", "bool"), ("ENG ON FIRE:3", "bool"), ("ENG ON FIRE:4", "bool"), ("EXIT OPEN:0", "percent over 100"), ("STRUCTURAL ICE PCT", "percent over 100")], false, 0x20,
            (s, v) => s with { Lights = [v(0) >= 0.5, v(1) >= 0.5, v(2) >= 0.5, v(3) >= 0.5, v(4) >= 0.5, v(5) >= 0.5], Stall = v(6) >= 0.5, Overspeed = v(7) >= 0.5, Fire = v(8) >= 0.5 || v(9) >= 0.5 || v(10) >= 0.5 || v(11) >= 0.5, DoorOpen = F(v(12)), Ice = F(v(13)) }),
        new("engines", 22, 35, [("ENGINE TYPE", "enum"), ("TURB ENG N1:1", "percent"), ("TURB ENG N1:2", "percent"), ("TURB ENG N1:3", "percent"), ("TURB ENG N1:4", "percent"), ("GENERAL ENG RPM:1", "rpm"), ("GENERAL ENG RPM:2", "rpm"), ("GENERAL ENG RPM:3", "rpm"), ("GENERAL ENG RPM:4", "rpm"), ("ENG EXHAUST GAS TEMPERATURE:1", "celsius"), ("ENG EXHAUST GAS TEMPERATURE:2", "celsius"), ("ENG EXHAUST GAS TEMPERATURE:3", "celsius"), ("ENG EXHAUST GAS TEMPERATURE:4", "celsius")], true, 0x40,
            (s, v) => s with { EngineType = F(v(0)), N1 = [F(v(1)), F(v(2)), F(v(3)), F(v(4))], Rpm = [F(v(5)), F(v(6)), F(v(7)), F(v(8))], Egt = [F(v(9)), F(v(10)), F(v(11)), F(v(12))] }),
        new("engine health", 23, 36, [("GENERAL ENG OIL PRESSURE:1", "psi"), ("GENERAL ENG OIL TEMPERATURE:1", "celsius"), ("TURB ENG ITT:1", "celsius"), ("PROP RPM:1", "rpm")], false, 0x80,
            (s, v) => s with { OilPsi = F(v(0)), OilC = F(v(1)), IttC = F(v(2)), PropRpm = F(v(3)) }),
        new("electrics", 24, 37, [("ELECTRICAL MAIN BUS VOLTAGE", "volts"), ("ELECTRICAL BATTERY VOLTAGE", "volts"), ("APU PCT RPM", "percent over 100"), ("GENERAL ENG GENERATOR ACTIVE:1", "bool"), ("GENERAL ENG GENERATOR ACTIVE:2", "bool"), ("GENERAL ENG GENERATOR ACTIVE:3", "bool"), ("GENERAL ENG GENERATOR ACTIVE:4", "bool")], false, 0x100,
            (s, v) => s with { BusVolts = F(v(0)), BatteryVolts = F(v(1)), Apu = F(v(2)), Generators = [v(3) >= 0.5, v(4) >= 0.5, v(5) >= 0.5, v(6) >= 0.5] }),
        new("cabin", 25, 38, [("PRESSURIZATION CABIN ALTITUDE", "feet"), ("PRESSURIZATION CABIN ALTITUDE RATE", "feet per minute"), ("PRESSURIZATION PRESSURE DIFFERENTIAL", "psi")], false, 0x200,
            (s, v) => s with { CabinAlt = F(v(0)), CabinRate = F(v(1)), CabinDiff = F(v(2)) }),
        new("anti-ice", 26, 39, [("PITOT HEAT", "bool"), ("ENG ANTI ICE:1", "bool"), ("STRUCTURAL DEICE SWITCH", "bool"), ("WINDSHIELD DEICE SWITCH", "bool")], false, 0x400,
            (s, v) => s with { PitotHeat = v(0) >= 0.5, EngineAntiIce = v(1) >= 0.5, WingDeice = v(2) >= 0.5, WindowDeice = v(3) >= 0.5 }),
        new("weight", 27, 40, [("TOTAL WEIGHT", "pounds"), ("MAX GROSS WEIGHT", "pounds"), ("CG PERCENT", "percent over 100")], false, 0x800,
            (s, v) => s with { WeightLb = F(v(0)), MaxWeightLb = F(v(1)), Cg = F(v(2)) }),
        new("controls", 43, 67, [("YOKE X POSITION", "percent over 100"), ("YOKE Y POSITION", "percent over 100"), ("RUDDER PEDAL POSITION", "percent over 100"), ("BRAKE LEFT POSITION", "percent over 100"), ("BRAKE RIGHT POSITION", "percent over 100")], true, 0x1000,
            (s, v) => s with { YokeX = Clamp1(v(0)), YokeY = Clamp1(v(1)), Rudder = Clamp1(v(2)), BrakeLeft = Math.Clamp(F(v(3)), 0, 1), BrakeRight = Math.Clamp(F(v(4)), 0, 1) }),
        new("date", 44, 68, [("ZULU DAY OF MONTH", "number"), ("ZULU MONTH OF YEAR", "number"), ("ZULU YEAR", "number"), ("ZULU TIME", "seconds")], false, 0x2000,
            (s, v) => s with { ZuluDay = F(v(0)), ZuluMonth = F(v(1)), ZuluYear = F(v(2)), ZuluSec = F(v(3)) }),
        new("engines running", 45, 69, [("GENERAL ENG COMBUSTION:1", "bool"), ("GENERAL ENG COMBUSTION:2", "bool"), ("GENERAL ENG COMBUSTION:3", "bool"), ("GENERAL ENG COMBUSTION:4", "bool")], false, 0x4000,
            (s, v) => s with { Running = [v(0) >= 0.5, v(1) >= 0.5, v(2) >= 0.5, v(3) >= 0.5] }),
        new("fair play", 53, 83, [("IS SLEW ACTIVE", "bool"), ("CRASH FLAG", "enum")], false, 0x8000,
            (s, v) => s with { Slew = v(0) >= 0.5, Crashed = double.IsFinite(v(1)) && v(1) >= 0.5 })];

    /// <summary>
    /// Seventeen flight variables with units, and SIM ON GROUND is the only bool among them. The
    /// Instr*Vars arrays that follow use the same name/unit form. InstrApproachVars is built per
    /// receiver and holds 24 entries: NAV CDI:1, NAV GSI:1 through NAV DME:1, then the six for
    /// receiver 2, and so on. InstrNameVars holds five names with no units: the next-waypoint ident
    /// followed by NAV IDENT:1 to NAV IDENT:4.
    /// </summary>
    static readonly (string Name, string Unit)[] InstrFlightVars = [
        ("AIRSPEED INDICATED", "knots"), ("GROUND VELOCITY", "knots"), ("AIRSPEED TRUE", "knots"), ("AIRSPEED MACH", "mach"),
        ("VERTICAL SPEED", "feet per minute"),
        ("INDICATED ALTITUDE", "feet"), ("PLANE ALT ABOVE GROUND", "feet"),
        ("GROUND ALTITUDE", "feet"),
        ("PLANE HEADING DEGREES MAGNETIC", "degrees"), ("PLANE HEADING DEGREES TRUE", "degrees"), ("GPS GROUND MAGNETIC TRACK", "degrees"),
        ("PLANE PITCH DEGREES", "degrees"), ("PLANE BANK DEGREES", "degrees"), ("TURN INDICATOR RATE", "degrees per second"), ("TURN COORDINATOR BALL", "position"), ("G FORCE", "gforce"), ("SIM ON GROUND", "bool")];

    // The autopilot bugs, kept apart from the flight record.
    static readonly (string Name, string Unit)[] InstrBugsVars = [
        ("AUTOPILOT AIRSPEED HOLD VAR", "knots"), ("AUTOPILOT VERTICAL HOLD VAR", "feet per minute"),
        ("AUTOPILOT ALTITUDE LOCK VAR", "feet"),
        ("AUTOPILOT HEADING LOCK DIR", "degrees"), ("KOHLSMAN SETTING MB", "millibars")];

    // The wind, the local clock and the rate the simulation is running at.
    static readonly (string Name, string Unit)[] InstrOutsideVars = [
        ("AMBIENT WIND DIRECTION", "degrees"), ("AMBIENT WIND VELOCITY", "knots"),
        ("LOCAL TIME", "seconds"),
        ("SIMULATION RATE", "number")];

    // NAV1 to NAV4: needle deviations, what each receiver has, and its DME distance.
    static readonly (string Name, string Unit)[] InstrApproachVars = [.. Enumerable.Range(1, 4).SelectMany(n => new (string Name, string Unit)[] { ($"NAV CDI:{n}", "number"), ($"NAV GSI:{n}", "number"), ($"NAV HAS LOCALIZER:{n}", "bool"), ($"NAV HAS GLIDE SLOPE:{n}", "bool"), ($"NAV HAS DME:{n}", "bool"), ($"NAV DME:{n}", "nautical miles") })];

    // The active GPS leg and flight plan, and the aircraft's own position.
    static readonly (string Name, string Unit)[] InstrRouteVars = [
        ("GPS WP DISTANCE", "nautical miles"), ("GPS WP ETE", "seconds"), ("GPS WP DESIRED TRACK", "degrees"), ("GPS ETE", "seconds"),
        ("GPS IS ACTIVE FLIGHT PLAN", "bool"), ("PLANE LATITUDE", "degrees"), ("PLANE LONGITUDE", "degrees"), ("GPS WP BEARING", "degrees")];

    // Both radio stacks (COM1/COM2 and NAV1) and the transponder: what is dialled in.
    static readonly (string Name, string Unit)[] InstrRadioVars = [
        ("COM ACTIVE FREQUENCY:1", "MHz"), ("COM ACTIVE FREQUENCY:2", "MHz"), ("NAV ACTIVE FREQUENCY:1", "MHz"), ("TRANSPONDER CODE:1", "Bco16")];

    // Conditions outside the aircraft; the pressure is corrected to sea level.
    static readonly (string Name, string Unit)[] InstrWeatherVars = [
        ("AMBIENT TEMPERATURE", "celsius"), ("SEA LEVEL PRESSURE", "millibars"),
        ("AMBIENT VISIBILITY", "meters"), ("AMBIENT PRECIP STATE", "mask")];

    // The next waypoint's ident and the station ident of each NAV receiver.
    static readonly string[] InstrNameVars = ["GPS WP NEXT ID", .. Enumerable.Range(1, 4).Select(n => $"NAV IDENT:{n}")];

    /// <summary>
    /// Reads the four bytes starting at offset at as a single-precision float in the machine's byte
    /// order; at = 8 reads bytes 8 to 11. Slice throws ArgumentOutOfRangeException if at is
    /// negative or if at + 4 is past the end of the span.
    /// </summary>
    internal static float Float32At(ReadOnlySpan<byte> s, int at) => BitConverter.ToSingle(s.Slice(at, 4));
    
    abstract partial record Outgoing(string What) : IEquatable<Outgoing> {
        /// <summary>
        /// Holds the What value passed to the primary constructor, taken once at construction.
        /// Copies made with with, such as the one mz returns, carry this field over along with
        /// What.
        /// </summary>
        readonly string my = What;
        /// <summary>
        /// Returns a shallow copy of the same runtime type, because with on an abstract record
        /// dispatches to the derived record's clone. Reference-typed members are shared between the
        /// copy and the original. The method is virtual, so a derived record can return something
        /// else.
        /// </summary>
        public virtual Outgoing mz() => this with { };
    }
}
