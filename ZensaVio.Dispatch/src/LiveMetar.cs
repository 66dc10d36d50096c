namespace ZensaVio.Dispatch;

using System;
using System.Text.Json.Serialization;

/// <summary>The live METAR at an airport: raw text, the serving station and its observation time.</summary>
/// <param name="Raw">raw METAR report text</param>
/// <param name="Station">serving station ICAO (may be a station other than the asked airport)</param>
/// <param name="StationName">station location name</param>
/// <param name="DistanceNm">distance from the asked airport to the serving station, nm</param>
/// <param name="ObservedUtc">observation time, UTC</param>
public sealed record LiveMetar(string Raw, string Station, string StationName, double DistanceNm, DateTime ObservedUtc);
