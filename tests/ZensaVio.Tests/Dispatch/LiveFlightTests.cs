/*
 * Tests the live-flight lookup against a fake web built with Answers. A pasted flight number,
 * callsign or link becomes one or more callsigns through the airline code file, and the aircraft
 * feed is asked for each callsign in turn. A route file kept under the airline's two-letter code
 * and the callsign supplies the airports. Every failure shown comes back as a sentence in Error,
 * not as an exception. The airline file is read from the test output's resources folder, so it
 * must be copied there.
 */
using System.Net;
using ZensaVio.Dispatch;

namespace ZensaVio.Tests.Dispatch;

public class LiveFlightTests
{
    /// <summary>
    /// Each call reads the file again, so no test shares an airline table with another.
    /// </summary>
    static AirlineCodes Airlines() => AirlineCodes.Load(Path.Combine(AppContext.BaseDirectory, "resources", "airlines.txt"));

    [Fact]
    public async Task LooksAFlightNumberUpUnderItsAirlinesCallsign()
    {
        // The feed gives type and registration in lower case and the expected flight has them
        // upper-cased. The route address is built from the two-letter code and the callsign.
        var web = new Answers()
            .On(LiveFlights.AircraftBase + "BAW283", """{"ac":[{"t":"b77w","r":"g-stbd","lat":57.0,"lon":-10.5,"track":300}]}""")
            .On(LiveFlights.RouteBase + "BA/BAW283.json", """
                {"_airports":[{"icao":"EGLL","name":"London Heathrow","lat":51.4775,"lon":-0.4614},
                              {"icao":"KLAX","name":"Los Angeles","lat":33.9425,"lon":-118.408}]}
                """);

        var (flight, error) = await LiveFlights.LookAsync(web.Client(), "BA283", Airlines());

        Assert.Null(error);
        Assert.Equal(new LiveFlight("BAW283", "BAW", "283", "B77W", "G-STBD", true, "EGLL", "London Heathrow", "KLAX", "Los Angeles", true,
            "BA283 is British Airways' flight number; it flies as BAW283."), flight);
        // The first callsign flying now ends the search: the shuttle's is never asked for.
        Assert.DoesNotContain(web.Asked, a => a.Contains("SHT283"));
    }

    [Fact]
    public async Task SaysWhyNothingWasFound()
    {
        // Answers picks the longest matching key, so the bare AircraftBase key answers every
        // callsign with an empty aircraft list, while the longer DLH4 key takes over for that
        // callsign alone and returns 503.
        var web = new Answers()
            .On(LiveFlights.AircraftBase, """{"ac":[]}""")
            .On(LiveFlights.AircraftBase + "DLH4", "", HttpStatusCode.ServiceUnavailable);
        var http = web.Client();
        var codes = Airlines();

        // U2 maps to two callsigns, as the last test shows; both are asked, both come back empty,
        // and the message names them in the file's order.
        Assert.StartsWith("U2008 is a flight number, and none of the callsigns it may fly under (EZY8, EJU8)", (await LiveFlights.LookAsync(http, "U2008", codes)).Error);
        Assert.StartsWith("The live aircraft data could not be reached just now, so DLH4", (await LiveFlights.LookAsync(http, "DLH4", codes)).Error);
        Assert.StartsWith("EZY1 is not flying right now", (await LiveFlights.LookAsync(http, "EZY1", codes)).Error);
        // Text that reads as neither flight number, callsign nor link gets the hint about pasting
        // a link.
        Assert.StartsWith("Paste a Flightradar24 flight link", (await LiveFlights.LookAsync(http, "hello", codes)).Error);
    }

    [Fact]
    public void ReadsTheCallsignOutOfWhatIsPasted()
    {
        // The callsign is taken from a link's path and upper-cased; input that starts with a digit
        // or holds a space gives null.
        Assert.Equal("BAW283", LiveFlights.Callsign("flightradar24.com/data/flights/baw283"));
        Assert.Equal("BAW283", LiveFlights.Callsign("https://www.flightradar24.com/BAW283/3c1f2a8b"));
        Assert.Null(LiveFlights.Callsign("1AB23"));
        Assert.Null(LiveFlights.Callsign("BAW 283"));
    }

    [Fact]
    public void AirlineFileMapsCodesBothWays()
    {
        var codes = Airlines();

        Assert.Equal([("EZY", "easyJet"), ("EJU", "easyJet Europe")], codes.For("u2"));
        Assert.Equal(("BA", "British Airways"), (codes.IataOf("baw"), codes.NameOf("BAW")));
        Assert.Empty(codes.For("ZZ"));
        // Of the three lines only one yields an entry, and a CRLF line ending does not keep it
        // from being read.
        Assert.Equal(1, AirlineCodes.Parse("BAW\tBAW\tbad\nBA\tbaw\tbad\nBA\tBAW\tBritish Airways\r\n").Count);
    }
}
