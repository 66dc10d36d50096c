using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using ZensaVio.Health;
using ZensaVio.Hangar;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

/// <summary>
/// The crash finder: which of your add-ons makes the sim crash.
///
/// Add-ons that need one another are grouped into units. Each round switches some units off and
/// launches the sim. An automatic hunt reads a crash from the report the sim writes. A manual hunt
/// asks the pilot how the round went. The answers narrow the search down to the cause.
///
/// Again repeats the current round. Back takes the last answer back. Finishing puts the add-ons
/// back, leaving off what was found if the pilot asks for that.
/// </summary>
public sealed class CrashFinder : IDisposable
{
    private const string SimName = "MSFS 2024";

    private readonly string _file;
    private readonly HangarModule _hangar;
    private readonly Action<string, object> _post;
    private readonly Action<string, string> _log;
    private readonly Action<string> _launch;
    private readonly Func<string> _runningSims;
    private readonly object _gate = new();

    private CrashHunt? _hunt;
    private System.Threading.Timer? _timer;
    private int _ticking;
    private bool _switching;

    /// <summary>Whether the switch under way is the one putting add-ons back.</summary>
    private bool _switchRestoring;

    /// <summary>When the tick noticed the sim last running was gone, so a brief moment at a
    /// load screen isn't read as the sim closing.</summary>
    private long _goneSince = -1;

    /// <summary>The launch the sim was already started for, so the tick doesn't start it again
    /// before the sim is up. Per hunt and launch, so nothing held over from an old hunt holds
    /// this one back.</summary>
    private string _launchedFor = "";

    /// <summary>When the report has been looked for, so the hunt isn't held forever for a crash
    /// report that never comes.</summary>
    private long _answerSince = -1;

    /// <summary>Called when a manual hunt needs the pilot to say how the round went.</summary>
    public Action? NeedsAnswer { get; set; }

    /// <summary>Whether the sim's crash reports can be seen, so an automatic hunt can answer a
    /// round by itself.</summary>
    public Func<bool> CanSeeCrashes { get; set; } = () => true;

    public CrashFinder(string dir, HangarModule hangar, Action<string, object> post,
        Action<string, string> log, Action<string> launch, Func<string> runningSims)
    {
        _file = Path.Combine(dir, "crash-finder.json");
        _hangar = hangar;
        _post = post;
        _log = log;
        _launch = launch;
        _runningSims = runningSims;
    }

    /// <summary>Whether a hunt is under way.</summary>
    public bool Active
    {
        get { lock (_gate) return _hunt is { Active: true }; }
    }

    /// <summary>The hunt left on disk, carried on from where it stopped.</summary>
    public void Start()
    {
        try
        {
            if (File.Exists(_file))
                _hunt = JsonSerializer.Deserialize<CrashHunt>(File.ReadAllText(_file), Json);
        }
        catch (Exception ex)
        {
            _log("warn", $"health: Crash finder's file could not be read, so it starts afresh: {ex.GetType().Name}: {ex.Message}");
            _hunt = null;
        }
        // A hunt read back from disk restarts the timer, so a round that was switching, flying or
        // waiting when the app stopped carries on. A finished hunt stays only for display.
        if (_hunt is { Active: true })
        {
            _log("info", $"health: Crash finder carries on from round {_hunt.Round}, at '{_hunt.Step}'"
                         + (_hunt.Restoring ? ", putting add-ons back" : ""));
            Watch(true);
        }
    }

    /// <summary>A message from the page.</summary>
    public void Handle(string name, JsonElement msg)
    {
        switch (name)
        {
            case "finderInfo": Info(); break;
            case "finderStart": Begin(msg); break;
            case "finderLaunch": _launch("msfs2024"); break;
            // Only a JSON true counts as crashed. A missing or non-boolean value is read as no
            // crash.
            case "finderAnswer": Answer(msg.TryGetProperty("crashed", out var c) && c.ValueKind == JsonValueKind.True); break;
            case "finderAgain": Again(); break;
            case "finderBack": Back(); break;
            case "finderStop": Finish("stopped", false); break;
            case "finderFinish":
                Finish("", keepOff: msg.TryGetProperty("keepOff", out var k) && k.ValueKind == JsonValueKind.True);
                break;
            case "finderRetry": Retry(); break;
        }
    }

    private void Info()
    {
        var info = _hangar.Service.FinderInfo();
        // Add-ons that need one another form one unit; each row says which unit it is in.
        var units = CrashHunt.Units(info.On.Select(a => a.Name).ToList(),
            n => info.Needs.TryGetValue(n, out var g) ? g : []);
        var unitOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < units.Count; i++)
            foreach (var n in units[i]) unitOf[n] = i;
        _post("finderInfo", new FinderInfoPayload(
            info.Problem ?? "",
            info.On.Select(a => new FinderAddonRow(a.Name, a.Title, a.Kind, unitOf.GetValueOrDefault(a.Name))).ToList(),
            units.Count, info.InCommunity, CrashHunt.LaunchesFor(units.Count)));
        Push();
    }

    private void Begin(JsonElement msg)
    {
        // A second start while a hunt is active only shows that hunt, so the pilot's earlier
        // rounds and the add-ons it switched off are never overwritten.
        lock (_gate) { if (_hunt is { Active: true }) { Push(); return; } }

        var info = _hangar.Service.FinderInfo();
        if (info.Problem is { } why) { _post("notice", new { notice = why }); Info(); return; }

        var keep = new HashSet<string>(Strings(msg, "keep"), StringComparer.OrdinalIgnoreCase);
        var on = info.On.Select(a => a.Name).ToList();
        // The search is made of units: add-ons that need one another are switched as one. A unit
        // holding an add-on the pilot keeps stays on whole.
        var groups = CrashHunt.Units(on, n => info.Needs.TryGetValue(n, out var g) ? g : []);
        // A unit holding even one kept add-on stays on whole, because its add-ons need one
        // another. Only units with no kept add-on are searched.
        var kept = groups.Where(u => u.Any(keep.Contains)).SelectMany(u => u).ToList();
        var searched = groups.Where(u => !u.Any(keep.Contains)).ToList();
        // With nothing left to search there is no round to run, so no hunt is begun and nothing is
        // switched.
        if (searched.Count == 0)
        {
            _post("notice", new { notice = "Leave at least one add-on in the search." });
            return;
        }

        var hunt = CrashHunt.Begin(on, searched, kept, DateTime.UtcNow);
        // What each add-on is called, so the rounds and the answer read the same on a restart.
        hunt.Titles = info.On.ToDictionary(a => a.Name, a => a.Title, StringComparer.OrdinalIgnoreCase);
        // The crash that prompted this, if the pilot named it, and what was flown then.
        hunt.CrashId = Cut(Str(msg, "crash"), 120);
        hunt.CrashAt = Cut(Str(msg, "crashAt"), 40);
        hunt.Aircraft = Cut(Str(msg, "aircraft"), 80);
        hunt.Place = Cut(Str(msg, "place"), 40);
        // Automatic: the sim is started and a crash is read from its report.
        hunt.Auto = Str(msg, "mode") == "auto";
        lock (_gate) _hunt = hunt;
        _log("info", $"health: Crash finder started ({(hunt.Auto ? "automatic" : "manual")}): "
                     + $"{hunt.SuspectCount} add-on(s) in {searched.Count} group(s) searched, {kept.Count} kept on, "
                     + $"about {CrashHunt.LaunchesFor(searched.Count)} launches");
        Save();
        Watch(true);
        Switch();
    }

    /// <summary>
    /// A null from the running-sims call reads as no sim running.
    /// </summary>
    private bool SimRunning() =>
        (_runningSims() ?? "").Split(" and ", StringSplitOptions.RemoveEmptyEntries).Contains(SimName);

    private void Watch(bool on)
    {
        if (on && _timer == null)
            _timer = new System.Threading.Timer(_ => Tick(), null, 1000, 1000);
        else if (!on) { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>Looks at whether the sim is running and moves the hunt on. It starts MSFS 2024 for
    /// an automatic launch and notes when a round is under way. Once the sim has closed, it gets
    /// the round's answer and switches. A tick missed is picked up by the next.</summary>
    private void Tick()
    {
        // Drops a tick that fires while the last one is still running, since the timer fires every
        // second whatever the previous tick is doing. Each field the tick touches then has one
        // writer at a time from the timer.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var running = SimRunning();
            if (running) _goneSince = -1;
            else if (_goneSince < 0) _goneSince = Environment.TickCount64;
            // The sim counts as gone only after two seconds of not running. A moment between
            // processes, such as at a load screen, then doesn't end a round or start a switch.
            var gone = !running && Environment.TickCount64 - _goneSince >= 2000;

            CrashHunt? h;
            lock (_gate) h = _hunt;
            if (h is not { Active: true }) { Watch(false); return; }

            switch (h.Step)
            {
                case "close" when gone:
                    Switch();
                    break;
                case "switching" when !_switching:
                    Switch();
                    break;
                // The launch key holds the hunt's start and the rounds done, so the sim is started
                // at most once for each launch. Again clears _launchedFor, so the same launch can
                // start the sim once more.
                case "launch" when !running && h.Auto && _launchedFor != LaunchKey(h):
                    // Started once for this launch; a sim already running is never relaunched.
                    _launchedFor = LaunchKey(h);
                    _log("info", $"health: Crash finder is starting MSFS 2024 for launch {h.Rounds.Count + 1}");
                    _launch("msfs2024");
                    break;
                case "launch" when running:
                    Move(x => { x.Step = "flying"; x.RoundStarted = DateTime.UtcNow.ToString("o"); },
                        $"the sim is running: round {h.Round} under way");
                    break;
                case "flying" when gone:
                    // The round is over. An automatic hunt waits for a crash report; a manual
                    // one asks the pilot.
                    _answerSince = Environment.TickCount64;
                    Move(x => x.Step = "answer", h.Auto
                        ? $"the sim has closed: looking for a crash report from round {h.Round}"
                        : $"the sim has closed: asking how round {h.Round} went");
                    if (!h.Auto) NeedsAnswer?.Invoke();
                    break;
                case "answer" when h.Auto && CanSeeCrashes():
                    // A hunt carried on from disk never went through the flying step in this
                    // process, so the wait for the report is timed from the first tick that sees
                    // it.
                    if (_answerSince < 0) _answerSince = Environment.TickCount64;
                    if (h.CrashSeen.Length > 0)
                        Answer(true, auto: true);
                    else if (Environment.TickCount64 - _answerSince >= 20_000)
                        Answer(false, auto: true);
                    break;
            }
        }
        catch (Exception ex) { _log("error", "health: Crash finder's step failed: " + ex.GetType().Name + ": " + ex.Message); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    /// <summary>Changes the hunt, saves it and tells the page. The change is made under the gate;
    /// the save and the post take it again, which is how the page gets the hunt as it then
    /// stands.</summary>
    private void Move(Action<CrashHunt> change, string said)
    {
        lock (_gate)
        {
            if (_hunt == null) return;
            change(_hunt);
        }
        _log("info", "health: Crash finder: " + said);
        Save();
        Push();
    }

    /// <summary>Starts switching, unless the sim is running or a switch is already going.</summary>
    private void Switch()
    {
        CrashHunt? h;
        lock (_gate) h = _hunt;
        if (h is not { Active: true } || _switching) return;
        if (SimRunning())
        {
            // Add-ons are never switched while the sim runs. The hunt waits at close, and the tick
            // calls Switch again once the sim has been gone for two seconds.
            if (h.Step != "close")
                Move(x => x.Step = "close", "waiting for the sim to close before switching add-ons");
            return;
        }

        List<string> switchOn, switchOff;
        lock (_gate)
        {
            if (h.Restoring)
            {
                // Everything that was on goes back on, except what the pilot chose to leave off.
                var leave = new HashSet<string>(h.LeaveOff, StringComparer.OrdinalIgnoreCase);
                switchOn = h.WasOn.Where(n => !leave.Contains(n)).ToList();
                switchOff = h.LeaveOff.ToList();
            }
            else
            {
                switchOn = h.OnNow();
                switchOff = h.OffNow();
            }
            h.Step = "switching";
            h.Problem = "";
            _switchRestoring = h.Restoring;
        }
        // Set before the hangar is asked, so a tick that lands in the meantime doesn't start a
        // second switch. Switched clears it, and so does a refusal here.
        _switching = true;
        Save();
        Push();
        // Switched runs when the hangar has finished. Here it only records that switching started,
        // so the step is already switching and saved before the result comes.
        if (!_hangar.FinderSwitch(switchOn, switchOff, Switched))
            // Something else is already switching add-ons; this tick tries again
            _switching = false;
        else
            _log("info", $"health: Crash finder is switching {switchOff.Count} add-on(s) off and "
                         + $"{switchOn.Count} on{(h.Restoring ? ", putting them back" : $" for round {h.Round}")}");
    }

    private void Switched(ApplyResult r)
    {
        _switching = false;
        CrashHunt? h;
        lock (_gate) h = _hunt;
        if (h == null) return;

        // Any add-on that failed stops the round before the sim is launched. A round with only
        // part of its set switched would give an answer about the wrong set. Only three names are
        // shown; for 5 failures it reads "a · b · c and 2 more".
        if (r.Failed.Count > 0)
        {
            // Some add-ons couldn't be switched. The hunt stops at a problem that says why, and
            // the pilot can retry.
            var why = string.Join(" · ", r.Failed.Take(3))
                      + (r.Failed.Count > 3 ? $" and {r.Failed.Count - 3} more" : "");
            Move(x => { x.Step = "problem"; x.Problem = why; }, "switching didn't work: " + why);
            return;
        }

        if (h.Restoring && !_switchRestoring)
        {
            // The hunt was finished while a round's switch was going, so the add-ons are put
            // back now.
            Switch();
            return;
        }

        if (h.Restoring)
        {
            Move(x =>
            {
                x.Step = "done";
                x.Ended = DateTime.UtcNow.ToString("o");
                if (x.Result.Length == 0) x.Result = "stopped";
            }, h.LeaveOff.Count > 0
                ? $"done: add-ons put back, {h.LeaveOff.Count} left off"
                : "done: every add-on put back");
        }
        else
        {
            Move(x => x.Step = "launch", $"round {h.Round} ready: {h.OffNow().Count} off, waiting for the sim to start");
        }

        // Once the hunt has finished restoring, the timer is stopped. A hunt still searching keeps
        // the timer running.
        if (!Active) Watch(false);
    }

    /// <summary>Names a launch by its hunt and the rounds done, so the sim is started once per
    /// launch rather than once per tick.</summary>
    private static string LaunchKey(CrashHunt h) => $"{h.Started}|{h.Rounds.Count}";

    private void Answer(bool crashed, bool auto = false)
    {
        CrashHunt? done;
        string ended;
        lock (_gate)
        {
            var h = _hunt;
            // Only one answer is taken per round, and only at the answer step. A late click or a
            // second automatic answer is turned into a push of the current state.
            if (h is not { Active: true, Restoring: false } || h.Step != "answer")
            { Push(); return; }
            done = h;
            ended = h.Answer(crashed, DateTime.UtcNow);
            if (ended == "found") h.Step = "found";
            else if (ended == "notThese") h.Step = "notThese";
        }
        _answerSince = -1;
        _log("info", "health: Crash finder: " + (auto
            ? (crashed ? "a crash report was found, so it crashed" : "no crash report came, so it didn't crash")
            : "the pilot said it " + (crashed ? "crashed" : "didn't crash"))
                     + (ended.Length > 0 ? ", and that ends it: " + ended : ""));
        Save();
        // An automatic hunt that has ended tells the pilot with a notice.
        if (done.Auto && ended.Length > 0)
            _post("notice", new
            {
                notice = ended == "found"
                    ? $"Crash finder found {string.Join(" and ", done.Found.Select(n => done.Titles.TryGetValue(n, out var t) ? t : n))}. Your add-ons are still off: open Sim health, Crash finder to keep {(done.Found.Count > 1 ? "them" : "it")} off and put the rest back."
                    : "Crash finder is done: the sim still crashed with all those add-ons off, so it isn't one of them. Your add-ons are still off: open Sim health, Crash finder and press Put my add-ons back."
            });
        // The hunt carries on with the next round's switch. Once it has ended (found or notThese),
        // the add-ons stay as they are until the pilot finishes, so the finder can keep the
        // culprit off.
        if (ended.Length == 0) Switch();
        else Push();
    }

    private void Again()
    {
        lock (_gate)
        {
            var h = _hunt;
            if (h is not { Active: true, Restoring: false } || h.Step is not ("answer" or "flying" or "launch")) return;
            h.CrashSeen = "";
            h.RoundStarted = "";
        }
        _launchedFor = "";
        _answerSince = -1;
        _log("info", "health: Crash finder: this round again");
        Switch();
    }

    private void Back()
    {
        lock (_gate)
        {
            var h = _hunt;
            if (h is not { Active: true, Restoring: false } || h.Rounds.Count == 0) return;
            if (h.Step is not ("launch" or "close" or "found" or "notThese" or "answer")) return;
            // The hunt is rebuilt from every round but the last, and it waits at the answer step
            // again. It becomes manual so the tick doesn't answer the round again from an old
            // report. The pilot answers instead.
            var replayed = CrashHunt.Replay(h, h.Rounds.Count - 1);
            replayed.Step = "answer";
            replayed.CrashSeen = "";
            replayed.Auto = false;
            _hunt = replayed;
        }
        _log("info", "health: Crash finder: the last answer taken back");
        Save();
        Push();
    }

    private void Finish(string result, bool keepOff)
    {
        lock (_gate)
        {
            var h = _hunt;
            if (h is not { Active: true }) return;
            // A result already reached, such as found, isn't overwritten by stopped. Switched sets
            // stopped when no result was ever recorded.
            if (result.Length > 0 && h.Result.Length == 0) h.Result = result;
            h.Restoring = true;
            // Only what was found can be left off. Stopping with keepOff false puts every add-on
            // that was on back on.
            h.LeaveOff = keepOff ? h.Found.ToList() : [];
        }
        _log("info", "health: Crash finder: putting add-ons back" + (keepOff ? ", leaving the one it found off" : ""));
        Save();
        Switch();
    }

    private void Retry()
    {
        lock (_gate) { if (_hunt is not { Step: "problem" }) return; }
        Switch();
    }

    /// <summary>The sim wrote a crash report. One from this round (written no more than a few
    /// seconds before it started) counts as a crash, so an automatic hunt can answer without
    /// asking.</summary>
    public void CrashReport(DateTime atUtc)
    {
        lock (_gate)
        {
            var h = _hunt;
            if (h is not { Active: true, Restoring: false } || h.Step is not ("flying" or "answer")) return;
            // A crash counts only when the round has a start time it can parse. An empty
            // RoundStarted, left by Again or by a round that never flew, never counts. The five
            // seconds allow for a report stamped just before the round was noted as started. For a
            // round started at 12:00:10, a report stamped at 12:00:05 still counts and one stamped
            // at 12:00:04 does not.
            if (!DateTime.TryParse(h.RoundStarted, null, DateTimeStyles.RoundtripKind, out var started)
                || atUtc < started.AddSeconds(-5))
                return;
            h.CrashSeen = atUtc.ToString("o");
        }
        _log("info", "health: Crash finder saw the sim's crash report from " + atUtc.ToLocalTime().ToString("HH:mm"));
        Save();
        Push();
    }

    private void Save()
    {
        CrashHunt? h;
        lock (_gate) h = _hunt;
        if (h == null) return;
        try
        {
            // Written under the gate: the timer and the message handlers both get here, and two
            // writers to the same file must not overlap.
            lock (_gate) SafeFile.Write(_file, JsonSerializer.Serialize(h, Json));
        }
        catch (Exception ex)
        {
            _log("warn", $"health: Crash finder's place could not be kept, so a restart would lose it: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Push()
    {
        FinderPayload p;
        lock (_gate)
        {
            // With no hunt, an empty payload is still posted, so the page clears anything it
            // showed from before.
            if (_hunt == null) { _post("finder", new FinderPayload(false, "", false, 0, 0, 0, 0, [], [], [], [], "", "", "", "", "", "", "", "", "", false, 0, 0, [])); return; }
            var h = _hunt;
            var searching = h.Active && !h.Restoring && h.Result.Length == 0;
            p = new FinderPayload(
                h.Active, h.Step, h.Restoring, h.Round, h.LaunchesLeft(), h.SuspectCount, h.Suspects.Count,
                searching ? h.OnNow().Where(n => !h.Kept.Contains(n, StringComparer.OrdinalIgnoreCase)).Select(n => new FinderItem(n, h.Titles.TryGetValue(n, out var t) ? t : n)).ToList() : [],
                searching ? h.OffNow().Select(n => new FinderItem(n, h.Titles.TryGetValue(n, out var t) ? t : n)).ToList() : [],
                h.Rounds,
                h.Found.Select(n => new FinderItem(n, h.Titles.TryGetValue(n, out var t) ? t : n)).ToList(),
                h.Result, h.Problem, h.RoundStarted, h.CrashSeen, h.Aircraft, h.Place, h.CrashAt, h.Started, h.Ended,
                SimRunning(), h.Kept.Count, h.WasOn.Count, h.LeaveOff.Select(n => new FinderItem(n, h.Titles.TryGetValue(n, out var t) ? t : n)).ToList(),
                Auto: h.Auto && CanSeeCrashes(), AutoChosen: h.Auto);
        }
        _post("finder", p);
    }

    public void Dispose() => Watch(false);

    private static string Str(JsonElement m, string n) =>
        m.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

    /// <summary>
    /// The fields the page names are cut to a fixed length before they are kept in the saved hunt.
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Empty names and anything that isn't a string are dropped, and at most 2,000 names are taken
    /// from one message.
    /// </summary>
    private static List<string> Strings(JsonElement m, string n) =>
        m.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "")
                .Where(s => s.Length > 0).Take(2_000).ToList()
            : [];

    // ---------------------------------------------------------------------------------- Payloads

    /// <summary>An add-on as the page shows it: its name and its title.
    ///
    /// In FinderPayload, Auto says the hunt runs its own rounds and can see the sim's crash
    /// reports. AutoChosen says the pilot chose an automatic hunt.</summary>
    public sealed record FinderItem(string Name, string Title);

    public sealed record FinderAddonRow(string Name, string Title, string Kind, int Unit);

    public sealed record FinderInfoPayload(string Problem, List<FinderAddonRow> Addons, int Units, int InCommunity, int Launches);

    public sealed record FinderPayload(
        bool Active, string Step, bool Restoring, int Round, int LaunchesLeft,
        int Suspects, int SuspectUnits, List<FinderItem> On, List<FinderItem> Off,
        List<HuntRound> Rounds, List<FinderItem> Found, string Result, string Problem, string RoundStarted,
        string CrashSeen, string Aircraft, string Place, string CrashAt, string Started, string Ended, bool SimRunning, int Kept,
        int WasOn, List<FinderItem> LeftOff, bool Auto = false, bool AutoChosen = false);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}
