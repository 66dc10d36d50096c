/*
 * Holds the recorder status and snapshot data shapes, small geographic and display helpers, and a
 * routine that finds cruise-profile marks in an altitude track. Geo turns coordinates into
 * great-circle distance and initial bearing, buckets descent rates and formats altitudes.
 * Profile.Marks walks time-ordered (T, altitude) samples, groups runs that stay within 500 ft,
 * joins nearby levels, and labels the results. All the logic is static and keeps no state.
 */
namespace ZensaVio.Debrief;

public sealed record RecorderStatus(
    bool Connected, string Stage, string Kind, string From, DateTime? Since,
    bool Held = false,
    DateTime? OffBlocks = null, DateTime? Takeoff = null, DateTime? Landed = null,
    bool Planned = false, double? FlownNm = null,
    string To = "", int? AirS = null, string AircraftType = "", double? Fpm = null);

public sealed class RecordingSnapshot
{
    public string Stage { get; set; } = "";
    public string Sim { get; set; } = "";
    public string Why { get; set; } = "";
    public FlightLog? Flight { get; set; }
    public DateTime AirborneSince { get; set; }
    public DateTime? TouchdownAt { get; set; }
    public int Bounces { get; set; }
    public bool RollingFine { get; set; }
    public DateTime? StoppedSince { get; set; }
    public double? StoppedFuelLb { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public DateTime At { get; set; }
    public DateTime SavedAt { get; set; }
    public DateTime Until { get; set; }
}

public static class Geo
{
    /// <summary>Great-circle distance in nautical miles.</summary>
    public static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        const double r = Math.PI / 180;
        double a = Math.Pow(Math.Sin((lat2 - lat1) * r / 2), 2) +
                   Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin((lon2 - lon1) * r / 2), 2);
        // Math.Min clamps rounding drift so Asin never sees a value above 1 and returns NaN for
        // near-antipodal points.
        return 2 * 3440.065 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>Initial bearing in degrees, 0-360.</summary>
    public static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        const double r = Math.PI / 180;
        double y = Math.Sin((lon2 - lon1) * r) * Math.Cos(lat2 * r);
        double x = Math.Cos(lat1 * r) * Math.Sin(lat2 * r) - Math.Sin(lat1 * r) * Math.Cos(lat2 * r) * Math.Cos((lon2 - lon1) * r);
        // Atan2 gives -180..180 degrees. Adding 360 and taking the remainder maps, for example,
        // -90 to 270.
        return (Math.Atan2(y, x) / r + 360) % 360;
    }

    /// <summary>Descent-band index: 0 smooth .. 3 hard.</summary>
    public static int Band(double fpm) => fpm < 150 ? 0 : fpm < 300 ? 1 : fpm < 500 ? 2 : 3;

    /// <summary>Displayed cruise level: a flight level at or above 18,000 ft, feet below.</summary>
    public static string Level(double ft)
    {
        // Below 18,000 ft the value rounds to the nearest 100 ft: 12,345 becomes "12,300 ft".
        if (ft < 18000) return (Math.Round(ft / 100) * 100).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " ft";
        // Rounds to whole thousands, then multiplies by 10: 35,400 ft gives 35, then 350, shown as
        // "FL350".
        int fl = (int)Math.Round(ft / 1000) * 10;
        return "FL" + fl.ToString("000", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>Top-of-climb, step and top-of-descent marks from the spans of the track
/// that were held level.</summary>
public static class Profile
{
    public sealed record Mark(double T, string Kind, double LevelFt);

    public static List<Mark> Marks(IReadOnlyList<(double T, double AltFt)> points)
    {
        var marks = new List<Mark>();
        // Fewer than three samples, or a highest altitude under 1,500 ft, yields no marks.
        if (points.Count < 3) return marks;

        double cruise = points.Max(p => p.AltFt);
        if (cruise < 1500) return marks;

        // (from, to, mid level) for each segment that held within 500 ft for at least
        // three minutes at half the highest altitude or above.
        var held = new List<(double From, double To, double Level)>();
        for (int i = 0; i < points.Count; i++)
        {
            int j = i;
            double lo = points[i].AltFt, hi = points[i].AltFt;
            // Grows the run while the spread between its lowest and highest sample stays within
            // 500 ft.
            while (j + 1 < points.Count)
            {
                double nlo = Math.Min(lo, points[j + 1].AltFt), nhi = Math.Max(hi, points[j + 1].AltFt);
                if (nhi - nlo > 500) break;
                lo = nlo; hi = nhi; j++;
            }
            double level = (lo + hi) / 2;

            if (points[j].T - points[i].T >= 180 && level >= cruise / 2)
            {
                // A span within 900 ft of the previous held level extends that span and keeps its
                // level. So 35,000 then 35,600 merge, while 35,000 then 37,000 become a step.
                if (held.Count > 0 && Math.Abs(held[^1].Level - level) < 900)
                    held[^1] = (held[^1].From, points[j].T, held[^1].Level);
                else
                    held.Add((points[i].T, points[j].T, level));
            }
            // The loop's i++ then starts the next scan just after this run, including after runs
            // that were rejected.
            i = j;
        }
        if (held.Count == 0) return marks;

        // The first held span starts the climb-out mark and the last one ends it. A single span
        // gives toc and tod at the same level.
        marks.Add(new Mark(held[0].From, "toc", held[0].Level));
        for (int k = 1; k < held.Count; k++)
            marks.Add(new Mark(held[k].From, "step", held[k].Level));
        marks.Add(new Mark(held[^1].To, "tod", held[^1].Level));
        return marks;
    }
}

/// <summary>
/// Earlier defaults to null rather than an empty list, so readers must check it before enumerating.
/// </summary>
public sealed record RecorderGroup(
    string Code, string Leader, IReadOnlyList<PilotLanding> Pilots,
    ChallengeRecord? Challenge = null, IReadOnlyList<ChallengeRecord>? Earlier = null);
