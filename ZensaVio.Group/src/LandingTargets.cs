using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVio.Group;

/// <summary>Landing targets laid down by the group's leader (pegged to 1000 ft past the threshold)</summary>
/// <param name="Id">Shared id of the target</param>
/// <param name="By">@Identity of the controller when one placed it</param>
public sealed record LandingTarget(string Id, string Icao, string End, double Lat, double Lon, double Hdg, string By);

/// <summary>Where landings are judged</summary>
public static class LandingTargetMath
{
	///<summary>one thousand feet past the threshold</summary>
	public const double InFt = 1000;
	///<summary>at or over this rate of descent is no landing (a crash)</summary>
	public const double MaxFpm = 600;
	/// <summary>A runway with both of its ends</summary>
	/// <param name="End1">End 1's runway designator (05L, 23R)</param>
	/// <param name="End2">End 2's runway designator (05L, 23R)</param>
	public readonly record struct Runway(double Lat1, double Lon1, double Lat2, double Lon2, string End1, string End2);

	///<summary>how long a round on a target lasts</summary>
	public static readonly TimeSpan For = TimeSpan.FromMinutes(10);
	///<summary>how close to a runway end a click has to be for a target to be placed</summary>
	public const double ReachNm = 3;

	///<summary>the target for <paramref name="icao"/>'s runway end nearest where the controller clicked, null when nothing is near enough</summary>
	/// <param name="runways">every runway at the airport</param>
	/// <param name="icao">the airport, upper-cased in the target</param>
	/// <param name="clickLat">where the controller clicked (degrees)</param>
	/// <param name="clickLon">where the controller clicked (degrees)</param>
	/// <returns>null for <b>nothing within 3nm</b> (a click in a village 5nm out isn't an airport), <b>too short a runway</b> for a landing to be judged on, or points that aren't real locations — it says <b>a target is there or not</b>, not <b>a target is there</b></returns>
	public static LandingTarget Place(string icao, double clickLat, double clickLon,
		IEnumerable<Runway> runways)
	{
		// Starting at infinity means the first finite distance always becomes the best.
		double best = double.PositiveInfinity;
		(double lat, double lon, double oLat, double oLon, string name)? end = null;
		foreach (var r in runways)
		{
			// A runway with any NaN or infinite coordinate is skipped. A NaN distance fails `d >=
			// best`, so without this check it would replace the best end.
			if (!Finite(r.Lat1, r.Lon1, r.Lat2, r.Lon2)) continue;
			// Each runway is tried from both ends. The opposite end goes along with each one, so
			// the chosen end knows which way the landing runs.
			foreach (var (lat, lon, oLat, oLon, name) in new[]
			{ (r.Lat1, r.Lon1, r.Lat2, r.Lon2, r.End1), (r.Lat2, r.Lon2, r.Lat1, r.Lon1, r.End2) })
			{
				// The distance runs from the click to this threshold, not to the runway's centre
				// line.
				var d = Nm(clickLat, clickLon, lat, lon);
				// The comparison is strict, so on an exact tie the end seen first is kept.
				if (d >= best) continue;                        // a click is near one end; ~ends, not ~strips
				best = d;
				end = (lat, lon, oLat, oLon, name);
			}
		}
		// no runway within 3nm = a click at a village/sea, not an airport — a target isn't everywhere
		if (end is null || best > ReachNm) return null;
		// This is the length of the whole runway, from the chosen threshold to the other one, in
		// feet.
		var ft = Nm(end.Value.lat, end.Value.lon, end.Value.oLat, end.Value.oLon) * FtNm;
		// Runways shorter than 300 ft get no target.
		if (ft < 300) return null;                              // a helipad/ruined strip: what's "1000 ft past the threshold" there?
		// The bearing from the chosen threshold toward the far one is the landing direction, and
		// it becomes the target's heading.
		var brg = Bearing(end.Value.lat, end.Value.lon, end.Value.oLat, end.Value.oLon);
		// The target sits 1000 ft down the runway, or halfway along if the runway is under 2000
		// ft, so it never passes the far threshold. For a 6000 ft runway, frac = 1000/6000 ≈
		// 0.167. For a 1500 ft runway, frac = 750/1500 = 0.5, which is the midpoint. Lat and lon
		// are interpolated in a straight line, which is close enough over a runway's length.
		var frac = Math.Min(InFt, ft / 2) / ft;                  // the other threshold, if it's under 2000 ft away
		// Id and By are left empty here and filled in later by TargetRound.SetId. A null end
		// designator becomes an empty string.
		return new LandingTarget("", icao.ToUpperInvariant(), end.Value.name ?? "",
			end.Value.lat + (end.Value.oLat - end.Value.lat) * frac,
			end.Value.lon + (end.Value.oLon - end.Value.lon) * frac,
			brg, "");
	}

	///<summary>how far an aircraft is from a target, in metres</summary>
	/// <param name="t">the target</param>
	/// <param name="lat">latitude (degrees)</param>
	/// <param name="lon">longitude (degrees)</param>
	public static double DistanceM(LandingTarget t, double lat, double lon) => Nm(t.Lat, t.Lon, lat, lon) * FtNm * MPerFt;

	///<summary>a landing counts at the target's airport with a finite rate of descent of at least 2.5 and under <see cref="MaxFpm"/> ft/min</summary>
	/// <param name="t">the target</param>
	/// <param name="landedIcao">what the pilot says he landed at</param>
	/// <param name="fpm">rate of descent, what he says he's doing</param>
	/// <returns>whether this landing counts.  These are controller strips we can't check like the civilian zones do (whether we're actually <b>on</b> the runway, heading the right way).  If a controller sets a target somewhere silly, that's the controller's call, not the Group's</returns>
	public static bool Counts(LandingTarget t, string landedIcao, double fpm) =>
		string.Equals(t.Icao, landedIcao, StringComparison.OrdinalIgnoreCase)
		&& double.IsFinite(fpm) && Math.Abs(fpm) >= 2.5 && Math.Abs(fpm) < MaxFpm;

	/// <summary>
	/// A single non-finite value makes the whole set non-finite.
	/// </summary>
	private static bool Finite(params double[] v) => v.All(double.IsFinite);

	///<summary>nm</summary>
	/// <param name="lat1">a point, degrees</param>
	/// <param name="lon1">a point, degrees</param>
	/// <param name="lat2">another point, degrees</param>
	/// <param name="lon2">another point, degrees</param>
	/// <returns>how far apart two points are (haversine), nm</returns>
	public static double Nm(double lat1, double lon1, double lat2, double lon2)
	{
		double r(double d) => d * Math.PI / 180;
		// This is sin² of half the angle.
		double h(double s) => Math.Sin(s * .5) * Math.Sin(s * .5);
		// `a` is the haversine term: sin² of half the latitude change, plus a cos·cos-weighted
		// sin² of half the longitude change. It stays within 0 to 1 for real points.
		var a = h(r(lat2 - lat1)) + Math.Cos(r(lat1)) * Math.Cos(r(lat2)) * h(r(lon2 - lon1));
		// 6880.13 nm is twice the mean Earth radius (2 × 3440.065 nm), so this equals R ×
		// 2·atan2(√a, √(1−a)). One degree of latitude comes out to about 60.04 nm.
		return 6880.13 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
	}
	///<summary>the compass bearing (deg)</summary>
	/// <param name="lat1">a point, degrees</param>
	/// <param name="lon1">a point, degrees</param>
	/// <param name="lat2">another point, degrees</param>
	/// <param name="lon2">another point, degrees</param>
	/// <returns>the initial bearing from the first point to the second, 0–360</returns>
	public static double Bearing(double lat1, double lon1, double lat2, double lon2)
	{
		double r(double d) => d * Math.PI / 180;
		// This is the east–west component of the initial course.
		var x = Math.Sin(r(lon2 - lon1)) * Math.Cos(r(lat2));
		// This is the north–south component of the initial course.
		var y = Math.Cos(r(lat1)) * Math.Sin(r(lat2)) - Math.Sin(r(lat1)) * Math.Cos(r(lat2)) * Math.Cos(r(lon2 - lon1));
		// Atan2 returns −180 to 180, so adding 360 and taking the remainder maps the result into 0
		// to 360. For example, −90 becomes 270 and 45 stays 45.
		return (Math.Atan2(x, y) * 180 / Math.PI + 360) % 360;
	}
	/// <summary>
	/// There are 6076.12 ft in a nautical mile, and a foot is exactly 0.3048 m. DistanceM chains
	/// the two conversions: nm → ft → m.
	/// </summary>
	private const double FtNm = 6076.12, MPerFt = .3048;
}

/// <summary>A round of a target: who's reached it, closest first</summary>
public sealed class TargetRound
{
	/// <summary>
	/// Names are matched ignoring case, so "Bob" and "bob" share one best distance. Ranked and
	/// PlaceOf use the same comparison.
	/// </summary>
	private readonly Dictionary<string, double> _best = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>the round's target</summary>
	public LandingTarget Target { get; private set; }
	///<summary>when the round is over (<see cref="LandingTargetMath.For"/> after it starts)</summary>
	public DateTime Until { get; }

	/// <summary>Sets the target's shared id and who placed it</summary>
	/// <param name="id">shared id</param>
	/// <param name="by">@Identity</param>
	public void SetId(string id, string by) => Target = Target with { Id = id, By = by };

	/// <summary>
	/// Until is given by the caller and is not derived from LandingTargetMath.For here.
	/// </summary>
	public TargetRound(LandingTarget target, DateTime until) { Target = target; Until = until; }
	///<summary>notes a pilot's distance when it beats his best of the round</summary>
	/// <param name="name">name</param>
	/// <param name="m">metres</param>
	/// <returns>whether <paramref name="m">m</paramref> is a new best for <paramref name="name">name</paramref></returns>
	public bool Note(string name, double m) { if (name.Length == 0 || !double.IsFinite(m) || m < 0 || _best.TryGetValue(name, out var b) && b <= m) return false; _best[name] = m; return true; }
	///<summary>everyone in the round, closest first (ties case-insensitively by name, since the order has to be the same every tick)</summary>
	public IReadOnlyList<(string, double)> Ranked() => _best.Select(kv => (kv.Key, kv.Value)).OrderBy(x => x.Value).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).ToList();
	///<summary>the first <paramref name="n"/> of the round, closest first</summary>
	/// <param name="n">count</param>
	public IReadOnlyList<(string, double)> Top(int n = 3) => Ranked().Take(n).ToList();
	///<summary>where a pilot is in the round (and how many it's had)</summary>
	/// <param name="name">name</param>
	/// <returns>the rank, 0 for not in it, and the number of pilots</returns>
	public (int, int) PlaceOf(string name) { var r = Ranked(); var i = r.ToList().FindIndex(x => string.Equals(x.Item1, name, StringComparison.OrdinalIgnoreCase)); return (i < 0 ? 0 : i + 1, r.Count); }
	///<summary>a pilot's best of the round, null for an unknown name</summary>
	/// <param name="name">name</param>
	public double? BestOf(string name) => _best.TryGetValue(name, out var b) ? b : null;
}

/// <summary>An aircraft's position, altitude, heading and speed</summary>
public readonly record struct OwnPosition(double Lat, double Lon, double Alt, double Hdg, double Spd);
///<summary>A ticket to resume (in case the Comm has to quit and join again)</summary>
public sealed class ResumeTicket
{
	///<summary>the code it was issued at</summary>
	[System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; set; } = "";
	///<summary>the session token</summary>
	[System.Text.Json.Serialization.JsonPropertyName("token")] public string Token { get; set; } = "";
	///<summary>the pilot PIN</summary>
	[System.Text.Json.Serialization.JsonPropertyName("pin")] public string Pin { get; set; } = "";
	///<summary>the pilot's name</summary>
	[System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
	///<summary>whether it's the session's leader's</summary>
	[System.Text.Json.Serialization.JsonPropertyName("leader")] public bool Leader { get; set; }
	///<summary>whether the aircraft was airborne</summary>
	[System.Text.Json.Serialization.JsonPropertyName("inFlight")] public bool InFlight { get; set; }
	///<summary>when it was issued</summary>
	[System.Text.Json.Serialization.JsonPropertyName("at")] public DateTime At { get; set; }
}

/// <summary>One airfield's departure news</summary>
/// <param name="Name">name</param>
/// <param name="Kind">kind of news</param>
/// <param name="Icao">airport</param>
/// <param name="Seq">sequence number</param>
/// <param name="Mine">whether it's the session's leader's posting</param>
public sealed record DepartureNews(string Name, string Kind, string Icao, long Seq, bool Mine);
///<summary>A leader's key to the session, to rejoin as the leader</summary>
public sealed class LeaderKey
{
	///<summary>the session's code</summary>
	[System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; set; } = "";
	///<summary>the leader's token</summary>
	[System.Text.Json.Serialization.JsonPropertyName("token")] public string Token { get; set; } = "";
	///<summary>when it was given</summary>
	[System.Text.Json.Serialization.JsonPropertyName("at")] public DateTime At { get; set; }
}
