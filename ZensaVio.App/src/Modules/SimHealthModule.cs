using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ZensaVio.Sim;
using ZensaVio.Health;
using ZensaVio.Group;

namespace ZensaVio.App.Modules;

// The health page: the sim's crash reports with the Windows records beside
// them, the stalls seen while watching, and the day's crash count from the
// server.
public sealed partial class SimHealthModule : IDisposable
{
    void Detail(string id)
    {
        if (!Allowed) return;
        SimCrash? c; List<SimCrash> last; List<WindowsCrash> list; List<WinEvent> events;
        // The three lists are taken together under the lock, so the crash, the Windows records and
        // the events all come from the same refresh, even if a refresh swaps them while this runs.
        lock (_gate) { last = _crashes; list = _windows; events = _events; c = last.FirstOrDefault(x => Path.GetFileName(x.File) == id); }
        if (c is null) return;
        var win = WindowsCrash.For(c, list);
        // The page still shows what Windows saw loaded when no record matches this crash, but the
        // "matched" flag below comes from win alone, so an unmatched first record is never passed
        // off as the match.
        var shown = win ?? list.FirstOrDefault();   // the matching Windows record, else the first one

        var place = Place(c);
        // Display driver resets within 90 seconds either side of the crash, each program named
        // once.
        var problems = Enumerable.Distinct(events.Where(e => e.Kind == "other" && Math.Abs((e.At - c.At).TotalSeconds) <= 90).Select(e => e.App)).ToList();

        var row = Row(c, last, list);
        var detail = new CrashDetail(
            row, c.RunningS, c.AvgFps, c.PeakGb, c.SystemGb, c.InUseGb, c.PageFileGb, c.VideoGb, c.VideoBudgetGb, c.Packages,
            c.Gpu, c.Cpu, c.Driver, c.Hags, c.Vr, c.Screen, c.TerrainLod, c.ObjectsLod,
            win is { OsBuild: > 0 } ? win.OsBuild : Environment.OSVersion.Version.Build,
            c.Where, CodeOf(c, list), KnownCode.Code(CodeOf(c, list)), c.Top?.Hex ?? "", c.TopModule, KnownCode.Owner(c.TopModule), c.StepsInSim,
            c.Stack.Count(f => SimCrash.IsWindowsModule(f.Module)),
            c.Stack.Count(f => !SimCrash.IsSimModule(f.Module) && !SimCrash.IsWindowsModule(f.Module)),
            // The sim's last six steps before it stopped, and the states it was in.
            c.Steps.TakeLast(6).Select(s => new StepRow(s.Label, s.Times)).ToList(), SimCrash.StateText(c.LastStates),
            double.IsFinite(c.Lat) ? Math.Round(c.Lat, 4) : null, double.IsFinite(c.Lon) ? Math.Round(c.Lon, 4) : null,
            c.OnGround, place?.Item2 ?? "", c.GameMode,
            c.Departure, c.Arrival,
            c.Wasm.Select(m => new WasmRow(SimCrash.WasmName(m), Math.Round(m.Bytes / 1048576.0, 1))).GroupBy(w => w.Name).Select(g => g.First()).ToList(),
            Counted(c.Connected.Select(SimCrash.ProgramName)),
            // What Windows saw loaded into the sim.
            shown?.Programs.Select(p => new HookRow(p.Name, p.Hook, p.Why)).ToList() ?? new(),
            shown?.At.ToString("o") ?? "",
            win is not null,
            win is null ? null : new WindowsRow(win.At.ToString("o"), win.Code, KnownCode.Code(win.Code), win.FaultModule, win.Offset, win.ModuleCount, win.Version),
            // The other Windows records, up to four.
            list.Where(w => !ReferenceEquals(w, win)).Select(w => new WindowsRow(w.At.ToString("o"), w.Code, KnownCode.Code(w.Code), w.FaultModule, w.Offset, w.ModuleCount, w.Version)).Take(4).ToList(),
            problems, Chart(c), c.FramesStopped, null, false,
            win?.OsUbr ?? 0, win is null || win.OsBuild <= 0,
            DashboardFor(c.At));
        _post("detail", detail);
        if (_app.HealthCompare)
        {
            var sig = Sig(c, list);
            // Comparing with the server is fire and forget, after the local detail is already
            // posted, so a slow or failing server never holds back the page. With no signature
            // there is nothing to compare.
            if (!string.IsNullOrEmpty(sig)) _ = Ask(c, detail, sig, CodeOf(c, list), win);
        }
    }

    // Names counted and sorted: a name that repeats is one line with a number on it.
    static List<string> Counted(IEnumerable<string> names)
        => names.GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key)
                .ToList();

    // The last 240 samples the report kept, as memory in gigabytes, the objects
    // LOD and the scenery object count. Null where a sample lacks the value, so
    // the page can put a gap there.
    static SimHealthModule.ChartRow Chart(SimCrash c)
    {
        // Fewer than 10 samples gives no chart at all, so the page shows nothing rather
        // than a short chart that would mislead.
        if (c.Seconds.Count < 10) return null;
        var picks = c.Seconds.TakeLast(240).ToList();
        // A value that is missing, NaN or infinite becomes null, not zero, so the chart shows a
        // gap instead of a false drop. Dividing kibibytes by 1048576 gives gigabytes: 3145728 KiB
        // is 3.0 GB. The objects LOD is stored in thousandths, so 1500 becomes 1.5.
        static double? m(IReadOnlyDictionary<string, double> r, string k, double u) => r.TryGetValue(k, out var v) && double.IsFinite(v) ? Math.Round(v / u, 2) : null;
        return new ChartRow(
            picks.Select(r => m(r, "memoryKiB", 1048576)).ToList(), picks.Select(r => m(r, "memGpuKiB", 1048576)).ToList(),
            picks.Select(r => m(r, "objectsLodMilli", 1000)).ToList(), picks.Select(r => m(r, "nbSceneryObj", 1)).ToList());
    }

    // Whether a name is this program's own.
    public static bool IsUs(string name) => name?.Replace(" ", "").Contains("zensavio", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// This program's own names are dropped. Each name keeps only letters, digits, spaces and
    /// ._-+(), and is then trimmed. Names left empty are dropped and the rest are cut to 64
    /// characters. Duplicates are removed ignoring case, and at most max names are kept. The order
    /// is the order given.
    /// </summary>
    public static List<string> Names(IEnumerable<string> names, int max = 40)
        => Enumerable.Take(Enumerable.Distinct(Enumerable.Select(Enumerable.Where(Enumerable.Select(Enumerable.Where(names, n => !IsUs(n)), n =>
            new string((n ?? "").Where(ch => char.IsLetterOrDigit(ch) || " ._-+()".Contains(ch)).ToArray()).Trim()), n => n.Length > 0), n => n.Length > 64 ? n[..64].Trim() : n),
            StringComparer.OrdinalIgnoreCase), max).ToList();

    // How many crashed around a given time, asked of the server one question at
    // a time, and kept for ten minutes (an hour when a time was given).
    async Task FetchDay(string at)
    {
        if (_serverBase is null) return;
        // A time that cannot be parsed becomes the empty key, which asks about the present day.
        // The present is kept only ten minutes because its count keeps changing.
        var u = DateTime.TryParse(at, null, System.Globalization.DateTimeStyles.RoundtripKind, out var a) ? a.ToUniversalTime().ToString("o") : "";
        lock (_gate)
        {
            if (_days.TryGetValue(u, out var hit)
                && DateTime.UtcNow - hit.Done < (u.Length == 0 ? TimeSpan.FromMinutes(10) : TimeSpan.FromHours(1))) { _post("day", hit.Day); return; }
            // Only one request runs per key. A second call while one is in flight simply returns,
            // and the running one posts its answer to the page.
            if (!_dayAsking.Add(u)) return;
        }
        try
        {
            var parts = new List<string>();
            if (u.Length > 0) parts.Add("at=" + Uri.EscapeDataString(u));
            if (_dev) parts.Add("dev=1");
            var q = parts.Count > 0 ? "?" + string.Join("&", parts) : "";
            using var res = await _http.GetAsync($"{_serverBase}/crashes/day{q}");
            if (!res.IsSuccessStatusCode) { _log("info", $"health: the day's crash count answered {(int)res.StatusCode}"); return; }
            var n = await res.Content.ReadFromJsonAsync<DayCount>(Json);
            if (n is null) return;
            var day = new DayAnswer(u, n.Pilots, n.Usual, n.Spike, n.Build ?? "", n.BuildPilots);
            // Only a good answer is cached. A failure or an error status leaves the cache as it
            // was, so the next call asks again.
            lock (_gate) _days[u] = (DateTime.UtcNow, day);
            if (n.Spike) _log("info", $"health: more crashes than usual{(u.Length > 0 ? " around " + u : "")}: {n.Pilots} pilots in 24 hours, a normal day {n.Usual}, {n.BuildPilots} on {n.Build}");
            _post("day", day);
        }
        catch (Exception x) { _log("info", $"health: the day's crash count could not be fetched ({x.GetType().Name}); asked again later"); }
        finally { lock (_gate) _dayAsking.Remove(u); }
    }

    // The addon notes that concern this computer: an addon in the library, in
    // one of the crashes, or hooked into the sim by Windows' account.
    void PushNotes()
    {
        if (!Allowed) return;
        List<AddonNote> n; List<SimCrash> last; List<WindowsCrash> list;
        lock (_gate) { n = _notes; last = _crashes; list = _windows; }
        List<(string Name, string ProjectUrl)> lib;
        // A failing library lister does not stop the notes. They are still matched against the
        // crashes and the Windows records.
        try { lib = LibraryNames?.Invoke() ?? new(); } catch (Exception x) { _log("info", "health: the library could not be listed for the notes: " + x.GetType().Name); lib = new(); }
        var rows = new List<NoteRow>();
        foreach (var note in n)
        {
            // The first reason that applies wins, in this order: library, a crash, a Windows hook.
            // A note with none of them is not shown.
            string earlier = lib.Any(b => NoteRow.SameAddon(b.Name, note.Name)) ? "In your library"
                : (last.FirstOrDefault(c => CrashMentioned(note, c)) is { } crash ? $"In your crash on {crash.At.ToLocalTime():d MMMM}"
                : (list.Any(w => NoteRow.SameAddon(w.FaultModule, note.Name)) ? "Hooked into your sim" : ""));
            if (earlier.Length > 0)
                rows.Add(new NoteRow(note.Name, note.Text, note.Date ?? "", note.Link ?? "", earlier));
        }
        _post("notes", rows);
    }

    // The detail again, marked as one the server could not be reached for.
    void Unreached(CrashDetail detail)
    {
        if (Allowed && _app.HealthCompare) _post("detail", detail with { ServerUnreached = true });
    }

    // The whole crash report, by its file name, cut at 400,000 characters.
    void Full(string id)
    {
        if (!Allowed) return;
        string? path;
        lock (_gate) path = _crashes.FirstOrDefault(x => Path.GetFileName(x.File) == id)?.File;
        if (path is null) return;
        try
        {
            var text = SimCrash.ReadShared(path);
            // 400,000 characters keeps the message to the page bounded. Anything longer is cut
            // with a line saying the rest is in the file.
            if (text.Length > 400_000) text = text[..400_000] + "\n\n(cut here: the rest is in the file)";
            _post("full", new { id, path, text });
        }
        catch (Exception x)
        {
            _log("warn", $"health: the crash report could not be read: {path}: {x.GetType().Name}: {x.Message}");
        }
    }

    // Windows' records of programs that faulted or stopped responding, and of
    // display driver resets, within the span, newest first.
    List<WinEvent> ReadEventLog(TimeSpan span)
    {
        var list = new List<WinEvent>();
        if (!Allowed) return list;
        // The span in milliseconds, which is what the XPath query wants.
        long ms = (long)span.TotalMilliseconds;
        void Pull(string log, string xpath, Action<EventRecord> take)
        {
            EventLogReader? rd = null; EventRecord? r = null;
            try
            {
                // Reading in reverse gives newest first. Each record is handed over as it is read,
                // and the last one is disposed in finally.
                rd = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true });
                while ((r = rd.ReadEvent()) is not null) take(r);
            }
            catch (Exception x)
            {
                _log("warn", $"health: the {log} log could not be read: {x.GetType().Name}: {x.Message}");
            }
            finally { r?.Dispose(); rd?.Dispose(); }
        }
        // In the Application log, 1000 and 1026 are program faults and 1002 is a hang. 1026 is the
        // .NET runtime's own fault record.
        Pull("Application", $"*[System[(EventID=1000 or EventID=1002 or EventID=1026) and TimeCreated[timediff(@SystemTime) <= {ms}]]]", r =>
        {
            var (kind, label) = r.Id == 1000 || r.Id == 1026
                ? ("fault", r.Id == 1026 ? ".NET has closed because of a fault inside programs that run on it"
                               : $"A program has stopped by itself, reported by {r.ProviderName}")
                : ("hang", $"A program has stopped responding, reported by {r.ProviderName}");
            // The first line Windows reports is the program it was about.
            var app = FirstLineApp(r);
            // A record without a time is placed at DateTime.MinValue, so it sorts to the end
            // instead of being lost.
            list.Add(new WinEvent(kind, r.TimeCreated?.ToUniversalTime() ?? DateTime.MinValue, app, label));
        });
        Pull("System", $"*[System[Provider[@Name='Display'] and EventID=4101 and TimeCreated[timediff(@SystemTime) <= {ms}]]]",
            r => list.Add(new WinEvent("other", (r.TimeCreated?.ToUniversalTime() ?? DateTime.MinValue),
                "", "The display driver stopped responding and restarted")));
        return list.OrderByDescending(e => e.At).ToList();
    }

    // The first line of such a record's message, which names the faulting application.
    static string FirstLineApp(EventRecord r)
    {
        var text = r.Properties.Count > 0 ? r.Properties[0].Value?.ToString() ?? "" : "";
        var i = text.IndexOf("Application: ", StringComparison.Ordinal);
        if (i < 0) return "";
        var nl = text.IndexOfAny(['\r', '\n'], i);
        // Skips the 13 characters of "Application: ". With no line break after it, the rest of the
        // text is taken.
        return (nl < 0 ? text[(i + 13)..] : text[(i + 13)..nl]).Trim();
    }

    void UpdateLive()
    {
        // Watched while this page is shown, or always when the setting says so.
        bool want = Allowed && (_pageShown || _app.HealthWatch);
        // Nothing happens unless the wanted state changes, so the timer and subscriptions are
        // never started twice or stopped twice.
        if (want == _live) return;
        _live = want;
        if (want)
        {
            // Already in the aircraft when watching starts: this flight is watched.
            if (_flying) _flightWatched = true;
            // The frame timer is told the present in-aircraft and paused state before frames start
            // to arrive. Otherwise the first frames would be judged against stale state.
            _frames.InAircraft(_sim.Connected && _sim.InFlight, Environment.TickCount64);
            _frames.Paused(_sim.Connected && _sim.Paused, Environment.TickCount64);
            _sim.WantFrames(true);
            _sim.WantInstruments("health", SimValues.Flight | SimValues.Fair);
            // A session line marks when watching began.
            lock (_gate) _session.Add(new SessionEvent(DateTime.UtcNow.ToString("o"), "start", "Watching began", _app.HealthWatch ? "Watch while I fly is on." : "While this page is open.", "", ""));
            // The tick is both the delay and the period.
            _timer = new System.Threading.Timer(_ => Sample(), null, TickMs, TickMs);
            _log("info", "health: watching the sim");
        }
        else
        {
            _sim.WantFrames(false);
            _sim.WantInstruments("health", SimValues.None);
            _timer?.Dispose(); _timer = null;
            ReleaseCounters();
            _log("info", "health: stopped watching the sim");
        }
        PushState();
    }

    // Each frame the sim reports while watching: a change of sim rate is noted,
    // and a stall the frame timer finds goes into the session, the history and
    // the log.
    void OnFrame(float fps, float simRate)
    {
        if (!_live) return;
        if (float.IsFinite(simRate) && simRate > 0)
        {
            // Sim rate changes smaller than 0.01 are ignored. The first valid rate only sets the
            // baseline.
            if (float.IsFinite(_lastRate) && Math.Abs(simRate - _lastRate) > 0.01f) _aroundRate = Environment.TickCount64;
            _lastRate = simRate;
        }
        var stall = _frames.Frame(Environment.TickCount64, DateTime.UtcNow, fps);
        if (stall is not null)
        {
            lock (_gate)
            {
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                var facts = Facts(Environment.TickCount64, stall.Ms, stall.FpsBefore, stall.At);
                var why = StutterAdvice.Why(facts);
                // The invariant culture keeps the seconds as "1.5 s" whatever the system language
                // is.
                _session.Add(new SessionEvent(stall.At.ToString("o"), stall.Freeze ? "freeze" : "hitch",
                    string.Create(culture, $"{stall.Ms / 1000.0:0.0} s{((stall.NotResponding || _hungNow) ? ", sim not responding" : "")}, {(_flying ? "in the aircraft" : "in the menus")}"),
                    (why.Evidence + " " + Place(facts)).Trim(),
                    why.Tag, why.Cause.ToString()));
                var held = _histNow;
                // One flight's history keeps at most 300 stalls. Later ones still reach the
                // session and the log.
                if (held is not null && held.List.Count < 300)
                    held.List.Add(new StutterHistory.StutterRecord(stall.At.ToString("o"), stall.Ms, stall.Freeze, why.Cause.ToString(), facts));
                _log("info", "health: stutter facts: " + JsonSerializer.Serialize(new { stall.Ms, cause = why.Cause.ToString(), facts }, FactsJson));
                _causes.Add(why.Cause);
                if (_flying) { if (stall.Freeze) _histFreezes++; else _histStutters++; }
                // Removing at index 1 keeps the first line, usually the "Watching began" marker,
                // and drops the oldest stall after it, so the session holds at most about 120
                // lines.
                if (_session.Count > 120) _session.RemoveAt(1);
            }
            _log(stall.Freeze ? "warn" : "info", $"health: the sim {(stall.Freeze ? "froze" : "hitched")} for {stall.Ms} ms");
        }
    }

    void OnPaused(bool on)
    {
        _frames.Paused(on, Environment.TickCount64);
        // The moment of unpausing is noted because a stall just after it can be put down to the
        // unpause.
        if (!on) _aroundUnpaused = Environment.TickCount64;
    }

    // When the sim last did something that can cause a stall; traffic is kept
    // for the last minute, at most 2000 times.
    void OnMoment(string kind)
    {
        if (!_live) return;
        long now = Environment.TickCount64;
        lock (_gate)
        {
            switch (kind)
            {
                case "traffic":
                    _aroundTraffic.Enqueue(now);
                    while (_aroundTraffic.Count > 0 && now - _aroundTraffic.Peek() > 60_000) _aroundTraffic.Dequeue();
                    while (_aroundTraffic.Count > 2000) _aroundTraffic.Dequeue();
                    break;
                case "saved":
                    _aroundSaved = now;
                    break;
                case "moved":
                    _aroundMoved = now;
                    break;
                case "view":
                    _aroundView = now;
                    break;
            }
        }
    }
}
