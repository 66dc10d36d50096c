/*
 * Turns the trigger store into the message the triggers page shows, writes a short line of text
 * for each step, and reacts to sim events by clearing cockpit-wait state, stopping runs and firing
 * event names such as "paused" or "menus". Push posts only when MarkDirty has set the dirty flag
 * since the last send. It copies the running and skipped records under _gate before it builds the
 * payload. Small JSON readers return empty values in place of missing or wrongly typed fields.
 */
using System.Text.Json;
using ZensaVio.Launcher;
using ZensaVio.Sim;
using VoiceLink.Speech;

namespace ZensaVio.App.Modules;

/// Triggers — one window for what the tool does on its own.
public sealed partial class TriggersModule
{
    /// <summary>
    /// When is null when no event was found, and a step's Step is null when the phrase did not
    /// resolve to one. Each choice is sent as its label plus the same brief form that StepBrief
    /// gives.
    /// </summary>
    public static object WordsPayload(WordsResult r, Func<string, string> phraseName) => new
    {
        When = r.When == null
            ? null
            : new { r.When.Event, r.When.Value, r.When.Way, Text = TriggerCatalog.WhenText(r.When, phraseName) },
        r.WhenText,
        WhenChoices = r.WhenChoices
            .Select(c => new { Label = c.Item1, When = new { c.Item2.Event, c.Item2.Value, c.Item2.Way } })
            .ToList(),
        Steps = r.Steps
            .Select(p => new
            {
                p.Text,
                p.Note,
                Step = p.Step == null ? null : StepBrief(p.Step),
                Choices = p.Choices.Select(c => new { Label = c.Item1, Step = StepBrief(c.Item2) }).ToList(),
            })
            .ToList(),
    };

    /// <summary>
    /// When no Tells entry matches the action, FirstOrDefault gives the default tuple, whose Item2
    /// is null, so the result is null rather than an exception.
    /// </summary>
    private static string? TellName(TriggerStep s) =>
        TriggerCatalog.Tells.FirstOrDefault(a => a.Item1 == s.Action).Item2?.ToLowerInvariant();

    /// <summary>
    /// Picks the summary by Kind and falls back to a prompt ("Choose…", "Write…") while a step is
    /// incomplete. An unknown kind is returned as it stands. triggerName turns a run target id into
    /// a name; when it is absent or gives null, the text reads "another routine".
    /// </summary>
    public static string StepText(TriggerStep s, Func<string, string?>? triggerName = null)
    {
        switch (s.Kind)
        {
            case "sim":
                return TriggerCatalog.Sim(s.Action)?.Name ?? "Choose a sim command";
            case "key":
                return s.Keys.Length > 0 ? s.Keys : "Choose a key";
            case "app":
                return "Start a program" + (s.Name.Length > 0 ? ": " + s.Name : "");
            case "wait":
                return $"Wait {s.Seconds} s";
            case "say":
            {
                var tell = TellName(s);
                return tell != null ? "Tell me " + tell : "\"" + s.Text + "\"";
            }
            case "set":
                return "Overlay set: " + s.Text;
            case "number":
            {
                var number = TriggerCatalog.Number(s.Action);
                if (number == null)
                    return "Choose a number to set";
                // ForTyped checks the typed text against the number's prefix. When it yields a
                // command, that command's Words are shown. Otherwise empty text asks for input,
                // and other text is reported as invalid along with the expected Shape.
                var send = SimCommands.ForTyped(number.Prefix, s.Text);
                if (send != null)
                    return "Set " + number.Name + ": " + send.Words;
                return s.Text.Length == 0
                    ? "Set " + number.Name + ": type it"
                    : $"Set {number.Name}: {s.Text} isn't one ({number.Shape})";
            }
            case "until":
                // An until step with Seconds 60 reads "Wait until <lowercased UntilText>, up to 60
                // s". An unknown action asks what to wait for.
                return TriggerCatalog.Until(s.Action) != null
                    ? $"Wait until {UntilText(s).ToLowerInvariant()}, up to {s.Seconds} s"
                    : "Choose what to wait for";
            case "message":
            {
                var tell = TellName(s);
                if (tell != null)
                    return $"Show me {tell} for {s.Seconds} s";
                return s.Text.Length > 0 ? $"Show \"{s.Text}\" for {s.Seconds} s" : "Write a message";
            }
            case "fuel":
                return "Load SimBrief fuel and payload";
            case "cockpit":
            {
                var sequence = s.Sequence;
                // A null or empty sequence asks for a recording. For example, four controls with
                // no SequenceAircraft read "Cockpit controls: 4 in one aircraft".
                return sequence is { Count: > 0 }
                    ? $"Cockpit controls: {sequence.Count} in {(s.SequenceAircraft.Length > 0 ? s.SequenceAircraft : "one aircraft")}"
                    : "Cockpit controls: record them";
            }
            case "web":
                if (s.Url.Length > 0)
                    return "Open " + (s.Name.Length > 0 ? s.Name : s.Url);
                // With no Url but a Name, the step keeps the name it was shared with, so the
                // prompt shows that name and still asks for an address.
                return s.Name.Length > 0 ? "Open a website (the sharer used " + s.Name + ")" : "Add a web address";
            case "overlay":
                return TriggerCatalog.OverlayActions.FirstOrDefault(a => a.Item1 == s.Action).Item2
                    ?? "Choose what the overlays do";
            case "voice":
                // The "profile" action shows its chosen profile text. Other actions are looked up
                // in VoiceActions.
                if (s.Action == "profile")
                    return "Voice profile: " + (s.Text.Length > 0 ? s.Text : "choose one");
                return TriggerCatalog.VoiceActions.FirstOrDefault(a => a.Item1 == s.Action).Item2
                    ?? "Choose what voice commands do";
            case "mark":
                return s.Text.Length > 0 ? "Mark the logbook: \"" + s.Text + "\"" : "Write the mark";
            case "run":
                return s.Text.Length > 0
                    ? "Run " + (triggerName?.Invoke(s.Text) ?? "another routine")
                    : "Choose a routine to run";
            default:
                return s.Kind;
        }
    }

    /// <summary>
    /// The "#,0" format groups thousands and drops decimals. A Value of 10000 with unit "ft" gives
    /// "&lt;Name&gt; 10,000 ft". An Until with an empty unit shows its name alone.
    /// </summary>
    public static string UntilText(TriggerStep s)
    {
        var until = TriggerCatalog.Until(s.Action);
        if (until == null)
            return "something";
        return until.Unit.Length != 0 ? $"{until.Name} {s.Value:#,0} {until.Unit}" : until.Name;
    }

    /// <summary>
    /// Marks dirty first, because Push returns at once when the flag is clear, so the page always
    /// gets a full state when it loads.
    /// </summary>
    public void PageReady()
    {
        MarkDirty();
        Push(true);
    }

    public void Push(bool open)
    {
        // Exchange reads and clears the flag in one atomic step, so concurrent pushes after one
        // change send only once. When open is false the flag stays set, so the next open push
        // still sends.
        if (!open || Interlocked.Exchange(ref _dirty, 0) == 0)
            return;
        // Both sets are copied under the lock, so building the payload neither holds _gate nor
        // sees the collections change mid-way.
        HashSet<string> running;
        lock (_gate)
            running = new HashSet<string>(_runs.Keys);
        Dictionary<string, (DateTime At, string Why)> skipped;
        lock (_gate)
            skipped = new Dictionary<string, (DateTime At, string Why)>(_skipped);
        _post("state", StatePayload(Store.Snapshot(), running, _host.AircraftTitle(), _host.OverlaySets(),
            _host.Phrases(), _host.PhraseName, Suggested, _host.VoiceProfiles(), skipped));
    }

    /// <summary>
    /// Builds its result only from its arguments and the static catalog. Missing voice profiles
    /// become an empty list, and a trigger without a skipped entry gets null. A run step's summary
    /// resolves its target by id among d.Triggers.
    /// </summary>
    public static object StatePayload(
        TriggerData d,
        IReadOnlySet<string> running,
        string aircraft,
        IReadOnlyList<string> sets,
        IReadOnlyList<(string, string)> phrases,
        Func<string, string> phraseName,
        Func<TriggerStep, (string, double, int)?>? suggested = null,
        IReadOnlyList<(string, string)>? voiceProfiles = null,
        IReadOnlyDictionary<string, (DateTime At, string Why)>? skipped = null) => new
    {
        d.Master,
        d.Share,
        Aircraft = aircraft,
        Sets = sets,
        Phrases = phrases.Select(p => new { Id = p.Item1, Text = p.Item2 }).ToList(),
        Events = TriggerCatalog.Events
            .Select(e => new { e.Id, e.Name, e.Group, e.Hint, e.Says, e.Needs, e.GoodFor, e.Icon, e.Value })
            .ToList(),
        TriggerCatalog.Groups,
        SimActions = TriggerCatalog.SimActions.Select(a => new { a.Id, a.Name, a.Group }).ToList(),
        TriggerCatalog.SimGroups,
        Numbers = TriggerCatalog.Numbers.Select(n => new { n.Id, n.Name, n.Unit, n.Shape, n.Example }).ToList(),
        Untils = TriggerCatalog.Untils.Select(u => new { u.Id, u.Name, u.Unit }).ToList(),
        OverlayActions = TriggerCatalog.OverlayActions.Select(a => new { Id = a.Item1, Name = a.Item2 }).ToList(),
        Tells = TriggerCatalog.Tells.Select(a => new { Id = a.Item1, Name = a.Item2 }).ToList(),
        VoiceActions = TriggerCatalog.VoiceActions.Select(a => new { Id = a.Item1, Name = a.Item2 }).ToList(),
        VoiceProfiles = (voiceProfiles ?? Array.Empty<(string, string)>())
            .Select(p => new { Id = p.Item1, Name = p.Item2 })
            .ToList(),
        Version = 3,
        MinVersion = 3,
        Triggers = d.Triggers.Select(t => new
        {
            t.Id,
            t.Name,
            t.On,
            t.Runs,
            t.Aircraft,
            Pinned = t.AircraftKey.Length > 0,
            Skipped = skipped != null && skipped.TryGetValue(t.Id, out var skip)
                ? new { skip.At, skip.Why }
                : null,
            t.Imported,
            t.Check,
            Running = running.Contains(t.Id),
            When = new
            {
                t.When.Event,
                t.When.Value,
                t.When.Way,
                t.When.Phrase,
                t.When.KeyVk,
                t.When.KeyShown,
                Text = TriggerCatalog.WhenText(t.When, phraseName),
            },
            Steps = t.Steps.Select(s => new
            {
                s.Id,
                s.Kind,
                s.Action,
                s.Keys,
                s.Name,
                s.Seconds,
                s.Text,
                s.Note,
                s.Front,
                s.Minimised,
                s.Value,
                s.Url,
                HasPath = s.Path.Length > 0,
                Summary = StepText(s, id => d.Triggers.FirstOrDefault(x => x.Id == id)?.Name),
                Controls = (s.Controls ?? new Dictionary<string, TriggerControl>())
                    .Select(kv => new { Id = kv.Key, kv.Value.Title, kv.Value.Input, kv.Value.Value })
                    .ToList(),
                Sequence = (s.Sequence ?? new List<TriggerControl>())
                    .Select(c => new { c.Input, c.Value })
                    .ToList(),
                s.SequenceAircraft,
                Suggested = suggested?.Invoke(s) is { } hint
                    ? new { Input = hint.Item1, Value = hint.Item2, Seen = hint.Item3 }
                    : null,
            }).ToList(),
            t.Last,
        }).ToList(),
    };

    /// <summary>
    /// Sets the flag that Push consumes.
    /// </summary>
    private void MarkDirty() => Interlocked.Exchange(ref _dirty, 1);

    private void Notice(string title, string text, string tone) =>
        _post("notice", new { title, text, tone });

    /// <summary>
    /// Returns "" for a missing property and for any non-string value, including numbers and JSON
    /// null.
    /// </summary>
    private static string Str(JsonElement m, string n)
    {
        if (!m.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.String)
            return "";
        return v.GetString() ?? "";
    }

    /// <summary>
    /// Only a JSON true gives true. A missing property, false or the string "true" all give false.
    /// </summary>
    private static bool Bool(JsonElement m, string n) =>
        m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns 0 when the property is missing, is not a number, or does not fit an int (3.5 or
    /// 5e10, for example).
    /// </summary>
    private static int Int(JsonElement m, string n)
    {
        if (!m.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var i))
            return 0;
        return i;
    }

    /// <summary>
    /// Non-string items in the array are dropped. A missing or non-array property gives an empty
    /// list.
    /// </summary>
    private static List<string> Strings(JsonElement m, string n)
    {
        if (!m.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Array)
            return new List<string>();
        return v.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!)
            .ToList();
    }

    /// <summary>
    /// On entering the cockpit it schedules a look at the aircraft and clears _onceDone. It marks
    /// the cockpit as pending and clears the seat and wait timestamps under _gate, then resets the
    /// watch.
    /// </summary>
    private void OnInCockpit(bool on)
    {
        if (on)
        {
            LookAtAircraftSoon(3000);
            lock (_gate)
            {
                _onceDone.Clear();
                _cockpitPending = true;
                _seatSince = null;
                _cockpitWaitSince = null;
            }
            ResetWatch();
            return;
        }

        // On leaving, learning stops and the aircraft identity is cleared before runs are stopped,
        // so nothing still running sees the old aircraft key.
        StopLearning("you left the aircraft");
        lock (_gate)
        {
            _aircraftKey = "";
            _aircraftTitle = "";
        }
        lock (_gate)
        {
            _cockpitWaitSince = null;
            _cockpitPending = false;
            _seatSince = null;
        }
        Stop(_ => true, "you left the aircraft");
        // "menus" fires only while the sim link is still up.
        if (_sim.Connected)
            Fire("menus", "", null, null, false);
        ResetWatch();
    }

    /// <summary>
    /// The flag is not used. Every walking change just rechecks the seat.
    /// </summary>
    private void OnWalking(bool onFoot) => CheckSeat();

    private void OnConnection(bool connected, string detail)
    {
        // Only a disconnect needs handling.
        if (connected)
            return;
        // Clearing _pausedSeen means that after the link drops, a later unpause cannot fire
        // "unpaused" without a new pause first.
        _pausedSeen = false;
        lock (_gate)
        {
            _cockpitWaitSince = null;
            _cockpitPending = false;
            _seatSince = null;
        }
        Stop(_ => true, "the sim link dropped");
        ResetWatch();
    }

    private void OnPaused(bool on)
    {
        if (on)
        {
            _pausedSeen = true;
            Fire("paused", "", null, null, false);
            return;
        }
        // "unpaused" fires only after a "paused" has been seen, so an unpause reported at startup
        // fires nothing.
        if (_pausedSeen)
        {
            _pausedSeen = false;
            Fire("unpaused", "", null, null, false);
        }
    }

    private void OnCrashed() => Fire("crashed", "", null, null, false);

    /// <summary>
    /// Passes no triggerName, so a run step's brief summary reads "Run another routine".
    /// </summary>
    internal static object StepBrief(TriggerStep s) =>
        new { s.Id, s.Kind, s.Action, s.Keys, s.Name, s.Seconds, s.Text, Summary = StepText(s) };

    /// The run in flight per trigger, with a way to stop it and the reason it stopped.
    private sealed class RunHandle
    {
        /// <summary>
        /// Cancelled to stop the run. Why is volatile so the reason written by the stopping thread
        /// is visible to the thread running the steps.
        /// </summary>
        public readonly CancellationTokenSource Cts = new();
        public volatile string Why = "";
    }

    private sealed record LiveCopy(int Version, TriggerData Data);
}
