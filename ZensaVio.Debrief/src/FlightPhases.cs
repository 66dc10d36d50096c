using System;
using System.Linq;

namespace ZensaVio.Debrief;

/// <summary>
/// How long the taxi out, the climb, the cruise, the descent and the taxi in
/// each ran, in seconds, with the mean climb and descent rates and the top
/// ground speed.
/// </summary>
/// <remarks>
/// Every one of these is <c>null</c> where the moments it rests on are missing.
/// </remarks>
public sealed record FlightPhases(int? TaxiOutS, int? ClimbS, int? CruiseS, int? DescentS, int? TaxiInS,
								  double? ClimbFpm, double? DescentFpm, double? TopGsKt)
{
	public static FlightPhases From(FlightLog f)
	{
		// Seconds from a to b, or null where either is missing or b comes first.
		int? S(DateTime? a, DateTime? b) => a is { } x && b is { } y && y >= x ? (int?)(y - x).TotalSeconds : null;

		// The first top of climb ends the climb and the last top of descent starts the descent, so
		// a step climb stays inside the cruise.
		var toc = f.Events.Where(e => e.Kind == "toc").Select(e => (DateTime?)e.At).FirstOrDefault();
		var tod = f.Events.Where(e => e.Kind == "tod").Select(e => (DateTime?)e.At).LastOrDefault();
		var climb = f.Events.FirstOrDefault(e => e.Kind == "toc")?.AltFt;
		var descent = f.Events.LastOrDefault(e => e.Kind == "tod")?.AltFt;
		var climbS = S(f.Takeoff, toc);
		var descentS = S(tod, f.Landed);
		// A track with no point holding a speed gives 0, which then turns into a null top speed.
		var topG = f.Track.Count == 0 ? (double?)null : f.Track.Where(p => p.Length > 4).Select(p => p[4]).DefaultIfEmpty(0d).Max();
		var taxiOutS = S(f.OffBlocks, f.Takeoff);
		int? cruiseS = S(toc, tod);
		int? taxiInS = S(f.Landed, f.OnBlocks);

		// Feet over minutes, rounded to tens: 30000 ft in 900 s is 2000 fpm.
		double? cl = climbS is > 0 && climb is { } c ? Math.Round(c / (climbS.Value / 60.0) / 10) * 10 : null;
		double? de = descentS is > 0 && descent is { } x ? Math.Round(x / (descentS.Value / 60.0) / 10) * 10 : null;
		double? to = topG is > 0 ? Math.Round(topG.Value) : null;
		return new FlightPhases(taxiOutS, climbS, cruiseS, descentS, taxiInS, cl, de, to);
	}
}
