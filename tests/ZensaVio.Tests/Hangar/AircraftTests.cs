/*
 * Builds a scratch library with HangarWorld and checks how the hangar reads aircraft.cfg and
 * flight_model.cfg files. One add-on is an aircraft with a type designator and reference speeds,
 * and another is a livery whose base_container points back at it. The hangar merges both packages
 * into one aircraft type, finds the fleet by type and title, lists every owned title, and reports
 * the livery as painting its base.
 */
using ZensaVio.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.Hangar;

public class AircraftTests
{
    [Fact]
    public void Aircraft_cfg_files_give_the_types_the_fleet_and_the_livery_owners()
    {
        using var w = new HangarWorld();
        // The trailing "; the type" on the designator line has to be dropped for the type to read
        // "A20N".
        Addon(w.Library, "acme-a320", "Acme A320neo", "AIRCRAFT", files:
        [
            ("SimObjects/Airplanes/acme-a320/aircraft.cfg", """
                [GENERAL]
                icao_type_designator = "A20N" ; the type
                [FLTSIM.0]
                title = "Acme A320neo House"
                ui_manufacturer = "Acme"
                ui_type = "A320neo"
                """),
            ("SimObjects/Airplanes/acme-a320/flight_model.cfg", """
                [REFERENCE SPEEDS]
                cruise_speed = 450
                max_indicated_speed = 350
                max_mach = 0.82
                """),
            ("SimObjects/Airplanes/acme-a320/model/model.cfg", "[models]\nnormal=a320.xml"),
        ]);
        Addon(w.Library, "paint-a320", "Blue A320 paint", "LIVERY", files:
        [
            ("SimObjects/Airplanes/paint-a320/aircraft.cfg", """
                [VARIATION]
                base_container = "..\acme-a320"
                [FLTSIM.0]
                title = "Acme A320neo Blue"
                """),
        ]);
        var hangar = w.Start();

        // The livery has no designator of its own, yet it is counted under the same single type as
        // its base.
        var type = Assert.Single(hangar.Aircraft());
        Assert.Equal(("A20N", "Acme A320neo"), (type.Type, type.Name));
        Assert.Equal(["acme-a320", "paint-a320"], type.Packages.Order());

        var fleet = hangar.ForType("A20N", ["Acme A320neo House"])!;
        Assert.Equal("acme-a320", fleet.Name);
        // Cruise speed and maximum Mach are read from the [REFERENCE SPEEDS] section of
        // flight_model.cfg.
        Assert.Equal((450d, (double?)null, 0.82), (fleet.Figures.CruiseKt!.Value, fleet.Figures.MaxKias, fleet.Figures.MaxMach!.Value));

        var owned = Assert.Single(hangar.OwnedAircraft());
        // The owned aircraft lists the base title first, then the livery's title.
        Assert.Equal(["Acme A320neo House", "Acme A320neo Blue"], owned.Titles);
        var paint = hangar.Snapshot().Packages.Single(p => p.Name == "paint-a320");
        Assert.Equal(("livery", "acme-a320", "acme-a320"), (paint.Kind, paint.Paints, paint.PaintsFor));
    }
}
