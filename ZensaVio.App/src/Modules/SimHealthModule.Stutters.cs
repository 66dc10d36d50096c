using ZensaVio.Group;
using ZensaVio.Health;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

// Sim health: the stutters seen while flying, what was around each of them, and how each session ended.
public sealed partial class SimHealthModule : IDisposable
{
    static string HistFile => Path.Combine(SnapDir, "stutters.json");

    /// <summary>Everything that arrived the other way, across the connections the machine has open.</summary>
    private static double NetReceived()
    {
        try
        {
            long n = 0;
            foreach (var a in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (a.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    a.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                n += a.GetIPStatistics().BytesReceived;
            }
            return n;
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { return double.NaN; }
    }

    private ZensaVio.Health.StutterFacts Facts(long nowMs, long gapMs, double fpsBefore, DateTime at)
    {
        long began = nowMs - gapMs;
        // These are the entries in _aroundTraffic made before the stutter began, worked out as
        // nowMs - gapMs.
        int a2 = _aroundTraffic.Count(t => t < began);
        var mem = Memory();
        // A budget of 0 or below, or one that is missing, is given as NaN rather than as a real
        // limit.
        double budget = _running?.VideoBudgetGb is double b && b > 0 ? b : double.NaN;
        string addon = "";
        try { addon = AddonErrorNear!(at) ?? ""; }
        catch (Exception e) { _log("info", "health: the card's errors could not be looked at: " + e.GetType().Name); }
        var loadedp = _sim.Last;
        string near = ""; bool? nearAddon = null;
        if (loadedp is { } p)
        {
            try
            {
                if (_nearest(p.Lat, p.Lon, 10) is { } na) { near = na.name; nearAddon = IsAddonAirport!(na.code); }
            }
            catch (Exception e) { _log("info", "health: the airport near a stutter could not be found: " + e.GetType().Name); }
        }
        return new ZensaVio.Health.StutterFacts(_videoGb, budget, _gpuPct, mem.local, mem.available, AgoMs(_aroundEntered),
            AgoMs(_aroundTitle), AgoMs(_aroundMoved), AgoMs(_aroundView), a2,
            ReadBetween(began - AroundMs, nowMs), addon, fpsBefore, FrameCap(),
            _busiestPct, _sharedGb, Rate(_faults, began - AroundMs, nowMs), Rate(_net, began - AroundMs, nowMs) / 1_048_576d,
            loadedp?.Alt ?? double.NaN, loadedp?.Agl ?? double.NaN, loadedp?.Spd ?? double.NaN,
            VerticalSpeed(nowMs), _sim.Camera, near, nearAddon, AgoMs(_slewAt), _sharedBase);
    }

    static void Note(Queue<(long t, double v)> q, long now, double v)
    {
        // A reading that is NaN or infinite is dropped. Readings older than 60 seconds are then
        // trimmed, so each queue only spans the last minute.
        if (!double.IsFinite(v)) return;   // so nothing later is compared against a reading that was not made
        q.Enqueue((now, v));
        while (q.Count > 0 && now - q.Peek().t > 60_000) q.Dequeue();
    }

    /// <summary>How fast a running total grew, per second, over the stretch between two times, or nothing.</summary>
    static double Rate(Queue<(long t, double v)> q, long from, long to)
    {
        (long t, double v)? first = null, last = null;
        foreach (var s in q)
        {
            // The first reading seen is kept as the start even when it came after 'from', so a
            // window that opens before the kept minute still has a starting point. Any reading at
            // or before 'from' then takes its place, which leaves the last one at or before it.
            if (s.t <= from || first == null) first = s;
            if (s.t <= to) last = s;
        }
        // One reading alone, or two with the same time, spans no time, so no rate can be made from
        // it.
        if (first is not { } f || last is not { } l || l.t <= f.t) return double.NaN;
        // A total that fell, such as a counter restarting, counts as 0 and never as a negative
        // rate. For example, 5000 to 8000 over 1500 ms gives 2000 per second.
        return Math.Max(0, (l.v - f.v) / ((l.t - f.t) / 1000d));
    }

    /// <summary>Feet a minute over the last 30 seconds, or nothing if less than five seconds of it was seen.</summary>
    private double VerticalSpeed(long now)
    {
        (long t, double v)? old = null, last = null;
        // The reading taken as 'old' is the first one that falls inside the last 30 seconds. Every
        // reading seen is taken as 'last', since the queue keeps them in the order they were
        // noted.
        foreach ((long t, double v) s in _alt) { if (s.t >= now - 30_000 && old == null) old = s; last = s; }
        if (old is not { } a || last is not { } b || b.t - a.t < 5_000) return double.NaN;
        // The change in height is divided by minutes. A climb of 500 ft over 10 000 ms is 10 000 /
        // 60 000 of a minute, which gives 3000 ft a minute.
        return (b.v - a.v) / ((b.t - a.t) / 60_000d);
    }

    /// <summary>Keeps the running total read, for a minute, so it can be looked back on.</summary>
    internal void NoteRead(long now, long total)
    {
        lock (_gate)
        {
            _reads.Enqueue((now, total));
            while (_reads.Count > 0 && now - _reads.Peek().Item1 > 60_000) _reads.Dequeue();
        }
    }

    /// <summary>What was read between two times, or nothing if it was not kept.</summary>
    internal long ReadBetween(long from, long to)
    {
        lock (_gate)
        {
            (long t, long v)? a = null, b = null;
            foreach ((long t, long v) s in _reads)
            {
                if (s.t <= from || a == null) a = s;
                if (s.t <= to) b = s;
            }
            // Both ends have to be kept and the later must come after the earlier, or nothing is
            // counted; a total that went down gives 0, never a negative. With a first reading of
            // 1000 and a last of 4000, the answer is 3000.
            return a is { } x && b is { } y && y.t > x.t ? Math.Max(0, y.v - x.v) : 0;
        }
    }

    /// <summary>Where the plane was, in the words the card says: how high, where, and how it was moving.</summary>
    static string Place(ZensaVio.Health.StutterFacts f)
    {
        if (!double.IsFinite(f.AltFt)) return "";
        var n = System.Globalization.CultureInfo.InvariantCulture;
        // The plane counts as on the ground below 50 ft above ground and under 40 knots. A NaN
        // height or speed fails these tests, so it is read as airborne. Heights are rounded to the
        // nearest hundred, so 3456 ft is shown as 3,500 ft.
        string at = f.AglFt < 50 && f.SpeedKt < 40
            ? "On the ground"
            : string.Create(n, $"At {Math.Round(f.AltFt / 100.0) * 100:N0} ft");
        var place = f.Near.Length > 0 ? $" near {f.Near}{(f.NearAddon == true ? " (your add-on scenery)" : "")}" : "";
        var how = !double.IsFinite(f.VsFpm) || at == "On the ground" ? ""
                  : f.VsFpm > 300 ? ", climbing" : f.VsFpm < -300 ? ", descending" : ", level";
        return at + place + how + ".";
    }

    /// <summary>
    /// Once a tick: a new sim process opens a new session, read with the sim's settings and the add-ons;
    /// a sim that is gone closes it. Flying time and the aircraft flown are counted, and the history is
    /// saved at least once a minute.
    /// </summary>
    private void HistoryTick(uint pid, long now)
    {
        if (pid == 0) {
            // The sim is not running: whatever was open is saved and closed.
            if (_histNow != null) SaveHistory();
            _histNow = null; _histPid = 0;
            return;
        }
        if (pid != _histPid) {
            // The previous sim process's session is saved before a new one replaces it, so its
            // last tick is not lost.
            if (_histNow != null) SaveHistory();
            _histPid = pid; _histFlyingS = 0; _histStutters = 0; _histFreezes = 0;
            // The causes kept for the last session would otherwise carry into the new one.
            lock (_gate) _causes.Clear();
            _hist ??= StutterHistory.Load(HistFile);
            // The settings the sim will be started with, and what is installed from the community
            // folder, read before the first entry is put down.
            var cfg = SimSettings.ReadFile(UserCfg());
            List<string> comm;
            try { comm = CommunityAddons!().ToList(); }
            catch (Exception e) { comm = new(); _log("info", "health: the add-ons for Did it help could not be read: " + e.GetType().Name); }
            _histNow = new() { Start = DateTime.UtcNow.ToString("o"), Settings = cfg,
                               Print = cfg.Count > 0 ? SimSettings.Print(cfg) : "", Addons = comm };
            _hist.Sessions.Add(_histNow);
            if (_hist.Sessions.Count >= 2) {
                var prev = _hist.Sessions[^2].Print;
                // Settings are only compared when both sessions have a non-empty print, so a file
                // that could not be read is not reported as a change. At most eight differences
                // are logged.
                if (prev != null && prev.Length > 0 && _histNow.Print.Length > 0 && prev != _histNow.Print)
                    _log("info", "health: the sim's settings changed since its last session: " +
                        string.Join("; ", SimSettings.Diff(_hist.Sessions[^2].Settings, cfg).Take(8).Select(d => $"{d.name} {d.before} to {d.after}")));
            }
        }
        if (_flying && !_sim.Paused) _histFlyingS++;
        // Which aircraft, in the order they were flown, up to five.
        if (_histNow != null && _flying && _lastTitle.Length > 0 && _histNow.Aircraft.Count < 5 && !_histNow.Aircraft.Contains(_lastTitle))
            _histNow.Aircraft.Add(_lastTitle);
        if (now - _histSavedAt > 60_000) SaveHistory();
    }

    /// <summary>Whether the sim still counts as flying: it was seen flying within the last while and the flight was not left.</summary>
    public static bool CountsAsFlying(long now, long lastFlyingAt, bool leftFlight) =>
        !leftFlight && now - lastFlyingAt < AroundMs;

    /// <summary>
    /// Whether a flow event means the flight was left (true), entered (false), or says nothing of it.
    /// </summary>
    public static bool? LeftFlightOn(int kind) => kind is 9 or 15 ? true : kind is 2 or 14 ? false : null;

    private void OnFlowEvent(int kind, string path)
    {
        if (LeftFlightOn(kind) is { } b) _leftFlight = b;
    }

    /// <summary>
    /// What to say of the instant the sim stopped, if it stopped while being flown or frozen: after a wait,
    /// the crash folder and the event log are looked at, and if neither has a report for it, what was
    /// measured just before is kept with the session and told about.
    /// </summary>
    private void SimWent(long now)
    {
        // A session is only looked at once, while it is flying or frozen. _endCheck stays set
        // until the delayed check has finished, so a second tick does not start another one.
        if (!_endFlying && !_endFreezing || _endCheck || _histNow == null) return;
        _endCheck = true;
        var session = _histNow; var wentAt = DateTime.UtcNow;
        List<ZensaVio.Health.StutterHistory.Reading> last; List<StutterHistory.StutterRecord> before;
        lock (_gate)
        {
            // These are copies made under the lock, because the check runs on another thread
            // thirty seconds later, and the live lists will have moved on by then.
            last = new List<StutterHistory.Reading>(_readings);
            // An At time that cannot be read is left out rather than counted as being in the last
            // ten minutes.
            before = new(session.List.Where(r => DateTime.TryParse(r.At, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) && wentAt - d.ToUniversalTime() < TimeSpan.FromMinutes(10)));
        }
        // The aircraft is the one the title said at the end; the place is where the last stutter was,
        // or else where the plane last was.
        var aircraft = _lastTitle;
        var place = "";
        if (before.Count > 0)
            place = Place(before[^1].Facts);
        else if (_sim.Last is { } p) place = Place(new ZensaVio.Health.StutterFacts(
            double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
            -1, -1, -1, -1, 0, 0, "", double.NaN, double.NaN,
            double.NaN, double.NaN, double.NaN, double.NaN,
            p.Alt, p.Agl, p.Spd, double.NaN, -1, "", null, -1, double.NaN));
        var cap = FrameCap();
        // Thirty seconds on, so whatever the sim was doing as it went down has left what it leaves. A
        // report written more than a minute before it went is not one for this.
        Task.Delay(30_000).ContinueWith(_ =>
        {
            try
            {
                bool report = false;
                try { report = Directory.Exists(Folder) && Directory.EnumerateFiles(Folder, "AsoboReport-Crash*").Any(f => File.GetLastWriteTimeUtc(f) >= wentAt.AddMinutes(-1)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _log("info", "health: the crash folder could not be looked at: " + e.Message); }
                if (!report) report = ReadEventLog(TimeSpan.FromMinutes(3)).Any(e => e.Kind is "fault" or "hang" && e.At >= wentAt.AddMinutes(-1));
                if (report) { _log("info", $"health: the sim stopped while flying and wrote a crash report; it's on Crashes"); return; }
                var why = ZensaVio.Health.StutterAdvice.AtTheEnd(last, cap);
                session.EndedBadly = new StutterHistory.Ended(wentAt.ToString("o"), aircraft, place, why.Cause.ToString(), why.Evidence, last, before);
                try { _hist?.Save(HistFile); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _log("info", "health: the end could not be kept: " + e.Message); }
                _log("warn", $"health: the sim stopped while you were flying and left no crash report; at the end: {why.Tag} ({why.Evidence}) {before.Count} stutter(s) in its last 10 minutes");
                _post("newCrash", new { path = "", why = $"The sim stopped at {wentAt.ToLocalTime():HH:mm} without a crash report. Sim health has what was happening before it." });
            }
            finally { _endCheck = false; }
        });
    }

    /// <summary>
    /// The frame limit in the sim's own settings for this session, or nothing.
    /// </summary>
    private double FrameCap() =>
        _histNow?.Settings.TryGetValue("Video.FrameLimiter", out var f) == true
            && double.TryParse(f, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            && v > 0
            ? v : double.NaN;

    /// <summary>The sim's settings file: the Store one or the Steam one, whichever is there, or the newer of the two.</summary>
    private static string UserCfg()
    {
        var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages",
            "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt");
        var steam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft Flight Simulator 2024", "UserCfg.opt");
        bool hs = File.Exists(store), hq = File.Exists(steam);
        // When only one file is there, that one is used. When neither is there, the Steam path is
        // still returned, and reading it is left to ReadFile.
        if (!(hs && hq)) return hs ? store : steam;
        return File.GetLastWriteTimeUtc(store) > File.GetLastWriteTimeUtc(steam) ? store : steam;
    }

    /// <summary>What the sim health screen has to show: the days, and one day's faults with what they were worth.</summary>
    private void PushStutters(string pick)
    {
        if (!Allowed) return;
        // The open session is saved first, so that the counts read back below include it.
        if (_histNow != null) SaveHistory();          // what the open session has is what the screen counts
        _hist ??= StutterHistory.Load(HistFile);
        _hist.Prune();
        var all = _hist.Sessions.SelectMany(s => s.List.Select(r => (s, r, when: ParseTime(r.At))))
                       .ToList();
        var days = _hist.StutterDays().Select(d => new StutterDayRow(d.ToString("yyyy-MM-dd"),
            all.Count(x => x.when.Date == d), all.Any(x => x.when.Date == d && x.s.EndedBadly != null))).ToList();
        if (days.Count == 0) { _post("stutters", new StuttersPayload(days, null)); return; }

        // An unknown or empty pick falls back to the first day in the list.
        var shown = days.FirstOrDefault(d => d.Day == pick) ?? days[0];
        var day = DateTime.ParseExact(shown.Day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var onDay = all.Where(x => x.when.Date == day).ToList();

        var sessions = _hist.Sessions
            .Where(s =>
            {
                var a = ParseTime(s.Start);
                var b = s.Last.Length > 0 ? ParseTime(s.Last) : a;
                // A session whose last time cannot be read as a date is treated as ending on the
                // day it began.
                return a.Date <= day && (b == DateTime.MinValue ? a : b).Date >= day;
            })
            .Select(s =>
            {
                var start = ParseTime(s.Start);
                // The open session runs up to now. A closed one with no last time runs to its
                // start.
                var end = s.Last.Length > 0 ? ParseTime(s.Last) : s == _histNow ? DateTime.Now : start;
                var from = start < day ? day : start;
                // The day shown is clipped to its own midnight to 23:59:59, so a session that
                // crosses midnight is split across both days.
                var to = end >= day.AddDays(1) ? day.AddDays(1).AddSeconds(-1) : end;
                var rows = onDay.Where(x => x.s == s).Select(x =>
                {
                    var why = ZensaVio.Health.StutterAdvice.Why(x.r.Facts);
                    return new StutterRow(x.r.At, x.r.Ms, x.r.Freeze, why.Tag, (why.Evidence + " " + Place(x.r.Facts)).Trim());
                }).OrderByDescending(r => r.At, StringComparer.Ordinal).ToList();
                return new StutterCard(from.ToString("o"), to.ToString("o"),
                    s.Aircraft, Math.Round(s.FlyingS), rows, s == _histNow,
                    s.EndedBadly?.Why ?? "", s.EndedBadly?.At ?? "");
            })
            .Where(c => c.Stutters.Count > 0 || c.Now || c.EndedAt.Length > 0)
            .OrderByDescending(c => c.From, StringComparer.Ordinal).ToList();

        var advice = StutterAdvice.Rank(onDay.Select(x => StutterAdvice.Why(x.r.Facts).Cause)).Select(x =>
            new AdviceItem(x.Item1.Cause.ToString(), x.Item2, x.Item1.Title, x.Item1.Because, x.Item1.Try, x.Item1.NothingToChange)).ToList();
        _post("stutters", new StuttersPayload(days, new StutterDay(shown.Day, advice, sessions)));
    }
}
