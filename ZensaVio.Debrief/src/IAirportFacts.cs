namespace ZensaVio.Debrief;

/// <summary>
/// Airport facts that debrief checks look up by ICAO code.
/// </summary>
public interface IAirportFacts
{
    /// <summary>The field's elevation in feet, or null when it is not
    /// known.</summary>
    int? ElevationFt(string icao);

    /// <summary>Whether the airport is handcrafted — true only on a
    /// confirmed match, false in every other case.</summary>
    bool Handcrafted(string icao);

    /// <summary>The steepest runway's gradient in percent, or null when
    /// there is no usable elevation data for the field.</summary>
    double? SteepestRunwayPct(string icao);
}
