using System.Collections.Concurrent;
using ZensaVio.Sim;

namespace ZensaVio.Tests.Sim;

/// <summary>SimService's jobs, run against the simulator's stand-in and the flight each test describes.</summary>
[Collection("stand-in sim")]
public sealed class SimLinkTests
{
    [Fact]
    public void ConnectsWhileTheSimRunsAndDropsWhenItsProcessEnds()
    {
        using var s = new StandInSim(StandInSim.Flight);
        // Concurrent collections hold what the handlers record, because they are read here while
        // the link may still be raising events.
        var links = new ConcurrentQueue<(bool Up, string Sim)>();
        s.Sim.Connection += (up, sim) => links.Enqueue((up, sim));
        s.Sim.Start();
        s.Until(() => s.Sim.Connected, "connected");
        // The first event is the link coming up, named after the sim.
        Assert.Equal((true, "MSFS 2024"), links.First());
        Assert.Equal("MSFS 2024", s.Sim.SimVersion);

        s.EndProcess();
        s.Until(() => !s.Sim.Connected, "the link drops");
        // When the link drops, the last event carries an empty sim name.
        Assert.Equal((false, ""), links.Last());
        Assert.Contains(s.Log, l => l.StartsWith("warn: Disconnected: the sim"));
    }

    [Fact]
    public void ASimThatRefusesTheLinkIsAskedAgainUntilItAccepts()
    {
        using var s = new StandInSim(null);
        s.Sim.Start();
        s.Until(() => s.Log.Any(l => l.Contains("SimConnect is not accepting connections yet")), "the refusal is told");
        Assert.False(s.Sim.Connected);
        // Writing the flight now lets a later try connect without restarting the service.
        File.WriteAllText(s.FlightPath, StandInSim.Flight);
        s.Until(() => s.Sim.Connected, "connected on a later try");
    }

    [Fact]
    public void FollowsTheAircraft()
    {
        using var s = new StandInSim(StandInSim.Flight);
        SimPosition? position = null;
        SimFlight? flight = null;
        (string Title, string Atc)? aircraft = null;
        string? kind = null, type = null;
        s.Sim.Position += p => position = p;
        s.Sim.Flight += f => flight = f;
        s.Sim.Aircraft += (title, atc) => aircraft = (title, atc);
        s.Sim.AircraftKind += k => kind = k;
        s.Sim.AircraftType += t => type = t;
        s.Sim.Start();
        s.Until(() => position != null && flight != null && kind != null && type != null, "the aircraft is followed");

        Assert.True(s.Sim.InFlight);
        Assert.Equal(new SimPosition(47.5, -122.31, 1500, 181.5, 95, 1100, 1510), position);
        Assert.Equal(new SimFlight(-500, 90, 420, 170, 8, false, 4600), flight);
        Assert.Equal(("Stand-in Twin Test", "N42ZV"), aircraft);
        Assert.Equal("twin", kind);
        Assert.Equal("ZV99", type);
        Assert.Equal(position, s.Sim.Last);
    }

    [Fact]
    public void ReportsATouchdownWithItsRateAndG()
    {
        // Airborne from the start, on the ground 20 s in: past the 15 s a landing needs in the air.
        using var s = new StandInSim(StandInSim.Flight + """
            at 20
            SIM ON GROUND = 1
            PLANE TOUCHDOWN NORMAL VELOCITY = -3.5
            G FORCE = 1.374
            AIRSPEED INDICATED = 62.4
            VERTICAL SPEED = -200
            PLANE LATITUDE = 47.452
            """);
        var landings = new ConcurrentQueue<SimLanding>();
        s.Sim.Landed += l => landings.Enqueue(l);
        s.Sim.Start();
        s.Until(() => !landings.IsEmpty, "the landing", 60);

        var landing = Assert.Single(landings);
        // 3.5 ft/s × 60 = 210 fpm, reported without the sign.
        Assert.Equal(210, landing.Fpm);   // 3.5 ft/s
        // 1.374 is rounded to two places.
        Assert.Equal(1.37, landing.G);
        // 62.4 kt is reported as the whole number 62.
        Assert.Equal(62, landing.Kias);
        Assert.Equal(47.452, landing.Lat);
        // The count runs from the start of the flight to the touchdown at about 20 s.
        Assert.InRange(landing.AirborneS, 15, 25);
    }

    [Fact]
    public void ACommandAndAVariableSetReachTheSim()
    {
        using var s = new StandInSim(StandInSim.Flight);
        s.Sim.Start();
        s.Until(() => s.Sim.InFlight, "in the aircraft");

        // The name is given in lower case here, and the journal below shows it upper-cased.
        Assert.True(s.Sim.Send("parking_brakes"));
        Assert.True(s.Sim.Send("AXIS_ELEVATOR_SET", 7, 9));
        Assert.True(s.Sim.Set("L:ZV_FLAPS", "number", 2.5));
        double[]? read = null;
        var answered = false;
        s.Sim.ReadOnce([("L:ZV_FLAPS", "number")], v => { read = v; answered = true; });
        s.Until(() => answered, "the read-back");

        Assert.Equal([2.5], read);
        var journal = s.Journal.Split('\n');
        Assert.Contains("event PARKING_BRAKES 0", journal);
        // The two given values are padded with zeros to five.
        Assert.Contains("event AXIS_ELEVATOR_SET 7 9 0 0 0", journal);
        Assert.Contains("set L:ZV_FLAPS 2.5", journal);
    }

    [Fact]
    public void NothingIsSentWhileThePilotIsInTheMenus()
    {
        // At 0 s the camera state and the Sim flag put the pilot outside the aircraft.
        using var s = new StandInSim(StandInSim.Flight + "at 0\nCAMERA STATE = 12\nSim = 0\n");
        s.Sim.Start();
        // Waiting for the camera, not for flight, makes the refusals below certain to follow a
        // known state.
        s.Until(() => s.Sim.CameraKnown, "the camera is known");

        Assert.False(s.Sim.InFlight);
        Assert.False(s.Sim.Send("PARKING_BRAKES"));
        Assert.False(s.Sim.Set("L:ZV_FLAPS", "number", 1));
        Assert.Equal("you're not in the aircraft", s.Sim.SendRefusal);
        Assert.DoesNotContain("event", s.Journal);
    }

    [Fact]
    public void AnAirportsRunwaysAndTheNavaidsNearbyAreAskedAndAnswered()
    {
        using var s = new StandInSim(StandInSim.Flight);
        var runways = new ConcurrentDictionary<string, IReadOnlyList<SimRunway>>();
        IReadOnlyList<SimNavaid>? navaids = null;
        s.Sim.AirportRunways += (icao, list) => runways[icao] = list;
        s.Sim.Navaids += list => navaids = list;
        s.Sim.Start();
        s.Until(() => s.Sim.InFlight && s.Sim.Last != null, "in flight");
        // The ICAO code is asked in lower case, and the answer is keyed in upper case.
        s.Sim.WantAirportLayout("kzva");
        s.Sim.WantNavaids(true);
        s.Until(() => runways.ContainsKey("KZVA") && navaids?.Count == 2, "runways and navaids");

        var runway = Assert.Single(runways["KZVA"]);
        Assert.Equal(("18L", "36R", 6562, 180.0, "H"), (runway.End1, runway.End2, runway.LengthFt, runway.HeadingTrue, runway.Surface));
        // The 18L threshold lies 1000 m north of the centre, the 36R one 1000 m south.
        Assert.Equal(47.45 + 1000 / 111320.0, runway.Lat1, 6);
        Assert.Equal(47.45 - 1000 / 111320.0, runway.Lat2, 6);
        Assert.Equal(-122.31, runway.Lon1, 6);
        Assert.Contains(new SimNavaid("ZVO", "vordme", 47.6, -122.4, 116.8, double.NaN), navaids!);
        Assert.Contains(new SimNavaid("ZN", "ndb", 47.3, -122.2, 362, double.NaN), navaids!);
    }

    [Fact]
    public void AnAirportsStandsComeWithTheirKindNameAndNumber()
    {
        // KZVA gets a taxi point and stand C7 (name 14 is NAME_C), a ramp (type 2).
        using var s = new StandInSim(StandInSim.Flight.Replace("facility VOR",
            "facility TAXI_POINT\nTYPE = 1\nfacility TAXI_PARKING\nTYPE = 2\nNAME = 14\nNUMBER = 7\nRADIUS = 20\nfacility VOR"));
        AirportLayout? layout = null;
        s.Sim.AirportLayout += l => layout = l;
        s.Sim.Start();
        s.Until(() => s.Sim.InFlight && s.Sim.Last != null, "in flight");
        s.Sim.WantAirportLayout("kzva");
        s.Until(() => layout != null, "KZVA's layout");

        var stand = Assert.Single(layout!.Parking);
        // Name 14 and number 7 give the label C7, kind 2 and a radius of 20 m.
        Assert.Equal(("C7", 2, 7, 20.0), (stand.Label, stand.Kind, stand.Number, stand.RadiusM));
    }
}
