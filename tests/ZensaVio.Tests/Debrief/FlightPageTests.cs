/*
 * Checks what is built from the sample flights: records and phases for one flight, its track as
 * GPX and KML, the logbook as CSV, and group legs joined into trips. Flights come from Flown,
 * which makes the samples the pilot's own relative to a fixed now. Book saves them into a Logbook
 * in a temporary folder. Rows then gives the summaries that FlightRecords, LogbookCsv.Pick and the
 * trip grouping work from, and Open reads a full log back.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using ZensaVio.Debrief;

namespace ZensaVio.Tests.Debrief;

public class FlightPageTests
{
    /// <summary>
    /// Saves each flight into a new logbook on dir, so that Rows and Open see them as flown; the
    /// caller disposes dir.
    /// </summary>
    static Logbook Book(TempDir dir, IEnumerable<FlightLog> flights)
    {
        var book = new Logbook(dir.Path);
        foreach (var f in flights) book.Save(f);
        return book;
    }

    [Fact]
    public void A_flight_opened_from_the_logbook_shows_its_records_and_phases()
    {
        using var dir = new TempDir();
        var all = Flown.All();
        var book = Book(dir, all);
        var log = book.Open(all[2].Id); // EGLL to LFPG, 312 fpm, 4 days back

        // Records compare this flight with every row in the book. Its 312 fpm ranks 17th of 19 by
        // softness, LFPG appears for the first time, and it is the seventh flight in June, counted
        // in UTC.
        Assert.Equal(new[] { "17th softest landing of 19", "First time into LFPG", "7th flight in June" },
            FlightRecords.For(log, book.Rows(), TimeZoneInfo.Utc));
        // Alone, there is nothing to beat.
        Assert.Empty(FlightRecords.For(log, [], TimeZoneInfo.Utc));

        var phases = FlightPhases.From(log);
        // Taxi times are in seconds, 540 out and 375 in, and climb, cruise and descent together
        // add up to the whole time in the air.
        Assert.Equal((540, 375), (phases.TaxiOutS, phases.TaxiInS));
        Assert.Equal(log.AirS, phases.ClimbS + phases.CruiseS + phases.DescentS);
        Assert.InRange(phases.TopGsKt!.Value, 422, 438); // cruise, 430 kt give or take 8
    }

    [Fact]
    public void The_track_goes_out_as_gpx_and_kml()
    {
        var f = Flown.All()[2];
        XNamespace gpx = "http://www.topografix.com/GPX/1/1", kml = "http://www.opengis.net/kml/2.2";

        var g = XDocument.Parse(TrackFiles.Gpx(f, "Ann"));
        var points = g.Descendants(gpx + "trkpt").ToList();
        Assert.Equal(f.Track.Count, points.Count);
        // Latitude is written with six decimals in the invariant culture, and a track point holds
        // latitude at index 1.
        Assert.Equal(f.Track[0][1].ToString("F6", CultureInfo.InvariantCulture), points[0].Attribute("lat")!.Value);
        Assert.Equal(new[] { "EGLL", "LFPG" }, g.Descendants(gpx + "wpt").Select(w => w.Element(gpx + "name")!.Value));
        Assert.StartsWith("Flown by Ann · Airbus A320neo · MSFS 2024", g.Descendants(gpx + "desc").First().Value);

        var k = XDocument.Parse(TrackFiles.Kml(f, "Ann"));
        var line = k.Descendants(kml + "LineString").Single().Element(kml + "coordinates")!.Value.Split(' ');
        Assert.Equal(f.Track.Count, line.Length);
        // Longitude first, altitude in metres.
        var last = f.Track[^1];
        // Each KML coordinate is lon,lat,alt, with altitude as feet times 0.3048 to one decimal:
        // 10,000 ft would give 3048.0.
        Assert.Equal(string.Create(CultureInfo.InvariantCulture, $"{last[2]:F6},{last[1]:F6},{last[3] * 0.3048:F1}"), line[^1]);
    }

    [Fact]
    public void The_logbook_goes_out_as_csv_for_a_spreadsheet()
    {
        using var dir = new TempDir();
        var all = Flown.All();
        // A spreadsheet would treat a leading = as a formula, so the export must write this
        // callsign quoted, with a leading apostrophe and its inner quotes doubled.
        all[0].Callsign = "=HYPERLINK(\"x\")";
        var book = Book(dir, all);

        // "month" keeps the rows from the month of Flown.Now, counted in UTC, oldest first.
        var june = LogbookCsv.Pick(book.Rows(), false, "month", Flown.Now, TimeZoneInfo.Utc);
        Assert.Equal(9, june.Count);
        Assert.True(june.SequenceEqual(june.OrderBy(r => r.Date)));
        var csv = LogbookCsv.Flights(june.Select(r => book.Open(r.Id)));
        var lines = csv.Split("\r\n");
        Assert.Equal(string.Join(",", LogbookCsv.FlightColumns), lines[0]);
        // Lines end with CRLF, so splitting leaves an empty string after the last one.
        Assert.Equal(11, lines.Length); // header, nine flights, and the last line's end
        Assert.Contains(",\"'=HYPERLINK(\"\"x\"\")\",", lines[9]);
        // Oldest-first order puts the latest flight, all[0], in lines[9], so its edited callsign
        // and landing figures show there.
        Assert.EndsWith(",-142,1.18,138,27L,0,0,FLY,no", lines[9]);

        var landings = LogbookCsv.GroupLandings(june.Select(r => book.Open(r.Id))).Split("\r\n");
        // GroupLandings writes one line for each pilot of each June group flight, three, three and
        // four of them, plus the header and the empty tail.
        Assert.Equal(1 + 3 + 3 + 4 + 1, landings.Length); // header, the pilots of JET, PKR and FLY
        // Bytes puts the UTF-8 byte order mark in front so spreadsheet programs read the text as
        // UTF-8; the rest is the CSV unchanged.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, LogbookCsv.Bytes(csv)[..3]);
        Assert.Equal(csv, Encoding.UTF8.GetString(LogbookCsv.Bytes(csv)[3..]));
        // An empty period keeps all 19 flights, while rows marked Sample are left out entirely.
        Assert.Equal(19, LogbookCsv.Pick(book.Rows(), false, "", Flown.Now).Count);
        Assert.Empty(LogbookCsv.Pick(book.Rows().Select(r => r with { Sample = true }).ToList(), false, "", Flown.Now));
    }

    [Fact]
    public void Group_legs_flown_within_three_hours_make_one_trip_that_goes_out_as_csv()
    {
        using var dir = new TempDir();
        var first = Flown.All()[0]; // EGPF to EGLL in group FLY, four pilots
        // A second leg leaves two hours after the first leg's on-blocks, from where that leg
        // landed. Its group code is lower case, yet it must join the trip with FLY.
        var next = new FlightLog
        {
            Id = "leg2", Start = first.OnBlocks!.Value.AddHours(2), From = first.To, To = new Place { Icao = "LFPG" },
            Group = new GroupSnapshot { Code = "fly", Pilots = { new() { Name = "Ann", IsYou = true, Fpm = 200 }, new() { Name = "Mike", Fpm = 250, Score = 80 } } },
        };
        next.Landed = next.Start.AddHours(1);
        // A third leg starting three and a half hours after the second lands is beyond the
        // three-hour limit, so it joins no trip.
        var late = new FlightLog { Id = "leg3", Start = next.Landed.Value.AddHours(3.5), Group = new GroupSnapshot { Code = "FLY" } };
        var book = Book(dir, [first, next, late]);

        var rows = book.Rows().ToDictionary(r => r.Id);
        // A trip takes its first leg's id, Leg counts from 1, and Legs is the number of legs in
        // the trip.
        Assert.Equal((first.Id, 1, 2), (rows[first.Id].Trip, rows[first.Id].Leg, rows[first.Id].Legs));
        Assert.Equal((first.Id, 2, 2), (rows["leg2"].Trip, rows["leg2"].Leg, rows["leg2"].Legs));
        Assert.Equal("", rows["leg3"].Trip);

        var trip = LogbookCsv.Trip(book.Rows().Where(r => r.Trip == first.Id)).Split("\r\n");
        // Header, four pilots from the first leg, two from the second, and the empty tail.
        Assert.Equal(1 + 4 + 2 + 1, trip.Length);
        // The trip CSV keeps the group code as written on the leg and gives Mike's 250 fpm as
        // -250.
        Assert.Equal("2,2025-06-14,fly,EGLL,LFPG,Mike,no,-250,80", trip[^2]);
    }
}
