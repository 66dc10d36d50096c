using System;
using System.Collections.Generic;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

// ── Small value types shared by the ViewModel pull ───────────────────────

/// The widget's own flight times: the kind of leg, block and wheel times, and the
/// distance flown when known.
public sealed record WidgetTimes(
    string Kind,
    DateTime? OffBlocks,
    DateTime? Takeoff,
    DateTime? Landed,
    double? FlownNm = null);

/// The flown path to a destination, with its elevation and the optional plan data
/// (waypoint names, stops, SimBrief top of descent, planned fuel) loaded with it.
public sealed record WidgetRoute(
    string Dest,
    IReadOnlyList<(double Lat, double Lon)> Points,
    int? DestElevFt,
    IReadOnlyList<string>? Names = null,
    IReadOnlyList<string>? Stops = null,
    (double Lat, double Lon)? SimBriefTod = null,
    IReadOnlyList<double>? PlanFuelLb = null,
    double? PlanLandingLb = null,
    DateTime? LoadedAt = null);

/// A projected arrival fuel weight. Carries its basis in the value: whether it came
/// from a SimBrief plan, and the time to go it was projected over.
public sealed record FuelArrival(
    double Lb,
    bool SimBrief,
    double ToGoS = double.NaN);

/// Per-flight memory: edge detection, running maxima, and closing-speed smoothing.
/// Written by <see cref="Note"/> and <see cref="NoteDistance"/>.
public sealed class WidgetMemory
{
    public DateTime LastDistAt { get; set; }
    /// Last distance reading (nm), or NaN.
    public double LastDistNm { get; set; } = double.NaN;

    public void NoteDistance(double nm, DateTime at)
    {
        // A missing distance clears both the reference and the speed, so the next valid reading
        // starts fresh.
        if (!double.IsFinite(nm)) { LastDistNm = double.NaN; ClosingKt = double.NaN; return; }
        var gap = (at - LastDistAt).TotalSeconds;
        // A sample only counts when taken 0.8 to 20 s after the last stored one. Shorter gaps are
        // too noisy to divide by, and longer ones are stale.
        if (double.IsFinite(LastDistNm) && gap >= 0.8 && gap <= 20d)
        {
            var kt = (LastDistNm - nm) / gap * 3600d;
            // Exponential smoothing with weight 0.35. For example, held 200 kt and a new 300 kt
            // sample gives 235 kt.
            ClosingKt = double.IsFinite(ClosingKt) ? ClosingKt + (kt - ClosingKt) * 0.35 : kt;
        }
        else if (gap > 20d || !double.IsFinite(LastDistNm))
        {
            ClosingKt = double.NaN;
        }
        // Readings under 0.8 s apart are dropped without moving the reference point, so a burst of
        // quick updates still measures against an older sample.
        if (gap >= 0.8 || !double.IsFinite(LastDistNm)) { LastDistNm = nm; LastDistAt = at; }
    }

    /// Closing speed in knots (positive toward the fix), or NaN when not yet trustworthy.
    public double ClosingKt { get; set; } = double.NaN;
    /// When this airframe left the ground this flight, or null while on it.
    public DateTime? AirborneSince { get; set; }
    public double MaxFlow { get; set; } = double.NaN;
    public double MaxG { get; set; } = double.NaN;
    public double SystemVolts { get; set; } = double.NaN;
    public int MapBand { get; set; } = -1;
    public int MapSpeedBand { get; set; } = -1;

    public void Note(SimInstruments v)
    {
        // The ground-to-air edge starts the airborne clock and resets MaxG, so only G pulled in
        // this flight counts. The null start state never fires an edge.
        if (_onGround is true && !v.OnGround) { AirborneSince = v.At; MaxG = double.NaN; }
        if (_onGround is false && v.OnGround) AirborneSince = null;
        _onGround = v.OnGround;
        // FF reads 0 on every ground report; a running maximum must not hold those.
        if (!double.IsFinite(v.FuelFlowPph) || v.FuelFlowPph <= 0d) MaxFlow = double.NaN;
        else MaxFlow = double.IsFinite(MaxFlow) ? Math.Max(MaxFlow, v.FuelFlowPph) : v.FuelFlowPph;
        if (!v.OnGround && double.IsFinite(v.G))
            MaxG = double.IsFinite(MaxG) ? Math.Max(MaxG, v.G) : v.G;
        var bus = Math.Max(double.IsFinite(v.BusVolts) ? v.BusVolts : 0d,
            double.IsFinite(v.BatteryVolts) ? v.BatteryVolts : 0d);
        // A dead bus with no battery above 1 V means the electrics are off. Otherwise above 18 V
        // reads as a 28 V system, and a first reading of 1 to 18 V as 14 V. Once set to 28, lower
        // voltage never drops it back to 14.
        if (double.IsFinite(v.BusVolts) && v.BusVolts < 1d && !(v.BatteryVolts > 1d))
            SystemVolts = double.NaN;
        else if (bus > 18d) SystemVolts = 28d;
        else if (bus > 1d && !double.IsFinite(SystemVolts)) SystemVolts = 14d;
    }
    private bool? _onGround;
}
