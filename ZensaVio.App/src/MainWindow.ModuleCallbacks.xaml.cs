/*
 * A callback object through which the app's modules reach into the main window. Each method reads
 * a window field or forwards to one of the window's services: sim, group, challenge, widgets,
 * overlay, voice, hangar, in-sim and triggers. Race start and finish, solo-run and series-leg
 * endings, and sim launches are queued on the window's Dispatcher with BeginInvoke, so they run
 * later on the UI thread. The other methods run on the caller's thread. The window field starts as
 * null! and must be set before any method is called, since nearly every method dereferences it.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Group;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;
using ZensaVio.Launcher;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using VoiceLink.Config;

namespace ZensaVio.App;

public partial class MainWindow
{
    private sealed partial class ModuleCallbacks
    {
        // The window the handlers below act on, its handle for the dialogs' owner, and its log.
        internal MainWindow window = null!;
        /// <summary>
        /// Used only by BringToFront, which hands it to SimFront.BringWindow.
        /// </summary>
        internal nint mainHwnd;
        /// <summary>
        /// All area-tagged logging in this class goes through here. The per-area wrappers below
        /// only choose the area and may strip a prefix.
        /// </summary>
        private void Log(string area, string level, string text) => window.LogEvent(area, level, text);

        /// <summary>
        /// Reads runway end points for an ICAO code from the debrief facts, resolved against the
        /// aircraft's current position. With no debrief facts or no instruments reading yet, the
        /// result is an empty list. Any exception is traced as a warning and also turns into an
        /// empty list, so the approach check gets no runways instead of a throw.
        /// </summary>
        internal IReadOnlyList<(double, double, double, double)> RunwaysFor(string icao)
        {
            IReadOnlyList<(double, double, double, double)> list2;
            try
            {
                SimInstruments liveAircraft = window._sim.LastInstruments;
                List<MapRunway>? list = ((window._debriefFacts != null && liveAircraft != null) ? AirportWeather.ForMap(window._debriefFacts.EndsFor(icao), liveAircraft.Lat, liveAircraft.Lon) : null);
                if (list != null)
                {
                    // Only runways flagged Real are kept, each as (first end lat, first end lon,
                    // second end lat, second end lon).
                    List<(double, double, double, double)> obj = (from r in list
                                                                  where r.Real
                                                                  select (r.Lat1, r.Lon1, r.Lat2, r.Lon2)).ToList();
                    list2 = obj;
                }
                else
                {
                    list2 = Array.Empty<(double, double, double, double)>();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"group: an airport's runways could not be read for the approach check: {icao}: {ex.GetType().Name}: {ex.Message}");
                list2 = Array.Empty<(double, double, double, double)>();
            }
            return list2;
        }

        /// <summary>
        /// Shown for 8 seconds, and only while the ChallengePopups setting is on. ChallengeNotice
        /// below is not gated and lasts 10 seconds.
        /// </summary>
        internal void ChallengeNote(string text)
        {
            if (window._app.ChallengePopups)
            {
                window._widgets.Note(text, 8);
            }
        }

        internal void ChallengeNotice(string text)
        {
            window._widgets.Note(text, 10);
        }

        /// <summary>
        /// Gated by the separate ChallengeLegPopups setting, so leg popups can be turned off
        /// without affecting the other challenge notes.
        /// </summary>
        internal void ChallengeLegNote(string text)
        {
            if (window._app.ChallengeLegPopups)
            {
                window._widgets.Note(text, 10);
            }
        }

        /// <summary>
        /// Null when the ChallengeCountedLine setting is off. InSimCounted returns the same
        /// challenge value without this gate.
        /// </summary>
        internal (string Code, bool Alive)? CountedLine()
        {
            if (!window._app.ChallengeCountedLine)
            {
                return null;
            }
            return window._challenge.Counted;
        }

        /// <summary>
        /// Ends a fly-it-later run on the UI thread. For a series run, only an unflown close (me
        /// null) is posted and logged; flown series legs report through SeriesLegEnded instead. A
        /// plain run always posts group.solo with completed set from me. When it was flown, the
        /// result is also sent to the standing flight.
        /// </summary>
        internal void SoloRunEnded(ChallengeModule.SoloRun run, ChallengeTracker.Now? me)
        {
            window.Dispatcher.BeginInvoke((Action)delegate
            {
                if (run.Series != null)
                {
                    if (me == null)
                    {
                        window.Post("group.solo", new { replayed = false, series = true, id = run.Code, name = run.Def.Name, alive = false });
                        Log("group", "info", "Series: " + run.Def.Name + " closed before it was flown");
                    }
                    return;
                }
                window.Post("group.solo", new { replayed = false, code = run.Code, flight = run.Flight, race = run.Def.Name, completed = me != null, ms = me?.Ms, points = me?.Points });
                if (me == null)
                {
                    Log("group", "info", "Fly it later: " + run.Def.Name + " ran out of time before it was flown");
                    return;
                }
                // Ms is a long and is capped at int.MaxValue before sending, so 3000000000 ms goes
                // out as 2147483647 and a missing time stays null. The flight is addressed by
                // StandingBase of the run code.
                bool sent = window._group.SendStandingResult(MainWindow.StandingBase(run.Code), run.Flight, (me.Ms.HasValue ? ((int)Math.Min(me.Ms.GetValueOrDefault(), 2147483647L)) : ((int?)null)), me.Points);
                // A false return from SendStandingResult is logged as a warning and treated as
                // offline in both the log line and the note.
                Log("group", sent ? "info" : "warn", $"Fly it later: {run.Def.Name} flown, the result {(sent ? "sent" : "NOT sent (offline)")} to {run.Code}'s flight");
                window._widgets.Note((sent ? (run.Def.Name + ": your result is in " + MainWindow.StandingBase(run.Code) + "'s flight") : (run.Def.Name + ": flown, but ZENSAVIO is offline so the result wasn't sent")), 10);
            }, Array.Empty<object>());
        }

        /// <summary>
        /// Reports one series leg on the UI thread. It does nothing when the run has no series tag.
        /// </summary>
        internal void SeriesLegEnded(ChallengeModule.SoloRun run, int leg, ChallengeTracker.Now me)
        {
            window.Dispatcher.BeginInvoke((Action)delegate
            {
                SeriesTag? series = run.Series;
                if (series != null)
                {
                    bool flag = window._group.SendSeriesResult(series, leg, me.State, me.Points, me.Fpm, me.Crashed, me.Why);
                    // A run without a leg list counts as one leg, its own Def. The leg index is
                    // clamped into range, so with 3 legs, leg 5 reads list[2] and leg -1 reads
                    // list[0].
                    IReadOnlyList<ChallengeDef> list = ((run.Legs.Count <= 0) ? new ChallengeDef[1] { run.Def } : run.Legs);
                    ChallengeDef challengeDef = list[Math.Clamp(leg, 0, list.Count - 1)];
                    Log("group", flag ? "info" : "warn", $"Series: leg {leg + 1} of {list.Count} ({challengeDef.Start} to {challengeDef.Finish}) {me.State}, {me.Points} points, {me.Fpm} fpm, {(flag ? "sent" : "NOT sent (offline)")}");
                    // A final leg reads as points plus optional fpm. For example, 3 points at 150
                    // fpm gives "3 points, 150 fpm", and 1 point with no fpm gives "1 point". Any
                    // other state reads as "out".
                    string text = ((me.State == "final") ? (me.Points + " point" + ((me.Points != 1) ? "s" : "") + (me.Fpm.HasValue ? (", " + me.Fpm.GetValueOrDefault() + " fpm") : "")) : "out");
                    window._widgets.Note(flag ? (challengeDef.Finish + ": " + text + ". In the series") : (challengeDef.Finish + ": " + text + ", but ZENSAVIO is offline so it wasn't sent"), 10);
                    // next is true while legs remain. With 3 legs, 0-based leg 1 posts next true
                    // and leg 2 posts false. leg is posted 1-based.
                    window.Post("group.solo", new
                    {
                        next = leg < list.Count - 1,
                        series = true,
                        code = run.Code,
                        id = series.Id,
                        flight = series.Flight,
                        leg = leg + 1,
                        legs = list.Count,
                        name = run.Def.Name
                    });
                }
            }, Array.Empty<object>());
        }

        internal void Bounced(int n)
        {
            // Only the first bounce of a landing is passed on, to the challenge and the routines;
            // later bounces in the same landing are ignored here.
            if (n == 1)
            {
                window._challenge.Bounced();
                window._triggers.Bounced();
            }
        }

        /// <summary>
        /// The challenge gets the current score from window.ScoreNow at the moment of rollout.
        /// </summary>
        internal void RolledOut()
        {
            window._challenge.RolledOut(window.ScoreNow());
        }

        internal ChallengeView? ChallengeViewNow()
        {
            return window._challenge.View;
        }

        internal ZensaVio.App.Modules.ChallengeTracker.RaceClock? RaceClockNow()
        {
            return window._challenge.RaceClock;
        }

        internal RaceGate? RaceNextNow()
        {
            // The race's own next gate (or a hunt's nearest treasure) first, else the group's.
            return window._challenge.Tracker.NextGate ?? window._group.RaceNextNow;
        }

        /// <summary>
        /// Prefers the challenge's own ticker. Otherwise it asks the in-sim module for its target
        /// ticker at the current UTC time, and gives null when there is no in-sim module.
        /// </summary>
        internal RaceTickerFeed? RaceTicker()
        {
            return window._challenge.Ticker ?? window._inSim?.TargetTicker(DateTime.UtcNow);
        }

        /// <summary>
        /// False when no in-sim module exists.
        /// </summary>
        internal bool InSimShowRunning()
        {
            return window._inSim?.ShowRunning ?? false;
        }

        internal ZensaVio.App.Modules.ChallengeTracker.HuntClockNow HuntClock()
        {
            return window._challenge.HuntClock;
        }

        internal void PostTrigger(string type, object payload)
        {
            window.Post("triggers." + type, payload);
        }

        /// <summary>
        /// Strips a leading "triggers: " (10 characters, case-sensitive), so "triggers: plan
        /// loaded" is logged as "plan loaded". TriggersNote below logs text unchanged.
        /// </summary>
        internal void TriggersLog(string level, string text)
        {
            Log("triggers", level, text.StartsWith("triggers: ", StringComparison.Ordinal) ? text.Substring(10) : text);
        }

        internal string? FlownTitle()
        {
            return window._flownTitle;
        }

        /// <summary>
        /// Returns the cached input text only when it was cached for the aircraft now being flown
        /// and the flown title is non-empty. Otherwise it returns "". The tuple is read inside
        /// _inputsLock.
        /// </summary>
        internal string AircraftInputs()
        {
            lock (window._inputsLock)
            {
                (string, string, Dictionary<string, ulong>)? aircraftInputs = window._aircraftInputs;
                return (aircraftInputs.HasValue && aircraftInputs.GetValueOrDefault().Item1 == window._flownTitle && window._flownTitle.Length > 0) ? aircraftInputs.GetValueOrDefault().Item2 : "";
            }
        }

        /// <summary>
        /// Passes 3 as the third argument of window.NearestAirport. That is the argument the
        /// NearestAirport callback below calls nm.
        /// </summary>
        internal string? AirportAt(double la, double lo)
        {
            return window.NearestAirport(la, lo, 3d)?.Icao;
        }

        /// <summary>
        /// Keeps only the first element of each SetKeys pair.
        /// </summary>
        internal IReadOnlyList<string> SetKeyNames()
        {
            return (from k in window._widgets.SetKeys()
                    select k.Item1).ToList();
        }

        internal IReadOnlyList<FoundProgram> ChosenPrograms()
        {
            return window._launcher.Store.ChosenPrograms();
        }

        internal void RememberChosen(string name, string path)
        {
            window._launcher.Store.RememberChosen(name, path);
        }

        /// <summary>
        /// Unhides the overlay before applying the set, as ToggleSet does when it turns a set on.
        /// </summary>
        internal void ApplySet(string name)
        {
            window._overlay.Unhide();
            window._widgets.ApplySet(name);
        }

        internal void Say(string words)
        {
            window._speech.Say(words, VoiceLink.Speech.SpeechSource.Routines);
        }

        internal void SendKey(string keys)
        {
            window._voice.Engine.SendKey(keys);
        }

        internal string InstallTag()
        {
            return window._installTag;
        }

        internal void TriggersNote(string level, string text)
        {
            Log("triggers", level, text);
        }

        /// <summary>
        /// Gives the first phrase of the command with this id. It falls back to the id itself when
        /// no command matches or the command has no phrases, so a non-null id never yields null.
        /// </summary>
        internal string? PhraseFor(string id)
        {
            return window._voice.Engine.Record.Commands.FirstOrDefault((VoiceLink.Speech.Command c) => c.Id == id)?.Phrases.FirstOrDefault() ?? id;
        }

        /// <summary>
        /// Commands with no phrases are skipped, which keeps Phrases[0] in range.
        /// </summary>
        internal IReadOnlyList<(string, string)> EnabledPhrases()
        {
            return (from c in window._voice.Engine.Record.Enabled
                    where c.Phrases.Count > 0
                    select (c.Id, c.Phrases[0])).ToList();
        }

        internal (string Id, string Error) AddRoutinePhrase(string text)
        {
            return window._voice.AddRoutinePhrase(text);
        }

        internal GroupState GroupSnapshot()
        {
            return window._group.Snapshot();
        }

        /// <summary>
        /// NaN when there is no route for the current flight. Only the first item of
        /// WidgetCatalog's result is used.
        /// </summary>
        internal double NmToDescent(SimInstruments v)
        {
            WidgetRoute? routeModel = window.RouteForFlight();
            return (routeModel != null) ? WidgetCatalog.NmToDescent(routeModel, v).Item1 : double.NaN;
        }

        internal int? PlanCruiseFt()
        {
            return window._dispatch.PlanCruiseFt();
        }

        /// <summary>
        /// Unlike NmToDescent, this passes RouteForFlight's result straight through, even when it
        /// is null.
        /// </summary>
        internal double DistanceLeft(SimInstruments v)
        {
            return WidgetCatalog.DistanceLeft(window.RouteForFlight(), v.Lat, v.Lon);
        }

        internal void Note(string text, int seconds)
        {
            window._widgets.Note(text, seconds);
        }

        internal void LoadIntoAircraft(Action<bool, string> done)
        {
            window._dispatch.LoadIntoAircraft(done);
        }

        /// <summary>
        /// Returns null when the change was made, or a message when it was refused. Action names
        /// match exactly and case-sensitively. bar_on is refused while the overlay is not
        /// Available, and any unlisted action gets the unknown-change message.
        /// </summary>
        internal string? OverlayAction(string action)
        {
            switch (action)
            {
                case "hide":
                    window._overlay.HideAll();
                    break;
                case "show":
                    window._overlay.Unhide();
                    break;
                case "bar_on":
                    if (!window._overlay.Available)
                    {
                        return "the Flight bar needs the sim running or a flight";
                    }
                    window._overlay.SetOn(on: true);
                    break;
                case "bar_off":
                    window._overlay.SetOn(on: false);
                    break;
                default:
                    return "an overlay change ZENSAVIO doesn't know";
            }
            return null;
        }

        internal string? VoiceFromTrigger(string action, string profile)
        {
            return window._voice.FromTrigger(action, profile);
        }

        internal IReadOnlyList<(string, string)> ProfileList()
        {
            return window._voice.ProfileList();
        }

        internal bool MarkDebrief(string text)
        {
            return window._debrief.Recorder.Mark(text, DateTime.UtcNow);
        }

        internal void PlanLoaded()
        {
            window._triggers.PlanLoaded();
        }

        internal void TriggersRolledOut()
        {
            window._triggers.RolledOut();
        }

        /// <summary>
        /// Only phrases heard with ok set reach the routines.
        /// </summary>
        internal void PhraseHeard(string id, string a, bool ok)
        {
            if (ok)
            {
                window._triggers.PhraseHeard(id);
            }
        }

        /// <summary>
        /// Strips a leading "health: " (8 characters) and logs under "health". FinderLog below does
        /// the same.
        /// </summary>
        internal void HealthLog(string level, string text)
        {
            Log("health", level, text.StartsWith("health: ", StringComparison.Ordinal) ? text.Substring(8) : text);
        }

        internal (string Code, string Name)? NearestAirport(double lat, double lon, double nm)
        {
            Place? place = window.NearestAirport(lat, lon, nm);
            if (place == null)
            {
                return null;
            }
            return (place.Icao, place.Name);
        }

        internal string? FlownTitleForHealth()
        {
            return window._flownTitle;
        }

        internal string? LastWatchedFolder()
        {
            return window._hangar.Service.WatchedFolders().LastOrDefault();
        }

        internal string InstallTagForHealth()
        {
            return window._installTag;
        }

        /// <summary>
        /// The non-short-circuit &amp; still works here, because TryGetValue leaves value false for
        /// a missing code. An absent code and a code mapped to false both give false, and only a
        /// code mapped to true gives true. The result is never null.
        /// </summary>
        internal bool? SceneryAirportOn(string icao)
        {
            return new bool?(window._hangar.Service.SceneryAirportsOn().TryGetValue(icao, out var value) & value);
        }

        internal IReadOnlyList<string> CommunityNames()
        {
            return window._hangar.Service.CommunityNames();
        }

        internal void FinderLog(string level, string text)
        {
            Log("health", level, text.StartsWith("health: ", StringComparison.Ordinal) ? text.Substring(8) : text);
        }

        /// <summary>
        /// Queued on the Dispatcher, so the launch runs on the UI thread after the caller returns.
        /// </summary>
        internal void LaunchSim(string id)
        {
            window.Dispatcher.BeginInvoke((Action)delegate
            {
                window.LaunchSim(id);
            }, Array.Empty<object>());
        }

        internal void ShowFinder()
        {
            window.ShowAt("health", "finder");
        }

        /// <summary>
        /// True only while the window sits in the tray and the sim is either disconnected or not in
        /// a flight.
        /// </summary>
        internal bool QuietInTray()
        {
            return window._inTray && (!window._sim.Connected || !window._sim.InFlight);
        }

        /// <summary>
        /// Strips a leading "app: " (5 characters). AppNote below logs without stripping.
        /// </summary>
        internal void AppLog(string level, string text)
        {
            Log("app", level, text.StartsWith("app: ", StringComparison.Ordinal) ? text.Substring(5) : text);
        }

        /// <summary>
        /// Only the end of a flight acts here, and only when a trim module exists.
        /// </summary>
        internal void FlightChanged(bool on)
        {
            if (!on)
            {
                window._trim?.FlightEnded();
            }
        }

        internal void PostAv(string type, object payload)
        {
            window.Post("av." + type, payload);
        }

        /// <summary>
        /// Strips a leading "av: " (4 characters).
        /// </summary>
        internal void AvLog(string level, string text)
        {
            Log("av", level, text.StartsWith("av: ", StringComparison.Ordinal) ? text.Substring(4) : text);
        }

        internal void AvSendKey(string keys)
        {
            window._voice.Engine.SendKey(keys);
        }

        /// <summary>
        /// Modal, owned by the main window. Cancel, and a null ShowDialog result, both give null.
        /// </summary>
        internal string? PickFolder(string title)
        {
            OpenFolderDialog openFolderDialog = new OpenFolderDialog
            {
                Title = title
            };
            if (!openFolderDialog.ShowDialog(window).GetValueOrDefault())
            {
                return null;
            }
            return openFolderDialog.FolderName;
        }

        internal void BringToFront()
        {
            SimFront.BringWindow(mainHwnd);
        }

        internal string? PilotName()
        {
            return window._group.PilotName;
        }

        /// <summary>
        /// With AddExtension and DefaultExt set, a name typed without an extension gets .json
        /// appended.
        /// </summary>
        internal string? PickSoundExport(string name)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                FileName = name,
                DefaultExt = ".json",
                AddExtension = true,
                Title = "Export a sound to share",
                Filter = "ZENSAVIO sounds, plain text (*.zensavio-sound.json)|*.zensavio-sound.json"
            };
            if (!saveFileDialog.ShowDialog(window).GetValueOrDefault())
            {
                return null;
            }
            return saveFileDialog.FileName;
        }

        internal string? PickSoundImport()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Import a sound",
                Filter = "ZENSAVIO sounds (*.zensavio-sound.json;*.json)|*.zensavio-sound.json;*.json"
            };
            if (!openFileDialog.ShowDialog(window).GetValueOrDefault())
            {
                return null;
            }
            return openFileDialog.FileName;
        }

        /// <summary>
        /// Null when the hangar or its airport index is missing, or when the index has no position
        /// for the code.
        /// </summary>
        internal (string Name, double Lat, double Lon)? AirportPlace(string icao)
        {
            AirportIndex? index = window._hangar?.Service.Index;
            if (index == null || !index.TryPlace(icao, out var lat, out var lon))
            {
                return null;
            }
            return (index.Name(icao), lat, lon);
        }

        /// <summary>
        /// Each owned aircraft gets an id of "pkg:" plus its package, and a kind derived from its
        /// Type through AircraftKinds.FromModel. With no hangar service the list is empty.
        /// </summary>
        internal IReadOnlyList<AvModule.HangarAircraft> OwnedAircraft()
        {
            HangarService? service = window._hangar?.Service;
            if (service == null)
            {
                return Array.Empty<AvModule.HangarAircraft>();
            }
            return (from a in service.OwnedAircraft()
                    select new AvModule.HangarAircraft("pkg:" + a.Package, a.Title, a.Type, AircraftKinds.FromModel(a.Type), a.Titles)).ToList();
        }

        internal void AppNote(string level, string text)
        {
            Log("app", level, text);
        }

        internal void ApiLog(string level, string text)
        {
            Log("api", level, text);
        }

        /// <summary>
        /// An anonymous status object of type bridge_status, carrying the sim's connection flag and
        /// version.
        /// </summary>
        internal object BridgeStatus()
        {
            return new
            {
                type = "bridge_status",
                connected = window._sim.Connected,
                sim = window._sim.SimVersion
            };
        }

        internal void ResolveAirports(IReadOnlyList<string> codes)
        {
            window._sim.ResolveAirports(codes);
        }

        internal void ObsLog(string level, string text)
        {
            Log("obs", level, text);
        }

        /// <summary>
        /// Null when the overlay has no bar to show. Otherwise the bar is paired with both
        /// ObsScreen coordinates.
        /// </summary>
        internal (GroupOverlayModel Bar, double X, double Y)? ObsBar()
        {
            GroupOverlayModel groupOverlayModel = window._overlay.ObsBar();
            if (groupOverlayModel == null)
            {
                return null;
            }
            (double, double) tuple = MainWindow.ObsScreen();
            return (groupOverlayModel, tuple.Item1, tuple.Item2);
        }

        internal (IReadOnlyList<LandingCardView> Cards, string Name, int Id, bool Scroll, double H) ObsCards()
        {
            var (cards, name, id, scroll) = window._overlay.ObsCards();
            // Only the second ObsScreen value is used, as H.
            return (cards, name, id, scroll, MainWindow.ObsScreen().Item2);
        }

        /// <summary>
        /// A given name is matched case-insensitively against the set names and replaced by the
        /// stored spelling, so "race" would resolve to a set named "Race". A name with no match
        /// becomes "". A null or empty name falls back to window.ObsSetName().
        /// </summary>
        internal WidgetsModule.ObsSetFrame ObsFrame(string? name)
        {
            string name2 = ((!string.IsNullOrEmpty(name)) ? ((from n in window._widgets.SetNames()
                                                              where string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                                                              select n).FirstOrDefault() ?? "") : window.ObsSetName());
            return window._widgets.ObsFrame(name2);
        }

        internal bool ObsOn()
        {
            return window._app.ObsOn;
        }

        internal void InSimLog(string level, string text)
        {
            Log("insim", level, text);
        }

        internal GroupState InSimGroupSnapshot()
        {
            return window._group.Snapshot();
        }

        internal (string Code, bool Alive)? InSimCounted()
        {
            return window._challenge.Counted;
        }

        internal string SpacingShown()
        {
            return window._spacingShown;
        }

        internal IReadOnlyList<string> SetNames()
        {
            return window._widgets.SetNames();
        }

        internal string ActiveSet()
        {
            return window._widgets.ActiveSet;
        }

        internal bool OverlayShown()
        {
            return !window._overlay.KeyHidden;
        }

        /// <summary>
        /// Null means voice is not set up. ToggleVoice does nothing in that case.
        /// </summary>
        internal bool? VoiceArmed()
        {
            if (!window._voice.Settings.SetUp)
            {
                return null;
            }
            return window._voice.Engine.Armed;
        }

        internal void ToggleOverlay()
        {
            window._overlay.ToggleAll();
        }

        /// <summary>
        /// If the named set is already active (compared case-insensitively), it is turned off.
        /// Otherwise the overlay is unhidden and the set applied.
        /// </summary>
        internal void ToggleSet(string name)
        {
            if (string.Equals(window._widgets.ActiveSet, name, StringComparison.OrdinalIgnoreCase))
            {
                window._widgets.SetOff(name);
                return;
            }
            window._overlay.Unhide();
            window._widgets.ApplySet(name);
        }

        internal void ToggleVoice()
        {
            if (window._voice.Settings.SetUp)
            {
                window._voice.Engine.SetArmed(!window._voice.Engine.Armed);
            }
        }

        internal IReadOnlyList<int> FlowOnIds()
        {
            return window._widgets.FlowOnIds();
        }

        internal int ActiveSetId()
        {
            return window._widgets.ActiveSetId();
        }

        internal void ToggleFlowOverlay(int id)
        {
            window._widgets.ToggleFlowOverlay(id);
        }

        internal void ToggleFlowSet(int id)
        {
            window._widgets.ToggleFlowSet(id);
        }

        internal bool RouteBeaconsOn()
        {
            return window._app.InSimRouteBeacons;
        }

        /// <summary>
        /// The change is persisted at once through SaveApp.
        /// </summary>
        internal void SetRouteBeacons(bool on)
        {
            window._app.InSimRouteBeacons = on;
            window.SaveApp();
        }

        internal ZensaVio.App.Modules.MarkerPlan MarkerPlanNow()
        {
            // Looks up a marker plan for the group's flight plan among the saved plans. When For
            // returns null, the default InSimMarkers is used.
            return ZensaVio.App.Modules.MarkerPlan.For(window._group.Snapshot().FlightPlan, window._app.InSimMarkerPlans, window._app.InSimMarkers) ?? window._app.InSimMarkers;
        }

        internal ZensaVio.App.Modules.MarkerPlan? GroupMarkerPlan()
        {
            // Null when the group has shared no markers. Otherwise their airports, position and
            // legs go through MarkerPlan.Clean.
            GroupMarkers markers = window._group.Markers;
            if (markers == null)
            {
                return null;
            }
            return ZensaVio.App.Modules.MarkerPlan.Clean(markers.Airports, markers.At, markers.Legs);
        }

        internal void SharePing(double lat, double lon, double alt, double hdg, bool beam)
        {
            window._group.SharePing(lat, lon, alt, hdg, beam);
        }

        internal bool ShareTarget(LandingTarget t)
        {
            return window._group.ShareTarget(t);
        }

        internal bool ClearTarget()
        {
            return window._group.ClearTarget();
        }

        internal void SendTargetResult(string id, double m)
        {
            window._group.SendTargetResult(id, m);
        }

        internal string? TargetPilotName()
        {
            return window._group.PilotName;
        }

        /// <summary>
        /// Posts the note to the page, then shows it as a gate notice. Tone "warn" maps to "bad"
        /// and every other tone to "good".
        /// </summary>
        internal void TargetNote(string text, string tone)
        {
            window.Post("insim.targetNote", new
            {
                text,
                tone
            });
            window._widgets.GateNotice(text, (!(tone == "warn")) ? "good" : "bad");
        }

        /// <summary>
        /// On a finish, the widget update is queued on the Dispatcher rather than run on the
        /// caller's thread.
        /// </summary>
        internal void SetRace(RaceGate gate, bool fresh, bool finished)
        {
            window._group.SetRace(gate, fresh, finished);
            if (finished)
            {
                window.Dispatcher.BeginInvoke(RaceFinishedTick, Array.Empty<object>());
            }
        }

        internal void RaceFinishedTick()
        {
            // Runs through window.TickGuard under the label "the Race set".
            window.TickGuard("the Race set", window._widgets.RaceFinished);
        }

        /// <summary>
        /// When NotCountedWhy gives a reason, the text is prefixed and the tone forced to "warn".
        /// For example, reason "paused" and text "Gate 3" give "NOT COUNTED · paused · Gate 3".
        /// </summary>
        internal void GateNotice(string text, string tone)
        {
            string text2 = window.NotCountedWhy();
            window._widgets.GateNotice((text2 == null) ? text : ("NOT COUNTED · " + text2 + " · " + text), (window.NotCountedWhy() != null) ? "warn" : tone);
        }

        internal void GroupRaceStarted()
        {
            // Queued on the Dispatcher. ChallengeRaceStarted queues the same widget RaceStarted
            // for a challenge race.
            window.Dispatcher.BeginInvoke(GroupRaceStartedTick, Array.Empty<object>());
        }

        internal void GroupRaceStartedTick()
        {
            window.TickGuard("the Race set", window._widgets.RaceStarted);
        }

        internal void SetNextPoint(RaceGate p)
        {
            window._group.SetNextPoint(p);
        }

        internal (IReadOnlyList<DateTime?> Times, bool IrlUs)? HuntFinds(string id)
        {
            return window._challenge.HuntFinds(id);
        }

        internal string SpeechDevice()
        {
            return window._app.SpeechDevice ?? "";
        }

        /// <summary>
        /// Race readings are keyed by the flown type when it is non-empty, else by the flown title.
        /// SetRaceReading uses the same key, so a reading it stores is the one looked up here.
        /// </summary>
        internal ZensaVio.App.Modules.ChallengeTracker.RaceAircraft RaceAircraft()
        {
            return new ZensaVio.App.Modules.ChallengeTracker.RaceAircraft(window._flownType, window._ownKind, RacePar.For(window._flownType, window._ownKind, window._sim.DesignSpeeds.Item1, window._sim.DesignSpeeds.Item2, window._group.RacePars, RaceReadings.For((window._flownType.Length > 0) ? window._flownType : window._flownTitle)), window._flownTitle);
        }

        internal void SetRaceReading(double kt)
        {
            RaceReadings.Set((window._flownType.Length > 0) ? window._flownType : window._flownTitle, kt);
        }

        /// <summary>
        /// Empty when there is no in-sim module. GroundOf and RaceNoGates give null in that case.
        /// </summary>
        internal IReadOnlyList<ZensaVio.App.Modules.ChallengeTracker.Gate> GatesBetween(string start, string finish)
        {
            return window._inSim?.GatesBetween(start, finish) ?? Array.Empty<ZensaVio.App.Modules.ChallengeTracker.Gate>();
        }

        internal string? RaceNoGates()
        {
            return window._inSim?.RaceNoGates();
        }

        internal double? GroundOf(ZensaVio.App.Modules.ChallengeTracker.Gate g)
        {
            return window._inSim?.GroundOf(g.Spot);
        }

        internal void ChallengeRaceStarted()
        {
            window.Dispatcher.BeginInvoke(ChallengeRaceStartedTick, Array.Empty<object>());
        }

        internal void ChallengeRaceStartedTick()
        {
            window.TickGuard("the Race set", window._widgets.RaceStarted);
        }
    }
}
