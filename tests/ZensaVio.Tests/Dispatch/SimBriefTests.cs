/*
 * Tests reading a SimBrief plan from XML or JSON into airports, weather, fuel and navlog fixes,
 * fetching a pilot's latest plan by username through Answers, building the dispatch link from a
 * checked request, and reading the aircraft type list. Read returns a (plan, error) pair;
 * FetchAsync also returns the raw text it received.
 */
using System.Net;
using ZensaVio.Dispatch;

namespace ZensaVio.Tests.Dispatch;

public class SimBriefTests
{
    // The plan is from Glasgow to Heathrow; true minus magnetic track at the first fix gives a variation of -2.
    const string Xml = """
<?xml version="1.0" encoding="UTF-8"?>
<OFP>
  <fetch><status>Success</status></fetch>
  <params><units>kgs</units><static_id>7</static_id></params>
  <general><icao_airline>BAW</icao_airline><flight_number>1487</flight_number><route>TLA UN601 LAKEY</route><initial_altitude>36000</initial_altitude></general>
  <origin><icao_code>EGPF</icao_code><plan_rwy>23</plan_rwy><metar>EGPF 301150Z 24015G25KT 9999 BKN012 08/05 Q1002</metar></origin>
  <destination><icao_code>EGLL</icao_code><plan_rwy>27L</plan_rwy><pos_lat>51.4775</pos_lat><pos_long>-0.4614</pos_long></destination>
  <weather><dest_metar>EGLL 301150Z 30020KT CAVOK 12/04 Q1015</dest_metar></weather>
  <atc><callsign>BAW1487</callsign></atc>
  <aircraft><icaocode>B78X</icaocode><reg>G-ZBLA</reg></aircraft>
  <navlog>
    <fix><ident>TOC</ident><pos_lat>55.2</pos_lat><pos_long>-3.1</pos_long><track_true>150</track_true><track_mag>152</track_mag></fix>
    <fix><ident>TOD</ident><pos_lat>52.1</pos_lat><pos_long>-1.0</pos_long></fix>
  </navlog>
  <fuel><plan_ramp>12800</plan_ramp></fuel>
</OFP>
""";

    /// <summary>
    /// Positions and tracks appear both quoted and bare, TOD has no tracks, and units are given as
    /// "lbs".
    /// </summary>
    const string Json = """
{"fetch":{"status":"Success"},"params":{"units":"lbs"},"origin":{"icao_code":"EGPF"},
 "destination":{"icao_code":"EGLL","plan_rwy":"27L"},"weather":{"dest_metar":"EGLL 301150Z 30020KT CAVOK 12/04 Q1015"},
 "navlog":{"fix":[{"ident":"TOC","pos_lat":"55.2","pos_long":"-3.1","track_true":"150","track_mag":"152"},
                  {"ident":"TOD","pos_lat":52.1,"pos_long":-1.0}]}}
""";

    [Fact]
    public void ReadsAPlanFromItsXml()
    {
        var (plan, error) = SimBrief.Read(Xml, "file");

        Assert.Null(error);
        // The unit "kgs" comes out as "kg".
        Assert.Equal(("EGPF", "EGLL", "BAW1487", "B78X", "kg"), (plan!.Origin.Icao, plan.Destination.Icao, plan.Callsign, plan.AircraftType, plan.Units));
        Assert.Equal(36000, plan.CruiseFt);
        Assert.Equal(12800, plan.Fuel.Ramp);
        // TOC is found by its ident among the navlog fixes.
        Assert.Equal("TOC", plan.Toc!.Ident);
        // The origin's own METAR is decoded: wind, gust, ceiling and category.
        var o = plan.Origin.Wx!;
        // BKN012 is the lowest broken layer, a 1200 ft ceiling, which makes the category MVFR.
        Assert.Equal((240, 15, 25, 1200, "MVFR"), (o.WindDir, o.WindKt, o.GustKt, o.CeilingFt, o.Category));
        // The destination's comes from the weather block; 27L is 270 magnetic, 268 true, so 300/20
        // gives 17 kt of headwind and 11 kt across from the right.
        Assert.True(plan.Destination.Wx!.Cavok);
        // The 300° wind is 32° off 268: 20 × cos 32° ≈ 17 and 20 × sin 32° ≈ 10.6, rounded to 11.
        // The last field is null because this METAR has no gust.
        Assert.Equal(new RunwayWind("27L", 268, 17, 11, "right", null), plan.Destination.RunwayWind);
    }

    [Fact]
    public void ReadsAPlanFromItsJson()
    {
        var (plan, error) = SimBrief.Read(Json, "file");

        Assert.Null(error);
        Assert.Equal("lb", plan!.Units);
        Assert.Equal(["TOC", "TOD"], plan.Fixes.Select(f => f.Ident));
        Assert.Equal(52.1, plan.Tod!.Lat);
        // The variation is read from the quoted tracks "150" and "152" too, giving the same 268.
        Assert.Equal(268, plan.Destination.RunwayWind!.Heading);
    }

    [Fact]
    public void ReadRefusesWhatIsNoPlan()
    {
        // An HTML page and broken JSON are refused with the same opening words.
        Assert.StartsWith("That is not a SimBrief plan", SimBrief.Read("<html>down</html>", "file").Error);
        Assert.StartsWith("That is not a SimBrief plan", SimBrief.Read("{not json", "file").Error);
        // A plan with an origin but no destination is refused.
        Assert.Equal("That SimBrief plan has no departure and arrival in it.", SimBrief.Read("<OFP><origin><icao_code>EGPF</icao_code></origin></OFP>", "file").Error);
    }

    [Fact]
    public async Task FetchesThePilotsLatestPlan()
    {
        var web = new Answers().On(SimBrief.FetchUrl("pilot"), Xml);

        // The username is trimmed before it goes into the address, as the asked list shows.
        var (plan, error, raw) = await SimBrief.FetchAsync(web.Client(), " pilot ");

        Assert.Null(error);
        Assert.Equal("EGLL", plan!.Destination.Icao);
        // The raw text is exactly the body that was served.
        Assert.Equal(Xml, raw);
        Assert.Equal(["https://www.simbrief.com/api/xml.fetcher.php?username=pilot"], web.Asked);
    }

    [Fact]
    public async Task FetchSaysWhyThereIsNoPlan()
    {
        var web = new Answers()
            .On(SimBrief.FetchUrl("nobody"), "", HttpStatusCode.BadRequest)
            .On(SimBrief.FetchUrl("unknown"), "<OFP><fetch><status>Error: Unknown UserID</status></fetch></OFP>", HttpStatusCode.BadRequest);
        var http = web.Client();

        // A 400 with an empty body means no plan; a 400 whose OFP carries a status has the text
        // after "Error: " passed on.
        Assert.Equal("SimBrief has no plan for that username.", (await SimBrief.FetchAsync(http, "nobody")).Error);
        Assert.Equal("SimBrief says: Unknown UserID", (await SimBrief.FetchAsync(http, "unknown")).Error);
        Assert.Equal("Enter your SimBrief username.", (await SimBrief.FetchAsync(http, "  ")).Error);
        // A blank username is refused before any request, so only two addresses are asked.
        Assert.Equal(2, web.Asked.Count);
    }

    [Fact]
    public void DispatchLinkCarriesTheCheckedFields()
    {
        // Fields arrive as typed: a lower-case origin, cargo with a comma, cruise without FL, time
        // as h:mm.
        var (url, error) = SimBrief.DispatchUrl(new DispatchRequest("egpf", "EGLL", "B78X", Airline: "BAW", FlightNumber: "1487",
            Cargo: "12,500", Cruise: "360", Altn: "EGKK", Departs: "7:05"));

        Assert.Null(error);
        // Cargo "12,500" becomes 12.5, cruise "360" becomes FL360, "7:05" splits into deph=7 and
        // depm=05, and origin is upper-cased.
        Assert.Equal(SimBrief.DispatchBase + "?orig=EGPF&dest=EGLL&type=B78X&airline=BAW&fltnum=1487&cargo=12.5&fl=FL360&altn=EGKK&deph=7&depm=05", url);
        Assert.StartsWith("Enter where you are flying to", SimBrief.DispatchUrl(new DispatchRequest("EGPF", "X", "B78X")).Error);
        // A destination too short or too long is refused with a message naming it.
        Assert.Contains("EGLLX is longer", SimBrief.DispatchUrl(new DispatchRequest("EGPF", "EGLLX", "B78X")).Error);
    }

    [Fact]
    public void ReadsSimBriefsAircraftList()
    {
        // Each type takes its id, or its key when it has none, upper-cased; the seven-letter id is
        // dropped, and the rows come back ordered by code.
        var types = AircraftTypes.ParseSimBrief("""{"aircraft":{"a":{"id":"b738","name":"Boeing 737-800"},"A20N":{"name":"A320neo"},"x":{"id":"TOOLONG"}}}""");

        Assert.Equal([new TypeRow("A20N", "A320neo"), new TypeRow("B738", "Boeing 737-800")], types);
        // Text that is not JSON gives an empty list.
        Assert.Empty(AircraftTypes.ParseSimBrief("not json"));
    }
}
