/*
 * Builds a fixed set of synthetic flight logs, one per entry in Specs, by stepping each flight in
 * five-second samples from off blocks to on blocks. Make hands each spec to Build, which runs
 * taxi, climb, cruise, descent, rollout and taxi-in. The shared locals t, alt and burn carry time,
 * altitude and fuel through every phase, and the local Sample closure appends track rows. Build
 * then attaches a landing record, an optional dispatch plan from Plan and an optional group result
 * from Group. Only after those does it call FlightRecorder.Summarise, sort the events and derive
 * the Id. All randomness comes from a Random seeded by the spec, so a spec gives the same track on
 * every run and only the timestamps move with the run date.
 */
namespace ZensaVio.Debrief;

/// <summary>
/// Demonstration flights seeded straight into the library so the debrief has something to
/// show before the first real flight. Each one is generated along the great circle between
/// the two airports and then summarised like a recorded flight.
///
/// DaysAgo is relative to the run date, so the library always reads as recent.
/// </summary>
public static class SampleFlights
{
    /// <summary>
    /// Positional parameters are filled in order by the Specs entries; the trailing ones are
    /// optional. Visited and Others are ';'-separated lists, StepFt adds altitude for the second
    /// half of cruise, WobbleNm sets the sideways drift and LateMin shifts the planned times
    /// earlier.
    /// </summary>
    private sealed record Spec(
        int DaysAgo, double Hour, string From, string To,
        string Type, string Title, string Reg, string Flight,
        double CruiseFt, double CruiseKt, double ClimbFpm, double BurnLbH,
        double Fpm, double G, double Kias, int Bounces,
        bool Plan, string Rwy, int WindOff, int WindKt,
        string Group = "", string Leader = "", string Others = "",
        string Visited = "", double StepFt = 0, double WobbleNm = 4, int LateMin = 5);

    // Airport coordinates and elevations, kept here so the samples need no network lookup.
    private static readonly Dictionary<string, Apt> Apts = new()
    {
        ["EGPF"] = new("Glasgow", 55.8719, -4.4331, 26),
        ["EGLL"] = new("London Heathrow", 51.4775, -0.4614, 83),
        ["EGPH"] = new("Edinburgh", 55.9500, -3.3725, 135),
        ["EGPR"] = new("Barra", 57.0228, -7.4431, 5),
        ["LFPG"] = new("Paris Charles de Gaulle", 49.0097, 2.5479, 392),
        ["KTEX"] = new("Telluride", 37.9538, -107.9085, 9078),
        ["KCNY"] = new("Moab Canyonlands", 38.7550, -109.7548, 4557),
        ["LIDT"] = new("Trento", 46.0214, 11.1242, 666),
        ["LIPQ"] = new("Trieste", 45.8275, 13.4722, 39),
        ["PFYU"] = new("Fort Yukon", 66.5715, -145.2504, 433),
        ["PAGB"] = new("Galbraith Lake", 68.4797, -149.4901, 2663),
        ["EGPE"] = new("Inverness", 57.5425, -4.0475, 31),
        ["EGKK"] = new("London Gatwick", 51.1481, -0.1903, 202),
        ["LPMA"] = new("Madeira", 32.6979, -16.7745, 192),
        ["KSFO"] = new("San Francisco", 37.6190, -122.3749, 13),
        ["KLAS"] = new("Las Vegas Harry Reid", 36.0840, -115.1537, 2181),
        ["LOWI"] = new("Innsbruck", 47.2602, 11.3440, 1906),
        ["LSZH"] = new("Zurich", 47.4647, 8.5492, 1416),
        ["EGLC"] = new("London City", 51.5053, 0.0553, 19),
        ["EIDW"] = new("Dublin", 53.4213, -6.2701, 242),
        ["EGCC"] = new("Manchester", 53.3537, -2.2750, 257),
        ["LEBL"] = new("Barcelona", 41.2971, 2.0785, 12),
        ["EGJJ"] = new("Jersey", 49.2079, -2.1955, 277),
        ["LIRF"] = new("Rome Fiumicino", 41.8003, 12.2389, 13),
        ["EGNS"] = new("Isle of Man", 54.0833, -4.6239, 52),
    };

    // ── The flights ──────────────────────────────────────────────────────────

    private static readonly Spec[] Specs =
    {
        new(1, 19.1, "EGPF", "EGLL", "B78X", "Boeing 787-10 British Airways", "ZK432", "BAW 1487", 36000, 480, 2200, 12800, 142, 1.18, 138, 0, true, "27L", -20, 16, "FLY", "", "Bluebird 98 3; Falcon_9 356 6; Mike 211 14", "Tinto Hill; Warwick Castle", 0, 6, 7),
        new(2, 10.3, "EGPH", "EGPR", "C172", "Cessna 172 Skyhawk", "G-BSDK", "", 4500, 110, 700, 50, 88, 1.05, 62, 0, true, "07", 25, 12, "", "", "", "Loch Lomond; Ben Nevis", 0, 3, 12),
        new(4, 7.75, "EGLL", "LFPG", "A20N", "Airbus A320neo", "G-EUYA", "BAW 304", 27000, 430, 2500, 5200, 312, 1.31, 136, 0, true, "26R", -15, 9, "", "", "", "", 0, 4, 3),
        new(5, 16.5, "KTEX", "KCNY", "DHC2", "de Havilland DHC-2 Beaver", "N62SL", "", 13500, 125, 900, 130, 205, 1.12, 70, 0, false, "03", 30, 14, "PKR", "Kestrel_88", "Kestrel_88 176 2; Wombat 264 9", "Arches National Park", 0, 5, 5),
        new(6, 13.1, "LIDT", "LIPQ", "C172", "Cessna 172 Skyhawk", "I-SMRT", "", 8500, 115, 700, 50, 520, 1.62, 64, 1, true, "09", -35, 18, "", "", "", "", 0, 7, 4),
        new(8, 18, "PFYU", "PAGB", "DC3", "Douglas DC-3", "N34DC", "", 9500, 160, 800, 600, 176, 1.09, 85, 0, true, "06", 20, 8, "", "", "", "", 0, 4, 20),
        new(10, 9.2, "EGPF", "EGPE", "TBM9", "Daher TBM 930", "G-TBMX", "", 24000, 290, 1800, 380, 64, 1.02, 88, 0, true, "05", -25, 11, "", "", "", "Loch Ness", 0, 2, 2),
        new(11, 15.7, "EGPE", "EGPF", "TBM9", "Daher TBM 930", "G-TBMX", "", 25000, 290, 1800, 380, 233, 1.2, 90, 0, true, "23", 20, 15, "", "", "", "", 0, 2, 6),
        new(14, 11.4, "EGKK", "LPMA", "B738", "Boeing 737-800", "G-JZHA", "EXS 211", 37000, 450, 2300, 5600, 405, 1.44, 145, 0, true, "05", 30, 20, "JET", "Flapjack", "Flapjack 188 5; NovaPilot 612 11", "", 2000, 10, 9),
        new(17, 20.25, "KSFO", "KLAS", "B38M", "Boeing 737 MAX 8", "N8704Q", "SWA 1920", 35000, 440, 2400, 5000, 268, 1.24, 142, 0, true, "26L", -10, 10, "", "", "", "Grand Canyon", 0, 5, 4),
        new(20, 12, "LOWI", "LSZH", "PC12", "Pilatus PC-12", "HB-FOG", "", 17500, 260, 1500, 450, 118, 1.08, 88, 0, true, "14", 15, 7, "", "", "", "", 0, 6, 5),
        new(26, 8.5, "EGLC", "EIDW", "E190", "Embraer E190", "G-LCYY", "CFE 452", 31000, 420, 2400, 4300, 301, 1.28, 128, 0, false, "28", -20, 22, "CTY", "", "Mike 240 4", "", 0, 5, 5),
        new(33, 17.8, "EGLL", "EGPF", "A20N", "Airbus A320neo", "G-EUYW", "BAW 1488", 34000, 440, 2500, 5200, 190, 1.15, 134, 0, true, "23", 25, 12, "", "", "", "", 0, 6, 11),
        new(38, 14.3, "EGPR", "EGPH", "C172", "Cessna 172 Skyhawk", "G-BSDK", "", 5500, 110, 700, 50, 150, 1.1, 60, 0, true, "24", -20, 9, "", "", "", "", 0, 3, 15),
        new(48, 9, "EGCC", "EGPF", "A20N", "Airbus A320neo", "G-EUYB", "BAW 1442", 26000, 430, 2500, 5200, 224, 1.19, 132, 0, true, "23", 20, 13, "", "", "", "", 0, 4, 6),
        new(68, 15.5, "LFPG", "LEBL", "A20N", "Airbus A320neo", "F-HEPA", "AFR 1348", 35000, 440, 2400, 5200, 176, 1.12, 135, 0, true, "06L", -25, 14, "", "", "", "", 0, 7, 8),
        new(86, 7.5, "EGPF", "EGJJ", "TBM9", "Daher TBM 930", "G-TBMX", "", 26000, 290, 1800, 380, 95, 1.04, 86, 0, true, "26", 15, 10, "", "", "", "", 0, 4, 3),
        new(118, 12, "EGKK", "LIRF", "B738", "Boeing 737-800", "G-JZHA", "EXS 442", 36000, 450, 2300, 5600, 289, 1.26, 144, 0, true, "16R", -30, 16, "", "", "", "", 2000, 8, 10),
        new(140, 10.5, "EGPH", "EGNS", "C172", "Cessna 172 Skyhawk", "G-BSDK", "", 6500, 110, 700, 50, 133, 1.07, 61, 0, true, "26", 20, 11, "", "", "", "Mull of Galloway", 0, 5, 9),
    };

    public static List<FlightLog> Make(DateTime now, string pilotName)
    {
        // A blank or whitespace name falls back to "You"; otherwise surrounding spaces are trimmed
        // so group results match the name exactly.
        var you = string.IsNullOrWhiteSpace(pilotName) ? "You" : pilotName.Trim();
        // Order follows the Specs array, newest first, because no sorting happens here.
        return Specs.Select(s => Build(s, now, you)).ToList();
    }

    // ── One flight, start to finish ──────────────────────────────────────────

    private static FlightLog Build(Spec s, DateTime now, string you)
    {
        // An unknown ICAO code in a spec throws KeyNotFoundException here, so every From and To
        // must exist in Apts.
        var A = Apts[s.From]; var B = Apts[s.To];
        // The seed depends only on the spec, so the samples repeat run to run; e.g. DaysAgo 20,
        // Hour 12 gives 20 × 7919 + 1200 = 159580.
        var rnd = new Random(s.DaysAgo * 7919 + (int)(s.Hour * 100));
        // Anything cruising at 280 kt or more takes the jet timings and speeds, which includes the
        // TBM entries at 290 kt but not the PC-12 at 260.
        var jet = s.CruiseKt >= 280;

        // SpecifyKind only relabels midnight of the run date as UTC without converting it, then
        // the spec's offset in days and hours is applied.
        var start = System.DateTime.SpecifyKind(now.Date, DateTimeKind.Utc)
            .AddDays(-s.DaysAgo).AddHours(s.Hour);

        var f = new FlightLog
        {
            Sample = true,
            Sim    = "MSFS 2024",
            AircraftTitle = s.Title, AircraftType = s.Type, Reg = s.Reg,
            Callsign = s.Flight,
            From  = Place(s.From, A),
            To    = Place(s.To, B),
            Start = start,
            OffBlocks = start,
        };

        // The straight great-circle distance drives both progress along the path and the end
        // condition of the airborne loop.
        var totalNm = Geo.Nm(A.Lat, A.Lon, B.Lat, B.Lon);

        // t is seconds since off blocks, alt is feet and headingCum is nautical miles flown so
        // far; every phase below advances them.
        double t = 0, alt = A.Elev, headingCum = 0;
        // Fuel loaded covers the cruise-speed flight time plus 1.1 hours; e.g. 50 lb/h over 220 nm
        // at 110 kt gives 50 × (2 + 1.1) = 155 lb.
        var burn = s.BurnLbH * (totalNm / s.CruiseKt + 1.1);
        f.FuelOffBlocksLb = Math.Round(burn);

        // ── Taxi ─────────────────────────────────────────────────────────────
        f.Events.Add(new FlightEvent { At = start, Kind = "offBlocks", Text = $"Off blocks at {s.From}" });
        // Taxi lasts 540 s for jets and 240 s otherwise, giving 108 or 48 samples at five-second
        // steps.
        var taxiSpan = jet ? 540 : 240;
        while (t < taxiSpan)
        {
            // The spread grows from 0.004 to 0.014 degrees, so taxi points drift outward from the
            // airport reference point as time passes.
            var (taxLat, taxLon) = Near(A, 0.004 + t / taxiSpan * 0.010, rnd);
            // Ground speed is 6 kt for the first 20 s and 14 kt after.
            Sample(taxLat, taxLon, t < 20 ? 6 : 14, 0);
            // Taxi burns at a fifth of the cruise rate, prorated to one five-second step.
            burn -= s.BurnLbH * 0.2 * 5 / 3600;
            t += 5;
        }
        // Takeoff lands exactly on the taxi span, since t only moves in five-second steps.
        f.Takeoff = start.AddSeconds(t);
        f.FuelTakeoffLb = Math.Round(burn);
        f.Events.Add(new FlightEvent { At = f.Takeoff.Value, Kind = "takeoff", Text = $"Took off from {s.From}" });

        // ── Climb ────────────────────────────────────────────────────────────
        var climbTrack = jet ? 150 : 65;
        // Ground speed at the end of descent blends down towards this figure as the aircraft nears
        // field elevation.
        var meanderTo  = jet ? 140 : 68;

        var steps = s.Visited.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var step = 0;
        var stepClimbing = false;

        // The guard caps the airborne phase at 40000 steps, about 55.6 hours, in case neither exit
        // condition is ever met.
        for (var guard = 0; guard < 40000; guard++)
        {
            var remaining = totalNm - headingCum;
            // With a step climb, the target rises by StepFt once 45% of the distance is flown,
            // which sends the aircraft back into the climb branch.
            var alvTarget = s.StepFt > 0 && headingCum > totalNm * 0.45
                ? s.CruiseFt + s.StepFt : s.CruiseFt;

            double gs, vs;

            // Descent starts once past 30% of the distance and above a 318 ft/nm path, about 3
            // degrees, down to destination elevation; stepClimbing then latches it on for the rest
            // of the flight.
            if (stepClimbing || headingCum > totalNm * 0.3 && alt > B.Elev + remaining * 318)
            {
                stepClimbing = true;
                // The new altitude is that path's height one step of cruise speed further on,
                // never above the current altitude and never below the field.
                var top = Math.Max(B.Elev, Math.Min(alt, B.Elev + Math.Max(0, remaining - s.CruiseKt * 5.0 / 3600) * 318));
                // The altitude drop per five-second step times 12 gives feet per minute.
                vs = (top - alt) * 12; alt = top;
                // Ground speed stays at cruise until half the cruise altitude above the field,
                // then tapers linearly to meanderTo at touchdown height.
                gs = meanderTo + (s.CruiseKt - meanderTo) * Math.Clamp((alt - B.Elev) / (0.5 * s.CruiseFt), 0, 1);
                burn -= s.BurnLbH * 0.45 * 5 / 3600;
            }
            else if (alt < alvTarget - 20)
            {
                // Climb rate falls linearly to 55% of ClimbFpm at cruise height, with ±60 fpm
                // jitter; e.g. 2500 fpm halfway up gives about 1937.
                vs = s.ClimbFpm * (1 - 0.45 * (alt - A.Elev) / s.CruiseFt) + rnd.Next(-60, 60);
                alt = Math.Min(alvTarget, alt + vs * 5 / 60);
                // Ground speed reaches cruise at 70% of cruise altitude above the origin.
                gs = climbTrack + (s.CruiseKt - climbTrack) * Math.Clamp((alt - A.Elev) / (0.7 * s.CruiseFt), 0, 1);
                burn -= s.BurnLbH * 1.35 * 5 / 3600;
            }
            else
            {
                vs = rnd.Next(-40, 40);
                // Cruise altitude jitters ±30 ft around the target each step rather than
                // accumulating.
                alt = alvTarget + rnd.Next(-30, 30);
                gs = s.CruiseKt + rnd.Next(-8, 9);
                burn -= s.BurnLbH * 5 / 3600;
            }

            // Distance flown is ground speed times one step in hours.
            headingCum += gs * 5 / 3600;
            // frac is clamped so the interpolation below never overshoots the destination.
            var frac = Math.Min(1.0, headingCum / totalNm);

            // lay a gentle sideways wobble over the great circle, zero at either end
            var (cLat, cLon) = Along(A, B, frac);
            // sin(π·frac) makes the offset zero at both airports and largest near mid-route,
            // scaled by WobbleNm.
            var wobble = s.WobbleNm * Math.Sin(Math.PI * frac) * (0.7 + 0.3 * Math.Sin(5 * frac));
            // The offset is applied perpendicular to the local bearing towards the destination.
            var side = (Geo.Bearing(cLat, cLon, B.Lat, B.Lon) + 90) * (Math.PI / 180);
            // One nautical mile is 1/60 of a degree of latitude.
            cLat += wobble / 60 * Math.Cos(side);
            // Longitude degrees shrink with cos(latitude), so the same offset needs more degrees
            // of longitude further north.
            cLon += wobble / 60 * Math.Sin(side) / Math.Cos(cLat * (Math.PI / 180));
            t += 5;
            Sample(cLat, cLon, gs, vs);

            // Visited places are spaced evenly by fraction; with two names they fall at 1/3 and
            // 2/3 of the route, at most one per step.
            if (step < steps.Length && frac >= (step + 1.0) / (steps.Length + 1))
            {
                f.Visited.Add(steps[step]);
                f.Events.Add(new FlightEvent { At = start.AddSeconds(t), Kind = "visited", Text = $"Visited {steps[step]}", AltFt = Math.Round(alt) });
                step++;
            }

            // The loop ends when the remaining distance measured before this step is 0.05 nm or
            // less, or when descent has reached within 1 ft of the field.
            if (remaining <= 0.05 || stepClimbing && alt <= B.Elev + 1) break;
        }

        // Rollout and taxi-in samples are recorded at field elevation.
        alt = B.Elev;

        // Last twenty seconds: the sink rate eases from its peak down to the touchdown figure.
        double peak = jet ? 760 : 520;

        // Rows from the last 20 s before touchdown get their vertical speed replaced by the easing
        // curve; the touchdown row itself is handled next.
        for (var i = 0; i < f.Track.Count; i++)
        {
            var fp = f.Track[i];
            if (fp[0] >= t - 20 && fp[0] < t) fp[5] = -Math.Round(Descent(t - fp[0]));
        }

        // Runway heading is the leading digits times ten, wrapped to 0–359, so "27L" gives 270 and
        // "06L" gives 60.
        var toH = int.Parse(new string(s.Rwy.TakeWhile(char.IsAsciiDigit).ToArray())) * 10 % 360;
        // Wind direction is the runway heading offset by WindOff, e.g. 270 − 20 = 250.
        var toWH = (toH + s.WindOff + 360) % 360;
        // Index 5 of a track row is vertical speed and index 3 is altitude; the touchdown row
        // takes the spec's exact figures.
        f.Track[^1][5] = -s.Fpm;
        f.Track[^1][3] = B.Elev;

        f.Landed = start.AddSeconds(t);
        f.FuelLandingLb = Math.Round(burn);

        var land = new LandingRecord
        {
            At = f.Landed.Value,
            HeadingTrue = toH,
            WindDir = toWH,
            Fpm = s.Fpm, G = s.G, Kias = s.Kias,
            Lat = B.Lat, Lon = B.Lon, Icao = s.To,
            WindKt = s.WindKt, Bounces = s.Bounces,
            Runway = s.Plan ? s.Rwy : "",
        };

        // Ten points from 20 s to 2 s before touchdown follow the easing curve with ±12 fpm
        // jitter, then a final point at 0 holds the exact touchdown rate.
        for (var vs = -20; vs < 0; vs += 2)
            land.Vs.Add(new[] { vs, Math.Round(Descent(-vs) + rnd.Next(-12, 12)) });
        land.Vs.Add(new double[] { 0, s.Fpm });

        // Drift is crosswind over airspeed converted to degrees and clamped to ±8; e.g. 16 kt at
        // −20° and 138 kt gives about −2.27°, so track 272.
        var drift = Math.Clamp(s.WindKt * Math.Sin(s.WindOff * Math.PI / 180) / Math.Max(60, s.Kias) * 57.3, -8, 8);
        land.TrackTrue = Math.Round((toH - drift + 360) % 360);
        land.BankDeg = Math.Round(rnd.NextDouble() * 3, 1);

        // One row per second from 60 s out: speed sits around Kias + 4, then bleeds off over the
        // last 7 s, reaching Kias − 4 at touchdown.
        for (var up = -60; up <= 0; up++)
            land.Approach.Add(new double[] { up, Math.Round(s.Kias + 4 + rnd.Next(-3, 4) - (up > -8 ? 8 + up : 0)), 1, 3, Math.Round(rnd.NextDouble() * 4, 1) });

        f.Landing = land;

        f.Events.Add(new FlightEvent { At = f.Landed.Value, Kind = "landing", Text = $"Landed at {s.To} · {s.Fpm:0} fpm" });

        // ── Rollout and taxi in ──────────────────────────────────────────────
        var tas = s.Kias;
        for (int i = 0, n = 14; i < n; i++)
        {
            t += 5;
            // Rollout decelerates 12 kt per step for jets and 5 kt otherwise, but not below 14 kt.
            tas = Math.Max(14, tas - (jet ? 12 : 5));
            // The spread grows by 0.002 degrees per step from zero.
            var (rlLat, rlLon) = Near(B, 0.002 * i, rnd);
            Sample(rlLat, rlLon, tas, 0);
        }

        var inSpan = jet ? 300 : 150;
        // Taxi-in lasts 300 s for jets and 150 s otherwise at 12 kt, burning at the same fifth of
        // cruise rate as taxi-out.
        for (double u = 0; u < inSpan; u += 5)
        {
            t += 5;
            var (inLat, inLon) = Near(B, 0.03 + u / inSpan * 0.010, rnd);
            Sample(inLat, inLon, 12, 0);
            burn -= s.BurnLbH * 0.2 * 5 / 3600;
        }

        t += 5;
        // A final stationary row repeats the last position with zero speed.
        Sample(f.Track[^1][1], f.Track[^1][2], 0, 0);

        f.OnBlocks = start.AddSeconds(t);
        f.FuelOnBlocksLb = Math.Round(burn);
        f.Events.Add(new FlightEvent { At = f.OnBlocks.Value, Kind = "onBlocks", Text = "On blocks" });

        // ── Dispatch and group ───────────────────────────────────────────────
        if (s.Plan) f.Plan = Plan(s, A, B, f, toH, toWH, jet, 0.45359237);
        // Only specs with a group code get a group result.
        if (s.Group.Length > 0) f.Group = Group(s, you, f);

        // The kind is chosen from which of the two snapshots were attached.
        f.Kind = f.Plan is not null && f.Group is not null ? "both"
               : f.Plan is not null ? "dispatch"
               : "group";

        // Summarising runs after every track row, event and snapshot is in place.
        FlightRecorder.Summarise(f);
        // Group adds its event at the start time after later events, so sorting restores time
        // order.
        f.Events.Sort((x, y) => x.At.CompareTo(y.At));
        f.Id = FlightRecorder.MakeId(f);
        return f;

        // Latitude and longitude are rounded to five decimals and the other columns to whole
        // numbers; t and alt are read from the enclosing method when called.
        void Sample(double lat, double lon, double gs, double vs) =>
            f.Track.Add(new[] { Math.Round(t), Math.Round(lat, 5), Math.Round(lon, 5), Math.Round(alt), Math.Round(gs), Math.Round(vs) });

        // The curve gives Fpm at touchdown and peak at 20 s or more before; e.g. Fpm 142, peak
        // 760, 10 s out gives 142 + 618 × 0.5^1.4 ≈ 376.
        double Descent(double secondsBefore) =>
            s.Fpm + (peak - s.Fpm) * Math.Pow(Math.Clamp(secondsBefore / 20, 0, 1), 1.4);
    }

    // ── Dispatch plan ────────────────────────────────────────────────────────

    private static PlanSnapshot Plan(Spec s, Apt A, Apt B, FlightLog f,
        double hdg, int windDir, bool jet, double lbToKg)
    {
        // Planned air time is 93% of the recorded figure, rounded to whole minutes.
        var airS  = (int)(Math.Round(f.AirS!.Value * 0.93 / 60) * 60);
        // Planned taxi allowance is 720 s for jets and 360 s otherwise.
        var truck = jet ? 720 : 360;

        // top of climb and top of descent; a hop too short for cruise meets in the middle
        var toc = (s.CruiseFt - A.Elev) / (s.ClimbFpm * 0.75) * 60;
        // Top of descent counts back from landing at 2000 fpm for jets and 500 fpm otherwise; e.g.
        // an A320neo to 27000 ft from 83 ft reaches top of climb at about 861 s.
        var tod = airS - (s.CruiseFt - B.Elev) / (jet ? 2000 : 500) * 60;
        // When climb and descent would overlap, both points collapse to half the air time.
        if (tod <= toc) toc = tod = airS / 2.0;

        // Out is the actual off-block time minus LateMin, Off and On add 60% of the taxi
        // allowance, and In adds the full allowance. Fuel figures are 96% and 95% of the simulated
        // burns in kilograms, and the route is 4% longer than the great circle.
        return new PlanSnapshot
        {
            Source = "SimBrief", Flight = s.Flight,
            AircraftType = s.Type, Reg = s.Reg, Units = "kg",
            Origin = Place(s.From, A), Destination = Place(s.To, B),
            DestinationRunway = s.Rwy, DestinationRunwayHeading = (int)hdg,
            CruiseFt = (int)s.CruiseFt,
            AirS = airS, BlockS = airS + truck,
            Out = f.OffBlocks!.Value.AddMinutes(-s.LateMin),
            Off = f.OffBlocks!.Value.AddMinutes(-s.LateMin).AddSeconds(truck * 0.6),
            On  = f.OffBlocks!.Value.AddMinutes(-s.LateMin).AddSeconds(truck * 0.6 + airS),
            In  = f.OffBlocks!.Value.AddMinutes(-s.LateMin).AddSeconds(truck + airS),
            FuelTrip     = (int)Math.Round(((f.FuelTakeoffLb ?? 0) - (f.FuelLandingLb ?? 0)) * 0.96 * lbToKg),
            FuelBlock    = (int)Math.Round(((f.FuelOffBlocksLb ?? 0) - (f.FuelOnBlocksLb ?? 0)) * 0.95 * lbToKg),
            RouteNm = (int)Math.Round(Geo.Nm(A.Lat, A.Lon, B.Lat, B.Lon) * 1.04),
            Route = new List<double[]>
            {
                new[] { A.Lat, A.Lon },
                new[] { System.Math.Round(Along(A,B,0.2).lat,4), System.Math.Round(Along(A,B,0.2).lon,4) },
                new[] { System.Math.Round(Along(A,B,0.4).lat,4), System.Math.Round(Along(A,B,0.4).lon,4) },
                new[] { System.Math.Round(Along(A,B,0.6).lat,4), System.Math.Round(Along(A,B,0.6).lon,4) },
                new[] { System.Math.Round(Along(A,B,0.8).lat,4), System.Math.Round(Along(A,B,0.8).lon,4) },
                new[] { B.Lat, B.Lon },
            },
            Profile = new List<double[]>
            {
                new[] { 0, A.Elev },
                new[] { System.Math.Round(toc), s.CruiseFt },
                new[] { System.Math.Round(tod), s.CruiseFt },
                new[] { airS, B.Elev },
            },
            DestWindDir = windDir, DestWindKt = s.WindKt + 2,
            DestGustKt = s.WindKt >= 15 ? s.WindKt + 10 : null,
        };
    }

    // ── Group form ───────────────────────────────────────────────────────────

    private static GroupSnapshot Group(Spec s, string you, FlightLog f)
    {
        // Without a named leader the pilot becomes the leader.
        var g = new GroupSnapshot { Code = s.Group, Leader = s.Leader.Length > 0 ? s.Leader : you };

        g.Pilots.Add(new PilotLanding
        {
            Name = you, IsYou = true,
            Fpm = s.Fpm, G = s.G, Icao = s.To, At = f.Landed,
        });

        // Each entry reads "name fpm minutes"; e.g. "Bluebird 98 3" lands at 98 fpm, G 1.09, three
        // minutes after the pilot.
        foreach (var o in s.Others.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = o.Split(' ');
            // Invariant culture keeps the decimal parse independent of the machine's locale.
            var fpm = double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
            g.Pilots.Add(new PilotLanding
            {
                Name = p[0], Fpm = fpm,
                G = Math.Round(1.0 + fpm / 1100, 2),
                Icao = s.To, At = f.Landed!.Value.AddMinutes(double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture)),
            });
        }

        // This event sits at the flight start and is moved into order by the sort in Build.
        f.Events.Add(new FlightEvent { At = f.Start, Kind = "group", Text = $"In flight {s.Group}" });
        return g;
    }

    // ── Maths ────────────────────────────────────────────────────────────────
    //
    // Helpers the generator uses to produce a flight: great-circle interpolation
    // and placing a point near an airport.

    private sealed record Apt(string Name, double Lat, double Lon, double Elev);

    /// <summary>
    /// Copies the code and airport details into a new Place for each use.
    /// </summary>
    private static Place Place(string icao, Apt a) => new()
    {
        Icao = icao, Name = a.Name, Lat = a.Lat, Lon = a.Lon,
    };

    /// <summary>
    /// Returns a random point on an ellipse around the airport, 0.25 × spread degrees in latitude
    /// and 0.4 × spread in longitude; e.g. spread 0.01 gives ±0.0025° latitude.
    /// </summary>
    private static (double lat, double lon) Near(Apt a, double spread, Random rnd)
    {
        var ang = rnd.NextDouble() * Math.PI * 2;
        return (a.Lat + spread * 0.25 * Math.Cos(ang), a.Lon + spread * 0.4 * Math.Sin(ang));
    }

    /// <summary>
    /// Spherical linear interpolation along the great circle: frac 0 returns a and frac 1 returns
    /// b.
    /// </summary>
    private static (double lat, double lon) Along(Apt a, Apt b, double frac)
    {
        const double R = 3440.065;
        // Dividing the distance by Earth's radius in nautical miles gives the central angle in
        // radians.
        var d = Geo.Nm(a.Lat, a.Lon, b.Lat, b.Lon) / R;
        // Coincident airports would make sin(d) zero, so the origin is returned instead.
        if (d < 1e-9) return (a.Lat, a.Lon);

        var lat1 = a.Lat * (Math.PI / 180); var lon1 = a.Lon * (Math.PI / 180);
        var lat2 = b.Lat * (Math.PI / 180); var lon2 = b.Lon * (Math.PI / 180);
        // These weights blend the two points' unit vectors so the result stays on the great
        // circle.
        var A = Math.Sin((1 - frac) * d) / Math.Sin(d);
        var B = Math.Sin(frac * d) / Math.Sin(d);
        var x = A * Math.Cos(lat1) * Math.Cos(lon1) + B * Math.Cos(lat2) * Math.Cos(lon2);
        var y = A * Math.Cos(lat1) * Math.Sin(lon1) + B * Math.Cos(lat2) * Math.Sin(lon2);
        // The blended vector is converted back to latitude and longitude in degrees.
        return (Math.Atan2(A * Math.Sin(lat1) + B * Math.Sin(lat2), Math.Sqrt(x * x + y * y)) / (Math.PI / 180),
                Math.Atan2(y, x) / (Math.PI / 180));
    }
}
