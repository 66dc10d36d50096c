/// Longitude arithmetic that does not break at the 180th meridian.
namespace ZensaVio.Shared;

internal static class LonWrap
{
/// <summary>a - b, folded to the nearest way round (-180..180).</summary>
public static double Diff(double a, double b)
{
double d = a - b;
if (d > 180 || d < -180)
{
// Example: Diff(170, -170) gives d = 340, Floor(520 / 360) = 1, so 340 - 360 = -20.
d -= 360 * Math.Floor((d + 180) / 360);
}
return d;
}

/// <summary>lon, folded into (-180..180].</summary>
public static double Wrap(double lon) => Diff(lon, 0);
}
