/*
 * Turns a stream of sim reports into flight logs through a four-stage machine (Idle, Taxi,
 * Airborne, Rollout) that Step advances on each position, flight-data and ground report. Every
 * public entry point takes `_gate`, changes the shared state and gathers what must go out (saved
 * flights, a progress snapshot, a bounce or rollout signal) into an `Out`. `Raise` then fires the
 * events after the lock is released. A flight ends through `Finish`, which drops short or
 * ground-only flights, sets the kind, and either saves a copy or parks it as the left-out flight.
 * If the sim link drops or the app restarts mid-flight, the flight waits as a held snapshot until
 * `Step` resumes it or it runs out and is finished where it stood. `Tick` keeps group and
 * challenge details up to date on the active flight and on recently saved group flights.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ZensaVio.Debrief;

/// <summary>
/// Records a flight from what the sim reports: off blocks, take-off, landing and on blocks, the track, and the
/// landing's figures, and hands each finished flight on to be kept.
/// </summary>
public sealed class FlightRecorder
{
    /// <summary>
    /// In Finish, a flight that began in the air takes a destination plan only if the last
    /// looked-up position lies within this many nm of the flight's arrival place.
    /// </summary>
    public const double PlanRadiusNm = 10.0;
    /// <summary>
    /// Seconds a flight is held after the sim link closes; Tick finishes it once this passes
    /// without a resume.
    /// </summary>
    public const double HoldS = 120.0;
    /// <summary>
    /// A snapshot brought back by Restore is held this long. If it is already older than
    /// RestoreMaxAgeS, it is finished at once instead.
    /// </summary>
    public const double RestoreHoldS = 300.0;
    public const double RestoreMaxAgeS = 1800.0;
    /// <summary>
    /// Normal track interval. FineEveryS is used during a fine rollout and for the airborne buffer.
    /// FineWindowS is how much of that buffer is kept for splicing into the track at touchdown.
    /// </summary>
    private const double PointEveryS = 5.0;
    private const double FineEveryS = 1.0;
    private const double FineWindowS = 60.0;
    /// <summary>
    /// Ground contact sooner than this after leaving the ground is not a touchdown, and a lift-off
    /// must last this long before a rollout turns back into flight.
    /// </summary>
    private const double MinAirborneS = 15.0;

    // Bouncing resolves within a dozen seconds of touchdown.
    private const double BounceWindowS = 12.0;

    /// <summary>
    /// If the lift-off came within BounceWindowS of touchdown, the aircraft must stay up this long
    /// before it counts as a touch and go rather than a bounce.
    /// </summary>
    private const double TouchAndGoS = 60.0;

    // Below this on the ground a rollout counts as slowed to taxi speed.
    public const double RolloutTaxiKt = 30.0;

    // The longest a rollout is recorded finely after touchdown.
    public const double RolloutMaxS = 120.0;

    /// <summary>
    /// Slow below RolloutTaxiKt for this many seconds, or turned more than RolloutTurnOffDeg off
    /// the touchdown heading below 60 kt, ends the fine rollout.
    /// </summary>
    public const double RolloutSlowS = 5.0;
    public const double RolloutTurnOffDeg = 45.0;

    // Stood still this long after landing, the aircraft is on blocks.
    private const double OnBlocksStillS = 60.0;

    /// <summary>
    /// In Taxi, moving again after standing still this long drops the flight and starts a new one
    /// with a fresh off-blocks time.
    /// </summary>
    private const double RestartTaxiS = 1800.0;
    /// <summary>
    /// Progress snapshots go out at most this often unless `_snapDue` forces one.
    /// </summary>
    private const double SnapEveryS = 120.0;
    /// <summary>
    /// Slew test in Position: a jump larger than 30 nm plus the distance covered at 32 times the
    /// speed over the gap, with the gap clamped to 1 to 30 s, ends the flight. At 250 kt and a 30 s
    /// gap, the limit is 30 + 250*32*30/3600 ≈ 96.7 nm.
    /// </summary>
    private const double SlewFloorNm = 30.0;
    private const double MaxSimRate = 32.0;
    private const double SlewGapCapS = 30.0;
    /// <summary>
    /// CanResume allows SlewFloorNm plus this much per minute away, so after 6 minutes the aircraft
    /// may be up to 90 nm from where it was.
    /// </summary>
    private const double ResumeNmPerMin = 10.0;
    /// <summary>
    /// When the track passes this count, Point keeps only the even-indexed points, halving it.
    /// </summary>
    private const int MaxPoints = 20000;
    /// <summary>
    /// Fuel rise that counts as a refuel: in Taxi it is compared against the stood-still baseline,
    /// and after landing the larger of this and 1% of fuel is used.
    /// </summary>
    private const double RefuelLb = 20.0;
    /// <summary>
    /// Largest heading difference, in degrees, for a plan's destination runway to be credited to a
    /// landing.
    /// </summary>
    private const double PlanRunwayAgreesDeg = 60.0;
    /// <summary>
    /// After the pilot is back in the aircraft, a ground report within this many seconds is read as
    /// the sim loading a new flight.
    /// </summary>
    public const double ReturnJudgeS = 15.0;
    /// <summary>
    /// A landed flight whose time from take-off (or start) to landing is shorter than this is not
    /// kept.
    /// </summary>
    public const double MinKeptAirborneS = 60.0;

    /// <summary>
    /// Gives the current group; Tick calls it outside the lock.
    /// </summary>
    private readonly Func<RecorderGroup> _group;
    /// <summary>
    /// Looks up a plan departing from, and optionally arriving at, a position. `_planTo` may be
    /// null, and NotePlan ignores the null it then yields.
    /// </summary>
    private readonly Func<double, double, PlanSnapshot> _planFrom;
    private readonly Func<double, double, PlanSnapshot> _planTo;
    /// <summary>
    /// Called with a position and 3, returning the place to use as the current airport, or null.
    /// </summary>
    private readonly Func<double, double, double, Place> _nearest;
    private readonly Action<string, string> _log;

    /// <summary>
    /// `_stage` is Idle whenever `_f` is null, because Reset sets both together.
    /// </summary>
    private Stage _stage;
    private FlightLog _f;
    private bool _connected;
    /// <summary>
    /// True when AircraftType came from the sim rather than from a plan; a sim type then stops
    /// later changes in Aircraft and AircraftType.
    /// </summary>
    private bool _typeFromSim;
    /// <summary>
    /// Step does nothing until both a position and flight data have arrived since the last connect.
    /// </summary>
    private bool _havePos;
    private bool _haveFlight;
    private double _lat;
    private double _lon;
    private double _alt;
    private double _hdg;
    private double _kias;
    private DateTime _posAt;
    private double _vs;
    private double _gs;
    /// <summary>
    /// Latest surface, visibility and sim time; attached to a landing only if reported within 10 s
    /// of touchdown.
    /// </summary>
    private (DateTime At, int Surface, double VisibilityM, DateTime? SimUtc)? _cond;
    /// <summary>
    /// When ground speed fell below 1 kt. Taxi uses it for the half-hour restart and Rollout uses
    /// it for on blocks.
    /// </summary>
    private DateTime? _stoppedSince;
    /// <summary>
    /// Lets the after-landing refuel be logged once per touchdown; TouchDown clears it.
    /// </summary>
    private bool _fuelRiseSaid;
    private DateTime _airborneSince;
    /// <summary>
    /// Set when the pilot leaves the aircraft while airborne. `_returnedAt` marks their return and
    /// opens the ReturnJudgeS window read by Settling.
    /// </summary>
    private bool _awayAirborne;
    private DateTime _returnedAt;
    private DateTime? _touchdownAt;
    private int _bounces;
    private bool _rollingFine;
    private DateTime? _slowSince;
    /// <summary>
    /// A flight waiting for the sim to come back (link drop or Restore); `Until` is when it gets
    /// finished as it stood.
    /// </summary>
    private RecordingSnapshot _held;
    /// <summary>
    /// `_snapDue` forces the next Progressed to emit a snapshot. `_snapOnDisk` records that one was
    /// emitted, so Progressed later sends a single clear.
    /// </summary>
    private bool _snapDue;
    private bool _snapOnDisk;
    /// <summary>
    /// Last saved group flight. While idle, Tick keeps merging group results into it for 3 hours as
    /// long as the group code matches.
    /// </summary>
    private FlightLog _kept;
    private DateTime _keptAt;
    /// <summary>
    /// A finished flight with no plan, no group and RecordEverything off, waiting for KeepLeftOut
    /// or DropLeftOut. `_leftOutChanged` makes Raise fire LeftOutChanged.
    /// </summary>
    private FlightLog _leftOut;
    private DateTime _leftOutAt;
    private bool _leftOutChanged;
    /// <summary>
    /// Cache filled by LookAround: the position and time of the last lookup with its nearest place
    /// and the from and to plans.
    /// </summary>
    private (double Lat, double Lon, DateTime At, Place Near, PlanSnapshot From, PlanSnapshot To) _look;
    /// <summary>
    /// Group as read at the last Tick; NoteGroup and MergePilots work from this value.
    /// </summary>
    private RecorderGroup _groupNow;

    /// <summary>
    /// When set, a flight with neither plan nor group is kept with kind "own" instead of being left
    /// out.
    /// </summary>
    public volatile bool RecordEverything;

    /// <summary>
    /// Cache for FlownSoFar: which flight and landing time were summed, how many track points, and
    /// the distance so far.
    /// </summary>
    private FlightLog _flownOf;
    private DateTime? _flownLanded;
    private int _flownAt;
    private double _flownNm;

    /// <summary>
    /// Raised only from Raise, after `_gate` is released.
    /// </summary>
    public event Action<FlightLog> Saved;
    public event Action<RecordingSnapshot> Progress;
    public event Action<string> Notice;
    public event Action LeftOutChanged;
    public event Action<int> Bounced;
    public event Action RolledOut;

    /// <summary>
    /// Guards all mutable state below and above; event handlers run outside it.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Pilot notes queued under the lock and handed to Notice by Raise.
    /// </summary>
    private readonly List<string> _notices = new List<string>();
    private string _sim = "";
    private string _title = "";
    private string _atcId = "";
    private string _type = "";
    /// <summary>
    /// NaN means not reported; Finite turns it into null when stored on the flight.
    /// </summary>
    private double _fuel = double.NaN;
    private double _windDir = double.NaN;
    private double _windKt = double.NaN;
    private double _weight = double.NaN;
    /// <summary>
    /// Starts true so an aircraft first seen parked does not count as airborne.
    /// </summary>
    private bool _onGround = true;
    /// <summary>
    /// Vertical speeds from the last 30 s; Landed takes the 20 s before touchdown from here.
    /// </summary>
    private readonly Queue<(DateTime At, double Vs)> _recentVs = new Queue<(DateTime At, double Vs)>();
    /// <summary>
    /// MinValue makes the first Point of a flight pass the interval check.
    /// </summary>
    private DateTime _lastPoint = DateTime.MinValue;
    /// <summary>
    /// One-second airborne points from the last FineWindowS; SpliceFine moves them into the track
    /// at touchdown.
    /// </summary>
    private readonly Queue<double[]> _fine = new Queue<double[]>();
    /// <summary>
    /// Approach samples kept for 75 s; Landed uses those from 60 s before touchdown up to half a
    /// second after.
    /// </summary>
    private readonly Queue<(DateTime At, double Kias, bool GearDown, double Flaps, double BankDeg, double TrackTrue, bool FixedGear)> _appr =
        new Queue<(DateTime At, double Kias, bool GearDown, double Flaps, double BankDeg, double TrackTrue, bool FixedGear)>();
    /// <summary>
    /// ILS samples kept for 160 s; Landed uses those within 150 s before touchdown.
    /// </summary>
    private readonly Queue<(DateTime At, double Cdi, bool Gs, double Gsi, double Angle)> _ils =
        new Queue<(DateTime At, double Cdi, bool Gs, double Gsi, double Angle)>();
    private DateTime _lastFine = DateTime.MinValue;
    /// <summary>
    /// Fuel when the aircraft stopped after landing, used as the on-blocks fuel.
    /// </summary>
    private double _stoppedFuel = double.NaN;
    /// <summary>
    /// Fuel baseline while stood still in Taxi; NaN means no baseline.
    /// </summary>
    private double _refuelFrom = double.NaN;
    private double _touchdownHdg = double.NaN;
    private DateTime _lastSnap = DateTime.MinValue;
    /// <summary>
    /// Saved flights with a group challenge. Tick keeps updating their challenge for 3 hours while
    /// the group code matches.
    /// </summary>
    private readonly List<(FlightLog Flight, DateTime At)> _keptLegs = new List<(FlightLog Flight, DateTime At)>();

    /// <summary>
    /// Default options, used for deep copies and for comparing challenges by their JSON.
    /// </summary>
    private static readonly JsonSerializerOptions CopyJson = new JsonSerializerOptions();

    /// <summary>
    /// `planTo` is optional; without it, flights that began in the air never get a destination
    /// plan.
    /// </summary>
    public FlightRecorder(Func<RecorderGroup> group, Func<double, double, PlanSnapshot> planFrom, Func<double, double, double, Place> nearest,
        Action<string, string> log, Func<double, double, PlanSnapshot> planTo = null)
    {
        _group = group;
        _planFrom = planFrom;
        _planTo = planTo;
        _nearest = nearest;
        _log = log;
    }

    /// <summary>
    /// Returns the departure and destination codes of the left-out flight and when it landed (or
    /// ended), or null if there is none.
    /// </summary>
    public (string From, string To, DateTime At)? LeftOut()
    {
        lock (_gate)
        {
            var f = _leftOut;
            if (f == null) return null;
            return (f.From.Icao, f.To.Icao, _leftOutAt);
        }
    }

    /// <summary>
    /// Takes the left-out flight under the lock, then saves it as "own" through Raise outside the
    /// lock. Raise also fires LeftOutChanged.
    /// </summary>
    public bool KeepLeftOut()
    {
        FlightLog f;
        lock (_gate)
        {
            f = _leftOut;
            _leftOut = null;
            if (f != null) _leftOutChanged = true;
        }
        if (f == null) return false;
        f.Kind = "own";
        _log("info", $"the flight from {(f.From.Icao.Length > 0 ? f.From.Icao : "an unknown airport")} that was left out is kept after all ({f.Track.Count} points)");
        var o = new Out();
        o.Saves.Add(f);
        Raise(o);
        return true;
    }

    /// <summary>
    /// Discards the left-out flight; the empty Out passed to Raise only carries the LeftOutChanged
    /// signal and any notices.
    /// </summary>
    public void DropLeftOut()
    {
        lock (_gate)
        {
            if (_leftOut == null) return;
            _leftOut = null;
            _leftOutChanged = true;
        }
        _log("info", "the flight that was left out is forgotten");
        Raise(new Out());
    }

    /// <summary>
    /// Runs the place and plan lookups outside the lock. It skips them when the last lookup was
    /// under 5 s ago and under 0.5 nm away, so frequent position reports do not repeat them.
    /// </summary>
    private void LookAround(double lat, double lon, DateTime now)
    {
        (double Lat, double Lon, DateTime At, Place Near, PlanSnapshot From, PlanSnapshot To) last;
        lock (_gate) last = _look;
        if (last.At != default && (now - last.At).TotalSeconds < 5 && Geo.Nm(last.Lat, last.Lon, lat, lon) < 0.5) return;
        var near = _nearest(lat, lon, 3);
        var from = _planFrom(lat, lon);
        var to = _planTo?.Invoke(lat, lon);
        lock (_gate) _look = (lat, lon, now, near, from, to);
    }

    /// <summary>
    /// Returns a new Place copied from the cached nearest place, so edits to a flight's From or To
    /// leave the cache unchanged. Callers already hold `_gate`.
    /// </summary>
    private Place NearHere
    {
        get
        {
            var p = _look.Near;
            if (p == null) return null;
            return new Place { Icao = p.Icao, Name = p.Name, Lat = p.Lat, Lon = p.Lon };
        }
    }

    /// <summary>
    /// Reports the active flight, or the held one when none is active; the held flag is true only
    /// in that second case.
    /// </summary>
    public RecorderStatus Status()
    {
        lock (_gate)
        {
            var stage = _f == null
                ? "idle"
                : _stage switch
                {
                    Stage.Taxi => "taxi",
                    Stage.Airborne => "airborne",
                    Stage.Rollout => "landed",
                    _ => "idle",
                };
            var f = _f ?? _held?.Flight;
            // Prefers the place where the aircraft landed, then the plan's destination.
            var to = f == null ? "" : f.To.Icao.Length > 0 ? f.To.Icao : f.Plan?.Destination.Icao ?? "";
            int? airborneS = null;
            if (f?.Takeoff is DateTime takeoff)
                airborneS = (int)Math.Max(0, ((f.Landed ?? (_havePos ? _posAt : takeoff)) - takeoff).TotalSeconds);
            var fpm = f?.Landing?.Fpm;
            return new RecorderStatus(
                _connected,
                stage,
                f == null ? "" : KindNow(f),
                f?.From.Icao ?? "",
                f?.Start,
                _f == null && _held != null,
                f?.OffBlocks,
                f?.Takeoff,
                f?.Landed,
                f?.Plan != null,
                FlownSoFar(f),
                to,
                airborneS,
                f?.AircraftType ?? "",
                fpm is double v ? Math.Round(v) : (double?)null);
        }
    }

    /// <summary>
    /// Sums the distance between track points from take-off to landing, a little at a time. The
    /// cache resets when the flight, its landing time or a shrinking track count (from halving)
    /// shows the earlier sum no longer fits.
    /// </summary>
    private double? FlownSoFar(FlightLog f)
    {
        if (f?.Takeoff is not DateTime takeoff) return null;
        if (!ReferenceEquals(f, _flownOf) || f.Landed != _flownLanded || f.Track.Count < _flownAt)
        {
            _flownOf = f;
            _flownLanded = f.Landed;
            _flownAt = 0;
            _flownNm = 0;
        }
        var from = (takeoff - f.Start).TotalSeconds;
        var to = f.Landed is DateTime landed ? (landed - f.Start).TotalSeconds : double.MaxValue;
        // Starting at the cached count pairs the last point already summed with the first new one,
        // so no segment is counted twice.
        for (var i = Math.Max(1, _flownAt); i < f.Track.Count; i++)
        {
            var a = f.Track[i - 1];
            var b = f.Track[i];
            // A one-second margin keeps the points stamped right at take-off and touchdown, and
            // points too short for a position are skipped.
            if (a.Length >= 3 && b.Length >= 3 && a[0] >= from - 1 && b[0] <= to + 1)
                _flownNm += Geo.Nm(a[1], a[2], b[1], b[2]);
        }
        _flownAt = Math.Max(_flownAt, f.Track.Count);
        return _flownNm;
    }

    /// <summary>
    /// A drop during a flight moves it into `_held` for HoldS after finishing any older held
    /// flight. Either way the position and flight-data flags are cleared, so Step waits for fresh
    /// data after a reconnect.
    /// </summary>
    public void Connected(bool connected, string sim, DateTime now)
    {
        var o = new Out();
        lock (_gate)
        {
            if (!connected && _f != null)
            {
                if (_held != null) FinishHeld(o);
                _held = Capture(HoldS, now, "the sim link closed");
                _log("info", $"the sim link dropped during a flight; holding it for {HoldS / 60:0} minutes");
                Reset();
                _snapDue = true;
            }
            _connected = connected;
            if (connected) _sim = sim;
            _havePos = _haveFlight = false;
            _recentVs.Clear();
            Progressed(now, o);
        }
        Raise(o);
    }

    public void Position(double lat, double lon, double altFt, double hdgTrue, double kias, DateTime now)
    {
        // Non-finite positions and the exact point (0, 0) are ignored.
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || (lat == 0 && lon == 0)) return;
        LookAround(lat, lon, now);
        var o = new Out();
        lock (_gate)
        {
            if (_havePos && _f != null)
            {
                // A jump beyond the slew limit ends the flight before the new position is stored.
                // Idle then sees the aircraft at its new place on the next Step.
                var gapS = Math.Clamp((now - _posAt).TotalSeconds, 1, SlewGapCapS);
                var kt = Math.Max(_gs, double.IsFinite(kias) ? kias : 0);
                if (Geo.Nm(_lat, _lon, lat, lon) > SlewFloorNm + kt * MaxSimRate * gapS / 3600)
                    Finish(now, "the aircraft was moved", o.Saves);
            }
            _lat = lat;
            _lon = lon;
            _alt = altFt;
            _hdg = hdgTrue;
            _kias = kias;
            _posAt = now;
            _havePos = true;
            Step(now, o);
            Progressed(now, o);
        }
        Raise(o);
    }

    /// <summary>
    /// Non-finite vertical speed or ground speed is stored as 0.
    /// </summary>
    public void Flight(double vsFpm, double gsKt, double fuelLb, double windDir, double windKt, bool onGround, DateTime now, double weightLb = double.NaN)
    {
        var o = new Out();
        lock (_gate)
        {
            _vs = double.IsFinite(vsFpm) ? vsFpm : 0;
            _gs = double.IsFinite(gsKt) ? gsKt : 0;
            // Runs before `_fuel` is overwritten, because it compares the new reading with the
            // previous one and may lower it.
            NoteFuel(ref fuelLb, ref weightLb);
            _fuel = fuelLb;
            _windDir = windDir;
            _windKt = windKt;
            _weight = weightLb;
            // Judged before `_onGround` changes, so Finish can see the return happened while the
            // flight was still airborne.
            JudgeReturn(onGround, now, o);
            // Only the first report after a connect seeds the ground state; after that Ground and
            // JudgeReturn change it.
            if (!_haveFlight) _onGround = onGround;
            _haveFlight = true;
            _recentVs.Enqueue((now, _vs));
            while (_recentVs.Count > 0 && (now - _recentVs.Peek().At).TotalSeconds > 30)
                _recentVs.Dequeue();
            Step(now, o);
            Progressed(now, o);
        }
        Raise(o);
    }

    /// <summary>
    /// After landing, fuel and weight are clamped to their previous readings so the landing figures
    /// stay put. While stood still in Taxi, a rise of RefuelLb or more over a falling baseline is
    /// added to the off-blocks fuel: a baseline of 1000 lb and a reading of 1050 lb turn 1200 lb
    /// off blocks into 1250.
    /// </summary>
    private void NoteFuel(ref double fuelLb, ref double weightLb)
    {
        if (_f == null || !double.IsFinite(fuelLb)) return;
        if (_stage == Stage.Rollout)
        {
            if (!double.IsFinite(_fuel)) return;
            // With 5000 lb aboard the threshold is max(20, 50) = 50 lb.
            if (fuelLb > _fuel + Math.Max(RefuelLb, _fuel * 0.01) && !_fuelRiseSaid)
            {
                _fuelRiseSaid = true;
                _log("info", $"the tanks went up {fuelLb - _fuel:0} lb after landing; the fuel at landing is kept");
            }
            fuelLb = Math.Min(fuelLb, _fuel);
            if (double.IsFinite(weightLb) && double.IsFinite(_weight))
                weightLb = Math.Min(weightLb, _weight);
            return;
        }
        // Moving, or any stage but Taxi, clears the baseline, so only fuel added while stopped
        // counts.
        if (_stage != Stage.Taxi || _gs >= 1)
        {
            _refuelFrom = double.NaN;
            return;
        }
        // A falling reading lowers the baseline, so burn before a refuel is not mistaken for part
        // of it.
        if (!double.IsFinite(_refuelFrom) || fuelLb < _refuelFrom)
        {
            _refuelFrom = fuelLb;
            return;
        }
        var rise = fuelLb - _refuelFrom;
        if (rise < RefuelLb || _f.FuelOffBlocksLb is not double offBlocks) return;
        _f.FuelOffBlocksLb = Math.Round(offBlocks + rise);
        _refuelFrom = fuelLb;
        _log("info", $"the tanks went up {rise:0} lb while stood still before take-off; counted as a refuel");
    }

    /// <summary>
    /// Buffers speed, gear, flaps, bank and track for the landing record; samples older than 75 s
    /// are dropped.
    /// </summary>
    public void Approach(double kias, bool gearDown, double flaps, double bankDeg, double trackTrue, DateTime now, bool fixedGear = false)
    {
        lock (_gate)
        {
            _appr.Enqueue((now, kias, gearDown, flaps, bankDeg, trackTrue, fixedGear));
            while (_appr.Count > 0 && (now - _appr.Peek().At).TotalSeconds > 75)
                _appr.Dequeue();
        }
    }

    /// <summary>
    /// Buffers ILS needle deviations and angle for the landing record; samples older than 160 s are
    /// dropped.
    /// </summary>
    public void ApproachIls(double cdiDots, bool gs, double gsiDots, double angle, DateTime now)
    {
        lock (_gate)
        {
            _ils.Enqueue((now, cdiDots, gs, gsiDots, angle));
            while (_ils.Count > 0 && (now - _ils.Peek().At).TotalSeconds > 160)
                _ils.Dequeue();
        }
    }

    /// <summary>
    /// If a landing was recorded within 10 s, the conditions go onto it now; otherwise Landed
    /// applies them when it builds the record.
    /// </summary>
    public void Conditions(int surface, double visibilityM, DateTime? simUtc, DateTime now)
    {
        lock (_gate)
        {
            _cond = (now, surface, visibilityM, simUtc);
            var landing = _f?.Landing;
            if (landing != null && Math.Abs((now - landing.At).TotalSeconds) <= 10)
                ApplyConditions(landing);
        }
    }

    private void ApplyConditions(LandingRecord landing)
    {
        // Only conditions reported within 10 s of touchdown apply. A negative surface is stored as
        // null.
        if (_cond is not { } c || Math.Abs((c.At - landing.At).TotalSeconds) > 10) return;
        landing.Surface = c.Surface < 0 ? null : c.Surface;
        landing.VisibilityM = Finite(c.VisibilityM, 0);
        landing.SimUtc = c.SimUtc;
        _snapDue = true;
    }

    /// <summary>
    /// Leaving while airborne sets `_awayAirborne`, so later ground reports are judged by
    /// JudgeReturn rather than taken as a touchdown. Leaving after a landing during which the
    /// aircraft has stopped ends the flight.
    /// </summary>
    public void Presence(bool inAircraft, DateTime now)
    {
        var o = new Out();
        lock (_gate)
        {
            if (!inAircraft)
            {
                _awayAirborne = _f != null && _stage == Stage.Airborne;
                _returnedAt = default;
                if (_f != null && _stage == Stage.Rollout && _f.Landed.HasValue && _stoppedSince.HasValue)
                {
                    Finish(now, null, o.Saves);
                    Progressed(now, o);
                }
            }
            else
            {
                _returnedAt = now;
            }
        }
        Raise(o);
    }

    /// <summary>
    /// True for ReturnJudgeS after the pilot came back into the aircraft.
    /// </summary>
    private bool Settling(DateTime now)
    {
        if (_returnedAt != default) return (now - _returnedAt).TotalSeconds < ReturnJudgeS;
        return false;
    }

    /// <summary>
    /// A ground report within the window after returning from an airborne absence means the sim has
    /// put the aircraft on the ground for a new flight, so the current one is finished. Once the
    /// window passes without that, the absence is forgotten.
    /// </summary>
    private void JudgeReturn(bool onGround, DateTime now, Out o)
    {
        if (!_awayAirborne || _returnedAt == default) return;
        if (_f == null || _stage != Stage.Airborne)
        {
            _awayAirborne = false;
            return;
        }
        if (onGround && Settling(now))
        {
            _awayAirborne = false;
            _onGround = true;
            Finish(now, "the sim's menus, then a new flight on the ground", o.Saves);
            return;
        }
        if (!Settling(now)) _awayAirborne = false;
    }

    /// <summary>
    /// Handles ground-state changes. Lift-off in Taxi is the take-off. Contact in Airborne is a
    /// touchdown only after MinAirborneS and while the pilot is not away. A short hop during
    /// Rollout is a bounce.
    /// </summary>
    public void Ground(bool onGround, DateTime now)
    {
        var o = new Out();
        lock (_gate)
        {
            JudgeReturn(onGround, now, o);
            var was = _onGround;
            _onGround = onGround;
            // No change or no flight: Step runs as usual.
            if (_f == null || was == onGround)
            {
                Step(now, o);
            }
            else if (!onGround)
            {
                // Also starts the clock that Rollout and the bounce test use for a lift-off after
                // touchdown.
                _airborneSince = now;
                if (_stage == Stage.Taxi) TakeOff(now);
            }
            else if (_stage == Stage.Airborne && !_awayAirborne && (now - _airborneSince).TotalSeconds >= MinAirborneS)
            {
                TouchDown(now);
            }
            else if (_stage == Stage.Rollout && _touchdownAt is DateTime touchdown
                     && ((_airborneSince - touchdown).TotalSeconds <= BounceWindowS || (now - _airborneSince).TotalSeconds < MinAirborneS))
            {
                // A bounce is a lift-off within 12 s of touchdown, or one lasting under
                // MinAirborneS. Touchdown at 0 s, lift-off at 4 s and contact at 6 s counts one.
                _bounces++;
                if (_f.Landing != null) _f.Landing.Bounces = _bounces;
                o.Bounced = _bounces;
            }
            Progressed(now, o);
        }
        Raise(o);
    }

    /// <summary>
    /// Returns a copy of the flight while in Rollout with a landing record, otherwise null.
    /// </summary>
    public FlightLog LandingNow()
    {
        lock (_gate)
        {
            var f = _f;
            return f != null && f.Landing != null && _stage == Stage.Rollout ? Copy(f) : null;
        }
    }

    /// <summary>
    /// Moves an airborne flight to Rollout if needed, then removes the landing record while keeping
    /// the landed time and stage. The landing event's text is replaced with the given reason.
    /// </summary>
    public void NotALanding(string why, DateTime now)
    {
        lock (_gate)
        {
            if (_f == null || _awayAirborne) return;
            if (_stage == Stage.Airborne) TouchDown(now);
            if (_stage != Stage.Rollout) return;
            _f.Landing = null;
            var last = _f.Events.LastOrDefault(e => e.Kind == "landing");
            if (last != null) last.Text = why;
        }
    }

    /// <summary>
    /// Builds the landing record from the sim's touchdown figures plus the buffered series. The
    /// nearest-place lookup runs before the lock is taken.
    /// </summary>
    public void Landed(double fpm, double g, double kias, double lat, double lon, DateTime now, double pitchDeg = double.NaN)
    {
        var o = new Out();
        var here = _nearest(lat, lon, 3);
        lock (_gate)
        {
            if (_f == null || _awayAirborne) return;
            if (_stage == Stage.Airborne) TouchDown(now);
            if (_stage != Stage.Rollout) return;
            // All series are stamped in seconds relative to this time, negative before touchdown.
            var at = _touchdownAt ?? now;
            var landing = new LandingRecord
            {
                At = at,
                Fpm = !double.IsFinite(fpm) || Math.Round(fpm) == 0 ? null : Math.Round(fpm),
                G = double.IsFinite(g) ? Math.Round(g, 2) : null,
                Kias = double.IsFinite(kias) ? Math.Round(kias) : null,
                Lat = lat,
                Lon = lon,
                Icao = here?.Icao ?? "",
                HeadingTrue = Math.Round(_hdg),
                WindDir = Finite(_windDir, 0),
                WindKt = Finite(_windKt, 0),
                Bounces = _bounces,
                PitchDeg = Finite(pitchDeg, 1),
            };
            var plan = _f.Plan;
            // The plan's destination runway is credited only when the landing place matches the
            // plan's destination and the heading agrees with that runway.
            if (plan != null && plan.Destination.Icao.Length > 0 && plan.Destination.Icao == landing.Icao
                && PlanRunwayAgrees(plan.DestinationRunway, plan.DestinationRunwayHeading, _hdg))
                landing.Runway = plan.DestinationRunway;

            // Stores rows of [seconds before touchdown, descent rate] with the sign flipped so
            // descent is positive: −600 fpm 3 s before gives [−3, 600]. The touchdown rate closes
            // the series at 0.
            foreach (var (vsAt, vs) in _recentVs)
            {
                var dt = (vsAt - at).TotalSeconds;
                if (dt >= -20 && dt < 0)
                    landing.Vs.Add(new[] { Math.Round(dt), Math.Round(-vs) });
            }
            if (landing.Fpm is double touchdownFpm)
                landing.Vs.Add(new[] { 0, touchdownFpm });

            // Rows are [dt, kias, gear down 1/0, flaps, bank, fixed gear 1/0]. Samples with
            // non-finite speed are skipped.
            foreach (var a in _appr)
            {
                var dt = (a.At - at).TotalSeconds;
                if (dt >= -60 && dt <= 0.5 && double.IsFinite(a.Kias))
                    landing.Approach.Add(new[]
                    {
                        Math.Round(dt),
                        Math.Round(a.Kias),
                        a.GearDown ? 1 : 0,
                        double.IsFinite(a.Flaps) ? Math.Round(a.Flaps) : 0,
                        Math.Round(a.BankDeg, 1),
                        a.FixedGear ? 1 : 0,
                    });
            }

            // Rows are [dt, cdi, glideslope 1/0, glideslope deviation or 0 when there is none].
            foreach (var i in _ils)
            {
                var dt = (i.At - at).TotalSeconds;
                if (dt >= -150 && dt <= 0.5 && double.IsFinite(i.Cdi))
                    landing.Ils.Add(new[]
                    {
                        Math.Round(dt),
                        Math.Round(i.Cdi, 2),
                        i.Gs ? 1 : 0,
                        i.Gs && double.IsFinite(i.Gsi) ? Math.Round(i.Gsi, 2) : 0,
                    });
            }

            // Takes the middle of the sorted angles; with four values it takes index 2, the upper
            // middle.
            var angles = _ils
                .Where(i =>
                {
                    if (!double.IsFinite(i.Angle)) return false;
                    var dt = (i.At - at).TotalSeconds;
                    return dt >= -150 && dt <= 0.5;
                })
                .Select(i => i.Angle)
                .OrderBy(a => a)
                .ToList();
            if (angles.Count > 0)
                landing.IlsAngle = Math.Round(angles[angles.Count / 2], 2);

            ApplyConditions(landing);

            // Bank and track come from the approach sample nearest touchdown within 3 s. A default
            // tuple (At unset) means none was found.
            var closest = _appr
                .Where(a => Math.Abs((a.At - at).TotalSeconds) <= 3)
                .OrderBy(a => Math.Abs((a.At - at).TotalSeconds))
                .FirstOrDefault();
            if (closest.At != default)
            {
                if (double.IsFinite(closest.BankDeg)) landing.BankDeg = Math.Round(closest.BankDeg, 1);
                if (double.IsFinite(closest.TrackTrue)) landing.TrackTrue = Math.Round(closest.TrackTrue);
            }

            _f.Landing = landing;
            if (here != null) _f.To = here;
            // Rewrites the landing event with the place and rate now known.
            var last = _f.Events.LastOrDefault(e => e.Kind == "landing");
            if (last != null)
                last.Text = "Landed"
                            + (landing.Icao.Length > 0 ? " at " + landing.Icao : "")
                            + (landing.Fpm is double shown ? $" · {shown:0} fpm" : "");
            _snapDue = true;
            Progressed(now, o);
        }
        Raise(o);
    }

    /// <summary>
    /// Title and registration fill the flight only when empty. If a title arrives while the type
    /// still equals the plan's type and did not come from the sim, the type is cleared.
    /// </summary>
    public void Aircraft(string title, string atcId)
    {
        lock (_gate)
        {
            _title = title?.Trim() ?? "";
            _atcId = atcId?.Trim() ?? "";
            if (_f != null && _f.AircraftTitle.Length == 0)
            {
                _f.AircraftTitle = _title;
                if (_title.Length > 0 && !_typeFromSim && _f.Plan != null && _f.AircraftType.Length > 0
                    && string.Equals(_f.AircraftType, _f.Plan.AircraftType, StringComparison.OrdinalIgnoreCase))
                    _f.AircraftType = "";
            }
            if (_f != null && _f.Reg.Length == 0) _f.Reg = _atcId;
        }
    }

    /// <summary>
    /// Only the first non-empty sim type sets the flight's type; later types are stored for the
    /// next flight.
    /// </summary>
    public void AircraftType(string type)
    {
        lock (_gate)
        {
            _type = type?.Trim().ToUpperInvariant() ?? "";
            if (_f != null && _type.Length > 0 && !_typeFromSim)
            {
                _f.AircraftType = _type;
                _typeFromSim = true;
            }
        }
    }

    /// <summary>
    /// Adds each visited name once per flight, and none while taxiing.
    /// </summary>
    public void Visited(string name, DateTime now)
    {
        lock (_gate)
        {
            if (_f == null || _stage == Stage.Taxi || _f.Visited.Contains(name)) return;
            _f.Visited.Add(name);
            _f.Events.Add(new FlightEvent { At = now, Kind = "visited", Text = "Visited " + name, AltFt = Math.Round(_alt) });
        }
    }

    /// <summary>
    /// Control characters are removed and the text is trimmed and cut to 60 characters. Returns
    /// false when nothing is left or no flight is active.
    /// </summary>
    public bool Mark(string text, DateTime now)
    {
        text = new string((text ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (text.Length == 0) return false;
        if (text.Length > 60) text = text.Substring(0, 60).Trim();
        lock (_gate)
        {
            if (_f == null) return false;
            _f.Events.Add(new FlightEvent
            {
                At = now,
                Kind = "mark",
                Text = text,
                AltFt = double.IsFinite(_alt) ? Math.Round(_alt) : null,
            });
            return true;
        }
    }

    /// <summary>
    /// Reads the group outside the lock. A held flight whose time is up is finished. Group details
    /// merge into the active flight, or while idle into the last saved group flight, until the code
    /// changes or 3 hours pass.
    /// </summary>
    public void Tick(DateTime now)
    {
        var o = new Out();
        var group = _group();
        lock (_gate)
        {
            _groupNow = group;
            if (_held != null && now > _held.Until) FinishHeld(o);
            if (_f != null)
            {
                NoteGroup(_f, now);
            }
            else
            {
                var keptGroup = _kept?.Group;
                if (keptGroup != null)
                {
                    var g = _groupNow;
                    if (g is null || g.Code != keptGroup.Code || (now - _keptAt).TotalHours > 3)
                        _kept = null;
                    else if (MergePilots(_kept, g))
                        o.Saves.Add(Copy(_kept));
                }
            }
            // Drops challenge legs whose group is gone, changed or more than 3 hours old.
            _keptLegs.RemoveAll(k =>
            {
                var g = _groupNow;
                return g is null || k.Flight.Group == null || g.Code != k.Flight.Group.Code || (now - k.At).TotalHours > 3;
            });
            foreach (var (leg, _) in _keptLegs)
            {
                // While no flight is active, the leg held in `_kept` is left to the MergePilots
                // branch above, so it is not saved twice in one tick.
                if ((_f != null || !ReferenceEquals(leg, _kept)) && MergeChallenge(leg, _groupNow))
                    o.Saves.Add(Copy(leg));
            }
            Progressed(now, o);
        }
        Raise(o);
    }

    /// <summary>
    /// Stops later updates to a saved flight with this id.
    /// </summary>
    public void Forget(string id)
    {
        lock (_gate)
        {
            if (_kept != null && _kept.Id == id) _kept = null;
            _keptLegs.RemoveAll(k => k.Flight.Id == id);
        }
    }

    /// <summary>
    /// Forces a snapshot on this call.
    /// </summary>
    public void KeepNow(DateTime now)
    {
        var o = new Out();
        lock (_gate)
        {
            _snapDue = true;
            Progressed(now, o);
        }
        Raise(o);
    }

    /// <summary>
    /// Takes back a snapshot from before the app closed. It is ignored without a flight or with an
    /// unreadable or Idle stage. It becomes the held flight for RestoreHoldS, or is finished at
    /// once when older than RestoreMaxAgeS.
    /// </summary>
    public void Restore(RecordingSnapshot snap, DateTime now)
    {
        if (snap.Flight == null || !Enum.TryParse<Stage>(snap.Stage, out var stage) || stage == Stage.Idle) return;
        var o = new Out();
        lock (_gate)
        {
            if (_held != null) FinishHeld(o);
            snap.Until = now.AddSeconds(RestoreHoldS);
            snap.Why = "ZENSAVIO closed during the flight";
            _held = snap;
            _snapOnDisk = true;
            var tooOld = (now - snap.At).TotalSeconds > RestoreMaxAgeS;
            _log("info", "a flight from " + (snap.Flight.From.Icao.Length > 0 ? snap.Flight.From.Icao : "the air")
                         + " was still recording when ZENSAVIO closed; "
                         + (tooOld ? "it ended too long ago to carry on, so it is kept as it stands" : "it carries on if the sim has the aircraft where it was"));
            var from = snap.Flight.From.Icao.Length > 0 ? "from " + snap.Flight.From.Icao + " " : "";
            _notices.Add("ZENSAVIO closed during your flight " + from + "and has taken it back. "
                         + (tooOld ? "It's in your logbook as it stood." : "It carries on if you're back in the aircraft where you were; if not, it's kept as it stood."));
            if (tooOld) FinishHeld(o);
            Progressed(now, o);
        }
        Raise(o);
    }

    /// <summary>
    /// Advances the stage machine on each report once connected with position and flight data.
    /// </summary>
    private void Step(DateTime now, Out o)
    {
        if (!_connected || !_havePos || !_haveFlight) return;
        switch (_stage)
        {
            case Stage.Idle:
                if (_f != null) return;
                // A held flight resumes if the aircraft is plausibly where it was; otherwise it is
                // finished before anything new starts.
                if (_held != null)
                {
                    if (CanResume(_held, now))
                    {
                        Resume(now);
                        // Runs again so this same report is handled in the resumed stage.
                        Step(now, o);
                        return;
                    }
                    _log("info", "the aircraft is somewhere else now, so the held flight ends where the link dropped");
                    FinishHeld(o);
                }
                // In the air a flight starts as joined airborne, unless the pilot has just come
                // back; on the ground it starts once moving at 5 kt or more.
                if (!_onGround)
                {
                    if (!Settling(now)) Begin(now, true);
                }
                else if (_gs >= 5)
                {
                    Begin(now, false);
                }
                return;

            case Stage.Taxi:
                Point(now, false);
                if (!_onGround)
                {
                    TakeOff(now);
                    return;
                }
                // Standing still is timed from its first report.
                if (_gs < 1)
                {
                    _stoppedSince ??= now;
                    return;
                }
                // After RestartTaxiS stood still the old taxi is dropped, which Finish would not
                // record anyway, and off blocks restarts now.
                if (_stoppedSince is DateTime stoodSince && (now - stoodSince).TotalSeconds >= RestartTaxiS)
                {
                    _log("info", "moved again after half an hour stood still; off blocks starts now");
                    Reset();
                    Begin(now, false);
                    return;
                }
                _stoppedSince = null;
                return;

            case Stage.Airborne:
                Point(now, false);
                _f.MaxAltFt = Math.Max(_f.MaxAltFt, Math.Round(_alt));
                // Backup for a missed ground change: on the ground below 60 kt after MinAirborneS
                // counts as a touchdown.
                if (_onGround && _gs < 60 && !_awayAirborne && (now - _airborneSince).TotalSeconds >= MinAirborneS)
                    TouchDown(now);
                return;

            case Stage.Rollout:
                Point(now, false);
                // `_slowSince` times how long the rollout has stayed on the ground below taxi
                // speed, for RollOver.
                if (_onGround && _gs < RolloutTaxiKt) _slowSince ??= now;
                else _slowSince = null;

                // Fine sampling ends only after the bounce window, and then when RollOver says so;
                // RolledOut fires only if a landing record exists.
                if (_rollingFine && _touchdownAt is DateTime rolledFrom
                    && (now - rolledFrom).TotalSeconds > BounceWindowS && RollOver(now, rolledFrom))
                {
                    _rollingFine = false;
                    if (_f.Landing != null) o.RolledOut = true;
                }

                if (!_onGround)
                {
                    var bounced = _touchdownAt is DateTime lastTouchdown && (_airborneSince - lastTouchdown).TotalSeconds <= BounceWindowS;
                    // A lift-off lasting MinAirborneS, or TouchAndGoS after a bounce, turns the
                    // landing into a touch and go and returns to Airborne.
                    if ((now - _airborneSince).TotalSeconds >= (bounced ? TouchAndGoS : MinAirborneS))
                    {
                        _f.TouchAndGoes++;
                        var last = _f.Events.LastOrDefault(e => e.Kind == "landing");
                        if (last != null)
                        {
                            last.Kind = "touchAndGo";
                            last.Text = "Touch and go" + (_f.To.Icao.Length > 0 ? " at " + _f.To.Icao : "");
                        }
                        else
                        {
                            _f.Events.Add(new FlightEvent { At = now, Kind = "touchAndGo", Text = "Touch and go", AltFt = Math.Round(_alt) });
                        }
                        _f.Landed = null;
                        _f.Landing = null;
                        _stage = Stage.Airborne;
                        _touchdownAt = null;
                        _bounces = 0;
                        _rollingFine = false;
                        _slowSince = null;
                    }
                }
                else if (_gs < 1)
                {
                    // Fuel is noted when the aircraft first stops, so later readings do not change
                    // it.
                    if (!_stoppedSince.HasValue)
                    {
                        _stoppedSince = now;
                        _stoppedFuel = _fuel;
                    }
                    // On blocks is dated to when the aircraft stopped, not to now, 60 s later.
                    if ((now - _stoppedSince.Value).TotalSeconds >= OnBlocksStillS)
                    {
                        _f.OnBlocks = _stoppedSince;
                        _f.FuelOnBlocksLb = Finite(_stoppedFuel, 0);
                        _f.Events.Add(new FlightEvent { At = _stoppedSince.Value, Kind = "onBlocks", Text = "On blocks" });
                        Finish(now, null, o.Saves);
                    }
                }
                else
                {
                    _stoppedSince = null;
                }
                return;
        }
    }

    /// <summary>
    /// Starts a new flight from the current state. Starting in the air leaves the departure
    /// unknown; starting on the ground records off blocks and fuel and takes a departing plan.
    /// </summary>
    private void Begin(DateTime now, bool inAir)
    {
        _f = new FlightLog
        {
            Start = now,
            Sim = _sim,
            AircraftTitle = _title,
            Reg = _atcId,
            AircraftType = _type,
            From = NearHere ?? new Place { Lat = Math.Round(_lat, 5), Lon = Math.Round(_lon, 5) },
        };
        // A type known at start came from the sim, so a plan will not replace it.
        _typeFromSim = _type.Length > 0;
        _stoppedSince = null;
        _bounces = 0;
        _touchdownAt = null;
        _lastPoint = DateTime.MinValue;
        if (inAir)
        {
            _stage = Stage.Airborne;
            _airborneSince = now;
            _f.From = new Place();
            _f.Events.Add(new FlightEvent { At = now, Kind = "joined", Text = "Recording started in the air", AltFt = Math.Round(_alt) });
            _snapDue = true;
        }
        else
        {
            _stage = Stage.Taxi;
            _f.OffBlocks = now;
            _f.FuelOffBlocksLb = Finite(_fuel, 0);
            _f.Events.Add(new FlightEvent { At = now, Kind = "offBlocks", Text = "Off blocks" + (_f.From.Icao.Length > 0 ? " at " + _f.From.Icao : "") });
            NotePlan(_f, _look.From);
        }
        NoteGroup(_f, now);
        // Forces the first track point.
        Point(now, true);
    }

    /// <summary>
    /// Records take-off figures and replaces the departure with the nearest place, when one is
    /// known.
    /// </summary>
    private void TakeOff(DateTime now)
    {
        var f = _f;
        _stage = Stage.Airborne;
        _airborneSince = now;
        _stoppedSince = null;
        f.Takeoff = now;
        f.FuelTakeoffLb = Finite(_fuel, 0);
        f.WeightTakeoffLb = Finite(_weight, 0);
        var here = NearHere;
        if (here != null) f.From = here;
        f.Events.Add(new FlightEvent { At = now, Kind = "takeoff", Text = "Took off" + (f.From.Icao.Length > 0 ? " from " + f.From.Icao : "") });
        // Has no effect when a plan was already taken at off blocks.
        NotePlan(f, _look.From);
        Point(now, true);
        _snapDue = true;
    }

    /// <summary>
    /// Records touchdown and switches to Rollout with fine sampling. Flights that started in the
    /// air look for a plan by destination.
    /// </summary>
    private void TouchDown(DateTime now)
    {
        var f = _f;
        _stage = Stage.Rollout;
        _touchdownAt = now;
        _stoppedSince = null;
        _bounces = 0;
        _fuelRiseSaid = false;
        f.Landed = now;
        f.FuelLandingLb = Finite(_fuel, 0);
        f.WeightLandingLb = Finite(_weight, 0);
        var here = NearHere;
        if (here != null) f.To = here;
        if (StartedInAir(f)) NotePlan(f, _look.To);
        f.Events.Add(new FlightEvent { At = now, Kind = "landing", Text = "Landed" + (f.To.Icao.Length > 0 ? " at " + f.To.Icao : "") });
        // Replaces the coarse points of the last minute with the one-second buffer.
        SpliceFine();
        _rollingFine = true;
        _slowSince = null;
        _touchdownHdg = _hdg;
        Point(now, true);
        _snapDue = true;
    }

    /// <summary>
    /// The fine rollout ends 120 s after touchdown, after 5 s slow, or on a turn off. The turn uses
    /// the signed heading difference: 10° now against 350° at touchdown gives ((−340)+540)%360−180
    /// = 20°.
    /// </summary>
    private bool RollOver(DateTime now, DateTime touchdown)
    {
        if ((now - touchdown).TotalSeconds > RolloutMaxS) return true;
        if (_slowSince is DateTime slow && (now - slow).TotalSeconds >= RolloutSlowS) return true;
        if (!double.IsFinite(_hdg) || !double.IsFinite(_touchdownHdg)) return false;
        var turned = Math.Abs(((_hdg - _touchdownHdg) % 360 + 540) % 360 - 180);
        return _onGround && _gs < 60 && turned > RolloutTurnOffDeg;
    }

    /// <summary>
    /// Decides whether and how an ending flight is kept. Ground-only, very short and left-out
    /// flights are not saved. The finally block always clears the active state, whichever path
    /// returns.
    /// </summary>
    private void Finish(DateTime now, string why, List<FlightLog> saves)
    {
        var f = _f;
        try
        {
            if (!f.Takeoff.HasValue && !f.Landed.HasValue && _stage == Stage.Taxi)
            {
                _log("info", "the aircraft did not take off, so nothing was recorded");
                return;
            }
            if (!f.Takeoff.HasValue && !f.Landed.HasValue)
            {
                _log("info", "a flight with no take-off or landing ended (" + (why ?? "stopped") + "); not recorded");
                return;
            }
            // Never landed and airborne (or recording) under 2 minutes.
            if (!f.Landed.HasValue && (now - (f.Takeoff ?? f.Start)).TotalMinutes < 2)
            {
                _log("info", "a flight under two minutes ended (" + (why ?? "stopped") + "); not recorded");
                return;
            }
            // Landed less than MinKeptAirborneS after take-off, or after start when joined in the
            // air.
            if (f.Landed is DateTime landed && (landed - (f.Takeoff ?? f.Start)).TotalSeconds < MinKeptAirborneS)
            {
                _log("info", "a flight in the air under a minute ended (" + (why ?? "stopped") + "); not recorded");
                return;
            }

            NoteGroup(f, now);
            // Flights joined in the air take a destination plan only when the last lookup was near
            // where they landed.
            if (StartedInAir(f) && f.To.Lat is double toLat && f.To.Lon is double toLon
                && _look.At != default && Geo.Nm(_look.Lat, _look.Lon, toLat, toLon) < PlanRadiusNm)
                NotePlan(f, _look.To);

            // An empty kind means no plan, no group and RecordEverything off. The flight is marked
            // "own" ready for KeepLeftOut but is parked, not saved.
            f.Kind = KindNow(f);
            var leftOut = f.Kind.Length == 0;
            if (leftOut)
            {
                _log("info", "a flight from " + (f.From.Icao.Length > 0 ? f.From.Icao : "an unknown airport")
                             + " was not recorded - it used no plan from there and no group flight and Record every flight is off; held until ZENSAVIO closes in case it's wanted");
                f.Kind = "own";
            }
            if (f.Landing != null) f.Landing.Bounces = _bounces;
            // A rollout that stopped but had not reached OnBlocksStillS still gets its on-blocks
            // time from when it stopped.
            if (_stage == Stage.Rollout && !f.OnBlocks.HasValue && _stoppedSince is DateTime stopped
                && f.Landed is DateTime touchdown && stopped >= touchdown)
            {
                f.OnBlocks = stopped;
                f.FuelOnBlocksLb = Finite(_stoppedFuel, 0);
                f.Events.Add(new FlightEvent { At = stopped, Kind = "onBlocks", Text = "On blocks" });
            }
            Summarise(f);
            if (why != null)
                f.Events.Add(new FlightEvent { At = now, Kind = "ended", Text = "Recording ended: " + why });
            // Sorting puts profile marks and the end event in time order among the rest.
            f.Events.Sort((a, b) => a.At.CompareTo(b.At));
            f.Id = MakeId(f);

            if (leftOut)
            {
                // A new left-out flight replaces any earlier one.
                _leftOut = Copy(f);
                _leftOutAt = f.Landed ?? now;
                _leftOutChanged = true;
                return;
            }

            _log("info", $"recorded {f.From.Icao} to {f.To.Icao} ({f.Kind}), {f.Track.Count} points");
            saves.Add(Copy(f));
            // Only group flights stay as `_kept` for later updates.
            _kept = f.Group == null ? null : f;
            _keptAt = now;
            if (f.Group?.Challenge != null) _keptLegs.Add((f, now));
        }
        finally
        {
            Reset();
        }
    }

    /// <summary>
    /// Clears the active flight and per-flight state. `_held`, `_kept`, `_airborneSince` and the
    /// buffers of recent readings are left as they are.
    /// </summary>
    private void Reset()
    {
        _f = null;
        _stage = Stage.Idle;
        _stoppedSince = null;
        _refuelFrom = double.NaN;
        _touchdownAt = null;
        _bounces = 0;
        _rollingFine = false;
        _slowSince = null;
        _fine.Clear();
        _lastFine = DateTime.MinValue;
    }

    /// <summary>
    /// The snapshot refers to the live flight object, not a copy; Progressed copies it before
    /// sending it out.
    /// </summary>
    private RecordingSnapshot Capture(double holdS, DateTime now, string why)
    {
        return new RecordingSnapshot
        {
            Flight = _f,
            Stage = _stage.ToString(),
            AirborneSince = _airborneSince,
            TouchdownAt = _touchdownAt,
            Bounces = _bounces,
            RollingFine = _rollingFine,
            StoppedSince = _stoppedSince,
            StoppedFuelLb = Finite(_stoppedFuel, 0),
            Sim = _sim,
            Lat = _lat,
            Lon = _lon,
            At = _havePos ? _posAt : now,
            SavedAt = now,
            Until = now.AddSeconds(holdS),
            Why = why,
        };
    }

    /// <summary>
    /// Makes a snapshot the active flight again. The type counts as coming from the sim when it is
    /// non-empty and differs from the plan's type.
    /// </summary>
    private void Unhold(RecordingSnapshot h)
    {
        _f = h.Flight;
        _typeFromSim = _f.AircraftType.Length > 0 && !string.Equals(_f.AircraftType, _f.Plan?.AircraftType, StringComparison.OrdinalIgnoreCase);
        _stage = Enum.Parse<Stage>(h.Stage);
        _airborneSince = h.AirborneSince;
        _touchdownAt = h.TouchdownAt;
        _bounces = h.Bounces;
        _rollingFine = h.RollingFine;
        _slowSince = null;
        _stoppedSince = h.StoppedSince;
        _stoppedFuel = h.StoppedFuelLb ?? double.NaN;
        _lastPoint = DateTime.MinValue;
    }

    /// <summary>
    /// The sim must match when both are known, and the position must be within the resume distance.
    /// An airborne flight now on the ground resumes only if it had flown 60 s, and 600 s when the
    /// aircraft is within 3 nm of the track's first point.
    /// </summary>
    private bool CanResume(RecordingSnapshot h, DateTime now)
    {
        if (h.Sim.Length > 0 && _sim.Length > 0 && h.Sim != _sim) return false;
        var awayMin = Math.Max(0, (now - h.At).TotalMinutes);
        if (Geo.Nm(h.Lat, h.Lon, _lat, _lon) > SlewFloorNm + ResumeNmPerMin * awayMin) return false;
        if (_onGround && h.Stage == "Airborne")
        {
            var airborneS = (h.At - h.AirborneSince).TotalSeconds;
            var track = h.Flight?.Track;
            var first = track != null && track.Count > 0 && track[0].Length >= 3 ? track[0] : null;
            var awayFromStart = first == null || Geo.Nm(first[1], first[2], _lat, _lon) >= 3;
            if (airborneS < 60 || (!awayFromStart && airborneS < 600)) return false;
        }
        return true;
    }

    /// <summary>
    /// Clears `_held` before restoring, so Step's Idle branch will not see it again. A 125 s gap
    /// reads "2 min 5 s".
    /// </summary>
    private void Resume(DateTime now)
    {
        var h = _held;
        _held = null;
        Unhold(h);
        var gap = now - h.At;
        var took = gap.TotalMinutes >= 1 ? $"{(int)gap.TotalMinutes} min {gap.Seconds} s" : $"{Math.Max(1, (int)gap.TotalSeconds)} s";
        _f.Events.Add(new FlightEvent { At = now, Kind = "resumed", Text = "Recording carried on after " + took + " without the sim", AltFt = Math.Round(_alt) });
        _log("info", "the sim is back after " + took + "; the same flight carries on");
        _snapDue = true;
    }

    /// <summary>
    /// Sets any active flight aside, finishes the held one at its own time and reason, then brings
    /// the active flight back, because Finish works on `_f` and resets it.
    /// </summary>
    private void FinishHeld(Out o)
    {
        var h = _held;
        _held = null;
        var current = _f == null ? null : Capture(0, h.At, "");
        Unhold(h);
        Finish(h.At, h.Why, o.Saves);
        if (current != null) Unhold(current);
    }

    /// <summary>
    /// An active flight past Taxi is snapshotted at most every SnapEveryS unless one is due. A held
    /// flight with no active one is sent when due. Otherwise a previously sent snapshot is cleared
    /// once.
    /// </summary>
    private void Progressed(DateTime now, Out o)
    {
        if (_f != null && _stage != Stage.Taxi)
        {
            if (!_snapDue && (now - _lastSnap).TotalSeconds < SnapEveryS) return;
            var snap = Capture(0, now, "");
            // A copy, so changes under the lock do not alter what handlers receive.
            snap.Flight = Copy(snap.Flight);
            o.Snap = snap;
        }
        else if (_f == null && _held != null)
        {
            if (!_snapDue) return;
            var snap = Copy(_held);
            snap.SavedAt = now;
            o.Snap = snap;
        }
        else
        {
            if (!_snapOnDisk) return;
            o.ClearSnap = true;
            _snapOnDisk = false;
            return;
        }
        _lastSnap = now;
        _snapDue = false;
        _snapOnDisk = true;
    }

    /// <summary>
    /// Sets distance and highest altitude from the points between take-off and landing, then
    /// rebuilds the top-of-climb, level-change and top-of-descent events. The old ones are removed
    /// first so repeated calls do not duplicate them.
    /// </summary>
    internal static void Summarise(FlightLog f)
    {
        var from = f.Takeoff is DateTime takeoff ? (takeoff - f.Start).TotalSeconds : 0;
        var to = f.Landed is DateTime landed ? (landed - f.Start).TotalSeconds : double.MaxValue;
        var flown = f.Track.Where(p => p[0] >= from - 1 && p[0] <= to + 1).ToList();
        var nm = 0.0;
        for (var i = 1; i < flown.Count; i++)
            nm += Geo.Nm(flown[i - 1][1], flown[i - 1][2], flown[i][1], flown[i][2]);
        f.DistanceNm = Math.Round(nm);
        if (flown.Count > 0)
            f.MaxAltFt = Math.Max(f.MaxAltFt, flown.Max(p => p[3]));
        f.Events.RemoveAll(e => e.Kind == "toc" || e.Kind == "step" || e.Kind == "tod");
        foreach (var mark in Profile.Marks(flown.Select(p => (p[0], p[3])).ToList()))
        {
            var text = mark.Kind switch
            {
                "toc" => "Top of climb, " + Geo.Level(mark.LevelFt),
                "step" => "Changed level to " + Geo.Level(mark.LevelFt),
                _ => "Top of descent",
            };
            f.Events.Add(new FlightEvent { At = f.Start.AddSeconds(mark.T), Kind = mark.Kind, Text = text, AltFt = Math.Round(mark.LevelFt) });
        }
    }

    /// <summary>
    /// Track point layout: [seconds since start, lat, lon, alt ft, gs kt, vs fpm], plus fuel, wind
    /// direction and wind speed only when all three are finite.
    /// </summary>
    private double[] Now(DateTime now)
    {
        var p = new[]
        {
            Math.Round((now - _f.Start).TotalSeconds),
            Math.Round(_lat, 5),
            Math.Round(_lon, 5),
            Math.Round(_alt),
            Math.Round(_gs),
            Math.Round(_vs),
        };
        if (!double.IsFinite(_fuel) || !double.IsFinite(_windDir) || !double.IsFinite(_windKt)) return p;
        return new[] { p[0], p[1], p[2], p[3], p[4], p[5], Math.Round(_fuel), Math.Round(_windDir), Math.Round(_windKt) };
    }

    /// <summary>
    /// Feeds the fine buffer before the interval check, so airborne one-second points are gathered
    /// even between coarse points.
    /// </summary>
    private void Point(DateTime now, bool force)
    {
        var f = _f;
        Fine(now);
        if (!force && (now - _lastPoint).TotalSeconds < (_rollingFine ? FineEveryS : PointEveryS)) return;
        _lastPoint = now;
        f.Track.Add(Now(now));
        // With 20001 points, keeping even indexes leaves 10001.
        if (f.Track.Count > MaxPoints)
            f.Track = f.Track.Where((_, i) => i % 2 == 0).ToList();
    }

    /// <summary>
    /// Gathers one-second points while airborne and drops those more than FineWindowS older than
    /// now.
    /// </summary>
    private void Fine(DateTime now)
    {
        if (_stage != Stage.Airborne) return;
        if ((now - _lastFine).TotalSeconds < FineEveryS) return;
        _lastFine = now;
        _fine.Enqueue(Now(now));
        var t = (now - _f.Start).TotalSeconds;
        while (_fine.Count > 0 && t - _fine.Peek()[0] > FineWindowS)
            _fine.Dequeue();
    }

    /// <summary>
    /// Removes coarse points inside the fine span and inserts the fine ones before the first later
    /// point, or appends them when none is later.
    /// </summary>
    private void SpliceFine()
    {
        if (_fine.Count == 0) return;
        var f = _f;
        var fine = _fine.ToList();
        _fine.Clear();
        var from = fine[0][0];
        var to = fine[fine.Count - 1][0];
        f.Track.RemoveAll(p => p[0] >= from && p[0] <= to);
        var at = f.Track.FindIndex(p => p[0] > to);
        if (at < 0)
        {
            f.Track.AddRange(fine);
            return;
        }
        f.Track.InsertRange(at, fine);
    }

    /// <summary>
    /// A flight joined in the air has neither off-blocks nor take-off time.
    /// </summary>
    private static bool StartedInAir(FlightLog f)
    {
        return !f.OffBlocks.HasValue && !f.Takeoff.HasValue;
    }

    /// <summary>
    /// The first plan stays. It sets the type only when neither type nor title is known, overrides
    /// the registration when the plan has one, and sets the callsign.
    /// </summary>
    private static void NotePlan(FlightLog f, PlanSnapshot plan)
    {
        if (f.Plan != null || plan == null) return;
        f.Plan = plan;
        if (f.AircraftType.Length == 0 && f.AircraftTitle.Length == 0) f.AircraftType = plan.AircraftType;
        if (plan.Reg.Length > 0) f.Reg = plan.Reg;
        f.Callsign = plan.Flight;
    }

    /// <summary>
    /// Attaches the current group the first time and adds an event no earlier than the start. A
    /// later group with a different code is ignored.
    /// </summary>
    private void NoteGroup(FlightLog f, DateTime now)
    {
        var g = _groupNow;
        if (g is null) return;
        if (f.Group == null || f.Group.Code != g.Code)
        {
            if (f.Group != null) return;
            f.Group = new GroupSnapshot { Code = g.Code, Leader = g.Leader };
            f.Events.Add(new FlightEvent { At = now < f.Start ? f.Start : now, Kind = "group", Text = "In flight " + g.Code });
        }
        MergePilots(f, g);
    }

    /// <summary>
    /// Finds the kept challenge by id in the current or earlier challenges and copies it in only if
    /// its JSON differs.
    /// </summary>
    private static bool MergeChallenge(FlightLog f, RecorderGroup g)
    {
        var kept = f.Group?.Challenge;
        if (kept == null) return false;
        var seen = g.Challenge != null && g.Challenge.Id == kept.Id
            ? g.Challenge
            : g.Earlier?.FirstOrDefault(e => e.Id == kept.Id);
        if (seen == null || JsonSerializer.Serialize(kept, CopyJson) == JsonSerializer.Serialize(seen, CopyJson)) return false;
        f.Group.Challenge = Copy(seen);
        return true;
    }

    /// <summary>
    /// True when the seen challenge starts at this flight's departure while the kept one started
    /// elsewhere, so the seen one replaces it.
    /// </summary>
    private static bool LegOfThisFlight(FlightLog f, ChallengeRecord kept, ChallengeRecord seen)
    {
        return f.From.Icao.Length > 0 && kept.Start.Length > 0 && seen.Start.Length > 0
               && !string.Equals(kept.Start, f.From.Icao, StringComparison.OrdinalIgnoreCase)
               && string.Equals(seen.Start, f.From.Icao, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Merges group data into a flight of the same group code and reports whether anything changed,
    /// which decides whether Tick saves a copy.
    /// </summary>
    private static bool MergePilots(FlightLog f, RecorderGroup g)
    {
        if (f.Group == null || f.Group.Code != g.Code) return false;
        var changed = false;
        if (g.Leader.Length > 0 && f.Group.Leader != g.Leader && f.Group.Leader.Length == 0)
        {
            f.Group.Leader = g.Leader;
            changed = true;
        }
        var seen = g.Challenge;
        if (seen != null
            && (f.Group.Challenge == null || f.Group.Challenge.Id == seen.Id || LegOfThisFlight(f, f.Group.Challenge, seen))
            && (f.Group.Challenge == null || JsonSerializer.Serialize(f.Group.Challenge, CopyJson) != JsonSerializer.Serialize(seen, CopyJson)))
        {
            f.Group.Challenge = Copy(seen);
            changed = true;
        }
        // Other pilots' landings count from a minute before take-off.
        var since = (f.Takeoff ?? f.Start).AddMinutes(-1);
        foreach (var p in g.Pilots)
        {
            var row = f.Group.Pilots.FirstOrDefault(x => x.Name == p.Name);
            if (row == null)
            {
                row = new PilotLanding { Name = p.Name, IsYou = p.IsYou };
                f.Group.Pilots.Add(row);
                changed = true;
            }
            // The pilot's own row mirrors this flight's landing; a changed landing clears the old
            // score and kudos.
            if (p.IsYou)
            {
                var mine = f.Landing;
                if (mine != null && (row.Fpm != mine.Fpm || row.At != mine.At))
                {
                    row.Fpm = mine.Fpm;
                    row.G = mine.G;
                    row.Icao = mine.Icao;
                    row.At = mine.At;
                    row.Score = null;
                    row.KudosFrom = null;
                    changed = true;
                }
                if (f.Landing != null && p.Score is int mineScore && row.Score != mineScore)
                {
                    row.Score = mineScore;
                    changed = true;
                }
                // Kudos are taken only when the group's landing time is within 90 s of this
                // landing.
                if (f.Landing != null && SameLanding(p.At, row.At))
                    changed |= TakeKudos(row, p);
            }
            else
            {
                // Another pilot's newer landing replaces the row; on the same landing only the
                // score and kudos update.
                if (p.At is DateTime theirAt && theirAt >= since && p.Fpm.HasValue && row.At != theirAt)
                {
                    row.Fpm = p.Fpm;
                    row.G = p.G;
                    row.Icao = p.Icao;
                    row.At = theirAt;
                    row.Score = p.Score;
                    row.KudosFrom = p.KudosFrom?.ToList();
                    changed = true;
                }
                else if (p.At is DateTime sameAt && row.At == sameAt && p.Score is int theirScore && row.Score != theirScore)
                {
                    row.Score = theirScore;
                    changed = true;
                }
                if (p.At.HasValue && row.At == p.At)
                    changed |= TakeKudos(row, p);
            }
        }
        return changed;
    }

    /// <summary>
    /// Takes the kudos list only when it is longer than the one held, so kudos never shrink.
    /// </summary>
    private static bool TakeKudos(PilotLanding row, PilotLanding p)
    {
        var kudos = p.KudosFrom;
        if (kudos == null || kudos.Count <= 0 || (row.KudosFrom != null && kudos.Count <= row.KudosFrom.Count)) return false;
        row.KudosFrom = kudos.ToList();
        return true;
    }

    private static bool SameLanding(DateTime? a, DateTime? b)
    {
        if (a is DateTime x && b is DateTime y) return Math.Abs((x - y).TotalSeconds) <= 90;
        return false;
    }

    /// <summary>
    /// Kind from what the flight has: plan and group, plan only, group only, or empty.
    /// </summary>
    private static string KindOf(FlightLog f)
    {
        return (f.Plan != null, f.Group != null) switch
        {
            (true, true) => "both",
            (true, false) => "dispatch",
            (false, true) => "group",
            _ => "",
        };
    }

    private string KindNow(FlightLog f)
    {
        var kind = KindOf(f);
        if (kind.Length > 0) return kind;
        return RecordEverything ? "own" : "";
    }

    /// <summary>
    /// Id is the start time as yyyyMMdd-HHmmss followed by the departure and arrival codes reduced
    /// to ASCII letters and digits. A flight from ABC to XYZ gives "…-HHmmss-ABC-XYZ", and an
    /// unknown airport leaves its part out.
    /// </summary>
    internal static string MakeId(FlightLog f)
    {
        static string Clean(string s) => new string(s.Where(char.IsAsciiLetterOrDigit).ToArray());

        var from = Clean(f.From.Icao);
        var to = Clean(f.To.Icao);
        return f.Start.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
               + (from.Length > 0 ? "-" + from : "")
               + (to.Length > 0 ? "-" + to : "");
    }

    /// <summary>
    /// Uses the given heading, or else the leading digits of the runway times ten. Runway "27L"
    /// gives 270°, which agrees with a heading of 300° (30° off) but not 340° (70° off).
    /// </summary>
    internal static bool PlanRunwayAgrees(string runway, int? headingDeg, double hdgTrue)
    {
        if (string.IsNullOrWhiteSpace(runway) || !double.IsFinite(hdgTrue)) return false;
        double heading;
        if (headingDeg is int given)
        {
            heading = given;
        }
        else
        {
            if (!int.TryParse(new string(runway.Trim().TakeWhile(char.IsDigit).ToArray()), out var number) || number < 1 || number > 36)
                return false;
            heading = number * 10;
        }
        return Math.Abs(((heading - hdgTrue) % 360 + 540) % 360 - 180) <= PlanRunwayAgreesDeg;
    }

    /// <summary>
    /// Rounds to the given digits, or returns null for NaN and infinities.
    /// </summary>
    private static double? Finite(double v, int digits)
    {
        if (!double.IsFinite(v)) return null;
        return Math.Round(v, digits);
    }

    /// <summary>
    /// Deep copy through a JSON round trip, carrying what the serialiser writes with default
    /// options.
    /// </summary>
    private static T Copy<T>(T value)
    {
        return JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, CopyJson), CopyJson);
    }

    /// <summary>
    /// Delivers queued notices and signals outside the lock. Each handler runs in its own try so
    /// one failure is logged and the rest still run. A clear is sent as Progress with a null
    /// snapshot.
    /// </summary>
    private void Raise(Out o)
    {
        List<string> notices;
        bool leftOutChanged;
        lock (_gate)
        {
            notices = _notices.ToList();
            _notices.Clear();
            leftOutChanged = _leftOutChanged;
            _leftOutChanged = false;
        }
        foreach (var n in notices)
        {
            try { Notice?.Invoke(n); }
            catch (Exception e) { _log("warn", "a note for the pilot could not be passed on: " + e.Message); }
        }
        if (leftOutChanged)
        {
            try { LeftOutChanged?.Invoke(); }
            catch (Exception e) { _log("warn", "the flight left out could not be passed on: " + e.Message); }
        }
        if (o.Bounced > 0)
        {
            try { Bounced?.Invoke(o.Bounced); }
            catch (Exception e) { _log("warn", "the bounce could not be passed on: " + e.Message); }
        }
        if (o.RolledOut)
        {
            try { RolledOut?.Invoke(); }
            catch (Exception e) { _log("warn", "the end of the rollout could not be passed on: " + e.Message); }
        }
        foreach (var f in o.Saves)
        {
            try { Saved?.Invoke(f); }
            catch (Exception e) { _log("warn", "the flight could not be kept: " + e.Message); }
        }
        if (o.Snap == null && !o.ClearSnap) return;
        try { Progress?.Invoke(o.Snap); }
        catch (Exception e) { _log("warn", "the flight in progress could not be kept: " + e.Message); }
    }

    /// <summary>
    /// Collects what one call must deliver, so it can be raised after `_gate` is released.
    /// </summary>
    private sealed class Out
    {
        public RecordingSnapshot Snap;
        public bool ClearSnap;
        public int Bounced;
        public bool RolledOut;
        public readonly List<FlightLog> Saves = new List<FlightLog>();
    }

    private enum Stage { Idle, Taxi, Airborne, Rollout }
}
