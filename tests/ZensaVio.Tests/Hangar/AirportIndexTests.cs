/*
 * Checks AirportIndex, first through a hangar whose add-on ships a scenery file for one airport
 * and then over the shipped starter list. It covers search by code and by name, nearest airport
 * and airports within a radius, and the view box, including one across the 180th meridian with
 * handcrafted airports listed first. It also covers random airports and flights within a range,
 * and learning the sim's own list, which wins for positions while the starter list keeps names and
 * real coordinates.
 */
using ZensaVio.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.Hangar;

public class AirportIndexTests
{
    /// <summary>
    /// Loads the starter list copied next to the test binaries under resources.
    /// </summary>
    static AirportIndex Starter()
    {
        var index = new AirportIndex();
        index.LoadStarter(Path.Combine(AppContext.BaseDirectory, "resources", "airports.txt"));
        return index;
    }

    [Fact]
    public void Airports_are_found_by_code_and_name_nearest_in_view_and_for_a_random_flight()
    {
        using var w = new HangarWorld();
        var egll = Addon(w.Library, "acme-egll", "Acme Heathrow");
        Directory.CreateDirectory(Path.Combine(egll, "scenery"));
        // The scenery file written from Bgl places the airport inside the add-on, so the search
        // lists that add-on against it.
        File.WriteAllBytes(Path.Combine(egll, "scenery", "egll.bgl"), Bgl("EGLL", 51.47, -0.4543));
        var hangar = w.Start();
        var index = hangar.Index;

        var byCode = Assert.Single(hangar.FindAirports("EGLL"));
        Assert.Equal("London Heathrow", byCode.Name);
        Assert.Equal(["Acme Heathrow"], byCode.Addons);
        Assert.Equal(["EGKK", "EGLC", "EGLL"], index.Find("london", 5).Select(h => h.Icao));
        Assert.Equal("EGLL", index.Nearest(51.48, -0.46, 5));
        // No airport lies within 50 nm of this point in open ocean.
        Assert.Null(index.Nearest(50.0, -20.0, 50));
        // Airports within 30 nm of the city point come back nearest first.
        Assert.Equal(["EGLC", "EGLL", "EGKK"], index.Within(51.5074, -0.1278, 30).Select(x => x.Icao));

        var view = index.InView(51.0, -1.0, 52.0, 0.5, 10, "large", hangar.Handcrafted())!;
        // Only the set is checked here, so the codes are sorted first.
        Assert.Equal(["EGKK", "EGLL"], view.Select(h => h.Icao).Order());

        bool widened = false;
        // A seeded Random and a single departure make the pick repeatable. The destination lies
        // 150 to 250 nm away, and no widening was needed.
        var flight = index.RandomFlight(new Random(7), ["EGLL"], null, null, ref widened, 150, 250)!.Value;
        Assert.Equal("EGLL", flight.From.Icao);
        Assert.InRange(Places.DistanceNm(flight.From.Lat, flight.From.Lon, flight.To.Lat, flight.To.Lon), 150, 250);
        Assert.False(widened);
    }

    [Fact]
    public void A_view_across_the_180th_meridian_and_handcrafted_airports_are_kept()
    {
        var index = Starter();
        var hand = new Dictionary<string, HandcraftedAirport> { ["NZQN"] = new("NZQN", "Queenstown HD", "2025-01-01", "2024", 3) };

        // A west edge of 160 and an east edge of -170 make a box that wraps across the 180th
        // meridian.
        var view = index.InView(-50, 160, -30, -170, 10, "large", hand)!;

        Assert.Equal(["NZQN", "NZAA"], view.Select(h => h.Icao));   // handcrafted first, whatever its size
        Assert.Equal(("Queenstown HD", 3), (view[0].Hand, view[0].HandConfidence));
        // A box over the whole world with room for 100 returns all 53 entries of the starter list.
        Assert.Equal(53, index.InView(-90, -180, 90, 180, 100, "", hand)!.Count);   // the whole world
        // An index with nothing loaded gives null rather than an empty list.
        Assert.Null(new AirportIndex().InView(-90, -180, 90, 180, 10, "", hand));     // no list at all
    }

    [Fact]
    public void A_random_airport_keeps_to_its_range_and_widens_past_scenery_that_cannot_fit()
    {
        var index = Starter();
        bool widened = false;

        // Only EGLC lies within 5 to 40 nm of Gatwick (Heathrow is out, and named not).
        var hit = index.RandomAirport(new Random(1), "EGKK", ["EGLL"], null, null, ref widened, 40, "", 5);
        Assert.Equal("EGLC", hit!.Icao);

        var mine = new HashSet<string>(["KJFK"], StringComparer.OrdinalIgnoreCase);
        hit = index.RandomAirport(new Random(1), "EGKK", [], null, mine, ref widened, 40, "", 5);
        // With KJFK in this set nothing near the departure fits, so the search widens, picks a
        // nearby airport and sets widened.
        Assert.Contains(hit!.Icao, new[] { "EGLL", "EGLC" });
        Assert.True(widened);
        Assert.Null(index.RandomAirport(new Random(1), "EGKK", [], ["KJFK"], null, ref widened, 40, "", 0));
    }

    [Fact]
    public void The_sims_own_list_is_kept_and_wins_over_the_starter_list()
    {
        using var w = new HangarWorld();
        var path = Path.Combine(w.Settings, "airports.json");
        var index = Starter();
        Assert.True(index.NeedsLearning("MSFS 2024 1.4"));

        // Two-letter codes are skipped, and codes are upper-cased before being stored. Two of the
        // three entries are learnt, and the list is written to path under the given version.
        Assert.Equal("learnt 2 airports from MSFS 2024 1.4", index.Learn("MSFS 2024 1.4", [("egll", 51.4775, -0.4614), ("XX", 1, 1), ("ZZZZ", 10, 10)], path));

        var again = Starter();
        again.Load(path);
        Assert.False(again.NeedsLearning("MSFS 2024 1.4"));
        // Learning is tied to the exact version string, so a different one asks for it again.
        Assert.True(again.NeedsLearning("MSFS 2024 1.5"));
        Assert.True(again.TryPlace("EGLL", out var lat, out _) && lat == 51.4775);
        // TryPlace returns the learnt position, while TryReal and Name still come from the starter
        // list.
        Assert.True(again.TryReal("EGLL", out var real, out _) && real == 51.47);
        Assert.Equal("London Heathrow", again.Name("EGLL"));
        Assert.True(again.Contains("ZZZZ") && !again.Contains("XX"));
    }
}
