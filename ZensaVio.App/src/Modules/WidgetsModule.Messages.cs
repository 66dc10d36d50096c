using System.Text.Json;
using ZensaVio.App.Config;
using ZensaVio.Overlay;

namespace ZensaVio.App.Modules;

public sealed partial class WidgetsModule : IDisposable
{
    /// <summary>What the module heard from the site's widget panel, and
    /// what it does about it.</summary>
    public void Handle(string name, JsonElement msg)
    {
        switch (name)
        {
            case "set":
                // Turning a widget on brings a hidden overlay back.
                if (msg.TryGetProperty("on", out var onv)
                    && onv.ValueKind == JsonValueKind.True)
                {
                    _overlay.Unhide();
                }

                var kv = KeyOf(msg);
                Set(kv, msg);
                break;
            case "all":
                SetAllTransparency(msg);
                break;
            case "mapView":
                // The map's view on its own, saved.
                SetMapView(msg);
                Save();
                Redraw();
                break;
            case "warn":
                SetWarning(Str(msg, "key"), msg.TryGetProperty("on", out var onp)
                    && onp.ValueKind == JsonValueKind.True);
                break;
            case "snap":
                SetSnap(msg);
                break;
            case "arrange":
                SetArranging(msg.TryGetProperty("on", out var onr) && onr.ValueKind == JsonValueKind.True);
                break;
            case "reset":
                ResetPositions();
                break;
            case "resetOne":
                ResetOne(KeyOf(msg));
                break;
            case "showMe":
                ShowMe(KeyOf(msg));
                break;
            case "cardShowMe":
                // A four second sample of the card.
                _ui.Invoke(() => _overlay.CardSample(TimeSpan.FromSeconds(4)));
                break;
            case "warnShowMe":
                ShowWarningSample();
                break;
            case "setRename":
                RenameSet(Str(msg, "name"), Str(msg, "to"));
                break;
            case "setOn":
                // A saved set's switch: clicking it off turns the set off.
                if (msg.TryGetProperty("on", out var sone) && sone.ValueKind == JsonValueKind.False)
                {
                    SetOff(Str(msg, "name"));
                }
                else
                {
                    _overlay.Unhide();
                    ApplySet(Str(msg, "name"));
                }

                break;
            case "raceHas":
                RaceHas(Str(msg, "item"), Bool(msg, "on"));
                break;
            case "setSave":
                SaveSet();
                break;
            case "setNew":
                NewSet(Str(msg, "name"));
                break;
            case "setRemove":
                RemoveSet(Str(msg, "name"));
                break;
            case "setKey":
                CaptureSetKey(Str(msg, "name"));
                break;
            case "keepKey": // the capture window's Keep
                // Keep only acts on a key still pending; after Drop, or a second Keep, it does
                // nothing.
                if (_pendingSetKey is { } sk)
                {
                    // The pending key is cleared before it is used, so the same captured key is
                    // not taken twice.
                    _pendingSetKey = null;
                    UseSetKey(sk.Set, sk.Key); // writes and notes it
                    StartSetKeys();             // and the PTT input takes it
                    Interlocked.Exchange(ref _dirty, 1);
                }

                break;
            case "dropKey":
                _pendingSetKey = null;
                break;
            case "setKeyClear":
                ClearSetKey(Str(msg, "name"));
                break;
            case "setKeyCancel":
                CancelSetCapture();
                break;
            case "flowUse":
                Flow.On = Bool(msg, "on");
                FlowSaved();
                break;
            case "flowAll":
                Flow.All = Bool(msg, "on");
                FlowSaved();
                break;
            case "flow":
                SetFlow(KeyOf(msg), Bool(msg, "on"));
                break;
            case "flowSet":
                SetFlowSet(Str(msg, "name"), Bool(msg, "on"));
                break;
            case BgKey:
                // The overlay's background.
                SetBackground(msg);
                break;
            case "backgroundReset":
                ResetBackground();
                break;
        }

        // Every message marks the module dirty, including names no case knows, so the state is
        // written out whatever came in.
        Interlocked.Exchange(ref _dirty, 1);
    }

    private static string KeyOf(JsonElement msg)
    {
        var key = Str(msg, "key");
        if (key.Length == 0)
        {
            // No key sent: built from the id, size, pick and look.
            var id = Str(msg, "id");
            if (id != null && id.Length > 0)
            {
                var pick = msg.TryGetProperty("pick", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var pi) ? pi : 0;
                var look = msg.TryGetProperty("look", out var l) && l.ValueKind == JsonValueKind.Number && l.TryGetInt32(out var li) ? li : 0;
                // With no size sent the widget is taken as "m"; a missing or non-integer pick or
                // look counts as 0.
                key = OverlayKeys.Of(id, Str(msg, "size") is { Length: > 0 } sz ? sz : "m", pick, look);
            }
        }

        // An empty or uncleanable key comes back as "", which Set and the other callers then find
        // no widget for.
        return OverlayKeys.Clean(key) ?? "";
    }

    /// <summary>One widget on or off (with a size).</summary>
    private void Set(string key, JsonElement msg)
    {
        if (!OverlayKeys.TryParse(key, out var id, out var size, out var pick, out var look)
            || WidgetCatalog.Find(id) == null)
        {
            return;
        }

        // Widgets are matched by their whole key, so the same id at another size, pick or look is
        // a separate widget.
        var w = _s.Widgets.FirstOrDefault(x => x.Key == key);
        if (msg.TryGetProperty("on", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            // Turning on a widget that is already on, or off one that is not, changes nothing
            // here, but the rest of the message still applies.
            if (on.ValueKind == JsonValueKind.True && w == null)
            {
                // A widget turned on again takes the transparency and the
                // accent it was last turned off with.
                var kept = _s.Looks.GetValueOrDefault(key);
                w = new On
                {
                    Id = id,
                    Size = size,
                    Pick = pick,
                    Look = look,
                    Transparency = Math.Clamp(kept?.Transparency ?? _s.Master, 0, 100),
                    Accent = WidgetView.CleanAccent(kept?.Accent),
                    Places = _s.BoardPlaces.TryGetValue(key, out var bp) ? Math.Clamp(bp, 3, 5) : 5,
                };
                _s.Widgets.Add(w);
                if (Arranging)
                {
                    // While arranging, a new widget lands in the middle.
                    _landMiddle.Add(key);
                }
                else if (!SavedAt(key).HasValue)
                {
                    // A widget with no saved place lands in a free spot.
                    _landFree.Add(key);
                }

                _log("info", "overlay on: " + OverlayKeys.Name(key) + ", " + OverlayKeys.SizeWord(size));
            }
            else if (on.ValueKind == JsonValueKind.False && w != null)
            {
                // Its transparency and accent are kept for next time.
                Remember(w);

                _s.Widgets.Remove(w);
                // The key leaves the landing and placed lists too, so turning it on again lands it
                // afresh.
                _landFree.Remove(key);
                _placed.Remove(key);
                // With w cleared, the looks, map view and places in the same message are not
                // applied to a widget just turned off.
                w = null;
                CloseWindow(key);
                _log("info", "overlay off: " + OverlayKeys.Name(key) + ", " + OverlayKeys.SizeWord(size));
            }
        }

        if (w != null)
        {
            if (msg.TryGetProperty("transparency", out var tr) && tr.ValueKind == JsonValueKind.Number
                && tr.TryGetDouble(out var tv) && double.IsFinite(tv))
            {
                // A fractional transparency is rounded before clamping, so 42.6 becomes 43 and 130
                // becomes 100.
                w.Transparency = (int)Math.Clamp(Math.Round(tv), 0, 100);
            }

            if (msg.TryGetProperty("accent", out var ac) && ac.ValueKind == JsonValueKind.String)
            {
                w.Accent = WidgetView.CleanAccent(ac.GetString());
            }

            // The moving map's view: its orientation and its zoom.
            if (w.Id == "map")
            {
                SetMapView(msg);
            }

            // The board's places, three to five.
            if (msg.TryGetProperty("places", out var pl) && pl.ValueKind == JsonValueKind.Number
                && pl.TryGetInt32(out var pi))
            {
                // The places go into both the widget and the board table, so the count survives
                // the widget being turned off and on.
                w.Places = _s.BoardPlaces[key] = Math.Clamp(pi, 3, 5);
            }

            if (_windows.TryGetValue(key, out var win))
            {
                win.SetLook(w.Transparency, w.Accent);
            }
        }

        Save();
        _sim.WantInstruments("widgets", NeedInstruments);
        // Turning widgets off can leave nothing to arrange; arranging then ends rather than
        // staying on with nothing to move.
        if (Arranging && !CanArrange)
        {
            // The last arrangeable widget just went off.
            SetArranging(false);
        }

        Tick();
        Redraw();
    }

    /// <summary>Keeps a widget's looks, to put back when it comes back.</summary>
    private void Remember(On w) => _s.Looks[w.Key] = new KeptLook
    {
        Transparency = Math.Clamp(w.Transparency, 0, 100),
        Accent = WidgetView.CleanAccent(w.Accent),
    };

    /// <summary>One approach warning, on or off.</summary>
    private void SetWarning(string key, bool on)
    {
        _s.Warnings ??= new();
        switch (key)
        {
            case "sink": _s.Warnings.Sink = on; break;
            case "gear": _s.Warnings.Gear = on; break;
            case "bank": _s.Warnings.Bank = on; break;
            case "callouts": _s.Warnings.Callouts = on; break;
            case "mismatch": _s.Warnings.Mismatch = on; break;
            case "fuel": _s.Warnings.Fuel = on; break;
            case "score": _s.Warnings.Score = on; break;
            case "gates": _s.Warnings.Gates = on; break;
            case "raceSet": _s.Warnings.RaceSet = on; break;
            case "raceTicker": _s.Warnings.RaceTicker = on; break;
            case "neverByItself": _s.Warnings.NeverByItself = on; break;
            // An unknown warning key returns before anything is saved or logged.
            default: return;
        }

        Save();

        _sim.WantInstruments("widgets", NeedInstruments);
        _log("info", "approach warning " + key + " " + (on ? "on" : "off"));
        Interlocked.Exchange(ref _dirty, 1);
    }

    /// <summary>The map's view: the one saved, made when first needed.</summary>
    private MapViewSettings View => _s.MapView ??= new();

    /// <summary>The map's view as the widgets are given it.</summary>
    public WidgetMapSettings MapViewNow =>
        new(View.Up == "track", WidgetCatalog.MapRange(View.Zoom), View.Auto, "", "");

    /// <summary>The map widget's own buttons: which way is up, the zoom,
    /// whether the range is automatic, and a zoom step.</summary>
    private void SetMapView(JsonElement msg)
    {
        var v = View;
        if (msg.TryGetProperty("mapUp", out var up) && up.ValueKind == JsonValueKind.String)
        {
            // Any string other than "track" gives "north".
            v.Up = up.GetString() == "track" ? "track" : "north";
        }

        // A zoom given by number turns Auto off.
        if (msg.TryGetProperty("mapAuto", out var mauto)
            && mauto.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            // Auto is read before mapZoom, so a message with both a zoom and mapAuto true ends
            // with Auto off.
            v.Auto = mauto.ValueKind == JsonValueKind.True;
        }

        if (msg.TryGetProperty("mapZoom", out var mz) && mz.ValueKind == JsonValueKind.Number
            && mz.TryGetDouble(out var zoom) && double.IsFinite(zoom))
        {
            // The zoom is stored as the range MapRange makes of it, not as the number sent.
            v.Zoom = WidgetCatalog.MapRange(zoom);
            v.Auto = false;
        }

        // One zoom step, as a button would take.
        if (msg.TryGetProperty("mapStep", out var ms) && ms.ValueKind == JsonValueKind.Number
            && ms.TryGetInt32(out var step))
        {
            // The step is taken after any zoom in the same message, so it starts from that zoom.
            StepMap(step);
        }

        // Every map on is given the new view, so a set saved now keeps it.
        KeepMapOns();
    }

    /// <summary>Every map on keeps the view's up and zoom, so a new one
    /// starts with the same as the one shown.</summary>
    private void KeepMapOns()
    {
        var v = View;
        foreach (var on in _s.Widgets.Where(w => w.Id == "map"))
        {
            on.MapUp = v.Up;
            on.MapZoom = v.Zoom;
            on.MapAuto = v.Auto;
        }
    }

    /// <summary>One zoom step from the range shown, which turns Auto off.</summary>
    private void StepMap(int dir)
    {
        var v = View;
        // While Auto is on the step starts from the range shown, so the first step moves from what
        // the pilot sees, not from the old fixed zoom.
        var current = v.Auto && _mapRangeNow > 0 ? _mapRangeNow : WidgetCatalog.MapRange(v.Zoom);
        v.Zoom = WidgetCatalog.MapStep(current, dir);
        v.Auto = false;
    }

    /// <summary>The zoom keys: the same step as the map's buttons, saved.</summary>
    private void ZoomMapByKey(int dir)
    {
        StepMap(dir);
        KeepMapOns();
        Save();
        Redraw();
        Interlocked.Exchange(ref _dirty, 1);
    }

    /// <summary>The map's view right now: which way is up, the range it
    /// shows, whether that range is automatic, and the track to turn a
    /// track-up map by.</summary>
    public (bool TrackUp, double RangeNm, bool Auto, double TrackDeg) ObsMapView(WidgetRoute route)
    {
        // Instruments are asked for when no widget has asked for a while.
        var now = DateTime.UtcNow;
        // Each call pushes the deadline 5 seconds on; instruments are only asked for again once 5
        // seconds have passed with no call.
        var engage = _obsMapUntil <= now;
        _obsMapUntil = now.AddSeconds(5);
        if (engage)
        {
            _sim.WantInstruments("widgets", NeedInstruments);
        }

        var cfg = MapViewNow;
        var inst = _sim.LastInstruments;
        var range = cfg.RangeNm;
        // With no usable position the track is NaN and the range stays the configured one, even
        // with Auto on.
        var trackDeg = double.NaN;
        if (inst != null && double.IsFinite(inst.Lat) && double.IsFinite(inst.Lon))
        {
            trackDeg = WidgetCatalog.MapTrack(inst);
            if (cfg.Auto)
            {
                // The automatic range reads _memory, which is guarded by _gate.
                lock (_gate)
                {
                    range = WidgetCatalog.AutoRange(inst.OnGround, inst.Agl, inst.Gs,
                        WidgetCatalog.DistanceLeft(route, inst.Lat, inst.Lon), _memory);
                }
            }
        }

        // A change in the shown range is written out.
        if (Math.Abs(range - _mapRangeNow) > 0.01)
        {
            _mapRangeNow = range;
            Interlocked.Exchange(ref _dirty, 1);
        }

        return (cfg.TrackUp, range, cfg.Auto, trackDeg);
    }

    /// <summary>One transparency for every widget and every kept look.</summary>
    private void SetAllTransparency(JsonElement msg)
    {
        if (!msg.TryGetProperty("transparency", out var tr) || tr.ValueKind != JsonValueKind.Number
            || !tr.TryGetDouble(out var tv) || !double.IsFinite(tv))
        {
            return;
        }

        var value = (int)Math.Clamp(Math.Round(tv), 0, 100);
        _s.Master = value;
        foreach (var w in _s.Widgets)
        {
            w.Transparency = value;
            if (_windows.TryGetValue(w.Key, out var win))
            {
                win.SetLook(w.Transparency, w.Accent);
            }
        }

        // Kept looks are changed too, so a widget turned on later comes back at the new
        // transparency.
        foreach (var look in _s.Looks.Values)
        {
            look.Transparency = value;
        }

        _overlay.SetOpacity(value);
        Save();
        Redraw();
    }

    /// <summary>A saved set by name, found without caring about case or
    /// spaces at either end.</summary>
    private WidgetSet? FindSet(string name)
        => (_s.Sets ?? []).FirstOrDefault(x => x.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Just these widgets' places from a saved place table.</summary>
    private static Dictionary<string, OverlayPos> PositionsFor(
        Dictionary<string, OverlayPos> from,
        IEnumerable<string> ids)
    {
        var want = new HashSet<string>(ids, StringComparer.Ordinal);
        // Each kept place is a new OverlayPos, so moving a widget later does not move the copy a
        // set holds.
        return from
            .Where(kv =>
            {
                // Only the part after the last '|' is compared with the wanted keys, so a place
                // key without a '|' never matches and is left out.
                var at = kv.Key.LastIndexOf('|');
                return at >= 0 && want.Contains(kv.Key[(at + 1)..]);
            })
            .ToDictionary(kv => kv.Key, kv => new OverlayPos { X = kv.Value.X, Y = kv.Value.Y });
    }

    /// <summary>Whether what is running is not what the saved set holds:
    /// a widget added, removed or changed, a place moved, or the WingLink
    /// bar's state or place.</summary>
    public bool SetChanged()
    {
        var set = FindSet(_s.ActiveSet);
        if (set == null)
        {
            return false;
        }

        // A set counts as changed when the counts differ or one of its widgets has no match
        // running; equal counts with duplicates in one list can still pass.
        if (set.Widgets.Count != _s.Widgets.Count
            || set.Widgets.Any(w => !_s.Widgets.Any(o => o.Same(w))))
        {
            return true;
        }

        // Positions only count for the widgets it has.
        var mine = PositionsFor(_s.Positions, _s.Widgets.Select(w => w.Key));
        var saved = set.Positions;
        // The bar is only compared when the set holds a bar state.
        if (set.Bar is { } bar && _overlay.DiffersFrom(bar, set.BarPositions))
        {
            return true;
        }

        // Places are compared exactly, so a move of any size counts.
        return mine.Count != saved.Count
            || mine.Any(kv => !saved.TryGetValue(kv.Key, out var p)
                || p.X != kv.Value.X || p.Y != kv.Value.Y);
    }

    public void ApplySet(string name)
    {
        var set = FindSet(name);
        if (set == null)
        {
            return;
        }

        // Every window closes and comes back at the set's own places.
        foreach (var key in _windows.Keys.ToList())
        {
            CloseWindow(key);
        }

        // The ones leaving keep their looks, which a set does not save.
        foreach (var w in _s.Widgets)
        {
            // A set holds no looks, so the leaving widgets' looks are kept before the list is
            // replaced.
            Remember(w);
        }

        _s.Widgets = set.Widgets
            .Where(w => WidgetCatalog.Find(w.Id) != null)
            .Select(w => w.Copy())
            .ToList();
        // Old places of the set's widgets are removed before its own are written, so a widget the
        // set has no place for lands fresh.
        foreach (var key in PositionsFor(_s.Positions, _s.Widgets.Select(w => w.Key)).Keys)
        {
            _s.Positions.Remove(key);
        }

        foreach (var (key, p) in set.Positions)
        {
            _s.Positions[key] = new OverlayPos { X = p.X, Y = p.Y };
        }

        var map = _s.Widgets.FirstOrDefault(w => w.Id == "map");
        if (map != null)
        {
            // The map view follows the set's map widget; with no map in the set the current view
            // stays.
            _s.MapView = CleanMapView(new MapViewSettings { Up = map.MapUp, Zoom = map.MapZoom, Auto = map.MapAuto }, _s.Widgets);
        }

        _s.ActiveSet = set.Name;
        Save();

        // The WingLink bar is part of the set too: on or off, and where.
        if (set.Bar is { } bar)
        {
            _ui.Invoke(() => _overlay.FromSet(bar, set.BarPositions));
        }

        _sim.WantInstruments("widgets", NeedInstruments);
        if (Arranging && !CanArrange)
        {
            SetArranging(false);
        }

        _log("info", $"widget set on: {set.Name} ({_s.Widgets.Count} widgets"
            + (set.Bar is { } b ? b ? ", the WingLink bar on" : ", the WingLink bar off" : "") + ")");
        Tick();
    }

    public void SetOff(string name)
    {
        var set = FindSet(name);
        // Only the active set can be switched off; switching off another set does nothing.
        if (set == null || !set.Name.Equals(_s.ActiveSet, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (var key in _windows.Keys.ToList())
        {
            CloseWindow(key);
        }

        foreach (var w in _s.Widgets)
        {
            Remember(w);
        }

        // Switching a set off clears every widget, not only those the set holds.
        _s.Widgets.Clear();
        _s.ActiveSet = "";
        Save();
        _sim.WantInstruments("widgets", NeedInstruments);
        if (Arranging && !CanArrange)
        {
            SetArranging(false);
        }

        _log("info", "widget set off: " + set.Name);
        Tick();
    }

    /// <summary>"Update the set": the widgets as they are now and where
    /// they sit, and the WingLink bar too.</summary>
    public void SaveSet()
    {
        var set = FindSet(_s.ActiveSet);
        if (set == null)
        {
            return;
        }

        // Only the set's own widgets' places are copied.
        set.Widgets = _s.Widgets.Select(w => w.Copy()).ToList();
        set.Positions = PositionsFor(_s.Positions, _s.Widgets.Select(w => w.Key));

        var (barOn, barPositions) = _overlay.ForSet();
        set.Bar = barOn;
        set.BarPositions = barPositions;
        Save();
        _log("info", $"widget set saved: {set.Name} ({set.Widgets.Count} widgets)");
    }

    public void NewSet(string name)
    {
        // Control characters and spaces at the ends are not part of a name.
        name = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (name.Length == 0)
        {
            return;
        }

        if (name.Length > MaxSetName)
        {
            // A cut name is trimmed again, as the cut can end on a space.
            name = name[..MaxSetName].Trim();
        }

        _s.Sets ??= new();
        // The duplicate check ignores case, so "race" cannot be made beside "Race".
        if (FindSet(name) != null)
        {
            _log("warn", "there is already a widget set called " + name);
            return;
        }

        // At MaxSets sets a new one is refused rather than replacing an old one.
        if (_s.Sets.Count >= MaxSets)
        {
            _log("warn", $"{MaxSets} widget sets is the most; remove one first");
            return;
        }

        var (barOn, barPositions) = _overlay.ForSet();
        _s.Sets.Add(new WidgetSet
        {
            Name = name,
            Widgets = _s.Widgets.Select(w => w.Copy()).ToList(),
            Positions = PositionsFor(_s.Positions, _s.Widgets.Select(w => w.Key)),
            Bar = barOn,
            BarPositions = barPositions,
        });
        // A new set becomes the active one, holding the widgets and places as they are now.
        _s.ActiveSet = name;
        Save();
        _log("info", $"widget set made: {name} ({_s.Widgets.Count} widgets)");
    }

    public void RemoveSet(string name)
    {
        var set = FindSet(name);
        if (set == null)
        {
            return;
        }

        _s.Sets.Remove(set);
        // Removing the active set leaves no set active; the widgets running stay on.
        if (set.Name.Equals(_s.ActiveSet, StringComparison.OrdinalIgnoreCase))
        {
            _s.ActiveSet = "";
        }

        // A removed set leaves the flow too.
        if (Flow.Sets.RemoveAll(n => n.Equals(set.Name, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            FlowChanged?.Invoke();
        }

        Save();
        // Only a set that had a key needs the key inputs restarted.
        if (set.Key != null)
        {
            StartSetKeys(); // the key goes with the set
        }

        _log("info", "widget set removed: " + set.Name);
    }

    /// <summary>
    /// A race started: unless switched off, the set named for the race is
    /// turned on, and what was running before (its set, widgets, places,
    /// and the WingLink bar's state) is kept so it can be brought back.
    /// </summary>
    public void RaceStarted()
    {
        // Never-by-itself wins over the Race set switch; a missing warnings block lets the race
        // set switch in.
        if (_s.Warnings?.NeverByItself == true || _s.Warnings?.RaceSet == false)
        {
            return;
        }

        var to = FindSet(RaceSetName);
        // Nothing is done when there is no race set or it is already on, so the state kept from
        // before is not replaced by the race set's own.
        if (to == null || to.Name.Equals(_s.ActiveSet, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The bar's state is read on the UI thread, as it belongs to the overlay.
        var (barOn, barPositions) = _ui.Invoke(() => _overlay.ForSet());
        _beforeRace = (_s.ActiveSet ?? "",
            _s.Widgets.Select(w => w.Copy()).ToList(),
            _s.Positions.ToDictionary(kv => kv.Key, kv => new OverlayPos { X = kv.Value.X, Y = kv.Value.Y }),
            barOn,
            barPositions,
            _ui.Invoke(() => _overlay.KeyHidden));

        // The overlay is shown before the set goes on, so a hidden overlay does not keep the race
        // set out of sight.
        _ui.Invoke(_overlay.Unhide);
        ApplySet(to.Name);
        _log("info", "a race started: the Race set is on");
        Interlocked.Exchange(ref _dirty, 1);
    }
}
