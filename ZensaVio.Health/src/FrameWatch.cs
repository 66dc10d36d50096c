using System.Runtime.InteropServices;

namespace ZensaVio.Health;

// Wall-clock gaps between frames catch a stalled renderer. Paused time
// must not count: a sim pause legitimately stops frames for minutes.

public sealed record FrameSecond(DateTime At, double Fps, double LowFps);

[StructLayout(LayoutKind.Sequential)]
internal struct IoCounters
{
    public ulong ReadOperationCount;
    public ulong WriteOperationCount;
    public ulong OtherOperationCount;
    public ulong ReadTransferCount;
    public ulong WriteTransferCount;
    public ulong OtherTransferCount;
}

// GetProcessMemoryInfo's extended counters (PROCESS_MEMORY_COUNTERS_EX2).
[StructLayout(LayoutKind.Sequential)]
internal struct MemoryCounters2
{
    public uint Size;
    public uint PageFaultCount;
    public nuint PeakWorkingSetSize;
    public nuint WorkingSetSize;
    public nuint QuotaPeakPagedPoolUsage;
    public nuint QuotaPagedPoolUsage;
    public nuint QuotaPeakNonPagedPoolUsage;
    public nuint QuotaNonPagedPoolUsage;
    public nuint PagefileUsage;
    public nuint PeakPagefileUsage;
    public nuint PrivateUsage;
    public nuint PrivateWorkingSetSize;
    public ulong SharedCommitUsage;
}

[StructLayout(LayoutKind.Sequential)]
internal struct ThreadEntry32
{
    public uint Size;
    public uint Usage;
    public uint ThreadId;
    public uint OwnerProcessId;
    public int BasePri;
    public int DeltaPri;
    public uint Flags;
}

public sealed class FrameWatch
{
    public const long HitchMs = 250, FreezeMs = 2000;
    public const int KeepSeconds = 600;

    readonly object _gate = new();
    readonly List<FrameSecond> _seconds = new();
    readonly List<StallEvent> _events = new();
    long _lastFrameMs = -1;
    double _lastFps = double.NaN;
    bool _inAircraft, _paused, _hungSeen;
    long _secondStart = -1;
    double _sum = 0, _low = double.NaN;
    int _count = 0;

    public void InAircraft(bool on, long nowMs)
    {
        lock (_gate)
        {
            _inAircraft = on;
            // Entering the aircraft starts the gap clock at once. Leaving it sets -1, which turns
            // off gap detection and the freeze alarm.
            _lastFrameMs = on ? nowMs : -1;
            _hungSeen = false;
        }
    }

    public void Paused(bool on, long nowMs)
    {
        lock (_gate)
        {
            // A repeated pause state is ignored, so a duplicate "unpaused" cannot reset a gap that
            // is still open.
            if (_paused == on) return;
            _paused = on;
            // Resuming in flight restarts the gap clock at resume time. Pausing, or resuming on
            // the ground, clears it, so paused minutes never count as a stall.
            _lastFrameMs = !on && _inAircraft ? nowMs : -1;
            _hungSeen = false;
        }
    }

    // The render loop flagged that the device stopped presenting.
    // Sticky until the next frame closes the gap.
    public void Hung(bool hung)
    {
        lock (_gate) if (hung) _hungSeen = true;
    }

    // Returns the gap when this frame closes one of hitch size.
    public StallEvent? Frame(long nowMs, DateTime nowUtc, float fps)
    {
        lock (_gate)
        {
            StallEvent? ev = null;
            if (_inAircraft && !_paused && _lastFrameMs >= 0)
            {
                long gap = nowMs - _lastFrameMs;
                if (gap >= HitchMs)
                {
                    // The event is stamped at the previous frame's wall time, so a 3000 ms gap
                    // closed at 12:00:03 is stamped 12:00:00.
                    ev = new StallEvent(nowUtc.AddMilliseconds(-gap), gap >= FreezeMs, gap,
                        _lastFps, _hungSeen);
                    _events.Add(ev);
                    // Only the newest 200 stall events are kept.
                    if (_events.Count > 200) _events.RemoveAt(0);
                }
            }
            // The hung flag belongs only to the gap this frame just closed, whether or not that
            // gap reached hitch size.
            _hungSeen = false;
            // A frame that arrives while paused leaves no baseline, so time spent paused never
            // opens a gap.
            _lastFrameMs = _paused ? -1 : nowMs;
            // Zero, negative or non-finite fps is kept out of both the last-known rate and the
            // per-second average.
            if (fps > 0f && float.IsFinite(fps)) _lastFps = fps;

            if (_secondStart < 0) _secondStart = nowMs;
            if (fps > 0f && float.IsFinite(fps)) { _sum += fps; _count++;
                _low = double.IsNaN(_low) ? fps : Math.Min(_low, fps); }
            return ev;
        }
    }

    public FrameSecond Tick(long nowMs, DateTime nowUtc)
    {
        lock (_gate)
        {
            // A second with no frames during a live gap shows 0 rather than a stale number.
            double fps = _count > 0 ? Math.Round(_sum / _count, 1)
                : _inAircraft && !_paused && _lastFrameMs >= 0 && nowMs - _lastFrameMs >= 1000
                    ? 0 : double.NaN;
            // With no frames, low equals fps, so it is 0 or NaN as well.
            double low = _count > 0 ? Math.Round(_low, 1) : fps;
            var s = new FrameSecond(nowUtc, fps, low);
            _seconds.Add(s);
            // Keeps the last 600 one-second samples, about ten minutes.
            if (_seconds.Count > KeepSeconds) _seconds.RemoveRange(0, _seconds.Count - KeepSeconds);
            _sum = 0; _count = 0; _low = double.NaN; _secondStart = nowMs;
            return s;
        }
    }

    // The freeze alarm: a live gap already at 2s, before the frame
    // arrives to close it out.
    public long FreezingFor(long nowMs)
    {
        // Returns 0 unless a live gap has reached 2000 ms. Paused time and time on the ground
        // never count.
        lock (_gate)
            return _inAircraft && !_paused && _lastFrameMs >= 0
                && nowMs - _lastFrameMs >= FreezeMs ? nowMs - _lastFrameMs : 0;
    }

    public IReadOnlyList<FrameSecond> Seconds()
    {
        // Returns copies, so callers can enumerate them outside the lock.
        lock (_gate) return _seconds.ToList();
    }

    public IReadOnlyList<StallEvent> Events()
    {
        lock (_gate) return _events.ToList();
    }

    public void Clear()
    {
        lock (_gate)
        {
            _seconds.Clear(); _events.Clear();
            // Clear does not change _inAircraft or _paused, but it drops the gap baseline until
            // the next frame or state change.
            _lastFrameMs = -1; _lastFps = double.NaN;
            _sum = 0; _count = 0; _low = double.NaN; _secondStart = -1; _hungSeen = false;
        }
    }
}

// These counters ask the OS directly about the sim process (the Task
// Manager numbers).
public sealed class SimCounters : IDisposable
{
    nint _query, _engines, _video, _shared;

    // Shared GPU memory as of the last Read; NaN when the query failed.
    public double SharedBytes { get; private set; } = double.NaN;

    // Private working set, page faults and disk reads come straight off
    // the process handle, opened once with PROCESS_QUERY_LIMITED_INFORMATION.
    nint _process;
    bool _primed;

    const uint QueryLimited = 0x1000, ThreadQueryLimited = 0x0800, SnapThread = 0x4, FmtDouble = 0x200;
    readonly Dictionary<int, (nint Handle, long PrevTicks)> _threads = new();
    long _threadsListedAt, _threadsReadAt;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhOpenQuery(string source, nint user, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhAddEnglishCounterW(nint query, string path, nint user, out nint counter);

    [DllImport("pdh.dll")]
    static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    static extern uint PdhCloseQuery(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint size,
        out uint count, nint items);

    [DllImport("kernel32.dll")]
    static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll")]
    static extern bool GetProcessIoCounters(nint process, out IoCounters counters);

    [DllImport("psapi.dll")]
    static extern bool GetProcessMemoryInfo(nint process, ref MemoryCounters2 counters,
        uint size);

    // Thread-level sampling: one snapshot to list the sim's threads, then
    // GetThreadTimes on each opened thread per sample. A process-level
    // aggregate would miss a single thread pinned while the rest idle;
    // the per-thread maximum is what this exists for.
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll")]
    static extern bool Thread32First(nint snap, ref ThreadEntry32 te);

    [DllImport("kernel32.dll")]
    static extern bool Thread32Next(nint snap, ref ThreadEntry32 te);

    [DllImport("kernel32.dll")]
    static extern nint OpenThread(uint access, bool inherit, uint id);

    [DllImport("kernel32.dll")]
    static extern bool GetThreadTimes(nint thread, out long created, out long exited,
        out long kernel, out long user);

    public int Pid { get; }

    public SimCounters(int pid)
    {
        Pid = pid;
        _process = OpenProcess(QueryLimited, false, pid);
        // When the query cannot open, every counter handle stays 0 and each Read returns NaN. The
        // process handle can still serve the memory and disk calls.
        if (PdhOpenQuery(null, 0, out _query) != 0) { _query = 0; return; }
        // The wildcard matches every engine instance of this pid, and Sum adds them together. A
        // counter that fails to add is left at 0 and reads as NaN.
        if (PdhAddEnglishCounterW(_query,
                $"\\GPU Engine(pid_{pid}_*engtype_3D)\\Utilization Percentage", 0, out _engines) != 0) _engines = 0;
        if (PdhAddEnglishCounterW(_query,
                $"\\GPU Process Memory(pid_{pid}_*)\\Dedicated Usage", 0, out _video) != 0) _video = 0;
        if (PdhAddEnglishCounterW(_query,
                $"\\GPU Process Memory(pid_{pid}_*)\\Shared Usage", 0, out _shared) != 0) _shared = 0;
    }

    public long? PrivateWorkingSet()
    {
        if (_process == 0) return null;
        var c = new MemoryCounters2 {
            Size = (uint)Marshal.SizeOf<MemoryCounters2>()
        };
        // A zero private working set is reported as null, not as 0 bytes.
        if (!GetProcessMemoryInfo(_process, ref c, c.Size) || c.PrivateWorkingSetSize == 0)
            return null;
        return (long)c.PrivateWorkingSetSize;
    }

    public long? ReadBytes()
    {
        if (_process == 0 || !GetProcessIoCounters(_process, out var c)) return null;
        return (long)c.ReadTransferCount;
    }

    // 3D engine utilization and dedicated video memory of the sim process,
    // summed over every instance; shared usage lands in SharedBytes. The
    // first sample has no earlier one to compute utilization from, so it
    // reports NaN.
    public (double gpuUtil, double vramBytes) Read()
    {
        if (_query == 0 || PdhCollectQueryData(_query) != 0)
        {
            SharedBytes = double.NaN;
            return (double.NaN, double.NaN);
        }
        SharedBytes = Sum(_shared);
        // Rate counters need two collections. Video memory is an instant value, so it is returned
        // on the first call.
        if (!_primed) { _primed = true; return (double.NaN, Sum(_video)); }
        return (Sum(_engines), Sum(_video));
    }

    // Lifetime count of page faults.
    public long? PageFaults()
    {
        if (_process == 0) return null;
        var c = new MemoryCounters2 {
            Size = (uint)Marshal.SizeOf<MemoryCounters2>()
        };
        return GetProcessMemoryInfo(_process, ref c, c.Size) ? (long)c.PageFaultCount : null;
    }

    // The sim's thread list, refreshed at most twice a minute; each thread
    // is opened once when it first appears, up to 512 threads.
    // Utilization is the busiest thread against wall clock since the
    // last read; hot-thread count is threads at 80% or more, the split a
    // single maximum hides.
    public (double peak, int hot) Threads()
    {
        long now = Environment.TickCount64;
        // The snapshot is expensive, so threads are re-listed at most every 30 s. New threads get
        // no utilization until their second read.
        if (now - _threadsListedAt > 30000) { _threadsListedAt = now; ListThreads(); }

        double peak = double.NaN;
        int hot = 0;
        long wall = now - _threadsReadAt;
        // Intervals of 200 ms or less are skipped so that tiny wall times do not inflate the
        // percentage. The baseline still advances.
        bool measure = _threadsReadAt > 0 && wall > 200;
        foreach (var id in _threads.Keys.ToList())
        {
            var (handle, prev) = _threads[id];
            // A failed GetThreadTimes usually means the thread has exited. Its handle is closed
            // and the entry dropped.
            if (!GetThreadTimes(handle, out _, out _, out long k, out long u))
            {
                CloseHandle(handle);
                _threads.Remove(id);
                continue;
            }
            long busy = k + u;            // FILETIME ticks, 100ns
            if (measure && prev > 0)
            {
                // Ticks are 100 ns, so dividing by 10000 gives ms. For example, 5,000,000 ticks
                // over 1000 ms wall time is 500 ms, which is 50%.
                double util = (busy - prev) / 10000.0 / wall * 100.0;
                if (double.IsNaN(peak) || util > peak) peak = util;
                if (util >= 80) hot++;
            }
            _threads[id] = (handle, busy);
        }
        _threadsReadAt = now;
        // The peak is capped at 100, since timer granularity can push a single thread slightly
        // past wall time.
        return (double.IsNaN(peak) ? double.NaN : Math.Round(Math.Min(100, peak)), hot);
    }

    void ListThreads()
    {
        var snap = CreateToolhelp32Snapshot(SnapThread, 0);
        // Compares against INVALID_HANDLE_VALUE, which is what a failed snapshot returns.
        if (snap == new IntPtr(-1)) return;
        try
        {
            var live = new HashSet<int>();
            var te = new ThreadEntry32 { Size = (uint)Marshal.SizeOf<ThreadEntry32>() };
            bool more = Thread32First(snap, ref te);
            while (more)
            {
                if (te.OwnerProcessId == Pid)
                {
                    int id = (int)te.ThreadId;
                    live.Add(id);
                    // At most 512 threads are held open. Threads beyond that are never sampled.
                    if (!_threads.ContainsKey(id) && _threads.Count < 512)
                    {
                        var h = OpenThread(ThreadQueryLimited, false, te.ThreadId);
                        if (h != 0) _threads[id] = (h, 0);
                    }
                }
                more = Thread32Next(snap, ref te);
            }
            // Threads missing from the snapshot have exited, so their handles are closed here.
            foreach (var id in _threads.Keys.Where(k => !live.Contains(k)).ToList())
            {
                CloseHandle(_threads[id].Handle); _threads.Remove(id);
            }
        }
        finally { CloseHandle(snap); }
    }

    static double Sum(nint counter)
    {
        if (counter == 0) return double.NaN;
        // The first call, with a null buffer, only reports the size needed. A size of 0 means
        // there is nothing to read.
        uint size = 0; PdhGetFormattedCounterArrayW(counter, FmtDouble, ref size, out _, 0);
        if (size == 0) return double.NaN;
        var buf = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, FmtDouble, ref size, out uint n, buf) != 0)
                return double.NaN;
            int itemSize = Marshal.SizeOf<Item>();
            double sum = 0; int used = 0;
            for (int i = 0; i < n; i++)
            {
                var item = Marshal.PtrToStructure<Item>(buf + i * itemSize);
                // Instances with a non-zero status are skipped. If every instance fails, the
                // result is NaN, not 0.
                if (item.Status == 0) { sum += item.Value; used++; }
            }
            return used == 0 ? double.NaN : sum;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // One entry of the formatted counter array: a name pointer, the status
    // and the value.
    [StructLayout(LayoutKind.Sequential)]
    struct Item { public nint Name; public uint Status; public double Value; }

    public void Dispose()
    {
        if (_query != 0) { PdhCloseQuery(_query); _query = 0; }
        if (_process != 0) { CloseHandle(_process); _process = 0; }
        // Thread handles are always closed, even when the query never opened.
        foreach (var (handle, _) in _threads.Values) CloseHandle(handle);
        _threads.Clear();
    }
}
