using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using ZensaVio.Dispatch;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Overlay;
using ZensaVio.Shared;
using ZensaVio.Sim;

namespace ZensaVio.App;

public partial class MainWindow : Window
{
    // ---------- Group challenges ----------

    private void HandleGroup(string name, System.Text.Json.JsonElement msg)
    {
        // Challenge-only verbs go first (GroupService would log them as unknown).
        if (name.StartsWith("challenge", StringComparison.Ordinal)
            || name is "setChallenge" or "quickRace" or "quickHunt" or "quickRally" or "quickRelay")
        {
            _challenge.Handle(name, msg);
            return;
        }
        switch (name)
        {
            case "setName": _group.SetName(Str(msg, "name")); break;
            case "nameCheck": Post("group.nameCheck", new { name = Str(msg, "name"), problem = GroupService.NameProblem(Str(msg, "name")) }); break;
            case "checkCode": _group.CheckCode(Str(msg, "code")); break;
            case "peek": _group.Peek(Str(msg, "code")); break;
            case "create":
            {
                var plan = Strings(msg, "flightPlan");
                // Set before Create so the watch-later look is already in place when the group is
                // made.
                _group.CreateLook = LookForCreate(Str(msg, "code"));  // Watch later: claim it now
                // An empty claim key is passed as null.
                _group.Create(Str(msg, "code"), plan,
                    Str(msg, "claimKey") is { Length: > 0 } g ? g : null,
                    Fixes(msg, "extraAirports"), Str(msg, "pin"),
                    _dispatch.RouteForGroup(plan));   // the route, or nothing when NAPI has none (M9)
                break;
            }
            case "loadPlan":
            {
                var plan = Strings(msg, "flightPlan");
                _group.LoadPlan(plan, Fixes(msg, "extraAirports"),
                    _dispatch.RouteForGroup(plan));   // the GPS path follows the changed plan when NAPI has one
                break;
            }
            case "swapPlan":
            {
                // The leader started a fresh plan while the group family was open: push it as one group
                // (GroupState.Swap), carrying the leader's commitments on it (GC), and with it the
                // route the group watches (M9, same rule as loadPlan).
                var sp = Strings(msg, "flightPlan");
                _group.SwapPlan(sp, Fixes(msg, "extraAirports"), _dispatch.RouteForGroup(sp),
                    AsSent(msg, "picks"), AsSent(msg, "markAt"), AsSent(msg, "markLegs"));
                break;
            }
            case "swapBack": _group.SwapBack(); break;
            case "useInDispatch":
            {
                var gs = _group.Snapshot();
                _dispatch.UseGroupRoute(gs.Code, gs.LeaderName ?? "", gs.FlightPlan, gs.Route ?? Array.Empty<AirportFix>(), gs.Resolved, quiet: false);
                break;
            }
            // A missing, non-numeric or non-Int32 nm makes no case match, so the message is
            // ignored.
            case "arrivalSpacing" when msg.TryGetProperty("nm", out var nmEl) && nmEl.ValueKind == JsonValueKind.Number
                && nmEl.TryGetInt32(out var nm):
                _group.SetArrivalSpacing(nm); break;
            case "join": _group.Join(Str(msg, "code"), Str(msg, "pin")); break;
            case "moveAcross": _group.MoveAcross(Str(msg, "to")); break;
            case "leave": _group.Leave(); break;
            case "startFlight": _group.StartFlight(); break;
            case "endFlight": _group.EndFlight(); break;
            case "resultsSeen": _group.ResultsSeen(); break;
            case "close": _group.Close(); break;
            case "resolveAirports": _group.RequestAirports(Strings(msg, "codes")); break;
            case "spacing" when msg.TryGetProperty("minutes", out var mEl) && mEl.ValueKind == JsonValueKind.Number && mEl.TryGetInt32(out var m):
                _group.SetSpacing(m); break;
            case "follow":
                _group.Follow(msg.TryGetProperty("name", out var fl) && fl.ValueKind == JsonValueKind.String ? fl.GetString() : null);
                break;
            case "followRace": _group.FollowRace(); break;
            case "handLead" when msg.TryGetProperty("name", out var hl) && hl.ValueKind == JsonValueKind.String:
                _group.HandLead(hl.GetString() ?? ""); break;
            case "raceAdmin" when msg.TryGetProperty("name", out var who) && who.ValueKind == JsonValueKind.String:
                _group.SetRaceAdmin(who.GetString() ?? "",
                    msg.TryGetProperty("on", out var ron) && ron.ValueKind == JsonValueKind.True); break;
            // Only a numeric id starts the live flight; a missing code goes as an empty string.
            case "goLivePlanned" when msg.TryGetProperty("id", out var gid) && gid.TryGetInt64(out var gidv):
                _group.GoLive(Str(msg, "code") ?? "", gidv); break;
            case "waitReady":
                _group.SetWaitReady(msg.TryGetProperty("ready", out var wr) && wr.ValueKind == JsonValueKind.True); break;
            case "changeCode":
                _group.ChangeCode(Str(msg, "to") ?? "", Str(msg, "claimKey"),
                    msg.TryGetProperty("check", out var ck) && ck.ValueKind == JsonValueKind.True); break;
            case "standingAsk" when msg.TryGetProperty("ask", out var ask)
                && ask.ValueKind == JsonValueKind.Object:
            {
                // A look-up from the web hub, relayed to the leader.
                var body = new Dictionary<string, object?>();
                // String values are copied out as strings; every other value is cloned so it stays
                // valid after the message's JsonDocument is released.
                foreach (var p in ask.EnumerateObject())
                    body[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.Clone();
                // StandingAsk returning false means nothing was relayed, so the page is answered
                // at once with an offline error instead of waiting.
                if (!_group.StandingAsk(body))
                    Post("group.standing", new { type = Str(ask, "type"), code = Str(ask, "code"),
                        error = "offline" });
                break;
            }
            case "mapShare" when Str(msg, "code") is { Length: 3 } ch && ch.All(char.IsAsciiLetterUpper)
                && msg.TryGetProperty("on", out var mso) && (mso.ValueKind == JsonValueKind.True || mso.ValueKind == JsonValueKind.False):
            {
                // Yourself on another group's map: one toggle per group, remembered;
                // the first turn-on asks once.
                bool on = mso.GetBoolean();
                // The spoken notice fires only when the setting is new or actually changed, and
                // says so the first time, so repeating the same toggle stays quiet.
                bool known = _app.MapShare.TryGetValue(ch, out bool was);
                _app.MapShare[ch] = on;
                if (!known || was != on)
                    _voice.Say("info", $"group: Show me on the {ch} map: {(on ? "on" : "off")}{(known ? "" : " (asked the first time)")}");
                SaveApp(); PushApp();
                break;
            }
            case "mapShareRoute" when msg.TryGetProperty("on", out var mro)
                && (mro.ValueKind == JsonValueKind.True || mro.ValueKind == JsonValueKind.False):
                _app.MapShareRoute = mro.GetBoolean();
                SaveApp(); PushApp();
                break;
            case "mapWatch":
                // The tabs shown for standing (90D): only codes kept as tabs are watched; a
                // fresh read drops the page's memory, so the next poll reads them.
                _group.MapWatch(Strings(msg, "codes").Where(_app.StandingTabs.ContainsKey).ToList(),
                    msg.TryGetProperty("fresh", out var mwf) && mwf.ValueKind == JsonValueKind.True);
                break;
            case "mapUseRoute":
            {
                // The Reports page's Use this route (90I): its resolved plan becomes the active group's
                // — the same state a group ride carries.
                var fixes = new List<AirportFix>();
                // At most 250 points are read; a point without numeric lat and lon inside ±90 and
                // ±180 is skipped, and an id that is empty, longer than 8 or not ASCII letters and
                // digits is kept as an empty string.
                if (msg.TryGetProperty("route", out var routeEl) && routeEl.ValueKind == JsonValueKind.Array)
                    foreach (var f in routeEl.EnumerateArray().Take(250))
                    {
                        if (f.ValueKind == JsonValueKind.Object && f.TryGetProperty("lat", out var la) && la.TryGetDouble(out var lat)
                            && f.TryGetProperty("lon", out var lo) && lo.TryGetDouble(out var lon)
                            && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180)
                            fixes.Add(new AirportFix(Str(f, "id") is { Length: > 0 and <= 8 } fid && fid.All(char.IsAsciiLetterOrDigit) ? fid : "", lat, lon));
                    }
                var names = Strings(msg, "airports").Where(AirportCode.IsAnyCase).Take(8).ToList();
                // When the page sends fewer than two valid airport codes but at least two fixes,
                // the first and last fixes name the endpoints: their own id if it is an airport
                // code, else the nearest airport within 5, and endpoints with neither are dropped.
                if (names.Count < 2 && fixes.Count >= 2)   // no plan sent (fly the displayed one): nearby airports
                    names = new[] { fixes[0], fixes[^1] }.Select(f => AirportCode.Is(f.Icao) ? f.Icao : NearestAirport(f.Lat, f.Lon, 5)?.Icao ?? "")
                        .Where(a => a.Length > 0).ToList();
                // NameProblem returns an empty string for an acceptable name, so any other result
                // sends the leader as empty.
                var leader = GroupService.NameProblem(Str(msg, "name")) is "" ? Str(msg, "name") : "";  // a name Dispatch would refuse is sent empty
                _dispatch.UseGroupRoute(Str(msg, "code"), leader, names, fixes,
                    new Dictionary<string, double[]>(), quiet: false);
                break;
            }
            // The guard both removes the tab and tests the result, so an unknown code falls
            // through with nothing saved.
            case "standingForget" when _app.StandingTabs.Remove(Str(msg, "code")!):
                SaveApp(); PushApp(); break;   // a tab added by mistake, or a group long ended
            case "standingAdd" when Str(msg, "code") is { Length: 3 } code && code.All(char.IsAsciiLetterUpper):
            {
                // A tab added by hand (90D): its title is the name given, or the code when none is.
                var title = Str(msg, "name") is { Length: > 0 and <= 40 } t ? t : code;
                // Saving and pushing happen only when the code is new or its title differs, so
                // re-adding a tab unchanged costs nothing.
                if (!(_app.StandingTabs.TryGetValue(code, out var was2) && was2 == title))
                {
                    _app.StandingTabs[code] = title;   // a name changed is the same tab, told again
                    SaveApp(); PushApp();
                }
                break;
            }
            case "planInDispatch":
            {
                // "AGH → HAF → LEH" runs Plan in Dispatch without leaving the group.
                // The route follows only if it is THIS board's plan: one tab can be
                // open per group code (M8), and two may share a code while a "Use this code instead"
                // decision waits — letting the second one's ending rewrite the first family's route
                // would be wrong.
                var codes = Strings(msg, "codes");
                var gs = _group.Snapshot();
                // The route is reused only when this board's code matches the active group
                // (exactly or as a family prefix) and both end airports agree; otherwise Dispatch
                // gets the airport list with no fixes.
                var endpoints = gs.Code.Length > 0 && gs.Route is { Count: >= 2 } && codes.Count >= 2
                    && (gs.Code == Str(msg, "code") || gs.Code.StartsWith(Str(msg, "code")!, StringComparison.Ordinal))
                    && gs.Route[0].Icao.Equals(codes[0], StringComparison.OrdinalIgnoreCase)
                    && gs.Route[^1].Icao.Equals(codes[^1], StringComparison.OrdinalIgnoreCase);
                // With fewer than two codes there is no route to plan, so nothing is sent to
                // Dispatch.
                if (codes.Count >= 2)
                    _dispatch.UseGroupRoute(Str(msg, "code")!, Str(msg, "leader"), codes,
                        endpoints ? gs.Route! : Array.Empty<AirportFix>(), new Dictionary<string, double[]>(), quiet: false);
                break;
            }
            case "soloChallenge":
                // A group challenge flown later, on your own schedule (GC14) — named by flight not code,
                // because a re-read webpage must name a recurring one's flight that has already run.
                StartSoloChallenge(Str(msg, "code")!,
                    msg.TryGetProperty("flight", out var sfEl) && sfEl.TryGetInt64(out var sf) ? sf : 0);
                break;
            case "soloCancel": StopSoloChallenge("you stopped it"); break;
            case "soloSeries":
                // (A111) A series flown later: every leg, in order, as one flight.
                StartSoloSeries(msg);
                break;
            case "kudos" when msg.TryGetProperty("name", out var kn) && kn.ValueKind == JsonValueKind.String:
                _group.GiveKudos(kn.GetString() ?? "", msg.TryGetProperty("at", out var kat) && kat.ValueKind == JsonValueKind.String ? kat.GetString() : null);
                break;
        }
    }

    // The three-letter family of a group code: any code that merely begins with it belongs
    // to the same flight (a new leader's suffix, GC3, or a counted-up side code, M3).
    private static string StandingBase(string code) =>
        code.Length > 3 && GroupService.IsFamilyCode(code) ? code[..3] : code;

    // A group challenge an invitee is flying later (GC14): it runs from take-off at the page's
    // gates until the flight closes, with the leader on its board.
    private void StartSoloChallenge(string code, long flight)
    {
        // The flight may be on ANY open page, not this one — look across them all.
        var f = flight > 0 ? _group.StandingFlight(flight) : null;
        // A flight of 0 or less is not looked up at all and gets this same answer.
        if (f is null) { Post("group.solo", new { started = false, why = "ZENSAVIO doesn't have that flight. Open TTM's tab again." }); return; }
        if (!f.Value.TryGetProperty("challenge", out var ce) || ce.ValueKind != JsonValueKind.Object
            || Challenges.Read(ce, Str(f.Value, "leader")) is not { } def)
        { Post("group.solo", new { started = false, why = "That flight had no challenge." }); return; }
        var until = Str(f.Value, "openUntil");
        // The closing time is parsed with RoundtripKind so an offset or Z suffix is honoured; an
        // empty, unreadable or past time refuses the run.
        if (until is not { Length: > 0 } || !DateTime.TryParse(until, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var openUntil) || openUntil <= DateTime.UtcNow)
        { Post("group.solo", new { started = false, why = "That challenge has closed." }); return; }
        var route = Strings(f.Value, "route");
        // The flight's own code wins over the requested one when it is set.
        _challenge.Solo = new ChallengeModule.SoloRun(Str(f.Value, "code") is { Length: > 0 } f1 ? f1 : code,
            flight, def, route, openUntil.ToUniversalTime());
        // The start is the challenge's own start gate, else the first airport of the route, which
        // can be null for an empty route.
        _voice.Say("info", "group: " + $"Fly it later: {def.Name} ({StandingBase(code)}'s flight {flight}) runs when you take off from {(def.Start.Length > 0 ? def.Start : route.FirstOrDefault())}, until {openUntil:dd MMM HH:mm} UTC");
        Post("group.solo", new { started = true, code, flight, name = def.Name, from = def.Start.Length > 0 ? def.Start : route.FirstOrDefault() ?? "",
            openUntil = openUntil.ToUniversalTime().ToString("o") });
    }

    // A series flown later (A111): every leg of it, counted through its own gates in order.
    private void StartSoloSeries(JsonElement msg)
    {
        var code = Str(msg, "code");
        // Code must be exactly three characters, id an Int64 and flight an Int32 index; any miss
        // gives one generic refusal.
        if (code is not { Length: 3 } || !msg.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var id)
            || !msg.TryGetProperty("flight", out var fEl) || !fEl.TryGetInt32(out var idx)
            || !msg.TryGetProperty("def", out var body) || body.ValueKind != JsonValueKind.Object)
        { Post("group.solo", new { started = false, why = "ZENSAVIO couldn't read that flight. Open the series again." }); return; }
        // At most 8 legs are read; a leg that Challenges.Read cannot turn into a ChallengeDef is
        // dropped silently, so the count can be below what was sent.
        var legs = body.TryGetProperty("legs", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Take(8).Select(x => Challenges.Read(x, code)).OfType<ChallengeDef>().ToList() : new();
        if (legs.Count == 0) { Post("group.solo", new { started = false, why = "That flight has no legs." }); return; }
        var closes = Str(body, "closes");
        if (closes is not { Length: > 0 } || !DateTime.TryParse(closes, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var cl) || cl.ToUniversalTime() <= DateTime.UtcNow)
        { Post("group.solo", new { started = false, why = "That flight has closed." }); return; }
        var route = Strings(body, "route");
        // The flight index is zero-based, so index 0 is titled "Flight 1".
        var name = Str(body, "name") is { Length: > 0 } sn ? sn : $"Flight {idx + 1}";
        // A leg's display name and bonus rule are the LEADER'S (GC19) — each leg keeps its
        // own; the series card's name as a fallback for a leg that set none.
        _challenge.Solo = new ChallengeModule.SoloRun(code, idx, legs[0] with { Name = name }, route, cl.ToUniversalTime())
            { Series = new SeriesTag(code, id, idx), Legs = legs };
        _voice.Say("info", "group: " + $"Series: {name} ({legs.Count} legs) runs when you take off from {legs[0].Start}, until {cl.ToUniversalTime():dd MMM HH:mm} UTC");
        Post("group.solo", new { started = true, series = true, code, id, flight = idx, name, from = legs[0].Start,
            legs = legs.Count, openUntil = cl.ToUniversalTime().ToString("o") });
    }

    private void StopSoloChallenge(string why)
    {
        var s = _challenge.Solo;
        // Stopping with no run active posts and says nothing.
        if (s is null) return;
        // The run is cleared before announcing, and its name is read from the local copy taken
        // first.
        _challenge.Solo = null;
        _voice.Say("info", "group: " + $"Fly it later: {s.Def.Name} stopped ({why})");
        Post("group.solo", new { started = false });
    }

    // ---------- Overlay ----------

    private void HandleOverlay(string name, System.Text.Json.JsonElement msg)
    {
        switch (name)
        {
            case "set": _overlay.SetOn(Bool(msg, "on")); break;
            case "all":
                // An explicit true or false sets the state; any other value, or none, toggles.
                if (msg.TryGetProperty("on", out var onEl)
                    && (onEl.ValueKind == JsonValueKind.True || onEl.ValueKind == JsonValueKind.False))
                    _overlay.SetAllShown(onEl.ValueKind == JsonValueKind.True);
                else _overlay.ToggleAll();
                break;
            case "style": _overlay.SetStyle(Str(msg, "style")); break;
            case "size": _overlay.SetSize(Str(msg, "size")); break;
            // GetInt32 throws for a number that is not an Int32, such as 50.5, since the guard
            // only checks the kind.
            case "opacity" when msg.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number:
                _overlay.SetOpacity(v.GetInt32()); break;
            case "accent": _overlay.SetAccent(Str(msg, "accent")); break;
            case "waypoints" when Str(msg, "waypoints") is "on" or "off":
            {
                // The guard admits only "on" or "off", so anything else changes nothing.
                bool on = Str(msg, "waypoints") == "on";
                _overlay.SetWaypoints(on);
                _group.SetStripWaypoints(on);   // resend the strip's waypoints at its rate, not the DETAILS loop's 1.5s
                break;
            }
            case "arrange": ArrangeAll(Bool(msg, "on")); break;
            case "resetPosition": _overlay.ResetPosition(); break;
            case "captureKey": _overlay.CaptureKey(); break;
            case "keepKey": _overlay.AnswerKey("keep"); break;
            // An empty answer discards the captured key.
            case "dropKey": _overlay.AnswerKey(""); break;
            case "clearKey": _overlay.ClearKey(); break;
        }
    }

    private void PushChangelog()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "resources", "CHANGELOG.md");
        try
        {
            // A missing changelog file still posts, with an empty section list.
            var sections = File.Exists(path) ? Changelog.Parse(File.ReadAllText(path)) : new();
            Post("app.changelog", new
            {
                current = VoiceLink.Engine.Version,
                sections = sections.Select(s => new { version = s.Version, date = s.Date, items = s.Items }),
            });
        }
        catch (Exception ex) { _voice.Say("warn", $"app: the changelog could not be read for Help: {ex.GetType().Name}: {ex.Message}"); }
    }
}
