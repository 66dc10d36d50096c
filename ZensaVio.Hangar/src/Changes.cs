/*
 * Positional records that only carry data, with value equality and no logic of their own.
 */
using System.Collections.Generic;

namespace ZensaVio.Hangar;
public sealed record Changes(int On, int Off, int Plan);
public sealed record PlanView(string Title, string Source, IReadOnlyList<PlanStop> Airports, IReadOnlyList<double[]> Route, int Along);
public sealed record PlanStop(string Icao, double? Lat, double? Lon, string Status, string Addon);
/// <summary>
/// Each parameter after Count has a default, so a row needs only a name and count; Items and
/// OffNames then stay null.
/// </summary>
public sealed record SetRow(string Name, int Count, IReadOnlyList<SetItem>? Items = null,
    bool Matches = false, int TurnsOn = 0, int TurnsOff = 0, IReadOnlyList<string>? OffNames = null,
    bool On = false, string State = "off", string Note = "");
public sealed record SetItem(string Name, string Title, string Kind, bool On, bool Here);
