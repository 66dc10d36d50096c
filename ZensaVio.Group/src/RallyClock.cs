namespace ZensaVio.Group;

using System;
using System.Collections.Generic;
using System.Linq;
using ZensaVio.Shared;

/// <summary>
/// The rally-flying CLOCK ON TRACK, re-derived from the game research:
/// Calculated Flying Speed, a course of checkpoints,
/// ten points lost at every missed one and one point for every second early or late
/// beyond a two-second margin at every one reached.  The pure engine the glance CAN
/// board and the cockpit panel both ride.
///
/// The segment arithmetic (<see cref="RouteMath"/>) is shared with the leg board, the
/// map strip and the briefing.
/// </summary>
public static class RallyClock
{
    public const int MinKt = 40, MaxKt = 400, DefaultKt = 120;
    public const double ReachNm = 0.5;
    public const double WideNm = 3.0;
    public const int MissedPts = 10;
    public const double DefaultFreeS = 2, DefaultStepS = 1, MinSpacingNm = 0.05;
    /// <summary>A leg whose par speed is more than this many times the rally speed
    /// is flown too slow for the clock (see <see cref="SlowFor"/>).</summary>
    public const double SlowFactor = 2.5;
    private const double NmM = 1852.0;

    /// <summary>
    /// Only whole knots within 40 to 400 pass; a tolerance of 1e-9 absorbs rounding.
    /// </summary>
    public static bool ValidKt(double kt) => double.IsFinite(kt) && kt >= MinKt && kt <= MaxKt
        && System.Math.Abs(kt - System.Math.Round(kt)) < 1e-9;

    /// <summary>The checkpoints — each with `AlongNm` for the course map and
    /// `TargetS` the schedule in seconds from the course start.  Points that are not
    /// valid coordinates, or lie closer than <see cref="MinSpacingNm"/> to the one
    /// kept before them, are dropped; fewer than two usable points or an invalid
    /// speed give an empty list.</summary>
    public static List<Checkpoint> Checkpoints(IReadOnlyList<Point> course, int kt)
    {
        var clean = new List<Point>();
        foreach (var g in course)
            if (double.IsFinite(g.Lat) && double.IsFinite(g.Lon) && System.Math.Abs(g.Lat) <= 90
                   && System.Math.Abs(g.Lon) <= 180
                   && (clean.Count == 0 || RouteMath.Haversine(clean[^1].Lat, clean[^1].Lon, g.Lat, g.Lon) >= MinSpacingNm))
                clean.Add(g);
        var cps = new List<Checkpoint>();
        if (clean.Count < 2 || !ValidKt(kt)) return cps;
        double along = 0;
        for (int i = 0; i < clean.Count; i++)
        {
            if (i > 0) along += RouteMath.Haversine(clean[i - 1].Lat, clean[i - 1].Lon, clean[i].Lat, clean[i].Lon);
            // The heading is the bearing from the previous point to the next one, so inner
            // checkpoints face the mean of both legs. The ends clamp to their single neighbour, so
            // the first faces the first leg and the last faces the last leg.
            var p = clean[System.Math.Max(0, i - 1)]; var n = clean[System.Math.Min(clean.Count - 1, i + 1)];
            cps.Add(new Checkpoint(clean[i].Lat, clean[i].Lon, RouteMath.Bearing(p.Lat, p.Lon, n.Lat, n.Lon),
                along, along / kt * 3600));
        }
        return cps;
    }

    /// <summary>When SP should be overhead, in seconds from the running start.</summary>
    public static double TargetS(double alongNm, int kt) => alongNm / kt * 3600.0;

    /// <summary>Seconds out → points: a `freeS` margin each way then one per
    /// `stepS`, FLOORED (game: "less than two seconds").  A tiny epsilon keeps the
    /// displayed whole second from ever reading one second short of the points
    /// actually lost.</summary>
    public static int PointsFor(double offS, double freeS, double stepS)
    {
        if (!double.IsFinite(offS)) return 0;
        double s = stepS > 0 ? stepS : 1;
        // The 1e-9 keeps floating error from dropping a whole step. With free 2 s and step 1 s,
        // 4.999999999 s off yields 2 points rather than 3 s reading 2.
        return (int)System.Math.Floor(System.Math.Max(0, System.Math.Abs(offS) - System.Math.Max(0, freeS)) / s + 1e-9);
    }

    /// <summary>Is the leg's par speed more than <see cref="SlowFactor"/> times the
    /// rally speed?  False when no rally speed is set.</summary>
    public static bool SlowFor(double parKt, double rallyKt) => rallyKt > 0 && parKt > rallyKt * SlowFactor;

    /// <summary>A position in a checkpoint's own frame, METRES: `forward` along its
    /// heading, `right` across it.  The engine's one piece of geometry.</summary>
    public static (double Fwd, double Right) Frame(Checkpoint c, double lat, double lon)
    {
        double cosL = System.Math.Cos(c.Lat * System.Math.PI / 180);
        // This is a flat-earth approximation in metres around the checkpoint: about 111320 m per
        // degree of longitude, scaled by cos(lat), and 110540 m per degree of latitude. LonWrap
        // keeps a ±180° seam from producing a huge east offset.
        double de = LonWrap.Diff(lon, c.Lon) * 111320 * cosL, dn = (lat - c.Lat) * 110540;
        double h = c.HdgDeg * System.Math.PI / 180;
        double s = System.Math.Sin(h), co = System.Math.Cos(h);
        // Positive Fwd is ahead of the checkpoint along its heading, and positive Right is to its
        // right. A heading of 90° gives Fwd = east offset and Right = -north offset.
        return (de * s + dn * co, de * co - dn * s);          // along the heading, across it
    }

    /// <summary>Did the segment (lastPos → pos) carry the machine THROUGH the
    /// checkpoint's face — the plane through it, square to its heading?  `fraction`
    /// is where on the segment the crossing fell; `acrossM` is how far 'right' of
    /// it, METRES, so the caller judges precision in NAUTICAL MILES.</summary>
    public static bool Crossed(Checkpoint c, double lat0, double lon0, double lat1, double lon1,
                               out double acrossM, out double fraction)
    {
        var (p, r) = Frame(c, lat0, lon0);
        var (p2, r2) = Frame(c, lat1, lon1);
        acrossM = 0; fraction = 0;
        if (!(p < 0 && p2 >= 0)) return false;
        // p < 0 and p2 >= 0 guarantee p2 - p > 0, so the fallback of 1 only guards the division.
        // The fraction lies in (0, 1]. The crossing is one-way: a segment flown backwards through
        // the face never counts.
        fraction = (p2 - p) <= 0 ? 1 : -p / (p2 - p);
        acrossM = r + (r2 - r) * fraction;
        return true;
    }

    public sealed record Point(double Lat, double Lon);

    public sealed record Checkpoint(double Lat, double Lon, double HdgDeg, double AlongNm, double TargetS);

    public enum Status { Pending, Passed, Missed }
    public sealed record Result(int Index, Status Status, double? OffS, int Lost, string Why);

    /// <summary>Where she is by the clock, and what it needs.</summary>
    public sealed record Hint(int Next, double DistanceNm, double SecondsToTarget, double? NeededKt, double? OffS);

    // ============================================================ T R A C K E R

    /// <summary>
    /// One flight, one checkpoint at a time.  Feed it every position the glance
    /// reads; it decides each crossing, starts the clock at the first one, and
    /// keeps the running total.  No I/O, no timer of its own, no game knowledge.
    /// </summary>
    public sealed class Tracker
    {
        private readonly IReadOnlyList<Checkpoint> _cps;
        private readonly double _freeS, _stepS;
        private readonly Status[] _status;
        private readonly Result[] _results;
        private (double Lat, double Lon, DateTime At)? _prev;
        private DateTime? _start;
        private double? _startTgt;
        private double _offTotal;
        private readonly int _lookAhead;

        /// <summary>
        /// A tracker over <paramref name="checkpoints"/>.  With a positive
        /// <paramref name="lookAhead"/>, only the next checkpoint is watched until the
        /// clock starts, and a crossing too wide of a checkpoint counts as a miss only
        /// while its index is below the next one plus <paramref name="lookAhead"/>.
        /// 0 = every pending checkpoint is watched and every wide crossing is a miss.
        /// </summary>
        public Tracker(IReadOnlyList<Checkpoint> checkpoints, double freeS = DefaultFreeS,
                       double stepS = DefaultStepS, int lookAhead = 0)
        {
            _lookAhead = System.Math.Max(0, lookAhead);
            _cps = checkpoints; _freeS = System.Math.Max(0, freeS);
            _stepS = stepS > 0 ? stepS : 1;
            _status = new Status[checkpoints.Count]; _results = new Result[checkpoints.Count];
        }

        public int Count => _cps.Count;
        public bool Done => _status.Length > 0 && _status.All(s => s != Status.Pending);
        public int PointsLost { get; private set; }
        /// <summary>
        /// The total is clamped to 0..100000 so the cast to int cannot overflow.
        /// </summary>
        public int TotalOffS => (int)System.Math.Clamp(System.Math.Round(_offTotal), 0, 100_000);
        public int Passed => _status.Count(s => s == Status.Passed);
        public int Missed => _status.Count(s => s == Status.Missed);
        public Status StatusOf(int i) => _status[i];
        public Result ResultOf(int i) => _results[i];
        /// <summary>The index of the next checkpoint to fly, or -1 — the one glance
        /// field.</summary>
        public int Next { get { for (int i = 0; i < _status.Length; i++) if (_status[i] == Status.Pending) return i; return -1; } }

        /// <summary>Start over: every checkpoint pending again, the clock stopped,
        /// the position memory and the score cleared.</summary>
        public void Reset()
        {
            Array.Clear(_status); Array.Clear(_results);
            _prev = null; _start = null; _startTgt = null; _offTotal = 0; PointsLost = 0;
        }

        /// <summary>A Pause: hold the RUNNING clock by the time the sim sat off, so
        /// no SECONDS ACCRUE while it does, and shift the last position's time by the
        /// same amount.  Game:17: "The Rally Clock will not count down the seconds
        /// while the simulator is paused."</summary>
        public void Hold(TimeSpan paused)
        {
            if (paused <= TimeSpan.Zero) return;
            // Shifting both the start and the last timestamp keeps both the elapsed clock and the
            // interpolation of the next segment free of the pause.
            if (_start is { } s) _start = s + paused;
            if (_prev is { } p) _prev = (p.Lat, p.Lon, p.At + paused);
        }

        /// <summary>Ingest one position: every checkpoint it carries the machine
        /// through is decided — a hit further off line than <see cref="ReachNm"/>
        /// is MISSED, and passing one misses every checkpoint still
        /// unpassed behind it.</summary>
        public IReadOnlyList<Result> Feed(double lat, double lon, DateTime at)
        {
            var outcomes = new List<Result>();
            if (!double.IsFinite(lat) || !double.IsFinite(lon)) return outcomes;
            var prev = _prev;
            _prev = (lat, lon, at);
            // The new position is stored before the checks. A first report, or one whose time does
            // not move forward, only primes the memory, so a stale or repeated timestamp can never
            // produce a crossing with zero or negative elapsed time.
            if (prev is not { } pv || at <= pv.At) return outcomes;
            int next = Next;
            // Whether the clock ran before this stretch: the crossing that starts it must not let
            // a lap's last checkpoint, standing where the first does, pass in the same stretch.
            bool running = _start is not null;
            for (int i = 0; i < _cps.Count; i++)
            {
                if (_status[i] != Status.Pending) continue;
                // With a lookahead, until the clock has STARTED only the next
                // checkpoint is watched.  Holding this gate
                // shut while the clock IS running would miss every future crossing.
                if (_lookAhead > 0 && !running && i != next) continue;
                if (!Crossed(_cps[i], pv.Lat, pv.Lon, lat, lon, out double acrossM, out double frac)) continue;
                double offNm = System.Math.Abs(acrossM) / NmM;
                if (offNm > WideNm) continue;                      // nowhere near it — keep watching this one
                bool eligible = _lookAhead <= 0 || i < next + _lookAhead;
                // With a lookahead, a wide crossing of a checkpoint at or beyond next + lookAhead
                // is skipped without marking it, so a far-off gate crossed by chance stays pending
                // instead of being missed early.
                if (offNm > ReachNm) { if (eligible) outcomes.Add(Miss(i, $"{offNm - ReachNm + 0.05:0.0} nm wide of it")); continue; }
                // A crossing that falls between 0.5 and 3 nm off line is a miss; beyond 3 nm it is
                // ignored so the checkpoint stays pending. The reported width is rounded as the
                // excess over ReachNm plus 0.05, so 0.51 nm off reads "0.1 nm wide of it" rather
                // than "0.0".
                var moment = pv.At + TimeSpan.FromTicks((long)((at - pv.At).Ticks * System.Math.Clamp(frac, 0, 1)));
                // The crossing instant is interpolated inside the segment by the clamped fraction,
                // so the timing does not depend on how often positions arrive. For example, a 10 s
                // segment crossed at fraction 0.3 gives pv.At + 3 s.
                for (int j = 0; j < i; j++)                        // the gate closes behind her
                    if (_status[j] == Status.Pending) outcomes.Add(Miss(j, "a later checkpoint was passed first"));
                outcomes.Add(Pass(i, moment));
            }
            return outcomes;
        }

        /// <summary>She landed or ran dry: still-open gates are missed.</summary>
        public IReadOnlyList<Result> Finish()
        {
            var o = new List<Result>();
            for (int i = 0; i < _cps.Count; i++)
                if (_status[i] == Status.Pending) o.Add(Miss(i, "never reached"));
            return o;
        }

        private Result Miss(int i, string why)
        {
            _status[i] = Status.Missed;
            // Index 0 is the course start. Missing it costs nothing, and the clock then starts at
            // the first checkpoint that is passed.
            int lost = i == 0 ? 0 : MissedPts;          // the first gate has nothing before it to miss
            PointsLost += lost;
            return _results[i] = new Result(i, Status.Missed, null, lost, why);
        }

        private Result Pass(int i, DateTime when)
        {
            _status[i] = Status.Passed;
            // The first pass only starts the clock and costs nothing; its offset stays null.
            if (_start is null)                        // the FIRST CP begins the run — nil count
            { _start = when; _startTgt = _cps[i].TargetS; return _results[i] = new Result(i, Status.Passed, null, 0, "the clock starts"); }
            // Scores are relative to the first passed checkpoint, both in wall time and in
            // schedule. Starting late therefore costs nothing; only drift after the start counts.
            double offS = (when - _start.Value).TotalSeconds - (_cps[i].TargetS - _startTgt!.Value);
            int lost = RallyClock.PointsFor(offS, _freeS, _stepS);
            PointsLost += lost; _offTotal += System.Math.Abs(offS);
            return _results[i] = new Result(i, Status.Passed, offS,
                lost, offS < 0 ? $"{-offS:0} s early" : $"{offS:0} s late");
        }

        /// <summary>For the glance: which checkpoint, how far, how long by the
        /// CLOCK, and the speed that would land it dead on — null once its target
        /// time has passed.</summary>
        public Hint HintAt(DateTime now, double lat, double lon, double gsKt)
        {
            int next = Next;
            if (next < 0 || !double.IsFinite(lat) || !double.IsFinite(lon)) return null;
            double distNm = RouteMath.Haversine(lat, lon, _cps[next].Lat, _cps[next].Lon);
            if (_start is not { } st) return new Hint(next, distNm, double.NaN, null, null);
            double elapsed = (now - st).TotalSeconds;
            double left = (_cps[next].TargetS - _startTgt!.Value) - elapsed;
            // The needed speed is null once the target time is reached or past. Before the clock
            // starts, SecondsToTarget is NaN.
            double? needed = left > 0 ? distNm / (left / 3600.0) : null;
            // Below 1 kt of ground speed no arrival estimate is given, which keeps the division
            // from blowing up.
            double? offS = double.IsFinite(gsKt) && gsKt > 1
                ? elapsed + distNm / gsKt * 3600.0 - (_cps[next].TargetS - _startTgt.Value) : null;
            return new Hint(next, distNm, left, needed, offS);
        }
    }
}
