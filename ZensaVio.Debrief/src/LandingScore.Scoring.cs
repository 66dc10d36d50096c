using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace ZensaVio.Debrief
{
    /// <summary>
    /// How well a landing was made, out of 100.
    ///
    /// Most of these checks have to come out of the track. A check that couldn't be worked
    /// out is left off the list as a gap, with why, never marked wrong. The ILS check stands
    /// down when the localiser needle was off the scale at 500 ft.
    ///
    /// The base score is the share of the possible points the checks earned; the difficulty
    /// bonus is added to it, and the total is capped at 100.
    /// </summary>
    public static class LandingScore
    {
        /// <summary>
        /// This is feet per nautical mile.
        /// </summary>
        private const double FtNm = 6076.12;

        /// <summary>The sink rate, in fpm, an airliner gets full marks to.</summary>
        public const double AirlinerFull = 240;
        /// <summary>The landing weight over which an aircraft of unknown kind is scored as an airliner.</summary>
        public const double AirlinerLb = 100000;
        /// <summary>
        /// One knot is 101.27 ft per minute.
        /// </summary>
        private const double FpmPerKt = 101.27;

        /// <summary>Gives the kind of an aircraft type; set by the host, may be null.</summary>
        public static Func<string, string> KindOf { get; set; }

        /// <summary>
        /// These thresholds apply to the final score, bonus included.
        /// </summary>
        public static string Grade(int score)
        {
            if (score >= 90) return "Great landing";
            if (score >= 75) return "Good landing";
            if (score >= 60) return "Fair landing";
            return "Needs work";
        }

        /// <summary>Full marks at `full` or better, none at `none` or worse, in between in a straight line.</summary>
        public static double Slide(double v, double full, double none)
        {
            if (v <= full) return 10;
            if (v >= none) return 0;
            // Example: Slide(12, 5, 15) gives 10 × 3 / 10 = 3.
            return 10 * (none - v) / (none - full);
        }

        /// <summary>Rounded to the half point a check is marked in.</summary>
        private static double Half(double of10) => Math.Round(of10 * 2, MidpointRounding.AwayFromZero) / 2;



        /// <summary>The approach checks left out for a flight, if any.</summary>
        public static Func<FlightLog, LeftOutChecks> LeftOut { get; set; }

        public static LandingScoreResult Compute(FlightLog f, RunwayGeo rw)
        {
            var L = f.Landing;
            // There is no score at all without a touchdown rate.
            if (L?.Fpm is not { } touchFpm) return null;
            var checks = new List<ScoreCheck>();
            var seq = 0;
            var raw = new List<double>();
            // The approach checks left out for this flight, if any: a check it leaves
            // out is listed as a gap, not marked wrong.
            LeftOutChecks leftOut = null;
            // A host function that throws is treated as leaving nothing out, so scoring carries
            // on.
            try
            { leftOut = LeftOut?.Invoke(f); }
            catch { }
            // The checks that couldn't be worked out, each with why.
            var gaps = new List<ScoreGap>();
            void add(string part, string text, string rule, double of10, int weight, bool isNew = false)
            {
                // Approach checks find their id by position: seq counts every check and gap added
                // so far, so the approach checks must be added first and in the order of
                // ApproachIds. A gap still uses up its seq slot, which keeps later checks lined up
                // with their ids.
                var onApproach = part == "approach" && seq < ApproachIds.Length ? ApproachIds[seq] : "";
                if (onApproach.Length > 0 && leftOut != null && leftOut.Ids.Contains(onApproach))
                {
                    gap(part, ApproachNames[seq], "Left out at " + leftOut.Where
                        + ": pilots report it can't be met there", weight, isNew);
                    return;
                }
                var got = Math.Clamp(of10, 0, 10);
                raw.Add(got * weight);
                checks.Add(new ScoreCheck(part, text, rule, Half(got), weight, isNew) { Seq = seq++, Id = onApproach });
            }
            // A check that couldn't be worked out, listed with why.
            void gap(string part, string text, string why, int weight, bool isNew = false)
            { gaps.Add(new ScoreGap(part, text, why, weight, isNew) { Seq = seq++ }); }

            // Seconds from the start of the flight to the touchdown; the field's height is
            // the track's within 2 s of it.
            var tEnd = (L.At - f.Start).TotalSeconds;
            var t = f.Track.Where(p => p.Length >= 6).ToList();
            // If several points fall within 2 s, the last one's height stands as the field's
            // height.
            var field = t.Where(p => Math.Abs(p[0] - tEnd) <= 2).Select(p => (double?)p[3]).LastOrDefault();
            static string N(double x) => Math.Round(x).ToString("N0", CultureInfo.InvariantCulture);

            // Where the 500 ft and 1,000 ft marks are passed on the way down, and where
            // the track comes down through 50 ft.
            double[] at500 = null, at1000 = null;
            double? touchdown = null;
            // The recorded ILS samples.
            var ils = L.Ils.Where(x => x.Length >= 4).ToList();
            if (field is { } ground)
            {
                for (var i = t.Count - 1; i > 0; i--)
                    if (t[i][0] <= tEnd && t[i][0] >= tEnd - 600)
                    {
                        // The loop walks back from the touchdown, so the first crossing it meets
                        // is the last pass down. The 1,000 ft crossing ends the search because it
                        // lies further back than 500 ft.
                        if (at500 == null && t[i][3] - ground <= 500 && t[i - 1][3] - ground > 500) at500 = t[i - 1];
                        if (t[i][3] - ground <= 1000 && t[i - 1][3] - ground > 1000) { at1000 = t[i - 1]; break; }
                    }
            }

            // The ILS sample nearest a moment, within 3 s of it.
            static double[] nearIls(List<double[]> seq, double s) => seq
                .Where(x => Math.Abs(x[0] - s) <= 3).OrderBy(x => Math.Abs(x[0] - s)).FirstOrDefault();
            var i500 = at500 == null ? null : nearIls(ils, at500[0] - tEnd);
            var i1000 = at1000 == null ? null : nearIls(ils, at1000[0] - tEnd);
            // The localiser on the scale at 500 ft; with a live glideslope and a usable
            // angle as well, the path checks are flown against the ILS's own angle.
            var onLocaliser = i500 != null && Math.Abs(i500[1]) < 1.9;
            // i500[2] is read as the glideslope-live flag, and an angle outside 2° to 7° falls
            // back to 3°. With the localiser on the scale but no live glideslope, the needles are
            // still scored but the path stays at 3°.
            var ok = onLocaliser && i500[2] >= 0.5 && L.IlsAngle is >= 2 and <= 7;

            // The angle the path checks below are measured against.
            var slope = ok ? L.IlsAngle.Value : 3;
            var slopeText = ok ? $"the {slope:0.0#}° ILS glideslope" : "the 3° path";

            // The first pass over the track only served to pick the ILS samples. at500 is cleared
            // and found again here beside the 50 ft crossing, and the speed band below depends on
            // this second result.
            at500 = null;
            if (field is { } fld)
            {
                var inOrder = t.Where(p => p[0] > tEnd - 600 && p[0] <= tEnd && p[3] - fld < 1000 && p[3] - fld > 50).ToList();
                if (inOrder.Count > 2)
                {
                    // The fastest descent under 1,000 ft, allowed what the path needs at
                    // that ground speed plus 300 fpm, and never less than 1,000 fpm.
                    var fast = inOrder.OrderByDescending(p => -p[5]).First();
                    var descent = Math.Max(0, -fast[5]);
                    var along = fast.Length > 4 && double.IsFinite(fast[4]) ? fast[4] : 0;
                    var path = along * Math.Tan(slope * Math.PI / 180) * FpmPerKt;
                    // Example: at 140 kt on a 3° path, 140 × tan 3° × 101.27 ≈ 743 fpm. Adding 300
                    // gives 1,043, rounded to 1,040 allowed, with no marks at 1,540. Slow
                    // approaches stay at the 1,000 floor.
                    var allowed = Math.Max(1000, Math.Round((path + 300) / 10) * 10);
                    var rule = allowed <= 1000 ? "Full marks to 1,000 fpm, none at 1,500" : $"Allowed {N(allowed)} fpm: at {N(along)} kt ground speed {slopeText} needs {N(path)} fpm. None at {N(allowed + 500)}";
                    add("approach", descent <= allowed ? "Stable below 1,000 ft: fastest descent " + N(descent) + " fpm" : $"Descended at {N(descent)} fpm at {N(fast[3] - fld)} ft, under 1,000 ft", rule, Slide(descent, allowed, allowed + 500), 7);
                }
                else gap("approach", "Stable below 1,000 ft", "Too few points in the track under 1,000 ft", 7);

                // The last pass down through 50 ft and through 500 ft before the touchdown.
                for (var i = t.Count - 1; i > 0; i--)
                    if (t[i][0] <= tEnd && t[i][0] >= tEnd - 600)
                    {
                        if (touchdown == null && t[i][3] - fld <= 50 && t[i - 1][3] - fld > 50) touchdown = t[i][0];
                        if (t[i][3] - fld <= 500 && t[i - 1][3] - fld > 500) { at500 = t[i - 1]; break; }
                    }

                if (at500 != null)
                {
                    var fromDb = Geo.Nm(at500[1], at500[2], L.Lat, L.Lon) * FtNm;
                    if (fromDb > 1500)
                    {
                        // The angle from the 500 ft point down to the touchdown.
                        var angle = Math.Atan2(at500[3] - fld, fromDb) * 180 / Math.PI;
                        var d = Math.Abs(angle - slope);
                        add("approach", d <= 0.3 ? $"On {slopeText} at 500 ft ({(angle):0.0}°)" : $"{(angle > slope ? "Steep" : "Shallow")} at 500 ft: {angle:0.0}° against {slope:0.0#}°",
                            ok ? "Full marks within 0.3° of the ILS's own angle, none at 1.5° off" : "Full marks within 0.3°, none at 1.5° off", Slide(d, 0.3, 1.5), 7);
                    }
                    else
                        gap("approach", "On " + slopeText + " at 500 ft", "It was already over the runway at 500 ft", 7);

                    if (rw is { } rc)
                    {
                        var off500 = AlongAcross(rc, at500[1], at500[2]).cross;
                        var abs500 = Math.Abs(off500);
                        add("approach", abs500 <= 100 ? "On the centreline at 500 ft" : (N(abs500) + " ft " + (off500 >= 0 ? "right" : "left") + " of the centreline at 500 ft"), "Full marks within 100 ft, none at 500 ft", Slide(abs500, 100, 500), 4);
                    }
                    else gap("approach", "On the centreline at 500 ft", "ZENSAVIO couldn't tell which runway it landed on", 4);
                }
                else
                {
                    gap("approach", "On the 3° path at 500 ft", "The track has no point coming down through 500 ft", 7);
                    gap("approach", "On the centreline at 500 ft", "The track has no point coming down through 500 ft", 4);
                }
            }
            else
            {
                gap("approach", "Stable below 1,000 ft", "The track has no height for the touchdown", 7);
                gap("approach", "On the 3° path at 500 ft", "The track has no height for the touchdown", 7);
                gap("approach", "On the centreline at 500 ft", "The track has no height for the touchdown", 4);
            }

            if (onLocaliser)
            {
                // The worst of the needles at 500 ft and, where there is a sample, at 1,000 ft.
                var marks = new List<(string point, double[] i)> { ("500 ft", i500) };
                if (i1000 != null) marks.Insert(0, ("1,000 ft", i1000));
                var worst = marks.MaxBy(x => Dots(x.i));
                var off = Dots(worst.i);
                    add("approach", off <= 1 ? $"On the ILS at " + string.Join(" and ", marks.Select(x => x.point)) + ": within a dot" : $"{off:0.0} dots off the ILS at {worst.point}", "Full marks within one dot on both ILS needles, none at two. Only scored when you fly an ILS", Slide(off, 1, 2), 4,
                        true);
            }
            else gap("approach", "On the ILS needles", ils.Count == 0 ? "No ILS was flown: only an ILS approach is held to the needles" : "The localiser needle was off the scale at 500 ft, so this wasn't flown as an ILS", 4, true);

            // Speed, gear and flaps from 500 ft down to 50 ft.
            if (L.Approach.Count >= 5)
            {
                // From the 500 ft mark, or the last 30 s where there is none; to the 50 ft
                // mark, or 4 s before the touchdown where there is none.
                var from500 = at500 != null ? at500[0] - tEnd : -30;
                var to50 = touchdown is { } tds ? tds - tEnd : -4;
                // Approach readings are timed in seconds relative to the touchdown, so they are 0
                // or less. The 1 s slack keeps a reading just before the 500 ft mark.
                var all = L.Approach.Where(a => a[0] >= from500 - 1 && a[0] <= 0 && a.Length >= 5).ToList();
                var band = all.Where(a => a[0] <= to50).ToList();
                if (band.Count >= 4)
                {
                    // The spread is measured from the first speed in the band, so a steady drift
                    // in one direction counts in full.
                    var s0 = band[0][1];
                    var up = band.Max(a => a[1]) - s0;
                    var down = s0 - band.Min(a => a[1]);
                    var spread = Math.Max(up, down);
                    add("approach", spread <= 5 ? $"Speed steady from 500 ft to 50 ft: within {N(spread)} kt" : $"Speed from 500 ft to 50 ft: +{N(up)} kt, then −{N(down)}", "Full marks within 5 kt, none at 15. The flare isn't counted", Slide(spread, 5, 15), 7);
                    // A plane with fixed gear has no gear to put down: a gap, not a mark.
                    var fixedGear = all[0].Length >= 6 && all[0][5] >= 0.5;
                    var gearDown = all[0][2] >= 0.5;
                    var flaps = all.All(a => a[3] == all[0][3]);
                    if (fixedGear) gap("approach", "Gear down by 500 ft", "Fixed gear: there's no gear to put down", 3);
                    else add("approach", gearDown ? "Gear down by 500 ft" : "Gear not down by 500 ft", "The gear handle down by 500 ft", gearDown ? 10 : 0, 3);
                    add("approach", flaps ? "Flaps set by 500 ft" : "Flaps moved below 500 ft", "Flaps left where they were from 500 ft down", flaps ? 10 : 0, 2);
                }
                else
                {
                    gap("approach", "Speed from 500 ft to 50 ft", "Too few speeds kept between 500 ft and 50 ft", 7);
                    gap("approach", "Gear down by 500 ft", "Too few readings kept below 500 ft", 3);
                    gap("approach", "Flaps set by 500 ft", "Too few readings kept below 500 ft", 2);
                }
            }
            else
            {
                gap("approach", "Speed from 500 ft to 50 ft", "this flight is older than this check", 7);
                gap("approach", "Gear down by 500 ft", "this flight is older than this check", 3);
                gap("approach", "Flaps set by 500 ft", "this flight is older than this check", 2);
            }

            // The sink rate at touchdown, with more allowed on a wet, icy or snowy runway
            // and for an airliner.
            var wet = L.Surface is >= 1 and <= 3;
            var kindOf = KindOf;
            var kind = kindOf != null && f.AircraftType.Length > 0 ? SafeKind(kindOf, f.AircraftType) : "";
            // The weight rule applies only when the kind is unknown. A known kind outside the list
            // is never scored as an airliner, however heavy.
            var airliner = AirlinerKinds.Contains(kind) || (kind.Length == 0 && f.WeightLandingLb is > AirlinerLb);
            // 300 fpm is full marks on a wet, icy or snowy runway
            var full = wet ? 300.0 : (airliner ? AirlinerFull : 180.0);
            // None at 600 fpm, pulled in when it landed over its maximum landing weight.
            var none = 600.0;
            var curve = "";
            if (f.WeightLandingLb is { } landing && f.Plan is { } pl && pl.MaxLdw is { } mxl && pl.MaxTow is { } mxt && mxt > mxl && mxl > 0)
            {
                var k = string.Equals(pl.Units, "kg", StringComparison.OrdinalIgnoreCase) ? 2.20462 : 1;
                // over is how far the landing weight sits between the maximum landing and maximum
                // takeoff weights, from 0 to 1. Example: max landing 60,000, max takeoff 80,000,
                // landed at 70,000 gives 0.5, so no marks at 600 − 240 × 0.5 = 480 fpm. k turns kg
                // into lb so both sides compare in lb.
                var over = Math.Clamp((landing - mxl * k) / ((mxt - mxl) * k), 0, 1);
                if (over > 0) { none = Math.Round(600 - AirlinerFull * over); curve = $"Landed {N(landing - mxl * k)} lb over the maximum landing weight: none at {N(none)} fpm"; }
            }
            var runway = L.Surface switch { 1 => "wet", 2 => "icy", 3 => "snowy", _ => "" };
            // The lower bound of full + 50 keeps the slide's range above zero width when a
            // pulled-in none drops near or below the full-marks rate.
            add("touchdown", $"{Fpm(touchFpm)} fpm, {(touchFpm < 150 ? "soft" : touchFpm < 300 ? "good" : touchFpm < 500 ? "firm" : "hard")}", (wet ? $"A {runway} runway: firm is right, full marks to 300 fpm" : airliner ? $"An airliner: firm is right, full marks to {N(AirlinerFull)} fpm" : "Full marks to 180 fpm") + (curve.Length > 0 ? ". " + curve : ", none at " + N(none)), Slide(touchFpm, full, Math.Max(none, full + 50)), 18);

            // Where it touched down along the runway, and how far off the centreline. On a
            // runway under 6,000 ft the zone is its first third; a light aircraft gets 500
            // to 1,500 ft in, everything else 1,000 to 2,000 ft.
            if (rw is { } rcc)
            {
                var (along, cross, len) = AlongAcross(rcc, L.Lat, L.Lon);
                var limited = len > 0 && len < 6000;
                var light = !limited && LightKinds.Contains(kind);
                // On a runway under 6,000 ft the zone scales with its length. Example: 5,000 ft
                // gives a zone from 250 to 1,667 ft, with no marks at 2,500.
                var start = limited ? len / 20 : (light ? 500 : 1000);
                var end = limited ? len / 3 : (light ? 1500 : 2000);
                var far = limited ? len / 2 : (light ? 3000 : 3500);
                var inZone = along >= start && along <= end;
                // none short of the threshold, full marks from `start` to `end`, none at `far`
                var point = inZone ? 10 : along < start ? 10 * Math.Max(0, along) / start : Slide(along, end, far);
                add("touchdown", inZone ? "In the zone, " + N(along) + " ft in"
                    : along < start ? "Short of the zone, " + N(Math.Max(0, along)) + " ft in" : "Long: " + N(along) + " ft in, past the zone",
                    limited ? "A runway under 6,000 ft: full marks in its first third, to " + N(end) + " ft"
                        : (light ? "A light aircraft: full marks 500 to 1,500 ft in" : "Full marks 1,000 to 2,000 ft in. On a runway under 6,000 ft, the first third"),
                    point, 9);
                var off = Math.Abs(cross);
                add("touchdown", off <= 5 ? "On the centreline" : (N(off) + " ft " + (cross >= 0 ? "right" : "left") + " of the centreline"), "Full marks within 5 ft, none at 50 ft", Slide(off, 5, 50), 6);
            }
            else { gap("touchdown", "In the touchdown zone", "ZENSAVIO couldn't tell which runway it landed on", 9); gap("touchdown", "On the centreline", "ZENSAVIO couldn't tell which runway it landed on", 6); }

            // Lined up with the runway: the heading at touchdown against the track it travelled.
            if (L.TrackTrue is { } tr)
            {
                // This wraps the difference into the range −180° to 180°. Example: heading 359°,
                // track 1° gives (358 + 540) % 360 − 180 = −2, so 2° off.
                var off = Math.Abs(((L.HeadingTrue - tr) + 540) % 360 - 180);
                add("touchdown", off <= 2 ? $"Lined up with the runway, {N(off)}° off" : $"Pointing {N(off)}° off the runway at touchdown", "Full marks within 2°, none at 10°", Slide(off, 2, 10), 5);
            }
            else gap("touchdown", "Lined up at touchdown", "this flight is older than this check", 5);

            if (L.BankDeg is { } bank)
            {
                var b = Math.Abs(bank);
                add("touchdown", b <= 2 ? $"Wings level, {(b):0}° of bank" : $"{b:0}° of bank at touchdown", "Full marks within 2°, none at 7°", Slide(b, 2, 7), 4);
            }
            else gap("touchdown", "Wings level", "this flight is older than this check", 4);

            // Main wheels first: full marks nose up 1° or more.
            if (L.PitchDeg is { } pitch)
                add("touchdown", pitch >= 1 ? $"Nose up {pitch:0.0}°, main wheels first" : pitch >= 0 ? $"Nearly flat, nose up {pitch:0.0}°" : $"Nose down {-pitch:0.0}° at touchdown", "Full marks nose up 1° or more, none nose down", pitch >= 1 ? 10 : pitch <= 0 ? 0 : pitch * 10, 3);
            else gap("touchdown", "Nose up at touchdown", "this flight is older than this check", 3);

            // The float: from the first track point under 50 ft in the last two minutes
            // to the touchdown, 7 s full and 15 none.
            bool floated = false;
            if (field is { } fl2)
            {
                var below = t.Where(p => p[0] > tEnd - 120 && p[0] <= tEnd && p[3] - fl2 <= 50 && p[3] - fl2 > -20).ToList();
                if (below.Count > 0)
                {
                    var down = Math.Round(tEnd - below[0][0]);
                    add("touchdown", "Floated " + N(down) + " s from 50 ft", "Full marks to 7 s, none at 15 s", Slide(down, 7, 15), 5);
                    floated = true;
                }
            }
            if (!floated) gap("touchdown", "The float from 50 ft", "The track has no point under 50 ft before the touchdown", 5);

            // No bounce is full marks, one is 3 of 10, two or more none.
            add("after", L.Bounces == 0 ? "One touch, no bounce" : "Bounced " + (L.Bounces == 1 ? "once" : L.Bounces + " times"), "One bounce 3 of 10, two or more none", L.Bounces == 0 ? 10 : L.Bounces == 1 ? 3 : 0, 6);
            if (L.G is { } g) add("after", $"{g:0.00} G", "Full marks to 1.3 G, none at 1.8 G", Slide(g, 1.3, 1.8), 4);
            else gap("after", "The G at touchdown", "The sim sent no G for this landing", 4);

            // The rollout: the track up to two minutes past the touchdown, and where it
            // first slowed under 30 kt.
            var after = t.Where(p => p[0] > tEnd && p[0] <= tEnd + 120 + 2).ToList();
            // The rollout counts as recorded only with at least 5 track points in the first 10 s
            // after touchdown.
            var done = after.Count(p => p[0] <= tEnd + 10) >= 5;
            // p[4] is the speed read elsewhere as ground speed; -1 means it never dropped under 30
            // kt in the window.
            var taxi = after.FindIndex(p => p[4] < 30);
            if (rw is not { } rc2) { gap("after", "On the centreline on the rollout", "ZENSAVIO couldn't tell which runway it landed on", 5, true); gap("after", "Runway used to taxi speed", "ZENSAVIO couldn't tell which runway it landed on", 5, true); }
            else if (after.Count == 0 || !done)
            {
                var why = after.Count == 0 ? "The rollout hadn't finished when this was worked out" : "this flight is older than this check";
                gap("after", "On the centreline on the rollout", why, 5, true);
                gap("after", "Runway used to taxi speed", why, 5, true);
            }
            else
            {
                var lat = new List<(double run, double cross)>();
                // Up to taxi speed, stopping where it left the runway.
                IEnumerable<double[]> kept = taxi < 0 ? after : after.Take(taxi + 1);
                foreach (var p in kept)
                {
                    var (a, c, _) = AlongAcross(rc2, p[1], p[2]);
                    // Points more than 150 ft off the axis are taken as having left the runway,
                    // and the rollout check stops there.
                    if (Math.Abs(c) > 150) break;
                    lat.Add((a, c));
                }
                if (lat.Count >= 3)
                {
                    var worst = lat.MaxBy(x => Math.Abs(x.cross));
                    var off = Math.Abs(worst.cross);
                    add("after", off <= 10 ? "On the centreline all the way to taxi speed" : $"Wandered {N(off)} ft {(worst.cross >= 0 ? "right" : "left")} on the rollout", "Full marks within 10 ft, none at 60 ft", Slide(off, 10, 60), 5, true);
                }
                else gap("after", "On the centreline on the rollout", "Too few points on the runway after touchdown", 5, true);

                var length = AlongAcross(rc2, rc2.Lat2, rc2.Lon2).len;
                if (taxi >= 0 && length > 0)
                {
                    var usedAlong = AlongAcross(rc2, after[taxi][1], after[taxi][2]).along;
                    // Clamping at 1.2 keeps a point past the far end from showing a wild share.
                    // Anything over 0.9 already scores 0.
                    var used = Math.Clamp(usedAlong / length, 0, 1.2);
                    add("after", $"Down to taxi speed {N(usedAlong)} ft in, {used * 100:0}% of the runway", "Full marks using up to 60% of the runway, none at 90%", Slide(used, 0.6, 0.9), 5, true);
                }
                else gap("after", "Runway used to taxi speed", after[^1][0] < tEnd + 120 ? "The rollout hadn't finished when this was worked out" : "It didn't slow to taxi speed within two minutes of touchdown", 5, true);
            }

            var earned = raw.Sum();
            var possible = checks.Sum(c => 10 * c.Weight); // each check out of 10, times its weight
            // Only checks actually scored count towards possible, so gaps neither help nor hurt.
            // An empty list gives a base of 0.
            var block = possible == 0 ? 0 : (int)Math.Round(100.0 * earned / possible);
            var (bonusPts, bonusWhy) = Difficulty(f, L, rw, tEnd);
            // The bonus is scaled by the base. Example: a base of 80 with 5 bonus points adds 4.0,
            // for a score of 84. A poor landing gains little from hard conditions.
            var bonus = Math.Round(bonusPts * block / 100.0, 1);
            // The cap applies after the bonus, so a base of 100 stays at 100.
            var score = Math.Min(100, (int)Math.Round(block + bonus));
            return new LandingScoreResult(score, Grade(score), checks, Conditions(L, rw), gaps)
            { Base = block, BonusPoints = bonusPts, BonusWhy = bonusWhy, Bonus = bonus };
        }

        /// <summary>
        /// The aircraft's kind, or "" when it can't be worked out.
        /// </summary>
        private static string SafeKind(Func<string, string> kindOf, string type)
        {
            try { return kindOf(type) ?? ""; }
            catch (Exception ex)
            {
                Trace.TraceWarning($"debrief: the aircraft's kind could not be worked out for the score: {type}: {ex.GetType().Name}: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// The difficulties this landing was flown in, up to 10 points: crosswind over
        /// 10 kt, gusts, night and low visibility, with their names.
        /// </summary>
        public static (int points, string why) Difficulty(FlightLog f, LandingRecord L, RunwayGeo rw, double tEnd)
        {
            var n = 0;
            var names = new List<string>();
            if (Wind(L, rw) is { } w && w.across > 10)
            {
                // Each 3 kt of crosswind over 10 is a point, up to 5. Example: 17 kt gives (17 −
                // 10) / 3 = 2 points.
                int pts = Math.Min(5, (int)Math.Floor((Math.Round(w.across) - 10) / 3));
                if (pts > 0) { n += pts; names.Add($"{w.across:0} kt across"); }
            }
            if (Gust(f.Track, tEnd) is { } gust)
            {
                // One point for each full 5 kt of gust, up to 2. Example: 12 kt gives 2.
                int pts = Math.Min(2, (int)Math.Floor(gust / 5));
                if (pts > 0) { n += pts; names.Add($"gusts of {gust:0} kt"); }
            }
            if (L.SimUtc is { } su && SunAltitude(L.Lat, L.Lon, su) < 0) { n += 2; names.Add("night"); }
            if (L.VisibilityM is { } v) switch (v)
                {
                    case < 1500: n += 2; names.Add(v < 1000 ? $"{v:0} m visibility" : $"{v / 1000:0.#} km visibility"); break;
                    case < 5000: n += 1; names.Add(v < 1000 ? $"{v:0} m visibility" : $"{v / 1000:0.#} km visibility"); break;
                }
            return (Math.Min(10, n), string.Join(", ", names));
        }

        /// <summary>
        /// The gust in the last minute before touchdown, in knots: the largest rise of a
        /// wind speed reading over the lowest in the 5 s before it and in the 5 s after it.
        /// Under 10 readings in that minute gives no answer.
        /// </summary>
        public static double? Gust(IReadOnlyList<double[]> track, double tEnd)
        {
            var w = track.Where(p => p.Length >= 9 && p[0] > tEnd - 65 && p[0] <= tEnd + 5 && double.IsFinite(p[8]))
                .Select(p => (t: p[0], spd: p[8])).OrderBy(p => p.t).ToList();
            // Readings up to 5 s either side of the minute are kept, so points near its edges
            // still have neighbours.
            if (w.Count(p => p.t > tEnd - 60 && p.t <= tEnd) < 10) return null;
            double worst = 0;
            foreach (var p in w) if (p.t > tEnd - 60 && p.t <= tEnd)
                {
                    var a = w.Where(q => q.t >= p.t - 5 && q.t < p.t).Select(q => q.spd).ToList();
                    var b = w.Where(q => q.t > p.t && q.t <= p.t + 5).Select(q => q.spd).ToList();
                    if (a.Count == 0 || b.Count == 0) continue;
                    // Taking the smaller rise means a reading only counts as a gust if it stands
                    // above the lows on both sides. A steady climb or fall in wind speed therefore
                    // scores near 0.
                    worst = Math.Max(worst, Math.Min(p.spd - a.Min(), p.spd - b.Min()));
                }
            return worst;
        }

        /// <summary>
        /// The wind across the runway and along it (positive on the nose), in knots; null
        /// when the landing record has no wind.
        /// </summary>
        public static (double across, double tail)? Wind(LandingRecord L, RunwayGeo rw)
        {
            if (L.WindDir is not { } wd || L.WindKt is not { } wk) return null;
            // The runway's direction where it is known, the heading at touchdown where it isn't.
            var hd = L.HeadingTrue;
            if (rw is { } r)
            {
                var mx = Math.Cos(r.Lat1 * Math.PI / 180);
                // The runway's true direction is worked out from its two ends, with longitude
                // scaled by the cosine of latitude and the result kept in 0 to 360.
                hd = (Math.Atan2((r.Lon2 - r.Lon1) * mx, r.Lat2 - r.Lat1) * 180 / Math.PI + 360) % 360;
            }
            var d = (wd - hd) * Math.PI / 180;
            return (Math.Abs(wk * Math.Sin(d)), wk * Math.Cos(d));
        }

        /// <summary>
        /// The sun's height over the horizon (degrees) at the given instant and place, from
        /// the usual almanac approximations.
        /// </summary>
        public static double SunAltitude(double lat, double lon, DateTime utc)
        {
            static double R(double d) => d * Math.PI / 180;
            // This counts days from noon UTC on 1 January 2000, the epoch the coefficients below
            // are written against.
            var n = (utc.ToUniversalTime() - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            var g = R(357.529 + 0.98560028 * n); // mean anomaly
            var L = R(280.459 + 0.98564736 * n + 1.915 * Math.Sin(g) + 0.02 * Math.Sin(2 * g)); // ecliptic longitude
            var e = R(23.439 - 0.00000036 * n); // obliquity
            var ra = Math.Atan2(Math.Cos(e) * Math.Sin(L), Math.Cos(L));
            var dec = Math.Asin(Math.Sin(e) * Math.Sin(L));
            // The double modulo keeps the sidereal hours in 0 to 24 even for instants before the
            // epoch, where n is negative.
            var gmst = R(((18.697374558 + 24.06570982441908 * n) % 24 + 24) % 24 * 15);
            var h = gmst + R(lon) - ra;
            return Math.Asin(Math.Sin(R(lat)) * Math.Sin(dec) + Math.Cos(R(lat)) * Math.Cos(dec) * Math.Cos(h)) * 180 / Math.PI;
        }

        public static string Conditions(LandingRecord L, RunwayGeo rw)
        {
            if (L.WindDir is not { } wd || L.WindKt is not { } wk) return "";
            if (wk < 1) return "Wind calm.";
            // Wind can't be null here because the same two fields were checked just above.
            var (across, tail) = Wind(L, rw)!.Value;
            var head = Math.Abs(tail) < 1 ? "" : tail > 0 ? $", {tail:0} kt on the nose" : $", {-tail:0} kt behind";
            return $"Wind {wd:000}° {wk:0} kt: {across:0} kt across{head}.";
        }

        /// <summary>
        /// The minus sign is added in front because touchdown rates are kept as positive numbers.
        /// </summary>
        private static string Fpm(double v) => "−" + Math.Round(v).ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Along and across for a point, the threshold as the origin and the runway as the
        /// axis, with the runway's length. Equirectangular, which is all this small a
        /// distance needs.
        /// </summary>
        public static (double along, double cross, double len) AlongAcross(RunwayGeo r, double lat, double lon)
        {
            double mx = Math.Cos(r.Lat1 * Math.PI / 180);
            double ex = (r.Lon2 - r.Lon1) * mx * 60 * FtNm;
            double ey = (r.Lat2 - r.Lat1) * 60 * FtNm;
            double px = (lon - r.Lon1) * mx * 60 * FtNm;
            double py = (lat - r.Lat1) * 60 * FtNm;
            double len = Math.Sqrt(ex * ex + ey * ey);
            // A runway whose ends are under 1 ft apart has no axis. The whole distance is reported
            // as across, and len is 0 so callers can tell this case apart.
            if (len < 1) return (0, Math.Sqrt(px * px + py * py), 0);
            return ((px * ex + py * ey) / len, (px * ey - py * ex) / len, len);
        }


        /// <summary>
        /// Light aircraft, up to a single-engined turboprop: full marks in the first 500 to
        /// 1,500 ft of the runway.
        /// </summary>
        public static readonly HashSet<string> LightKinds = new(new[]
        {
            "single", "turbosingle", "twin", "glider", "floatplane", "floats", "biplane", "aerobatic", "tandem",
        }, StringComparer.Ordinal);

        /// <summary>The kinds scored as an airliner.</summary>
        public static readonly HashSet<string> AirlinerKinds = new(new[]
        {
            "jumbo", "superjumbo", "widebody", "airliner", "regional", "quadjet", "trijet",
            "tailtrijet", "reartwin", "quadregional", "outsize", "concorde", "propliner", "quadprop",
        }, StringComparer.Ordinal);

        /// <summary>The approach checks' ids, in the order they are scored.</summary>
        public static readonly string[] ApproachIds = new[] { "stable1000", "path500", "centreline500", "ils", "speed500", "gear500", "flaps500" };
        public static readonly string[] ApproachNames = { "Stable below 1,000 ft", "On the path at 500 ft", "On the centreline at 500 ft", "On the ILS needles", "Speed from 500 ft to 50 ft", "Gear down by 500 ft", "Flaps set by 500 ft" };

        /// <summary>
        /// How far an ILS sample is off, in dots: the localiser, or the glideslope where it
        /// is live, whichever is worse.
        /// </summary>
        internal static double Dots(double[] i)
            => Math.Max(Math.Abs(i[1]), i[2] >= 0.5 ? Math.Abs(i[3]) : 0);
    }
}
