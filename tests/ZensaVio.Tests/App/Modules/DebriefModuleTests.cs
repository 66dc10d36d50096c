using System.Text.Json;
using System.Text.Json.Nodes;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;

namespace ZensaVio.Tests.App.Modules;

/// <summary>Tests that set what the App hands the parts through their statics (Logbook.Runways) run alone.</summary>
[CollectionDefinition("App statics", DisableParallelization = true)]
public class AppStaticsCollection { }

/// <summary>
/// The Flight Report's jobs through what its handlers call (the module itself takes the window): a flight opened
/// with the runway it landed on, its score and the passport; one deleted and put back; the CSV export.
/// </summary>
[Collection("App statics")]
public sealed class DebriefModuleTests : IDisposable
{
    static readonly DateTime Now = new(2025, 6, 15, 12, 0, 0, DateTimeKind.Utc);
    readonly string _dir = Directory.CreateTempSubdirectory("zv-app-debrief-").FullName;
    readonly List<string> _logged = [];

    public void Dispose()
    {
        Logbook.Runways = null;
        Directory.Delete(_dir, true);
    }

    static string Resource(string name) => Path.Combine(AppContext.BaseDirectory, "resources", name);

    /// <summary>What the debrief is given as the start-up makes it: the hangar's airport index and Dispatch's runway ends.</summary>
    FlightExtras Extras()
    {
        var index = new AirportIndex();
        index.LoadStarter(Resource("airports.txt"));
        var runways = AirportWeather.Shared(Resource("runways.txt"));
        return new FlightExtras(() => index, code => AirportWeather.EndsFor(runways, code) ?? [], (level, text) => _logged.Add(level + " " + text));
    }

    /// <summary>The logbook the debrief keeps, with the sample flights as if flown: EGPF-EGLL, EGPH-EGPR, EGLL-LFPG, ...</summary>
    Logbook Book(int flights = 3)
    {
        var book = new Logbook(Path.Combine(_dir, "flights"));
        foreach (var f in SampleFlights.Make(Now, "Ann").Take(flights)) { f.Sample = false; book.Save(f); }
        return book;
    }

    static JsonNode Posted(object? value) => JsonNode.Parse(JsonSerializer.Serialize(value))!;

    [Fact]
    public void A_flight_opened_shows_the_runway_it_landed_on_with_the_score_the_list_shows_and_the_passport()
    {
        var extras = Extras();
        Logbook.Runways = extras.Geometry;
        var book = Book();
        var rows = book.Rows();
        // The list scores each landing on the runway the extras find under it.
        Assert.Equal(78, rows[0].Score);
        Assert.NotEqual(rows[0].Score, LandingScore.Compute(book.Open(rows[0].Id), null!)!.Score);

        // Opened: touching down at Heathrow's middle heading west is on 27R, laid out in the landing's direction,
        // whatever runway the record names; that is the runway a saved flight is given.
        var log = book.Open(rows[0].Id);
        var opened = Posted(extras.For(log))!;
        Assert.Equal(("27R", "09L", 12802, true), ((string)opened["runway"]!["from"]!, (string)opened["runway"]!["to"]!,
            (int)opened["runway"]!["lengthFt"]!, (bool)opened["runway"]!["real"]!));
        Assert.Equal((51.4777, -0.4332), ((double)opened["runway"]!["lat1"]!, (double)opened["runway"]!["lon1"]!));
        Assert.Equal(rows[0].Score, (int)opened["landing"]!["Score"]!);
        Assert.Equal("27R", extras.LandedRunway(log));
        // Heathrow to Paris passes Gatwick; its own ends are no pass. A runway known only by its heading is
        // shown, but not scored against.
        var paris = Posted(extras.For(book.Open(rows[2].Id)))!;
        var passed = Assert.Single(paris["passed"]!.AsArray())!;
        Assert.Equal(("EGKK", "London Gatwick", 3.1), ((string)passed["icao"]!, (string)passed["name"]!, (double)passed["nm"]!));
        Assert.Equal(("26R", false), ((string)paris["runway"]!["from"]!, (bool)paris["runway"]!["real"]!));
        Assert.Null(extras.Geometry(book.Open(rows[2].Id)));

        // The passport the list carries: landed in the United Kingdom and France, left from nowhere else.
        var countries = Countries.Load(Resource("countries.txt"));
        Assert.Equal(["FR", "GB"], Passport.Compute(rows, countries).Visited.Select(c => c.Code).Order());
        Assert.Equal(3, Passport.Compute(rows, countries, departures: true).Visited.Single(c => c.Code == "GB").Departures);
        Assert.Empty(_logged);
    }

    [Fact]
    public void A_deleted_flight_is_put_back_whole()
    {
        var book = Book();
        var id = book.Rows()[1].Id;
        var was = book.Rows()[1];

        // Delete holds the flight as it was read before it went, and Undo saves that back.
        var held = book.Open(id);
        Assert.True(book.Delete(id, out var err));
        Assert.Null(err);
        Assert.DoesNotContain(book.Rows(), r => r.Id == id);
        book.Save(held);

        var back = new Logbook(Path.Combine(_dir, "flights"));
        back.Load((_, _) => { });
        var row = back.Rows().Single(r => r.Id == id);
        Assert.Equal((was.From, was.To, was.Fpm, was.BlockS, was.Score), (row.From, row.To, row.Fpm, row.BlockS, row.Score));
        Assert.Equal(held.Track.Count, back.Open(id).Track.Count);
    }

    [Fact]
    public void The_logbook_goes_out_as_csv_with_the_group_landings_beside_it_under_a_free_name()
    {
        var book = Book(flights: 6);
        var path = Path.Combine(_dir, DebriefModule.FileName("ZENSAVIO logbook 2025-06-15") + ".csv");
        // The flights of the last week, opened from their summaries; the landings go beside the chosen file.
        var logs = LogbookCsv.Pick(book.Rows(), false, "", Now).Select(r => book.Open(r.Id)).ToList();
        File.WriteAllBytes(path, LogbookCsv.Bytes(LogbookCsv.Flights(logs)));
        var beside = DebriefModule.Beside(path, " - group landings");
        File.WriteAllBytes(beside, LogbookCsv.Bytes(LogbookCsv.GroupLandings(logs)));

        Assert.Equal(7, File.ReadAllText(path).Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Equal("ZENSAVIO logbook 2025-06-15 - group landings.csv", Path.GetFileName(beside));
        // A second export beside the same file takes the next free number.
        Assert.Equal("ZENSAVIO logbook 2025-06-15 - group landings (2).csv", Path.GetFileName(DebriefModule.Beside(path, " - group landings")));
        // A name typed for the file loses what a file name can't hold.
        Assert.Equal("EGLL  LFPG  my trip", DebriefModule.FileName(" EGLL/ LFPG\0 my trip. "));
        Assert.Equal("ZENSAVIO", DebriefModule.FileName("../"));
    }

    [Fact]
    public void Where_the_aircraft_is_is_judged_by_the_runway_under_it_before_the_nearest_field()
    {
        var extras = Extras();
        // On Heathrow's northern runway; half a mile north of it; and in the open between two fields.
        (double, double) onRunway = (51.4776, -0.46), offRunway = (51.485, -0.46), open = (51.33, -0.30);

        Assert.Equal("EGLL", extras.AirportAt(onRunway.Item1, onRunway.Item2, 3, ["EGKK"]));
        Assert.True(extras.IsAt(onRunway.Item1, onRunway.Item2, "EGLL", 5));
        Assert.False(extras.IsAt(onRunway.Item1, onRunway.Item2, "EGKK", 30));
        // Off the strip the nearest field answers, leniently; strictly, a field with surveyed runways needs them.
        Assert.Equal("EGLL", extras.AirportAt(offRunway.Item1, offRunway.Item2, 3));
        Assert.False(extras.IsAt(offRunway.Item1, offRunway.Item2, "EGLL", 5));
        Assert.True(extras.AtAirport(offRunway.Item1, offRunway.Item2, "EGLL", 5));
        // Nothing within reach, and a field nobody knows.
        Assert.Null(extras.AirportAt(open.Item1, open.Item2, 3));
        Assert.Null(extras.IsAt(open.Item1, open.Item2, "ZZZZ", 5));

        // A challenge's airport: known, with runways to land on, and its neighbours nearest first.
        var (known, runways, alternates) = extras.ChallengeAirport("EGLL", 30);
        Assert.True(known && runways);
        Assert.Equal(["EGLC", "EGKK"], alternates);
        Assert.False(extras.ChallengeAirport("EGKK", 30).HasRunways);
        Assert.False(extras.ChallengeAirport("ZZZZ", 30).Known);
        // A runway given to two decimals is coarse, and gets a wider corridor.
        Assert.True(FlightExtras.Coarse(new MapRunway(51.47, -0.4849, 51.4777, -0.4332, 12802, "H", "09L", "27R", true)));
        Assert.False(FlightExtras.Coarse(new MapRunway(51.4775, -0.4849, 51.4777, -0.4332, 12802, "H", "09L", "27R", true)));
    }

    [Fact]
    public void Airport_facts_for_the_badges_come_from_the_runway_table_and_the_handcrafted_list()
    {
        var reads = 0;
        var hand = new List<string> { "EGLL" };
        var facts = new AirportFacts(() => { reads++; return hand; }, (level, text) => _logged.Add(level + " " + text));

        Assert.Equal(79, facts.ElevationFt("egll"));
        Assert.Null(facts.ElevationFt("EGCC"));
        Assert.Null(facts.ElevationFt("ZZZZ"));
        Assert.True(facts.Handcrafted(" egll "));
        // The list is read once, until it is dropped.
        hand.Add("EGKK");
        Assert.False(facts.Handcrafted("EGKK"));
        facts.Forget();
        Assert.True(facts.Handcrafted("EGKK"));
        Assert.Equal(2, reads);
        // Every airport of the shipped table says what its runways are made of.
        Assert.Empty(facts.Categoryless);

        var broken = new AirportFacts(() => throw new IOException("gone"), (level, text) => _logged.Add(level + " " + text));
        Assert.False(broken.Handcrafted("EGLL"));
        Assert.Contains(_logged, l => l.StartsWith("warn ") && l.Contains("gone"));
    }

    [Fact]
    public void Fleet_merges_are_followed_to_their_end_and_a_circle_stops()
    {
        var merges = new Dictionary<string, string> { ["A380"] = "A388", ["A388"] = "A339", ["X"] = "Y", ["Y"] = "X", ["B738"] = "" };
        Assert.Equal("A339", DebriefModule.ResolveMerge("A380", merges));
        Assert.Equal("B738", DebriefModule.ResolveMerge("B738", merges));
        Assert.Contains(DebriefModule.ResolveMerge("X", merges), new[] { "X", "Y" });

        var row = Logbook.Summarise(SampleFlights.Make(Now, "Ann")[0]);
        Assert.Equal(row.AircraftType.ToUpperInvariant() + "|" + row.Reg.Trim().ToUpperInvariant(), DebriefModule.FleetKey(row, tail: true));
        var untyped = row with { AircraftType = "", AircraftTitle = "My Cub" };
        Assert.Equal("t:my cub", DebriefModule.FleetKey(untyped, false, merges));
        Assert.Equal("A339", DebriefModule.FleetKey(row with { AircraftType = "a380" }, false, merges));
    }
}
