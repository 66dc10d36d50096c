using ZensaVio.Debrief;

namespace ZensaVio.Tests.Debrief;

/// <summary>The sample flights as if they had been flown: real, plausible logs to test with.</summary>
static class Flown
{
    public static readonly DateTime Now = new(2025, 6, 15, 12, 0, 0, DateTimeKind.Utc);

    public static List<FlightLog> All() =>
        SampleFlights.Make(Now, "Ann").Select(f => { f.Sample = false; return f; }).ToList();

    /// <summary>The runway a landing was made on: from 1,500 ft short of the touchdown along its
    /// heading to two miles beyond.</summary>
    public static RunwayGeo Runway(LandingRecord l)
    {
        (double, double) Off(double nm)
        {
            var b = l.HeadingTrue * Math.PI / 180;
            return (l.Lat + nm / 60 * Math.Cos(b), l.Lon + nm / 60 * Math.Sin(b) / Math.Cos(l.Lat * Math.PI / 180));
        }
        var (lat1, lon1) = Off(-0.25);
        var (lat2, lon2) = Off(2);
        return new RunwayGeo(lat1, lon1, lat2, lon2);
    }
}
