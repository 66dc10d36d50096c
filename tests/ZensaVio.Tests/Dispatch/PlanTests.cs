/*
 * Tests the rough plan that Aircraft.Build makes from legs of (from, to, distance) and a type
 * code. Distance is rounded, times and cruise level follow the type, and fuel splits into taxi,
 * trip, extra and reserve only when the type is known. Level choice by course and the check on
 * brief units are covered too.
 */
using System.Text.Json;
using ZensaVio.Dispatch;

namespace ZensaVio.Tests.Dispatch;

public class PlanTests
{
    [Fact]
    public void BuildsARoughPlanForAKnownType()
    {
        // The 188.4 nm leg rounds to 188, and the lower-case type code is upper-cased.
        var plan = Aircraft.Build([("EGLL", "LFPG", 188.4)], "a20n");

        Assert.Equal(("A20N", "Airbus A320neo", 188, 1507, 2587, 31000), (plan.Type, plan.TypeName, plan.Nm, plan.AirS, plan.BlockS, plan.CruiseFt));
        // The parts add to the total: 165 + 921 + 46 + 1100 = 2232 kg.
        Assert.Equal((165, 921, 46, 1100, 2232), (plan.TaxiKg, plan.TripKg, plan.ExtraKg, plan.ReserveKg, plan.TotalKg));
        Assert.Equal(new RoughLeg("EGLL", "LFPG", 188, 1507, 31000), Assert.Single(plan.Legs));
    }

    [Fact]
    public void AnUnknownTypeGetsTimesButNoFuel()
    {
        var plan = Aircraft.Build([("EGLL", "LFPG", 188.4)], "ZZZZ");

        Assert.Null(Aircraft.Find("ZZZZ"));
        // An unknown type still gets an air time, 1615 s against 1507 s for the A20N, with an
        // empty name.
        Assert.Equal(("ZZZZ", "", 1615), (plan.Type, plan.TypeName, plan.AirS));
        Assert.Null(plan.TripKg);
        Assert.Null(plan.TotalKg);
        // With no legs the air time and cruise level are zero but block time is still 1080 s, the
        // same gap as 2587 − 1507 in the first test, so block time carries a fixed part on top of
        // the flying time.
        Assert.Equal((0, 1080, 0), (Aircraft.Build([], "A20N").AirS, Aircraft.Build([], "A20N").BlockS, Aircraft.Build([], "A20N").CruiseFt));
    }

    [Fact]
    public void LevelsFollowTheCourse()
    {
        // From 35400 an eastbound course of 90 takes 35000 and a westbound course of 270 takes
        // 36000; a level already right for the course stays, and 1000 eastbound rises to 3000.
        Assert.Equal(35000, Aircraft.Level(35400, 90));
        Assert.Equal(36000, Aircraft.Level(35400, 270));
        Assert.Equal(36000, Aircraft.Level(36000, 270));
        Assert.Equal(3000, Aircraft.Level(1000, 90));
        // From 18000 the level is written as a flight level; 9500 is written in feet with a
        // thousands separator.
        Assert.Equal(("FL180", "9,500 ft"), (Aircraft.LevelText(18000), Aircraft.LevelText(9500)));
    }

    [Fact]
    public void BriefUnitsTakeOnlyKnownValues()
    {
        const string all = """{"weight":"kg","fuelAs":"L","fuelType":"jet","alt":"ft","dist":"nm","speed":"kt","temp":"C","press":"hPa","time":"utc"}""";

        Assert.Equal(new BriefUnits("kg", "L", "jet", "ft", "nm", "kt", "C", "hPa", "utc"), BriefUnits.Clean(JsonDocument.Parse(all).RootElement));
        // Clean gives null when any value is outside its known set, case included, when a key is
        // missing, or when the root is not an object.
        Assert.Null(BriefUnits.Clean(JsonDocument.Parse(all.Replace("\"kg\"", "\"KG\"")).RootElement));
        Assert.Null(BriefUnits.Clean(JsonDocument.Parse(all.Replace("\"time\":\"utc\"", "\"x\":\"utc\"")).RootElement));
        Assert.Null(BriefUnits.Clean(JsonDocument.Parse("[]").RootElement));
        // TypeKey trims and upper-cases; a one-letter input gives an empty key.
        Assert.Equal(("B738", ""), (BriefUnits.TypeKey(" b738 "), BriefUnits.TypeKey("B")));
    }
}
