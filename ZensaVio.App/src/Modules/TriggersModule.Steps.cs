using System.Diagnostics;
using System.Text.Json;
using ZensaVio.Launcher;
using ZensaVio.Sim;
using VoiceLink.Speech;
using VoiceLink.Config;
using ZensaVio.Debrief;
using ZensaVio.Hangar;

namespace ZensaVio.App.Modules;

// Start something on our side of the sim link when something happens in the sim,
// or right away when told (Settings ▸ Routines).
//
// Up to 100 routines; a routine that runs another routine stops at three in a chain.
// An added routine is off until it is switched on.
public sealed partial class TriggersModule
{
    // Set a number in the sim once, as though you had entered it in the cockpit.
    // NOT "wait until", which does nothing but watch.
    private string? SetNumber(TriggerStep s)
    {
        var n = TriggerCatalog.Number(s.Action);
        if (n is null)
            return "no number chosen";
        var sim = VoiceLink.Speech.SimCommands.ForTyped(n.Prefix, s.Text);
        if (sim is null)
            return s.Text.Length > 0
                ? s.Text + " isn't a " + n.Name + " ZENSAVIO can set (" + n.Shape + ")"
                : "no " + n.Name + " typed";
        if (!_sim.Send(sim.Event, sim.Value is { } v ? [v] : []))
            return (_sim.SendRefusal is { Length: > 0 } answer ? answer : "no sim link") + ", so " + n.Name + " wasn't set";
        _log("info", "triggers: set " + sim.Words);
        return null;
    }

    // Wait for something to be true, on its own, before what is below happens:
    // knowing "the gear is down" instead of guessing how long is long enough.
    private async Task<string?> WaitUntil(TriggerStep s, CancellationToken token)
    {
        if (TriggerCatalog.Until(s.Action) is null)
            return "no condition chosen";
        // The wait is held to 1 to 600 seconds; 0 or a negative number waits one second, 900 waits
        // ten minutes.
        var limit = Math.Clamp(s.Seconds, 1, 600);
        // The count of waiting steps is what WantValues reads, so it is raised before the call and
        // lowered before the matching call in finally.
        Interlocked.Increment(ref _untilWaiting);
        WantValues();                                    // turn the sim's telling on for this
        try
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var v = _host.Values?.Invoke() ?? _sim.LastInstruments;
                // A reading older than 3 seconds is ignored, so a stale value never ends the wait;
                // only a definite true counts, null waits on.
                if (v is not null && (DateTime.UtcNow - v.At).TotalSeconds <= 3 && UntilMet(s.Action, s.Value, v) == true)
                    return null;                         // what is below happens now
                if (clock.Elapsed.TotalSeconds >= limit)
                    throw new StopRun($"gave up waiting until {UntilText(s).ToLowerInvariant()} after {limit} seconds");
                await Task.Delay(250, token);            // four times a second: quickly enough
            }
        }
        finally
        {
            Interlocked.Decrement(ref _untilWaiting);
            WantValues();                                // and off again, when the last one stops waiting
        }
    }

    // What one condition comes down to, for exactly what the sim just said:
    // true happened, false not yet, null when what the sim said cannot decide it.
    public static bool? UntilMet(string? cond, int value, SimInstruments v)
    {
        // On the ground the speed compared is ground speed, in the air indicated airspeed.
        var kt = v.OnGround ? v.Gs : v.Ias;
        return cond switch
        {
            "ground" => v.OnGround,
            "air" => !v.OnGround,
            "below_kt" => double.IsFinite(kt) ? kt < value : null,
            "above_kt" => double.IsFinite(kt) ? kt > value : null,
            "below_agl" => double.IsFinite(v.Agl) ? v.Agl < value : null,
            "above_agl" => double.IsFinite(v.Agl) ? v.Agl > value : null,
            // Down, not on its way: only once the sim has told about the gear.
            "gear_down" => (v.ControlGroupsSeen & 0x8) == 0 ? null
                : !v.GearRetractable ? true      // fixed gear, can never retract
                : v.Gear.Where(double.IsFinite).ToList() is var gear && gear.Count > 0
                    ? gear.Min() >= 0.99 : null, // none of the gear still coming down
            // What the sim said about the engines: how many there are known, and none of those the aircraft has still running.
            "engines_off" => (v.ControlGroupsSeen & EnginesRunningGroup) == 0 || !double.IsFinite(v.Engines) || v.Engines < 1 ? null
                : !v.Running.Take((int)Math.Clamp(Math.Round(v.Engines), 1, 4)).Any(x => x),
            _ => null                            // don't know what it is: never starts what is waited on
        };
    }

    // Load fuel and payload once and then continue the routine, like the other steps.
    // The host opens the loading on the UI thread and answers through the completion
    // delegate; the routine waits a minute for that answer.
    private async Task<(string? Issue, string? Info)> LoadFuel(CancellationToken token)
    {
        var load = _host.LoadFuel;
        if (load is null)
            return ("ZENSAVIO can't load fuel here", null);
        // Continuations run asynchronously so the completion delegate, called on the UI thread,
        // never runs the rest of the routine inline there.
        var got = new TaskCompletionSource<(bool ok, string text)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.Invoke(() => load((ok, text) => got.TrySetResult((ok, text))));
        // A cancelled token ends the delay early too, so a finished delay is checked for
        // cancellation before it is reported as a timeout.
        if (await Task.WhenAny(got.Task, Task.Delay(60000, token)) != got.Task)
        {
            token.ThrowIfCancellationRequested();
            return ("the fuel and payload didn't finish loading within a minute", null);
        }
        // The task has already completed here, so Result does not block.
        var (ok, text) = got.Task.Result;
        return ok ? (null, "Fuel and payload: " + text) : ("fuel and payload not loaded: " + text, null);
    }

    // Run another routine from inside this one, as far as three deep. `depth` counts the
    // ones already running in the chain; `owner` is this one, which can't run itself.
    // The other is run as it stands now.
    private string? RunOther(TriggerStep s, int depth, Trigger? owner)
    {
        if (s.Text.Length == 0)
            return "no routine chosen to run";
        if (owner is not null && s.Text == owner.Id)
            return "a routine can't run itself";
        // With depth 0 for the routine that started, the one it runs is depth 1 and that one's own
        // RunOther is refused: depth 1 + 1 reaches 3 only at depth 2, so a chain of three routines
        // is the most.
        if (depth + 1 >= 3)
            return $"not run: a chain of routines runs at most {3} deep";
        var d = Live();
        if (!d.Master)
            return "All routines is off";
        var other = d.Triggers.FirstOrDefault(x => x.Id == s.Text);
        if (other is null)
            return "the routine it runs isn't there any more";
        if (other.Check)
            return other.Name + " is switched off to be checked after a move to a new PC, so it wasn't run";
        // The other routine gets depth + 1, so the limit carries through every link of the chain.
        var issue = Run(other, "run by " + (owner?.Name ?? "Test it"), null, depth + 1);
        return issue is null ? null : other.Name + " not run: " + issue;
    }

    // One step's own kind.
    private async Task<string?> Basic(TriggerStep s, CancellationToken token, bool manual)
    {
        token.ThrowIfCancellationRequested();
        switch (s.Kind)
        {
            case "sim":
                {
                    var a = TriggerCatalog.Sim(s.Action);
                    if (a is null)
                        return "no sim command chosen";
                    // A control this aircraft maps for itself is set through its own input event,
                    // with the value built for it; otherwise the command's own sim events are sent.
                    if (s.Controls is { Count: > 0 } moments && await ThisAircraftsControl(moments) is var mine && mine is not null)
                    {
                        if (!_sim.SetInputEvent(mine.Value.Ev, mine.Value.Value))
                            return (_sim.SendRefusal is { Length: > 0 } why ? why : "no sim link") + ", so " + a.Name + " wasn't sent";
                        _log("info", $"triggers: {a.Name}: this aircraft's own {mine.Value.Ev.Name} set to {mine.Value.Value:0.##}");
                        return null;
                    }
                    foreach (var (ev, value) in a.Sends)
                        if (!_sim.Send(ev, value is { } v ? [v] : []))
                            return (_sim.SendRefusal is { Length: > 0 } why ? why : "no sim link") + ", so " + a.Name + " wasn't sent";
                    return null;
                }
            case "key":
                {
                    if (s.Keys.Length == 0)
                        return "no key chosen";
                    var has = TriggerKeys.Refused(s.Keys);
                    if (has is not null)
                        return s.Keys + " not sent: " + has;
                    // A shortcut in the sim is answered only when the sim is in front,
                    // so when the step asks for it the sim is brought to the front first.
                    if (s.Front && !InFront())
                    {
                        var was = VoiceLink.Engine.ForegroundProcess();
                        // The foreground process is captured before the request, so the log can
                        // name what was in front.
                        if (_ui.Invoke(_host.BringSimToFront))
                        {
                            var wait = Stopwatch.StartNew();
                            while (!InFront() && wait.ElapsedMilliseconds < 1500)
                                await Task.Delay(100, token);
                            if (InFront())
                            {
                                _log("info", $"triggers: brought the sim to the front for {s.Keys} ({was} was in front)");
                                await Task.Delay(300, token);        // let the click land first
                            }
                            else _log("warn", $"triggers: asked Windows to bring the sim to the front for {s.Keys} and it didn't ({VoiceLink.Engine.ForegroundProcess()} is in front)");
                        }
                    }
                    // Checked again whether or not the bring-to-front step ran: a routine fails
                    // here, a hand test waits up to 10 seconds for the user.
                    if (!InFront())
                    {
                        if (!manual)
                            return s.Keys + " not sent: the sim wasn't in front (" + VoiceLink.Engine.ForegroundProcess() + " was)";
                        // Tested by hand: say so, and send it the moment the sim comes in front.
                        Notice("Switch to the sim", $"{s.Keys} goes as soon as the sim is in front, for the next {10} seconds.", "");
                        var wait = Stopwatch.StartNew();
                        while (!InFront())
                        {
                            if (wait.ElapsedMilliseconds >= 10000)
                                return $"{s.Keys} not sent: the sim didn't come in front within {10} seconds";
                            await Task.Delay(200, token);
                        }
                        await Task.Delay(300, token);        // let the click land first
                        // Focus can change during the 300 ms pause, so it is checked once more
                        // before the key goes.
                        if (!InFront())
                            return s.Keys + " not sent: the sim went out of front";
                    }
                    // A stop that arrived during the waits above prevents the key from being sent.
                    token.ThrowIfCancellationRequested();
                    _host.SendKey(s.Keys);
                    return null;
                }
            case "app":
                {
                    if (s.Path.Length == 0)
                        return "no program chosen for " + (s.Name.Length > 0 ? s.Name : "Start a program");
                    var r = Programs.Start(new LaunchStep { Kind = "program", Name = s.Name, Path = s.Path, Minimised = s.Minimised });
                    // A program that was already running counts as done, so a routine can start
                    // the same program more than once without failing.
                    return r.Outcome is StartOutcome.Started or StartOutcome.AlreadyOpen ? null : $"{s.Name}: {r.Outcome}";
                }
            case "wait":
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(s.Seconds, 1, 600)), token);
                return null;
            case "say":
                if (s.Text.Length == 0)
                    return "nothing to say";
                _ui.Invoke(() => _host.Say(s.Text));          // on the UI thread
                return null;
            case "set":
                // Overlay set names match regardless of case.
                if (!_host.OverlaySets().Contains(s.Text, StringComparer.OrdinalIgnoreCase))
                    return "no overlay set called " + s.Text;
                _ui.Invoke(() => _host.ApplySet(s.Text));
                return null;
            default:
                return "a step ZENSAVIO doesn't know";
        }
    }

    // Is the simulator in front? Asked on the UI thread.
    private bool InFront() => _ui.Invoke(_host.SimInFront);

    public void Handle(string name, JsonElement msg)
    {
        switch (name)
        {
            case "master":
                var on = Bool(msg, "on");
                // Switching everything off also stops every routine running now; switching on
                // starts none.
                Store.Edit(d => d.Master = on); if (!on) Stop(_ => true, "All routines was switched off");
                break;
            case "new":
                {
                    var t = TriggerCatalog.Starter(Str(msg, "starter"));
                    // Fresh ids for the routine and every step, so a starter used twice never
                    // shares ids.
                    t.Id = TriggerStore.NewId(); foreach (var x in t.Steps) x.Id = TriggerStore.NewId();
                    t.Name = TriggerStore.FreeName(t.Name, Store.Snapshot().Triggers.Select(x => x.Name));
                    AddTrigger(t);
                    break;
                }
            case "save":
                if (msg.TryGetProperty("trigger", out var tr)) SaveFromPage(tr);
                break;
            case "on":
                {
                    var id = Str(msg, "id"); var turnOn = Bool(msg, "on");
                    Store.Edit(d => { var t = d.Triggers.FirstOrDefault(x => x.Id == id); if (t is not null) t.On = turnOn; });
                    if (!turnOn) Stop(x => x == id, "its switch was turned off");
                    break;
                }
            case "delete":
                {
                    var id = Str(msg, "id");
                    // Running copies are stopped before the routine leaves the list.
                    Stop(x => x == id, "it was deleted");
                    Store.Edit(d =>
                    {
                        var i = d.Triggers.FindIndex(x => x.Id == id);
                        // Only the last deletion is kept for Undo; a second delete replaces the
                        // first.
                        if (i >= 0) { _removed = (d.Triggers[i], i, DateTime.UtcNow); d.Triggers.RemoveAt(i); }
                    });
                    break;
                }
            case "undoDelete":
                {
                    var want = Str(msg, "id");
                    (Trigger Trigger, int At, DateTime Removed)? r;
                    lock (_gate)
                    {
                        r = _removed;
                        // Undo is honoured only for the routine deleted last, and taking it clears
                        // it, so one deletion is put back once.
                        if (r is { } had && had.Trigger.Id == want) _removed = null;
                        else r = null;
                    }
                    if (r is { } back && (DateTime.UtcNow - back.Removed).TotalSeconds <= UndoS)
                    {
                        // Put back at its old place, or at the end if the list is shorter now;
                        // skipped if a routine with that id is already there.
                        Store.Edit(d => { if (d.Triggers.All(x => x.Id != back.Trigger.Id)) d.Triggers.Insert(Math.Min(back.At, d.Triggers.Count), back.Trigger); });
                        _post("selected", new { id = back.Trigger.Id });
                        _log("info", "triggers: " + back.Trigger.Name + " put back (Undo)");
                    }
                    break;
                }
            case "newPhrase":
                {
                    var id = Str(msg, "id"); var phrase = Str(msg, "phrase").Trim();
                    if (phrase.Length is 0 or > 60) break;     // a blank phrase, or one over 60 characters, isn't added
                    if (_host.AddPhrase is { } addPhrase)
                    {
                        var (pid, issue) = addPhrase(phrase);
                        if (issue is not null) Notice("Routines", $"\"{phrase}\" wasn't added: {issue}.", "warn");
                        else { Store.Edit(d => { var t = d.Triggers.FirstOrDefault(x => x.Id == id); if (t?.When is { } w) w.Phrase = pid; }); _log("info", "triggers: a new VoiceLink phrase for a routine: " + pid); }
                    }
                    break;
                }
            case "stop":
                {
                    // "stop" with no id stops everything running, the step being tested too.
                    var only = Str(msg, "id");
                    Stop(x => only.Length is 0 || x == only, "stopped from the page");
                    // The test token is read under the lock; a test that has just finished may
                    // have disposed it, which is ignored.
                    if (only.Length == 0) { CancellationTokenSource? c; lock (_gate) c = _testCts; try { c?.Cancel(); } catch (ObjectDisposedException) { } }
                    break;
                }
            case "order":
                {
                    var ids = Strings(msg, "ids");
                    // Routines whose ids the page did not send sort after the listed ones, in
                    // their old order, since OrderBy is stable.
                    Store.Edit(d => { var s = d.Triggers.OrderBy(t => { var i = ids.IndexOf(t.Id); return i < 0 ? int.MaxValue : i; }).ToList(); d.Triggers.Clear(); d.Triggers.AddRange(s); });
                    break;
                }
            case "duplicate":
                Store.Edit(d =>
                {
                    var src = d.Triggers.FirstOrDefault(x => x.Id == Str(msg, "id")); if (src is null) return;
                    // A copy starts switched off, like any added routine.
                    var copy = src.Clone(); copy.Id = TriggerStore.NewId(); copy.On = false;
                    copy.Imported = false;                                    // the copy is yours
                    foreach (var s in copy.Steps) s.Id = TriggerStore.NewId(); // the copy's own steps, not the original's
                    copy.Name = TriggerStore.FreeName(TriggerStore.CopyName(src.Name), d.Triggers.Select(x => x.Name));
                    d.Triggers.Add(copy); _post("selected", new { id = copy.Id });
                });
                break;
            case "learn": StartLearning(Str(msg, "id"), Str(msg, "step")); break;
            case "captureKey": CaptureKey(Str(msg, "id")); break;
            case "captureKeyCancel": CancelKeyCapture(); break;
            case "keepKey": if (_pendingShortcut is { } pk) { _pendingShortcut = null; UseShortcut(pk.Id, pk.Key); } break;
            case "dropKey": _pendingShortcut = null; break;
            case "useSuggested": UseSuggested(Str(msg, "id"), Str(msg, "step")); break;
            case "share":
                {
                    var shareOn = Bool(msg, "on");
                    Store.Edit(d => d.Share = shareOn);
                    Invalidate();
                    MarkDirty();
                    break;
                }
            case "learnStop": StopLearning(""); break;
            case "learnKeep": KeepLearnt(); break;
            case "learnDrop": DropRecorded(Int(msg, "index")); break;
            case "learnForget": ForgetLearnt(Str(msg, "id"), Str(msg, "step"), Str(msg, "key")); break;
            case "tryNow":
                {
                    // "Try it now": the routine as it is kept, run once.
                    var latest = Store.Snapshot().Triggers.FirstOrDefault(t => t.Id == Str(msg, "id"));
                    if (latest is not null) Run(latest, "Try it now", null, 0);
                    break;
                }
            case "testStep":
                {
                    // Test just the step open on the page, with the text in its box as it stands.
                    if (msg.TryGetProperty("step", out var js))
                    {
                        var s = StepFromPage(js, OwnerOf(Str(js, "id")));
                        if (s is not null) TestStep(s);
                    }
                    break;
                }
            case "chooseProgram": ChooseProgram(Str(msg, "id"), Str(msg, "step")); break;
            case "findPrograms": FindPrograms(); break;
            case "pickProgram": PickProgram(Str(msg, "id"), Str(msg, "step"), Str(msg, "path")); break;
            case "thisAircraft":
                {
                    var id = Str(msg, "id"); var title = Bool(msg, "on") ? _host.AircraftTitle() : "";
                    // The routine is assumed to exist; an unknown id throws here.
                    Store.Edit(d => d.Triggers.FirstOrDefault(x => x.Id == id)!.Aircraft = title);
                    if (title.Length > 0) _host.AircraftControls((s, c, n) => { _aircraftKey = AircraftKey(s, c); NamesReceived(_aircraftKey, n); });
                    break;
                }
            case "export": Export(Strings(msg, "ids")); break;
            case "import": ImportOpen(); break;
            case "importDone": ImportDone(msg); break;
            case "words":
                Words(Str(msg, "text"));
                break;
            case "checkNumber":
                // Checked with ZENSAVIO's own number ladder; nothing changes, so nothing is redrawn or saved.
                _post("number", NumberCheck(Str(msg, "kind"), Str(msg, "text")));
                return;
        }
        // Every handled message except checkNumber is followed by redraw, sim-value interest and a
        // save mark.
        Invalidate();
        WantValues();
        MarkDirty();
    }

    // Run one step by hand ("Test this step"), straight through Step: what it did,
    // or why it didn't, is said.
    private void TestStep(TriggerStep step)
    {
        if (step.Kind == "key") { var h = TriggerKeys.Refused(step.Keys); if (h is not null) { Notice("Test", $"ZENSAVIO won't press {step.Keys}: {h}.", "warn"); return; } }
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        // Only one step test runs at a time: the new token is installed under the lock and the
        // previous test is cancelled.
        lock (_gate) { previous = _testCts; _testCts = cts; }
        try { previous?.Cancel(); } catch (ObjectDisposedException) { }
        _ = Task.Run(async () =>
        {
            string? issue = null; string? info = null;
            try { (issue, info) = await Step(step, cts.Token, true, 0, null); }
            catch (OperationCanceledException) { issue = "stopped"; }
            catch (StopRun sr) { issue = sr.Message; }          // a step that wouldn't wait says why; not a crash
            catch (Exception ex) { issue = ex.GetType().Name + ": " + ex.Message; }
            // The slot is cleared only if it still holds this test's token, so a newer test is
            // left in place.
            lock (_gate) { if (_testCts == cts) _testCts = null; }
            cts.Dispose();
            info ??= step.Kind is "sim" or "key" or "number" or "cockpit" ? "Sent." : "Done.";   // a named control says what was SET; a bare say or start still says Done
            Notice("Test", issue is null ? info : "Not done: " + issue, issue is null ? "good" : "warn");
        });
    }

    private void AddTrigger(Trigger t)
    {
        // At 100 routines nothing is added and the page is told why.
        if (Store.Snapshot().Triggers.Count >= 100) { Notice("Routines", $"That's the most routines ZENSAVIO keeps ({100}).", "warn"); return; }
        t.On = false;                                            // an added one is off until it is safe to be on
        Store.Edit(d => d.Triggers.Add(t));
        _post("selected", new { id = t.Id });
    }

    // The page's editor sent its draft back to be saved. New and changed both come this way.
    private void SaveFromPage(JsonElement e)
    {
        // Saving stops the routine that was changed, and only that one.
        var id = Str(e, "id");
        // A changed routine that is running is stopped before its new draft replaces it.
        if (id.Length > 0) Stop(x => x == id, "it was changed");
        // A key ZENSAVIO won't press is said once, before saving.
        if (e.TryGetProperty("steps", out var jsteps) && jsteps.ValueKind == JsonValueKind.Array)
            foreach (var jx in jsteps.EnumerateArray())
                if (Str(jx, "kind") == "key")
                {
                    var h = TriggerKeys.Refused(Str(jx, "keys"));
                    // Only the first refused key is reported, even when several steps have one.
                    if (h is not null) { Notice("Routines", $"ZENSAVIO won't press {Str(jx, "keys")}: {h}. That step has no key now.", "warn"); break; }
                }
        Store.Edit(d =>
        {
            var have = id.Length > 0 ? d.Triggers.FirstOrDefault(x => x.Id == id) : null;
            var t = have ?? new Trigger { Id = TriggerStore.NewId() };
            t.Name = Str(e, "name");
            if (e.TryGetProperty("when", out var jw) && jw.ValueKind == JsonValueKind.Object)
            {
                // The keys were learnt by pressing them, not typed in a box: kept, or every re-save would lose them.
                var cur = have?.When;
                t.When = new TriggerWhen { Event = Str(jw, "event"), Value = Int(jw, "value"), Way = Str(jw, "way"), Phrase = Str(jw, "phrase") };
                // Learnt key data is carried over only when the trigger was a key event before and
                // still is.
                if (t.When.Event == "key" && cur?.Event == "key") { t.When.KeyVk = cur.KeyVk; t.When.KeyMods = [.. cur.KeyMods]; t.When.KeyShown = cur.KeyShown; }
            }
            t.Runs = Str(e, "runs");
            if (e.TryGetProperty("steps", out var js) && js.ValueKind == JsonValueKind.Array)
                t.Steps = [.. js.EnumerateArray().Select(x => StepFromPage(x, have)).OfType<TriggerStep>()];
            t.Imported = false;                                  // changed is yours now
            t.Check = false;                                     // ... and no longer waits to be checked
            if (have is null)
            {
                t.On = false;                                    // a new trigger is off until it is safe to be on
                d.Triggers.Add(t);
                _post("selected", new { id = t.Id });
            }
        });
        // A routine that sends to the sim, saved while flying and with no aircraft looked at yet:
        // look at the aircraft now, so its own controls are known.
        bool known;
        lock (_gate) known = _aircraftKey.Length > 0;
        // The aircraft is looked at only when nothing is known of it yet, the sim is flying and
        // some routine sends sim commands.
        if (!known && _sim.InFlight && Store.Snapshot().Triggers.Any(x => x.Steps.Any(s => s.Kind == "sim")))
            LookAtAircraftSoon(0);
    }
}
