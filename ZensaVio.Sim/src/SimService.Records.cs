/*
 * Defines the shapes of data passed to and from the sim: nested command records handed to the
 * Outgoing base with a short description, a mutable holder that gathers runways for one request,
 * object-kind constants, and public input-event and position values.
 */
using System;
using System.Collections.Generic;

namespace ZensaVio.Sim;

public sealed partial class SimService : IDisposable
{
    public static class ObjectKind { public const int All = 1, Aircraft = 2, Helicopter = 3, Boat = 4, Ground = 5, HotAirBalloon = 6, Animal = 7; }

    private sealed record ObjectEventCmd(uint Id, string Name, uint Data) : Outgoing("a sim event send")
    {
        public uint Id { get; init; } = Id;
        public string Name { get; init; } = Name;
        public uint Data { get; init; } = Data;
        public void Deconstruct(out uint Id, out string Name, out uint Data) { Id = this.Id; Name = this.Name; Data = this.Data; }
    }

    /// <summary>
    /// Done is called with the list of nearby objects found for the given kind and radius.
    /// </summary>
    private sealed record ScanObjectsCmd(int Kind, uint RadiusMetres, Action<IReadOnlyList<SimNearbyObject>> Done) : Outgoing("scan of objects nearby")
    {
        public int Kind { get; init; } = Kind;
        public uint RadiusMetres { get; init; } = RadiusMetres;
        public Action<IReadOnlyList<SimNearbyObject>> Done { get; init; } = Done;
        public void Deconstruct(out int Kind, out uint RadiusMetres, out Action<IReadOnlyList<SimNearbyObject>> Done) { Kind = this.Kind; RadiusMetres = this.RadiusMetres; Done = this.Done; }
    }

    private sealed class RunwaysBuild
    {
        public uint Request;
        /// <summary>
        /// Starts as an empty string, so it is never null before it is assigned.
        /// </summary>
        public string Icao = "";
        public readonly List<SimRunway> Found = new List<SimRunway>();
    }
}

public sealed record SimInputEvent(string Name, ulong Hash);

/// <summary>
/// Agl and IndAlt stay NaN when not supplied, so test them with double.IsNaN, because NaN never
/// compares equal to itself.
/// </summary>
public readonly record struct SimPosition(
    double Lat, double Lon, double Alt, double Hdg, double Spd,
    double Agl = double.NaN, double IndAlt = double.NaN);
