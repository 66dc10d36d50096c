/*
 * Tests for the places list. Places derives an https server from the relay address and fetches the
 * list's version and its JSON. UsePlaces then hands the raw text to the hangar, which fills the
 * snapshot's points of interest, updates, scenery for sale and handcrafted airports, and keeps the
 * list for the next start. Other tests check that no request leaves while ServerShut is set, and
 * that ImportList turns a CSV file into points of interest.
 */
using System.Net;
using ZensaVio.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.Hangar;

public class PlacesTests
{
    /// <summary>
    /// The list has one update, one airport and one point of interest. The two scenery listings
    /// differ only in their sims, and the two handcrafted entries differ by a reports count, so the
    /// filters tested below each drop exactly one entry.
    /// </summary>
    const string List = """
        {"version": 12,
         "updates": [{"id": "uk", "name": "UK update", "released": "2025-01-01"}],
         "airports": [["XUKA", 51.0, -1.0, "UK update"]],
         "pois": [{"id": "uk-1", "update": "uk", "name": "Big Ben", "lat": 51.5007, "lon": -0.1246, "kind": "landmark", "radiusNm": 1}],
         "scenery": [{"icao": "EGLL", "title": "Heathrow HD", "publisher": "Acme", "store": "Acme Store", "url": "https://store.example/egll",
                      "price": "20", "currency": "EUR", "sims": "2020 2024"},
                     {"icao": "EGKK", "title": "Gatwick 2020", "publisher": "Acme", "store": "Acme Store", "url": "https://store.example/egkk",
                      "price": "20", "currency": "EUR", "sims": "2020"}],
         "handcrafted": [{"icao": "EGLC", "release": "SU1", "released": "2024-11-19", "sims": "2024", "confidence": 2},
                         {"icao": "EGKK", "release": "SU1", "released": "2024-11-19", "sims": "2024", "confidence": 1, "reports": 3}]}
        """;

    [Fact]
    public async Task The_servers_places_list_is_fetched_kept_and_shown()
    {
        using var w = new HangarWorld();
        var hangar = w.Start();
        // Answers serves both paths. Any other path gets 404.
        var http = new HttpClient(new Answers(("/places/version", HttpStatusCode.OK, """{"version":12}"""), ("/places", HttpStatusCode.OK, List)));
        // The wss relay address becomes an https base with the path dropped.
        var server = Places.BaseFromRelay("wss://flightlink.example/relay");
        Assert.Equal("https://flightlink.example", server);

        Assert.Equal(12, await Places.ServerVersionAsync(http, server));
        var (data, raw) = await Places.FetchAsync(http, server);
        Assert.NotNull(data);
        // UsePlaces returns a summary line that starts with the list's version and its counts.
        Assert.StartsWith("places: version 12, 1 airports and 1 points of interest", hangar.UsePlaces(raw));

        var s = hangar.Snapshot();
        Assert.Equal(12, s.PlacesVersion);
        Assert.Equal(["uk-1"], s.Pois.Select(p => p.Id));
        // The "uk" update counts its one point of interest, with none visited yet.
        Assert.Equal(("uk", 1, 0), (Assert.Single(s.Updates).Id, s.Updates[0].Count, s.Updates[0].Visited));
        Assert.Equal(["EGLL"], s.ForSale.Select(f => f.Icao));   // the 2020-only listing is not for MSFS 2024
        Assert.Equal("Acme Store", s.ForSale[0].Listings[0].Store);
        Assert.Equal(["EGLC"], s.Handcrafted.Select(h => h.Icao));   // reported three times: no longer shown
        // Airports from the list reach the airport index, so the made-up ICAO can be placed.
        Assert.True(hangar.Index.TryPlace("XUKA", out _, out _));

        // This position is about 0.02 nm from the point's 51.5007, -0.1246, well inside its 1 nm
        // radius, so the point becomes visited.
        hangar.NotePosition(51.501, -0.125, 800);
        Assert.True(hangar.Snapshot().Pois.Single().Visited);
        // Kept in places.json, so the next start has the list before the server answers.
        Assert.Equal(12, w.Start().PlacesVersion);
    }

    [Fact]
    public async Task Nothing_goes_to_the_server_while_the_terms_are_not_agreed()
    {
        // ServerHost and ServerShut are static, so the finally block puts them back for the other
        // tests.
        Places.ServerHost = "flightlink.example";
        Places.ServerShut = true;
        try
        {
            using var http = Places.Client();
            // While the service is shut, the request throws HttpRequestException, and its message
            // names the terms.
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => Places.ServerVersionAsync(http, "https://flightlink.example"));
            Assert.Contains("terms", e.Message);
        }
        finally { Places.ServerShut = false; Places.ServerHost = ""; }
    }

    [Fact]
    public void A_list_of_your_own_is_imported_from_csv()
    {
        using var w = new HangarWorld();
        var hangar = w.Start();
        var file = Path.Combine(w.Root, "My Towers.csv");
        // The file has a header row. The first place has a quoted name containing a comma, and the
        // second omits kind and radius.
        File.WriteAllText(file, "name,lat,lon,kind,radius\n\"Tower, old\",51.5,-0.12,tower,2\nBridge,51.505,-0.0754\n");

        Assert.Null(hangar.ImportList(file));

        var pois = hangar.Snapshot().Pois;
        Assert.Equal(["Tower, old", "Bridge"], pois.Select(p => p.Name));
        // The list id comes from the file name: "My Towers.csv" gives "mine-my-towers". A missing
        // kind becomes "poi", and a missing radius becomes 1 nm.
        Assert.Equal(("mine-my-towers", "tower", 2d, "poi", 1d), (pois[0].Update, pois[0].Kind, pois[0].RadiusNm, pois[1].Kind, pois[1].RadiusNm));
        File.WriteAllText(file, "Tower,51.5,-0.12\nBridge,north,-0.07\n");
        Assert.StartsWith("Line 2 isn't a place", hangar.ImportList(file));
    }
}
