using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZensaVio.Launcher;

/// <summary>
/// The routines, stored in <c>triggers.json</c> in the folder the store is given.
/// </summary>
/// <remarks>
/// They're separate from launchers.json so that a damaged hand-edited library can't take the
/// triggers with it, and a damaged routines file can't take the launchers. Saving is tolerant of
/// the field order in the file - it always writes the current shape, whatever order it was read in.
/// </remarks>
public sealed class TriggerStore
{
    public const int MaxTriggers = 100;
    public const int MaxSteps = 20;
    /// <summary>
    /// The most routines one shared file can carry in. The rest are left out, and the import says so.
    /// </summary>
    public const int MaxShared = 50;
    /// <summary>A routines file is a small text file. A megabyte is already far more than any of them is.</summary>
    public const int MaxShareBytes = 256 * 1024;
    /// <summary>
    /// The file next to triggers.json that says when a backup was put back: its first line is that
    /// time, and failing that the file's own write time is taken.
    /// </summary>
    public const string RestoredFlag = "restored-at.txt";
    private readonly string _path;
    /// <summary>
    /// Set when <see cref="Load"/> was locked out of the file ("others were already using the file") -
    /// there is a copy of the file there, and writing an empty list from memory over it, which is
    /// what <see cref="Save"/> would do, would be exactly the loss <see cref="Load"/> refuses to risk.
    /// </summary>
    private bool _readOnly;

    /// <summary>
    /// Only the directory is given. The flag file is looked for next to triggers.json in that same
    /// folder.
    /// </summary>
    public TriggerStore(string dir) => _path = Path.Combine(dir, "triggers.json");

    /// <summary>What the routines are (appended to the shared file's About).</summary>
    public const string About =
        "A list of ZENSAVIO routines, shared as plain text. It holds names, moments and steps only: no programs, " +
        "no paths and nothing that runs. Import it in ZENSAVIO, Routines, In flight.";

    private readonly object _gate = new();
    private TriggerData _data = new();
    public event Action<string, string>? Log;

    /// <summary>Loads triggers.json, startup only: it checks the flag, too, and that needs the log.</summary>
    public void Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_path))
            {
                _data = new TriggerData();
                CheckRestored();
                return;
            }

            // A sync tool holding the file open reads as an IOException while it does, and losing
            // the user's whole set of routines to that would be the one unforgivable outcome. So a
            // busy file is waited on, not overwritten.
            string? raw = null;
            // Attempts 1 to 4 that hit an IOException sleep 150, 300, 450 and 600 ms, about 1.5 s
            // in all. An IOException on the fifth attempt falls to the next catch, so the loop
            // always ends.
            for (int attempt = 1; raw is null; attempt++)
            {
                // The loop runs until raw is set. Every failure path inside it either retries or
                // returns.
                try { raw = File.ReadAllText(_path); }
                catch (IOException e) when (attempt < 5)
                {
                    Trace.TraceWarning($"triggers: triggers.json is busy, trying again: {e.Message}");
                    Thread.Sleep(150 * attempt);
                }
                // Locked for good: this run starts with no routines and the file is left alone,
                // so nothing is written over it.
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log?.Invoke("error",
                        $"triggers: triggers.json could not be opened ({e.GetType().Name}: {e.Message}); starting with none this run and leaving the file alone");
                    // Master is set off as well, so nothing in this run acts on a list that stands
                    // in for a file it could not see.
                    _data = new TriggerData { Master = false };
                    // From here on Save refuses to write, so the file on disk keeps whatever it
                    // held.
                    _readOnly = true;
                    return;
                }
            }

            try
            {
                // A file holding just "null" deserialises to null and becomes an empty list rather
                // than failing.
                _data = JsonSerializer.Deserialize<TriggerData>(raw, Json) ?? new TriggerData();
                // Clean runs inside the try, so anything it throws on a strange file is handled
                // like a parse failure and the file is set aside.
                Clean(_data);
            }
            catch (Exception e)
            {
                // A routines file that won't read is moved aside rather than overwritten: it holds
                // everything the user set up. The name is dated so a second bad start can't take
                // the first one's copy with it.
                string aside = $"{_path}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}";
                // The set-aside name is only as fine as one second, so two bad starts in the same
                // second collide. overwrite: false keeps the first copy, and the second move only
                // logs a trace.
                try { File.Move(_path, aside, overwrite: false); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Trace.TraceWarning($"triggers: triggers.json could not be set aside: {ex.Message}");
                }
                Log?.Invoke("error",
                    $"triggers: triggers.json could not be read " +
                    $"({e.GetType().Name}: {e.Message}); kept as {Path.GetFileName(aside)}, starting with none");
                // Save is not blocked here. The next save writes a fresh file where the unreadable
                // one was, or over it if the move failed.
                _data = new TriggerData();
            }
            // The restore check runs after both a normal load and a set-aside load. It does not
            // run after the locked-out return.
            CheckRestored();
        }
    }

    /// <summary>
    /// ZENSAVIO noticing it has been put back while it was shut. The routines that start a
    /// program are switched off and marked to be checked - none is switched on by this.
    /// </summary>
    private void CheckRestored()
    {
        string flag = Path.Combine(Path.GetDirectoryName(_path)!, RestoredFlag);
        DateTime restored;
        try
        {
            // No flag file means no restore, and nothing is saved.
            if (!File.Exists(flag)) return;
            // The first line is read as UTC in the invariant culture. An empty or unparsable line
            // falls back to the flag file's write time.
            restored = DateTime.TryParse((File.ReadLines(flag).FirstOrDefault() ?? "").Trim(),
                         System.Globalization.CultureInfo.InvariantCulture,
                         System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                         out DateTime stamp) ? stamp : File.GetLastWriteTimeUtc(flag);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning($"triggers: {RestoredFlag} could not be read: {e.Message}");
            return;
        }
        // RestoreSeen is compared against the flag's time. A flag no newer than the last one
        // answered is ignored, so a routine switched back on by the user stays on.
        if (_data.RestoreSeen is { } seen && seen >= restored) return;

        // The newest restore seen is remembered, so the same restore is answered only once.
        int swithedOff = 0;
        // Only routines with an app step whose path is not empty are touched. Routines that were
        // already off still count toward the logged number.
        foreach (Trigger t in _data.Triggers.Where(t => t.Steps.Any(s => s.Kind == "app" && s.Path.Length > 0)))
        {
            swithedOff++;
            t.On = false;
            t.Check = true;
        }
        _data.RestoreSeen = restored;
        // The new RestoreSeen is saved even when no routine matched, so the same flag is not acted
        // on at the next start.
        Save();
        Log?.Invoke("info",
            $"triggers: put back from another PC ({restored:u}); {swithedOff} routine{(swithedOff == 1 ? "" : "s")} " +
            "that start a program switched off to be checked");
    }

    /// <summary>Fixes up anything hand-edited into a shape the app can't work with, without throwing any of it away.</summary>
    public static void Clean(TriggerData d)
    {
        // Null entries are dropped before the cap, so null entries never use up the 100 places.
        // Routines past MaxTriggers are cut off.
        d.Triggers = (d.Triggers ?? []).Where(t => t is not null).Take(MaxTriggers).ToList();
        var ids = new HashSet<string>();
        foreach (Trigger t in d.Triggers)
        {
            // A blank id or a repeat of an earlier id gets a new one. The first holder of a
            // duplicate keeps it, and later ones are renumbered.
            if (string.IsNullOrWhiteSpace(t.Id) || !ids.Add(t.Id)) { t.Id = NewId(); ids.Add(t.Id); }
            t.Name = Trim(t.Name, 60, "Routine");
            t.When ??= new TriggerWhen();
            t.When.Event = Trim(t.When.Event, 40, "");
            // An event the catalog does not know is emptied, and its value is then clamped by the
            // default arm below.
            if (TriggerCatalog.Event(t.When.Event) is null) t.When.Event = "";
            // The value's range depends on the event's unit. For example, 900 minutes becomes 600,
            // and 0 nm becomes 1.
            t.When.Value = TriggerCatalog.Event(t.When.Event)?.Value switch
            {
                "minutes" => Math.Clamp(t.When.Value, 1, 600),
                "nm" => Math.Clamp(t.When.Value, 1, 9999),
                "kt" => Math.Clamp(t.When.Value, 1, 200),
                _ => Math.Clamp(t.When.Value, 0, 60000),
            };
            if (t.When.Way is not ("up" or "down")) t.When.Way = "up";
            t.When.Phrase = Trim(t.When.Phrase, 80, "");
            t.When.KeyMods = (t.When.KeyMods ?? []).Where(m => m is "shift" or "ctrl" or "alt" or "win").Distinct().ToList();
            t.When.KeyShown = Trim(t.When.KeyShown, 40, "");
            // Key fields survive only on a "key" event with a virtual-key code from 1 to 254.
            // Otherwise all three are reset together, so they never disagree.
            if (t.When.Event != "key" || t.When.KeyVk is <= 0 or > 254)
            {
                t.When.KeyVk = 0;
                t.When.KeyMods = [];
                t.When.KeyShown = "";
            }
            t.Runs = t.Runs == "once" ? "once" : "every";
            // The aircraft this routine is tied to, trimmed like the rest; an empty name stays empty.
            t.Aircraft = Trim(t.Aircraft, 256, "");
            // Empty when the name is: a key with no name is nothing but pad.
            t.AircraftKey = t.Aircraft.Length == 0 ? "" : Trim(t.AircraftKey, 256, "");
            if (t.Last is { } last)
            {
                last.Where = Trim(last.Where, 12, "");
                last.Note = Trim(last.Note, 300, "");
            }
            // Steps of unknown kinds are dropped before the cap of MaxSteps.
            t.Steps = (t.Steps ?? []).Where(s => s is not null && TriggerCatalog.IsStepKind(s.Kind)).Take(MaxSteps).ToList();
            var sids = new HashSet<string>();
            foreach (TriggerStep s in t.Steps)
            {
                if (string.IsNullOrWhiteSpace(s.Id) || !sids.Add(s.Id)) { s.Id = NewId(); sids.Add(s.Id); }
                // Seconds are clamped by kind. For example, a message of 1 s becomes 2 s, and an
                // until of 1000 s becomes 600 s.
                s.Seconds = s.Kind switch
                {
                    "until" => Math.Clamp(s.Seconds, 5, 600),
                    "message" => Math.Clamp(s.Seconds, 2, 60),
                    _ => Math.Clamp(s.Seconds, 1, 600),
                };
                s.Text = s.Kind switch
                {
                    "message" => Trim(s.Text, 120, ""),
                    // The display name only - and for a number, digits, capped, like the name.
                    "mark" => Trim(s.Text, 60, ""),
                    "number" => new string(Trim(s.Text, 12, "").Where(c => char.IsAsciiDigit(c) || c is '-' or '.').ToArray()),
                    "voice" => s.Action == "profile" ? Trim(s.Text, 60, "") : "",
                    // These carry nothing - their value is a fixed number or two checkboxes.
                    "overlay" or "fuel" or "until" or "web" => "",
                    _ => Trim(s.Text, 200, ""),
                };
                // Only an until step keeps a value; a hand-typed out-of-range one is pulled back.
                s.Value = s.Kind == "until" ? Math.Clamp(s.Value, 0, 60000) : 0;
                // A web step's address, kept only as one that can be opened, and nothing else.
                // Its name is the address's host, or what it had when there is no address.
                s.Url = s.Kind == "web" ? TriggerCatalog.WebAddress(s.Url) ?? "" : "";
                // A web step's name follows its address host, so what a name says and where the
                // step goes cannot drift apart.
                if (s.Kind == "web")
                    s.Name = s.Url.Length > 0 && Uri.TryCreate(s.Url, UriKind.Absolute, out Uri? u)
                        ? u.Host.ToLowerInvariant()
                        : TriggerCatalog.HostName(s.Name);
                s.Note = Trim(s.Note, 80, "");
                // Only a key step carries a bring-to-front. Only a launch carries a minimise.
                if (s.Kind != "key") s.Front = false;
                if (s.Kind != "app") s.Minimised = false;
                // No controls to move means no controls to answer for: an empty table is none.
                if (s.Kind != "sim" || s.Controls is { Count: 0 }) s.Controls = null;
                // The same for a cockpit recording: no switches to move means none to answer for,
                // and an empty list is null.
                if (s.Kind != "cockpit" || s.Sequence is { Count: 0 }) s.Sequence = null;
                // A replay with nothing to replay, or with no key of its own, is no replay at all.
                // The kept list is at most 30 controls.
                if (s.Sequence is { } seq)
                {
                    var clean = seq
                        .Where(c => c is { Input.Length: > 0 and <= 64 } && double.IsFinite(c.Value))
                        .Take(30)
                        .Select(c => new TriggerControl { Input = c.Input, Value = c.Value, Title = Trim(c.Title, 120, "") })
                        .ToList();
                    // A recording also needs a key of 1 to 40 characters. Without one, the whole
                    // sequence is dropped, along with its key and aircraft below.
                    s.Sequence = clean.Count > 0 && s.SequenceKey is { Length: > 0 and <= 40 } ? clean : null;
                }
                if (s.Sequence is null) { s.SequenceKey = ""; s.SequenceAircraft = ""; }
                else s.SequenceAircraft = Trim(s.SequenceAircraft, 256, "");
                if (s.Controls is { } controls)
                {
                    var cleaned = new Dictionary<string, TriggerControl>(StringComparer.Ordinal);
                    // At most MaxSteps entries are looked at, and bad ones are dropped after that
                    // cut. So a table can end up with fewer than 20 even when more good ones lay
                    // further on.
                    foreach ((string name, TriggerControl? tc) in controls.Take(MaxSteps))
                    {
                        if (name is not { Length: > 0 and <= 40 }
                            || tc is not { Input.Length: > 0 and <= 64 }
                            || !double.IsFinite(tc.Value)) continue;
                        cleaned[name] = new TriggerControl
                        {
                            Input = tc.Input,
                            Value = tc.Value,
                            // The control's own label - shown, never sent. Cleaned like a step's
                            // free text: controls, capped, and allowed to be absent.
                            Title = Trim(tc.Title, 120, ""),
                            Shared = tc.Shared,
                        };
                    }
                    s.Controls = cleaned.Count > 0 ? cleaned : null;
                }
                s.Name = s.Kind is "app" or "web" ? Trim(s.Name, 60, "") : "";
                s.Action = Trim(s.Action, 40, "");
                s.Keys = Trim(s.Keys, 60, "").ToLowerInvariant();
                // A program a step runs is the same program a button is - but a step names no profile,
                // so it can't reach a richer shape; only a real program path survives a save or a paste.
                s.Path = s.Kind is "app" && LauncherStore.IsProgramShape(s.Path) ? s.Path.Trim() : "";
                // An action only survives where that kind of step has actions to pick from.
                if (s.Kind is "sim" && TriggerCatalog.Sim(s.Action) is null) s.Action = "";
                else if (s.Kind is "number" && TriggerCatalog.Number(s.Action) is null) s.Action = "";
                else if (s.Kind is "until" && TriggerCatalog.Until(s.Action) is null) s.Action = "";
                else if (s.Kind is "overlay" && !TriggerCatalog.OverlayActions.Any(a => a.Item1 == s.Action)) s.Action = "";
                else if (s.Kind is "voice" && !TriggerCatalog.VoiceActions.Any(a => a.Item1 == s.Action)) s.Action = "";
                else if (s.Kind is "say" or "message" && !TriggerCatalog.Tells.Any(a => a.Item1 == s.Action)) s.Action = "";
                else if (!(s.Kind is "sim" or "number" or "until" or "overlay" or "voice" or "say" or "message")) s.Action = "";
                // A voice step only carries text when it names a profile.
                if (s.Kind == "voice" && s.Action != "profile") s.Text = "";
                // Keys refused by TriggerKeys are blanked. Keys are already lower-cased above, so
                // they are checked in the same case they are stored in.
                if (s.Kind == "key" && TriggerKeys.Refused(s.Keys) is not null) s.Keys = "";
                if (s.Kind != "key") s.Keys = "";
            }
        }
        // A chain pointing at a routine that is not there is nothing - one left over from a
        // routine that was deleted, or from a file that was trimmed. It is put back rather
        // than left to dangle, where it would point at a routine that can never be reached.
        var known = d.Triggers.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        // This runs after every routine's id is settled, because a renumbered duplicate would
        // otherwise still be matched by its old id. A run step that names its own routine is
        // cleared too.
        foreach (Trigger t in d.Triggers)
            foreach (TriggerStep run in t.Steps.Where(s => s.Kind == "run"))
                if (run.Text == t.Id || !known.Contains(run.Text)) run.Text = "";
    }

    /// <summary>
    /// Control characters are stripped first, then the text is trimmed, cut and trimmed again. For
    /// example, "  ab\ncd  " with max 3 gives "abc". A cut that ends on a space comes back shorter
    /// than max.
    /// </summary>
    private static string Trim(string? s, int max, string empty)
    {
        s = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length == 0 ? empty : s.Length <= max ? s : s[..max].Trim();
    }

    /// <summary>
    /// This gives the first 10 hex digits of a GUID, with no dashes.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>What triggers.json holds right now, itself rather than a copy: for a quick look, not for changing.</summary>
    public TriggerData Data { get { lock (_gate) return _data; } }

    /// <summary>What triggers.json holds right now, as a copy - so a backup isn't a live reference.</summary>
    public TriggerData Snapshot()
    {
        lock (_gate)
            return JsonSerializer.Deserialize<TriggerData>(JsonSerializer.Serialize(_data, Json), Json)!;
    }

    /// <summary>Runs an edit against the routines and writes them out - the one path the UI and the runner share.</summary>
    public void Edit(Action<TriggerData> change)
    {
        lock (_gate)
        {
            // The edit, the clean and the save all happen under one lock, so another edit cannot
            // slip between them. The saved file therefore always holds cleaned data.
            change(_data);
            Clean(_data);
            Save();
        }
    }

    private void Save()
    {
        // This is the locked-at-start case. Edits stay in memory for this run only.
        if (_readOnly)
        {
            Log?.Invoke("warn", "triggers: not saved, because triggers.json could not be opened at start; restart ZENSAVIO to try again");
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The data is written to a temp file, then moved over the real one. A crash mid-write
            // then leaves triggers.json whole.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_data, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e)
        {
            // A failed save is logged but not thrown. The in-memory data stays ahead of the file
            // until the next save succeeds.
            Log?.Invoke("error", $"triggers: triggers.json could not be saved: {e.GetType().Name}: {e.Message}");
        }
    }

    // ---- Sharing ----------------------------------------------------------------------------

    /// <summary>
    /// The routines as a shareable file: the routine and its steps only. Nothing machine-specific:
    /// no program paths and no web addresses go into it.
    /// </summary>
    public static string Export(IEnumerable<Trigger> triggers, string version) => JsonSerializer.Serialize(new
    {
        zensavioTriggers = 1,
        about = About,
        fromApp = version,
        triggers = triggers.Select(t => new
        {
            id = t.Id,
            name = t.Name,
            when = new { @event = t.When.Event, value = t.When.Value, way = t.When.Way, phrase = t.When.Phrase },
            runs = t.Runs,
            steps = t.Steps.Select(s => new
            {
                kind = s.Kind,
                action = s.Action,
                keys = s.Keys,
                name = s.Name,
                seconds = s.Seconds,
                text = s.Text,
                value = s.Value,
                note = s.Note,
                minimised = s.Minimised,
            }),
        }).ToList(),
    }, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// The routines out of a shared file, read by <see cref="ReadShared"/>. There is no version
    /// check, deliberately - refusing versions that differ would refuse files that open fine.
    /// </summary>
    public static List<Trigger> Import(string json) => ReadShared(Encoding.UTF8.GetBytes(json ?? "")).Triggers;

    /// <summary>
    /// A shared file, weighed before it is trusted: its size, a program's or a zip's header, plain
    /// text, then the routines in it. What was left out of it is listed for the UI to show.
    /// </summary>
    public static TriggerImport ReadShared(byte[] bytes)
    {
        var dropped = new List<string>();
        TriggerImport Refused(string why) => new(null, why, dropped);
        // Size is checked before decoding, so an oversized file is never turned into a string.
        if (bytes.Length > MaxShareBytes) return Refused("That file is too big to be a routines file. A shared list of routines is a small text file.");
        // These are the first two bytes of a Windows executable and of a zip archive.
        if (bytes.Length >= 2 && ((bytes[0] == 'M' && bytes[1] == 'Z') || (bytes[0] == 'P' && bytes[1] == 'K')))
            return Refused("That's a program or a zip, not a routines file. ZENSAVIO only imports plain text.");
        string text;
        // throwOnInvalidBytes is set, so bytes that are not UTF-8 are refused instead of being
        // quietly replaced.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return Refused("That file isn't plain text, so it isn't a routines file."); }
        // A leading byte-order mark would otherwise count against the control-character test
        // below.
        text = text.TrimStart('\uFEFF');
        if (text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
            return Refused("That file has bytes in it that aren't text, so it isn't a routines file.");

        string Str(JsonElement e, string n) =>
            e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? Trim(v.GetString(), 300, "") : "";
        // Fractions round to even, so 2.5 becomes 2. The result is clamped to -1 through 60000. A
        // missing value, a value that is not a number, or one that is not finite gives 0.
        int Int(JsonElement e, string n) =>
            e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out double d) && double.IsFinite(d) ? (int)Math.Clamp(Math.Round(d), -1, 60000) : 0;

        JsonDocument doc;
        // The depth cap limits how far the parser follows nested arrays or objects in a shared
        // file.
        try { doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException) { return Refused("That isn't a ZENSAVIO routines file."); }
        using (doc)
        {
            JsonElement root = doc.RootElement;
            // Only the presence of zensavioTriggers is checked, not its value. This matches
            // Import taking any version.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("zensavioTriggers", out _)
                || !root.TryGetProperty("triggers", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
                return Refused("That isn't a ZENSAVIO routines file.");

            var imported = new List<Trigger>();
            var fileIds = new Dictionary<string, string>(StringComparer.Ordinal);
            int seen = 0;
            foreach (JsonElement el in arr.EnumerateArray())
            {
                // Every array element counts toward MaxShared, objects or not, so the 51st element
                // stops the read even if some before it were skipped.
                if (++seen > MaxShared) { dropped.Add($"Only the first {MaxShared} routines were read."); break; }
                if (el.ValueKind != JsonValueKind.Object) continue;
                // Each imported routine gets a fresh id, starts switched off and is marked
                // imported, whatever the file says.
                var t = new Trigger { Id = NewId(), Name = Str(el, "name"), Runs = Str(el, "runs"), On = false, Imported = true };
                // The id the file used for this routine and any step that runs it - kept only for
                // the duration of this read, to fit each routine link back to the routine it meant.
                if (Str(el, "id") is { Length: > 0 and <= 40 } oldId) fileIds.TryAdd(oldId, t.Id);
                if (el.TryGetProperty("when", out JsonElement w) && w.ValueKind == JsonValueKind.Object)
                {
                    t.When = new TriggerWhen { Event = Str(w, "event"), Value = Int(w, "value"), Way = Str(w, "way"), Phrase = Str(w, "phrase") };
                    if (t.When.Event.Length > 0 && TriggerCatalog.Event(t.When.Event) is null)
                        dropped.Add($"{Who(t)}: a moment ZENSAVIO doesn't know, so it has none yet.");
                }
                if (el.TryGetProperty("steps", out JsonElement sa) && sa.ValueKind == JsonValueKind.Array)
                {
                    int taken = 0;
                    foreach (JsonElement se in sa.EnumerateArray())
                    {
                        if (se.ValueKind != JsonValueKind.Object) continue;
                        // Only object elements count toward MaxSteps, but steps of unknown kinds
                        // do count.
                        if (++taken > MaxSteps) { dropped.Add($"{Who(t)}: only the first {MaxSteps} steps were read."); break; }
                        string kind = Str(se, "kind");
                        if (!TriggerCatalog.IsStepKind(kind)) { dropped.Add($"{Who(t)}: a step ZENSAVIO doesn't know was left out."); continue; }
                        var s = new TriggerStep
                        {
                            Id = NewId(),
                            Kind = kind,
                            Seconds = se.TryGetProperty("seconds", out _) ? Int(se, "seconds")
                                : kind == "until" ? 120 : kind == "message" ? 8 : 5,
                            Note = Str(se, "note"),
                            Action = kind is "sim" or "say" or "number" or "until" or "voice" or "overlay" or "message" ? Str(se, "action") : "",
                            Keys = kind == "key" ? Str(se, "keys") : "",
                            Name = kind == "app" ? Str(se, "name")
                                 : kind == "web" ? TriggerCatalog.HostName(Str(se, "name")) : "",
                            Text = kind is "say" or "set" or "run" or "number" or "message" or "voice" or "mark" ? Str(se, "text") : "",
                            Value = kind == "until" ? Int(se, "value") : 0,
                            Path = "",
                            Url = "",
                            Minimised = kind == "app" && se.TryGetProperty("minimised", out JsonElement mz) && mz.ValueKind == JsonValueKind.True,
                        };
                        if (kind == "sim" && s.Action.Length > 0 && TriggerCatalog.Sim(s.Action) is null)
                            dropped.Add($"{Who(t)}: a sim command ZENSAVIO doesn't know, so that step needs one chosen.");
                        if (kind == "key" && TriggerKeys.Refused(s.Keys) is { } why)
                        {
                            dropped.Add($"{Who(t)}: the key {s.Keys} was left out ({why}).");
                            continue;
                        }
                        // A key must be letters or digits joined by '+', for example
                        // "ctrl+shift+f1".
                        if (kind == "key" && s.Keys.Length > 0 && !Regex.IsMatch(s.Keys.ToLowerInvariant(), "^[a-z0-9]+(\\+[a-z0-9]+)*$"))
                            dropped.Add($"{Who(t)}: a key that isn't a key was left out.");
                        else t.Steps.Add(s);
                    }
                }
                imported.Add(t);
            }
            // Every routine got a fresh id in this read, so a step that runs a routine is worked
            // back through the id that routine had in the file. One that runs its own routine, or
            // a routine this file doesn't hold, is left out and said so.
            foreach (Trigger t in imported)
                t.Steps.RemoveAll(s =>
                {
                    if (s.Kind != "run") return false;
                    // Before this line, a run step's Text still holds the id from the file.
                    bool inFile = fileIds.TryGetValue(s.Text, out string? id);
                    if (inFile && id != t.Id) { s.Text = id!; return false; }
                    dropped.Add(inFile
                        ? $"{Who(t)}: a step that runs its own routine was left out."
                        : $"{Who(t)}: a step that runs a routine that isn't in this file was left out.");
                    return true;
                });

            var d = new TriggerData { Triggers = imported };
            // Clean runs after the links are rewritten, so run steps already hold the new ids and
            // pass its known-id test.
            Clean(d);
            foreach (Trigger t in d.Triggers)
            {
                // These are set again after Clean, which keeps On, Check and Last as they came in.
                t.On = false;
                t.Imported = true;
                t.Check = false;
                t.Last = null;
                // An aircraft tie made on another computer means nothing here.
                t.Aircraft = "";
                t.AircraftKey = "";
                // Paths and addresses never leave an import, even when Clean would have kept them.
                foreach (TriggerStep s in t.Steps) { s.Path = ""; s.Url = ""; }
            }
            // The emptiness check comes after Clean, so a file whose routines were all null counts
            // as empty.
            if (d.Triggers.Count == 0) return Refused("There are no routines in that file.");
            return new TriggerImport(d.Triggers, "", dropped);
        }
    }

    /// <summary>When a routine last ran all its steps on its own, not as a test: null until one has.</summary>
    public static DateTime? LastRun { get; private set; }

    /// <summary>Notes that a routine ran all its steps on its own, at <paramref name="at"/>.</summary>
    public static void Tick(DateTime at) => LastRun = at;

    /// <summary>
    /// What to tell the pilot when a test of <paramref name="t"/> ended: nothing when it ran to its
    /// end, otherwise that it stopped, why, and that what its steps had already done stays done.
    /// </summary>
    public static string? Left(Trigger t, string ended) => ended.Length == 0 ? null
        : $"stopped before the end of its {t.Steps.Count} step{(t.Steps.Count == 1 ? "" : "s")} ({ended}); what it had already done stays done";

    /// <summary>What a copy of a routine is called before <see cref="FreeName"/> makes it unique: its
    /// name cut to leave room for " copy" within the 60 characters a name may have.</summary>
    public static string CopyName(string name) => Trim(name, 55, "Routine") + " copy";

    /// <summary>What a routine is called in a complaint about it, made up when it has no name.</summary>
    internal static string Who(Trigger t) => t.Name.Length > 0 ? Trim(t.Name, 60, "A routine")! : "A routine";

    /// <summary>
    /// <paramref name="triggers"/> in the order the user dragged them into, whatever order
    /// triggers.json or an export lists them in: every id in <paramref name="ids"/> that still
    /// names one, in that order, then - so a routine added since the last drag isn't quietly
    /// gone off the page - the rest, in the order they were already listed.
    /// </summary>
    public static List<Trigger> Ordered(List<Trigger> triggers, IEnumerable<string> ids)
    {
        // If ids repeat, the first routine with that id wins.
        var byId = triggers.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        var seen = new HashSet<string>();
        var list = ids.Where(id => byId.ContainsKey(id) && seen.Add(id)).Select(id => byId[id]).ToList();
        // Routines missing from ids, including any behind a duplicate id, follow in their original
        // order.
        list.AddRange(triggers.Where(t => !list.Contains(t)));
        return list;
    }

    /// <summary>
    /// A routine's own name, made to be unique: "name", then "name (2)", "name (3)" - what a copy
    /// is called, so it is not two routines that read the same and cannot be told apart. Taken
    /// without caring about case, the way routines names are compared.
    /// </summary>
    public static string FreeName(string name, IEnumerable<string> taken)
    {
        var have = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        if (!have.Contains(name)) return name;
        // For example, with "Taxi" and "Taxi (2)" taken, the result is "Taxi (3)". The loop ends
        // because the taken set is finite.
        for (int n = 2; ; n++) if (!have.Contains($"{name} ({n})")) return $"{name} ({n})";
    }

    /// <summary>
    /// Property names are read case-insensitively, so hand-edited fields in any case still load.
    /// Saving always writes camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
