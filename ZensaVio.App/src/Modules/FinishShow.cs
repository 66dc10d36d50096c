namespace ZensaVio.App.Modules;

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using NAudio.CoreAudioApi;
using ZensaVio.Sim;
using VoiceLink.Speech;
using static ZensaVio.Shared.LonWrap;

/// <summary>
/// When a course's finish gate nears, ZENSAVIO places the show's launcher object a nautical mile
/// past the finish arch along the arch's heading. When the racer flies through the gate, the show's
/// timetable of sim variables from its own file is played. The show ends after <see cref="KeepS"/>
/// seconds, and every variable it drove is zeroed again.
/// </summary>
public sealed partial class FinishShow : IDisposable
{
    public const string LauncherTitle = "ZensaVio FX Show";

    public const double PastArchM = 1852;

    /// <summary>Set to 1 once the launcher is in place. Set back to 0 when the launcher is retired
    /// or the show ends.</summary>
    public const string Preload = "L:ZENSAVIO_FW_PRELOAD";

    public const double KeepS = 60;

    /// <summary>Places the launcher past the given finish arch. The launcher is retired instead when
    /// there is no finish, or when this course's finish was already shown. Nothing changes while a
    /// show runs.</summary>
    public void Near(MarkerSpot? finish, string course)
    {
        if (!Available) return;
        uint? retire = null;
        lock (_gate)
        {
            if (_startedAt is not null) return;
            // The key joins course and finish key, so the same fix on another course is shown
            // again.
            var key = finish is null ? "" : course + "|" + finish.Key;
            if (finish is null || _done.Contains(key))
            {
                // Bumping the generation makes any placement still in flight remove its object
                // when it lands.
                if (_arch is not null) { retire = _launcher; _launcher = null; _arch = null; _pending = false; _gen++; }
            }
            else if (_arch is null || _arch.Key != finish.Key || _arch.Lat != finish.Lat || _arch.Lon != finish.Lon)
            {
                retire = _launcher;
                _launcher = null;
                _arch = finish;
                _archKey = key;
                var az = finish.Hdg * Math.PI / 180;
                var coslat = Math.Cos(finish.Lat * Math.PI / 180);
                // About 110,540 m per degree of latitude and 111,320 m per degree of longitude at
                // the equator, scaled by cos(lat). With heading 90 at lat 60, the launcher sits
                // 1852 / (111,320 × 0.5) ≈ 0.0333° east.
                _at = (finish.Lat + PastArchM * Math.Cos(az) / 110_540.0, Wrap(finish.Lon + PastArchM * Math.Sin(az) / (111_320.0 * coslat)), finish.Hdg);
                _pending = true;
                // The generation captured here lets Placed tell whether this placement is still
                // the wanted one.
                var gen = ++_gen;
                var (plat, plon, phdg) = _at;
                // If the request cannot even be sent, nothing is pending, and the next Near with
                // the same arch changes nothing.
                if (!_sim.PlaceObject(LauncherTitle, "", plat, plon, 0, phdg, true, id => Placed(gen, id)))
                    _pending = false;
                // Clearing the last fix stops a crossing from being judged from a position taken
                // before this arch was set.
                _last = null;
            }
        }
        // The removal and the zero run outside the lock, because they call into the sim.
        if (retire is not { } id) return;
        _sim.RemoveObject(id);
        Zero(Preload);
    }

    private void Placed(int gen, uint? placed)
    {
        if (placed is not { } id)
        {
            // A refusal only clears the pending flag of the current generation. An older refusal
            // leaves a newer placement pending.
            lock (_gate) if (gen == _gen) _pending = false;
            _log("warn", "finish show: the sim refused the show's launcher (is the in-sim add-on in Community?)");
            return;
        }
        bool ours;
        lock (_gate)
        {
            // The launcher is stale if Near or End bumped the generation since the request, or if
            // the arch is gone.
            ours = gen == _gen && _arch is not null;
            if (ours) { _launcher = id; _pending = false; }
        }
        // A stale object is removed at once and Preload is not raised.
        if (!ours) { _sim.RemoveObject(id); return; }
        _sim.Set(Preload, "number", 1);
        _log("info", $"finish show: ready {PastArchM / 1852:0.#} nm past the finish arch");
    }

    private readonly SimService _sim;
    private readonly Action<string, string> _log;
    private readonly string _dir;
    private readonly Func<string> _deviceId;
    private readonly object _gate = new();
    private readonly HashSet<string> _done = new(StringComparer.Ordinal);

    public Func<string, double?>? GroundOf { get; set; }

    private MarkerSpot? _arch;
    private string _archKey = "";
    private uint? _launcher;
    private bool _pending;
    private int _gen;
    private (double Lat, double Lon, double Hdg) _at;
    private (double, double)? _last;
    private DateTime? _startedAt;
    private CancellationTokenSource? _stop;
    private FinishShowSound? _sound;

    /// <summary>Variables still owed their zero because the sim did not take it. They are paid on
    /// the next tick.</summary>
    private readonly HashSet<string> _owed = [];

    public FinishShow(SimService sim, Action<string, string> log, string dir, Func<string> deviceId)
    { _sim = sim; _log = log; _dir = dir; _deviceId = deviceId; }

    public bool Available => File.Exists(Path.Combine(_dir, "show.json"));

    private List<(double T, string Var, double V)>? _timetable;

    public void Tick(SimPosition me)
    {
        // Owed zeros are paid before anything else, so a zero from a show that has ended reaches
        // the sim ahead of any new writes.
        PayOwed();
        var start = false;
        var stop = false;
        lock (_gate)
        {
            if (_startedAt is { } began)
            {
                _sound?.SetListener(me.Lat, me.Lon, me.Alt, me.Hdg);
                // The show ends a fixed time after it started, whether or not the timetable or
                // sound has finished.
                if ((DateTime.UtcNow - began).TotalSeconds >= KeepS) stop = true;
            }
            else if (_arch is { } arch && _launcher is not null && _last is { } last
                     && RouteMarkers.GateSize(arch.Kind) is { } size)
            {
                var gate = new ChallengeTracker.Gate(arch.Kind, arch.Lat, arch.Lon, arch.Hdg, size.Width, size.Height, "");
                // Height above the arch's ground is used when the ground is known. Otherwise the
                // sim's AGL is used.
                var ground = GroundOf?.Invoke(arch.Key) is { } g && double.IsFinite(me.Alt) ? me.Alt - g : me.Agl;
                // A crossing is judged over the segment from the previous fix to this one, so no
                // crossing is seen on the first tick after an arch is set.
                start = ChallengeTracker.FlewThrough(gate, last.Item1, last.Item2, me.Lat, me.Lon, ground);
            }
            // Non-finite fixes are skipped, so one bad sample does not break the segment.
            if (double.IsFinite(me.Lat) && double.IsFinite(me.Lon)) _last = (me.Lat, me.Lon);
        }
        // Start and End run outside the lock, because they take it themselves.
        if (start) Start(me);
        if (stop) End("over");
    }

    /// <summary>Starts the show as the racer goes through the finish arch: the timetable runs, the
    /// sound plays from the launcher's place, and this course's finish is not shown again.</summary>
    private void Start(SimPosition me)
    {
        List<(double T, string Var, double V)> events;
        try { events = Timetable(); }
        catch (Exception ex) { _log("warn", $"finish show: show.json could not be read: {ex.GetType().Name}: {ex.Message}"); return; }
        FinishShowSound? sound = null;
        try { sound = FinishShowSound.Load(_dir); }
        catch (Exception ex) { _log("warn", $"finish show: the show's sound could not be read, so it runs silent: {ex.GetType().Name}: {ex.Message}"); }
        var stop = new CancellationTokenSource();
        lock (_gate)
        {
            if (_startedAt is not null || _arch is null) { sound?.Dispose(); return; }
            _startedAt = DateTime.UtcNow;
            _done.Add(_archKey);
            (_timetable, _stop, _sound) = (events, stop, sound);
            var (lat, lon, hdg) = _at;
            // The launcher stands on the ground: the arch's, when known, else the ground under the racer.
            sound?.Origin(lat, lon, GroundOf?.Invoke(_arch.Key) ?? me.Alt - me.Agl, hdg);
            sound?.SetListener(me.Lat, me.Lon, me.Alt, me.Hdg);
        }
        new Thread(() => Run(events, stop.Token)) { IsBackground = true, Name = "finish show" }.Start();
        try { sound?.Play(Device()); }
        catch (Exception ex) { _log("warn", $"finish show: the sound could not play: {ex.GetType().Name}: {ex.Message}"); }
        _log("info", "finish show: through the finish arch, the show starts");
    }

    /// <summary>The output device for the configured device id.</summary>
    private MMDevice? Device() => Speaker.OutputFor(_deviceId());

    private List<(double T, string Var, double V)> Timetable()
    {
        var text = File.ReadAllText(Path.Combine(_dir, "show.json"));
        using var doc = JsonDocument.Parse(text);
        var events = new List<(double, string, double)>();
        foreach (var s in doc.RootElement.GetProperty("switches").EnumerateArray())
        {
            // Each switch yields an "on" event with value 1 and an "off" event with value 0 on the
            // same L: variable.
            var var = "L:" + s.GetProperty("var").GetString();
            events.Add((s.GetProperty("on").GetDouble(), var, 1));
            events.Add((s.GetProperty("off").GetDouble(), var, 0));
        }
        // OrderBy is stable, so events with the same time keep their file order.
        return events.OrderBy(e => e.Item1).ToList();
    }

    private void Run(List<(double T, string Var, double V)> events, CancellationToken stop)
    {
        try
        {
            // Each switch is written again shortly afterwards, in case the sim missed the first
            // write. A rising edge is written once more and a falling edge twice more. Writes are
            // kept at least 30 ms apart.
            var rows = events
                .SelectMany(e => e.V > 0 ? new[] { e, (e.Item1 + 0.06, e.Item2, e.Item3) }
                                         : new[] { e, (e.Item1 + 0.10, e.Item2, e.Item3), (e.Item1 + 0.25, e.Item2, e.Item3) })
                .OrderBy(e => e.Item1).ToList();
            var clock = Stopwatch.StartNew();
            double settled = 0;
            foreach (var (t, var, v) in rows)
            {
                // With 30 ms of spacing, a crowded stretch slips later than its nominal time and
                // does not drop writes. Writes at 1.00, 1.00 and 1.01 s go out at about 1.00, 1.03
                // and 1.06 s.
                var due = Math.Max(t, settled);
                while (!stop.IsCancellationRequested && clock.Elapsed.TotalSeconds < due) Thread.Sleep(2);
                if (stop.IsCancellationRequested) return;
                _sim.Set(var, "number", v);
                settled = clock.Elapsed.TotalSeconds + 0.03;
            }
        }
        catch (Exception ex) { _log("error", $"finish show: the timetable stopped: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>Zeroes a var. If the sim does not take the zero right now, the debt is
    /// remembered.</summary>
    private void Zero(string var)
    {
        if (_sim.Set(var, "number", 0)) return;
        // Zero can run while the gate is held, so its lock must stay reentrant, as Monitor is.
        lock (_gate) _owed.Add(var);
    }

    /// <summary>Pays owed zeros; called on each tick.</summary>
    private void PayOwed()
    {
        string[] owed;
        lock (_gate)
        {
            // The set is swapped out before the zeros are retried. A zero that fails again goes
            // back in for the next tick and does not loop here.
            if (_owed.Count == 0) return;
            owed = _owed.ToArray();
            _owed.Clear();
        }
        foreach (var v in owed) Zero(v);
    }

    public void End(string why)
    {
        uint? id;
        FinishShowSound? sound;
        List<(double T, string Var, double V)>? events;
        bool had;
        lock (_gate)
        {
            // Only an End with something to undo raises Preload's zero and logs, so repeated End
            // calls stay quiet.
            had = _startedAt is not null || _launcher is not null || _pending;
            _stop?.Cancel();
            _stop = null;
            sound = _sound;
            _sound = null;
            events = _timetable;
            _timetable = null;
            id = _launcher;
            _launcher = null;
            _arch = null;
            _pending = false;
            _startedAt = null;
            _last = null;
            // The generation bump makes any placement still in flight remove its own object.
            _gen++;
        }
        sound?.Dispose();
        // Every var the timetable drove is zeroed, whatever point the show had reached.
        if (events is not null)
            foreach (var v in events.Select(e => e.Var).Distinct()) Zero(v);
        // Preload is zeroed only after the timetable's variables.
        if (had) Zero(Preload);
        if (id is { } o) _sim.RemoveObject(o);
        if (had) _log("info", $"finish show: {why}, the launcher taken out");
    }

    /// <summary>Clears the fixes already shown, for a brand-new flight plan.</summary>
    public void Forget() { lock (_gate) _done.Clear(); }

    public void Dispose() => End("ZENSAVIO closing");
}
