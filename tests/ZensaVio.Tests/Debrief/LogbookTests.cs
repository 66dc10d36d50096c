/*
 * Checks the Logbook on disk in a temporary folder. Flights are saved, listed and totalled after a
 * new instance loads them, then opened and deleted. Flights kept aside after a failed save are
 * imported at the next start, sample flights are added and removed, landings are rescored when an
 * airport's runways change, and flight files are read through FlightFormat's version steps. A
 * second Logbook on the same folder stands for a restart. Load and ImportUnsaved report problems
 * through a two-string callback, and the tests read the second string as the warning text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZensaVio.Debrief;

namespace ZensaVio.Tests.Debrief;

public class LogbookTests
{
    /// <summary>
    /// A warning callback that drops both arguments, for loads whose warnings are not checked.
    /// </summary>
    static readonly Action<string, string> Quiet = (_, _) => { };

    [Fact]
    public void Flights_saved_are_listed_and_totalled_after_a_restart_then_opened_and_deleted()
    {
        using var dir = new TempDir();
        var flights = Flown.All().Take(3).ToList(); // EGPF-EGLL with a group, EGPH-EGPR, EGLL-LFPG: 1, 2 and 4 days ago
        var book = new Logbook(dir.Path);
        foreach (var f in flights) book.Save(f);
        // A medals file beside the flights must not count as a flight, so Load still returns 3.
        File.WriteAllText(Path.Combine(dir.Path, "winglink-medals.json"), "[]"); // the medals, kept beside them

        var again = new Logbook(dir.Path);
        // A new Logbook reads nothing until Load is called, and Loaded turns true only after that.
        Assert.False(again.Loaded);
        Assert.Equal(3, again.Load(Quiet));
        Assert.True(again.Loaded);
        var rows = again.Rows();
        Assert.Equal(flights.Select(f => f.Id), rows.Select(r => r.Id));
        // rows[0] is the group flight: 142 fpm, four pilots, 98 fpm as the softest of the others,
        // and YouLed set.
        Assert.Equal((142d, true, 4, 98d, true), (rows[0].Fpm, rows[0].Landed, rows[0].GroupPilots, rows[0].OthersSoftestFpm, rows[0].YouLed));

        var stats = again.Stats(Flown.Now);
        // Five airports from three flights, because EGLL appears twice; all three flights fall in
        // June, the month of Flown.Now.
        Assert.Equal((3, 5, 3), (stats.Flights, stats.Airports, stats.MonthFlights));
        // Hours are the block seconds summed, divided by 3600 and rounded to one decimal.
        Assert.Equal(Math.Round(flights.Sum(f => f.BlockS!.Value) / 3600.0, 1), stats.Hours);
        Assert.Equal((88d, "EGPR"), (stats.SoftestFpm, stats.SoftestIcao));
        Assert.Equal(new[] { 2, 0, 1, 0 }, stats.Bands);
        Assert.Equal("2025-06", stats.ByMonth[^1].Month);
        Assert.Equal(new[] { "A20N", "B78X", "C172" }, stats.Aircraft.Select(a => a.Key).Order());

        Assert.Equal(flights[1].Track.Count, again.Open(flights[1].Id).Track.Count);
        // Delete reports through its bool and out message rather than throwing, so deleting the
        // same id a second time returns false with a message.
        Assert.True(again.Delete(flights[1].Id, out var err));
        Assert.Null(err);
        Assert.Equal(2, again.Rows().Count);
        Assert.False(again.Delete(flights[1].Id, out err));
        Assert.NotNull(err);
        // Opening a deleted id throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => again.Open(flights[1].Id));
    }

    [Fact]
    public void A_flight_kept_aside_after_a_failed_save_goes_in_at_the_next_start()
    {
        using var dir = new TempDir();
        var f = Flown.All()[0];
        // SaveUnsaved writes into an "unsaved" subfolder, and a broken file is placed beside it
        // there.
        new Logbook(dir.Path).SaveUnsaved(f);
        File.WriteAllText(Path.Combine(dir.Path, "unsaved", "broken.json"), "{");

        var next = new Logbook(dir.Path);
        var warnings = new List<string>();
        // ImportUnsaved moves readable files into the logbook and returns how many, so Load then
        // finds the one flight.
        Assert.Equal(1, next.ImportUnsaved((_, text) => warnings.Add(text)));
        Assert.Equal(1, next.Load(Quiet));
        Assert.Equal(f.Id, Assert.Single(next.Rows()).Id);
        // The one that can't be read stays aside, and says so.
        Assert.Contains("broken.json", Assert.Single(warnings));
        // After the import, only the unreadable file is left in the unsaved folder.
        Assert.Equal(new[] { "broken.json" }, Directory.GetFiles(Path.Combine(dir.Path, "unsaved")).Select(Path.GetFileName));
    }

    [Fact]
    public void The_samples_are_added_and_removed_and_count_only_while_there_is_no_flight_of_your_own()
    {
        using var dir = new TempDir();
        var book = new Logbook(dir.Path);
        // Samples alone count in Stats. Once a flight of the pilot's own is saved, Stats counts
        // only that one, though Rows still lists all 20.
        Assert.Equal(19, book.AddSamples(Flown.Now, "Ann"));
        Assert.Equal(19, book.Stats(Flown.Now).Flights);
        var mine = Flown.All()[4];
        // A new id keeps this flight apart from the sample made from the same log.
        mine.Id = "own-" + mine.Id;
        book.Save(mine);
        Assert.Equal(20, book.Rows().Count);
        Assert.Equal(1, book.Stats(Flown.Now).Flights);

        Assert.Equal(19, book.RemoveSamples());
        Assert.Equal(mine.Id, Assert.Single(book.Rows()).Id);
        // RemoveSamples deletes their files too, leaving a single .json in the folder.
        Assert.Single(Directory.GetFiles(dir.Path, "*.json"));
    }

    [Fact]
    public void Flights_at_an_airport_are_scored_again_when_its_runways_change()
    {
        using var dir = new TempDir();
        var book = new Logbook(dir.Path);
        var f = Flown.All()[2]; // EGLL to LFPG
        book.Save(f);
        var before = book.Rows()[0].Score;
        try
        {
            // Runways is a static hook that returns a runway only for landings at LFPG here; the
            // finally block sets it back to null so other tests don't see it.
            Logbook.Runways = x => x.Landing?.Icao == "LFPG" ? Flown.Runway(x.Landing) : null;
            // Rescore matches the landing airport regardless of case and returns how many flights
            // it scored again. The flight only departs EGLL, so EGLL gives 0.
            Assert.Equal(0, book.Rescore("EGLL"));
            Assert.Equal(1, book.Rescore("lfpg"));
            Assert.NotNull(before);
            // The new score must equal a direct Compute on the same runway and differ from the
            // score saved before the hook was set.
            Assert.Equal(LandingScore.Compute(f, Flown.Runway(f.Landing!))!.Score, book.Rows()[0].Score);
            Assert.NotEqual(before, book.Rows()[0].Score);
        }
        finally { Logbook.Runways = null; }
    }

    [Fact]
    public void An_older_flight_file_is_brought_up_to_date_and_a_newer_one_refused()
    {
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Say version 2 renamed flightNo to callsign: version 1 files (no version field) move it.
        var steps = new Func<JsonObject, JsonObject>[] { o => { o["callsign"] = o["flightNo"]?.DeepClone(); return o; } };
        // A landing fpm of 0.4 must come back null.
        var f = FlightFormat.Read("""{"id":"x","flightNo":"BAW 1","landing":{"fpm":0.4}}""", json, steps, 2)!;
        Assert.Equal(("BAW 1", 2), (f.Callsign, f.Version));
        Assert.Null(f.Landing!.Fpm);
        // A version above the current one is refused, and so is a version-1 file when no step is
        // given to raise it.
        Assert.Throws<InvalidDataException>(() => FlightFormat.Read("""{"version":3}""", json, steps, 2));
        Assert.Throws<InvalidDataException>(() => FlightFormat.Read("""{"version":1}""", json, [], 2));

        // The logbook reads through it: a file of no version is listed, one from a newer ZENSAVIO is left out.
        using var dir = new TempDir();
        // a.json has no version field and reads as version 1, while b.json at version 99 is
        // skipped with a warning that names a newer ZENSAVIO.
        File.WriteAllText(Path.Combine(dir.Path, "a.json"), """{"id":"a","start":"2025-06-01T10:00:00Z","to":{"icao":"LFPG"},"landed":"2025-06-01T11:00:00Z"}""");
        File.WriteAllText(Path.Combine(dir.Path, "b.json"), """{"version":99,"id":"b"}""");
        var warnings = new List<string>();
        var book = new Logbook(dir.Path);
        Assert.Equal(1, book.Load((_, text) => warnings.Add(text)));
        Assert.Equal(("a", "LFPG", true), (book.Rows()[0].Id, book.Rows()[0].To, book.Rows()[0].Landed));
        Assert.Contains("newer ZENSAVIO", Assert.Single(warnings));
    }
}
