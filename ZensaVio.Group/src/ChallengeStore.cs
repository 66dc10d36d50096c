using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZensaVio.Shared;
using static ZensaVio.Group.Challenges;

namespace ZensaVio.Group;

/// <summary>
/// The challenges the user has saved, kept in challenges.json in the given folder, together with
/// the races every ZENSAVIO ships with.
/// </summary>
public sealed class ChallengeStore
{
    public const int MaxSaved = 50;
    /// <summary>The most points a challenge's route can have.</summary>
    public const int MaxRoute = 40;
    /// <summary>The most points a race's route can have.</summary>
    public const int MaxRaceRoute = 62;
    public const string FileName = "challenges.json";
    private const int FileVersion = 2;
    /// <summary>A challenge file comfortably fits in this; anything bigger is not a challenge.</summary>
    public const int MaxShareBytes = 64 * 1024;
    /// <summary>The sentinel that says a .json file is a ZENSAVIO challenge and not something else.</summary>
    public const string ShareMarker = "zensavioChallenge";
    /// <summary>The extension named when a challenge is shared, so the file says what it is.</summary>
    public const string ShareExtension = ".zensavio-challenge.json";
    /// <summary>Messages for the user: a level ("info" or "error") and the text.</summary>
    public event Action<string, string>? Log;

    private readonly object _gate = new();
    private List<SavedChallenge> _items = [];
    /// <summary>The shipped races this store has already been offered, by id, so deleting one sticks.</summary>
    private readonly HashSet<string> _given = new(StringComparer.Ordinal);
    /// <summary>Whether challenges.json must not be written: set when the file is there but could not be
    /// opened, or could not be set aside, so that saving cannot overwrite it. Set at <see cref="Load"/>.</summary>
    private bool _readOnly;
    /// <summary>Whether <see cref="Load"/> has run; the first call that needs the list loads it.</summary>
    private bool _loaded;

    public ChallengeStore(string dir)
        => _path = Path.Combine(dir, FileName);
    private readonly string _path;

    /// <summary>
    /// A copy is handed out, so later changes do not alter a list a caller holds.
    /// </summary>
    public IReadOnlyList<SavedChallenge> List() { lock (_gate) { EnsureLoaded(); return [.. _items]; } }

    public SavedChallenge? Get(string id)
    {
        lock (_gate) { EnsureLoaded(); return _items.FirstOrDefault(x => x.Def.Id == id); }
    }

    /// <summary>
    /// Reads the file. A file that will not parse is moved aside under a timestamped name and the
    /// store starts with none. Shipped races new to the file are offered, and files older than the
    /// current version lose the old race rules. Called from <see cref="EnsureLoaded"/> the first time
    /// anything asks.
    /// </summary>
    public void Load()
    {
        lock (_gate)
        {
            // Set first, so a load that returns early still counts as done and is not tried again
            // on every call.
            _loaded = true;
            // Load starts from nothing each time, so calling it again rereads the file rather than
            // merging into what is held.
            _items = [];
            _given.Clear();
            if (!File.Exists(_path))
            {
                // A new install gets the shipped races and a file holding them.
                if (GiveStarters()) Save();
                return;
            }
            string text;
            {
                // A few tries, not one: a sync service may hold the file for a moment while it writes it.
                string read = null!;
                // Up to five reads: the first four that hit an IOException wait 150, 300, 450 and
                // 600 ms and try again. The fifth failure, or any UnauthorizedAccessException,
                // falls to the next catch.
                for (int tries = 1; ; tries++)
                {
                    try { read = File.ReadAllText(_path); break; }
                    catch (IOException e) when (tries < 5)
                    {
                        Trace.TraceWarning($"challenges: challenges.json is busy, trying again: {e.Message}");
                        System.Threading.Thread.Sleep(150 * tries);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // The file is there and cannot be read: show none this run and never write over it.
                        Log?.Invoke("error",
                            $"challenges: {FileName} could not be opened ({e.GetType().Name}: {e.Message}); none this run, and the file is left alone");
                        _readOnly = true;
                        return;
                    }
                }
                text = read;
            }
            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    throw new JsonException($"the top level is {root.ValueKind}, not an object");
                if (root.TryGetProperty("challenges", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var e in arr.EnumerateArray())
                    {
                        // At most MaxSaved are taken from the file. Entries past that are dropped
                        // and are gone at the next save.
                        if (_items.Count >= MaxSaved) break;
                        // Entries that do not read are skipped. Of two entries with the same id,
                        // the first one kept wins.
                        if (ReadSaved(e) is { } s && _items.All(x => x.Def.Id != s.Def.Id)) _items.Add(s);
                    }
                // Which shipped races were already offered. An old file has none, and gets every one new
                // to it once; after that this list is what decides.
                if (root.TryGetProperty("starters", out var given) && given.ValueKind == JsonValueKind.Array)
                    foreach (var v in given.EnumerateArray())
                        if (v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 and <= MaxRoute } id)
                            _given.Add(id);
                // Files older than this version lose the old stall and bounce race rules. Both that and
                // GiveStarters change what is kept, so the save is one decision, made once.
                bool fixedOld = (!root.TryGetProperty("version", out var v2) || !v2.TryGetInt32(out int ver)
                                    || ver < FileVersion) && DropOldRaceRules();
                // GiveStarters comes first so it always runs; with fixedOld first, a true result
                // would skip offering the shipped races.
                if (GiveStarters() || fixedOld) Save();
            }
            catch (JsonException e)
            {
                // The name uses local time to the second, for example
                // challenges.json.unreadable-20240101-093000.
                var old = $"{_path}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}";
                try { File.Move(_path, old); }
                catch (Exception q) when (q is IOException or UnauthorizedAccessException)
                {
                    Trace.TraceWarning($"challenges: challenges.json could not be set aside: {q.Message}");
                    // The unreadable file is still at _path, so no save this run may replace it.
                    _readOnly = true;
                }
                Log?.Invoke("error",
                    $"challenges: {FileName} could not be read ({e.Message}); kept as {Path.GetFileName(old)}, starting with none");
                // After the move, never before, so the save does not write over the old file.
                if (!_readOnly && GiveStarters()) Save();
            }
        }
    }

    /// <summary>Loads the first time anything asks.</summary>
    private void EnsureLoaded() { if (!_loaded) Load(); }

    /// <summary>
    /// Takes the old stall and bounce rules out of the races the user made (not imported ones).
    /// </summary>
    private bool DropOldRaceRules()
    {
        bool any = false;
        for (int i = 0; i < _items.Count; i++)
        {
            var s = _items[i];
            // Only races the user made here are changed; imported races keep their rules as sent.
            if (!s.Def.Race || s.Imported) continue;
            var keep = s.Def.Rules.Where(r =>
                !(r.What == "stall" && r.Is == "never" && r.When == "any" && r.Cost == "t30each")
                && !(r.What == "bounce" && r.Is == "never" && r.When == "land" && r.Cost == "t30"))
                .ToList();
            // The records are replaced with copies; the old list of rules is not edited.
            if (keep.Count != s.Def.Rules.Count) { _items[i] = s with { Def = s.Def with { Rules = keep } }; any = true; }
        }
        // The pair of rules is matched on all four fields, so a stall or bounce rule with any
        // other setting stays.
        if (any) Log?.Invoke("info",
            "challenges: your races now have only the missed gate rule as a starter; the stall warning and bounce rules they came with are off");
        return any;
    }

    /// <summary>
    /// Saves a challenge, replacing the one with the same id.
    ///
    /// route is the map's own format: { id, lat?, lon? } in turn order. A route of fewer than two
    /// points is none. Null if the challenge does not read or the list is full.
    /// </summary>
    public SavedChallenge? Put(JsonElement challenge, JsonElement? route, DateTime now)
    {
        var def = Challenges.Read(challenge);
        if (def == null) return null;
        // The route is cut to MaxRaceRoute points for a race and MaxRoute otherwise, decided by
        // the incoming def.
        var points = route is { ValueKind: JsonValueKind.Array } k
            ? ReadRoute(k, def.Race ? MaxRaceRoute : MaxRoute) : null;
        // One point is not a route; it is stored as no route at all.
        if (points is { Count: < 2 }) points = null;

        // WithRoute may still turn a race into an open challenge when its ends are not airports.
        var s = WithRoute(def with { Number = "" }, points, now);   // the person's number starts off blank
        lock (_gate)
        {
            EnsureLoaded();
            var i = _items.FindIndex(x => x.Def.Id == def.Id);
            if (i >= 0)
            {
                // The number is the person's own and this pushes none, so it cannot bring one with it;
                // carry over the one already there instead of erasing it.
                var old = _items[i];
                // Keeps the person's own number where the key is the same.
                s = s with { Imported = old.Imported, Def = s.Def with { Number = old.NumberKey == s.NumberKey ? old.Def.Number : "" } };
                _items[i] = s;
            }
            else
            {
                // A full list refuses new ids but still allows replacing one already there.
                if (_items.Count >= MaxSaved) return null;
                // New ones go to the front, so the list runs newest first. Shipped races are added
                // at the end.
                _items.Insert(0, s);
            }
            Save();
        }
        return s;
    }

    /// <summary>
    /// Gives a saved challenge the person's own number. Null if the number is blank or nothing is
    /// saved under that key.
    /// </summary>
    public SavedChallenge? SetNumber(string key, string number)
    {
        number = Challenges.CleanNumber(number);
        // CleanNumber runs first, so a number that cleans down to nothing is treated as blank.
        if (number.Length == 0) return null;   // blank is declining, not naming
        lock (_gate)
        {
            EnsureLoaded();
            var i = _items.FindIndex(x => x.NumberKey == key);
            if (i < 0) return null;
            _items[i] = _items[i] with { Def = _items[i].Def with { Number = number } };
            Save();
            return _items[i];
        }
    }

    /// <summary>The one saved under its key; null if nothing is saved under that key.</summary>
    public SavedChallenge? ByKey(string key)
    {
        lock (_gate) { EnsureLoaded(); return _items.FirstOrDefault(x => x.NumberKey == key); }
    }

    /// <summary>
    /// Every saved race that has a route and no number yet, except a shipped race still waiting for
    /// one (see <see cref="WaitsForShare"/>).
    /// </summary>
    public IReadOnlyList<SavedChallenge> NeedingNumber()
    {
        // A copy is returned so callers can iterate it outside the lock.
        lock (_gate) { EnsureLoaded(); return _items.Where(x => x.Def.Race && x.Def.Number.Length == 0 && x.Route is { Count: >= 2 }
            && !WaitsForShare(x)).ToList(); }
    }

    /// <summary>
    /// A short identity of a route: six hex characters of a hash over its point ids and positions.
    /// Empty for a route of fewer than two points.
    /// </summary>
    public static string RouteHash(IReadOnlyList<ChallengePoint>? route)
    {
        if (route is not { Count: >= 2 }) return "";
        string v = string.Join('|', route.Select(p =>
            p.Id + (p.Lat is { } la && p.Lon is { } lo ? $"@{la:0.0000},{lo:0.0000}" : "")));
        // The first 3 bytes of the SHA-256 make 6 lowercase hex characters. That is short, so
        // different routes can share a hash.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(v)), 0, 3).ToLowerInvariant();
    }

    /// <summary>
    /// Saves a challenge read from a shared file. Null if one with its id is already saved or the list
    /// is full. It counts as imported when it came with a number.
    /// </summary>
    public SavedChallenge? Add(SavedChallenge shared, DateTime now)
    {
        // Imported is judged on the number in the shared def, before WithRoute may blank it when
        // the route is missing.
        var s = WithRoute(shared.Def, shared.Route, now) with { Imported = shared.Def.Number.Length > 0 };
        lock (_gate)
        {
            EnsureLoaded();
            // A second import with an existing id is refused rather than replacing the one saved.
            if (_items.Count >= MaxSaved || _items.Any(x => x.Def.Id == s.Def.Id)) return null;
            _items.Insert(0, s);
            Save();
        }
        return s;
    }

    /// <summary>
    /// The text of a shared challenge file for a saved challenge, without when it was saved or
    /// whether it was imported.
    /// </summary>
    public static string Export(SavedChallenge s, string version)
    {
        var c = Payload(s);
        // Payload writes both fields for the local file; an export drops them.
        c.Remove("saved");      // the receiving file says when it arrived, not this one
        c.Remove("imported");   // the receiving device decides that
        var node = new System.Text.Json.Nodes.JsonObject
        {
            [ShareMarker] = 1,
            ["app"] = version,
            ["about"] = "A ZENSAVIO challenge. Import it on the Challenges page.",
            ["challenge"] = c,
        };
        // The marker key must stay ShareMarker, because ReadShared refuses files that lack it.
        return node.ToJsonString(Indented);
    }

    /// <summary>What came out of a shared challenge's bytes: one for the Challenges page to keep,
    /// and what was left out of it on the way.</summary>
    public sealed record Shared(SavedChallenge? Challenge, string Refusal, IReadOnlyList<string> Notes);

    /// <summary>
    /// Reads a challenge file someone sent. Nothing in it is taken on trust: it is text being parsed,
    /// not a program being run.
    /// </summary>
    public static Shared ReadShared(byte[] bytes, IReadOnlyCollection<string> namesKept, string newId, string number = "")
    {
        List<string> notes = [];
        Shared No(string why) => new(null, why, notes);

        // The size is checked before any decoding, so a large file is never parsed.
        if (bytes.Length > MaxShareBytes)
            return No("That file is too big to be a challenge. A shared challenge is a small text file.");

        // A program or an archive is told apart by its first bytes, whatever its name says.
        if (bytes.Length >= 2 && (bytes[0] == 'M' && bytes[1] == 'Z' || bytes[0] == 'P' && bytes[1] == 'K'))
            return No("That's a program or a zip, not a challenge. ZENSAVIO only imports plain text.");

        string text;
        // The decoder throws on invalid UTF-8 instead of swapping in replacement characters.
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (DecoderFallbackException) { return No("That file isn't plain text, so it isn't a challenge."); }
        // A leading byte-order mark is removed before the control-character check.
        text = text.TrimStart('\uFEFF');
        // Control characters other than tab and line breaks are refused, never shown as text.
        if (text.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))
            return No("That file has bytes in it that aren't text, so it isn't a challenge.");

        JsonNode? doc;
        // Nesting deeper than 16 levels is a parse error, which ends up as "not a challenge file".
        try { doc = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException) { return No("That isn't a ZENSAVIO challenge file."); }

        if (doc is not JsonObject top || !top.ContainsKey(ShareMarker) || top["challenge"] is not JsonObject raw)
            return No("That isn't a ZENSAVIO challenge file.");

        // A detached copy, so the edits below stay out of the parsed document.
        raw = (JsonObject)raw.DeepClone();
        // The sender's id is never kept, so an import cannot replace a saved challenge that has
        // the same id.
        raw["id"] = newId;               // this device's, never the sender's
        raw.Remove("imported");          // this device sets that, not the file
        // A number given here replaces the one in the file.
        if (Challenges.CleanNumber(number).Length > 0) raw["number"] = number;
        // Counted before reading, so the notes can compare what was sent with what was kept.
        int sent = (raw["rules"] as JsonArray)?.Count ?? 0;

        // The edited object is written out and parsed again because ReadSaved takes a JsonElement.
        using var parsed = JsonDocument.Parse(raw.ToJsonString());
        if (ReadSaved(parsed.RootElement) is not { } s) return No("That challenge file is damaged, so nothing in it could be kept.");

        // Rules past the 20th are reported separately from unknown ones. For example, 25 sent and
        // 18 kept gives "Only the first 20" plus 2 left out.
        int left = Math.Min(sent, 20) - s.Def.Rules.Count;
        if (sent > 20) notes.Add($"Only the first {20} rules were read.");
        if (left > 0) notes.Add(left == 1
            ? "One rule this ZENSAVIO doesn't know was left out. It may need a newer version."
            : $"{left} rules this ZENSAVIO doesn't know were left out. They may need a newer version.");

        var shared = Challenges.Read(parsed.RootElement)!;   // ReadSaved already proved these fields read
        bool race = shared.Race;
        // The raw count is compared with the limit: 70 points in a race gives the note with 62.
        int route = raw["route"] is JsonArray r ? r.Count : 0, limit = race ? MaxRaceRoute : MaxRoute;
        if (route > limit) notes.Add($"Its route had {route} points; only the first {limit} came in.");
        // shared is read before WithRoute; s is after it. A race here and not there lost its start
        // or finish.
        if (race && !s.Def.Race) notes.Add("Its route had no proper start and finish, so it came in as a challenge, not a race.");

        var name = FreeName(s.Def.Name, namesKept);
        // Only the name is changed at this stage; nothing is saved until Add.
        return new(s with { Def = s.Def with { Name = name } }, "", notes);
    }

    /// <summary>
    /// The name this one should keep here: its own, unless one already has it, in which case a
    /// number is added until it does not. A name with a number added is kept inside MaxRoute
    /// characters.
    /// </summary>
    public static string FreeName(string name, IReadOnlyCollection<string> kept)
    {
        // Names match regardless of case, so "Loop" and "loop" count as taken.
        bool Taken(string n) => kept.Any(k => string.Equals(k, n, StringComparison.OrdinalIgnoreCase));
        if (!Taken(name)) return name;
        for (int i = 2; ; i++)
        {
            string added = $" ({i})";
            // The name is shortened only when the suffix would overflow. A 40-character name with
            // " (2)" keeps its first 36 characters, trimmed, then adds " (2)". A longer suffix
            // such as " (10)" takes one more.
            string next = (name.Length + added.Length > MaxRoute ? name[..(MaxRoute - added.Length)].TrimEnd() : name) + added;
            if (!Taken(next)) return next;
        }
    }

    public bool Delete(string id)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (_items.RemoveAll(x => x.Def.Id == id) == 0) return false;
            Save();
            return true;
        }
    }

    /// <summary>
    /// Stores the route with the challenge. Its start and finish are the airports at the ends of the
    /// route, where an end is an airport code given without a position. A race with no route, or
    /// without a start or a finish, is kept as an open challenge; one with no route keeps no number.
    /// </summary>
    static SavedChallenge WithRoute(ChallengeDef def, IReadOnlyList<ChallengePoint>? route, DateTime saved)
    {
        // An end counts as an airport only with no latitude and an id AirportCode accepts; a point
        // with a position is never a start or finish.
        static string Airport(ChallengePoint p) => p.Lat == null && AirportCode.Is(p.Id) ? p.Id : "";
        // By is always cleared here, whatever came in.
        def = route == null ? def with { Start = "", Finish = "", By = "" }
            : def with { Start = Airport(route[0]), Finish = Airport(route[^1]), By = "" };
        if (def.Race && (route == null || def.Start.Length == 0 || def.Finish.Length == 0))
            // Nothing to start or finish at: an open challenge. Its number and class go too, so what
            // is kept says what it is.
            def = def with { Race = false, Number = "", Class = 0 };
        // No route, no number.
        if (route == null && def.Number.Length > 0) def = def with { Number = "" };
        return new SavedChallenge(def, route, saved, false);
    }
    /// <summary>
    /// The points of a saved route: ids upper-cased, letters and digits only, at most 15 of them;
    /// a position only when both numbers read and are on the planet; at most <paramref name="max"/>
    /// points.
    /// </summary>
    public static List<ChallengePoint> ReadRoute(JsonElement arr, int max = MaxRoute)
    {
        List<ChallengePoint> pts = [];
        foreach (var p in arr.EnumerateArray())
        {
            if (pts.Count >= max) break;
            // A coordinate must be a finite JSON number; strings and NaN read as missing.
            double? D(string k) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(k, out var n)
                && n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out double d) && double.IsFinite(d)
                ? d : null;
            // A point may be a bare string or an object with a string id; anything else gives an
            // empty id and is skipped.
            string raw = p.ValueKind == JsonValueKind.String ? p.GetString() ?? ""
                : p.ValueKind == JsonValueKind.Object && p.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String
                    ? i.GetString() ?? "" : "";
            // For example " egfd-1 " becomes "EGFD1". Ids are cut at 15 characters after
            // non-alphanumerics are removed.
            string id = new(raw.Trim().ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).Take(15).ToArray());
            // Ids shorter than two characters after cleaning are dropped, and do not count toward
            // max.
            if (id.Length < 2) continue;
            double? lat = D("lat"), lon = D("lon");
            // When either coordinate is missing or off the planet, both are dropped, so a point
            // has both or neither.
            if (lat is not (>= -90 and <= 90) || lon is not (>= -180 and <= 180)) { lat = null; lon = null; }
            // Only back-to-back repeats are merged; a loop that starts and ends at the same
            // airport keeps both ends.
            if (pts.Count == 0 || pts[^1].Id != id)   // a point repeated back to back is kept once
                pts.Add(new ChallengePoint(id, lat, lon));
        }
        return pts;
    }

    public static SavedChallenge? ReadSaved(JsonElement e)
    {
        var def = Challenges.Read(e);
        if (def == null) return null;
        var route = e.TryGetProperty("route", out var r) && r.ValueKind == JsonValueKind.Array
            ? ReadRoute(r, def.Race ? MaxRaceRoute : MaxRoute) : null;
        if (route is { Count: < 2 }) route = null;
        // Only a JSON true counts; "true" as a string does not.
        bool imported = e.TryGetProperty("imported", out var im) && im.ValueKind == JsonValueKind.True;   // absent means not imported
        var saved = e.TryGetProperty("saved", out var sv) && sv.ValueKind == JsonValueKind.String && sv.TryGetDateTime(out var d)
            ? d.ToUniversalTime() : DateTime.MinValue;
        return WithRoute(def, route, saved) with { Imported = imported };
    }

    /// <summary>
    /// Both serializer paths use it: _items' own, and Export's.
    /// route stays an array of exactly { id, lat?, lon? }: a changed key orphans every challenge
    /// already saved.
    /// </summary>
    public static JsonObject Payload(SavedChallenge s)
    {
        var o = JsonSerializer.SerializeToNode(Challenges.Payload(s.Def))!.AsObject();
        // A route that is not null always has at least two points, because every reader turns
        // shorter ones into null.
        o["route"] = s.Route is null ? null
            : new JsonArray(s.Route.Select(p =>
                p.Lat is { } la && p.Lon is { } lo
                    ? new JsonObject { ["id"] = p.Id, ["lat"] = Math.Round(la, 6), ["lon"] = Math.Round(lo, 6) }
                    : new JsonObject { ["id"] = p.Id }).ToArray());   // null = no route on file
        o["saved"] = s.Saved == DateTime.MinValue ? null : s.Saved.ToString("o");
        o["imported"] = s.Imported;
        return o;
    }

    private void Save()
    {
        // Every change goes through here, so in read-only mode changes live only in memory for
        // this run.
        if (_readOnly) return;   // the file could not be read or set aside at load and is left alone (Load)
        var doc = new JsonObject
        {
            ["version"] = FileVersion,
            ["challenges"] = new JsonArray(_items.Select(x => (JsonNode)Payload(x)).ToArray()),
            // Which shipped races this file has been offered. Without this a shipped race the pilot
            // deleted would be back at the next start.
            ["starters"] = new JsonArray(_given.Order(StringComparer.Ordinal).Select(x => (JsonNode)x).ToArray()),
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);   // a first run has no folder yet
            // The whole file is written beside the real one and then moved over it.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, doc.ToJsonString(Indented));
            File.Move(tmp, _path, overwrite: true);                     // no half-written file on a crash
        }
        // A sync service may hold the file for a moment; say so rather than lose the save silently.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke("error", $"challenges: {FileName} could not be saved: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Who made a shipped race. Null if the id is not one of them.
    /// </summary>
    public static string? MadeBy(string id) => StarterRaces.FirstOrDefault(s => s.Id == id)?.MadeBy;

    /// <summary>
    /// Whether this is a shipped race that has no number yet. Public so the caller can tell it apart
    /// from the races that need one.
    /// </summary>
    public static bool WaitsForShare(SavedChallenge s) => s.Def.Number.Length == 0
        && StarterRaces.Any(x => x.Id == s.Def.Id);

    /// <summary>
    /// Adds each shipped race this file has not been offered yet, unless one with its id or its route
    /// is already saved or the list is full. True if anything that is kept changed.
    /// </summary>
    private bool GiveStarters()
    {
        bool any = false;
        // With shipping off, nothing is offered and the ids already marked as offered are kept.
        if (!ShipStarters) return false;
        foreach (var s in StarterRaces)
        {
            if (_given.Contains(s.Id)) continue;
            // The user already has it under this id, so it is only marked as offered.
            if (_items.Any(x => x.Def.Id == s.Id))
            {
                _given.Add(s.Id);
                any = true;
            }
            else if (_items.Count < MaxSaved)
            {
                // Shipped races go through ReadSaved like any file entry, so a shipped race that
                // fails to read is skipped and not marked, and is tried again at the next load.
                using var doc = JsonDocument.Parse(s.Json);
                var race = ReadSaved(doc.RootElement);
                if (race == null)
                {
                    Trace.TraceWarning($"challenges: the shipped race {s.Id} didn't read, so it wasn't added");
                    continue;
                }
                // The same route under another id counts as already had, so a shared copy of a
                // shipped race does not bring a second one.
                if (_items.Any(x => x.Route != null && RouteHash(x.Route) == RouteHash(race.Route)))
                {
                    _given.Add(s.Id);
                    any = true;
                    continue;
                }
                // The name is made unique against the names now saved.
                race = race with { Def = race.Def with { Name = FreeName(race.Def.Name, _items.Select(x => x.Def.Name).ToList()) } };
                // Added at the end, not the front, so shipped races sit below the user's own.
                _items.Add(race);
                _given.Add(s.Id);
                any = true;
                // The logged name is the final one, including any added number.
                Log?.Invoke("info", $"challenges: {race.Def.Name} added, the race every ZENSAVIO comes with");
            }
        }
        return any;
    }

    /// <summary>
    /// Whether this build ships its races. Off, only the shipped races are left out; every other
    /// saved challenge is untouched.
    /// </summary>
    public static bool ShipStarters { get; set; } = true;
    /// <summary>Every race this build ships, each a complete challenge in the challenge file's format,
    /// in the order they are offered.</summary>
    public static readonly IReadOnlyList<StarterRace> StarterRaces = [
        new("slmachloop", "SamplePilot", "{\"id\":\"slmachloop\",\"name\":\"Mach Loop\",\"how\":\"time\",\"from\":\"airrace\",\"start\":\"EGFD\",\"finish\":\"EGFD\",\"rules\":[{\"what\":\"gates\",\"is\":\"every\",\"n\":0,\"when\":\"air\",\"cost\":\"t30each\",\"step\":0,\"wn\":0,\"cn\":0,\"cs\":0},{\"what\":\"alt\",\"is\":\"under\",\"n\":1500,\"when\":\"any\",\"cost\":\"t30\",\"step\":0,\"wn\":0,\"cn\":0,\"cs\":0}],\"base\":100,\"bands\":[],\"crash\":\"\",\"forgive\":false,\"balanced\":true,\"rallyKt\":0,\"hunt\":null,\"course\":null,\"until\":null,\"outline\":null,\"race\":true,\"class\":0,\"route\":[{\"id\":\"EGFD\"},{\"id\":\"WP1\",\"lat\":52.75059,\"lon\":-3.91446},{\"id\":\"WP2\",\"lat\":52.74256,\"lon\":-3.85089},{\"id\":\"WP3\",\"lat\":52.71408,\"lon\":-3.84077},{\"id\":\"WP4\",\"lat\":52.68709,\"lon\":-3.879},{\"id\":\"WP5\",\"lat\":52.67308,\"lon\":-3.87427},{\"id\":\"WP6\",\"lat\":52.6616,\"lon\":-3.85433},{\"id\":\"WP7\",\"lat\":52.63869,\"lon\":-3.84158},{\"id\":\"WP8\",\"lat\":52.62356,\"lon\":-3.84495},{\"id\":\"WP9\",\"lat\":52.608,\"lon\":-3.84491},{\"id\":\"WP10\",\"lat\":52.59798,\"lon\":-3.85435},{\"id\":\"WP11\",\"lat\":52.58933,\"lon\":-3.83792},{\"id\":\"WP12\",\"lat\":52.59172,\"lon\":-3.80913},{\"id\":\"WP13\",\"lat\":52.61676,\"lon\":-3.78207},{\"id\":\"WP14\",\"lat\":52.63012,\"lon\":-3.74188},{\"id\":\"WP15\",\"lat\":52.65439,\"lon\":-3.71018},{\"id\":\"WP16\",\"lat\":52.68119,\"lon\":-3.70022},{\"id\":\"WP17\",\"lat\":52.70477,\"lon\":-3.68806},{\"id\":\"WP18\",\"lat\":52.73267,\"lon\":-3.71766},{\"id\":\"WP19\",\"lat\":52.73093,\"lon\":-3.74666},{\"id\":\"WP20\",\"lat\":52.74071,\"lon\":-3.78981},{\"id\":\"WP21\",\"lat\":52.75569,\"lon\":-3.8362},{\"id\":\"WP22\",\"lat\":52.755,\"lon\":-3.88723},{\"id\":\"EGFD\"}]}")];
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// A race this build ships: its id, who made it, and the challenge as a challenge file holds it,
    /// which is exactly what the challenge parse reads.
    /// </summary>
    public sealed record StarterRace(string Id, string MadeBy, string Json);
}
