using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZensaVio.Sim;

/// <summary>
/// Everything ZENSAVIO listens to in the flight simulator, over SimConnect.
/// <para>
/// The link runs on its own thread. All calls into SimConnect are made from that thread and from
/// nowhere else; other threads queue work and wake the thread, which does the calls and hands
/// the results on to subscribers.
/// </para>
/// </summary>
public sealed partial class SimService : IDisposable
{
	public bool Connected => _connected;
	public bool InFlight => _inFlightShown;
	/// <summary>
	/// What the link is actually reporting right now, before the grace applied to
	/// <see cref="InFlight"/> has had its say.
	/// </summary>
	public bool InAircraftNow => _inFlight;
	public bool CameraInAircraft => _camera >= 0 && AircraftView(_camera);
	/// <summary>The sim's raw camera state.</summary>
	public int Camera => _camera;
	public bool CameraKnown => _camera >= 0;
	public bool OnFoot => _onFoot;
	public event Action<bool>? OnFootChanged;

	/// <summary>Whether a raw camera state counts as a view from the aircraft.</summary>
	public static bool AircraftView(int camera)
		=> camera is not (0 or 11 or 12 or 14 or 16 or 30 or 32 or 35);

	// Whether a position is so close to 0, 0 that it can only mean the sim has not reported one.
	public static bool Nowhere(double lat, double lon) => System.Math.Abs(lat) < 0.01 && System.Math.Abs(lon) < 0.01;

	public bool Paused => _paused;
	/// <summary>Whether the sim is playing a replay: from its "replay starting" flow event to "replay ended".</summary>
	public bool IsReplay => _replay;
	public event Action<bool>? PausedChanged;
	public event Action? Crashed;
	/// <summary>
	/// The sim's own events: <c>kind</c> is the <c>SIMCONNECT_SIMSYSTEM_EVENT_*</c> value,
	/// <c>path</c> is the file involved where the sim sends one and empty otherwise.
	/// </summary>
	public event Action<int, string>? FlowEvent;
	void OnFlowEvent(System.ReadOnlySpan<byte> buf)
	{
		if (buf.Length < 16) return;
		var kind = (int)U32(buf, 12);
		string path;
		// The file name runs to 256 bytes after a 16-byte header, and the packet can come back
		// trimmed to the header when there is no name, so only the bytes actually there are read.
		if (buf.Length >= 16 + 256) path = Cstr(buf.Slice(16, 256)).Trim();
		else if (buf.Length > 16) path = Cstr(buf[16..]).Trim();
		else path = "";
		// Kinds outside the name table are still passed on to subscribers, only logged as unknown.
		var name = kind >= 0 && kind < FlowEventNames.Length ? FlowEventNames[kind] : "unknown (" + kind + ")";
		if (kind is 12 or 13) _replay = kind == 12;
		Say("info", $"flow event: {name}{(path.Length > 0 ? " (" + Path.GetFileName(path) + ")" : "")}, camera state {_camera}");
		Invoke("FlowEvent", () => FlowEvent?.Invoke(kind, path));
	}
	void OnPause(bool on)
	{
		// Repeated reports of the same state raise no event.
		if (_paused == on) return;
		_paused = on;
		Say("info", on ? "the sim is paused" : "the sim is running again");
		Invoke("PausedChanged", () => PausedChanged?.Invoke(on));
	}

	public event Action<bool>? InFlightChanged;

	public string SimVersion => _simVersion;
	public SimPosition? Last { get { lock (_gate) return _last; } }
	public event Action<SimPosition>? Position;
	public event Action<SimLanding>? Landed;
	public event Action<bool, string>? Connection;
	public event Action<IReadOnlyList<SimAirport>>? AirportsResolved;
	public event Action<string, IReadOnlyList<SimAirport>>? AirportListLearned;
	public event Action<SimFlight>? Flight;
	public event Action<SimApproach>? Approach;
	public event Action<SimApproachIls>? ApproachIls;
	public event Action<SimLandingConditions>? LandingConditions;
	/// <summary>The wheels making or losing ground contact.</summary>
	public event Action<bool>? GroundChanged;
	public event Action<string, string>? Aircraft;
	/// <summary>
	/// The class of the aircraft the sim has loaded (floatplane, flyingboat, and so on), from the
	/// sim's own figures; empty when it cannot be told.
	/// </summary>
	public event Action<string>? AircraftKind;
	/// <summary>The aircraft's own type, from its model string or else from its title.</summary>
	public event Action<string>? AircraftType;
	void PublishKind()
	{
		if (!_kindRaw.HasValue) return;
		var (title, engineType, engines, weight, model, onFloat) = _kindRaw.Value;
		var kind = AircraftKinds.Classify(title, engineType, engines, weight, model, onFloat, _kindTitle);
		var title2 = AircraftKinds.TypeInTitle(_kindTitle);
		Say("info", $"Aircraft kind: {(kind.Length > 0 ? kind : "unknown")} ({title}, engine type {engineType:0}, {engines:0} engines, {weight:0} lb, {model}{(onFloat ? ", on floats" : "")}{(title2.Length > 0 ? ", the title says " + title2 : "")})");
		// Kept for other parts of the link, which treat a floatplane or flying boat as
		// water-capable.
		var water = onFloat || kind is "floatplane" or "flyingboat";
		_waterKind = water;
		Invoke("AircraftKind", () => AircraftKind?.Invoke(kind));
		// The model string first; a model string no real type starts with loses to a type named
		// in the title.
		var icao = AircraftKinds.IcaoType(model);
		if (icao == null || icao.Length == 0) icao = AircraftKinds.ByName(model);
		// When the model gives no known type and the title names one, the title wins.
		var type = AircraftKinds.FromModel(icao).Length == 0 && title2.Length > 0 ? title2 : icao;
		Invoke("AircraftType", () => AircraftType?.Invoke(type));
	}
	/// <summary>Vne and Vfe when the aircraft reports them; nulls when not.</summary>
	public (double? Vne, double? Vfe) DesignSpeeds { get; private set; }
	public event Action<string, string>? Log;

	/// <summary>
	/// Which flight simulator is running ("MSFS 2024", "MSFS 2020" or ""), looked up at most once
	/// a second.
	/// </summary>
	public static string RunningSim()
	{
		Refresh();
		lock (RunningGate) return _running;
	}
	public static string RunningSims() { Refresh(); lock (RunningGate) return _runningAll; }

	/// <summary>Every simulator running, from a lookup no older than a second.</summary>
	public static string RunningSimsNow()
	{
		lock (RunningGate)
			if (_snapAt != 0 && Environment.TickCount64 - _snapAt < 1000) return _runningAll;
		Snapshot();
		lock (RunningGate) return _runningAll;
	}

	/// <summary>Which sim is running now, re-read from Windows' own view.</summary>
	public static string RunningSimNow()
	{
		Snapshot();
		lock (RunningGate) return _running;
	}

	/// <summary>The pid of the running sim, for the kill button; the preferred one of the two (2024, then 2020).</summary>
	public static int RunningPid()
	{
		Refresh();
		lock (RunningGate) return _pid2024 != 0 ? _pid2024 : _pid2020;
	}

	/// <summary>The pid of a running MSFS 2024, or 0.</summary>
	public static int RunningPid2024() { Refresh(); lock (RunningGate) return _pid2024; }

	/// <summary>Whether a Stream Deck process is running now.</summary>
	public static bool StreamDeckRunning() { Refresh(); lock (RunningGate) return _pidDeck != 0; }

	// A fresh lookup at most once a second. The snapshot is kept while the processes it found are
	// still alive, for longer when a sim was found than when none was.
	static void Refresh()
	{
		var now = Environment.TickCount64;
		int pid2024, pid2020;
		long snapAt;
		// The fields are copied under the lock and the process checks run outside it, so a slow
		// check does not hold up other callers.
		lock (RunningGate)
		{
			if (_checkedAt != 0 && now - _checkedAt < 1000) return;
			_checkedAt = now;
			pid2024 = _pid2024;
			pid2020 = _pid2020;
			snapAt = _snapAt;
		}
		var anyRunning = pid2024 != 0 || pid2020 != 0;
		// A snapshot that found a sim is kept for HeldSnapshotMs, one that found none is redone
		// after 3 seconds so a starting sim is seen soon.
		var stale = snapAt == 0 || now - snapAt >= (anyRunning ? HeldSnapshotMs : 3000);
		// A sim that has exited ends the held snapshot early; any answer other than true counts as
		// gone.
		if (!stale && pid2024 != 0 && SimProcess.Alive(pid2024, "FlightSimulator2024.exe") != true) stale = true;
		if (!stale && pid2020 != 0 && SimProcess.Alive(pid2020, "FlightSimulator.exe") != true) stale = true;
		if (stale) Snapshot();
	}

	static void Snapshot()
	{
		var snap = SimProcess.Look();
		var two = snap.Pid2024 != 0;
		var one = snap.Pid2020 != 0;
		var value = two ? "MSFS 2024" : one ? "MSFS 2020" : "";
		var now = Environment.TickCount64;
		lock (RunningGate) { _running = value; _runningAll = two && one ? "MSFS 2024 and MSFS 2020" : value; _pid2024 = snap.Pid2024; _pid2020 = snap.Pid2020; _pidDeck = snap.PidStreamDeck; _snapAt = now; _checkedAt = now; }
	}

	public void Start()
	{
		try
		{
			lock (_gate)
			{
				if (_disposed)
				{
					Say("warn", "SimService has been disposed and cannot start");
					return;
				}
				if (_thread is { IsAlive: true }) return;
				// Cleared before the new thread starts so it does not see the stop signal of the
				// previous run.
				_stopping.Reset();
				_thread = new Thread(Run) { IsBackground = true, Name = "ZensaVio.Sim" };
				_thread.Start();
			}
			Say("info", "Sim link started");
		}
		catch (Exception ex)
		{
			Say("error", "Sim link could not start: " + ex.Message);
		}
	}

	public void Stop()
	{
		try
		{
			Thread? thread;
			lock (_gate)
			{
				thread = _thread;
				_thread = null;
			}
			if (thread == null) return;
			_stopping.Set();
			_wake.Set();
			// The link thread is joined for at most 5 seconds; past that Dispose leaves the wait
			// handles alone.
			if (!thread.Join(5000))
			{
				_stuck = true;
				Say("warn", "Sim link thread did not stop in time; it is a background thread and will not hold the process");
			}
			else Say("info", "Sim link stopped");
		}
		catch (Exception ex)
		{
			Say("error", "Sim link did not stop cleanly: " + ex.Message);
		}
	}

	public void ResolveAirports(IEnumerable<string> icaos)
	{
		try
		{
			var wanted = new HashSet<string>(StringComparer.Ordinal);
			foreach (var icao in icaos)
			{
				var code = icao?.Trim().ToUpperInvariant();
				if (!string.IsNullOrEmpty(code)) wanted.Add(code);
			}
			// Names are normalised first so the dropped count reflects distinct codes; trimmed and
			// upper-cased, "egll " and "EGLL" count once.
			if (!_connected)
			{
				Say("warn", $"Not connected to a simulator, so {wanted.Count} airport look-up(s) were dropped");
				return;
			}
			if (wanted.Count == 0) return;
			lock (_gate)
			{
				// A newer look-up replaces any that has not been sent yet, not adds to it.
				_pending.Clear();
				_pending.UnionWith(wanted);
				_airportsWanted = true;
			}
			_wake.Set();
		}
		catch (Exception ex)
		{
			Say("error", "Airport look-up failed: " + ex.Message);
		}
	}

	public void LearnAirports()
	{
		lock (_gate) _learnWanted = true;
		try { _wake.Set(); }
		catch (ObjectDisposedException) { }
	}

	public void Dispose()
	{
		Stop();
		lock (_gate)
		{
			if (_disposed) return;
			_disposed = true;
		}
		// A thread that did not stop may still wait on these.
		if (_stuck) return;
		_wake.Dispose();
		_stopping.Dispose();
	}

	void Run()
	{
		try
		{
			while (!_stopping.IsSet)
			{
				if (_handle == 0)
				{
					TryOpen();
					if (_handle == 0)
					{
						_stopping.Wait(3000);
						continue;
					}
				}
				// Waking on the timeout as well as on queued work keeps the regular reads going
				// when no caller wakes the thread.
				_wake.WaitOne(WakeTimeoutMs);
				if (_stopping.IsSet) break;
				if (!Drain())
				{
					Drop("the SimConnect link failed");
					continue;
				}
				SendPendingRequests();
				SendLayoutRequest();
				SendCardProbe();
				SendFactsRequest();
				SendIlsRequest();
				SendRunwaysRequest();
				SyncInstruments();
				SendCommands();
				SendNavaidRequests();
				SyncFrames();
				// The presence tracker returns a value only when the shown in-flight state should
				// change, which applies the grace behind InFlight.
				if (_presence.Tick(Environment.TickCount64) is bool shown) ShowInFlight(shown);
				if (DateTime.UtcNow - _lastProcessCheck > TimeSpan.FromMilliseconds(3000))
				{
					_lastProcessCheck = DateTime.UtcNow;
					// An empty name means no sim process at all; a live process with a different
					// pid means the one connected to was replaced, so the link drops and
					// reconnects.
					if (RunningSim().Length == 0) Drop("the simulator process has gone");
					else if (_openPid != 0 && SimProcess.Alive(_openPid, _openExe) == false)
						Drop("the sim it was connected to has gone (a crash, or a freeze it was ended for); connecting to the one running now");
				}
			}
		}
		catch (Exception ex)
		{
			Say("error", "Sim link thread stopped: " + ex.Message);
		}
		finally
		{
			// Runs on every exit, including an exception, so the handle is always released by the
			// link thread itself.
			Drop(null);
		}
	}

	void SendCommands()
	{
		var now = DateTime.UtcNow;
		// Reads that never got answered stop waiting the way other stuck commands do; a sim
		// that drops a data request reply must not leak the waiting table for the session.
		foreach (var (id, call) in _reads.Where(p => now - p.Value.Sent > TimeSpan.FromSeconds(10)).ToList())
		{
			_reads.Remove(id);
			SafeCall(() => call.Req.Done(null));
		}
		// An input list the sim never answered would block the next request forever.
		if (_inputs is { } pending && now - pending.Started > TimeSpan.FromSeconds(10))
		{
			_inputs = null;
			SafeCall(() => pending.Done(null));
		}
		ExpireObjects(now);
		if (_handle == 0 || _lib == null)
		{
			// Not connected any more: what was waiting cannot be sent, and holding it until a
			// sim shows up would send it into a flight it was not meant for.
			while (_out.TryDequeue(out var dropped)) Fail(dropped);
			return;
		}
		// A burst could monopolise the link thread (and with it the position reads); leftovers
		// wait for the next pass.
		for (var sent = 0; sent < 100 && _out.TryDequeue(out var c); sent++)
		{
			if (c is SendEvent s) DoSend(s);
			else if (c is SetVar v) DoSet(v);
			else if (c is ReadVars rv) DoRead(rv);
			else if (c is SetInput si)
			{
				if (Check(_lib.SetInputEvent(_handle, si.Hash, si.Value), si.What)) CommandSent();
			}
			else if (c is WatchInputs wi)
			{
				var refused = 0;
				foreach (var h in wi.Hashes)
				{
					// A control that is to stay watched is not let go.
					if (!wi.On && KeepWatching?.Invoke(h) == true) continue;
					if (_lib.WatchInputEvent(_handle, h, wi.On) != 0) refused++;
				}
				if (refused > 0)
					Say("info", $"{refused} of {wi.Hashes.Length} cockpit controls could not be {(wi.On ? "watched" : "let go")}");
			}
			else if (c is MailboxWriteCmd mwc) DoMailboxWrite(mwc);
			else if (c is CreateObjectCmd or MoveObjectCmd or RemoveObjectCmd or ListObjectsCmd or ObjectEventCmd or ScanObjectsCmd or SetObjectValuesCmd) DoObject(c);
			else if (c is ListInputs li)
			{
				// One list request at a time; another one while it is pending is answered with null.
				if (_inputs is not null) SafeCall(() => li.Done(null));
				else if (Check(_lib.EnumerateInputEvents(_handle, InputEventsRequest), li.What)) _inputs = (li.Done, [], now);
				else SafeCall(() => li.Done(null));
			}
		}
		// Drained: the next "queue full" is worth reporting again.
		if (_out.IsEmpty) Interlocked.Exchange(ref _queueFullSaid, 0);
	}

	void DoSend(SendEvent e)
	{
		if (!_eventIds.TryGetValue(e.Name, out var id))
		{
			// Each event name is mapped once; later sends reuse its id.
			id = 1000u + (uint)_eventIds.Count;
			if (!Check(_lib.MapClientEventToSimEvent(_handle, id, e.Name), e.What)) return;
			_eventIds[e.Name] = id;
		}
		// Zero or one data word goes through the plain transmit; two or more need the extended
		// call, with missing words after the second sent as 0.
		var rc = e.Data.Length <= 1
			? _lib.TransmitClientEvent(_handle, id, e.Data.Length == 1 ? e.Data[0] : 0u)
			: _lib.TransmitClientEventEx1(_handle, id, e.Data[0], e.Data[1], e.Data.ElementAtOrDefault(2), e.Data.ElementAtOrDefault(3), e.Data.ElementAtOrDefault(4));
		if (Check(rc, e.What)) CommandSent();
	}

	void DoSet(SetVar s)
	{
		var key = s.Name + "|" + s.Unit;
		if (!_setDefines.TryGetValue(key, out var id))
		{
			// Keyed on name and unit together, since the same variable set in two units needs two
			// definitions.
			id = 1000u + (uint)_setDefines.Count;
			if (!Check(_lib.AddToDataDefinition(_handle, id, s.Name, s.Unit, 4, 0f, Unused), s.What)) return;
			_setDefines[key] = id;
		}
		if (Check(_lib.SetDataOnSimObject(_handle, id, s.Value), s.What)) CommandSent();
	}

	// Every read-back request takes a data-definition id from 3000 to 3900, skipping those still
	// waiting for an answer. An id that was defined before is cleared before it is built again.
	void DoRead(ReadVars r)
	{
		var id = _nextRead;
		// Scans forward from the last id handed out, wrapping from 3900 back to the first read id;
		// the bound of 901 covers every id in 3000..3900 once, so a full table ends the loop
		// instead of spinning.
		for (var safety = 0; _reads.ContainsKey(id) && safety < 901; safety++)
			id = id >= 3900 ? FirstReadDefine : id + 1;
		// The next request starts after this one, so a fresh id is preferred over one whose answer
		// has only just arrived.
		_nextRead = id >= 3900 ? FirstReadDefine : id + 1;
		// Every id in the range is still waiting for its answer: the request fails rather than
		// reusing one and mixing up two answers.
		if (_reads.ContainsKey(id))
		{
			SafeCall(() => r.Done(null));
			return;
		}
		// The id has been defined before: its old definition has to go first.
		if (_readUsed.Contains(id))
		{
			if (!_lib.HasClearDefinition || !Check(_lib.ClearDataDefinition(_handle, id), "read-once clear"))
			{
				SafeCall(() => r.Done(null));
				return;
			}
			_readUsed.Remove(id);
		}
		_readUsed.Add(id);
		foreach (var (name, unit) in r.Vars)
			if (!Check(_lib.AddToDataDefinition(_handle, id, name, unit, 4, 0f, Unused), "read-once " + name))
			{
				SafeCall(() => r.Done(null));
				return;
			}
		if (!Check(_lib.RequestDataOnSimObject(_handle, id, id, r.Obj, 1, 0), "read-once request"))
		{
			SafeCall(() => r.Done(null));
			return;
		}
		_reads[id] = (r, DateTime.UtcNow);
	}

	bool OnReadOnce(ReadOnlySpan<byte> buf, int dataAt)
	{
		var id = U32(buf, 12);
		// Ids below the read range belong to other data requests, which are handled elsewhere;
		// false tells the caller this packet was not a read-back.
		if (id < FirstReadDefine || !_reads.Remove(id, out var call)) return false;
		var n = call.Req.Vars.Length;
		// Each value was defined as 8 bytes (datum type 4), so n values need n * 8 bytes after the
		// header; for three values that is 24.
		if (buf.Length < dataAt + n * 8)
		{
			// Shorter than what was asked for: say so instead of leaving the caller waiting.
			SafeCall(() => call.Req.Done(null));
			return true;
		}
		var vals = new double[n];
		for (var i = 0; i < n; i++) vals[i] = F64(buf, dataAt + i * 8);
		// Nothing about the reading is judged here: which values are right depends on what the
		// caller asked for.
		SafeCall(() => call.Req.Done(vals));
		return true;
	}

	void OnInputEventChanged(ReadOnlySpan<byte> buf)
	{
		if (buf.Length < 32) return;
		// The hash as it came off the sim, published unchanged.
		var hash = BitConverter.ToUInt64(buf.Slice(12, 8));
		// A non-zero value here means the change is not a plain number, and only numbers are
		// published.
		if (U32(buf, 20) != 0) return;
		var value = BitConverter.ToDouble(buf.Slice(24, 8));
		if (!double.IsFinite(value)) return;
		Invoke("InputEventChanged", () => InputEventChanged?.Invoke(hash, value));
	}

	void OnInputEvents(ReadOnlySpan<byte> buf)
	{
		// The list answer is matched to the one request this sends and dropped when nothing is
		// waiting for it, including one that already timed out.
		if (buf.Length < 28 || U32(buf, 12) != InputEventsRequest || _inputs is null) return;
		var pending = _inputs.Value;
		var count = (int)U32(buf, 16);
		var packet = U32(buf, 20);
		var packets = U32(buf, 24);
		// The stride is worked out from the packet rather than assumed: 10 entries in 800 bytes
		// past the header give 80 bytes each, of which the first 64 are the name and the next 8
		// the hash.
		var rowBytes = count > 0 ? (buf.Length - 28) / count : 0;
		// Too few bytes per entry is a build whose entries are not what this was written for: an
		// event name is 64 bytes and its hash 8, so a shorter stride cannot be read safely.
		if (count > 0 && rowBytes < 72)
		{
			Say("warn", $"the sim's list of cockpit controls came in a shape ZENSAVIO does not know ({buf.Length} bytes for {count}); it is skipped");
			_inputs = null;
			SafeCall(() => pending.Done(null));
			return;
		}
		for (var i = 0; i < count; i++)
		{
			var row = 28 + i * rowBytes;
			var name = Cstr(buf.Slice(row, 64)).Trim();
			var hash = BitConverter.ToUInt64(buf.Slice(row + 64, 8));
			if (name.Length > 0) pending.Acc.Add(new SimInputEvent(name, hash));
		}
		// The list can arrive split over several packets; entries are gathered until the last one,
		// whose index is packets - 1, and only then handed over.
		if (packet + 1 < packets) return;
		_inputs = null;
		Say("info", $"the aircraft lists {pending.Acc.Count} cockpit controls of its own");
		SafeCall(() => pending.Done(pending.Acc));
	}
}
