using System.Diagnostics;
using System.Text.Json;
using ZensaVio.App.Config;
using ZensaVio.Health;
using ZensaVio.Hangar;
using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

public sealed partial class WidgetsModule : IDisposable
{
    public int OnCount => _s.Widgets.Count;

    private bool BarArrangeable => _overlay.On && _overlay.Available;
    /// <summary>
    /// Arranging needs at least one switched-on card, an available bar that is on, or the
    /// background on.
    /// </summary>
    private bool CanArrange => _s.Widgets.Count > 0 || BarArrangeable || Bg.On;

    /// <summary>
    /// Show every switched-on card, creating its window if needed. A card that was hidden
    /// lands in the middle (while arranging), at its saved place, in free room, or at its
    /// default place, in that order.
    /// </summary>
    private void ShowAll()
    {
        _visible = true;
        Dictionary<string, (int X, int Y)>? defaults = null;
        foreach (var w in _s.Widgets)
        {
            if (!_windows.TryGetValue(w.Key, out var win))
            {
                win = new WidgetWindow(w.Key, w.Size);
                win.SetLook(w.Transparency, w.Accent);
                win.Snap = SnapDrag;
                win.Moved += OnMoved;
                win.ResetRequested += OnResetOne;
                win.SetArranging(Arranging);
                _windows[w.Key] = win;
            }
            // Read before ShowWidget. Only a card that was hidden is placed; a card already up
            // keeps wherever it is.
            var appearing = !win.IsVisible;
            win.ShowWidget();
            if (!appearing) continue;
            // The middle-landing mark is used up here whether or not placing works; if the sim's
            // screen has no work area, the card falls through to its saved, free or default place.
            if (_landMiddle.Remove(w.Key) && PlaceMiddle(win, w.Size)) continue;

            // SavedAt reads only the "any|" entry and ignores it when that point is no longer on a
            // monitor. A saved place wins over free room, so the free-room mark is dropped with
            // it.
            if (SavedAt(w.Key) is (var x, var y))
            {
                _landFree.Remove(w.Key);
                win.PlaceAt(x, y);
            }
            else if (!_landFree.Remove(w.Key) || !PlaceFree(win, w.Size))
            {
                // Defaults are computed at most once per call, and only when some card actually
                // needs them.
                defaults ??= Defaults(GroupOverlayWindow.SimMonitor());
                if (defaults.TryGetValue(w.Key, out var d)) win.PlaceAt(d.X, d.Y);
            }
        }
        Redraw();
        _redraw.Start();
    }

    private void HideAll()
    {
        _visible = false;
        _redraw.Stop();
        foreach (var win in _windows.Values)
            if (win.IsVisible) win.Hide();
    }

    private void CloseWindow(string id)
    {
        if (!_windows.Remove(id, out var win)) return;
        win.Close();
        if (_windows.Count == 0)
        {
            _visible = false;
            _redraw.Stop();
        }
    }

    /// <summary>
    /// Refresh every open card from the sim, the recorder, the plan, the group and the ATIS
    /// scratchpad. The plan, group and ATIS are read only as often as their cards need.
    /// </summary>
    private void Redraw()
    {
        if (!_visible || _windows.Count == 0) return;

        // Refreshes every 100 ms while the sim is connected and every second otherwise. The
        // interval is assigned only when it changes.
        var interval = _sim.Connected ? TimeSpan.FromMilliseconds(100) : TimeSpan.FromSeconds(1);
        if (_redraw.Interval != interval) _redraw.Interval = interval;

        var inst = _sim.LastInstruments;
        WidgetLanding landing;
        WidgetMemory memory;
        // Landing and memory are read together under the gate so that every card in this pass sees
        // the same pair.
        lock (_gate)
        {
            landing = _landing;
            memory = _memory;
        }
        var rec = _recorder.Invoke();
        var times = new WidgetTimes(rec.Kind, rec.OffBlocks, rec.Takeoff, rec.Landed, rec.FlownNm);
        var now = DateTime.UtcNow;

        // The plan and units are read at most once a second, and only while a card that uses them
        // is switched on. Otherwise the last values stay in use.
        if (now - _routeAt > TimeSpan.FromSeconds(1)
            && _s.Widgets.Any(w => w.Id is "dest" or "fuel" or "atis" or "descent" or "nextapt" or "wb" or "wp" or "map"))
        {
            _routeAt = now;
            try
            {
                // Any answer other than "lb" counts as kg.
                _fuelUnitsNow = _fuelUnits.Invoke() == "lb" ? "lb" : "kg";
                _unitsNow = Units.Invoke();
            }
            catch (Exception ex)
            {
                _fuelUnitsNow = "kg";
                Trace.TraceWarning("widgets: the plan's fuel units could not be read, so kg: " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                _routeNow = _route.Invoke();
            }
            catch (Exception ex)
            {
                _routeNow = null;
                _log.Invoke("warn", "the Dispatch plan could not be read for the widgets: " + ex.Message);
            }
        }

        // The group is polled at most every 500 ms. A failed read clears the group, but the
        // challenge keeps its last value.
        if (now - _groupAt > TimeSpan.FromMilliseconds(500) && _s.Widgets.Any(w => ReadsGroup(w.Id)))
        {
            _groupAt = now;
            try
            {
                _groupNow = _groupState.Invoke();
                _challengeNow = ChallengeSource?.Invoke();
            }
            catch (Exception ex)
            {
                _groupNow = null;
                Trace.TraceWarning("widgets: the group could not be read for the group widgets: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        AirportView? airport = _s.Widgets.Any(w => w.Id == "airport") ? AirportNow(inst) : null;

        if (now - _atisAt > TimeSpan.FromSeconds(1) && _s.Widgets.Any(w => w.Id == "atis"))
        {
            _atisAt = now;
            var pos = _sim.Last;
            try
            {
                // With no position, the latitude and longitude go in as NaN. The ground flag is
                // true unless the height above ground is known and above 200, so a missing reading
                // counts as on the ground.
                _atisNow = _atisFor.Invoke(pos?.Lat ?? double.NaN, pos?.Lon ?? double.NaN, !(pos?.Agl > 200), _routeNow?.Dest);
            }
            catch (Exception ex)
            {
                _atisNow = null;
                Trace.TraceWarning("widgets: the ATIS scratchpad could not be read: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        foreach (var w in _s.Widgets)
        {
            if (!_windows.TryGetValue(w.Key, out var win)) continue;
            WidgetModel model;
            lock (_gate)
            {
                // Built under the gate because the catalog reads the shared sim, memory and map
                // state. Unit conversion is applied to the built model.
                model = WidgetUnits.Apply(WidgetCatalog.Build(w.Id, inst, memory, landing, times, w.Pick, now, _routeNow,
                    _fuelUnitsNow, _groupNow, w.Look, airport, _atisNow, MapViewNow with { Kind = OwnKind, Type = OwnType },
                    w.Places, _challengeNow), _unitsNow);
            }
            // A map range change of more than 0.01 nm is remembered and marks the overlay model
            // dirty, so Tick rebuilds it.
            if (model.Map is { } map && Math.Abs(map.RangeNm - _mapRangeNow) > 0.01)
            {
                _mapRangeNow = map.RangeNm;
                Interlocked.Exchange(ref _dirty, 1);
            }
            win.Set(model);
        }
    }

    public void KeepOnTop()
    {
        // The first card's handle is handed to the background window as its reference. It stays
        // zero while cards are hidden or none are open.
        nint top = IntPtr.Zero;
        if (_visible)
        {
            foreach (var win in _windows.Values)
            {
                win.KeepOnTop();
                if (top == IntPtr.Zero) top = win.Handle;
            }
            _banner?.KeepOnTop();
        }
        _bg?.KeepOnTop(top);
        _warn?.KeepOnTop();
        _ticker?.KeepOnTop();
    }

    private void BarChanged()
    {
        // A websocket reconnect can call this off the dispatcher. No WPF object is
        // touched on that thread; Tick rebuilds the overlay model on the UI thread.
        Interlocked.Exchange(ref _dirty, 1);

        // If the signal that justified arranging has gone, leave arrange mode rather than holding it.
        if (Arranging && !CanArrange) _ui.BeginInvoke(new Action(() => { if (Arranging && !CanArrange) SetArranging(false); }));
    }

    /// <summary>
    /// Reapply each card's transparency and accent to its open window.
    /// </summary>
    public void Restyle()
    {
        foreach (var w in _s.Widgets)
            if (_windows.TryGetValue(w.Key, out var win)) win.SetLook(w.Transparency, w.Accent);
    }

    /// <summary>
    /// Arrange mode: cards can be dragged into place, the bar follows the same mode, and the
    /// banner and guide lines show. Refused when there is nothing to arrange.
    /// </summary>
    public void SetArranging(bool on)
    {
        if (on && !CanArrange)
        {
            _log.Invoke("warn", "turn an overlay or the WingLink bar on before arranging");
            return;
        }
        // The refusal check comes before this, so asking to turn on with nothing to arrange only
        // logs a warning.
        if (Arranging == on) return;
        Arranging = on;
        // Pending middle landings belong only to this arrange session.
        if (!on) _landMiddle.Clear();

        _overlay.CardSample(on ? null : TimeSpan.Zero);
        foreach (var w in _windows.Values) w.SetArranging(on);
        // The bar is switched only when it is on, available and not already in the requested mode.
        if (_overlay.On && _overlay.Available && _overlay.Arranging != on) _overlay.SetArranging(on);

        if (on)
        {
            _banner ??= NewBanner();
            _banner.ShowOn(GroupOverlayWindow.SimMonitor());
            _banner.SetDragging(false);
        }
        else
        {
            _banner?.Hide();
            _guides?.Hide();
            // When nothing is left to arrange, the overlay stays hidden.
            if (CanArrange) _overlay.Unhide();
        }

        ShowGuides();
        _log.Invoke("info", on ? "arranging overlays - drag them into place, then Done"
            : "overlays placed");
        Tick();
        // Tick runs first, then the model is marked dirty again so the next Tick picks up the mode
        // change.
        Interlocked.Exchange(ref _dirty, 1);
    }

    private ArrangeBannerWindow NewBanner()
    {
        var b = new ArrangeBannerWindow();
        b.Done += () => SetArranging(false);
        return b;
    }

    private void ShowGuides()
    {
        // Guide lines show only while arranging with the grid option on; in every other case they
        // are hidden.
        if (!Arranging || _s.Snap?.ShowGrid != true)
        {
            _guides?.Hide();
            return;
        }
        _guides ??= new ArrangeGuideWindow();
        _guides.ShowOn(GroupOverlayWindow.SimMonitor(), _s.Snap?.CleanGrid ?? 0);
    }

    private void OnMoved(WidgetWindow win, int x, int y, string monitor)
    {
        // The drag is over: the guide lines go and the banner goes back to its quiet state.
        _guides?.Guides(Array.Empty<ArrangeGuide>(), null);
        _banner?.SetDragging(false);

        // Positions are keyed "monitor|id". A drop on one screen overwrites only that screen's
        // entry and the shared one.
        _s.Positions[monitor + "|" + win.Id] = new OverlayPos { X = x, Y = y };
        // Also kept under "any", which is the place read back when the card shows again.
        _s.Positions["any|" + win.Id] = new OverlayPos { X = x, Y = y };
        Save();
    }

    /// <summary>
    /// Forget every saved place for one card on every screen and put it back where it
    /// goes by default.
    /// </summary>
    private void OnResetOne(WidgetWindow win)
    {
        // The keys are copied with ToList before anything is removed, because the dictionary
        // cannot change while it is being enumerated. The "|id" suffix matches every screen's
        // entry, including "any".
        foreach (var k in _s.Positions.Keys.Where(k => k.EndsWith("|" + win.Id, StringComparison.Ordinal)).ToList())
            _s.Positions.Remove(k);
        Save();
        // The card moves only if a default exists for it on the sim's screen.
        if (Defaults(GroupOverlayWindow.SimMonitor()).TryGetValue(win.Id, out var p)) win.PlaceAt(p.X, p.Y);
    }


    // The places a card should not land on: every other card, grown by the outline room,
    // plus the WingLink bar while it is there.
    private IEnumerable<DeviceRect> TakenCards(WidgetWindow win, double scale)
    {
        var pad = OverlayMath.ToDevice(WidgetWindow.OutlineRoom, scale);
        // A negative inset grows each card by the outline room. Cards with no drag rectangle or
        // with zero size are left out.
        var all = _windows.Values.Where(w => w != win).Select(w => w.DragRect?.Inset(-pad))
            .Where(r => r is { Width: > 0, Height: > 0 }).Select(r => r!.Value);
        return _overlay.BarRect() is { } b ? all.Append(b) : all;
    }

    /// <summary>
    /// Put a card in the first free room on the sim's screen, or in the middle when there
    /// is none, never over the WingLink bar or a card already there (TakenCards).
    /// </summary>
    private bool PlaceFree(WidgetWindow win, string size)
    {
        if (!WidgetLayout.WorkArea(GroupOverlayWindow.SimMonitor(), out var r, out var scale)) return false;

        var taken = TakenCards(win, scale).ToList();
        // When no free room is found, the card goes in the middle, still avoiding the taken
        // places.
        var (x, y) = WidgetLayout.FirstFree(r, scale, size, taken) ?? WidgetLayout.Middle(r, scale, size, taken);
        win.PlaceAt(x, y);
        win.Light(TimeSpan.FromSeconds(4));
        // The placement is recorded through OnMoved, so the card comes back here next time.
        OnMoved(win, x, y, win.MonitorKey);
        var where = WidgetLayout.Where(r, scale, size, x, y);
        _placed[win.Id] = (where, DateTime.UtcNow);
        Interlocked.Exchange(ref _dirty, 1);
        _log.Invoke("info", $"{OverlayKeys.Name(win.Id)} switched on: put at {where} of the sim's screen, clear of the others");
        return true;
    }

    /// <summary>
    /// Put a card switched on while arranging in the middle of the sim's screen, clear of
    /// the others (TakenCards).
    /// </summary>
    private bool PlaceMiddle(WidgetWindow win, string size)
    {
        if (!WidgetLayout.WorkArea(GroupOverlayWindow.SimMonitor(), out var r, out var scale)) return false;

        var (x, y) = WidgetLayout.Middle(r, scale, size, TakenCards(win, scale));
        win.PlaceAt(x, y);
        win.Light(TimeSpan.FromSeconds(4));
        OnMoved(win, x, y, win.MonitorKey);
        _log.Invoke("info", $"{OverlayKeys.Name(win.Id)} switched on while arranging: put in the middle of the sim's screen");
        return true;
    }

    /// <summary>
    /// Show one card briefly: at its saved place, else in free room, else at its default
    /// place. A card that was not already up hides again shortly after.
    /// </summary>
    private void ShowMe(string key)
    {
        var on = _s.Widgets.FirstOrDefault(c => c.Key == key);
        if (on is null) return;
        _ui.Invoke(new Action(() =>
        {
            // Decided before any window is created. A card counts as fresh when the cards are
            // hidden or it had no window.
            var fresh = !_visible || !_windows.ContainsKey(key);
            if (!_windows.TryGetValue(key, out var win))
            {
                win = new WidgetWindow(on.Key, on.Size);
                win.SetLook(on.Transparency, on.Accent);
                win.Snap = SnapDrag;
                win.Moved += OnMoved;
                win.ResetRequested += OnResetOne;
                win.SetArranging(Arranging);
                _windows[on.Key] = win;
            }
            var shown = win.IsVisible;
            win.ShowWidget();
            if (!shown)
            {
                if (SavedAt(on.Key) is (var x, var y)) win.PlaceAt(x, y);
                else if (!PlaceFree(win, on.Size)
                    && Defaults(GroupOverlayWindow.SimMonitor()).TryGetValue(on.Key, out var d))
                        win.PlaceAt(d.X, d.Y);
            }
            // Pulses for 2 s. The hide timer below waits 2.2 s so that the pulse finishes first.
            win.Light(TimeSpan.FromSeconds(2), true);

            // A freshly-shown card is put away again once the pulse is done.
            if (fresh && !shown)
            {
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.2) };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    // The card is hidden only if the cards as a whole are still not shown.
                    if (!_visible && win.IsVisible) win.Hide();
                };
                t.Start();
            }
        }));
    }

    /// <summary>
    /// Rename one widget set. Its place in the Flow wheel list, the active set and its
    /// key follow it.
    /// </summary>
    public void RenameSet(string name, string to)
    {
        // Control characters are stripped and the name trimmed. A name left empty is ignored.
        to = new string((to ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (to.Length == 0) return;
        if (FindSet(name) is not { } s) return;
        // Cut to MaxSetName and then trimmed again, since the cut can leave trailing spaces.
        if (to.Length > MaxSetName) to = to[..MaxSetName].Trim();
        // A match that is the same set (for example a change of case only) is allowed.
        if (FindSet(to) is { } other && !ReferenceEquals(other, s))
        {
            _log.Invoke("warn", "there is already a widget set called " + to);
            return;
        }
        // Checked before the rename, while the name still matches the old one.
        var wasActive = s.Name.Equals(_s.ActiveSet, StringComparison.OrdinalIgnoreCase);
        _log.Invoke("info", $"widget set renamed: {s.Name} to {to}");
        // Found by the old name, so this has to run before s.Name changes.
        var i = Flow.Sets.FindIndex(n => n.Equals(s.Name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Flow.Sets[i] = to;
        s.Name = to;
        if (wasActive) _s.ActiveSet = to;
        Save();
        // Set keys are restarted only for a set that has a key.
        if (s.Key is not null) StartSetKeys();
    }

    /// <summary>Put one card back where it goes by default, and forget its saved spot.</summary>
    private void ResetOne(string id)
    {
        if (!_windows.TryGetValue(id, out var win)) return;
        // Moving and saving happen on the UI thread. A card without an open window is ignored.
        _ui.Invoke(new Action(() => OnResetOne(win)));
    }

    /// <summary>
    /// Forget the saved layout entirely: every visible card goes back where it goes by
    /// default.
    /// </summary>
    public void ResetPositions()
    {
        _s.Positions.Clear();
        Save();
        var defaults = Defaults(GroupOverlayWindow.SimMonitor());
        foreach (var (id, win) in _windows)
            if (win.IsVisible && defaults.TryGetValue(id, out var p)) win.PlaceAt(p.X, p.Y);
        _log.Invoke("info", "widget positions reset");
    }

    private (int X, int Y)? SavedAt(string id)
    {
        if (!_s.Positions.TryGetValue("any|" + id, out var p) || !GroupOverlayWindow.OnAMonitor(p.X, p.Y)) return null;
        return (p.X, p.Y);
    }

    /// <summary>
    /// The default place of every switched-on card on one screen, computed against its
    /// work area.
    /// </summary>
    private Dictionary<string, (int X, int Y)> Defaults(nint monitor)
    {
        // A screen without a work area yields no defaults, so callers leave the card where it is.
        if (!WidgetLayout.WorkArea(monitor, out var r, out var scale)) return new();
        return WidgetLayout.Defaults(r, scale, _s.Widgets.Select(w => (w.Key, w.Size)));
    }

    private FlowPicks Flow => _s.Flow ??= new FlowPicks();

    public string FlowWritten
    {
        get => _flowWritten;
        set
        {
            if (value == _flowWritten) return;
            _flowWritten = value;
            Interlocked.Exchange(ref _dirty, 1);
        }
    }
    public event Action? FlowChanged;

    private void FlowSaved() { Save(); FlowChanged?.Invoke(); }

    /// <summary>
    /// Put an overlay on the Flow wheel or take it off. 40 is the most the wheel holds.
    /// </summary>
    private void SetFlow(string key, bool on)
    {
        const int cap = 40;
        // Empty, unparsable or unknown overlay keys are ignored.
        if (key.Length == 0 || !OverlayKeys.TryParse(key, out var id, out _, out _, out _)
            || WidgetCatalog.Find(id) is null) return;
        // Removed first, so that adding a key already on the wheel moves it to the end instead of
        // duplicating it. Such a re-add also does not count against the cap.
        var removed = Flow.Overlays.Remove(key);
        if (on && !removed && Flow.Overlays.Count >= cap)
        {
            _log.Invoke("warn", $"{cap} overlays on the Flow wheel is the most; take one off first");
            return;
        }
        if (on) Flow.Overlays.Add(key);
        _log.Invoke("info", "Flow wheel: " + OverlayKeys.Name(key) + " " + (on ? "added" : "taken off"));
        FlowSaved();
    }

    private void SetFlowSet(string name, bool on)
    {
        if (FindSet(name) is not { } s) return;
        // Every case variant is removed before adding, so a set appears at most once and is stored
        // under its own spelling.
        Flow.Sets.RemoveAll(n => n.Equals(s.Name, StringComparison.OrdinalIgnoreCase));
        if (on) Flow.Sets.Add(s.Name);
        _log.Invoke("info", "Flow wheel: the " + s.Name + " set " + (on ? "added" : "taken off"));
        FlowSaved();
    }

    /// <summary>The Flow page's reads of the wheel lists.</summary>
    public (bool AllReplaced, List<(string Key, string Name, string Size)> Overlays, List<string> Sets) FlowTiles()
    {
        // With the wheel off, everything comes back empty.
        if (!Flow.On) return (false, new(), new());
        var overlays = Flow.Overlays
            .Where(k => OverlayKeys.TryParse(k, out _, out _, out _, out _))
            .Select(k => { OverlayKeys.TryParse(k, out var id, out var size, out _, out _);
                return (k, OverlayKeys.Name(k), OverlayKeys.SizeWord(size)); }).ToList();
        // Entries that no longer parse or whose set is gone are skipped, not removed.
        return (Flow.All, overlays, Flow.Sets.Where(n => FindSet(n) is not null).ToList());
    }

    public IReadOnlyList<int> FlowOnIds() =>
        Flow.On
            ? Flow.Overlays.Where(k => _s.Widgets.Any(w => w.Key == k)).Select(FlowWriter.IdOf).ToList()
            : Array.Empty<int>();

    /// <summary>
    /// No active set gives 0.
    /// </summary>
    public int ActiveSetId() => _s.ActiveSet.Length > 0 ? FlowWriter.SetId(_s.ActiveSet) : 0;

    /// <summary>Turn an overlay on the Flow wheel on or off by its tile number.</summary>
    public void ToggleFlowOverlay(int id)
    {
        var key = Flow.Overlays.FirstOrDefault(k => FlowWriter.IdOf(k) == id);
        if (key is null)
        {
            _log.Invoke("info", $"Flow wheel: no overlay on the wheel has " +
                $"the number {id} (taken off since its tile was added?)");
            return;
        }
        // A key not among the switched-on cards is turned on; one among them is turned off.
        var on = !_s.Widgets.Any(w => w.Key == key);
        if (on) _overlay.Unhide();
        using var doc = JsonDocument.Parse(on ? "{\"on\":true}" : "{\"on\":false}");
        Set(key, doc.RootElement);
        _log.Invoke("info", "Flow wheel: " + OverlayKeys.Name(key) + " " + (on ? "on" : "off"));
        Interlocked.Exchange(ref _dirty, 1);
    }

    /// <summary>
    /// An in-sim panel opened or closed. The Map overlay shows while the panel is up and
    /// goes when it closes. When the user already had the Map overlay open, the panel
    /// leaves it alone.
    /// </summary>
    public void PanelOpened(bool open)
    {
        var key = OverlayKeys.Of("map", "l", 0, 0);
        var user = _s.Widgets.Any(w => w.Key == key);
        if (open)
        {
            // When the user already has the map on, the panel flag stays false, so closing the
            // panel later leaves the map alone.
            if (user) { _overlay.Unhide(); return; }
            _overlay.Unhide();
            using (var doc = JsonDocument.Parse("{\"on\":true}")) Set(key, doc.RootElement);
            _mapByPanel = true;
            _log.Invoke("info", "in-sim panel opened: the Map overlay is up");
        }
        else if (_mapByPanel)
        {
            _mapByPanel = false;
            if (user)
                using (var doc = JsonDocument.Parse("{\"on\":false}")) Set(key, doc.RootElement);
            _log.Invoke("info", "in-sim panel closed: the Map overlay is down");
        }
        Interlocked.Exchange(ref _dirty, 1);
    }
}
