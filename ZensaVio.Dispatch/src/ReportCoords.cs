namespace ZensaVio.Dispatch;

/// <summary>Where a report is made from, and how far it is to fly from there to another place.</summary>
public readonly record struct ReportCoords(double Lat, double Lon)
{
    /// <summary>The great-circle distance to the place, in nautical miles and kilometres.</summary>
    public (double Nm, double Km) Fly(double lat, double lon)
    {
        var nm = AirportWeather.Nm(Lat, Lon, lat, lon);
        return (nm, nm * 1.852);
    }
}
