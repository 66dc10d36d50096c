using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using ZensaVio.Debrief;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using ZensaVio.Group;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Launcher;
using ZensaVio.Shared;
using VoiceLink.Input;
using VoiceLink.Ptt;

namespace ZensaVio.App;

public partial class MainWindow : Window
{
    /// <summary>Feeds the card in the sim's screens while MSFS 2024 runs, and pushes its state
    /// to the open page when it changed or has not been pushed for a while.</summary>
    void InSimUiTick(bool pageOpen)
    {
        if (_insimUi is null) return;
        if (_app.InSimUiOn && _health!.Allowed && _sim.Connected && SimService.RunningSimsNow().Contains("2024"))
        {
            // Airports are rebuilt at most every 2 minutes, since this reads the whole logbook and
            // the hangar.
            if (DateTime.UtcNow - _uiAptsAt > TimeSpan.FromMinutes(2))
            {
                _uiAptsAt = DateTime.UtcNow;
                _uiApts = UiAirports();
            }
            // Club pages are asked for at most every 15 minutes. Their answers arrive through
            // NoteUiClub.
            if (DateTime.UtcNow - _uiClubsAskedAt > TimeSpan.FromMinutes(15))
            {
                _uiClubsAskedAt = DateTime.UtcNow;
                AskUiClubs();
            }
            _insimUi.Tick(new UiFeed(UiPlanNow(), UiClubFlights(), _app.StandingTabs.Count > 0, _uiApts), true);
        }
        else
        {
            // It still ticks with no plan and no club flights so the card empties, but it keeps
            // the last airports.
            _insimUi.Tick(new UiFeed(null, Array.Empty<UiClubFlight>(), false, _uiApts), false);
        }
        // It pushes on change, or at least every 10 seconds while the page is open.
        if (pageOpen && (_insimUi.Dirty || DateTime.UtcNow - _uiPushedAt > TimeSpan.FromSeconds(10)))
            PushInSimUi();
    }

    /// <summary>Sends the in-sim card's state to the page.</summary>
    void PushInSimUi()
    {
        if (_insimUi is null || _hangar?.Service is not { } hangar) return;
        _uiPushedAt = DateTime.UtcNow;
        var running = SimService.RunningSimsNow().Contains("2024");
        // Waiting is reported only while MSFS 2024 is running.
        Post("insim.uiState", _insimUi.State(_app.InSimUiOn, InSimUi.Linked(hangar.Installs), running, running && InSimUi.Waiting()));
    }

    /// <summary>The page's messages about the in-sim card.</summary>
    void HandleInSimUi(string name, JsonElement msg)
    {
        if (_insimUi is null) return;
        switch (name)
        {
            case "uiHello":
                PushInSimUi();
                break;
            case "uiOn":
                // Anything but a JSON true turns the card off.
                _app.InSimUiOn = msg.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;
                SaveApp();
                UiSay("info", $"ZENSAVIO's card in the sim's screens turned {(_app.InSimUiOn ? "on" : "off")}; the link follows the next time MSFS 2024 is closed");
                InSimUiPlace();
                PushInSimUi();
                break;
            case "uiApply":
                // An empty reason means Apply succeeded. Any text is shown as the failure message.
                var why = !_sim.Connected || !SimService.RunningSimsNow().Contains("2024")
                    ? "Start MSFS 2024 first, then open its world map."
                    : !InSimUi.Linked(_hangar!.Service.Installs)
                        ? "ZENSAVIO's card isn't in the sim yet: close MSFS 2024 so ZENSAVIO can put it in, then start it again."
                        : _insimUi.Apply(UiPlanNow());
                Post("insim.uiApplied", new
                {
                    ok = why.Length == 0,
                    message = why.Length == 0 ? "Sent. Open the sim's world map: ZENSAVIO's card sets the departure and arrival there." : why,
                });
                break;
        }
    }

    /// <summary>The dispatched flight for the card, named after the group flight when it flies the same route.</summary>
    UiPlan? UiPlanNow()
    {
        if (_dispatch?.SimPlan() is not { } plan) return null;
        var gs = _group!.Snapshot();
        // A group plan with fewer than two points never renames the flight. Otherwise its first
        // and last points must match the dispatch's departure and arrival, ignoring case.
        if (gs.Code.Length > 0 && gs.FlightPlan.Count >= 2
            && string.Equals(gs.FlightPlan[0], plan.From, StringComparison.OrdinalIgnoreCase)
            && string.Equals(gs.FlightPlan[^1], plan.To, StringComparison.OrdinalIgnoreCase))
            return plan with { Source = $"group flight {gs.Code}" };
        return plan;
    }

    /// <summary>The airports the card knows: landings and best rate from the logbook, the
    /// handcrafted ones and the add-on scenery ones.</summary>
    IReadOnlyDictionary<string, UiAirport> UiAirports()
    {
        var flown = new Dictionary<string, (int Landings, int BestFpm)>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in _debrief!.Book.Rows())
        {
            // Sample flights, flights without a landing, and arrivals that aren't airport codes
            // add nothing.
            if (f.Sample || !f.Landed || !AirportCode.Is(f.To)) continue;
            var fpm = f.Fpm is { } v ? (int)Math.Round(Math.Abs(v)) : 0;
            var had = flown.GetValueOrDefault(f.To);
            // A rate of 0 means none was recorded and never becomes the best. For example,
            // landings at 180 and then 120 fpm leave a best of 120, and a later 0 leaves it at
            // 120.
            flown[f.To] = (had.Landings + 1, fpm > 0 && (had.BestFpm == 0 || fpm < had.BestFpm) ? fpm : had.BestFpm);
        }
        var crafted = _hangar!.Service.Handcrafted();
        var scenery = _hangar.Service.SceneryAirportsOn();
        var apts = new Dictionary<string, UiAirport>(StringComparer.OrdinalIgnoreCase);
        // One entry per airport from any source, regardless of case. A missing logbook entry gives
        // 0 landings and a best of 0.
        foreach (var icao in flown.Keys.Concat(crafted.Keys).Concat(scenery.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var n = flown.GetValueOrDefault(icao);
            // Keys are stored upper-case, so the card sees one spelling per airport.
            apts[icao.ToUpperInvariant()] = new UiAirport(n.Landings, n.BestFpm,
                crafted.TryGetValue(icao, out var h) ? h.Confidence : 0,
                scenery.TryGetValue(icao, out var sceneryOn) ? sceneryOn ? 1 : 2 : 0);
        }
        return apts;
    }

    /// <summary>Notes a club's standing page: its live flights and those planned from an hour
    /// ago to two days ahead.</summary>
    void NoteUiClub(string raw)
    {
        static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        static List<string> Route(JsonElement e) =>
            e.TryGetProperty("route", out var r) && r.ValueKind == JsonValueKind.Array
                ? r.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()!.ToUpperInvariant()).Take(12).ToList()
                : new List<string>();

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "standing_page"
                || !root.TryGetProperty("page", out var page) || page.ValueKind != JsonValueKind.Object) return;
            var code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            if (code.Length == 0) return;
            var club = Str(page, "name");
            var flights = new List<UiClubFlight>();
            if (page.TryGetProperty("live", out var live) && live.ValueKind == JsonValueKind.Array)
            {
                foreach (var l in live.EnumerateArray())
                    flights.Add(new UiClubFlight(Str(l, "code"), club, "", Route(l), Str(l, "leader"),
                        l.TryGetProperty("pilots", out var p) && p.TryGetInt32(out var n) ? n : 0, true));
            }
            if (page.TryGetProperty("planned", out var planned) && planned.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in planned.EnumerateArray())
                {
                    // An entry whose time doesn't parse is skipped and doesn't fail the page.
                    if (!DateTime.TryParse(Str(r, "at"), null, DateTimeStyles.RoundtripKind, out var at)) continue;
                    var t = at.ToUniversalTime();
                    // Only planned flights from one hour ago to 48 hours ahead are kept. For
                    // example, one that started 90 minutes ago is dropped.
                    if (t < DateTime.UtcNow.AddHours(-1) || t > DateTime.UtcNow.AddHours(48)) continue;
                    flights.Add(new UiClubFlight(code, Str(r, "name"), t.ToString("o"), Route(r), "", 0, false));
                }
            }
            // Each page replaces that club's whole list and its noted time. The lock is shared
            // with UiClubFlights.
            lock (_uiClubs) _uiClubs[code] = (DateTime.UtcNow, flights);
        }
        catch (JsonException) { }
    }

    /// <summary>The clubs' flights noted within the hour, live ones first, then by time.</summary>
    List<UiClubFlight> UiClubFlights()
    {
        lock (_uiClubs)
            return _uiClubs.Values
                .Where(v => DateTime.UtcNow - v.Item1 < TimeSpan.FromHours(1))
                .SelectMany(v => v.Item2)
                .OrderBy(f => f.Live ? 0 : 1)
                .ThenBy(f => f.At, StringComparer.Ordinal)
                .Take(20)
                .ToList();
    }

    /// <summary>Asks for the standing pages of the clubs that have a tab.</summary>
    void AskUiClubs()
    {
        // Only three-character tab keys are asked for, at most 8 per round.
        foreach (var code in _app.StandingTabs.Keys.Where(k => k.Length == 3).Take(8))
            _group!.StandingAsk(new Dictionary<string, object> { ["type"] = "standing_page", ["code"] = code });
    }

    void StartPowerWatch()
    {
        if (_powerWatching) return;
        try
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            SystemEvents.SessionSwitch += OnSessionSwitch;
            // This is set only after both handlers are attached. If one fails, it stays false and
            // the next call tries again.
            _powerWatching = true;
        }
        catch (Exception e) { Trace.TraceWarning($"app: Windows' sleep and lock notices are not available: {e.GetType().Name}: {e.Message}"); }
    }

    void StopPowerWatch()
    {
        if (!_powerWatching) return;
        // This is cleared before detaching, so a repeated stop does nothing even if detaching
        // throws.
        _powerWatching = false;
        try
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
        }
        catch (Exception e) { Trace.TraceWarning($"app: stopping the sleep and lock notices: {e.GetType().Name}: {e.Message}"); }
    }

    void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode is not (PowerModes.Resume or PowerModes.Suspend)) return;
        var resume = e.Mode == PowerModes.Resume;
        // SystemEvents raises its events on its own thread, so the work moves onto the window's
        // dispatcher.
        try { Dispatcher.BeginInvoke(new Action(() => PowerChanged(resume))); }
        catch (Exception ex) { Trace.TraceWarning($"app: handling sleep: {ex.GetType().Name}: {ex.Message}"); }
    }

    void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Only lock, unlock and console or remote connect release keys. Other session changes are
        // ignored.
        if (e.Reason is not (SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect
            or SessionSwitchReason.SessionLock or SessionSwitchReason.SessionUnlock)) return;
        var why = e.Reason.ToString();
        try { Dispatcher.BeginInvoke(new Action(() => LetGoOfKeys(why))); }
        catch (Exception ex) { Trace.TraceWarning($"app: handling the session switch: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>Releases every key the app holds, push-to-talk included.</summary>
    void LetGoOfKeys(string why)
    {
        // After shutdown, the hook and voice engine are not touched.
        if (_shutDown) return;
        try { KeySender.ReleaseAll(); }
        catch (Exception e) { Trace.TraceWarning($"app: releasing keys: {e.GetType().Name}: {e.Message}"); }
        KeyboardHook.ResetAllHeld();
        try { _voice?.Engine.ResetHeld(); }
        catch (Exception e) { Trace.TraceWarning($"app: letting go of push-to-talk: {e.GetType().Name}: {e.Message}"); }
        _voice?.Say("info", $"app: keys let go ({why})");
    }

    void PowerChanged(bool resume)
    {
        if (_shutDown) return;
        // Keys are released on both sleep and wake. A key held across sleep would otherwise stay
        // down.
        LetGoOfKeys(resume ? "Windows woke" : "Windows is going to sleep");
        if (!resume) return;
        // On wake the group, microphone and AV are recovered in this order. A microphone failure
        // is logged and does not stop the AV step.
        _group?.WokeFromSleep();
        try { _voice?.Engine.RecoverMic(); }
        catch (Exception e) { Trace.TraceWarning($"app: reopening the microphone: {e.GetType().Name}: {e.Message}"); }
        _av?.WokeFromSleep();
    }

    /// <summary>The wind the sim reported at an airport: only while flying, with a recent
    /// report, no higher than <see cref="SimWindAglFt"/> and within <see cref="SimWindNm"/>
    /// of the airport; null otherwise.</summary>
    (int, int)? SimWindAt(string icao) {
        DateTime now = DateTime.UtcNow;
        if (!_sim.Connected || !_sim.InFlight
            || _simWind is not { } w || _simAt is not { } a
            || now - w.Item3 > TimeSpan.FromSeconds(SimWindAgeS) || now - a.Item4 > TimeSpan.FromSeconds(SimWindAgeS)
            || !double.IsFinite(a.Item3) || a.Item3 > SimWindAglFt) return null;
        if (_hangar?.Service.Index.TryPlace(icao, out var plat, out var plon) != true) return null;
        return Geo.Nm(a.Item1, a.Item2, plat, plon) <= SimWindNm
            ? ((int)Math.Round(w.Item1), (int)Math.Round(w.Item2)) : null;
    }

    /// <summary>
    /// Sends the landing's medal numbers to the group: only for a landed flight, with a medal
    /// airport, while the group's flight is on.
    /// </summary>
    void SendMedalFacts(FlightLog? f)
    {
        try
        {
            // No landing, no medal airport or no extras means nothing is sent.
            if (f?.Landing is null || _extras is null || _medalIcao.Length == 0) return;
            // Only while the group's phase is "flight".
            if (_medalGs is not { Phase: "flight" }) return;
            var geo = _extras.Geometry(f);
            var facts = MedalFacts.FromFlight(f, geo, LandingScore.Compute(f, geo));
            // The medal watch's totals for the whole leg override the debrief's.
            foreach (var (k, v) in _medalWatch.LastLeg()) facts[k] = v;
            _group!.SendMedalFacts(_medalIcao, facts, 1, _app.ShareLandings);
        }
        catch (Exception e) { _voice!.Say("warn", $"group: the medal numbers could not be worked out: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>The group's positions in the medal watch's shape, the leader's name (null when
    /// you lead), and the arrival airport's position (NaN until it is known).</summary>
    private (string? Leader, IReadOnlyList<(string Name, double Lat, double Lon)> Pilots, double Lat, double Lon) MedalGroup() {
        var gs = _medalGs;
        if (gs == null) return (null, Array.Empty<(string, double, double)>(), double.NaN, double.NaN);
        // Only pilots still reporting and moving faster than taxiing.
        var pilots = gs.Traffic.Where(t => !t.Stale && t.Spd > 50)
            .Select(t => (t.Name, t.Lat, t.Lon)).ToList();
        double alat = double.NaN, alon = double.NaN;
        // The arrival stays NaN when the plan is empty or its last point has no resolved position
        // with at least two numbers.
        if (gs.FlightPlan.Count > 0
            && gs.Resolved.TryGetValue(gs.FlightPlan[^1], out var ap) && ap.Length >= 2) { alat = ap[0]; alon = ap[1]; }
        // Null leader when you lead.
        return (gs.IsLeader ? null : gs.LeaderName, pilots, alat, alon);
    }

    /// <summary>
    /// Turns the medal watch on while the group's flight is flown, and when the group's boards
    /// change rebuilds the medals, notes yours for the debrief and offers them to the open tab.
    /// </summary>
    void MedalTick(GroupState gs, bool open)
    {
        _medalGs = gs;
        var want = gs.Phase == "flight" && _sim.Connected && _sim.InFlight;
        // Written with Volatile so a reader on another thread sees the current on/off value.
        Volatile.Write(ref _medalsOn, want ? 1 : 0);
        // Asking for no values under the "medals" name withdraws this request when the watch is
        // off.
        _sim.WantInstruments("medals", want
            ? SimValues.Flight
            : SimValues.None);
        // A new group code (including empty) clears the watch and the fingerprint, so the next
        // flight's first boards are always rebuilt.
        if (gs.Code != _medalCode)
        {
            // A flight (or the group behind it) has gone: its runner and its memory go with it.
            _medalWatch.Reset();
            _medalKey = "";
            _medalCode = gs.Code;
        }
        if (gs.Code.Length == 0) return;
        // The fingerprint covers the medal revision, and for each airport its score count, waiting
        // count and each row's name, rate, score and kudos count, plus the pilot facts count. The
        // boards are rebuilt only when one of these changes, so a tick with identical boards posts
        // nothing.
        var key = $"{gs.MedalRev}|{string.Join(",", gs.Airports.Select(a => $"{a.Icao}:{a.ByScore.Count}:{a.Waiting.Count}:{string.Join("/", a.ByScore.Select(r => $"{r.Name}{r.Fpm}{r.Score}{r.KudosFrom?.Count ?? 0}"))}"))}|{gs.PilotFacts.Count}";
        if (key == _medalKey) return;
        _medalKey = key;
        var (boards, overall) = MedalBoard.Build(gs);
        var you = gs.Pilots.FirstOrDefault(p => p.IsYou)?.Name ?? "";
        // Remember them, so the shelf can tell what changed when the debrief lands.
        foreach (var a in boards.Append(overall))
            if (a is not null && a.Medals.TryGetValue(you, out var m))
                _debrief!.NoteMedal(gs.Code, a.Icao, m.Id, a.SoFar);
        if (open) Post("group.medals", new MedalsPayload(gs.Code, boards, overall));
    }

    /// <summary>Why the sim's landing does not count for the race, if it doesn't: your time
    /// is already in, or you are out of it.</summary>
    string? NotCountedWhy() => _challenge?.Tracker.State switch
    {
        "final" => "your time is already in",
        "out" => "you're out of this race",
        _ => null,
    };

    /// <summary>Whether it is night at the aircraft's position: the sun more than 4° below the
    /// horizon at the sim's own UTC time (the PC's when the sim's is unusable), or null with
    /// no position from the sim.</summary>
    bool? SimNightNow()
    {
        if (_sim.Last is not { } pos) return null;
        var ins = _sim.LastInstruments;
        var zulu = DateTime.UtcNow;
        // The sim's date is used only when its fields are finite and in range.
        if (ins is not null && double.IsFinite(ins.ZuluSec) && double.IsFinite(ins.ZuluYear)
            && ins.ZuluYear > 1900 && ins.ZuluMonth is >= 1 and <= 12 && ins.ZuluDay is >= 1 and <= 31)
            try { zulu = new DateTime((int)ins.ZuluYear, (int)ins.ZuluMonth, (int)ins.ZuluDay, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ins.ZuluSec); }
            catch (ArgumentOutOfRangeException) { }
        // Night means the sun is more than 4° below the horizon. For example, an altitude of -5°
        // is night and -3° is not.
        return LandingScore.SunAltitude(pos.Lat, pos.Lon, zulu) < -4;
    }
}
