/*
 * Handles the page's messages for the accent colour, the in-sim window and the OBS window, and
 * watches the page's own health reports. HandleInSim and HandleObs pick a case by message name,
 * check each field's kind and range, update the saved `_app` settings, call SaveApp, and Post the
 * new state back to the page. The "mapView" message stores the app map's view and airports, and
 * ObsMapData later merges them with the sim, group, club and route data. NoteDevPageMessage
 * records beats and clicks that CheckPageBeat reads to spot a stall, ClosePage resets that state
 * and tears the WebView down, and OnPageFailed calls RecoverPage for process exits.
 */
using Microsoft.Web.WebView2.Core;
using ZensaVio.App.Diagnostics;
using ZensaVio.App.Modules;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace ZensaVio.App;

public partial class MainWindow
{
    /// <summary>
    /// Cleans both inputs, returns early when nothing changed, and otherwise saves, applies,
    /// announces and queues a page rebuild. For example "#00e4e6" becomes "#00E4E6", then "", which
    /// is the setting the message calls teal.
    /// </summary>
    private void SetAccent(string hex, string ink)
    {
        // Only '#' followed by six hex digits passes, so "#abc" or "00E4E6" becomes "".
        // Uppercasing makes the teal check and the comparison with `_app.Accent` ignore case.
        hex = hex is { Length: 7 } && hex[0] == '#' && hex.Skip(1).All(Uri.IsHexDigit) ? hex.ToUpperInvariant() : "";
        // The teal value is kept as empty, the same as no accent. That way "#00E4E6" and "" are
        // one setting, and the early return below treats them alike.
        if (hex == "#00E4E6")
        {
            hex = "";
        }
        ink = ink is "navy" or "white" ? ink : "";  // anything else and the colour's own ink decides.
        if (hex == _app.Accent && ink == _app.AccentInk)
        {
            // No save, restyle, message or page rebuild happens when both values are already the
            // saved ones.
            return;
        }
        _app.Accent = hex;
        _app.AccentInk = ink;
        SaveApp();
        ApplyAccent();
        _voice.Say("info", "app: the accent colour is now " + (hex.Length > 0 ? hex : "teal") + (ink.Length > 0 ? ", " + ink + " on it" : ""));
        // The window's page is built again while it shows, so it takes the new colour.
        Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            // SwapPage runs after SetAccent has returned, because it is queued on the dispatcher.
            // It is skipped while the window is hidden. Any exception is only spoken, so the saved
            // colour stays.
            try
            {
                if (IsVisible)
                {
                    await SwapPage();
                }
            }
            catch (Exception ex)
            {
                _voice.Say("error", "app: could not build the window's page again for the new colour: " + ex.Message);
            }
        }));
    }

    // Put the accent where the window's own drawings reach for it.
    private void ApplyAccent()
    {
        // An explicit "white" or "navy" wins. An empty ink lets Theme.WhiteReadsBetter decide from
        // the accent.
        var white = _app.AccentInk == "white" || (_app.AccentInk != "navy" && Theme.WhiteReadsBetter(_app.Accent));
        // `_tiles` is dropped and the widgets restyled only when Theme.SetAccent returns true. A
        // false return leaves both as they are.
        if (Theme.SetAccent(_app.Accent, white))
        {
            _tiles = null!;
            _widgets?.Restyle();
        }
    }

    // --- in-sim window ---

    private void HandleInSim(string name, JsonElement msg)
    {
        // Every in-sim message is dropped while `_inSim` is null, so the cases below don't check
        // for it again.
        if (_inSim == null)
        {
            return;
        }
        switch (name)
        {
            // "state" sends both the panel state and the route markers, so one request refreshes
            // both.
            case "state":
                PushInSim();
                PushMarkers();
                break;
            case "uiHello":
            case "uiApply":
            case "uiOn":
                HandleInSimUi(name, msg);
                break;
            case "ping":
                PushPing();
                break;
            case "pingAt":
                // Latitude and longitude must both be numbers within ±90 and ±180. Otherwise
                // nothing is posted and the page gets no pingDone. The beam kind is used only when
                // "kind" is exactly the string "beam".
                if (msg.TryGetProperty("lat", out var pLat) && pLat.TryGetDouble(out var py)
                    && msg.TryGetProperty("lon", out var pLon) && pLon.TryGetDouble(out var px)
                    && Math.Abs(py) <= 90 && Math.Abs(px) <= 180)
                {
                    Post("insim.pingDone", new
                    {
                        note = _inSim.PingAt(py, px,
                            msg.TryGetProperty("kind", out var pk) && pk.ValueKind == JsonValueKind.String && pk.GetString() == "beam") ?? "",
                    });
                }
                break;
            case "targetAt":
                if (msg.TryGetProperty("lat", out var tLat) && tLat.TryGetDouble(out var ty)
                        && msg.TryGetProperty("lon", out var tLon) && tLon.TryGetDouble(out var txp)
                        && Math.Abs(ty) <= 90 && Math.Abs(txp) <= 180)
                {
                    // A missing icao is passed as "", and a null note from PutTargetAt is posted
                    // as "".
                    Post("insim.targetDone", new { note = _inSim.PutTargetAt(Str(msg, "icao") ?? "", ty, txp) ?? "" });
                }
                break;
            case "targetClear":
                // Shares the reply name with targetAt. `gone = true` is what marks this reply as a
                // clear.
                Post("insim.targetDone", new { note = _inSim.TakeTargetAway() ?? "", gone = true });
                break;
            case "target":
                PushTarget();
                break;
            case "livery":
                PushLivery(Str(msg, "code"), "");
                break;
            case "lookOpen":
                OpenLookPicker(Str(msg, "code"));
                break;
            case "picChoose":
                ChoosePicture(Str(msg, "kind"));
                break;
            case "picSend":
                SendPicture(msg);
                break;
            case "lookSet":
                SetLook(msg);
                break;
            case "markersState":
                PushMarkers();
                break;
            case "markersShow":
                // Only a real JSON true or false changes the setting. A missing field or a string
                // leaves it, but PushMarkers below still sends the current state.
                if (msg.TryGetProperty("on", out var ind) && ind.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    _app.InSimRouteBeacons = ind.GetBoolean();
                    SaveApp();
                    _inSim.Tick();   // settles on, or takes what's there off
                }
                PushMarkers();
                break;
            case "markerPlan":
                SetMarkerPlan(msg);
                break;
        }
    }

    /// <summary>What the in-sim parts hold: the panel's state, the add-on's copy and link, and the card.</summary>
    private void PushInSim()
    {
        if (_inSim == null) return;
        // The same installs list feeds both Linked checks, so the add-on and the card are judged
        // against one snapshot.
        var installs = _hangar.Service.Installs;
        Post("insim.state", new
        {
            panel = _inSim.PanelState(),
            installed = InSimInstall.Installed, linked = InSimInstall.Linked(installs), waiting = InSimInstall.Waiting,
            card = new { on = _app.InSimUiOn, linked = InSimUi.Linked(installs), waiting = InSimUi.Waiting() },
        });
    }

    // --- OBS window ---

    private void HandleObs(string name, JsonElement msg)
    {
        // A "set" message may carry any mix of fields, and each is checked on its own. SaveApp and
        // PushObs run even when none of them was valid.
        switch (name)
        {
            case "set":
                if (msg.TryGetProperty("on", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    _app.ObsOn = on.GetBoolean();
                    // When `_obs` is null only the saved setting changes, and nothing is started
                    // or stopped.
                    if (_app.ObsOn) _obs?.Start(); else _obs?.Stop();
                }
                // Known names only: anything else is ignored.
                if (Str(msg, "follow") is "app" or "me" or "leader" or "route")
                {
                    _app.ObsFollow = Str(msg, "follow");
                }
                if (Str(msg, "look") is "dark" or "clear")
                {
                    _app.ObsLook = Str(msg, "look");
                }
                if (msg.TryGetProperty("set", out var setName) && setName.ValueKind == JsonValueKind.String)
                {
                    var sets = _widgets.SetNames();
                    // A set name is kept only if the widgets know it now. ObsSetName still falls
                    // back when a saved name later disappears.
                    if (sets.Contains(setName.GetString() ?? ""))
                    {
                        _app.ObsSet = setName.GetString();
                    }
                }
                SaveApp();
                PushObs();
                break;
            case "state":
                PushObs();
                break;
            // Latitude must be within ±85 and longitude within ±540, so wrapped longitudes are
            // allowed. Zoom must be 0 to 22, and width and height must be above 0 and under 20000.
            // If any check fails, the previous view and airports stay.
            case "mapView":
                // Where the app's own map is and how big, and the airports it shows.
                if (Num(msg, "lon") is double vlon && Num(msg, "lat") is double vlat && Num(msg, "zoom") is double vz
                    && Num(msg, "w") is double vw && Num(msg, "h") is double vh
                    && Math.Abs(vlat) <= 85 && Math.Abs(vlon) <= 540 && vz is >= 0 and <= 22
                    && vw > 0 && vw < 20000 && vh > 0 && vh < 20000)
                {
                    _obsAppView = (vlon, vlat, vz, vw, vh);
                    var apts = new List<(string C, double Lat, double Lon, int Sev)>();
                    if (msg.TryGetProperty("apts", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var p in arr.EnumerateArray())
                        {
                            // At most 100 airports are kept, and later entries are ignored.
                            if (apts.Count >= 100)
                            {
                                break;
                            }
                            // Each entry must be [code, lat, lon, sev], with a code of 3 to 5
                            // uppercase letters or digits. A bad entry is skipped without ending
                            // the loop.
                            if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 4
                                || p[0].ValueKind != JsonValueKind.String
                                || !Regex.IsMatch(p[0].GetString() ?? "", "^[A-Z0-9]{3,5}$")
                                || p[1].ValueKind != JsonValueKind.Number
                                || p[2].ValueKind != JsonValueKind.Number
                                || p[3].ValueKind != JsonValueKind.Number)
                            {
                                continue;
                            }
                            var plat = p[1].GetDouble();
                            var plon = p[2].GetDouble();
                            if (Math.Abs(plat) > 90 || Math.Abs(plon) > 540)
                            {
                                continue;
                            }
                            // Severity is rounded and clamped to 0..2, so 1.6 gives 2, -3 gives 0
                            // and 7 gives 2.
                            apts.Add((p[0].GetString()!, plat, plon, (int)Math.Clamp(Math.Round(p[3].GetDouble()), 0, 2)));
                        }
                    }
                    // The whole list is replaced, so a view without an "apts" array clears the
                    // airports.
                    _obsAppApts = apts;
                }
                break;
            case "test":
                if (_app.ObsOn)
                {
                    _overlay.ObsTestCard();
                }
                break;
        }
    }

    /// <summary>
    /// Returns the saved set if it still exists, otherwise the first one, and "" when there are
    /// none.
    /// </summary>
    private string ObsSetName()
    {
        var sets = _widgets.SetNames();
        if (sets == null || sets.Count <= 0)
        {
            return "";
        }
        return sets.Contains(_app.ObsSet) ? _app.ObsSet : sets[0];
    }

    // The sim's screen: its width in device-independent units, and its scale.
    private static (double, double) ObsScreen()
    {
        // The width is pixels divided by scale, so 3840 px at scale 2 gives 1920. When the screen
        // can't be read, the result is (1920, 1).
        var rect = default(DeviceRect);
        var scale = 0.0;
        if (!WidgetLayout.Screen(GroupOverlayWindow.SimMonitor(), out rect, out scale))
        {
            return (1920, 1);
        }
        return ((rect.Right - rect.Left) / scale, scale);
    }

    /// <summary>
    /// Unlike ObsScreen, the height stays in device pixels and is not divided by the scale. The
    /// fallback is 1080.
    /// </summary>
    private static int ObsScreenHeight()
    {
        var rect = default(DeviceRect);
        var scale = 0.0;
        if (!WidgetLayout.Screen(GroupOverlayWindow.SimMonitor(), out rect, out scale))
        {
            return 1080;
        }
        return rect.Bottom - rect.Top;
    }

    /// <summary>
    /// Returns null for a missing key, a value that is not a number, or NaN or infinity. The `is
    /// double` patterns in "mapView" then reject the message.
    /// </summary>
    private static double? Num(JsonElement m, string k) =>
        m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;

    // What the OBS map draws: this pilot, the group's and the club's traffic, the route and the airports.
    private object ObsMapData()
    {
        var last = _sim.Last;
        var group = _group.Snapshot();
        var followApp = _app.ObsFollow == "app";
        // Following the app prefers the dispatch route for widgets and falls back to the flight's
        // route when that is null. Every other follow mode uses only the flight's route.
        var route = followApp ? _dispatch.RouteForWidgets() ?? RouteForFlight() : RouteForFlight();
        var inGroup = new HashSet<string>(group.Traffic.Select(t => t.Name), StringComparer.Ordinal);
        // Club traffic is used only while the stored copy is under 30 seconds old and has a
        // "pilots" array. A pilot with no lat or lon becomes NaN and is dropped, as is anyone
        // already in the group, so the group entry wins. At most 60 are kept, and a missing
        // heading or altitude becomes 0.
        var clubPilots = _clubTraffic is (JsonObject clubBody, DateTime clubAt) && DateTime.UtcNow - clubAt < TimeSpan.FromSeconds(30)
            && clubBody["pilots"] is JsonArray pilots
            ? pilots.OfType<JsonObject>()
                .Select(p => new
                {
                    name = (string?)p["name"] ?? "",
                    code = (string?)p["code"] ?? "",
                    lat = ((double?)p["lat"]).GetValueOrDefault(double.NaN),
                    lon = ((double?)p["lon"]).GetValueOrDefault(double.NaN),
                    hdg = ((double?)p["hdg"]).GetValueOrDefault(),
                    alt = ((double?)p["alt"]).GetValueOrDefault(),
                    kind = (string?)p["kind"] ?? "",
                    type = (string?)p["actype"] ?? "",
                })
                .Where(p => double.IsFinite(p.lat) && double.IsFinite(p.lon) && !inGroup.Contains(p.name))
                .Take(60)
                .ToArray()
            : null;
        var (smart, zoom, far, dist) = _widgets.ObsMapView(route);
        var pins = new List<object>();
        // The set ignores case, so each airport gets one pin. Plan airports go in first, so they
        // keep their role and severity 2 over the app map's copy.
        var seenCode = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = _hangar.Service.Index;
        var plan = _dispatch.PlanAirports();
        for (var i = 0; i < plan.Count; i++)
        {
            if (seenCode.Add(plan[i]) && index.TryPlace(plan[i], out var lat, out var lon))
            {
                // The first airport is "from", the last is "to", and the ones between are "stop".
                // In a plan [A, B, A] the final A is already seen and is skipped, so A keeps
                // "from" and no "to" pin is made.
                pins.Add(new { code = plan[i].ToUpperInvariant(), lat, lon, sev = 2, role = i == 0 ? "from" : i == plan.Count - 1 ? "to" : "stop" });
            }
        }
        // Airports from the app's own map are added only when following the app.
        if (followApp)
        {
            foreach (var (code, lat, lon, sev) in _obsAppApts)
            {
                if (seenCode.Add(code))
                {
                    pins.Add(new { code, lat, lon, sev, role = "" });
                }
            }
        }
        // Route points are sent as [Item2, Item1] pairs. `dist` is rounded to one decimal, or null
        // when it is not finite. `me` is null until the sim gives a finite latitude.
        return new
        {
            follow = _app.ObsFollow,
            look = _app.ObsLook,
            view = new { smart, zoom, far, dist = double.IsFinite(dist) ? Math.Round(dist, 1) : (double?)null },
            accent = Theme.Teal.ToString().Substring(3),
            me = last is SimPosition pos && double.IsFinite(pos.Lat)
                ? new { name = _group.PilotName, lat = pos.Lat, lon = pos.Lon, hdg = pos.Hdg, alt = pos.Alt, leader = group.IsLeader, kind = _ownKind, type = _flownType }
                : null,
            traffic = group.Traffic.Where(t => double.IsFinite(t.Lat))
                .Select(t => new { name = t.Name, lat = t.Lat, lon = t.Lon, hdg = t.Hdg, alt = t.Alt, leader = t.IsLeader, stale = t.Stale, kind = t.Kind, type = t.Type }),
            route = route?.Points.Select(x => new[] { x.Item2, x.Item1 }) ?? Enumerable.Empty<double[]>(),
            dest = route?.Dest ?? "",
            club = (object?)clubPilots ?? Array.Empty<object>(),
            pins,
            appView = _obsAppView is (double avLon, double avLat, double avZoom, double avW, double avH)
                ? new { lon = avLon, lat = avLat, zoom = avZoom, w = avW, h = avH }
                : null,
        };
    }

    // --- the page's health ---

    // The page's own reports about itself: true when the message is handled here and goes no further.
    private bool NoteDevPageMessage(string type, string json)
    {
        // Beats, crumbs and slow reports stop here. A long task is reported but returns false, so
        // it goes on. Any other type is recorded as the last page message.
        var now = Environment.TickCount64;
        if (type == "app.beat")
        {
            // The first beat after a stall ends it and reports how long the gap was.
            if (_beatStalled)
            {
                _beatStalled = false;
                _voice?.Say("warn", $"dev: the page's beat is back after {(now - _lastBeat) / 1000.0:0.0} s without one (the last page message before the gap was {_lastPageMsg})");
            }
            _lastBeat = now;
            var core = Web?.CoreWebView2;
            // A profiler is made once for each CoreWebView2 instance, so a rebuilt page gets a new
            // one. If index.html can't be read, this only warns and the profiler still starts.
            if (core != null && core != _profiled)
            {
                _profiled = core;
                try
                {
                    PageProfiler.ReadParts(Path.Combine(AppContext.BaseDirectory, "resources", "index.html"));
                }
                catch (IOException ex)
                {
                    _voice?.Say("warn", "dev: the page's parts couldn't be read for the profile's names: " + ex.Message);
                }
                _profiler = new PageProfiler(core, (level, text) => _voice?.Say(level, text));
                _profiler.Start();
            }
            return true;
        }
        if (type == "app.crumb")
        {
            // Each crumb is cut to 400 characters and stamped with the time of day. Only the last
            // 3 are kept, and CheckPageBeat prints them on a stall.
            if (json.Length > 400)
            {
                json = json.Substring(0, 400);
            }
            _crumbs.Enqueue(DateTime.Now.ToString("HH:mm:ss") + " " + json);
            while (_crumbs.Count > 3)
            {
                _crumbs.Dequeue();
            }
            return true;
        }
        if (type == "app.longTask")
        {
            _voice?.Say("warn", "dev: the page ran a long task: " + json);
            var (ms, what) = LongTaskOf(json);
            // The report is given the task's length plus 1500 ms, in the way app.slow below passes
            // its window plus 500.
            _profiler?.Report($"a {ms:N0} ms {what}", ms + 1500);
            return false;
        }
        if (type == "app.slow")
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Missing fields fall back to a 10000 ms window, a count of 0, zero times and "?"
                // for where.
                var windowMs = root.TryGetProperty("windowMs", out var w) ? w.GetDouble() : 10000;
                var text = $"{(root.TryGetProperty("count", out var c) ? c.GetInt32() : 0)} slow tasks in {windowMs / 1000.0:0} s, {(root.TryGetProperty("totalMs", out var total) ? total.GetDouble() : 0):N0} ms in all, the worst {(root.TryGetProperty("worstMs", out var worst) ? worst.GetDouble() : 0):N0} ms, on {(root.TryGetProperty("where", out var where) ? where.ToString() : "?")}";
                _voice?.Say("info", "dev: the page lagged: " + text);
                _profiler?.Report(text, windowMs + 500);
            }
            catch (JsonException ex)
            {
                _voice?.Say("warn", "dev: app.slow could not be read: " + ex.Message);
            }
            return true;
        }
        // Only messages not handled above count here, so beats and crumbs never hide what the page
        // sent before a gap.
        _lastPageMsg = type;
        _lastPageMsgAt = now;
        return false;
    }

    private void CheckPageBeat()
    {
        // No check runs before the first beat, without a page, or while the window is hidden or
        // minimized.
        if (_lastBeat == 0 || Web == null || !IsVisible || WindowState == WindowState.Minimized)
        {
            return;
        }
        var now = Environment.TickCount64;
        var gap = now - _lastBeat;
        // The stall is flagged once, when the gap passes 5000 ms, and it stays until the next beat
        // clears it. For example, a last beat at 10000 and now at 16200 gives a gap of 6.2 s.
        if (gap > 5000 && !_beatStalled)
        {
            _beatStalled = true;
            _voice?.Say("warn", $"dev: the page has stopped beating: the last beat was {gap / 1000.0:0.0} s ago and the last message from the page was {(_lastPageMsg.Length > 0 ? _lastPageMsg : "none")} ({(now - _lastPageMsgAt) / 1000.0:0.0} s ago). If it stays like this the window will be built again."
                + (_crumbs.Count > 0 ? " The last clicks: " + string.Join(" | ", _crumbs) : ""));
            _profiler?.Stalled(gap);
        }
        // The profiler is ticked on every check that gets past the guard, stalled or not.
        _profiler?.Tick();
    }

    /// <summary>
    /// Defaults to 1000 ms and "task". It names the handler only when "what" is "handler" and
    /// "msgType" is present. JSON that can't be parsed gives (1000, "task").
    /// </summary>
    private static (double, string) LongTaskOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var ms = root.TryGetProperty("ms", out var m) ? m.GetDouble() : 1000;
            var what = root.TryGetProperty("what", out var w) && w.GetString() == "handler" && root.TryGetProperty("msgType", out var t)
                ? "handler for " + t.GetString()
                : "task";
            return (ms, what);
        }
        catch (JsonException)
        {
            return (1000, "task");
        }
    }

    private void ClosePage()
    {
        // The health state is reset even when there is no page, so an old `_lastBeat` can't start
        // a stall check on the next page.
        _lastBeat = 0;
        _beatStalled = false;
        _crumbs.Clear();
        _profiler = null;
        _profiled = null;
        DropNext();
        var web = Web;
        if (web == null)
        {
            return;
        }
        // Web is cleared before the teardown, so CheckPageBeat and other users of Web see no page
        // from here on.
        Web = null;
        _inviteReady = false;
        PageGone();
        Detach(web);
        Host.Children.Remove(web);
        try
        {
            // An InvalidOperationException from Dispose is swallowed, because the control has
            // already been detached and removed.
            web.Dispose();
        }
        catch (InvalidOperationException)
        {
        }
    }

    // Whatever was waiting on the page stops waiting.
    private void PageGone()
    {
        // Cancels the captures and waits tied to the page. `_av`, `_triggers`, `_widgets` and
        // `_health` may be null and are then skipped.
        _voice.CancelCaptures();
        _overlay.CancelCapture();
        _speech.PageGone();
        _av?.PageGone();
        _cardsKey.PageGone();
        _triggers?.CancelKeyCapture();
        _widgets?.CancelSetCapture();
        _sim.WantNavaids(false);
        _health?.PageGone();
    }

    // Only the editing entries, and only over text or a selection.
    private void OnContextMenu(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        var target = e.ContextMenuTarget;
        // With no editable target and no selection, marking the event handled shows no menu at
        // all.
        if (!target.IsEditable && !target.HasSelection)
        {
            e.Handled = true;
            return;
        }
        var items = e.MenuItems;
        // The first pass, run backwards so removals don't shift what is left to visit, keeps
        // separators and only the entries named in MenuKeeps.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Kind != CoreWebView2ContextMenuItemKind.Separator && !MenuKeeps.Contains(items[i].Name))
            {
                items.RemoveAt(i);
            }
        }
        // The second pass drops separators at either end or right after another separator. For
        // example, [sep, Copy, sep, sep, Paste, sep] becomes [Copy, sep, Paste].
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Kind == CoreWebView2ContextMenuItemKind.Separator
                && (i == 0 || i == items.Count - 1 || items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator))
            {
                items.RemoveAt(i);
            }
        }
        // When nothing is left, marking the event handled keeps an empty menu from showing.
        if (items.Count == 0)
        {
            e.Handled = true;
        }
    }

    private void OnPageFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // The warning is spoken for every failure kind, but RecoverPage runs only for the four
        // exit and unresponsive kinds.
        _voice?.Say("warn", $"app: the window's page failed ({e.ProcessFailedKind}, {e.Reason}, exit {e.ExitCode}): building it again");
        if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
            or CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
        {
            RecoverPage();
        }
    }
}
