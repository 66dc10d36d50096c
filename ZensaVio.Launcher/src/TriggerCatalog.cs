/*
 * Holds the read-only catalog behind Routines: the events a routine can start on, the SimConnect
 * events each sim action sends, the step kinds and their groups, the numbers a step can set, the
 * wait-until conditions, the readouts, the overlay and voice choices, and ready-made starter
 * routines. Event, Sim, Number and Until scan their lists in order and return the first exact,
 * case-sensitive id match, or null when there is none. IsStepKind uses the same exact comparison.
 * WhenText turns a trigger's chosen event and value into a sentence, using the event that Event
 * finds. Starter builds a new Trigger with new steps on every call, so a starter that has been
 * handed out can be renamed and edited without changing later ones. WebAddress and HostName check
 * text the user typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVio.Launcher;

/// <summary>
/// What Routines offer. The events a routine can start on come first, in the order they appear in the list,
/// grouped, then the sim's actions, the kinds of step and the starter routines.
/// </summary>
public static class TriggerCatalog
{
    /// <summary>
    /// These are public limits. Within this class only MaxMark is read, as the longest name
    /// HostName accepts, so changing it also changes that check.
    /// </summary>
    public const int MaxSequence = 30;
    public const int SequenceGapMs = 350;
    public const int MaxMessage = 120;
    public const int MaxMark = 60;
    public const int MaxChain = 3;
    public const int UntilSeconds = 120;
    public const int MessageSeconds = 8;

    /// <summary>
    /// Scans Events in order using ordinal string equality, so ids are case-sensitive and
    /// "Altitude" finds nothing. A null or unknown id gives null, which WhenText shows as "Nothing
    /// yet". The ids in Events are all distinct, so the first match is the only match. The ids in
    /// PerTrigger are the events whose triggers also carry a number of their own.
    /// </summary>
    public static TriggerEvent? Event(string id) => Events.FirstOrDefault(e => e.Id == id);

    /// <summary>What the trigger says it waits for, end to end.</summary>
    public static string WhenText(TriggerWhen w, System.Func<string, string?>? phraseName = null)
    {
        // The trigger's stored event id is resolved first, and the wording then depends on that
        // event. phraseName is optional. For a phrase trigger it maps the stored phrase to the
        // name shown, and when it is absent or returns null, the stored phrase itself is quoted. A
        // key trigger counts as set once KeyVk is above zero, and it uses KeyShown as its label
        // when that is not empty.
        var ev = Event(w.Event);
        // An empty or unrecognised event id reads as not yet chosen instead of failing, so a
        // half-built trigger can still be described.
        if (ev is null) return "Nothing yet";
        // Each arm keys on the event's Value tag. Way is compared only with "down", so any other
        // value, including empty, reads as climbing or speeding. The "#,0" format adds group
        // separators for the current culture, so altitude 10000 going up gives "Climbing through
        // 10,000 ft" under English settings; speed is printed as it is. Both every and
        // airborne_for carry "minutes", so the guarded arm must come first: every at 1 gives
        // "Every minute in the air", and airborne_for at 15 gives "15 minutes airborne". Any other
        // tag, or none, falls back to the event's Name.
        return ev.Value switch
        {
            "altitude" => $"{(w.Way == "down" ? "Descending" : "Climbing")} through {w.Value:#,0} ft",
            "speed" => $"{(w.Way == "down" ? "Slowing" : "Speeding")} through {w.Value} kt",
            "agl" => $"{(w.Way == "down" ? "Descending" : "Climbing")} through {w.Value:#,0} ft above the ground",
            "nm" => $"{w.Value:#,0} nm to go",
            "minutes" when ev.Id == "every" => w.Value == 1 ? "Every minute in the air" : $"Every {w.Value} minutes in the air",
            "minutes" => w.Value == 1 ? "1 minute airborne" : $"{w.Value} minutes airborne",
            "kt" => $"Taxiing faster than {w.Value} kt",
            "phrase" => w.Phrase.Length > 0 ? $"You say \"{phraseName?.Invoke(w.Phrase) ?? w.Phrase}\"" : "You say a phrase",
            "key" => w.KeyVk > 0 ? "You press " + (w.KeyShown.Length > 0 ? w.KeyShown : "your shortcut") : "You press a shortcut",
            _ => ev.Name,
        };
    }

    /// <summary>One sim event to send.</summary>
    static (string Event, uint? Value)[] One(string ev, uint? v = null) => new[] { (ev, v) };

    /// <summary>
    /// Finds the SimActions entry with this exact id, or returns null. Each entry carries the
    /// SimConnect events it sends, in order, each with an optional whole-number value. For example,
    /// taxi_on sends TAXI_LIGHTS_SET with 1, landing_on sends LANDING_LIGHTS_ON with no value, and
    /// baro_std and lights_off each send several events one after another.
    /// </summary>
    public static SimAction? Sim(string id) => SimActions.FirstOrDefault(a => a.Id == id);
    /// <summary>
    /// Returns true only when kind exactly equals one of the sixteen StepKinds keys. Every Kind the
    /// starter routines use (sim, say, set, wait, key and app) is among those keys, so each starter
    /// step passes this check.
    /// </summary>
    public static bool IsStepKind(string kind) => StepKinds.Any(k => k.Key == kind);
    /// <summary>
    /// Finds the Numbers entry with this exact id, or returns null. "altitude" and "speed" are ids
    /// both here and in Events, so the list being searched decides whether the string means a value
    /// to set or a start event.
    /// </summary>
    public static TriggerNumber? Number(string id) => Numbers.FirstOrDefault(n => n.Id == id);
    /// <summary>
    /// Finds the Untils entry with this exact id, or returns null. "gear_down" is also an id in
    /// Events and in SimActions. The same string therefore means a condition here, a start event
    /// there, and a command to the sim in the third list.
    /// </summary>
    public static TriggerUntil? Until(string id) => Untils.FirstOrDefault(u => u.Id == id);

    /// <summary>
    /// Describes one value a step can set. Prefix is the lower-case wording of the name. Unit can
    /// be empty, as it is for flight level and squawk. Shape states the accepted range in words,
    /// and Example is a sample entry in the same form, such as "-1500" for vertical speed going
    /// down.
    /// </summary>
    public sealed record TriggerNumber(string Id, string Name, string Prefix, string Unit, string Shape, string Example);

    /// <summary>
    /// Describes one wait-until condition. An empty Unit marks a yes-or-no state, such as being on
    /// the ground. A non-empty Unit marks a condition that is compared with a number in that unit;
    /// below_kt, for example, is in knots.
    /// </summary>
    public sealed record TriggerUntil(string Id, string Name, string Unit);

    /// <summary>The readouts a step can say or show.</summary>
    public static readonly IReadOnlyList<(string Id, string Name)> Tells =
    [
        ("q.fuel", "Fuel on board"),
        ("q.distance", "Distance to go"),
        ("q.time", "Time to go"),
        ("q.descent", "Top of descent"),
        ("q.waypoint", "Next waypoint"),
        ("q.wind", "The wind"),
        ("q.altitude", "The altitude set"),
        ("q.weather", "Destination weather"),
    ];

    /// <summary>
    /// Pairs each stored key with its label. The entries match the overlay step described in
    /// StepKinds: hide or show them all, or turn the Flight bar on or off. The list order is the
    /// order of the entries.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Name)> OverlayActions =
    [
        ("hide", "Hide all overlays"),
        ("show", "Show all overlays"),
        ("bar_on", "Flight bar on"),
        ("bar_off", "Flight bar off"),
    ];

    /// <summary>
    /// These are the choices for the voice step, stored by key and shown by name. The keys are
    /// compared as exact strings, like the other catalog ids.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Name)> VoiceActions =
    [
        ("mute", "Mute voice commands"),
        ("unmute", "Unmute voice commands"),
        ("profile", "Switch voice profile"),
    ];

    // ---- Starter routines -----------------------------------------------------------------------------

    /// <summary>A ready-made flow, fully built up, to be renamed and changed.</summary>
    public static Trigger Starter(string id) => id switch
    {
        "flyby" => new Trigger
        {
            Name = "Wheels-up flyby",
            When = new TriggerWhen { Event = "wheels_up" },
            Steps =
            {
                new TriggerStep { Kind = "key", Front = true, Note = "Your flyby camera key" },
                Wait(8),
                new TriggerStep { Kind = "key", Front = true, Note = "Your cockpit camera key" },
            },
        },
        "apps" => new Trigger
        {
            Name = "Start my apps in the cockpit",
            When = new TriggerWhen { Event = "in_cockpit" },
            Runs = "once",
            Steps = { new TriggerStep { Kind = "app" } },
        },
        "taxiout" => new Trigger
        {
            Name = "Taxi lights when I move off",
            When = new TriggerWhen { Event = "brake_released" },
            Steps =
            {
                SimStep("taxi_on"),
                SimStep("nav_on"),
            },
        },
        "beforetakeoff" => new Trigger
        {
            Name = "Before take-off flow",
            When = new TriggerWhen { Event = "phrase" },
            Steps =
            {
                SimStep("strobes_on"),
                SimStep("landing_on"),
                SimStep("taxi_off"),
                Say("Lights set, cleared for take-off."),
            },
        },
        "hundred" => new Trigger
        {
            Name = "One hundred knots call",
            When = new TriggerWhen { Event = "speed", Value = 100, Way = "up" },
            Steps = { Say("One hundred knots.") },
        },
        "climb10k" => new Trigger
        {
            Name = "Climbing through 10,000",
            When = new TriggerWhen { Event = "altitude", Value = 10000, Way = "up" },
            Steps =
            {
                SimStep("baro_std"),
                SimStep("landing_off"),
                Set("Cruise"),
            },
        },
        "tod" => new Trigger
        {
            Name = "Top of descent call",
            When = new TriggerWhen { Event = "top_of_descent" },
            Runs = "once",
            Steps =
            {
                Say("Top of descent. Descent checklist."),
                SimStep("probe_on"),
            },
        },
        "descend10k" => new Trigger
        {
            Name = "Descending through 10,000",
            When = new TriggerWhen { Event = "altitude", Value = 10000, Way = "down" },
            Steps =
            {
                SimStep("baro_local"),
                SimStep("landing_on"),
                Set("Ground"),
            },
        },
        "afterlanding" => new Trigger
        {
            Name = "After landing flow",
            When = new TriggerWhen { Event = "taxi_speed" },
            Steps =
            {
                SimStep("strobes_off"),
                SimStep("landing_off"),
                SimStep("taxi_on"),
                SimStep("flaps_up"),
                SimStep("probe_off"),
                Set("Ground"),
            },
        },
        "shutdown" => new Trigger
        {
            Name = "Beacon off at shutdown",
            When = new TriggerWhen { Event = "engines_stopped" },
            Steps =
            {
                Wait(5),
                SimStep("beacon_off"),
                SimStep("taxi_off"),
            },
        },
        "group" => new Trigger
        {
            Name = "Flight start call",
            When = new TriggerWhen { Event = "flight_started" },
            Steps = { Say("We're rolling, check your time.") },
        },
        "lights10k" => new Trigger
        {
            Name = "Lights at 10,000",
            When = new TriggerWhen { Event = "altitude", Value = 10000, Way = "up" },
            Steps = { SimStep("landing_off") },
        },
        "ground" => new Trigger
        {
            Name = "Ground set at touchdown",
            When = new TriggerWhen { Event = "touchdown" },
            Steps = { Set("Ground") },
        },
        "beacon" => new Trigger
        {
            Name = "Beacon with the engines",
            When = new TriggerWhen { Event = "engines_started" },
            Steps = { SimStep("beacon_on") },
        },
        _ => new Trigger { Name = "New routine" },
    };

    /// <summary>
    /// Builds a sim step that names a SimActions id. Every action the starters pass here exists in
    /// SimActions, so renaming an action id means renaming it in the starters too.
    /// </summary>
    static TriggerStep SimStep(string action) => new() { Kind = "sim", Action = action };

    /// <summary>
    /// Say and Set both store their words in Text. Only Kind tells a spoken line apart from an
    /// overlay set name.
    /// </summary>
    static TriggerStep Say(string words) => new() { Kind = "say", Text = words };
    /// <summary>
    /// Text holds the overlay set's name as written, such as "Cruise" or "Ground" in the starters.
    /// </summary>
    static TriggerStep Set(string name) => new() { Kind = "set", Text = name };

    /// <summary>
    /// Seconds holds the pause before the next step. The starters use 8 between the two camera keys
    /// and 5 before the beacon goes off at shutdown.
    /// </summary>
    static TriggerStep Wait(int seconds) => new() { Kind = "wait", Seconds = seconds };

    /// <summary>
    /// Sets the display order of the event groups. Every entry in Events names one of these seven
    /// groups as its third argument, and Events is laid out group by group in this same order. A
    /// grouped list can therefore be built by walking Events once.
    /// </summary>
    public static readonly IReadOnlyList<string> Groups =
    [
        "In the sim",
        "On the ground",
        "In the air",
        "Landing",
        "WingLink",
        "Dispatch",
        "VoiceLink",
    ];

    /// <summary>
    /// The events that need a value to find a moment, rather than a yes or a no. Each trigger of one holds its
    /// own value, in that event's own unit.
    /// </summary>
    public static readonly IReadOnlySet<string> PerTrigger = new HashSet<string>(StringComparer.Ordinal)
        { "altitude", "speed", "agl", "distance_left", "every", "airborne_for", "taxi_fast" };

    // ---- Events -----------------------------------------------------------------------------------------

    public static readonly IReadOnlyList<TriggerEvent> Events =
    [
        new("in_cockpit", "In the cockpit", "In the sim", "in the seat, after any walk-around",
            "Runs once each time you load into a flight, a few seconds after you are in the seat (in MSFS 2024, after any walk-around). Changing views doesn't count.",
            "The sim running.", "Starting your apps, a welcome line, an overlay set.", "plane"),
        new("menus", "Back to the menus", "In the sim", "flight ended or quit",
            "Runs when you leave the flight for the sim's menus.",
            "The sim running.", "Putting your overlays away, a set for the menus.", "launcher"),
        new("paused", "Sim paused", "In the sim", "the sim's pause",
            "Runs when the sim is paused.",
            "The sim running.", "A reminder, hiding overlays.", "pause"),
        new("unpaused", "Sim unpaused", "In the sim", "running again",
            "Runs when the sim carries on after a pause.",
            "The sim running.", "Putting overlays back.", "play"),
        new("crashed", "Crashed", "In the sim", "the sim says so",
            "Runs when the sim says the aircraft crashed.",
            "The sim running and crash detection on in the sim.", "A line said, a laugh.", "alert"),

        new("engines_started", "Engines started", "On the ground", "all running",
            "Runs when every engine is running, from any engine off.",
            "The sim running and you in the aircraft.", "Beacon on, a checklist line.", "power"),
        new("engines_stopped", "Engines stopped", "On the ground", "all off",
            "Runs when the last engine stops.",
            "The sim running and you in the aircraft.", "Beacon off, the ground set.", "power"),
        new("brake_released", "Parking brake released", "On the ground", "",
            "Runs when the parking brake comes off.",
            "The sim running and you in the aircraft.", "Taxi lights on, a taxi set.", "key"),
        new("brake_set", "Parking brake set", "On the ground", "",
            "Runs when the parking brake goes on.",
            "The sim running and you in the aircraft.", "Taxi lights off.", "key"),
        new("off_blocks", "Off blocks", "On the ground", "first movement",
            "Runs the first time the aircraft moves on the ground in a flight.",
            "The sim running and you in the aircraft.", "Starting a timer, a line said.", "plane"),
        new("on_blocks", "On blocks", "On the ground", "stood still after landing",
            "Runs when the aircraft has stood still for a minute after landing.",
            "The sim running and you in the aircraft.", "Beacon off, a closing line.", "plane"),
        new("taxi_fast", "Taxiing faster than", "On the ground", "you set the speed",
            "Runs when your ground speed on the ground goes above the speed you set. It can run again once you are 3 kt below it (half of it, under 6 kt).",
            "The sim running and you in the aircraft.", "A slow down reminder.", "alert", "kt"),

        new("wheels_up", "Wheels up", "In the air", "take-off",
            "Runs the moment your wheels leave the runway on take-off. A touch and go counts as a take-off too.",
            "The sim running and you in the aircraft.", "Camera moves, gear and lights, a callout.", "plane"),
        new("gear_down", "Gear down", "In the air", "fully down",
            "Runs when the gear is fully down.",
            "The sim running, in an aircraft whose gear goes up.", "Landing lights on, a callout.", "down"),
        new("gear_up", "Gear up", "In the air", "fully up",
            "Runs when the gear is fully up.",
            "The sim running, in an aircraft whose gear goes up.", "Taxi lights off, a callout.", "climb"),
        new("flaps_moved", "Flaps moved", "In the air", "any stop",
            "Runs each time the flap handle moves to another stop.",
            "The sim running and you in the aircraft.", "A callout.", "layers"),
        new("altitude", "Passing an altitude", "In the air", "you set the height",
            "Runs as you pass the height you set, climbing or descending (the altimeter's reading).",
            "The sim running and you in the aircraft.", "Lights at 10,000 ft, a transition line.", "climb", "altitude"),
        new("speed", "Passing a speed", "In the air", "you set the speed",
            "Runs as the indicated airspeed passes the speed you set, speeding up or slowing down.",
            "The sim running and you in the aircraft.", "An 80 knots call, 250 below 10,000.", "clock", "speed"),
        new("agl", "Passing a height above the ground", "In the air", "you set the height",
            "Runs as your height above the ground passes the height you set, climbing or descending: what a radio altimeter reads, not the altimeter.",
            "The sim running and you in the aircraft.", "A 1,000 ft call on the approach, lights at 2,500 ft.", "climb", "agl"),
        new("top_of_climb", "Top of climb", "In the air", "level at cruise",
            "Runs when you have been level for a minute at your plan's cruise level (within 1,000 ft). With no plan it runs the first time you are level for a minute above 5,000 ft after take-off, which may be a level-off on the way up.",
            "The sim running and you in the aircraft. A plan makes it exact.", "A cruise overlay set.", "climb"),
        new("top_of_descent", "Top of descent", "In the air", "needs a plan",
            "Runs at the top of descent for the next airport on your plan, a stop or the last: 3 nm a 1,000 ft.",
            "A plan, the sim running and you in the aircraft.", "An approach overlay set, a line said.", "down"),
        new("distance_left", "Distance to go", "In the air", "needs a plan",
            "Runs once as the distance left along your plan's route drops through the miles you set, as the Destination overlay counts it. It can run again only after going 5 nm back above them.",
            "A plan, the sim running and you in the aircraft.", "A 100 nm to go call, the approach set at 30 nm.", "route", "nm"),
        new("every", "Every few minutes", "In the air", "while airborne",
            "Runs every so many minutes you are airborne, in the aircraft. The count stops while you are on the ground or the sim is paused.",
            "The sim running and you in the aircraft.", "A fuel check reminder, a stretch-your-legs line.", "clock", "minutes"),
        new("airborne_for", "Minutes airborne", "In the air", "once a flight",
            "Runs once a flight, when you have been airborne for the minutes you set. The count stops while the sim is paused.",
            "The sim running and you in the aircraft.", "A cruise check, a cabin service line.", "clock", "minutes"),
        new("icing_on", "Into icing conditions", "In the air", "cold and wet",
            "Runs when you fly into icing conditions, as the Ice overlay sees them: 5 °C or colder with rain, snow or under a kilometre's visibility. It has to last 30 seconds to count.",
            "The sim running and you in the aircraft.", "Engine anti-ice and probe heat on.", "therm"),
        new("icing_off", "Out of icing conditions", "In the air", "",
            "Runs when you have been out of icing conditions for 30 seconds, as the Ice overlay sees them.",
            "The sim running and you in the aircraft.", "Engine anti-ice off.", "therm"),
        new("ap_on", "Autopilot engaged", "In the air", "",
            "Runs when the autopilot is switched on.",
            "The sim running and you in the aircraft.", "A callout, the cruise set.", "gauge"),
        new("ap_off", "Autopilot disconnected", "In the air", "",
            "Runs when the autopilot goes off, by your hand or by itself.",
            "The sim running and you in the aircraft.", "An \"autopilot off\" line.", "gauge"),

        new("touchdown", "Touchdown", "Landing", "the wheels are on",
            "Runs the moment you touch down after a flight.",
            "The sim running and you in the aircraft.", "The ground set, a callout.", "down"),
        new("bounce", "Bounced", "Landing", "once a landing",
            "Runs when the wheels leave the runway again straight after touching down.",
            "The sim running and you in the aircraft.", "Something to laugh about.", "alert"),
        new("taxi_speed", "Down to taxi speed", "Landing", "the roll is over",
            "Runs when your ground speed is down to 30 kt after landing.",
            "The sim running and you in the aircraft.", "Spoilers and lights, a taxi set.", "clock"),

        new("flight_started", "Leader started the flight", "WingLink", "in a group flight",
            "Runs when your flight's leader starts the flight while you are waiting in it. Joining a flight that is already flying doesn't count.",
            "A group flight.", "A line said to get everyone going.", "users"),
        new("pilot_landed", "A pilot landed", "WingLink", "anyone else in the flight",
            "Runs when another pilot in your flight lands.",
            "A group flight.", "A line said, a laugh.", "users"),
        new("group_joined", "Joined a flight", "WingLink", "or started one",
            "Runs when you join or start a group flight.",
            "ZENSAVIO online.", "Your flight overlay set.", "users"),
        new("pilot_joined", "A pilot joined", "WingLink", "anyone else in the flight",
            "Runs when another pilot joins your flight. A pilot coming back after a dropped connection doesn't count.",
            "A group flight.", "A welcome line.", "users"),
        new("pilot_left", "A pilot left", "WingLink", "anyone else in the flight",
            "Runs when another pilot leaves your flight, or loses their connection and doesn't come back within 5 minutes.",
            "A group flight.", "A line said.", "users"),
        new("your_turn", "Your turn to roll", "WingLink", "departure spacing",
            "Runs when departure spacing says it's your turn to take off.",
            "A group flight with departure spacing and you lined up on the runway.", "Strobes and landing lights on, a line said.", "plane"),

        new("simbrief", "SimBrief plan loaded", "Dispatch", "a new briefing",
            "Runs when a SimBrief plan arrives on the Map, fetched from your account or loaded from its file. The plan ZENSAVIO keeps from last time doesn't count.",
            "Your SimBrief plan.", "Loading the fuel and payload, a line said.", "dispatch"),

        new("phrase", "You say a phrase", "VoiceLink", "one of your phrases",
            "Runs when voice commands hear one of your phrases, as well as what the phrase does itself.",
            "Voice commands set up.", "Several things from one phrase.", "voice", "phrase"),
        new("key", "You press a shortcut", "VoiceLink", "a key or combination",
            "Runs when you press a key or combination you choose: on the keyboard, or a Stream Deck button that sends one.",
            "Nothing.", "A flow on one button.", "key", "key"),
    ];

    // ---- Sim things you can do --------------------------------------------------------------------------

    public static readonly IReadOnlyList<string> SimGroups =
    [
        "Lights",
        "Gear and flaps",
        "Autopilot",
        "Engines",
        "Radios",
        "Instruments",
        "Sim",
    ];

    // Each pair is one sim event, and its value where it has one: SimConnect takes whole numbers.
    public static readonly IReadOnlyList<SimAction> SimActions =
    [
        new("landing_on",  "Landing lights on",                       "Lights", One("LANDING_LIGHTS_ON")),
        new("landing_off", "Landing lights off",                      "Lights", One("LANDING_LIGHTS_OFF")),
        new("taxi_on",     "Taxi lights on",                          "Lights", One("TAXI_LIGHTS_SET", 1)),
        new("taxi_off",    "Taxi lights off",                         "Lights", One("TAXI_LIGHTS_SET", 0)),
        new("beacon_on",   "Beacon on",                               "Lights", One("BEACON_LIGHTS_SET", 1)),
        new("beacon_off",  "Beacon off",                              "Lights", One("BEACON_LIGHTS_SET", 0)),
        new("strobes_on",  "Strobes on",                              "Lights", One("STROBES_ON")),
        new("strobes_off", "Strobes off",                             "Lights", One("STROBES_OFF")),
        new("nav_on",      "Nav lights on",                           "Lights", One("NAV_LIGHTS_SET", 1)),
        new("nav_off",     "Nav lights off",                          "Lights", One("NAV_LIGHTS_SET", 0)),
        new("logo_on",     "Logo lights on",                          "Lights", One("LOGO_LIGHTS_SET", 1)),
        new("logo_off",    "Logo lights off",                         "Lights", One("LOGO_LIGHTS_SET", 0)),
        new("cabin_on",    "Cabin lights on",                         "Lights", One("CABIN_LIGHTS_SET", 1)),
        new("cabin_off",   "Cabin lights off",                        "Lights", One("CABIN_LIGHTS_SET", 0)),
        new("lights_off",  "All lights off",                          "Lights",
            new (string, uint?)[]
            {
                ("LANDING_LIGHTS_OFF", null), ("TAXI_LIGHTS_SET", 0), ("BEACON_LIGHTS_SET", 0), ("STROBES_OFF", null),
                ("NAV_LIGHTS_SET", 0), ("LOGO_LIGHTS_SET", 0), ("CABIN_LIGHTS_SET", 0),
            }),

        new("gear_up",    "Gear up",                                 "Gear and flaps", One("GEAR_UP")),
        new("gear_down",  "Gear down",                               "Gear and flaps", One("GEAR_DOWN")),
        new("flaps_up",   "Flaps up",                                "Gear and flaps", One("FLAPS_UP")),
        new("flaps_more", "Flaps one more stop",                     "Gear and flaps", One("FLAPS_INCR")),
        new("flaps_less", "Flaps one less stop",                     "Gear and flaps", One("FLAPS_DECR")),
        new("flaps_full", "Flaps full",                              "Gear and flaps", One("FLAPS_DOWN")),
        new("spoilers_arm", "Spoilers armed",                        "Gear and flaps", One("SPOILERS_ARM_ON")),
        new("spoilers_disarm", "Spoilers disarmed",                  "Gear and flaps", One("SPOILERS_ARM_OFF")),
        new("spoilers_in", "Spoilers in",                            "Gear and flaps", One("SPOILERS_OFF")),
        new("brake_set",  "Parking brake set",                       "Gear and flaps", One("PARKING_BRAKE_SET", 1)),
        new("brake_off",  "Parking brake off",                       "Gear and flaps", One("PARKING_BRAKE_SET", 0)),

        new("ap_on",      "Autopilot on",                            "Autopilot", One("AUTOPILOT_ON")),
        new("ap_off",     "Autopilot off",                           "Autopilot", One("AUTOPILOT_OFF")),
        new("ap_hdg",     "Heading hold on",                         "Autopilot", One("AP_HDG_HOLD_ON")),
        new("ap_alt",     "Altitude hold on",                        "Autopilot", One("AP_ALT_HOLD_ON")),
        new("ap_nav",     "NAV hold on",                             "Autopilot", One("AP_NAV1_HOLD_ON")),
        new("ap_apr",     "Approach hold on",                        "Autopilot", One("AP_APR_HOLD_ON")),
        new("yd_on",      "Yaw damper on",                           "Autopilot", One("YAW_DAMPER_ON")),
        new("yd_off",     "Yaw damper off",                          "Autopilot", One("YAW_DAMPER_OFF")),
        new("at_arm",     "Autothrottle armed",                      "Autopilot", One("AUTO_THROTTLE_ARM")),

        new("eng_start",  "Engines auto start",                      "Engines", One("ENGINE_AUTO_START")),
        new("eng_stop",   "Engines auto shut down",                  "Engines", One("ENGINE_AUTO_SHUTDOWN")),
        new("apu_start",  "APU start",                               "Engines", One("APU_STARTER")),
        new("apu_off",    "APU off",                                 "Engines", One("APU_OFF_SWITCH")),
        new("anti_ice_on",  "Engine anti-ice on",                    "Engines", One("ANTI_ICE_ON")),
        new("anti_ice_off", "Engine anti-ice off",                   "Engines", One("ANTI_ICE_OFF")),
        new("probe_on",   "Probe heat on",                           "Engines", One("PITOT_HEAT_ON")),
        new("probe_off",  "Probe heat off",                          "Engines", One("PITOT_HEAT_OFF")),
        new("battery_on", "Battery on",                              "Engines", One("MASTER_BATTERY_ON")),
        new("battery_off","Battery off",                             "Engines", One("MASTER_BATTERY_OFF")),
        new("avionics_on","Avionics on",                             "Engines", One("AVIONICS_MASTER_SET", 1)),
        new("avionics_off","Avionics off",                           "Engines", One("AVIONICS_MASTER_SET", 0)),

        new("ident",      "Transponder ident",                       "Radios", One("XPNDR_IDENT_ON")),
        new("com_swap",   "Swap COM 1",                              "Radios", One("COM_STBY_RADIO_SWAP")),
        new("nav_swap",   "Swap NAV 1",                              "Radios", One("NAV1_RADIO_SWAP")),

        new("baro_std",   "Baro to standard (1013 / 29.92)",         "Instruments",
            new (string, uint?)[] { ("BAROMETRIC_STD_PRESSURE", null), ("KOHLSMAN_SET", 16212) }),
        new("baro_local", "Baro to local pressure",                  "Instruments", One("BAROMETRIC")),

        new("pause_on",   "Pause the sim",                           "Sim", One("PAUSE_ON")),
        new("pause_off",  "Unpause the sim",                         "Sim", One("PAUSE_OFF")),
        new("pushback",   "Pushback",                                "Sim", One("TOGGLE_PUSHBACK")),
        new("jetway",     "Jetway",                                  "Sim", One("TOGGLE_JETWAY")),
        new("doors",      "Main door",                               "Sim", One("TOGGLE_AIRCRAFT_EXIT")),
    ];

    // ---- Things a routine can do ------------------------------------------------------------------------

    public static readonly IReadOnlyList<string> StepGroups =
    [
        "The sim",
        "Keys and programs",
        "Timing",
        "Tell you",
        "ZENSAVIO",
    ];

    /// <summary>
    /// Lists every step kind, keyed by the Kind string a step stores. Each Group is one of the five
    /// StepGroups, and the entries appear in that group order. IsStepKind checks against these
    /// keys, so a kind that is not added here fails that check.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Name, string Group, string About)> StepKinds =
    [
        ("sim", "Sim command", "The sim",
            "Gear, flaps, lights, autopilot and more, straight to the sim."),
        ("number", "Set a number", "The sim",
            "Heading, altitude, speed, vertical speed, a radio or the squawk."),
        ("fuel", "Load SimBrief fuel", "The sim",
            "Your SimBrief plan's fuel and payload into the aircraft, on the ground."),
        ("cockpit", "Cockpit controls", "The sim",
            "Switches and knobs you set in the cockpit, recorded in order and set again. MSFS 2024 only."),
        ("key", "Keyboard shortcut", "Keys and programs",
            "Any key the sim or another app listens for, ChasePlane included."),
        ("app", "Start a program", "Keys and programs",
            "From your Start menu or a file, as Launch does."),
        ("web", "Open a website", "Keys and programs",
            "An https address, in your browser."),
        ("wait", "Wait", "Timing",
            "A number of seconds before the next step."),
        ("until", "Wait until", "Timing",
            "Waits until you're on the ground, at a speed or height, gear down or engines off."),
        ("say", "Say something", "Tell you",
            "Your own words, or your fuel, distance to go and more, spoken."),
        ("message", "Show a message", "Tell you",
            "Your own words, or your fuel, distance to go and more, over the sim."),
        ("set", "Switch overlay set", "ZENSAVIO",
            "Puts up one of your overlay sets."),
        ("overlay", "Overlays", "ZENSAVIO",
            "Hide or show them all, or the Flight bar on or off."),
        ("voice", "Voice commands", "ZENSAVIO",
            "Mute, unmute, or switch to one of your profiles."),
        ("mark", "Mark the logbook", "ZENSAVIO",
            "Adds a note to this flight in your logbook."),
        ("run", "Run another routine", "ZENSAVIO",
            "Starts one of your other routines."),
    ];

    // ---- Set a number -----------------------------------------------------------------------------------

    public static readonly IReadOnlyList<TriggerNumber> Numbers =
    [
        new("heading", "Heading bug", "heading", "degrees", "001 to 360", "244"),
        new("altitude", "Altitude", "altitude", "ft", "100 to 60,000 ft, in hundreds", "12000"),
        new("fl", "Flight level", "flight level", "", "010 to 600", "350"),
        new("speed", "Airspeed", "airspeed", "kt", "50 to 399 kt", "250"),
        new("vs", "Vertical speed", "vertical speed", "ft a minute", "in hundreds, up to 8,000 either way, minus to go down", "-1500"),
        new("com1", "COM 1", "com one", "MHz", "118.000 to 136.990, a real channel", "121.800"),
        new("com2", "COM 2", "com two", "MHz", "118.000 to 136.990, a real channel", "121.800"),
        new("nav1", "NAV 1", "nav one", "MHz", "108.00 to 117.95", "110.50"),
        new("nav2", "NAV 2", "nav two", "MHz", "108.00 to 117.95", "110.50"),
        new("squawk", "Squawk", "squawk", "", "four figures, each 0 to 7", "7000"),
    ];

    // ---- Wait until -------------------------------------------------------------------------------------

    public static readonly IReadOnlyList<TriggerUntil> Untils =
    [
        new("ground", "On the ground", ""),
        new("air", "Airborne", ""),
        new("below_kt", "Slower than", "kt"),
        new("above_kt", "Faster than", "kt"),
        new("below_agl", "Lower than", "ft above the ground"),
        new("above_agl", "Higher than", "ft above the ground"),
        new("gear_down", "Gear down", ""),
        new("engines_off", "Engines stopped", ""),
    ];

    /// <summary>The starter routines on offer.</summary>
    public static readonly IReadOnlyList<string> Starters =
    [
        "flyby", "apps", "beacon", "taxiout", "beforetakeoff", "hundred", "climb10k", "tod", "descend10k",
        "afterlanding", "shutdown", "group",
    ];

    /// <summary>
    /// The address, trimmed, if it is an absolute https URL with a host and no user info, otherwise nothing.
    /// </summary>
    public static string? WebAddress(string? url)
    {
        // A null url becomes empty and surrounding white space is removed. The value returned is
        // therefore the trimmed text, and a blank entry fails the next check.
        url = (url ?? "").Trim();
        // Rejects empty text and anything longer than 500 characters; exactly 500 characters is
        // still accepted.
        if (url.Length is > 500 or 0) return null;
        // Any control character still inside after trimming, such as a tab or line break in the
        // middle, rejects the address before it is parsed.
        if (url.Any(char.IsControl)) return null;
        // Only absolute URIs parse here, so text without a scheme is rejected rather than
        // completed.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        // Uri reports the scheme in lower case, so HTTPS typed in capitals still passes, while
        // http and every other scheme fail. An empty host also fails, as does any user info before
        // an @.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0 || uri.UserInfo.Length > 0) return null;
        // Returns the trimmed input rather than Uri's normalised form, so the address is kept as
        // the user typed it.
        return url;
    }

    /// <summary>
    /// The name, trimmed and in lower case, if it is a dotted host name of letters, digits, dashes and dots,
    /// otherwise empty.
    /// </summary>
    public static string HostName(string? name)
    {
        // A null name becomes empty. Trimming and invariant lower-casing then make the check below
        // independent of letter case and of the current culture.
        string n = (name ?? "").Trim().ToLowerInvariant();
        // Accepts 1 to MaxMark (60) characters, each from a to z, 0 to 9, a dash or a dot, with at
        // least one dot. In the pattern, and binds tighter than or, which gives two ranges plus
        // two single characters. So " Tower-1.Local " becomes "tower-1.local". An underscore, a
        // space inside the name or no dot at all gives empty, which marks rejection here, where
        // WebAddress uses null.
        return n.Length is > 0 and <= MaxMark && n.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.')
               && n.Contains('.') ? n : "";
    }

}
