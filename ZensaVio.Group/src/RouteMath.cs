using System.Text.RegularExpressions;

namespace ZensaVio.Group;

/// <summary>A plan waypoint resolved against the current aircraft position.</summary>
/// <param name="Name">Waypoint name as entered (uppercased) or <c>POS</c> for the own position.</param>
/// <param name="Lat">Latitude, signed, degrees.</param>
/// <param name="Lon">Longitude, signed, degrees.</param>
/// <param name="CumDist">Great-circle distance to this waypoint along the route, nautical miles.</param>
internal readonly record struct RoutePoint(string Name, double Lat, double Lon, double CumDist);

/// <summary>A peer's last advertised position as the member sees it.</summary>
internal sealed class PeerPosition
{
	/// <summary>Group callsign.</summary>
	public string Name = "";

	/// <summary>Latitude, signed, degrees.</summary>
	public double Lat;

	/// <summary>Longitude, signed, degrees.</summary>
	public double Lon;

	/// <summary>Altitude, feet.</summary>
	public double Alt;

	/// <summary>Heading, true north.</summary>
	public double Hdg;

	/// <summary>Speed, knots.</summary>
	public double Spd;

	/// <summary>Whether the peer is the group's leader.</summary>
	public bool IsLeader;

	/// <summary>Local tick count of receipt.</summary>
	public long AtMs;

	/// <summary>Whether the row has gone stale.</summary>
	public bool Stale;

	/// <summary>Kind of aircraft the peer reports.</summary>
	public string Kind = "";

	/// <summary>Aircraft title of the peer.</summary>
	public string AcType = "";
}

/// <summary>
/// Pure geometry for the route HUD: project every aircraft onto the plan as a 0-100 % fraction of
/// leg-weighted travel, and pick the followed peer's nav data.
/// </summary>
internal static class RouteMath
{
	/// <summary>Earth radius nautical miles.</summary>
	public const double EarthRadiusNm = 3440.065;

	// Radian to degree conversion factor.
	private const double Rad = Math.PI / 180d;

	/// <summary>
	/// Great-circle distance nautical miles between two <c>Lat,Lon</c> degree points.
	/// </summary>
	public static double Haversine(double lat1, double lon1, double lat2, double lon2)
	{
		double dLat = (lat2 - lat1) * Rad;
		double dLon = (lon2 - lon1) * Rad;
		double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
			Math.Cos(lat1 * Rad) * Math.Cos(lat2 * Rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
		// The atan2 form of the haversine keeps precision for very close and near-antipodal
		// points. The value a stays within 0-1 for valid latitudes.
		return 2 * EarthRadiusNm * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
	}

	/// <summary>Initial true-north bearing degrees from point one to point two.</summary>
	public static double Bearing(double lat1, double lon1, double lat2, double lon2)
	{
		double dLon = (lon2 - lon1) * Rad;
		double y = Math.Sin(dLon) * Math.Cos(lat2 * Rad);
		double x = Math.Cos(lat1 * Rad) * Math.Sin(lat2 * Rad) -
			Math.Sin(lat1 * Rad) * Math.Cos(lat2 * Rad) * Math.Cos(dLon);
		// Atan2 returns -180 to 180. Adding 360 before the modulo maps the result to 0-360, so -90
		// becomes 270.
		return (Math.Atan2(y, x) / Rad + 360) % 360;
	}

	/// <summary>
	/// Waypoint names for a manoeuvre: <c>DEP</c>/<c>ARR</c> when fewer than two names are entered, the
	/// entered list otherwise.
	/// </summary>
	public static string[] WaypointNames(IReadOnlyList<string> plan) =>
		plan.Count < 2 ? ["DEP", "ARR"] : plan.ToArray();

	/// <summary>Strip label count target.</summary>
	public const int StripLabels = 12;

	/// <summary>How close is considered to be on a leg.</summary>
	public const double TieNm = 1d;

	/// <summary>Dictionary key for the local player.</summary>
	public const string OwnKey = "\u0001own";

	/// <summary>How far ahead (NM) we are willing to look to find a better leg than the last known one.</summary>
	public const double ForwardNm = 8d;

	/// <summary>Retreat allowance along the strip for out-and-back routes.</summary>
	public const double BackSlack = 0.03;

	/// <summary>
	/// Strip labels and positions for a path of airports whose endpoints match the plan's.
	/// </summary>
	/// <param name="path">The airport route.</param>
	/// <param name="plan">Waypoint names from the dialog.</param>
	/// <param name="waypoints">Whether filler labels may be added up to <see cref="StripLabels"/>.</param>
	internal static (string[] names, double[] pos, List<RoutePoint> route, double total, string[] names2, double[] pos2, bool[] planned)? PathStrip(
		IReadOnlyList<AirportFix> path, IReadOnlyList<string> plan, bool waypoints = true)
	{
		// bail out if there are not enough path vertices or plan waypoints, or the endpoints differ
		if (path.Count < 2 || plan.Count < 2 || !path[0].Icao.Equals(plan[0], StringComparison.OrdinalIgnoreCase) || !path[^1].Icao.Equals(plan[^1], StringComparison.OrdinalIgnoreCase))
			return null;

		// make name labels for the airports along the path
		List<string> names = StripNames([.. path.Select(p => p.Icao)], plan);

		// building the full path
		List<RoutePoint> route = new(path.Count);
		// The first vertex stays at 0. Each later vertex adds only its own leg, so CumDist never
		// decreases along the path.
		double cum = 0;
		for (int i = 0; i < path.Count; i++)
		{
			if (i > 0)
				cum += Haversine(path[i - 1].Lat, path[i - 1].Lon, path[i].Lat, path[i].Lon);
			route.Add(new(names[i], path[i].Lat, path[i].Lon, cum));
		}

		// bail out on a path of zero length
		if (cum <= 0)
			return null;

		// The endpoints are always shown
		var keep = new SortedSet<int> { 0, path.Count - 1 };

		// Vertices named in the plan
		for (int i = 1; i < path.Count - 1; i++)
			if (plan.Any(c => Eq(c, path[i].Icao)))
				keep.Add(i);

		// Filler, if we have allowance, up to the label count
		List<int> free = [.. Enumerable.Range(1, path.Count - 2).Where(i => !keep.Contains(i))];
		// When more than StripLabels points are already kept, extra is negative. The loop then
		// runs zero times and no filler is added.
		int extra = waypoints ? StripLabels - keep.Count : 0;
		if (extra >= free.Count)
			free.ForEach(i => keep.Add(i));
		else
			// Even fillers
			for (int k = 0; k < extra; k++)
				keep.Add(free[(int)((k + 0.5) * free.Count / extra)]);

		// One source of truth for labels and the dots
		int[] vis = [.. keep];
		int[] all = [.. Enumerable.Range(0, path.Count)];
		// Every position maps cumulative distance into 0.05-0.95. On a 100 NM route, a vertex at
		// 25 NM sits at 0.05 + 0.25 × 0.9 = 0.275. The second set covers every vertex, while the
		// first covers only the kept ones.
		return ([.. vis.Select(i => names[i])], [.. vis.Select(i => 0.05 + route[i].CumDist / cum * 0.9)], route, cum, [.. names], [.. all.Select(i => 0.05 + route[i].CumDist / cum * 0.9)], [.. all.Select(i => keep.Contains(i))]);
	}

	/// <summary>
	/// Every vertex of <see cref="PathStrip"/>, with whether it is shown.
	/// </summary>
	/// <param name="path">The airport route.</param>
	/// <param name="plan">Waypoint names from the dialog.</param>
	public static (string[] names, double[] pos, bool[] planned)? StripAllOf(IReadOnlyList<AirportFix> path, IReadOnlyList<string> plan) =>
		PathStrip(path, plan, waypoints: true) is var strip ? strip is null ? null : (strip.Value.names2, strip.Value.pos2, strip.Value.planned) : null;

	/// <summary>Shown strip labels and positions of <see cref="PathStrip"/>.</summary>
	/// <param name="path">The airport route.</param>
	/// <param name="plan">Waypoint names from the dialog.</param>
	/// <param name="waypoints">Set to false to leave out filler labels.</param>
	public static (string[] names, double[] pos)? StripOf(IReadOnlyList<AirportFix> path, IReadOnlyList<string> plan, bool waypoints = true) =>
		PathStrip(path, plan, waypoints) is var strip ? strip is null ? null : (strip.Value.names, strip.Value.pos) : null;

	/// <summary>
	/// Labels for the raw id list: ids that are neither in the plan nor short readable names get a
	/// <c>WP1</c>…<c>WPn</c> placeholder name.
	/// </summary>
	/// <param name="ids">Waypoint ids.</param>
	/// <param name="plan">Waypoint names from the dialog.</param>
	public static List<string> StripNames(IReadOnlyList<string> ids, IReadOnlyList<string> plan)
	{
		// A short readable name
		static bool IsName(string s) =>
			s.Length > 0 && s.Length <= 5 && s.All(char.IsAsciiLetterOrDigit) && s.Count(char.IsAsciiDigit) < 3;

		// names a placeholder must not collide with
		HashSet<string> taken = new(ids, StringComparer.OrdinalIgnoreCase);
		List<string> named = new(ids.Count);
		int counter = 0;

		foreach (string raw in ids)
		{
			string id = (raw ?? "").ToUpperInvariant();
			// A plan name, or a short readable id of at most 5 ASCII letters or digits with fewer
			// than 3 digits, is kept as is. Any other id gets a placeholder.
			if (!plan.Any(c => c.Equals(id, StringComparison.OrdinalIgnoreCase)) && !IsName(id))
			{
				// Because taken holds every raw id, a placeholder skips numbers already used by a
				// real id. For example, if WP1 is an id, the first placeholder becomes WP2. The
				// counter runs across the whole list, so placeholders never repeat.
				string label; do { label = $"WP{++counter}"; } while (taken.Contains(label));
				named.Add(label);
			}
			else
				named.Add(id);
		}
		return named;
	}

	/// <summary>Strip positions for a number of stops, spaced evenly from 0.05 to 0.95.</summary>
	/// <param name="count">Number of stops.</param>
	public static double[] EvenPositions(int count)
	{
		double[] f = new double[count];
		for (int i = 0; i < count; i++)
			f[i] = count < 2 ? 0.05 : 0.05 + (double)i / (count - 1) * 0.9;
		return f;
	}

	/// <summary>
	/// Each filed name in order -> its fix's <c>Lat,Lon</c>, skipping any name the fixes set has no entry for.
	/// </summary>
	/// <param name="names">Waypoint stops in filed order.</param>
	/// <param name="fixes">Name -> <c>(Lat, Lon)</c>.</param>
	/// <param name="own">Own position, joined ahead of a single resolved waypoint as <c>POS</c>.</param>
	/// <param name="total">Length of the resolved route.</param>
	public static List<RoutePoint> Resolve(IReadOnlyList<string> names, IReadOnlyDictionary<string, (double Lat, double Lon)> fixes, OwnPosition? own, out double total)
	{
		List<RoutePoint> pts = [];
		double cum = 0;
		RoutePoint? prev = null;
		foreach (string raw in names)
		{
			string name = raw.ToUpperInvariant();
			// Names with no fix are skipped without breaking the distance chain. The next resolved
			// point measures from the last resolved one.
			if (!fixes.TryGetValue(name, out var p))
				continue;
			if (prev is { } q)
				cum += Haversine(q.Lat, q.Lon, p.Lat, p.Lon);
			pts.Add(new RoutePoint(name, p.Lat, p.Lon, cum));
			prev = pts[^1];
		}
		total = cum;
		// a single waypoint gets the own position ahead of it
		if (pts.Count == 1 && own is { } o)
		{
			double d = Haversine(o.Lat, o.Lon, pts[0].Lat, pts[0].Lon);
			pts[0] = pts[0] with { CumDist = d };
			pts.Insert(0, new RoutePoint("POS", o.Lat, o.Lon, 0));
			total = d;
		}
		return pts;
	}

	/// <summary>
	/// Per-name strip positions for a resolved route; names that were not resolved fall back to even spacing.
	/// </summary>
	/// <param name="names">Waypoint stops in filed order.</param>
	/// <param name="pts">Resolved stops in filed order (<see cref="Resolve"/>'s output).</param>
	/// <param name="total">Length of the resolved route.</param>
	public static double[]? WaypointPositions(IReadOnlyList<string> names, IReadOnlyList<RoutePoint> pts, double total)
	{
		if (pts.Count < 2 || total <= 0)
			return null;
		// skip the inserted own position unless the names carry it too
		double[] pos = new double[names.Count];
		// POS is skipped only when it was inserted by Resolve. The names themselves did not
		// contain it.
		int j = pts[0].Name == "POS" && (names.Count == 0 || !names[0].Equals("POS", StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
		for (int i = 0; i < names.Count; i++)
		{
			// Matching is in order. Once a name fails to match, later names can still match the
			// current pts entry. Unmatched names are placed at even spacing by their index
			// instead.
			if (j < pts.Count && pts[j].Name == names[i].ToUpperInvariant()) {
				pos[i] = 0.05 + pts[j++].CumDist / total * 0.9;
				continue;
			}
			pos[i] = 0.05 + (double)i / (names.Count - 1) * 0.9;
		}
		return pos;
	}

	/// <summary>
	/// Fraction 0-1 of the route an aircraft has travelled, taken from the leg it sits nearest to,
	/// preferring legs around <paramref name="near"/> when given.
	/// </summary>
	/// <param name="pts">Route waypoints in order.</param>
	/// <param name="total">Length of the route.</param>
	/// <param name="lat">Latitude of the reporting aircraft.</param>
	/// <param name="lon">Longitude of the reporting aircraft.</param>
	/// <param name="near">Last known fraction of this aircraft.</param>
	public static double Progress(IReadOnlyList<RoutePoint> pts, double total, double lat, double lon, double? near = null)
	{
		// A route of fewer than two points, or of zero length, always reports 0.
		if (pts.Count < 2 || total == 0)
			return 0;
		double best = 0, dist = double.PositiveInfinity;
		// nearest leg wins
		for (int i = 0; i < pts.Count - 1; i++)
			if (OnLeg(pts, i, total, lat, lon) is { } h && h.Foot < dist)
			{
				dist = h.Foot;
				best = h.D;
			}
		// Without a last known fraction, the nearest leg alone decides. On a route that crosses or
		// doubles back on itself, that can jump the dot between distant parts of the strip. The
		// infinite-distance check skips the case where every leg had zero length.
		if (near is { } k && double.IsFinite(dist))
		{
			// the nearest leg at or ahead of the last known fraction, if it is not much further off
			double fwd = double.PositiveInfinity, keep = best;
			for (int i = 0; i < pts.Count - 1; i++)
				if (OnLeg(pts, i, total, lat, lon) is { } g && g.D >= k - BackSlack && g.Foot < fwd)
				{ fwd = g.Foot; keep = g.D; }
			// A forward leg wins if it is at most ForwardNm (8 NM) further off than the nearest
			// leg. For example, a nearest leg at 2 NM still lets a forward leg at 9 NM win.
			if (fwd <= dist + ForwardNm)
				best = keep;
			// otherwise, among legs about as near as the nearest, the one closest to the last known fraction
			else
				for (int i = 0; i < pts.Count - 1; i++)
					if (OnLeg(pts, i, total, lat, lon) is { } b && b.Foot <= dist + TieNm && Math.Abs(b.D - k) < Math.Abs(best - k))
						best = b.D;
		}
		return Math.Clamp(best, 0, 1);
	}

	/// <summary>
	/// Projection onto a single leg of <paramref name="pts"/>: the route fraction it reaches, and how far
	/// off the leg the aircraft is. Null for a zero length leg.
	/// </summary>
	/// <param name="pts">Route waypoints in order.</param>
	/// <param name="i">Index of the leg, between <c>pts[i]</c> and <c>pts[i + 1]</c>.</param>
	/// <param name="total">Length of the whole route.</param>
	/// <param name="lat">Latitude of the reporting aircraft.</param>
	/// <param name="lon">Longitude of the reporting aircraft.</param>
	private static (double D, double Foot)? OnLeg(IReadOnlyList<RoutePoint> pts, int i, double total, double lat, double lon)
	{
		RoutePoint a = pts[i], b = pts[i + 1];
		double l = b.CumDist - a.CumDist;
		if (l == 0)
			return null;
		// where along the leg from A the perpendicular from the aircraft falls, clamped to the leg itself
		double dA = Haversine(lat, lon, a.Lat, a.Lon), dB = Haversine(lat, lon, b.Lat, b.Lon);
		// The perpendicular foot comes from the law of cosines on the triangle aircraft-A-B,
		// treating the short sides as flat. For example, with l = 10, dA = 6 and dB = 8, t = (36 +
		// 100 - 64) / 200 = 0.36. Clamping keeps the point on the leg when the aircraft is beyond
		// either end.
		double t = Math.Clamp((dA * dA + l * l - dB * dB) / (2 * l * l), 0, 1);
		// distance from the aircraft to that foot point
		double foot = Math.Abs(dA * dA - t * t * l * l);
		// The fraction is leg-weighted: the cumulative distance to A plus the part of this leg
		// covered, divided by the whole route.
		return ((a.CumDist + t * l) / total, foot > 0 ? Math.Sqrt(foot) : 0);
	}

	/// <summary>Dot position as a percentage along the strip, clamped to 1-99.</summary>
	/// <param name="positions">Strip positions of the displayed waypoints.</param>
	/// <param name="progress"><see cref="Progress"/> output.</param>
	public static double DotPct(IReadOnlyList<double> positions, double progress)
	{
		double first = positions[0], last = positions[^1];
		// Progress scales between the first and last displayed positions, not 0-100. For example,
		// with 0.05 and 0.95 and progress 0.5, the dot sits at 50. The 1-99 clamp keeps the dot
		// inside the strip.
		return Math.Clamp((first + progress * (last - first)) * 100, 1, 99);
	}

	/// <summary>
	/// Colour role of a dot: <c>far</c> from 10 NM, <c>mid</c> from 5 NM, else <c>followed</c> or <c>near</c>.
	/// </summary>
	/// <param name="followed">Whether the dot is the followed one.</param>
	/// <param name="distFromSelf">Distance from the own aircraft, or <c>null</c> when unknown.</param>
	public static string ColourRole(bool followed, double? distFromSelf)
	{
		if (distFromSelf is { } d)
		{
			// Distance bands are checked before followed, so a followed peer 10 NM or more away
			// shows as far.
			if (d >= 10)
				return "far";
			if (d >= 5)
				return "mid";
		}
		return followed ? "followed" : "near";
	}

	/// <summary>
	/// Name shown for the follow choice: the pinned name, else the target (or <c>Nobody</c>) when leading,
	/// else the leader's name (or <c>Leader</c>).
	/// </summary>
	/// <param name="follow"><c>null</c> = Auto, <c>""</c> = none, a name = pinned.</param>
	/// <param name="youLead">Whether the local row is the configured leader.</param>
	/// <param name="targetName">The current target's name.</param>
	/// <param name="leaderName">The leader's name.</param>
	public static string FollowName(string? follow, bool youLead, string? targetName, string? leaderName) =>
		follow ?? (youLead ? targetName ?? "Nobody" : leaderName ?? "Leader");

	/// <summary>
	/// The <see cref="PeerPosition"/> the nav strip should follow: the pinned peer, else the nearest fresh peer
	/// when leading, else the named leader, else the first peer flagged as leader. Stale matches give <c>null</c>.
	/// </summary>
	/// <param name="peers">The live roster rows, local one excluded.</param>
	/// <param name="follow"><c>null</c> = auto, a name = pinned.</param>
	/// <param name="youLead">Whether the local row is the configured leader.</param>
	/// <param name="own">Own position.</param>
	/// <param name="leaderName">The leader's name.</param>
	public static PeerPosition? NavTarget(IReadOnlyList<PeerPosition> peers, string? follow, bool youLead, OwnPosition? own, string? leaderName)
	{
		var pinned = follow is null ? null : peers.FirstOrDefault(x => x.Name == follow);
		if (pinned is not null)
			return pinned.Stale ? null : pinned;
		if (youLead)
		{
			PeerPosition? near = null;
			double nearest = double.PositiveInfinity;
			// Without an own position, the leader gets no target.
			if (own is { } o)
				foreach (var x in peers)
				{
					if (x.Stale)
						continue;
					double d = Haversine(o.Lat, o.Lon, x.Lat, x.Lon);
					if (d < nearest)
					{
						nearest = d;
						near = x;
					}
				}
			return near;
		}
		var target = leaderName is null ? null : peers.FirstOrDefault(x => x.Name == leaderName);
		if (target is not null)
			return target.Stale ? null : target;
		// This path is used only when no leader name matches. The first row flagged as leader is
		// taken in roster order.
		return peers.FirstOrDefault(x => x.IsLeader) is { } t ? t.Stale ? null : t : null;
	}

	/// <summary>
	/// Navigation data from the own position to the target.
	/// </summary>
	/// <param name="own">Own position, or <c>null</c> before the sim link is connected.</param>
	/// <param name="target">Peer to aim at, or <c>null</c> when there is none.</param>
	public static NavData Nav(OwnPosition? own, PeerPosition? target)
	{
		if (own is { } o && target is not null)
		{
			double dist = Haversine(o.Lat, o.Lon, target.Lat, target.Lon);
			double brg = Bearing(o.Lat, o.Lon, target.Lat, target.Lon);
			// relative bearing against the current heading
			return new NavData(true, dist, brg, target.Alt - o.Alt, target.Alt, target.Spd, brg - o.Hdg, o.Alt);
		}
		// With no target, the own altitude is still passed through when it is known.
		return new NavData(false, 0, 0, 0, null, 0, 0, own?.Alt);
	}

	/// <summary>
	/// Dots for the route strip: the local aircraft first, then every peer.
	/// </summary>
	/// <param name="youName">Local callsign.</param>
	/// <param name="youLead">Whether the local row is the configured leader.</param>
	/// <param name="own">Own position, or <c>null</c> before the sim link is connected.</param>
	/// <param name="peers">Peer snapshot.</param>
	/// <param name="follow"><c>null</c> = Auto, <c>""</c> = none, a name = pinned.</param>
	/// <param name="wpPos">Strip positions of the displayed waypoints.</param>
	/// <param name="pts">Resolved route.</param>
	/// <param name="total">Length of the route.</param>
	/// <param name="last">Last known progress per aircraft, keyed <see cref="OwnKey"/> for the local aircraft.</param>
	/// <param name="youType">Aircraft title of the local aircraft.</param>
	/// <param name="youKind">Kind of the local aircraft.</param>
	public static List<RouteDot> Dots(string youName, bool youLead, OwnPosition? own, IReadOnlyList<PeerPosition> peers, string? follow, IReadOnlyList<double> wpPos, IReadOnlyList<RoutePoint> pts, double total, IReadOnlyDictionary<string, double>? last = null, string youType = "", string youKind = "")
	{
		double? Last(string key) => last is not null && last.TryGetValue(key, out var at) ? at : null;
		List<RouteDot> dots = new(peers.Count + 1);
		// The own dot sits at progress 0 before the sim link is connected or when there is no
		// route.
		double youDist = own is null || pts.Count < 2 ? 0 : Progress(pts, total, own.Value.Lat, own.Value.Lon, Last(OwnKey));
		dots.Add(new RouteDot(youName + " (you)", DotPct(wpPos, youDist), youLead ? "leader" : "self", youLead, true, 3, own is null, youDist, youType, youKind));
		foreach (var p in peers)
		{
			double dist = pts.Count < 2 ? 0 : Progress(pts, total, p.Lat, p.Lon, Last(p.Name));
			// With no follow choice, the target is the peer flagged as leader.
			bool isTarget = follow is not null ? p.Name == follow : p.IsLeader;
			double? km = own is { } o ? Haversine(o.Lat, o.Lon, p.Lat, p.Lon) : null;
			// The leader role overrides the distance colours.
			var role = p.IsLeader ? "leader" : ColourRole(isTarget, km);
			// Draw rank is 3 for the local dot, 2 for the leader or target, and 1 otherwise.
			dots.Add(new RouteDot(p.Name, DotPct(wpPos, dist), role, p.IsLeader, false, p.IsLeader || isTarget ? 2 : 1, p.Stale, dist, p.AcType, p.Kind, isTarget && !p.IsLeader));
		}
		return dots;
	}

	/// <summary>Case-insensitive ordinal name comparison.</summary>
	internal static bool Eq(string a, string b) =>
		a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
