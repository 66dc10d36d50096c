using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ZensaVio.Sim;

/// <summary>
/// The link's own state: its locks and signals, what is queued for the sim and what waits on its
/// answers, and the runway and placed-object bookkeeping.
/// </summary>
public sealed partial class SimService : IDisposable
{
    // ---- threads ---------------------------------------------------------------------------
    private readonly object _gate = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly ManualResetEventSlim _stopping = new(false);

    // ---- what other threads ask for ----------------------------------------------------------
    private readonly ConcurrentQueue<Outgoing> _out = new();
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);
    private readonly HashSet<string> _factsAsked = [], _ilsAsked = [], _layoutAsked = [], _runwaysAsked = [];
    private readonly Queue<string> _factsWanted = new(), _ilsWanted = new(), _layoutWanted = new(), _runwaysWanted = new();
    private readonly Dictionary<string, SimValues> _instrWanters = [];
    private int _instrSynced = -1;

    // ---- the link thread's own tables ----------------------------------------------------------
    private readonly Dictionary<string, uint> _eventIds = [], _setDefines = [];
    private readonly HashSet<uint> _readUsed = [], _controlOk = [], _instrShortSaid = [], _objects = [], _abandoned = [];
    private readonly Dictionary<uint, (ReadVars Req, DateTime Sent)> _reads = [];
    private readonly Dictionary<uint, int> _instrPeriod = [], _cardProbeCount = [];
    private readonly Dictionary<uint, (CreateObjectCmd Command, DateTime Sent, uint Token)> _creating = [];
    private readonly Dictionary<string, (uint Define, int Count)> _valueDefines = [];
    private readonly Dictionary<string, SimNavaid> _navaids = [];
    private readonly Dictionary<uint, string> _packets = [];
    private readonly Queue<uint> _packetOrder = new();
    private uint _nextRead = FirstReadDefine;
    private uint _ilsRequest = IlsRequestFirst;
    private uint _layoutRequest = LayoutRequestFirst;
    private uint _runwaysRequest = RunwaysRequestFirst;
    private uint _nextSpawn = SpawnRequestFirst;

    // ---- the aircraft and the session ------------------------------------------------------------
    private readonly AircraftPresence _presence = new();
    private readonly TouchdownWatch _touch = new();
    private readonly FuelBurn _burn = new();
    private SimInstruments _instr = new();
    private List<SimAirport> _learnt = [];
    private volatile int _camera = -1;
    private string _simVersion = "", _lastLoadError = "", _openExe = "", _kindTitle = "";
    private DateTime _lastProcessCheck, _navAskedAt = DateTime.MinValue;
    private long _aircraftAskedMs, _lastDescentTick, _lastCommandAt;
    private double _lastCmd = double.NaN;

    private const uint SpawnRequestLast = SpawnRequestFirst + 999;
    // Client event ids for placed objects' events, far above the user aircraft's (from 1000).
    private const uint SendIdBase = 9000;
    private const uint NA = Unused;
    private const string AtcIdVariable = "ATC ID";
    private const int TitleBytes = 256;

    // SimConnect's numbers under the names the receive and request code uses.
    private static class DatumType { public const int Float64 = SimConnectLibrary.DataTypeFloat64, String32 = SimConnectLibrary.DataTypeString32; }
    private static class DataType { public const int Float64 = SimConnectLibrary.DataTypeFloat64, String256 = SimConnectLibrary.DataTypeString256; }
    private static class Period { public const int Never = SimConnectLibrary.PeriodNever, Second = SimConnectLibrary.PeriodSecond, Sim_Frame = SimConnectLibrary.PeriodFrame; }
    private static class Facility { public const int ListWaypoint = SimConnectLibrary.FacilityListWaypoint, ListNdb = SimConnectLibrary.FacilityListNdb, ListVor = SimConnectLibrary.FacilityListVor; }

    /// <summary>The client event ids the sim's system events are subscribed under.</summary>
    private enum SysEvent : uint { Sim = 1, Pause = 2, Crashed = 3, Frame = 4, ObjectAdded = 5, FlightSaved = 6, PositionChanged = 7 }

    // ---- what goes to the sim ----------------------------------------------------------------
    private sealed record SendEvent(string Name, uint[] Data) : Outgoing("sim command " + Name);
    private sealed record SetVar(string Name, string Unit, double Value) : Outgoing("set " + Name);
    private sealed record ReadVars((string Name, string Unit)[] Vars, Action<double[]?> Done, uint Obj) : Outgoing("read-once");
    private sealed record SetInput(ulong Hash, double Value, string Name) : Outgoing("cockpit control " + Name);
    private sealed record WatchInputs(ulong[] Hashes, bool On) : Outgoing("cockpit control watch");
    private sealed record ListInputs(Action<IReadOnlyList<SimInputEvent>?> Done) : Outgoing("list of cockpit controls");

    /// <summary>One airport's ILS scan: its runway ends with an ILS, then one navaid ask per end.</summary>
    private sealed class IlsBuild
    {
        public required string Icao;
        public uint RunwaysRequest;
        public bool RunwaysDone;
        public int VorsLeft;
        public readonly List<(string Name, int Number, string Ils, string Region)> Ends = [];
        public readonly Dictionary<uint, int> VorFor = [];
        public readonly Dictionary<int, RunwayIls> Found = [];
    }

    // ---- which sims run ------------------------------------------------------------------------

    /// <summary>How many simulators run now (0, 1 or 2).</summary>
    public static int RunningCount()
    {
        Refresh();
        lock (RunningGate) return (_pid2024 != 0 ? 1 : 0) + (_pid2020 != 0 ? 1 : 0);
    }

    /// <summary>The process that owns the focused window, or null.</summary>
    public static Process? ForegroundWindow() => SimProcess.Foreground();

    /// <summary>The sims' process names, lower case.</summary>
    public static readonly IReadOnlySet<string> GameProcesses = new HashSet<string> { "flightsimulator2024", "flightsimulator" };

    // ---- runways -------------------------------------------------------------------------------

    /// <summary>An airport's runways from the sim, each with both its ends. The first argument is the airport.</summary>
    public event Action<string, IReadOnlyList<SimRunway>>? AirportRunways;

    // Runway SURFACE values that count as hard; 2 is water.
    private static readonly int[] HardSurfaces = [0, 4, 15, 16, 17, 18, 19, 23];

    /// <summary>Queues an airport's runways once per connection; the caller holds _gate.</summary>
    private void QueueRunways(string icao)
    {
        if (_runwaysAsked.Add(icao)) _runwaysWanted.Enqueue(icao);
    }

    /// <summary>Sim-thread: define the runway query afresh for a new connection.</summary>
    private void DefineRunways(SimConnectLibrary lib, nint handle)
    {
        _runwaysOk = false;
        _runwaysBuild = null;
        lock (_gate)
        {
            _runwaysAsked.Clear();
            _runwaysWanted.Clear();
        }
        if (!lib.HasFacilityData) return;
        string[] fields =
        {
            "OPEN AIRPORT", "LATITUDE", "LONGITUDE",
            "OPEN RUNWAY", "LATITUDE", "LONGITUDE", "HEADING", "LENGTH", "SURFACE",
            "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR",
            "CLOSE RUNWAY", "CLOSE AIRPORT",
        };
        var ok = true;
        foreach (var f in fields)
            ok = ok && Check(lib.AddToFacilityDefinition(handle, RunwaysDefine, f), "runway facility field " + f);
        _runwaysOk = ok;
    }

    /// <summary>Sim-thread: ask for the next wanted airport's runways once the one in flight is done or has taken 15 s.</summary>
    private void SendRunwaysRequest()
    {
        if (_handle == 0 || !_runwaysOk || _lib is null) return;
        if (_runwaysBuild is { } build)
        {
            if (DateTime.UtcNow - _runwaysSentAt < TimeSpan.FromSeconds(15)) return;
            Say("info", $"the sim did not finish sending {build.Icao}'s runways; moving on");
            if (build.Found.Count > 0) FinishRunways(build);
            _runwaysBuild = null;
        }
        string? icao;
        lock (_gate) if (!_runwaysWanted.TryDequeue(out icao)) return;
        _runwaysRequest = RunwaysRequestFirst + (_runwaysRequest - RunwaysRequestFirst + 1) % RunwaysRequestCount;
        _runwaysBuild = new RunwaysBuild { Request = _runwaysRequest, Icao = icao };
        _runwaysSentAt = DateTime.UtcNow;
        Check(_lib.RequestFacilityData(_handle, RunwaysDefine, _runwaysRequest, icao, ""), "airport runways request");
    }

    /// <summary>Sim-thread: one runway of the airport in flight; false when the answer is not its.</summary>
    private bool OnRunwaysData(ReadOnlySpan<byte> buf)
    {
        if (buf.Length < 40 || _runwaysBuild is not { } b || U32(buf, 12) != b.Request) return false;
        var d = buf[40..];
        // A runway is 2 doubles and 7 four-byte values (44 bytes); the airport's own 16 bytes carry nothing needed.
        if (d.Length == 44)
        {
            double lat = F64(d, 0), lon = F64(d, 8), hdg = Deg(F32(d, 16)), lengthM = F32(d, 20);
            int surface = I32(d, 24);
            // The ends sit half the length either side of the centre: the primary one behind it along the heading.
            double half = double.IsFinite(lengthM) ? lengthM / 2 : 0, rad = hdg * Math.PI / 180;
            double dLat = half * Math.Cos(rad) / 111320, dLon = half * Math.Sin(rad) / (111320 * Math.Cos(lat * Math.PI / 180));
            b.Found.Add(new SimRunway(Math.Round(lat - dLat, 7), Math.Round(lon - dLon, 7), Math.Round(lat + dLat, 7), Math.Round(lon + dLon, 7),
                RunwayName(I32(d, 28), I32(d, 32)), RunwayName(I32(d, 36), I32(d, 40)),
                (int)Math.Round(lengthM * 3.28084), Math.Round(hdg, 1),
                surface == WaterSurface ? "W" : HardSurfaces.Contains(surface) ? "H" : "S"));
        }
        else if (d.Length != 16 && !_runwaysSizeSaid)
        {
            _runwaysSizeSaid = true;
            Say("warn", $"airport runways: an answer of {d.Length} bytes that ZENSAVIO does not know; skipped");
        }
        return true;
    }

    /// <summary>Sim-thread: the end of the airport in flight's runways.</summary>
    private bool OnRunwaysDataEnd(ReadOnlySpan<byte> buf)
    {
        if (buf.Length < 16 || _runwaysBuild is not { } b || U32(buf, 12) != b.Request) return false;
        _runwaysBuild = null;
        FinishRunways(b);
        return true;
    }

    private void FinishRunways(RunwaysBuild b)
    {
        try { _wake.Set(); } catch (ObjectDisposedException) { }
        Say("info", $"{b.Icao}'s runways from the sim: {string.Join(", ", b.Found.Select(r => r.End1 + "/" + r.End2))}");
        var list = b.Found.ToList();
        Invoke("AirportRunways", () => AirportRunways?.Invoke(b.Icao, list));
    }

    // ---- placed objects --------------------------------------------------------------------------

    /// <summary>Sim-thread: the sim's id for a placement, matched to it by its request id.</summary>
    private void OnObjectAssigned(ReadOnlySpan<byte> buf)
    {
        if (buf.Length < 20) return;
        uint request = U32(buf, 12), id = U32(buf, 16);
        if (_creating.Remove(request, out var item))
        {
            _objects.Add(id);
            Say("info", $"{item.Command.Title} placed in the sim as object {id}");
            SafeCall(() => item.Command.Done(id));
        }
        else if (_abandoned.Remove(request) && _lib is { } lib)
        {
            // Placed after its caller was told it failed: nobody holds it, so it goes again.
            Say("info", $"a placement the sim answered late (object {id}) is taken back out");
            Check(lib.RemoveObject(_handle, id, ObjectRemoveRequest), "late object remove");
        }
    }

    /// <summary>Sim-thread: one packet of the sim's list of models and liveries.</summary>
    private void OnObjectList(ReadOnlySpan<byte> buf)
    {
        if (buf.Length < 28 || U32(buf, 12) != ObjectListRequest || _listing is not { } list) return;
        int count = Math.Min((int)U32(buf, 16), (buf.Length - 28) / (2 * TitleBytes));
        for (int i = 0; i < count; i++)
        {
            int at = 28 + i * 2 * TitleBytes;
            string title = Cstr(buf.Slice(at, TitleBytes)).Trim();
            if (title.Length > 0) list.Found.Add(new SimObjectTitle(title, Cstr(buf.Slice(at + TitleBytes, TitleBytes)).Trim()));
        }
        // The last packet, numbered outOf - 1, hands the whole list over.
        if (U32(buf, 20) + 1 < U32(buf, 24)) return;
        _listing = null;
        SafeCall(() => list.Done(list.Found));
    }

    /// <summary>Forgets the placed objects and definitions of the old link, answering whoever still waits.</summary>
    private void ResetObjects()
    {
        foreach (var item in _creating.Values)
        {
            Interlocked.Decrement(ref _objectCount);
            DoneNull(item.Command, false);
        }
        _creating.Clear();
        Interlocked.Add(ref _objectCount, -_objects.Count);
        _objects.Clear();
        _abandoned.Clear();
        if (_scanning is { } scan) SafeCall(() => scan.Done(null!));
        if (_listing is { } listing) SafeCall(() => listing.Done(null!));
        _scanning = null;
        _listing = null;
        _scanDefined = _moveDefined = false;
        _valueDefines.Clear();
    }
}
