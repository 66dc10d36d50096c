using System.Globalization;

namespace VoiceLink.Speech;

/// <summary>Fixed send-to-simulator commands: protocol event names plus the phrases that send them.</summary>
public static partial class SimCommands
{
    public const string SaidId = "sim.said";
    public const string NumberId = "sim.number";

    /// <summary>The built-in actions: action id to protocol event.</summary>
    public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["gear.toggle"] = "GEAR_TOGGLE",
        ["flaps.up"] = "FLAPS_DECR",
        ["flaps.down"] = "FLAPS_INCR",
        ["flaps.retract"] = "FLAPS_UP",
        ["flaps.extend"] = "FLAPS_DOWN",
        ["spoilers.arm"] = "SPOILERS_ARM_TOGGLE",
        ["spoilers.retract"] = "SPOILERS_OFF",
        ["spoilers.extend"] = "SPOILERS_ON",
        ["trim.nose_up"] = "ELEV_TRIM_UP",
        ["trim.nose_down"] = "ELEV_TRIM_DN",
        ["trim.aileron_left"] = "AILERON_TRIM_LEFT",
        ["trim.aileron_right"] = "AILERON_TRIM_RIGHT",
        ["trim.rudder_left"] = "RUDDER_TRIM_LEFT",
        ["trim.rudder_right"] = "RUDDER_TRIM_RIGHT",
        ["lights.all"] = "ALL_LIGHTS_TOGGLE",

        ["ap.disconnect"] = "AUTOPILOT_OFF",
        ["ap.heading_hold"] = "AP_HDG_HOLD",
        ["ap.altitude_hold"] = "AP_ALT_HOLD",
        ["ap.airspeed_hold"] = "AP_AIRSPEED_HOLD",
        ["ap.approach_hold"] = "AP_APR_HOLD",
        ["ap.attitude_hold"] = "AP_ATT_HOLD",
        ["ap.nav_hold"] = "AP_NAV1_HOLD",
        ["ap.vs_hold"] = "AP_VS_HOLD",
        ["ap.flc"] = "FLIGHT_LEVEL_CHANGE",
        ["ap.localizer_hold"] = "AP_LOC_HOLD",
        ["ap.mach_hold"] = "AP_MACH_HOLD",
        ["ap.wing_leveler"] = "AP_WING_LEVELER",
        ["ap.n1_hold"] = "AP_N1_HOLD",
        ["ap.alt_up"] = "AP_ALT_VAR_INC",
        ["ap.alt_down"] = "AP_ALT_VAR_DEC",
        ["ap.vs_up"] = "AP_VS_VAR_INC",
        ["ap.vs_down"] = "AP_VS_VAR_DEC",
        ["ap.speed_up"] = "AP_SPD_VAR_INC",
        ["ap.speed_down"] = "AP_SPD_VAR_DEC",
        ["ap.at_arm"] = "AUTO_THROTTLE_ARM",
        ["ap.at_disconnect"] = "AUTO_THROTTLE_DISCONNECT",
        ["ap.at_ga"] = "AUTO_THROTTLE_TO_GA",

        ["pwr.auto_start"] = "ENGINE_AUTO_START",
        ["pwr.auto_stop"] = "ENGINE_AUTO_SHUTDOWN",
        ["pwr.mixture_lean"] = "MIXTURE_LEAN",
        ["pwr.mixture_rich"] = "MIXTURE_RICH",
        ["pwr.prop_high"] = "PROP_PITCH_HI",
        ["pwr.prop_low"] = "PROP_PITCH_LO",

        ["inst.master_battery"] = "TOGGLE_MASTER_BATTERY",
        ["inst.avionics_master"] = "TOGGLE_AVIONICS_MASTER",
        ["tools.pushback"] = "TOGGLE_PUSHBACK",
    };

    /// <summary>
    /// Added commands, separate from the defaults so they do not alter existing behaviour:
    /// (action id, group, display name, protocol event).
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Group, string Name, string Event)> Added = new[]
    {
        ("sim.gear_up", "gear", "gear up", "GEAR_UP"),
        ("sim.gear_down", "gear", "gear down", "GEAR_DOWN"),
        ("sim.parking_brake", "gear", "parking brake", "PARKING_BRAKES"),

        ("sim.autopilot_on", "ap", "autopilot on", "AUTOPILOT_ON"),
        ("sim.autopilot_off", "ap", "autopilot off", "AUTOPILOT_OFF"),

        ("sim.landing_lights", "lights", "landing lights", "LANDING_LIGHTS_TOGGLE"),
        ("sim.taxi_lights", "lights", "taxi lights", "TOGGLE_TAXI_LIGHTS"),
        ("sim.beacon", "lights", "beacon", "TOGGLE_BEACON_LIGHTS"),
        ("sim.strobes", "lights", "strobes", "STROBES_TOGGLE"),
        ("sim.nav_lights", "lights", "nav lights", "TOGGLE_NAV_LIGHTS"),
        ("sim.logo_lights", "lights", "logo lights", "TOGGLE_LOGO_LIGHTS"),
        ("sim.cabin_lights", "lights", "cabin lights", "TOGGLE_CABIN_LIGHTS"),

        ("sim.pitot_heat", "inst", "probe heat", "PITOT_HEAT_TOGGLE"),
        ("sim.yaw_damper", "ap", "yaw damper", "YAW_DAMPER_TOGGLE"),
    };

    /// <summary>
    /// The fixed phrases and the event each sends, with the value for the events that take one.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Event, uint? Value)> ByPhrase = BuildByPhrase();

    /// <summary>The words that give a phrase its direction.</summary>
    public static readonly IReadOnlySet<string> DirectionWords = new HashSet<string>(
        ["on", "off", "up", "down", "set", "release", "engage", "disengage", "disconnect",
         "arm", "disarm", "extend", "retract", "open", "close", "increase", "decrease"],
        StringComparer.Ordinal);

    /// <summary>
    /// Every word a spoken number can be made of: the prefix of each kind of number, the digit
    /// words and the words for the point, the scale and the sign.
    /// </summary>
    public static IEnumerable<string> NumberWords =>
        Numbers.Select(n => n.Prefix).Concat(Digit.Keys).Concat(["decimal", "point", "thousand", "hundred", "minus"]);

    /// <summary>
    /// Whether the words given open a number, whatever follows.
    /// </summary>
    public static bool StartsLikeNumber(string heard)
    {
        // A prefix alone is enough here, so "squawk" with nothing after it still counts as the
        // start of a number.
        var words = Words(heard);
        return Numbers.Any(k =>
        {
            var kw = k.Prefix.Split(' ');
            return words.Length >= kw.Length && words.Take(kw.Length).SequenceEqual(kw, StringComparer.Ordinal);
        });
    }

    /// <summary>
    /// A spoken number: the kind of number, then its digits, and "thousand" or "hundred" for a
    /// figure scaled that way ("flight level three six zero", "squawk one two zero zero",
    /// "altitude eight thousand"). Null when what was heard is not a legal value of any kind.
    /// </summary>
    public static SimSend? ParseNumber(string heard)
    {
        // Kinds are tried in list order and the first prefix that matches decides. A bad number
        // after it returns null rather than trying another kind.
        var w = Words(heard).ToList();
        foreach (var kind in Numbers)
        {
            var pre = kind.Prefix.Split(' ');
            // At least one word must follow the prefix. A bare prefix is not a number here, though
            // StartsLikeNumber accepts one.
            if (w.Count <= pre.Length || !w.Take(pre.Length).SequenceEqual(pre, StringComparer.Ordinal)) continue;
            var said = ReadNumber(w.Skip(pre.Length).ToList());
            if (said is null) return null;
            var sent = kind.Read(said);
            // Read builds the sent value, the shown text and the read-back for the kind. A null
            // from it means the figure is out of that kind's range.
            return sent is var (v, shown, spoken) ? new SimSend(kind.Event, v, shown, spoken) : null;
        }
        return null;
    }

    /// <summary>
    /// A number as it is shown rather than said: the kind of number, then the digits of the figure
    /// with a fraction joined by a point. It is checked by the same rules as a spoken number,
    /// rather than by a second set that could fall out of step with them. A figure keyed in
    /// without its leading zeros is as good as one that has them.
    /// </summary>
    public static SimSend? ForTyped(string prefix, string typed)
    {
        var kind = Numbers.FirstOrDefault(k => k.Prefix == prefix);
        if (kind is null) return null;
        // Spaces and thousands commas are dropped and the typographic minus becomes an ASCII one,
        // so "−1,500" reads as "-1500".
        var t = new string((typed ?? "").Where(c => !char.IsWhiteSpace(c) && c != ',').ToArray()).Replace('−', '-');
        // A typed flight level may carry its "FL" label, so "FL360" reads as "360".
        if (prefix == "flight level" && t.StartsWith("fl", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        var minus = t.StartsWith('-');
        if (minus) t = t[1..];
        var parts = t.Split('.');
        // The limits mirror ReadNumber: at most one point, one to six whole digits and ASCII
        // digits only. A typed figure therefore passes exactly where the spoken one would.
        if (parts.Length > 2 || parts[0].Length is > 6 or 0 || parts.Any(h => !h.All(char.IsAsciiDigit)))
            return null;
        var digits = parts[0];
        var fraction = parts.Length == 2 ? parts[1] : "";
        // A point must have one to three digits after it. "118." and "118.0250" are both refused.
        if (parts.Length == 2 && fraction.Length is > 3 or 0) return null;
        // Headings and flight levels take three digits and a squawk four, so a shorter figure is
        // padded with leading zeros.
        var whole = prefix switch { "heading" or "flight level" => 3, "squawk" => 4, _ => 0 };
        // Padding applies only with no fraction. A heading "35" becomes "035", a squawk "7"
        // becomes "0007", and a flight level "90" becomes "090".
        if (parts.Length == 1 && digits.Length < whole)
            digits = digits.PadLeft(whole, '0');
        // A typed figure never has scale words, so Thousands and Hundreds stay null and the value
        // is read as plain digits.
        var said = new Said(minus, digits, parts.Length == 2, fraction, null, null);
        return kind.Read(said) is var (v, shown, spoken) ? new SimSend(kind.Event, v, shown, spoken) : null;
    }

    /// <summary>The parts of a number as the words give them, scanned left to right because each
    /// word has one meaning only. Null where the words are not a number.</summary>
    public static Said? ReadNumber(List<string> w)
    {
        // "minus" counts only as the first word. Anywhere else it falls to the final branch and
        // the whole is not a number.
        var minus = w.Count > 0 && w[0] == "minus";
        if (minus) w = w.Skip(1).ToList();
        if (w.Count == 0) return null;
        var head = "";
        var tail = "";
        var point = false;
        int? thousands = null;
        int? hundreds = null;
        foreach (var word in w)
        {
            // The digit goes onto the fraction after a point and onto the whole figure before one.
            if (Digit.TryGetValue(word, out var d))
                (point ? ref tail : ref head) = "" + (point ? tail : head) + (char)('0' + d);
            else if (word is "decimal" or "point")
            {
                // A point needs digits before it, and it cannot follow a scale word or a second
                // point.
                if (point || head.Length == 0 || thousands.HasValue || hundreds.HasValue) return null;
                point = true;
            }
            else if (word == "thousand")
            {
                // "thousand" takes one or two nonzero digits before it. "ten thousand" gives 10,
                // while "zero thousand" and "one two three thousand" are refused.
                if (point || thousands.HasValue || hundreds.HasValue || head.Length is > 2 or 0
                    || int.Parse(head, CultureInfo.InvariantCulture) == 0)
                    return null;
                thousands = int.Parse(head, CultureInfo.InvariantCulture);
                head = "";
            }
            else if (word == "hundred")
            {
                // "hundred" takes one nonzero digit, and only after any thousands. "ten thousand
                // two hundred" gives Thousands 10 and Hundreds 2, so Whole is 10200.
                if (point || hundreds.HasValue || head.Length != 1 || head == "0") return null;
                hundreds = head[0] - '0';
                head = "";
            }
            else return null;
            // A number is at most six digits, so whatever runs past that is not a number either.
            if (head.Length > 6 || tail.Length > 3) return null;
        }
        // Once a scale word is said, no loose digits may follow it.
        if ((thousands.HasValue || hundreds.HasValue) && head.Length > 0) return null;
        // A point with nothing after it is not a number.
        if (point && tail.Length == 0) return null;
        // A lone "minus", or words that set nothing, yield null.
        if (head.Length == 0 && !thousands.HasValue && !hundreds.HasValue) return null;
        return new Said(minus, head, point, tail, thousands, hundreds);
    }

    /// <summary>
    /// A later call to A overwrites an earlier mapping of the same phrase, so the order of calls
    /// decides any duplicates.
    /// </summary>
    private static Dictionary<string, (string, uint?)> BuildByPhrase()
    {
        var m = new Dictionary<string, (string, uint?)>(StringComparer.Ordinal);
        void A((string Ev, uint? Val) ev, string[] phrases) { foreach (var p in phrases) m[p] = ev; }
        A(("GEAR_UP", null), ["gear up", "landing gear up"]);
        A(("GEAR_DOWN", null), ["gear down", "landing gear down"]);
        A(("PARKING_BRAKES", null), ["parking brake", "park brake"]);
        // These events take a value: 1 sets and 0 releases, unlike the toggling PARKING_BRAKES.
        A(("PARKING_BRAKE_SET", 1u), ["parking brake on", "parking brake set", "set parking brake", "set the parking brake"]);
        A(("PARKING_BRAKE_SET", 0u), ["parking brake off", "release parking brake", "release the parking brake"]);
        A(("AP_MASTER", null), ["autopilot"]);
        A(("AUTOPILOT_ON", null), ["autopilot on", "engage autopilot"]);
        A(("AUTOPILOT_OFF", null), ["autopilot off", "autopilot disconnect", "disconnect autopilot"]);
        foreach (var (light, on, off) in new[]
        {
            ("landing", (ev: "LANDING_LIGHTS_ON", val: (uint?)null), (ev: "LANDING_LIGHTS_OFF", val: (uint?)null)),
            ("taxi", (ev: "TAXI_LIGHTS_SET", val: (uint?)1), (ev: "TAXI_LIGHTS_SET", val: (uint?)0)),
            ("strobe", (ev: "STROBES_ON", val: (uint?)null), (ev: "STROBES_OFF", val: (uint?)null)),
            ("beacon", (ev: "BEACON_LIGHTS_SET", val: (uint?)1), (ev: "BEACON_LIGHTS_SET", val: (uint?)0)),
            ("nav", (ev: "NAV_LIGHTS_SET", val: (uint?)1), (ev: "NAV_LIGHTS_SET", val: (uint?)0)),
            ("navigation", (ev: "NAV_LIGHTS_SET", val: (uint?)1), (ev: "NAV_LIGHTS_SET", val: (uint?)0)),
            ("logo", (ev: "LOGO_LIGHTS_SET", val: (uint?)1), (ev: "LOGO_LIGHTS_SET", val: (uint?)0)),
            ("cabin", (ev: "CABIN_LIGHTS_SET", val: (uint?)1), (ev: "CABIN_LIGHTS_SET", val: (uint?)0)),
            ("panel", (ev: "PANEL_LIGHTS_ON", val: (uint?)null), (ev: "PANEL_LIGHTS_OFF", val: (uint?)null)),
        })
        {
            // Both the plural and the singular form are mapped. "strobe" gives "strobe lights on"
            // and "strobe light on", and "strobes on" is added below.
            A(on, [$"{light} lights on", $"{light} light on"]);
            A(off, [$"{light} lights off", $"{light} light off"]);
        }
        A(("STROBES_ON", null), ["strobes on"]);
        A(("STROBES_OFF", null), ["strobes off"]);
        A(("BEACON_LIGHTS_SET", 1u), ["beacon on"]);
        A(("BEACON_LIGHTS_SET", 0u), ["beacon off"]);
        A(("PITOT_HEAT_ON", null), ["probe heat on", "pitot heat on"]);
        A(("PITOT_HEAT_OFF", null), ["probe heat off", "pitot heat off"]);
        A(("YAW_DAMPER_ON", null), ["yaw damper on"]);
        A(("YAW_DAMPER_OFF", null), ["yaw damper off"]);
        A(("MASTER_BATTERY_ON", null), ["battery on", "master battery on"]);
        A(("MASTER_BATTERY_OFF", null), ["battery off", "master battery off"]);
        A(("AVIONICS_MASTER_SET", 1u), ["avionics on", "avionics master on"]);
        A(("AVIONICS_MASTER_SET", 0u), ["avionics off", "avionics master off"]);
        return m;
    }

    /// <summary>
    /// What was said, when it is one of the fixed phrases: the event it sends, and its value
    /// where the event takes one.
    /// </summary>
    public static SimSend? ForSaid(string heard)
    {
        // Lookup is on the lower-cased words joined by single spaces, so "  Gear   UP " finds
        // "gear up".
        if (!ByPhrase.TryGetValue(string.Join(' ', Words(heard)), out var ev)) return null;
        // A fixed phrase has no read-back, so Spoken is empty and Shown is the phrase as heard.
        return new SimSend(ev.Event, ev.Value, heard.Trim().ToLowerInvariant(), "");
    }

    /// <summary>
    /// Whether what was heard holds a direction word that none of the given phrases has.
    /// </summary>
    public static bool AddsDirection(string heard, IEnumerable<string> phrases)
    {
        // Every word of every given phrase counts. "gear up" heard against "gear" adds "up" and
        // returns true.
        var have = new HashSet<string>(phrases.SelectMany(Words), StringComparer.Ordinal);
        return Words(heard).Any(w => DirectionWords.Contains(w) && !have.Contains(w));
    }

    /// <summary>
    /// The one event all the known phrases among those given send, or null when none is known or
    /// they do not agree.
    /// </summary>
    public static (string Event, uint? Value)? ForPhrases(IEnumerable<string> phrases)
    {
        (string Event, uint? Value)? found = null;
        foreach (var p in phrases)
            if (ByPhrase.TryGetValue(string.Join(' ', Words(p)), out var ev))
            {
                // Unknown phrases are skipped, but two known ones that differ in event or value
                // make the whole answer null.
                if (found is { } f && (f.Event != ev.Event || f.Value != ev.Value)) return null;
                found = ev;
            }
        return found;
    }

    /// <summary>
    /// Whether a new phrase and one already in place begin alike, one being the start of the
    /// other, so that one would shadow the other.
    /// </summary>
    public static bool Clashes(string phrase, IEnumerable<string> existing)
    {
        var words = Words(phrase);
        if (words.Length == 0) return false;
        foreach (var p in existing)
        {
            var have = Words(p);
            if (have.Length == 0) continue;
            var n = Math.Min(words.Length, have.Length);
            // Equal phrases clash too, as do "gear" against "gear up" and the reverse. Empty
            // phrases never clash.
            if (words.Take(n).SequenceEqual(have.Take(n), StringComparer.Ordinal)) return true;
        }
        return false;
    }

    private static string[] Words(string s) =>
        (s ?? "").Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);

    // ---- Questions: answered, not sent ----
    public static readonly IReadOnlyList<(string Id, string Name)> Questions = new[]
    {
        ("q.distance", "how far to go"),
        ("q.time", "time to go"),
        ("q.fuel", "fuel remaining"),
        ("q.weather", "destination weather"),
        ("q.wind", "wind check"),
        ("q.waypoint", "next fix"),
        ("q.descent", "top of descent"),
        ("q.altitude", "cleared altitude"),
    };

    public sealed partial record Said(bool Minus, string Digits, bool Point, string Fraction, int? Thousands, int? Hundreds)
    {
        /// <summary>A figure said with no scale words and no point: "one zero zero one".</summary>
        public bool Plain => !Scaled && !Point;
        /// <summary>
        /// For a scaled figure Digits is empty, so Whole comes only from the scale parts. Otherwise
        /// Digits, at most six long, always fits an int.
        /// </summary>
        public int Whole => Scaled
            ? (Thousands ?? 0) * 1000 + (Hundreds ?? 0) * 100
            : int.Parse(Digits, CultureInfo.InvariantCulture);
    }

    public sealed record NumberKind(string Prefix, string Event, string What, Func<Said, (uint Value, string Shown, string Spoken)?> Read);

    /// <summary>
    /// A flight level is in hundreds of feet: 10 to 600 gives 1000 to 60000 ft. Heading 000 is
    /// refused because 360 stands for north.
    /// </summary>
    public static readonly IReadOnlyList<NumberKind> Numbers = new NumberKind[]
    {
        new("vertical speed", "AP_VS_VAR_SET_ENGLISH", "vertical speed", VerticalSpeed),
        new("flight level", "AP_ALT_VAR_SET_ENGLISH", "altitude",
            s => !s.Minus && s.Plain && s.Digits.Length == 3 && s.Whole is >= 10 and <= 600
                // The flight level is in hundreds of feet.
                ? ((uint)(s.Whole * 100), $"FL{s.Whole:000}", "flight level " + SayDigits(s.Whole.ToString("000", CultureInfo.InvariantCulture)))
                : null),
        new("heading", "HEADING_BUG_SET", "heading",
            s => !s.Minus && s.Plain && s.Digits.Length == 3 && s.Whole is >= 1 and <= 360
                ? ((uint)s.Whole, $"{s.Whole:000}°", "heading " + SayDigits(s.Digits)) : null),
        new("altitude", "AP_ALT_VAR_SET_ENGLISH", "altitude",
            s => !s.Minus && Hundreds(s) is { } h && h is >= 100 and <= 60000
                ? ((uint)h, $"{h:#,0} ft", SayScaled(h) + " feet") : null),
        new("airspeed", "AP_SPD_VAR_SET", "speed",
            s => !s.Minus && s.Plain && s.Digits[0] != '0' && ((s.Digits.Length == 2 && s.Whole >= 50) || (s.Digits.Length == 3 && s.Whole <= 399))
                ? ((uint)s.Whole, $"{s.Whole} kt", "airspeed " + SayDigits(s.Digits) + " knots") : null),
        new("com one", "COM_RADIO_SET_HZ", "COM 1", s => Com(s, "COM 1", "com one")),
        new("com two", "COM2_RADIO_SET_HZ", "COM 2", s => Com(s, "COM 2", "com two")),
        new("nav one", "NAV1_RADIO_SET_HZ", "NAV 1", s => Nav(s, "NAV 1", "nav one")),
        new("nav two", "NAV2_RADIO_SET_HZ", "NAV 2", s => Nav(s, "NAV 2", "nav two")),
        new("squawk", "XPNDR_SET", "squawk", // Squawk codes are octal, so every digit stays under eight.
            s => !s.Minus && s.Plain && s.Digits.Length == 4 && s.Digits.All(ch => ch is >= '0' and <= '7')
                ? (Convert.ToUInt32(s.Digits, 16), "squawk " + s.Digits, "squawk " + SayDigits(s.Digits)) : null),
    };

    private static readonly int[] ComEnds = [0, 5, 10, 15, 25, 30, 35, 40, 50, 55, 60, 65, 75, 80, 85, 90];

    // The spoken digit words, "niner" among them.
    private static readonly Dictionary<string, int> Digit = new(StringComparer.Ordinal)
    {
        ["zero"] = 0,
        ["one"] = 1,
        ["two"] = 2,
        ["three"] = 3,
        ["four"] = 4,
        ["five"] = 5,
        ["six"] = 6,
        ["seven"] = 7,
        ["eight"] = 8,
        ["nine"] = 9,
        ["niner"] = 9,
    };

    private static readonly string[] DigitWord =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
    ];

    /// <summary>The thousands and hundreds of a figure said out, so the read-back comes in
    /// words rather than as one figure spelt in digits.</summary>
    private static string SayScaled(int v)
    {
        // The thousands are said digit by digit, so 10200 comes out as "one zero thousand two
        // hundred".
        var first = (v / 1000).ToString(CultureInfo.InvariantCulture);
        var second = v % 1000 / 100;
        var parts = new List<string>();
        if (v / 1000 > 0) parts.Add(SayDigits(first) + " thousand");
        // A zero hundreds part is left out, so 8000 is just "eight thousand".
        if (second > 0) parts.Add(DigitWord[second] + " hundred");
        return string.Join(" ", parts);
    }
    private static int? Hundreds(Said s)
    {
        // Written out in digits, at least three and no leading zero ("three zero zero"), or
        // scaled ("three thousand", "ten thousand two hundred"); either way in whole hundreds.
        if (s.Point) return null;
        // A plain figure needs three or more digits and no leading zero, so "five zero" and "zero
        // five zero zero" are refused.
        if (!s.Scaled && (s.Digits.Length < 3 || s.Digits[0] == '0')) return null;
        var v = s.Whole;
        // Only whole hundreds pass, so 350 is refused and 3500 is accepted.
        return v % 100 == 0 ? v : null;
    }

    private static (uint Value, string Shown, string Spoken)? VerticalSpeed(Said s)
    {
        // Zero is taken as it is said; any other rate goes in whole hundreds up to eight thousand.
        var h = !s.Minus && s.Plain && s.Digits == "0" ? 0 : Hundreds(s);
        // The limit is checked on the size before the sign is applied, so −8000 through +8000 fpm
        // is accepted.
        if (h is not { } v || v > 8000) return null;
        // A negative rate is then cast to uint and goes out as its two's-complement bits.
        if (s.Minus) v = -v;
        return ((uint)v, $"{v:+#,0;−#,0;0} fpm", "vertical speed " + (v < 0 ? "minus " : "") + (v == 0 ? "zero" : SayScaled(Math.Abs(v))) + " feet a minute");
    }

    private static string SayDigits(string digits) =>
        string.Join(" ", digits.Where(char.IsDigit).Select(ch => DigitWord[ch - '0']));

    private static (uint Value, string Shown, string Spoken)? Com(Said s, string shown, string spoken)
    {
        if (s.Minus || s.Scaled || !s.Point || s.Digits.Length != 3 || s.Fraction.Length is < 1 or > 3) return null;
        // The fraction is scaled to thousandths, so 118.1 gives 118100 kHz and 118.025 gives
        // 118025 kHz.
        var raw = int.Parse(s.Digits, CultureInfo.InvariantCulture) * 1000 + int.Parse(s.Fraction.PadRight(3, '0'), CultureInfo.InvariantCulture);
        // A frequency given to two places that ends in 2 or 7 is a 25 kHz channel cut short:
        // 118.02 is 118.025.
        if (s.Fraction.Length == 2 && s.Fraction[1] is '2' or '7') raw += 5;
        // Only the kHz endings in ComEnds are taken. For 118.025 the remainder 25 is listed, while
        // 118.020 leaves 20, which is not.
        if (raw is < 118000 or > 136990 || Array.IndexOf(ComEnds, raw % 100) < 0) return null;
        var mhz = raw / 1000m;
        // The value is sent in Hz: 118025 kHz times 1000 is 118025000, well inside a uint.
        return ((uint)(raw * 1000), $"{shown} {mhz:0.000}", spoken + ", " + SayFrequency(mhz));
    }

    private static (uint Value, string Shown, string Spoken)? Nav(Said s, string shown, string spoken)
    {
        // NAV radios tune 108.00 to 117.95 MHz in 50 kHz steps.
        if (s.Minus || s.Scaled || !s.Point || s.Digits.Length != 3 || s.Fraction.Length is < 1 or > 2) return null;
        // The fraction can be one or two digits, so 113.9 gives 113900 kHz and 113.95 gives 113950
        // kHz.
        var raw = int.Parse(s.Digits, CultureInfo.InvariantCulture) * 1000 + int.Parse(s.Fraction.PadRight(3, '0'), CultureInfo.InvariantCulture);
        // A multiple of 50 kHz is required here, so 113.92 is refused.
        if (raw is < 108000 or > 117950 || raw % 50 != 0) return null;
        var mhz = raw / 1000m;
        return ((uint)(raw * 1000), $"{shown} {mhz:0.00}", spoken + ", " + SayFrequency(mhz));
    }

    /// <summary>The frequency said digit by digit, without trailing zeros: "one two eight
    /// decimal eight".</summary>
    private static string SayFrequency(decimal mhz)
    {
        // Trailing zeros are trimmed, so 121.500 becomes "121.5" and 118.025 stays as it is.
        var f = mhz.ToString("0.000", CultureInfo.InvariantCulture).TrimEnd('0');
        // A whole-MHz frequency would end in a bare point, so "121." becomes "121.0" and is read
        // back as "one two one decimal zero".
        if (f.EndsWith('.')) f += "0";
        var p = f.Split('.');
        return SayDigits(p[0]) + " decimal " + SayDigits(p[1]);
    }

}
