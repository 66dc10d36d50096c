using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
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

        /// <summary>
        /// Wires every module's events to each other and to the page, then starts them. The order
        /// matters: most lambdas read fields such as _widgets, _overlay or _challenge only when
        /// they fire, so a field may be assigned after the handler that uses it, but any handler
        /// that fires before its field is set would meet null. Keep event sources quiet until their
        /// modules are started near the end.
        /// </summary>
        private async Task StartModules()
        {
            _app.Module = "home";
            _voice = new VoiceModule(this, (n, v) => Post(n, v));
            _voice.Engine.Logged += line => LogText("", "", line.Text);
            CrashLog.Recorded += summary => LogText("app", "warn", summary);
            _speech = new SpeechModule(_app, SaveApp, (module, section) => Reveal(module, section),
                (n, v) => Post(n, v), () => _voice.Engine)
                { KeyCheck = result => Post("speechKey", result) };
            // The check delegate reads _cardsKey itself. It is only called later, after this
            // assignment has finished, so the field is set by the time it runs.
            _cardsKey = new CardsKey(_app, SaveApp, (module, section) => Reveal(module, section),
                (n, v) => Post(n, v), () => _cardsKey.KeyCheck(_app.CardsApiKey))
                { KeyCheck = result => Post("cardsKey", result) };
            _voice.Engine.Speaker = _speech.Speaker;
            _voice.Start();

            // Clearing the listeners first means Trace output goes only to the app log. The
            // default listener no longer receives it.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new LogTraceListener(Log) { Limit = 20 });

            DevLog.Start(LogText);
            if (AppSettings.LoadNote is string note) Log("app", "warn", note);

            ApplyAccent();
            foreach (var line in _migration) Log("app", "info", line);
            if (App.RestoreProblem is string problem) Log("app", "error", problem);
            if (App.RunKeyNote is string keyNote) Log("app", "info", keyNote);
            StartTray();
            // _group is created here, but it only reaches the relay in StartModule near the end,
            // and only when the terms are agreed. Everything between configures it without any
            // network traffic.
            _group = new GroupService(_app.RelayUrl, _app.DevMode) { BestBy = _app.LandingBestBy};
            // An unparsable relay URL leaves the host empty rather than throwing. For example,
            // "not a url" gives ServerHost "".
            var relayHost = Uri.TryCreate(Places.BaseFromRelay(_app.RelayUrl), UriKind.Absolute, out var rUri)
                ? rUri.Host : "";
            Places.ServerHost = relayHost;
            // Marks the server as shut whenever the terms are not agreed. This is the same
            // condition that keeps the group client from starting below.
            Places.ServerShut = !TermsOk;
            _group.SetTerms(_app.TermsAgreed);
            _group.Restore(_app.PilotName, _app.RecentCodes, _app.CreatorGroupCode, _app.FollowTarget,
                _app.LeaderKeys);
            _group.Log += LogText;
            // The ticket is consumed once: it is cleared and saved straight away, so the next
            // start does not resume the same group again.
            if (_app.ResumeAfterUpdate is ResumeTicket ticket)
            {
                _timeKeptFor = ticket.Code;
                _group.ResumeAfterUpdate(ticket);
                _app.ResumeAfterUpdate = null;
                SaveApp();
            }
            // The build identity this app tells the group relay.
            _group.SetAppVersion(Flavour.ForRelay(VoiceLink.Engine.Version));
            // The offer is hidden when the pilot chose "later" for this exact version on this
            // install. A later release shows again. setup is true only when the notice carries an
            // installer.
            _group.UpdateAvailable += notice =>
                Post("update", new
                {
                    version = notice.Version,
                    size = notice.Size,
                    url = notice.Url,
                    setup = notice.Installer.Length > 0,
                    show = !_app.LaterVersion.Matches(notice.Version, _installTag)
                });
            _group.StateChanged += RefreshMapLocation;
            _group.AirportsNeeded += codes => _ = _sim.LookUpAirports(codes);
            _group.Persist += SaveApp;
            _sim.Log += LogText;
            _sim.Position += RidePosition;
            // Two handlers are attached to Connection, this one and the simFacts one further down.
            // Each connection change posts both messages.
            _sim.Connection += (up, status) => Post("sim", new { up, status = CleanSimStatus(status)});
            _sim.AirportsResolved += found => Post("simAirports",
                new { found = found.Select(p => new { p.Code, p.Name, p.Lat, p.Lon})});
            _sim.AirportListLearned += (from, found) =>
            {
                _widgets.PositionScan(from);
                // Only the "view" scan reports a pending count. Any other source resets the count
                // to 0.
                Post("simpending", from == "view" ? found.Count : 0);
                if (from == "view" && _lastPos is { } at)
                    _widgets.AirportHere(found.Select(a => new {
                            a.Code, a.Name, a.Lat, a.Lon, a.SurfaceDir, a.PlaneCount,
                            a.Offset, Windsock = a.WindsockLon != a.Lon || a.WindsockLat != a.Lat
                                    ? new { lat = a.WindsockLat, lon = a.WindsockLon } : null
                        }), at.Lat, at.Lon);};
            _sim.Landed += LandingConditionsNow;
            _sim.Flight += flight => _widgets.ObserveFlight(flight);
            _sim.GroundChanged += LandingConditionsNow;
            // Fresh when turned on so the runway that is reported is the one in use NOW.
            _sim.InFlightChanged += on => { if (on) _sim.RefreshWind(); };
            _sim.Position += RidePositionForGround;
            _sim.AirportLayout += layout =>
                Post("simAirportLayout", new { code = layout.Ident, layout = layout.Layout});
            _sim.AirportFactsReady += facts => Post("simAirportFacts", new
            {
                code = facts.Code, name = facts.Name, lat = facts.Lat, lon = facts.Lon,
                runways = facts.Runways.Select(r => new
                {
                    end = r.End, heading = r.Heading, length = r.Length, width = r.Width,
                    ilsFreq = r.IlsFreq, ilsCourse = r.IlsCourse, ilsIdent = r.IlsIdent
                }),
                frequencies = facts.Frequencies.Select(f => new
                {
                    name = f.Name, mhz = f.Mhz, kind = f.Kind
                })
            });
            _sim.AirportIls += (code, ils) => Post("simAirportIls", new
            {
                code,
                ils = ils.Select(i => new
                {
                    runway = i.RunwayEnd, kind = i.Kind, ident = i.Ident,
                    freq = i.Frequency, course = i.Course,
                    lat = i.Lat, lon = i.Lon,
                    heading = i.GsHeading, angle = i.GsAngle,
                    offsetLat = i.OffsetLat, offsetLon = i.OffsetLon
                })
            });
            _sim.AirportRunways += (code, runways) => Post("simAirportRunways", new
            {
                code,
                runways = runways.Select(r => new
                {
                    end = r.End, heading = r.Heading, length = r.Length, width = r.Width,
                    lat = r.Lat, lon = r.Lon
                })
            });
            _sim.Connection += (up, status) => Post("simFacts", new
            {
                up, status = CleanSimStatus(status), target = _sim.FactsTarget
            });
            _sim.Navaids += PostNavaids;
            _sim.Approach += a =>
            {
                _lastApproach = a;
                _widgets.Observe(_lastApproach);
                _widgets.ObserveGround(a);
                object frame = a;
                Post("simApproach", frame);
            };
            _sim.ApproachIls += a =>
            {
                // The ILS frame only updates the last full approach frame. Until a full frame has
                // arrived, _lastApproach stays null and the ILS numbers are dropped.
                SimApproach? base_ = _lastApproach;
                _lastApproach = base_ is null ? null : base_ with
                {
                    DeviationDots = a.Dots,
                    GlideIlsError = a.GlideError
                };
                // ApproachIls can fire off the UI thread, so the snapshot is posted through the
                // dispatcher.
                _ = Dispatcher.InvokeAsync(() => PostApproachSnapshot());
            };
            _sim.LandingConditions += conditions => _widgets.ObserveConditions(conditions);
            _sim.Aircraft += (title, key) => Post("simAircraft", new { title, key = key ?? ""});
            _sim.AircraftType += type =>
            {
                var kind = AircraftKinds.FromModel(type);
                string category = CategoryOf(type);
                // Nothing is posted when both the kind and the category are unknown, so the page
                // keeps its last value.
                if (kind.Length > 0 || category.Length > 0)
                    Post("simAircraftKind", new { kind, category});
            };
            _discord = new DiscordPresence((status, height) => Post("discord", new { status, height}));
            _sim.AircraftKind += category =>
                _discord.UpdateHangar(_sim.Launched?.title ?? "", _sim.Launched?.key ?? "", category);
            _overlay = new OverlayController(_app, SaveApp, (n, v) => Post(n, v), CurrentOverlayFrame, Dispatcher)
                { KeyCheck = result => Post("voiceKey", result) };
            _overlay.Changed += RefreshMapLocation;
            _voice.Flash += (st, label, say) => _overlay.Flash(st, label, say);
            _voice.StatusChanged += () => _overlay.SetVoiceResting(VoiceResting(),
                _voice.Settings.OverlayIdleDot);
            _hangar = new HangarModule(this, Settings.Dir,
                (n, v) => Post(n, v), LogText, SimService.RunningSimsNow, SimService.RunningSims,
                Places.BaseFromRelay(_app.RelayUrl));
            _dispatch = new DispatchModule(this, Settings.Dir, (n, v) => Post(n, v), LogText, _hangar,
                OpenUrl);
            var extras = _extras = new FlightExtras(() => _hangar.Service.Index, _dispatch.EndsFor,
                (folder, _) => ShellOpen(folder));
            Logbook.Runways = extras.Geometry;
            LandingScore.KindOf = type => AircraftKinds.FromModel(type);
            var scoreEx = _scoreEx = new ScoreExceptions(Places.BaseFromRelay(_app.RelayUrl), Settings.Dir,
                BuildKind(), () => _installTag, (name, line) => LogText(name, "warn", line));
            LandingScore.LeftOut = _scoreEx.LeftOut;
            _debrief = new DebriefModule(Settings.Dir, (n, v) => Post(n, v), LogText,
                DebriefGroup, _dispatch.PlanFrom, _dispatch.PlanTo,
                NearestAirport, () => _hangar.Service.ReportId(), this,
                PrintPageToPdf, SnapPage,
                _debriefFacts = new AirportFacts(
                    () => new HashSet<string>(FlightLog.ReadAll()
                        .SelectMany(f => new[] { f.Origin, f.Destination })
                        .Where(c => c.Length == 4), StringComparer.OrdinalIgnoreCase),
                    (code, _) => SoftResetForFacts(code)),
                extras.For,
                extras.LandedRunway,
                Logbook.Award)
            {
                FleetPicture = type => _hangar.Service.PictureFile(type),
                ScoreExceptions = scoreEx,
                OpenFolder = ShellOpen
            };
            scoreEx.Changed += _ => _debrief.ReScore();
            _debrief.FleetNames = () => _hangar.Editions.Names;
            _debrief.FleetMerges = () => _hangar.Editions.Merges();
            _debrief.MergeFleet = (was, into) => _hangar.MergeEdition(was, into);
            _debrief.RenameFleet = (key, name) => _hangar.NameEdition(key, name);
            _debrief.Recorder.RecordEverything = _app.RecordEveryFlight;
            _debrief.PassportDepartures = _app.PassportDepartures;
            _hangar.Service.Visited += poi => _ = _debrief.Passport.NoteVisit(poi);
            _hangar.PictureChanged += _debrief.Places.Invalidate;
            _hangar.OpenFolder = ShellOpen;
            _debrief.Recorder.Bounced += _ => _overlay.Fanfare("bounce");
            _debrief.Recorder.RolledOut += () => _overlay.PerfectFanfare(_sim.EndState);
            _debrief.Recorder.RolledOut += () => _overlay.HangarDirections(false);
            _debrief.Recorder.Saved += flight => UpdateLanding(flight);
            _sim.Instruments += _debrief.Info.Read;
            _medalWatch.Group = MedalGroup;
            _widgets = new WidgetsModule(Settings.Dir, (n, v) => Post(n, v), LogText,
                _sim, () => _debrief.Recorder.State, _overlay, RouteForFlight,
                () => _debriefFacts.Categoryless.FirstOrDefault() ?? "",
                () => _group.State);
            _overlay.WidgetsShowing = () => _widgets.Shown;
            _overlay.NeverByItself = () => _widgets.NeverByItself;
            // When widgets are set never to show by themselves, the overlay is held back from the
            // start, before any flight data arrives.
            if (_widgets.NeverByItself) _overlay.HoldBack();
            _widgets.Speech = _speech;
            _widgets.WarningPlace = () => _sim.Launched?.title is { } t ? _hangar.Service.ModelName(t) : "";
            _widgets.AtisFrom((lat, lon, rain, type) =>
            {
                // The category falls back in three steps: the recorder's state, then the sim's
                // aircraft kind, then a classification of the aircraft type alone.
                var cat = _debrief.Recorder.State.Category;
                if (cat is null or "") cat = _sim.AircraftKind;
                if (cat is null or "") cat = FlightLog.Classify(new FlightLog { Aircraft = type}).Category;
                return WidgetAtis.Line(_dispatch.ReportHere(lat, lon), _lastSurface,
                    useMetar: _app.AdizUseMetar, useSim: _app.AdizUseSim, sinceMs: _app.AdizSinceMs,
                    raining: rain, airspeed: _sim.Launched?.airspeed,
                    flaps: _lastApproach is { } ap && WidgetAtis.Levers.Settled(ap.rawFlap) ? ap.flaps : "",
                    onGround: _sim.GroundFact ?? (_lastApproach is { } gg
                        && gg.agl < 20 && gg.gearDown && (gg.airspeed ?? 200) < 100),
                    category: cat);
            });
            _widgets.PlanChecksFrom(
                () => _dispatch.Plan is { } p
                    ? new PlanForChecks(p.Code, p.Airport.Ident, p.Airport.Lat,
                        p.Airport.Lon, p.From, p.To) : null,
                () => _sim.Launched?.key ?? "",
                (lat, lon) => _simPlaces.Nearest(lat, lon, 8000)?.Code ?? "");
            _voice.Engine.SendToSim = VoiceToSim;
            _voice.Engine.SendNumber = s => _sim.SendNumber(s);
            _voice.Engine.Answer = VoiceAnswer;
            _voice.Engine.SimSaid += ApplyKeeps;
            _voice.ListAircraftControls = ListAircraftControls;
            _dispatch.LoadAircraft = (w, d, done) =>
                _sim.LoadOefFuel(w, d, tanks => done(tanks is not null,
                    tanks is null ? ""
                        : $"about {(int)Math.Round(tanks.Weights.Sum())} kg of fuel")) ;
            _dispatch.SimWindAt = SimWindAt;
            _sim.Aircraft += (_, key) => { _dispatch.Reboard(key); _widgets.NowWith(key); };
            _sim.InFlightChanged += on =>
            {
                // The hangar question is asked only when the flight ends. The answer is true only
                // when the matching edition file has the .siggy extension.
                if (!on)
                {
                    _ = _sim.PilotsTitle(out var pilot);
                    FileInfo[] known = _hangar.Service.EditionStatus(pilot);
                    string canon = _sim.Launched?.title is { } lt
                        ? _hangar.Service.EditionOfTitle(lt) ?? _hangar.Service.EditionOfTitle(pilot) ?? ""
                        : _hangar.Service.EditionOfTitle(pilot) ?? (_sim.AircraftOption ?? "");
                    _debrief.AskHangarAfterFlight(
                        known.FirstOrDefault(f => f.Name == canon)?.Extension == ".siggy");
                }
            };
            _group.LeaderTime += (gc, kt, running) =>
            {
                // The overlay countdown opens only while no conga countdown is active. Stopping
                // always closes it.
                if (running && _countdowns?.CongaOn is null) _overlay.OpenCountdown(gc, kt);
                else if (!running) _overlay.CloseCountdown();
            };
            _group.Departure += _overlay.ShowDeparture;
            _group.StandingOwned += gates =>
            {
                _heard = gates;
                Post("standing", gates.Select(p => new { code = p.Code, name = p.Name}));
            };
            _group.LookChanged += (code, look) =>
                Post("groupLook", new { lookCode = code, shownAs = look.ShownAs});
            _group.StandingIdle += (callsign, operation) =>
            {
                if (_app.AdviserNewPilot)
                    _voice.Engine.Say(ZensaVio.Voice.Wording.Standing(callsign, operation));
                else TrayNotice("New pilot in your group - ZENSAVIO in People", callsign,
                    () => { Activate(); Post("go", Identity.ModuleName[SeatedIn.People]); });
            };
            _group.UpdateNeeded += version =>
            {
                var note = $"This release (ZENSAVIO {version}) came down in a new building on "
                    + "the group server. This copy does not update itself, so it cannot heal; "
                    + "download the installer again.";
                LogText("app", "warn", note);
                TrayNotice("ZENSAVIO needs reinstalling", note, () => ShellOpen(_lastNotice?.Installer ?? ""));
                _overlay.Caption($"ZENSAVIO {version} - download the installer again",
                    "This release is not on this install");
                _ = _overlay.DismissCaption(12000);
            };
            _group.StandingSeen += (callsign, picture) => Post("standingSeen", new { callsign, picture});
            _group.StandingReply += text =>
            {
                if (_app.AdviserNewPilot) _voice.Engine.Say(text);
                else TrayNotice("Your mark's pilot arrived", text,
                    () => { Activate(); Post("go", Identity.ModuleName[SeatedIn.People]); });
            };
            _group.MapTraffic += typed =>
            {
                if (typed == "region") _widgets.NowWith(_sim.Launched?.key ?? "");
                else if (typed == "companion") _hangar.Service.RequestCoverage();
            };
            _group.Reseated += () =>
            {
                _debriefFacts.Forget();
                // After a reseat, the board reloads only when the loaded plan's origin or
                // destination has no runway in the new region.
                if (_dispatch.LoadedLive is { } lv
                    && (_dispatch.RunwaysAt(lv.From.Lat, lv.From.Lon).Count == 0
                        || _dispatch.RunwaysAt(lv.To.Lat, lv.To.Lon).Count == 0))
                    _ = _dispatch.ReloadBoard(reason: "to see the new region's runways on the map");
                _ = _hangar.RepairServerCopy(true);
                _wxFriend = null;
                _wxFriendString = null;
            };
            _group.PlanSwapped += where => { _dispatch.RefreshBoards(); _widgets.YourWeatherMoved(); _widgets.RefreshYourWindow(); LogText("app", "info",
                "The group's plan and notice board were updated from " + (where == "" ? "the saved copy" : where) + "."); _widgets.Pump(); };
            _group.RouteChanged += where =>
            {
                _ = _dispatch.ReloadBoard(refresh: false, reason: "to put the new group route on the map");
                _widgets.YourWeatherMoved();
                _widgets.RefreshStepped();
                Post("map", new { when = DateTimeOffset.Now.ToUnixTimeSeconds(), by = where });
                // The route is spoken only when the page is hidden or absent. A visible page shows
                // it on the map instead.
                if (_page is not { } page || !page.IsVisible)
                {
                    var gs = _group.State;
                    var leg = gs.Plan?.Where(e => e.Depart is not null && e.Arrive is not null)
                        .FirstOrDefault(e => StringComparer.OrdinalIgnoreCase
                                .Equals(e.Depart!.Ident, gs.PlaceCode));
                    var name = leg is null ? gs.PlaceCode : Identity.GroupName(leg.Depart!.Ident);
                    var colour = Readout.ColourName(name);
                    _voice.Engine.Say($"The route is in the group {colour} on the map.");
                }
            };
            _group.SeriesLive += offer =>
                Post("seriesLive", new { code = offer.Code, off = offer.Off, next = offer.Next});
            _group.Moved += (code, name) =>
            {
            };
            _group.CodeChanged += (from, to) =>
            {
                // The creator code is cleared whenever the group code changes, so a stale creator
                // code is never restored.
                _app.CreatorGroupCode = "";
                SaveApp();
            };
            _group.DroppedOut += why => LogText("app", "info",
                why == "expired"
                    ? "Forgot the group code after 90 days away"
                    : (_group.State.CreatorGroup
                        ? "Taken off the procedures broadcast: the server recognised "
                          + "more than one logon called this name, so the group code was "
                          + "forgotten rather than me, and any other copy logged in with "
                          + "this name has been stopped from taking it again too" : "Left the group"
                          + (why == "kicked" ? ": the server did not recogniesse the code, "
                                + "so it was forgotten" : "")));
            _widgets.RunwaysFrom((code, lat, lon) =>
            {
                var set = AirportWeather.Shared(_dispatch.Dat);
                var source = AirportWeather.EndsFor(set, code, _widgets.StationOf(code) ?? code);
                // Runways are returned only when both a latitude and a longitude are given.
                // Uncategorised ends are always kept. Categorised ends are kept only within
                // SimGroundNm of that point.
                if (lat is { } a && lon is { } o)
                    source = source.Where(e => e.Category == ""
                        || FlightLog.GoundDistanceNm(a, o, e.Lat, e.Lon) <= DispatchModule.SimGroundNm)
                        .ToList();
                else return new List<MapRunway>();
                return [.. source.Select(e => new MapRunway { Name = e.End, Category = e.Category,
                    Lat = e.Lat, Lon = e.Lon, Glide = e.Glide, Heading = e.Heading,
                    Elevation = e.Elevation, ThresholdLon = e.ThresholdLon, ThresholdLat = e.ThresholdLat,
                    Length = RunwayGeo.Segment(e, 0, e.Length, 0, e.Length).Metres,
                    Inset = e.Length is > 0 and <= 20000 ? 2000.0 / e.Length : 0.12,
                    OffsetLat = e.OffsetLat, OffsetLon = e.OffsetLon, Displaced = e.Displaced,
                    Width = e.Width, Surface = e.Surface, Elevated = e.Elevated,
                    Ils = e.Ils, IlsFreq = e.IlsFreq, IlsCourse = e.IlsCourse,
                    AuthoredWidth = e.AuthoredWidth,
                    Detail = e.Category == "" ? ""
                    : $"At {FlightLog.Metres(e.Length)} m long, {e.Category}." })];
            });
            _launcher = new LauncherModule(this, Settings.Dir, (n, v) => Post(n, v), LogText,
                _sim, (ident, path) =>
                {
                    var r = AirportPrograms.Start(ident, path);
                    // A program starting successfully counts as a break in the debrief.
                    if (r.Ok) _debrief.NoticeBreak("", "");
                    return r;
                }, OpenUrl);
            _challenge = new ChallengeModule(_group, _sim, (n, v) => Post(n, v), LogText,
                lastPosAt: code => _hangar.Service.Index.Airports
                    .FirstOrDefault(a => a.CodeIs(code)) is { } a ? (a.aLat, a.aLon) : null,
                store: new ZensaVio.Group.ChallengeStore(Settings.Dir));
            ChallengeStarters.Start(Settings.Dir, LogText);
            _challenge.LoadPln = () => { _challenge.ZoneFile = _dispatch.OpenPln(); _challenge.LoadZone(); };
            _challenge.LoadRacePln = () => _challenge.StartFile = _dispatch.OpenPln();
            _challenge.RaceRoute = (codes, runs) => { LoadOnlyRoute(codes); _widgets.RaceRoutes(runs); };
            if (_app.ChallengeInAir is { } carried)
            {
                _challenge.CarriedLeg = carried; _app.ChallengeInAir = null; SaveApp();
            }
            // Overrides win whenever any exist at the point, and the answer is then exact. With no
            // overrides, null is returned so the caller decides.
            _challenge.Tracker.IsAt = (lat, lon, code) => _hangar.Overrides.Places(lat, lon) is var f && f.Any()
                ? f.Exists(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
                : null;
            _challenge.AirportCheck = guess => _hangar.Service.Index.Airports
                .FirstOrDefault(a => a.CodeIs(guess)) is { } a
                    ? (true, a.ActiveScenery(), a.PathDisplays(50))
                    : (false, false, (IReadOnlyList<string>)[]);
            _challenge.AtAirport = (lat, lon, code) => _hangar.Overrides.Places(lat, lon) is var f && f.Any()
                ? f.Exists(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
                : _hangar.Service.Index.Airports.Where(a => a.CodeIs(code))
                    .OrderBy(a => ZensaVio.Dispatch.FlightLog.GoundDistanceNm(a.aLat, a.aLon, lat, lon))
                    .Any(a => Geodesic.GcNm(a.aLat, a.aLon, lat, lon) <= 1.0);
            _challenge.AirportsNear = (la, lo, nm) => _hangar.Service.Index.Airports
                .Select(a => (d: Geodesic.GcNm(a.aLat, a.aLon, la, lo), lat: a.aLat, lon: a.aLon))
                .Where(a => a.d <= nm).OrderBy(a => a.d).Select(a => (a.lat, a.lon)).ToList();
            _challenge.NearestAirportCode = (la, lo) => _hangar.Service.Index.Airports
                .Select(a => (a.Label, d: Geodesic.GcNm(a.aLat, a.aLon, la, lo)))
                .OrderBy(a => a.d).FirstOrDefault().Label is { Length: > 0 } lbl
                ? RouteModel.CodeOf(lbl) ?? "" : "";
            _challenge.RunwaysOf = code => [.. _dispatch.EndsFor(code).Select(p => (p.Lat, p.Lon, p.Heading, p.Length))];
            _challenge.Popup = b =>
                TrayPopup("ZENSAVIO", b, _app.BannerByCalloutByDefault ? _widgets.BannerCallout : "");
            _challenge.Notice = b => _overlay.Caption(b);
            _challenge.LegCounted = _ => _overlay.Fanfare("good");
            _overlay.Counted = () => _challenge.LastCount;
            _challenge.SoloFinished = (_, st) => _overlay.Finished(st);
            _challenge.SeriesLeg = (r, i, st) => _overlay.LegDone(r, i, st);
            _debrief.Recorder.Bounced += _ => _overlay.Caption(_challenge.Banner,
                new Dictionary<string, OverlayColour> { ["callout"] = _challenge.BannerColour });
            _debrief.Recorder.RolledOut += () => _overlay.CleanUp();
            _widgets.ChallengeSource = () => _challenge.View;
            _widgets.RaceClockSource = () => _challenge.Tracker.Clock;
            _widgets.RaceNextSource = () => _challenge.Tracker.NextGate;
            _widgets.TickerSource = () => _challenge.Ticker;
            _challenge.FinishShowRunning = () => _app.BannerCountdownFinish;
            _widgets.HuntClockSource = () => _challenge.Tracker.HuntClock;
            _triggers = new TriggersModule(this, Settings.Dir, (n, v) => Post(n, v), LogText,
                _sim, new TriggerHost
                {
                    AircraftTitle = () => _sim.Launched?.title ?? "",
                    AircraftKey = () => _sim.Launched?.key ?? "",
                    AirportAt = (la, lo) => _dispatch.NearestAirport(la, lo, 5000).code,
                    OverlaySets = () => _page?.AllSets() ?? ["taxi"],
                    ChosenPrograms = () => _launcher.Chosen(),
                    RememberProgram = (p, k) => _launcher.Remember(p, k),
                    ApplySet = set => SetActiveOverlay(set),
                    Say = t => _voice.Engine.Say(t),
                    SendKey = t => _mic.SendKey(t),
                    SimInFront = () => VoiceLink.Engine.ForegroundProcess().StartsWith("FlightSimulator", StringComparison.OrdinalIgnoreCase),
                    BringSimToFront = SimFront.Bring,
                    AircraftControls = AircraftControlsForTriggers,
                    Shared = new ControlShare(Places.BaseFromRelay(_app.RelayUrl),
                        Settings.Dir, BuildKind(), () => _installTag, LogText),
                    PhraseName = word => word == ControlShare.Any ? "Other phrases" : word,
                    Phrases = () => _speech is { } s ? s.Phrases().Select(p => (p.Word, p.Text)).ToList()
                        : new List<(string, string)>(),
                    AddPhrase = say =>
                    {
                        // The voice settings page is revealed only while speech exists. Without
                        // it, the tuple's second part explains the failure.
                        if (_speech is { } s) Reveal(StartedIn.Voice, ModuleKind.Settings);
                        var r = _speech?.Add(say) ?? ("", "ZENSAVIO is not in front.");
                        return r;
                    },
                    Group = () => _group.State,
                    NmToDescent = i => NmNow(i) is { } n && Target(i)?.ToFt is { } d
                        ? Math.Max(0, (n - Target(i)!.CruiseFt * 6076.118 / d) / 1852.0) : -1,
                    CruiseFt = () => _sim.LastInstruments is { } i && Target(i) is { } t ? t.CruiseFt : null,
                    NmLeft = i => NmNow(i) switch { { } n => Geodesic.Round(n / 1852.0, 2), _ => -1},
                    ShowMessage = Prompt.ShowBesideSim,
                    LoadFuel = done => _sim.LoadOefFuel("", 0, tanks =>
                        done(tanks is not null, tanks is null ? "" : "fuel and weight from the aircraft's own weight file")),
                    OpenUrl = OpenUrl,
                    Overlays = action => _overlay.Drive(action),
                    Voice = (field, value) =>
                    {
                        string shown = _voice.Settings.SaveTo(field, value);
                        // An empty value resets the field, so the reply says it went back to
                        // normal rather than echoing the saved text.
                        return value == "" ? $"{field} now uses its normal value" : shown;
                    },
                    VoiceProfiles = () => _voice.Engine.Voices.Select(v => (v.Id, v.Name)).ToList(),
                    Mark = _overlay.External,
                    Answer = VoiceAnswer
                });
            _dispatch.BriefingArrived += _triggers.Briefing;
            _debrief.Recorder.RolledOut += () => _triggers.LandingToStep();
            _voice.Engine.Executed += (command, text, handled) => _triggers.OnVoice(command, text, handled);
            _health = new SimHealthModule(this, _app, SaveApp,
                PostHealth, LogText, _sim,
                (lat, lon, metres) => _dispatch.NearestAirport(lat, lon, metres) is { code.Length: > 0 } near
                    ? (near.code, near.name) : null,
                () => Downloads.MsfsCommunity(Settings.Value("InstalledPackagesPath"))?.FullName ?? "",
                () => Downloads.MsfsStores(Settings.Value("InstalledPackagesPath")),
                Places.BaseFromRelay(_app.RelayUrl), BuildKind(), () => _coveragePulling);
            _health.Open = ShellOpen;
            _health.IsAddonAirport = code =>
            {
                var set = AirportWeather.Shared(_dispatch.Dat);
                // True when the code, or its station, is in the shared set. Otherwise the result
                // is null, never false.
                return set.Contains((code ?? "").Trim().ToUpperInvariant()) ? true
                    : set.Contains(AirportWeather.StationOf(
                        code ?? "", new HashSet<string>(set, StringComparer.OrdinalIgnoreCase)))
                        ? true : null;
            };
            _health.CommunityAddons = () => _hangar.Service.Index.ActiveAddons;
            InSimUiStart();
            _health.LibraryNames = _hangar.Service.LibraryNames;
            _finder = new CrashFinder(Settings.Dir, _hangar, PostHealth, LogText,
                folder => ShellOpen(folder), SimService.RunningSims);
            _health.Finder = _finder;
            _finder.NeedsAnswer = () => _sim.ManualLast();
            // Memory is trimmed only while nothing is connected, launched or sampling, with 20000
            // passed as the period.
            _trim = new MemoryTrim(() => _sim.Connected || _sim.Launched is not null
                    || _debrief.Recorder.Sampling,
                LogText, 20000);
            _sim.InFlightChanged += _ => _trim.Check();
            _av = new AvModule(Settings.Dir, (n, v) => Post(n, v), LogText,
                file => _dispatch.PlanFile = file,
                () => VoiceLink.Engine.ForegroundProcess().StartsWith("FlightSimulator", StringComparison.OrdinalIgnoreCase),
                SimFront.Bring,
                p => ProcessInfo.Describe(VoiceLink.Config.Settings.Value("SimFolder", ""), p),
                ShellOpen);
            // EnsureHandle creates the window handle even while the window is hidden in the tray,
            // so the file dialogs always have an owner.
            var mainHwnd = new WindowInteropHelper(this).EnsureHandle();
            _av.BackToZensavio = () => Post("go", Identity.ModuleName[SeatedIn.EchoDepartment]);
            _av.Pilot = () => _hangar.Service.Account.Who;
            _av.Version = VoiceLink.Engine.Version;
            _av.SaveAs = name => SaveAs(name, mainHwnd);
            _av.OpenFile = () => OpenFile(mainHwnd);
            _av.Airport = code => _hangar.Service.Index.Airports
                .FirstOrDefault(a => a.CodeIs(code)) is { } a
                    ? (a.Label, a.aLat, a.aLon) : ((string, double, double)?)null;
            _av.Hangar = () => _hangar.Service.Index.Aircraft
                .Select(a => new AvModule.HangarAircraft(a.DisplayName, a.Version, a.FolderName))
                .ToList();
            _feedback = new FeedbackSender(Places.BaseFromRelay(_app.RelayUrl),
                (file, why) => LogText("app", "warn", $"Tried to send {file} to the server, but {why}"));
            _api.Log += (line, level) => LogText("app", level, $"API: {line}");
            _api.Status = () => new
            {
                ias = _sim.LastInstruments?.IndicatedAirspeed, alt = _sim.LastInstruments?.Altitude,
                lat = _lastPos?.Lat, lon = _lastPos?.Lon,
                track = _sim.LastInstruments?.Heading, groundSpeed = _sim.LastInstruments?.GroundSpeed,
                claimed = _api.Claimed.Keys
            };
            _api.ResolveRequested += codes => _ = _sim.LookUpAirports(codes);
            if (_app.LocalApi) _api.Start();
            StartDeck();
            _obs = new ObsModule(Path.Combine(AppContext.BaseDirectory, "resources"),
                (level, line) => LogText("app", level, $"OBS: {line}"),
                Dispatcher, 3302)
            { MapData = ObsMapData,
                Bar = () => _overlay.BarFrame(),
                Cards = () => { var b = _overlay.BannerOf();
                    // Only the low 24 bits of the wash are kept. Casting it unchecked drops the
                    // alpha byte without an overflow exception.
                    return (b.cards, b.text, unchecked((int)b.wash) & 0xFFFFFF, b.degraded, b.scale); },
                Set = name => _widgets.ObsFrame(name) };
            if (_app.ObsOn) _obs.Start();
            _overlay.ObsOn = () => _obs.Running;
            _inSim = new InSimModule(_sim, LogText, new InSimHost
            {
                Group = () => _group.State,
                Counted = () => _challenge.LastCount,
                Spacing = () => _app.TileSpacing,
                Sets = () => _page?.AllSets() ?? (IReadOnlyList<string>)["taxi"],
                ActiveSet = () => string.Join(",", _page?.SelectedSets() ?? [""]),
                OverlaysShown = () => _app.OverlaysOn,
                VoiceArmed = () => _voice.Heard,
                ToggleOverlays = () => _overlay.Drive(_app.OverlaysOn ? "off" : "show"),
                ToggleSet = name => _overlay.Drive("set " + name),
                ToggleMute = () => _overlay.Drive(_app.OverlaysMuted ? "sound on" : "sound off"),
                FlowOn = () => _flowMonitors.Show(),
                FlowActiveSet = () => _app.FlowActiveSet,
                FlowOverlay = n => _flowMonitors.Drive(FlowMonitorManager.MonitorFlag(n) + " on"),
                FlowSet = name => _flowMonitors.Drive(FlowMonitorManager.MonitorFlag(_app.FlowActiveSet) + " " + name),                RouteBeacons = () => _app.RouteRunwayBeacons,
                SetRouteBeacons = on => _group.Adopt(() => _app.RouteRunwayBeacons = on),
                Route = RouteForFlight,
                // The sketch markers the overlay's own minimap draws.
                Markers = () =>
                {
                    var start = new List<MapMarker>();
                    var finish = new List<MapMarker>();
                    var ring = new List<MapMarker>();
                    foreach (var leg in _group.State.Plan ?? [])
                    {
                        if (leg.Depart is { } d)
                            start.Add(new() { Icon = d == _group.State.Plan![0].Depart
                                ? "departure" : "continue", Code = d.Ident });
                        if (leg.Arrive is { } a) finish.Add(new() { Icon = "arrive", Code = a.Ident });
                    }
                    if (WidgetsModule.Ready(_group.State.Access.OverlayLegs)
                        && _sim.LastInstruments is { } i && (i.Latitude, i.Longitude) != (0, 0))
                        ring.Add(new() { Icon = "aircraft", Lat = i.Latitude, Lon = i.Longitude,
                            Heading = i.Heading });
                    if (_dispatch.Plan is { } p)
                        ring.Add(new() { Icon = "destination", Lat = p.Airport.Lat, Lon = p.Airport.Lon,
                            Rotate = false });
                    return new MarkerPlan { Start = start, Finish = finish, Ring = ring };
                },
                Runways = code => AirportWeather.EndsFor(
                    AirportWeather.Shared(Path.Combine(AppContext.BaseDirectory, "resources", "runways.txt")), code),
                LiveryCode = LiveryCodeFor,
                TestLivery = TestLiveryCode,
                GroupMarkers = () =>
                {
                    var m = _group.MarkedGate;
                    // With no marked gate, Finish is empty. Otherwise there is one marker at the
                    // first point, rotated only when AimDegrees is zero or more.
                    var return_ = new MarkerPlan { Finish = m is null ? []
                        : [new() { Icon = "group", Code = "Group landing target",
                            Lat = m.Points[0].Lat, Lon = m.Points[0].Lon,
                            Heading = m.Points[0].Heading, Rotate = m.AimDegrees >= 0 }] };
                    if (m is { UseCase: "Group-favoured" })
                        ZensaVio.Overlay.GroupOverlayModel.MarkInside(return_.Finish, m.Points, m.Radius,
                            _group.State.Fix.Lives ? (_group.State.Fix.Lat, _group.State.Fix.Lon) : null);
                    return return_;
                },
                SharePing = (lat, lon, heading, radius, preview) =>
                    _ = _group.Ping(lat, lon, heading, radius, new TouchdownAim
                    {
                        Preview = preview,
                        NativeAirportOnly = _app.GroupNativeAirportTarget,
                        UseSidesOfRunway = _app.GroupSidesOfRunway,
                        MinimumRunwayMetres = RunwayGeo.ParseMetres(_app.GroupRunwayMinimum),
                        Sides = RunwayGeo.Sides(_app.GroupDistanceFromLandingPointCount,
                            _app.GroupDistanceFromLandingPoint) ?? [(150, null)]
                    }),
                ShareTarget = t => PingOrClear(ref _bracketUntil, BracketMs,
                    t is null ? null : () => _ = _group.Ping(t.Lat, t.Lon, t.CourseDeg, t.RadiusNm,
                        new TouchdownAim
                        {
                            Preview = t.Preview,
                            NativeAirportOnly = _app.GroupNativeAirportTarget,
                            UseSidesOfRunway = _app.GroupSidesOfRunway,
                            MinimumRunwayMetres = RunwayGeo.ParseMetres(_app.GroupRunwayMinimum),
                            Sides = RunwayGeo.Sides(_app.GroupDistanceFromLandingPointCount,
                                _app.GroupDistanceFromLandingPoint) ?? [(150, null)]
                        } with { BracketOnly = _overlay.RecordingOn },
                        _overlay.RecordingOn || t is { Preview: true } ? "pilot" : "",
                        t is not { Preview: true }),
                    _ => _group.State.TargetLive && !_targetArmed),
                // A pilot's clear is their own: every machine following them lets go too.
                ClearTargetShared = () => PingOrClear(ref _bracketUntil, 0, () => _ = _group.Ping(-1, 0), _ => _targetArmed),
                SendTargetResult = (airport, landed) =>
                {
                    // A result delta is sent only when it is positive and the position was within
                    // 0.5 nm. Otherwise null is sent.
                    double? delta = _lastPose is { } pose && Geodesic.Round(pose.landed - landed, 1) is { } d
                        && d > 0 && Geodesic.GcNm(pose.at.Lat, pose.at.Lon, landed, pose.at.Lon) is < 0.5 and var metres
                        && Geodesic.Round(metres, 2) < 0.5 ? d : null;
                    _ = _group.TargetResult(airport, delta);
                },
                PilotName = () => _group.State.CreatorGroup && _followCode.Length > 0 ? _followCode : _group.State.Pilot,
                TargetNotice = (name, why) => _speech?.Say(why switch
                {
                    "ended" => $"{name} ended their target.",
                    "expired" => $"Your target from {name} has gone: the group server never reached "
                        + "its sender, and after a while a target stops standing. Share it again to "
                        + "have one.",
                    "route" => $"The group is landing at it, so your own target is quiet until "
                        + $"{name} moves away from it.",
                    _ => $"{name}'s landing target is not running; the group's target still shows here; "
                        + "a new one from the map will be shown" }),
                SetRace = (gate, on, yours) => _group.SetRace(gate, on, yours),
                GateNotice = (name, why) => _speech?.Say(why switch
                {
                    "overridden" => $"{_group.State.Fix.Shown} has held its own gate since {name} set "
                        + "theirs; the gate stays down as recorded until that lapses",
                    "adding" => $"{name}'s gate is showing for {_group.State.PlaceCode}. Anyone "
                        + "watching ZENSAVIO can see it; you can put your own in for landings too.",
                    "out-of-air" => $"The gate needs every pilot in the group on one airport: "
                        + $"{_group.State.Fix.Shown} is not in the air. Waiting for that.",
                    "expired" => $"{name}'s gate has gone out for {_group.State.PlaceCode}. "
                        + "No gate is showing until another lands one.",
                    _ => $"{name}'s gate is not running at {_group.State.PlaceCode} (their mark's "
                        + "deadline has passed, and the next place is flying)" }),
                RaceBegun = () =>
                {
                    _legNow = 0;
                    _ = _group.RaceLeg(0, indexOnly: true);
                    // Weather is requested only for the first queued gate that has a code.
                    if (_group.RaceQueue is { Count: > 0 } q && q[0].Code is { } c)
                        _ = _group.GroupWeather(c, yours: true);
                },
                SetNextPoint = gate =>
                {
                    _app.ManualNextPointCode = gate?.Code ?? "";
                    _app.ManualNextPointAt = DateTimeOffset.Now.ToUnixTimeSeconds();
                    _widgets_homeForCategory = null;
                    _widgets.YourWeatherMoved();
                    SaveApp();
                },
                HuntFinds = key =>
                {
                    var h = _group.Huntings.FirstOrDefault(x => x.Key == key);
                    return h is null ? null : (h.Times, h.Premature);
                },
                SoundDevice = () => _toys.Out(),
                Version = VoiceLink.Engine.Version
            });
            _challenge.RaceAircraft = () => _sim.Launched is { } a
                ? new() { Title = a.title ?? "", Key = a.key ?? "" }
                : null;
            _challenge.RaceReading = s => _inSim.DropRaceQueueCard(s);
            _challenge.GatesOf = (code, ground) => _hangar.Service.Index.Gates(code, ground);
            _challenge.NoGates = () => _hangar.Service.Index.GatesNote;
            _challenge.GateGround = gate => _hangar.Service.Index.GroundAt(gate.Lat, gate.Lon);
            _challenge.RaceClockStarted = () => _inSim.PushRaceClock();
            _sim.PanelCommand += (command, value) => _inSim.PanelCommand(command, value);
            _inSim.PreviewChanged += () => _overlay.RefreshPreview();
            _inSim.MarkersChanged += () => _group.ShareMarkers(_inSim.Markers);
            _group.MarkersChanged += markers => _inSim.ShowGroupMarkers(markers);
            _group.Peeked += peek => Post("groupPeek", peek);
            _group.PingArrived += ping => _inSim.ShowPing(ping);
            _inSim.MapPingChanged += PushPing;
            _group.TargetChanged += pack => _inSim.ShowTarget(pack);
            _group.TargetResultArrived += (pilot, airport, value) =>
                Post("targetResult", new { pilot, airport, value });
            _group.TargetCleared += pilot => _inSim.ClearTarget(pilot);
            _group.TargetEnded += end => _inSim.EndTarget(end);
            _inSim.TargetStateChanged += PushTarget;
            _widgets.FlowChanged += () => Post("flow", new { widgets = _widgets.Flow.Value,
                on = _widgets.FlowActive, changedMs = _app.FlowChangedMs});
            _widgets.Units = () => _dispatch.Units;

            // Stays empty when the install ID fails, so the relay gets empty tag and proof values
            // rather than none.
            var installProof = "";
            try
            {
                var reportId = _hangar.Service.ReportId();
                _installTag = UpdateNotice.InstallTag(reportId);
                installProof = UpdateNotice.InstallProof(reportId);
            }
            catch (Exception e)
            {
                _installTag = "";
                Log("app", "error", "app: no install ID this run, so test releases and the install count will miss this PC: "
                    + e.GetType().Name + ": " + e.Message);
            }
            _group.SetInstallTag(_installTag);
            _group.SetInstallProof(installProof);
            _group.SetBuild(BuildKind());
            Log("app", "info", "app: running from " + AppContext.BaseDirectory.TrimEnd('\\')
                + (BuildKind() == "copy" ? ", not the install folder, so the relay is told it is a copy" : ""));
            _group.SetStripWaypoints(_app.OverlayWaypoints);
            if (RedirectionGuarded())
                Log("app", "warn", "Windows' RedirectionGuard is on for ZENSAVIO, so it was started by something "
                    + "that had it (an installer). Anything ZENSAVIO starts inherits it: a sim started from a "
                    + "Steam that Launch or a Pre-flight routine opened cannot follow the add-on links ZENSAVIO "
                    + "made and every add-on in Community goes missing. Quit ZENSAVIO and open it from the Start menu.");
            // The group client starts only after the terms are agreed. Every other module starts
            // either way.
            if (TermsOk)
                StartModule("the group client", _group.Start);
            else
                Log("app", "info", "ZENSAVIO is offline until the terms are agreed (version 3; this install agreed to "
                    + (_app.TermsAgreed != 0 ? "version " + _app.TermsAgreed : "none") + ")");
            StartModule("the sim link", _sim.Start);
            StartModule("the Hangar", _hangar.Start);
            StartModule("Dispatch", _dispatch.Start);
            StartModule("Debrief", _debrief.Start);
            StartModule("Routines' Pre-flight", _launcher.Start);
            StartModule("Triggers", _triggers.Start);
            StartModule("Overlays", _widgets.Start);
            StartModule("Sim health", _health.Start);
            StartModule("Crash finder", _finder.Start);
            _overlay.SetVoiceResting(VoiceResting(), _voice.Settings.OverlayIdleDot);
            _tick.Tick += (_, _) => OnTick();
            _tick.Start();
            // The app starts in the tray only with agreed terms and no pending invite. Either of
            // those opens the page so the pilot can act on it.
            if ((App.StartMinimised || _app.StartMinimised) && TermsOk && App.StartInvite == null)
            {
                _voice.Begun = _voice.Settings.SetUp;
                HideToTray();
                if (_voice.UpgradedFrom.Length > 0)
                    _tray?.Notice("ZENSAVIO is now " + VoiceLink.Engine.Version, "Click to see what's new.",
                        () => _ = OpenPage());
                return;
            }
            await OpenPage();

            void Log(string source, string level, string text) => LogText(source, level, text);

            // A failing module is logged and skipped, so the rest still start.
            void StartModule(string what, Action start)
            {
                try { start(); }
                catch (Exception e) { Log("app", "error", $"{what} did not start: {e.GetType().Name}: {e.Message}"); }
            }
        }

        #endregion
    }
}
