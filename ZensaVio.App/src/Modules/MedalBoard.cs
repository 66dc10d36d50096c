/*
 * Turns the group's per-airport scoreboards into medal awards. Build gives each pilot at each
 * airport a fact dictionary built from reported medal facts, the board row, kudos and group facts,
 * and Given asks Medals.Assign for one medal per pilot and words the fact behind it. The same
 * dictionaries are also gathered per pilot across airports, merged by Medals.Whole and judged once
 * more as a route entry with an empty Icao.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZensaVio.Debrief;
using ZensaVio.Group;

namespace ZensaVio.App.Modules;

/// <summary>The group's scoreboard with each scorer's medal beside it.</summary>
public static class MedalBoard
{
	/// The scoreboard, airport by airport, with each scorer's medals beside theirs; and, when the group holds merged
	/// ones, that route's own race to an empty Icao, as the medals are judged over the whole route at once.
	public static (IReadOnlyList<MedalAirport> Airports, MedalAirport? Route) Build(GroupState gs)
	{
		List<MedalAirport> airports = [];
		Dictionary<string, List<IReadOnlyDictionary<string, double>>> route = new(StringComparer.Ordinal);
		Dictionary<string, PilotGroupFacts> byName = gs.PilotFacts.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
		// Judges by the oldest rule version any reported fact set was made under, never newer than
		// the current one: with Medals.Version 5 and facts at 3 and 4 it uses 3, and with no facts
		// it uses 5.
		int version = Math.Min(Medals.Version, gs.MedalFacts.Count == 0 ? Medals.Version : gs.MedalFacts.Min(m => m.Version));
		Dictionary<string, double> kgot = new(StringComparer.Ordinal), kgav = new(StringComparer.Ordinal);

		foreach (AirportBoard ap in gs.Airports)
		{
			Dictionary<string, IReadOnlyDictionary<string, double>> facts = new(StringComparer.Ordinal);
			foreach (BoardRow row in ap.ByScore)
			{
				Dictionary<string, double> f = new();
				// Reported facts go in first, so the TryAdd calls below only fill gaps, while
				// kudos, joined and drops are set by index and always take the board's values.
				if (gs.MedalFacts.FirstOrDefault(m => m.Name == row.Name && string.Equals(m.Icao, ap.Icao, StringComparison.OrdinalIgnoreCase)) is { } got)
					foreach (var (k, v) in got.Facts) f[k] = v;
				f.TryAdd("fpm", row.Fpm);
				if (row.Score is { } sc) f.TryAdd("score", sc);
				if (DateTime.TryParse(row.At, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime t))
					f.TryAdd("landat", new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeSeconds());
				f["kudosgot"] = row.KudosFrom?.Count ?? 0;
				// Counts the other rows at this airport whose kudos list names this pilot, matched
				// case-insensitively.
				f["kudosgave"] = ap.ByScore.Count(r => r.Name != row.Name && (r.KudosFrom?.Contains(row.Name, StringComparer.OrdinalIgnoreCase) ?? false));
				if (byName.TryGetValue(row.Name, out PilotGroupFacts? pf))
				{
					f["joined"] = pf.Joined;
					if (pf.Drops > 0) f["drops"] = pf.Drops;
				}
				facts[row.Name] = f;
				(route.TryGetValue(row.Name, out List<IReadOnlyDictionary<string, double>>? m) ? m : (route[row.Name] = [])).Add(f);
				kgot[row.Name] = kgot.GetValueOrDefault(row.Name) + f["kudosgot"];
				kgav[row.Name] = kgav.GetValueOrDefault(row.Name) + f["kudosgave"];
			}
			if (facts.Count > 0) airports.Add(new(ap.Icao, ap.Waiting.Count > 0, ap.Waiting, Given(facts, version)));
		}
		if (route.Count == 0) return (airports, null);
		Dictionary<string, IReadOnlyDictionary<string, double>> over = new(StringComparer.Ordinal);
		foreach (var (name, fs) in route)
		{
			Dictionary<string, double> w = Medals.Whole(fs);
			// Kudos on the route are the sums gathered across airports, not what Medals.Whole made
			// of them.
			w["kudosgot"] = kgot.GetValueOrDefault(name);
			w["kudosgave"] = kgav.GetValueOrDefault(name);
			over[name] = w;
		}
		string last = gs.FlightPlan.Count > 0 ? gs.FlightPlan[^1] : "";
		// Those waiting come from the flight plan's last airport; when no airport matches it,
		// every pilot counts as waiting.
		IReadOnlyList<string> awaiting = gs.Airports.FirstOrDefault(a => string.Equals(a.Icao, last, StringComparison.OrdinalIgnoreCase))?.Waiting
			?? gs.Pilots.Select(p => p.Name).ToList();
		return (airports, new("", awaiting.Count > 0, awaiting, Given(over, version)));
	}

	private static Dictionary<string, MedalGiven> Given(Dictionary<string, IReadOnlyDictionary<string, double>> facts, int version)
	{
		IReadOnlyDictionary<string, string> assigned = Medals.Assign(facts, version);
		Dictionary<string, MedalGiven> board = new(StringComparer.Ordinal);
		foreach (var (name, id) in assigned)
		{
			Medal m = Medals.ById[id];
			// The how text stays empty when the medal names no fact or the pilot's facts lack it.
			string how = m.Fact.Length > 0 && facts[name].TryGetValue(m.Fact, out double v) ? Medals.Say(m.Fact, v) : "";
			board[name] = new(m.Id, m.Name, m.Detail, m.Group, how);
		}
		return board;
	}
}
