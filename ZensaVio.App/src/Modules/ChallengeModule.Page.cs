/*
 * Handles the actions sent by the challenges page. Handle dispatches each action name to the group
 * session, the saved-challenge store, file dialogs or the server, and most branches answer through
 * _post. The fields _answers, _picked, _legPicks and _perLeg hold the page's choices between
 * calls. PostSaved is the common refresh: it drops picks that no longer point at a kept card, then
 * sends the whole saved list. Imports from a file and fetches by number both end in ImportBytes,
 * and OnNumberReply routes the server's answers to a number request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using ZensaVio.Group;

namespace ZensaVio.App.Modules;

public sealed partial class ChallengeModule {
    /// <summary>
    /// The snapshot is taken once, before the switch, and only the catalogue branch reads it. An
    /// action name with no matching case does nothing and posts nothing.
    /// </summary>
    public void Handle(string action, System.Text.Json.JsonElement msg) {
        var s = _group.Snapshot();
        switch (action) {
            case "challengeCatalogue":
                // The catalogue is built around the flight plan's last entry, or an empty string
                // when the plan is empty.
                _post("group.challengeCatalogue", Challenges.Catalogue(s.FlightPlan.LastOrDefault() ?? ""));
                break;
            case "challengeWords": {
                var d = msg.TryGetProperty("challenge", out var c) ? Challenges.Read(c) : null;
                // A missing or unreadable card ends the branch without posting anything, so the
                // page gets no reply.
                if (d is null) break;
                KnowBoard(d.Number);
                // The page's seq is sent back so it can match this reply to its request. It is 0
                // when seq is missing, not a number, or out of Int32 range.
                _post("group.challengeWords", new {
                    seq = msg.TryGetProperty("seq", out var q) && q.ValueKind == System.Text.Json.JsonValueKind.Number && q.TryGetInt32(out var i) ? i : 0,
                    briefs = Challenges.Words(d),
                    card = Challenges.Payload(d),   // the card itself, so it can be shared without leaving the app
                    rules = d.Rules.Select(r => Challenges.Fits(d.How, r.What, r.Is)).ToArray()
                });
                break;
            }
            // Codes are trimmed and upper-cased, must be 1 to 8 characters long, are deduplicated
            // after that, and are capped at 16. For example, "egll", " EGLL" and "x" give EGLL and
            // X.
            case "challengeCheck": {
                // The card's airports, matched against what the sim has.
                var codes = msg.TryGetProperty("codes", out var cs) && cs.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? cs.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String).Select(x => x.GetString()!.Trim().ToUpperInvariant())
                                                       .Where(x => x.Length is > 0 and <= 8).Distinct().Take(16).ToList()
                    : new List<string>();
                // jobs lists only the codes whose check is not eligible. When AirportCheck is
                // unset, every code lands in jobs with ok false and no asks.
                _post("group.challengeCheck", new { have = codes,
                    jobs = codes.Select(c => (c, p: AirportCheck?.Invoke(c))).Where(x => x.p is not { eligible: true })
                        .Select(x => new { code = x.c, ok = x.p?.known ?? false, ask = x.p?.ask ?? System.Array.Empty<string>() }).ToArray() });
                break;
            }
            // Legs are read only when the challenge itself was read. At most 8 entries are taken,
            // and any that cannot be read or lack a start or finish are dropped.
            case "setChallenge": {
                var ch = msg.TryGetProperty("challenge", out var cj) && cj.ValueKind == System.Text.Json.JsonValueKind.Object ? Challenges.Read(cj) : null;
                // A carried series: one card stands for it all, and the tag rides next to the challenge.
                var legs = ch is not null && msg.TryGetProperty("legs", out var lg) && lg.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? lg.EnumerateArray().Take(8).Select(x => Challenges.Read(x)).OfType<ChallengeDef>().Where(x => x.Start.Length > 0 && x.Finish.Length > 0).ToList()
                    : new List<ChallengeDef>();
                SeriesTag? series = null;
                // A series tag is kept only with a 3-character code, an Int64 id and an Int32
                // flight number. Otherwise it is ignored and the message is treated as untagged.
                if (msg.TryGetProperty("series", out var so) && so.ValueKind == System.Text.Json.JsonValueKind.Object) {
                    var code = Str(so, "code");
                    if (code?.Length == 3 && so.TryGetProperty("id", out var sio) && sio.TryGetInt64(out var sid) && so.TryGetProperty("flight", out var sf) && sf.TryGetInt32(out var nf))
                        series = new SeriesTag(code, sid, nf);
                }
                // Without a tag, a series needs at least 2 legs; with a tag, 1 is enough. For
                // example, one leg and no tag clears the list and keeps the original card, while
                // one leg with a tag makes that leg the challenge. A null challenge always ends
                // with no legs and no tag, so SetChallenge receives a clear.
                if (legs.Count < (series is null ? 2 : 1)) { legs.Clear(); series = null; }   // not a series after all: one card, as before
                // With a series, its first leg is the card that stands for it, replacing the
                // challenge sent in the message.
                if (legs.Count > 0) ch = legs[0];
                if (ch is not null) _answers[ch.Id] = true;   // starting it is saying yes
                _group.SetChallenge(ch, legs, series);
                break;
            }
            case "challengeRestart":
                // The same plan again: every card in it is joined once more.
                if (_group.RestartChallenge()) {
                    // A fresh snapshot is needed because s was taken before the restart.
                    var snap = _group.Snapshot();
                    // Every leg of a series is marked joined. A lone challenge is marked by
                    // itself, and with neither, nothing is marked.
                    foreach (var card in snap.ChallengeLegs.Count > 0 ? snap.ChallengeLegs : snap.Challenge is { } one ? new[] { one } : System.Array.Empty<ChallengeDef>())
                        _answers[card.Id] = true;
                    PostSaved();
                }
                break;
            case "quickRace":
                // Each quick mode gets the current UTC time from here rather than reading the
                // clock itself.
                QuickRace(msg, DateTime.UtcNow);
                break;
            case "quickHunt":
                QuickHunt(msg, DateTime.UtcNow);
                break;
            case "quickRally":
                QuickRally(msg, DateTime.UtcNow);
                break;
            case "quickRelay":
                QuickRelay(msg, DateTime.UtcNow);
                break;
            case "challengeMode":
                // Only a JSON true turns per-leg mode on. A missing value or anything else turns
                // it off.
                _perLeg = msg.TryGetProperty("perLeg", out var pl) && pl.ValueKind == System.Text.Json.JsonValueKind.True;
                PostSaved();
                break;
            case "challengeLegPick": {
                // One saved card pinned to one leg of the flight.
                var legNo = msg.TryGetProperty("leg", out var lo) && lo.ValueKind == System.Text.Json.JsonValueKind.Number && lo.TryGetInt32(out var li) ? li : -1;
                // Only legs 0 to 7 are accepted, matching the legs count that PostSaved sends. A
                // missing leg number becomes -1 and is ignored.
                if (legNo < 0 || legNo >= 8) break;
                var pick = Str(msg, "id");
                // An empty id or "none" clears or skips the leg without a store lookup. Any other
                // id is refused when it is not in the store, or when it has a route but is not a
                // race.
                var refused = pick.Length > 0 && pick != "none";
                if (refused) {
                    var saved = _store?.Get(pick);
                    refused = saved is null || saved.Route is not null && saved.Def?.Race is not true;
                }
                if (refused) break;
                while (_legPicks.Count <= legNo) _legPicks.Add("");
                _legPicks[legNo] = pick;
                PostSaved();
                break;
            }
            case "challenges":
                PostSaved();
                // The saved list goes out first; AskNumbers is called after it.
                AskNumbers();
                break;
            case "challengeSave": {
                // A finished layout kept from the Challenges page.
                if (_store is null || !msg.TryGetProperty("challenge", out var cc)) break;
                // The route the layout was built on, when there is one.
                var route = msg.TryGetProperty("route", out var rt) && rt.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? (System.Text.Json.JsonElement?)rt : null;
                // SaveRace returning an empty id means the card was not kept. The reason shown
                // depends only on whether the 50-card cap has been reached. The saved list is
                // posted either way.
                if (SaveRace(cc, route).Length == 0)
                    _post("group.challengeSaveRefused", new { id = Str(cc, "id"),
                        why = _store.List().Count >= 50 ? "You have 50 challenges, the most ZENSAVIO keeps. Delete one to make another." : "That isn't a challenge ZENSAVIO can keep." });
                PostSaved();
                break;
            }
            case "challengeDelete": {
                if (_store is not null && Str(msg, "id") is { Length: > 0 } did && _store.Delete(did)) {
                    // A deleted card that was the picked one stops being picked. The list is
                    // reposted even when nothing was deleted.
                    if (_picked == did) _picked = "";
                    _log("info", "group: a saved challenge was deleted");
                }
                PostSaved();
                break;
            }
            case "challengePick":
                // An unknown id clears the pick. The stored card's own id is kept, not the raw
                // text from the page.
                _picked = _store?.Get(Str(msg, "id")) is { } p ? p.Def.Id : "";
                PostSaved();
                break;
            case "challengePln":
                LoadPln?.Invoke();
                break;
            case "challengeRacePln":
                LoadRacePln?.Invoke();
                break;
            case "challengeExport": {
                // One saved challenge, as one plain text file somebody else can read.
                ExportShared(Str(msg, "id"));
                break;
            }
            case "challengePicture": {
                // A picture of the card, for the page to draw.
                if (_store?.Get(Str(msg, "id")) is not { } pic) break;
                _post("group.challengePicture", PictureOf(pic));
                break;
            }
            case "challengeImport": {
                // A challenge shared as a file, asked for only when the pilot has chosen one, and
                // checked the same way a number is.
                ImportShared();
                break;
            }
            case "challengeNumber": {
                // A saved card's number, asked for only when a pilot goes to share it.
                if (_store?.Get(Str(msg, "id")) is not { } nbe) break;
                ShareNumber(nbe);
                break;
            }
            case "challengeBoardGet":
                BoardGet(msg);
                break;
            case "challengeClubRacesGet":
                ClubRacesGet(msg);
                break;
            case "challengeClubRaceAdd":
                ClubRaceChange(msg, true);
                break;
            case "challengeClubRaceRemove":
                ClubRaceChange(msg, false);
                break;
            case "challengeRaceRoute":
                RaceRouteSet(msg);
                break;
            case "challengeFetch": {
                // A challenge number, fetched from the server and imported when it arrives.
                var asked = new string(Str(msg, "number").Where(char.IsAsciiDigit).ToArray());
                if (asked.Length != 8) {
                    _post("group.challengeShared", new { ok = false, why = "A challenge number is 8 digits." });
                    break;
                }
                // The cap is checked before asking the server, so a full store never starts a
                // fetch.
                if (_store is not null && _store.List().Count >= 50) {
                    _post("group.challengeShared", new { ok = false, why = "You have 50 challenges, the most ZENSAVIO keeps. Delete one to import another." });
                    break;
                }
                // Only a false result reports an unreachable server. A successful request is
                // answered later through OnNumberReply.
                if (_group.FetchChallengeNumber(asked) is false)
                    _post("group.challengeShared", new { ok = false, why = "ZENSAVIO can't reach the server just now. Try again in a minute." });
                break;
            }
            case "challengeAnswer": {
                var id = Str(msg, "id");
                if (id is { Length: > 0 }) {
                    var join = msg.TryGetProperty("join", out var j) && j.ValueKind == System.Text.Json.JsonValueKind.True;
                    _answers[id] = join;
                    // The answer also sets whether this flight is opted out. Clearing _sentRev and
                    // _postedKey makes the next send go out even if nothing else changed.
                    _flightOptedOut = !join;
                    _sentRev = -1; _postedKey = "";   // the standing answer has changed, so the challenge is sent again
                    _log("info", join ? "group: joined in the challenge; this flight's challenge score goes to the group" : "group: opted out of the challenge; nothing of it is sent");
                }
                break;
            }
        }
    }

    public System.Action? LoadPln { get; set; }
    public System.Action? LoadRacePln { get; set; }

    /// <summary>The airport nearest a point.</summary>
    public Func<double, double, string>? NearestAirportCode { get; set; }

    /// <summary>The challenges page is open again: make sure it knows what the flight is doing.</summary>
    public void PageReady() {
        // Clearing the key means the next picture is posted rather than skipped as already sent.
        _postedKey = "";   // a revisit is a fresh document, and the page may have forgotten the last picture
        if (_lastRace is not null) _post("group.lastRace", _lastRace);
    }

    /// <summary>One saved challenge as the parts ZENSAVIO holds: the number, the title, the
    /// plain words of the card, and where the plan ran.</summary>
    public object PictureOf(SavedChallenge s) {
        var d = s.Def;
        // Each route point uses its own coordinates, or else the _place lookup by id. A point with
        // neither is dropped.
        var pts = s.Route?.Select(p =>
            p.Lat is double la && p.Lon is double lo ? new { id = p.Id, lat = la, lon = lo } : _place(p.Id) is { } q ? new { id = p.Id, lat = q.lat, lon = q.lon } : null).OfType<object>().ToArray();
        return new { id = d.Id, name = d.Name, how = d.How, how_line = Challenges.HowLine(d.How, d.Finish, d.Base, d.Balanced, 0, null, d.Race), finish = d.Finish, race = d.Race,
            number = d.Number, placed = s.Route is not null, ids = s.Route?.Select(p => p.Id).ToArray() ?? System.Array.Empty<string>(), points = pts is { Length: >= 2 } ? pts : null,
            rules = d.Rules.Select(r => Challenges.BriefOf(r, d.How)).Select(b => new { title = b.Title, cost = b.Cost }).ToArray(),
            fair = "Fair play: a sim rate above 1x for 10 seconds, slew or a crash puts you out. Pause is allowed and the clock keeps running." };
    }

    private void ExportShared(string id) {
        var one = _store?.Get(id);
        if (one is null) return;
        // A card with an empty name is exported as "challenge". Characters not allowed in file
        // names become spaces, and the result is trimmed.
        var name = one.Def.Name.Length > 0 ? one.Def.Name : "challenge";
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, ' ');
        var dlg = new SaveFileDialog { FileName = name.Trim() + ".zensavio-challenge.json", DefaultExt = ".json", AddExtension = true,
            Filter = "ZENSAVIO challenge, plain text (*.zensavio-challenge.json)|*.zensavio-challenge.json",
            Title = "Export a challenge to share" };
        // Closing or cancelling the dialog ends the export silently.
        if (dlg.ShowDialog(System.Windows.Application.Current?.MainWindow) != true) return;
        try {
            File.WriteAllText(dlg.FileName, ChallengeStore.Export(one, VoiceLink.Engine.Version));
        } catch (Exception err) when (err is IOException or UnauthorizedAccessException) {
            _log("warn", $"group: a challenge could not be exported to {dlg.FileName}: {err.GetType().Name}: {err.Message}");
            _post("group.challengeShared", new { ok = false, why = "That file couldn't be saved there: " + err.Message });
            return;
        }
        _log("info", "group: challenge exported to " + dlg.FileName);
        _post("group.challengeShared", new { ok = true, why = "Saved " + one.Def.Name + " as a plain text file. Anyone can import it on the Challenges page." });
    }

    private void ImportShared() {
        if (_store is null) return;
        var dlg = new OpenFileDialog { Filter = "ZENSAVIO challenges (*.zensavio-challenge.json;*.json)|*.zensavio-challenge.json;*.json",
            Title = "Import a challenge" };
        if (dlg.ShowDialog(System.Windows.Application.Current?.MainWindow) != true) return;
        var path = dlg.FileName;
        var shown = Path.GetFileName(path);
        void No(string why) { _log("warn", "group: " + shown + " not imported: " + why); _post("group.challengeShared", new { ok = false, why }); }
        // The dialog filter is not enforced, so the extension is checked again here.
        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) { No("ZENSAVIO only imports a challenge from a .json text file."); return; }
        if (_store.List().Count >= 50) { No("You have 50 challenges, the most ZENSAVIO keeps. Delete one to import another."); return; }
        byte[] bytes;
        try {
            // The size is checked before reading. A file of exactly 65,536 bytes passes; one byte
            // more is refused.
            if (new FileInfo(path).Length > 64 * 1024) { No("That file is too big to be a challenge. A shared challenge is a small text file."); return; }
            bytes = File.ReadAllBytes(path);
        } catch (Exception err) when (err is IOException or UnauthorizedAccessException) {
            _log("warn", $"group: {shown} could not be read: {err.GetType().Name}: {err.Message}");
            _post("group.challengeShared", new { ok = false, why = "That file couldn't be read: " + err.Message });
            return;
        }
        // The file name, not the full path, labels the log lines and messages from here on.
        ImportBytes(bytes, shown);
    }

    // A shared card, from a file or fetched by number, checked and kept with the saved ones.
    private void ImportBytes(byte[] bytes, string shown, string number = "") {
        void No(string why) { _log("warn", "group: " + shown + " not imported: " + why); _post("group.challengeShared", new { ok = false, why }); }
        if (_store is null) return;
        // The names already kept and a fresh id, "imp" plus 10 hex characters, are passed to
        // ReadShared. An empty number means the card came from a file.
        var shared = ChallengeStore.ReadShared(bytes, _store.List().Select(x => x.Def.Name).ToList(), "imp" + Guid.NewGuid().ToString("N").Substring(0, 10), number);
        if (shared.Challenge is null) { No(shared.Refusal); return; }
        var kept = _store.Add(shared.Challenge, DateTime.UtcNow);
        // A card that passes ReadShared can still be refused by the store. That gets a general
        // message, since no reason comes back.
        if (kept is null) { No("That challenge couldn't be kept."); return; }
        // Any notes from reading the card are appended to both the log line and the message shown
        // to the pilot.
        _log("info", "group: challenge imported from " + shown + (shared.Notes.Count > 0 ? ": " + string.Join(" ", shared.Notes) : ""));
        PostSaved();
        _post("group.challengeShared", new { ok = true, id = kept.Def.Id,
            why = kept.Def.Name + " is in your challenges." + (shared.Notes.Count > 0 ? " " + string.Join(" ", shared.Notes) : "") });
    }

    // The group's server answering a number asked for here: the number made, the file fetched,
    // or a refusal.
    private void OnNumberReply(string type, System.Text.Json.JsonElement m) {
        // S returns an empty string for a missing or non-string field, so the code below never
        // sees null.
        string S(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
        switch (type) {
            case "challenge_number":
                NumberArrived(S("key"), S("number"));
                return;
            case "challenge_fetched": {
                // The cap is checked again on arrival, because cards may have been added since the
                // fetch was asked for.
                if (_store is not null && _store.List().Count >= 50) { _post("group.challengeShared", new { ok = false, why = "You have 50 challenges, the most ZENSAVIO keeps. Delete one to import another." }); return; }
                ImportBytes(System.Text.Encoding.UTF8.GetBytes(S("file")), "challenge " + S("number"), S("number"));
                return;
            }
        }
        // Any reply type other than the two above is treated as a refusal, with a default reason
        // when the server gave none.
        var why = S("why").Length > 0 ? S("why") : "The server didn't take that.";
        var keyed = S("key");
        // A refused fetch is told to the page that asked for it.
        if (S("number").Length > 0) { _post("group.challengeShared", new { ok = false, why }); return; }
        NumberRefused(keyed, why);
    }

    /// <summary>The saved challenges, and which one is picked, to the page.</summary>
    private void PostSaved() {
        var saved = _store?.List() ?? System.Array.Empty<SavedChallenge>();
        // A picked id that is no longer in the store is cleared before posting, so the page never
        // shows a pick for a missing card.
        if (_picked.Length > 0 && saved.All(s => s.Def.Id != _picked)) _picked = "";
        // A leg pinned a card that was since deleted, or one that isn't a race, goes back to none picked.
        for (var i = 0; i < _legPicks.Count; i++)
            if (_legPicks[i].Length > 0 && _legPicks[i] != "none" && saved.All(s => s.Def.Id != _legPicks[i] || s.Route is not null && s.Def.Race is not true))
                _legPicks[i] = "";
        _post("group.challenges", new { items = saved.Select(x => {
                var record = ChallengeStore.Payload(x);
                if (ChallengeStore.MadeBy(x.Def.Id) is { } hostedBy) record["madeBy"] = hostedBy;
                if (ChallengeStore.WaitsForShare(x)) record["shareFirst"] = true;
                // placed is sent only for routes of two or more points. Points that cannot be
                // located stay as null entries, so positions still line up with the route, unlike
                // PictureOf, which drops them. Looked-up places are rounded to 6 decimals.
                if (x.Route is { Count: >= 2 } at) record["placed"] = new JsonArray(at.Select(p => p.Lat is double pla && p.Lon is double plo
                        ? (JsonNode?)new JsonObject { ["lat"] = pla, ["lon"] = plo }
                        : _place(p.Id) is { } hit ? new JsonObject { ["lat"] = Math.Round(hit.lat, 6), ["lon"] = Math.Round(hit.lon, 6) } : null).ToArray());
                return record;
            }).ToArray(), picked = _picked, max = 50, perLeg = _perLeg, legPicks = _legPicks.ToArray(), legs = 8 });
    }

    /// <summary>
    /// Returns an empty string when the key is missing or not a string. Callers can therefore test
    /// Length without a null check.
    /// </summary>
    private static string Str(System.Text.Json.JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
}
