using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZensaVio.Launcher;
using ZensaVio.Sim;
using VoiceLink.Speech;

namespace ZensaVio.App.Modules;

/// <summary>The triggers' page messages: learning from the cockpit, picking
/// programs, export and import.</summary>
public sealed partial class TriggersModule
{
    /// <summary>Keep what this aircraft's control just sent, and stop learning.</summary>
    void KeepRecorded(Learning l)
    {
        List<TriggerControl> seq;
        // The recorded sequence is copied under the lock so the store edit below works on its own
        // list, not one the learning callback may still be adding to.
        lock (_gate) { seq = l.Seq.Select(x => new TriggerControl { Input = x.Item1.Name, Value = x.Item2 }).ToList(); }
        if (seq.Count == 0) return;   // she sent nothing: nothing to keep
        // The cockpit step's sequence, with the aircraft it was recorded in; when the step is gone
        // nothing is written, though learning still stops below.
        Store.Edit(new KeepSequence { l = l, seq = seq }.Apply);
        _log("info", $"triggers: recorded {seq.Count} cockpit control{(seq.Count == 1 ? "" : "s")} for {l.Title}: {string.Join(", ", seq.Select(c => c.Input))}");
        // The aircraft just learnt from becomes the current one, so later lookups go by this key
        // and title.
        lock (_gate) { _aircraftKey = l.Key; _aircraftTitle = l.Title; }
        // StopLearning is given an empty reason so it posts no "stopped" message; the "kept"
        // message is posted here instead.
        StopLearning(""); _post("learning", new { trigger = l.Trigger, step = l.Step, state = "kept", kept = true, title = l.Title, count = seq.Count });
        Invalidate(); MarkDirty();
    }

    /// <summary>Remove what was learnt for one control.</summary>
    void ForgetLearnt(string triggerId, string stepId, string key)
    {
        // The step's control learnt for one aircraft, by that aircraft's key.
        Store.Edit(new ForgetControl { triggerId = triggerId, stepId = stepId, key = key }.Apply);
        Invalidate(); MarkDirty();
    }

    /// <summary>Stop learning, and tell whatever asked. Safe to call when not learning.</summary>
    void StopLearning(string why)
    {
        // The learning state is taken and cleared in one locked step, so a second call finds null
        // and returns; that is what makes calling it twice harmless.
        Learning? l; lock (_gate) { l = _learn; _learn = null; }
        if (l == null) return;
        // The give-up handle may already be disposed by its own timeout, and that is not an error
        // here.
        try { l.GiveUp?.Dispose(); } catch (ObjectDisposedException) { }
        // The input events watched while learning are released here, so the simulator stops
        // reporting them.
        _sim.WatchInputEvents(l.ByHash.Values, false);
        if (why.Length > 0) { _log("info", "triggers: stopped learning from the cockpit: " + why); _post("learning", new { trigger = l.Trigger, step = l.Step, state = "stopped", why }); }
    }

    /// <summary>The simulator's input event for the control learnt on the aircraft
    /// it names now, with the value learnt for it; nothing when the simulator
    /// doesn't answer within five seconds or that control isn't there.</summary>
    async Task<(SimInputEvent Ev, double Value)?> ThisAircraftsControl(IReadOnlyDictionary<string, TriggerControl> learnt)
    {
        // Continuations run asynchronously so the simulator's callback thread is not used to run
        // the rest of this method.
        var got = new TaskCompletionSource<(string, IReadOnlyList<SimInputEvent>?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult is used because a late or repeated answer must not throw once the task is
        // settled.
        _host.AircraftControls((_, key, list) => got.TrySetResult((key, list)));
        // When the delay wins, the method gives up but the callback may still complete the source
        // later; that result is ignored.
        if (await Task.WhenAny(got.Task, Task.Delay(5000)) != got.Task) return null;            // the simulator didn't answer
        var (key, events) = got.Task.Result;
        // The learnt controls are keyed by aircraft, so an aircraft with nothing learnt gives
        // null.
        if (events == null || !learnt.TryGetValue(key, out var mine)) return null;
        var m = events.FirstOrDefault(e => e.Name == mine.Input);
        return m == null ? null : (m, mine.Value);
    }

    /// <summary>The trigger whose step this is.</summary>
    Trigger? OwnerOf(string stepId)
        => stepId.Length == 0 ? null : Store.Snapshot().Triggers.FirstOrDefault(t => t.Steps.Any(q => q.Id == stepId));

    /// <summary>What the page builds a step with, turned into a step.
    /// <paramref name="have"/> holds the step being replaced: when it was an app step and
    /// what it is now is an app step, its picked program is kept. Likewise its
    /// controls while it stays the same sim action, and its sequence while it stays
    /// a cockpit step. A web step is saved as the address it resolves to.</summary>
    static TriggerStep? StepFromPage(JsonElement x, Trigger? have)
    {
        if (x.ValueKind != JsonValueKind.Object) return null;
        var sid = Str(x, "id"); var kind = Str(x, "kind");
        // A matching old step is what lets the picked program, controls and sequence carry over.
        var old = have?.Steps.FirstOrDefault(s => s.Id == sid);   // null when it's a step we don't have
        return new TriggerStep
        {
            Id = sid.Length > 0 ? sid : TriggerStore.NewId(),
            Kind = kind, Action = Str(x, "action"),
            Keys = TriggerKeys.Refused(Str(x, "keys")) == null ? Str(x, "keys") : "",   // a chord that is refused is no keyboard step
            Name = Str(x, "name"), Seconds = Int(x, "seconds") is var n && n > 0 ? n : 5, Text = Str(x, "text"), Note = Str(x, "note"),
            Front = Bool(x, "front"), Minimised = kind == "app" && Bool(x, "minimised"), Value = Int(x, "value"),
            Url = kind == "web" ? TriggerCatalog.WebAddress(Str(x, "url")) ?? "" : "",   // the address it resolves to
            Path = old is { Kind: "app" } && kind == "app" ? old.Path : "",   // kept only while the step stays an app step
            Controls = old is { Kind: "sim" } && kind == "sim" && old.Action == Str(x, "action") ? old.Controls : null,   // only while it's the same action
            Sequence = old is { Kind: "cockpit" } && kind == "cockpit" ? old.Sequence : null,
            SequenceKey = old is { Kind: "cockpit" } && kind == "cockpit" ? old.SequenceKey : "",
            SequenceAircraft = old is { Kind: "cockpit" } && kind == "cockpit" ? old.SequenceAircraft : "",
        };
    }

    // ---------------- programs, Start menu, and import ----------------

    /// <summary>The Start menu's programs, read off the UI thread and posted to the
    /// page, with the programs already chosen first.</summary>
    void FindPrograms()
    {
        // The Start menu is read on a worker thread, so the result is posted from there, not the
        // UI thread.
        _ = Task.Run(() =>
        {
            IReadOnlyList<FoundProgram> list;
            try { list = Programs.FindInStartMenu(); }
            catch (Exception e) { _log("warn", "triggers: could not read the Start menu: " + e.GetType().Name + ": " + e.Message); list = Array.Empty<FoundProgram>(); }
            var chosen = _host.ChosenPrograms?.Invoke() ?? Array.Empty<FoundProgram>();
            // Paths compare case-insensitively, as Windows paths do, so "C:\A.exe" and "c:\a.exe"
            // count as one program.
            list = chosen.Concat(list.Where(f => !chosen.Any(c => string.Equals(c.Path, f.Path, StringComparison.OrdinalIgnoreCase)))).ToList();   // her own first, then the menu's, without the same one twice
            // The listing is stored so PickProgram can check picks against it.
            lock (_gate) _found = list;
            _post("found", new { programs = list.Select(p => new { name = p.Name, path = p.Path, folder = p.Folder }).ToList() });
        });
    }

    /// <summary>A pick names a program by path; it is looked up in the last listing
    /// and never trusted as given.</summary>
    void PickProgram(string triggerId, string stepId, string path)
    {
        FoundProgram? found;
        // Only a path from the last listing is used; a path the page makes up finds nothing here.
        lock (_gate) found = _found.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        if (found == null) { _log("warn", "triggers: a program was picked that isn't in the Start menu list ZENSAVIO read, so it was not used"); return; }
        UseProgram(triggerId, stepId, found.Path, found.Name);
    }

    /// <summary>Browse the drives, and use whatever she picks, remembered by name.</summary>
    void ChooseProgram(string triggerId, string stepId)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose the program this step starts",
            Filter = "Programs and shortcuts (*.exe;*.lnk)|*.exe;*.lnk",
            DereferenceLinks = false,     // a shortcut stays the shortcut
        };
        if (dlg.ShowDialog(_owner) != true) return;
        // The dialog filter can be bypassed by typing a name, so the path is checked again here.
        if (!LauncherStore.IsProgramPath(dlg.FileName))
        {
            Notice("Routines", "That isn't a program ZENSAVIO can start. Choose an .exe or a shortcut on this PC.", "warn");
            return;
        }
        string name;
        if (dlg.FileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) name = Path.GetFileNameWithoutExtension(dlg.FileName);
        else
        {
            var desc = FileVersionInfo.GetVersionInfo(dlg.FileName).FileDescription;
            // A file description is used only when it has 1 to 40 characters; otherwise the file
            // name stands in.
            name = desc is { Length: > 0 and <= 40 } ? desc : Path.GetFileNameWithoutExtension(dlg.FileName);
        }
        _host.RememberProgram?.Invoke(name, dlg.FileName);
        UseProgram(triggerId, stepId, dlg.FileName, name);
    }

    /// <summary>Put a program into a step: into a routine being imported, or into a
    /// stored routine, whose step becomes an app step.</summary>
    void UseProgram(string triggerId, string stepId, string path, string name)
    {
        // Importing builds a trigger the page doesn't know yet, so the step being
        // filled in is one of the triggers being imported, not one in the store.
        if (triggerId == "import")
        {
            lock (_gate)
            {
                var step = _importing?.SelectMany(t => t.Steps).FirstOrDefault(s => s.Id == stepId);
                if (step != null) { step.Path = path; step.Name = name; }
            }
            PostImport();
            return;
        }
        // A running routine is stopped before its step is changed under it.
        Stop(x => x == triggerId, "it was changed");
        Store.Edit(d =>
        {
            var t = d.Triggers.FirstOrDefault(x => x.Id == triggerId);
            var s = t?.Steps.FirstOrDefault(x => x.Id == stepId);
            if (s is null) return;
            s.Kind = "app"; s.Path = path; s.Name = name;
            // A step switched to an app step clears the routine's Check flag.
            t!.Check = false;
        });
    }

    // ---------------- store pages: export, import, route words ----------------

    /// <summary>Export the whole store, or only the ones the page passes: a file a
    /// friend can import. The name defaults to the routine's own name.</summary>
    void Export(IReadOnlyList<string> ids)
    {
        var all = Store.Snapshot().Triggers;
        // An empty id list means the whole store.
        var list = ids.Count > 0 ? all.Where(t => ids.Contains(t.Id)).ToList() : all;
        if (list.Count == 0) { Notice("Export", "There are no routines to export yet.", "warn"); return; }
        var suggested = list.Count == 1 ? list[0].Name : "my routines";
        // For example, "Taxi/Takeoff" is suggested as "Taxi Takeoff".
        foreach (var c in Path.GetInvalidFileNameChars()) suggested = suggested.Replace(c, ' ');   // a Windows file name has no slashes or quotes in it: a routine's name does
        var dlg = new SaveFileDialog
        {
            Title = "Export routines to share",
            FileName = suggested.Trim() + ".zensavio-triggers.json",
            DefaultExt = ".json", AddExtension = true,
            Filter = "ZENSAVIO routines, plain text (*.zensavio-triggers.json)|*.zensavio-triggers.json",
        };
        if (dlg.ShowDialog(_owner) != true) return;
        try { File.WriteAllText(dlg.FileName, TriggerStore.Export(list, VoiceLink.Engine.Version)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _log("warn", $"triggers: export to {dlg.FileName} failed: {ex.GetType().Name}: {ex.Message}"); Notice("Export", "That file couldn't be saved there: " + ex.Message, "warn"); return; }
        _log("info", $"triggers: exported {list.Count} to {dlg.FileName}");
        Notice("Export", $"Saved {list.Count} routine{(list.Count == 1 ? "" : "s")} as a plain text file. A program step goes by name only: whoever imports it picks their own.", "good");
    }

    /// <summary>Import from a routines file: read it here, check the shape, and show
    /// the page what's in it. Nothing is saved until Done.</summary>
    void ImportOpen()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "ZENSAVIO routines (*.zensavio-triggers.json;*.json;*.zensavio-triggers)|*.zensavio-triggers.json;*.json;*.zensavio-triggers",
            Title = "Import routines",
        };
        if (dlg.ShowDialog(_owner) != true) return;
        var file = dlg.FileName;
        var name = Path.GetFileName(file);
        // The dialog filter can be changed to all files, so the extension is checked here as well.
        if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".zensavio-triggers", StringComparison.OrdinalIgnoreCase))
        { Notice("Import", "ZENSAVIO only imports routines from a .json text file.", "warn"); return; }
        byte[] bytes;
        try
        {
            // 262144 bytes is 256 KiB; the size is checked before reading so a large file is never
            // loaded whole.
            if (new FileInfo(file).Length > 262144)
            { Refused(name, "That file is too big to be a routines file. A shared list of routines is a small text file."); return; }
            bytes = File.ReadAllBytes(file);                            // bounded by the size check above
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _log("warn", $"triggers: {name} could not be read: {ex.GetType().Name}: {ex.Message}"); Notice("Import", "That file couldn't be read: " + ex.Message, "warn"); return; }
        var result = TriggerStore.ReadShared(bytes);
        // A null list means the file as a whole was refused, with Refusal saying why.
        if (result.Triggers == null) { Refused(name, result.Refusal); return; }
        // The parsed routines are held, not stored, until ImportDone; the dropped notes travel
        // with them to the page.
        lock (_gate) { _importing = result.Triggers; _importNotes = result.Dropped; _importFile = name; }
        // Only the first ten notes are logged, to keep one bad file from flooding the log.
        if (result.Dropped.Count > 0) _log("info", "triggers: reading " + name + ": " + string.Join(" ", result.Dropped.Take(10)));
        PostImport();
    }

    /// <summary>A refused import says why: in the log, and on the page.</summary>
    void Refused(string file, string why)
    {
        _log("warn", "triggers: " + file + " not imported: " + why);
        Notice("Import", why, "warn");
    }

    void PostImport()
    {
        List<Trigger> list;
        IReadOnlyList<string> notes;
        // A copy of the list is taken under the lock so the payload is built without holding it.
        lock (_gate) { list = _importing?.ToList() ?? new List<Trigger>(); notes = _importNotes; }
        var mine = Store.Snapshot().Triggers.Select(t => t.Name).ToList();
        _post("importing", ImportPayload(_importFile, list, notes, mine, _host.PhraseName));
    }

    /// <summary>What the page fills in from a file: every routine and how each
    /// step reads, checked against routines the store already has.</summary>
    public static object ImportPayload(string file, IReadOnlyList<Trigger> list, IReadOnlyList<string> notes,
                                       IReadOnlyList<string> mine, Func<string, string> phraseName)
        => new
        {
            file,
            notes,
            routines = list.Select(t => new
            {
                id = t.Id, name = t.Name, taken = mine.Contains(t.Name, StringComparer.OrdinalIgnoreCase),
                keep = TriggerStore.FreeName(t.Name, mine),
                when = TriggerCatalog.WhenText(t.When, phraseName),
                steps = t.Steps.Select(s =>
                {
                    // Run steps name other routines in the same file, so their names are looked up
                    // in this list, not the store.
                    var text = StepText(s, id => list.FirstOrDefault(x => x.Id == id)?.Name);
                    var keys = s.Kind == "key" ? s.Keys : "";
                    // An app step without a path came from another PC and needs its own program
                    // picked.
                    bool wantsAircraft = s.Kind == "app" && s.Path.Length == 0, canLoadAircraft = s.Kind == "app" && s.Path.Length > 0;
                    bool openingSomething = s.Kind is "app" or "web";
                    return new { id = s.Id, kind = s.Kind, text, keys, wantsAircraft, canLoadAircraft, noConnection = s.Kind == "web" && s.Url.Length == 0, who = (openingSomething && s.Path.Length == 0 && s.Url.Length == 0) ? s.Name : "" };
                }).ToList(),
            }).ToList(),
        };

    /// <summary>Import done: add the chosen routines, switched off, with fresh ids.</summary>
    void ImportDone(JsonElement msg)
    {
        var ids = Strings(msg, "ids");
        List<Trigger> list;
        // The pending import is cleared before the store is edited, so Done given twice adds
        // nothing the second time.
        lock (_gate) { list = _importing ?? new List<Trigger>(); _importing = null; _importNotes = Array.Empty<string>(); }
        int added = 0;
        Store.Edit(d => added = AddImported(d, list, ids));
        _log("info", $"triggers: imported {added} from {_importFile}, each switched off");
        if (added > 0) Notice("Import", $"Imported {added}, switched off. Turn each on when you're happy with it.", "good");
    }

    /// <summary>The store half of ImportDone: the chosen routines added with fresh
    /// ids and free names, switched off, and each run step pointed at the new id of
    /// the routine it named, or at nothing.</summary>
    public static int AddImported(TriggerData d, IReadOnlyList<Trigger> list, IReadOnlyCollection<string> ids)
    {
        var added = 0;
        // Only routines the page ticked are added; a missing or unknown id is skipped.
        var chosen = list.Where(t => ids.Contains(t.Id)).ToList();
        var remap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var t in chosen)
        {
            // The store holds at most 100 routines; once it is full the rest are left out, and
            // "added" says how many went in.
            if (d.Triggers.Count >= 100) break;
            var old = t.Id;
            // Fresh ids keep an imported routine from colliding with one already here, including
            // one imported from the same file before.
            t.Id = TriggerStore.NewId();
            remap[old] = t.Id;
            foreach (var s in t.Steps) s.Id = TriggerStore.NewId();
            // Imported routines start switched off, so nothing from a file runs until it is turned
            // on.
            t.On = false; t.Imported = true;
            // FreeName is checked against the store as it grows, so two imports with one name get
            // different names.
            t.Name = TriggerStore.FreeName(t.Name, d.Triggers.Select(x => x.Name));   // two different files can carry the same name
            d.Triggers.Add(t);
            added++;
        }
        // This pass runs after the loop so a run step can point at a routine that comes later in
        // the file.
        foreach (var s in chosen.SelectMany(t => t.Steps).Where(s => s.Kind == "run"))
            s.Text = remap.TryGetValue(s.Text, out var ni) ? ni : "";   // a routine that wasn't imported with it is sent nothing
        return added;
    }

    /// <summary>The number a "how much" box takes, checked against what can be
    /// sent, with the words for it or why it can't be.</summary>
    public static object NumberCheck(string kind, string text)
    {
        var n = TriggerCatalog.Number(kind);
        var p = n is null ? null : SimCommands.ForTyped(n.Prefix, text);
        return new
        {
            kind, text, ok = p is not null, words = p?.Words ?? "",
            why = n is null ? "Choose which number." : text.Trim().Length == 0 ? $"Type the {n.Name}: {n.Shape}." : p is null ? $"That isn't a {n.Name} ZENSAVIO can set: {n.Shape}." : "",
        };
    }

    /// <summary>The page's words for when.</summary>
    void Words(string text) => _post("words", WordsPayload(TriggerWords.Parse(text, _host.OverlaySets()), _host.PhraseName));
}
