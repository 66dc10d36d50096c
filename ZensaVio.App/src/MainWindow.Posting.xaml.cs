using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using ZensaVio.App.Config;
using ZensaVio.App.Diagnostics;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Launcher;
using ZensaVio.Sim;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using VoiceLink;
using VoiceLink.Config;
using Application = System.Windows.Application;
using WinForms = System.Windows.Forms;

namespace ZensaVio.App;

public partial class MainWindow : Window
{
    //Where on the runway the touchdown was, for an airport with a real runway - or null
    //where the airport is not known or has no runway to measure against
    (double x, double y)? RunwaySpot(string icao, double lat, double lon, double hdgTrue)
    {
        // Without an ICAO, a usable true heading, or the debrief facts, there is nothing to
        // measure against, so null comes back at once.
        if (icao.Length == 0 || !double.IsFinite(hdgTrue) || _debriefFacts == null) return null;
        try
        {
            var map = AirportWeather.ForMap(_debriefFacts.EndsFor(icao), lat, lon);
            // Only ends marked Real are passed on, so an airport with none of them leaves Spot
            // nothing to measure against.
            return map == null ? null : ChallengeTracker.Spot(
                map.Where(r => r.Real).Select(r => (r.Lat1, r.Lon1, r.Lat2, r.Lon2)), lat, lon, hdgTrue);
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"group: the touchdown's place on the runway could not be worked out: {icao}: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>The score of the landing just made, or null.</summary>
    int? ScoreNow()
    {
        var r = _debrief?.Recorder.LandingNow();
        // Null when no landing has been recorded yet or no scorer is loaded.
        return r == null || _extras == null ? null : _extras.ScoreOf(r);
    }

    /// <summary>The airport the landing was at, or null.</summary>
    Place NearestAirport(double lat, double lon, double nm)
    {
        try
        {
            var index = _hangar.Service.Index;
            //The fields of the loaded plan are passed along, so a landing at one of them is counted there
            var planned = new[] { _dispatch?.PlanFrom(lat, lon)?.Origin.Icao,
                                  _dispatch?.PlanTo(lat, lon)?.Destination.Icao }.OfType<string>();
            // Without _extras the nearest airport within nm comes from the index alone, and the
            // planned fields are not used.
            var icao = _extras != null ? _extras.AirportAt(lat, lon, nm, planned) : index.Nearest(lat, lon, nm);
            // An ICAO the index cannot place gives null, not a place with no position.
            return icao != null && index.TryPlace(icao, out var lat2, out var lon2)
                ? new Place { Icao = icao, Name = index.Name(icao), Lat = lat2, Lon = lon2 }
                : null;
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"app: the landing airport could not be looked up: {lat:0.###},{lon:0.###}: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    void ShellOpen(string target) => ShellOpen(target, null);

    //The target with its arguments, if any
    void ShellOpen(string target, string args)
    {
        // A null argument list is passed as an empty string; a failure to open is logged and not
        // thrown.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, Arguments = args ?? "" }); }
        catch (Exception e) { _voice.Say("error", $"app: could not open {target}: {e.Message}"); }
    }

    static object LogPayload(LogLine l) => new { at = l.At.ToString("HH:mm:ss"), level = l.Level, text = l.Text };

    void ReplayLog()
    {
        // Only the last 300 log lines are sent, so a long session does not flood a freshly opened
        // page.
        foreach (var l in _voice.Engine.Log.TakeLast(300)) Post("app.log", LogPayload(l));
    }

    //A JavaScript error in the page, written to the log with the top of its stack
    void PageError(string where, string message, string stack)
    {
        // Line breaks in the message are turned to spaces so the message stays on the first line.
        var text = "page: " + Clip(where, 80) + ": " + Clip(message.Replace('\r', ' ').Replace('\n', ' '), 500);
        // Stack lines that repeat the message are dropped, and at most eight frames are kept from
        // the first 1500 characters, so one error stays a short log entry.
        foreach (var f in Clip(stack, 1500).Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                     .Select(l => l.Trim()).Where(l => !l.Contains(message)).Take(8))
            text += Environment.NewLine + "    " + f;
        _voice.Say("error", text);
    }

    //Backup puts everything ZENSAVIO keeps in one file, for moving to a new PC
    void BackupSave()
    {
        try
        {
            string file;
            var d = new SaveFileDialog { FileName = $"ZENSAVIO backup {DateTime.Now:yyyy-MM-dd}.zip", DefaultExt = ".zip", Filter = "Zip file (*.zip)|*.zip", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Title = "Back up everything ZENSAVIO keeps" };
            // A cancelled dialog still answers the page, with ok false and an empty text, so the
            // page can tell a cancel from a failure.
            if (!d.ShowDialog(this).GetValueOrDefault(false)) { Post("app.backupResult", new { ok = false, text = "" }); return; }
            //What is showing on the page is persisted first, so the back-up holds
            //what was on screen rather than what was last saved
            SaveApp();
            file = d.FileName;
            // The zip is written off the UI thread so the window stays responsive; Post can be
            // used from here because it moves itself onto the dispatcher.
            Task.Run(() =>
            {
                try
                {
                    var n = MoveToNewPc.Save(Settings.Dir, file, Engine.Version);
                    _voice.Say("info", $"app: backed up {n} files to {file}");
                    Post("app.backupResult", new { ok = true, text = $"Saved: {n} files, {new FileInfo(file).Length / 1024:#,0} KB. Copy it to the new PC and put it back from there." });
                }
                catch (Exception e) { _voice.Say("error", $"app: the backup could not be saved: {e.GetType().Name}: {e.Message}"); Post("app.backupResult", new { ok = false, text = "It could not be saved: " + e.Message }); }
            });
        }
        catch (Exception e) { _voice.Say("error", $"app: the backup could not be saved: {e.GetType().Name}: {e.Message}"); Post("app.backupResult", new { ok = false, text = "It could not be saved: " + e.Message }); }
    }

    //Picking the backup is all this does: the actual restore waits for the next
    //start, where nothing of ZENSAVIO is holding the files it would overwrite
    void BackupRestore()
    {
        try
        {
            var d = new OpenFileDialog { Filter = "ZENSAVIO backup (*.zip)|*.zip", Title = "Put a ZENSAVIO backup back" };
            if (!d.ShowDialog(this).GetValueOrDefault(false)) { Post("app.backupResult", new { ok = false, text = "" }); return; }
            // A reason from WhyNot stops the restore before anything is staged, and is shown to
            // the pilot as it stands.
            var why = MoveToNewPc.WhyNot(d.FileName);
            if (why != null) { Post("app.backupResult", new { ok = false, text = why }); return; }
            // Staging only records the chosen file; nothing in the settings folder is overwritten
            // here.
            MoveToNewPc.Stage(Settings.Dir, d.FileName);
            _voice.Say("info", "app: " + d.FileName + " will be put back when ZENSAVIO next starts");
            Post("app.backupResult", new { ok = true, restart = true, text = "Ready. Quit ZENSAVIO and open it again: the backup goes in as it starts, after what is here now is backed up." });
        }
        catch (Exception e) { _voice.Say("error", $"app: the backup could not be staged: {e.GetType().Name}: {e.Message}"); Post("app.backupResult", new { ok = false, text = "It could not be read: " + e.Message }); }
    }

    //Save the report: one plain text file with what can be read about the session,
    //to a file the pilot picks
    void ExportReport()
    {
        try
        {
            var dlg = new SaveFileDialog { FileName = AppReport.SuggestedName(), DefaultExt = ".txt", Filter = "Text file (*.txt)|*.txt", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Title = "Save the ZENSAVIO report" };
            if (!dlg.ShowDialog(this).GetValueOrDefault(false)) { Post("app.exported", new { ok = false, text = "", error = "" }); return; }
            File.WriteAllText(dlg.FileName, AppReport.Build(ReportFacts(), _voice.Engine.Snapshot(), _voice.Engine.Review));
            _voice.Say("info", "app: report saved to " + dlg.FileName);
            Post("app.exported", new { ok = true, text = dlg.FileName, error = "" });
        }
        catch (Exception e) { _voice.Say("error", "app: could not save the report: " + e.Message); Post("app.exported", new { ok = false, text = "", error = e.Message }); }
    }

    //Everything the report shows beyond the voice engine, in row order
    List<(string name, string value)> ReportFacts()
    {
        var g = _group.Snapshot();
        var simName = SimService.RunningSim();
        return new List<(string, string)>
        {
            ("sim", _sim.Connected ? $"{_sim.SimVersion}, connected" : simName.Length > 0 ? $"{simName} running, not connected" : "not running"),
            ("relay", string.IsNullOrEmpty(g.ConnText) ? g.Conn : $"{g.Conn} ({g.ConnText})"),
            ("group", !string.IsNullOrEmpty(g.Code) ? $"{g.Code}, {g.Phase}, {(g.IsLeader ? "leading" : "led by " + g.LeaderName)}, {g.Pilots.Count} pilots" : $"none ({g.Phase})"),
            ("overlay", $"{(_overlay.Visible ? "showing" : _overlay.On ? "on, not showing" : "off")}, {_app.OverlayStyle} {_app.OverlaySize}"),
            ("hangar", _hangar.Service.Summary()),
            ("widgets", _widgets.Summary()),
            ("debrief", _debrief.Summary()),
            ("test mode", _app.DevMode ? "ON" : "off"),
            ("webview2", WebViewVersion()),
            ("screens", Screens()),
            //Where the window is now, not the machine's: monitors can differ
            ("scaling", $"{Math.Round(VisualTreeHelper.GetDpi(this).PixelsPerDip * 100)}% where the window is"),
            ("zensavio", Running()),
        };
    }

    string WebViewVersion()
    {
        // The running page's version comes first; without a page the installed runtime is asked,
        // and "not found" stands for neither.
        try { return Web?.CoreWebView2?.Environment.BrowserVersionString ?? CoreWebView2Environment.GetAvailableBrowserVersionString() ?? "not found"; }
        catch (Exception e) { return "could not be read (" + e.GetType().Name + ")"; }
    }

    static string Screens()
    {
        try
        {
            var all = WinForms.Screen.AllScreens;
            // For example, two monitors give "2: 2560x1440 (main), 1920x1080".
            return $"{all.Length}: " + string.Join(", ", all.Select(m => $"{m.Bounds.Width}x{m.Bounds.Height}{(m.Primary ? " (main)" : "")}"));
        }
        catch (Exception e) { return "could not be read (" + e.GetType().Name + ")"; }
    }

    static string Running()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            var up = DateTime.Now - p.StartTime;
            // Hours are whole hours since start and minutes the rest: 26 h 5 min up reads "running
            // 26 h 5 min"; memory is in MB of 1048576 bytes.
            return $"running {(int)up.TotalHours} h {up.Minutes} min, {p.PrivateMemorySize64 / 1048576} MB private";
        }
        catch (Exception e) { return "could not be read (" + e.GetType().Name + ")"; }
    }

    void PostInvite()
    {
        var inv = _invite;
        if (inv == null || !_inviteReady || Web?.CoreWebView2 == null) return;
        // The invite is cleared before it is posted, so it reaches the page once even if this is
        // called again; with the page not ready it stays kept for a later call.
        _invite = null;
        Post("group.invite", new { link = inv });
    }

    void Post(string type, object payload)
    {
        // Post can be called from any thread, so off the UI thread it queues itself onto the
        // dispatcher and returns; everything below then runs on the UI thread only, which is what
        // lets _lastSent be touched without a lock.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Post(type, payload)); return; }
        CoreWebView2 wv;
        // Reading CoreWebView2 throws InvalidOperationException once the browser process behind
        // the page has gone, so that case hands over to RecoverPage rather than posting to a dead
        // control.
        try { wv = Web?.CoreWebView2; }
        catch (InvalidOperationException) { RecoverPage(); return; } //the page died under us
        // No page yet or none now: the message is dropped, not queued, so callers that need it
        // later must send it again.
        if (wv == null) return;
        string json;
        try { json = JsonSerializer.Serialize(new { type, payload }, Json); }
        catch (Exception e) { _voice?.Say("error", $"app: could not send {type}: {e.Message}"); return; }
        // For types in Repeats, an identical JSON body sent under ten seconds ago is skipped; a
        // changed body, or the same one after ten seconds, goes through and restarts the clock.
        // For example, the same state at 0 s and 4 s sends once, and again at 11 s.
        if (Repeats.Contains(type))
        {
            // TickCount64 counts from boot and does not jump with clock changes, so the ten-second
            // window stays right across a time-zone or clock change.
            var now = Environment.TickCount64;
            if (_lastSent.TryGetValue(type, out var last) && last.json == json && now - last.at < 10000) return;
            _lastSent[type] = (json, now);
        }
        DevLog.Message(false, type, json);
        // A post that fails here is let go without a log line, since the page going away mid-send
        // is handled at the next Post through the check above.
        try { wv.PostWebMessageAsJson(json); } catch { }
    }

    void PushApp()
    {
        //A status dot: its state and its text
        static object Dot(string state, string text) => new { state, text };
        object OverlayStatus()
        {
            bool box = _overlay.On, bar = _widgets.OnCount > 0;
            if (!box && !bar) return Dot("off", "None on. Turn an overlay or the Flight bar on in Overlays.");
            var speaks = box && bar ? "the Flight bar and your overlays" : box ? "the Flight bar" : "your overlays";
            if (_overlay.KeyHidden) return Dot("hidden", "all hidden. Click to show them again.");
            if (_overlay.Visible || _widgets.Showing) return Dot("live", "on - " + speaks + ". Click to hide them all.");
            return Dot("dim", "on - " + speaks + ", waiting for the sim or a flight. Click to hide them all.");
        }

        if (Web == null || _voice == null || _group == null) return;
        var state = _voice.Engine.Snapshot();
        var g = _group.Snapshot();
        var simName = SimService.RunningSim();
        var sim = _sim.Connected ? Dot("good", _sim.SimVersion)
                : simName.Length > 0 ? Dot("warn", $"{simName} starting")
                : Dot("off", "Not running");
        object svc = g.Conn == "dev" ? Dot("warn", "Test mode")
                   : g.Conn == "online" ? Dot("good", "Online")
                   : g.Conn == "connecting" ? Dot("warn", "Connecting")
                   : TermsOk ? Dot("bad", "Offline")
                   : Dot("off", "Offline until you agree to the terms");
        object voice = !_voice.Settings.SetUp ? Dot("off", "Not set up")
                     : state.MicOk ? Dot("good", ShortMic(state.Mic))
                     : Dot("bad", "No mic");
        //What the talk key is set to, and whether it is listening
        object speech = state.Listening ? Dot("live", "Listening")
                      : state.Armed ? Dot("good", string.IsNullOrEmpty(state.Ptt) ? "Not set" : state.Ptt)
                      : Dot("off", "Muted");
        object heads = OverlayStatus();
        Post("app.state", new
        {
            version = Engine.Version,
            devBuild = false, staging = false, canTest = true,
            //Which build this is, and where the terms to agree to are
            build = _installTag,
            terms = new { version = 3, agreed = _app.TermsAgreed, at = _app.TermsAgreedAt, terms = ZensaVio.App.Config.Terms.TermsUrl(_app.ServerHost), privacy = ZensaVio.App.Config.Terms.PrivacyUrl(_app.ServerHost) },
            website = _app.SiteBase,
            timeWaiting = _timeWaiting,
            theme = _app.Module, railCollapsed = _app.RailCollapsed,
            intro = new { hidden = _app.IntrosHidden.ToArray(), seen = _introsSeen.ToArray() },
            //Whether the pilot has set ZENSAVIO up yet
            begun = _voice.Begun,
            //Keys that trigger more than one job
            clashes = KeyClash.Find(new[] { ("Push-to-talk", _voice.Settings.Ptt),
                ("the overlay key", _app.OverlayKey),
                ("the other pilots' landing cards key", _app.LandingOthersKey) }.Concat(
                    (_widgets?.SetKeys() ?? Array.Empty<(string, PttKey)>())
                        .Select(k => ("the " + k.Item1 + " set's key", k.Item2))).Concat(
                    _widgets?.MapKeys() ?? Array.Empty<(string, PttKey)>())
                .Concat(new[] { ("the voice mute key", _app.SpeechMuteKey) })
                .Concat((_triggers?.Store.Snapshot().Triggers ?? new List<ZensaVio.Launcher.Trigger>()).Where(t => t.When.Event == "key" && t.When.KeyVk > 0)
                    .Select(t => ("the " + t.Name + " routine's shortcut", new PttKey { Vk = t.When.KeyVk, Mods = t.When.KeyMods.ToList() })))),
            prefs = new { closeToTray = _app.CloseToTray, startMinimised = _app.StartMinimised, obsBarScreen = _app.ObsBarScreen, obsCardsScreen = _app.ObsCardsScreen, accent = _app.Accent, accentInk = _app.AccentInk, startWithWindows = StartWithWindows.Enabled, pilotName = _group.PilotName, devMode = _app.DevMode,
                localApi = _app.LocalApi,
                landingPopup = _app.LandingPopup, landingOthers = _app.LandingOthers, landingBelowOverlay = _app.LandingBelowOverlay, startOverlaysHidden = _app.StartOverlaysHidden,
                discordStatus = _app.DiscordStatus, discordAvailable = DiscordPresence.Available,
                shareLandings = _app.ShareLandings, recordEveryFlight = _app.RecordEveryFlight, planPage = _app.PlanPage,
                simStartOptionsOn = _app.SimStartOptionsOn, simStartOptions = _app.SimStartOptions, passportDepartures = _app.PassportDepartures, pauseAtDescent = _app.PauseAtDescent, pauseHoldLine = _app.PauseHoldLine,
                deckOn = _app.DeckOn, sideLayout = _app.SideLayout, sideFolds = _app.SideFolds,
                sideRules = _app.SideRules, sideChecks = _app.SideChecks, sidePicked = _app.SidePicked,
                mapHoverHeading = _app.MapHoverHeading,
                challengePopups = _app.ChallengePopups, challengeLegPopups = _app.ChallengeLegPopups, groupArrivals = _app.GroupArrivals, challengeCountedLine = _app.ChallengeCountedLine, matchLeaderTime = _app.MatchLeaderTime,
                spacingHow = _app.SpacingHow, landingBestBy = _app.LandingBestBy, landingPlace = _app.LandingPlace, warningPlace = _app.WarningPlace, landingTransparency = _app.LandingTransparency,
                landingSeconds = _app.LandingSeconds, landingOthersMinAir = _app.LandingOthersMinAir, landingSize = _app.LandingSize, landingShowScore = _app.LandingShowScore,
                landingShowMyName = _app.LandingShowMyName,
                standingTabs = _app.StandingTabs, mapShare = _app.MapShare,
                mapShareRoute = _app.MapShareRoute, padInk = _app.PadInk,
                cardPressure = _app.CardPressure, cardWind = _app.CardWind, cardTemp = _app.CardTemp, cardVisibility = _app.CardVisibility },
            status = new
            {
                sim,
                sys = svc,
                voice,
                speech,
                overlay = heads
            },
            migration = _migration,
            restoreProblem = App.RestoreProblem });
        // Migration notes are sent with one state push only and then cleared, so the page shows
        // them once.
        _migration = Array.Empty<string>();
    }

    static string ShortMic(string name)
    {
        //The part of a device name in brackets, where there is one
        var open = name.IndexOf('(');
        var close = name.LastIndexOf(')');
        // Only a bracketed part with both ends in order is taken. For example, "Microphone (USB
        // Audio)" gives "USB Audio", and "Mic (Realtek (R) Audio)" gives "Realtek (R) Audio",
        // since the last ')' is the end; a name with no brackets comes back whole.
        return open >= 0 && close > open ? name[(open + 1)..close] : name;
    }

    void SaveApp()
    {
        try { _app.Save(); }
        catch (Exception e)
        {
            _voice?.Say("error", $"app: could not save zensavio.json: {e.GetType().Name}: {e.Message}");
            if (DateTime.UtcNow - _saveFailToast > TimeSpan.FromMinutes(1))
            {
                //The page is told too, at most once a minute
                _saveFailToast = DateTime.UtcNow;
                Post("app.toast", (new { title = "Settings not saved", desc = "ZENSAVIO couldn't save your settings. Your disk may be full or the file locked, so this change may not last.", state = "warn" }));
            }
        }
    }

    void ShowFromTray()
    {
        ShowActivated = true;
        _inTray = false;
        //The memory trimmer is told the window is showing again
        _trim?.Shown();
        Show();
        // Only a minimised window is restored, and to the state it was saved in, so a maximised
        // window comes back maximised.
        if (WindowState == WindowState.Minimized) WindowState = _app.WindowMaximised ? WindowState.Maximized : WindowState.Normal;
        ShowInTaskbar = true;
        Activate();
        //On top for a moment so it comes to the front, then off again
        Topmost = true;
        Topmost = false;
        // The page is opened after the window is shown, as HideToTray closes it.
        OpenPage();
    }

    /// <summary>Bring the window up on a given view. With the page not up yet, the view waits till it is.</summary>
    void ShowAt(string module, string tab = "")
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => ShowAt(module, tab)); return; }
        // With the page up and the window out of the tray the view is sent straight away;
        // otherwise it is kept in _showAt for when the page is next ready.
        if (_inviteReady && !_inTray) Post("app.show", new { module, tab }); else _showAt = (module, tab);
        ShowFromTray();
    }

    /// <summary>
    /// A Sim health message for the page. A crash or a notice that comes with no page up
    /// is kept (the last eight) and logged; with the window in the tray it is also shown
    /// as a tray notice that opens the window on it.
    /// </summary>
    void PostHealth(string type, object payload)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => PostHealth(type, payload)); return; }
        if ((type == "newCrash" || type == "notice") && !_inviteReady)
        {
            // Only the last eight unseen notices are kept: the oldest goes first when a ninth
            // arrives.
            if (_unseen.Count >= 8) _unseen.RemoveAt(0);
            _unseen.Add((type, payload));
            var text = "";
            // The tray text is read from the payload's "text" property (a finder notice's "notice");
            // a payload without one leaves the text empty, and an empty text means no tray notice,
            // only the log line.
            try { text = JsonSerializer.SerializeToElement(payload, Json).GetProperty(type == "notice" ? "notice" : "text").GetString() ?? ""; }
            catch (Exception e) { Trace.TraceWarning("app: a Sim health notice had no text for the tray: " + e.GetType().Name + ": " + e.Message); };
            _voice?.Say("info", "health: said with no page up, kept for the next one: " + text);
            // A crash notice opens the window on the crashes tab, any other on the finder tab.
            if (_inTray && text.Length > 0) _tray?.Notice("Sim health", text, () => ShowAt("health", type == "newCrash" ? "crashes" : "finder"));
        }
        else Post("health." + type, payload);
    }

    void HideToTray()
    {
        // Placement is saved while the window is still showing, before Hide, so the size and place
        // saved are the ones on screen.
        SavePlacement();
        //Arranging the overlays ends when the window goes to the tray
        if (_widgets.Arranging || _overlay.Arranging)
        {
            _voice.Say("info", "overlays: arranging ended as the window went to the tray");
            ArrangeAll(false);
        }
        Hide();
        ShowInTaskbar = false;
        // The page is closed in the tray and opened again by ShowFromTray; messages posted
        // meanwhile are dropped by Post.
        ClosePage();
        _inTray = true;
        _trim?.InTray();
    }

    void CloseRequested()
    {
        //Before the terms are agreed, closing quits
        if (!TermsOk) { Quit(); return; }
        //In a group flight, or with the setting on, close to the tray instead
        var phase = _group.Snapshot().Phase;
        // Any group phase other than "none" keeps ZENSAVIO running in the tray even with
        // close-to-tray off, so closing the window does not leave a group flight.
        if (_app.CloseToTray || phase != "none")
        {
            if (!_app.CloseToTray) _voice.Say("info", "app: still in a group flight, so ZENSAVIO stays in the tray - Quit is in the tray menu");
            HideToTray();
            //Once, say where it went
            if (!_app.TrayNoticeShown)
            {
                // The flag is saved at once so the tray notice is shown only once, even if
                // ZENSAVIO then quits without saving.
                _app.TrayNoticeShown = true;
                SaveApp();
                _tray?.Notice("ZENSAVIO is still running", "It's in the tray, by the clock (under the ^ if you can't see it). Click its icon to open it again. Quit is in its right-click menu.", ShowFromTray);
            }
        }
        else Quit();
    }

    /// <summary>The newer version the server told of, with its changes - or an empty one when there is none.</summary>
    void PushUpdate()
    {
        var u = _group.Update;
        // With no update known an empty object is sent, so the page can clear any update it was
        // showing.
        Post("app.update", u == null ? (object)new { } : new
        {
            version = u.Version, date = u.Date, url = u.Url, bytes = u.Bytes, test = u.Test,
            changes = u.Changes.Select(c => new { version = c.Version, date = c.Date, items = c.Items }).ToArray()
        });
    }

    /// <summary>The installer asked this copy to close so it can put the new version in place.</summary>
    void CloseForUpdate()
    {
        // Before the voice and group services exist there is nothing to close down in order, so
        // the application is shut down directly.
        if (_voice == null || _group == null) { System.Windows.Application.Current?.Shutdown(); return; }
        _voice.Say("info", "app: the ZENSAVIO installer asked to close so it can put the new version in place");
        // The flag is set before Quit so the quit can tell an installer close from a pilot's.
        _closingForUpdate = true;
        Quit();
    }
}
