using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Media;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Web = Microsoft.Web.WebView2.Wpf;
using VoiceLink.Config;
using VoiceLink.Speech;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Sim;

namespace ZensaVio.App;

public partial class MainWindow
{
    /// <summary>Apply the app.settings a page sent in. A key that is missing or holds a value
    /// of the wrong kind leaves its setting as it was.</summary>
    private void ApplyAppSettings(JsonElement s)
    {
        // Only a JSON true or false counts; a number, string or null gives null, so that setting
        // is left as it was.
        bool? B(string key) => s.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;
        string? S(string key) => s.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

        if (B("closeToTray") is { } a) _app.CloseToTray = a;
        if (B("startMinimised") is { } b) _app.StartMinimised = b;
        if (B("obsBarScreen") is { } c) _app.ObsBarScreen = c;
        if (B("obsCardsScreen") is { } d) _app.ObsCardsScreen = d;
        if (B("landingPopup") is { } e) _app.LandingPopup = e;
        if (B("landingOthers") is { } f) _app.LandingOthers = f;
        if (B("landingBelowOverlay") is { } h) _app.LandingBelowOverlay = h;
        if (B("startOverlaysHidden") is { } hh) _app.StartOverlaysHidden = hh;
        if (B("discordStatus") is { } di) _app.DiscordStatus = di;
        if (B("shareLandings") is { } i)
        {
            _app.ShareLandings = i;
            // the ONE switch now: an old setting that shared only some legs is set back
            _app.ShareLandingsByChallenge = false;
        }
        if (B("recordEveryFlight") is { } rf) _app.RecordEveryFlight = rf;
        if (B("planPage") is { } rpp) _app.PlanPage = rpp;
        if (B("simStartOptionsOn") is { } sso) _app.SimStartOptionsOn = sso;
        // Start options are cut to their first 300 characters before they are stored.
        if (S("simStartOptions") is { } sst) _app.SimStartOptions = sst.Length > 300 ? sst[..300] : sst;
        // The debrief gets the new value at once, so the flight in progress follows the switch
        // without a restart.
        if (B("passportDepartures") is { } p) { _app.PassportDepartures = p; _debrief.PassportDepartures = p; }
        if (B("pauseAtDescent") is { } q) _app.PauseAtDescent = q;
        if (B("pauseHoldLine") is { } pl) _app.PauseHoldLine = pl;
        // The stored value changes even when there is no deck yet; a live deck is switched as
        // well.
        if (B("deckOn") is { } deck) { _app.DeckOn = deck; if (_deck != null) _deck.Enabled = deck; }
        if (B("mapHoverHeading") is { } mh) _app.MapHoverHeading = mh;
        if (B("challengePopups") is { } q2) _app.ChallengePopups = q2;
        if (B("challengeLegPopups") is { } q3) _app.ChallengeLegPopups = q3;
        if (B("groupArrivals") is { } q4) _app.GroupArrivals = q4;
        if (B("challengeCountedLine") is { } q5) _app.ChallengeCountedLine = q5;
        // Any true or false here marks the question as answered, even when the value is the same
        // as before.
        if (B("matchLeaderTime") is { } tm) { _app.MatchLeaderTime = tm; _timeAnswered = true; }
        // Only these four words are taken; any other text leaves the setting unchanged.
        if (S("spacingHow") is { } pt && pt is "both" or "spoken" or "shown" or "none")
            _app.SpacingHow = S("spacingHow")!;
        // The group's own ranking is switched along with the stored setting, so both always use
        // the same measure.
        if (S("landingBestBy") is { } ls2 && ls2 is "score" or "fpm")
        {
            _app.LandingBestBy = S("landingBestBy")!;
            _group.BestBy = _app.LandingBestBy;
        }
        // The overlay is redrawn only when the place is one it knows.
        if (S("landingPlace") is { } p2 && Overlay.OverlayMath.Places.Contains(p2))
        {
            _app.LandingPlace = p2;
            _overlay.ApplyLandingLook();
        }
        if (S("warningPlace") is { } p3 && Overlay.OverlayMath.Places.Contains(p3)) _app.WarningPlace = p3;
        // The value must be a whole number that fits an int and is one of the offered choices, so
        // 3.5 or 7 (when 7 is not offered) changes nothing.
        if (s.TryGetProperty("landingSeconds", out var sec) && sec.ValueKind == JsonValueKind.Number
            && sec.TryGetInt32(out var secs) && AppSettings.LandingSecondsChoices.Contains(secs)) _app.LandingSeconds = secs;
        if (s.TryGetProperty("landingOthersMinAir", out var oma) && oma.ValueKind == JsonValueKind.Number
            && oma.TryGetInt32(out var omaSecs) && AppSettings.LandingMinAirChoices.Contains(omaSecs)) _app.LandingOthersMinAir = omaSecs;
        if (S("landingSize") is { } lsz && AppSettings.LandingSizes.Contains(lsz))
        {
            _app.LandingSize = lsz;
            _overlay.ApplyLandingLook();
        }
        if (B("landingShowScore") is { } spz) { _app.LandingShowScore = spz; _overlay.ApplyLandingLook(); }
        if (B("landingShowMyName") is { } smn) { _app.LandingShowMyName = smn; _overlay.ApplyLandingLook(); }
        if (S("padInk") is { } pi && AppSettings.PadInks.Contains(pi)) _app.PadInk = pi;
        if (S("cardPressure") is { } cp && AppSettings.CardPressures.Contains(cp)) _app.CardPressure = cp;
        if (S("cardWind") is { } cw && AppSettings.CardWinds.Contains(cw)) _app.CardWind = cw;
        if (S("cardTemp") is { } ct && AppSettings.CardTemps.Contains(ct)) _app.CardTemp = ct;
        if (S("cardVisibility") is { } cv && AppSettings.CardVisibilities.Contains(cv)) _app.CardVisibility = cv;
        if (s.TryGetProperty("landingTransparency", out var lt) && lt.ValueKind == JsonValueKind.Number
            && lt.TryGetInt32(out var lpct))
        {
            // Out-of-range numbers are pulled in rather than refused: 150 is stored as 100, and -5
            // as 0.
            _app.LandingTransparency = Math.Clamp(lpct, 0, 100);
            _overlay.ApplyLandingLook();
        }
        // The side-panel layout: keys that are not known are dropped here, and an odd item on
        // a row is dropped on that row, so a bad saved file still gives a whole panel.
        if (s.TryGetProperty("sideLayout", out var lay) && lay.ValueKind == JsonValueKind.Object)
        {
            // The new layout replaces the old one whole, so a row the page did not send is gone
            // after this.
            var layout = new Dictionary<string, string>();
            foreach (var row in lay.EnumerateObject())
            {
                // A row with an unknown name, or one whose value is not a string, is skipped, and
                // the panel keeps its known rows.
                if (!AppSettings.SideKeys.Contains(row.Name) || row.Value.ValueKind != JsonValueKind.String) continue;
                IEnumerable<string> Items()
                {
                    // Each item must be 1 to 16 lowercase ASCII letters or digits. For example, "
                    // map, Map ,x! ,map" keeps "map" once, drops "Map" for its capital and drops
                    // "x!".
                    foreach (var raw in (row.Value.GetString() ?? "").Split(',',
                                 StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        if (raw.Length <= 16 && raw.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9')))
                            yield return raw;
                }
                // each row holds at most 24, and never the same thing twice on it
                layout[row.Name] = string.Join(",", Items().Distinct().Take(24));
            }
            _app.SideLayout = layout;
        }
        // The folds are replaced whole as well. Unknown names and values that are not true or
        // false are left out rather than failing the whole object.
        if (s.TryGetProperty("sideFolds", out var folds) && folds.ValueKind == JsonValueKind.Object)
            _app.SideFolds = folds.EnumerateObject()
                .Where(x => AppSettings.SideKeys.Contains(x.Name) && x.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                .ToDictionary(x => x.Name, x => x.Value.GetBoolean());
        if (B("sideRules") is { } srl) _app.SideRules = srl;
        if (B("sideChecks") is { } sck) _app.SideChecks = sck;
        if (B("sidePicked") is { } spk) _app.SidePicked = spk;
        // Windows is touched only when the wanted state differs from the current one. A failure is
        // spoken, and nothing is stored for it.
        if (B("startWithWindows") is { } boot && boot != StartWithWindows.Enabled)
        {
            var err = StartWithWindows.Set(boot);
            if (err != null) _voice.Say("error", "app: could not change start with Windows: " + err);
        }
        if (S("pilotName") is { } n) _group.SetName(n);
        if (B("devMode") is { } dv)
        {
            // The group client is told only on a real change, so sending the same value again does
            // nothing.
            if (dv != _app.DevMode)
            {
                _app.DevMode = dv;
                _group.SetDevMode(dv);
            }
        }
        // the local server for other apps starts or stops with the switch
        if (B("localApi") is { } la && la != _app.LocalApi)
        {
            _app.LocalApi = la;
            if (la) _api.Start(); else _api.Stop();
        }
        // Save and push come after every key has been applied, so the page sees one consistent
        // set.
        SaveApp();
        PushApp();
    }

    private void ImportWingLink()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Find WingLink's settings - the .storage folder beside WingLink.exe",
            Filter = "WingLink settings (winglink_settings.neustorage)|winglink_settings.neustorage|All files|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;
        // A null result means nothing was imported, so that case is spoken as a warning with a
        // stock message. Any other text is the import's own report, spoken as info.
        var why = Migration.ImportWingLink(dlg.FileName, _app);
        _voice.Say(why == null ? "warn" : "info", "app: " + (why ?? "that file had no WingLink settings in it"));
        // The group client is given the imported name, codes and leader keys, since the import may
        // have changed them.
        _group.Restore(_app.PilotName, _app.RecentCodes, _app.CreatorGroupCode, _app.FollowTarget, _app.LeaderKeys);
        SaveApp();
        PushApp();
        Post("overlay.state", _overlay.State());
        Interlocked.Exchange(ref _groupDirty, 1);    // the join name, the codes, the leader keys
    }

    /// <summary>Agreed to the current terms: nothing holds ZENSAVIO back any more.</summary>
    private bool TermsOk => _app.TermsAgreed >= 3;

    private void AgreeTerms()
    {
        // This is read before the version is raised; afterwards TermsOk would always be true, and
        // the first-agreement start below would never run.
        bool wasOffline = !TermsOk;
        _app.TermsAgreed = 3;
        // The date is stored in UTC with the invariant culture, so the stored text looks the same
        // on every locale.
        _app.TermsAgreedAt = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        SaveApp();
        _voice.Say("info", $"app: terms: version {3} agreed");
        // Cleared so that place lookups are tried again now that the terms are agreed.
        ZensaVio.Hangar.Places.ServerShut = false;
        _group.SetTerms(_app.TermsAgreed);
        if (wasOffline)
        {
            // the first agreement starts the group client and asks for the places right away
            try { _group.Start(); }
            catch (Exception e) { _voice.Say("error", "app: the group client did not start: " + e.Message); }
            // This runs even when the group client failed to start, so the places still load.
            _hangar.RefreshPlacesNow();
        }
        PushApp();
    }

    private void OpenNotices()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "resources", "THIRD-PARTY-NOTICES.txt");
        if (!File.Exists(file)) { _voice.Say("warn", "app: the licence texts are missing from " + file); return; }
        ShellOpen(file);
    }

    /// <summary>The one door the settings page has back to Windows, and it only opens web
    /// addresses and the settings folder.</summary>
    private void OpenUrl(string url)
    {
        if (url.Length == 0) return;
        // Only http or https addresses, or exactly the settings folder (case ignored), get
        // through; anything else from the page is refused and spoken.
        bool wanted = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                   || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(url, VoiceLink.Config.Settings.Dir, StringComparison.OrdinalIgnoreCase);
        if (!wanted) { _voice.Say("warn", "app: refused to open " + url); return; }
        ShellOpen(url);
    }

    // ----- Launching the sim ----------------------------------------------

    /// <summary>Launch the selected install, through its profile when it has one. A launch that
    /// did not start is shown as a notice.</summary>
    private void LaunchSim(string id)
    {
        // A true result means the profile launched everything itself, so no plain start follows.
        if (_launcher.LaunchWithProfile(id)) return;      // a profile names its own aircraft too
        var r = StartSim(id);
        if (r.Outcome != ZensaVio.Launcher.StartOutcome.Started)
            Post("hangar.notice", new { title = "Launch", text = r.Message,
                tone = r.Outcome == ZensaVio.Launcher.StartOutcome.AlreadyOpen ? "" : "warn" });
    }

    /// <summary>Start the chosen simulator install unless it is already running. Nothing here
    /// waits: it launches, reports and leaves the watch to say whether it came up. Start options
    /// from a profile step ride along; without them and with the pilot's defaults on, the
    /// defaults do.</summary>
    private ZensaVio.Launcher.StartResult StartSim(string id, string? stepOptions = null)
    {
        var installs = _hangar.Service.Installs;
        // An id that matches no install falls back to the first install found.
        var inst = installs.FirstOrDefault(s => s.Id == id) ?? installs.FirstOrDefault();
        if (inst is null) return new(ZensaVio.Launcher.StartOutcome.Missing, "No MSFS was found on this PC.");
        // The running check compares by install name, so a second copy of the same sim is reported
        // as already running.
        if (SimService.RunningSimNow() == inst.Name)
            return new(ZensaVio.Launcher.StartOutcome.AlreadyOpen, $"{inst.Name} is already running.");
        var options = ZensaVio.Hangar.SimInstalls.CleanOptions(stepOptions);
        // Options from a profile step always win. The pilot's defaults are used only when the step
        // gave none and the defaults switch is on.
        if (options.Length == 0 && _app.SimStartOptionsOn)
            options = ZensaVio.Hangar.SimInstalls.CleanOptions(_app.SimStartOptions);
        _voice.Say("info", $"app: launching {inst.Name} through {inst.Source}{(options.Length > 0 ? " with start options " + options : "")}");
        ShellOpen(ZensaVio.Hangar.SimInstalls.LaunchUri(inst, options), ZensaVio.Hangar.SimInstalls.LaunchArgs(inst, options));
        Post("app.launching", new { simId = inst.Id, simName = inst.Name, source = inst.Source });
        WatchLaunch(inst.Name, inst.Source);
        return new(ZensaVio.Launcher.StartOutcome.Started, "");
    }

    /// <summary>Watch for the launched sim to come up. Each launch is a new generation: a newer
    /// launch makes the older waiter stand down instead of queueing behind it.</summary>
    private void WatchLaunch(string name, string source)
    {
        // Each launch takes a new number. The watch checks it after each wait, so only the newest
        // launch reports.
        int run = Interlocked.Increment(ref _launchWatch);
        _ = new LaunchWatch { run = run, Owner = this, name = name, source = source }.WatchAsync();
    }

    // ----- Feedback -------------------------------------------------------

    private async void SendFeedback(string text, bool withLog, string from, string to)
    {
        // An app that has not been agreed to has nothing to send feedback TO: the post does not
        // leave the PC.
        if (!TermsOk)
        {
            Post("app.feedbackResult", new { ok = false, message = "ZENSAVIO is offline until you agree to the terms, so nothing can be sent." });
            return;
        }
        FeedbackSender.Outcome outcome;
        try
        {
            string? log = null;
            // the date fields' range when there is one, else the last two hours
            if (withLog)
            {
                (DateTime fs, DateTime fe) = FeedbackWindow(from, to, DateTime.Now);
                log = ZensaVio.App.Diagnostics.AppReport.Build(
                    ReportFacts(), _voice.Engine.Snapshot(), _voice.Engine.Review, null, (fs, fe));
            }
            outcome = await _feedback.SendAsync(text, _group.PilotName, VoiceLink.Engine.Version,
                _hangar.Service.ReportId(), log);
        }
        catch (Exception e)
        {
            // Any failure while building the log or sending is recorded and shown to the pilot as
            // a retry message. The page always gets a result.
            ZensaVio.App.Diagnostics.CrashLog.Record("app.feedback", e);
            outcome = new("Something went wrong sending it. Try again.", null);
        }
        Post("app.feedbackResult", new { ok = outcome.Problem == null, message = outcome.Problem ?? "", note = outcome.Note ?? "" });
    }

    /// <summary>The log window behind a feedback report, given the two date fields' text.
    /// A value that does not read as a date is unset, the end is never in the future, a start
    /// that is not before the end falls back to two hours before it, and a range over three
    /// days is clamped to its end's last three days.</summary>
    public static (DateTime from, DateTime to) FeedbackWindow(string? from, string? to, DateTime now)
    {
        // Dates are read with the invariant culture and taken as local time; text that does not
        // parse becomes null.
        DateTime? Local(string? s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t) ? t : null;
        // An end in the future, or one that does not parse, becomes now.
        DateTime end = Local(to) is { } e && e <= now ? e : now;
        // With the end at 12:00 and no start, or a start at or after 12:00, the start becomes
        // 10:00.
        DateTime start = Local(from) is { } f && f < end ? f : end.AddHours(-2);
        // A start five days back is moved up to three days before the end.
        if (end - start > TimeSpan.FromDays(3)) start = end.AddDays(-3);
        // With a start of 10:00 and an end of 12:00, the window returned is 09:45 to 12:15.
        return (start.AddMinutes(-15), end.AddMinutes(15));   // plus the app report's own leeway either side
    }

    // ----- The debrief -----

    /// <summary>The group as the debrief sees it, while there is one. Built at the moment the
    /// flight ends, so it is the group the pilot just flew with, not one fetched later.</summary>
    private ZensaVio.Debrief.RecorderGroup? DebriefGroup()
    {
        var snap = _group.Snapshot();
        // Outside a lobby or flight, or with no code, there is no group to record, and the debrief
        // gets null.
        if (snap.Phase is not ("leaderLobby" or "lobby" or "flight") || string.IsNullOrEmpty(snap.Code)) return null;
        return new ZensaVio.Debrief.RecorderGroup(
            snap.Code, snap.LeaderName ?? "",
            snap.Pilots.Select(q => new ZensaVio.Debrief.PilotLanding { IsYou = q.IsYou, Name = q.Name, Icao = q.Landing?.Icao ?? "", Fpm = q.Landing?.Fpm, G = q.Landing?.G,
                At = DateTime.TryParse(q.Landing?.At, null, DateTimeStyles.RoundtripKind, out var at) ? at : null, Score = q.Landing?.Score, KudosFrom = q.Landing?.KudosFrom?.ToList() }).ToList(),
            _challenge?.Record(), _challenge?.Earlier());
    }

    /// <summary>Send a recognised command to the sim: null when it went, else why it did not.</summary>
    private string? VoiceToSim(Command cmd)
    {
        if (!_sim.Connected) return "ZENSAVIO has no sim link";
        // The aircraft's own control, when its input events are known for the model flying now;
        // the generic sim event below is the fallback. A SimMine command skips the aircraft's board.
        string model = _flownTitle;
        // The aircraft's board is tried only for a command that is not SimMine and names controls,
        // while a model title is known.
        if (!cmd.SimMine && cmd.Aircraft is { Count: > 0 } board && model.Length > 0)
        {
            (string Title, string Communion, Dictionary<string, ulong> Events)? known;
            // The tuple is read under the lock and then used outside it.
            lock (_inputsLock) known = _aircraftInputs;
            if (known is { } hit && hit.Title == model)
            {
                // The board is looked up by the model's second name first and then by its title.
                // The input must be among the model's known events, and the send must succeed;
                // otherwise the generic event below is tried.
                if ((board.TryGetValue(hit.Communion, out var ctrl) || board.TryGetValue(model, out ctrl))
                    && hit.Events.TryGetValue(ctrl.Input, out var eventId)
                    && _sim.SetInputEvent(new(ctrl.Input, eventId), ctrl.Value))
                    return null;
            }
            else
                ListAircraftControls((_, _) => { });          // the question for the next command
        }
        // A failed send reports the sim's own refusal when it gives one.
        return string.IsNullOrWhiteSpace(cmd.SimEvent) ? "it has no sim command for this aircraft yet" :
               (_sim.Send(cmd.SimEvent, cmd.SimValue is { } v ? new[] { v } : Array.Empty<uint>())
                  ? null : (_sim.SendRefusal is { Length: > 0 } f ? f : "ZENSAVIO has no sim link"));
    }

    /// <summary>The current model's input events for the triggers: its title, its second name
    /// and the events once they are known for that model, else no events.</summary>
    private void AircraftControlsForTriggers(Action<string, string, IReadOnlyList<ZensaVio.Sim.SimInputEvent>?> done)
    {
        ListAircraftControls((title, _) =>
        {
            (string Title, string Communion, Dictionary<string, ulong> Events)? known;
            lock (_inputsLock) known = _aircraftInputs;
            if (known is { } hit && hit.Title == title && title.Length > 0)
            {
                done(title, hit.Communion, hit.Events.Select(kv => new ZensaVio.Sim.SimInputEvent(kv.Key, kv.Value)).ToList());
                return;
            }
            done(title, "", null);
        });
    }

    /// <summary>The current model's input event names: from what is known for it when there is
    /// something, else asked of the sim once, with callers that come while the question is out
    /// waiting for the same answer. With no model in flight the answer is empty.</summary>
    private void ListAircraftControls(Action<string, IReadOnlyList<string>?> done)
    {
        // No connection, or not in flight, counts as having no model, and the answer is empty at
        // once.
        string title = _sim.Connected && _sim.InFlight ? _flownTitle : "";
        if (title.Length == 0) { done("", null); return; }
        List<string>? cached = null;
        lock (_inputsLock)
        {
            (string Title, string Communion, Dictionary<string, ulong> Events)? known = _aircraftInputs;
            // Known events for this title are answered from the cache without asking the sim.
            if (known is { } hit && hit.Title == title)
                cached = hit.Events.Keys.ToList();
            else if (_inputWaiters != null)
            {
                // A question is already out, so this caller is added to its list rather than
                // asking again.
                _inputWaiters.Add(done);                   // answered when they arrive
                return;
            }
            else
                _inputWaiters = new() { done };
        }
        // Cached answers are handed over outside the lock, so callbacks never run while it is
        // held.
        if (cached != null) { done(title, cached); return; }
        _sim.ListInputEvents(new AircraftInputs { Owner = this, title = title }.OnInputs);
    }

    /// <summary>A local duration as the result to speak: "6 minutes", "1 hour 5 minutes".</summary>
    private static string SpokenTime(double seconds)
    {
        // Negative seconds count as zero.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        int hours = (int)t.TotalHours;
        // Under an hour, at least one minute is spoken; for example, 20 s gives "1 minutes", and
        // 3900 s gives "1 hour 5 minutes".
        return hours < 1 ? $"{Math.Max(1, t.Minutes)} minutes" : $"{hours} hour{(hours == 1 ? "" : "s")} {t.Minutes} minutes";
    }

    /// <summary>A share code as the group says it: the letters apart.</summary>
    private static string Letters(string code) => string.Join(" ", code.ToCharArray());
}
