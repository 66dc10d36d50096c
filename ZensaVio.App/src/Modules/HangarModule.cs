using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;
using ZensaVio.App.Diagnostics;

namespace ZensaVio.App.Modules;

/// <summary>
/// Add-Ons, the library that lives next to Community. Work runs on a task and the page is told through post.
/// </summary>
public sealed class HangarModule
{
    private readonly System.Net.Http.HttpClient _http = Hangar.Places.Client();
    private readonly Window _owner;
    private readonly Action<string, object?> _post;
    private readonly Action<string, string> _log;
    private readonly Func<string> _runningSim;
    private readonly string? _placesBase;

    private Task _work = Task.CompletedTask;
    /// <summary>Set while a RefreshPlaces is running, so a second one does not start beside it. Cleared with
    /// Interlocked the same way _dirty is.</summary>
    private int _refreshing;
    private int _dirty = 1;

    private readonly FolderWatch _watch = new();
    private readonly List<string> _settledDuring = [];
    /// <summary>The watched folders follow the library. Called after every job, which is when the library can have
    /// changed; cheap while it has not.</summary>
    private void Rewatch()
    {
        try
        {
            var folders = Service.WatchedFolders();
            // The key stands for the set of folders. When it has not changed, the current watchers
            // are kept and no new ones are made.
            if (FolderWatch.KeyOf(folders) == _watch.Key) return;
            var watching = _watch.Watch(folders);
            _log("info", $"hangar: watching {watching} folder(s) for add-ons added or taken out");
        }
        catch (Exception ex)
        {
            // Not a dead end: the page still has Scan now.
            _log("warn", "hangar: the add-on folders could not be watched, so new add-ons show at the next Scan now: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
    private readonly object _closedGate = new();
    private readonly object _runwaysGate = new();
    private string? _closedNote;
    private string _moveTo = "";
    public HangarService Service { get; }
    /// <summary>The pilot's own names for Fleet aircraft and the types merged together.</summary>
    public Editions Editions { get; }
    /// <summary>The airports the add-ons that are on bring, where their own files put them.</summary>
    public AirportOverrides Overrides { get; }

    public HangarModule(Window owner, string settingsDir,
        Action<string, object?> post, Action<string, string> log,
        Func<string> runningSim, Func<string> runningSimTick, string? placesBase)
    {
        _owner = owner;
        _post = post;
        _log = log;
        _runningSim = runningSim;
        _placesBase = placesBase;
        Service = new HangarService(settingsDir, () => SimInstalls.Find(null, null), runningSim,
            Path.Combine(AppContext.BaseDirectory, "resources", "airports.txt"),
            runningSimTick: runningSimTick);
        Service.Log += log;
        Editions = new Editions(settingsDir, log);
        Overrides = new AirportOverrides(Service);
        Service.Changed += () => Interlocked.Exchange(ref _dirty, 1);
        Service.FoldersGone += items =>
        {
            bool flying;
            // When a running sim cannot be found out, it is assumed one is running, so the notice
            // says the removal waits.
            try { flying = _runningSim().Length > 0; }
            catch (Exception ex)
            {
                flying = true;
                _log("warn", "hangar: could not tell whether a sim is running for the deleted-folders notice, so it says it waits: " + ex.GetType().Name + ": " + ex.Message);
            }
            _post("foldersGone", new
            {
                items = items.Select(i => new { name = i.Name, folder = i.Folder }).ToList(),
                flying
            });
        };
        Service.Visited += p => Notice("Visited", p.Name, "good");
        Service.SimClosedWaiting += (sim, n) =>
        {
            lock (_closedGate) _closedNote = sim;
            _log("info", $"hangar: {sim} closed with {n} change(s) waiting for Apply");
        };
        _watch.Settled += changed =>
        {
            // Folders that settle while a job runs are not read now, because the job may be moving
            // them. They are queued, and ReadSettled picks them up when the job ends.
            if (!_work.IsCompleted)
            {
                lock (_settledDuring) _settledDuring.AddRange(changed);
                return;
            }
            if (Service.Refresh(changed) > 0) Interlocked.Exchange(ref _dirty, 1);
        };
        _watch.Overflowed += WatchOverflowed;
    }

    /// <summary>A burst too large to track: nobody knows what arrived, so every folder is read again, which is the
    /// same work as the Scan now button.</summary>
    private void WatchOverflowed()
    {
        // A job already running skips the rescan. Its own folders are read again when it ends, and
        // Scan now stays available.
        if (_work.IsCompleted) Run("", Service.Scan);
    }

    public void Start()
    {
        Run("", () =>
        {
            Service.Start();
            RefreshPlaces();
        });
    }

    /// <summary>Asks the server for its places list again.</summary>
    public void RefreshPlacesNow() => _ = RefreshPlaces();

    /// <summary>Fetches the server's places list again; forced, it is fetched even when this PC's copy has the
    /// server's version.</summary>
    public Task RepairServerCopy(bool force) => RefreshPlaces(force);

    /// <summary>Records a Fleet merge: the first type is shown and counted as the second. An empty one un-merges
    /// it.</summary>
    public void MergeEdition(string was, string into) => Editions.Merge(was, into);

    /// <summary>Gives a Fleet aircraft the pilot's own name. An empty one gives it back the sim's name.</summary>
    public void NameEdition(string key, string name) => Editions.Name(key, name);

    /// <summary>Pulls the server's places list when its version is newer than the one on this PC.</summary>
    private async Task RefreshPlaces(bool force = false)
    {
        if (Places.ServerShut) { _log("info", "places: ZENSAVIO is offline until you agree to the terms; using the list on this PC"); return; }
        // The Exchange both tests and sets the flag. Only the caller that finds it at 0 goes on;
        // any other call returns at once and does not wait. The flag is cleared again in the
        // finally block.
        if (_placesBase is null || Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        try
        {
            var ver = force ? null : await Places.ServerVersionAsync(_http, _placesBase);
            // A null version means the server did not say which list it has, so the whole list is
            // fetched anyway. Example: if the server has version 12 and this PC has 12, nothing is
            // fetched.
            if (ver is not null && ver <= Service.PlacesVersion) return;
            var (data, raw) = await Places.FetchAsync(_http, _placesBase);
            _log(data is null ? "warn" : "info",
                data is null ? "places: the ZENSAVIO server's list could not be read; kept the one on this PC"
                    : Service.UsePlaces(raw));
        }
        catch (Exception ex)
        {
            // Logged, and the list on this PC is used instead.
            _log("info", $"places: the ZENSAVIO server could not be reached ({ex.GetType().Name}); using the list on this PC");
        }
        finally { Interlocked.Exchange(ref _refreshing, 0); }
    }

    /// <summary>Tells the ZENSAVIO server an airport is not handcrafted. Only the airport and this PC's report id
    /// are sent.</summary>
    private async Task ReportHandcrafted(string icao)
    {
        if (_placesBase is null || icao.Length is < 3 or > 8) return;
        try
        {
            var body = JsonSerializer.Serialize(new { icao, report_id = Service.ReportId() });
            // The response is disposed once the status has been read.
            using var res = await _http.PostAsync(_placesBase + "/places/handcrafted/report",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
            if (!res.IsSuccessStatusCode)
            {
                _log("warn", $"places: the handcrafted report for {icao} was refused ({(int)res.StatusCode})");
                // HTTP 429 gets its own message about the hourly limit.
                Notice("Not sent", res.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                    ? "That's a lot of reports in an hour. Try again later."
                    : "The ZENSAVIO server did not take the report. Try again later.", "warn");
                return;
            }
            Service.MarkReported(icao);
            _log("info", "places: reported " + icao + " as not handcrafted");
            Notice("Thanks", $"{icao} is reported. Once 3 pilots say so, it stops showing as handcrafted.", "good");
            // A report can change the server's list, so it is pulled again. The version check
            // decides whether anything is actually fetched.
            await RefreshPlaces();
        }
        catch (Exception ex)
        {
            _log("info", $"places: the handcrafted report for {icao} could not be sent ({ex.GetType().Name})");
            Notice("Not sent", "The ZENSAVIO server could not be reached. Try again when you are online.", "warn");
        }
    }

    /// <summary>The page reports itself loaded: it gets the catalogue, and a scan starts when the folders are not
    /// watched, the last scan is over a minute old and no job is running.</summary>
    public void PageReady()
    {
        PushAll();
        // While the folders are watched, changes already come in, so no scan is needed. Otherwise
        // the scan runs at most once a minute.
        if (!_watch.Watching && DateTime.UtcNow - Service.LastScan > TimeSpan.FromSeconds(60)
            && _work.IsCompleted)
            Run("", Service.Scan);
    }

    /// <summary>Sends the catalogue so a freshly loaded page isn't left looking empty.</summary>
    public void PushAll()
    {
        // The flag is cleared before the snapshot is taken. A change that lands during Snapshot
        // sets it to 1 again, so it goes out on the next beat instead of being lost.
        Interlocked.Exchange(ref _dirty, 0);
        _post("state", Service.Snapshot());
    }

    /// <summary>
    /// Called on every beat: while the page is open, the catalogue is sent when it has changed.
    /// </summary>
    public void Push(bool pageOpen)
    {
        // The flag is only read and cleared while the page is open. Changes made while it is shut
        // stay marked, so the first beat after it opens sends them.
        if (pageOpen && Interlocked.Exchange(ref _dirty, 0) == 1)
            _post("state", Service.Snapshot());
        if (pageOpen) SayClosedWaiting();
    }

    /// <summary>Says once, the next time the page is open, that a sim has shut with library changes waiting, so the
    /// pilot knows to Apply them.</summary>
    private void SayClosedWaiting()
    {
        string? sim;
        // The note is taken and cleared under the lock, so it is said at most once. If nothing is
        // waiting when it is read, it is dropped and not said later.
        lock (_closedGate) { sim = _closedNote; _closedNote = null; }
        if (sim is null) return;
        var (waiting, over) = Service.WaitingNow();
        // The notice is skipped when nothing is waiting or when over is set, because then there is
        // nothing the pilot needs to Apply.
        if (waiting == 0 || over) return;
        _post("notice", new
        {
            title = sim + " closed",
            text = $"{waiting} change{(waiting == 1 ? " is" : "s are")} waiting. Apply {(waiting == 1 ? "it" : "them")} now so the sim has {(waiting == 1 ? "it" : "them")} next time it starts.",
            tone = "warn",
            action = "apply"
        });
    }

    public void Handle(string name, JsonElement msg)
    {
        switch (name)
        {
            case "rescan":
                Run("scanning", ScanNow);
                _ = RefreshPlaces();
                break;
            case "setVisited":
                Note(Service.SetVisited(Str(msg, "id"), Bool(msg, "on")));
                break;
            case "importList":
                ImportList();
                break;
            case "removeList":
                Service.RemoveList(Str(msg, "id"));
                break;
            case "setSim":
                {
                    var id = Str(msg, "id");
                    Run("", () => Note(Service.SetSim(id)));
                    break;
                }
            case "toggle":
                Note(Service.Toggle(Str(msg, "name"), Bool(msg, "on"), Bool(msg, "also")));
                break;
            case "ruleAdd":
                Note(Service.AddRule(Str(msg, "kind"), Str(msg, "a"), Str(msg, "b")));
                break;
            case "ruleRemove":
                Note(Service.RemoveRule(Str(msg, "kind"), Str(msg, "a"), Str(msg, "b")));
                break;
            case "toggleMany":
            {
                // Loading a set turns on one package per entry; the refused ones come back so the pilot finds out.
                var names = msg.TryGetProperty("names", out var nm) && nm.ValueKind == JsonValueKind.Array
                    ? nm.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Take(5_000).ToList()
                    : [];
                var refused = Service.ToggleMany(names, Bool(msg, "on")).Refused;
                if (refused.Count > 0)
                    Note($"{(refused.Count == 1 ? refused[0] + " couldn't" : $"{refused.Count} couldn't")} be switched on: Community already has a folder or another app's link of {(refused.Count == 1 ? "its" : "their")} name{(refused.Count == 1 ? "" : " (" + string.Join(", ", refused.Take(4)) + (refused.Count > 4 ? " and more" : "") + ")")}. Checks says what to do.");
                break;
            }
            case "discard":
                Service.Discard();
                break;
            case "bothSims":
                Service.SetBothSims(Bool(msg, "on"));
                PushAll();
                break;
            case "moveLibrary":
                {
                    // The page only says "move now". The path comes from the dialog through
                    // ChooseLibrary. Clearing it first means a repeated message cannot start the
                    // same move twice.
                    var to = _moveTo; // chosen on the folder dialog, so it cannot be something the page made up
                    _moveTo = "";
                    if (to.Length > 0) Run("Moving your library", () => MoveLibrary(to));
                    break;
                }
            case "moveLibraryResume":
                Run("Moving your library", () => MoveLibrary(null));
                break;
            case "moveLibraryStop":
                Service.StopLibraryMove();
                break;
            case "apply":
                Run("applying", ReportApply);
                break;
            case "adopt":
            {
                var names = Strings(msg, "names");
                var ini = Bool(msg, "iniBuilds");
                Run("moving", () =>
                {
                    try
                    {
                        // The name of the add-on being moved is shown only when it is a single
                        // one. The finally clears it even if the move throws.
                        if (names.Count == 1) Service.SetMoving(names[0]);
                        // An empty list is passed on as null, which the service takes as "every
                        // add-on".
                        ReportAdopt(names.Count > 0 ? names : null, ini);
                    }
                    finally { Service.SetMoving(""); }
                });
                break;
            }
            case "moveBack":
            {
                var names = Strings(msg, "names");
                var all = Bool(msg, "all");
                // Without all and without names there is nothing to move back. Passing an empty
                // list on would be read differently from the null that means all.
                if (!all && names.Count == 0) break;
                Run("moving", () =>
                {
                    try
                    {
                        if (names.Count == 1) Service.SetMoving(names[0]);
                        // Null asks for every add-on to be moved back.
                        ReportMoveBack(all ? null : names);
                    }
                    finally { Service.SetMoving(""); }
                });
                break;
            }
            case "soundToggle":
                Note(Service.SoundToggle(Str(msg, "id"), Bool(msg, "on")));
                break;
            case "runChecks":
                Run("checking", () => _post("checks", Service.RunChecks()));
                break;
            case "checkUpdate":
                _ = CheckUpdate(Str(msg, "name"));
                break;
            case "removeLink":
            {
                var n = Str(msg, "name");
                Run("", () => Note(Service.RemoveLink(n)));
                break;
            }
            case "removeLinks":
                Run("", () => Note(Service.RemoveBrokenLinks()));
                break;
            case "relink":
            {
                var n = Str(msg, "name");
                Run("", () => Note(Service.Relink(n)));
                break;
            }
            case "useNewer":
            {
                var n = Str(msg, "name");
                if (n.Length == 0) break;
                Run("moving", () =>
                {
                    try
                    {
                        Service.SetMoving(n);
                        var r = Service.UseNewer(n);
                        if (r.Failed.Count == 0)
                            Notice("Using the newer one", n + " moved into the library and is still on. The older copy is beside your library, marked safe to delete.", "good");
                        else
                            Notice("The newer one wasn't moved", string.Join(" ", r.Failed.Take(2)), "bad");
                    }
                    finally { Service.SetMoving(""); }
                });
                break;
            }
            case "choosePicture":
                ChoosePicture(Str(msg, "name"));
                break;
            case "clearPicture":
            {
                var n = Str(msg, "name");
                if (n.Length == 0) break;
                var removed = Service.ClearPicture(n);
                if (removed is not null) { Notice("Picture", removed, "warn"); break; }
                PictureChanged?.Invoke();
                Notice("Picture", n.StartsWith("fleet:", StringComparison.Ordinal)
                    ? "Your picture is gone from this aircraft on Fleet."
                    : "It shows the add-on's own picture again, if it has one.", "good");
                break;
            }
            case "chooseLibrary":
                ChooseLibrary();
                break;
            case "openFolder":
                OpenFolderOf(Str(msg, "name"));
                break;
            case "chooseFolder":
                ChooseFolder(Str(msg, "sim"), Str(msg, "what"));
                break;
            case "finishSetup":
                Note(Service.FinishSetup());
                Rewatch();
                break;
            case "clearPlan":
                Service.ClearPlan();
                break;
            case "planMode":
                Note(Service.SetPlanMode(Str(msg, "mode"), Int(msg, "corridorNm")));
                break;
            case "saveSet":
                Note(Service.SaveSet(Str(msg, "name")), "Saved the set " + Str(msg, "name").Trim());
                break;
            case "useSet":
                Note(Service.UseSet(Str(msg, "name")));
                break;
            case "switchSet":
                Note(Service.SwitchSet(Str(msg, "name"), Bool(msg, "on")));
                break;
            case "deleteSet":
                Service.DeleteSet(Str(msg, "name"));
                break;
            case "saveSetList":
            {
                var packages = msg.TryGetProperty("packages", out var pk) && pk.ValueKind == JsonValueKind.Array
                    ? pk.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Take(5_000).ToList()
                    : [];
                var n = Str(msg, "name").Trim();
                var was = Str(msg, "was");
                Note(Service.SaveSetList(n, packages, was), was.Length > 0 ? "Saved the changes to " + n : "Saved the set " + n);
                break;
            }
            case "renameSet":
                Note(Service.RenameSet(Str(msg, "name"), Str(msg, "to")));
                break;
            case "takeOutOfSet":
                Note(Service.TakeOutOfSet(Str(msg, "name"), Str(msg, "package")));
                break;
            case "updateSet":
                Note(Service.UpdateSetFromOn(Str(msg, "name")), Str(msg, "name").Trim() + " is now what's on");
                break;
            case "setNote":
                Note(Service.SetNote(Str(msg, "name"), Str(msg, "text")));
                break;
            case "setSetNote":
                Note(Service.SetSetNote(Str(msg, "name"), Str(msg, "text")));
                break;
            case "readyToDelete":
            {
                var names = Strings(msg, "names");
                if (names.Count == 0) break;
                Run("moving", () =>
                {
                    var r = Service.ReadyToDelete(names);
                    _post("readyToDeleteDone", new { moved = r.Moved, why = r.Why, to = r.To });
                });
                break;
            }
            case "mapHide":
            {
                var names = msg.TryGetProperty("names", out var n) && n.ValueKind == JsonValueKind.Array
                    ? n.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!).Take(200).ToList()
                    : [Str(msg, "name")];
                Service.SetOnMap(names, !Bool(msg, "hidden"));
                break;
            }
            case "healthOk":
                Service.SetHealthOk(Str(msg, "key"),
                    msg.TryGetProperty("ok", out var k) && k.ValueKind == JsonValueKind.True);
                break;
            case "findAirport":
            {
                var q = Str(msg, "query");
                _post("found", new { query = q, hits = Service.FindAirports(q) });
                break;
            }
            case "reportHandcrafted":
                // The ICAO code is trimmed and uppercased here, so ReportHandcrafted sees one
                // form. Its length check of 3 to 8 drops the rest.
                _ = ReportHandcrafted(Str(msg, "icao").Trim().ToUpperInvariant());
                break;
            case "airportsInView":
            {
                // Answered off the UI thread.
                var south = Dbl(msg, "south");
                var west = Dbl(msg, "west");
                var north = Dbl(msg, "north");
                var east = Dbl(msg, "east");
                var minSize = Str(msg, "minSize");
                var map = Str(msg, "map");
                var seq = Int(msg, "seq");
                var runwaysAsked = msg.TryGetProperty("runways", out var rw) && rw.ValueKind == JsonValueKind.True;
                // The lookup and the runway file read run off the UI thread. The seq number goes
                // back with the answer, and map sends it with each request.
                _ = Task.Run(() => AnswerInView(south, west, north, east, minSize, map, seq, runwaysAsked));
                break;
            }
        }
    }

    private Dictionary<string, List<RunwayEnd>>? _runways;
    private Dictionary<string, List<RunwayEnd>> Runways()
    {
        try
        {
            // The runway table is read once and kept. The lock stops two map requests from reading
            // the file at the same time.
            lock (_runwaysGate) return _runways ??= AirportWeather.Shared(
                Path.Combine(AppContext.BaseDirectory, "resources", "runways.txt"));
        }
        catch (Exception ex)
        {
            _log("warn", "hangar: runways.txt could not be read for the map: " + ex.GetType().Name + ": " + ex.Message);
            // When the read fails, an empty table is stored, so later views do not try the file
            // again and simply show no runways.
            return _runways ??= new(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>With more airports in view than this, no runways are sent.</summary>
    private const int RunwayViewMax = 1500;

    private static List<MapRunway>? Ends(Dictionary<string, List<RunwayEnd>> runways, AirportHit h)
        => AirportWeather.EndsFor(runways, h.Icao) is { } e
           && AirportWeather.ForMap(e, h.Lat, h.Lon) is { Count: > 0 } m ? m : null;

    /// <summary>Answers the map with the airports in its view, with their runways when asked for and few enough.</summary>
    private void AnswerInView(double south, double west, double north, double east, string minSize, string map, int seq, bool runwaysAsked)
    {
        try
        {
            var all = Service.Index.InView(south, west, north, east, 10_000, minSize, Service.Handcrafted());
            // Above RunwayViewMax airports, runways are dropped even when they were asked for. A
            // view of 1,501 airports gets none.
            var runways = runwaysAsked && all is not null && all.Count <= RunwayViewMax ? Runways() : null;
            var hits = (all ?? new()).Select(h => new
            {
                icao = h.Icao, lat = h.Lat, lon = h.Lon, name = h.Name, size = h.Size, hand = h.Hand,
                handConfidence = h.HandConfidence, iata = h.Iata,
                runways = runways is null ? null : Ends(runways, h)
            }).ToList();
            // When InView returns null, debug is true and an empty list is sent.
            _post("inView", new { map, seq, debug = all is null, hits });
        }
        catch (Exception ex)
        {
            _log("warn", "hangar: the airports in view could not be found: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void ScanNow()
    {
        // A scan that finds nothing new is done in under a second, and then the button looks like it did
        // nothing at all. The scan still happens at once; the answer is held back long enough to be read.
        const int SeenFor = 900;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Service.Scan();
        // The wait is what is left of 900 ms. Example: a 300 ms scan waits 600 ms, while a scan of
        // 900 ms or more does not wait at all.
        var wait = SeenFor - (int)watch.ElapsedMilliseconds;
        if (wait > 0) Thread.Sleep(wait);
        var s = Service.Snapshot();
        var localAddons = s.Packages.Count(p => p.Source == "library");
        var communityAddons = s.Packages.Count(p => p.Source == "community");
        // An airport with several add-ons is counted once.
        var onMap = s.Airports.Select(a => a.Icao).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        Notice("Scan finished", $"{localAddons} in the library, {communityAddons} in Community. {onMap} airport{(onMap == 1 ? "" : "s")} with an add-on on the map.");
    }

    /// <summary>Switches packages on and off for the finder. False when Add-ons is busy.</summary>
    public bool FinderSwitch(IReadOnlyCollection<string> on, IReadOnlyCollection<string> off, Action<ApplyResult> done)
    {
        // The caller gets false here, instead of the "Still working" notice that Run would post.
        if (!_work.IsCompleted) return false;
        Run("applying", () =>
        {
            ApplyResult r;
            // The exception is turned into a failed result, so done is always called and the
            // finder is never left waiting.
            try { r = Service.FinderSwitch(on, off); }
            catch (Exception ex) { CrashLog.Record("hangar", ex); r = new ApplyResult(0, 0, [ex.GetType().Name + ": " + ex.Message]); }
            done(r);
        });
        return true;
    }

    /// <summary>Applies the waiting changes and says what happened.</summary>
    private void ReportApply()
    {
        var r = Service.Apply();
        var parts = string.Join(" and ", new[] { r.On > 0 ? $"{r.On} turned on" : "", r.Off > 0 ? $"{r.Off} turned off" : "" }.Where(s => s.Length > 0));
        if (r.Failed.Count == 0)
            Notice("Applied", (parts.Length > 0 ? parts : "Nothing to change") + ". The sim picks it up next time it starts.");
        else
            Notice(parts.Length > 0 ? parts + ", with problems" : "Nothing was changed", string.Join(" · ", r.Failed.Take(3)), "bad");
    }

    private void ReportAdopt(IReadOnlyCollection<string>? names, bool iniBuilds)
    {
        var r = Service.Adopt(names, iniBuilds);
        // Skipped is null when nothing was kept back, and that counts as zero.
        var kept = r.Skipped?.Count ?? 0;
        var keptNote = kept > 0
            ? $" {kept} iniBuilds add-on{(kept == 1 ? " stays" : "s stay")} in Community, so iniBuilds Manager can still update {(kept == 1 ? "it" : "them")}."
            : "";
        if (r.Failed.Count == 0)
            Notice("Moved into the library", $"{r.Moved} add-on{(r.Moved == 1 ? "" : "s")}. Each one is still on.{keptNote}");
        else
        {
            var notMoved = r.NotMoved ?? [];
            if (notMoved.Count == 0)
                Notice(r.Moved > 0 ? $"{r.Moved} moved, with problems" : "Nothing was moved", string.Join(" · ", r.Failed.Take(3)), "bad");
            else
            {
                // Only two names are spelled out. Example: with 5 not moved, the text says "And 3
                // more."
                var more = notMoved.Count > 2 ? $" And {notMoved.Count - 2} more." : "";
                Notice((r.Moved > 0 ? $"{r.Moved} moved, " : "") + $"{notMoved.Count} couldn't be moved",
                    string.Join(" ", notMoved.Take(2)) + more + " Each one is on the Checks tab and in Settings, Log.", "bad");
            }
        }
    }

    /// <summary>Checks one add-on for a newer version and tells the page the answer.</summary>
    private async Task CheckUpdate(string name)
    {
        if (name.Length == 0) return;
        try
        {
            var a = await Service.CheckUpdate(name, _http);
            _post("update", new { name, status = a.Status, text = a.Text, url = a.Url, latest = a.Latest });
        }
        catch (Exception ex)
        {
            _log("warn", $"hangar: the update check for {name} failed: {ex.GetType().Name}: {ex.Message}");
            _post("update", new { name, status = "failed", text = "The check could not be made. Settings, Log says why.", url = "", latest = "" });
        }
    }

    private void ReportMoveBack(IReadOnlyCollection<string>? names)
    {
        var r = Service.MoveBack(names);
        var notMoved = r.NotMoved ?? [];
        if (r.Failed.Count == 0)
            Notice("Moved back to Community", $"{r.Moved} add-on{(r.Moved == 1 ? "" : "s")}. Anything in Community is always on. When the installer has finished, set Lives in back to Library.");
        else if (notMoved.Count == 0)
            Notice(r.Moved > 0 ? $"{r.Moved} moved back, with problems" : "Nothing was moved", string.Join(" · ", r.Failed.Take(3)), "bad");
        else
        {
            var more = notMoved.Count > 2 ? $" And {notMoved.Count - 2} more." : "";
            Notice((r.Moved > 0 ? $"{r.Moved} moved back, " : "") + $"{notMoved.Count} couldn't be moved",
                string.Join(" ", notMoved.Take(2)) + more + " Settings, Log has each one.", "bad");
        }
    }

    /// <summary>Chooses the library folder on the folder dialog. An empty library takes the new path at once;
    /// otherwise the move is planned and the page asks before anything moves.</summary>
    private void ChooseLibrary()
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Choose the Library folder - on the same drive as your Community folder",
        };
        // Opens at the library's own parent.
        var current = Service.Snapshot().Library;
        if (current.Length > 0)
        {
            var parent = Path.GetDirectoryName(current);
            if (parent is not null && Directory.Exists(parent)) dlg.InitialDirectory = parent;
        }
        if (dlg.ShowDialog(_owner) != true) return;
        var path = dlg.FolderName;

        // Nothing in it yet: the path is stored at once. Otherwise the move is planned and the page is asked.
        if (Service.LibraryAddons == 0 || !Service.Snapshot().SetUp) { Run("", () => Note(Service.SetLibrary(path))); return; }

        Run("checking the new folder", () =>
        {
            var plan = Service.PlanLibraryMove(path);
            if (plan.Problem is not null) { Notice("The library can't move there", plan.Problem, "bad"); return; }
            // This is stored only after a plan without a problem. An empty _moveTo makes
            // moveLibrary do nothing.
            _moveTo = plan.To;
            _post("moveAsk", new
            {
                from = plan.From,
                to = plan.To,
                count = plan.Count,
                sameDrive = plan.SameDrive,
                gb = Math.Round(plan.Bytes / 1_073_741_824.0, 1),
                freeGb = Math.Round(plan.FreeBytes / 1_073_741_824.0, 1),
                keptAs = "ZensaVio library (moved, safe to delete)"
            });
        });
    }

    /// <summary>Shows a folder in File Explorer; set by the window.</summary>
    public Action<string>? OpenFolder { get; set; }

    /// <summary>Shows the library (name empty) or one add-on's folder. The path is resolved from the snapshot, so a
    /// name the page invents finds nothing.</summary>
    private void OpenFolderOf(string name)
    {
        var s = Service.Snapshot();
        // An unknown name resolves to "", which gives the not-there notice.
        var folder = name.Length == 0
            ? s.Library
            : s.Packages.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Folder ?? "";
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            Notice("Show in File Explorer", name.Length == 0
                ? "The Library folder isn't there now. Checks has Change for choosing it again."
                : name + "'s folder isn't there now. Scan now reads your add-ons again.", "warn");
            return;
        }
        _log("info", "hangar: showing " + (name.Length == 0 ? "the Library folder" : name) + " in File Explorer");
        // The trailing separator is added so the folder itself opens in File Explorer. A path that
        // already ends in one is not doubled.
        OpenFolder?.Invoke(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar);
    }

    /// <summary>Moves the library to a new folder (or resumes a stopped move), showing progress as the busy message.</summary>
    private void MoveLibrary(string? to)
    {
        var (moved, total, failed, stopped) = Service.MoveLibrary(to, (done, tot, bytes, all) =>
            Service.SetBusy(all > 0
                ? $"Moving your library: {done} of {tot}, {bytes / 1_073_741_824.0:0.#} of {all / 1_073_741_824.0:0.#} GB"
                : $"Moving your library: {done} of {tot}"));
        if (failed.Count == 0 && !stopped)
            Notice("Library moved", $"{moved} add-on{(moved == 1 ? "" : "s")}, with every link in the sims' Community folders pointed at the new place.");
        else if (stopped)
            // Not a failure to recover from by hand: what could be moved has been, and the rest still works from where it is.
            Notice("Library move stopped", moved + " of " + total + " moved. The rest still work from where they are. Press Finish moving under Checks when you're ready.", "warn");
        else
            Notice(moved > 0 ? $"{moved} of {total} moved" : "The library didn't move",
                string.Join(" ", failed.Take(2)) + (failed.Count > 2
                    ? $" And {failed.Count - 2} more: Settings, Log has each."
                    : ""), "bad");
    }

    /// <summary>Chooses an MSFS Packages folder or its Community folder on the folder dialog, for when the sim's
    /// folders are not found on their own. Other sims are refused here.</summary>
    private void ChooseFolder(string simId, string what)
    {
        var (id, label) = simId switch
        {
            "msfs2024" => ("msfs2024", "MSFS 2024"),
            "msfs2020" => ("msfs2020", "MSFS 2020"),
            _ => ("", "")
        };
        // Any sim other than the two MSFS ones is ignored before a dialog opens.
        if (id.Length == 0) return;

        string? packages = null, community = null;
        if (what == "packages")
        {
            var d = new OpenFolderDialog
            {
                Title = "Choose your " + label + " Packages folder - the one with Community in it",
            };
            if (d.ShowDialog(_owner) != true) return;
            packages = d.FolderName;
        }
        else
        {
            var d = new OpenFolderDialog
            {
                Title = "Choose your " + label + " Community folder - the one holding your add-on folders",
            };
            if (d.ShowDialog(_owner) != true) return;
            community = d.FolderName;
        }

        Run("scanning", () =>
        {
            string? problem = null;
            // Packages first, then Community.
            if (packages is not null) problem = Service.ChooseFolder(id, "packages", packages);
            // Community is set only when Packages gave no problem. The first problem is the one
            // shown.
            if (problem is null && community is not null) problem = Service.ChooseFolder(id, "community", community);
            if (problem is not null) { Notice("Sim folders", problem, "warn"); return; }
            Notice("Sim folders set",
                $"Your add-ons are read from there now. Any put straight into Community can be moved into the library from Checks.");
        });
    }

    /// <summary>The logbook's dispatch plan, from the menu; a problem with it is shown as a notice.</summary>
    public void UseDispatchPlan(string? title,
        IReadOnlyList<(string Icao, double? Lat, double? Lon)> airports,
        IReadOnlyList<double[]> route)
        => Note(Service.UseDispatch(title, airports, route));

    /// <summary>The same apply the page's Apply button runs.</summary>
    public void ApplyNow() => Run("applying", ReportApply);

    /// <summary>Launch's own step: apply the library's pending changes, and start the sim only when that succeeded.
    /// Launching runs on the same worker after the apply, so the sim never starts on top of a half-done apply.</summary>
    public void ApplyThenLaunch(Action launch) => Run("applying", () =>
    {
        // This runs on the same worker as the apply and only after it has finished. If the apply
        // failed, launch is never called.
        var r = Service.Apply();
        var parts = string.Join(" and ", new[] { r.On > 0 ? $"{r.On} turned on" : "", r.Off > 0 ? $"{r.Off} turned off" : "" }.Where(s => s.Length > 0));
        if (r.Failed.Count > 0)
        {
            // The sim waits and says so; a second Launch starts it anyway.
            Notice("Not launched", (parts.Length > 0 ? parts + ", but " : "") + string.Join(" · ", r.Failed.Take(3)) + " Press Launch again to start the sim anyway.", "bad");
            return;
        }
        Notice("Applied", (parts.Length > 0 ? parts : "Nothing to change") + ". Starting the sim now.");
        // This runs on the worker thread, not the UI thread.
        launch();
    });

    /// <summary>Raised once an add-on's picture has been set or cleared.</summary>
    public event Action? PictureChanged;

    /// <summary>Chooses, prepares and saves a picture for an add-on, then raises PictureChanged.</summary>
    private void ChoosePicture(string name)
    {
        // Empty names and names over 260 characters are dropped before the dialog opens.
        if (name.Length > 260 || name.Length == 0) return;
        var dlg = new OpenFileDialog
        {
            Title = "Choose a picture for this add-on", Filter = "Pictures (*.jpg, *.jpeg, *.png)|*.jpg;*.jpeg;*.png"
        };
        var start = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (Directory.Exists(start)) dlg.InitialDirectory = start;
        if (dlg.ShowDialog(_owner) != true) return;
        var prepared = AddonPicture.Prepare(dlg.FileName);
        // When there are no bytes, the picture is refused even if there is no problem text.
        if (prepared.Problem is not null || prepared.Bytes is null)
        {
            _log("info", "hangar: a picture for " + name + " was refused: " + prepared.Problem);
            Notice("Picture not used", prepared.Problem ?? "That picture couldn't be read.", "warn");
            return;
        }
        var saved = Service.SetPicture(name, prepared.Bytes, prepared.Ext);
        if (saved is not null) { Notice("Picture not used", saved, "warn"); return; }
        PictureChanged?.Invoke();
        Notice("Picture", name.StartsWith("fleet:", StringComparison.Ordinal)
            ? "Saved. It shows on this aircraft in the Logbook's Fleet, in ZENSAVIO only."
            : "Saved. It shows in the Library and on the Logbook's Fleet. The add-on's own files weren't touched.");
    }

    private void ImportList()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Import a list of points of interest",
            Filter = "Points of interest (*.csv)|*.csv|All files|*.*"
        };
        if (dlg.ShowDialog(_owner) != true) return;
        var path = dlg.FileName;
        Note(Service.ImportList(path), "Imported " + Path.GetFileNameWithoutExtension(path) + ". Tick it under My lists in the map's filter.");
    }

    /// <summary>One job at a time, off the UI thread, with the busy message set and cleared around it. A second job
    /// while one runs is refused with a notice.</summary>
    private void Run(string busy, Action job)
    {
        if (!_work.IsCompleted)
        {
            Notice("Still working", "Add-ons is busy with the last job. Try again in a moment.", "warn");
            return;
        }
        if (busy.Length > 0) Service.SetBusy(busy);
        // Only one job runs at a time. Run itself is not locked, so two callers racing past the
        // IsCompleted check could both start a job. In practice the page's messages arrive one
        // after another. The finally always clears the busy text, rewatches and reads what
        // settled, even when the job threw, so a failed job never leaves the page stuck on busy.
        _work = Task.Run(() =>
        {
            try { job(); }
            catch (Exception ex) { CrashLog.Record("hangar", ex); }
            finally
            {
                if (busy.Length > 0) Service.SetBusy("");
                Rewatch();
                ReadSettled();
            }
        });
    }

    /// <summary>Reads the folders that settled while the last job ran.</summary>
    private void ReadSettled()
    {
        List<string> changed;
        lock (_settledDuring)
        {
            // Two bursts on the same folder during one job are read once. Paths are compared
            // without case, as Windows paths are.
            changed = _settledDuring.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _settledDuring.Clear();
        }
        if (changed.Count == 0) return;
        try { if (Service.Refresh(changed) > 0) Interlocked.Exchange(ref _dirty, 1); }
        catch (Exception ex)
        {
            _log("warn", "hangar: add-ons that arrived during the last job could not be read, so they show at the next Scan now: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>A warning when there is a problem, otherwise the success text where there is one.</summary>
    private void Note(string? problem, string? ok = null)
    {
        // A problem wins. With no problem and no ok text, nothing is shown.
        if (problem is not null) Notice("Add-ons", problem, "warn");
        else if (ok is not null) Notice("Add-ons", ok, "good");
    }

    private void Notice(string title, string text, string tone = "good")
        => _post("notice", new { title, text, tone });

    /// <summary>
    /// A missing or non-string value gives "", so callers never see null.
    /// </summary>
    private static string Str(JsonElement m, string n)
        => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>A bounded list of names from a message, keeping non-empty strings only.</summary>
    private static List<string> Strings(JsonElement m, string n)
        => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
               .Select(x => x.GetString() ?? "").Where(x => x.Length > 0 && x.Length < 260)
               .Take(500).ToList()
            : [];

    private static double Dbl(JsonElement m, string n)
        => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

    private static bool Bool(JsonElement m, string n)
        => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    private static int Int(JsonElement m, string n)
        => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
}
