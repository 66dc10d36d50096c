using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Debrief;
using ZensaVio.Dispatch;
using ZensaVio.Group;
using ZensaVio.Sim;
using VoiceLink.Speech;

namespace ZensaVio.App;

public partial class MainWindow
{
    /// <summary>The reply to a question of the sim, or null when the question isn't one
    /// of the sim's. Each answer is read from the sim's instruments and the flight's plan,
    /// and says so when either is missing.</summary>
    private string? VoiceAnswer(string id)
    {
        var v = _sim.LastInstruments;
        // Instruments older than five seconds count as no sim at all, so an answer is never given
        // from a stale reading.
        bool speaking = v is not null && (DateTime.UtcNow - v.At) < TimeSpan.FromSeconds(5);
        var route = RouteForFlight();
        switch (id)
        {
            case "q.distance":
                if (route is null) return "There's no plan for this flight";
                if (!speaking) return "Waiting for the sim";
                double nm = WidgetCatalog.DistanceLeft(route, v!.Lat, v.Lon);
                return double.IsFinite(nm) ? $"{Math.Round(nm):0} nautical miles to {Letters(route.Dest)}" : "ZENSAVIO can't place you on the plan";
            case "q.time":
                if (route is null) return "There's no plan for this flight";
                if (!speaking) return "Waiting for the sim";
                double left = WidgetCatalog.DistanceLeft(route, v!.Lat, v.Lon);
                // The sim's own GPS time en route is used when it has a plan and a positive value;
                // otherwise distance over ground speed, only above 40 knots so a slow taxi doesn't
                // give hours. For example, 120 nm at 240 kt gives 1800 seconds.
                double ete = v.GpsPlan && double.IsFinite(v.GpsEte) && v.GpsEte > 0 ? v.GpsEte
                    : double.IsFinite(left) && v.Gs > 40 ? left / v.Gs * 3600 : double.NaN;
                return double.IsFinite(ete) ? "About " + SpokenTime(ete) + " to go" : "ZENSAVIO can't work that out yet";
            case "q.fuel":
            {
                if (!speaking || !double.IsFinite(v!.FuelLb)) return "Waiting for the sim";
                bool kg = _dispatch!.FuelUnits() != "lb";
                // Fuel is read in pounds and converted at 2.20462 pounds to the kilo when the
                // dispatch units aren't "lb".
                double whole = kg ? v.FuelLb / 2.20462 : v.FuelLb;
                // Rounded to a multiple of 10 before it is said.
                string said = $"{Math.Round(whole / 10) * 10:#,0} {(kg ? "kilos" : "pounds")} on board";
                var (endH, fromSim) = WidgetCatalog.EnduranceHours(v, route);
                if (!v.OnGround && double.IsFinite(endH) && endH > 0)
                    said += ", about " + SpokenTime(Math.Min(99, endH) * 3600) + (fromSim ? " of endurance" : " at this burn");
                var arrival = WidgetCatalog.FuelAtDestination(v, route);
                if (arrival is not null)
                {
                    // A negative arrival fuel is said as zero.
                    double lb = Math.Max(0, kg ? arrival.Lb / 2.20462 : arrival.Lb);
                    // A SimBrief figure is said as it is; an estimate of our own is prefixed
                    // "About". Rounded to the nearest hundred, and the destination is spelled out
                    // letter by letter.
                    said += $". {(arrival.SimBrief ? "" : "About ")}{Math.Round(lb / 100) * 100:#,0} {(kg ? "kilos" : "pounds")} at {string.Join(" ", route!.Dest.ToCharArray())}";
                }
                return said;
            }
            case "q.weather":
                return _dispatch!.DestinationWeatherWords();
            case "q.wind":
                if (!speaking || !double.IsFinite(v!.WindFrom)) return "Waiting for the sim";
                return v.WindKt < 1 ? "Wind calm" : $"Wind {Math.Round(v.WindFrom):000} degrees, {Math.Round(v.WindKt):0} knots";
            case "q.waypoint":
                if (!speaking) return "Waiting for the sim";
                // The sim's own next waypoint wins when it has one with a finite distance; the
                // plan's next fix is the fallback.
                if (v!.WpNext.Length > 0 && double.IsFinite(v.WpDist)) return $"{Letters(v.WpNext)}, {v.WpDist:0.#} miles";
                var fix = WidgetCatalog.NextFix(route, v.Lat, v.Lon);
                return fix is null ? "No next waypoint" : $"{Letters(fix.Value.Name)}, {Geo.Nm(v.Lat, v.Lon, fix.Value.Lat, fix.Value.Lon):0} miles";
            case "q.descent":
            {
                if (route is null) return "There's no plan for this flight";
                if (!speaking) return "Waiting for the sim";
                var (tod, ctx) = WidgetCatalog.NmToDescent(route, v!);
                if (!double.IsFinite(tod) || !double.IsFinite(ctx)) return "ZENSAVIO can't work that out yet";
                // A non-positive value from the descent calculation means the aircraft is already
                // below the descent, whatever the top-of-descent distance says.
                if (ctx <= 0) return "You're already down";
                return tod > 0 ? $"Top of descent in {Math.Round(tod):0} miles" : "Top of descent now";
            }
            case "q.altitude":
                return speaking && double.IsFinite(v!.AltBug) ? $"Altitude set {Math.Round(v.AltBug):#,0} feet" : "Waiting for the sim";
            default:
                return null;
        }
    }

    /// <summary>Runs a piece of the report tick's work where a fault in it can leave
    /// the rest of the tick to run, and reports the fault once a minute per kind.</summary>
    private void TickGuard(string what, Action step)
    {
        try { step(); }
        catch (Exception ex)
        {
            // One report per kind a minute, with the first few lines of the trace.
            var now = DateTime.UtcNow;
            // One report per kind a minute: a fault that repeats on every tick is spoken once,
            // then stays quiet until a minute has passed since that report.
            if (_tickFaultAt.TryGetValue(what, out var at) && now - at < TimeSpan.FromMinutes(1)) return;
            _tickFaultAt[what] = now;
            // The first three non-empty lines of the trace, trimmed and joined with " <- "; an
            // exception that was never thrown has no trace, and then the "at" part is left off.
            string where = string.Join(" <- ", (ex.StackTrace ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(3).Select(l => l.Trim()));
            _voice!.Say("error", $"app: {what} failed on the tick (said once a minute): {ex.GetType().Name}: {ex.Message}{(where.Length > 0 ? " at " + where : "")}");
        }
    }

    /// <summary>Whether the spacing lines are drawn, and whether they are said.</summary>
    private bool SpacingShown => _app.SpacingHow is not ("spoken" or "none");
    private bool SpacingSpoken => _app.SpacingHow is not ("shown" or "none");

    /// <summary>The challenge can need the landing sharing on; while taking part it is
    /// turned on in the app's settings, and taken back off (or left where the person had
    /// it) when the challenge ends.</summary>
    private void ShareForChallenge()
    {
        if (_challenge.TakingPart)
        {
            // Already on, whether by us or by the person: it is only marked as ours to watch, and
            // ShareLandingsByChallenge stays false, so it is never turned off later.
            if (_shareTurnedOn || _app.ShareLandings) { _shareTurnedOn = true; return; }
            _shareTurnedOn = true;
            _app.ShareLandings = true;
            _app.ShareLandingsByChallenge = true;
            SaveApp(); PushApp();
            _voice!.Say("info", "group: Share my landings turned on for this flight's challenge; it goes back off when the challenge is over");
            _widgets!.Note("SHARE MY LANDINGS IS ON  ·  for this challenge, back off after it", 10);
            Post("app.toast", new { title = "Share my landings is on", message = "You're taking part in this flight's challenge, so your landings go to the group. It goes back off when you leave.", kind = "good" });
            return;
        }
        // Not taking part, but the challenge is still running: nothing is undone until it ends.
        if (_challenge.HasChallenge) return; // the challenge goes on; leave it
        _shareTurnedOn = false;
        // Only a setting this code turned on is turned back off; one the person set is left alone.
        if (!_app.ShareLandingsByChallenge) return;
        _app.ShareLandingsByChallenge = false;
        bool wasOn = _app.ShareLandings;
        _app.ShareLandings = false;
        SaveApp(); PushApp();
        // The person is told only when sharing was actually on and is now off.
        if (!wasOn) return;
        _voice!.Say("info", "group: Share my landings back off, as it was before the challenge");
        _widgets!.Note("SHARE MY LANDINGS IS OFF AGAIN  ·  as you had it", 10);
        Post("app.toast", new { title = "Share my landings is off again", message = "It was on for the challenge only. Your landings stay on your PC, as you had it.", kind = "good" });
    }

    private void GroupFlightTick()
    {
        var gs = _group!.Snapshot();
        // The time of day the group agrees to, and the matching of it in the sim.
        {
            string phase = gs.Phase;
            bool inGroup = phase is "leaderLobby" or "lobby" or "flight";
            bool asking = inGroup && !gs.IsLeader && gs.Code.Length > 0;
            // A new flight is asked afresh.
            if (!asking) { _timeAskCode = ""; _timeAnswered = false; _timeAskPosted = false; }
            else if (gs.Code != _timeAskCode) { _timeAskCode = gs.Code; _timeAnswered = false; _timeAskPosted = false; }
            // An answer kept for this flight counts as given.
            if (asking && gs.Code == _timeKeptFor) { _timeAnswered = true; _timeKeptFor = ""; }
            // Asked once per flight, and not where a leader key for the flight is held.
            if (asking && !_timeAnswered && !_timeAskPosted
                && !_group.LeaderKeys.Any(k => k.Code == gs.Code))
            {
                _timeAskPosted = true;
                Post("app.askLeaderTime", new { code = gs.Code, leader = gs.LeaderName ?? "", toggled = _app.MatchLeaderTime, inFlight = _sim.Connected && _sim.InFlight });
            }
            // A member only matches the time once in the group and flying in the sim.
            bool matching = inGroup && _sim.Connected && _sim.InFlight;
            // The group's arrivals, said aloud and, when asked for, shown as a toast and
            // as a fading line on the screen while flying.
            var (arrived, landed) = _arrivals.Step(gs.Phase, gs.Code, gs.Pilots, DateTime.UtcNow);
            string? say = GroupArrivals.Words(arrived, landed, gs.Pilots.Count);
            if (say is { Length: > 0 })
            {
                _voice!.Say("info", "group: " + say);
                if (_app.GroupArrivals)
                {
                    Post("app.toast", new { title = say, message = "", kind = "info" });
                    if (matching) _widgets!.Note(say.ToUpperInvariant().Replace(" · ", "  ·  "), 6);
                }
            }
            bool waiting = inGroup && _timeAnswered && _app.MatchLeaderTime && _gtime.Waiting && !matching;
            // PushApp runs only when the waiting state changes, not on every tick.
            if (waiting != _timeWaiting) { _timeWaiting = waiting; PushApp(); }
            // A solo challenge counts as flying when not in a group.
            _challenge!.Tick(gs, matching || (_challenge.Solo is not null && !inGroup && _sim.Connected && _sim.InFlight), Web is not null);
            ShareForChallenge();
            // The instruments the group needs while matching; none otherwise.
            _sim.WantInstruments("group", matching ? SimValues.Flight | SimValues.Route | SimValues.Outside | SimValues.Date : 0);
            var now = DateTime.UtcNow;
            var v = _sim.LastInstruments;
            var sim = matching ? GroupTime.SimUtc(v, now) : null;
            var at = _gtime.Checked(sim, v?.SimRate ?? 1, now);
            // Only the leader sends, while matching and only in the "flight" phase, and LeaderSent
            // records the time only when the send went through.
            if (_gtime.LeaderShouldSend(matching && gs.IsLeader ? gs.Code : "", gs.Phase == "flight", at, now)
                && at is { } leaderTime)
                if (_group.SendSimTime(leaderTime))
                {
                    _gtime.LeaderSent(leaderTime, now);
                    _voice!.Say("info", $"group: sent the group this sim's time, {leaderTime:yyyy-MM-dd HH:mm}Z");
                }
            // A member who answered sets the sim to the leader's time when the group time says so.
            if (_app.MatchLeaderTime && (!asking || _timeAnswered)
                && _gtime.MemberShouldSet(gs.Code, gs.IsLeader, v?.OnGround ?? true, at, now) is { } want)
            {
                foreach (var (evt, val) in GroupTime.Commands(want))
                    _sim.Send(evt, val);
                _voice!.Say("info", $"group: set the sim to the leader's time, {want:yyyy-MM-dd HH:mm}Z (it was {at:HH:mm}Z)");
                _widgets!.Note($"TIME SET TO THE LEADER'S  ·  {want:HH:mm}Z", 8);
            }
            // A new group code starts departure and arrival spacing afresh.
            if (gs.Code != _spacingGroup)
            {
                _spacing.Reset();
                _arrival.Reset();
                _spacingGroup = gs.Code;
            }
            // Out of the aircraft for five seconds, a departure being watched is reported as left.
            bool reading = matching;
            if (!reading)
            {
                _arrival.Reset();
                // DateTime.MaxValue means "in the aircraft"; the first tick out starts the
                // five-second clock.
                if (_outOfAircraftSince == DateTime.MaxValue) _outOfAircraftSince = now;
                if (now - _outOfAircraftSince >= TimeSpan.FromSeconds(5))
                {
                    string? left = _spacing.NewFlight();
                    if (left is not null && gs.Spacing > 0) _group!.ReportDeparture("left", left);
                }
                // The rest of the tick needs a fresh sim position, so it stops here while out of
                // the aircraft.
                return;
            }
            _outOfAircraftSince = DateTime.MaxValue;
            // A reading older than three seconds, or one without a position, skips spacing for
            // this tick.
            if (v is null || now - v.At > TimeSpan.FromSeconds(3) || !double.IsFinite(v.Lat)) return;
            _spacing.Watch(v.OnGround);
            ArrivalTick(gs, v, now);
            // Off: the bar cleared.
            if (gs.Spacing == 0) { _spacing.Reset(); return; }
            // The airport the aircraft is at, looked up on the ground and not more often than the interval.
            if (v.OnGround && now - _spacingIcaoAt > TimeSpan.FromSeconds(10))
            {
                _spacingIcaoAt = now;
                _spacingIcao = NearestAirport(v.Lat, v.Lon, 3)?.Icao ?? "";
            }
            // Slow on the ground and on one of the airport's runways, lined up along it.
            bool landside = v.OnGround && double.IsFinite(v.Gs) && v.Gs < 40 && _spacingIcao.Length > 0 && double.IsFinite(v.HdgTrue)
                && DepartureSpacing.OnRunway(
                    (AirportWeather.ForMap(_debriefFacts?.EndsFor(_spacingIcao)!, v.Lat, v.Lon) ?? new List<MapRunway>())
                        .Where(r => r.Real).Select(r => (r.Lat1, r.Lon1, r.Lat2, r.Lon2)), v.Lat, v.Lon, v.HdgTrue);
            // The runway is the flight's departure: the group plan's first airport, or the loaded plan's.
            bool near = landside
                && (string.Equals(gs.FlightPlan.FirstOrDefault(), _spacingIcao, StringComparison.OrdinalIgnoreCase)
                    || _dispatch!.PlanFrom(v.Lat, v.Lon) is not null);
            var step = _spacing.Tick(_spacingIcao, v.OnGround, landside, near, TimeSpan.FromMinutes(gs.Spacing), now);
            _spacingShown = step.Show;
            if (step.Report is { } say2) _group!.ReportDeparture(say2, _spacingIcao);
            if (step.Show is { } line && SpacingShown) _widgets!.Note(line, 2);
            if (step.Say is { } spoken)
            {
                if (SpacingSpoken) _speech!.Say(spoken, SpeechSource.Widget);
                // This compares against the exact "YOUR TURN" line that the spacing step shows.
                if (step.Show == "YOUR TURN  ·  roll when ready") _triggers!.YourTurn();
            }
        }
    }

    private void ArrivalTick(GroupState gs, SimInstruments v, DateTime now)
    {
        // Only a plan of at least two airports has a destination, and that destination is its last
        // airport.
        string dest = gs.FlightPlan.Count >= 2 ? gs.FlightPlan[^1] : "";
        if (gs.ArrivalNm == 0 || dest.Length == 0) { _arrival.Reset(); return; }
        double lat, lon;
        // The group's resolved position comes first, then the local index.
        if (gs.Resolved.TryGetValue(dest, out var pos) && pos.Length >= 2) { (lat, lon) = (pos[0], pos[1]); }
        else if (_hangar!.Service.Index.TryPlace(dest, out lat, out lon)) { }
        else { _arrival.Reset(); return; } // the destination can't be placed
        var step = _arrival.Tick(v.Lat, v.Lon, v.OnGround, gs.Traffic, lat, lon, gs.ArrivalNm, now);
        if (step.Show is { } line && SpacingShown) _widgets!.Note(line, 2);
        if (step.Say is { } say && SpacingSpoken) _speech!.Say(say, SpeechSource.Widget);
    }

    private void MapShareTick()
    {
        var modes = _app.MapShare
            .Where(kv => kv.Value && _app.StandingTabs.ContainsKey(kv.Key)).Select(kv => kv.Key).ToList();
        var v = _sim.Last;
        // Only a fresh position while flying is shared; otherwise the modes are taken off.
        if (!(_sim.Connected && _sim.InFlight && !_sim.OnFoot && v is not null
              && DateTime.UtcNow - _lastPositionAt < TimeSpan.FromSeconds(5)))
            modes.Clear();
        // The flight's own route, when sharing the route is on.
        IReadOnlyList<AirportFix>? route = null;
        var fixes = new List<string>();
        if (modes.Count > 0 && _app.MapShareRoute)
        {
            var plan = RouteForFlight();
            if (plan is not null && plan.Points is { Count: >= 2 })
            {
                // Names only where there is one for every point.
                var names = plan.Names is not null && plan.Names.Count == plan.Points.Count ? plan.Names : null;
                var all = plan.Points.Select((p, i) => new AirportFix(names?[i] ?? "", p.Lat, p.Lon)).ToList();
                // SimBrief's marks are left out of the shared route.
                route = all.Where(f => !DispatchModule.SimBriefMark(f.Icao)).ToList();
                // The departure is listed only when names are known; the stops and destination
                // always are.
                if (names is not null) fixes.Add(names[0]);
                if (plan.Stops is not null) fixes.AddRange(plan.Stops);
                fixes.Add(plan.Dest);
            }
        }
        _group!.SetMapShare(modes, route, fixes);
        if (modes.Count > 0 && v is { } vv)
            _group.MapPosition(new OwnPosition(vv.Lat, vv.Lon, vv.Alt, vv.Hdg, vv.Spd), MapAircraftName(_flownTitle));
    }

    /// <summary>What a group's progress card calls the aircraft: the sim's title, cut at the last space within the first 40 characters when it is longer.</summary>
    internal static string MapAircraftName(string title)
    {
        title = (title ?? "").Trim();
        if (title.Length <= 40) return title;
        // Cut at the last space within the first 40 characters, but only when that space is past
        // the tenth character; otherwise a hard cut at 40. For example, a 60-character title with
        // a space at 35 becomes its first 35 characters.
        int b = title.LastIndexOf(' ', 40);
        return (b > 10 ? title[..b] : title[..40]).Trim();
    }

    /// <summary>Hands the group service the flight's route for the solo bar while the
    /// overlay is on or being sent outside a group, and clears it otherwise.</summary>
    private void SoloBarRoute(bool inGroup)
    {
        var r = !inGroup && _sim.Connected && (_overlay!.On || _overlay.ObsSending) ? _dispatch!.RouteForWidgets() : null;
        if (r?.Points is not { Count: >= 2 })
        {
            _group!.SetSoloRoute(null, null);
            return;
        }
        // Without a name for every point, the first is the departure and the last the destination.
        IReadOnlyList<string> names = r.Names is { } given && given.Count == r.Points.Count
            ? given
            : r.Points.Select((_, i) => i == 0 ? "DEP" : i == r.Points.Count - 1 ? r.Dest : "").ToList();
        var route = r.Points.Select((p, i) => new AirportFix(names[i], p.Lat, p.Lon)).ToList();
        var fixes = new List<string> { names[0] };
        if (r.Stops is not null) fixes.AddRange(r.Stops);
        fixes.Add(names[^1]);
        _group!.SetSoloRoute(route, fixes);
    }

    /// <summary>The flight a widget should be drawn for now, or null when the loaded plan
    /// doesn't fit the flight the recorder sees.</summary>
    private WidgetRoute? RouteForFlight()
    {
        var route = _dispatch!.RouteForWidgets();
        if (route is null) return null;
        var disp = _debrief!.Recorder.Status();
        bool airborne = disp.Stage == "airborne";
        var v = _sim.Last;
        double lat = v?.Lat ?? double.NaN, lon = v?.Lon ?? double.NaN;
        // On the ground, being at the plan's departure counts as evidence the plan fits.
        bool overGiven = !airborne && double.IsFinite(lat) && _dispatch!.PlanFrom(lat, lon) is not null;
        // Off-route distance is measured only when airborne and no takeoff has been recorded.
        double offLeg = airborne && disp.Takeoff is null
            ? WidgetCatalog.OffRouteNm(route, lat, lon) : double.NaN;
        return WidgetCatalog.PlanFitsFlight(disp, !airborne, overGiven, route.LoadedAt, offLeg) ? route : null;
    }

    /// <summary>Pauses the sim at the top of descent when that is asked for, and lets go of
    /// the held line once the sim is unpaused, gone, or it has been held half an hour.</summary>
    private void PauseCheck()
    {
        if (_pauseHeldAt is { } heldAt)
        {
            var held = DateTime.UtcNow - heldAt;
            // The held line is released when the sim leaves, when it has been unpaused more than
            // three seconds after the hold began, or after half an hour at most. The three seconds
            // cover the pause not yet showing as paused.
            if (!_sim.Connected || !_sim.InFlight || (!_sim.Paused && held > TimeSpan.FromSeconds(3)) || held > TimeSpan.FromMinutes(30))
            {
                _widgets!.Release();
                _pauseHeldAt = null;
            }
        }
        bool watching = _app.PauseAtDescent && _sim.Connected && _sim.InFlight;
        _sim.WantInstruments("pause", watching ? SimValues.Flight | SimValues.Route | SimValues.Bugs : 0);
        // While paused, no new pause is checked.
        if (!watching || _sim.Paused) return;
        var route = RouteForFlight();
        var (due, why) = _pause.Check(_sim.LastInstruments, route, route?.SimBriefTod, DateTime.UtcNow);
        if (!due) return;
        // A failed send is reported and not retried on this tick.
        if (!_sim.Send("PAUSE_ON"))
        {
            _voice!.Say("warn", "app: top of descent, but the sim link could not take the pause");
            return;
        }
        _voice!.Say("info", "app: paused the sim at the top of descent: " + why);
        if (_app.PauseHoldLine)
        {
            _widgets!.Hold("PAUSED AT TOP OF DESCENT  ·  unpause in the sim to carry on");
            _pauseHeldAt = DateTime.UtcNow;
        }
        else
        {
            _widgets!.Note("PAUSED AT TOP OF DESCENT  ·  unpause in the sim to carry on", 30);
        }
        _speech!.Say("Top of descent. Paused.", SpeechSource.Pause);
    }

    /// <summary>Sends the page the sim's navaids, each ILS with its true course: one that
    /// matches a heading of the runways near it is kept, and the others are worked out
    /// with the sign of variation most of the matched ones showed.</summary>
    private void PostNavaids(IReadOnlyList<SimNavaid> list)
    {
        var courses = new Dictionary<SimNavaid, double>();
        var unmatched = new List<SimNavaid>();
        int plus = 0, minus = 0;
        foreach (var n in list.Where(n => double.IsFinite(n.Course)))
        {
            // A course worked out earlier is reused, so an ILS keeps the same true course from one
            // call to the next.
            if (_ilsTrue.TryGetValue(n, out var remembered)) { courses[n] = remembered; continue; }
            List<int>? headings = null;
            try { if (_hangar!.Service.Index.Nearest(n.Lat, n.Lon, 5) is { } id && _debriefFacts?.EndsFor(id) is { } ends) headings = ends.Select(e => e.HeadingTrue).ToList(); } catch (Exception ex) { Trace.TraceWarning($"sim: an ILS's runway could not be looked up: {n.Ident}: {ex.GetType().Name}: {ex.Message}"); }
            var (whole, sign) = SimService.IlsCourseTrue(n.Course, n.MagVar, headings, 0);
            // A worked-out course counts as matched only when it is a whole number of degrees that
            // equals one of the nearby runway headings, and only those matches cast votes on the
            // sign.
            if (headings?.Count > 0 && Math.Abs(whole - Math.Round(whole)) < 1e-9 && headings.Contains((int)whole))
            { courses[n] = _ilsTrue[n] = whole; if (sign > 0) plus++; else if (sign < 0) minus++; continue; }
            unmatched.Add(n);
        }
        // A tie in the votes keeps the sign used before; at zero, the unmatched courses are worked
        // out with no sign chosen.
        int decided = minus > plus ? -1 : plus > minus ? 1 : _ilsSign;
        if (decided != 0 && decided != _ilsSign)
        {
            _ilsSign = decided;
            _voice!.Say("info", $"sim: ILS courses: the sim's variation goes {(decided > 0 ? "plus" : "minus")} ({plus} matched plus, {minus} minus)");
        }
        foreach (var n in unmatched)
            courses[n] = _ilsTrue[n] = SimService.IlsCourseTrue(n.Course, n.MagVar, null, decided).Item1;
        Post("sim.navaids", new { items = list.Select(n => new object?[] { n.Ident, n.Kind, n.Lat, n.Lon,
            double.IsFinite(n.Freq) ? n.Freq : (double?)null, courses.TryGetValue(n, out var trueC) && double.IsFinite(trueC) ? Math.Round(trueC, 1) : (double?)null
        }) });
    }
}
