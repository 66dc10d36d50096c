/*
 * Tests the runway table. AirportWeather.Shared reads the runway file into ends keyed by airport,
 * EndsFor and Runways look them up, and ForMap lays runways out for drawing near a field. Runways
 * reported by the sim replace the file's ends for an airport until ClearFromSim, and that state is
 * static, so the test that sets it clears it in finally.
 */
using ZensaVio.Dispatch;

namespace ZensaVio.Tests.Dispatch;

// The only class that sets runways from the sim: that table is static, so its tests run here, in turn.
public class RunwayTests
{
    static readonly string RunwayFile = Path.Combine(AppContext.BaseDirectory, "resources", "runways.txt");

    [Fact]
    public void LoadsTheRunwayFileAndGivesAnAirportsEnds()
    {
        var ours = AirportWeather.Shared(RunwayFile);

        // The airport code is trimmed and matched regardless of case.
        var egll = AirportWeather.EndsFor(ours, " egll ")!;

        // Ends come line by line: each line's first end, then its opposite end.
        Assert.Equal(["09L", "27R", "09R", "27L"], egll.Select(e => e.Ident));
        // The opposite end of a line takes its own heading and the swapped elevations and coordinates.
        Assert.Equal(new RunwayEnd("27L", 270, true, 12008, "H", "09R", 77, 75, 51.4650, -0.4340, 51.4647, -0.4823), egll[3]);
        Assert.True(egll[3].HasEnds);
        // EGKK's runway has no surveyed threshold coordinates, so HasEnds is false.
        Assert.False(ours["EGKK"][0].HasEnds);
        Assert.Equal(["09L/27R", "09R/27L"], AirportWeather.Runways(egll).Select(r => r.Ends));
        // An unknown or empty code gives null, not an empty list.
        Assert.Null(AirportWeather.EndsFor(ours, "ZZZZ"));
        Assert.Null(AirportWeather.EndsFor(ours, ""));
    }

    [Fact]
    public void MapDrawsSurveyedRunwaysEndToEndAndOthersAsBars()
    {
        var ours = AirportWeather.Shared(RunwayFile);

        var heathrow = AirportWeather.ForMap(ours["EGLL"], 51.4775, -0.4614);
        var gatwick = AirportWeather.ForMap(ours["EGKK"], 51.1481, -0.1903);

        // A surveyed runway is drawn from one threshold's coordinates to the other's, lines in
        // file order.
        Assert.Equal([new MapRunway(51.4775, -0.4849, 51.4777, -0.4332, 12802, "H", "09L", "27R", true),
                      new MapRunway(51.4647, -0.4823, 51.4650, -0.4340, 12008, "H", "09R", "27L", true)], heathrow);
        var bar = Assert.Single(gatwick);
        Assert.Equal(("08R", "26L", false), (bar.End1, bar.End2, bar.Real));
        // A runway without coordinates becomes a bar centred on the field position passed in.
        Assert.Equal(51.1481, (bar.Lat1 + bar.Lat2) / 2, 6);
        // Runways whose middle lies far from the given field are not drawn.
        Assert.Empty(AirportWeather.ForMap(ours["EGLL"], 51.1481, -0.1903));
        // A NaN field position draws nothing.
        Assert.Empty(AirportWeather.ForMap(ours["EGKK"], double.NaN, double.NaN));
    }

    [Fact]
    public void RunwaysFromTheSimOverrideTheFile()
    {
        var ours = AirportWeather.Shared(RunwayFile);
        try
        {
            // The file's ends for EGLL fill what the sim tuple lacks: in the result 269.6 rounds
            // to 270, the reverse end is 90, and the elevations 77 and 75 come from the file.
            var sim = AirportWeather.FromSimRunways([(51.4650, -0.4340, 51.4647, -0.4823, "27L", "09R", 12000, 269.6, "ASPHALT")], ours["EGLL"]);
            AirportWeather.SetFromSim("EGLL", sim);
            // An empty list records nothing, so HasFromSim stays false for EGKK.
            AirportWeather.SetFromSim("EGKK", []);

            var ends = AirportWeather.EndsFor(ours, "EGLL")!;

            Assert.Equal([("27L", 270, 77), ("09R", 90, 75)], ends.Select(e => (e.Ident, e.HeadingTrue, e.ElevationFt ?? 0)));
            Assert.True(AirportWeather.HasFromSim("EGLL"));
            Assert.False(AirportWeather.HasFromSim("EGKK"));
            AirportWeather.ClearFromSim();
            // After clearing, the four ends from the file are back.
            Assert.Equal(4, AirportWeather.EndsFor(ours, "EGLL")!.Count);
        }
        finally { AirportWeather.ClearFromSim(); }
    }
}
