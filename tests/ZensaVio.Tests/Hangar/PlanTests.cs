/*
 * Tests that a .pln flight plan is read, previewed and then loaded as the plan. Three library
 * add-ons each carry a one-airport BGL, two for the plan's ends and one far away. The far one is
 * linked into Community, so it starts switched on. Preview shows what each switching mode would do
 * without changing anything, and LoadPln queues the plan's add-ons to come on.
 */
using ZensaVio.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.Hangar;

public class PlanTests
{
    /// <summary>
    /// The plan has a departure, a destination and one VOR waypoint between them.
    /// </summary>
    const string PlnText = """
        <?xml version="1.0" encoding="UTF-8"?>
        <SimBase.Document Type="AceXML" version="1,1">
          <FlightPlan.FlightPlan>
            <Title>EGLL to LFPG</Title>
            <CruisingAlt>31000</CruisingAlt>
            <DepartureID>EGLL</DepartureID>
            <DepartureLLA>N51° 28' 12.00",W0° 27' 15.00",+000083.00</DepartureLLA>
            <DestinationID>LFPG</DestinationID>
            <DestinationLLA>N49° 0' 35.00",E2° 32' 52.00",+000392.00</DestinationLLA>
            <ATCWaypoint id="DVR">
              <ATCWaypointType>VOR</ATCWaypointType>
              <WorldPosition>N51° 9' 45.00",E1° 21' 33.00",+031000.00</WorldPosition>
            </ATCWaypoint>
          </FlightPlan.FlightPlan>
        </SimBase.Document>
        """;

    [Fact]
    public void A_pln_is_read_previewed_and_taken_as_the_plan()
    {
        using var w = new HangarWorld();
        var egll = Addon(w.Library, "acme-egll", "Acme Heathrow");
        Directory.CreateDirectory(Path.Combine(egll, "scenery"));
        File.WriteAllBytes(Path.Combine(egll, "scenery", "egll.bgl"), Bgl("EGLL", 51.47, -0.4543));
        var lfpg = Addon(w.Library, "acme-lfpg", "Acme Paris");
        Directory.CreateDirectory(Path.Combine(lfpg, "scenery"));
        File.WriteAllBytes(Path.Combine(lfpg, "scenery", "lfpg.bgl"), Bgl("LFPG", 49.0097, 2.5479));
        var far = Addon(w.Library, "acme-klax", "Acme Los Angeles");
        Directory.CreateDirectory(Path.Combine(far, "scenery"));
        File.WriteAllBytes(Path.Combine(far, "scenery", "klax.bgl"), Bgl("KLAX", 33.9416, -118.4085));
        // Linking the far add-on into Community gives the "airports" mode something to switch off.
        Directory.CreateSymbolicLink(Path.Combine(w.Community, "acme-klax"), far);
        var file = Path.Combine(w.Root, "egll-lfpg.pln");
        File.WriteAllText(file, PlnText);
        var hangar = w.Start();

        var pln = Pln.Parse(PlnText, "egll-lfpg.pln");
        Assert.Equal(["EGLL", "LFPG"], pln.Airports.Select(a => a.Icao));
        // The route holds departure, waypoint and destination: 3 points.
        Assert.Equal(3, pln.Route.Count);

        var preview = hangar.Preview(pln.Title, pln.Airports.Select(a => (a.Icao, a.Lat, a.Lon)).ToList(), pln.Route);
        var rows = preview.Rows.ToDictionary(r => r.Mode);
        // The "none" mode changes nothing, "add" turns on the two plan airports, and "airports"
        // turns those two on and the far one off.
        Assert.Equal((0, 0), (rows["none"].On, rows["none"].Off));
        Assert.Equal(["Acme Heathrow", "Acme Paris"], rows["add"].OnTitles);
        Assert.Equal((2, 1), (rows["airports"].On, rows["airports"].Off));
        Assert.Equal(["Acme Los Angeles"], rows["airports"].OffTitles);
        // Pins show the current state, so KLAX is still on after the preview.
        Assert.Contains(preview.Pins, p => p.Icao == "KLAX" && p.On);
        Assert.Equal(0, hangar.Snapshot().Changes.On);   // a preview switches nothing

        // LoadPln returns null when the plan is taken.
        Assert.Null(hangar.LoadPln(file));
        var s = hangar.Snapshot();
        Assert.Equal(["EGLL", "LFPG"], s.Plan.Airports.Select(a => a.Icao));
        Assert.Equal(["on", "on"], s.Plan.Airports.Select(a => a.Status));   // the plan's add-ons wait to come on
        // Both pending switch-ons come from the plan.
        Assert.Equal((2, 2), (s.Changes.On, s.Changes.Plan));
        Assert.Equal(2, s.Plan.Along);
    }
}
