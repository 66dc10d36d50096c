namespace ZensaVio.Shared;

// Longitude difference wrapped to ±180°, and a single longitude wrapped the same way.
internal static class LonWrap
{
    public static double Diff(double a, double b)
    {
        double d = a - b;
        // Only values outside ±180 are shifted; floor of (d+180)/360 picks the wrap count, so 190
        // becomes -170 and -190 becomes 170, while exactly ±180 is kept.
        if (d > 180 || d < -180) d -= 360 * Math.Floor((d + 180) / 360);
        return d;
    }

    /// <summary>
    /// Wrapping is the difference from zero, so 370 becomes 10.
    /// </summary>
    public static double Wrap(double lon) => Diff(lon, 0);
}

/// <summary>Airport identifier shape — 3 to 5 upper-case letters or digits.</summary>
internal static class AirportCode
{
    public const int Min = 3, Max = 5;

    public static bool Is(string? s)
    {
        if (s is null || s.Length is < 3 or > 5) return false;
        foreach (char c in s)
            if (!(c is (>= 'A' and <= 'Z') or (>= '0' and <= '9')))
                return false;
        return true;
    }

    /// <summary>Accepts lower case too — uppercases the value before calling <see cref="Is"/>.</summary>
    public static bool IsAnyCase(string? s) => s != null && Is(s.ToUpperInvariant());
}
