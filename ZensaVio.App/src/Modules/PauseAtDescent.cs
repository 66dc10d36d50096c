using ZensaVio.Debrief;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// Pauses the sim at the top of descent, the way a pilot would from the
/// checklist, so the descent can be planned with the world standing still.
///
/// Two triggers. When the descent target is deferred and SimBrief's top of
/// descent is known, it pauses there. Otherwise it works TOD out from the
/// wind-corrected descent profile (WidgetCatalog.NmToDescent).
///
/// A TOD well behind the aircraft is never paused on, so there is no pause at
/// takeoff.
public sealed class PauseAtDescent
{
    /// Well clear of anyone wheeling to a gate or burning off at holding speed.
    public const double MinAirborneMin = 10;
    /// Level already, between climb and descent.
    public const double LevelFpm = 500;
    /// Close enough to the top of descent to pause on, and long enough past it
    /// that a late call still pauses.
    public const double WithinNm = 0.5;
    public const double PastNm = 15;
    /// A fix further than this from the spot the last one was taken is a new
    /// aircraft, not the old one moving: drop the airborne clock and try again.
    public const double JumpNm = 50, JumpKt = 700;

    /// Airborne since, on the fixes we've been reading. Reset on landing so the
    /// ten minutes start over at the next takeoff.
    private DateTime? _airborneSince;
    private bool _done;
    private (double Lat, double Lon, DateTime At)? _lastAt;

    public void Reset() { _done = false; _airborneSince = null; }

    /// Whether to pause now, and what to say about where.
    public (bool Asked, string Description) Check(
        SimInstruments? v, WidgetRoute? route, (double Lat, double Lon)? simbriefTod, DateTime now)
    {
        // A reading older than three seconds is stale and is never acted on.
        if (v == null || now - v.At > TimeSpan.FromSeconds(3)) return (false, "");

        // A fix far from the last is a new aircraft, not the old one moving: two
        // flights in a sitting would otherwise share one airborne clock.
        if (double.IsFinite(v.Lat) && double.IsFinite(v.Lon) && _lastAt is { } la &&
            Geo.Nm(la.Lat, la.Lon, v.Lat, v.Lon) > JumpNm + Math.Max(0, (now - la.At).TotalHours) * JumpKt)
            Reset();
        // Only finite fixes are stored, so a NaN position neither counts as a jump nor replaces
        // the last good spot.
        if (double.IsFinite(v.Lat) && double.IsFinite(v.Lon)) _lastAt = (v.Lat, v.Lon, now);

        // Landing rearms the pause, so each flight in a sitting can pause once at its own top of
        // descent.
        if (v.OnGround) { _airborneSince = null; _done = false; return (false, ""); }
        _airborneSince ??= now;
        // _done holds after a pause, so one top of descent is never paused on twice in the air.
        if (_done || route == null || (now - _airborneSince.Value).TotalMinutes < MinAirborneMin)
            return (false, "");

        // Level and airborne: between climb and descent.
        if (!double.IsFinite(v.Vs) || Math.Abs(v.Vs) > LevelFpm ||
            !double.IsFinite(v.Lat) || !double.IsFinite(v.Alt))
            return (false, "");
        var nm = WidgetCatalog.DistanceLeft(route, v.Lat, v.Lon);
        // No description at all when there is no distance to go.
        if (!double.IsFinite(nm)) return (false, "");

        var (topFix, targetNm, _, deferred) = WidgetCatalog.DescentTarget(route, v.Lat, v.Lon);
        if (simbriefTod is { } s)
        {
            // A deferred target pauses on SimBrief's top of descent only.
            if (deferred)
            {
                var tod = WidgetCatalog.DistanceLeft(route, s.Lat, s.Lon);
                // Example: with SimBrief's TOD 120 nm out, it pauses anywhere from 120.5 nm down
                // to 105 nm to go.
                if (double.IsFinite(tod) && nm <= tod + WithinNm && nm >= tod - PastNm)
                {
                    // The deferred branch returns either way, so the computed profile is never
                    // tried when the target is deferred and SimBrief's TOD exists.
                    _done = true;
                    return (true, $"SimBrief's top of descent, {tod:0} nm out");
                }
                return (false, "");
            }
        }

        // Otherwise the computed top of descent.
        var (todNm, gs) = WidgetCatalog.NmToDescent(route, v);
        // No ground speed gives no usable distance to descent, so nothing is paused on.
        if (gs <= 0 || !double.IsFinite(todNm)) return (false, "");

        // Crossing the target and a little past: the tick came a beat late.
        // Long past means a descent this flight didn't fly.
        if (todNm > WithinNm || todNm < -PastNm) return (false, "");

        // Set only when a pause is asked for; a missed window leaves the trigger armed.
        _done = true;
        return (true,
            $"the top of descent for {topFix} worked out on 3 nm a 1,000 ft, {targetNm:0} nm out");
    }
}
