using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ZensaVio.Launcher;
using ZensaVio.Sim;
using VoiceLink.Config;
using VoiceLink.Ptt;

namespace ZensaVio.App.Modules;

/// <summary>
/// Routines: moments that run actions. This part listens for the shortcut moments' keys, captures
/// a new shortcut, learns a sim control by watching it move, and shares learnt controls with
/// other pilots.
/// </summary>
public sealed partial class TriggersModule
{
    /// <summary>
    /// Reconciles <see cref="_keyHook"/> with the routines: ZENSAVIO listens for the keys of the
    /// routines that are on, only while some routine listens for one, and not while a key is
    /// being captured.
    /// </summary>
    private void SyncKeyHook()
    {
        var data = Store.Snapshot();
        // With the master switch off no routine is keyed, which drops the hook entirely.
        var keyed = (data.Master ? data.Triggers : [])
            .Where(t => t.On && t.When.Event == "key" && t.When.KeyVk > 0)
            .Select(t => (t.Id, new PttKey { Vk = t.When.KeyVk, Mods = [.. t.When.KeyMods] }))
            .OrderByDescending(x => x.Item2.Mods.Count)
            .ToArray();
        var sig = string.Join("|", keyed.Select(k => $"{k.Id}:{k.Item2.Vk}:{string.Join(",", k.Item2.Mods)}"));
        // The signature covers ids, keys and modifiers, so an unchanged set with a hook already
        // matching it needs no restart; a set gone empty still tears the hook down.
        if (sig == _keySig && (_keyHook != null) == (keyed.Length > 0)) return;
        _keySig = sig;
        _keyHook?.Dispose();
        _keyHook = null;
        // While a key is being captured, the capture's hook listens instead.
        if (keyed.Length == 0 || _keyCapture != null) return;

        var hook = new KeyboardHook();
        // A held key repeats its key-down, so only the first press fires the routine; the key-up
        // is swallowed only when that press was.
        var downVk = 0;
        hook.OnReset = () => downVk = 0;
        hook.OnKey = ev =>
        {
            // Keys no routine listens for, and keys ZENSAVIO sends itself, pass straight through.
            if (ev.IsOurs || !keyed.Any(k => k.Item2.Vk == ev.Vk)) return false;
            if (!ev.Down)
            {
                if (downVk == ev.Vk) downVk = 0;
                // The swallow flag is cleared on every key-up, so one swallowed press swallows
                // exactly one release.
                return Interlocked.Exchange(ref _swallowKeyUp, 0) == 1;
            }
            // A repeat of the key already down runs nothing, and is swallowed just as its first
            // press was.
            if (downVk == ev.Vk) return _swallowKeyUp == 1;
            downVk = ev.Vk;
            // The most specific chord held wins.
            var held = ModifierState.Held();
            // Max over an empty set would throw, so -1 stands in when no chord accepts the held
            // modifiers; the hit list below is then empty.
            var mods = keyed.Where(k => k.Item2.Vk == ev.Vk && k.Item2.Accepts(held)).Select(k => k.Item2.Mods.Count)
                .DefaultIfEmpty(-1).Max();
            // Several routines on the same key and chord all fire together.
            var hits = keyed.Where(k => k.Item2.Vk == ev.Vk && k.Item2.Accepts(held)
                                        && k.Item2.Mods.Count == mods).Select(k => k.Id).ToList();
            if (hits.Count == 0) return false;
            // Whether the press is swallowed is OverlayController's call; the key-up follows it.
            var keep = OverlayController.KeepKeyHere();
            // Set before the key-up can arrive, since the hook thread reads it on the release.
            Interlocked.Exchange(ref _swallowKeyUp, keep ? 1 : 0);
            _ui.BeginInvoke(new Action(() =>
            {
                foreach (var id in hits)
                {
                    // The routine is looked up again on the UI thread, because it may have been
                    // switched off or removed since the hook was built.
                    var t = Store.Snapshot().Triggers.FirstOrDefault(x => x.Id == id);
                    if (t is { On: true }) Run(t, "its shortcut");
                }
            }));
            return keep;
        };
        try
        {
            hook.Start();
            // Only a hook that started is kept; a failed one is disposed and the routines go
            // without a key hook until the next sync.
            _keyHook = hook;
        }
        catch (Exception ex)
        {
            hook.Dispose();
            _log("error", "triggers: could not listen for the shortcut moments' keys: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Listens for the key or combination a shortcut moment should fire on, on its own hook.
    /// </summary>
    private void CaptureKey(string triggerId)
    {
        // Only one capture listens at a time; a capture already running is dropped first.
        CancelKeyCapture();
        if (Store.Snapshot().Triggers.All(t => t.Id != triggerId)) return;
        // The routine's own hook steps aside: windows runs a keyboard thread's hooks newest-first,
        // and the capture's has to be the one that reads the key.
        _keyHook?.Dispose();
        _keyHook = null;
        // Clearing the signature forces the next sync to rebuild the routine hook once the capture
        // ends.
        _keySig = "";
        var learn = new PttCapture();
        var hook = new KeyboardHook();
        hook.OnKey = ev =>
        {
            var step = learn.Feed(ev, ModifierState.Held());
            // Modifiers and ignored keys keep the capture going and pass through to other
            // programs.
            if (step is PttCapture.Step.Ignore or PttCapture.Step.Modifier)
            {
                if (learn.Progress is { } prog) _post("keyCapture", new { id = triggerId, progress = prog });
                return false;
            }
            var key = learn.Result;
            _ui.BeginInvoke(new Action(() =>
            {
                // The capture ends on the first non-modifier key, whatever it was.
                _keyCapture?.Dispose();
                _keyCapture = null;
                // A key with no virtual key code counts as nothing captured and only closes the
                // capture.
                var refused = key is { Vk: > 0 } ? TriggerKeys.Refused(key.Spec) : null;
                if (refused != null)
                    Notice("Shortcut", $"ZENSAVIO won't listen for {key}: {refused}.", "warn");
                else if (key is { Vk: > 0 })
                {
                    var warn = PttKey.SingleKeyWarning(key, "this routine's shortcut");
                    if (warn == null)
                    {
                        UseShortcut(triggerId, key);
                        return;
                    }
                    // A single key with a warning is held until the pilot confirms it, and is not
                    // written yet.
                    _pendingShortcut = (triggerId, key);
                    _post("keyCheck", new { key = key.Named, warning = warn });
                }
                _post("keyCapture", new { id = triggerId, key = "", done = true }); Invalidate(); MarkDirty();
            }));
            return learn.Swallow;
        };
        try { hook.Start(); _keyCapture = hook; _post("keyCapture", new { id = triggerId, progress = "Press the key or combination" }); }
        catch (Exception ex)
        {
            hook.Dispose();
            _log("error", "triggers: could not listen for a key: " + ex.GetType().Name + ": " + ex.Message);
            // With the capture failed, the routine hook is brought back so shortcuts keep working.
            SyncKeyHook();
        }
    }

    private void UseShortcut(string triggerId, PttKey key)
    {
        // The routine may have been removed while the key was awaited; then nothing is written,
        // but the capture still reports done.
        Store.Edit(d =>
        {
            var t = d.Triggers.FirstOrDefault(x => x.Id == triggerId);
            if (t == null) return;
            t.When.Event = "key";
            t.When.KeyVk = key.Vk;
            t.When.KeyMods = [.. key.Mods];
            // The shown text is stored alongside, so the settings can display the key without
            // rebuilding it.
            t.When.KeyShown = key.ToString();
        });
        _log("info", $"triggers: a shortcut moment now listens for {key}");
        _post("keyCapture", new { id = triggerId, key = "", done = true });
        Invalidate();
        MarkDirty();
    }

    /// <summary>Lets go of any capture that is still listening — the settings window closed before its key came.</summary>
    public void CancelKeyCapture()
    {
        if (_keyCapture == null) return;
        _keyCapture.Dispose();
        _keyCapture = null;
        // The routine's own hook can listen again, now there is no capture to be reading for it.
        _keySig = "";
        SyncKeyHook();
    }

    /// <summary>
    /// Looks at the aircraft the sim is flying after a delay, once the sim has had a moment to be
    /// sure of it. Does nothing while another look is already waiting.
    /// </summary>
    private async Task LookAtAircraftSoon(int delayMs = 3000)
    {
        // The exchange lets only one delayed look wait at a time; further calls during the delay
        // return at once.
        if (Interlocked.Exchange(ref _looking, 1) == 1) return;
        try
        {
            await Task.Delay(delayMs);
            LookAtAircraft();
        }
        finally
        {
            // Released even if the look throws, or no later look could ever start.
            Volatile.Write(ref _looking, 0);
        }
    }

    private void LookAtAircraft()
    {
        if (!_sim.InFlight) return;
        // Aircraft controls matter only to sim steps, so without one the sim is not asked.
        if (!Store.Snapshot().Triggers.Any(t => t.Steps.Any(s => s.Kind == "sim"))) return;
        _host.AircraftControls((title, key, list) =>
        {
            // An empty key or no list means the aircraft is not known; the last known aircraft
            // stays as it was.
            if (key.Length == 0 || list == null) return;
            lock (_gate)
            {
                _aircraftKey = key;
                _aircraftTitle = title;
            }
            MarkDirty();
            // Other pilots' settled controls for this aircraft are fetched, then this pilot's
            // unshared ones are sent.
            var share = _host.Shared;
            share?.RefreshAsync(key, MarkDirty);
            _ui.BeginInvoke(new Action(() => ShareUnshared(key, title)));
        });
    }

    /// <summary>The key the aircraft the sim names goes by, its title kept with it; the key known
    /// so far when the sim gives none.</summary>
    private string AircraftKey(string title, string key)
    {
        lock (_gate)
        {
            if (key.Length == 0) return _aircraftKey;
            _aircraftTitle = title;
            return key;
        }
    }

    /// <summary>
    /// The sim listed this aircraft's controls: the routines tied to it by its title are pinned to
    /// its key, and other pilots' controls for it are asked for.
    /// </summary>
    private void NamesReceived(string key, IReadOnlyList<SimInputEvent>? names)
    {
        if (key.Length == 0 || names == null) return;
        string title;
        lock (_gate) title = _aircraftTitle;
        Store.Edit(d =>
        {
            foreach (var t in d.Triggers.Where(t => t.AircraftKey.Length == 0
                         && string.Equals(t.Aircraft, title, StringComparison.OrdinalIgnoreCase)))
                t.AircraftKey = key;
        });
        _host.Shared?.RefreshAsync(key, MarkDirty);
        Invalidate();
        MarkDirty();
    }

    /// <summary>
    /// Sends every learnt control a routine has set on this aircraft but has not shared yet.
    /// </summary>
    private void ShareUnshared(string key, string title)
    {
        var data = Store.Snapshot();
        if (!data.Share || _host.Shared is not { } share) return;
        foreach (var t in data.Triggers)
            foreach (var s in t.Steps)
            {
                if (s.Kind != "sim" || s.Action.Length == 0) continue;
                // Only controls learnt for this aircraft and not yet marked shared are sent; a
                // failed send leaves the mark off so the next look retries.
                if (s.Controls?.TryGetValue(key, out var c) != true || c.Shared) continue;
                // The aircraft's current title wins; the title stored at learning is the fallback
                // when the sim gives none.
                _ = ShareThenMark(share, t.Id, s.Id, key, title.Length > 0 ? title : c.Title,
                    s.Action, c.Input, c.Value);
            }
    }

    /// <summary>
    /// Sends one learnt control, and marks it as shared once the share takes it — or not at all, if
    /// it did not, so the next look for this aircraft sends it again.
    /// </summary>
    private async Task ShareThenMark(ControlShare share, string triggerId, string stepId,
        string key, string title, string action, string input, double value)
    {
        if (!await share.ShareAsync(key, title, action, input, value)) return;
        // The mark is written on the UI thread, and looks up the step again since it may have been
        // removed while the send was in flight.
        _ui.BeginInvoke(new Action(() => Store.Edit(d =>
        {
            var st = d.Triggers.FirstOrDefault(x => x.Id == triggerId)?.Steps.FirstOrDefault(x => x.Id == stepId);
            if (st?.Controls?.TryGetValue(key, out var c) == true) c.Shared = true;
        })));
    }

    /// <summary>
    /// The control another pilot has agreed sets this step's action on this aircraft, and how many
    /// pilots that settling is from — null when this pilot has the aircraft's own control named, or
    /// when no other pilot has one to offer.
    /// </summary>
    private (string Input, double Value, int Pilots)? Suggested(TriggerStep s)
    {
        string key;
        lock (_gate) key = _aircraftKey;
        var share = _host.Shared;
        // A control this pilot learnt for the aircraft always takes precedence, so no suggestion
        // is offered then.
        if (s.Kind != "sim" || key.Length == 0 || s.Controls?.ContainsKey(key) == true || share == null) return null;
        var known = share.Known(key).FirstOrDefault(x => x.Action == s.Action);
        return known == null ? null : (known.Input, known.Value, known.Pilots);
    }

    /// <summary>
    /// Writes the suggested control into the step's entry for this aircraft, marked as shared —
    /// it is that control, already settled by other pilots, and is sent on as it is.
    /// </summary>
    private void UseSuggested(string triggerId, string stepId)
    {
        string key, title;
        lock (_gate) { key = _aircraftKey; title = _aircraftTitle; }
        var step = Store.Snapshot().Triggers.FirstOrDefault(t => t.Id == triggerId)
            ?.Steps.FirstOrDefault(s => s.Id == stepId);
        var suggestion = step == null ? null : Suggested(step);
        // The suggestion is read again here, so a control learnt since it was shown stops it from
        // overwriting that one.
        if (suggestion is not { } s) return;
        Store.Edit(d =>
        {
            var st = d.Triggers.FirstOrDefault(t => t.Id == triggerId)?.Steps.FirstOrDefault(x => x.Id == stepId);
            if (st == null || st.Kind != "sim") return;
            st.Controls ??= new Dictionary<string, TriggerControl>(StringComparer.Ordinal);
            // Marked shared so ShareUnshared never sends other pilots' own control back to them.
            st.Controls[key] = new TriggerControl { Input = s.Input, Value = s.Value, Title = title, Shared = true };
        });
        _log("info", $"triggers: using other pilots' {s.Input} = {s.Value:0.##} for {step!.Action} in {title} ({s.Pilots} pilots)");
        Invalidate();
        MarkDirty();
    }

    // ----- Learning a control by moving it --------------------------------------------------

    /// <summary>
    /// Starts learning: reads a control by watching one move. The aircraft's list is asked of the
    /// sim; once it is there the inputs are watched, and <see cref="OnControlMoved"/> takes the
    /// moves that come after <see cref="LearnSettleS"/>.
    /// </summary>
    private void StartLearning(string triggerId, string stepId)
    {
        StopLearning("");
        var trigger = Store.Snapshot().Triggers.FirstOrDefault(t => t.Id == triggerId);
        var step = trigger?.Steps.FirstOrDefault(s => s.Id == stepId);
        // Only sim steps learn a control and only cockpit steps record; other kinds are ignored.
        if (trigger == null || step is not { Kind: "sim" or "cockpit" }) return;
        var record = step.Kind == "cockpit";
        if (!_sim.CanWatchInputs || !_sim.InFlight)
        {
            _post("learning", new { trigger = triggerId, step = stepId, phase = "cannot",
                reason = (record ? "Recording" : "Learn") + " only works in MSFS 2024, with you in the aircraft." });
            return;
        }
        _post("learning", new { trigger = triggerId, step = stepId, phase = "listing" });
        // The list is taken on the UI thread: the inputs are watched and a give-up timer set.
        _host.AircraftControls(new LearnScope { triggerId = triggerId, stepId = stepId, module = this, record = record }.OnAircraftControls);
    }

    private void OnControlMoved(ulong hash, double value)
    {
        Learning? l;
        lock (_gate) l = _learn;
        // Moves of inputs not in this aircraft's list, or with nothing being learnt, are dropped.
        if (l == null || !l.ByHash.TryGetValue(hash, out var control)) return;
        if (l.Record)
        {
            Recorded(l, hash, control, value);
            return;
        }
        // The sim reports what a control is worth the moment its axis is connected, which is not a
        // move — so the first stretch of watching is the warm-up, and only a control still moving
        // after it is what was moved on purpose.
        if ((DateTime.UtcNow - l.Since).TotalSeconds < LearnSettleS) return;
        // A control that keeps reporting moves past the first few is left out.
        int moves;
        lock (_gate) l.Moves[hash] = moves = l.Moves.GetValueOrDefault(hash) + 1;
        // Beyond six moves a control is taken as noise rather than the pilot's hand, and its later
        // moves no longer update Last.
        if (moves > 6) return;
        lock (_gate) l.Last = (control, value);
        _post("learning", new { trigger = l.Trigger, step = l.Step, phase = "moved", title = l.Title,
            name = control.Name, value = Math.Round(value, 3) });
    }

    /// <summary>
    /// One move while a cockpit routine is being recorded: it joins the sequence, and a further
    /// move of the control moved last replaces its value rather than adding a step. Controls the
    /// sim reports before <see cref="LearnSettleS"/>, as axes wire up, are left out for the whole
    /// recording. The sequence is posted whole.
    /// </summary>
    private void Recorded(Learning l, ulong hash, SimInputEvent control, double value)
    {
        object[] seq;
        lock (_gate)
        {
            // A move that arrives after learning stopped or restarted belongs to an old session
            // and is dropped.
            if (!ReferenceEquals(_learn, l)) return;
            if ((DateTime.UtcNow - l.Since).TotalSeconds < LearnSettleS)
            {
                // A control heard during warm-up stays ignored for the whole recording, even if
                // moved later on purpose.
                l.Ignored.Add(hash);
                return;
            }
            if (l.Ignored.Contains(hash)) return;
            // Repeated moves of the same control collapse into one step holding its latest value,
            // so sweeping a knob records once.
            if (l.Seq.Count > 0 && l.Seq[^1].Item1.Hash == hash)
                l.Seq[^1] = (control, value);
            else if (l.Seq.Count < 30)
                l.Seq.Add((control, value));
            else
                return;
            seq = SeqPayload(l);
        }
        _post("learning", new { trigger = l.Trigger, step = l.Step, phase = "moved", record = true, title = l.Title,
            seq, full = l.Seq.Count >= 30 });
    }

    private static object[] SeqPayload(Learning l) => l.Seq.Select(x =>
        (object)new { name = x.Item1.Name, value = Math.Round(x.Item2, 3) }).ToArray();

    /// <summary>Takes one step out of the sequence being recorded; nothing happens when nothing is being recorded.</summary>
    private void DropRecorded(int index)
    {
        Learning? l;
        object[] seq;
        lock (_gate)
        {
            l = _learn;
            if (l == null || !l.Record || index < 0 || index >= l.Seq.Count) return;
            l.Seq.RemoveAt(index);
            seq = SeqPayload(l);
        }
        // Removing the last step returns the panel to watching, with the list size for its count.
        _post("learning", new { trigger = l.Trigger, step = l.Step, phase = l.Seq.Count > 0 ? "moved" : "watching",
            record = true, title = l.Title, count = l.ByHash.Count, seq, full = false });
    }

    /// <summary>Writes what was last learnt into the step it was learnt for, and stops watching this aircraft's inputs.</summary>
    private void KeepLearnt()
    {
        Learning? l;
        lock (_gate) l = _learn;
        if (l?.Record == true) { KeepRecorded(l); return; }
        // With no move kept since the warm-up, there is nothing to write and learning keeps
        // running.
        var held = l?.Last;
        if (held is not { } last) return;
        Store.Edit(d =>
        {
            var step = d.Triggers.FirstOrDefault(t => t.Id == l!.Trigger)?.Steps.FirstOrDefault(s => s.Id == l.Step);
            if (step == null || step.Kind != "sim") return;
            step.Controls ??= new Dictionary<string, TriggerControl>(StringComparer.Ordinal);
            step.Controls[l!.Key] = new TriggerControl { Input = last.Item1.Name, Value = last.Item2, Title = l.Title };
        });
        _log("info", $"triggers: learnt {last.Item1.Name} = {last.Item2:0.##} for {l!.Title}");
        // The learnt aircraft becomes the current one, so suggestions and sharing follow it.
        lock (_gate) { _aircraftKey = l.Key; _aircraftTitle = l.Title; }
        // What the pilot settled is shared with the other pilots.
        var shareData = Store.Snapshot();
        if (shareData.Share && _host.Shared is { } share
            && shareData.Triggers.FirstOrDefault(t => t.Id == l.Trigger)?.Steps.FirstOrDefault(x => x.Id == l.Step) is { } st)
            _ = ShareThenMark(share, l.Trigger, l.Step, l.Key, l.Title, st.Action, last.Item1.Name, last.Item2);
        // Stopped only after the share has been started, and before the kept result is posted.
        StopLearning("");
        _post("learning", new { trigger = l.Trigger, step = l.Step, phase = "kept", title = l.Title,
            name = last.Item1.Name, value = Math.Round(last.Item2, 3) });
        Invalidate();
        MarkDirty();
    }
}
