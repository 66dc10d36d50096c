namespace ZensaVio.Dispatch;

/// <summary>One end of a runway: ident plus its true heading. <c>Approx</c> marks a heading that is not
/// stated exactly. <c>LengthFt</c>/<c>Surface</c> describe the whole strip. Elevations and coordinates of
/// this end and the opposite one give the slope.</summary>
public sealed record RunwayEnd(string Ident, int HeadingTrue, bool Approx, int? LengthFt, string? Surface,
    string? Opposite, int? ElevationFt = null, int? OppositeElevationFt = null,
    double? Lat = null, double? Lon = null, double? OppositeLat = null, double? OppositeLon = null)
{
    /// <summary>Average gradient in percent over the strip length (uniform grade assumed); null when a measurement is missing.</summary>
    public double? SlopePct => ElevationFt is { } a && OppositeElevationFt is { } b && LengthFt is { } len && len > 0
        ? Math.Round((b - a) * 100.0 / len, 1)
        : null;

    /// <summary>Both thresholds are placed, so the runway can be drawn end to end.</summary>
    public bool HasEnds => Lat is not null && Lon is not null && OppositeLat is not null && OppositeLon is not null;
}

/// <summary>Runway summary: both ends with their elevations, length, surface, slope and true headings.</summary>
public sealed record RunwayInfo(string Ends, int? LengthFt, string? Surface, string? LowEnd, int? LowFt,
    string? HighEnd, int? HighFt, double? SlopePct, int LowHeadingTrue = 0, int HighHeadingTrue = 0);
