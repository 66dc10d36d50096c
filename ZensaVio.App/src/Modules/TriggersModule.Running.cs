using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZensaVio.Launcher;
using ZensaVio.Sim;
using Trigger = ZensaVio.Launcher.Trigger;

namespace ZensaVio.App.Modules;

public sealed partial class TriggersModule
{
    /// <summary>The WHENs that are read straight off the reading on the tick: the autopilot master,
    /// icing, air time (every, airborne for), fast taxi and distance left. All of them share the
    /// reading the tick thread already holds.</summary>
    private void WatchMore(SimInstruments v, DateTime now, TriggerData live, bool seeding,
        Action<string> fire, List<Trigger> hit)
    {
        // The autopilot master, off..on and on..off. Read only when the reading carries the
        // autopilot, so a sim that does not report it never fires either.
        if ((v.ControlGroupsSeen & ControlGroups.Autopilot) != 0)
        {
            // A null _ap means no earlier reading, so the first reading only records the state and
            // fires nothing.
            if (_ap is { } was && was != v.ApMaster)
                fire(v.ApMaster ? "ap_on" : "ap_off");
            _ap = v.ApMaster;
        }

        // Icing: the type's own rule (WidgetCatalog.IcingConditions) decides what counts, and
        // only a condition it holds for thirty seconds fires, so a smooth freezing cloud crossing
        // does not buzz the light on and off.
        if (double.IsFinite(v.Oat))
        {
            bool now2 = WidgetCatalog.IcingConditions(v);
            // The first finite reading seeds the held state without firing, so joining the sim
            // inside icing does not announce it.
            if (_icing == null) { _icing = now2; _icingNext = null; }
            else if (now2 == _icing) _icingNext = null;
            else if (_icingNext != now2) { _icingNext = now2; _icingSince = now; }
            else if ((now - _icingSince).TotalSeconds >= 30)
            {
                // A flip back before thirty seconds clears _icingNext above, so the clock restarts
                // on the next change rather than counting the interrupted time.
                _icing = now2; _icingNext = null;
                fire(now2 ? "icing_on" : "icing_off");
            }
        }

        // Air time accumulates off the tick: each reading's gap, capped at two seconds so a
        // suspended machine's hour is not credited, and not on the ground, out of the aircraft
        // or while the sim is paused.
        var airborne = !v.OnGround && InAircraft() && !_sim.Paused;
        // The first reading only sets _lastAt; with no earlier time there is no gap to credit.
        if (_lastAt is { } last && airborne)
            _airSeconds += Math.Clamp((now - last).TotalSeconds, 0, 2);
        // Updated even on the ground, so the first airborne gap is the time since the last
        // reading, not since the last airborne one.
        _lastAt = now;
        foreach (var t in live.Triggers.Where(t => t.On && t.When.Event == "every"))
        {
            // A Value under 1 is treated as 1, so the period is never zero and the trigger cannot
            // fire on every tick.
            double period = Math.Max(1, t.When.Value) * 60.0;
            // The key holds the value too, so editing the period starts a fresh schedule instead
            // of keeping the old target.
            var key = t.Id + "|" + t.When.Value;
            // A trigger seen for the first time waits a full period from the current air time, not
            // from zero.
            if (!_everyNext.TryGetValue(key, out double next)) _everyNext[key] = next = _airSeconds + period;
            if (_airSeconds >= next)
            {
                // The next is measured from now, not from the old target.
                _everyNext[key] = _airSeconds + period;
                // While seeding the target still moves on, so the end of seeding does not release
                // a backlog.
                if (!seeding)
                    hit.Add(t);
            }
        }

        // Airborne for a while: its crossing above the limit, in air time. A trigger already past
        // the limit when first seen does not fire.
        foreach (var t in live.Triggers.Where(t => t.On && t.When.Event == "airborne_for"))
        {
            // Keyed by id and value: a changed limit is treated as first seen and records its
            // state without firing.
            var key = t.Id + "|" + t.When.Value;
            bool met = _airSeconds >= Math.Max(1, t.When.Value) * 60.0;
            // The first sighting only records whether the limit is already met, so a routine
            // switched on mid-flight past its limit stays quiet.
            if (!_airborneFor.TryGetValue(key, out bool was)) _airborneFor[key] = met;
            else if (!was && met)
            {
                // Never set back to false here, so each key fires at most once while this
                // dictionary lives.
                _airborneFor[key] = true;
                if (!seeding)
                    hit.Add(t);
            }
        }

        // Taxiing fast: on the ground above the limit for three seconds without the throttle up
        // (a takeoff roll disarms it), re-arming once the speed drops under TaxiRearmBelow.
        foreach (var t in live.Triggers.Where(t => t.On && t.When.Event == "taxi_fast"))
        {
            var key = t.Id + "|" + t.When.Value;
            double limit = t.When.Value;
            // An unseen key starts disarmed; it needs a reading under TaxiRearmBelow before it can
            // fire, so starting already fast fires nothing.
            var (armed, since) = _taxi.TryGetValue(key, out var s) ? s : (false, default(DateTime?));
            // In the air or with no ground speed the trigger disarms, so a landing rollout must
            // first slow down before it can fire.
            if (!v.OnGround || !double.IsFinite(v.Gs)) _taxi[key] = (false, null);
            else if (v.Gs < TaxiRearmBelow(limit)) _taxi[key] = (true, null);
            else if (!armed || v.Gs <= limit) _taxi[key] = (armed, null);
            else
            {
                // The highest finite lever counts; with none finite it is NaN and the throttle
                // guard is skipped.
                double throttle = v.Throttle.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Max();
                if (double.IsFinite(throttle) && throttle >= TaxiFastThrottle)
                    _taxi[key] = (false, null);
                else
                {
                    // since is null on the first fast reading, so the three seconds are counted
                    // from this tick.
                    var from = since ?? now;
                    // Firing disarms, so a long fast taxi fires once until the speed drops under
                    // the re-arm line.
                    if ((now - from).TotalSeconds >= 3) { _taxi[key] = (false, null); if (!seeding) hit.Add(t); }
                    else _taxi[key] = (true, from);
                }
            }
        }

        // Distance left, asked no faster than once a second; a reading that is not a number
        // crosses nothing.
        if (live.Triggers.Any(t => t.On && t.When.Event == "distance_left") &&
            (now - _nmAskedAt).TotalSeconds >= 1)
        {
            // Stamped before the call, so a slow or failing NmLeft is still asked at most once a
            // second.
            _nmAskedAt = now;
            var left = _host.NmLeft(v);
            // Both ends must be numbers; a NaN on either side records the reading but crosses
            // nothing.
            if (double.IsFinite(left) && double.IsFinite(_nmLeft))
                Crossed(live, "distance_left", _nmLeft, left, 5, hit, seeding, way: "down");
            _nmLeft = left;
        }
    }

    /// <summary>A crossing of a line in the trigger's way. Once fired it stays disarmed until the
    /// reading is back past the line by the margin; while seeding a crossing is noted but not
    /// fired.</summary>
    private void Crossed(TriggerData live, string ev, double was, double now, double margin,
        List<Trigger> hit, bool seeding, string? way = null, double vs = double.NaN)
    {
        // Each matching trigger keeps its own armed state, so two lines on one WHEN fire
        // independently.
        foreach (var t in live.Triggers.Where(t => t.On && t.When.Event == ev))
        {
            double thr = t.When.Value;
            bool down = (way ?? t.When.Way) == "down";
            // The way is in the key, so the same value watched up and down holds two separate
            // states.
            var key = t.Id + "|" + t.When.Value + "|" + (way ?? t.When.Way);
            // A key never seen counts as armed, so the first crossing after start fires.
            if (_crossArmed.TryGetValue(key, out bool armed) && !armed)
            {
                // Holding a reading still within the slack of the line keeps it disarmed, however
                // long it sits there: settling takes both the clear margin and the way headed.
                if ((down ? now > thr + margin : now < thr - margin) && CrossAgrees(!down, vs))
                    _crossArmed[key] = true;
            }
            else if ((down ? was > thr && now <= thr : was < thr && now >= thr) &&
                     CrossAgrees(down, vs))
            {
                // Disarmed even while seeding, so the end of seeding cannot fire a crossing that
                // already happened.
                _crossArmed[key] = false;
                if (!seeding)
                    hit.Add(t);
            }
        }
    }

    /// <summary>Whether the vertical speed agrees with a crossing's way: a down crossing needs
    /// less than CrossVsFpm of climb, an up crossing less than that of descent. No reading
    /// always agrees.</summary>
    public static bool CrossAgrees(bool down, double vs) =>
        double.IsFinite(vs) ? down ? vs < CrossVsFpm : vs > -CrossVsFpm : true;

    /// <summary>The live store: one Snapshot per version. The version is read first, so a Snapshot
    /// taken while a change is being counted is taken again on the next call.</summary>
    private TriggerData Live()
    {
        // The version is read before the snapshot; an Invalidate landing between the two reads
        // leaves them unequal and the next call reads the store again.
        int version = Volatile.Read(ref _liveVersion);
        var snap = Volatile.Read(ref _live);
        if (snap is { Version: var seen } && seen == version) return snap.Data;
        var data = Store.Snapshot();
        // Pairing the copy with the version read first means a snapshot of newer data is at worst
        // taken once more, never kept under a newer number.
        Volatile.Write(ref _live, new LiveCopy(version, data));
        return data;
    }

    /// <summary>The store changed: the next Live() reads it afresh, and the key hook is brought
    /// in line on the UI thread.</summary>
    private void Invalidate()
    {
        // Counted before the hook is synced, so the hook sees the new store when it asks Live().
        Interlocked.Increment(ref _liveVersion);
        _ui.BeginInvoke(new Action(SyncKeyHook));
    }

    /// <summary>Whether routines are on and at least one of them is switched on.</summary>
    private bool Active()
    {
        var live = Live();
        return live is { Master: true } && live.Triggers.Any(t => t.On);
    }

    private void WantValues() =>
        _sim.WantInstruments("triggers", ValuesFor(Live(), Volatile.Read(ref _untilWaiting) > 0));

    /// <summary>The words a say or message step would say, asked of ZENSAVIO on the UI thread.
    /// When the latest reading is missing or over three seconds old, fresh values are asked for
    /// and waited on for up to three seconds.</summary>
    private async Task<(string? Words, string? Error)> AnswerFor(
        TriggerStep s, CancellationToken token)
    {
        if (!TriggerCatalog.Tells.Any(a => a.Item1 == s.Action))
            return (null, "nothing chosen to tell you");

        Func<SimInstruments?> values = _host.Values ?? (() => _sim.LastInstruments);
        var v = values();
        if (v is null || DateTime.UtcNow - v.At > TimeSpan.FromSeconds(3))
        {
            // Counted so ValuesFor widens the wanted values while any wait is running, and several
            // waits overlap without one narrowing the others.
            Interlocked.Increment(ref _untilWaiting);
            try
            {
                _ui.Invoke(WantValues);
                // Thirty polls of 100 ms give the three-second wait; running out simply answers
                // from whatever reading there is.
                for (int i = 0; i < 30; i++)
                {
                    var fresh = values();
                    if (fresh is not null && DateTime.UtcNow - fresh.At <= TimeSpan.FromSeconds(3))
                        break;
                    // Cancellation throws here, and the finally still undoes the count and the
                    // wanted values.
                    await Task.Delay(100, token);
                }
            }
            finally
            {
                // Ask again once the wait is over, so the wanted values drop back to what the
                // routines themselves need.
                Interlocked.Decrement(ref _untilWaiting);
                // Queued rather than waited on, so a cancelled step does not block on the UI
                // thread while unwinding.
                _ui.BeginInvoke(new Action(WantValues));
            }
        }

        // A blank or whitespace answer is turned into an error, so a step never says or shows
        // nothing.
        var words = _ui.Invoke(() => _host.Answer(s.Action));
        return string.IsNullOrWhiteSpace(words)
            ? (null, "ZENSAVIO couldn't answer that just now")
            : (words, null);
    }

    /// <summary>Enough of the reading for the routines that are on, or for a wait in progress.</summary>
    public static SimValues ValuesFor(TriggerData d, bool untilWaiting)
    {
        var routines = d.Master ? d.Triggers.Where(t => t.On).ToList() : new List<Trigger>();
        // With All routines off and no wait in progress nothing is asked for, whatever the
        // routines hold.
        if (routines.Count == 0 && !untilWaiting) return SimValues.None;
        var v = SimValues.Flight;
        // An "until" step on any routine keeps these values wanted all the time, not only while it
        // waits.
        if (untilWaiting || routines.Any(t => t.Steps.Any(s => s.Kind == "until")))
            v |= SimValues.Throttle | SimValues.Running | SimValues.Gear;
        // Words to say: a tell is answered from the readout, which needs a wider reading.
        if (untilWaiting || routines.Any(t => t.Steps.Any(s =>
                s.Kind is "say" or "message" && s.Action.Length > 0)))
            v |= SimValues.Outside | (SimValues.Fuel | SimValues.Radios)
                | (SimValues.Route | SimValues.Names | SimValues.Bugs);
        // What the WHENs that fire from the reading need.
        foreach (var e in routines.Select(t => t.When.Event).Distinct())
            v |= e switch
            {
                "engines_started" or "engines_stopped" => SimValues.Throttle | SimValues.Running,
                "brake_released" or "brake_set" or "gear_down" or "gear_up" => SimValues.Gear,
                "flaps_moved" => SimValues.FlapsTrim,
                "top_of_descent" or "distance_left" => SimValues.Route,
                "icing_off" or "icing_on" => SimValues.Weather,
                "ap_on" or "ap_off" => SimValues.Autopilot,
                "taxi_fast" => SimValues.Throttle,
                _ => SimValues.None,
            };
        return v;
    }

    private void Fire(string ev, string phrase = "", bool? forAircraft = null,
        string? aircraft = null, bool keyAsked = false)
    {
        var live = Live();
        // A missed WHEN is noted before the master check, so the log explains a routine that was
        // off or blocked by All routines.
        if (!keyAsked && TriggerCatalog.Event(ev) != null && !TriggerCatalog.PerTrigger.Contains(ev))
            NoteMissed(live, ev, phrase, forAircraft);
        // Per-trigger WHENs are fired elsewhere and unknown names are dropped here.
        if (!live.Master || TriggerCatalog.Event(ev) is null || TriggerCatalog.PerTrigger.Contains(ev)) return;
        // The aircraft's key is not known yet and a routine for this WHEN is tied to one: the
        // aircraft's controls are asked for first, and the WHEN fires again once they answer.
        if (!keyAsked && _host.AircraftKey().Length == 0 && live.Triggers.Any(t =>
                t.On && t.When.Event == ev && t.AircraftKey.Length > 0 &&
                forAircraft != false))
        {
            // The repeat call passes keyAsked, so it cannot ask again and loop, and does not note
            // missed routines a second time.
            _host.AircraftControls((_, _, _) => Fire(ev, phrase, forAircraft, aircraft, keyAsked: true));
            // A WHEN for the aircraft waits for that answer; the routines not tied to a key run now.
            if (forAircraft == true) return;
            foreach (var t in live.Triggers.Where(t =>
                         t.On && t.When.Event == ev && t.AircraftKey.Length == 0))
            {
                if (ev == "phrase" && !string.Equals(t.When.Phrase, phrase, StringComparison.Ordinal))
                    continue;
                // forAircraft set means only routines with (true) or without (false) an aircraft
                // name take part.
                if (forAircraft.HasValue && (t.Aircraft.Length > 0) != forAircraft.Value) continue;
                Run(t, "the WHEN", aircraft);
            }
            return;
        }
        foreach (var t in live.Triggers.Where(t => t.On && t.When.Event == ev))
        {
            if (ev == "phrase" && !string.Equals(t.When.Phrase, phrase, StringComparison.Ordinal))
                continue;
            if (forAircraft.HasValue && (t.Aircraft.Length > 0) != forAircraft.Value) continue;
            // On the repeat call the routines without a key already ran in the first pass, unless
            // the whole WHEN waited for the answer.
            if (!keyAsked || forAircraft == true || t.AircraftKey.Length != 0) Run(t, "the WHEN", aircraft);
        }
    }

    /// <summary>A WHEN that came for a routine that was switched off, or while All routines was
    /// off, written down as that, so the log can say why nothing ran.</summary>
    private void NoteMissed(TriggerData d, string ev, string phrase, bool? forAircraft)
    {
        var now = DateTime.UtcNow;
        bool wrote = false;
        foreach (var t in d.Triggers.Where(t => t.When.Event == ev && (!t.On || !d.Master)))
        {
            if (ev == "phrase" && !string.Equals(t.When.Phrase, phrase, StringComparison.Ordinal))
                continue;
            if (forAircraft.HasValue && (t.Aircraft.Length > 0) != forAircraft.Value) continue;
            string why = !t.On
                ? "its moment came, but it was switched off"
                : "its moment came, but All routines was off";
            // Written under _gate because Run updates the same record from other threads.
            lock (_gate) _skipped[t.Id] = (now, why);
            wrote = true;
        }
        if (wrote) MarkDirty();
    }

    /// <summary>Runs a routine and keeps why it did not run; a run that starts clears that.
    /// A manual test leaves the record alone.</summary>
    /// <param name="why">What is running it ("the WHEN", "Try it now", ...): only the manual test
    /// goes past the aircraft check.</param>
    private string? Run(Trigger t, string why, string? aircraft = null, int depth = 0)
    {
        string? message = RunNow(t, why, aircraft, depth);
        // A manual test neither clears nor writes the reason, so the last real outcome stays
        // shown.
        if (why == "Try it now") return message;
        lock (_gate)
        {
            if (message is null) _skipped.Remove(t.Id);
            else _skipped[t.Id] = (DateTime.UtcNow, message);
        }
        MarkDirty();
        return message;
    }

    private string? RunNow(Trigger t, string why, string? aircraft, int depth)
    {
        // The aircraft check comes before any guard state is touched, so a declined request
        // spends nothing.
        bool manual = why == "Try it now";
        // An aircraft passed in wins over the one the host reports now.
        if (!manual && !t.ForAircraft(aircraft ?? _host.AircraftTitle(), _host.AircraftKey()))
            return "it only runs in " + t.Aircraft;

        RunHandle? handle = null;
        bool tooSoon = false, toldHeld = false;
        lock (_gate)
        {
            // At most one run per routine; a second request is refused, not queued.
            if (_runs.ContainsKey(t.Id))
            {
                if (manual) Notice("Routines", t.Name + " is still running.", "warn");
                return "it is still running";
            }
            // A routine that runs once a flight and already has is refused.
            if (!manual && t.Runs == "once" && _onceDone.Contains(t.Id))
                return "it runs once a flight and has";
            if (!manual)
            {
                var now = DateTime.UtcNow;
                if (!_recent.TryGetValue(t.Id, out var q)) _recent[t.Id] = q = new Queue<DateTime>();
                while (q.Count > 0 && (now - q.Peek()).TotalSeconds >= 60) q.Dequeue();
                // A held request is not queued, so being refused does not extend the hold past the
                // minute.
                if (q.Count >= 3)
                {
                    // Three runs in the last minute: held back, so two routines setting each
                    // other off stop here.
                    tooSoon = true;
                    // And said at most once a minute while it keeps being held.
                    bool talk = !_heldSaid.TryGetValue(t.Id, out var said) || (now - said).TotalSeconds >= 60;
                    toldHeld = talk;
                    if (talk) _heldSaid[t.Id] = now;
                }
                else q.Enqueue(now);
            }
            if (!tooSoon)
            {
                handle = new RunHandle();
                // Claimed inside the same lock as the check, so two threads cannot both start the
                // routine.
                _runs[t.Id] = handle;   // claimed here, so Stop can reach it from now on
                // Only a run that is not a manual test spends "runs once".
                if (!manual) _onceDone.Add(t.Id);
            }
        }
        if (tooSoon)
        {
            if (toldHeld)
            {
                _log("warn", $"triggers: {t.Name} has run {3} times in a minute, so it waits until the minute is up (two routines setting each other off stop here)");
                Notice("Routines", $"{t.Name} ran {3} times in a minute, so ZENSAVIO is holding it back for now. Two routines may be setting each other off.", "warn");
            }
            return $"it has run {3} times in a minute";
        }

        var run = handle!;
        _log("info", $"triggers: {t.Name} ({why}): {t.Steps.Count} step{(t.Steps.Count == 1 ? "" : "s")}");
        MarkDirty();

        var token = run.Cts.Token;
        _ = Task.Run(async () =>
        {
            // Read at the end, so a reason set by Stop before cancelling is the one logged.
            string ended = run.Why;
            try
            {
                foreach (var s in t.Steps)
                    await Step(s, token, manual, depth, t);
                // Only a run whose steps all finished reaches this; a cancel or error skips it.
                if (!manual) TriggerStore.Tick(DateTime.UtcNow);
            }
            catch (OperationCanceledException)
            {
                // Any other cancel keeps the reason Stop left in run.Why.
                if (_shutDown) ended = "ZENSAVIO is shutting down";
            }
            catch (Exception ex)
            {
                _log("warn", $"triggers: {t.Name}: {ex.Message}");
                ended = ex.Message;
            }
            finally
            {
                lock (_gate)
                    if (_runs.TryGetValue(t.Id, out var mine) && ReferenceEquals(mine, run))
                        _runs.Remove(t.Id); // only this run's claim; a later one is left alone
                // Logged whatever the ending, so a run that stopped early reads as stopped.
                if (manual && TriggerStore.Left(t, ended) is { } already)
                {
                    _log("info", $"triggers: {t.Name}: {already}");
                    Notice("Routines", $"{t.Name}: {already}", "warn");
                }
                else _log("info", $"triggers: {t.Name}: done ({ended})");
                MarkDirty();
            }
        });
        return null;
    }

    /// <summary>Asks each matching run to stop; each unwinds through its own cleanup.</summary>
    private void Stop(Func<string, bool> which, string why)
    {
        List<(string Id, RunHandle Run)> stopping;
        lock (_gate)
            stopping = _runs.Where(kv => which(kv.Key)).Select(kv => (kv.Key, kv.Value)).ToList();
        foreach (var (_, r) in stopping)
        {
            r.Why = why;
            // A run finishing at the same moment may already have disposed its source.
            try { r.Cts.Cancel(); } catch (ObjectDisposedException) { }
        }
        if (stopping.Count > 0) MarkDirty();
    }

    /// <summary>Does one step and returns why it could not, or null when it did. The token
    /// cancels the step, waits included.</summary>
    private async Task<(string? Words, string? Error)> Step(TriggerStep s, CancellationToken token,
        bool manual, int depth = 0, Trigger? owner = null)
    {
        // A stopped run ends before starting the next step, even a step that never waits.
        token.ThrowIfCancellationRequested();
        switch (s.Kind)
        {
            case "number":
                return (SetNumber(s), null);
            case "until":
                var telling = await WaitUntil(s, token);
                return (telling, null);
            case "message":
            {
                string words;
                string? fail;
                if (s.Action.Length > 0)
                    (words, fail) = await AnswerFor(s, token);
                else
                {
                    words = s.Text;
                    fail = s.Text.Length == 0 ? "no message written" : null;
                }
                if (fail is not null) return (fail, null);
                _ui.Invoke(() => _host.ShowMessage(words, s.Seconds));
                return (null, null);
            }
            case "say":
                if (s.Action.Length > 0)
                {
                    var (words, fail) = await AnswerFor(s, token);
                    if (fail is not null) return (fail, null);
                    _ui.Invoke(() => _host.Say(words));
                    return (null, null);
                }
                // A say step without an action falls through to Basic.
                break;
            case "fuel":
                return await LoadFuel(token);
            case "cockpit":
                return await Cockpit(s, token);
            case "web":
            {
                if (TriggerCatalog.WebAddress(s.Url) is not { } address)
                    return ((s.Url.Length > 0
                        ? "only an https address is opened"
                        : "no web address" + (s.Name.Length > 0
                            ? " (the sharer used " + s.Name + "): add yours"
                            : "")), null);
                _ui.Invoke(() => { try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); } catch (Exception ex) { Notice("Routines", ex.Message, "warn"); } });
                return (null, null);
            }
            case "overlay":
                if (!TriggerCatalog.OverlayActions.Any(a => a.Item1 == s.Action))
                    return ("no overlay change chosen", null);
                return (_ui.Invoke(() => _host.Overlays(s.Action)), null);
            case "voice":
                if (!TriggerCatalog.VoiceActions.Any(a => a.Item1 == s.Action))
                    return ("no voice commands change chosen", null);
                if (s.Action == "profile" && s.Text.Length == 0)
                    return ("no voice profile chosen", null);
                return (_ui.Invoke(() => _host.Voice(s.Action, s.Text)), null);
            case "mark":
                if (s.Text.Length == 0)
                    return ("nothing to mark", null);
                return (_host.Mark(s.Text) ? null : "not marked: no flight is being recorded", null);
            case "run":
                return (RunOther(s, depth, owner), null);
        }
        return (await Basic(s, token, manual), null);
    }
}
