/*
 * Builds display models for the flight widgets from one simulator reading and an optional route:
 * attitude, turn and slip, G load, next waypoint, final destination and next airport with top of
 * descent. Most route helpers start with NearestLeg, which uses the spherical distance in OffLeg
 * to pick the leg the aircraft is on; the next point ahead is that leg's end point. NextFix,
 * StopAhead, DistanceLeft, OffRouteNm, NextAirport and FuelAtDestination all build on it. Waypoint
 * prefers the sim GPS's own next waypoint and uses the route's fix when the GPS has none, or when
 * the GPS points at the destination while a Stop point lies ahead.
 */
using ZensaVio.Debrief;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

public static partial class WidgetCatalog
{
    /// <summary>
    /// Pitch keeps its sign and one decimal, so -3.24 gives "−3.2°". Bank under half a degree reads
    /// "Wings level", and -12.6 gives "Bank 13° L". The BANK choice drops the "Bank " prefix ("13°
    /// L") and shortens wings level to "Level". The raw Pitch and Bank are NaN without a reading.
    /// </summary>
    private static WidgetModel Att(SimInstruments? v)
    {
        var pitch = v != null && double.IsFinite(v.Pitch)
            ? $"{(v.Pitch >= 0 ? "+" : "−")}{Math.Abs(v.Pitch).ToString("0.0", Inv)}°"
            : Dash;
        var bank = v != null && double.IsFinite(v.Bank)
            ? Math.Abs(v.Bank) < 0.5
                ? "Wings level"
                : $"Bank {Math.Abs(v.Bank).ToString("0", Inv)}° {(v.Bank < 0 ? "L" : "R")}"
            : Dash;
        return new WidgetModel
        {
            Kind = "horizon",
            Corner = "Horizon",
            Value = pitch,
            Unit = "",
            Sub = bank,
            Pitch = v?.Pitch ?? double.NaN,
            Bank = v?.Bank ?? double.NaN,
            Shown = new WidgetShown("PITCH", "Attitude", pitch, "", bank, ""),
            Choices =
            [
                C("PITCH", pitch),
                C("BANK", bank.StartsWith("Bank ") ? bank[5..] : bank == "Wings level" ? "Level" : bank),
            ],
        };
    }

    /// <summary>
    /// Turn rate shows its magnitude, with L or R only from 0.05 °/s up: -1.23 gives "1.2 L" and
    /// -0.04 gives "0.0". The ball works the same way: 0.31 gives "0.3 right", and under 0.05 it
    /// reads "Centred".
    /// </summary>
    private static WidgetModel Slip(SimInstruments? v)
    {
        var turn = v != null && double.IsFinite(v.TurnRate)
            ? Math.Abs(v.TurnRate).ToString("0.0", Inv) + (Math.Abs(v.TurnRate) < 0.05 ? "" : v.TurnRate < 0 ? " L" : " R")
            : Dash;
        var value = v != null && double.IsFinite(v.Ball)
            ? Math.Abs(v.Ball) < 0.05
                ? "Centred"
                : Math.Abs(v.Ball).ToString("0.0", Inv) + (v.Ball < 0 ? " left" : " right")
            : Dash;
        // Short form for the sub line and the BALL choice ("0.3 R"). The Shown sub line keeps the
        // long form in lower case ("Ball 0.3 right").
        var ball = value.Replace(" left", " L").Replace(" right", " R");
        return new WidgetModel
        {
            Kind = "slip",
            Corner = "Turn",
            Value = turn,
            Unit = "°/s",
            Sub = $"Ball {(value == "Centred" ? "centred" : ball)}",
            Rate = v?.TurnRate ?? double.NaN,
            Ball = v?.Ball ?? double.NaN,
            Shown = new WidgetShown("TURN", "Rate of turn", turn, "°/s", "Ball " + value.ToLowerInvariant(), ""),
            Choices = [C("TURN", turn, "°/s"), C("BALL", ball)],
        };
    }

    private static WidgetModel GForce(SimInstruments? v, WidgetMemory memory)
    {
        var g = Fixed(v?.G, 2);
        // Tone bands: above 2.5 G or below -0.5 G is "bad", above 1.8 or below 0.2 is "warn". So
        // 2.0 warns, 3.0 is bad and 1.0 has no tone. The arc runs from -1 to 3 with its zero mark
        // at 1 G.
        var tone = v == null || !double.IsFinite(v.G)
            ? ""
            : v.G is > 2.5 or < -0.5 ? "bad"
            : v.G is > 1.8 or < 0.2 ? "warn"
            : "";
        var max = double.IsFinite(memory.MaxG) ? $"Max {memory.MaxG.ToString("0.00", Inv)} this flight" : "";
        return new WidgetModel
        {
            Kind = "arc",
            Corner = "Gauge",
            Value = g,
            Unit = "G",
            Sub = max,
            Tone = tone,
            Num = v?.G ?? double.NaN,
            Min = -1,
            Max = 3,
            Zero = 1,
            Ticks =
            [
                new WidgetTick(-1, "−1"),
                new WidgetTick(0, "0"),
                new WidgetTick(1, "1"),
                new WidgetTick(2, "2"),
                new WidgetTick(3, "3"),
            ],
            Shown = new WidgetShown("G", "G force", g, "G", max, tone),
            Choices = [C("G", g, "G", tone), C("MAX G", Fixed(double.IsFinite(memory.MaxG) ? memory.MaxG : null, 2), "G", "", "This flight")],
        };
    }

    /// <summary>
    /// Splits a wind given as direction-from and speed into parts along and across the heading.
    /// Wind straight ahead gives a positive Along, and wind from the right gives a positive Across.
    /// Example: from 270 at 20 kt on heading 240 is 30° relative, giving 17.3 along and 10 across.
    /// </summary>
    public static (double Along, double Across) Components(double from, double kt, double heading)
    {
        var relative = (from - heading) * Math.PI / 180.0;
        return (kt * Math.Cos(relative), kt * Math.Sin(relative));
    }

    public static double Relative(double bearing, double heading)
    {
        if (!double.IsFinite(bearing) || !double.IsFinite(heading))
            return double.NaN;
        // Wraps the difference into [-180, 180). Bearing 10 on heading 350: -340 % 360 = -340,
        // +540 = 200, % 360 = 200, -180 = 20. Non-finite input gives NaN.
        var value = (((bearing - heading) % 360) + 540) % 360 - 180;
        // An exact reversal comes out as -180 and is reported as 180, so the range is (-180, 180].
        // Bearing 0 on heading 180 gives 180.
        return value == -180 ? 180 : value;
    }

    private static WidgetModel Waypoint(SimInstruments? v, WidgetRoute? route = null)
    {
        // The sim has a waypoint only when its name is non-empty and either the GPS plan is active
        // or the GPS gives a positive finite distance.
        var present = v is { WpNext.Length: > 0 } && (v.GpsPlan || (double.IsFinite(v.WpDist) && v.WpDist > 0));
        // With no sim waypoint, the route's next fix is shown. If there is no fix either, the code
        // falls through to the dashed model with the "No plan" sub line.
        if (!present && v != null)
        {
            if (NextFix(route, v.Lat, v.Lon) is { } fix)
                return PlanWaypoint(v, fix);
        }
        // The GPS may already point at the final destination while the route has a Stop point
        // ahead. The route fix then wins so the stop is not skipped.
        if (present && StopAhead(route, v!.WpNext, v.Lat, v.Lon) && NextFix(route, v.Lat, v.Lon) is { } peek)
            return PlanWaypoint(v, peek);
        var value = present ? v!.WpNext : Dash;
        var dist = present ? Nm(v!.WpDist) : Dash;
        var time = present ? Minutes(v!.WpEte) : Dash;
        var track = present ? Heading(v!.WpDtk) : Dash;
        var sub = present
            ? "Distance " + dist + (dist == Dash ? "" : " nm")
            : v == null ? "" : "No plan in the sim's GPS or on the Map";
        // Pointer compares the GPS bearing with the magnetic heading.
        return new WidgetModel
        {
            Kind = "text",
            Corner = "Text",
            Value = value,
            Unit = "",
            Sub = sub,
            Pointer = present ? Relative(v!.WpBrg, v.HdgMag) : double.NaN,
            Rows =
            [
                new WidgetRow("Distance", dist == Dash ? Dash : dist + " nm"),
                new WidgetRow("Time to go", time == Dash ? Dash : time + " min"),
                new WidgetRow("Desired track", track == Dash ? Dash : track + "°"),
            ],
            Shown = new WidgetShown("NEXT WPT", "Next waypoint", value, "", sub, ""),
            Choices = [C("NEXT WPT", value), C("WPT DIST", dist, "nm"), C("WPT TIME", time, time == Dash ? "" : "min"), C("DES TRACK", track, "°")],
        };
    }

    /// <summary>
    /// Seuraava piste Kartan reitillä: nimi, sijainti ja lähimmän osuuden suunta (tosi).
    /// Null, jos reittiä tai nimeä ei ole.
    /// </summary>
    public static (string Name, double Lat, double Lon, double BrgN)? NextFix(WidgetRoute? route, double lat, double lon)
    {
        // A route needs at least two points to form a leg.
        if (route == null || route.Points.Count < 2 || !double.IsFinite(lat) || !double.IsFinite(lon))
            return null;
        var p = route.Points;
        var leg = NearestLeg(p, lat, lon);
        var names = route.Names;
        // Names are used only when they line up one to one with the points. Otherwise only the
        // last leg gets a name, the route's Dest. With 4 points and no names, leg 2 yields Dest
        // and leg 1 yields "", which returns null.
        var name = names != null && names.Count == p.Count ? names[leg + 1] : leg + 2 == p.Count ? route.Dest : "";
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // The course of the current leg from its start to its end. PlanWaypoint uses it as the
        // desired track.
        var brg = Geo.Bearing(p[leg].Lat, p[leg].Lon, p[leg + 1].Lat, p[leg + 1].Lon);
        return (name.Trim(), p[leg + 1].Lat, p[leg + 1].Lon, brg);
    }

    /// <summary>
    /// Tosi, kun simin GPS osoittaa jo loppukohteeseen, mutta reitillä on edessä Stop-merkitty välipiste.
    /// </summary>
    public static bool StopAhead(WidgetRoute? route, string gpsNext, double lat, double lon)
    {
        var stops = route?.Stops;
        if (stops == null || stops.Count == 0)
            return false;
        var names = route!.Names;
        // Needs names aligned with points, at least three points so that an intermediate point
        // exists, a finite position, and a GPS target equal to Dest after trimming, ignoring case.
        if (names == null || names.Count != route.Points.Count || route.Points.Count < 3
            || !double.IsFinite(lat) || !double.IsFinite(lon)
            || !gpsNext.Trim().Equals(route.Dest.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        var leg = NearestLeg(route.Points, lat, lon);
        // Checks from the end of the current leg up to the second-last point. The final point is
        // never a stop candidate.
        for (var k = leg + 1; k < names.Count - 1; k++)
        {
            if (stops.Any(s => s.Equals(names[k].Trim(), StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns i for the leg p[i]→p[i+1] with the smallest OffLeg distance. A later leg must be
    /// closer by more than 0.01 nm to win, so a tie at a shared turn point keeps the earlier leg.
    /// NaN distances never win. With fewer than two points the result is 0, so callers check the
    /// count first.
    /// </summary>
    private static int NearestLeg(IReadOnlyList<(double Lat, double Lon)> p, double lat, double lon)
    {
        var best = 0;
        var bestNm = double.MaxValue;
        for (var i = 0; i + 1 < p.Count; i++)
        {
            var d = OffLeg(p[i], p[i + 1], lat, lon);
            if (d < bestNm - 0.01)
            {
                bestNm = d;
                best = i;
            }
        }
        return best;
    }

    private static WidgetModel PlanWaypoint(SimInstruments v, (string Name, double Lat, double Lon, double BrgN) nf)
    {
        var dist = Geo.Nm(v.Lat, v.Lon, nf.Lat, nf.Lon);
        var brg = Geo.Bearing(v.Lat, v.Lon, nf.Lat, nf.Lon);
        // True heading minus magnetic heading, the offset between the two references.
        var drift = double.IsFinite(v.HdgTrue) && double.IsFinite(v.HdgMag) ? v.HdgTrue - v.HdgMag : double.NaN;
        // Turns the leg's course into a magnetic track in [0, 360). BrgN 5 with an offset of 10
        // gives -5, which wraps to 355.
        var track = double.IsFinite(drift) ? ((nf.BrgN - drift) % 360 + 360) % 360 : double.NaN;
        // Time to go in seconds, only above 40 kt ground speed. 30 nm at 120 kt gives 900 s. The
        // pointer below is relative to true heading because brg is a true bearing.
        var ete = double.IsFinite(v.Gs) && v.Gs > 40 ? dist / v.Gs * 3600 : double.NaN;
        var value = nf.Name;
        var distS = Nm(dist);
        var timeS = Minutes(ete);
        var trackS = Heading(track);
        var sub = "Distance " + distS + (distS == Dash ? "" : " nm") + " · Your plan";
        return new WidgetModel
        {
            Kind = "text",
            Corner = "",
            Value = value,
            Unit = "",
            Sub = sub,
            Pointer = Relative(brg, v.HdgTrue),
            Rows =
            [
                new WidgetRow("Distance", distS == Dash ? Dash : distS + " nm"),
                new WidgetRow("Time to go", timeS == Dash ? Dash : timeS + " min"),
                new WidgetRow("Desired track", trackS == Dash ? Dash : trackS + "°"),
            ],
            Shown = new WidgetShown("NEXT WPT", "Next waypoint", value, "", sub, ""),
            Choices = [C("NEXT WPT", value), C("WPT DIST", distS, "nm"), C("WPT TIME", timeS, timeS == Dash ? "" : "min"), C("DES TRACK", trackS, "°")],
        };
    }

    /// <summary>Matka jäljellä reittiä pitkin nykyisestä paikasta viimeiseen pisteeseen; NaN ilman reittiä.</summary>
    public static double DistanceLeft(WidgetRoute? route, double lat, double lon)
    {
        if (route == null || route.Points.Count == 0 || !double.IsFinite(lat) || !double.IsFinite(lon))
            return double.NaN;
        var p = route.Points;
        // A single point is just the direct distance to it.
        if (p.Count == 1)
            return Geo.Nm(lat, lon, p[0].Lat, p[0].Lon);
        // Distance to the end of the current leg plus every later leg. On leg 0 of three points,
        // 12 nm to p1 plus 30 nm from p1 to p2 gives 42 nm.
        var leg = NearestLeg(p, lat, lon);
        var d = Geo.Nm(lat, lon, p[leg + 1].Lat, p[leg + 1].Lon);
        for (var i = leg + 1; i + 1 < p.Count; i++)
            d += Geo.Nm(p[i].Lat, p[i].Lon, p[i + 1].Lat, p[i + 1].Lon);
        return d;
    }

    /// <summary>
    /// Etäisyys lähimmältä reitin osuudelta (nm); NaN ilman reittiä.
    /// </summary>
    public static double OffRouteNm(WidgetRoute? route, double lat, double lon)
    {
        if (route == null || route.Points.Count == 0 || !double.IsFinite(lat) || !double.IsFinite(lon))
            return double.NaN;
        var p = route.Points;
        if (p.Count == 1)
            return Geo.Nm(lat, lon, p[0].Lat, p[0].Lon);
        // Distance to the nearest leg: across the leg when level with it, or to the nearer end
        // point when behind its start or past its end.
        var leg = NearestLeg(p, lat, lon);
        return OffLeg(p[leg], p[leg + 1], lat, lon);
    }

    /// <summary>
    /// Kertoo, koskeeko ladattu reitti nykyistä lentoa.
    /// </summary>
    public static bool PlanFitsFlight(RecorderStatus? st, bool onGround, bool atDeparture, DateTime? planLoadedAt, double offRouteNm)
    {
        // After takeoff the plan fits if the flight was planned or the plan was loaded after the
        // takeoff time. A null load time fails the comparison.
        if (st?.Takeoff is { } offBlocks)
            return st.Planned || planLoadedAt > offBlocks;
        // On the ground, or off blocks but not yet airborne, the plan fits only at the departure
        // point or for a planned flight.
        if (onGround || st?.OffBlocks is not null)
            return atDeparture || st?.Planned == true;
        // Airborne with no takeoff recorded, the plan fits only within PlanNearRouteNm of the
        // route. No route gives NaN, which returns false.
        return double.IsFinite(offRouteNm) && offRouteNm <= PlanNearRouteNm;
    }

    /// <summary>
    /// Arvioitu polttoainemäärä (lb) perillä: reitin polttoainesuunnitelmasta, jos se on,
    /// muuten kulutuksesta ja jäljellä olevasta ajasta laskettuna.
    /// </summary>
    public static FuelArrival? FuelAtDestination(SimInstruments? v, WidgetRoute? route)
    {
        if (v == null || route == null || v.OnGround || route.Points.Count < 2
            || !double.IsFinite(v.FuelLb) || !double.IsFinite(v.Lat) || !double.IsFinite(v.Lon))
            return null;
        var p = route.Points;
        var plan = route.PlanFuelLb;
        // Interpolates the planned fuel along the current leg by the share already flown, then
        // shifts the planned landing fuel by the actual surplus. Example: plan 500→460, 10 nm
        // done, 30 to go gives 490. Landing 400 with 480 on board gives 390 lb.
        if (plan != null && plan.Count == p.Count)
        {
            var leg = NearestLeg(p, v.Lat, v.Lon);
            var done = Geo.Nm(p[leg].Lat, p[leg].Lon, v.Lat, v.Lon);
            var togo = Geo.Nm(v.Lat, v.Lon, p[leg + 1].Lat, p[leg + 1].Lon);
            var f = plan[leg] + (plan[leg + 1] - plan[leg]) * (done + togo > 0 ? done / (done + togo) : 0);
            var l = route.PlanLandingLb ?? plan[^1];
            if (double.IsFinite(f) && double.IsFinite(l))
                return new FuelArrival(l + v.FuelLb - f, true, ToGo(v, route).Seconds);
        }
        var pph = v.EndurancePph;
        var (s, cruise, descend) = ToGo(v, route);
        // !(pph > 0) also rejects NaN burn rates.
        if (!(pph > 0) || !double.IsFinite(s))
            return null;
        // A negative descend value means already descending, so the whole time burns at the full
        // rate. Otherwise descent burns at a third. At 60 pph, 1.0 h of cruise and 0.25 h of
        // descent use 65 lb.
        var used = descend < 0 ? pph * s / 3600 : pph * cruise + pph / 3 * descend;
        return new FuelArrival(v.FuelLb - used, false, s);
    }

    /// <summary>
    /// Aika reitin päähän (s) sekä matkalento- ja laskuosuuden kesto (h). Laskussa koko matka
    /// lasketaan nykyisellä nopeudella ja laskuosuudeksi palautetaan -1.
    /// </summary>
    private static (double Seconds, double Cruise, double Descend) ToGo(SimInstruments v, WidgetRoute route)
    {
        var left = DistanceLeft(route, v.Lat, v.Lon);
        // Ground speed must exceed 40 kt; the comparison is false for NaN as well.
        if (!double.IsFinite(left) || !(v.Gs > 40) || !double.IsFinite(v.Alt))
            return (double.NaN, double.NaN, double.NaN);
        // Sinking faster than 300 fpm counts as descending. The whole remainder is flown at the
        // current speed, and -1 marks the descent part.
        if (v.Vs < -300)
            return (left / v.Gs * 3600, 0, -1);
        var fall = Math.Max(0, v.Alt - ((route.DestElevFt ?? 0) + DescentAboveFt));
        // Allows 3 nm per 1000 ft plus 10 nm, capped at the distance left. A 6000 ft fall needs 28
        // nm.
        var descentNm = Math.Min(left, fall / 1000.0 * 3.0 + 10.0);
        var cruise = (left - descentNm) / v.Gs;
        // Descent is flown at 80% of ground speed. With 100 nm left at 120 kt: 0.6 h of cruise and
        // 0.29 h of descent, about 3210 s.
        var descend = descentNm / (v.Gs * 0.8);
        return ((cruise + descend) * 3600, cruise, descend);
    }

    public static (double Hours, bool Plan) EnduranceHours(SimInstruments? v, WidgetRoute? route)
    {
        if (v == null || !double.IsFinite(v.FuelLb))
            return (double.NaN, false);
        var pph = v.EndurancePph;
        var arrival = FuelAtDestination(v, route);
        if (arrival != null && double.IsFinite(arrival.ToGoS))
        {
            // Uses the time to destination plus the arrival fuel (floored at zero) at cruise burn,
            // falling back to EndurancePph. 3600 s plus 120 lb at 60 pph gives 3 h.
            var c = double.IsFinite(v.CruisePph) && v.CruisePph > 0 ? v.CruisePph : pph;
            if (c > 0)
                return (arrival.ToGoS / 3600 + Math.Max(0, arrival.Lb) / c, true);
        }
        // Without an arrival estimate, plain fuel over burn rate, with Plan false.
        return (pph > 0 ? v.FuelLb / pph : double.NaN, false);
    }

    private static double OffLeg((double Lat, double Lon) a, (double Lat, double Lon) b, double lat, double lon)
    {
        // Turns nautical-mile distances into angles in radians on the sphere.
        const double earthRadiusNm = 3440.065;
        var along = Geo.Nm(a.Lat, a.Lon, lat, lon) / earthRadiusNm;
        var length = Geo.Nm(a.Lat, a.Lon, b.Lat, b.Lon) / earthRadiusNm;
        var angle = (Geo.Bearing(a.Lat, a.Lon, lat, lon) - Geo.Bearing(a.Lat, a.Lon, b.Lat, b.Lon)) * Math.PI / 180.0;
        // Cross-track angle is asin(sin(along) · sin(bearing difference)). The clamp keeps
        // rounding inside the asin domain.
        var cross = Math.Asin(Math.Clamp(Math.Sin(along) * Math.Sin(angle), -1, 1));
        // Along-track angle is acos(cos along / cos cross). The sign of the bearing difference's
        // cosine makes points behind the leg start negative, and the 1e-12 floor avoids dividing
        // by zero.
        var projection = Math.Acos(Math.Clamp(Math.Cos(along) / Math.Max(1e-12, Math.Cos(cross)), -1, 1))
            * (Math.Cos(angle) < 0 ? -1 : 1);
        // Behind the start the distance is to the start point itself, past the end it is to the
        // end point, and in between it is the cross-track distance.
        if (projection < 0)
            return along * earthRadiusNm;
        return projection > length
            ? Geo.Nm(b.Lat, b.Lon, lat, lon)
            : Math.Abs(cross) * earthRadiusNm;
    }

    private static WidgetModel Destination(SimInstruments? v, WidgetRoute? route)
    {
        var value = route is { Dest.Length: > 0 } ? route.Dest : Dash;
        var left = v == null ? double.NaN : DistanceLeft(route, v.Lat, v.Lon);
        // The sim GPS's ETE wins when its plan is active and the value is positive. Otherwise the
        // route distance over ground speed is used, above 40 kt only.
        var ete = v == null ? double.NaN
            : v.GpsPlan && double.IsFinite(v.GpsEte) && v.GpsEte > 0 ? v.GpsEte
            : double.IsFinite(left) && double.IsFinite(v.Gs) && v.Gs > 40 ? left / v.Gs * 3600
            : double.NaN;
        var dist = Nm(left);
        var time = double.IsFinite(ete) ? Hm(TimeSpan.FromSeconds(ete)) : Dash;
        var arrival = v != null && double.IsFinite(ete) && double.IsFinite(v.ZuluSec) ? Clock(v.ZuluSec + ete) : Dash;
        var sub = route == null ? (v == null ? "" : "Needs a plan") : "Distance left " + dist + (dist == Dash ? "" : " nm");
        return new WidgetModel
        {
            Kind = "text",
            Corner = "Text",
            Value = value,
            Unit = "",
            Sub = sub,
            Rows =
            [
                new WidgetRow("Distance left", dist == Dash ? Dash : dist + " nm"),
                new WidgetRow("Time to go", time),
                new WidgetRow("Arrival", arrival == Dash ? Dash : arrival + "Z"),
            ],
            Shown = new WidgetShown("DEST", "Final destination", value, "", sub, ""),
            Choices =
            [
                C("DEST", value),
                C("DIST", dist, "nm"),
                C("ETE", time),
                C("ETA", arrival, arrival == Dash ? "" : "Z"),
            ],
        };
    }

    /// <summary>Top of descent reitin jäljellä olevasta matkasta: lasku päättyy 3 000 ft yli
    /// <paramref name="elev"/>-korkeuden 10 nm ennen kohdetta.</summary>
    private static (string Value, string Unit, string Tone,
        bool HaveAlt, double Fall, double Cover, double Fpm)
        TopOfDescent(SimInstruments? v, double left, double elev)
    {
        var haveAlt = v != null && !v.OnGround && double.IsFinite(left) && double.IsFinite(v.Alt);
        var fall = haveAlt ? v!.Alt - (elev + DescentAboveFt) : double.NaN;
        // The descent must end 10 nm before the target, so only the rest of the distance is
        // available.
        var cover = left - 10.0;
        // Distance to top of descent at 3 nm per 1000 ft. With 60 nm left and 8000 ft to lose: 50
        // − 24 = 26 nm.
        var dist = haveAlt ? cover - Math.Max(0, fall) / 1000.0 * 3.0 : double.NaN;
        // fpm holds the path angle in degrees needed to lose the height over the available
        // distance, converted at 6076.12 ft per nm. 8000 ft over 20 nm gives about 3.8°.
        var fpm = haveAlt && cover > 0.5 && fall > 0
            ? Math.Atan(fall / (cover * 6076.12)) * 180.0 / Math.PI
            : double.NaN;
        if (!haveAlt) return (Dash, "nm", "", haveAlt, fall, cover, fpm);
        // At or below the target height reads "Down", a top of descent still ahead shows its
        // distance, and anything else reads "Now". "Now" warns when the path is steeper than 3.5°
        // or little room is left.
        if (fall <= 0) return ("Down", "", "", haveAlt, fall, cover, fpm);
        if (dist > 0) return (Nm(dist), "nm", "", haveAlt, fall, cover, fpm);
        return ("Now", "", (double.IsFinite(fpm) && fpm > 3.5) || cover <= 0.5 ? "warn" : "", haveAlt, fall, cover, fpm);
    }

    /// <summary>
    /// Seuraava pysähdyspaikka reitillä: nimi, pisteen indeksi ja matka reittiä pitkin (nm).
    /// Stop-merkitty välipiste katkaisee reitin ennen loppukohdetta.
    /// </summary>
    public static (string Name, int Index, double Nm) NextAirport(WidgetRoute? route, double lat, double lon)
    {
        if (route == null || route.Points.Count == 0 || !double.IsFinite(lat) || !double.IsFinite(lon))
            return ("", -1, double.NaN);
        var p = route.Points;
        var last = p.Count - 1;
        // A one-point route points straight at Dest.
        if (last == 0)
            return (route.Dest, 0, Geo.Nm(lat, lon, p[0].Lat, p[0].Lon));
        var leg = NearestLeg(p, lat, lon);
        var target = last;
        var stops = route.Stops;
        if (stops != null && stops.Count > 0)
        {
            var names = route.Names;
            if (names != null && names.Count == p.Count)
            {
                // The first Stop-named point after the current leg start becomes the target. The
                // final point is excluded because it is the default target anyway.
                for (var i = leg + 1; i < last; i++)
                {
                    if (stops.Any(s => s.Equals(names[i].Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        target = i;
                        break;
                    }
                }
            }
        }
        // Sums along the route to the target. When the target is the leg's own end point, the loop
        // adds nothing.
        var nm = Geo.Nm(lat, lon, p[leg + 1].Lat, p[leg + 1].Lon);
        for (var k = leg + 1; k < target; k++)
            nm += Geo.Nm(p[k].Lat, p[k].Lon, p[k + 1].Lat, p[k + 1].Lon);
        return (target == last ? route.Dest : route.Names![target].Trim(), target, nm);
    }

    /// <summary>
    /// Laskeutumisen kohde: seuraava pysähdyspaikka, matka sinne (nm), kentän korkeus
    /// (vain loppukohteelle) ja onko se reitin loppu.
    /// </summary>
    public static (string Name, double Nm, double ElevFt, bool Final) DescentTarget(WidgetRoute? route, double lat, double lon)
    {
        var (name, leg, nm) = NextAirport(route, lat, lon);
        if (route == null || leg < 0)
            return ("", double.NaN, 0, false);
        // Only the final point uses the destination elevation (0 when unset); intermediate stops
        // use 0. An empty name falls back to Dest.
        var final = leg == route.Points.Count - 1;
        return (name.Length > 0 ? name : route.Dest, nm, final ? route.DestElevFt ?? 0 : 0, final);
    }

    public static (double Nm, double Feet) NmToDescent(WidgetRoute route, SimInstruments v)
    {
        var (_, nm, elev, _) = DescentTarget(route, v.Lat, v.Lon);
        var fall = v.Alt - (elev + DescentAboveFt);
        // Same rule as TopOfDescent but signed, so the value goes negative once past top of
        // descent. A missing route gives NaN.
        var n = nm - 10.0 - Math.Max(0, fall) / 1000.0 * 3.0;
        return (n, fall);
    }

    private static WidgetModel NextAirportNow(SimInstruments? v, WidgetRoute? route)
    {
        var (value, dist, elev, _) = v != null
            ? DescentTarget(route, v.Lat, v.Lon)
            : ("", double.NaN, 0, false);
        // With a route but no target name, the destination name is shown.
        if (route != null && value.Length == 0)
            value = route.Dest;
        var shown = value.Length > 0 ? value : Dash;
        var eta = v != null && double.IsFinite(dist) && double.IsFinite(v.Gs) && v.Gs > 40
            ? dist / v.Gs * 3600 : double.NaN;
        var distS = Nm(dist);
        var etaS = double.IsFinite(eta) ? Hm(TimeSpan.FromSeconds(eta)) : Dash;
        // Top of descent is worked out for the next airport with the elevation from DescentTarget.
        var (topS, topU, topT, _, _, _, _) = TopOfDescent(v, dist, elev);
        var label = value.Length > 0 ? "Descent to " + value : "";
        var sub = route == null ? (v == null ? "" : "Needs a plan") : "Distance " + distS + (distS == Dash ? "" : " nm");
        return new WidgetModel
        {
            Kind = "text",
            Corner = "Text",
            Value = shown,
            Unit = "",
            Sub = sub,
            Rows =
            [
                new WidgetRow("Distance", distS == Dash ? Dash : distS + " nm"),
                new WidgetRow("Time to go", etaS),
                new WidgetRow("Top of descent", topS == Dash ? Dash : topS + (topU.Length > 0 ? " " + topU : "")),
            ],
            Shown = new WidgetShown("NEXT APT", "Next airport", shown, "", sub, ""),
            Choices =
            [
                C("NEXT APT", shown),
                C("APT DIST", distS, "nm", "", value.Length > 0 ? "To " + value : ""),
                C("APT ETE", etaS, "", "", value.Length > 0 ? "To " + value : ""),
                C("APT T/D", topS, topS == Dash ? "nm" : topU, topT, label),
            ],
        };
    }
}
