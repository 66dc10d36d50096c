using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Launcher;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App;

/// <summary>
/// The main window's Deck side: the commands a Deck key sends, and the cockpit switches the Deck
/// reads, polls and learns from the simulator's variables and input events.
/// </summary>
public partial class MainWindow : Window
{
    private void DeckCall(string name, JsonElement a)
    {
        // B is true only for an explicit JSON true; a missing key, a string or a number reads as
        // false.
        static bool B(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        static int I(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n) ? n : 0;
        static string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
        switch (name)
        {
            // The push-to-voice key, forwarded by the device while the matching Deck button is
            // held, and driven through the engine rather than through the keyboard.
            case "talk":
                _voice.Engine.DeckTalk(B(a, "down"));
                break;

            // Both acknowledge their own outcome. A mark with nothing to mark is not a landing;
            // a repeat with nothing said yet is not an error.
            case "mark":
                {
                    bool marked = _debrief.Recorder.Mark("Marked from the Stream Deck",
                        DateTime.UtcNow);
                    if (marked) _voice.Say("info",
                        "deck: a moment marked in the flight from the Stream Deck");
                    Ack(marked, marked ? "" : "no flight is being recorded");
                    break;
                }
            case "again":
                Ack(_speech.Speaker?.SayAgain() ?? false, "nothing said yet");
                break;
            case "open":
                {
                    string page = S(a, "page");
                    ShowAt(DeckPages.Contains(page) ? page : "home");
                    break;
                }
            case "leave":
                {
                    var s = _group.Snapshot();
                    // A leader is not taken out of the flight from the Deck; the fly page is shown
                    // and the press comes back refused.
                    if (s.IsLeader) { ShowAt("fly"); Ack(false, "leader"); break; }
                    // Outside a lobby or flight there is nothing to leave, and the press gets no
                    // acknowledgement.
                    if (s.Phase is not ("leaderLobby" or "lobby" or "flight")) break;
                    _group.Leave();
                    Ack(true);
                    break;
                }
            case "join":
                {
                    string code = S(a, "code").Trim().ToUpperInvariant();
                    // The code is compared after trimming and upper-casing, so " abc" joins ABC;
                    // any length other than 3 is refused.
                    if (code.Length != 3) { Ack(false, "no code"); break; }
                    var cur = _group.Snapshot();
                    // Pressing the code already joined acknowledges without leaving and joining
                    // again.
                    if (cur.Code == code
                        && cur.Phase is "lobby" or "flight" or "leaderLobby")
                    { Ack(true); break; }                 // already there: an echo, not a leave
                    // Leaving by the same command means the first press takes effect rather than
                    // coming back refused.
                    if (cur.Phase is "leaderLobby" or "lobby" or "flight") _group.Leave();
                    _group.Join(code);
                    Ack(true);
                    break;
                }
            case "cards":
                _cardsKey.Flip();
                break;
            case "speechMute":
                RouteJson("speech.set", new
                {
                    sound = !_app.SpeechOn
                });
                break;
            case "speechVolume":
                RouteJson("speech.set", new
                {
                    volume = Math.Clamp(_app.SpeechVolume + I(a, "delta"), 0, 100)
                });
                break;
            case "shareLandings":
                HostOption("shareLandings", !_app.ShareLandings);
                break;
            case "matchTime":
                HostOption("matchLeaderTime", !_app.MatchLeaderTime);
                break;
            case "restartRace":
                RouteJson("group.challengeRestart", new
                {
                });
                break;
            case "nextPilot":
                {
                    var pilots = _group.Snapshot().Pilots.Where(p => !p.IsYou)
                        .Select(p => p.Name).ToList();
                    if (pilots.Count == 0) { Ack(false, "nobody else"); break; }
                    // FindIndex gives -1 when the watched pilot is not in the list, such as when
                    // nobody is watched or that pilot has left.
                    int at = pilots.FindIndex(n => n == _group.Snapshot().FollowTarget);
                    // With nobody watched at first press, that means the first or the last, not
                    // the middle: the list is a circle and the button follows its direction.
                    int start = at < 0 ? (I(a, "delta") >= 0 ? -1 : 0) : at;
                    int step = I(a, "delta") >= 0 ? 1 : -1;
                    // Wraps round both ways: with 3 pilots, at 0 and step -1 gives ((0 - 1) % 3 +
                    // 3) % 3 = 2; the added count keeps C#'s negative remainder from indexing
                    // below zero.
                    _group.Follow(pilots[((start + step) % pilots.Count + pilots.Count)
                        % pilots.Count]);
                    break;
                }
            case "nearest":
                _group.Follow(DeckNearest());
                break;
            case "transparency":
                RouteJson("widgets.all", new
                {
                    value = Math.Clamp(_widgets.MasterTransparency + I(a, "delta"), 0, 100)
                });
                break;
            case "mapZoom":
                RouteJson("widgets.mapView", new
                {
                    zoom = I(a, "delta")
                });
                break;
            case "mapUp":
                {
                    // Each press moves locked to track, track to north, and north to following.
                    var (mode, _, lock_) = _widgets.MapViewForDeck;
                    if (lock_) RouteJson("widgets.mapView", new
                    {
                        lock_ = false,
                        mode = "track"
                    });
                    else if (mode == "track") RouteJson("widgets.mapView", new
                    {
                        lock_ = false,
                        mode = "north"
                    });
                    else RouteJson("widgets.mapView", new
                    {
                        follow = true
                    });
                    break;
                }
            case "barStyle":
                {
                    // The style goes full, compact, combined and back to full; any unknown style
                    // restarts at full.
                    string style = _app.OverlayStyle switch
                    {
                        "full" => "compact",
                        "compact" => "combined",
                        _ => "full"
                    };
                    _overlay.SetStyle(style);
                    break;
                }
            case "soundOn":
                RouteJson("av.set", new
                {
                    sound = !_av.Snapshot().SoundOn
                });
                break;
            case "nextSound":
                {
                    var sounds = _av.Snapshot().Sounds;
                    if (sounds.Count == 0) break;
                    int at = sounds.FindIndex(d => d.Id == _av.PlayingSound);
                    RouteJson("av.set", new
                    {
                        sound = false,
                        pick = sounds[(at + 1 + sounds.Count) % sounds.Count].Id
                    });
                    break;
                }
            case "nextLook":
                {
                    var av = _av.Snapshot();
                    if (av.Looks.Count == 0) break;
                    // With no look on, the first look is used.
                    int at = av.Looks.FindIndex(l => l.On);
                    RouteJson("av.lookUse", new
                    {
                        id = av.Looks[(at + 1 + av.Looks.Count) % av.Looks.Count].Id
                    });
                    break;
                }
            case "stopAll":
                RouteJson("triggers.stop", new
                {
                    id = ""
                });
                break;
            case "invite":
                {
                    var s = _group.Snapshot();
                    if (s.Code.Length == 0) { Ack(false, "no flight"); break; }
                    string link = _app.SiteBase + "/join/" + s.Code;
                    // The clipboard is the whole answer here: say what failed in the log and
                    // acknowledge the button red.
                    try { System.Windows.Clipboard.SetText(link); Ack(true); }
                    catch (Exception ex)
                    { _voice.Say("warn", "deck: the invite link could not be copied: "
                        + ex.GetType().Name + ": " + ex.Message); Ack(false, "clipboard busy"); }
                    break;
                }
            case "lastLanding":
                ShowAt("logbook");
                break;
            // A simulator switch the Deck has been taught, pressed.
            case "cockpit":
                DeckCockpitPress(a, (ok, why) => Ack(ok, why));
                break;
            case "cockpitLearn":
                if (B(a, "stop")) StopCockpitLearn("STOPPED", false);
                else StartCockpitLearn(S(a, "learnId"));
                break;
            case "simbrief":
                {
                    // Without a SimBrief username there is nothing to fetch, so settings come up.
                    // With one, bring Flight up when asked and fetch.
                    var (user, _, _, _) = _dispatch.ForDeck();
                    if (user.Length == 0)
                    {
                        ShowAt("settings");
                        Ack(false, "no SimBrief username");
                        break;
                    }
                    // Asked to bring Flight up before the invite page is ready, or while in the
                    // tray: the page is brought up now and the fetch follows once it is ready
                    // (see DeckPageReady).
                    if (B(a, "bringUp") && (!_inviteReady || _inTray))
                    { _deckFetchOnReady = true; ShowAt("plan"); break; }
                    if (B(a, "bringUp")) ShowAt("plan");
                    RouteJson("dispatch.fetch", new
                    {
                        user
                    });
                    break;
                }
        }
    }

    /// <summary>
    /// Picks up a SimBrief press the Deck asked for before the invite page was ready, and sends
    /// the fetch once it is.
    /// </summary>
    private void DeckPageReady()
    {
        if (!_deckFetchOnReady) return;
        _deckFetchOnReady = false;
        var (user, _, _, _) = _dispatch.ForDeck();
        if (user.Length > 0) RouteJson("dispatch.fetch", new
        {
            user
        });
    }

    private string? DeckNearest()
    {
        var s = _group.Snapshot();
        var me = _sim.LastInstruments;
        // Without an instrument reading there is no own position, and Follow gets null.
        if (me is null) return null;
        return s.Traffic
            .Where(t => !t.Stale)
            .OrderBy(t => Geo.Nm(me.Lat, me.Lon, t.Lat, t.Lon))
            .Select(t => t.Name)
            .FirstOrDefault();
    }

    /// <summary>
    /// A Deck press goes through the same route as a message from the page, as JSON, so the page
    /// and the Deck move the same setting with the same defaults, bounds and persistence.
    /// </summary>
    private void RouteJson(string type, object args)
    {
        // The serialized arguments get a "type" field added, and the result is parsed back and
        // cloned so the element outlives the disposed document.
        var node = JsonSerializer.SerializeToNode(args, DeckLink.Json) as JsonObject ?? new JsonObject();
        node["type"] = type;
        using var doc = JsonDocument.Parse(node.ToJsonString());
        Route(type, doc.RootElement.Clone());
    }

    // ---- Simulator switches -------------------------------------------------------------

    /// <summary>
    /// An LVAR ("L:NAME") the poll may read, and not one of the link's own ("L:ZENSAVIO...").
    /// </summary>
    public static bool CockpitLvar(string input) => input.StartsWith("L:", StringComparison.Ordinal)
        && input.Length > 2 && !input.StartsWith("L:ZENSAVIO", StringComparison.OrdinalIgnoreCase);
    // The cockpit feed polls LVARs, the known SimVars and the aircraft light potentiometers, and
    // nothing else.
    public static bool CockpitPolled(string input) => CockpitLvar(input)
        || CockpitSimVars.ContainsKey(input) || LightPot(input) > 0;

    /// <summary>
    /// The variable and unit a polled word is read as. Known SimVars carry their own units, a
    /// light potentiometer is read as a percentage, and anything else as a plain number.
    /// </summary>
    private static (string, string) PollVar(string n) =>
        CockpitSimVars.TryGetValue(n, out var v) ? v : LightPot(n) > 0
            ? ($"LIGHT POTENTIOMETER:{LightPot(n)}", "percent")
            : (n, "number");

    /// <summary>
    /// Only "A:LIGHT_POTENTIOMETER_" followed by plain digits 1 to 100 counts; NumberStyles.None
    /// rejects signs and spaces, and 0 means "not a potentiometer". "A:LIGHT_POTENTIOMETER_7" gives
    /// 7.
    /// </summary>
    public static int LightPot(string n) =>
        n.StartsWith("A:LIGHT_POTENTIOMETER_", StringComparison.Ordinal)
        && int.TryParse(n.AsSpan(22), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var i) && i is >= 1 and <= 100
            ? i : 0;

    /// <summary>
    /// Reads the polled cockpit variables at most every 700 ms, one read at a time, while the
    /// simulator is connected and in flight.
    /// </summary>
    private void PollDeckLvars(DateTime now)
    {
        string[] names;
        lock (_cockpitLock) names = _cockpitLvars;
        if (names.Length == 0 || now < _cockpitLvarAt || _cockpitLvarReading
            || !_sim.Connected || !_sim.InFlight) return;
        // The next read is due 700 ms from now, and the reading flag keeps a second read from
        // starting while one is still out.
        _cockpitLvarAt = now.AddMilliseconds(700);
        _cockpitLvarReading = true;
        _sim.ReadOnce(names.Select(PollVar).ToList(), answer =>
        {
            _cockpitLvarReading = false;
            // A missing answer, or one of a different length, cannot be matched to the names by
            // position and is dropped whole; the flag is already cleared so polling goes on.
            if (answer is null || answer.Length != names.Length) return;
            // A variable without a finite reading keeps its previous value rather than storing
            // a zero over it.
            lock (_cockpitLock)
                for (int i = 0; i < names.Length; i++)
                    if (double.IsFinite(answer[i])) _cockpitValues[names[i]] = answer[i];
        });
    }

    // Started once the SimConnect session exists.
    private void StartDeckCockpit()
    {
        _sim.InputEventChanged += OnCockpitInput;
        _sim.KeepWatching = h =>
        {
            lock (_cockpitLock) return _cockpitWatched.ContainsKey(h);
        };
    }

    // The set the Deck asks for; the next sync picks it up at once.
    private void DeckCockpitWanted(IReadOnlyCollection<(string Name, string Variable)> want)
    { lock (_cockpitLock) _cockpitWant = want.ToArray(); _cockpitSyncAt = DateTime.MinValue; }

    // Every 2 s: splits the wanted set into polled variables and input events, and watches the
    // input events of the flown aircraft that are wanted.
    private void SyncDeckCockpit(DateTime now)
    {
        if (now < _cockpitSyncAt) return; _cockpitSyncAt = now.AddSeconds(2);
        (string Name, string Variable)[] want;
        lock (_cockpitLock) want = _cockpitWant;
        lock (_cockpitLock)
        {
            // Polled words are deduplicated and capped at 30 entries; the rest of the
            // wanted set goes on as input events.
            _cockpitLvars = want.Where(w => CockpitPolled(w.Variable)).Select(w => w.Variable)
                .Distinct().Take(30).ToArray();
        }
        want = want.Where(w => !CockpitPolled(w.Variable)).ToArray();
        // An empty title stands for "no aircraft to watch": not connected, not in flight, or
        // inputs cannot be watched.
        string want_title = _sim.Connected && _sim.InFlight && _sim.CanWatchInputs ? _flownTitle : "";
        // With no control list for the flown aircraft yet, one is asked for and the next sync
        // follows as soon as it arrives.
        (string, string, Dictionary<string, ulong>)? inputs = null;
        if (want_title.Length > 0)
        {
            lock (_inputsLock)
                inputs = _aircraftInputs is { } i && i.Item1 == want_title ? i : null;
        }
        // The callback clears the sync time so the sync after the list arrives runs at once
        // instead of waiting out the 2 s.
        if (want_title.Length > 0 && inputs is null && want.Length > 0)
            ListAircraftControls((_, _) => _cockpitSyncAt = DateTime.MinValue);
        var by_var = new Dictionary<ulong, string>();
        if (inputs is { } set)
            foreach (var (name, variable) in want)
                if (name == set.Item2 && set.Item3.TryGetValue(variable, out var h)) by_var[h] = variable;
        var add = new List<SimInputEvent>();
        var drop = new List<SimInputEvent>();
        lock (_cockpitLock)
        {
            // A new aircraft title, or leaving flight (an empty title), empties both the watched
            // set and the stored values, since hashes and values belong to one aircraft.
            if (_cockpitTitle != want_title) { _cockpitWatched.Clear(); _cockpitValues.Clear();
                _cockpitTitle = want_title; }
            // Only hashes not yet watched are added, and watched ones no longer wanted are dropped
            // with their value, so each sync sends only the difference.
            foreach (var (h, n) in by_var) if (!_cockpitWatched.ContainsKey(h)) add.Add(new(n, h));
            foreach (var (h, n) in _cockpitWatched.ToList()) if (!by_var.ContainsKey(h))
            { _cockpitWatched.Remove(h); _cockpitValues.Remove(n); drop.Add(new(n, h)); }
            foreach (var a in add) _cockpitWatched[a.Hash] = a.Name;
        }
        if (drop.Count > 0) _sim.WatchInputEvents(drop, false);
        // When the simulator refuses the batch, the added entries are taken back out of the
        // watched set so the next sync tries them again.
        if (add.Count > 0 && !_sim.WatchInputEvents(add, true)) lock (_cockpitLock)
            foreach (var a in add) _cockpitWatched.Remove(a.Hash);   // try next cycle if capacity came back
    }

    private void OnCockpitInput(ulong hash, double value)
    {
        CockpitLearning? learn;
        lock (_cockpitLock)
        {
            if (_cockpitWatched.TryGetValue(hash, out var name)) _cockpitValues[name] = value;
            learn = _cockpitLearn;
        }
        if (learn is null || !learn.ByHash.TryGetValue(hash, out var ev)) return;
        lock (_cockpitLock)
        {
            // The pass may have been stopped or replaced between the two locks; a move that
            // belongs to an older pass is dropped.
            if (!ReferenceEquals(_cockpitLearn, learn)) return;
            // What arrives while the watch settles is the simulator answering the watch itself,
            // not a click: those controls are ignored for the rest of the pass.
            if ((DateTime.UtcNow - learn.Since).TotalSeconds < CockpitSettleS)
            { learn.Ignored.Add(hash); return; }
            if (learn.Ignored.Contains(hash)) return;
            // A control that keeps moving is not the one a click moved.
            int move = learn.Moves[hash] = learn.Moves.GetValueOrDefault(hash) + 1;
            if (move > 6) return;
            // The first move of a settled control records its "on" value and waits for the same
            // control to come back with a different value.
            if (learn.First is null) { learn.First = (ev, value);
                _cockpitLearnShown = new { token = learn.Token, phase = "on", name = ev.Name,
                    value = Math.Round(value, 3), title = learn.Title };
                _cockpitLearnShownUntil = DateTime.MaxValue;   // until the second moment arrives
                return; }
            if (learn.First.Value.Ev.Hash != hash) return;     // a different control moved during
            // Values within 1e-6 of the first reading count as the same, so repeats of the on
            // value do not finish the pass.
            if (Math.Abs(learn.First.Value.Val - value) < 1e-6) return;  // holding still, not a click
            _cockpitLearnShown = new { token = learn.Token, phase = "done", name = ev.Name,
                on = Math.Round(learn.First.Value.Val, 3), off = Math.Round(value, 3),
                variable = learn.Key, title = learn.Title };
            _cockpitLearnShownUntil = DateTime.UtcNow.AddSeconds(15);
        }
        _voice.Say("info", $"deck: learnt {ev.Name} for {learn.Title}: on {learn.First.Value.Val:0.###}, off {value:0.###}");
        // Stopping is posted to the dispatcher and keeps the "done" result on the panel for its 15
        // s rather than clearing it.
        Dispatcher.BeginInvoke(() => StopCockpitLearn("", true));   // keeps the result shown
    }

    // Asking for a click to be taught: every control of the flown aircraft is watched, and the
    // first one that moves away and back is the one the click moved.
    private void StartCockpitLearn(string token)
    {
        StopCockpitLearn("", false);   // a second press stops the first pass before starting
        // The token is the Deck's own label for the pass, 1 to 40 characters; anything else ends
        // the call after the earlier pass has been stopped.
        if (token is not { Length: > 0 and <= 40 }) return;
        if (!_sim.CanWatchInputs || !_sim.InFlight)
        { ShowCockpitLearn(new { token, phase = "cannot", reason = "IN THE AIRCRAFT" }, 6); return; }
        ShowCockpitLearn(new { token, phase = "listing" }, 20);
        AircraftControlsForTriggers((title, key, list) => Dispatcher.BeginInvoke(() =>
        {
            // The list arrives on another thread, so the rest runs on the dispatcher; no controls
            // or no input set key means there is nothing to learn from.
            if (list is not { Count: > 0 } || key.Length == 0)
            { ShowCockpitLearn(new { token, phase = "cannot", reason = "NO CONTROLS" }, 6); return; }
            var l = new CockpitLearning { Token = token, Key = key, Title = title };
            foreach (var e in list) l.ByHash[e.Hash] = e;
            // The pass is published before the watch starts, so input arriving as soon as the
            // watch is accepted finds it.
            lock (_cockpitLock) _cockpitLearn = l;
            // A batch the simulator refuses whole covers none of the controls.
            if (!_sim.WatchInputEvents(list, true))
            { StopCockpitLearn("NOT WATCHED"); return; }
            l.Since = DateTime.UtcNow;   // the first ack arrives behind the watch, which is later
            l.GiveUp = new Timer(_ => Dispatcher.BeginInvoke(() =>
            { lock (_cockpitLock) { if (!ReferenceEquals(_cockpitLearn, l)) return; }
                StopCockpitLearn("NOTHING MOVED"); }), null, CockpitGiveUpS * 1000, Timeout.Infinite);
            ShowCockpitLearn(new { token, phase = "watching", title }, CockpitGiveUpS + 5);
            _voice.Say("info", $"deck: learning a cockpit switch in {title}: watching {list.Count} controls");
        }));
    }

    private void StopCockpitLearn(string why, bool keepShown = false)
    {
        CockpitLearning? l;
        lock (_cockpitLock) { l = _cockpitLearn; _cockpitLearn = null; }
        if (l is null) return;
        try { l.GiveUp?.Dispose(); } catch (ObjectDisposedException) { }
        // Every control of the pass stops being watched, including those the wanted set also
        // watches; clearing the sync time has them watched again on the next sync.
        _sim.WatchInputEvents(l.ByHash.Values, false);
        _cockpitSyncAt = DateTime.MinValue;   // the wanted controls are watched again at once
        if (why.Length > 0) ShowCockpitLearn(new { token = l.Token, phase = "stopped", reason = why }, 6);
        // A finished pass keeps its result on the panel; anything else clears it.
        else if (!keepShown) ShowCockpitLearn(null, 0);
    }

    private void ShowCockpitLearn(object? shown, int seconds)
    {
        lock (_cockpitLock)
        {
            _cockpitLearnShown = shown;
            _cockpitLearnShownUntil = shown is null ? DateTime.MinValue
                : DateTime.UtcNow.AddSeconds(seconds);
        }
    }

    // Cockpit state for the Deck: the input set and title of the flown aircraft while in flight,
    // the stored values, and what the learner shows until it runs out.
    private object DeckCockpit()
    {
        string by_name = "";
        lock (_inputsLock)
        {
            if (_aircraftInputs is { } i && i.Item1 == _flownTitle && _flownTitle.Length > 0) by_name = i.Item2;
        }
        lock (_cockpitLock)
        {
            // A shown learner state that has run out is cleared here when it is read, rather than
            // by a timer.
            if (_cockpitLearnShown is not null && DateTime.UtcNow > _cockpitLearnShownUntil) _cockpitLearnShown = null;
            return new
            {
                inputSet = _sim.InFlight ? by_name : "",
                title = _sim.InFlight ? _flownTitle : "",
                values = _cockpitValues.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 3)),
                learn = _cockpitLearnShown
            };
        }
    }
}
