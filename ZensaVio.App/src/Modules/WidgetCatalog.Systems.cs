/*
 * Builds display models for the aircraft-systems widgets: gear and brakes, autopilot, lights,
 * warnings, taxi speed, engines, oil, electrics and cabin pressure. Each builder takes a possibly
 * null instrument snapshot and passes it through Seen with a group; when that returns null, the
 * widget shows Dash readings with unlit lamps. Otherwise raw numbers become text, lamp states and
 * tones ("good", "warn", "bad", "on"). Every non-finite reading falls back to Dash or zero rather
 * than reaching the display. The public helpers TaxiTone, IsJet and IcingConditions keep the
 * threshold rules in one place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

public static partial class WidgetCatalog
{
    /// <summary>
    /// Builds the gear widget with one lamp per leg, plus lamps for the park brake, autobrake and
    /// reverser. The headline is Down only when every leg reads at least 0.99, and Up only when
    /// every leg reads at most 0.01; any other mix shows Moving with a warn tone.
    /// </summary>
    private static WidgetModel GearAndBrakes(SimInstruments? v)
    {
        // From here on, v is the result of Seen for group 8, so every null check below means that
        // group is unavailable.
        v = Seen(v, 8);
        var names = new[] { "NOSE", "LEFT", "RIGHT" };
        var lamps = new List<WidgetLamp>();
        string value; string tone;
        if (v is null)
        {
            value = Dash; tone = ""; lamps.AddRange(names.Select(n => Off(n, Dash)));
        }
        else if (!v.GearRetractable)
        {
            value = "Fixed"; tone = ""; lamps.AddRange(names.Select(n => new WidgetLamp(n, "Fixed", "good")));
        }
        else
        {
            // A non-finite leg reading becomes 0.0 and so shows as Up. The loop reads indexes 0 to
            // 2, so Gear needs at least three entries.
            var legs = v.Gear.Select(x => double.IsFinite(x) ? x : 0.0).ToArray();
            for (var i = 0; i < 3; i++)
                lamps.Add(legs[i] >= 0.99 ? new WidgetLamp(names[i], "Down", "good")
                    : legs[i] <= 0.01 ? Off(names[i], "Up")
                    : new WidgetLamp(names[i], "Moving", "warn"));
            if (legs.All(x => x >= 0.99)) { value = "Down"; tone = "good"; }
            else if (legs.All(x => x <= 0.01)) { value = "Up"; tone = ""; }
            else { value = "Moving"; tone = "warn"; }
        }
        // When there is no snapshot, the PARK lamp shows Dash instead of Off, so missing data is
        // not mistaken for a released brake.
        lamps.Add(v != null && v.ParkBrake ? new WidgetLamp("PARK", "Set", "on") : Off("PARK", v == null ? Dash : "Off"));
        var a = v?.AutoBrake ?? double.NaN;
        // A NaN autobrake reading (no snapshot) shows Dash. Below 0.5 it shows Off; otherwise the
        // rounded setting is shown, so 2.4 gives "Set 2".
        lamps.Add(double.IsFinite(a) ? (a < 0.5 ? Off("AUTOBRK", "Off") : new WidgetLamp("AUTOBRK", "Set " + Math.Round(a).ToString(Inv), "on")) : Off("AUTOBRK", Dash));
        // The reverser counts as deployed only above 5, so small readings still show Stowed.
        lamps.Add(v != null && v.Reverser > 5 ? new WidgetLamp("REV", "Deployed", "warn") : Off("REV", v == null ? Dash : "Stowed"));
        var parkShown = v == null ? Dash : v.ParkBrake ? "Set" : "Off";
        var sub = v == null ? "" : "Park brake " + parkShown.ToLowerInvariant();
        return new WidgetModel { Kind = "state", Corner = "Lights", Value = value, Tone = tone, Sub = sub, Lamps = lamps,
            Shown = new WidgetShown("GEAR", "Gear", value, "", sub, tone),
            Choices = new[]
            {
                C("GEAR", value, "", tone),
                C("PARK", parkShown, "", v != null && v.ParkBrake ? "good" : ""),
                C("AUTOBRAKE", double.IsFinite(a) ? (a < 0.5 ? "Off" : "Set " + Math.Round(a).ToString(Inv)) : Dash, "", a >= 0.5 ? "good" : ""),
                C("GEAR", value, "", tone)
            }
        };
    }
    /// <summary>
    /// Builds the autopilot widget. Each engaged mode adds its bug value to the subline, so heading
    /// and altitude engaged with approach armed give "HDG … · ALT … · APPR armed".
    /// </summary>
    private static WidgetModel Autopilot(SimInstruments? v)
    {
        var s = Seen(v, ApGroup);
        if (s is null) return new WidgetModel { Kind = "state", Corner = "Lights", Value = Dash, Lamps = new[] { "AP", "A/THR", "HDG", "ALT", "V/S", "APPR" }.Select(k => Off(k, Dash)).ToList(), Shown = new WidgetShown("AP", "Autopilot", Dash, "", "", "") };
        var active = new List<string>();
        if (s.ApHdg) active.Add("HDG " + Heading(s.HdgBug));
        if (s.ApAlt) active.Add("ALT " + Thousands(s.AltBug));
        if (s.ApVs) active.Add("V/S " + Thousands(s.VsBug));
        // An active approach takes precedence, so Armed is listed only while approach is not yet
        // engaged.
        if (s.ApAppr) active.Add("APPR"); else if (s.ApApprArmed) active.Add("APPR armed");
        var lamps = new List<WidgetLamp>
        {
            s.ApMaster ? new WidgetLamp("AP", "On", "good") : Off("AP", "Off"),
            s.ApThrottle ? new WidgetLamp("A/THR", "On", "good") : Off("A/THR", "Off"),
            s.ApHdg ? new WidgetLamp("HDG", Heading(s.HdgBug), "on") : Off("HDG", "Off"),
            s.ApAlt ? new WidgetLamp("ALT", Thousands(s.AltBug), "on") : Off("ALT", "Off"),
            s.ApVs ? new WidgetLamp("V/S", Thousands(s.VsBug), "on") : Off("V/S", "Off"),
            s.ApAppr ? new WidgetLamp("APPR", "On", "on") : s.ApApprArmed ? new WidgetLamp("APPR", "Armed", "warn") : Off("APPR", "Off")
        };
        var masterShown = s.ApMaster ? "On" : "Off";
        // With no modes listed, the subline tells apart a master switch that is on with nothing
        // engaged from hand flying.
        var subShown = active.Count == 0 ? (s.ApMaster ? "No mode engaged" : "Hand flying") : string.Join(" · ", active);
        return new WidgetModel
        {
            Kind = "state", Corner = "Lights", Value = masterShown, Tone = s.ApMaster ? "good" : "", Sub = subShown,
            Lamps = lamps, Shown = new WidgetShown("AP", "Autopilot", masterShown, "", subShown, s.ApMaster ? "good" : "")
        };
    }

    /// <summary>
    /// Counts the lit lights and lists their words in LightWords order. LightNames, LightWords and
    /// v.Lights are read by the same index, so they must line up.
    /// </summary>
    private static WidgetModel Lights(SimInstruments? v)
    {
        v = Seen(v, LightsGroup);
        if (v is null) return new WidgetModel { Kind = "state", Corner = "Lights", Value = Dash, Lamps = LightNames.Select(n => Off(n, Dash)).ToList(), Shown = new WidgetShown("LIGHTS", "Lights", Dash, "", "", "") };
        var on = v.Lights.Count(x => x);
        var onWords = LightWords.Where((_, i) => v.Lights[i]).ToList();
        // Only the first character of the joined list is capitalised, so two words come out as
        // "Word1 · word2".
        var line = onWords.Count == 0 ? "All off" : char.ToUpperInvariant(onWords[0][0]) + string.Join(" · ", onWords).Substring(1);
        return new WidgetModel {
            Kind = "state", Corner = "Lights", Value = on.ToString() + " on", Sub = line,
            Lamps = LightNames.Select((n, i) => v.Lights[i] ? new WidgetLamp(n, "On", "on") : Off(n, "Off")).ToList(),
            Shown = new WidgetShown("LIGHTS", "Lights", on.ToString() + " on", "", line, "")
        };
    }

    /// <summary>
    /// Builds the warnings widget from the lights group. The park brake lamp comes from a separate
    /// group-8 snapshot, so it can show Dash while the other lamps have data.
    /// </summary>
    private static WidgetModel Warnings(SimInstruments? v)
    {
        var l = Seen(v, LightsGroup);
        var systems = Seen(v, 8);
        if (l is null) return new WidgetModel { Kind = "state", Corner = "Lights", Value = Dash, Lamps = new[]{"STALL","OVERSPD","FIRE","DOOR","PARK","ICE"}.Select(n => Off(n, Dash)).ToList(), Shown = new WidgetShown("WARN", "Warnings", Dash, "", "", "") };
        // Door and ice readings count only above 0.05, which keeps near-zero values from lighting
        // a lamp.
        var doorOpen = l.DoorOpen > 0.05;
        var icing = l.Ice > 0.05;
        var lamps = new List<WidgetLamp>
        {
            l.Stall  ? new WidgetLamp("STALL", "Stall", "bad") : Off("STALL", "Clear"),
            l.Overspeed ? new WidgetLamp("OVERSPD", "Overspeed", "bad") : Off("OVERSPD", "Clear"),
            l.Fire  ? new WidgetLamp("FIRE", "Fire", "bad") : Off("FIRE", "Clear"),
            doorOpen ? new WidgetLamp("DOOR", "Open", "warn") : Off("DOOR", "Closed"),
            systems == null ? Off("PARK", Dash) : systems.ParkBrake ? new WidgetLamp("PARK", "Set", "on") : Off("PARK", "Off"),
            icing  ? new WidgetLamp("ICE", Math.Round(l.Ice * 100).ToString(Inv) + "%", "warn") : Off("ICE", "None")
        };
        // Names whichever active warning matters most.
        var held = new List<(string Name, string Tone)>();
        // The order of these checks is the priority. Stall, overspeed and fire come before door
        // and ice, and the first entry sets the headline and tone. For example, with stall and ice
        // both active, the value is "Stall" with tone "bad" and the subline reads "2 warnings:
        // stall, ice".
        if (l.Stall) held.Add(("Stall", "bad"));
        if (l.Overspeed) held.Add(("Overspeed", "bad"));
        if (l.Fire) held.Add(("Engine fire", "bad"));
        if (doorOpen) held.Add(("Door open", "warn"));
        if (icing) held.Add(("Ice", "warn"));
        var value = held.Count == 0 ? "Clear" : held[0].Name;
        var tone = held.Count == 0 ? "good" : held[0].Tone;
        var standing = held.Count == 0 ? "Nothing needs you"
            : held.Count == 1 ? "One warning" : held.Count.ToString() + " warnings: " + string.Join(", ", held.Select(n => n.Name.ToLowerInvariant()));
        return new WidgetModel { Kind = "state", Corner = "Lights", Value = value, Tone = tone, Sub = standing, Lamps = lamps,
            Shown = new WidgetShown("WARN", "Warnings", value, "", standing, tone) };
    }

    /// <summary>Taxi-speed band: the field's idea of "normal moving" is up to 20 kt,
    /// up to 30 a brisk taxi, beyond that something is wrong.</summary>
    public static string TaxiTone(double kt) => !(kt <= 20) ? !(kt <= 30) ? "bad" : "warn" : "good";

    /// <summary>
    /// Builds the taxi-speed arc, scaled 0 to 40 kt. A speed is shown only on the ground with a
    /// finite ground speed; in the air, both the value and Num are empty.
    /// </summary>
    private static WidgetModel Taxi(SimInstruments? v)
    {
        var rolling = v != null && v.OnGround && double.IsFinite(v.Gs);
        var value = rolling ? Whole(v.Gs) : Dash;
        var tone = rolling ? TaxiTone(v.Gs) : "";
        var systems = Seen(v, 8);
        // A pushback reading that rounds to 3 is shown as None; any other finite value is shown as
        // Running, which gives the PUSH choice a warn tone.
        var push = systems == null || !double.IsFinite(systems.Pushback) ? Dash : Math.Round(systems.Pushback) == 3 ? "None" : "Running";
        var sub = v == null ? "" : v.OnGround ? "Pushback " + push.ToLowerInvariant() : "In the air";
        return new WidgetModel { Kind = "arc", Corner = "Gauge", Value = value, Unit = "kt", Sub = sub, Tone = tone, Num = rolling ? v.Gs : double.NaN, Min = 0, Max = 40, Zero = 0, Ticks = new[] { new WidgetTick(0, "0"), new WidgetTick(10, "10"), new WidgetTick(20, "20"), new WidgetTick(30, "30"), new WidgetTick(40, "40") },
            Shown = new WidgetShown("TAXI", "Taxi speed", value, "kt", sub, tone),
            Choices = new[] { C("TAXI", value, "kt", tone), C("PUSH", push, "", push == "Running" ? "warn" : "") } };
    }

    /// <summary>True when the engine type reported by the sim is a jet.</summary>
    public static bool IsJet(double engineType) => Math.Round(engineType) == 1;

    /// <summary>
    /// Builds engine bars from N1 for jets and from rpm otherwise. The engine count comes from the
    /// group-1 snapshot, rounded and clamped to 0–4. If that reading is missing but the engines
    /// group is present, the count falls back to 1.
    /// </summary>
    private static WidgetModel EnginesNow(SimInstruments? v)
    {
        var s = Seen(v, EnginesGroup);
        var all = Seen(v, 1);
        var count = all != null && double.IsFinite(all.Engines) ? (int)Math.Clamp(Math.Round(all.Engines), 0, 4) : s is null ? 0 : 1;
        if (s is null || count == 0) return new WidgetModel { Kind = "bars", Corner = "Bars", Value = Dash, Sub = s is null ? "" : "No engines",
            Shown = new WidgetShown("ENG", "Engines", Dash, "", "", ""),
            Choices = new[] { C("ENG", Dash, "", ""), C("EXHAUST TEMP", Dash, "", "") } };
        var jet = IsJet(s.EngineType);
        // Four engines are shown as two paired bars, each holding the average of its pair. Three
        // or fewer get one bar each.
        var vals = (jet ? s.N1 : s.Rpm).Take(count).ToArray();
        var unit = jet ? "%" : "rpm";
        var headUnit = jet ? "N1" : "RPM";
        var bars = count <= 3 ? vals.Select((x, i) => EngBar("Engine " + (i + 1), x)).ToList()
            : new List<WidgetBar> { EngBar("Engines 1 and 2", (vals[0] + vals[1]) / 2), EngBar("Engines 3 and 4", (vals[2] + vals[3]) / 2) };
        // The headline averages only the finite readings; if none are finite, it formats NaN.
        var headline = Reading(vals.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Average());
        // Negative temperatures use the Unicode minus sign for display, both in the subline and in
        // the hottest-EGT choice.
        var egt = s.Egt.Take(count).Where(double.IsFinite).Select(x => Whole(x).Replace("-", "−")).ToList();
        var sub = egt.Count == 0 ? "" : "EGT " + string.Join(" · ", egt) + " °C";
        return new WidgetModel { Kind = "bars", Corner = "Bars", Value = headline, Unit = headline == Dash ? "" : unit, Sub = sub, Bars = bars,
            Shown = new WidgetShown(headUnit, jet ? "Engines N1" : "Engines RPM", headline, headline == Dash ? "" : unit, sub, ""),
            Choices = new[] { C(headUnit, headline, unit), C("EXHAUST TEMP", Whole(s.Egt.Take(count).Where(double.IsFinite).DefaultIfEmpty(double.NaN).Max()).Replace("-", "−"), "°C", "", count > 1 ? "Hottest of " + count + " engines" : "") } };

        // Jets show whole percent, other engines show thousands-grouped rpm.
        string Reading(double rpm) => jet ? Whole(rpm) : Thousands(rpm);

        // Turns a reading into a bar fraction; non-finite readings and readings at or below 1 give
        // 0.
        double Fraction(double rpm)
        {
            if (!double.IsFinite(rpm)) return 0;
            // In the jet branch, for example, 90% N1 gives 90 / 103 ≈ 0.87.
            if (jet) return rpm > 103 ? (rpm - 100) / 10 : rpm > 1 ? rpm / 103 : 0;
            return rpm > 50 ? (rpm - 40) / 40 : rpm > 1 ? rpm / 50 : 0;
        }

        // The tone switches to bad at the same thresholds where Fraction changes formula.
        string Tone(double rpm) => !double.IsFinite(rpm) ? "" : (jet ? rpm > 103 : rpm > 50) ? "bad" : "good";

        WidgetBar EngBar(string label, double rpm)
            => new WidgetBar(label, Reading(rpm) + (jet ? "%" : " rpm"), Fraction(rpm), Tone(rpm), false);
    }

    /// <summary>Oil pressure and temperature, with ITT and propeller rpm added
    /// to the subline when the sim reports them.</summary>
    private static WidgetModel EngineHealth(SimInstruments? v)
    {
        // Every reading goes through a null-conditional access, so a missing health group formats
        // as Dash and the bars sit at zero.
        var s = Seen(v, HealthGroup);
        var pressure = Whole(s?.OilPsi);
        var temperature = Whole(s?.OilC);
        // ITT and prop rpm are shown only above 1; NaN fails that test and shows Dash, which keeps
        // them out of the subline.
        var itt = s is not null && s.IttC > 1 ? Whole(s.IttC) : Dash;
        var prop = s is not null && s.PropRpm > 1 ? Thousands(s.PropRpm) : Dash;
        var extra = new List<string>();
        if (itt != Dash) extra.Add("ITT " + itt + " °C");
        if (prop != Dash) extra.Add("prop " + prop + " rpm");
        // Joined with " · ", and the first letter is then capitalised, so a lone prop entry reads
        // "Prop … rpm".
        var sub = string.Join(" · ", extra);
        return new WidgetModel { Kind = "bars", Corner = "Bars", Value = pressure, Unit = pressure == Dash ? "" : "psi",
            Sub = sub.Length > 0 ? char.ToUpperInvariant(sub[0]) + sub.Substring(1) : "",
            Bars = new[] { new WidgetBar("Oil pressure",
                pressure == Dash ? Dash : pressure + " psi",
                s is null ? 0 : s.OilPsi / 100.0, "good", false),
                new WidgetBar("Oil temperature",
                temperature == Dash ? Dash : temperature.Replace("-", "−") + " °C",
                s is null ? 0 : s.OilC / 150.0, "good", false) },
            Shown = new WidgetShown("OIL", "Oil pressure", pressure, pressure == Dash ? "" : "psi", sub, ""),
            Choices = new[] { C("OIL PRESS", pressure, "psi"), C("OIL TEMP", temperature.Replace("-", "−"), "°C"), C("ITT", itt, "°C"), C("PROP", prop, "rpm") } };
    }

    /// <summary>Electrical system gauge.</summary>
    private static WidgetModel Electrics(SimInstruments? v, WidgetMemory? memory = null)
    {
        // Formats a voltage with one decimal and the invariant culture, or Dash when the reading
        // is not accepted.
        string V(double? x) => !Ok(x) ? Dash : x!.Value.ToString("0.0", Inv);
        // The nominal system voltage is the remembered SystemVolts when finite. Otherwise it is
        // guessed from the reading itself: above 18 means a 28 V system, anything else 14 V.
        double Sys(double x) => memory is { SystemVolts: var volts } && double.IsFinite(volts)
            ? volts : x > 18 ? 28 : 14;
        // Bar fill is the reading over 110% of nominal. For example, 27.5 V with no memory gives
        // 27.5 / 30.8 ≈ 0.89.
        double Frac(double x) => double.IsFinite(x) ? x / (Sys(x) * 1.1) : 0;
        var s = Seen(v, ElecGroup);
        var bus = V(s?.BusVolts);
        var batt = V(s?.BatteryVolts);
        // APU above 0.9 counts as Running and above 0.02 as Starting.
        var apu = s is null || !double.IsFinite(s.Apu) ? Dash
            : s.Apu > 0.9 ? "Running" : s.Apu > 0.02 ? "Starting" : "Off";
        var gens = "";
        if (s is not null)
        {
            var eng = Seen(v, 1);
            // When the engine count is unavailable, up to four generators are counted.
            var count = eng != null && double.IsFinite(eng.Engines)
                ? (int)Math.Clamp(Math.Round(eng.Engines), 0, 4) : 4;
            var on = s.Generators.Take(count).Count(g => g);
            // For example, two engines with one generator on gives "1 of 2 generators on".
            gens = count == 0 ? "" : on == 0 ? "generators off"
                : on == count ? (count == 1 ? "generator on" : "generators on")
                : on + " of " + count + " generators on";
        }
        var sub = s == null ? "" : "APU " + apu.ToLowerInvariant() + (gens.Length > 0 ? " · " + gens : "");
        // Bus voltage warns between 1 V and the low limit: 24 V on a 28 V system, 12 V on a 14 V
        // one. For example, 22 V with no memory resolves to a 28 V system and warns, while 17 V
        // resolves to 14 V and does not.
        var tone = s is not null && double.IsFinite(s.BusVolts)
            && s.BusVolts > 1 && s.BusVolts < (Sys(s.BusVolts) > 18 ? 24 : 12) ? "warn" : "";
        return new WidgetModel { Kind = "bars", Corner = "Bars", Value = bus, Unit = bus == Dash ? "" : "V", Sub = sub, Tone = tone,
            Bars = new[] { new WidgetBar("Main bus", bus == Dash ? Dash : bus + " V", Frac(s?.BusVolts ?? double.NaN),
                    string.IsNullOrEmpty(tone) ? "good" : tone, false),
                new WidgetBar("Battery", batt == Dash ? Dash : batt + " V", Frac(s?.BatteryVolts ?? double.NaN), "", false) },
            Shown = new WidgetShown("BUS", "Main bus", bus, bus == Dash ? "" : "V", sub, tone),
            Choices = new[] { C("BUS", bus, "V", tone), C("BATT", batt, "V"), C("APU", apu) } };
    }

    /// <summary>
    /// Builds the cabin-pressure text widget, with the cabin rate, pressure difference and outside
    /// altitude as rows.
    /// </summary>
    private static WidgetModel Cabin(SimInstruments? v)
    {
        var s = Seen(v, CabinGroup);
        var alt = Thousands(s?.CabinAlt);
        // The rate is rounded and written with an explicit sign using the Unicode minus; a value
        // that rounds to zero shows as plain "0".
        var rate = s is not null && double.IsFinite(s.CabinRate)
            ? Math.Round(s.CabinRate) == 0 ? "0"
                : (s.CabinRate > 0 ? "+" : "−") + Math.Abs(Math.Round(s.CabinRate)).ToString("#,0", Inv)
            : Dash;
        var diff = s is not null && double.IsFinite(s.CabinDiff)
            ? s.CabinDiff.ToString("0.0", Inv) : Dash;
        // At or above 18000 ft, the altitude becomes a flight level of hundreds of feet: 35000 ft
        // gives "FL350". Below that, it shows feet.
        var outside = v != null && double.IsFinite(v.Alt)
            ? v.Alt >= 18000 ? "FL" + Math.Round(v.Alt / 1000 * 10).ToString("000", Inv) : Thousands(v.Alt) + " ft"
            : Dash;
        // Cabin altitude above 10000 ft is bad and above 8500 ft is a warning; a null group gives
        // no tone.
        var tone = s is not null && s.CabinAlt > 10000 ? "bad"
            : s is not null && s.CabinAlt > 8500 ? "warn" : "";
        var sub = rate == Dash ? "" : "Cabin rate " + rate + " fpm";
        return new WidgetModel { Kind = "text", Corner = "Text", Value = alt, Unit = alt == Dash ? "" : "ft",
            Sub = sub, Tone = tone,
            Rows = new[] { new WidgetRow("Cabin rate", rate == Dash ? Dash : rate + " fpm"),
                           new WidgetRow("Difference", diff == Dash ? Dash : diff + " psi"),
                           new WidgetRow("Outside", outside) },
            Shown = new WidgetShown("CABIN", "Cabin altitude", alt, alt == Dash ? "" : "ft", sub, tone),
            Choices = new[] { C("CABIN", alt, "ft", tone), C("RATE", rate, "fpm"), C("CABIN DIFF", diff, "psi"),
                              C("PLANE ALT", outside.EndsWith(" ft") ? outside[..^3] : outside, outside.EndsWith(" ft") ? "ft" : "") } };
    }

    /// <summary>
    /// True when the outside air temperature is at most 5 and either the precipitation flags have
    /// bit 2 or bit 3 set or visibility is under 1000 m. For example, a Precip value of 4 passes
    /// the flag test and 2 does not. Non-finite inputs never satisfy their test.
    /// </summary>
    public static bool IcingConditions(SimInstruments v)
        => double.IsFinite(v.Oat) && v.Oat <= 5 && ((double.IsFinite(v.Precip) && ((int)v.Precip & 0b1100) != 0)
           || (double.IsFinite(v.VisibilityM) && v.VisibilityM < 1000));
}
