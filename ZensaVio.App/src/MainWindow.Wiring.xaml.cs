/*
 * Builds every service and module from the loaded settings, then joins them by assigning
 * delegates, so that objects never call each other directly. Sim events feed the debrief recorder,
 * the airport weather store and the web view through Post. Group service callbacks update the
 * saved standing tabs, spacing, departure windows and Dispatch's route. Callbacks that touch
 * window-held state are moved onto the window's dispatcher, and settings changes are persisted
 * through SaveApp, with PushApp added where standing tabs change. Each object is created before
 * any delegate below captures it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using VoiceLink.Speech;
using System.Windows;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Launcher;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using ZensaVio.App.Modules;

namespace ZensaVio.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Settings are loaded first because the group, voice, overlay and widgets constructors
        // take the base URL, credentials and pilot name from them.
        _app = AppSettings.Load();
        _group = new GroupService(_app.BaseUrl, _app.PilotUser, _app.PilotPin,
                                  AppSettings.UserAgent) { Name = "ZensaVio" };
        _voice = new VoiceHost(_app.PilotName);
        _sim = new SimService();
        _overlay = new OverlayRuntime(_app.PilotName);
        _hangar = new HangarModule();
        _dispatch = new DispatchModule();
        _debrief = new DebriefModule(_sim);
        _widgets = new WidgetsModule(_app.PilotName);
        _launcher = new LauncherModule();
        _scoreGate = new ScoreGate();
        // The predicate accepts every airport. scoreEx is kept only in this local and is captured
        // by the LeftOutChecks delegate and PlanTriggers below.
        var scoreEx = new ScoreExceptions(_scoreGate, airport => true);
        var extras = new FlightExtras(_sim);
        _extras = extras;
        // Created after dispatch, debrief and scoreEx because it takes all three, including the
        // debrief's recorder.
        _triggers = new PlanTriggers(_dispatch, _debrief.Recorder, scoreEx);
        _medalWatch = new MedalWatch();
        _spacing = new SpacingMeter();
        _gtime = new DepartureWindows();

        _sim.AirportFactsReceived = f =>
        {
            // Metres become whole feet with the 3.28084 factor, and a non-finite value becomes
            // null. For example, 100 m gives 328.084, which rounds to 328 ft.
            double? elevationFt = double.IsFinite(f.ElevationM) ? Math.Round(f.ElevationM * 3.28084) : null;
            double? transitionFt = double.IsFinite(f.TransitionM) ? Math.Round(f.TransitionM * 3.28084) : null;
            // Circuit height is rounded to the nearest 10 ft: 300 m gives 984.25 ft, then 98.43,
            // which rounds to 98 and becomes 980. The payload is built on the calling thread, so
            // only the finished object is handed to the dispatcher.
            object payload = new
            {
                icao = f.Icao,
                elevationFt,
                transitionFt,
                stands = f.Stands,
                jetways = f.Jetways,
                frequencies = f.Frequencies.Select(x => new { type = x.Type, mhz = x.Mhz }).ToList(),
                approaches = f.Approaches,
                runways = f.Runways.Select(r => new
                {
                    primary = r.Primary,
                    secondary = r.Secondary,
                    widthM = Math.Round(r.WidthM),
                    circuitFt = Math.Round(r.CircuitM * 3.28084 / 10) * 10,
                    papiPrimary = Math.Round(r.PapiPrimary, 1),
                    papiSecondary = Math.Round(r.PapiSecondary, 1),
                    thresholdPrimaryM = Math.Round(r.ThresholdPrimaryM),
                    thresholdSecondaryM = Math.Round(r.ThresholdSecondaryM),
                }).ToList(),
            };
            Dispatcher.BeginInvoke(() =>
            {
                // Keyed by ICAO, so newer facts for an airport replace the older ones before they
                // are posted.
                _facts[f.Icao] = payload;
                Post("sim.facts", payload);
            });
        };
        _sim.IlsReceived = (icao, list) =>
        {
            // Course is rounded to whole magnetic degrees, and a non-finite glideslope angle is
            // sent as null.
            object payload = new
            {
                icao,
                ils = list.Select(i => new
                {
                    runway = i.Runway,
                    ident = i.Ident,
                    freqMhz = i.FreqMhz,
                    course = Math.Round(i.CourseMag),
                    gsAngle = double.IsFinite(i.GsAngle) ? i.GsAngle : (double?)null,
                }).ToList(),
            };
            Dispatcher.BeginInvoke(() =>
            {
                _ils[icao] = payload;
                Post("sim.ils", payload);
            });
        };
        _sim.RunwaysReceived = (icao, list) =>
        {
            // An empty runway list is ignored, so runways already stored for the airport stay in
            // place.
            if (list.Count == 0) return;
            // When _debriefFacts is null, ours is null as well. The store is updated on the
            // calling thread, and only the notice is posted through the dispatcher.
            var ours = _debriefFacts?.OursFor(icao);
            AirportWeather.SetFromSim(icao, AirportWeather.FromSimRunways(
                list.Select(r => (r.Lat1, r.Lon1, r.Lat2, r.Lon2, r.End1, r.End2, r.LengthFt, r.HeadingTrue, r.Surface)),
                ours));
            Dispatcher.BeginInvoke(() => Post("sim.runways", new { icao }));
        };
        _sim.ConnectionChanged = (on, _) =>
        {
            // Clearing happens only on disconnect and only when something from the sim is stored.
            // The empty ICAO in the post stands for all airports at once.
            if (on || !AirportWeather.HasAnyFromSim()) return;
            AirportWeather.ClearFromSim();
            Dispatcher.BeginInvoke(() => Post("sim.runways", new { icao = "" }));
        };
        // The three approach and landing feeds pass the sample to the recorder stamped with the
        // receipt time in UTC, and they are skipped while _debrief is null.
        _sim.ApproachSampled = a =>
            _debrief?.Recorder.Approach(a.Kias, a.GearDown, a.Flaps, a.BankDeg, a.TrackTrue, DateTime.UtcNow, a.FixedGear);
        _sim.ApproachIlsSampled = i =>
            _debrief?.Recorder.ApproachIls(i.CdiDots, i.Gs, i.GsiDots, i.GsAngle, DateTime.UtcNow);
        _sim.LandingConditions = c =>
            _debrief?.Recorder.Conditions(c.Surface, c.VisibilityM, c.SimUtc, DateTime.UtcNow);
        _sim.AircraftLoaded = (title, atcId) =>
        {
            // A null title is kept as an empty string.
            _flownTitle = title ?? "";
            _debrief?.Recorder.Aircraft(_flownTitle, atcId);
        };
        _sim.AircraftTypeKnown = type =>
        {
            // The known type fans out to the recorder, the widgets and the group service.
            _flownType = type;
            _debrief?.Recorder.AircraftType(type);
            _widgets.OwnType = type;
            _group.SetAircraftType(type);
        };
        _sim.Log = (level, text) => Log("app", level, text);
        _sim.AircraftKindKnown = kind =>
        {
            _ownKind = kind;
            _group.SetAircraftKind(kind);
            _widgets.OwnKind = kind;
        };

        _overlay.Log = (level, text) => Log("overlay", level, text);
        _overlay.GroupFrame = () => _group.OverlayFrame();
        _overlay.KeyCheck = n => Post("overlay.keyCheck", n);
        _overlay.StateChanged = () =>
        {
            Post("overlay.state", _overlay.State());
            UpdateTray();
        };
        _voice.OverlayFlash = (state, text, keys) =>
        {
            // A voice flash reaches the overlay only while the voice settings allow it.
            if (_voice.Settings.Overlay)
                _overlay.VoiceFlash(state, text, keys);
        };
        _voice.RestingChanged = () => _overlay.SetVoiceResting(VoiceResting(), _voice.Settings.OverlayIdleDot);

        _hangar.Post = (type, payload) => Post("hangar." + type, payload);
        _hangar.Log = (level, text) => Log("hangar", level, text);

        _dispatch.Post = (type, payload) => Post("dispatch." + type, payload);
        _dispatch.Log = (level, text) => Log("dispatch", level, text);
        // Read on each call, so Dispatch always sees the hangar's current index.
        _dispatch.AirportIndex = () => _hangar.Service.Index;
        _dispatch.RunwayEnds = icao => _debriefFacts.EndsFor(icao);

        _debrief.FactsLog = (level, text) => Log("debrief", level, text);
        _debrief.InstallTag = () => _installTag;
        _debrief.ScoreLog = (level, text) => Log("debrief", level, text);
        // Returns null when there is no landing, no ICAO, no runway, or nothing left out. The
        // runway comes from the landing record or, failing that, from the extras' guess, and the
        // label is the upper-case ICAO, a space and the runway key.
        _debrief.LeftOutChecks = f =>
        {
            var landing = f.Landing;
            if (landing is null || landing.Icao.Length == 0) return null;
            scoreEx.Want(landing.Icao, false);
            var runway = landing.Runway.Length > 0 ? landing.Runway : extras.LandedRunway(f) ?? "";
            if (runway.Length == 0) return null;
            var leftOut = scoreEx.LeftOutAt(landing.Icao, runway);
            if (leftOut.Count == 0) return null;
            return new LeftOutChecks(landing.Icao.ToUpperInvariant() + " " + ScoreExceptions.RunwayKey(runway), leftOut);
        };
        _debrief.Post = (type, payload) => Post("debrief." + type, payload);
        _debrief.Log = (level, text) => Log("debrief", level, text);
        _debrief.PilotName = () => _group.PilotName;
        _debrief.HandcraftedAirports = () => _hangar.Service.Handcrafted().Keys.ToList();
        _debrief.FleetLog = (level, text) => Log("debrief", level, text);
        _debrief.FleetForType = (type, titles) => _hangar.Service.ForType(type, titles);
        _debrief.FleetPicture = key => _hangar.Service.FleetPicture(key);

        _hangar.Rescore = icao => _debrief?.Rescore(icao);
        // Both getters hand out copies, so the hangar can change these settings only through
        // SetFleetMerge and SetFleetName, which save.
        _hangar.FleetNames = () => new Dictionary<string, string>(_app.FleetNames);
        _hangar.FleetMerges = () => new Dictionary<string, string>(_app.FleetMerges);
        _hangar.SetFleetMerge = (from, to) =>
        {
            // An empty target removes the merge. Any other value sets it, and settings are saved
            // either way.
            if (to.Length == 0)
                _app.FleetMerges.Remove(from);
            else
                _app.FleetMerges[from] = to;
            SaveApp();
        };
        _hangar.SetFleetName = (key, name) =>
        {
            // An empty name removes the custom fleet name instead of storing an empty one.
            if (name.Length == 0)
                _app.FleetNames.Remove(key);
            else
                _app.FleetNames[key] = name;
            SaveApp();
        };
        _hangar.PoiVisited = p => _debrief.Recorder.Visited(p.Name, DateTime.UtcNow);
        _hangar.FleetChanged = () => _debrief.FleetChanged();
        // Opening the folder runs on the window's dispatcher.
        _hangar.OpenFolder = folder => Dispatcher.BeginInvoke(() => ShellOpen(folder));

        // Only the first bounce counts. The group and widgets hear it only when a score exists,
        // while the triggers hear it whether or not a score exists. Later bounces, with n above 1,
        // do nothing here.
        _debrief.Bounced = n =>
        {
            if (n == 1 && ScoreNow() is int score)
            {
                _group.ReportBounce(score);
                _widgets?.SayBounce(score);
            }
            if (n == 1)
                _triggers?.Bounced();
        };
        // Nothing is reported while ScoreNow has no value.
        _debrief.Scored = () =>
        {
            if (ScoreNow() is int score)
            {
                _group.ReportScore(score);
                _widgets?.SayScore(score);
                _widgets?.Scored(score);
            }
        };
        // Medal facts go out on every landing change, but a logged flight sends them only when it
        // has both a landing and an on-blocks time.
        _debrief.LandingChanged = () => SendMedalFacts(_debrief?.Recorder.LandingNow());
        _debrief.FlightLogged = f =>
        {
            if (f.Landing is not null && f.OnBlocks.HasValue)
                SendMedalFacts(f);
        };
        _sim.InstrumentsSampled = v =>
        {
            // The flag is an int where 1 means on. Volatile.Read gives this sampling callback the
            // latest value written elsewhere.
            if (Volatile.Read(ref _medalsOn) == 1)
                _medalWatch.Sample(v, DateTime.UtcNow);
        };

        _widgets.Post = (type, payload) => Post("widgets." + type, payload);
        _widgets.Log = (level, text) => Log("widgets", level, text);
        _widgets.RecorderStatus = () => _debrief.Recorder.Status();
        _widgets.FuelUnits = () => _dispatch.FuelUnits();
        _widgets.GroupState = () => _group.Snapshot();
        _voice.InSimText = () => _widgets.Showing;
        _voice.WidgetsQuiet = () => _widgets.NeverByItself;
        _widgets.WarningPlace = () => _app.WarningPlace;
        // The place lookup gives the index's position for a code, or null when the index does not
        // know it.
        _widgets.Atis = (lat, lon, onGround, dest) => _dispatch.AtisFor(lat, lon, onGround, dest,
            code => _hangar.Service.Index.TryPlace(code, out var placeLat, out var placeLon) ? (placeLat, placeLon) : null);
        _widgets.PlanForChecks = () => _dispatch.ForChecks();
        _widgets.FlownType = () => _flownType;
        _widgets.NearestAirport = (lat, lon) => NearestAirport(lat, lon, 3)?.Icao;

        // Null means the event was sent. Otherwise the sim's refusal text is returned when it is
        // non-empty, or a fixed message when it is not. An optional value is sent as a one-element
        // array.
        _voice.SimSend = n =>
            _sim.Send(n.Event, n.Value is { } v ? new[] { v } : Array.Empty<uint>())
                ? null : _sim.SendRefusal is { Length: > 0 } r ? r : "ZENSAVIO has no sim link";
        _voice.RouteFacts = (text, words, ok) => Dispatcher.BeginInvoke(() =>
        {
            // Words are shown only when there are 14 or fewer, and null is passed otherwise.
            if (_voice.Settings.Overlay)
                _overlay.VoiceFlash(ok ? PillState.Dialog : PillState.Cancel, text,
                    words.Length <= 14 ? words : null);
        });

        _dispatch.LoadAircraft = (fuel, payload, done) => AircraftLoader.Load(_sim, fuel, payload, done);
        _sim.AircraftTitleChanged = (title, _) =>
        {
            // The cached aircraft inputs carry their title in Item1. They are dropped under the
            // lock when a different title loads, and a null title counts as empty.
            lock (_inputsLock)
            {
                if (_aircraftInputs is { } inputs && inputs.Item1 != (title ?? ""))
                    _aircraftInputs = null;
            }
        };
        _sim.InFlightChanged = on => _widgets.InFlightChanged(on);

        // Departure times and news are stamped with the UTC time at which the window's dispatcher
        // handles them.
        _group.DepartureTimeHeard = (code, utc, replay) =>
            Dispatcher.BeginInvoke(() => _gtime.Heard(code, utc, replay, DateTime.UtcNow));
        _group.DepartureNews = news =>
            Dispatcher.BeginInvoke(() => _spacing.Heard(news, DateTime.UtcNow));
        _group.StandingOwned = owned => Dispatcher.BeginInvoke(() =>
        {
            // Owned codes are noted first. A tab gets a new name only when it is missing or
            // differs, with an empty name falling back to the code (code ABC with name "" gives
            // tab ABC). Settings are saved and pushed once, and only when something changed.
            var changed = false;
            NoteStandingOwned(owned.Select(o => o.Item1));
            foreach (var (code, name) in owned)
            {
                if (!_app.StandingTabs.TryGetValue(code, out var tab) || tab != name)
                {
                    _app.StandingTabs[code] = name.Length > 0 ? name : code;
                    changed = true;
                }
            }
            if (changed)
            {
                SaveApp();
                PushApp();
            }
        });
        _group.LookChanged = (code, look) => Dispatcher.BeginInvoke(() => OnGroupLook(code, look));
        _group.StandingIdle = (code, name) =>
            Dispatcher.BeginInvoke(() => Post("group.standingIdle", new { code, name }));
        _group.NeedsVersion = min => Dispatcher.BeginInvoke(() =>
        {
            _widgets.Note("UPDATE ZENSAVIO  ·  this series flight needs " + min + " or newer to count you", 12);
            Post("app.toast", new
            {
                title = "Update ZENSAVIO to be counted",
                text = "This series flight needs ZENSAVIO " + min + " or newer. Update is on the left, just above Settings.",
                level = "warn",
            });
        });
        _group.StandingNamed = (code, name) => Dispatcher.BeginInvoke(() =>
        {
            // Unlike StandingOwned, the name is stored as given, even when it is empty.
            if (_app.StandingTabs.TryGetValue(code, out var tab) && tab == name) return;
            _app.StandingTabs[code] = name;
            SaveApp();
            PushApp();
        });
        _group.StandingReceived = raw =>
        {
            try
            {
                // A reply that is not a JSON object is dropped. A standing page gets country names
                // added before it is posted.
                if (JsonNode.Parse(raw) is not JsonObject message) return;
                if ((string?)message["type"] == "standing_page" && _debrief is not null)
                    message["countryNames"] = JsonSerializer.SerializeToNode(_debrief.CountryNames());
                Post("group.standing", message);
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                Log("group", "warn", "a standing group's answer could not be read: " + e.Message);
            }
        };
        _group.MapTraffic = raw =>
        {
            try
            {
                if (JsonNode.Parse(raw) is JsonObject message)
                {
                    // The latest map traffic is kept together with the time it arrived. Only
                    // JsonException is caught here.
                    _clubTraffic = (message, DateTime.UtcNow);
                    Post("group.mapTraffic", message);
                }
            }
            catch (JsonException e)
            {
                Log("group", "warn", "the standing group's map could not be read: " + e.Message);
            }
        };
        _group.Reseated = () => Dispatcher.BeginInvoke(() => _spacing.Reseated());
        _group.PlanSwapped = code => Dispatcher.BeginInvoke(() => TickGuard("the swapped plan", () =>
        {
            var state = _group.Snapshot();
            // The swapped plan is taken only while this pilot leads the group whose code matches.
            if (!state.IsLeader || state.Code != code) return;
            _dispatch.UseGroupRoute(state.Code, state.LeaderName ?? "", state.FlightPlan,
                state.Route ?? Array.Empty<AirportFix>(), state.Resolved, true);
        }));
        _group.RouteChanged = code => Dispatcher.BeginInvoke(() => TickGuard("the group's new route", () =>
        {
            var state = _group.Snapshot();
            // Only a member who is not the leader, in the matching group, takes the leader's
            // route.
            if (state.IsLeader || state.Code.Length == 0 || state.Code != code) return;
            // The first route for a code is always taken. Later changes are taken only while
            // Dispatch still holds that group's route, so a plan the pilot has replaced is kept,
            // and the join is logged once.
            var firstTake = _routeTakenFor != code;
            if (!firstTake && !_dispatch.HoldsGroupRouteOf(code)) return;
            _routeTakenFor = code;
            _dispatch.UseGroupRoute(state.Code, state.LeaderName ?? "", state.FlightPlan,
                state.Route ?? Array.Empty<AirportFix>(), state.Resolved, true);
            if (firstTake)
                Log("group", "info", "joined " + code + ": the leader's route is Dispatch's plan");
        }));
        _group.SeriesLive = offer => Dispatcher.BeginInvoke(() =>
        {
            Post("group.seriesLive", offer);
            // The in-sim note appears only when the offer lists no differences.
            if (offer.Differs.Count == 0)
                _widgets.Note(offer.Leader.ToUpperInvariant() + "'S LIVE FLIGHT HAS STARTED  ·  move across in ZENSAVIO's Group flight", 12);
        });
        _group.Moved = (from, to) =>
            Dispatcher.BeginInvoke(() => _widgets.Note("MOVED TO " + to + "  ·  your leg carries on", 8));
        // Invoke rather than BeginInvoke, so the stored medal, time-ask and spacing codes and the
        // triggers are renamed before the group service carries on.
        _group.CodeMoved = (from, to) => Dispatcher.Invoke(() =>
        {
            if (_medalCode == from) _medalCode = to;
            if (_timeAskCode == from) _timeAskCode = to;
            if (_spacingGroup == from) _spacingGroup = to;
            _triggers?.GroupCodeMoved(from, to);
            _widgets.Note("THIS FLIGHT IS NOW " + to, 8);
        });
        _group.OutOfGroup = code => Dispatcher.BeginInvoke(() =>
        {
            _widgets.Note("OUT OF GROUP " + code + "  ·  open ZENSAVIO to rejoin", 20);
            _voice.Say("warn", "group: out of group " + code + " after the connection dropped; Join is filled in with its code");
            // With no web view, the saved module is set to "wing" and persisted.
            if (Web is null)
            {
                _app.Module = "wing";
                SaveApp();
            }
        });
        // Null runway ends are passed through when _debriefFacts is null.
        _group.MapRunways = (icao, lat, lon) => AirportWeather.ForMap(_debriefFacts?.EndsFor(icao), lat, lon);

        _launcher.Post = (type, payload) => Post("launcher." + type, payload);
        _launcher.Log = (level, text) => Log("launcher", level, text);
        _launcher.StartSim = (simId, stepOptions) => StartSim(simId, stepOptions);

        _group.Post = (type, payload) => Post(type, payload);
        _group.Log = (level, text) => Log("group", level, text);
        _group.AirportPlace = icao =>
            _hangar.Service.Index.TryPlace(icao, out var lat, out var lon) ? (lat, lon) : null;
        _group.ChallengeLog = (level, text) => Log("group", level, text);
        _group.ChallengePlan = () => _dispatch.PlnForChallenge();
        _group.RacePlan = () => _dispatch.PlnForRace();
        _group.RaceRoute = (codes, legs) => _dispatch.SetRaceRoute(codes, legs);
        // A radius of 5 is passed, and the result is null while _extras is null.
        _group.IsAt = (lat, lon, icao) => _extras?.IsAt(lat, lon, icao, 5);
        // Without extras, the answer is false, false and an empty list.
        _group.ChallengeAirport = icao =>
            _extras?.ChallengeAirport(icao, 5) ?? (false, false, (IReadOnlyList<string>)Array.Empty<string>());
        _group.AtAirport = (lat, lon, icao) => _extras?.AtAirport(lat, lon, icao, 5);
        _group.AirportsWithin = (lat, lon, nm) =>
        {
            // Codes within the distance are resolved to positions. Any code the index cannot place
            // becomes NaN and is filtered out.
            var index = _hangar.Service.Index;
            return index.Within(lat, lon, nm)
                .Select(x => index.TryPlace(x.Item1, out var placeLat, out var placeLon)
                    ? (placeLat, placeLon)
                    : (double.NaN, double.NaN))
                .Where(p => double.IsFinite(p.Item1))
                .ToList();
        };
        _group.NearestAirport = (lat, lon) =>
        {
            try
            {
                // The search radius is 40. Any exception is traced as a warning, and null is
                // returned instead.
                return _hangar.Service.Index.Nearest(lat, lon, 40);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("group: the treasure hunt's nearest airport could not be looked up: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        };
    }
}
