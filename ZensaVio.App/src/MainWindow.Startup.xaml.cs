/*
 * Builds and connects the whole app once the main window has loaded. StartModules creates each
 * module in turn, and the later ones are handed getters and callbacks onto the earlier ones. It
 * hooks the sim's and the group's events to the recorder, widgets, overlay and page, then starts
 * the modules in a fixed order and opens the page or hides to the tray. Sim and group events write
 * shared fields such as the last position, the flown type, the wind and the group-dirty flag,
 * which other parts of the window read later. The remaining methods are small bridges to modules,
 * plus RecoverPage, which rebuilds a failed page at most three times a minute.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using VoiceLink;
using VoiceLink.Config;
using WinDiag = System.Diagnostics;
using WinTimer = System.Timers.Timer;
using ZensaVio.App.Config;
using ZensaVio.App.Diagnostics;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Launcher;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App
{
    public partial class MainWindow : Window
    {
    #region Startup

        /// <summary>The window is up: the modules start, and then the page is built.</summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first means a later Loaded event, for example after the window is
            // shown again, cannot start every module a second time.
            Loaded -= OnLoaded;
            // OnLoaded is async void, so an exception that escaped here would reach the dispatcher
            // unhandled; catching it keeps the window open.
            try { await StartModules(); }
            catch (Exception x)
            {
                // A start that fails part way is written down and said; the window stays for the log.
                CrashLog.Record("start", x);
                // LogEvent goes through _voice with a null check, so a failure before the voice
                // module exists leaves this line silent and only CrashLog holds it.
                LogEvent("app", "error", "ZENSAVIO did not start fully: " + x.GetType().Name + ": " + x.Message);
            }
        }

        /// <summary>One line of the app's log, under the part it is about (once, when the text names it already).</summary>
        private void LogEvent(string area, string level, string text) =>
            _voice?.Say(level, area.Length == 0 || text.StartsWith(area + ": ", StringComparison.Ordinal) ? text : area + ": " + text);

        /// <summary>The answer to the Stream Deck key being run.</summary>
        private void Ack(bool ok, string why = "") => _deck?.Ack(ok, why);

        /// <summary>A switch of the app's settings set from the Deck, the way the page sets it.</summary>
        private void HostOption(string key, bool on) =>
            RouteJson("app.settings", new { settings = new Dictionary<string, bool> { [key] = on } });

        /// <summary>Runs a script in the page; null with no page up.</summary>
        private async Task<string?> CallAsync(string script) =>
            Web?.CoreWebView2 is { } core ? await core.ExecuteScriptAsync(script) : null;

        /// <summary>A message's list of strings, a non-string entry kept as "" so the positions hold.</summary>
        private static List<string> List(JsonElement m, string n) => AsSent(m, n);

        /// <summary>Whether a route's markers are worth keeping: each of its airports is one the index can place.</summary>
        private bool WasFlown(MarkerPlan plan) => new MarkerFilter { Owner = this, was = plan }.IsPlaceable(plan);

        /// <summary>What the medal watch runs on: the group's arrival while its flight is on, the type flown,
        /// and the load (fuel in pounds, the group's pilots as its crew). The key leaves the fuel out, so
        /// the gauge's jitter never arms it again.</summary>
        private (string icao, string planType, int pax, int fuel, int crew, string key) MedalKey(GroupState gs)
        {
            // Only the group's "flight" phase with at least two plan entries gives an arrival: a
            // plan of EGLL then LFPG gives LFPG, and a one-entry plan or any other phase gives "".
            string icao = gs.Phase == "flight" && gs.FlightPlan.Count >= 2 ? gs.FlightPlan[^1] : "";
            // NaN means no instrument reading has arrived yet; the return below turns that into 0
            // lb.
            double lb = _sim.LastInstruments?.FuelLb ?? double.NaN;
            int crew = gs.Pilots.Count;
            // Fuel is rounded, so 1234.6 lb becomes 1235, but the key has no fuel: group ABC
            // flying an A320 to LFPG with 3 pilots gives "ABC|LFPG|A320|3".
            return (icao, _flownType, 0, double.IsFinite(lb) ? (int)Math.Round(lb) : 0, crew, $"{gs.Code}|{icao}|{_flownType}|{crew}");
        }

        /// <summary>The OBS view's state for the page.</summary>
        private void PushObs() => Post("obs.state", new
        {
            on = _app.ObsOn, running = _obs?.Running ?? false, problem = _obs?.Problem ?? "", url = ObsModule.Base,
            seenBy = _obs?.SeenBy() ?? Array.Empty<string>(), follow = _app.ObsFollow, look = _app.ObsLook,
            set = ObsSetName(), sets = _widgets.SetNames()
        });

        /// <summary>The Flow tiles written again, in case the package has come or gone since.</summary>
        private void SeedCockpit() => WriteFlow();

        /// <summary>The card in the sim's screens, fed and shown to the page.</summary>
        private void InSimUiPush() => InSimUiTick(Web != null);

        /// <summary>A page that died is built again; three times in a minute and it is left closed until
        /// the window is opened again.</summary>
        private void RecoverPage()
        {
            // Page failures can be reported off the UI thread, so the call is re-queued on the
            // dispatcher and the fields below are only touched there.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(RecoverPage); return; }
            // _recovering stops a second rebuild while one is under way, and _gaveUp makes every
            // later failure a no-op.
            if (_recovering || _gaveUp) return;
            // TickCount64 counts milliseconds and does not jump when the clock is changed, so the
            // one-minute window stays true.
            long now = Environment.TickCount64;
            // Keeps only the rebuilds from the last 60 s: with entries at 5 s and 30 s and now at
            // 70 s, the 5 s one (65 s old) goes and the 30 s one stays.
            _recoveries.RemoveAll(t => now - t > 60_000);
            // Three rebuilds already in the last minute means this failure is the fourth, and no
            // rebuild is tried.
            if (_recoveries.Count >= 3)
            {
                _gaveUp = true;
                ClosePage();
                _voice.Say("error", "app: the window's page keeps failing, so it is left closed; open ZENSAVIO from the tray to try again");
                return;
            }
            // The time is recorded before the rebuild starts, so a rebuild that fails still counts
            // towards the limit.
            _recoveries.Add(now);
            _recovering = true;
            // The rebuild task is not awaited; RecoverPage returns at once.
            _ = new PageRebuild { Owner = this }.RebuildAsync();
        }

        /// <summary>
        /// Everything up to the OpenPage await at the end runs synchronously on the UI thread, so
        /// all handlers are attached before any module is started.
        /// </summary>
        private async Task StartModules()
        {
            // Each start opens on the home module, whatever was shown last time.
            _app.Module = "home";
            // One ModuleCallbacks instance is shared by many of the hooks below; its mainHwnd is
            // only filled in later, once the window handle exists.
            var q = new ModuleCallbacks { window = this };
            // The voice module comes first because LogEvent writes through it; anything logged
            // before this point goes nowhere.
            _voice = new VoiceModule(this, (n, v) => Post("voice." + n, v));
            // Each line the voice engine logs is also posted to the page as app.log.
            _voice.Engine.Logged += line => Post("app.log", LogPayload(line));
            // From here on, crashes that CrashLog records also show in the app log as warnings.
            CrashLog.Recorded += summary => LogEvent("app", "warn", summary);
            // The speech module is given a getter for the engine, not the engine, and it posts its
            // key check result to the page.
            _speech = new SpeechModule(_app, SaveApp, (level, text) => LogEvent("speech", level, text),
                (n, v) => Post("speech." + n, v!), () => _voice.Engine)
                { KeyCheck = result => Post("speech.keyCheck", result!) };
            _cardsKey = new CardsKey(_app, SaveApp, (level, text) => LogEvent("cards", level, text),
                (n, v) => Post("cards." + n, v), () => { _overlay.ApplyLandingLook(); PushApp(); })
                { KeyCheck = result => Post("cards.keyCheck", result) };
            // The engine's speaker comes from the speech module and is set before the voice module
            // starts.
            _voice.Engine.Speaker = _speech.Speaker;
            _voice.Start();

            // Clearing the listeners removes the default ones, so Trace output ends up in the app
            // log only, through the listener added next.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new LogTraceListener(Log) { Limit = 20 });

            // DevLog and DevWatch call _voice.Say directly, so their text is not given an area
            // prefix by LogEvent.
            DevLog.Start((level, text) => _voice.Say(level, text));
            _devWatch = new DevWatch(Dispatcher, (level, text) => _voice.Say(level, text), () => _lastPageMsg);
            // A problem met while loading the settings file is reported now that logging works.
            if (AppSettings.LoadNote is string note) Log("app", "warn", note);

            ApplyAccent();
            // Messages queued during settings migration are written out here, one log line each.
            foreach (var line in _migration) Log("app", "info", line);
            if (App.RestoreProblem is string problem) Log("app", "error", problem);
            if (App.RunKeyNote is string keyNote) Log("app", "info", keyNote);
            // The tray is started before any module that can raise a tray notice.
            StartTray();
            // _group is created here, but it only reaches the relay in TryStart near the end,
            // and only when the terms are agreed. Everything between configures it without any
            // network traffic.
            _group = new GroupService(_app.RelayUrl, _app.DevMode) { BestBy = _app.LandingBestBy};
            // A relay address that does not parse as an absolute URI leaves the host as "".
            var relayHost = Uri.TryCreate(Places.BaseFromRelay(_app.RelayUrl), UriKind.Absolute, out var rUri)
                ? rUri.Host : "";
            Places.ServerHost = relayHost;
            // The server counts as shut for as long as the terms are not agreed.
            Places.ServerShut = !TermsOk;
            // The group gets the agreed terms version and the saved pilot name, recent codes,
            // created group, follow target and leader keys before it starts.
            _group.SetTerms(_app.TermsAgreed);
            _group.Restore(_app.PilotName, _app.RecentCodes, _app.CreatorGroupCode, _app.FollowTarget,
                _app.LeaderKeys);
            _group.Log += (level, text) => LogEvent("group", level, text);
            // A resume ticket is used once: it is cleared and saved straight away, so the next
            // start does not resume again.
            if (_app.ResumeAfterUpdate is ResumeTicket ticket)
            {
                // The ticket's group code is kept in _timeKeptFor for after the resume.
                _timeKeptFor = ticket.Code;
                _group.ResumeAfterUpdate(ticket);
                _app.ResumeAfterUpdate = null;
                SaveApp();
            }
            // The build identity this app tells the group relay.
            _group.SetAppVersion(Flavour.ForRelay(VoiceLink.Engine.Version));
            // UpdateAvailable is moved to the dispatcher before PushUpdate runs.
            _group.UpdateAvailable += _ => Dispatcher.BeginInvoke(PushUpdate);
            // The dirty flag is set with Interlocked.Exchange, so the write is atomic and visible
            // to other threads, before OnGroupChanged runs.
            _group.StateChanged += () => { Interlocked.Exchange(ref _groupDirty, 1); OnGroupChanged(); };
            // Airport codes the group cannot place are passed on to ModuleCallbacks to resolve.
            _group.AirportsNeeded += codes => q.ResolveAirports(codes);
            // The group saves the app settings whenever it asks to persist.
            _group.Persist += SaveApp;
            _group.GroupTimeHeard += OnGroupTimeHeard;
            _group.DepartureHeard += OnDepartureNews;
            _group.Peeked += OnPeek;
            _sim.Log += (level, text) => LogEvent("sim", level, text);
            // Each sim position sample feeds the group, the places note, the debrief recorder and
            // the widgets, in that order.
            _sim.Position += p =>
            {
                // The time is set before the group, places and debrief hear of it, so it records
                // when the sample arrived.
                _lastPositionAt = DateTime.UtcNow;
                // _simAt keeps latitude, longitude, height above ground and arrival time together
                // as one tuple, so readers never see one sample's position with another's time.
                _simAt = (p.Lat, p.Lon, p.Agl, _lastPositionAt);
                // Only latitude, longitude, altitude, heading and speed go to the group; the
                // height above ground does not.
                _group.UpdateOwnPosition(new OwnPosition(p.Lat, p.Lon, p.Alt, p.Hdg, p.Spd));
                // One note of the places at a time: a position arriving meanwhile is dropped.
                if (Interlocked.Exchange(ref _notingPlaces, 1) == 0) NotePlacesVisited(_hangar.Service, p);
                // The recorder stamps its own DateTime.UtcNow, a moment later than
                // _lastPositionAt.
                _debrief.Recorder.Position(p.Lat, p.Lon, p.Alt, p.Hdg, p.Spd, DateTime.UtcNow);
                // Widgets get only latitude, longitude and heading.
                _widgets.NotePosition(p.Lat, p.Lon, p.Hdg);
                // In flight, at most once per 10 seconds: the taxiways of the nearest airport
                // when low (within 3 nm under 50 ft, else 8), and of the plans' airports, with their
                // score exceptions.
                var now = DateTime.UtcNow;
                // The steps above run for every sample; only the layout requests are limited.
                // Samples at 0 s, 4 s and 11 s ask for layouts at 0 s and 11 s.
                if (!_sim.InFlight || now - _layoutLookAt < TimeSpan.FromSeconds(10)) return;
                _layoutLookAt = now;
                // Below 2500 ft above ground the nearest airport is searched for: at 30 ft within
                // 3 nm, at 1200 ft within 8 nm. At 3000 ft, or with a NaN height, no search is
                // made.
                if (double.IsFinite(p.Agl) && p.Agl <= 2500 && NearestAirport(p.Lat, p.Lon, p.Agl < 50 ? 3 : 8)?.Icao is { Length: > 0 } near)
                    _sim.WantAirportLayout(near);
                // Dispatch's plan airports go in unfiltered, while the group's plan codes must be
                // airport codes the index can place; an airport in both lists is asked for twice.
                foreach (var code in _dispatch.PlanAirports().Concat(_group.Snapshot().FlightPlan
                    .Where(c => ZensaVio.Shared.AirportCode.Is(c) && _hangar.Service.Index.TryPlace(c, out _, out _))))
                {
                    _sim.WantAirportLayout(code);
                    // Each plan airport also has its score exceptions requested.
                    _scoreEx?.Want(code, true);
                }
            };
            // The sim's runways are forgotten when it goes, and the page told so with an empty code.
            _sim.Connection += (up, _) =>
            {
                // The group and the recorder hear every connect and disconnect, with the sim's
                // version and the time.
                _group.SetSimConnected(up);
                _debrief.Recorder.Connected(up, _sim.SimVersion, DateTime.UtcNow);
                // Nothing is cleared on a connect, or on a disconnect when no runways came from
                // the sim.
                if (up || !AirportWeather.HasAnyFromSim()) return;
                AirportWeather.ClearFromSim();
                // The page is told with an empty code that the sim runways are gone.
                OnRunways("");
            };
            // Resolved airports go to the group and to the hangar's coordinates, and the local API
            // clients are told.
            _sim.AirportsResolved += found =>
            {
                _group.AirportsResolved(found.Select(a => new AirportFix(a.Icao, a.Lat, a.Lon)));
                _hangar.Service.AddCoordinates(found.Select(a => (a.Icao, a.Lat, a.Lon)));
                // The local API's clients asked for these (resolve_airports).
                _api.Broadcast(new { type = "airports_resolved",
                    data = found.Select(a => new { icao = a.Icao, lat = Math.Round(a.Lat, 6), lon = Math.Round(a.Lon, 6) }) });
            };
            // Airport lists the sim reports are learnt by the hangar under the source they came
            // from.
            _sim.AirportListLearned += (from, found) =>
                _hangar.Service.LearnAirports(from, found.Select(a => (a.Icao, a.Lat, a.Lon)));
            _sim.Landed += l =>
            {
                // Touching down away from an airport, or on water, is no landing: it is only marked.
                var near = NearestAirport(l.Lat, l.Lon, 3)?.Icao ?? "";
                // A non-null refusal means the touchdown does not count; with no airport within 3
                // nm, near is "".
                var refusal = LandingRule.NotALanding(near, l.Fpm, l.OnWater, l.CanLandOnWater);
                if (refusal is not null)
                {
                    // Coordinates are shown to three decimals, so 51.47064 becomes 51.471, and the
                    // rate is rounded to whole fpm.
                    Log("group", "info", $"{refusal} ({l.Lat:0.###},{l.Lon:0.###}, {Math.Round(l.Fpm)} fpm): not a landing, nothing shared or kept");
                    _debrief.Recorder.NotALanding(refusal, l.At);
                    // Triggers still hear of a refused touchdown, even though nothing else is told
                    // of it.
                    _triggers.Landed();
                    return;
                }
                // The recorder gets the touchdown before ScoreNow is read and before the group,
                // target, challenge and widgets hear of it.
                _debrief.Recorder.Landed(l.Fpm, l.G, l.Kias, l.Lat, l.Lon, l.At, l.PitchDeg);
                var score = ScoreNow();
                // The group gets the score and airborne time whether or not landings are shared,
                // with the sharing setting passed along; the country is null when no airport was
                // near.
                _group.ReportLanding(l.Fpm, l.G, near, _app.ShareLandings, score, l.AirborneS,
                    near.Length > 0 ? _debrief.CountryOf(near) : null);
                OnTargetLanded(near, l);
                // With no instrument reading yet, the true heading passed to RunwaySpot is NaN.
                _challenge.Landed(l.Fpm, l.G, l.Kias, RunwaySpot(near, l.Lat, l.Lon, _sim.LastInstruments?.HdgTrue ?? double.NaN));
                _widgets.Landed(l.Fpm, l.G, l.Kias, near, l.At, score);
                _widgets.SayLanding(l.Fpm, null);
                _triggers.Landed();
            };
            _sim.Flight += f =>
            {
                // Every flight sample is recorded, including fuel, wind, ground state and weight.
                _debrief.Recorder.Flight(f.VsFpm, f.GsKt, f.FuelLb, f.WindDir, f.WindKt, f.OnGround, DateTime.UtcNow, f.WeightLb);
                // A reading without a wind leaves the last one as it was.
                if (double.IsFinite(f.WindDir) && double.IsFinite(f.WindKt)) _simWind = (f.WindDir, f.WindKt, DateTime.UtcNow);
            };
            // InFlightChanged has several subscribers, the recorder and the widgets here and
            // ModuleCallbacks further down.
            _sim.GroundChanged += on => _debrief.Recorder.Ground(on, DateTime.UtcNow);
            _sim.InFlightChanged += on => _debrief.Recorder.Presence(on, DateTime.UtcNow);
            _sim.InFlightChanged += on => _widgets.InFlightChanged(on);
            _sim.AirportLayout += layout =>
            {
                // Widgets get the layout object; the page gets it flattened to arrays.
                _widgets.SetLayout(layout);
                // Each path becomes [lat1, lon1, lat2, lon2, widthM, name] and each parking spot
                // becomes [lat, lon, rounded heading, number, label].
                OnLayout(layout, new
                {
                    icao = layout.Icao, lat = layout.Lat, lon = layout.Lon,
                    paths = layout.Paths.Select(t => new object[] { t.Lat1, t.Lon1, t.Lat2, t.Lon2, t.WidthM, t.Name }).ToList(),
                    parking = layout.Parking.Select(p => new object[] { p.Lat, p.Lon, Math.Round(p.Heading), p.Number, p.Label }).ToList()
                });
            };
            // Metres become feet at 3.28084, so an elevation of 100 m gives 328 ft; a NaN height
            // goes to the page as JSON null. Circuit heights are rounded to tens: 300 m is 984.25
            // ft, shown as 980.
            _sim.AirportFactsReady += facts => OnFacts(facts, new
            {
                icao = facts.Icao,
                elevationFt = double.IsFinite(facts.ElevationM) ? Math.Round(facts.ElevationM * 3.28084) : (double?)null,
                transitionFt = double.IsFinite(facts.TransitionM) ? Math.Round(facts.TransitionM * 3.28084) : (double?)null,
                stands = facts.Stands, jetways = facts.Jetways, approaches = facts.Approaches,
                runways = facts.Runways.Select(r => new
                {
                    primary = r.Primary, secondary = r.Secondary, widthM = Math.Round(r.WidthM),
                    circuitFt = Math.Round(r.CircuitM * 3.28084 / 10) * 10,
                    papiPrimary = Math.Round(r.PapiPrimary, 1), papiSecondary = Math.Round(r.PapiSecondary, 1),
                    thresholdPrimaryM = Math.Round(r.ThresholdPrimaryM), thresholdSecondaryM = Math.Round(r.ThresholdSecondaryM)
                }),
                frequencies = facts.Frequencies.Select(f => new
                {
                    name = f.Name, mhz = f.Mhz, type = f.Type
                })
            });
            // ILS courses are rounded to whole degrees, and a glideslope angle that is not finite
            // goes to the page as null.
            _sim.AirportIls += (code, ils) => OnIls(code, new
            {
                icao = code,
                ils = ils.Select(i => new
                {
                    runway = i.Runway, ident = i.Ident, freqMhz = i.FreqMhz, course = Math.Round(i.CourseMag),
                    gsAngle = double.IsFinite(i.GsAngle) ? i.GsAngle : (double?)null
                })
            });
            // An empty list never replaces runways already taken from the sim.
            _sim.AirportRunways += (code, runways) =>
            {
                if (runways.Count == 0) return;
                // The sim's runways are merged with the runway ends debrief knows for the airport,
                // where there are any, before they are stored.
                AirportWeather.SetFromSim(code, AirportWeather.FromSimRunways(
                    runways.Select(r => (r.Lat1, r.Lon1, r.Lat2, r.Lon2, r.End1, r.End2, r.LengthFt, r.HeadingTrue, r.Surface)),
                    _debriefFacts?.EndsFor(code)));
                // OnRunways is called only after the runways are stored.
                OnRunways(code);
            };
            // The navaid list is posted from the dispatcher.
            _sim.Navaids += list => Dispatcher.BeginInvoke(() => PostNavaids(list));
            // The approach, ILS and landing-condition readings are recorded as they come, each
            // with its own UTC time.
            _sim.Approach += a => _debrief.Recorder.Approach(a.Kias, a.GearDown, a.Flaps, a.BankDeg, a.TrackTrue, DateTime.UtcNow, a.FixedGear);
            _sim.ApproachIls += a => _debrief.Recorder.ApproachIls(a.CdiDots, a.Gs, a.GsiDots, a.GsAngle, DateTime.UtcNow);
            _sim.LandingConditions += c => _debrief.Recorder.Conditions(c.Surface, c.VisibilityM, c.SimUtc, DateTime.UtcNow);
            _sim.Aircraft += (title, key) =>
            {
                // A null title is kept as "".
                _flownTitle = title ?? "";
                // The title and aircraft key go to the recorder.
                _debrief.Recorder.Aircraft(_flownTitle, key ?? "");
                // The controls learnt for another aircraft are let go.
                lock (_inputsLock) if (_aircraftInputs is { } inputs && inputs.flown != _flownTitle) _aircraftInputs = null;
            };
            _sim.AircraftType += type =>
            {
                // _flownType is the type read by MedalKey and by plan checks.
                _flownType = type;
                _debrief.Recorder.AircraftType(type);
                _group.SetAircraftType(type);
            };
            // The Discord presence writes to the log under "app".
            _discord = new DiscordPresence((level, text) => LogEvent("app", level, text));
            _sim.AircraftKind += kind =>
            {
                // The aircraft kind is kept and passed on to the group.
                _ownKind = kind;
                _group.SetAircraftKind(kind);
            };
            // The overlay draws its frame from a group getter and is given the window's
            // dispatcher.
            _overlay = new OverlayController(_app, SaveApp, (level, text) => LogEvent("overlay", level, text),
                () => _group.OverlayFrame(), Dispatcher)
                { KeyCheck = result => Post("overlay.keyCheck", result) };
            // Each overlay change posts its state to the page and refreshes the tray.
            _overlay.Changed += () => { Post("overlay.state", _overlay.State()); UpdateTray(); };
            // Voice flashes reach the overlay only while the voice overlay setting is on; a null
            // label or text becomes "".
            _voice.Flash += (st, label, say) => { if (_voice.Settings.Overlay) _overlay.VoiceFlash(st, label ?? "", say ?? ""); };
            // The resting look of the voice is pushed again whenever its status changes.
            _voice.StatusChanged += () => _overlay.SetVoiceResting(VoiceResting(),
                _voice.Settings.OverlayIdleDot);
            // The hangar gets the settings folder, two sources of running sims and the relay's
            // base URL.
            _hangar = new HangarModule(this, Settings.Dir,
                (n, v) => Post("hangar." + n, v!), (level, text) => LogEvent("hangar", level, text),
                SimService.RunningSimsNow, SimService.RunningSims, Places.BaseFromRelay(_app.RelayUrl));
            // Dispatch is built after the hangar, which it is given.
            _dispatch = new DispatchModule(this, Settings.Dir, (n, v) => Post("dispatch." + n, v),
                (level, text) => LogEvent("dispatch", level, text), _hangar, OpenUrl);
            // FlightExtras is kept both in a local and in _extras; the local is used for the hooks
            // below.
            var extras = _extras = new FlightExtras(() => _hangar.Service.Index, _dispatch.EndsFor,
                (level, text) => LogEvent("debrief", level, text));
            // Logbook.Runways and LandingScore.KindOf and LeftOut are static hooks, filled in once
            // per start.
            Logbook.Runways = extras.Geometry;
            LandingScore.KindOf = type => AircraftKinds.FromModel(type);
            // Score exceptions use the relay's base URL, the build kind and a getter for the
            // install tag, which is only worked out later in this method.
            var scoreEx = _scoreEx = new ScoreExceptions(Places.BaseFromRelay(_app.RelayUrl), Settings.Dir,
                BuildKind(), () => _installTag, (level, line) => LogEvent("debrief", level, line));
            LandingScore.LeftOut = _scoreEx.LeftOut;
            // _debriefFacts is assigned inside the argument list, so it exists before the runway,
            // map and widget hooks below read it.
            _debrief = new DebriefModule(Settings.Dir, (n, v) => Post("debrief." + n, v),
                (level, text) => LogEvent("debrief", level, text),
                DebriefGroup, _dispatch.PlanFrom, _dispatch.PlanTo,
                NearestAirport, () => _group.PilotName, this,
                PrintPageToPdf!, SnapPage,
                _debriefFacts = new AirportFacts(() => _hangar.Service.Handcrafted().Keys.ToList(),
                    (level, text) => LogEvent("debrief", level, text)),
                extras.For,
                extras.LandedRunway,
                _hangar.Service.ForType)
            {
                // Fleet pictures, score exceptions and folder opening are set through the object
                // initializer.
                FleetPicture = key => _hangar.Service.FleetPicture(key),
                ScoreExceptions = scoreEx,
                OpenFolder = ShellOpen
            };
            // A change to the score exceptions makes debrief score its flights again.
            scoreEx.Changed += _debrief.Rescore;
            _debrief.FleetNames = () => _hangar.Editions.Names;
            _debrief.FleetMerges = () => _hangar.Editions.Merges();
            _debrief.MergeFleet = (was, into) => _hangar.MergeEdition(was, into);
            _debrief.RenameFleet = (key, name) => _hangar.NameEdition(key, name);
            _debrief.Recorder.RecordEverything = _app.RecordEveryFlight;
            _debrief.PassportDepartures = _app.PassportDepartures;
            // The passport's visit task is not awaited.
            _hangar.Service.Visited += poi => _ = _debrief.Passport.NoteVisit(poi);
            // A new hangar picture marks the debrief places as out of date.
            _hangar.PictureChanged += _debrief.Places.Invalidate;
            _hangar.OpenFolder = OnOpenFolder;
            // Bounces and roll-outs from the recorder go to ModuleCallbacks.
            _debrief.Recorder.Bounced += q.Bounced;
            _debrief.Recorder.RolledOut += q.RolledOut;
            // Each saved flight sends its medal facts.
            _debrief.Recorder.Saved += SendMedalFacts;
            // The Instruments event also has several subscribers: debrief's info here, the medal
            // watch next.
            _sim.Instruments += _debrief.Info.Read;
            // The medals' figures are sampled while the watch is on (MedalTick: the group's flight is flown).
            _sim.Instruments += v => { if (Volatile.Read(ref _medalsOn) == 1) _medalWatch.Sample(v, DateTime.UtcNow); };
            // The medal watch reads its group through MedalGroup.
            _medalWatch.Group = MedalGroup;
            // Widgets come after the overlay, debrief, dispatch and group because they are given
            // getters onto them.
            _widgets = new WidgetsModule(Settings.Dir, (n, v) => Post("widgets." + n, v),
                (level, text) => LogEvent("widgets", level, text),
                _sim, () => _debrief.Recorder.Status(), _overlay, RouteForFlight,
                () => _dispatch.FuelUnits(),
                () => _group.Snapshot());
            _overlay.WidgetsShowing = () => _widgets.Showing;
            _overlay.NeverByItself = () => _widgets.NeverByItself;
            // When widgets must never show on their own, the overlay is held back from the start.
            if (_widgets.NeverByItself) _overlay.HoldBack();
            _widgets.Speech = _speech;
            _widgets.WarningPlace = () => _app.WarningPlace;
            // The ATIS gets a resolver that returns null for any code the hangar index cannot
            // place.
            _widgets.AtisFrom((lat, lon, onGround, dest) => _dispatch.AtisFor(lat, lon, onGround, dest,
                code => _hangar.Service.Index.TryPlace(code, out var placeLat, out var placeLon) ? (placeLat, placeLon) : null));
            // Plan checks get the flown type and the nearest airport within 3 nm, "" when there is
            // none.
            _widgets.PlanChecksFrom(() => _dispatch.ForChecks(), () => _flownType,
                (lat, lon) => NearestAirport(lat, lon, 3)?.Icao ?? "");
            _voice.Engine.SendToSim = VoiceToSim;
            // Null means the event was sent. A refused send returns the sim's refusal text, or
            // "ZENSAVIO has no sim link" when that text is empty; an event with no value is sent
            // with an empty array.
            _voice.Engine.SendNumber = n => _sim.Send(n.Event, n.Value is { } v ? new[] { v } : Array.Empty<uint>())
                ? null : _sim.SendRefusal is { Length: > 0 } r ? r : "ZENSAVIO has no sim link";
            _voice.Engine.Answer = VoiceAnswer;
            // Each result the sim reports for a spoken command is passed on as ok, text and words.
            _voice.Engine.SimSaid += (text, words, ok) => OnVoiceResult(ok, text, words);
            _voice.ListAircraftControls = ListAircraftControls;
            // Aircraft loading from dispatch goes through AircraftLoader with the sim link.
            _dispatch.LoadAircraft = (w, d, done) => AircraftLoader.Load(_sim, w, d, done);
            _dispatch.SimWindAt = SimWindAt;
            _group.StandingOwned += OnStandingOwned;
            _group.LookChanged += OnMarkerLook;
            _group.StandingIdle += OnStandingIdle;
            _group.UpdateNeeded += OnVersionTooOld;
            _group.StandingSeen += OnStandingRenamed;
            // The standing groups' answers reach the page; a club's traffic is kept for the OBS map too.
            _group.StandingReply += raw => PostGroupJson("group.standing", raw, false);
            // The traffic answer is also kept for the OBS map; the standing answer above is only
            // posted.
            _group.MapTraffic += raw => PostGroupJson("group.mapTraffic", raw, true);
            // A reseat from the group is moved to the dispatcher before spacing hears of it.
            _group.Reseated += () => Dispatcher.BeginInvoke(() => _spacing.Reseated());
            _group.PlanSwapped += OnPlanSwapped;
            _group.RouteChanged += OnGroupRoute;
            _group.SeriesLive += OnSeriesLive;
            _group.Moved += (_, to) => OnMovedTo(to);
            _group.CodeChanged += OnCodeMoved;
            // When no map runways come back, an empty list is given to the widgets in place of
            // null.
            _widgets.RunwaysFrom((code, lat, lon) =>
                (IReadOnlyList<MapRunway>?)AirportWeather.ForMap(_debriefFacts?.EndsFor(code)!, lat, lon) ?? new List<MapRunway>());
            _launcher = new LauncherModule(this, Settings.Dir, (n, v) => Post("launcher." + n, v),
                (level, text) => LogEvent("launcher", level, text), _sim, (id, options) =>
                {
                    // Launching goes through StartSim; only a real start marks a break in debrief,
                    // with empty arguments.
                    var r = StartSim(id, options);
                    if (r.Outcome == StartOutcome.Started) _debrief.NoticeBreak("", "");
                    return r;
                }, OpenUrl);
            // Challenges place airports through the hangar index, null when a code cannot be
            // placed, and keep their state in a store under the settings folder.
            _challenge = new ChallengeModule(_group, _sim, (n, v) => Post(n, v), (level, text) => LogEvent("group", level, text),
                place: code => _hangar.Service.Index.TryPlace(code, out var la, out var lo) ? (la, lo) : null,
                store: new ZensaVio.Group.ChallengeStore(Settings.Dir));
            ChallengeStarters.Start(Settings.Dir, (level, text) => LogEvent("group", level, text));
            _challenge.LoadPln = () => _dispatch.PlnForChallenge();
            _challenge.LoadRacePln = () => _dispatch.PlnForRace();
            _challenge.RaceRoute = (codes, runs) => _dispatch.SetRaceRoute(codes, runs);
            // A challenge leg carried over while airborne is handed over once, then cleared and
            // saved.
            if (_app.ChallengeInAir is { } carried)
            {
                _challenge.CarriedLeg = carried; _app.ChallengeInAir = null; SaveApp();
            }
            // With no override places at the point the answer is null; otherwise it is whether any
            // place has the code, ignoring case, so "egll" matches EGLL.
            _challenge.Tracker.IsAt = (lat, lon, code) => _hangar.Overrides.Places(lat, lon) is var f && f.Any()
                ? f.Exists(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
                : null;
            // Before the extras exist, the check answers false, false and no notes.
            _challenge.AirportCheck = code => _extras?.ChallengeAirport(code, 5) ?? (false, false, Array.Empty<string>());
            _challenge.AtAirport = (lat, lon, code) => _extras?.AtAirport(lat, lon, code, 5);
            // Airports within the radius are turned into coordinates; ones the index cannot place
            // become NaN and are filtered out.
            _challenge.AirportsNear = (la, lo, nm) => _hangar.Service.Index.Within(la, lo, nm)
                .Select(a => _hangar.Service.Index.TryPlace(a.Item1, out var placeLat, out var placeLon) ? (placeLat, placeLon) : (double.NaN, double.NaN))
                .Where(a => double.IsFinite(a.Item1)).ToList();
            _challenge.NearestAirportCode = (la, lo) => _hangar.Service.Index.Nearest(la, lo, 40) ?? "";
            // Runway, note and counting hooks for the challenges all come from ModuleCallbacks.
            _challenge.RunwaysOf = q.RunwaysFor;
            _challenge.Popup = q.ChallengeNote;
            _challenge.Notice = q.ChallengeNotice;
            _challenge.LegCounted = q.ChallengeLegNote;
            _overlay.Counted = q.CountedLine;
            _challenge.SoloFinished = OnSoloRunClosed;
            _challenge.SeriesLeg = OnSeriesLeg;
            // The widgets' challenge, race and hunt clocks read from ModuleCallbacks.
            _widgets.ChallengeSource = q.ChallengeViewNow;
            _widgets.RaceClockSource = q.RaceClockNow;
            _widgets.RaceNextSource = q.RaceNextNow;
            _widgets.TickerSource = q.RaceTicker;
            _challenge.FinishShowRunning = q.InSimShowRunning;
            _widgets.HuntClockSource = q.HuntClock;
            // Triggers reach the sim, overlay, voice, group and plan only through the TriggerHost
            // callbacks listed here.
            _triggers = new TriggersModule(this, Settings.Dir, q.PostTrigger, q.TriggersLog,
                _sim, new TriggerHost
                {
                    AircraftTitle = () => q.FlownTitle() ?? "",
                    AircraftKey = q.AircraftInputs,
                    AirportAt = q.AirportAt,
                    OverlaySets = q.SetKeyNames,
                    ChosenPrograms = q.ChosenPrograms,
                    RememberProgram = q.RememberChosen,
                    ApplySet = q.ApplySet,
                    Say = q.Say,
                    SendKey = q.SendKey,
                    SimInFront = () => VoiceLink.Engine.ForegroundProcess().StartsWith("FlightSimulator", StringComparison.OrdinalIgnoreCase),
                    BringSimToFront = SimFront.Bring,
                    AircraftControls = AircraftControlsForTriggers,
                    Shared = new ControlShare(Places.BaseFromRelay(_app.RelayUrl),
                        Settings.Dir, BuildKind(), q.InstallTag, q.TriggersNote),
                    PhraseName = id => q.PhraseFor(id) ?? id,
                    Phrases = q.EnabledPhrases,
                    AddPhrase = say => q.AddRoutinePhrase(say),
                    InAircraft = () => _sim.Connected && _sim.InFlight,
                    Values = () => _sim.LastInstruments,
                    Group = q.GroupSnapshot,
                    NmToDescent = q.NmToDescent,
                    CruiseFt = q.PlanCruiseFt,
                    NmLeft = q.DistanceLeft,
                    ShowMessage = q.Note,
                    LoadFuel = q.LoadIntoAircraft,
                    OpenUrl = OpenUrl,
                    Overlays = action => q.OverlayAction(action) ?? "",
                    Voice = q.VoiceFromTrigger,
                    VoiceProfiles = q.ProfileList,
                    Mark = q.MarkDebrief,
                    Answer = VoiceAnswer
                });
            // Briefings, roll-outs and heard phrases also feed ModuleCallbacks for the triggers.
            _dispatch.BriefingArrived += q.PlanLoaded;
            _debrief.Recorder.RolledOut += q.TriggersRolledOut;
            _voice.Engine.Executed += q.PhraseHeard;
            // Sim health gets the hangar's installs and packages and the relay's base URL.
            _health = new SimHealthModule(this, _app, SaveApp,
                PostHealth, q.HealthLog, _sim, q.NearestAirport,
                () => q.LastWatchedFolder() ?? "",
                () => _hangar.Service.Installs.Select(i => i.Packages),
                Places.BaseFromRelay(_app.RelayUrl), BuildKind(), () => false);
            _health.Open = ShellOpen;
            _health.IsAddonAirport = q.SceneryAirportOn;
            _health.CommunityAddons = q.CommunityNames;
            // The in-sim card is started before the health module's library names are set.
            InSimUiStart();
            _health.LibraryNames = _hangar.Service.LibraryNames;
            // The crash finder reports through the same health post as the health module and can
            // launch the sim.
            _finder = new CrashFinder(Settings.Dir, _hangar, PostHealth, q.FinderLog,
                q.LaunchSim, SimService.RunningSims);
            _health.Finder = _finder;
            _finder.NeedsAnswer = q.ShowFinder;
            // Memory is trimmed only while the window is in the tray and nothing is flown.
            _trim = new MemoryTrim(q.QuietInTray, q.AppLog, 20000);
            _sim.InFlightChanged += q.FlightChanged;
            // EnsureHandle creates the window's handle if there is none yet, so it is available
            // before the page opens.
            var mainHwnd = new WindowInteropHelper(this).EnsureHandle();
            q.mainHwnd = mainHwnd;
            _av = new AvModule(Settings.Dir, q.PostAv, q.AvLog, q.AvSendKey,
                () => VoiceLink.Engine.ForegroundProcess().StartsWith("FlightSimulator", StringComparison.OrdinalIgnoreCase),
                SimFront.Bring, q.PickFolder, ShellOpen);
            _av.BackToZensavio = q.BringToFront;
            _av.Pilot = () => q.PilotName() ?? "";
            _av.Version = VoiceLink.Engine.Version;
            _av.SaveAs = q.PickSoundExport;
            _av.OpenFile = q.PickSoundImport;
            _av.Airport = q.AirportPlace;
            _av.Hangar = q.OwnedAircraft;
            // Feedback is sent to the relay's base URL.
            _feedback = new FeedbackSender(Places.BaseFromRelay(_app.RelayUrl), q.AppNote);
            _api.Log += q.ApiLog;
            _api.Status = q.BridgeStatus;
            _api.ResolveRequested += q.ResolveAirports;
            // The local API listens only when the setting is on; its handlers are attached first
            // either way.
            if (_app.LocalApi) _api.Start();
            StartDeck();
            // The OBS view serves files from the resources folder beside the app.
            _obs = new ObsModule(Path.Combine(AppContext.BaseDirectory, "resources"), q.ObsLog, Dispatcher, 3302)
            { MapData = ObsMapData,
                Bar = q.ObsBar,
                Cards = q.ObsCards,
                Set = name => q.ObsFrame(name) };
            // OBS starts only when it is switched on in the settings.
            if (_app.ObsOn) _obs.Start();
            _overlay.ObsOn = q.ObsOn;
            // The in-sim module reads everything through InSimHost callbacks, most of them from
            // ModuleCallbacks.
            _inSim = new InSimModule(_sim, q.InSimLog, new InSimHost
            {
                Group = q.InSimGroupSnapshot,
                Counted = q.InSimCounted,
                Spacing = q.SpacingShown,
                Sets = q.SetNames,
                ActiveSet = q.ActiveSet,
                OverlaysShown = q.OverlayShown,
                VoiceArmed = q.VoiceArmed,
                ToggleOverlays = q.ToggleOverlay,
                ToggleSet = q.ToggleSet,
                ToggleMute = q.ToggleVoice,
                FlowOn = q.FlowOnIds,
                FlowActiveSet = q.ActiveSetId,
                FlowOverlay = q.ToggleFlowOverlay,
                FlowSet = q.ToggleFlowSet,
                RouteBeacons = q.RouteBeaconsOn,
                SetRouteBeacons = q.SetRouteBeacons,
                Route = RouteForFlight,
                // The sketch markers the overlay's own minimap draws.
                Markers = q.MarkerPlanNow,
                Runways = code => AirportWeather.EndsFor(
                    AirportWeather.Shared(Path.Combine(AppContext.BaseDirectory, "resources", "runways.txt")), code),
                LiveryCode = LiveryCodeFor,
                TestLivery = TestLiveryCode,
                GroupMarkers = q.GroupMarkerPlan,
                SharePing = q.SharePing,
                ShareTarget = q.ShareTarget,
                // A pilot's clear is their own: every machine following them lets go too.
                ClearTargetShared = q.ClearTarget,
                SendTargetResult = q.SendTargetResult,
                PilotName = () => q.TargetPilotName() ?? "",
                TargetNotice = q.TargetNote,
                SetRace = q.SetRace,
                GateNotice = q.GateNotice,
                RaceBegun = q.GroupRaceStarted,
                SetNextPoint = q.SetNextPoint,
                HuntFinds = q.HuntFinds,
                SoundDevice = q.SpeechDevice,
                Version = VoiceLink.Engine.Version
            });
            // The race hooks go on the challenge module here because they come from the in-sim
            // side.
            _challenge.RaceAircraft = q.RaceAircraft;
            _challenge.RaceReading = q.SetRaceReading;
            _challenge.GatesOf = q.GatesBetween;
            _challenge.NoGates = q.RaceNoGates;
            _challenge.GateGround = q.GroundOf;
            _challenge.RaceClockStarted = q.ChallengeRaceStarted;
            // Panel commands, markers, pings and target events are attached last, once the in-sim
            // module they feed exists.
            _sim.PanelCommand += OnPanelCommand;
            _group.MarkersChanged += OnMarkers;
            _group.PingArrived += OnGroupPing;
            _inSim.MapPingChanged += PushPing;
            _group.TargetChanged += OnTarget!;
            _group.TargetResultArrived += OnTargetResult;
            _group.TargetCleared += OnTargetCleared;
            _group.TargetEnded += OnTargetEnded;
            _inSim.TargetStateChanged += PushTarget;
            // A change in Flow writes the Flow tiles again, with true passed.
            _widgets.FlowChanged += () => WriteFlow(true);
            _widgets.Units = UnitsNow;

            // The install proof stays "" if the report ID cannot be read.
            var installProof = "";
            try
            {
                var reportId = _hangar.Service.ReportId();
                _installTag = UpdateNotice.InstallTag(reportId);
                installProof = UpdateNotice.InstallProof(reportId);
            }
            catch (Exception e)
            {
                // Without a report ID the tag is "", and the group is still given the empty tag
                // and proof below.
                _installTag = "";
                Log("app", "error", "app: no install ID this run, so test releases and the install count will miss this PC: "
                    + e.GetType().Name + ": " + e.Message);
            }
            _group.SetInstallTag(_installTag);
            _group.SetInstallProof(installProof);
            _group.SetBuild(BuildKind());
            // The trailing backslash is trimmed from the folder path, and a "copy" build adds a
            // note that the relay is told so.
            Log("app", "info", "app: running from " + AppContext.BaseDirectory.TrimEnd('\\')
                + (BuildKind() == "copy" ? ", not the install folder, so the relay is told it is a copy" : ""));
            _group.SetStripWaypoints(_app.OverlayWaypoints);
            // This is only a warning in the log; start-up goes on.
            if (RedirectionGuarded())
                Log("app", "warn", "Windows' RedirectionGuard is on for ZENSAVIO, so it was started by something "
                    + "that had it (an installer). Anything ZENSAVIO starts inherits it: a sim started from a "
                    + "Steam that Launch or a Pre-flight routine opened cannot follow the add-on links ZENSAVIO "
                    + "made and every add-on in Community goes missing. Quit ZENSAVIO and open it from the Start menu.");
            // The group client reaches the network only here, and only once the terms are agreed.
            if (TermsOk)
                TryStart("the group client", _group.Start);
            else
                Log("app", "info", "ZENSAVIO is offline until the terms are agreed (version 3; this install agreed to "
                    + (_app.TermsAgreed != 0 ? "version " + _app.TermsAgreed : "none") + ")");
            // The modules start in this order, after all their handlers are attached, so events
            // raised during a start find their listeners.
            TryStart("the sim link", _sim.Start);
            TryStart("the Hangar", _hangar.Start);
            TryStart("Dispatch", _dispatch.Start);
            TryStart("Debrief", _debrief.Start);
            TryStart("Routines' Pre-flight", _launcher.Start);
            TryStart("Triggers", _triggers.Start);
            TryStart("Overlays", _widgets.Start);
            TryStart("Sim health", _health.Start);
            TryStart("Crash finder", _finder.Start);
            // The voice's resting look is pushed again now that the modules are running.
            _overlay.SetVoiceResting(VoiceResting(), _voice.Settings.OverlayIdleDot);
            // The timer starts only once every module it may touch exists.
            _tick.Tick += OnTimerTick;
            _tick.Start();
            // A minimised start is skipped while the terms are not agreed or a start invite was
            // given; the window opens then.
            if ((App.StartMinimised || _app.StartMinimised) && TermsOk && App.StartInvite == null)
            {
                // Begun follows whether voice is set up, since the page is not opened in this
                // path.
                _voice.Begun = _voice.Settings.SetUp;
                HideToTray();
                // After an upgrade, the tray offers the list of changes.
                if (_voice.UpgradedFrom.Length > 0)
                    _tray?.Notice("ZENSAVIO is now " + VoiceLink.Engine.Version, "Click to see what's new.", ShowChanges);
                // Returning here leaves the page unbuilt; OpenPage is not called in this path.
                return;
            }
            // This is the only await in StartModules.
            await OpenPage();

            // Local function used throughout the method; C# local functions can be called before
            // their declaration.
            void Log(string source, string level, string text) => LogEvent(source, level, text);
        }

        /// <summary>A group answer the relay sent as JSON, posted to the page as it came; the club's
        /// traffic is also kept with its time for the OBS map.</summary>
        private void PostGroupJson(string type, string raw, bool traffic)
        {
            try
            {
                // Text that parses to anything but an object, including null, is dropped without a
                // message.
                if (JsonNode.Parse(raw) is not JsonObject message) return;
                // The traffic is stored with its UTC time before the page is told.
                if (traffic) _clubTraffic = (message, DateTime.UtcNow);
                Post(type, message);
            }
            catch (JsonException e) { LogEvent("group", "warn", "a standing group's answer could not be read: " + e.Message); }
        }

        #endregion
    }
}
