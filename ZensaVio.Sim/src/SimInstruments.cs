using System;

namespace ZensaVio.Sim
{
    /// <summary>
    /// A single aggregated snapshot of every datum a sim session can observe, in one immutable record per
    /// refresh pass.
    /// <para>
    /// NaN marks anything the sim has not published, so a UI knows to draw a dash rather than a zero.
    /// The indexed instruments hold a fixed <c>4</c> per axis.
    /// </para>
    /// </summary>
    public sealed record SimInstruments
    {
        /// <summary>
        /// Indicated airspeed, in knots. NaN until data arrives.
        /// </summary>
        public double Ias { get; init; } = double.NaN;

        /// <summary>
        /// Ground speed, in knots. NaN until data arrives.
        /// </summary>
        public double Gs { get; init; } = double.NaN;

        /// <summary>
        /// True airspeed, in knots. NaN until data arrives.
        /// </summary>
        public double Tas { get; init; } = double.NaN;

        /// <summary>
        /// Mach number. NaN until data arrives.
        /// </summary>
        public double Mach { get; init; } = double.NaN;

        /// <summary>
        /// Vertical speed, in feet per minute; positive is climbing. NaN until data arrives.
        /// </summary>
        public double Vs { get; init; } = double.NaN;

        /// <summary>
        /// Indicated altitude, in feet MSL. NaN until data arrives.
        /// </summary>
        public double Alt { get; init; } = double.NaN;

        /// <summary>
        /// Height above ground, in feet. NaN until data arrives.
        /// </summary>
        public double Agl { get; init; } = double.NaN;

        /// <summary>
        /// Ground (terrain) elevation under the aircraft, in feet MSL. NaN until data arrives.
        /// </summary>
        public double Ground { get; init; } = double.NaN;

        /// <summary>
        /// Heading, magnetic, in degrees; NaN until data arrives.
        /// </summary>
        public double HdgMag { get; init; } = double.NaN;

        /// <summary>
        /// Heading, true (geographic north), in degrees; NaN until data arrives.
        /// </summary>
        public double HdgTrue { get; init; } = double.NaN;

        /// <summary>
        /// Ground track, in degrees; NaN until data arrives.
        /// </summary>
        public double Track { get; init; } = double.NaN;

        /// <summary>
        /// Pitch attitude, in degrees; positive is nose up. NaN until data arrives.
        /// </summary>
        public double Pitch { get; init; } = double.NaN;

        /// <summary>
        /// Bank attitude, in degrees; positive is right wing down. NaN until data arrives.
        /// </summary>
        public double Bank { get; init; } = double.NaN;

        /// <summary>
        /// Turn rate, in degrees per second; positive is a right turn. NaN until data arrives.
        /// </summary>
        public double TurnRate { get; init; } = double.NaN;

        /// <summary>
        /// Turn-and-slip ball displacement in -1..+1; positive is off to the right. NaN until data arrives.
        /// </summary>
        public double Ball { get; init; } = double.NaN;

        /// <summary>
        /// Normal acceleration, in g. NaN until data arrives.
        /// </summary>
        public double G { get; init; } = double.NaN;

        /// <summary>
        /// Whether the aircraft is on the ground; false until data arrives.
        /// </summary>
        public bool OnGround { get; init; }

        /// <summary>
        /// Airspeed bug, in knots. NaN until data arrives.
        /// </summary>
        public double SpeedBug { get; init; } = double.NaN;

        /// <summary>
        /// Vertical speed bug, in feet per minute. NaN until data arrives.
        /// </summary>
        public double VsBug { get; init; } = double.NaN;

        /// <summary>
        /// Altitude bug, in feet MSL. NaN until data arrives.
        /// </summary>
        public double AltBug { get; init; } = double.NaN;

        /// <summary>
        /// Heading bug, in degrees. NaN until data arrives.
        /// </summary>
        public double HdgBug { get; init; } = double.NaN;

        /// <summary>
        /// Altimeter setting, in inches of mercury. NaN until data arrives.
        /// </summary>
        public double Qnh { get; init; } = double.NaN;

        /// <summary>
        /// Wind direction the wind is coming from, in degrees; NaN until data arrives.
        /// </summary>
        public double WindFrom { get; init; } = double.NaN;

        /// <summary>
        /// Wind speed, in knots; NaN until data arrives.
        /// </summary>
        public double WindKt { get; init; } = double.NaN;

        /// <summary>
        /// Zulu clock, in seconds since midnight. NaN until data arrives.
        /// </summary>
        public double ZuluSec { get; init; } = double.NaN;

        /// <summary>
        /// Local clock, in seconds since midnight. NaN until data arrives.
        /// </summary>
        public double LocalSec { get; init; } = double.NaN;

        /// <summary>
        /// Simulation rate. NaN until the rate reads.
        /// </summary>
        public double SimRate { get; init; } = double.NaN;

        /// <summary>
        /// Index of the NAV receiver the navigation readouts refer to; <c>1</c> until data arrives.
        /// </summary>
        public int NavIndex { get; init; } = 1;

        /// <summary>
        /// Course deviation. NaN until data arrives.
        /// </summary>
        public double Cdi { get; init; } = double.NaN;

        /// <summary>
        /// Glideslope deviation; NaN until data arrives.
        /// </summary>
        public double Gsi { get; init; } = double.NaN;

        /// <summary>
        /// Whether a localizer is being received; <c>false</c> until data arrives.
        /// </summary>
        public bool HasLoc { get; init; }

        /// <summary>
        /// Whether a glideslope is being received; <c>false</c> until data arrives.
        /// </summary>
        public bool HasGs { get; init; }

        /// <summary>
        /// Whether a DME distance is available; <c>false</c> until data arrives.
        /// </summary>
        public bool HasDme { get; init; }

        /// <summary>
        /// DME distance, in nautical miles; NaN until data arrives.
        /// </summary>
        public double Dme { get; init; } = double.NaN;

        /// <summary>
        /// Distance to the next GPS waypoint, in nautical miles; NaN until data arrives.
        /// </summary>
        public double WpDist { get; init; } = double.NaN;

        /// <summary>
        /// GPS time to the next waypoint, in seconds; NaN until data arrives.
        /// </summary>
        public double WpEte { get; init; } = double.NaN;

        /// <summary>
        /// Desired track to the next waypoint, in degrees; NaN until data arrives.
        /// </summary>
        public double WpDtk { get; init; } = double.NaN;

        /// <summary>
        /// Bearing to the next waypoint, in degrees; NaN until data arrives.
        /// </summary>
        public double WpBrg { get; init; } = double.NaN;

        /// <summary>
        /// ETE to the flight plan's final destination, in seconds; NaN until data arrives.
        /// </summary>
        public double GpsEte { get; init; } = double.NaN;

        /// <summary>
        /// Whether a GPS flight plan is loaded; <c>false</c> until data arrives.
        /// </summary>
        public bool GpsPlan { get; init; }

        /// <summary>
        /// Latitude, in degrees; NaN until data arrives.
        /// </summary>
        public double Lat { get; init; } = double.NaN;

        /// <summary>
        /// Longitude, in degrees; NaN until data arrives.
        /// </summary>
        public double Lon { get; init; } = double.NaN;

        /// <summary>
        /// COM1 active frequency, in MHz; NaN until data arrives.
        /// </summary>
        public double Com1 { get; init; } = double.NaN;

        /// <summary>
        /// COM2 active frequency, in MHz; NaN until data arrives.
        /// </summary>
        public double Com2 { get; init; } = double.NaN;

        /// <summary>
        /// NAV1 active frequency, in MHz; NaN until data arrives.
        /// </summary>
        public double Nav1 { get; init; } = double.NaN;

        /// <summary>
        /// Transponder code; NaN until data arrives.
        /// </summary>
        public double Squawk { get; init; } = double.NaN;

        // Ambient; NaN until data arrives.
        /// <summary>
        /// Outside air temperature, in degrees Celsius; NaN until data arrives.
        /// </summary>
        public double Oat { get; init; } = double.NaN;

        /// <summary>
        /// Sea-level pressure, in hectopascals; NaN until data arrives.
        /// </summary>
        public double SeaLevelHpa { get; init; } = double.NaN;

        /// <summary>
        /// Surface visibility, in metres; NaN until data arrives.
        /// </summary>
        public double VisibilityM { get; init; } = double.NaN;

        /// <summary>
        /// Precipitation intensity; NaN until data arrives.
        /// </summary>
        public double Precip { get; init; } = double.NaN;

        /// <summary>
        /// Ident of the next flight-plan waypoint; "" until data arrives.
        /// </summary>
        public string WpNext { get; init; } = "";

        /// <summary>
        /// Ident of the station the NAV receiver is tuned to; "" until data arrives.
        /// </summary>
        public string NavIdent { get; init; } = "";

        /// <summary>
        /// Idents of every NAV receiver, "" per slot that is empty; a fixed 4.
        /// </summary>
        public string[] NavIdents { get; init; } = { "", "", "", "" };

        // Powerplant.
        /// <summary>
        /// Count of engines the sim models; NaN until data arrives.
        /// </summary>
        public double Engines { get; init; } = double.NaN;

        /// <summary>
        /// Power-lever positions per engine; a fixed 4, NaN until data arrives.
        /// </summary>
        public double[] Throttle { get; init; } = { double.NaN, double.NaN, double.NaN, double.NaN };

        // Airframe.
        /// <summary>
        /// Flaps index the panel indicates; NaN until data arrives.
        /// </summary>
        public double FlapsIndex { get; init; } = double.NaN;

        /// <summary>
        /// Total flaps positions the sim has; NaN until data arrives.
        /// </summary>
        public double FlapsStops { get; init; } = double.NaN;

        /// <summary>
        /// Spoiler deployment in 0..1; NaN until data arrives.
        /// </summary>
        public double Spoilers { get; init; } = double.NaN;

        /// <summary>
        /// Whether the spoilers are armed; <c>false</c> until data arrives.
        /// </summary>
        public bool SpoilersArmed { get; init; }

        /// <summary>
        /// Elevator trim, in degrees; NaN until data arrives.
        /// </summary>
        public double ElevTrimDeg { get; init; } = double.NaN;

        /// <summary>
        /// Elevator trim in -1..+1; NaN until data arrives.
        /// </summary>
        public double ElevTrim { get; init; } = double.NaN;

        /// <summary>
        /// Rudder trim in -1..+1; NaN until data arrives.
        /// </summary>
        public double RudderTrim { get; init; } = double.NaN;

        /// <summary>
        /// Aileron trim in -1..+1; NaN until data arrives.
        /// </summary>
        public double AileronTrim { get; init; } = double.NaN;

        // Fuel.
        /// <summary>
        /// Total fuel on board, in pounds; NaN until data arrives.
        /// </summary>
        public double FuelLb { get; init; } = double.NaN;

        /// <summary>
        /// Total usable fuel capacity, in pounds; NaN until data arrives.
        /// </summary>
        public double FuelCapacityLb { get; init; } = double.NaN;

        /// <summary>
        /// Total fuel flow across the engines, in pounds per hour; NaN until data arrives.
        /// </summary>
        public double FuelFlowPph { get; init; } = double.NaN;

        /// <summary>
        /// Posted burn, in pounds per hour; NaN until data arrives.
        /// </summary>
        public double BurnPph { get; init; } = double.NaN;

        /// <summary>
        /// The hourly burn an endurance figure divides by: <see cref="BurnPph"/> when it is a finite positive
        /// figure, and otherwise <see cref="FuelFlowPph"/>.
        /// </summary>
        public double EndurancePph
        {
            // The fallback FuelFlowPph is returned as it stands, with no check of its own, so the
            // result can still be NaN, zero or negative; a caller that divides by it has to test
            // it again. The value is worked out afresh on each read, so it follows any BurnPph or
            // FuelFlowPph a with-expression sets.
            get
            {
                // The IsFinite test comes first because NaN fails every comparison: a NaN BurnPph
                // would pass a bare "<= 0.0" check and be returned as the divisor. Zero and
                // negative figures are turned away too, so an endurance division never runs
                // against 0 or a negative rate.
                if (!double.IsFinite(BurnPph) || BurnPph <= 0.0)
                {
                    // No usable burn figure, so the live fuel flow stands in for it.
                    return FuelFlowPph;
                }

                // Only a finite, strictly positive burn reaches this line. For example, BurnPph 0
                // with FuelFlowPph 420 yields 420, and BurnPph 380 with FuelFlowPph 420 yields
                // 380.
                return BurnPph;
            }
        }

        /// <summary>
        /// Cruise fuel flow, in pounds per hour; NaN until data arrives.
        /// </summary>
        public double CruisePph { get; init; } = double.NaN;

        // Gear.
        /// <summary>
        /// Whether the aircraft's gear retracts; <c>false</c> until data arrives.
        /// </summary>
        public bool GearRetractable { get; init; }

        /// <summary>
        /// Gear position per leg, 0..1; three legs, NaN until data arrives.
        /// </summary>
        public double[] Gear { get; init; } = new double[] { double.NaN, double.NaN, double.NaN };

        /// <summary>
        /// Whether the parking brake is set; <c>false</c> until data arrives.
        /// </summary>
        public bool ParkBrake { get; init; }

        /// <summary>
        /// Auto-brake selector position; NaN until data arrives.
        /// </summary>
        public double AutoBrake { get; init; } = double.NaN;

        /// <summary>
        /// Thrust reverser state; NaN until data arrives.
        /// </summary>
        public double Reverser { get; init; } = double.NaN;

        /// <summary>
        /// Pushback state; NaN until data arrives.
        /// </summary>
        public double Pushback { get; init; } = double.NaN;

        // Autopilot.
        /// <summary>
        /// Whether the autopilot is engaged; <c>false</c> until data arrives.
        /// </summary>
        public bool ApMaster { get; init; }

        /// <summary>
        /// Whether the autothrottle is engaged; <c>false</c> until data arrives.
        /// </summary>
        public bool ApThrottle { get; init; }

        /// <summary>
        /// Whether the autopilot is holding the heading bug; <c>false</c> until data arrives.
        /// </summary>
        public bool ApHdg { get; init; }

        /// <summary>
        /// Whether the autopilot is holding the altitude bug; <c>false</c> until data arrives.
        /// </summary>
        public bool ApAlt { get; init; }

        /// <summary>
        /// Whether the autopilot is holding the vertical speed bug; <c>false</c> until data arrives.
        /// </summary>
        public bool ApVs { get; init; }

        /// <summary>
        /// Whether the autopilot is tracking the approach; <c>false</c> until data arrives.
        /// </summary>
        public bool ApAppr { get; init; }

        /// <summary>
        /// Whether the approach is armed rather than tracking; <c>false</c> until data arrives.
        /// </summary>
        public bool ApApprArmed { get; init; }

        // Lights; false until data arrives.
        /// <summary>
        /// Light switch states, six of them; <c>false</c> until data arrives.
        /// </summary>
        public bool[] Lights { get; init; } = new bool[6];

        // Warnings; false until data arrives.
        /// <summary>
        /// Whether the stall warning is sounding; <c>false</c> until data arrives.
        /// </summary>
        public bool Stall { get; init; }

        /// <summary>
        /// Whether the over-speed warning is sounding; <c>false</c> until data arrives.
        /// </summary>
        public bool Overspeed { get; init; }

        /// <summary>
        /// Whether an engine fire is indicated; <c>false</c> until data arrives.
        /// </summary>
        public bool Fire { get; init; }

        /// <summary>
        /// How open the door is, in 0..1; NaN until data arrives.
        /// </summary>
        public double DoorOpen { get; init; } = double.NaN;

        /// <summary>
        /// Airframe icing, in 0..1; NaN until data arrives.
        /// </summary>
        public double Ice { get; init; } = double.NaN;

        /// <summary>
        /// Engine type of the modeled engine; NaN until data arrives.
        /// </summary>
        public double EngineType { get; init; } = double.NaN;

        /// <summary>
        /// N1 per engine, in percent; a fixed 4.
        /// </summary>
        public double[] N1 { get; init; } = { double.NaN, double.NaN, double.NaN, double.NaN };

        /// <summary>
        /// Engine RPM per engine; a fixed 4.
        /// </summary>
        public double[] Rpm { get; init; } = { double.NaN, double.NaN, double.NaN, double.NaN };

        /// <summary>
        /// EGT per engine; a fixed 4.
        /// </summary>
        public double[] Egt { get; init; } = { double.NaN, double.NaN, double.NaN, double.NaN };

        /// <summary>
        /// Oil pressure, in psi; NaN until data arrives.
        /// </summary>
        public double OilPsi { get; init; } = double.NaN;

        /// <summary>
        /// Oil temperature, in degrees Celsius; NaN until data arrives.
        /// </summary>
        public double OilC { get; init; } = double.NaN;

        /// <summary>
        /// ITT, in degrees Celsius; NaN until data arrives.
        /// </summary>
        public double IttC { get; init; } = double.NaN;

        /// <summary>
        /// Prop speed, in rpm; NaN until data arrives.
        /// </summary>
        public double PropRpm { get; init; } = double.NaN;

        /// <summary>
        /// Main bus voltage, in volts; NaN until data arrives.
        /// </summary>
        public double BusVolts { get; init; } = double.NaN;

        /// <summary>
        /// Battery voltage, in volts; NaN until data arrives.
        /// </summary>
        public double BatteryVolts { get; init; } = double.NaN;

        /// <summary>
        /// APU RPM percent; NaN until data arrives.
        /// </summary>
        public double Apu { get; init; } = double.NaN;

        /// <summary>
        /// Per-generator states; a fixed 4, <c>false</c> until data arrives.
        /// </summary>
        public bool[] Generators { get; init; } = { false, false, false, false };

        // Cabin pressurization.
        /// <summary>
        /// Cabin altitude, in feet MSL; NaN until data arrives.
        /// </summary>
        public double CabinAlt { get; init; } = double.NaN;

        /// <summary>
        /// Cabin climb, in feet per minute; NaN until data arrives.
        /// </summary>
        public double CabinRate { get; init; } = double.NaN;

        /// <summary>
        /// Cabin differential, in pounds per square inch; NaN until data arrives.
        /// </summary>
        public double CabinDiff { get; init; } = double.NaN;

        // Anti-ice; false until data arrives.
        /// <summary>
        /// Whether the pitot heat is on; <c>false</c> until data arrives.
        /// </summary>
        public bool PitotHeat { get; init; }

        /// <summary>
        /// Whether the engine anti-ice is on; <c>false</c> until data arrives.
        /// </summary>
        public bool EngineAntiIce { get; init; }

        /// <summary>
        /// Whether the wing de-ice is on; <c>false</c> until data arrives.
        /// </summary>
        public bool WingDeice { get; init; }

        /// <summary>
        /// Whether the window heat is on; <c>false</c> until data arrives.
        /// </summary>
        public bool WindowDeice { get; init; }

        // Performance, controls and the date.
        /// <summary>
        /// Total gross weight, in pounds; NaN until data arrives.
        /// </summary>
        public double WeightLb { get; init; } = double.NaN;

        /// <summary>
        /// Maximum gross weight, in pounds; NaN until data arrives.
        /// </summary>
        public double MaxWeightLb { get; init; } = double.NaN;

        /// <summary>
        /// Centre of gravity; NaN until data arrives.
        /// </summary>
        public double Cg { get; init; } = double.NaN;

        /// <summary>
        /// Yoke aileron position in -1..+1; NaN until data arrives.
        /// </summary>
        public double YokeX { get; init; } = double.NaN;

        /// <summary>
        /// Yoke elevator position in -1..+1; NaN until data arrives.
        /// </summary>
        public double YokeY { get; init; } = double.NaN;

        /// <summary>
        /// Rudder pedal position in -1..+1; NaN until data arrives.
        /// </summary>
        public double Rudder { get; init; } = double.NaN;

        /// <summary>
        /// Left toe-brake deflection; NaN until data arrives.
        /// </summary>
        public double BrakeLeft { get; init; } = double.NaN;

        /// <summary>
        /// Right toe-brake deflection; NaN until data arrives.
        /// </summary>
        public double BrakeRight { get; init; } = double.NaN;

        /// <summary>
        /// Zulu day of the month; NaN until data arrives.
        /// </summary>
        public double ZuluDay { get; init; } = double.NaN;

        /// <summary>
        /// Zulu month; NaN until data arrives.
        /// </summary>
        public double ZuluMonth { get; init; } = double.NaN;

        /// <summary>
        /// Zulu year; NaN until data arrives.
        /// </summary>
        public double ZuluYear { get; init; } = double.NaN;

        /// <summary>
        /// Per-engine running state; a fixed 4, <c>false</c> until data arrives.
        /// </summary>
        public bool[] Running { get; init; } = { false, false, false, false };

        /// <summary>
        /// Whether the sim is in slew; <c>false</c> until data arrives.
        /// </summary>
        public bool Slew { get; init; }

        /// <summary>
        /// Whether the sim reports the aircraft crashed; <c>false</c> until data arrives.
        /// </summary>
        public bool Crashed { get; init; }

        /// <summary>
        /// How many control groups returned data this pass.
        /// </summary>
        public int ControlGroupsSeen { get; init; }

        /// <summary>
        /// When this snapshot was taken.
        /// </summary>
        public DateTime At { get; init; }
    }
}
