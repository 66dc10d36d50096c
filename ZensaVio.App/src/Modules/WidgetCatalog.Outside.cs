/*
 * Turns one nullable SimInstruments snapshot, plus an optional route, memory and times, into
 * WidgetModel readouts for descent, ILS needles, radios, weather, wind, clock, fuel, throttle,
 * flaps and trim. Each method formats its numbers as strings, puts Dash where the snapshot is null
 * or a value is not finite, and fills Value, Unit and Sub. It also fills Rows or Bars, a Shown
 * summary and a Choices list built with C. Fuel, throttle, flaps and trim first pass the snapshot
 * through Seen, which treats it as null until the matching bit of ControlGroupsSeen is set. Time
 * and Fuel also read the caller's WidgetMemory.
 */
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>
/// Every glanceable readout, layout-agnostic. The browser paints widget kinds, not named
/// widgets. The catalogue keeps no state of its own: memory lives on a
/// <see cref="WidgetMemory"/> owned by the caller.
/// </summary>
public static partial class WidgetCatalog
{
    /// <summary>Top-of-descent: time and distance left to the target and the slope you are at.</summary>
    private static WidgetModel Descent(SimInstruments? v, WidgetRoute? route)
    {
        // With no snapshot the tuple falls back to an empty name, a NaN distance and a zero
        // altitude, so TopOfDescent below is still called but gets no distance to work from.
        var (name, targetDist, targetAlt, _) = v is not null ? DescentTarget(route, v.Lat, v.Lon) : ("", double.NaN, 0d, false);
        // The level to be down to is the target altitude plus the DescentAboveFt margin. It is
        // shown as "Path · down to" and "DOWN TO" only when a route exists.
        var required = targetAlt + DescentAboveFt;
        // path is the slope angle in degrees and is later printed with one decimal and a degree
        // sign; toGo and hasTarget decide which sub line is shown.
        var (value, unit, tone, hasTarget, toGo, _, path) = TopOfDescent(v, targetDist, targetAlt);
        // Needed vertical speed for a 3° path: ground speed times 6076.12 ft per nm over 60 gives
        // feet per minute over the ground, times tan 3°, rounded to 50 and negated. At 120 kt:
        // 12152 ft/min × 0.0524 ≈ 637, which rounds to 650 and gives -650. Below 40 kt it is NaN,
        // and rate is compared with Dash below.
        var rate = Thousands(v is not null && double.IsFinite(v.Gs) && v.Gs > 40
            ? -Math.Round(v.Gs * 6076.12 / 60 * Math.Tan(3 * Math.PI / 180) / 50) * 50
            : double.NaN);
        var gammaText = double.IsFinite(path) ? path.ToString("0.0", Inv) : Dash;
        var downTo = Thousands(required) + " ft";
        // The descent target's own name wins, then the route's destination, otherwise an empty
        // string, which blanks the tip and the "Descent to" row.
        var target = name.Length > 0 ? name : route?.Dest is { Length: > 0 } dest ? dest : "";
        var destName = target.Length > 0 ? target + " · " : "";
        // Without a route the sub line asks for a plan, but only when a snapshot exists. Once a
        // target is known and toGo is zero or less, it gives the level to be at. Otherwise it
        // gives the needed V/S, with "fpm" only when the rate is a number.
        var sub2 = route is null
            ? v is null ? "" : "Needs a plan"
            : hasTarget && toGo <= 0 ? $"{destName}At {downTo} or lower"
            : $"{destName}Needed V/S {rate}{(rate == Dash ? "" : " fpm")}";
        var tip = target.Length > 0 ? "Descent to " + target : "";
        return new()
        {
            Kind = "text", Corner = "Text", Value = value, Unit = value == Dash ? "nm" : unit, Sub = sub2, Tone = tone,
            Rows = new[]
            {
                new WidgetRow("Descent to", target.Length > 0 ? target : Dash),
                new WidgetRow("Needed V/S", rate == Dash ? Dash : $"{rate} fpm"),
                new WidgetRow("Path · down to", (gammaText == Dash ? Dash : gammaText + "°") + " · " + (route is null ? Dash : downTo)),
            },
            Shown = new("T/D", "Top of descent", value, value == Dash ? "nm" : unit, sub2, tone),
            Choices = new WidgetShown[]
            {
                C("T/D", value, value == Dash ? "nm" : unit, tone, sub2),
                C("V/S", rate, "fpm", "", tip),
                C("PATH", gammaText, "°", tone, tip),
                C("DOWN TO", route is null ? Dash : Thousands(required), "ft", "", tip),
            },
        };
    }

    /// <summary>The ILS needles: where the aircraft sits against the localiser and glideslope beams.</summary>
    private static WidgetModel Approach(SimInstruments? v)
    {
        // The localiser counts only with HasLoc and a finite needle; the glideslope also requires
        // the localiser, so a glideslope alone reads as no ILS at all.
        var loc = v is { HasLoc: true, Cdi: var cdi } && double.IsFinite(cdi);
        var gs = loc && v!.HasGs && double.IsFinite(v.Gsi);
        // Needle deflection, the sim's: negative to the left, positive to the right and down, ±2 dots off.
        var cdiText = !loc ? Dash : Math.Abs(v!.Cdi * 2) < .05 ? "Centred" : Math.Abs(v.Cdi * 2).ToString("0.0", Inv) + (v.Cdi < 0 ? " L" : " R");
        // Dots are the needle value times two, and under 0.05 dot reads "On". For example, Gsi
        // -0.4 gives "0.8 high" and Gsi 0.3 gives "0.6 low".
        var gsText = !loc ? Dash : !gs ? "None" : Math.Abs(v!.Gsi * 2) < .05 ? "On" : Math.Abs(v.Gsi * 2).ToString("0.0", Inv) + (v.Gsi < 0 ? " high" : " low");
        // DME distance is printed only when the receiver reports HasDme and a finite value.
        var dme = v is { HasDme: true } && double.IsFinite(v.Dme) ? v.Dme.ToString("0.0", Inv) : Dash;
        var ident = v is { NavIdent.Length: > 0 } ? v.NavIdent : Dash;
        // No snapshot gives an empty sub line; a snapshot without a localiser asks to tune one.
        // Otherwise it shows the ident, DME when known and the NAV receiver number when it is
        // above 1.
        var sub = v is not null
            ? loc ? ident + (dme == Dash ? "" : $" · DME {dme} nm") + (v.NavIndex > 1 ? $" · NAV {v.NavIndex}" : "")
            : "Tune a localiser"
            : "";
        // "dots" is shown as a unit only when the localiser text is a number, not a dash or
        // "Centred".
        var active = cdiText is not (Dash or "Centred");
        return new()
        {
            Kind = "ils", Corner = "Needles", Value = cdiText, Unit = active ? "dots" : "", Sub = sub,
            // The glideslope is drawn negated: the sim's reading is negative when the aircraft is high.
            Loc = loc ? v!.Cdi : double.NaN, Gs = gs ? -v!.Gsi : double.NaN,
            Shown = new("LOC", "Localiser", cdiText, active ? "dots" : "", sub),
            Choices = new WidgetShown[]
                {
                    C("LOC", cdiText, active ? "dots" : ""),
                    C("G/S", gsText, gsText is not ("None" or "On" or Dash) ? "dots" : ""),
                    C("DME", dme, "nm"),
                    C("ILS", ident),
                    C("ILS", dme, "nm"),
                },
        };
    }

    /// <summary>Both COM radios, NAV 1 and the transponder squawk.</summary>
    private static WidgetModel Radios(SimInstruments? v)
    {
        var com1 = Freq(v?.Com1, 3);
        var com2 = Freq(v?.Com2, 3);
        var nav1 = Freq(v?.Nav1, 2);
        var squawk = Squawk(v?.Squawk);
        return new()
        {
            Kind = "text", Corner = "Text", Value = com1, Unit = "",
            Sub = $"COM 2 {com2}",
            Rows = new[]
            {
                new WidgetRow("COM 2", com2),
                new WidgetRow("NAV 1", nav1),
                new WidgetRow("Transponder", squawk),
            },
            // One shown value mirrors the most useful: COM 1, the frequency everyone calls about.
            Shown = new("COM1", "COM 1", com1, "", $"COM 2 {com2}"),
            Choices = new WidgetShown[] { C("COM1", com1), C("COM2", com2), C("NAV1", nav1), C("XPDR", squawk) },
        };
    }

    /// <summary>Outside air temperature, sea-level pressure, visibility and precipitation.</summary>
    private static WidgetModel Outside(SimInstruments? v)
    {
        // OAT and QNH both go through Whole, so each shows as a whole number or as Dash.
        var oat = Whole(v?.Oat);
        var qnh = Whole(v?.SeaLevelHpa);
        // Tenths of a kilometre under 10 km, whole kilometres above.
        var visM = v?.VisibilityM ?? double.NaN;
        // The cut is at 9950 m so values that would round to "10.0" switch to whole kilometres:
        // 9940 m shows "9.9", 9960 m shows "10".
        var vis = double.IsFinite(visM)
            ? visM < 9950 ? (visM / 1000).ToString("0.0", Inv) : Math.Round(visM / 1000).ToString("#,0", Inv)
            : Dash;
        // The sim's precipitation flags: 8 is snow, 4 is rain.
        var precip = v is { Precip: var meteors } && double.IsFinite(meteors)
            ? ((int)meteors & 8) != 0 ? "Snow" : ((int)meteors & 4) != 0 ? "Rain" : "None"
            : Dash;
        // The ASCII hyphen is swapped for the typographic minus sign, so "-5" is shown as "−5".
        if (oat != Dash && oat.StartsWith("-")) oat = "−" + oat[1..];
        var sub = qnh == Dash ? "" : $"QNH {qnh} hPa";
        return new()
        {
            Kind = "text", Corner = "Text", Value = oat, Unit = "°C", Sub = sub,
            Rows = new[]
            {
                new WidgetRow("QNH", qnh == Dash ? Dash : qnh + " hPa"),
                new WidgetRow("Visibility", vis == Dash ? Dash : vis + " km"),
                new WidgetRow("Precipitation", precip),
            },
            Shown = new("OAT", "Outside air", oat, "°C", sub),
            Choices = new WidgetShown[] { C("OAT", oat, "°C"), C("QNH", qnh, "hPa"), C("VIS", vis, "km"), C("PRECIP", precip) },
        };
    }

    /// <summary>Wind on the magnetic compass dial, with its head- and crosswind components
    /// against the true heading.</summary>
    private static WidgetModel Wind(SimInstruments? v)
    {
        // Without a usable wind the dial still turns to the magnetic heading, or NaN with no
        // snapshot, and every choice shows a dash.
        if (v is null || !double.IsFinite(v.WindFrom) || !double.IsFinite(v.WindKt))
            return new()
            {
                Kind = "dial", Corner = "Compass", Value = Dash, Unit = "°", Num = v?.HdgMag ?? double.NaN,
                Shown = new("WIND", "Wind", Dash), Choices = new WidgetShown[] { C("WIND", Dash), C("HEAD", Dash), C("CROSS", Dash) },
            };
        // Under 1 kt the wind is called calm and both components are given as 0 kt, with no
        // direction worked out.
        if (v.WindKt < 1)
            return new()
            {
                Kind = "dial", Corner = "Compass", Value = "Calm", Unit = "", Sub = "Under 1 kt",
                Num = v.HdgMag, Shown = new("WIND", "Wind", "Calm", "", "Under 1 kt"),
                Choices = new WidgetShown[] { C("WIND", "Calm"), C("HEAD", "0", "kt"), C("CROSS", "0", "kt") },
            };
        // Components are taken against the true heading; a missing true heading leaves both NaN,
        // which blanks the component text and shows dashes in the HEAD and CROSS choices.
        var (head, cross) = double.IsFinite(v.HdgTrue) ? Components(v.WindFrom, v.WindKt, v.HdgTrue) : (double.NaN, double.NaN);
        // "head 14 · cross 4 R": the component that costs you, then which side it comes from.
        var compText = !double.IsFinite(head) ? "" : (head >= 0 ? "head " : "tail ") + $"{Math.Round(Math.Abs(head)).ToString(Inv)} · cross {Math.Round(Math.Abs(cross)).ToString(Inv)}{(Math.Round(Math.Abs(cross)) == 0 ? "" : cross > 0 ? " R" : " L")}";
        var fromText = Heading(v.WindFrom);
        var ktText = Whole(v.WindKt);
        // dir is the true heading minus the magnetic one. Subtracting it turns the wind direction
        // into the dial's magnetic frame: true 100° and magnetic 95° give 5, so a wind from 270 is
        // drawn at 265. It is 0 when either heading is missing.
        var dir = double.IsFinite(v.HdgTrue) && double.IsFinite(v.HdgMag) ? v.HdgTrue - v.HdgMag : 0;
        // The HEAD choice is relabelled TAIL only beyond half a knot of tailwind, so a tailwind
        // that rounds to 0 still reads HEAD 0.
        return new()
        {
            Kind = "dial", Corner = "Compass", Value = fromText, Unit = "°",
            Sub = $"{ktText} kt · {compText}",
            Num = v.HdgMag, WindFrom = v.WindFrom - dir,
            Shown = new("WIND", "Wind", $"{fromText}/{ktText}", "kt", compText),
            Choices = new WidgetShown[]
            {
                C("WIND", $"{fromText}/{ktText}", "kt"),
                C(double.IsFinite(head) && head < -.5 ? "TAIL" : "HEAD", double.IsFinite(head) ? Math.Round(Math.Abs(head)).ToString(Inv) : Dash, "kt", "", double.IsFinite(head) && head < -.5 ? "Tailwind" : ""),
                C("CROSS", double.IsFinite(cross) ? Math.Round(Math.Abs(cross)).ToString(Inv) + (Math.Round(Math.Abs(cross)) == 0 ? "" : cross > 0 ? " R" : " L") : Dash, "kt"),
            },
        };
    }

    /// <summary>UTC and local sim time, the sim rate, and the time since takeoff.</summary>
    private static WidgetModel Time(SimInstruments? v, WidgetMemory memory, WidgetTimes times, DateTime now)
    {
        var utc = Clock(v?.ZuluSec);
        var local = Clock(v?.LocalSec);
        // The sim rate keeps one decimal at 1x and above and two below, so 4 reads "4x" and 0.25
        // reads "0.25x".
        var rate = v is { SimRate: var r } && double.IsFinite(r) ? (r >= 1 ? r.ToString("0.#", Inv) : r.ToString("0.##", Inv)) + "x" : Dash;
        // A recorded takeoff counts only while no landing follows it; otherwise the memory's
        // AirborneSince is used. Air time is Dash when neither exists.
        var since = times.Takeoff is { } takeoff && times.Landed is null ? takeoff : memory.AirborneSince;
        var air = since is { } from ? Hm(now - from) : Dash;
        return new()
        {
            Kind = "text", Corner = "Text", Value = utc, Unit = "Z",
            Sub = "Local " + local,
            Rows = new[]
            {
                new WidgetRow("Local", local),
                new WidgetRow("Sim rate", rate),
                new WidgetRow("Airborne", air),
            },
            Shown = new("UTC", "UTC", utc, "Z", "Local " + local),
            Choices = new WidgetShown[] { C("UTC", utc, "Z"), C("LOCAL", local), C("RATE", rate), C("AIR", air) },
        };
    }

    // A readout derived from controls is only live when its group reaches the sim: a frontend
    // that forwards flight data but never groups 2 or 4 would otherwise present power and fuel
    // burn as truth, so everything is held back until that group has been heard.
    private static SimInstruments? Seen(SimInstruments? v, int group) =>
        v is null || (v.ControlGroupsSeen & group) == 0 ? null : v;

    /// <summary>Fuel on board: its weight against the tank, the time left at the burn now, and how
    /// much there will be at the destination.</summary>
    private static WidgetModel Fuel(SimInstruments? v, WidgetMemory memory, string units, WidgetRoute? route = null)
    {
        // Fuel is built from group 4 data, so before that group is heard every fuel figure shows
        // as a dash.
        v = Seen(v, 4);
        var kg = units != "lb";
        // Every units string other than "lb" gives kilograms, using the exact pound-to-kilogram
        // factor.
        var factor = kg ? 0.45359237 : 1;
        var unit = kg ? "kg" : "lb";
        var fuel = Thousands(v?.FuelLb * factor);
        // Zero or negative flow is shown as "0", not a dash, as long as a snapshot exists.
        var burn = v is null ? Dash : v.FuelFlowPph > 0 ? Thousands(v.FuelFlowPph * factor) : "0";
        var air = EnduranceHours(v, route);
        // Endurance is capped at 99 hours before it is formatted as hours and minutes.
        var endur = double.IsFinite(air.Hours) ? Hm(TimeSpan.FromHours(Math.Min(99, air.Hours))) : Dash;
        // pct is a fraction from 0 to 1 for the bar fill; it is NaN when tank capacity is unknown
        // or zero, which also blanks the percentage text.
        var pct = v is { FuelCapacityLb: > 0 } ? v.FuelLb / v.FuelCapacityLb : double.NaN;
        // The flow bar fills against the largest flow kept in memory. It is 0 until a positive
        // maximum exists.
        var burnFrac = v is not null && double.IsFinite(memory.MaxFlow) && memory.MaxFlow > 0
            ? v.FuelFlowPph / memory.MaxFlow : 0;
        // Amber under 45 minutes of endurance.
        var tone = double.IsFinite(air.Hours) && air.Hours < .75 ? "warn" : "";
        var sub = endur == Dash ? "" : $"Endurance {endur}";
        var pctText = double.IsFinite(pct) ? Math.Round(pct * 100).ToString(Inv) : Dash;
        var gauge = double.IsFinite(pct) && fuel != Dash ? $"{fuel} of {Thousands(v!.FuelCapacityLb * factor)} {unit}" : "";
        var landing = FuelAtDestination(v, route);
        // Predicted landing fuel is floored at zero for display, even when the estimate runs
        // negative.
        var arrival = landing is null ? Dash : Thousands(Math.Max(0, landing.Lb) * factor);
        // Arrival is flagged when landing fuel falls below 45 minutes of EndurancePph: at 2000 pph
        // anything under 1500 lb turns amber.
        var arrivalTone = landing is { } l && v is not null && v.EndurancePph > 0 && l.Lb < v.EndurancePph * .75 ? "warn" : "";
        var point = route is { Dest: { Length: > 0 } d } ? d : "destination";
        // With no estimate the sub line asks for a plan only when no route exists. Otherwise it
        // names the destination and whether the figure came from SimBrief or an estimate.
        var arrivalSub = landing is null ? route is null ? "Needs a plan" : "" : "At " + point + (landing.SimBrief ? " · SimBrief" : " · estimate");
        // The third bar reads landing.SimBrief only when arrival is not Dash, which happens only
        // when landing is not null.
        return new()
        {
            Kind = "bars", Corner = "Bars", Value = fuel, Unit = unit, Sub = sub, Tone = tone,
            Bars = new WidgetBar[]
            {
                new("On board", fuel == Dash ? Dash : $"{fuel} {unit}" + (pctText == Dash ? "" : $" · {pctText}%"), pct, tone),
                new("Flow", burn == Dash ? Dash : $"{burn} {unit}/h", burnFrac, "warn"),
                new("At " + point, arrival == Dash ? Dash : $"{arrival} {unit}" + (landing!.SimBrief ? "" : " est."),
                    landing is not null && v is { FuelCapacityLb: > 0 } ? Math.Clamp(landing.Lb / v.FuelCapacityLb, 0, 1) : double.NaN, arrivalTone),
            },
            Shown = new("FUEL", "Fuel on board", fuel, unit, sub, tone),
            Choices = new WidgetShown[]
            {
                C("FUEL", fuel, unit, tone),
                C("FLOW", burn, unit + "/h"),
                C("ENDUR", endur, "", tone, endur == Dash ? "" : air.Plan ? "With the descent ahead" : "At this burn"),
                C("FUEL", pctText, "%", tone, gauge),
                C("FUEL AT DEST", arrival, unit, arrivalTone, arrivalSub),
            },
        };
    }

    /// <summary>The throttle levers 0–100 % and whether the autothrottle is engaged. Four levers
    /// are shown as two pairs.</summary>
    private static WidgetModel Throttle(SimInstruments? v)
    {
        // Levers come from group 1, so throttle bars stay empty until that group has been heard.
        v = Seen(v, 1);
        // The engine count is rounded and clamped to 0–4, and that many leading entries of
        // Throttle become the levers.
        var count = v is null || !double.IsFinite(v.Engines) ? 0 : (int)Math.Clamp(Math.Round(v.Engines), 0, 4);
        var levers = count == 0 ? Array.Empty<double>() : v!.Throttle.Take(count).ToArray();
        // Reverse thrust reads "REV", never a negative percentage.
        var average = levers.Length == 0 ? double.NaN : levers.Average();
        // An average below -1 reads REV. Otherwise small negatives are floored at 0: levers of -20
        // and -20 give REV, while -0.5 and 0 give "0".
        var value = levers.Length == 0 ? Dash : average < -1 ? "REV" : Math.Round(Math.Max(0, average)).ToString(Inv);
        List<WidgetBar> bars;
        // Four levers are averaged in pairs, so levers of 80, 90, 70 and 70 give bars of 85% and
        // 70% with fills of 0.85 and 0.7.
        if (levers.Length is > 3)
        {
            bars = new List<WidgetBar>
            {
                new("Levers 1 and 2", LeverPercent((levers[0] + levers[1]) / 2), Math.Max(0, (levers[0] + levers[1]) / 2) / 100, "plain"),
                new("Levers 3 and 4", LeverPercent((levers[2] + levers[3]) / 2), Math.Max(0, (levers[2] + levers[3]) / 2) / 100, "plain"),
            };
        }
        else
        {
            // With three or fewer levers each gets its own bar; a non-finite position fills 0.
            bars = levers
                .Select((p, i) => new WidgetBar($"Lever {i + 1}", LeverPercent(p), double.IsFinite(p) ? Math.Max(0, p) / 100 : 0, "plain"))
                .ToList();
        }
        // The sub line says "No engines" when the count rounds to zero; otherwise it gives the
        // autothrottle state.
        var sub = v is null ? "" : count == 0 ? "No engines" : $"Autothrottle {(v.ApThrottle ? "on" : "off")}";
        return new()
        {
            Kind = "bars", Corner = "Bars", Value = value, Unit = value is not ("REV" or Dash) ? "%" : "", Sub = sub,
            Bars = bars, Levers = levers,
            Shown = new("THR", "Throttle", value, value is not ("REV" or Dash) ? "%" : "", sub),
            Choices = new WidgetShown[] { C("THR", value, value == "REV" ? "" : "%"), C("A/THR", v is null ? Dash : v.ApThrottle ? "On" : "Off", "", v is { ApThrottle: true } ? "good" : ""), C("THR", value, value is not ("REV" or Dash) ? "%" : "") },
        };
    }

    /// <summary>Flaps in detents and the spoilers. Stop 0 is "Up"; above that the detent number,
    /// not degrees.</summary>
    private static WidgetModel Flaps(SimInstruments? v)
    {
        // Flaps and spoilers come from group 2, so they show as dashes until that group is heard.
        v = Seen(v, 2);
        // The flap position counts as known only with a finite index and at least one stop, so the
        // bar fill below never divides by zero.
        var known = v is { FlapsIndex: var fIdx, FlapsStops: var fMax } && double.IsFinite(fIdx) && double.IsFinite(fMax) && fMax >= 1;
        var stop = known ? (int)Math.Round(v!.FlapsIndex) : 0;
        var stops = known ? (int)Math.Round(v!.FlapsStops) : 0;
        var flapsText = v is null ? Dash : !known ? "None" : stop == 0 ? "Up" : stop.ToString(Inv);
        // Spoilers at 5% or more show their percentage; below that they read Armed or Stowed by
        // the arming flag.
        var spoilers = v is { Spoilers: var sp } && double.IsFinite(sp) ? sp >= 5 ? Math.Round(sp).ToString(Inv) + "%" : v.SpoilersArmed ? "Armed" : "Stowed" : Dash;
        // Armed or deployed spoilers are flagged.
        var tone = spoilers == "Armed" ? "warn" : spoilers.EndsWith("%") ? "warn" : "";
        // The flap bar fills stop over stops, so detent 2 of 4 fills half way.
        return new()
        {
            Kind = "bars", Corner = "Bars", Value = flapsText, Unit = "", Sub = "Spoilers " + spoilers.ToLowerInvariant(), Stop = stop, Stops = stops,
            Bars = new WidgetBar[]
            {
                new("Flaps", known ? stop + " of " + stops : flapsText, known ? (double)stop / stops : 0, ""),
                new("Spoilers", spoilers, v is { Spoilers: var split } && double.IsFinite(split) ? split / 100 : 0, "warn"),
            },
            Shown = new("FLAPS", "Flaps", flapsText, "", known ? stop + " of " + stops : ""),
            Choices = new WidgetShown[] { C("FLAPS", flapsText), C("SPOIL", spoilers, "", tone), C("FLAPS", flapsText) },
        };
    }

    /// <summary>Elevator, rudder and aileron trim, each drawn normalised -1..1; the elevator is
    /// also read in degrees.</summary>
    private static WidgetModel Trim(SimInstruments? v)
    {
        // Frac maps trim from -1..1 onto a 0..1 fill: -1 gives 0, 0 gives 0.5, 0.4 gives 0.7;
        // values outside are clamped first.
        double Frac(double? t) => t is { } g && double.IsFinite(g) ? (Math.Clamp(g, -1, 1) + 1) / 2 : double.NaN;
        // Short turns "Neutral" into "0" for the compact choices and keeps every other word as it
        // is.
        static string Short(string words) => words == "Neutral" ? "0" : words;
        v = Seen(v, 2);
        // Elevator trim under 0.05° reads "0.0"; otherwise it is signed with the typographic
        // minus, so -1.27 shows as "−1.3".
        var elev = v is { ElevTrimDeg: var d } && double.IsFinite(d) ? Math.Abs(d) < .05 ? "0.0" : (d > 0 ? "+" : "−") + Math.Abs(d).ToString("0.0", Inv) : Dash;
        var elevWords = v is { ElevTrimDeg: var e } && double.IsFinite(e) ? Math.Abs(e) < .05 ? "Neutral" : Math.Abs(e).ToString("0.0", Inv) + "° " + (e > 0 ? "up" : "down") : Dash;
        var rudder = TrimWords(v?.RudderTrim ?? double.NaN, "L", "R");
        var aileron = TrimWords(v?.AileronTrim ?? double.NaN, "L", "R");
        // The Shown sub line lowercases the rudder words and then restores the side letter, so
        // "12% L" stays "12% L" and "Neutral" becomes "neutral".
        return new()
        {
            Kind = "bars", Corner = "Bars", Value = elev, Unit = elev == Dash ? "" : "°",
            Sub = "",
            Bars = new WidgetBar[]
            {
                new("Elevator", elevWords, Frac(v?.ElevTrim), "", true),
                new("Rudder", rudder, Frac(v?.RudderTrim), "plain", true),
                new("Aileron", aileron, Frac(v?.AileronTrim), "plain", true),
            },
            Shown = new("TRIM", "Elevator trim", elev, elev == Dash ? "" : "°", "Rudder " + rudder.ToLowerInvariant().Replace(" l", " L").Replace(" r", " R")),
            Choices = new WidgetShown[]
            {
                C("ELEV TRIM", elev, elev == Dash ? "" : "°"),
                C("RUD TRIM", Short(rudder)),
                C("AIL TRIM", Short(aileron)),
                C("TRIM", ""),
            },
        };
    }

    /// <summary>
    /// Trim under 2% of travel reads "Neutral". Otherwise it is the percentage of full travel with
    /// the side: -0.12 gives "12% L" when neg is "L".
    /// </summary>
    private static string TrimWords(double t, string neg, string pos) =>
        double.IsFinite(t) ? Math.Abs(t) < .02 ? "Neutral" : Math.Round(Math.Abs(t) * 100).ToString(Inv) + "% " + (t < 0 ? neg : pos) : Dash;

    /// <summary>A lamp that is off.</summary>
    private static WidgetLamp Off(string key, string value = "Off") => new(key, value, "");
}
