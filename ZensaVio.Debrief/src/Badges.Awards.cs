/*
 * Turns a pilot's flight history into a fixed, ordered list of badges and works out which badges a
 * newer list adds over an older one. Compute filters out sample rows, sorts the rest oldest first,
 * and keeps the landings with a destination; each badge is then measured from that list. Tiered
 * badges compare a measured value against three targets. Once-only badges look for the first
 * landing that meets a condition. Helpers find the landing that reached a target, place positions
 * on continents, estimate local solar hours, and format the progress text.
 */
namespace ZensaVio.Debrief;

/// <summary>
/// <para>
/// The logbook's collection: <b>twenty awards</b>, computed in C# from the parsed flight history.
/// </para>
/// <para>
/// Tiered badges climb bronze, silver, gold; the rest are won once.
/// </para>
/// </summary>
public static class Badges
{
    /// <summary>
    /// Index 0, 1 and 2 line up with the bronze, silver and gold targets in Tiered, and Detail uses
    /// Array.IndexOf on this array to find the next tier.
    /// </summary>
    public static readonly string[] Tiers = ["bronze", "silver", "gold"];

    /// <summary>
    /// Every badge, evaluated over landings that actually happened (<c>!sample</c>), oldest
    /// first. Continent and handcrafted status are judged from <paramref name="countries"/>
    /// and <paramref name="facts"/> every time.
    /// </summary>
    public static IReadOnlyList<Badge> Compute(IEnumerable<FlightSummary> rows,
        Countries countries, IAirportFacts facts, DateTime now)
    {
        // Sorting by Date here lets When, WhenFirsts, the Silk run and the continent loop treat
        // list position as the order the flights happened.
        var flown = rows.Where(r => !r.Sample).OrderBy(r => r.Date).ToList();
        // Hours and Circuits read flown, so they also count flights without a landing; every other
        // badge reads landed.
        var landed = flown.Where(r => r.Landed && r.To.Length > 0).ToList();

        // An unknown destination maps to "" rather than null, so later length checks can skip it.
        string Country(FlightSummary r) => countries.Of(r.To) ?? "";

        var list = new List<Badge>();

        // Volume tiers.
        list.Add(Tiered("flights", "Flights", "plane", "Flights in the logbook", landed.Count, "flights",
            25, 100, 500, When(landed, 25, 100, 500)));
        // Uppercasing makes "egll" and "EGLL" count as one airport; Firsts also compares without
        // regard to case.
        var airports = landed.Select(r => r.To.ToUpperInvariant()).ToList();
        list.Add(Tiered("airports", "Airports", "flag", "Different airports landed at", Firsts(airports).Count, "airports",
            25, 100, 500, WhenFirsts(landed, airports, 25, 100, 500)));
        // Blank countries stay in this list so that each index still matches the same row in
        // landed for WhenFirsts; they are filtered out only for the count.
        var countryList = landed.Select(Country).ToList();
        list.Add(Tiered("passport", "Passport", "globe", "Countries landed in", Firsts(countryList.Where(c => c.Length > 0).ToList()).Count, "countries",
            10, 50, 100, WhenFirsts(landed, countryList, 10, 50, 100)));
        // Block time wins over airborne time, and a flight with neither adds 0. For example, 5400
        // block seconds plus 3600 airborne-only seconds gives 2.5, floored to 2 h.
        double hours = flown.Sum(r => (r.BlockS ?? r.AirS ?? 0) / 3600.0);
        list.Add(Tiered("hours", "Hours", "clock", "Hours in the air", Math.Floor(hours), "h",
            10, 100, 1000, null));
        // Flights with no type keep a "" entry so the list stays aligned with landed.
        var types = landed.Select(Type).ToList();
        list.Add(Tiered("fleet", "Fleet", "heavy", "Different aircraft types flown", Firsts(types).Count, "types",
            5, 15, 40, WhenFirsts(landed, types, 5, 15, 40)));
        var wingmen = landed.Where(r => r.GroupCode.Length > 0).ToList();
        list.Add(Tiered("wingman", "Wingman", "group", "Flights flown with others", wingmen.Count, "flights",
            10, 50, 200, When(wingmen, 10, 50, 200)));

        // Handcrafted airports.
        var crafted = landed.Where(r => facts.Handcrafted(r.To))
            .Select(r => r.To.ToUpperInvariant()).ToList();
        // No earned date is passed, so this badge carries a tier but no date or place.
        list.Add(Tiered("handcrafted", "Handcrafted", "star", "Handcrafted airports landed at",
            Firsts(crafted).Count, "airports", 10, 50, 150, null));

        // Existing award definitions surfaced as badges.
        var softest = landed.Where(r => r.Fpm is > 0)
            .OrderBy(r => r.Fpm).FirstOrDefault();
        // A lower value is better here, so the targets fall from 100 to 60 to 30 fpm and lower is
        // set to true. The softest landing's date and place are passed whether or not it meets a
        // target.
        list.Add(Tiered("butter", "Butter", "feather", "Softest landing", softest?.Fpm ?? 0,
            "fpm", 100, 60, 30,
            softest is null ? null : (softest.LandedAt ?? softest.Date, softest.To), lower: true));

        // Flights with a zero or negative distance are left out, so longest is null when no
        // landing has a positive distance.
        var longest = landed.Where(r => r.DistanceNm > 0).OrderByDescending(r => r.DistanceNm).FirstOrDefault();
        list.Add(Tiered("distance", "Distance", "route", "Longest flight", longest?.DistanceNm ?? 0,
            "nm", 500, 2000, 5000,
            longest is null ? null : (longest.LandedAt ?? longest.Date, $"{longest.From} to {longest.To}")));

        // Rows with no crosswind reading are skipped; the strongest value is rounded to a whole
        // knot before the targets are checked.
        var crosswind = landed.Where(r => r.CrosswindKt is not null)
            .OrderByDescending(r => r.CrosswindKt).FirstOrDefault();
        list.Add(Tiered("crosswind", "Crosswind", "wind",
            "Most crosswind at touchdown", Math.Round(crosswind?.CrosswindKt ?? 0), "kt", 10, 20, 30,
            crosswind is null ? null : (crosswind.LandedAt ?? crosswind.Date, crosswind.To)));

        // Once-only badges.
        list.Add(Once("firstFlight", "First flight", "climb", "bronze", "Land your first recorded flight",
            landed.FirstOrDefault() is { } f1 ? (f1.LandedAt ?? f1.Date, f1.To) : null));

        // Five landings under 100 fpm in a row, oldest first - any other landing breaks the run.
        int run = 0, best = 0;
        // Holds the landing on which the run first reached five; later, longer runs leave it
        // unchanged.
        FlightSummary? silk = null;
        foreach (var r in landed)
        {
            // A null, zero or 100-and-above fpm fails this pattern and resets the run. For
            // example, fpm values 50, 40, 120, 30 give runs of 1, 2, 0, 1 and a best of 2.
            if (r.Fpm is > 0 and < 100)
            {
                run++;
                // best changes only when the current run beats it, so a shorter later run can
                // neither lower best nor set silk.
                if (run <= best)
                    continue;
                best = run;
                if (run >= 5 && silk is null)
                    silk = r;
            }
            else
            {
                run = 0;
            }
        }
        // Progress is capped at five, so a best run of 7 still shows "5 of 5".
        list.Add(Once("silk", "Silk", "feather", "gold", "Five landings under 100 fpm in a row",
            silk is null ? null : (silk.LandedAt ?? silk.Date, silk.To), $"{Math.Min(best, 5)} of 5"));

        // A landing qualifies when the group had three or more pilots, its own fpm is positive,
        // and SoftestOfGroup finds it no harder than the others' softest.
        var softestGroup = landed.FirstOrDefault(r => r.GroupPilots >= 3 && r.Fpm is > 0 && SoftestOfGroup(r, landed));
        list.Add(Once("softestGroup", "Softest in the group", "cup", "special", "Softest landing in a group of three or more",
            softestGroup is null ? null : (softestGroup.LandedAt ?? softestGroup.Date, softestGroup.To)));

        var led4 = landed.FirstOrDefault(r => r.YouLed && r.GroupPilots >= 4);
        list.Add(Once("leader", "Leader", "crown", "special", "Lead a group of four to the destination",
            led4 is null ? null : (led4.LandedAt ?? led4.Date, led4.To)));

        // LocalHour returns null when the touchdown time or longitude is missing, so such landings
        // can never earn this badge.
        var owl = landed.FirstOrDefault(r => LocalHour(r) is { } h && (h >= 22 || h < 5));
        list.Add(Once("nightOwl", "Night owl", "moon", "bronze", "Land between 22:00 and 05:00 at the airport",
            owl is null ? null : (owl.LandedAt ?? owl.Date, owl.To)));

        // Elevation and runway slope come from facts; an airport with no data returns null and
        // does not match.
        var high = landed.FirstOrDefault(r => facts.ElevationFt(r.To) is { } e && e > 8000);
        list.Add(Once("highAndHot", "High and hot", "mountain", "silver", "Land at an airport above 8,000 ft",
            high is null ? null : (high.LandedAt ?? high.Date, high.To)));

        var steep = landed.FirstOrDefault(r => facts.SteepestRunwayPct(r.To) is { } s && s > 5);
        list.Add(Once("uphill", "Uphill", "slope", "gold", "Land on a runway sloping more than 5%",
            steep is null ? null : (steep.LandedAt ?? steep.Date, steep.To)));

        // flown.Max would throw on an empty list, which is why an empty history short-circuits to
        // 0. The progress shows the best single flight, capped at five.
        int circuits = flown.Count == 0 ? 0 : flown.Max(r => r.TouchAndGoes);
        // This reads flown, so the matching flight may not have landed and its To may be blank.
        var cir = flown.FirstOrDefault(r => r.TouchAndGoes >= 5);
        list.Add(Once("circuits", "Circuits", "loop", "bronze", "Five touch-and-goes in one flight",
            cir is null ? null : (cir.LandedAt ?? cir.Date, cir.To), $"{Math.Min(circuits, 5)} of 5"));

        // Antarctica ("AN") and destinations with no country are left out; only the distinct count
        // is used, for the progress text.
        var continents = landed.Select(r => ContinentOf(r, countries)).Where(c => c.Length > 0 && c != "AN").Distinct().ToList();
        // `by` is the flight in which the SIXTH continent appeared, oldest first.
        FlightSummary? every = null;
        var seen = new HashSet<string>();
        foreach (var r in landed)
        {
            string c = ContinentOf(r, countries);
            // seen.Add is false for a repeat continent, so the count check runs only when a new
            // continent is added, and the loop stops at the sixth.
            if (c is { Length: > 0 } && c != "AN" && seen.Add(c) && seen.Count == 6)
            {
                every = r;
                break;
            }
        }
        list.Add(Once("everyContinent", "Every continent", "pin", "gold", "Land on all six inhabited continents",
            every is null ? null : (every.LandedAt ?? every.Date, every.To), $"{Math.Min(continents.Count, 6)} of 6"));

        // GroupBy keeps groups in order of first appearance and rows in list order within each
        // group, so this finds the earliest day with three landings. The day comes from Local,
        // which depends on the machine's time zone.
        var day3 = landed.GroupBy(r => Local(r.LandedAt ?? r.Date).Date).FirstOrDefault(g => g.Count() >= 3);
        // ElementAt(2) is that day's third landing, the one that completed the badge.
        list.Add(Once("longDay", "Long day", "sun", "bronze", "Three flights in one day",
            day3 is null ? null : (day3.ElementAt(2).LandedAt ?? day3.ElementAt(2).Date, day3.ElementAt(2).To),
            $"{Math.Min(landed.GroupBy(r => Local(r.LandedAt ?? r.Date).Date).Select(g => g.Count()).DefaultIfEmpty(0).Max(), 3)} of 3"));

        return list;
    }

    /// <summary>
    /// Badges newly earned or moved up a tier between two badge sets.
    /// </summary>
    public static IReadOnlyList<Badge> NewlyEarned(IReadOnlyList<Badge> before, IReadOnlyList<Badge> after)
    {
        // ToDictionary throws if two badges in before share an Id.
        var was = before.ToDictionary(b => b.Id, b => b.Tier);
        // A badge counts if it is earned now and either was absent before or had a different tier
        // string, so moving from bronze to silver is reported.
        return after.Where(b => b.Earned && (!was.TryGetValue(b.Id, out string? t) || t != b.Tier)).ToList();
    }

    /// <summary>
    /// A blank type becomes "", which Firsts and WhenFirsts skip.
    /// </summary>
    private static string Type(FlightSummary r) => r.AircraftType.Length > 0 ? r.AircraftType.ToUpperInvariant() : "";

    // -----------------------------------------------------------------------
    // Geography and clocks.
    // -----------------------------------------------------------------------

    /// <summary>
    /// The destination's continent. Russia, Turkey, Kazakhstan, Egypt (the Sinai,
    /// <see cref="InSinai"/>) and Indonesia are split by the touchdown position.
    /// </summary>
    public static string ContinentOf(FlightSummary r, Countries countries)
    {
        // Without a known country there is no continent, and the function returns "".
        string cc = countries.Of(r.To) ?? "";
        if (cc.Length == 0)
            return "";
        string c = countries.Continent(cc);
        // Without touchdown coordinates, the country's single continent from countries is used as
        // is.
        if (r.ToLat is not { } lat || r.ToLon is not { } lon)
            return c;
        // For example, "RU" at longitude 37.6 gives "EU", at 135 gives "AS", and at -170, west of
        // the antimeridian, also gives "AS".
        return cc switch
        {
            "RU" => lon >= 60 || lon < -168 ? "AS" : "EU",
            "TR" => lon < 29 && lat > 40.7 ? "EU" : "AS",
            "KZ" => lon < 52 && lat > 46.5 ? "EU" : "AS",
            "EG" => InSinai(lat, lon) ? "AS" : "AF",
            "ID" => lon > 131 ? "OC" : "AS",
            _ => c,
        };
    }

    /// <summary>The point lies in the Sinai: east of the Suez line or of the Gulf of Suez shore.</summary>
    public static bool InSinai(double lat, double lon)
    {
        // Outside latitudes 27.7 to 31.4 the point is never treated as the Sinai.
        if (lat < 27.7 || lat > 31.4)
            return false;
        // North of the gulf's head a fixed longitude divides the two.
        if (lat >= 29.95)
            return lon > 32.34;
        // The Gulf of Suez shore, north to south.
        (double Lat, double Lon)[] shore =
        [
            (29.95, 32.56), (29.2, 32.75), (28.5, 33.2), (27.9, 33.7), (27.7, 33.95),
        ];
        // Each step checks one stretch of shore between two listed points, from north to south.
        for (int i = 0; i < shore.Length - 1; i++)
        {
            var (aLat, aLon) = shore[i];
            var (bLat, bLon) = shore[i + 1];
            // The boundary longitude is found by straight-line interpolation. At latitude 29.575,
            // halfway between 29.95 and 29.2, it is 32.655, so longitude 32.7 counts as the Sinai.
            if (lat <= aLat && lat >= bLat)
                return lon > aLon + (aLat - lat) / (aLat - bLat) * (bLon - aLon);
        }
        return false;
    }

    /// <summary>The solar clock at the destination: UTC shifted by longitude/15.</summary>
    public static int? LocalHour(FlightSummary r)
    {
        // The hour is read from LandedAt's time of day as stored, whatever its Kind.
        if (r.LandedAt is not { } utc || r.ToLon is not { } lon)
            return null;
        // Adding 24 and taking the remainder again keeps negative sums in range. For example,
        // 02:00 at longitude -90 gives -4, then 20; 20:30 at longitude 45 gives 23.5, then 23.
        return (int)Math.Floor(((utc.TimeOfDay.TotalHours + lon / 15) % 24 + 24) % 24);
    }

    /// <summary>
    /// Only UTC-kind values are converted to this machine's local time; Local and Unspecified
    /// values are returned unchanged.
    /// </summary>
    private static DateTime Local(DateTime d) =>
        d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;

    private static bool SoftestOfGroup(FlightSummary r, IReadOnlyList<FlightSummary> landed)
    {
        // With no fpm recorded for the other pilots, the group cannot be compared and the landing
        // does not qualify.
        if (r.OthersSoftestFpm is not { } best)
            return false;
        return r.Fpm is { } mine && mine <= best;
    }

    // -----------------------------------------------------------------------
    // Helpers.
    // -----------------------------------------------------------------------

    /// <summary>Distinct non-blank values, oldest occurrence first.</summary>
    private static List<string> Firsts(IReadOnlyList<string> values)
    {
        // Keeps the order of first appearance, so index n-1 is the nth distinct value.
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string value in values)
            if (value.Length > 0 && seen.Add(value))
                list.Add(value);
        return list;
    }

    /// <summary>The landing that reached the NTH item of a countable list - that landing's date.</summary>
    private static (DateTime, string)? When(IReadOnlyList<FlightSummary> rows, params int[] targets)
    {
        // Picks the highest target the count has reached. For example, 130 rows with targets 25,
        // 100 and 500 give 100, so the date comes from rows[99].
        int t = targets.Where(t => rows.Count >= t).DefaultIfEmpty(0).Max();
        if (t == 0)
            return null;
        // This assumes rows is sorted oldest first, so the landing at index t-1 is the one that
        // reached the count.
        var r = rows[t - 1];
        return (r.LandedAt ?? r.Date, r.To);
    }

    private static (DateTime, string)? WhenFirsts(IReadOnlyList<FlightSummary> rows,
        IReadOnlyList<string> values, params int[] targets)
    {
        // values[i] must describe rows[i]; the loop stops at the shorter of the two lists.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var whenIdx = new Dictionary<int, int>();
        for (int i = 0; i < values.Count && i < rows.Count; i++)
        {
            if (values[i].Length == 0)
                continue;
            if (!seen.Add(values[i]))
                continue;
            // Records the row index at the moment the distinct count reaches each target. For
            // example, if the 25th new airport first appears at index 40, whenIdx[25] is 40.
            if (targets.Contains(seen.Count))
                whenIdx[seen.Count] = i;
        }
        // The highest target that was reached gives the date and place for the current tier.
        int t = targets.Where(whenIdx.ContainsKey).DefaultIfEmpty(0).Max();
        if (t == 0)
            return null;
        var r = rows[whenIdx[t]];
        return (r.LandedAt ?? r.Date, r.To);
    }

    private static Badge Tiered(string id, string name, string icon, string what, double value,
        string unit, double bronze, double silver, double gold, (DateTime, string)? earned,
        bool lower = false)
    {
        // The value is rounded to one decimal before the tiers are checked and before it is shown.
        var b0 = new Badge(id, name, icon, "", what, "", Math.Round(value, 1), unit, lower,
            [bronze, silver, gold], earned?.Item1, earned?.Item2 ?? "");
        string tier = "";
        double[] targets = [bronze, silver, gold];
        // The loop does not stop early, so the last target for which Reached holds sets the tier.
        for (int i = 0; i < targets.Length; i++)
            if (b0.Reached(targets[i]))
                tier = Tiers[i];
        // Detail needs the finished tier, so the badge is built first and then copied with Tier
        // and Detail set.
        return b0 with { Tier = tier, Detail = Detail(b0, tier, unit, lower) };
    }

    /// <summary>
    /// A once-only badge gets its tier and a value of 1 only when earned. Otherwise the detail
    /// shows the progress text, or "Not yet" when there is none.
    /// </summary>
    private static Badge Once(string id, string name, string icon, string tier, string what,
        (DateTime, string)? earned, string progress = "") =>
        new(id, name, icon, earned is null ? "" : tier, what,
            earned is (var d, var where) ? Where((d, where)) : progress.Length > 0 ? progress : "Not yet",
            earned is null ? 0 : 1, "", false, null, earned?.Item1, earned?.Item2 ?? "");

    /// <summary>The progress line under the badge.</summary>
    private static string Detail(Badge b, string tier, string unit, bool lower)
    {
        // For example, a Flights badge at 130 reaches bronze and silver, so Detail reads "130
        // flights of 500 for gold".
        string value = Num(b.Value) + (unit.Length > 0 ? " " + unit : "");
        if (tier.Length == 0)
        {
            // With no tier yet, the bronze target is shown as the goal, phrased as a limit to get
            // under for lower-is-better badges.
            double first = b.Targets[0];
            return lower ? $"{value} - {Num(first)} {unit} for bronze" : $"{value} of {Num(first)}";
        }
        int index = Array.IndexOf(Tiers, tier);
        // Gold is the last tier, so there is no next target to show.
        if (index == 2)
            return $"{value} - gold";
        double next = b.Targets[index + 1];
        return lower ? $"{value} - {Num(next)} {unit} for {Tiers[index + 1]}" : $"{value} of {Num(next)} for {Tiers[index + 1]}";
    }

    /// <summary>
    /// The month name and date follow the current culture, and the place is left off when it is
    /// blank.
    /// </summary>
    private static string Where((DateTime, string) e) =>
        e.Item2.Length > 0 ? $"{e.Item1:d MMM yyyy} · {e.Item2}" : e.Item1.ToString("d MMM yyyy");

    /// <summary>
    /// Values of 1000 or more are grouped and shown without decimals, so 1234.5 appears as "1,235";
    /// whole numbers show no decimal, and other values show one.
    /// </summary>
    private static string Num(double v) =>
        v >= 1000 ? v.ToString("#,0") : v.ToString(v % 1 == 0 ? "0" : "0.0");
}
