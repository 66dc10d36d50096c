/*
 * Handles events raised by the group, voice, sim and challenge services. Each handler queues its
 * work onto the window's dispatcher with BeginInvoke before touching window state. Many wrap the
 * work in TickGuard with a short label naming the source. From there, data goes to the in-sim
 * surface (_inSim), the overlay, the widget notes and page messages through Post. It also updates
 * the persisted app settings, calling SaveApp and then PushApp whenever StandingTabs changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using ZensaVio.App.Modules;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Overlay;
using ZensaVio.Sim;

namespace ZensaVio.App;

partial class MainWindow
{
    // ---- in-sim surface: panel dispatch --------------------------------------

    void OnPanelCommand(int id, int arg)
    {
        // off the panel's turn stack
        Dispatcher.BeginInvoke(() => TickGuard("an in-sim panel button", () => _inSim?.Command(id, arg)));
    }

    // ---- group: the overlay feed ---------------------------------------------

    void OnGroupChanged()
    {
        // Three separate dispatcher items are queued in order: the in-sim push, the markers push,
        // then WriteFlow(true).
        Dispatcher.BeginInvoke(PushInSim);
        Dispatcher.BeginInvoke(PushMarkers);
        Dispatcher.BeginInvoke(() => WriteFlow(true));
    }

    void OnMarkers(GroupMarkers? gm)
    {
        Dispatcher.BeginInvoke(() => TickGuard("the group's markers", () =>
        {
            // A null gm reports no markers; otherwise the airports are joined with hyphens, e.g.
            // ["EGLL","LFPG"] gives "EGLL-LFPG". The in-sim tick runs before the markers are
            // pushed.
            InSimSay("info", gm == null ? "the group's markers: none" : $"the group's markers for {string.Join("-", gm.Airports)}");
            _inSim?.Tick();
            PushMarkers();
        }));
    }

    void OnMarkerLook(string code, MarkerLook look)
    {
        Dispatcher.BeginInvoke(() => OnGroupLook(code, look));
    }

    void OnPeek(ZensaVio.Group.GroupService.GroupPeek pk)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The peek is posted to the page only when DeckPeeked returns false for it.
            if (!DeckPeeked(pk))
                Post("group.peek", new { pk.Code, pk.Found, pk.Pin, route = pk.Route, count = pk.Pilots, pk.Flying });
        });
    }

    void OnGroupPing(GroupPing p)
    {
        // Each group and target event below forwards its payload to _inSim; nothing happens while
        // _inSim is null.
        Dispatcher.BeginInvoke(() => TickGuard("the leader's ping", () => _inSim?.OnGroupPing(p)));
    }

    void OnTarget(TargetPack p)
    {
        Dispatcher.BeginInvoke(() => TickGuard("the landing target", () => _inSim?.OnTargetChanged(p)));
    }

    void OnTargetResult(string id, string name, double m)
    {
        Dispatcher.BeginInvoke(() => TickGuard("a landing target result", () => _inSim?.OnTargetResult(id, name, m)));
    }

    void OnTargetCleared(string id)
    {
        Dispatcher.BeginInvoke(() => TickGuard("the landing target", () => _inSim?.OnTargetCleared(id)));
    }

    void OnTargetEnded(TargetEnd e)
    {
        Dispatcher.BeginInvoke(() => TickGuard("the landing target's end", () => _inSim?.OnTargetEnded(e)));
    }

    void OnTargetLanded(string icao, SimLanding l)
    {
        // Only the landing's latitude, longitude and descent rate reach the in-sim target; the
        // rest of SimLanding is dropped.
        Dispatcher.BeginInvoke(() => TickGuard("the landing target", () => _inSim?.TargetLanded(icao, l.Lat, l.Lon, l.Fpm)));
    }

    // ---- voice, timing and spacing -------------------------------------------

    void OnVoiceResult(bool ok, string text, string words)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The flash appears only with the overlay setting on. Words are passed only when 14
            // characters or fewer: "cleared to land" is 15, so it flashes without words.
            if (_voice.Settings.Overlay)
                _overlay.VoiceFlash(ok ? PillState.Heard : PillState.Missed, text, words.Length <= 14 ? words : null);
        });
    }

    void OnGroupTimeHeard(string code, DateTime utc, bool replay)
    {
        // The heard time and the current UTC time are both handed over, together with the replay
        // flag.
        Dispatcher.BeginInvoke(() => _gtime.Heard(code, utc, replay, DateTime.UtcNow));
    }

    void OnDepartureNews(DepartureNews news)
    {
        Dispatcher.BeginInvoke(() => _spacing.Heard(news, DateTime.UtcNow));
    }

    // ---- standings -------------------------------------------------------------

    void OnStandingOwned(IReadOnlyList<(string Code, string Name)> owned)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Set when any owned code is new or its stored name differs, so settings are saved and
            // pushed at most once per batch.
            bool changed = false;
            // Every owned code is noted, whether or not its tab name changed.
            NoteStandingOwned(owned.Select(o => o.Code));
            foreach (var (code, name) in owned)
            {
                if (!_app.StandingTabs.TryGetValue(code, out var known) || known != name)
                {
                    // An empty name stores the code itself, e.g. ("ABC","") saves "ABC" under
                    // "ABC".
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
    }

    void OnStandingIdle(string code, string name)
    {
        Dispatcher.BeginInvoke(() => Post("group.standingIdle", new { code, name }));
    }

    void OnStandingRenamed(string code, string name)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // A rename to the name already stored leaves settings untouched and unsaved.
            if (_app.StandingTabs.TryGetValue(code, out var known) && known == name) return;
            _app.StandingTabs[code] = name;
            SaveApp();
            PushApp();
        });
    }

    void OnVersionTooOld(string min)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _widgets.Note("UPDATE ZENSAVIO  ·  this series flight needs " + min + " or newer to count you", 12);
            Post("app.toast", new
            {
                title = "Update ZENSAVIO to be counted",
                text = "This series flight needs ZENSAVIO " + min + " or newer. Update is on the left, just above Settings.",
                kind = "warn",
            });
        });
    }

    // ---- the group's route -----------------------------------------------------

    void OnPlanSwapped(string code)
    {
        Dispatcher.BeginInvoke(() => TickGuard("the swapped plan", () =>
        {
            var g = _group.Snapshot();
            // Only the leader applies a swapped plan, and only for the group it is currently in.
            if (!g.IsLeader || g.Code != code) return;
            _dispatch.UseGroupRoute(g.Code, g.LeaderName ?? "", g.FlightPlan, g.Route ?? Array.Empty<AirportFix>(), g.Resolved, true);
        }));
    }

    void OnGroupRoute(string code)
    {
        Dispatcher.BeginInvoke(() => TickGuard("the group's new route", () =>
        {
            var g = _group.Snapshot();
            // Followers only, and only for the group code the event names; an empty code means no
            // group.
            if (g.IsLeader || g.Code.Length == 0 || g.Code != code) return;
            // The first route for this code is always applied. Later updates are applied only
            // while Dispatch still holds this group's route, so a plan the pilot put in its place
            // is not overwritten.
            bool first = _routeTakenFor != code;
            if (!first && !_dispatch.HoldsGroupRouteOf(code)) return;
            _routeTakenFor = code;
            // A null leader name becomes "" and a null route an empty array before Dispatch takes
            // them.
            _dispatch.UseGroupRoute(g.Code, g.LeaderName ?? "", g.FlightPlan, g.Route ?? Array.Empty<AirportFix>(), g.Resolved, true);
            if (first) LogEvent("group", "info", "joined " + code + ": the leader's route is Dispatch's plan");
        }));
    }

    // ---- moving between flights ------------------------------------------------

    void OnSeriesLive(SeriesLiveOffer offer)
    {
        Dispatcher.BeginInvoke(() =>
        {
            Post("group.seriesLive", offer);
            // The page always gets the offer; the widget note appears only when the offer lists no
            // differences.
            if (offer.Differs.Count == 0)
                _widgets.Note(offer.Leader.ToUpperInvariant() + "'S LIVE FLIGHT HAS STARTED  ·  move across in ZENSAVIO's Group flight", 12);
        });
    }

    void OnMovedTo(string to)
    {
        Dispatcher.BeginInvoke(() => _widgets.Note("MOVED TO " + to + "  ·  your leg carries on", 8));
    }

    void OnCodeMoved(string from, string to)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Stored codes that still point at the old flight are moved to the new one, so later
            // lookups follow the moved flight.
            if (_medalCode == from) _medalCode = to;
            if (_timeAskCode == from) _timeAskCode = to;
            if (_spacingGroup == from) _spacingGroup = to;
            _triggers?.GroupCodeMoved(from, to);
            _widgets.Note("THIS FLIGHT IS NOW " + to, 8);
        });
    }

    void OnGroupDropped(string code)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _widgets.Note("OUT OF GROUP " + code + "  ·  open ZENSAVIO to rejoin", 20);
            _voice.Say("warn", "group: out of group " + code + " after the connection dropped; Join is filled in with its code");
            // With no Web surface, the module setting is set to "wing" and saved.
            if (Web == null)
            {
                _app.Module = "wing";
                SaveApp();
            }
        });
    }

    // ---- solo runs and series legs ---------------------------------------------

    void OnSoloRunClosed(ChallengeModule.SoloRun run, ChallengeTracker.Now? me)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (run.Series != null)
            {
                // For a series run, a closed run is reported only when it was never flown; flown
                // runs return here without posting.
                if (me != null) return;
                Post("group.solo", new { open = false, series = true, code = run.Code, name = run.Def.Name, flown = false });
                LogEvent("group", "info", "Series: " + run.Def.Name + " closed before it was flown");
                return;
            }
            Post("group.solo", new { open = false, code = run.Code, flight = run.Flight, name = run.Def.Name, flown = me != null, ms = me?.Ms, points = me?.Points });
            if (me == null)
            {
                LogEvent("group", "info", "Fly it later: " + run.Def.Name + " ran out of time before it was flown");
                return;
            }
            // The long duration is clamped to int range, e.g. 3,000,000,000 becomes 2,147,483,647;
            // a null duration stays null.
            int? ms = me.Ms is long m ? (int)Math.Min(m, int.MaxValue) : null;
            // When this returns false, the log entry becomes a warning and the note says the
            // result wasn't sent.
            bool sent = _group.SendStandingResult(StandingBase(run.Code), run.Flight, ms, me.Points);
            LogEvent("group", sent ? "info" : "warn",
                $"Fly it later: {run.Def.Name} flown, the result {(sent ? "sent" : "NOT sent (offline)")} to {run.Code}'s flight");
            _widgets.Note(sent
                ? run.Def.Name + ": your result is in " + StandingBase(run.Code) + "'s flight"
                : run.Def.Name + ": flown, but ZENSAVIO is offline so the result wasn't sent", 10);
        });
    }

    void OnSeriesLeg(ChallengeModule.SoloRun run, int leg, ChallengeTracker.Now me)
    {
        Dispatcher.BeginInvoke(() =>
        {
            var series = run.Series;
            // Leg results are sent only for runs that belong to a series.
            if (series == null) return;
            bool sent = _group.SendSeriesResult(series, leg, me.State, me.Points, me.Fpm, me.Crashed, me.Why);
            // A run with no leg list counts as a single leg, its own Def.
            IReadOnlyList<ChallengeDef> legs = run.Legs.Count > 0 ? run.Legs : new[] { run.Def };
            // The leg index is clamped into the list, e.g. leg 5 with 3 legs reads legs[2], and a
            // negative leg reads legs[0].
            var def = legs[Math.Clamp(leg, 0, legs.Count - 1)];
            LogEvent("group", sent ? "info" : "warn",
                $"Series: leg {leg + 1} of {legs.Count} ({def.Start} to {def.Finish}) {me.State}, {me.Points} points, {me.Fpm} fpm, {(sent ? "sent" : "NOT sent (offline)")}");
            // A final state gives "1 point" or "7 points, 320 fpm" when fpm is known; any other
            // state gives "out".
            var result = me.State == "final"
                ? $"{me.Points} point{(me.Points.GetValueOrDefault() == 1 ? "" : "s")}" + (me.Fpm is int fpm ? $", {fpm} fpm" : "")
                : "out";
            _widgets.Note(sent
                ? def.Finish + ": " + result + ". In the series"
                : def.Finish + ": " + result + ", but ZENSAVIO is offline so it wasn't sent", 10);
            // The run stays open while legs remain: leg 0 of 3 gives open true, leg 2 gives false.
            // The leg is reported 1-based.
            Post("group.solo", new
            {
                open = leg < legs.Count - 1,
                series = true,
                code = run.Code,
                id = series.Id,
                flight = series.Flight,
                leg = leg + 1,
                legs = legs.Count,
                name = run.Def.Name,
            });
        });
    }

    // ---- sim data out to the UI ------------------------------------------------

    void OnLayout(AirportLayout layout, object payload)
    {
        // The payload is cached per ICAO before posting, replacing any earlier payload for that
        // airport; the facts and ILS handlers below do the same.
        Dispatcher.BeginInvoke(() => { _layouts[layout.Icao] = payload; Post("sim.layout", payload); });
    }

    void OnFacts(SimAirportFacts f, object payload)
    {
        Dispatcher.BeginInvoke(() => { _facts[f.Icao] = payload; Post("sim.facts", payload); });
    }

    void OnIls(string icao, object payload)
    {
        Dispatcher.BeginInvoke(() => { _ils[icao] = payload; Post("sim.ils", payload); });
    }

    void OnRunways(string icao)
    {
        Dispatcher.BeginInvoke(() => Post("sim.runways", new { icao }));
    }

    void NotePlacesVisited(HangarService places, SimPosition p)
    {
        // The position is noted on a thread-pool thread. A failure is logged, not rethrown. The
        // finally block writes 0 to _notingPlaces whether or not NotePosition throws.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { places.NotePosition(p.Lat, p.Lon, p.Agl); }
            catch (Exception ex) { LogEvent("app", "warn", "places visited: " + ex.GetType().Name + ": " + ex.Message); }
            finally { Volatile.Write(ref _notingPlaces, 0); }
        });
    }

    // ---- launching and opening ---------------------------------------------------

    void OnLaunchRequest(string id)
    {
        Dispatcher.BeginInvoke(() => LaunchSim(id));
    }

    void OnOpenFolder(string folder)
    {
        Dispatcher.BeginInvoke(() => ShellOpen(folder));
    }

    void TryStart(string what, Action start)
    {
        // A failing start is logged as an error with its message and swallowed, so the caller
        // carries on.
        try { start(); }
        catch (Exception ex) { LogEvent("app", "error", what + " did not start: " + ex.Message); }
    }

    /// <summary>
    /// Units come straight from Dispatch's current settings.
    /// </summary>
    BriefUnits UnitsNow() => _dispatch.UnitsNow();

    /// <summary>
    /// Each timer tick runs OnTick; the sender and args are ignored.
    /// </summary>
    void OnTimerTick(object? sender, EventArgs e) => OnTick();

    /// <summary>
    /// Opens the help view at its changes section.
    /// </summary>
    void ShowChanges() => ShowAt("help", "changes");

}
