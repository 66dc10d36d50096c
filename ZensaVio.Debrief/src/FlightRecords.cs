using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVio.Debrief;

/// <summary>The superlatives a flight has, placed among every other flight you have flown.</summary>
public static class FlightRecords
{
	/// <summary>The records one flight holds, at most four of them.</summary>
	public static IReadOnlyList<string> For(
		FlightLog f, IReadOnlyList<FlightSummary> rows, TimeZoneInfo? zone = null)
	{
		zone ??= TimeZoneInfo.Local;

		// Only flights of the same kind are compared; the flight itself is added
		// when the logbook does not hold it yet.
		var all = rows.Where(r => r.Sample == f.Sample).ToList();
		if (!all.Any(r => string.Equals(r.Id, f.Id, StringComparison.OrdinalIgnoreCase))) all.Add(Logbook.Summarise(f));
		if (all.Count < 2) return Array.Empty<string>(); // all there is, there is nothing to beat

		var me = all.First(r => string.Equals(r.Id, f.Id, StringComparison.OrdinalIgnoreCase));
		var kept = new List<string>();

		if (me.Fpm is { } pace) {
			var softest = all.Where(r => r.Fpm.HasValue).ToList();
			// Place is one plus the flights with a strictly lower rate, so ties share a place:
			// rates 80, 80, 120 give 1st, 1st and 3rd.
			var place = 1 + softest.Count(r => r.Fpm is { } fpm && fpm < pace);
			if (softest.Count >= 2)
				kept.Add(place == 1 ? $"Softest landing of all {softest.Count}"
							: $"{Ordinal(place)} softest landing of {softest.Count}");
		}
		// Only an earlier landed arrival at the same place, compared without case, takes this
		// record away; an empty destination never counts.
		if (me.Landed && me.To.Length > 0 &&
			!all.Any(r => r.Id != me.Id && r.Landed && r.Date < me.Date &&
						  string.Equals(r.To, me.To, StringComparison.OrdinalIgnoreCase)))
			kept.Add("First time into " + me.To);

		// Only one "Longest" line is kept, and the logbook-wide one needs at
		// least three flights.
		var type = TypeKey(me);
		if (type.Length > 0) {
			var same = all.Where(r => string.Equals(TypeKey(r), type, StringComparison.OrdinalIgnoreCase)).ToList();
			if (same.Count == 1) kept.Add("First flight in the " + type);
			else if (me.DistanceNm > 0 && me.DistanceNm >= same.Max(r => r.DistanceNm))
				kept.Add($"Longest of your {same.Count} {type} flights");
		}
		// This line is skipped when the per-type line already holds a "Longest", so a flight never
		// shows both.
		if (me.DistanceNm > 0 && all.Count >= 3 && me.DistanceNm >= all.Max(r => r.DistanceNm) &&
			!kept.Any(l => l.StartsWith("Longest")))
			kept.Add("Longest flight in your logbook");

		var month = Local(me.Date, zone);
		// Counts flights up to and including this one in its local month, so the flight itself
		// makes n at least 1.
		var n = all.Count(r => r.Date <= me.Date && SameMonth(Local(r.Date, zone), month));
		kept.Add(Ordinal(n) + " flight in " + month.ToString("MMMM", System.Globalization.CultureInfo.GetCultureInfo("en-GB")));
		// The month line is added last, so it is the one dropped when all four records before it
		// are kept.
		return kept.Take(4).ToList();
	}

	// The aircraft type, or its title where no type was given.
	private static string TypeKey(FlightSummary r) => r.AircraftType.Length > 0 ? r.AircraftType : r.AircraftTitle;
	/// <summary>
	/// Only UTC times are shifted; local and unspecified ones are taken as already in the zone.
	/// </summary>
	private static DateTime Local(DateTime d, TimeZoneInfo zone) =>
		d.Kind != DateTimeKind.Utc ? d : TimeZoneInfo.ConvertTimeFromUtc(d, zone);
	private static bool SameMonth(DateTime a, DateTime b) => a.Year == b.Year && a.Month == b.Month;

	/// <summary>1st, 2nd, 3rd, 11th, 112th.</summary>
	public static string Ordinal(int n)
	{
		// Endings 11 to 13 take "th" whatever the last digit: 112 gives 112th, 22 gives 22nd.
		var word = n % 100 is 11 or 12 or 13 ? "th"
			: (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
		return n + word;
	}
}
