using ZensaVio.Debrief;
using ZensaVio.Shared;

namespace ZensaVio.App.Modules;

/// Planned fuel on board at a point of the route.
public sealed record PlanFuelPoint(double Lat, double Lon, double Fuel);

/// A plan as much as the checks need: the aircraft it was filed for, where the
/// leg starts, its units, the planned fuel along the route and its top of descent.
public sealed record PlanForChecks(
    string? Type, string? FromIcao, double? FromLat, double? FromLon, string Units,
    IReadOnlyList<PlanFuelPoint> Fuel, (double Lat, double Lon)? Tod = null);

/// Checks of the flight against its plan: the aircraft, the departure airport
/// and the fuel on board, plus the spoken landing words.
public static class PlanChecks
{
    /// How far from the filed departure airport the aircraft may be before it
    /// counts as somewhere else, in nm.
    public const double DepartureNm = 10;
    /// How far from the plan's nearest route stretch the aircraft can be before
    /// the planned fuel stops belonging to it, in nm.
    public const double OffRouteNm = 50;
    /// 5% short of plan, before it's said out loud.
    public const double ShortBy = 0.05;
    public const double KgToLb = 2.20462;

    /// The airframe family a type belongs to, from the table below. A type not
    /// in it falls back to its first three letters. Case-insensitive.
    public static string Family(string? type)
    {
        type = (type ?? "").Trim().ToUpperInvariant();
        foreach (var (family, types) in Families)
            if (types.Contains(type)) return family;
        // Example: "DH8D" is in no family and falls back to "DH8"; a blank type stays blank.
        return type.Length <= 3 ? type : type[..3];
    }

    private static readonly (string family, string[] types)[] Families =
    [
        ("A320", ["A318", "A319", "A320", "A321", "A19N", "A20N", "A21N"]),
        ("A330", ["A332", "A333", "A338", "A339"]),
        ("A350", ["A359", "A35K"]),
        ("A340", ["A342", "A343", "A345", "A346"]),
        ("B737", ["B736", "B737", "B738", "B739", "B37M", "B38M", "B39M", "B3XM"]),
        ("B747", ["B741", "B742", "B743", "B744", "B748", "B74F", "B74S"]),
        ("B777", ["B772", "B773", "B77L", "B77W", "B778", "B779"]),
        ("B787", ["B788", "B789", "B78X"]),
        ("CRJ", ["CRJ2", "CRJ7", "CRJ9", "CRJX"]),
        ("E170", ["E170", "E175", "E190", "E195", "E290", "E295"]),
        ("ATR", ["AT43", "AT45", "AT46", "AT72", "AT73", "AT75", "AT76"]),
    ];

    /// "Your plan is X; you're Y" when the filed type names a different airframe
    /// family to the one flown, or (with the origin known) when the aircraft is
    /// more than DepartureNm from the filed departure airport. One sentence
    /// covering whichever differ, and null when neither does. `hereIcao` is the
    /// nearest airport's ID, if any; without it the phrase reads "somewhere else".
    public static string? Mismatch(PlanForChecks plan, string? flownType, double lat, double lon, string? hereIcao)
    {
        // Chooses "an" by the first letter as spoken, so "A320" reads "an A320" and "B737" reads
        // "a B737".
        string An(string m) => m.Length > 0 && "AEFHILMNORSX".Contains(m[0]) ? "an " + m : "a " + m;
        var filed = (plan.Type ?? "").Trim().ToUpperInvariant();
        var flying = (flownType ?? "").Trim().ToUpperInvariant();
        // Types shorter than three characters are too vague to compare, so a missing type never
        // reports a mismatch.
        var aircraftDiffers = filed.Length >= 3 && flying.Length >= 3 && Family(filed) != Family(flying);
        bool originDiffers = plan.FromLat is { } fl && plan.FromLon is { } fo &&
                             double.IsFinite(lat) && double.IsFinite(lon) &&
                             Geo.Nm(lat, lon, fl, fo) > DepartureNm;
        if (!aircraftDiffers && !originDiffers) return null;
        // A space sits before the place only when an airframe phrase ran just
        // before it.
        string title = (aircraftDiffers ? An(filed) : "") + (originDiffers ? (aircraftDiffers ? " " : "") + "from " + plan.FromIcao! : "");
        var home = originDiffers ? (hereIcao is { Length: > 0 } h ? "at " + h : "somewhere else") : "";
        string actually = (aircraftDiffers ? "in " + An(flying) : "") + (originDiffers ? (aircraftDiffers ? " " : "") + home : "");
        return $"Your plan is {title}; you're {actually}";
    }

    /// Planned fuel on board at the aircraft's position: where it lies on the
    /// nearest stretch of the filed route, between the fixes that bracket it.
    /// NaN when the flight is not on its filed route (more than OffRouteNm off
    /// every stretch).
    public static double PlannedFuelAt(IReadOnlyList<PlanFuelPoint> pts, double lat, double lon)
    {
        if (pts.Count < 2 || !double.IsFinite(lat) || !double.IsFinite(lon)) return double.NaN;
        double cosLat = Math.Cos(lat * Math.PI / 180);
        double best = double.PositiveInfinity, bestFuel = double.NaN;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var (lat0, lon0, f0) = pts[i];
            var (lat1, lon1, f1) = pts[i + 1];
            // Nm in a flat plane at this latitude, so "nearest stretch" means
            // nearest stretch.
            double ax = LonWrap.Diff(lon0, lon) * cosLat * 60, ay = (lat0 - lat) * 60;
            double bx = LonWrap.Diff(lon1, lon) * cosLat * 60, by = (lat1 - lat) * 60;
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            // tt is the fraction along the stretch of the closest point, clamped to the ends; a
            // zero-length stretch uses its first fix.
            double tt = len2 < 1e-9 ? 0 : Math.Clamp(-(ax * dx + ay * dy) / len2, 0, 1);
            double cx = ax + tt * dx, cy = ay + tt * dy;  // closest point: aircraft→there
            double off = Math.Sqrt(cx * cx + cy * cy);
            // Fuel is interpolated by that same fraction: halfway from 10,000 to 8,000 gives
            // 9,000.
            if (off < best) { best = off; bestFuel = f0 + tt * (f1 - f0); }
        }
        // Even the nearest stretch must lie within OffRouteNm, otherwise there is no planned
        // figure.
        return best <= OffRouteNm ? bestFuel : double.NaN;
    }

    /// The callout line when the aircraft holds ShortBy less than plan says it
    /// should at this point, in the plan's own units; null otherwise. `fuelLb`
    /// is ownship fuel in pounds, as the sim reports it.
    public static string? FuelShort(PlanForChecks plan, double fuelLb, double lat, double lon)
    {
        if (plan.Fuel.Count < 2 || !double.IsFinite(fuelLb) || fuelLb <= 0) return null;
        double planned = PlannedFuelAt(plan.Fuel, lat, lon);
        if (!double.IsFinite(planned) || planned <= 0) return null;

        // Any unit besides "lb" is treated as kilograms.
        bool toKg = plan.Units != "lb";
        double onboard = toKg ? fuelLb / KgToLb : fuelLb;
        // Example: 9,000 planned leaves the callout silent at 8,550 or more on board.
        if (onboard >= planned * (1 - ShortBy)) return null;

        double pct = Math.Round((planned - onboard) / planned * 100);
        string u = toKg ? "kg" : "lb";
        return $"FUEL {pct:0}% UNDER PLAN  ·  {onboard:#,0} {u} on board, {planned:#,0} {u} planned here";
    }

    private static readonly string[] Words = ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"];

    /// The landing words: vertical speed as the landing rate without its sign
    /// ("one four one" for 141 fpm), then the score when there is one
    /// ("one four one, score two five"). Digit by digit, so every voice reads
    /// the same digits.
    public static string SpokenLanding(double fpm, int? score)
    {
        // Absolute value first, so a negative score never yields a '-' that would index outside
        // Words.
        string Digits(int n) => string.Join(" ", Math.Abs(n).ToString(System.Globalization.CultureInfo.InvariantCulture)
            .Select(c => Words[c - '0']));
        // The sign is dropped, so a descent of -141 fpm reads "one four one".
        string spoken = Digits((int)Math.Round(Math.Abs(fpm)));
        return score is { } s ? spoken + ", score " + Digits(s) : spoken;
    }
}
