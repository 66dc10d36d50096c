/*
 * Tracks one aircraft from liftoff to touchdown and turns the flight into a leg of medal facts.
 * Sample takes each reading under one lock: a ground-to-air change calls Start to zero every
 * tally, peaks update on every reading, and once a second Second adds the elapsed time to
 * durations, averages and group standing. At touchdown Stop calls Build, and LastLeg hands out a
 * copy of the result. Reset and Arm clear the watch so the next reading only relearns whether the
 * aircraft is airborne.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZensaVio.Debrief;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>Watches the flight for the medals only the aircraft knows: airborne from liftoff to touchdown, summed
/// once a second.</summary>
public sealed class MedalWatch
{
	private readonly object _gate = new();
	private bool _air, _seen;
	private DateTime _takeoffAt, _lastSecond;
	private double _bankMax = 0, _gMax = double.NaN, _gMin = double.NaN, _climbPitch = double.NaN;
	private int _swaps, _lastSide;
	private double _lastFlaps = double.NaN, _lastVs = double.NaN, _lastThrottle = double.NaN;
	private int _flapMoves, _goArounds;
	private bool _low, _gearWasUp, _beaconOff, _lightsOff, _crashed;
	private double _airS, _apS, _rainS, _iceS, _stallS, _overS, _jerkSum, _ballSum, _turnSum, _throttleSum;
	private int _jerkN, _ballN, _turnN;
	private double _gearUpS = double.NaN, _gearDownAgl = double.NaN;
	private readonly List<(double Alt, double Ias, double Vs, double Agl)> _level = [];
	private double _formationS, _frontS, _tailS, _minGap = double.NaN, _leaderSum;
	private int _leaderN, _firstRank, _lastRank;
	/// <summary>
	/// The last finished leg; it survives the next takeoff until a leg of at least 30 s replaces it
	/// or Reset clears it.
	/// </summary>
	private Dictionary<string, double> _done = [];
	private string _armed = "";

	/// The group: its leader, each other aircraft's name and where it is, and the point they race to.
	public Func<(string Leader, IReadOnlyList<(string Name, double Lat, double Lon)> Others, double Nx, double Ny)>? Group { get; set; }

	public void Sample(SimInstruments v, DateTime now)
	{
		lock (_gate)
		{
			bool air = !v.OnGround;
			// The first reading after construction or Reset only records the state, so a watch
			// started mid-flight never sees a liftoff.
			if (!_seen) { _seen = true; _air = air; return; }
			if (air && !_air) Start(v, now);
			else if (!air && _air) Stop(v);
			_air = air;
			// Started in the air, the watch has no takeoff time, so nothing is tallied until it
			// has landed and lifted off again.
			if (!air || _takeoffAt == default) return;

			if (double.IsFinite(v.Bank)) _bankMax = Math.Max(_bankMax, Math.Abs(v.Bank));
			if (double.IsFinite(v.G) && v.G is > -5 and < 10) { _gMax = double.IsNaN(_gMax) ? v.G : Math.Max(_gMax, v.G); _gMin = double.IsNaN(_gMin) ? v.G : Math.Min(_gMin, v.G); }
			if (double.IsFinite(v.Pitch) && v.Vs > 300) _climbPitch = double.IsNaN(_climbPitch) ? v.Pitch : Math.Max(_climbPitch, v.Pitch);
			// Only banks past 10 degrees mark a side, and shallower banks keep the old one, so
			// +15, 3, -15 counts one swap.
			if (double.IsFinite(v.Bank) && Math.Abs(v.Bank) > 10)
			{
				int s = Math.Sign(v.Bank);
				if (_lastSide != 0 && s != _lastSide) _swaps++;
				_lastSide = s;
			}
			if (v.Crashed) _crashed = true;
			if ((now - _lastSecond).TotalSeconds < 1) return;

			// The first tick after Start passes the check above and counts as one second; later
			// gaps clamp to two, so a 10 s pause in readings adds only 2 s.
			double dt = Math.Clamp(_lastSecond == default ? 1 : (now - _lastSecond).TotalSeconds, 0, 2);
			_lastSecond = now;
			Second(v, now, dt);
		}
	}

	private void Start(SimInstruments v, DateTime now)
	{
		_takeoffAt = now;
		_lastSecond = default;
		_bankMax = 0;
		_gMax = _gMin = _climbPitch = double.NaN;
		_swaps = _lastSide = _flapMoves = _goArounds = 0;
		_lastFlaps = v.FlapsIndex;
		_lastVs = double.NaN;
		_lastThrottle = Throttle(v);
		_low = false; _gearWasUp = false;
		// The third light entry is read once at liftoff; Stop reads the first entry at touchdown.
		_beaconOff = v.Lights is { Length: > 2 } lt && !lt[2];
		_lightsOff = false;
		_crashed = false;
		_airS = _apS = _rainS = _iceS = _stallS = _overS = _jerkSum = _ballSum = _turnSum = _throttleSum = _formationS = _frontS = _tailS = 0;
		_jerkN = _ballN = _turnN = _leaderN = 0;
		_gearUpS = _gearDownAgl = _minGap = double.NaN;
		_leaderSum = 0;
		_firstRank = _lastRank = 0;
		_level.Clear();
	}

	private void Stop(SimInstruments v)
	{
		if (_takeoffAt == default) return;
		_lightsOff = v.Lights is { Length: > 0 } lt && !lt[0];
		// A hop too short to give a leg, such as a bounce at touchdown, keeps the leg already landed.
		var leg = Build();
		if (leg.Count > 0) _done = leg;
		_takeoffAt = default;
	}

	private void Second(SimInstruments v, DateTime now, double dt)
	{
		_airS += dt;
		if (v.ApMaster) _apS += dt;
		if (v.Precip is 4 or 8) _rainS += dt;
		if (WidgetCatalog.IcingConditions(v)) _iceS += dt;
		if (v.Stall) _stallS += dt;
		if (v.Overspeed) _overS += dt;
		if (double.IsFinite(v.Vs))
		{
			if (double.IsFinite(_lastVs)) { _jerkSum += Math.Abs(v.Vs - _lastVs); _jerkN++; }
			_lastVs = v.Vs;
		}
		if (double.IsFinite(v.Ball)) { _ballSum += Math.Abs(v.Ball); _ballN++; }
		if (double.IsFinite(v.Bank) && Math.Abs(v.Bank) > 5) { _turnSum += Math.Abs(v.Bank); _turnN++; }
		double th = Throttle(v);
		if (double.IsFinite(th))
		{
			if (double.IsFinite(_lastThrottle)) _throttleSum += Math.Abs(th - _lastThrottle);
			_lastThrottle = th;
		}
		if (double.IsFinite(v.FlapsIndex))
		{
			if (double.IsFinite(_lastFlaps) && v.FlapsIndex != _lastFlaps) _flapMoves++;
			_lastFlaps = v.FlapsIndex;
		}

		if (v.GearRetractable && v.Gear is { Length: > 0 } gear && double.IsFinite(gear[0]))
		{
			// Gear counts as up only when every finite value is below 0.5. The first such second
			// records time since takeoff, and each extension after being up overwrites the AGL, so
			// the last one before landing remains.
			bool up = gear.Where(double.IsFinite).All(x => x < 0.5);
			if (up && double.IsNaN(_gearUpS)) _gearUpS = (now - _takeoffAt).TotalSeconds;
			if (up) _gearWasUp = true;
			else if (_gearWasUp && double.IsFinite(v.Agl)) { _gearDownAgl = v.Agl; _gearWasUp = false; }
		}

		if (double.IsFinite(v.Agl))
		{
			// After two minutes aloft, dropping below 300 ft AGL arms a go-around, counted once
			// the aircraft is back above 800 ft and climbing faster than 300.
			if (v.Agl < 300 && (now - _takeoffAt).TotalSeconds > 120) _low = true;
			if (_low && v.Agl > 800 && v.Vs > 300) { _goArounds++; _low = false; }
		}
		if (double.IsFinite(v.Alt) && double.IsFinite(v.Vs) && double.IsFinite(v.Agl) && v.Agl > 3000 && Math.Abs(v.Vs) < 300)
			_level.Add((v.Alt, v.Ias, v.Vs, v.Agl));

		var g = Group?.Invoke();
		if (g is not { } gr || !double.IsFinite(v.Lat)) return;
		double gap = double.NaN;
		// gap ends as the nearest other aircraft's distance; with no others it stays NaN, and
		// neither minimum gap nor formation time moves.
		foreach (var (name, lat, lon) in gr.Others)
		{
			double d = Geo.Nm(v.Lat, v.Lon, lat, lon);
			gap = double.IsNaN(gap) ? d : Math.Min(gap, d);
			if (gr.Leader is { } ld && name == ld) { _leaderSum += d; _leaderN++; }
		}
		if (double.IsFinite(gap))
		{
			_minGap = double.IsNaN(_minGap) ? gap : Math.Min(_minGap, gap);
			if (gap <= 1) _formationS += dt;
		}
		if (gr.Others.Count > 0 && double.IsFinite(gr.Nx))
		{
			double mine = Geo.Nm(v.Lat, v.Lon, gr.Nx, gr.Ny);
			List<double> theirs = [.. gr.Others.Select(o => Geo.Nm(o.Lat, o.Lon, gr.Nx, gr.Ny))];
			if (theirs.All(t => mine < t)) _frontS += dt;
			if (theirs.All(t => mine > t)) _tailS += dt;
			// Rank is one plus the number of aircraft nearer the target point, so the nearest is
			// 1; first and latest ranks later give overtake.
			int rank = 1 + theirs.Count(t => t < mine);
			if (_firstRank == 0) _firstRank = rank;
			_lastRank = rank;
		}
	}

	private static double Throttle(SimInstruments v) => v.Throttle?.Where(double.IsFinite).ToList() is { Count: > 0 } t ? t.Average() : double.NaN;

	private Dictionary<string, double> Build()
	{
		Dictionary<string, double> m = [];
		// Non-finite values are left out, so a value never set, such as gear never raised, gives
		// no entry.
		void Put(string id, double v) { if (double.IsFinite(v)) m[id] = Math.Round(v, 3); }
		if (_airS < 30) return m;
		Put("bankmax", _bankMax);
		// gdev is the greater departure from 1 G either way: peaks of 1.8 and 0.6 give max(0.8,
		// 0.4) = 0.8.
		if (double.IsFinite(_gMax)) { Put("gmax", _gMax); Put("gmin", _gMin); Put("gdev", Math.Max(_gMax - 1, 1 - _gMin)); }
		if (_jerkN > 10) Put("vsjerk", _jerkSum / _jerkN);
		if (_ballN > 10) Put("ball", _ballSum / _ballN);
		if (_turnN > 5) Put("turnbank", _turnSum / _turnN);
		Put("rollswap", _swaps);
		Put("climbpitch", _climbPitch);
		if (_level.Count > 0)
		{
			double top = _level.Max(l => l.Alt);
			// Cruise is the level samples within 1500 ft of the highest, and needs at least 60 of
			// them before its spreads are put.
			List<(double Alt, double Ias, double Vs, double Agl)> band = _level.Where(l => l.Alt >= top - 1500).ToList();
			if (band.Count >= 60)
			{
				Put("cruisewander", Sd(band.Select(c => c.Alt)));
				List<double> ias = band.Select(c => c.Ias).Where(double.IsFinite).ToList();
				if (ias.Count >= 60) Put("cruiseias", Sd(ias));
			}
		}
		// A percentage of airborne time: 600 s on autopilot in 1200 s gives 50.
		Put("apfrac", 100.0 * _apS / _airS);
		Put("throttle", _throttleSum);
		Put("gearup", _gearUpS);
		Put("geardown", _gearDownAgl);
		Put("flapmoves", _flapMoves);
		if (_rainS > 0) Put("rain", _rainS);
		if (_iceS > 0) Put("icing", _iceS);
		if (_stallS > 0) Put("stall", _stallS);
		if (_overS > 0) Put("overspeed", _overS);
		if (_goArounds > 0) Put("goaround", _goArounds);
		if (_crashed) Put("crashed", 1);
		if (_beaconOff) Put("beaconoff", 1);
		if (_lightsOff) Put("lightsoff", 1);
		if (_leaderN > 10) Put("leaderdist", _leaderSum / _leaderN);
		if (double.IsFinite(_minGap)) Put("mingap", _minGap);
		if (_formationS > 0) Put("formation", _formationS);
		if (_frontS > 0) Put("front", _frontS);
		if (_tailS > 0) Put("tail", _tailS);
		// Put only when rank improved: first 4 and last 2 gives 2.
		if (_firstRank > 0 && _firstRank > _lastRank) Put("overtake", _firstRank - _lastRank);
		return m;
	}

	/// <summary>
	/// Population standard deviation, dividing by the count; callers pass at least 60 values.
	/// </summary>
	private static double Sd(IEnumerable<double> v) { var l = v.ToList(); double m = l.Average(); return Math.Sqrt(l.Sum(x => (x - m) * (x - m)) / l.Count); }

	/// The leg just landed, or empty if nothing has.
	public Dictionary<string, double> LastLeg() { lock (_gate) return new(_done); }

	public void Reset() { lock (_gate) { _seen = false; _takeoffAt = default; _done = []; } }

	/// <summary>Starts the leg over while <paramref name="now"/> holds (a replay, or medals
	/// turned off), so what was sampled then never counts.</summary>
	public void Restart(bool now) { if (now) Reset(); }

	/// <summary>Points the watch at the group's arrival airport and aircraft set-up: a new airport
	/// starts the leg over, since its facts were for the other one; a set-up change alone (a pilot
	/// joining) keeps the leg in flight.</summary>
	public void Arm(string icao, string key)
	{
		lock (_gate) { if (icao == _armed) return; _armed = icao; }
		Reset();
	}
}
