/*
 * Carries the traffic between the main window and its WebView2 page. Page messages are parsed,
 * filtered and then routed by the part of their type before the first dot, either to window
 * handlers or to module objects. Page pictures and PDF prints go through the DevTools protocol and
 * WebView2 print settings. A picture first covers the host with a still of the page, switches the
 * print root into its 'shot' look, captures the clip, and switches back before the cover closes.
 * The "app.ready" message pushes the window's whole state again to a freshly loaded page, and
 * small static helpers read message fields, falling back to empty values when a field is missing
 * or has the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ZensaVio.App.Config;
using ZensaVio.App.Diagnostics;
using ZensaVio.App.Modules;
using ZensaVio.App.Services;
using ZensaVio.Group;
using ZensaVio.Sim;

namespace ZensaVio.App;

public partial class MainWindow : Window
{
    /// <summary>A PNG of the page area <paramref name="w"/> by <paramref name="h"/> at
    /// <paramref name="scale"/>, taken with the page in its 'shot' look and a still picture
    /// covering the window meanwhile.</summary>
    private async Task<byte[]> SnapPage(double w, double h, double scale)
    {
        // With no web view, or one not yet initialised, there is no page to capture, so this
        // throws; PrintPageToPdf reports the same case as a returned reason instead.
        CoreWebView2? core = Web?.CoreWebView2;
        if (core == null)
        {
            throw new InvalidOperationException("the ZENSAVIO window is not showing");
        }
        // The still is taken before the class change, so the window shows the normal page while
        // the 'shot' look is on; a null cover only means that look shows briefly.
        Popup? cover = await CoverPage(core);
        try
        {
            // Two frames on purpose: the class change has to be painted before the
            // screenshot below grabs the page.
            await Evaluate(core,
                "document.getElementById('printroot').classList.add('shot');"
                + " new Promise(r => requestAnimationFrame(() => requestAnimationFrame(() => r(1))))");
            // The clip is in page pixels, and scale multiplies the output size, so with scale 2 an
            // 800 by 1200 clip comes back as about a 1600 by 2400 image.
            byte[] png = await Capture(core, new { x = 0, y = 0, width = w, height = h, scale });
            // The same two-frame wait lets the normal look be painted before the cover is lifted
            // in the finally block.
            await Evaluate(core,
                "document.getElementById('printroot').classList.remove('shot');"
                + " new Promise(r => requestAnimationFrame(() => requestAnimationFrame(() => r(1))))");
            return png;
        }
        finally
        {
            // The cover is closed whether the capture worked or threw; a null cover from a failed
            // CoverPage needs nothing.
            if (cover != null)
            {
                cover.IsOpen = false;
            }
        }
    }

    /// <summary>A PNG of <paramref name="core"/>'s page, or of the clip within it, through the
    /// DevTools protocol.</summary>
    private static async Task<byte[]> Capture(CoreWebView2 core, object? clip)
    {
        // Without a clip only the visible surface is taken; with one, captureBeyondViewport lets a
        // clip larger than the window be captured.
        object args = clip == null
            ? new { format = "png", fromSurface = true }
            : new { format = "png", fromSurface = true, captureBeyondViewport = true, clip };
        // The anonymous objects' property names are serialised unchanged, so they must match the
        // protocol's parameter names exactly.
        string text = JsonSerializer.Serialize(args);
        string json = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", text);
        using JsonDocument document = JsonDocument.Parse(json);
        // The image comes back base64-encoded in "data"; a reply with no such field makes
        // GetProperty throw, and a null value decodes to an empty array.
        return Convert.FromBase64String(document.RootElement.GetProperty("data").GetString() ?? "");
    }

    /// <summary>
    /// awaitPromise makes the call finish only once a promise returned by the expression settles,
    /// which is how SnapPage's two-frame waits hold the C# side back; the raw reply is not read by
    /// the callers here.
    /// </summary>
    private static Task<string> Evaluate(CoreWebView2 core, string expression)
    {
        return core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new { expression, awaitPromise = true }));
    }

    /// <summary>Holds a still picture of the page on top of it, for the moment it takes to take a
    /// picture of it. Returns null rather than failing: a screenshot that still comes out will do
    /// on its own.</summary>
    private async Task<Popup?> CoverPage(CoreWebView2 core)
    {
        try
        {
            // No clip, so this is the window's visible surface, matching what the cover has to
            // hide.
            byte[] png = await Capture(core, null);
            var image = new BitmapImage();
            using (var stream = new MemoryStream(png))
            {
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            // Freezing makes the bitmap read-only and usable from any thread.
            image.Freeze();
            // A Popup is a window of its own, so it can sit above native-hosted content such as
            // WebView2 that ordinary WPF elements cannot overlap; it is placed at Host's top-left,
            // and Fill stretches the still to Host's current size even where pixel and layout
            // sizes differ.
            var cover = new Popup
            {
                PlacementTarget = Host,
                Placement = PlacementMode.Relative,
                Width = Host.ActualWidth,
                Height = Host.ActualHeight,
                StaysOpen = true,
                AllowsTransparency = false,
                Child = new System.Windows.Controls.Image { Source = image, Stretch = System.Windows.Media.Stretch.Fill }
            };
            cover.IsOpen = true;
            // One turn of the message loop, so the still has been put on the screen before the
            // page is touched.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // A short extra pause gives the popup window time to reach the screen after the render
            // pass.
            await Task.Delay(40);
            return cover;
        }
        catch (Exception ex)
        {
            // The failure is only logged; the picture still goes ahead without a cover.
            Trace.TraceWarning("app: the page could not be covered for a picture: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>Prints the page to a PDF through WebView2. On success the file at
    /// <paramref name="path"/> is a PDF and null comes back; otherwise the return value says why.</summary>
    private async Task<string?> PrintPageToPdf(string path)
    {
        CoreWebView2? core = Web?.CoreWebView2;
        if (core == null)
        {
            return "the ZENSAVIO window is not showing";
        }
        // Print settings have to come from the web view's own environment.
        CoreWebView2PrintSettings settings = core.Environment.CreatePrintSettings();
        // A4 upright, no margin of its own.
        settings.Orientation = CoreWebView2PrintOrientation.Portrait;
        // Page sizes are in inches: 210 mm / 25.4 ≈ 8.27 and 297 mm / 25.4 ≈ 11.69.
        settings.PageWidth = 8.27;
        settings.PageHeight = 11.69;
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
        // Backgrounds are printed so that coloured panels and fills come out in the PDF.
        settings.ShouldPrintBackgrounds = true;
        // No header or footer from the printer.
        settings.ShouldPrintHeaderAndFooter = false;
        settings.ScaleFactor = 1.0;
        // A false result becomes a reason string, but an exception from PrintToPdfAsync is passed
        // on to the caller.
        return await core.PrintToPdfAsync(path, settings) ? null : "WebView2 could not write the PDF";
    }

    private void StartTray()
    {
        // The tray gets callbacks rather than objects; each lambda reads its field with ! only
        // when invoked, so those fields must be set by the time the tray is used.
        _tray = new Tray
        {
            ShowWindow = ShowFromTray,
            SetArmed = on => _voice!.Engine.SetArmed(on),
            SetOverlay = on => _overlay!.SetOn(on),
            Arrange = () => ArrangeAll(!_widgets!.Arranging && !_overlay!.Arranging),
            OpenUpdate = () => ShowAt("update", ""),
            Quit = Quit,
            SwitchApp = () => SwitchToSibling()
        };
    }

    private void UpdateTray()
    {
        // Nothing is shown until the tray, voice link and overlay all exist.
        if (_tray == null || _voice == null || _overlay == null)
        {
            return;
        }
        VoiceLink.Status s = _voice.Engine.Snapshot();
        string? code = _group?.Snapshot().Code;
        // Group code comes first, then phrase count, then a microphone warning: code "ABC" gives
        // "group ABC"; no code, microphone fine and 42 phrases gives "42 phrases".
        string detail = !string.IsNullOrEmpty(code)
            ? "group " + code
            : s.MicOk ? $"{s.Phrases} phrases" : "no microphone";
        // The tray shows arranging when either the overlay or the widgets are arranging; a missing
        // update version becomes an empty string.
        _tray.Update(s.Armed, _overlay.On, _overlay.Arranging || _widgets!.Arranging, detail, _group?.Update?.Version ?? "");
    }

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement msg;
        try
        {
            msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement;
        }
        catch (Exception ex)
        {
            // An unreadable message is logged and dropped.
            Trace.TraceError("app: a message from the page could not be read: " + ex.GetType().Name + ": " + ex.Message);
            return;
        }
        // A missing or non-string type becomes "", which the dot check below rejects.
        string type = msg.TryGetProperty("type", out JsonElement t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
        // Messages from the standby web view are ignored until it sends "app.ready"; that one
        // promotes it and then falls through, so the ready handling runs for the new page.
        if (_nextWeb is { } next && sender == next.CoreWebView2)
        {
            if (type != "app.ready")
            {
                return;
            }
            PromoteNext();
        }
        // Every readable message is logged before any filtering.
        DevLog.Message(true, type, e.WebMessageAsJson);
        // Messages taken by the dev page stop here and are not routed.
        if (NoteDevPageMessage(type, e.WebMessageAsJson)) return;
        // A type with no dot, or one starting with a dot, is dropped; Route checks again for its
        // own callers.
        if (type.IndexOf('.') <= 0)
        {
            return;
        }
        _lastSent.Clear();
        Route(type, msg);
    }

    private void Route(string type, JsonElement msg)
    {
        // Splits at the first dot only: "voice.set.level" goes to namespace "voice" with name
        // "set.level".
        int i = type.IndexOf('.');
        if (i <= 0)
        {
            return;
        }
        string ns = type.Substring(0, i);
        string name = type.Substring(i + 1);
        try
        {
            // An unknown namespace matches no case and is silently ignored.
            switch (ns)
            {
                case "app":
                    HandleApp(name, msg);
                    break;
                case "voice":
                    // Module fields are dereferenced with !; if one is not yet created, the
                    // exception lands in the catch below like any other handler failure.
                    _voice!.Handle(name, msg);
                    break;
                case "group":
                    HandleGroup(name, msg);
                    break;
                case "overlay":
                    HandleOverlay(name, msg);
                    break;
                case "hangar":
                    _hangar!.Handle(name, msg);
                    break;
                case "dispatch":
                    _dispatch!.Handle(name, msg);
                    break;
                case "debrief":
                    _debrief!.Handle(name, msg);
                    break;
                case "launcher":
                    _launcher!.Handle(name, msg);
                    break;
                case "triggers":
                    _triggers!.Handle(name, msg);
                    break;
                case "widgets":
                    _widgets!.Handle(name, msg);
                    break;
                case "speech":
                    _speech!.Handle(name, msg);
                    break;
                case "cards":
                    _cardsKey!.Handle(name, msg);
                    break;
                case "health":
                    _health!.Handle(name, msg);
                    break;
                case "av":
                    _av!.Handle(name, msg);
                    break;
                case "obs":
                    HandleObs(name, msg);
                    break;
                case "insim":
                    HandleInSim(name, msg);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any handler exception is recorded with the full message type and goes no further, so
            // one bad message does not end message handling.
            CrashLog.Record(type, ex);
        }
    }

    // Whether this copy of the code stands in one of the install folders. Both sides are
    // spelled out as long paths and compared without regard to case.
    public static bool RunsFromInstall()
    {
        try
        {
            string here = InstallPlace.LongPath(AppContext.BaseDirectory);
            return InstallPlace.Folders().Any(f => string.Equals(here, InstallPlace.LongPath(f),
                StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Any failure while resolving the folders counts as not running from an install.
            return false;
        }
    }

    public static string BuildKind()
    {
        // "copy" for code outside every install folder, an empty string otherwise.
        if (!RunsFromInstall())
            return "copy";
        return "";
    }

    private static bool RedirectionGuarded()
    {
        try
        {
            // True only when the call succeeds and bit 0 of the returned flags is set; the last
            // argument is the size of the uint buffer, and any exception gives false.
            return GetProcessMitigationPolicy(System.Diagnostics.Process.GetCurrentProcess().Handle, 16, out uint flags, 4) && (flags & 1) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Never null: a missing field or one of another type reads as "".
    /// </summary>
    private static string Str(JsonElement m, string n) => m.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 read as false.
    /// </summary>
    private static bool Bool(JsonElement m, string n) => m.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Keeps array positions: non-strings become "", so ["a", 3, "b"] gives ["a", "", "b"], unlike
    /// Strings below.
    /// </summary>
    private static List<string> AsSent(JsonElement m, string n)
    {
        if (!m.TryGetProperty(n, out JsonElement v) || v.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }
        return v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "").ToList();
    }

    private static List<string> Strings(JsonElement m, string n)
    {
        if (!m.TryGetProperty(n, out JsonElement v) || v.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }
        // Drops non-strings, trims and uppercases the rest, then drops empties: [" kjfk ", 3, "
        // "] gives ["KJFK"].
        return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim().ToUpperInvariant()).Where(x => x.Length > 0).ToList();
    }

    private static List<AirportFix> Fixes(JsonElement m, string n)
    {
        var r = new List<AirportFix>();
        if (!m.TryGetProperty(n, out JsonElement v) || v.ValueKind != JsonValueKind.Array)
        {
            return r;
        }
        foreach (JsonElement e in v.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string icao = Str(e, "icao");
            // An entry is skipped when it is not an object, has no icao, or its lat or lon is
            // missing or not a number.
            if (icao.Length == 0
                || !e.TryGetProperty("lat", out JsonElement lat) || !e.TryGetProperty("lon", out JsonElement lon)
                || lat.ValueKind != JsonValueKind.Number || lon.ValueKind != JsonValueKind.Number)
            {
                continue;
            }
            double la = lat.GetDouble(), lo = lon.GetDouble();
            // Out-of-range coordinates are skipped rather than clamped: lat 91 drops the whole
            // entry.
            if (la < -90 || la > 90 || lo < -180 || lo > 180)
            {
                continue;
            }
            r.Add(new AirportFix(icao.ToUpperInvariant(), la, lo));
        }
        return r;
    }

    private void HandleApp(string name, JsonElement msg)
    {
        switch (name)
        {
            // A new page holds none of the window's state, so everything it shows is pushed again
            // here.
            case "ready":
                if (_fullScreen) SetFullScreen(false);
                // A fresh page may be asked the leader-time question again.
                _timeAskPosted = false;
                _voice!.PushAll();
                _speech!.Push();
                _cardsKey!.Push();
                ReplayLog();
                PushApp();
                PushUpdate();
                PushChangelog();
                Post("overlay.state", _overlay!.State());
                // The group state is pushed to the new page afresh.
                Interlocked.Exchange(ref _groupDirty, 1);
                _hangar!.PageReady();
                _dispatch!.PageReady();
                _debrief!.PageReady();
                _launcher!.PageReady();
                _triggers!.PageReady();
                _widgets!.PageReady();
                _health!.PageReady();
                _av!.PageReady();
                _finder!.Push();
                _challenge!.PageReady();
                // The page is fresh, so tell it which series is live now.
                if (_group!.SeriesLiveNow is { } live)
                {
                    Post("group.seriesLive", live);
                }
                PushObs();
                // Set just before PostInvite so that call sees the page as ready.
                _inviteReady = true;
                PostInvite();
                foreach (var layout in _layouts.Values)
                {
                    Post("sim.layout", layout);
                }
                // Each unseen health item is posted, then their count, then the list is cleared,
                // so each is delivered once.
                if (_unseen.Count > 0)
                {
                    foreach ((string unseenId, object payload) in _unseen)
                    {
                        Post("health." + unseenId, payload);
                    }
                    Post("health.unseen", new { count = _unseen.Count });
                    _unseen.Clear();
                }
                // The update note goes out once per run, and only when the voice link reports a
                // previous version.
                if (!_updatedSaid && _voice!.UpgradedFrom.Length > 0)
                {
                    _updatedSaid = true;
                    Post("app.updated", new { old = _voice.UpgradedFrom, current = VoiceLink.Engine.Version });
                }
                // A pending show request is cleared first and then posted as a module and tab, so
                // it fires only once.
                if (_showAt is var pending && pending.HasValue)
                {
                    _showAt = null;
                    Post("app.show", new { module = pending.Value.Action, tab = pending.Value.Code });
                }
                PushDeck();
                DeckPageReady();
                break;
            case "module":
                string id = Str(msg, "id");
                // Only the listed ids are saved; an unknown id leaves the saved module unchanged.
                if (id is "home" or "plan" or "wing" or "help" or "fly" or "map" or "groups" or "create" or "hangar"
                    or "health" or "logbook" or "debrief" or "mysim" or "voice" or "dispatch" or "overlays" or "launcher"
                    or "feedback" or "settings" or "av")
                {
                    _app.Module = Str(msg, "id");
                    SaveApp();
                }
                break;
            case "launchSim":
                string simId = Str(msg, "id");
                if (Bool(msg, "apply"))
                {
                    // With "apply", the hangar applies its changes first and the launch runs as
                    // its continuation with the captured simId.
                    _hangar!.ApplyThenLaunch(() => LaunchSim(simId));
                }
                else
                {
                    LaunchSim(simId);
                }
                break;
            case "leaderTime":
                // An answer is taken only when its code matches the non-empty code of the question
                // now asked, so an answer to an earlier question is dropped.
                if (Str(msg, "code") != _timeAskCode || _timeAskCode.Length <= 0)
                {
                    break;
                }
                _app.MatchLeaderTime = Bool(msg, "match");
                _timeAnswered = true;
                SaveApp();
                PushApp();
                _voice!.Say("info", $"group: {(_app.MatchLeaderTime ? "matching" : "not matching")} the leader's time in {_timeAskCode}, as answered");
                break;
            case "rail":
                _app.RailCollapsed = Bool(msg, "collapsed");
                SaveApp();
                break;
            case "drag":
                DragFromPage();
                break;
            case "minimise":
                WindowState = WindowState.Minimized;
                break;
            case "maximise":
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                break;
            case "fullScreen":
                SetFullScreen(Bool(msg, "on"));
                break;
            case "close":
                CloseRequested();
                break;
            case "openUrl":
                OpenUrl(Str(msg, "url"));
                break;
            case "ils":
                // Codes are trimmed, uppercased and must be 3 to 8 characters: " egll" becomes
                // "EGLL".
                string icao = Str(msg, "icao").Trim().ToUpperInvariant();
                if (icao.Length is < 3 or > 8)
                {
                    break;
                }
                // ILS data and airport facts are looked up separately; a cached item is posted at
                // once, and otherwise it is asked from the sim only while connected.
                if (_ils.TryGetValue(icao, out object? cached))
                {
                    Post("sim.ils", cached);
                }
                else if (_sim.Connected)
                {
                    _sim.WantAirportIls(icao);
                }
                if (_facts.TryGetValue(icao, out object? cachedFacts))
                {
                    Post("sim.facts", cachedFacts);
                }
                else if (_sim.Connected)
                {
                    _sim.WantAirportFacts(icao);
                }
                break;
            case "openNotices":
                OpenNotices();
                break;
            case "termsAgree":
                AgreeTerms();
                break;
            case "quit":
                _voice!.Say("info", "app: Quit pressed in the window");
                Quit();
                break;
            case "switchApp":
                _voice!.Say("info", "app: Switch pressed in the window");
                SwitchToSibling();
                break;
            case "termsDecline":
                _voice!.Say("info", "app: terms: not agreed, so ZENSAVIO closes");
                Quit();
                break;
            case "airportNames":
                var index = _hangar!.Service.Index;
                var names = new Dictionary<string, string>(StringComparer.Ordinal);
                if (msg.TryGetProperty("codes", out JsonElement codes) && codes.ValueKind == JsonValueKind.Array)
                {
                    // At most the first 20 entries are read, whatever the array length.
                    foreach (JsonElement it in codes.EnumerateArray().Take(20))
                    {
                        if (it.ValueKind != JsonValueKind.String)
                        {
                            continue;
                        }
                        string code = it.GetString()!;
                        if (code.Length is < 3 or > 8)
                        {
                            continue;
                        }
                        code = code.ToUpperInvariant();
                        // An unknown code maps to ""; a known one maps to its name, or to the code
                        // itself when the name is empty; "kjfk" and "KJFK" share one key, and the
                        // later one wins.
                        names[code] = !index.TryPlace(code, out _, out _) ? "" : index.Name(code) is { Length: > 0 } then ? then : code;
                    }
                }
                Post("app.airportNames", new { names });
                break;
            case "atAirport":
                string near = (Str(msg, "code") ?? "").Trim().ToUpperInvariant();
                bool airborne = _sim.Connected && _sim.InFlight;
                double? distance = null;
                // A distance is given only for a valid code while connected and in flight, with a
                // known last position and the code in the index; otherwise it stays null.
                if (near.Length is >= 3 and <= 8 && airborne && _sim.Last is { } here && _hangar!.Service.Index.TryPlace(near, out double nlat, out double nlon))
                {
                    // Rounded to a tenth of a nautical mile, e.g. 12.347 becomes 12.3.
                    distance = Math.Round(ZensaVio.Dispatch.AirportWeather.Nm(here.Lat, here.Lon, nlat, nlon), 1);
                }
                // "installed" is true when RunningSim returns a non-empty string.
                Post("app.atAirport", new { code = near, installed = SimService.RunningSim().Length > 0, connected = _sim.Connected, airborne, distanceNm = distance });
                break;
            case "settings":
                // A message with no settings object is ignored.
                if (!msg.TryGetProperty("settings", out JsonElement s))
                {
                    break;
                }
                ApplyAppSettings(s);
                break;
            case "setAccent":
                SetAccent(Str(msg, "hex"), Str(msg, "ink"));
                break;
            case "importWingLink":
                ImportWingLink();
                break;
            case "exportReport":
                ExportReport();
                break;
            case "backupSave":
                BackupSave();
                break;
            case "backupRestore":
                BackupRestore();
                break;
            case "pageError":
                PageError(Str(msg, "where"), Str(msg, "message"), Str(msg, "stack"));
                break;
            case "feedback":
                SendFeedback(Str(msg, "text"), Bool(msg, "log"), Str(msg, "from"), Str(msg, "to"));
                break;
            case "intro":
                string iid = Str(msg, "id");
                // Only known intro ids count; any other id changes nothing.
                if (iid == null || !IntroModules.Contains(iid))
                {
                    break;
                }
                _introsSeen.Add(iid);
                // Remove before add keeps the hidden list free of duplicates; with no boolean
                // "hide", the intro is only marked seen for this run and nothing is saved.
                if (msg.TryGetProperty("hide", out JsonElement hide) && hide.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    _app.IntrosHidden.Remove(iid);
                    if (hide.ValueKind == JsonValueKind.True)
                    {
                        _app.IntrosHidden.Add(iid);
                    }
                    SaveApp();
                }
                break;
            case "navaids":
                bool on = Bool(msg, "on");
                _sim.WantNavaids(on);
                if (on)
                {
                    // Navaids already known are posted straight away, instead of waiting for fresh
                    // ones.
                    PostNavaids(_sim.KnownNavaids);
                }
                break;
            case "introsReset":
                // Clears both the saved hidden list and this run's seen list, so every intro can
                // show again.
                _app.IntrosHidden.Clear();
                _introsSeen.Clear();
                SaveApp();
                PushApp();
                break;
        }
    }
}
