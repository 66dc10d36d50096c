using System.Collections.Generic;

namespace ZensaVio.Sim;

/// <summary>Sim-side readout of one runway at an airport.</summary>
public sealed record AirportRunwayFacts(
    string Primary,
    string Secondary,
    double WidthM,
    double CircuitM,
    double PapiPrimary,
    double PapiSecondary,
    double ThresholdPrimaryM,
    double ThresholdSecondaryM);

/// <summary>
/// Sim-side readout of one airport. Distances and heights are in metres, as on each runway, and
/// each runway holds both of its ends.
/// </summary>
public sealed record SimAirportFacts(
    string Icao,
    double ElevationM,
    double TransitionM,
    int Stands,
    int Jetways,
    IReadOnlyList<AirportFrequency> Frequencies,
    IReadOnlyList<int> Approaches,
    IReadOnlyList<AirportRunwayFacts> Runways);

/// <summary>One of an airport's radio frequencies: the sim's frequency type, its MHz and its name.</summary>
public sealed record AirportFrequency(int Type, double Mhz, string Name);
