using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.Shared
{
    /// <summary>
    /// Shortest signed longitude difference, wrapped into [-180, 180]. The antimeridian is a
    /// seam, so 179 → −179 is +2° of motion across it, not −358°.
    /// </summary>
    internal static class LonWrap
    {
        public static double Diff(double a, double b)
        {
            // Only out-of-range values are shifted, so exactly ±180 pass unchanged. For example,
            // 179 − (−179) = 358 becomes 358 − 360·floor(538/360) = −2.
            double d = a - b; if (d > 180.0 || d < -180.0) d -= 360.0 * Math.Floor((d + 180.0) / 360.0); return d;
        }

        /// <summary>Wrap a longitude into [-180, 180].</summary>
        public static double Wrap(double lon) => Diff(lon, 0.0);
    }
}
