using System;

namespace ZensaVio.Shared;

/// <summary>Degrees of longitude, on a seam instead of across it.</summary>
/// <remarks>
/// 179 minus -179 is 358, and the way there is every degree in between. Nearly half the
/// world is east or west of 180, so anything that slides it a little either way gets
/// back the long way round and takes the rest with it. This is the one place that says
/// how far apart two longitudes are, so the world moves one way and they agree on it.
/// </remarks>
internal static class LonWrap
{
    /// <summary>
    /// The true difference between two longitudes, in -180..180: the shortest way
    /// round, and the right direction round.
    /// </summary>
    public static double Diff(double a, double b)
    {
        var d = a - b;
        // Only out-of-range values are shifted. Diff(179, -179) gives 358, which becomes 358 - 360
        // = -2. Exactly 180 or -180 stays as it is.
        if (d is > 180d or < -180d) d -= 360d * Math.Floor((d + 180d) / 360d);
        return d;
    }

    /// <summary>A longitude, kept in -180..180.</summary>
    public static double Wrap(double lon) => Diff(lon, 0d);
}
