/*
 * Plain mutable data holders with no behaviour of their own. Strings default to empty, lists start
 * as empty lists, and a nullable number means the value is unknown. PlanSnapshot embeds two Place
 * objects. GroupSnapshot links an optional ChallengeRecord to a list of PilotLanding entries.
 */
using System.Collections.Generic;

namespace ZensaVio.Debrief;

/// <summary>
/// Fields are nullable where a value may be unknown: null means "unknown",
/// never zero.
/// </summary>
public sealed class Place
{
    public string Icao { get; set; } = "";
    public string Name { get; set; } = "";
    public double? Lat { get; set; }
    public double? Lon { get; set; }
}

public sealed class LandingRecord
{
    public System.DateTime At { get; set; }
    public string Icao { get; set; } = "";
    public string Runway { get; set; } = "";
    public double? Fpm { get; set; }
    public double? G { get; set; }
    public double? Kias { get; set; }
    /// <summary>
    /// Unlike the nullable fields around them, Lat, Lon and HeadingTrue are plain doubles, so a
    /// record that never set them reads 0 rather than null.
    /// </summary>
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double HeadingTrue { get; set; }
    public double? WindDir { get; set; }
    public double? WindKt { get; set; }
    /// <summary>
    /// Bounces defaults to 0 and cannot express "unknown", unlike Fpm or G.
    /// </summary>
    public int Bounces { get; set; }
    public double? BankDeg { get; set; }
    public double? TrackTrue { get; set; }
    public double? PitchDeg { get; set; }
    public double? IlsAngle { get; set; }
    public int? Surface { get; set; }
    public double? VisibilityM { get; set; }
    public System.DateTime? SimUtc { get; set; }
    /// <summary>Vertical-speed samples, oldest first, [secondsAgo, fpm].</summary>
    public List<double[]> Vs { get; set; } = new();
    /// <summary>Approach tail, oldest first, [secondsAgo, lat, lon, altFt].</summary>
    public List<double[]> Approach { get; set; } = new();
    /// <summary>
    /// Like Vs and Approach, each entry is a raw double array. The element order is a convention
    /// between writer and reader that the type does not check.
    /// </summary>
    public List<double[]> Ils { get; set; } = new();
}

/// <summary>Everything the canvas/PDF pages need from the OFP + debrief payload.</summary>
public sealed class PlanSnapshot
{
    public string Source { get; set; } = "";
    public string Flight { get; set; } = "";
    public string AircraftType { get; set; } = "";
    public string Reg { get; set; } = "";
    /// <summary>
    /// Origin and Destination start as empty Place instances, not null, so their fields can be read
    /// without a null check. Unknown coordinates still stay null inside them.
    /// </summary>
    public Place Origin { get; set; } = new();
    public Place Destination { get; set; } = new();
    public string OriginRunway { get; set; } = "";
    public string DestinationRunway { get; set; } = "";
    public int? DestinationRunwayHeading { get; set; }
    public int? CruiseFt { get; set; }
    public int? BlockS { get; set; }
    public int? AirS { get; set; }
    public System.DateTime? Out { get; set; }
    public System.DateTime? Off { get; set; }
    public System.DateTime? On { get; set; }
    public System.DateTime? In { get; set; }
    public int? FuelBlock { get; set; }
    public int? FuelTrip { get; set; }
    public int? RouteNm { get; set; }
    public int? Payload { get; set; }
    public int? Zfw { get; set; }
    public int? Tow { get; set; }
    public int? MaxTow { get; set; }
    public int? MaxLdw { get; set; }
    /// <summary>
    /// Units is the only string here with a non-empty default.
    /// </summary>
    public string Units { get; set; } = "kg";
    /// <summary>[lon, lat, altFt] route polyline.</summary>
    public List<double[]> Route { get; set; } = new();
    /// <summary>
    /// The list itself starts empty, but its individual entries may be null.
    /// </summary>
    public List<string?> RouteIds { get; set; } = new();
    /// <summary>[distNm, altFt] vertical profile.</summary>
    public List<double[]> Profile { get; set; } = new();
    public int? AvgWindComp { get; set; }
    public int? AvgWindDir { get; set; }
    public int? AvgWindKt { get; set; }
    public int? DestWindDir { get; set; }
    public int? DestWindKt { get; set; }
    public int? DestGustKt { get; set; }
}

public sealed class GroupSnapshot
{
    public string Code { get; set; } = "";
    public string Leader { get; set; } = "";
    /// <summary>
    /// Challenge is the only reference property in GroupSnapshot that can be null, so it must be
    /// checked before use.
    /// </summary>
    public ChallengeRecord? Challenge { get; set; }
    public List<PilotLanding> Pilots { get; set; } = new();
}

public sealed class ChallengePlace
{
    /// <summary>
    /// Place is a plain int that defaults to 0, while Points, Ms, Bms and ParKt are nullable and
    /// may be absent.
    /// </summary>
    public int Place { get; set; }
    public bool IsYou { get; set; }
    public string Name { get; set; } = "";
    public string State { get; set; } = "";
    public int? Points { get; set; }
    public long? Ms { get; set; }
    public long? Bms { get; set; }
    public int? ParKt { get; set; }
    public string Why { get; set; } = "";
}

public sealed class PilotLanding
{
    public bool IsYou { get; set; }
    public string Name { get; set; } = "";
    public string Icao { get; set; } = "";
    public double? Fpm { get; set; }
    public double? G { get; set; }
    public System.DateTime? At { get; set; }
    public int? Score { get; set; }
    /// <summary>
    /// KudosFrom is nullable, unlike the other lists, which start empty. A null list and an empty
    /// list are therefore distinct states.
    /// </summary>
    public List<string>? KudosFrom { get; set; }
}
