/*
 * Checks the scores and rewards computed from the sample flights: a landing scored against the
 * runway it was made on, one medal per pilot, badges earned from the logbook's rows, and the
 * passport of countries reached. Runways come from Flown.Runway, built from each landing's own
 * position and heading. The country table is read from the countries.txt file copied beside the
 * tests. Rows marked Sample must not earn badges or passport stamps.
 */
using System.Globalization;
using ZensaVio.Debrief;

namespace ZensaVio.Tests.Debrief;

public class ScoringTests
{
    /// <summary>
    /// Reads the country table from the resources folder in the test output directory.
    /// </summary>
    static Countries Bundled() => Countries.Load(Path.Combine(AppContext.BaseDirectory, "resources", "countries.txt"));

    [Fact]
    public void A_landing_is_scored_on_the_runway_it_was_made_on()
    {
        var f = Flown.All()[2]; // EGLL to LFPG, 312 fpm
        var rw = Flown.Runway(f.Landing!);

        var s = LandingScore.Compute(f, rw)!;
        Assert.InRange(s.Score, 1, 100);
        // The grade follows from the score alone.
        Assert.Equal(LandingScore.Grade(s.Score), s.Grade);
        Assert.Contains(s.Checks, c => c.Part == "touchdown" && c.Text == "On the centreline");
        Assert.DoesNotContain(s.Gaps!, g => g.Why.Contains("which runway"));
        // Without the runway its checks are left out as gaps, with why, never marked wrong.
        Assert.Contains(LandingScore.Compute(f, null!)!.Gaps!, g => g.Why == "ZENSAVIO couldn't tell which runway it landed on");
        // Without a vertical speed at touchdown there is nothing to score, so Compute returns
        // null.
        f.Landing!.Fpm = null;
        Assert.Null(LandingScore.Compute(f, rw));
    }

    [Fact]
    public void Medals_go_one_to_each_pilot_from_the_facts_of_their_flights()
    {
        var flights = Flown.All();
        var facts = new Dictionary<string, IReadOnlyDictionary<string, double>>();
        foreach (var (name, f) in new[] { ("Ann", flights[0]), ("Bob", flights[2]), ("Cy", flights[4]) })
        {
            var rw = Flown.Runway(f.Landing!);
            // Facts are keyed by pilot name, each drawn from that pilot's own flight, runway and
            // score, as Assign expects.
            facts[name] = MedalFacts.FromFlight(f, rw, LandingScore.Compute(f, rw));
        }
        // The crosswind is the wind across the runway, not along it.
        // Cy's wind was 18 kt, 35 degrees off the runway.
        Assert.Equal(Math.Round(18 * Math.Sin(35 * Math.PI / 180), 1), Math.Round(facts["Cy"]["crosswind"], 1));
        Assert.Equal(520, facts["Cy"]["fpm"]);

        // Every pilot gets one medal, no two pilots get the same one, and each id must be known to
        // Medals.ById.
        var given = Medals.Assign(facts);
        Assert.Equal(new[] { "Ann", "Bob", "Cy" }, given.Keys.Order());
        Assert.Equal(3, given.Values.Distinct().Count());
        Assert.All(given.Values, id => Assert.True(Medals.ById.ContainsKey(id)));
        // Cy alone bounced.
        Assert.Equal("kangaroo", given["Cy"]);
    }

    [Fact]
    public void Badges_are_earned_from_the_flights_flown_and_never_from_the_samples()
    {
        var culture = CultureInfo.CurrentCulture;
        // en-GB fixes the date format in the badge detail, "26 Jan 2025", and the finally block
        // restores the culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-GB");
        try
        {
            var flown = Flown.All().Select(Logbook.Summarise).ToList();

            var badges = Badges.Compute(flown, Bundled(), new NoAirportFacts(), Flown.Now).ToDictionary(b => b.Id);
            // The oldest flight, 140 days back, landed on the Isle of Man.
            Assert.Equal(("bronze", "EGNS"), (badges["firstFlight"].Tier, badges["firstFlight"].EarnedWhere));
            Assert.Equal("26 Jan 2025 · EGNS", badges["firstFlight"].Detail);
            // An unearned badge has an empty tier and shows progress toward its goal.
            Assert.Equal(("", "19 flights of 25"), (badges["flights"].Tier, badges["flights"].Detail));
            Assert.Equal(("bronze", 64d), (badges["butter"].Tier, badges["butter"].Value));
            Assert.Equal(("bronze", 10d), (badges["crosswind"].Tier, badges["crosswind"].Value));

            var samples = Badges.Compute(flown.Select(r => r with { Sample = true }), Bundled(), new NoAirportFacts(), Flown.Now);
            Assert.DoesNotContain(samples, b => b.Earned);
            // Against the all-sample set, every badge earned now counts as newly earned.
            Assert.Equal(badges.Values.Where(b => b.Earned).Select(b => b.Id), Badges.NewlyEarned(samples, badges.Values.ToList()).Select(b => b.Id));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void The_passport_stamps_the_countries_landed_in_from_the_bundled_table()
    {
        var countries = Bundled();
        // Of trims the code and ignores its case.
        Assert.Equal(("GB", "United Kingdom", "EU"), (countries.Of(" egll "), countries.Name("GB"), countries.Continent("GB")));
        var rows = Flown.All().Select(Logbook.Summarise).ToList();

        var p = Passport.Compute(rows, countries);
        Assert.Equal(countries.Count, p.Total);
        Assert.Equal(new[] { "CH", "ES", "FR", "GB", "IE", "IM", "IT", "JE", "PT", "US" }, p.Visited.Select(c => c.Code).Order());
        // IM comes first in Visited, and the oldest flight landed there at EGNS.
        Assert.Equal("IM", p.Visited[0].Code);
        var gb = p.Visited.Single(c => c.Code == "GB");
        // GB shows seven landings, EGPF first among its airports, and no departures, since
        // take-offs are not counted by default.
        Assert.Equal((7, "EGPF", 0), (gb.Landings, gb.Airports[0], gb.Departures));
        // Counting take-offs as well adds Austria, left from Innsbruck and never landed in.
        var at = Passport.Compute(rows, countries, departures: true).Visited.Single(c => c.Code == "AT");
        Assert.Equal((0, 1), (at.Landings, at.Departures));
        // Sample rows stamp nothing.
        Assert.Empty(Passport.Compute(rows.Select(r => r with { Sample = true }), countries).Visited);
    }
}
