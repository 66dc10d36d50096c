using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ZensaVio.App.Config;
using ZensaVio.Hangar;
using ZensaVio.Health;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

// The module's core: what it is built with, the page's messages, the live watch's tick, and the
// helpers the other parts call.
public sealed partial class SimHealthModule : IDisposable
{
    /// <summary>The wording of the health check's question; a pilot who agreed to an older one is asked again.</summary>
    public const int Wording = 1;
    /// <summary>The live watch's tick, in milliseconds.</summary>
    const int TickMs = 1000;
    /// <summary>How long before a stall its disk, page-fault and download rates are measured, and how long flying still counts after it was last seen.</summary>
    const long AroundMs = 5_000;
    /// <summary>How many dashboard pictures are kept.</summary>
    const int SnapSlots = 10;
    /// <summary>Where the stutter history and the dashboard pictures are kept.</summary>
    static string SnapDir => Path.Combine(VoiceLink.Config.Settings.Dir, "health");

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // Facts and readings hold NaN for what was not measured.
    static readonly JsonSerializerOptions FactsJson = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    readonly object _gate = new();
    // The window the folder dialog belongs to; held untyped, so a module made without WPF (a test on Linux) still loads.
    readonly object _owner;
    readonly AppSettings _app;
    readonly Action _save;
    readonly Action<string, object> _post;
    readonly Action<string, string> _log;
    readonly SimService _sim;
    readonly Func<double, double, double, (string code, string name)?> _nearest;
    readonly Func<string> _community;
    readonly Func<IEnumerable<string>> _stores;
    readonly string? _serverBase;
    readonly bool _dev;
    readonly Func<bool> _pulling;
    HttpClient _http = Places.Client();

    // The crashes, Windows' records and events from the last look, and the server's answers.
    List<SimCrash> _crashes = new();
    List<WindowsCrash> _windows = new();
    List<WinEvent> _events = new();
    List<AddonNote> _notes = new();
    readonly Dictionary<string, (DateTime Done, DayAnswer Day)> _days = new();
    readonly HashSet<string> _dayAsking = new();
    FileSystemWatcher? _watcher;
    CrashFinder? _finder;

    // The live watch.
    readonly FrameWatch _frames = new();
    System.Threading.Timer? _timer;
    int _sampling;
    bool _live, _pageShown, _flying, _flightWatched, _hungNow, _leftFlight;
    string _lastFlight = "none", _lastTitle = "";
    float _lastRate = float.NaN;
    long _lastFlyingAt, _aroundRate, _aroundUnpaused, _aroundSaved, _aroundMoved, _aroundView, _aroundEntered, _aroundTitle, _slewAt;
    readonly Queue<long> _aroundTraffic = new();
    readonly Queue<(long t, double v)> _faults = new(), _net = new(), _alt = new();
    readonly Queue<(long, long)> _reads = new();
    readonly List<SessionEvent> _session = new();
    readonly List<StutterCause> _causes = new();
    readonly List<LiveSecond> _seconds = new();
    readonly List<StutterHistory.Reading> _readings = new();
    SimCounters? _counters;
    int _countersPid;
    double _videoGb = double.NaN, _gpuPct = double.NaN, _busiestPct = double.NaN, _sharedGb = double.NaN, _sharedBase = double.NaN, _simGbHigh = double.NaN;
    TimeSpan _cpuUsed;
    long _cpuAt, _runningAt;
    SimCrash? _running;
    string _drive = "", _freeGb = "";

    // The stutter history and how the session ended.
    StutterHistory? _hist;
    StutterHistory.Session? _histNow;
    uint _histPid;
    double _histFlyingS;
    int _histStutters, _histFreezes;
    long _histSavedAt;
    bool _endFlying, _endFreezing, _endCheck;

    /// <summary>Whether the pilot has agreed to the health check, in its present wording.</summary>
    public bool Allowed => _app.HealthAccepted && _app.HealthWording >= Wording;
    /// <summary>Opens a folder or file the way Windows does.</summary>
    public Action<string>? Open { get; set; }
    /// <summary>Whether an airport is one of the pilot's add-on sceneries: true, or null for not known.</summary>
    public Func<string, bool?>? IsAddonAirport { get; set; }
    /// <summary>The add-ons switched on in the Community folder.</summary>
    public Func<IEnumerable<string>>? CommunityAddons { get; set; }
    /// <summary>The add-ons in the hangar's library, on or off.</summary>
    public Func<List<(string Name, string Title)>>? LibraryNames { get; set; }
    /// <summary>The in-sim card's add-on error around a time, or "".</summary>
    public Func<DateTime, string>? AddonErrorNear { get; set; }

    /// <summary>The crash finder, which gets the finder's messages and the sim's new crash reports.</summary>
    public CrashFinder? Finder
    {
        get => _finder;
        set
        {
            _finder = value;
            if (value is not null) value.CanSeeCrashes = () => Allowed && Directory.Exists(Folder);
        }
    }

    /// <summary>The client the server is asked through; a test gives its own.</summary>
    internal HttpClient Http { get => _http; set => _http = value; }
    /// <summary>Where Windows keeps its crash records.</summary>
    internal string WerRoot { get; set; } = WindowsCrash.DefaultRoot;
    /// <summary>The running sim's process id, or 0.</summary>
    internal Func<int> SimPid { get; set; } = SimService.RunningPid;

    /// <summary>The folder the crash reports are read from: the one chosen, else the sim's own.</summary>
    string Folder => _app.HealthFolder.Length > 0 ? _app.HealthFolder : CrashFolders.Usual();

    public SimHealthModule(object owner, AppSettings app, Action save, Action<string, object> post, Action<string, string> log,
        SimService sim, Func<double, double, double, (string code, string name)?> nearest, Func<string> community,
        Func<IEnumerable<string>> stores, string serverBase, string build, Func<bool> pulling)
    {
        _owner = owner; _app = app; _save = save; _post = post; _log = log; _sim = sim;
        _nearest = nearest; _community = community; _stores = stores; _pulling = pulling;
        _serverBase = string.IsNullOrEmpty(serverBase) ? null : serverBase.TrimEnd('/');
        // A build that is not the installed one asks the server as a developer's.
        _dev = build.Length > 0;
        _sim.Frame += OnFrame;
        _sim.Moment += OnMoment;
        _sim.PausedChanged += OnPaused;
        _sim.FlowEvent += OnFlowEvent;
        _sim.InFlightChanged += OnInFlight;
        _sim.Aircraft += (title, _) => { _lastTitle = title ?? ""; _aroundTitle = Environment.TickCount64; };
        _sim.Instruments += i =>
        {
            long now = Environment.TickCount64;
            lock (_gate) Note(_alt, now, i.Alt);
            if (i.Slew) _slewAt = now;
        };
    }

    /// <summary>Watches the crash folder, and the sim when the setting says so.</summary>
    public void Start()
    {
        WatchFolder();
        UpdateLive();
        _ = FetchNotes();
    }

    /// <summary>A fresh page: what it needs to show this module.</summary>
    public void PageReady()
    {
        PushState();
        if (!Allowed) return;
        Task.Run(Refresh);
        PushNotes();
        PushStutters("");
    }

    /// <summary>The page has gone, so nothing watches for it.</summary>
    public void PageGone()
    {
        _pageShown = false;
        UpdateLive();
    }

    /// <summary>A message from the page; the finder's go to the crash finder.</summary>
    public void Handle(string name, JsonElement msg)
    {
        if (name.StartsWith("finder", StringComparison.Ordinal)) { _finder?.Handle(name, msg); return; }
        switch (name)
        {
            case "crashes": Task.Run(Refresh); return;
            case "detail": Detail(Str(msg, "id")); return;
            case "full": Full(Str(msg, "id")); return;
            case "day": _ = FetchDay(Str(msg, "at")); return;
            case "notes": PushNotes(); return;
            case "stutters": PushStutters(Str(msg, "day")); return;
            case "openFolder": Open?.Invoke(Folder); return;
            case "chooseFolder": ChooseFolder(); return;
            case "accept":
                _app.HealthAccepted = true;
                _app.HealthAcceptedAt = DateTime.UtcNow.ToString("o");
                _app.HealthWording = Wording;
                _save();
                WatchFolder();
                UpdateLive();
                PageReady();
                _ = FetchNotes();
                return;
            case "decline": _app.HealthAccepted = false; _save(); WatchFolder(); UpdateLive(); break;
            case "compare": _app.HealthCompare = Bool(msg, "on"); _save(); break;
            case "watch": _app.HealthWatch = Bool(msg, "on"); _save(); UpdateLive(); break;
            case "addonNames": _app.HealthAddonNames = Bool(msg, "on"); _save(); break;
            // The Sim health page shown or left: it is watched while shown.
            case "shown": _pageShown = Bool(msg, "on"); UpdateLive(); return;
            case "usualFolder": _app.HealthFolder = ""; _save(); WatchFolder(); Task.Run(Refresh); break;
            default: return;
        }
        PushState();
    }

    /// <summary>What the pilot has said, and what the module is doing with it.</summary>
    void PushState() => _post("state", new HealthState(_app.HealthAccepted, _app.HealthAccepted && _app.HealthWording < Wording,
        _app.HealthWording, _app.HealthCompare, _app.HealthWatch, Folder, _app.HealthFolder.Length > 0, CrashFolders.Usual(),
        CrashFolders.IsStore(Folder), _serverBase is not null, _lastFlight, _live, _app.HealthAddonNames));

    void ChooseFolder()
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "The folder the sim writes its crash reports to" };
        if (Directory.Exists(Folder)) d.InitialDirectory = Folder;
        if (d.ShowDialog(_owner as Window) != true) return;
        _app.HealthFolder = d.FolderName;
        _save();
        WatchFolder();
        PushState();
        Task.Run(Refresh);
    }

    /// <summary>Reads the crash reports, Windows' records and its event log again, and posts the list.</summary>
    void Refresh()
    {
        if (!Allowed) return;
        var folder = Folder;
        // The newest 50 reports; older ones stay on disk, unread.
        var crashes = CrashFolders.Files(folder).Take(50).Select(SimCrash.Read).OfType<SimCrash>().ToList();
        var windows = WindowsCrash.ReadAll(WerRoot);
        List<WinEvent> events;
        // A PC without Windows' event log still lists its crashes.
        try { events = ReadEventLog(TimeSpan.FromDays(30)); }
        catch (Exception x) { _log("info", "health: Windows' event log is not here: " + x.GetType().Name); events = new(); }
        lock (_gate) { _crashes = crashes; _windows = windows; _events = events; }
        // A folder the sim has made since the last look is watched from now on.
        if (_watcher is null) WatchFolder();
        _post("crashes", new CrashesPayload(DateTime.UtcNow.ToString("o"), folder,
            crashes.Select(c => Row(c, crashes, windows)).ToList(),
            events.Select(e => new EventRow(e.At.ToString("o"), e.Kind, e.App)).ToList()));
    }

    /// <summary>Watches the crash folder for the sim's new reports.</summary>
    void WatchFolder()
    {
        _watcher?.Dispose(); _watcher = null;
        var folder = Folder;
        if (!Allowed || !Directory.Exists(folder)) return;
        try
        {
            _watcher = new FileSystemWatcher(folder, "AsoboReport-Crash-*.txt");
            _watcher.Created += (_, e) => NewReport(e.FullPath);
            _watcher.Renamed += (_, e) => NewReport(e.FullPath);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception x) when (x is IOException or ArgumentException or PlatformNotSupportedException)
        {
            _log("info", $"health: the crash folder cannot be watched: {x.GetType().Name}: {x.Message}");
        }
    }

    /// <summary>A report the sim has just written: the list again, the page told, and the finder given its time.</summary>
    void NewReport(string path)
    {
        // A moment for the sim to finish writing it.
        Task.Delay(2_000).ContinueWith(_ =>
        {
            if (SimCrash.Read(path) is not { } c) return;
            _log("warn", $"health: the sim wrote a crash report: {Path.GetFileName(path)}");
            Refresh();
            _finder?.CrashReport(c.At);
            var doing = SimCrash.DoingText(c.Doing, c.OnGround);
            _post("newCrash", new { path, id = Path.GetFileName(path), why = doing, text = $"The sim crashed at {c.At.ToLocalTime():HH:mm}: {doing.ToLowerInvariant()}." });
        });
    }

    /// <summary>The add-on notes the server keeps, fetched when the page asks for them first.</summary>
    async Task FetchNotes()
    {
        if (_serverBase is null || !Allowed) return;
        try
        {
            var a = await _http.GetFromJsonAsync<NotesAnswer>($"{_serverBase}/crashes/notes", Json);
            lock (_gate) _notes = a?.Notes ?? new();
            PushNotes();
        }
        catch (Exception x) { _log("info", $"health: the add-on notes could not be fetched ({x.GetType().Name})"); }
    }

    /// <summary>
    /// Asks the server what it knows of this crash: how many pilots had it, what is known of its
    /// code and module, and the add-ons they had in common. The answer goes to the page as the
    /// detail again; a server that cannot be reached marks the detail so.
    /// </summary>
    async Task Ask(SimCrash c, CrashDetail detail, string sig, string code, WindowsCrash? win)
    {
        if (_serverBase is null) { Unreached(detail); return; }
        try
        {
            var addons = Names(c.Addons.Concat(c.Wasm.Select(m => m.Package)).Concat(win?.Programs.Select(p => p.Name) ?? []));
            using var res = await _http.PostAsJsonAsync($"{_serverBase}/crashes/compare" + (_dev ? "?dev=1" : ""), new
            {
                signature = sig, code, module = c.TopModule, offset = c.Top?.Hex ?? "", build = c.Build, store = c.Store,
                windowsModule = win?.FaultModule ?? "", os = detail.OsBuild, doing = c.Doing.ToString(), addons,
            }, Json);
            if (!res.IsSuccessStatusCode) { _log("info", $"health: the crash compare answered {(int)res.StatusCode}"); Unreached(detail); return; }
            var answer = await res.Content.ReadFromJsonAsync<ServerAnswer>(Json);
            if (answer is null) { Unreached(detail); return; }
            if (Allowed && _app.HealthCompare) _post("detail", detail with { Server = answer });
        }
        catch (Exception x)
        {
            _log("info", $"health: the crash could not be compared with the server ({x.GetType().Name})");
            Unreached(detail);
        }
    }

    /// <summary>The crash's own code, or the one Windows recorded for it.</summary>
    static string CodeOf(SimCrash c, List<WindowsCrash> list) =>
        c.Code.Length > 0 ? c.Code : WindowsCrash.For(c, list)?.Code.Replace("0x", "", StringComparison.OrdinalIgnoreCase) ?? "";

    /// <summary>What the crash is known by, with Windows' code when the sim wrote none.</summary>
    static string Sig(SimCrash c, List<WindowsCrash> list) => c.SignatureWith(CodeOf(c, list));

    /// <summary>The airport nearest where the sim crashed, when it said where.</summary>
    (string code, string name)? Place(SimCrash c)
    {
        if (!double.IsFinite(c.Lat) || !double.IsFinite(c.Lon)) return null;
        try { return _nearest(c.Lat, c.Lon, 10); }
        catch (Exception e) { _log("info", "health: the airport near a crash could not be found: " + e.GetType().Name); return null; }
    }

    /// <summary>One crash in the list.</summary>
    CrashRow Row(SimCrash c, List<SimCrash> last, List<WindowsCrash> list)
    {
        var sig = Sig(c, list);
        var place = Place(c);
        static double? Gb(double v) => double.IsFinite(v) ? Math.Round(v, 1) : null;
        return new CrashRow(Path.GetFileName(c.File), c.At.ToString("o"), c.Doing.ToString(), SimCrash.DoingText(c.Doing, c.OnGround),
            SimCrash.Group(c.Doing), c.Aircraft, place?.code ?? c.Departure, place is not null, c.Build, c.Store,
            WindowsCrash.For(c, list) is not null,
            // The other crashes with the same signature.
            sig.Length == 0 ? new() : last.Where(o => !ReferenceEquals(o, c) && Sig(o, list) == sig).Select(o => Path.GetFileName(o.File)).ToList(),
            Gb(c.PeakGb), Gb(c.SystemGb), c.Addons.ToList(), c.TopModule, c.Top is { } t && SimCrash.IsSimModule(t.Module), sig);
    }

    /// <summary>Whether a crash names the add-on a note is about.</summary>
    static bool CrashMentioned(AddonNote note, SimCrash c) =>
        c.Addons.Concat(c.Wasm.Select(m => m.Package)).Concat(c.Connected).Any(n => NoteRow.SameAddon(n, note.Name));

    public sealed partial record NoteRow
    {
        /// <summary>Two names for one add-on: the same letters and digits, or one held whole in the other.</summary>
        public static bool SameAddon(string? a, string? b)
        {
            static string Bare(string? s) => new((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            string x = Bare(a), y = Bare(b);
            if (x.Length == 0 || y.Length == 0) return false;
            // A name shorter than five letters is matched whole only, so "fs" is not in every add-on.
            return x == y || (Math.Min(x.Length, y.Length) >= 5 && (x.Contains(y) || y.Contains(x)));
        }
    }

    /// <summary>The dashboard kept from the session the crash ended, if its last second was within two minutes of it.</summary>
    DashSnapshot? DashboardFor(DateTime at)
    {
        try
        {
            if (!Directory.Exists(SnapDir)) return null;
            foreach (var f in Directory.GetFiles(SnapDir, "dash-*.json"))
                if (JsonSerializer.Deserialize<DashSnapshot>(File.ReadAllText(f), FactsJson) is { } d
                    && Math.Abs((ParseTime(d.LastAt).ToUniversalTime() - at.ToUniversalTime()).TotalSeconds) <= 120)
                    return d;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _log("info", "health: the dashboards kept could not be read: " + e.Message);
        }
        return null;
    }

    /// <summary>Keeps the dashboard of the session that just ended, the newest SnapSlots of them.</summary>
    void SaveDash()
    {
        DashSnapshot d;
        lock (_gate)
        {
            if (_seconds.Count == 0) return;
            d = new DashSnapshot(DateTime.UtcNow.ToString("o"), _seconds.Select(s => new[] { s.Fps, s.Low, s.SimGb }).ToList(),
                _seconds[^1].At, Memory().available, _session.ToList());
        }
        try
        {
            Directory.CreateDirectory(SnapDir);
            File.WriteAllText(Path.Combine(SnapDir, $"dash-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json"), JsonSerializer.Serialize(d, FactsJson));
            foreach (var old in Directory.GetFiles(SnapDir, "dash-*.json").OrderDescending(StringComparer.Ordinal).Skip(SnapSlots)) File.Delete(old);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log("info", "health: the session's dashboard could not be kept: " + e.Message);
        }
    }

    /// <summary>Into or out of the aircraft: the frame timer told, and whether the flight that ended was watched.</summary>
    void OnInFlight(bool on)
    {
        long now = Environment.TickCount64;
        if (on) { _aroundEntered = now; _flightWatched = _live; }
        else _lastFlight = _flightWatched ? "watched" : "unwatched";
        _frames.InAircraft(on, now);
    }

    /// <summary>
    /// Once a second while watching: the sim's counters, the frame rate of the second, the
    /// readings kept for the end of a session, the history, and the live picture for the page.
    /// </summary>
    internal void Sample()
    {
        // A tick that comes while the last one still runs is dropped.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            long now = Environment.TickCount64;
            int pid = SimPid();
            if (pid != _countersPid)
            {
                ReleaseCounters();
                _countersPid = pid;
                _cpuAt = 0; _running = null; _runningAt = 0; _simGbHigh = double.NaN;
                if (pid != 0)
                {
                    lock (_gate) _seconds.Clear();
                    try { _counters = new SimCounters(pid); }
                    catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
                    { _log("info", "health: the sim's counters cannot be read on this PC: " + e.GetType().Name); }
                }
            }
            double simGb = double.NaN, cpu = double.NaN;
            if (_counters is { } k)
            {
                // The memory counters are in bytes.
                var (gpu, video) = k.Read();
                _gpuPct = gpu; _videoGb = video / 1073741824d; _sharedGb = k.SharedBytes / 1073741824d;
                if (double.IsNaN(_sharedBase) && double.IsFinite(_sharedGb)) _sharedBase = _sharedGb;
                _busiestPct = k.Threads().peak;
                if (k.PrivateWorkingSet() is long ws) simGb = ws / 1073741824d;
                lock (_gate) if (k.PageFaults() is long pf) Note(_faults, now, pf);
                if (k.ReadBytes() is long rb) NoteRead(now, rb);
            }
            // The program's own downloads would be read as the sim streaming.
            if (!_pulling()) lock (_gate) Note(_net, now, NetReceived());
            bool hung = false;
            if (pid != 0)
                try
                {
                    using var p = Process.GetProcessById(pid);
                    hung = !p.Responding;
                    var used = p.TotalProcessorTime;
                    if (_cpuAt > 0 && now > _cpuAt) cpu = Math.Round((used - _cpuUsed).TotalMilliseconds / (now - _cpuAt) / Environment.ProcessorCount * 100);
                    _cpuUsed = used; _cpuAt = now;
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            _hungNow = hung;
            _frames.Hung(hung);
            if (double.IsFinite(simGb)) _simGbHigh = double.IsNaN(_simGbHigh) ? simGb : Math.Max(_simGbHigh, simGb);
            // The sim's running report and the drives it reads from, every ten seconds.
            if (now - _runningAt > 10_000)
            {
                _runningAt = now;
                _running = pid != 0 && CrashFolders.Running(Folder) is { } r ? SimCrash.Read(r) : null;
                Space();
            }

            var sec = _frames.Tick(now, DateTime.UtcNow);
            var mem = Memory();
            double budget = _running?.VideoBudgetGb is double b && b > 0 ? b : double.NaN;
            lock (_gate)
            {
                _seconds.Add(new LiveSecond(sec.At.ToString("o"), sec.Fps, sec.LowFps, simGb));
                if (_seconds.Count > FrameWatch.KeepSeconds) _seconds.RemoveAt(0);
                _readings.Add(new StutterHistory.Reading(sec.Fps, _gpuPct, _videoGb, budget, _sharedGb, _busiestPct,
                    mem.local, mem.available, simGb, Rate(_net, now - AroundMs, now) / 1_048_576d));
                if (_readings.Count > 60) _readings.RemoveAt(0);
            }

            if (_sim.Connected && _sim.InFlight) { _lastFlyingAt = now; _flightWatched = true; }
            _flying = CountsAsFlying(now, _lastFlyingAt, _leftFlight);
            // How the sim was while it was still talking: a crash cuts the link before the process goes.
            if (_sim.Connected) { _endFlying = _flying; _endFreezing = _frames.FreezingFor(now) > 0 || hung; }
            if (pid == 0 && _histPid != 0) { SimWent(now); SaveDash(); }
            HistoryTick((uint)pid, now);
            if (pid == 0) _endFlying = _endFreezing = false;

            if (_pageShown) _post("live", Live(pid, now, sec, mem, simGb, cpu, budget));
        }
        catch (Exception e) { _log("warn", $"health: the watch's tick failed: {e.GetType().Name}: {e.Message}"); }
        finally { Interlocked.Exchange(ref _sampling, 0); }
    }

    /// <summary>The live picture the page draws.</summary>
    LivePayload Live(int pid, long now, FrameSecond sec, (double local, double available) mem, double simGb, double cpu, double budget)
    {
        var events = _frames.Events();
        var worst = events.MaxBy(e => e.Ms);
        List<double[]> seconds; string lastAt; List<SessionEvent> session;
        lock (_gate)
        {
            seconds = _seconds.Select(s => new[] { s.Fps, s.Low, s.SimGb }).ToList();
            lastAt = _seconds.Count > 0 ? _seconds[^1].At : "";
            session = _session.ToList();
        }
        var run = _running;
        return new LivePayload(pid != 0, pid != 0 ? SimService.RunningSim() : "", run?.Build ?? _sim.SimVersion, _histNow?.Start ?? "",
            _lastTitle, seconds, lastAt, events.Count(e => e.Freeze), events.Count(e => !e.Freeze),
            worst is null ? null! : new StallRow(worst.At.ToString("o"), worst.Ms, worst.Freeze), _frames.FreezingFor(now), _hungNow,
            cpu, Math.Round(simGb, 1), double.IsFinite(_simGbHigh) ? Math.Round(_simGbHigh, 1) : null,
            Math.Round(mem.available, 1), Math.Round(mem.local, 1), Math.Round(_videoGb, 1), double.IsFinite(budget) ? budget : null,
            Math.Round(_gpuPct), _drive, _freeGb, session,
            run?.Wasm.Select(m => new WasmRow(SimCrash.WasmName(m), Math.Round(m.Bytes / 1048576.0, 1))).GroupBy(w => w.Name).Select(g => g.First()).ToList() ?? new(),
            Counted(run?.Connected.Select(SimCrash.ProgramName) ?? []), run is not null, _sim.Connected, _sim.InFlight,
            double.IsFinite(sec.Fps), Advice());
    }

    /// <summary>The drives the sim's packages are on, and the room left on each.</summary>
    void Space()
    {
        try
        {
            var roots = _stores().Prepend(_community()).Where(f => !string.IsNullOrEmpty(f)).Select(Path.GetPathRoot)
                .OfType<string>().Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _drive = string.Join(" and ", roots.Select(r => r.TrimEnd('\\')));
            _freeGb = string.Join(" and ", roots.Select(r => (new DriveInfo(r).AvailableFreeSpace / 1073741824d).ToString("0", CultureInfo.InvariantCulture)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _log("info", "health: the sim's drives could not be looked at: " + e.Message);
        }
    }

    /// <summary>What the stutters of this session come down to, whether the last change helped, and how the last session ended.</summary>
    AdviceRow Advice()
    {
        List<StutterCause> causes;
        lock (_gate) causes = _causes.ToList();
        var (helped, waiting) = Helped();
        var ended = _hist?.Sessions.LastOrDefault(s => s != _histNow)?.EndedBadly is { } e
            ? new EndedRow(e.At, e.Aircraft, e.Place, e.Why, e.Before.Count,
                e.Before.Select(s => new EndedStutter(s.At, s.Ms, s.Freeze, s.Cause)).ToList(),
                e.Last.Count > 0 ? new EndedLast(e.Last[^1].Fps, e.Last[^1].GpuPct, e.Last[^1].VideoGb, e.Last[^1].VideoBudgetGb,
                    e.Last[^1].SharedGb, e.Last[^1].BusiestPct, e.Last[^1].PcUsedGb, e.Last[^1].PcGb, e.Last[^1].SimGb) : null!,
                Items(Enum.TryParse<StutterCause>(e.Cause, out var c) ? [c] : []))
            : null;
        return new AdviceRow(_histStutters + _histFreezes, Items(causes), helped, waiting, _histNow?.Settings.Count > 0, ended);
    }

    static List<AdviceItem> Items(IEnumerable<StutterCause> causes) =>
        StutterAdvice.Rank(causes).Select(x => new AdviceItem(x.Item1.Cause.ToString(), x.Item2, x.Item1.Title, x.Item1.Because, x.Item1.Try, x.Item1.NothingToChange)).ToList();

    /// <summary>
    /// Did it help: the stutters an hour of flying before and after the last change of the sim's
    /// settings or add-ons, and, while too little has been flown since, how much more to fly.
    /// </summary>
    (HelpedRow? row, string waiting) Helped()
    {
        var all = _hist?.Sessions.ToList() ?? new();
        int at = -1; string what = "";
        for (int i = all.Count - 1; i > 0 && at < 0; i--)
            if ((what = Change(all[i - 1], all[i])).Length > 0) at = i;
        if (at < 0) return (null, "");
        var before = all.Take(at).Where(s => s.FlyingS > 0).ToList();
        var after = all.Skip(at).Where(s => s.FlyingS > 0 || s == _histNow).ToList();
        double bh = before.Sum(s => s.FlyingS) / 3600, ah = after.Sum(s => s == _histNow ? _histFlyingS : s.FlyingS) / 3600;
        static double PerHour(List<StutterHistory.Session> ss, double h) => h > 0 ? Math.Round(ss.Sum(s => s.List.Count) / h, 1) : 0;
        var row = new HelpedRow(all[at].Start, what, PerHour(before, bh), PerHour(after, ah), Math.Round(bh, 1), Math.Round(ah, 1), before.Count, after.Count);
        // Half an hour of flying each side says something; less says nothing yet.
        return (row, ah < 0.5 ? $"Fly {Math.Ceiling((0.5 - ah) * 60)} more minutes to see whether it helped." : "");
    }

    /// <summary>What changed from one session to the next: the sim's settings, else its add-ons; "" for nothing.</summary>
    string Change(StutterHistory.Session a, StutterHistory.Session b)
    {
        if (a.Print.Length > 0 && b.Print.Length > 0 && a.Print != b.Print)
            return string.Join("; ", SimSettings.Diff(a.Settings, b.Settings).Take(3).Select(d => $"{d.name} {d.before} to {d.after}"));
        if (a.Addons.Count == 0 || b.Addons.Count == 0) return "";
        var gone = a.Addons.Except(b.Addons, StringComparer.OrdinalIgnoreCase).ToList();
        var added = b.Addons.Except(a.Addons, StringComparer.OrdinalIgnoreCase).ToList();
        string Say(List<string> n, string verb) => n.Count == 0 ? ""
            : _app.HealthAddonNames ? $"{verb} {string.Join(", ", n.Take(3))}{(n.Count > 3 ? $" and {n.Count - 3} more" : "")}"
            : $"{verb} {n.Count} add-on{(n.Count > 1 ? "s" : "")}";
        return string.Join("; ", new[] { Say(gone, "Took out"), Say(added, "Added") }.Where(s => s.Length > 0));
    }

    /// <summary>The PC's memory in gigabytes: what is in use, and what it has.</summary>
    static (double local, double available) Memory()
    {
        try
        {
            var m = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            if (!GlobalMemoryStatusEx(ref m)) return (double.NaN, double.NaN);
            return ((m.TotalPhys - m.AvailPhys) / 1073741824d, m.TotalPhys / 1073741824d);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return (double.NaN, double.NaN); }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus m);

    /// <summary>An ISO time as local time, or DateTime.MinValue when it does not read as one.</summary>
    static DateTime ParseTime(string at) =>
        DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t.ToLocalTime() : DateTime.MinValue;

    /// <summary>How long ago a tick time was, or -1 for never.</summary>
    static long AgoMs(long at) => at <= 0 ? -1 : Environment.TickCount64 - at;

    /// <summary>Keeps the history, with the open session's flying time and last time.</summary>
    void SaveHistory()
    {
        _histSavedAt = Environment.TickCount64;
        if (_hist is null) return;
        try
        {
            lock (_gate)
            {
                if (_histNow is { } s) { s.Last = DateTime.UtcNow.ToString("o"); s.FlyingS = _histFlyingS; }
                _hist.Save(HistFile);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log("info", "health: the stutter history could not be kept: " + e.Message);
        }
    }

    /// <summary>Lets go of the sim process's counters.</summary>
    void ReleaseCounters()
    {
        _counters?.Dispose(); _counters = null; _countersPid = 0;
        _gpuPct = _videoGb = _sharedGb = _sharedBase = _busiestPct = double.NaN;
    }

    public void Dispose()
    {
        _pageShown = false;
        _timer?.Dispose(); _timer = null; _live = false;
        _watcher?.Dispose(); _watcher = null;
        ReleaseCounters();
        if (_histNow is not null) SaveHistory();
    }

    static string Str(JsonElement m, string n) => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static bool Bool(JsonElement m, string n) => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>One crash in full, as the page shows it.</summary>
    public sealed record CrashDetail(
        CrashRow Crash, double RunningS, double AvgFps, double PeakGb, double SystemGb, double InUseGb, double PageFileGb,
        double VideoGb, double VideoBudgetGb, int Packages,
        string Gpu, string Cpu, string Driver, bool? Hags, bool Vr, string Screen, int TerrainLod, int ObjectsLod,
        int OsBuild,
        string Where, string Code, string CodeText, string Offset, string Module, string ModuleOwner, int StepsInSim,
        int StepsInWindows, int StepsElsewhere,
        List<StepRow> Steps, string States,
        double? Lat, double? Lon, bool? OnGround, string Place, string GameMode,
        string Departure, string Arrival,
        List<WasmRow> Wasm, List<string> Connected,
        List<HookRow> Hooks, string HooksAt, bool WindowsMatched, WindowsRow? Windows, List<WindowsRow> OtherWindows,
        List<string> Problems, ChartRow? Chart, bool FramesStopped, ServerAnswer? Server, bool ServerUnreached,
        int OsUbr, bool OsIsThisPc, DashSnapshot? Dashboard);

    /// <summary>One record from Windows' event log: a fault, a hang, or another problem such as a driver reset.</summary>
    public sealed record WinEvent(string Kind, DateTime At, string App, string Label);
}
