/*
 * Immutable records carry simulator readings as plain data: touchdown, flight state, approach and
 * ILS data, landing conditions and an airport position.
 */
using System;

namespace ZensaVio.Sim;

/// <summary>Touchdown information.
/// <para><see cref="PitchDeg"/> / <see cref="AirborneS"/> default to NaN, <see cref="Surface"/>
/// defaults to -1 and <see cref="CanLandOnWater"/> to false unless they are set.</para></summary>
public readonly record struct SimLanding(
    double Fpm,
    double G,
    double Kias,
    double Lat,
    double Lon,
    DateTime At)
{
    public double PitchDeg { get; init; } = double.NaN;
    public double AirborneS { get; init; } = double.NaN;
    public int Surface { get; init; } = -1;
    public bool CanLandOnWater { get; init; }

    /// <summary>
    /// Depends on Surface alone, so it stays false while Surface keeps its default of -1, and it
    /// does not check CanLandOnWater.
    /// </summary>
    public bool OnWater => Surface == 2;
}

/// <summary>
/// WeightLb defaults to NaN when omitted, so test it with double.IsNaN, because NaN never compares
/// equal to itself.
/// </summary>
public readonly record struct SimFlight(
    double VsFpm,
    double GsKt,
    double FuelLb,
    double WindDir,
    double WindKt,
    bool OnGround,
    double WeightLb = double.NaN);

public readonly record struct SimApproach(
    double Kias,
    bool GearDown,
    double Flaps,
    double BankDeg,
    double TrackTrue,
    bool FixedGear = false);

public readonly record struct SimApproachIls(
    bool Loc,
    bool Gs,
    double CdiDots,
    double GsiDots,
    double GsAngle,
    int Nav);

public readonly record struct SimLandingConditions(
    int Surface,
    double VisibilityM,
    DateTime? SimUtc);

public sealed record SimAirport(string Icao, double Lat, double Lon);
