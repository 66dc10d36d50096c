namespace ZensaVio.Group;

// Whether a touchdown counts as a landing. The vertical speed at touchdown,
// in either direction, has to reach 2.5 fpm.
public static class LandingRule
{
    public const double MinFpm = 3.0;

    /// <summary>
    /// The 2.5 fpm threshold is written inline and is not MinFpm. A null or non-finite speed never
    /// counts.
    /// </summary>
    public static bool CountsAsLanding(double? fpm) => fpm is double v && double.IsFinite(v) && Math.Abs(v) >= 2.5;

    // The first thing wrong with a landing, or null when nothing is. Empty ICAO
    // is a touchdown away from an airport; touching down on water only counts
    // when the aircraft can land on water.
    public static string? NotALanding(string icao, double fpm, bool onWater = false, bool canLandOnWater = false)
    {
        if (string.IsNullOrEmpty(icao)) return "Touched down away from an airport";
        if (onWater && !canLandOnWater) return "Touched down on water near " + icao;
        // A non-finite speed fails this check and is reported as 0 fpm.
        if (!double.IsFinite(fpm) || Math.Abs(fpm) < 2.5) return "Touched down at " + (double.IsFinite(fpm) ? Math.Round(Math.Abs(fpm)) : 0) + " fpm at " + icao;
        return null;
    }
}
