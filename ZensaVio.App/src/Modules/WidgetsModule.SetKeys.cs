/*
 * Keeps the widget sets and their keys: it restores what was up before a race, edits the Race set,
 * toggles sets and zooms the map from global keys, learns and binds new keys, builds OBS frames
 * and shows or hides the windows on each tick. The settings in _s are shared by every method, and
 * each visible change raises _dirty. Learning a key disposes the set-key hook and sets
 * _capturingSet. While _capturingSet is set, StartSetKeys does nothing. When the capture ends, the
 * state is cleared first and StartSetKeys runs again with the new bindings.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using ZensaVio.App.Config;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using VoiceLink.Config;
using VoiceLink.Ptt;

namespace ZensaVio.App.Modules;

/// <summary>
/// The widget overlays: the sets they come in, the keys that switch those sets and the map's zoom,
/// the frames a streaming source draws a set from, and a heartbeat that shows or hides them.
/// </summary>
public sealed partial class WidgetsModule : IDisposable
{
    /// <summary>
    /// layouts are keyed by ICAO code, so a later layout for the same airport replaces the earlier
    /// one
    /// </summary>
    public void SetLayout(AirportLayout layout) { lock (_gate) _layouts[layout.Icao] = layout; }
    public void NotePosition(double lat, double lon, double hdgTrue)
    { lock (_gate) _pos = (lat, lon, hdgTrue); }
    public void RunwaysFrom(Func<string, double, double, IReadOnlyList<MapRunway>> at) => _runwaysAt = at;
    public void AtisFrom(Func<double, double, bool, string, WidgetAtis> atisFor) => _atisFor = atisFor;
    public void RaceFinished()
    {
        // the snapshot is taken and cleared first, so a second call finds null and does nothing
        var b = _beforeRace; _beforeRace = null;
        // if the Race set is no longer the active one, the snapshot is dropped without restoring
        // anything
        if (b == null || !RaceSetName.Equals(_s.ActiveSet, StringComparison.OrdinalIgnoreCase)) return;
        // a named set is restored only while it still exists; otherwise the loose widgets saved in
        // the snapshot come back
        if (b.Value.set.Length > 0 && FindSet(b.Value.set) != null) ApplySet(FindSet(b.Value.set)!.Name);
        else
        {
            foreach (var k in _windows.Keys.ToList()) CloseWindow(k);
            foreach (var w in _s.Widgets) Remember(w);
            // ids the catalog no longer knows are dropped from the restored list
            _s.Widgets = b.Value.widgets.Where(w => WidgetCatalog.Find(w.Id) != null).ToList();
            _s.Positions = b.Value.positions;
            _s.ActiveSet = "";
            Save();
            _ui.Invoke(() => _overlay.FromSet(b.Value.bar, b.Value.barPos));
            // the widget list changed, so the instruments the widgets need are asked for again
            _sim.WantInstruments("widgets", NeedInstruments);
            if (Arranging && !CanArrange) SetArranging(false);
            Tick();
        }
        // overlays that were hidden before the race are hidden again after the restore
        if (b.Value.overlays) _ui.Invoke(_overlay.HideAll);
        _log("info", "the race is over: " + (b.Value.set.Length > 0 ? $"{b.Value.set} is back on" : b.Value.widgets.Count > 0 ? "the overlays from before are back" : "the Race set is off") + (b.Value.overlays ? ", hidden as they were" : ""));
        Interlocked.Exchange(ref _dirty, 1);
    }
    /// <summary>Whether a widget reads the group: the map, and the WingLink ones.</summary>
    public static bool ReadsGroup(string id) => id == "map" || WidgetCatalog.Find(id)?.Group == "WingLink";
    private void RaceHas(string item, bool on)
    {
        // with no Race set there is nothing to edit; "bar" flips the set's bar, and any other item
        // must be both in RaceItems and in the catalog
        var s = FindSet(RaceSetName);
        if (s == null) return;
        if (item == "bar") s.Bar = on;
        else if (RaceItems.Contains(item) && WidgetCatalog.Find(item) != null)
        {
            var on0 = s.Widgets.Any(w => w.Id == item);
            // a new item comes in large, at the master transparency clamped to 0..100, so a master
            // of 130 gives 100
            if (on && !on0) s.Widgets.Add(new On { Id = item, Size = "l", Transparency = Math.Clamp(_s.Master, 0, 100) });
            else if (!on && on0)
            {
                s.Widgets.RemoveAll(w => w.Id == item);
                // the positions saved for the removed item, the keys ending in "|l:" plus its id,
                // go with it
                foreach (var k in s.Positions.Keys.Where(k => k.EndsWith("|l:" + item, StringComparison.Ordinal)).ToList()) s.Positions.Remove(k);
            }
            else return;
        }
        else return;
        Save();
        _log("info", "the Race set " + (on ? "now puts up" : "no longer puts up") + " " + item);
    }
    private object RaceSetState()
    {
        var s = FindSet(RaceSetName);
        return s == null ? new { enabled = false, rest = false, widgets = Array.Empty<string>() }
            : new { enabled = true, rest = s.Bar == true, widgets = RaceItems.Where(i => s.Widgets.Any(w => w.Id == i)).ToArray() };
    }
    /// <summary>A set's key, toggle it.</summary>
    public void ToggleSetByKey(string name)
    {
        var set = FindSet(name);
        if (set == null) return;
        // the active set's own key turns it off; names compare case-insensitively
        if (set.Name.Equals(_s.ActiveSet, StringComparison.OrdinalIgnoreCase)) SetOff(set.Name);
        else
        {
            // a set with unsaved changes is still switched away from; the only sign of this is the
            // warning
            if (SetChanged()) _log("warn", $"switched from {_s.ActiveSet} by its key: its changes weren't saved");
            // overlays hidden by their key are unhidden so the newly applied set shows
            _overlay.Unhide();
            ApplySet(set.Name);
        }
        Interlocked.Exchange(ref _dirty, 1);
    }
    // ---- a key for each set, and one each for the map's zoom: the same hooks as push-to-talk,
    //      so a key works behind the simulator ----
    private static bool SameKey(PttKey a, PttKey b) => a.Vk == b.Vk && a.Mods.Count == b.Mods.Count && a.Mods.All(m => b.Mods.Contains(m));
    private void StartSetKeys()
    {
        // only one set-key hook lives at a time, so the old one is disposed before the bindings
        // are read again
        _setHook?.Dispose(); _setHook = null;
        // bindings with more modifiers come first, so where Ctrl+F1 and F1 both accept the held
        // modifiers, FirstOrDefault picks Ctrl+F1
        var keyed = (_s.Sets ?? []).Where(x => x.Key is { Vk: > 0 }).Select(x => (Name: x.Name, Key: x.Key!))
            .Concat(new (string Name, PttKey Key)[] { (ZoomInName, _s.MapZoomIn!), (ZoomOutName, _s.MapZoomOut!) }.Where(x => x.Key is { Vk: > 0 }))
            .OrderByDescending(x => x.Key.Mods.Count).ToArray();
        // no hook is started when nothing is bound or while a key is being learned, so the
        // learning hook has the keyboard to itself
        if (keyed.Length == 0 || _capturingSet.Length > 0) return;
        var h = new KeyboardHook();
        // the key held down now, so its repeats don't toggle again
        var downVk = 0;
        h.OnReset = () => downVk = 0;
        h.OnKey = ev =>
        {
            if (ev.IsOurs) return false;
            if (!keyed.Any(k => k.Key.Vk == ev.Vk)) return false;
            if (!ev.Down)
            { if (downVk == ev.Vk) downVk = 0; return Interlocked.Exchange(ref _swallowSetUp, 0) == 1; }
            // a repeat of the held key does not toggle again and is swallowed or passed just as
            // its first down was
            if (downVk == ev.Vk) return _swallowSetUp == 1;
            downVk = ev.Vk;
            var held = ModifierState.Held();
            var hit = keyed.FirstOrDefault(k => k.Key.Vk == ev.Vk && k.Key.Accepts(held));
            // the default tuple has a null name: no binding accepted the held modifiers, so the
            // key passes on
            if (hit.Name == null) return false;
            var keep = OverlayController.KeepKeyHere();
            // the swallow decision is stored for the matching key up at 110
            Interlocked.Exchange(ref _swallowSetUp, keep ? 1 : 0);
            var name = hit.Name;
            // the action is posted to the UI thread so the hook's callback returns at once; a zoom
            // key steps the zoom by +1 or -1
            _ui.BeginInvoke(() => { if (IsZoom(name)) ZoomMapByKey(name == ZoomInName ? 1 : -1); else ToggleSetByKey(name); });
            return keep;
        };
        // the hook is kept only if it started; on failure the set and zoom keys do nothing until
        // the next call
        try { h.Start(); _setHook = h; }
        catch (Exception e) { h.Dispose(); _log("error", "could not listen for the widget sets' keys: " + e.Message); }
    }
    /// <summary>Listens for the next key pressed for a set or for the map's zoom, the same way as push-to-talk's.</summary>
    public void CaptureSetKey(string name)
    {
        // "map:in" and "map:out" are accepted as aliases of the zoom names
        if (name == "map:in" || name == "map:out") name = name == "map:in" ? ZoomInName : ZoomOutName;
        // a zoom key has no set, so a throwaway WidgetSet carries its name
        var set = IsZoom(name) ? new WidgetSet { Name = name } : FindSet(name);
        if (set == null) return;
        var said = IsZoom(name) ? (name == ZoomInName ? "the map's zoom in key" : "the map's zoom out key") : "the " + set.Name + " set's key";
        CancelSetCapture();
        // CancelSetCapture may have just restarted the set hook, so it is disposed after that
        // call; pressing the key being learned then toggles nothing
        _setHook?.Dispose(); _setHook = null;
        _capturingSet = set.Name; _captureText = "press a key...";
        Interlocked.Exchange(ref _dirty, 1);
        var learn = new PttCapture();
        var h = new KeyboardHook();
        h.OnKey = ev =>
        {
            // while the capture is waiting or ignoring a key, only its progress text goes to the
            // UI and the key passes on
            if (learn.Feed(ev, ModifierState.Held()) is PttCapture.Step.Waiting or PttCapture.Step.Ignored)
            {
                var p = learn.Progress;
                if (p != null) _ui.BeginInvoke(() => { _captureText = p; Interlocked.Exchange(ref _dirty, 1); });
                return false;
            }
            var key = learn.Result;
            _ui.BeginInvoke(() =>
            {
                _setCapture?.Dispose(); _setCapture = null;
                _capturingSet = ""; _captureText = "";
                // a key that draws a single-key warning is parked in _pendingSetKey and sent out
                // as "keyCheck" instead of being bound; a null result binds nothing
                if (key != null && PttKey.SingleKeyWarning(key, said) is { } warn)
                {
                    _pendingSetKey = (set.Name, key);
                    _post("keyCheck", new { key = key.Named, message = warn });
                }
                else if (key != null) UseSetKey(set.Name, key);
                // this runs after _capturingSet is cleared, since StartSetKeys returns early while
                // a capture is running
                StartSetKeys();
                Interlocked.Exchange(ref _dirty, 1);
            });
            return learn.Swallow;
        };
        try { h.Start(); _setCapture = h; }
        catch (Exception e) { h.Dispose(); _log("error", "could not listen for a key: " + e.Message); _capturingSet = ""; _captureText = ""; StartSetKeys(); }
    }
    /// <summary>whoever used a key loses it, the same key is only ever bound once</summary>
    private void UseSetKey(string name, PttKey key)
    {
        // either zoom binding loses the key unless the key is being rebound to that same zoom
        if (_s.MapZoomIn is { } zi && SameKey(zi, key) && name != ZoomInName) { _s.MapZoomIn = null; _log("info", $"{key} moved from the map's zoom in"); }
        if (_s.MapZoomOut is { } zo && SameKey(zo, key) && name != ZoomOutName) { _s.MapZoomOut = null; _log("info", $"{key} moved from the map's zoom out"); }
        if (IsZoom(name))
        {
            // a zoom key takes the key away from any set that has it
            foreach (var s in _s.Sets ?? [])
                if (s.Key != null && SameKey(s.Key, key)) { s.Key = null; _log("info", $"{key} moved from the {s.Name} set to the map"); }
            if (name == ZoomInName) _s.MapZoomIn = key; else _s.MapZoomOut = key;
            Save(); _log("info", $"the map's zoom {(name == ZoomInName ? "in" : "out")} key is now {key}");
            return;
        }
        var target = FindSet(name);
        if (target == null) return;
        // e.g. F5 is on set A and is now bound to set B: A's key becomes null and B's becomes F5;
        // a key B already had is simply replaced
        foreach (var other in _s.Sets ?? [])
            if (other != target && other.Key != null && SameKey(other.Key, key))
            { other.Key = null; _log("info", $"{key} moved from the {other.Name} set to {target.Name}"); }
        target.Key = key;
        Save();
        _log("info", $"the {target.Name} set's key is now {key}");
    }
    public void CancelSetCapture()
    {
        // with no capture running this returns, so the set-key hook is not restarted for nothing
        if (_setCapture == null && _capturingSet.Length == 0) return;
        _setCapture?.Dispose(); _setCapture = null;
        _capturingSet = ""; _captureText = "";
        StartSetKeys();
        Interlocked.Exchange(ref _dirty, 1);
    }
    public void ClearSetKey(string name)
    {
        if (name == "map:in" || name == "map:out")
        {
            if (name == "map:in") _s.MapZoomIn = null; else _s.MapZoomOut = null;
            // the hook is restarted so the cleared key stops acting at once
            Save(); StartSetKeys(); _log("info", "the map's zoom " + (name == "map:in" ? "in" : "out") + " key cleared"); return;
        }
        var s = FindSet(name);
        // an unknown set, or one with no key, returns without saving
        if (s == null || s.Key == null) return;
        s.Key = null; Save(); StartSetKeys();
        _log("info", $"the {s.Name} set's key cleared");
    }
    /// <summary>The sets' names, for the keys dialog.</summary>
    public IReadOnlyList<string> SetNames() => (_s.Sets ?? []).Select(s => s.Name).ToList();
    /// <summary>The widget set up now, "" when none is.</summary>
    public string ActiveSet => _s.ActiveSet ?? "";
    /// <summary>Everything an OBS server needs to draw a set onto one picture: each widget on it, as a window.</summary>
    public ObsSetFrame? ObsFrame(string setName)
    {
        // a frame is kept a fifth of a second, so a source asking many times a second builds it once
        var now = DateTime.UtcNow;
        // at most one build per set name every 200 ms, so a source asking 30 times a second gets a
        // new frame about 5 times a second; a cached frame is returned even before the set lookup
        if (_obsKept.TryGetValue(setName, out var had) && now - had.At < TimeSpan.FromMilliseconds(200)) return had.Frame;
        var set = FindSet(setName);
        if (set == null) return null;
        // a screenshot: read the instruments too, for the five seconds until the source's address stops asking
        var wasObs = _obsUntil > now;
        // each request pushes the five-second window forward; the instruments are asked for only
        // when a new window opens, and Tick asks again once it runs out
        _obsUntil = now.AddSeconds(5);
        if (!wasObs) _sim.WantInstruments("widgets", NeedInstruments);
        var monitor = GroupOverlayWindow.SimMonitor();
        // with no screen area no frame is built, and nothing is cached
        if (!WidgetLayout.Screen(monitor, out var area, out var k)) return null;
        // without a work area the defaults are empty, so widgets with no live or saved position
        // are skipped at 262
        var defaults = WidgetLayout.WorkArea(monitor, out var work, out var dpi)
            ? WidgetLayout.Defaults(work, k,
                set.Widgets.Select(w => (w.Key, w.Size)))
            : new Dictionary<string, (int x, int y)>();
        // the plan, the group, the challenge and the ATIS scratchpad are read at most once a second
        if (now - _obsDataAt > TimeSpan.FromSeconds(1))
        {
            _obsDataAt = now;
            try
            {
                _fuelUnitsNow = _fuelUnits() == "lb" ? "lb" : "kg";
                _unitsNow = Units();
                _routeNow = _route();
                _groupNow = _groupState();
                _challengeNow = ChallengeSource?.Invoke();
            }
            catch (Exception e) { Trace.TraceWarning("widgets: OBS: the plan or the group could not be read: " + e.GetType().Name + ": " + e.Message); }
            var sim = _sim.Last;
            // with no sim data the position is NaN, and the third argument is true both then and
            // at 200 ft AGL or below
            try { _atisNow = _atisFor(sim?.Lat ?? double.NaN, sim?.Lon ?? double.NaN, sim is not { Agl: > 200 }, _routeNow?.Dest); }
            catch (Exception e) { Trace.TraceWarning("widgets: OBS: the ATIS scratchpad could not be read: " + e.GetType().Name + ": " + e.Message); }
        }
        var instruments = _sim.LastInstruments;
        WidgetLanding landing;
        WidgetMemory memory;
        // landing and memory are read together under _gate, so they come from the same moment
        lock (_gate) { landing = _landing; memory = _memory; }
        var recorder = _recorder();
        var times = new WidgetTimes(recorder.Kind, recorder.OffBlocks, recorder.Takeoff, recorder.Landed, recorder.FlownNm);
        var airport = set.Widgets.Any(w => w.Id == "airport") ? AirportNow(instruments) : null;
        // live window positions are used only when this set is the active one, by an exact,
        // case-sensitive name match
        var wasOur = string.Equals(_s.ActiveSet, set.Name, StringComparison.Ordinal);
        var margin = (int)Math.Round(WidgetWindow.OutlineRoom * k);
        var list = new List<ObsWidget>();
        foreach (var w in set.Widgets)
        {
            int x, y;
            // a visible live window's position comes first, then the saved "any|" position, then
            // the default; a widget with none of these is left out of the frame
            if (wasOur && _windows.TryGetValue(w.Key, out var win) && win.IsVisible && win.Position is { } p) { x = p.X; y = p.Y; }
            else if (set.Positions.TryGetValue("any|" + w.Key, out var c)) { x = c.X; y = c.Y; }
            else if (defaults.TryGetValue(w.Key, out var d)) (x, y) = d;
            else continue;
            WidgetModel model;
            lock (_gate) model = WidgetUnits.Apply(WidgetCatalog.Build(w.Id, instruments, memory, landing, times, w.Pick, now, _routeNow, _fuelUnitsNow, _groupNow, w.Look, airport, _atisNow, MapViewNow with { Kind = OwnKind, Type = OwnType }, w.Places, _challengeNow), _unitsNow);
            // the same front twice in a row is the same one, its serial only changes when it actually does
            var serial = _obsSeen.TryGetValue(w.Key, out var saw) && WidgetView.Same(saw.Model, model) ? saw.Pair : saw.Pair + 1;
            _obsSeen[w.Key] = (model, serial);
            var size = WidgetSizes.Of(w.Size);
            list.Add(new ObsWidget(w.Key, w.Size, w.Transparency, w.Accent, model,
                x + margin - area.Left, y + margin - area.Top,
                (int)Math.Ceiling(size.Width * k), (int)Math.Ceiling(size.Height * k), serial));
        }
        var frame = new ObsSetFrame(set.Name, area.Right - area.Left, area.Bottom - area.Top, k, list);
        // past 30 entries the whole cache is dropped rather than trimmed
        if (_obsKept.Count > 30) _obsKept.Clear();  // the sets come and go, this only ever holds a handful
        _obsKept[setName] = (frame, now);
        return frame;
    }
    // ---- the heartbeat: shows or hides the widgets as the overlays' key and arranging ask ----
    public void Tick()
    {
        // an OBS window that has run out is reset to default, and the instrument needs are sent
        // again without it
        if (_obsUntil != default && _obsUntil <= DateTime.UtcNow) { _obsUntil = default; _sim.WantInstruments("widgets", NeedInstruments); }
        if (_obsMapUntil != default && _obsMapUntil <= DateTime.UtcNow) { _obsMapUntil = default; _sim.WantInstruments("widgets", NeedInstruments); }
        var show = !_overlay.KeyHidden;
        UpdateBackground(show);
        UpdateWarning();
        UpdateTicker();
        // widgets show when there are any and either arranging is on or the overlays' key hasn't
        // hidden them
        var anyVisible = _s.Widgets.Count > 0 && (Arranging || show);
        // when the windows that should show aren't all up, show them again
        if (anyVisible == _visible && (!anyVisible || _windows.Count == _s.Widgets.Count)) return;
        if (anyVisible) ShowAll(); else HideAll();
        Interlocked.Exchange(ref _dirty, 1);
    }
}
