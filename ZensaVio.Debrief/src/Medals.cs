/*
 * Turns each pilot's fact values for a leg into one medal per pilot, combines per-leg facts into
 * whole-flight values, and formats a fact value as display text. Assign goes through the medal
 * list and ranks the pilots eligible for each medal into places, where 0 is best. It then hands
 * out medals greedily, one pilot per round, until every pilot has a medal or no free medal fits,
 * and the rest get Made it. Whole and Say read only the fact table, which gives each fact its
 * unit, its way of combining legs and the sign it needs to count. All three methods read the
 * static tables Facts, All and ById and keep no state between calls.
 */
using System.Globalization;

namespace ZensaVio.Debrief;

/// <summary>Medals on a leg's listing. Nobody "fails" a leg: a pilot left without a medal gets Made it. The fact
/// table, assigning (each medal to one pilot, best place first, then the pilot with the fewest firsts), formatting
/// and whole-flight sums.</summary>
public static class Medals
{
    /// <summary>
    /// The default version for Assign; a medal whose Since is above the version passed in takes no
    /// part in the assignment.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Id of the fallback medal. Assign never ranks it and gives it to every pilot who is still
    /// left when no free medal has a place for them, so several pilots can share it.
    /// </summary>
    public const string MadeIt = "madeit";

    /// <summary>Gives every pilot one medal, no medal twice. Places run from 0 (the best) to 1 (the worst), ties
    /// share a place. The lowest place goes first, then the pilot with the fewest firsts, then by name. Whoever
    /// is left when no medal is free gets Made it.</summary>
    public static IReadOnlyDictionary<string, string> Assign(IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> facts, int version = Version)
    {
        // Pilots sorted case-insensitively, with an ordinal pass to separate names that differ
        // only in case, e.g. "Ann", then "ann", then "Bob".
        var names = facts.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ThenBy(n => n, StringComparer.Ordinal).ToList();
        // Medal id mapped to that medal's places, from pilot name to place. Only pilots who
        // qualify appear, and only medals with at least one such pilot get an entry.
        var places = new Dictionary<string, Dictionary<string, double>>();
        var index = 0;
        // Each medal's position in All, used as the last tie-break in Better. It is set before the
        // skip check, so skipped medals still use up a position and the numbers stay the same
        // whatever version is passed.
        var order = new Dictionary<string, int>();

        // One pass per medal. Medals sharing a fact, e.g. drink and window on bankmax, rank the
        // same entries in opposite directions.
        foreach (var medal in All)
        {
            order[medal.Id] = index++;
            // Skips Made it, medals newer than the requested version and medals whose fact is not
            // in the fact table. None of these gets an entry in places, so the loop below can
            // never hand them out.
            if (medal.Id == MadeIt || medal.Since > version || !Facts.TryGetValue(medal.Fact, out var fact))
                continue;

            // The pilots eligible for this medal, with their values, in the name order above.
            var entries = new List<(string Pilot, double Value)>();
            foreach (var name in names)
            {
                // A pilot counts only if the fact is present, finite (not NaN or infinity) and
                // passes Counts. A missing or non-finite value leaves the pilot out of this medal
                // instead of ranking them last.
                if (facts[name].TryGetValue(medal.Fact, out var value) && double.IsFinite(value) && Counts(fact, medal, value))
                    entries.Add((name, value));
            }
            // A medal nobody qualifies for gets no places, so it can never be assigned.
            if (entries.Count == 0)
                continue;

            var place = new Dictionary<string, double>();
            // Rare medals are flat, so every eligible pilot gets place 0. The exceptions are the
            // rare medals on bounces, stall, overspeed, rain, icing and drops, which are ranked by
            // amount like common medals. E.g. any pilot with a positive night count places 0 for
            // moon, while for kangaroo more bounces rank higher.
            var flat = medal.Rare && medal.Fact is not ("bounces" or "stall" or "overspeed" or "rain" or "icing" or "drops");
            if (flat)
            {
                foreach (var entry in entries)
                    place[entry.Pilot] = 0;
            }
            else
            {
                // Best value first: ascending when the medal favours low values, descending
                // otherwise.
                var sorted = (medal.Low ? entries.OrderBy(h => h.Value) : entries.OrderByDescending(h => h.Value)).ToList();
                var count = sorted.Count;
                for (var i = 0; i < count; i++)
                {
                    // Ties take the index of the first equal value, so tied pilots share a place:
                    // for low-favoured values 3, 5, 5, 9 the ranks are 0, 1, 1, 3. The search
                    // scans the whole list for each pilot, so this step grows with the square of
                    // the entry count.
                    var rank = sorted.FindIndex(h => h.Value == sorted[i].Value);
                    // Place is rank divided by count minus one, so the example above gives 0, 1/3,
                    // 1/3 and 1, and a single entry gets 0 instead of a division by zero. Since
                    // rank never exceeds count minus one, places stay between 0 and 1. When the
                    // last values tie, the worst place stays below 1: 3, 5, 5 gives 0, 0.5, 0.5.
                    place[sorted[i].Pilot] = count == 1 ? 0 : (double)rank / (count - 1);
                }
            }
            // Stored only for medals that have at least one eligible pilot.
            places[medal.Id] = place;
        }

        // For each pilot, the number of medals where they placed 0. It is counted once and not
        // updated as medals are handed out, so a pilot who could win fewer medals is served first
        // in Better.
        var wins = names.ToDictionary(p => p, p => places.Count(kv => kv.Value.TryGetValue(p, out var pl) && pl == 0));
        var result = new Dictionary<string, string>();
        var taken = new HashSet<string>();
        // Pilots still waiting for a medal; taken holds the ids of medals already given.
        var left = new List<string>(names);

        // Each round gives one medal to one pilot and removes both, so no medal goes out twice.
        // Example: Ann cruises at 30000 ft and Bob at 20000 ft. Ann places 0 for space (highest
        // best) and Bob 0 for cows (lowest best), each with one first. Round one ties on place and
        // firsts, so the name decides and Ann takes space. Round two gives Bob cows.
        while (left.Count > 0)
        {
            string? pilot = null;
            string? won = null;
            // Starting value that any real candidate beats, because every place is at most 1, far
            // below double.MaxValue.
            var best = (Place: double.MaxValue, Wins: int.MaxValue, Common: 1, Order: int.MaxValue, Pilot: "");
            // Tries every remaining pilot against every free medal they have a place on and keeps
            // the single best pair.
            foreach (var name in left)
            {
                foreach (var (id, place) in places)
                {
                    // Skips medals already taken and medals this pilot did not qualify for.
                    if (taken.Contains(id) || !place.TryGetValue(name, out var p))
                        continue;
                    // Common is 0 for rare medals. Among medals for the same pilot at the same
                    // place, a rare medal therefore wins over a common one.
                    var candidate = (Place: p, Wins: wins[name], Common: ById[id].Rare ? 0 : 1, Order: order[id], Pilot: name);
                    // Order is unique per medal and names are unique keys, so Better never finds
                    // two candidates equal. The choice therefore does not depend on the order in
                    // which the dictionary is enumerated.
                    if (Better(candidate, best))
                    {
                        best = candidate;
                        pilot = name;
                        won = id;
                    }
                }
            }
            // No remaining pilot has a place on any free medal, so everyone left gets Made it and
            // the loop ends. Either way, every pilot in facts ends up in the result, and empty
            // facts give an empty result.
            if (pilot == null || won == null)
            {
                foreach (var name in left)
                    result[name] = MadeIt;
                break;
            }
            // Records the winning pair, then marks the medal taken and removes the pilot so
            // neither can be picked again.
            result[pilot] = won;
            taken.Add(won);
            left.Remove(pilot);
        }
        return result;
    }

    /// <summary>
    /// Orders candidates by lower place, then fewer firsts, then pilot name, then rare before
    /// common, then earlier in All. E.g. Bob at place 0 with 1 first beats Ann at place 0 with 2
    /// firsts, but Bob at place 0.5 loses to Ann at place 0 whatever their firsts.
    /// </summary>
    private static bool Better((double Place, int Wins, int Common, int Order, string Pilot) a, (double Place, int Wins, int Common, int Order, string Pilot) b)
    {
        if (a.Place != b.Place) return a.Place < b.Place;
        if (a.Wins != b.Wins) return a.Wins < b.Wins;
        // Case-insensitive first, with the ordinal compare separating names that differ only in
        // case; this matches the sort of names in Assign.
        var c = string.Compare(a.Pilot, b.Pilot, StringComparison.OrdinalIgnoreCase);
        if (c == 0) c = string.CompareOrdinal(a.Pilot, b.Pilot);
        if (c != 0) return c < 0;
        // Reached only when both candidates are the same pilot at the same place, because
        // different names have already decided.
        if (a.Common != b.Common) return a.Common < b.Common;
        return a.Order < b.Order;
    }

    /// <summary>
    /// Decides whether a value makes a pilot eligible. Four medals have their own test: headwind
    /// takes only negative wind components, tailwind only positive ones, souper only visibility
    /// under 5000 m, and needles only non-negative dot values. Every other medal uses its fact's
    /// Need: "pos" requires above zero, "neg" below zero, and anything else accepts every value.
    /// </summary>
    private static bool Counts(MedalFact fact, Medal medal, double v) => medal.Id switch
    {
        "headwind" => v < 0,
        "tailwind" => v > 0,
        "souper" => v < 5000,
        "needles" => v >= 0,
        _ => fact.Need switch
        {
            "pos" => v > 0,
            "neg" => v < 0,
            _ => true,
        },
    };

    /// <summary>The facts over the whole flight, each leg's value combined the way the fact says.</summary>
    public static Dictionary<string, double> Whole(IReadOnlyList<IReadOnlyDictionary<string, double>> legs)
    {
        // Whole-flight value per fact id. A fact with no finite value in any leg is left out, and
        // keys not in the fact table are never read.
        var whole = new Dictionary<string, double>();
        foreach (var (id, fact) in Facts)
        {
            // Skips legs without the fact or with a NaN or infinite value. The rest keep leg
            // order, which "first" and "last" depend on.
            var values = legs.Where(l => l.TryGetValue(id, out var v) && double.IsFinite(v)).Select(l => l[id]).ToList();
            if (values.Count == 0)
                continue;
            // Combines by the fact's Agg: "sum", "max", "min", "first" or "last". Any other word,
            // such as the table's "mean", falls through to the average. E.g. fpm (mean) over legs
            // of 120 and 180 gives 150, while airs (sum) over 3600 and 1800 gives 5400.
            whole[id] = fact.Agg switch
            {
                "sum" => values.Sum(),
                "max" => values.Max(),
                "min" => values.Min(),
                "first" => values[0],
                "last" => values[values.Count - 1],
                _ => values.Average(),
            };
        }
        return whole;
    }

    /// <summary>A fact's value as shown next to its medal, or empty when there is nothing to say.</summary>
    public static string Say(string fact, double v)
    {
        // Unknown facts and non-finite values give the empty string, as do a few count facts
        // below.
        if (!Facts.TryGetValue(fact, out var f) || !double.IsFinite(v))
            return "";
        var culture = CultureInfo.InvariantCulture;
        // Uses the invariant culture so the text does not change with machine settings. "N0" gives
        // a whole number with comma group separators, e.g. 12345.6 gives "12,346".
        string Num(double x, string fmt = "N0") => x.ToString(fmt, culture);

        switch (f.Unit)
        {
            case "fpm":
                // The landing rate fact always shows a minus sign before its magnitude, whatever
                // sign it arrives with, so 180 and -180 both give "−180 fpm". Other fpm facts keep
                // their own sign.
                return fact == "fpm" ? "−" + Num(Math.Abs(v)) + " fpm" : Num(v) + " fpm";
            case "g":
                return Num(v, "0.00") + " G";
            case "deg":
                return Num(v, "0.#") + "°";
            case "ball":
                // The ball value is a fraction of full scale, so 0.234 shows as "23% of full
                // scale".
                return Num(v * 100) + "% of full scale";
            case "ft":
                return Num(v) + " ft";
            case "kt":
                // For the wind component the sign becomes words: -12.4 shows as "12 kt on the
                // nose" and 8 as "8 kt behind", and zero counts as behind.
                return fact == "windcomp" ? Num(Math.Abs(v)) + " kt " + (v < 0 ? "on the nose" : "behind") : Num(v) + " kt";
            case "nm":
                return Num(v, "0.0") + " nm";
            case "m":
                // Visibility of 1000 m or more switches to km with one decimal: 2500 gives "2.5
                // km", 800 gives "800 m".
                return v >= 1000 ? Num(v / 1000, "0.0") + " km" : Num(v) + " m";
            case "pct":
                return Num(v) + "%";
            case "pts":
                return Num(v);
            case "dots":
                return Num(v, "0.0") + " dots";
            case "min":
                return Num(v) + " min";
            case "s":
                // An hour or more shows truncated hours and zero-padded minutes, so 3900 s gives
                // "1 h 05 min". From 120 s up it shows rounded minutes, and Math.Round takes
                // halves to the even number, so 150 s gives "2 min". Below 120 s it shows plain
                // seconds.
                return v >= 3600 ? $"{(int)(v / 3600)} h {(int)(v % 3600 / 60):00} min"
                    : v >= 120 ? Num(Math.Round(v / 60)) + " min"
                    : Num(v) + " s";
            case "time":
                // Reads the value as Unix seconds, drops any fraction and shows UTC hours and
                // minutes with a Z, e.g. 0 gives "00:00Z".
                return DateTimeOffset.FromUnixTimeSeconds((long)v).UtcDateTime.ToString("HH:mm", culture) + "Z";
            case "n":
                // The join position shows as an ordinal, e.g. 3 gives "joined 3rd".
                if (fact == "joined")
                    return "joined " + Ordinal((int)v);
                // These count facts give the empty string, the same as an unknown fact.
                if (fact is "night" or "lightsoff" or "beaconoff" or "heavy")
                    return "";
                // Other counts get a unit word, and only exactly 1 takes the singular: 1 gives "1
                // time", 0 gives "0 times".
                return Num(v) + (v == 1 ? " time" : " times");
            default:
                return Num(v);
        }
    }

    private static string Ordinal(int n)
    {
        // 11, 12 and 13 take "th" in every hundred, so 12 gives "12th" and 112 gives "112th",
        // while 22 gives "22nd" and 101 gives "101st".
        var suffix = (n % 100) is >= 11 and <= 13 ? "th" : (n % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th",
        };
        return n.ToString() + suffix;
    }

    /// <summary>
    /// Each entry gives a fact id, the unit Say formats by, the way Whole combines legs, and the
    /// sign Counts requires ("pos" or none). ToDictionary throws on a repeated id, so ids must be
    /// unique. A medal whose fact is missing here is never handed out, and Say returns empty for
    /// such a fact.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, MedalFact> Facts = new MedalFact[]
    {
        new MedalFact("bankmax", "deg", "max", ""),
        new MedalFact("gdev", "g", "max", ""),
        new MedalFact("gmax", "g", "max", ""),
        new MedalFact("gmin", "g", "min", ""),
        new MedalFact("vsjerk", "fpm", "mean", ""),
        new MedalFact("ball", "ball", "mean", ""),
        new MedalFact("turnbank", "deg", "mean", ""),
        new MedalFact("rollswap", "n", "sum", "pos"),
        new MedalFact("climbpitch", "deg", "max", ""),
        new MedalFact("cruisewander", "ft", "mean", ""),
        new MedalFact("cruiseias", "kt", "mean", ""),
        new MedalFact("maxalt", "ft", "max", ""),
        new MedalFact("cruisealt", "ft", "min", ""),
        new MedalFact("climb1m", "fpm", "max", "pos"),
        new MedalFact("descent1m", "fpm", "max", "pos"),
        new MedalFact("airs", "s", "sum", ""),
        new MedalFact("turning", "deg", "sum", ""),
        new MedalFact("straight", "pct", "mean", ""),
        new MedalFact("miles", "nm", "sum", ""),
        new MedalFact("steps", "n", "sum", "pos"),
        new MedalFact("planoff", "nm", "mean", ""),
        new MedalFact("fuelplan", "pct", "mean", ""),
        new MedalFact("timeplan", "min", "mean", ""),
        new MedalFact("apfrac", "pct", "mean", ""),
        new MedalFact("throttle", "pct", "sum", ""),
        new MedalFact("gearup", "s", "mean", ""),
        new MedalFact("geardown", "ft", "mean", ""),
        new MedalFact("flapmoves", "n", "sum", "pos"),
        new MedalFact("windcomp", "kt", "mean", ""),
        new MedalFact("gust", "kt", "max", "pos"),
        new MedalFact("crosswind", "kt", "max", "pos"),
        new MedalFact("vis", "m", "min", ""),
        new MedalFact("rain", "s", "sum", "pos"),
        new MedalFact("icing", "s", "sum", "pos"),
        new MedalFact("night", "n", "sum", "pos"),
        new MedalFact("leaderdist", "nm", "mean", ""),
        new MedalFact("formation", "s", "sum", "pos"),
        new MedalFact("mingap", "nm", "min", ""),
        new MedalFact("front", "s", "sum", "pos"),
        new MedalFact("tail", "s", "sum", "pos"),
        new MedalFact("overtake", "n", "sum", "pos"),
        new MedalFact("kudosgot", "n", "sum", "pos"),
        new MedalFact("kudosgave", "n", "sum", "pos"),
        new MedalFact("joined", "n", "max", ""),
        new MedalFact("drops", "n", "max", "pos"),
        new MedalFact("offat", "time", "first", ""),
        new MedalFact("tkoat", "time", "first", ""),
        new MedalFact("taxiout", "s", "mean", ""),
        new MedalFact("taximax", "kt", "max", ""),
        new MedalFact("taxiavg", "kt", "mean", ""),
        new MedalFact("taxinm", "nm", "sum", ""),
        new MedalFact("taxiin", "s", "mean", ""),
        new MedalFact("appspread", "kt", "mean", ""),
        new MedalFact("appscore", "pts", "mean", ""),
        new MedalFact("ilsdots", "dots", "mean", ""),
        new MedalFact("appbank", "deg", "max", ""),
        new MedalFact("glide", "deg", "mean", ""),
        new MedalFact("fpm", "fpm", "mean", ""),
        new MedalFact("score", "pts", "mean", ""),
        new MedalFact("float", "s", "mean", ""),
        new MedalFact("centre", "ft", "mean", ""),
        new MedalFact("aim", "ft", "mean", ""),
        new MedalFact("along", "ft", "mean", ""),
        new MedalFact("pitch", "deg", "max", ""),
        new MedalFact("crab", "deg", "max", ""),
        new MedalFact("tdbank", "deg", "max", ""),
        new MedalFact("landat", "time", "last", ""),
        new MedalFact("rollft", "ft", "mean", ""),
        new MedalFact("bounces", "n", "sum", "pos"),
        new MedalFact("goaround", "n", "sum", "pos"),
        new MedalFact("touchgo", "n", "sum", "pos"),
        new MedalFact("crashed", "n", "sum", "pos"),
        new MedalFact("lightsoff", "n", "sum", "pos"),
        new MedalFact("beaconoff", "n", "sum", "pos"),
        new MedalFact("stall", "s", "sum", "pos"),
        new MedalFact("overspeed", "s", "sum", "pos"),
        new MedalFact("heavy", "n", "sum", "pos"),
    }.ToDictionary(f => f.Id);

    /// <summary>Every medal, in the order shown on each leg and the flight total.</summary>
    public static readonly IReadOnlyList<Medal> All = new Medal[]
    {
      new Medal("drink",       "air",   "Not a drop of drink spilt",  "The gentlest flying: the lowest top bank angle in the air", "bankmax",      true,  false, 1),
      new Medal("window",      "air",   "Window seats saw the ground","The steepest turn of the leg: the highest top bank angle", "bankmax",      false, false, 1),
      new Medal("slept",       "air",   "Passengers slept through it","The smallest G peak in the air, closest to a steady 1 G", "gdev",         true,  false, 1),
      new Medal("coaster",     "air",   "Roller coaster licence pending","The biggest G pull in the air",  "gmax",         false, false, 1),
      new Medal("peanuts",     "air",   "Peanuts on the ceiling",     "The lowest G in the air: the nearest thing to floating",   "gmin",         true,  false, 1),
      new Medal("seatbelt",    "air",   "Seatbelt sign stayed off",   "The steadiest vertical speed: least change from one second to the next", "vsjerk", true, false, 1),
      new Medal("bumpy",       "air",   "Bumpy ride, sorry folks",    "The most change in vertical speed from one second to the next", "vsjerk", false, false, 1),
      new Medal("coord",       "air",   "Coordinated to a tee",       "The slip ball nearest the middle, on average",             "ball",         true,  false, 1),
      new Medal("skid",        "air",   "Skidding about",             "The slip ball furthest out, on average",                   "ball",         false, false, 1),
      new Medal("gentle",      "air",   "Gentle hands",               "The lowest average bank while turning",                    "turnbank",     true,  false, 1),
      new Medal("dutch",       "air",   "Dutch roll special",         "The most swaps from one wing down to the other, past 10 degrees", "rollswap", false, false, 1),
      new Medal("chin",        "air",   "Chin up",                    "The highest nose-up pitch in the climb",                   "climbpitch",   false, false, 1),
      new Medal("level",       "air",   "Level best",                 "The smallest height wander once level in the cruise",      "cruisewander", true,  false, 1),
      new Medal("yoyo",        "air",   "Yo-yo",                      "The biggest height wander once level in the cruise",       "cruisewander", false, false, 1),
      new Medal("pinned",      "air",   "Pinned the cruise",          "The steadiest airspeed in the cruise",                     "cruiseias",    true,  false, 1),
      new Medal("space",       "route", "Closest to space",           "The highest level flown",                                  "maxalt",       false, false, 1),
      new Medal("cows",        "route", "Waved at the cows",          "The lowest cruising level",                                "cruisealt",    true,  false, 1),
      new Medal("rocket",      "route", "Rocket ship",                "The fastest climb held for a minute",                      "climb1m",      false, false, 1),
      new Medal("down",        "route", "Going down",                 "The steepest descent held for a minute",                   "descent1m",    false, false, 1),
      new Medal("scenic",      "route", "Took the scenic route",      "The longest time airborne",                                "airs",         false, false, 1),
      new Medal("direct",      "route", "Straight there, no messing", "The shortest time airborne",                               "airs",         true,  false, 1),
      new Medal("sights",      "route", "Sightseeing tour",           "The most turning: every change of heading added up",       "turning",      false, false, 1),
      new Medal("laser",       "route", "Laser straight",             "The distance flown closest to the straight line between the airports", "straight", true, false, 1),
      new Medal("miles",       "route", "Frequent flyer",             "The most miles flown on the leg",                          "miles",        false, false, 1),
      new Medal("stepper",     "route", "Step climber",               "The most level changes in the cruise",                     "steps",        false, false, 1),
      new Medal("magenta",     "route", "On the magenta line",        "Closest to the plan's route, on average",                  "planoff",      true,  false, 1),
      new Medal("noplan",      "route", "Plan? What plan?",           "Strayed furthest from the plan's route",                   "planoff",      false, false, 1),
      new Medal("fuelnose",    "route", "Fuel on the nose",           "Fuel burnt closest to what the plan said",                 "fuelplan",     true,  false, 1),
      new Medal("ontime",      "route", "Bang on time",               "Arrival time closest to the plan's",                       "timeplan",     true,  false, 1),
      new Medal("george",      "deck",  "George did the flying",      "The most time with the autopilot on",                      "apfrac",       false, false, 1),
      new Medal("handflown",   "deck",  "Hand-flown hero",            "The least time with the autopilot on",                     "apfrac",       true,  false, 1),
      new Medal("jockey",      "deck",  "Throttle jockey",            "The most throttle movement",                               "throttle",     false, false, 1),
      new Medal("setforget",   "deck",  "Set and forget",             "The least throttle movement",                              "throttle",     true,  false, 1),
      new Medal("gearup",      "deck",  "Gear up smartly",            "Gear up soonest after take-off",                           "gearup",       true,  false, 1),
      new Medal("braces",      "deck",  "Belt and braces",            "Gear down earliest, highest above the field",              "geardown",     false, false, 1),
      new Medal("edge",        "deck",  "Living on the edge",         "Gear down latest, lowest above the field",                 "geardown",     true,  false, 1),
      new Medal("flaps",       "deck",  "Flap fiddler",               "The most flap handle moves",                               "flapmoves",    false, false, 1),
      new Medal("headwind",    "wx",    "Headwind hero",              "The strongest headwind on average along the way",          "windcomp",     true,  false, 1),
      new Medal("tailwind",    "wx",    "Tailwind tourist",           "The strongest tailwind on average along the way",          "windcomp",     false, false, 1),
      new Medal("wrestled",    "wx",    "Wrestled the wind",          "The biggest gusts in the minute before touchdown",         "gust",         false, false, 1),
      new Medal("sideways",    "wx",    "Sideways sorcerer",          "The strongest crosswind at touchdown",                     "crosswind",    false, false, 1),
      new Medal("souper",      "wx",    "Pea souper",                 "The lowest visibility at touchdown",                       "vis",          true,  false, 1),
      new Medal("rain",        "wx",    "Rain dancer",                "The most time flying in rain or snow",                     "rain",         false, true,  1),
      new Medal("frosty",      "wx",    "Frosty",                     "The most time in icing conditions",                        "icing",        false, true,  1),
      new Medal("moon",        "wx",    "Moonlight landing",          "Landed with the sun below the horizon",                    "night",        false, true,  1),
      new Medal("glued",       "group", "Glued to the leader's wing", "Closest to the leader, on average",                        "leaderdist",   true,  false, 1),
      new Medal("wolf",        "group", "Lone wolf",                  "Furthest from the leader, on average",                     "leaderdist",   false, false, 1),
      new Medal("buddy",       "group", "Formation buddy",            "The longest time within 1 nm of another pilot",            "formation",    false, false, 1),
      new Medal("distance",    "group", "Social distancing",          "Never near anyone: the biggest smallest gap to another pilot", "mingap",   false, false, 1),
      new Medal("shave",       "group", "Close shave",                "The closest pass to another pilot in the air",             "mingap",       true,  false, 1),
      new Medal("front",       "group", "Front runner",               "The most time nearest the destination",                    "front",        false, false, 1),
      new Medal("tail",        "group", "Tail-end Charlie",           "The most time furthest from the destination",              "tail",         false, false, 1),
      new Medal("overtaker",   "group", "Overtaker",                  "The most places gained on the way, by distance to go",     "overtake",     false, false, 1),
      new Medal("magnet",      "group", "Kudos magnet",               "The most kudos for a landing",                             "kudosgot",     false, false, 1),
      new Medal("sport",       "group", "Good sport",                 "Gave the most kudos",                                      "kudosgave",    false, false, 1),
      new Medal("late",        "group", "Fashionably late",           "The last to join the group",                               "joined",       false, false, 1),
      new Medal("ether",       "group", "Lost in the ether",          "Dropped off and came back the most",                       "drops",        false, true,  1),
      new Medal("keen",        "gnd",   "Keen bean",                  "The first off blocks",                                     "offat",        true,  false, 1),
      new Medal("keys",        "gnd",   "Still finding the keys",     "The last off blocks",                                      "offat",        false, false, 1),
      new Medal("wheelsup",    "gnd",   "Wheels up first",            "The first airborne",                                       "tkoat",        true,  false, 1),
      new Medal("quick",       "gnd",   "Quick off the mark",         "The shortest time from off blocks to wheels up",           "taxiout",      true,  false, 1),
      new Medal("taxiroll",    "gnd",   "Taxi? That was a take-off roll", "The fastest taxi speed",                               "taximax",      false, false, 1),
      new Medal("sunday",      "gnd",   "Sunday driver",              "The slowest average taxi speed",                           "taxiavg",      true,  false, 1),
      new Medal("longway",     "gnd",   "The long way round",         "The longest taxi before take-off",                         "taxinm",       false, false, 1),
      new Medal("tea",         "gnd",   "Home in time for tea",       "The quickest from touchdown to on blocks",                 "taxiin",       true,  false, 1),
      new Medal("apron",       "gnd",   "Lost on the apron",          "The longest from touchdown to on blocks",                  "taxiin",       false, false, 1),
      new Medal("needle",      "app",   "Pinned the needle",          "The steadiest approach speed below 1,000 ft",              "appspread",    true,  false, 1),
      new Medal("suggest",     "app",   "Speed was a suggestion",     "The widest approach speed below 1,000 ft",                 "appspread",    false, false, 1),
      new Medal("stable",      "app",   "Stable genius",              "The best approach part of the landing score",              "appscore",     false, false, 1),
      new Medal("needles",     "app",   "Needles crossed, nerves steady","The closest to both ILS needles, among pilots who flew one", "ilsdots", true, false, 1),
      new Medal("wingslevel",  "app",   "Wings level wizard",         "The least bank in the last minute",                        "appbank",      true,  false, 1),
      new Medal("dancing",     "app",   "Dancing in",                 "The most bank in the last minute",                         "appbank",      false, false, 1),
      new Medal("slamdunk",    "app",   "Slam dunk",                  "The steepest final approach",                              "glide",        false, false, 1),
      new Medal("longlow",     "app",   "Long and low",               "The flattest final approach",                              "glide",        true,  false, 1),
      new Medal("greaser",     "td",    "Greaser of the day",         "The softest landing rate",                                 "fpm",          true,  false, 1),
      new Medal("checked",     "td",    "Checked the gear for us",    "The firmest landing rate",                                 "fpm",          false, false, 1),
      new Medal("examiner",    "td",    "Examiner's favourite",       "The best landing score",                                   "score",        false, false, 1),
      new Medal("noend",       "td",    "Didn't want it to end",      "The longest float from 50 ft to touchdown",                "float",        false, false, 1),
      new Medal("planted",     "td",    "Planted it",                 "The shortest float from 50 ft to touchdown",               "float",        true,  false, 1),
      new Medal("paint",       "td",    "On the paint",               "Touched down closest to the centreline",                   "centre",       true,  false, 1),
      new Medal("wander",      "td",    "Wandering wheels",           "Touched down furthest off the centreline, still on the runway", "centre",  false, false, 1),
      new Medal("aimpoint",    "td",    "Aiming point ace",           "Touched down closest to 1,000 ft in",                      "aim",          true,  false, 1),
      new Medal("longland",    "td",    "Long lander",                "Touched down furthest along the runway",                   "along",        false, false, 1),
      new Medal("tailstrike",  "td",    "Tail strike adjacent",       "The most nose-up at touchdown",                            "pitch",        false, false, 1),
      new Medal("wheelbarrow", "td",    "Wheelbarrow special",        "The flattest pitch at touchdown",                          "pitch",        true,  false, 1),
      new Medal("crabbed",     "td",    "Crabbed it like a pro",      "The biggest crab angle at touchdown",                      "crab",         false, false, 1),
      new Medal("straight",    "td",    "Straight as a die",          "The smallest crab angle at touchdown",                     "crab",         true,  false, 1),
      new Medal("winglow",     "td",    "Wing low",                   "The most bank at touchdown",                               "tdbank",       false, false, 1),
      new Medal("bar",         "td",    "First to the bar",           "The first to land",                                        "landat",       true,  false, 1),
      new Medal("lastbut",     "td",    "Last but not least",         "The last to land",                                         "landat",       false, false, 1),
      new Medal("firstexit",   "td",    "Off at the first exit",      "The shortest roll from touchdown to 30 kt",                "rollft",       true,  false, 1),
      new Medal("everyinch",   "td",    "Used every inch",            "The longest roll from touchdown to 30 kt",                 "rollft",       false, false, 1),
      new Medal("kangaroo",    "rare",  "Kangaroo Airways",           "The most bounces",                                         "bounces",      false, true,  1),
      new Medal("secondtime",  "rare",  "Second time lucky",          "Went around: down below 300 ft near the airport, then climbed away", "goaround", false, true, 1),
      new Medal("visiting",    "rare",  "Just visiting",              "A touch-and-go",                                           "touchgo",      false, true,  1),
      new Medal("phoenix",     "rare",  "Phoenix",                    "Crashed and carried on",                                   "crashed",      false, true,  1),
      new Medal("lightsoff",   "rare",  "Who turned the lights off?", "Landed with the landing lights off",                       "lightsoff",    false, true,  1),
      new Medal("beacon",      "rare",  "Beacon? What beacon?",       "Took off with the beacon off",                             "beaconoff",    false, true,  1),
      new Medal("stallhorn",   "rare",  "Stall horn serenade",        "The most time with the stall warning sounding",            "stall",        false, true,  1),
      new Medal("barber",      "rare",  "Barber pole botherer",       "The most time over the speed limit, by the overspeed warning", "overspeed", false, true, 1),
      new Medal("heavy",       "rare",  "Heavy landing",              "Landed over the plan's maximum landing weight",            "heavy",        false, true,  1),

      // whoever is left without a medal
      new Medal(MadeIt,        "rare",  "Made it",                    "For everyone the rest didn't reach", "",                                   false, false, 1),
    };

    /// <summary>The medals by id.</summary>
    public static readonly IReadOnlyDictionary<string, Medal> ById = All.ToDictionary(m => m.Id);
}
