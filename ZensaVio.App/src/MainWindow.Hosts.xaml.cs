/*
 * Builds and wires the app's hosts when voice starts: voice, widgets, speech, overlay controls,
 * cards, radios, updates, group and the sim bus. Most hosts report through callbacks that post
 * typed messages to the UI or log through the local Log helper, which speaks via _voice, so the
 * voice controller is created before anything that logs. The SimBus callbacks fan each sim event
 * out to the group, debrief recorder, widgets, hangar service and the API broadcast. Work that
 * touches UI-bound state is queued with Dispatcher.BeginInvoke, while the place-noting job runs on
 * the thread pool behind an Interlocked flag.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Interop;
using ZensaVio.App.Diagnostics;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Launcher;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using Path = System.IO.Path;

namespace ZensaVio.App;

public partial class MainWindow : System.Windows.Window
{
    private sealed partial record MedalsPayload;

    private void StartVoice()
    {
        // Created first because the sim callbacks below broadcast position, status and airport
        // data through _api.
        _api = new ApiHost(_app.ApiEnabled, _app.ApiPort);

        _voice = new VoiceController(Ui,
            (type, payload) => Post("voice." + type, payload), _app.Mode,
            onLine: l => Post("app.log", LogPayload(l)),
            onOpsError: line => _voice.Say("error", "crash: " + line),
            onLog: (level, text) => Log("voice", level, text));
        Log("app", "info", $"voice starting, mode={_app.Mode}, speak={_app.Speak}");
        _voice.TuneDictation(_app.DictationLanguage, _app.DictationSecondaryLanguage);
        Post("atc.context", _voice.Atc.Describe());
        _widgets = new WidgetHost(Path.Combine(AppContext.BaseDirectory, "resources"), _app,
            onState: SaveApp);
        _widgets.ApplyHost(_app.WidgetHost);
        Post("widget.settings", WidgetDisplay.Settings(_app));
        _speech = new SpeechController(
            (type, payload) => Post("speech." + type, payload),
            Dispatcher,
            _app.Speech,
            () => _voice?.Engine,
            onKeyCheckChange: n => Post("speech.keyCheck", n));
        _overlayControls = new OverlayControlHost(Path.Combine(AppContext.BaseDirectory, "resources"),
            (level, text) => Log("overlay", level, text));
        _overlayControls.Apply(_app.OverlayControls);
        _cards = new CardHost(Path.Combine(AppContext.BaseDirectory, "resources", "cards"),
            (type, payload) => Post("cards." + type, payload),
            onPlaced: () => PushApp(),
            onKeyCheckChange: n => Post("cards.keyCheck", n));
        _cards.ApplyHostSettings(_app.CardHost);
        Post("cards.host", _cards.HostState());
        Post("cards.list", _cards.List());
        _radios = new RadioHost(PlayRadio);

        // A local function, so the calls above it compile. It routes every area's log line through
        // _voice.Say, which is why _voice must already be assigned when the first log line is
        // written.
        void Log(string area, string level, string text) => _voice.Say(level, area + ": " + text);

        _updates = new UpdateDock((level, text) => Log("app", level, text));
        _updates.SetCurrentVersion(ZensaVio.Shared.Version.ZensaVio);
        _updates.SetDismissed(_app.UpdateDismissed);
        _updates.SetManualUrl(_app.UpdateUrl);
        _updates.SetAuto(_app.AutoUpdate, _app.LastUpdateCheck, _app.LastManualUpdateCheck);
        PushUpdate();
        _group = new GroupHost(
            (level, text) => Log("group", level, text),
            account: _app.Account);
        _group.UpdateAnnouncementReceived += a => PushUpdate();
        // Only sets a flag atomically; the change itself is not handled inside this event.
        _group.Changed += () => Interlocked.Exchange(ref _groupDirty, 1);
        // Answers lookups from the hangar index first, reusing lat and lon as out slots. For codes
        // [A, B] with only A indexed, A goes straight to the group. If the sim is connected, every
        // code is still sent to its resolver, and the answers arrive in the airport-resolved
        // callback. Otherwise a warning names B.
        _group.AirportsWanted = codes =>
        {
            var known = new List<AirportFix>();
            double lat = 0, lon = 0;
            foreach (var code in codes)
                if (_hangar is not null && _hangar.Service.Index.TryGet(code, ref lat, ref lon))
                    known.Add(new AirportFix(code, lat, lon));
            if (known.Count > 0) _group.AirportsFromList(known);
            if (_sim.Connected)
            {
                _sim.ResolveAirports(codes);
                return;
            }
            if (known.Count < codes.Count)
                Log("group", "warn", "cannot look up "
                    + string.Join(", ", codes.Where(c => known.All(k => k.Icao != c)))
                    + " until the sim is connected");
        };
        // Copies the group's identity into the app settings on the UI thread and saves them.
        // ToList takes snapshots of the group's collections rather than keeping references to
        // them.
        _group.IdentityChanged += () => Dispatcher.BeginInvoke(() =>
        {
            _app.PilotName = _group.PilotName;
            _app.RecentCodes = _group.RecentCodes.ToList();
            _app.CreatorGroupCode = _group.CreatorGroupCode;
            _app.FollowTarget = _group.FollowTarget;
            _app.LeaderKeys = _group.LeaderKeys.ToList();
            SaveApp();
        });
        ApplyGroupIdentity();
        _group.LoadLog(_app.PilotLog);
        _sim = new SimBus(
            (level, text) => Log("sim", level, text),
            p =>
            {
                ZensaVio.App.Diagnostics.DevLog.Position(p.Lat, p.Lon, p.Alt, p.Hdg, p.Spd);
                _lastPositionAt = DateTime.UtcNow;
                _group.UpdateOwnPosition(new OwnPosition(p.Lat, p.Lon, p.Alt, p.Hdg, p.Spd));
                var places = _hangar?.Service;
                // Exchange returns the previous flag value, so only a caller that sees 0 queues a
                // Note job. Positions that arrive while a job is running are dropped, not queued.
                // The finally block reopens the gate even if Note throws.
                if (places is not null && Interlocked.Exchange(ref _notingPlaces, 1) == 0) ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { places.Note(p.Lat, p.Lon, p.Alt, _sim.LastSimAirportId); }
                    finally { Volatile.Write(ref _notingPlaces, 0); }
                });
                _debrief?.Recorder.Position(p.Lat, p.Lon, p.Alt, p.Hdg, p.Spd, DateTime.UtcNow);
                // Six decimal places keeps latitude and longitude to roughly a decimetre, which
                // keeps the broadcast small.
                _api.Broadcast(new { type = "position", lat = Math.Round(p.Lat, 6),
                    lon = Math.Round(p.Lon, 6), alt = Math.Round(p.Alt, 0),
                    hdg = Math.Round(p.Hdg, 1), spd = Math.Round(p.Spd, 0) });
            },
            (connected, version) =>
            {
                _group.SetSimConnected(connected);
                _debrief?.Recorder.Connected(connected, version, DateTime.UtcNow);
                _api.Broadcast(new { type = "bridge_status", connected, version });
                Dispatcher.BeginInvoke(PushApp);
            },
            // Resolver answers are authoritative coordinates for looked-up ICAO codes.
            list =>
            {
                // These coordinates go both to the group and into the hangar service, so later
                // AirportsWanted lookups can find them in the index.
                _group.AirportsResolved(list.Select(a => new AirportFix(a.Icao, a.Lat, a.Lon)));
                _hangar?.Service.AddCoordinates(list.Select(a => (a.Icao, a.Lat, a.Lon)));
                _api.Broadcast(new { type = "airports_resolved",
                    data = list.Select(a => new { icao = a.Icao,
                        lat = Math.Round(a.Lat, 6), lon = Math.Round(a.Lon, 6) }) });
            },
            (version, list) =>
            {
                _hangar?.Service.LearnAirports(version, list.Select(a => (a.Icao, a.Lat, a.Lon)));
            },
            l =>
            {
                // An empty string means no airport was found within the search radius. Later steps
                // test near.Length, so CountryOf is only asked about a real code.
                var near = NearestAirport(l.Lat, l.Lon, 3)?.Icao ?? "";
                var refusal = LandingRule.NotALanding(near, l.Fpm, l.OnWater, l.CanLandOnWater);
                // A refused touchdown is logged and recorded in the debrief, and triggers still
                // see Landed. The group, challenge and widgets never hear of it.
                if (refusal is not null)
                {
                    Log("group", "info",
                        $"{refusal} ({l.Lat:0.###},{l.Lon:0.###}, {Math.Round(l.Fpm)} fpm): not a landing, nothing shared or kept");
                    _debrief?.Recorder.NotALanding(refusal, l.At);
                    _triggers?.Landed();
                    return;
                }
                _debrief?.Recorder.Landed(l.Fpm, l.G, l.Kias, l.Lat, l.Lon, l.At, l.PitchDeg);
                // Scored once so the group report and the widgets both get the same medal score.
                var medalScore = ScoreNow();
                _group.ReportLanding(l.Fpm, l.G, near, _app.ShareLandings, medalScore,
                    l.AirborneS, near.Length > 0 ? _debrief?.CountryOf(near) : null);
                _medalIcao = near;
                // TickGuard runs the in-sim target update on the UI thread under a label that
                // names it.
                Dispatcher.BeginInvoke(() => TickGuard("the landing target",
                    () => _inSim?.TargetLanded(near, l.Lat, l.Lon, l.Fpm)));
                _challenge?.Landed(l.Fpm, l.G, l.Kias,
                    RunwaySpot(near, l.Lat, l.Lon, _sim.LastInstruments?.HdgTrue ?? double.NaN));
                _widgets?.Landed(l.Fpm, l.G, l.Kias, near, l.At, medalScore);
                _widgets?.SayLanding(l.Fpm, null);
                _triggers?.Landed();
            },
            d =>
            {
                ZensaVio.App.Diagnostics.DevLog.Sim(d.VsFpm, d.GsKt, d.FuelLb, d.WindDir, d.WindKt, d.OnGround, d.WeightLb);
                _debrief?.Recorder.Flight(d.VsFpm, d.GsKt, d.FuelLb, d.WindDir, d.WindKt, d.OnGround,
                    DateTime.UtcNow, d.WeightLb);
                // Wind is kept only when both parts are finite, so a NaN sample leaves the last
                // good reading and its time in place.
                if (double.IsFinite(d.WindDir) && double.IsFinite(d.WindKt))
                    _simWind = (d.WindDir, d.WindKt, DateTime.UtcNow);
            },
            onGround => _debrief?.Recorder.Ground(onGround, DateTime.UtcNow),
            on => _debrief?.Recorder.Presence(on, DateTime.UtcNow),
            p =>
            {
                // Always refreshed, even on the ground and between the throttled layout requests
                // below.
                _simAt = (p.Lat, p.Lon, p.Agl, DateTime.UtcNow);
                _widgets?.NotePosition(p.Lat, p.Lon, p.Hdg);
                if (!_sim.InFlight) return;
                var now = DateTime.UtcNow;
                // Layout requests happen at most once per 10 seconds while in flight;
                // updates in between only refresh _simAt and the widget position.
                if (now - _layoutLookAt < TimeSpan.FromSeconds(10)) return;
                _layoutLookAt = now;
                // Taxiway layout is wanted for the nearest airport when low, and for any plan airports.
                if (double.IsFinite(p.Agl) && p.Agl <= 2500)
                {
                    // The search radius is tightened from 8 to 3 once below 50 AGL. On the ground
                    // this keeps the lookup to the field the aircraft is on.
                    var near = NearestAirport(p.Lat, p.Lon, p.Agl < 50 ? 3 : 8)?.Icao;
                    if (near is { Length: > 0 }) _sim.WantAirportLayout(near);
                }
                // Dispatch plan airports are always requested. Group flight-plan entries must also
                // be valid codes that the hangar index can place.
                foreach (var code in _dispatch?.PlanAirports() ?? [])
                {
                    _sim.WantAirportLayout(code);
                    _scoreEx?.Want(code, true);
                }
                foreach (var code in _group?.Snapshot().FlightPlan ?? [])
                    if (ZensaVio.Shared.AirportCode.Is(code) && _hangar?.Service.Index.TryPlace(code, out _, out _) == true)
                    {
                        _sim.WantAirportLayout(code);
                        _scoreEx?.Want(code, true);
                    }
            },
            layout =>
            {
                _widgets?.SetLayout(layout);
                // Paths and parking spots are flattened into positional arrays to keep the posted
                // payload compact.
                object payload = new { icao = layout.Icao, lat = layout.Lat, lon = layout.Lon,
                    paths = layout.Paths.Select(t => new object[] {
                        t.Lat1, t.Lon1, t.Lat2, t.Lon2, t.WidthM, t.Name }).ToList(),
                    parking = layout.Parking.Select(q => new object[] {
                        q.Lat, q.Lon, Math.Round(q.Heading), q.Number, q.Label }).ToList() };
                // The cache write and the post both happen on the dispatcher, so _layouts is only
                // changed on the UI thread here.
                Dispatcher.BeginInvoke(() => { _layouts[layout.Icao] = payload; Post("sim.layout", payload); });
            });
    }
}
