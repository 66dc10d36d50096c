/*
 * Builds the display model for each cockpit widget. Build looks up the widget's definition by id
 * and treats sim data older than StaleAfter as absent. It then sends the id to one builder method
 * and lets Pick swap in the reading the user chose. Most builders turn missing or non-finite
 * values into Dash and fill a default Shown plus a Choices list, and Pick indexes into that list.
 * The map helpers choose a range and keep height and speed bands in the caller's WidgetMemory
 * between calls, so the auto range does not flicker near band edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

public static partial class WidgetCatalog
{
    /// <summary>
    /// Placeholder for any reading that is null or not finite; some builders compare their text
    /// against it, for example ControlsNow with pitch == Dash.
    /// </summary>
    private const string Dash = "---";
    /// Unicode minus, for the signed speakings.
    private const string Minus = "−";
    /// <summary>
    /// Hysteresis margins for Band: AutoSlack applies to height above ground in feet, and
    /// AutoSpeedSlack to ground speed in knots.
    /// </summary>
    private const double AutoSlack = 250;
    private const double AutoSpeedSlack = 10;

    public const int TrimBarsPick = 3;
    public const int FormationSlotPick = 4;
    public const int ApproachNeedlesPick = 4;
    public const int ThrottleBarsPick = 2;
    public const int FlapsStopsPick = 2;
    public const int GearLampsPick = 3;
    public const int ControlsPicturePick = 5;
    public const int ControlsGroup = 4096;
    public const double PlanNearRouteNm = 30;
    public const double DescentAboveFt = 3000;
    public const double DescentBeforeNm = 10;
    /// <summary>
    /// The group values are distinct powers of two from 1 up to ControlsGroup's 4096, so no two
    /// share a bit. Seen is called with one of them to get the readings for that group.
    /// </summary>
    public const int ThrottleGroup = 1;
    public const int FlapsGroup = 2;
    public const int FuelGroup = 4;
    public const int GearGroup = 8;
    public const int ApGroup = 16;
    public const int LightsGroup = 32;
    public const int EnginesGroup = 64;
    public const int HealthGroup = 128;
    public const int ElecGroup = 256;
    public const int CabinGroup = 512;
    public const int AntiIceGroup = 1024;
    public const int WeightGroup = 2048;

    private const double SlotBackNm = 0.3;
    private const double SlotLowFt = 150;

    /// <summary>
    /// Linear search that returns the first definition with this exact, case-sensitive id, or null.
    /// </summary>
    public static WidgetDef? Find(string id) => All.FirstOrDefault(d => d.Id == id);

    public static WidgetModel Build(string id, SimInstruments? sim, WidgetMemory memory, WidgetLanding landing, WidgetTimes times, int pick, DateTime now,
        WidgetRoute? route = null, string fuelUnits = "kg", GroupState? group = null, int look = 0, AirportView? airport = null,
        WidgetAtis? atis = null, WidgetMapSettings? map = null, int places = 3, ChallengeView? challenge = null)
    {
        // An id with no definition still gets a model, using the id as its label and Dash as its
        // value, so the caller never receives null.
        var def = Find(id);
        if (def == null)
            return new WidgetModel { Id = id, Label = id, Value = Dash, Shown = new WidgetShown(id, id, Dash, "", "", "") };

        // A sample exactly StaleAfter old still counts as live. Past that, every builder gets null
        // and shows its waiting or Dash state.
        SimInstruments? live = sim != null && now - sim.At <= StaleAfter ? sim : null;
        // Any defined id that is not listed below falls to the default arm and is built as the
        // timer.
        WidgetModel model = id switch
        {
            "ias" => Ias(live),
            "gs" => Gs(live),
            "vs" => Vs(live),
            "alt" => Alt(live),
            "agl" => Agl(live),
            "hdg" => Hdg(live),
            "att" => Att(live),
            "slip" => Slip(live),
            "g" => GForce(live, memory),
            "wp" => Waypoint(live, route),
            "dest" => Destination(live, route),
            "descent" => Descent(live, route),
            "nextapt" => NextAirportNow(live, route),
            "appr" => Approach(live),
            "radio" => Radios(live),
            "env" => Outside(live),
            "fuel" => Fuel(live, memory, fuelUnits, route),
            "thr" => Throttle(live),
            "flaps" => Flaps(live),
            "trim" => Trim(live),
            "gear" => GearAndBrakes(live),
            "ap" => Autopilot(live),
            "lights" => Lights(live),
            "warn" => Warnings(live),
            "taxi" => Taxi(live),
            "eng" => EnginesNow(live),
            "engh" => EngineHealth(live),
            "elec" => Electrics(live, memory),
            "cabin" => Cabin(live),
            "ice" => IceNow(live),
            "wb" => WeightAndBalance(live, fuelUnits),
            "wind" => Wind(live),
            "time" => Time(live, memory, times, now),
            "landing" => Landing(landing),
            "group" => GroupNow(group),
            "formation" => Formation(group, live, memory, look),
            "board" => Board(group, false, false, places),
            "apboard" => Board(group, true, false, places),
            "boardscore" => Board(group, false, true, places),
            "apboardscore" => Board(group, true, true, places),
            "airport" => AirportNow(airport),
            "controls" => ControlsNow(live),
            "atis" => AtisNow(atis, now),
            "map" => MapNow(live, route, group, map ?? new WidgetMapSettings(false, 20, true, "", ""), memory),
            "challenge" => ChallengeNow(group, challenge),
            "race" => RaceNow(live, group, challenge),
            "markradar" => MarkersRadar(live, group),
            _ => Timer(times, now),
        };
        // Id and Label are stamped from the definition here, so builders need not set them, and
        // only then is the user's pick applied.
        return Pick(model with { Id = id, Label = def.Label }, def, pick);
    }

    /// <summary>
    /// Picks the MapRanges entry nearest by ratio, not difference. For example, with entries 10 and
    /// 20, an input of 14 gives 10, because ln(1.4) ≈ 0.34 is less than ln(20/14) ≈ 0.36. Inputs
    /// below 0.1 are raised to 0.1 so the logarithm stays finite. A non-finite input gives 20.
    /// </summary>
    public static double MapRange(double nm)
    {
        if (!double.IsFinite(nm))
            return 20;
        return MapRanges.MinBy(r => Math.Abs(Math.Log(r) - Math.Log(Math.Max(0.1, nm))));
    }

    public static double MapStep(double nm, int dir)
    {
        // MapRange always returns an element of MapRanges, so IndexOf finds it.
        int index = MapRanges.ToList().IndexOf(MapRange(nm));
        // A positive dir moves one entry toward the start of MapRanges and a negative dir one
        // entry toward the end; zero stays put. The index is clamped, so stepping past either end
        // returns the end entry.
        return MapRanges[Math.Clamp(index - Math.Sign(dir), 0, MapRanges.Count - 1)];
    }

    public static double AutoRange(bool onGround, double agl, double gsKt, double distanceLeftNm, WidgetMemory memory)
    {
        if (onGround)
        {
            // Resetting both bands to -1 makes the first airborne call choose bands without
            // hysteresis.
            memory.MapBand = -1;
            memory.MapSpeedBand = -1;
            return 2;
        }
        // A non-finite AGL counts as 0, which gives the lowest band. AutoRanges needs more entries
        // than AutoHeights, because the band can equal the number of height edges.
        int band = Band(double.IsFinite(agl) ? agl : 0, AutoHeights, AutoSlack, memory.MapBand);
        memory.MapBand = band;
        int pickBand = band;
        if (double.IsFinite(gsKt))
        {
            int speedBand = Band(gsKt, AutoSpeeds, AutoSpeedSlack, memory.MapSpeedBand);
            memory.MapSpeedBand = speedBand;
            // The smaller of the height and speed bands wins, so a low or slow aircraft gets the
            // tighter range.
            pickBand = Math.Min(pickBand, speedBand);
        }
        double range = AutoRanges[pickBand];
        // The !(x < 25) form also returns the plain band range for NaN. Within 25 NM of the end of
        // the route, the range is capped at 10.
        if (!double.IsFinite(distanceLeftNm) || !(distanceLeftNm < 25))
            return range;
        return Math.Min(range, 10);
    }

    /// <summary>
    /// Hysteresis: low counts the edges that x clears by more than slack, and high the edges it is
    /// within slack below or above. With edges 1000 and 3000, slack 250 and was 0: x = 1200 gives
    /// low 0 and high 1, so the band stays 0. x = 1300 gives low 1, so the band becomes 1. Falling
    /// back to 900 gives low 0 and high 1, so the band stays 1.
    /// </summary>
    private static int Band(double x, double[] edges, double slack, int was)
    {
        int low = edges.Count(t => x > t + slack);
        int high = edges.Count(t => x > t - slack);
        if (was >= 0)
            return Math.Clamp(was, low, high);
        // With no previous band (was < 0), the plain count of edges below x is used.
        return edges.Count(t => x > t);
    }

    private static WidgetModel MapNow(SimInstruments? v, WidgetRoute? route, GroupState? group, WidgetMapSettings set, WidgetMemory memory)
    {
        if (group != null)
        {
            // When the group has a route of at least two points, it replaces the passed route. Its
            // destination is the last point's name, its stops are the names that are airport
            // codes, and only DestElevFt is kept from the old route.
            var routePoints = InSimModule.RoutePoints(group);
            if (routePoints != null && routePoints.Count >= 2)
            {
                route = new WidgetRoute(
                    routePoints[routePoints.Count - 1].Item1,
                    routePoints.Select(q => (q.Item2, q.Item3)).ToList(),
                    route?.DestElevFt,
                    routePoints.Select(q => q.Item1).ToList(),
                    routePoints.Select(q => q.Item1).Where(RouteMarkers.IsAirportCode).ToList(),
                    null, null, null, null);
            }
        }

        var shown = new WidgetShown("MAP", "Map", "", "", "", "");
        // Sub distinguishes having no sim data at all from having data without a finite position.
        if (v == null || !double.IsFinite(v.Lat) || !double.IsFinite(v.Lon))
            return new WidgetModel { Kind = "map", Sub = v == null ? "Waiting for the sim" : "Waiting for where you are", Shown = shown };

        double hdg = double.IsFinite(v.HdgTrue) ? v.HdgTrue : double.NaN;
        double track = MapTrack(v);
        double left = DistanceLeft(route, v.Lat, v.Lon);
        // Manual range is snapped to a MapRanges entry. Auto range also updates the bands in
        // memory.
        double range = set.Auto ? AutoRange(v.OnGround, v.Agl, v.Gs, left, memory) : MapRange(set.RangeNm);

        // The sim's waypoint is preferred only on a GPS plan with a finite distance. Otherwise the
        // next fix comes from the route, and with neither the label stays empty.
        string next = "";
        if (v.WpNext.Length > 0 && v.GpsPlan && double.IsFinite(v.WpDist))
            next = v.WpNext + " " + Nm(v.WpDist) + " NM";
        else if (NextFix(route, v.Lat, v.Lon) is { } fix)
            next = fix.Item1 + " " + Nm(Geo.Nm(v.Lat, v.Lon, fix.Item2, fix.Item3)) + " NM";

        var points = new List<MapPoint>();
        if (route?.Points is { Count: >= 2 })
        {
            for (int t = 0; t < route.Points.Count; t++)
            {
                var names = route.Names;
                // Names are used only when their count matches the points. Otherwise only the last
                // point is named, with the destination.
                string name = names != null && names.Count == route.Points.Count ? names[t].Trim()
                    : t == route.Points.Count - 1 ? route.Dest : "";
                // The first and last points are always stops, and so is any point whose name
                // appears in Stops, compared ignoring case.
                bool stop = t == 0 || t == route.Points.Count - 1
                    || (route.Stops?.Contains(name, StringComparer.OrdinalIgnoreCase) ?? false);
                points.Add(new MapPoint(route.Points[t].Item1, route.Points[t].Item2, name, stop));
            }
        }

        // Traffic that is stale or has no finite position is dropped before drawing.
        var pilots = (group?.Traffic ?? (IEnumerable<TrafficPilot>)Array.Empty<TrafficPilot>())
            .Where(p => !p.Stale && double.IsFinite(p.Lat) && double.IsFinite(p.Lon))
            .Select(p => new MapPilot(p.Lat, p.Lon, p.Hdg, p.Name, p.IsLeader ? "leader" : "other", p.Kind, p.Type))
            .ToList();

        // The snap grid in degrees: range/60 is the range in degrees of latitude, since one minute
        // is one NM. For example, a 20 NM range gives 20/112/4/60 ≈ 0.00074°, about 0.045 NM.
        double step = range / 112 / 4 / 60;
        // The key changes only when the picture would change. That covers the snapped position,
        // track rounded to whole degrees in track-up mode, heading in 2° bins, range, auto flag,
        // next label, route size and destination, snapped traffic, and kind.
        string key = string.Join("|", new[]
        {
            SnapKey(v.Lat, v.Lon, step),
            set.TrackUp ? Math.Round(track).ToString(Inv) : "n",
            Math.Round(hdg / 2).ToString(Inv),
            range.ToString(Inv),
            set.Auto ? "a" : "f",
            next,
            route == null ? "" : route.Points.Count.ToString() + ":" + route.Dest,
            string.Join(";", pilots.Select(p => PilotKey(p, step))),
            set.Kind,
        });

        return new WidgetModel
        {
            Kind = "map",
            Value = next,
            Shown = shown with { Value = next },
            Map = new MapPicture(v.Lat, v.Lon, hdg, track, set.TrackUp, range, set.Auto, points, pilots, key + "|" + set.Type, set.Kind, set.Type),
        };
    }

    /// <summary>A position on the map's snap grid, as text: a move smaller than a step keeps it.</summary>
    private static string SnapKey(double lat, double lon, double step) =>
        Math.Round(lat / step).ToString(Inv) + "," + Math.Round(lon / step).ToString(Inv);

    /// <summary>Another pilot as the map's key sees them: where, heading in 2° bins, and how drawn.</summary>
    private static string PilotKey(MapPilot p, double step) =>
        string.Join(",", SnapKey(p.Lat, p.Lon, step), Math.Round(p.Heading / 2).ToString(Inv), p.Name, p.Role, p.Kind, p.Type);

    /// <summary>
    /// Below 30 knots, or without a finite track, the true heading is
    /// used. Otherwise the track is turned to true by adding the true − magnetic difference.
    /// Example: track 350, true heading 5, magnetic heading 10 gives 350 − 5 = 345. The +360 keeps
    /// a negative sum in 0–360.
    /// </summary>
    public static double MapTrack(SimInstruments v)
    {
        // If either heading is missing, the variation is 0 and the track is used uncorrected.
        double variation = double.IsFinite(v.HdgTrue) && double.IsFinite(v.HdgMag) ? v.HdgTrue - v.HdgMag : 0;
        // This folds an infinite true heading into NaN, like a missing one.
        double heading = double.IsFinite(v.HdgTrue) ? v.HdgTrue : double.NaN;
        // Written as !(Gs > 30) so that a NaN ground speed also falls back to heading.
        if (!(v.Gs > 30) || !double.IsFinite(v.Track))
            return heading;
        return (v.Track + variation + 360) % 360;
    }

    private static WidgetModel AirportNow(AirportView? a)
    {
        string taxiway = a?.Taxiway ?? "";
        string intoWind = a?.IntoWind ?? "";
        // On the ground with neither taxiway nor into-wind runway known, the joined value is an
        // empty string.
        string value = a == null ? "Waiting for the sim"
            : a.Airborne ? "Airborne"
            : string.Join(" · ", new[]
            {
                taxiway.Length > 0 ? "On " + taxiway : "",
                intoWind.Length > 0 ? "Runway " + intoWind + " into wind" : "",
            }.Where(s => s.Length > 0));
        var choices = new[]
        {
            new WidgetShown("TWY", "Taxiway", taxiway.Length > 0 ? taxiway : Dash, "", a?.Icao ?? "", ""),
            new WidgetShown("RUNWAY", "Runway into wind", intoWind.Length > 0 ? intoWind : Dash, "", intoWind.Length > 0 ? "into wind" : "", ""),
        };
        return new WidgetModel
        {
            Kind = "airport",
            Unit = a == null ? "" : "Taxi · " + a.Icao,
            Value = value,
            Tag = intoWind,
            Num = a?.HdgTrue ?? double.NaN,
            Segs = a != null && !a.Airborne ? a.Segs : Array.Empty<WidgetSeg>(),
            Sub = a == null ? "Taxiways show once you are at an airport" : a.Airborne ? "Taxiways show again on the ground" : "",
            Shown = choices[0],
            Choices = choices,
        };
    }

    private static WidgetModel Pick(WidgetModel m, WidgetDef def, int pick)
    {
        // The pick is clamped to the definition's choices: pick 7 on a definition with four
        // choices becomes 3. Definitions with fewer than two choices always use 0.
        pick = def.Choices.Count > 1 ? Math.Clamp(pick, 0, def.Choices.Count - 1) : 0;
        // Pick 0 keeps the builder's own Shown. The model is also left unchanged when it has no
        // choice at that index.
        if (pick == 0 || m.Choices == null || pick >= m.Choices.Count)
            return m;
        var shown = m.Choices[pick];
        // A small picture is drawn only when Pictures lists this id with exactly this pick.
        string small = Pictures.TryGetValue(def.Id, out var picture) && pick == picture.Item1 ? picture.Item2 : "";
        return m with
        {
            Shown = shown with { Label = def.Choices[pick], Sub = shown.Sub.Length > 0 ? shown.Sub : def.Label },
            SmallDraw = small,
        };
    }

    private static WidgetModel ControlsNow(SimInstruments? v)
    {
        string Pct(double x) => Math.Round(Math.Abs(x) * 100).ToString(Inv) + "%";
        string Way(double x, string neg, string pos)
        {
            if (!double.IsFinite(x))
                return Dash;
            // Deflections under 2% read "Centre". A yoke Y of −0.25 reads "25% forward".
            return Math.Abs(x) < 0.02 ? "Centre" : Pct(x) + " " + (x < 0 ? neg : pos);
        }
        // Q rounds to steps of 0.005, so tiny jitter does not change the model.
        double Q(double x) => double.IsFinite(x) ? Math.Round(x / 0.005) * 0.005 : x;
        // Half maps −1…1 onto 0…1 for the bars: −1 gives 0, 0 gives 0.5 and 1 gives 1. Values
        // outside the range are clamped first.
        double Half(double x) => double.IsFinite(x) ? Q((Math.Clamp(x, -1, 1) + 1) / 2) : double.NaN;

        var seen = Seen(v, ControlsGroup);
        string pitch = Way(seen?.YokeY ?? double.NaN, "forward", "back");
        string roll = Way(seen?.YokeX ?? double.NaN, "left", "right");
        string rudder = Way(seen?.Rudder ?? double.NaN, "left", "right");
        double left = seen?.BrakeLeft ?? double.NaN;
        double right = seen?.BrakeRight ?? double.NaN;
        // Both brakes under 2% read Off. Within 3% of each other, their average is shown.
        // Otherwise each side is shown, so 0.5 and 0.6 give "L 50% · R 60%".
        string brakes = !double.IsFinite(left) || !double.IsFinite(right) ? Dash
            : left < 0.02 && right < 0.02 ? "Off"
            : Math.Abs(left - right) < 0.03 ? Pct((left + right) / 2)
            : "L " + Pct(left) + " · R " + Pct(right);
        // The stick shows pitch when it is off centre and roll otherwise. The roll note appears
        // only when both are off centre.
        string stick = pitch == Dash ? Dash : pitch == "Centre" ? roll : pitch;
        string rollNote = pitch == Dash ? "" : pitch != "Centre" && roll != "Centre" ? "Roll " + roll : "";
        // Brakes are quantised only after their text is built, so the text uses raw values and the
        // bars use the rounded ones.
        left = Q(left);
        right = Q(right);

        var engines = Seen(v, ThrottleGroup);
        // Levers are shown for 0 to 4 engines. A non-finite or missing engine count shows none.
        int count = engines == null || !double.IsFinite(engines.Engines) ? 0 : (int)Math.Clamp(Math.Round(engines.Engines), 0, 4);
        string axes = seen == null ? "" : "Pitch " + pitch.ToLowerInvariant() + " · roll " + roll.ToLowerInvariant();

        return new WidgetModel
        {
            Kind = "controls",
            Value = "",
            Unit = "",
            Sub = seen == null ? Dash : axes + " · rudder " + rudder.ToLowerInvariant() + " · brakes " + brakes.ToLowerInvariant(),
            Bars = new[]
            {
                new WidgetBar("Pitch", pitch, Half(seen?.YokeY ?? double.NaN), "", false),
                new WidgetBar("Roll", roll, Half(seen?.YokeX ?? double.NaN), "", false),
                new WidgetBar("Rudder", rudder, Half(seen?.Rudder ?? double.NaN), "", false),
                new WidgetBar("Left brake", double.IsFinite(left) ? Pct(left) : Dash, left, "", false),
                new WidgetBar("Right brake", double.IsFinite(right) ? Pct(right) : Dash, right, "", false),
            },
            Levers = count == 0
                ? Array.Empty<double>()
                : engines!.Throttle.Take(count).Select(x => double.IsFinite(x) ? Math.Round(x * 2) / 2 : x).ToArray(),
            Shown = new WidgetShown("STICK", "Stick", stick, "", rollNote, ""),
            Choices = new[]
            {
                C("STICK", stick, "", "", rollNote),
                C("PITCH", pitch, "", "", ""),
                C("ROLL", roll, "", "", ""),
                C("RUDDER", rudder, "", "", ""),
                C("BRAKES", brakes, "", "", ""),
                C("STICK", stick, "", "", rudder == Dash ? "" : "Rudder " + rudder.ToLowerInvariant()),
            },
        };
    }

    private static WidgetModel Ias(SimInstruments? v)
    {
        string value = Whole(v?.Ias);
        string bug = Bug(v?.SpeedBug, x => Whole(x) + " kt", true);
        return new WidgetModel
        {
            Kind = "tape",
            Corner = "Tape",
            Value = value,
            Unit = "kt",
            Sub = bug,
            Num = v?.Ias ?? double.NaN,
            TapeStep = 10,
            TapePx = 4,
            Bug = Positive(v?.SpeedBug),
            Shown = new WidgetShown("AIRSPEED", "Indicated airspeed", value, "kt", bug, ""),
            Choices = new[]
            {
                C("AIRSPEED", value, "kt", "", ""),
                C("BUG", Whole(Positive(v?.SpeedBug)), "kt", "", ""),
            },
        };
    }

    private static WidgetModel Gs(SimInstruments? v)
    {
        string gs = Whole(v?.Gs);
        string tas = Whole(v?.Tas);
        string mach = Fixed(v?.Mach, 2);
        // Ground speed minus true airspeed, so a positive value is a tailwind. For example, 140
        // and 150 give −10, a headwind.
        string wind = Signed(v == null ? double.NaN : v.Gs - v.Tas);
        return new WidgetModel
        {
            Kind = "text",
            Corner = "Text",
            Value = gs,
            Unit = "kt",
            Sub = $"TAS {tas} kt · wind {wind} kt",
            Rows = new[]
            {
                new WidgetRow("True airspeed", tas + " kt"),
                new WidgetRow("Wind component", wind + " kt"),
                new WidgetRow("Mach", mach),
            },
            Shown = new WidgetShown("GS", "Ground speed", gs, "kt", "TAS " + tas + " kt", ""),
            Choices = new[]
            {
                C("GS", gs, "kt", "", ""),
                C("TAS", tas, "kt", "", ""),
                C("WIND COMP", wind, "kt", "", ""),
                C("MACH", mach, "", "", ""),
            },
        };
    }

    private static WidgetModel Vs(SimInstruments? v)
    {
        string value = Thousands(v?.Vs);
        // Warns only when airborne, below 1000 ft above ground and sinking faster than 1000 fpm,
        // such as AGL 800 with −1200. A NaN reading fails the comparisons and gives no warning.
        string tone = v != null && v.Agl < 1000 && v.Vs < -1000 && !v.OnGround ? "warn" : "";
        string bug = Bug(v?.VsBug, x => Thousands(x), true);
        return new WidgetModel
        {
            Kind = "arc",
            Corner = "Gauge",
            Value = value,
            Unit = "fpm",
            Sub = bug,
            Tone = tone,
            Num = v?.Vs ?? double.NaN,
            Min = -2000,
            Max = 2000,
            Zero = 0,
            Ticks = new[]
            {
                new WidgetTick(-2000, "−2"),
                new WidgetTick(-1000, "−1"),
                new WidgetTick(0, "0"),
                new WidgetTick(1000, "1"),
                new WidgetTick(2000, "2"),
            },
            Shown = new WidgetShown("V/S", "Vertical speed", value, "fpm", bug, tone),
            Choices = new[]
            {
                C("V/S", value, "fpm", tone, ""),
                C("V/S BUG", Thousands(v?.VsBug), "fpm", "", ""),
            },
        };
    }

    private static WidgetModel Alt(SimInstruments? v)
    {
        string value = Thousands(v?.Alt);
        var parts = new List<string>();
        // QNH and the altitude bug are listed only when finite and above zero; QNH is rounded to a
        // whole number.
        if (v != null && double.IsFinite(v.Qnh) && v.Qnh > 0)
            parts.Add("QNH " + Math.Round(v.Qnh).ToString(Inv));
        if (v != null && double.IsFinite(v.AltBug) && v.AltBug > 0)
            parts.Add("bug " + Thousands(v.AltBug));
        string sub = string.Join(" · ", parts);
        string qnh = v == null || !double.IsFinite(v.Qnh) || !(v.Qnh > 0) ? Dash : Math.Round(v.Qnh).ToString(Inv);
        return new WidgetModel
        {
            Kind = "tape",
            Corner = "Tape",
            Value = value,
            Unit = "ft",
            Sub = sub,
            Num = v?.Alt ?? double.NaN,
            TapeStep = 100,
            TapePx = 0.35,
            Bug = Positive(v?.AltBug),
            Shown = new WidgetShown("ALT", "Altitude", value, "ft", sub, ""),
            Choices = new[]
            {
                C("ALT", value, "ft", "", ""),
                C("QNH", qnh, "hPa", "", ""),
                C("ALT BUG", Thousands(Positive(v?.AltBug)), "ft", "", ""),
            },
        };
    }

    private static WidgetModel Agl(SimInstruments? v)
    {
        string value = Thousands(v?.Agl);
        string ground = v == null || !double.IsFinite(v.Ground) ? "" : "Ground " + Thousands(v.Ground) + " ft";
        // The bar fills linearly over 0–2500 ft, so 1250 ft fills half, and it is clamped at both
        // ends. A missing reading gives an empty bar.
        double fill = v == null || !double.IsFinite(v.Agl) ? 0 : Math.Clamp(v.Agl / 2500, 0, 1);
        return new WidgetModel
        {
            Kind = "bars",
            Corner = "Bar",
            Value = value,
            Unit = "ft",
            Sub = ground,
            Bars = new[] { new WidgetBar("Above the ground", value == Dash ? Dash : value + " ft", fill, "", false) },
            Shown = new WidgetShown("ABOVE GROUND", "Height above ground", value, "ft", ground, ""),
            Choices = new[]
            {
                C("ABOVE GROUND", value, "ft", "", ""),
                C("GROUND", Thousands(v?.Ground), "ft", "", ""),
            },
        };
    }

    private static WidgetModel Hdg(SimInstruments? v)
    {
        // The displayed heading is magnetic, while the bug is passed raw and may be NaN.
        string value = Heading(v?.HdgMag);
        var parts = new List<string>();
        if (v != null && double.IsFinite(v.HdgBug))
            parts.Add("Bug " + Heading(v.HdgBug));
        // Track is shown only above 30 knots, matching MapTrack, since
        // at low speed it is unreliable.
        if (v != null && double.IsFinite(v.Track) && v.Gs > 30)
            parts.Add("track " + Heading(v.Track));
        string sub = string.Join(" · ", parts);
        return new WidgetModel
        {
            Kind = "dial",
            Corner = "Compass",
            Value = value,
            Unit = "°",
            Sub = sub,
            Num = v?.HdgMag ?? double.NaN,
            Bug = v?.HdgBug ?? double.NaN,
            Shown = new WidgetShown("HDG", "Heading", value, "°", sub, ""),
            Choices = new[]
            {
                C("HDG", value, "°", "", ""),
                C("HDG BUG", Heading(v?.HdgBug), "°", "", ""),
                C("TRACK", v != null && double.IsFinite(v.Track) && v.Gs > 30 ? Heading(v.Track) : Dash, "°", "", ""),
            },
        };
    }
}
