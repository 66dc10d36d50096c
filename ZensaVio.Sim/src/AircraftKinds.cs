using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZensaVio.Sim;

/// <summary>
/// Which plane is loaded, as one word the phone keys off. It is worked out from
/// the sim's category, the engine type and count, the maximum gross weight, and
/// the ICAO type in the ATC model or, failing that, in the title.
/// </summary>
public static class AircraftKinds
{
    public const string Jumbo = "jumbo";
    public const string Widebody = "widebody";
    public const string Airliner = "airliner";
    public const string Regional = "regional";
    public const string Bizjet = "bizjet";
    public const string Jet = "jet";
    public const string Propliner = "propliner";
    public const string Twin = "twin";
    public const string Single = "single";
    public const string Heli = "heli";
    public const string Glider = "glider";

    public const string Superjumbo = "superjumbo";
    public const string Quadjet = "quadjet";
    public const string Trijet = "trijet";             // DC-10, MD-11
    public const string Tailtrijet = "tailtrijet";     // 727, Tu-154
    public const string Reartwin = "reartwin";         // 717, DC-9
    public const string Quadregional = "quadregional"; // BAe 146, RJ70/85, RJ1H

    public const string Outsize = "outsize";         // Beluga, Dreamlifter, An-225
    public const string Concorde = "concorde";
    public const string Bizjetlarge = "bizjetlarge"; // G550/650, G280
    public const string Bizjettri = "bizjettri";     // Falcon 7X/8X/900/50 -- three mounts
    public const string Overwing = "overwing";       // HondaJet, over-wing engines
    public const string Personaljet = "personaljet"; // SF50 Vision Jet
    public const string Turbosingle = "turbosingle"; // PC-12, TBM, C208, PC-6T

    public const string Floatplane = "floatplane";
    public const string Aerobatic = "aerobatic";     // E-300, CAP10
    public const string Biplane = "biplane";
    public const string Canard = "canard";
    public const string Twinboom = "twinboom";       // OV-10, C337, P-38
    public const string Dakota = "dakota";           // DC-3, Beech 18
    public const string Trimotor = "trimotor";       // Ju 52
    public const string Quadprop = "quadprop";       // C-130, C-130J, A-400, DHC-7
    public const string Flyingboat = "flyingboat";   // CL-215/415
    public const string Warbird = "warbird";
    public const string Spitfire = "spitfire";
    public const string Warbirdtwin = "warbirdtwin"; // Mosquito, B-25
    public const string Bomberprop = "bomberprop";   // B-17, Lancaster, B-29

    public const string Twintail = "twintail";
    public const string Stealth = "stealth";
    public const string Canarddelta = "canarddelta";
    public const string Delta = "delta";             // Mirage 2000
    public const string Swingwing = "swingwing";     // F-14, F-111, Tornado, B-1
    public const string Attack = "attack";
    public const string Trainerjet = "trainerjet";   // Hawk, L-39
    public const string Classicjet = "classicjet";
    public const string Blackbird = "blackbird";     // SR-71
    public const string Flyingwing = "flyingwing";   // B-2
    public const string Awacs = "awacs";
    public const string Drone = "drone";             // MQ-9

    public const string Lightheli = "lightheli";     // R22/44/66, B06
    public const string Attackheli = "attackheli";   // AH-64, Tiger
    public const string Tandem = "tandem";           // CH-47
    public const string Tiltrotor = "tiltrotor";     // V-22
    public const string Multirotor = "multirotor";

    public const string Balloon = "balloon";
    public const string Airship = "airship";

    // Engine type codes: 0 piston, 1 jet, 2 none, 3 helo turbine, 5 turboprop.
    private const int Piston = 0, JetEngine = 1, NoEngine = 2, HeloTurbine = 3, Turboprop = 5;

    /// <summary>The phone closes one-of-these, so nothing outside this list PAINTS.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Jumbo, Widebody, Airliner, Regional, Bizjet, Jet, Propliner, Twin, Single, Heli, Glider,
        Superjumbo, Quadjet, Trijet, Tailtrijet, Reartwin, Quadregional, Outsize, Concorde, Bizjetlarge, Bizjettri,
        Overwing, Personaljet, Turbosingle,
        Floatplane, Aerobatic, Biplane, Canard, Twinboom, Dakota, Trimotor, Quadprop, Flyingboat,
        Warbird, Spitfire, Warbirdtwin, Bomberprop,
        Twintail, Stealth, Delta, Canarddelta, Swingwing, Attack, Trainerjet, Classicjet,
        Blackbird, Flyingwing, Awacs, Drone,
        Lightheli, Attackheli, Tandem, Tiltrotor, Multirotor,
        Balloon, Airship,
    ];

    /// <summary>
    /// Order matters: balloon and airship first, then helicopter, then glider, then any named
    /// non-airplane category, and only then the engine rules. An airplane with an unknown engine
    /// type (et -1) falls to the default case and gets only the ICAO kind, possibly "".
    /// </summary>
    public static string Classify(
        string category, double engineType, double engines, double maxGrossLb, string atcModel,
        bool floats = false, string title = null)
    {
        string cat = (category ?? "").Trim().ToLowerInvariant();
        // A NaN or infinite engine type or count becomes -1, which matches no engine code and
        // fails every count test below.
        int et = double.IsFinite(engineType) ? (int)Math.Round(engineType) : -1;
        int n = double.IsFinite(engines) ? (int)Math.Round(engines) : -1;
        // NaN rather than 0 for an unknown weight, so every "gw > 0" and "gw >= x" test is false
        // and the weight-free branch is taken.
        double gw = double.IsFinite(maxGrossLb) && maxGrossLb > 0 ? maxGrossLb : double.NaN;

        var icao = FromModel(atcModel);
        // The title is consulted only when the ATC model yields no kind at all.
        if (icao.Length == 0) icao = FromModel(TypeInTitle(title));

        // A title that doesn't mention floats overrules the sim's float flag.
        if (floats && !string.IsNullOrWhiteSpace(title) && !SaysFloats(title))
            floats = false;

        if (cat.Contains(Balloon))
            return Balloon;
        if (cat.Contains(Airship) || cat.Contains("blimp"))
            return Airship;

        // A helicopter keeps a rotor kind from its ICAO type; any other ICAO kind is ignored.
        // Unknown weight gives Heli, since NaN fails "gw > 0".
        if (cat.Contains("helicopter") || et == HeloTurbine)
            return icao is Attackheli or Tandem or Tiltrotor or Lightheli
                ? icao
                : gw > 0 && gw < 3500 ? Lightheli : Heli;
        // An engineless airplane counts as a glider only with a known weight under 2500 lb; an
        // unknown weight skips this.
        if (cat.Contains(Glider)
            || (cat is "" or "airplane" && et == NoEngine && n <= 0 && gw > 0 && gw < 2500))
            return Glider;
        // Any category other than airplane, such as an unrecognised one, gets only the ICAO kind
        // and may be "".
        if (cat.Length > 0 && cat != "airplane")
            return icao;

        switch (et)
        {
            case JetEngine:
                // A recognised ICAO type wins over the engine count and weight for jets.
                if (icao.Length > 0) return icao;
                if (n >= 4)
                    return gw > 0 && gw < 150000 ? Quadregional
                         : gw >= 1100000 ? Superjumbo : Jumbo;
                if (n == 3)
                    return gw >= 250000 ? Trijet : gw > 0 && gw < 100000 ? Bizjettri : Tailtrijet;
                if (gw >= 350000) return Widebody;
                if (gw >= 120000) return Airliner;
                if (gw >= 60000) return Regional;
                // An unknown weight defaults to Airliner rather than Bizjet.
                return gw > 0 ? Bizjet : Airliner;

            case Piston:
            case Turboprop:
            {
                var typed = icao.Length > 0 ? icao :
                    n >= 4 ? Quadprop : n == 3 ? Trimotor : n >= 2 ? (gw >= 25000 ? Propliner : Twin) : n == 1 ? Single : "";
                // Only small or unknown types turn into a floatplane; a typed warbird or propliner
                // on floats keeps its kind.
                if (floats && typed is Single or Turbosingle or Twin or "")
                    return Floatplane;
                return typed;
            }

            default:
                return icao;
        }
    }

    /// <summary>An ICAO type from an ATC model card: "AC_MODEL_A359.0", or a
    /// bare "A359". A string with no structure to it is not a type.</summary>
    public static string IcaoType(string atcModel)
    {
        string raw = (atcModel ?? "").Trim().ToUpperInvariant();
        int ac = raw.IndexOf("AC_MODEL", StringComparison.Ordinal);
        if (ac >= 0)
        {
            // Skips the eight characters of "AC_MODEL" plus any separating underscores or spaces,
            // then drops the suffix from the first dot, so "AC_MODEL_A359.0" becomes "A359".
            raw = raw[(ac + 8)..].TrimStart('_', ' ');
            int skip = raw.IndexOf('.');
            if (skip >= 0) raw = raw[..skip];
        }

        string t = raw.Trim();
        // Only 2 to 4 ASCII letters or digits pass, so free text such as a full name returns ""
        // and goes on to the name lookup.
        if (t.Length < 2 || t.Length > 4 || !t.All(char.IsAsciiLetterOrDigit)) return "";
        return t;
    }

    /// <summary>
    /// The type from a known aircraft name in the text. A token has to be the WHOLE
    /// name to count.
    /// </summary>
    public static string ByName(string atcModel)
    {
        // Hyphens and slashes are removed before splitting, so "F-16" and "FA-18" match the "F16"
        // and "FA18" keys; the first matching token wins.
        foreach (var token in Regex.Split((atcModel ?? "").ToUpperInvariant().Replace("-", "").Replace("/", ""), "[^A-Z0-9]+"))
            if (Names.TryGetValue(token, out var type)) return type;
        return "";
    }

    /// <summary>A type code appearing in the title, else a known name in it. Only at a
    /// word boundary, and only a 3- or 4-character token with letters and digits that
    /// maps to a kind.</summary>
    public static string TypeInTitle(string title)
    {
        foreach (var token in Regex.Split((title ?? "").ToUpperInvariant(), "[^A-Z0-9]+"))
            if (token.Length is 3 or 4 && token.Any(char.IsAsciiLetter) && token.Any(char.IsAsciiDigit)
                && FromModel(token).Length > 0)
                return token;
        return ByName(title);
    }

    /// <summary>A model card's ICAO type (or a known name) onto the phone's notch;
    /// "" when nothing matches. The exact set is checked first, then the type families.</summary>
    public static string FromModel(string atcModel)
    {
        string t = IcaoType(atcModel);
        if (t.Length == 0) t = ByName(atcModel);
        if (t.Length == 0) return "";

        // The exact lists run before the family prefixes, so "A388" is a superjumbo and "A342" a
        // quadjet before the "A3" prefix rules can see them.
        foreach (var (kind, types) in Exact)
            if (Array.IndexOf(types, t) >= 0) return kind;

        if (t is "B741" or "B742" or "B743" or "B744" or "B748" or "B74S")
            return Jumbo;
        if (t.StartsWith("B77") || t.StartsWith("B78") || t.StartsWith("A33") || t.StartsWith("A35") || t.StartsWith("B76")
            || t is "A310" or "A306")
            return Widebody;
        if (t.StartsWith("MD8") || t.StartsWith("MD9"))
            return Reartwin;
        // "A2" with length 4 and "B3…M" catch the families these prefixes denote; "BCS1"/"BCS3"
        // are named explicitly.
        if (t.StartsWith("A31") || t.StartsWith("A32") || (t.StartsWith("A2") && t.Length == 4) || t.StartsWith("B73")
            || (t.StartsWith("B3") && t.EndsWith('M')) || t.StartsWith("B75")
            || t is "BCS1" or "BCS3")
            return Airliner;
        if (t.StartsWith("CRJ") || t.StartsWith("E17") || t.StartsWith("E19") || t.StartsWith("E29") || t.StartsWith("E7")
            || t is "E135" or "E145" or "SU95")
            return Regional;
        if (t.StartsWith("AT4") || t.StartsWith("AT7") || t.StartsWith("DH8")
            || t is "SF34" or "JS41" or "D328" or "C160")
            return Propliner;
        // "C1" plus a digit, four characters long, is single; "C130" never reaches here because
        // the exact Quadprop list catches it first.
        if (t.StartsWith("C1") && t.Length == 4 && char.IsAsciiDigit(t[2]))
            return Single;
        if (t is "SR20" or "DA40" or "DR40" or "SR22" or "PA32" or "PA28" or "PA18" or "PA38" or "P28A" or "BE36"
            or "PA46" or "M20P" or "BE35" or "PA24" or "J3" or "CUB")
            return Single;
        if (t is "BE58" or "BE55" or "B350" or "DA42" or "PA44" or "C340" or "DA62" or "PA34" or "C310" or "BE20"
            or "BE9L" or "DHC6" or "P68")
            return Twin;
        if (t is "F16" or "F4" or "F5" or "T38" or "AV8B")
            return Jet;
        // "GL" and "CL" are broad prefixes; "CL2T" and "CL4T" are caught earlier by the exact
        // Flyingboat list.
        if (t.StartsWith("GLF") || t.StartsWith("GL") || t.StartsWith("CL")
            || t is "G280" or "GA5C" or "GA6C" or "GA7C" or "GA8C")
            return Bizjetlarge;
        // These run after the "C1" single rule and the exact lists, so only remaining codes with
        // these prefixes become business jets.
        if (t.StartsWith("C5") || t.StartsWith("C6") || t.StartsWith("C7") || t.StartsWith("LJ") || t.StartsWith("FA")
            || t is "EA50" or "E550" or "BE40" or "E50P" or "E55P" or "E545" or "F2TH" or "BE4W" or "H25B" or "PRM1" or "PC24")
            return Bizjet;
        // "H" plus a digit with four characters is a helicopter; "H47" and "H64" are three
        // characters and are caught by the exact lists.
        if ((t.StartsWith("H") && t.Length == 4 && char.IsAsciiDigit(t[1]))
            || t is "EC35" or "EC30" or "EC45" or "B407" or "AS50" or "UH60" or "H60")
            return Heli;
        return "";
    }

    /// <summary>
    /// Keys are upper case with hyphens and slashes removed, matching the token form built in
    /// ByName; values are types from the exact or family rules.
    /// </summary>
    static readonly Dictionary<string, string> Names = new()
    {
        ["TYPHOON"] = "EUFI", ["EUROFIGHTER"] = "EUFI", ["EF2000"] = "EUFI",
        ["RAFALE"] = "RFAL", ["GRIPEN"] = "GRIP", ["JAS39"] = "GRIP", ["M2000"] = "MIR2",
        ["F16"] = "F16", ["F16C"] = "F16", ["F15"] = "F15", ["F15E"] = "F15",
        ["F18"] = "FA18", ["FA18"] = "FA18", ["FA18E"] = "FA18", ["FA18F"] = "FA18",
        ["HORNET"] = "FA18", ["SUPERHORNET"] = "FA18",
        ["F14"] = "F14", ["TOMCAT"] = "F14",
        ["F22"] = "F22", ["RAPTOR"] = "F22",
        ["F35"] = "F35", ["F35A"] = "F35", ["F35B"] = "F35", ["F35C"] = "F35",
        ["F4"] = "F4", ["PHANTOM"] = "F4", ["F5"] = "F5", ["F5E"] = "F5", ["T38"] = "T38",
        ["AV8B"] = "AV8B", ["HARRIER"] = "AV8B",
        ["A10"] = "A10", ["A10C"] = "A10", ["WARTHOG"] = "A10",
        ["TORNADO"] = "TOR",
        ["SU27"] = "SU27", ["FLANKER"] = "SU27", ["SU57"] = "SU57",
        ["MIG29"] = "MG29", ["FULCRUM"] = "MG29", ["MIG15"] = "MG15",
        ["L39"] = "L39", ["ALBATROS"] = "L39",
        ["SR71"] = "SR71", ["BLACKBIRD"] = "SR71",
        ["CONCORDE"] = "CONC", ["BELUGA"] = "A3ST",
        ["SPITFIRE"] = "SPIT", ["P51D"] = "P51", ["CORSAIR"] = "CORS", ["LANCASTER"] = "LANC",
        ["MOSQUITO"] = "MOSQ", ["CHINOOK"] = "H47", ["OSPREY"] = "V22",
    };

    /// <summary>ICAO types whose kind is fixed, checked in this order before any
    /// family rule.</summary>
    static readonly (string Kind, string[] Types)[] Exact =
    [
        (Superjumbo, new[] { "A388", "A380" }),
        (Outsize, new[] { "A3ST", "A337", "BLCF", "A225" }),
        (Concorde, new[] { "CONC" }),
        (Quadjet, new[] { "A342", "A343", "A345", "A346", "B703", "DC86", "K35R", "C17", "B52", "A124", "C5M", "C135", "C141" }),
        (Trijet, new[] { "MD11", "DC10", "L101" }),
        (Tailtrijet, new[] { "B721", "B722", "T154" }),
        (Reartwin, new[] { "B712", "DC91", "DC93", "DC95", "F100", "F70" }),
        (Quadregional, new[] { "B461", "B462", "B463", "BA46", "RJ70", "RJ85", "RJ1H" }),
        (Awacs, new[] { "E3TF", "E3CF", "E767" }),
        (Bizjettri, new[] { "FA7X", "FA8X", "F7X", "F900", "FA50" }),
        (Overwing, new[] { "HDJT" }),
        (Personaljet, new[] { "SF50" }),
        (Turbosingle, new[] { "PC12", "TBM7", "TBM8", "TBM9", "C208", "KODI", "PC6T" }),
        (Aerobatic, new[] { "E300", "CP10" }),
        (Biplane, new[] { "PTS1", "PTS2", "ST75", "DH82" }),
        (Canard, new[] { "P180", "LNEZ", "VEZE", "STAR" }),
        (Twinboom, new[] { "OV10", "C337", "P38" }),
        (Dakota, new[] { "DC3", "BE18" }),
        (Trimotor, new[] { "JU52" }),
        (Quadprop, new[] { "C130", "C30J", "A400", "DHC7" }),
        (Flyingboat, new[] { "CL2T", "CL4T" }),
        (Spitfire, new[] { "SPIT" }),
        (Warbird, new[] { "P51", "P40", "CORS", "ME09", "T6" }),
        (Warbirdtwin, new[] { "MOSQ", "B25" }),
        (Bomberprop, new[] { "B17", "LANC", "B29" }),
        (Twintail, new[] { "F15", "F18", "FA18", "SU27", "MG29" }),
        (Stealth, new[] { "F22", "F35", "SU57" }),
        (Canarddelta, new[] { "EUFI", "RFAL", "GRIP", "J39" }),
        (Delta, new[] { "MIR2" }),
        (Swingwing, new[] { "F14", "TOR", "F111", "B1" }),
        (Attack, new[] { "A10" }),
        (Trainerjet, new[] { "HAWK", "HAWT", "L39", "T45", "M346", "S211" }),
        (Classicjet, new[] { "F86", "MG15", "HUNT", "VAMP", "ME62" }),
        (Blackbird, new[] { "SR71" }),
        (Flyingwing, new[] { "B2" }),
        (Drone, new[] { "MQ9", "Q4" }),
        (Attackheli, new[] { "H64", "TIGR" }),
        (Tandem, new[] { "H47" }),
        (Tiltrotor, new[] { "V22" }),
        (Lightheli, new[] { "R22", "R44", "R66", "B06", "CABR" })
    ];

    /// <summary>Whether a title names floats, an amphibian or a seaplane, at a word
    /// boundary.</summary>
    public static bool SaysFloats(string title)
        => Regex.IsMatch(title ?? "", "\\b(floats?|floatplane|amphib\\w*|seaplane|pontoons?|edo)\\b",
            RegexOptions.IgnoreCase);
}
