/*
 * Builds a flat map of stat id to value, rounded to three decimals, from a flight log, with an
 * optional runway and landing score, for the medal conditions to test. FromFlight first sorts the
 * track by time and cuts it to the airborne window. From that window it derives altitude, climb,
 * distance, wind and plan-tracking stats, then fuel, timing and taxi figures. If the flight has a
 * landing record, it adds touchdown, approach-gate, ILS and runway-position stats. Every value
 * goes through the local set helper, so a missing or non-finite value leaves its id out rather
 * than storing a null. Track rows are read by position: [0] is seconds since Start, [1] and [2]
 * are latitude and longitude, and [3] is altitude.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVio.Debrief;

/// <summary>
/// Medal derivation — flat stat values taken from a flight, for the medal conditions.
/// </summary>
public static class MedalFacts
{
    /// <summary>flat stat id → value, derived from the full flight.</summary>
    public static Dictionary<string, double> FromFlight(FlightLog f, RunwayGeo? rw, LandingScoreResult? score)
    {
        // Shared result map; a stat that cannot be derived is simply absent.
        var x = new Dictionary<string, double>();
        // Ignores null, NaN and infinities, and a later set of the same id overwrites the earlier
        // one.
        void set(string id, double? v) { if (v is { } a && double.IsFinite(a)) x[id] = Math.Round(a, 3); }
        // Drops rows shorter than six entries and orders the rest by time, which the sliding loops
        // in Rate, Steps and the gate walk rely on.
        var pts = f.Track.Where(p => p.Length >= 6).OrderBy(p => p[0]).ToList();

        // flying window = takeoff .. landing
        double? a0 = f.Takeoff is { } t0 ? (t0 - f.Start).TotalSeconds : null;
        // The landing record's touchdown time wins; otherwise the Landed time is used.
        double? a1 = f.Landing?.At is { } t1 ? (t1 - f.Start).TotalSeconds
            : f.Landed is { } t2 ? (t2 - f.Start).TotalSeconds : null;
        // If either end of the window is unknown, the airborne list stays empty and the whole
        // en-route block is skipped.
        var air = (a0 is { } start && a1 is { } end) ? pts.Where(p => p[0] >= start && p[0] <= end).ToList() : new List<double[]>();
        if (air.Count > 0)
        {
            double top = air.Max(p => p[3]);
            set("maxalt", top);
            // Cruise samples are those within 500 of the peak altitude whose index-5 value is
            // under 300 in magnitude.
            var cr = air.Where(p => p[3] >= top - 500 && Math.Abs(p[5]) < 300).ToList();
            // Needs at least two such samples spanning two minutes or more; an average of 35,040
            // then rounds to 35,000.
            if (cr.Count >= 2 && cr[cr.Count - 1][0] - cr[0][0] >= 120)
                set("cruisealt", Math.Round(cr.Average(p => p[3]) / 100) * 100);
            set("climb1m", Rate(air, up: true));
            set("descent1m", Rate(air, up: false));
            set("steps", Steps(air));
            // distance + straightness
            double miles = 0, turning = 0;
            for (int i = 1; i < air.Count; i++)
            {
                // Every leg adds to the distance, even legs too short to give a usable bearing.
                double seg = Geo.Nm(air[i - 1][1], air[i - 1][2], air[i][1], air[i][2]);
                miles += seg;
                // Both adjoining legs must exceed 0.05 NM, so tiny jitter legs don't add heading
                // changes.
                if (i >= 2 && seg > 0.05 && Geo.Nm(air[i - 2][1], air[i - 2][2], air[i - 1][1], air[i - 1][2]) > 0.05)
                {
                    double h0 = Geo.Bearing(air[i - 2][1], air[i - 2][2], air[i - 1][1], air[i - 1][2]);
                    double h1 = Geo.Bearing(air[i - 1][1], air[i - 1][2], air[i][1], air[i][2]);
                    // Wraps the heading change into the range -180 to 180 before taking its size:
                    // 350° then 10° gives (10 − 350 + 540) % 360 − 180 = 20°.
                    turning += Math.Abs(((h1 - h0 + 540) % 360) - 180);
                }
            }
            set("miles", miles);
            set("turning", turning);
            double direct = Geo.Nm(air[0][1], air[0][2], air[air.Count - 1][1], air[air.Count - 1][2]);
            // Percent of extra distance over the direct line, e.g. 110 NM flown over 100 NM direct
            // gives 10; flights under 5 NM direct are skipped to avoid dividing by a tiny
            // distance.
            if (direct > 5) set("straight", Math.Max(0, (miles / direct - 1) * 100));
            // headwind component: -groundSpeed × cos(trackTrue − heading to next leg)
            var wc = new List<double>();
            for (int i = 1; i < air.Count; i++)
            {
                // Rows without finite true track and ground speed at [7] and [8] are ignored.
                if (air[i].Length < 9 || !double.IsFinite(air[i][7]) || !double.IsFinite(air[i][8])) continue;
                if (Geo.Nm(air[i - 1][1], air[i - 1][2], air[i][1], air[i][2]) <= 0.05) continue;
                double h = Geo.Bearing(air[i - 1][1], air[i - 1][2], air[i][1], air[i][2]);
                // With ground speed at [8] and true track at [7] compared against the bearing
                // actually flown, a positive result means a headwind component.
                wc.Add(-air[i][8] * Math.Cos((air[i][7] - h) * Math.PI / 180.0));
            }
            // At least five samples are needed before the average is kept.
            if (wc.Count >= 5) set("windcomp", wc.Average());
            // on-plan: mean cross-track off the planned route (every 6th sample)
            if (f.Plan is { Route: { Count: >= 2 } route })
            {
                // Only every sixth airborne sample is measured against the route, to keep the
                // polyline scan cheap.
                var xt = air.Where((p, i) => i % 6 == 0).Select(p => CrossTrack(route, p[1], p[2])).ToList();
                if (xt.Count > 0) set("planoff", xt.Average());
            }
        }

        // fuel & weight (lb — the stored unit)
        set("airs", f.AirS);
        // Only compared when the trip fuel is positive and fuel decreased between takeoff and
        // landing.
        if (f.Plan is { FuelTrip: { } trip } pl && trip > 0 && f.FuelTakeoffLb is { } fTo && f.FuelLandingLb is { } fLd
            && fTo > fLd)
        {
            // Plan figures in kg are scaled to lb, e.g. a 5000 kg trip is 11023.1 lb, and a burn
            // of 11500 lb then gives about 4.3 percent off.
            double lbpu = string.Equals(pl.Units, "kg", StringComparison.OrdinalIgnoreCase) ? 2.20462 : 1;
            set("fuelplan", Math.Abs((fTo - fLd) / (trip * lbpu) - 1) * 100);
        }
        if (f.Plan is { On: { } on } && f.Landed is { } ld)
            set("timeplan", Math.Abs((ld - on).TotalMinutes));
        // Heavy — landing weight above the plan's maximum landing weight
        if (f.Plan is { MaxLdw: { } mlw and > 0 } pl2 && f.WeightLandingLb is { } wl
            && wl > mlw * (string.Equals(pl2.Units, "kg", StringComparison.OrdinalIgnoreCase) ? 2.20462 : 1))
            set("heavy", 1);
        // offat / tkoat in sim UTC seconds; the client converts to the user's clock
        static double? Sim(DateTime? v) => v is { } u ? new DateTimeOffset(u, TimeSpan.Zero).ToUnixTimeSeconds() : null;
        set("offat", Sim(f.OffBlocks));
        set("tkoat", Sim(f.Takeoff));
        // Taxi times are kept only when the later event really follows the earlier one.
        if (f.OffBlocks is { } o && f.Takeoff is { } tk && tk > o)
            set("taxiout", (tk - o).TotalSeconds);
        // The speed filter of at least 3 keeps near-stationary samples out of the maximum and
        // average.
        if (a0 is { } off0)
        {
            // taxi speed, blocks off → lift-off (≥3 kt to ignore parking-spot creep)
            var taxi = pts.Where(p => p[0] < off0 - 60 && p[4] >= 3).ToList();
            if (taxi.Count >= 2)
            {
                set("taximax", taxi.Max(p => p[4]));
                set("taxiavg", taxi.Average(p => p[4]));
                // taxi distance, blocks off → wheels up
                double taxiDist = 0;
                // Distance sums every track leg up to 30 s before takeoff, whatever the speed, and
                // is only set when the speed filter found two or more samples.
                var beforeTk = pts.Where(p => p[0] < off0 - 30).ToList();
                for (int i = 1; i < beforeTk.Count; i++)
                    taxiDist += Geo.Nm(beforeTk[i - 1][1], beforeTk[i - 1][2], beforeTk[i][1], beforeTk[i][2]);
                set("taxinm", taxiDist);
            }
        }
        if (f.Landed is { } tl && f.OnBlocks is { } ob && ob > tl)
            set("taxiin", (ob - tl).TotalSeconds);
        set("touchgo", f.TouchAndGoes > 0 ? f.TouchAndGoes : null);

        // --- landing events ---
        var lr = f.Landing;
        // Without a landing record the en-route, fuel and taxi stats are still returned.
        if (lr is null) return x;
        set("fpm", lr.Fpm);
        set("landat", new DateTimeOffset(lr.At, TimeSpan.Zero).ToUnixTimeSeconds());   // landat in sim UTC seconds
        // Zero bounces leaves the id absent, like touch-and-goes above.
        if (lr.Bounces > 0) set("bounces", lr.Bounces);
        set("pitch", lr.PitchDeg);
        set("tdbank", lr.BankDeg is { } bn ? Math.Abs(bn) : (double?)null);
        // crab = wind correction angle = heading vs track at touchdown
        if (lr.TrackTrue is { } trk) set("crab", Math.Abs(((lr.HeadingTrue - trk + 540) % 360) - 180));
        // Crosswind is set only when LandingScore.Wind yields a value for this landing and runway.
        var wind = LandingScore.Wind(lr, rw);
        if (wind is { } w) set("crosswind", w.across);
        set("vis", lr.VisibilityM);
        // night-grade environment: sun below -0.833° at touchdown
        if (lr.SimUtc is { } sun && LandingScore.SunAltitude(lr.Lat, lr.Lon, sun) < -0.833)
            set("night", 1);
        // Touchdown expressed on the track's seconds-since-Start clock, so it can be compared with
        // row [0].
        double tEnd = (lr.At - f.Start).TotalSeconds;
        set("gust", LandingScore.Gust(pts, tEnd));
        if (score is not null)
        {
            set("score", score.Score);
            // Weighted percentage of the approach checks: 8/10 at weight 2 and 5/10 at weight 1
            // gives 100 × 21 / 30 = 70.
            var ap = score.Checks.Where(c => c.Part == "approach").ToList();
            if (ap.Count > 0)
                set("appscore", 100 * ap.Sum(c => c.Of10 * c.Weight) / ap.Sum(c => 10d * c.Weight));
        }

        // --- approach ---
        var app = lr.Approach.Where(r => r.Length >= 5 && r[0] <= 0).ToList();
        // Approach rows use time relative to touchdown, so -60 to 0 is the final minute; at least
        // ten rows are needed.
        var inner = app.Where(r => r[0] >= -60).ToList();          // last 60 s
        if (inner.Count >= 10) set("appbank", inner.Max(r => Math.Abs(r[4])));
        // Field elevation is taken from the last track altitude within 2 s of touchdown; without
        // one, all gate-based stats are skipped.
        double? fld = pts.Where(p => Math.Abs(p[0] - tEnd) <= 2).Select(p => (double?)p[3]).LastOrDefault();
        if (fld is { } fld_)
        {
            // walk back from touchdown (10 min at most): 50 ft gate, 500 ft glide point, 1000 ft gate
            double? gate1000 = null, gate50 = null;
            double[]? glidePt = null;
            // Walks backward in time, detecting each gate where the earlier sample is above the
            // height and the later one is at or below it.
            for (int i = pts.Count - 1; i > 0; i--)
            {
                // Only the ten minutes before touchdown are considered; the loop keeps scanning
                // earlier rows but they are all skipped.
                if (pts[i][0] > tEnd || pts[i][0] < tEnd - 600) continue;
                if (gate50 is null && pts[i][3] - fld_ <= 50 && pts[i - 1][3] - fld_ > 50) gate50 = pts[i][0];
                if (glidePt is null && pts[i][3] - fld_ <= 500 && pts[i - 1][3] - fld_ > 500) glidePt = pts[i - 1];
                // Reaching the 1000 ft crossing ends the walk, so the 50 ft and 500 ft crossings
                // are only found if they come after it in time.
                if (pts[i][3] - fld_ <= 1000 && pts[i - 1][3] - fld_ > 1000) { gate1000 = pts[i - 1][0]; break; }
            }
            // Both gate bounds are relative to touchdown; missing gates fall back to 60 s and 4 s
            // before it.
            double s0 = (gate1000 ?? tEnd - 60) - tEnd;
            double s1 = (gate50 ?? tEnd - 4) - tEnd;
            var b0s = app.Where(r => r[0] >= s0 && r[0] <= s1).Select(r => r[1]).ToList();
            if (b0s.Count >= 5) set("appspread", b0s.Max() - b0s.Min());
            // The first sample in the last two minutes lying between 20 below and 50 above field
            // elevation marks the start of the float.
            var onGround = pts.Where(p => p[0] > tEnd - 120 && p[0] <= tEnd && p[3] - fld_ <= 50 && p[3] - fld_ > -20).ToList();
            if (onGround.Count > 0) set("float", tEnd - onGround[0][0]);
            if (glidePt is not null)
            {
                // Converts NM to feet, so the glide angle compares like units: 500 ft over 9,550
                // ft gives about 3°.
                double dist = Geo.Nm(glidePt[1], glidePt[2], lr.Lat, lr.Lon) * 6076.12;
                if (dist > 1500) set("glide", Math.Atan2(glidePt[3] - fld_, dist) * 180 / Math.PI);
            }
        }
        // ILS — 90 s to 10 s before touchdown, within 1.9 dots of the localiser
        var ils = lr.Ils.Where(r => r.Length >= 4 && r[0] >= -90 && r[0] <= -10 && Math.Abs(r[1]) < 1.9).ToList();
        // Each row scores the larger of |r[1]| and, when r[2] is at least 0.5, |r[3]|; the average
        // needs ten rows.
        if (ils.Count >= 10) set("ilsdots", ils.Average(r => Math.Max(Math.Abs(r[1]), r[2] >= 0.5 ? Math.Abs(r[3]) : 0)));

        // --- centreline & landing point ---
        if (rw is not null)
        {
            var (along, across, length) = LandingScore.AlongAcross(rw, lr.Lat, lr.Lon);
            // Position stats are kept only for touchdowns within 200 ft of the runway ends.
            if (along >= -200 && along <= length + 200)
            {
                set("centre", Math.Abs(across));
                set("along", along);
                set("aim", Math.Abs(along - 1000));          // aiming point = 1000 ft past the threshold
            }
            // Looks up to about two minutes past touchdown for the first sample with index-4 value
            // under 30.
            var post = pts.Where(p => p[0] > tEnd && p[0] <= tEnd + 120 + 2).ToList();
            int stop = post.FindIndex(p => p[4] < 30);
            if (stop >= 0)
            {
                double alongStop = LandingScore.AlongAcross(rw, post[stop][1], post[stop][2]).along;
                // Roll is recorded only when that sample is further along the runway than the
                // touchdown point.
                if (alongStop > along) set("rollft", alongStop - along);
            }
        }
        return x;
    }

    /// <summary>
    /// Best climb or descent rate over any window of at least 60 s, in altitude units per minute,
    /// or null if no window shows movement in that direction.
    /// </summary>
    private static double? Rate(List<double[]> air, bool up)
    {
        double? best = null;
        // j only moves forward, because the rows are sorted, so the scan is linear.
        for (int i = 0, j = 0; i < air.Count; i++)
        {
            while (j < air.Count && air[j][0] - air[i][0] < 60) j++;
            // Once no sample lies 60 s past i, no later i can have one either.
            if (j >= air.Count) break;
            // Climbing 2000 in 60 s gives 2000 per minute; for descent the sign is flipped so the
            // same positive comparison applies.
            double r = (air[j][3] - air[i][3]) / (air[j][0] - air[i][0]) * 60 * (up ? 1 : -1);
            if (r > 0 && (best is null || r > best)) best = r;
        }
        return best;
    }

    /// <summary>Level-off holds (2+ min within ±200 ft, above 3000 ft) at different altitudes, 900 ft apart.</summary>
    private static double? Steps(List<double[]> air)
    {
        // Each group starts at sample i and extends while later samples stay within 200 of i's
        // altitude, not of a running mean.
        var alts = new List<double>();
        for (int i = 0; i < air.Count;)
        {
            int j = i;
            while (j + 1 < air.Count && Math.Abs(air[j + 1][3] - air[i][3]) < 200) j++;
            // A group counts as a hold when it lasts at least 120 s and starts above 3000.
            if (air[j][0] - air[i][0] >= 120 && air[i][3] > 3000) alts.Add(air[i][3]);
            i = j + 1;
        }
        // Counts changes between consecutive holds of at least 900: holds at 5000, 5300 and 6500
        // give one step, and no holds still give 0, so steps is set for any airborne flight.
        int n = 0;
        for (int i = 1; i < alts.Count; i++)
            if (Math.Abs(alts[i] - alts[i - 1]) >= 900) n++;
        return n;
    }

    /// <summary>
    /// Shortest distance (NM) from a fix to an open polyline route.
    /// </summary>
    public static double CrossTrack(IReadOnlyList<double[]> route, double lat, double lon)
    {
        // An empty route returns 0 rather than a distance.
        if (route.Count == 0) return 0;
        // Vertex distances are always candidates, covering fixes beyond the ends of a segment.
        double best = Geo.Nm(lat, lon, route[0][0], route[0][1]);
        for (int i = 1; i < route.Count; i++)
        {
            double lat1 = route[i - 1][0], lon1 = route[i - 1][1], lat2 = route[i][0], lon2 = route[i][1];
            best = Math.Min(best, Geo.Nm(lat, lon, lat2, lon2));
            double d12 = Geo.Nm(lat1, lon1, lat2, lon2);
            // Segments under 0.01 NM are skipped because their bearing is unreliable.
            if (d12 < 0.01) continue;
            // 3440.065 is the Earth's mean radius in NM, turning distance into a central angle.
            double d13 = Geo.Nm(lat1, lon1, lat, lon) / 3440.065;                           // angular distance, radians
            double brg = (Geo.Bearing(lat1, lon1, lat, lon) - Geo.Bearing(lat1, lon1, lat2, lon2)) * Math.PI / 180;
            // A relative bearing beyond 90° puts the fix behind the segment's start, where the
            // start vertex already covers it.
            if (Math.Cos(brg) <= 0) continue;                                               // foot of perpendicular is behind segment start
            // Spherical cross-track angle; the clamp keeps Asin in range against rounding.
            double xt = Math.Asin(Math.Clamp(Math.Sin(d13) * Math.Sin(brg), -1, 1));
            double at = Math.Acos(Math.Clamp(Math.Cos(d13) / Math.Max(1e-12, Math.Cos(xt)), -1, 1)) * 3440.065;
            // The perpendicular counts only if its foot falls before the segment's end.
            if (at <= d12) best = Math.Min(best, Math.Abs(xt) * 3440.065);
        }
        return best;
    }

}
