using System.Text.Json;
using System.Text.Json.Serialization;
using VoiceLink.Config;
using SystemTrace = System.Diagnostics.Trace;

namespace VoiceLink.Speech;

/// <summary>
/// The command table: every entry's phrases and the action it runs, read from
/// and written to JSON. Pack files and user-list.json both parse here, through
/// two entry points with two contracts - see the notes below.
/// </summary>
public sealed class CommandSet
{
    [JsonPropertyName("format")] public string Format { get; set; } = "";
    [JsonPropertyName("keyConvention")] public string KeyConvention { get; set; } = "";
    [JsonPropertyName("commands")] public List<Command> Commands { get; set; } = [];

    /// <summary>
    /// Carried by the editor and never written to the file. Nothing in this file
    /// reads it.
    /// </summary>
    [JsonIgnore] public bool SimExtras { get; set; }

    /// <summary>
    /// Pack files are strict: any problem Validate finds throws, and the whole file is refused
    /// rather than partly loaded.
    /// </summary>
    public static CommandSet Load(string path)
    {
        // Comments in the JSON are skipped and property names match in any case, so hand-edited
        // files still parse.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        var set = JsonSerializer.Deserialize<CommandSet>(File.ReadAllText(path), options)
                  ?? throw new InvalidDataException("could not parse " + path);
        set.Validate();
        return set;
    }

    /// <summary>
    /// user-list.json is read here, not with Load. Load throws on bad data; this
    /// file is the user's own document, so one bad phrase must not take the other
    /// commands down with it. Every usable entry is kept; what cannot be used is
    /// set aside and reported.
    /// </summary>
    public static CommandSet ParseUsable(string json, out List<string> setAside)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        var set = JsonSerializer.Deserialize<CommandSet>(json, options) ?? throw new InvalidDataException("the file is empty");
        setAside = [];

        var kept = new List<Command>();
        var keptIds = new HashSet<string>(StringComparer.Ordinal);

        // Phrases already taken by an entry kept earlier in this pass.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing "commands" array reads as an empty list, not an error.
        foreach (var command in set.Commands ?? [])
        {
            if (command is null) continue; // "commands": [null] or a stray comma: skipped, as a blank phrase is
            // Actions and steps are given defaults before anything reads them, so later checks
            // never meet a null action or null step.
            command.Action ??= new();
            command.Action.Steps?.RemoveAll(step => step is null);
            // Phrases are trimmed, blanks dropped and case-insensitive repeats removed: ["Gear", "
            // gear ", ""] becomes ["Gear"].
            var phrases = (command.Phrases ?? []).Select(p => (p ?? "").Trim())
                                                 .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // A phrase already given to an earlier entry is reported and taken
            // off this one, so the entry read first keeps it.
            var emptied = phrases.Where(claimed.Contains).ToList();
            // Only the phrases taken earlier are removed; the entry stays if it has any phrase
            // left.
            if (emptied.Count > 0)
            {
                setAside.Add(command.Id + ": \"" + string.Join("\", \"", emptied) + "\" already belongs to another entry");
                phrases = phrases.Except(emptied, StringComparer.OrdinalIgnoreCase).ToList();
            }

            command.Phrases = phrases;
            if (command.Phrases.Count == 0)
            {
                setAside.Add(command.Id + ": no phrase");
                continue;
            }
            // Missing keys are tolerated only when a sim action or routine still gives the phrase
            // something to do.
            if (command.MissingKeys && !command.HasSim && !command.Routine)
            {
                // The key never came through and nothing else runs: drop the line.
                setAside.Add(command.Id + ": no keystroke");
                continue;
            }
            if (command.MissingKeys) command.Action = new(); // phrase kept as a call
            // A blank id gets a shared default, and the rename below then makes it unique.
            if (string.IsNullOrWhiteSpace(command.Id)) command.Id = "user.entry";

            // Two entries may not share an id. The second copy is a rename, not a
            // deletion: what the user typed must survive to be seen and fixed.
            if (!keptIds.Add(command.Id))
            {
                var base1 = command.Id;
                // The suffix counts up until the id is free: a second "user.entry" becomes
                // "user.entry.2", a third "user.entry.3".
                for (var n = 2; !keptIds.Add(command.Id); n++) command.Id = $"{base1}.{n}";
            }

            // Phrases are claimed only after the entry is kept, so a dropped entry never blocks a
            // later one.
            foreach (var phrase in command.Phrases) claimed.Add(phrase);
            kept.Add(command);
        }
        set.Commands = kept;
        // Anything the pass above does not repair still throws here, and Reads then counts the
        // text as unreadable.
        set.Validate();
        return set;
    }

    public IEnumerable<Command> Enabled => Commands.Where(c => c.Enabled);

    public int PhraseCount => Enabled.Sum(c => c.Phrases.Count);

    public List<string> Problems()
    {
        var problems = new List<string>();
        // Ids compare case-sensitively here, matching the Ordinal set in ParseUsable.
        foreach (var g in Commands.GroupBy(c => c.Id).Where(g => g.Count() > 1)) problems.Add("duplicate id: " + g.Key);
        var owners = new Dictionary<string, List<Command>>(StringComparer.OrdinalIgnoreCase);
        foreach (var command in Commands)
        {
            if (command.Phrases.Count == 0) problems.Add(command.Id + ": no phrases");
            foreach (var p in command.Phrases)
            {
                if (string.IsNullOrWhiteSpace(p)) { problems.Add(command.Id + ": empty phrase"); continue; }
                var key = p.Trim();
                // One owner list per trimmed phrase, compared case-insensitively, so "Gear" and
                // "gear " are the same phrase.
                if (!owners.TryGetValue(key, out var list)) owners[key] = list = [];
                // The same phrase in two profiles is one phrase over two grammars,
                // not a conflict.
                var clash = list.FirstOrDefault(o => SameProfile(o, command));
                if (clash is not null) problems.Add($"phrase \"{key}\" is used by both {clash.Id} and {command.Id}");
                list.Add(command);
            }
            if (!command.HasSim && !command.Routine)
                foreach (var k in command.AllKeys) if (string.IsNullOrWhiteSpace(k)) problems.Add(command.Id + ": no keystroke");
        }
        return problems;
    }

    /// <summary>
    /// An entry with no sim counts as part of every profile, so it clashes with a phrase in any
    /// sim.
    /// </summary>
    static bool SameProfile(Command a, Command b)
        => string.IsNullOrEmpty(a.Sim) || string.IsNullOrEmpty(b.Sim) || string.Equals(a.Sim, b.Sim, StringComparison.OrdinalIgnoreCase);

    public void Validate()
    {
        var problems = Problems();
        if (problems.Count > 0)
            throw new InvalidDataException("record is invalid:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", problems));
    }

    /// <summary>
    /// Why an entry cannot be kept, in the voice of the panel it came from;
    /// null when the entry can be saved.
    /// </summary>
    public string? WhyNot(Command edited)
    {
        // An entry whose phrases are all blank counts as having none.
        if (edited.Phrases.Count == 0 || edited.Phrases.All(string.IsNullOrWhiteSpace)) return "give it at least one phrase";
        foreach (var k in edited.AllKeys)
        {
            // A blank key is allowed only on a sim or routine entry; otherwise KeySender judges
            // it.
            if (string.IsNullOrWhiteSpace(k) && (edited.HasSim || edited.Routine)) continue; // a sim or routine entry needs no keystroke
            var why = Input.KeySender.WhyNot(k);
            if (why is not null) return why;
        }
        // A phrase already given to a DIFFERENT entry: the matcher is a
        // dictionary, so two entries sharing a phrase cannot both fire.
        foreach (var p in edited.Phrases.Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            // Entries are matched by id, so editing an entry never conflicts with its own saved
            // phrases.
            var other = Commands.FirstOrDefault(c => c.Id != edited.Id && c.Phrases.Any(q => string.Equals(q.Trim(), p, StringComparison.OrdinalIgnoreCase)));
            if (other is null) continue;
            // The message names the other entry by a phrase it keeps, since ids are not shown to
            // the user; with no other phrase it falls back to "another entry".
            var keeps = other.Phrases.Select(q => q.Trim()).FirstOrDefault(q => q.Length > 0 && !string.Equals(q, p, StringComparison.OrdinalIgnoreCase));
            var named = string.IsNullOrWhiteSpace(other.Group) ? "" : " in " + other.Group.Trim();
            return keeps is null
                ? $"\"{p}\" is already a phrase of another entry{named}: remove it there first, or say it another way"
                : $"\"{p}\" is already a phrase of \"{keeps}\"{named}: remove it there first, or say it another way";
        }
        return null;
    }

    public bool Upsert(Command edited, out string? why)
    {
        why = WhyNot(edited);
        if (why is not null) return false;
        // Stored phrases are trimmed and lower-cased, and exact duplicates are dropped after
        // lower-casing.
        edited.Phrases = edited.Phrases.Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0).Distinct().ToList();
        var i = Commands.FindIndex(c => c.Id == edited.Id);
        // The same id replaces the existing entry in place, keeping its position; a new id is
        // appended.
        if (i >= 0) Commands[i] = edited; else Commands.Add(edited);
        return true;
    }

    public bool Remove(string id) => Commands.RemoveAll(c => c.Id == id) > 0;

    public string NewId(string fromPhrase)
    {
        // Every non-letter-or-digit becomes a dot, then dots are collapsed and trimmed: "Gear Up!"
        // gives "user.gear.up".
        var stem = new string((fromPhrase ?? "").ToLowerInvariant()
                    .Select(ch => char.IsLetterOrDigit(ch) ? ch : '.').ToArray()).Trim('.');
        while (stem.Contains("..")) stem = stem.Replace("..", ".");
        // A phrase with no letters or digits still yields an id.
        if (stem.Length == 0) stem = "entry";
        stem = "user." + stem;
        if (Commands.All(c => c.Id != stem)) return stem;
        for (var n = 2; ; n++) if (Commands.All(c => c.Id != $"{stem}.{n}")) return $"{stem}.{n}";
    }

    public void Save(string path)
    {
        // An invalid set is never written; Save throws before touching the file.
        Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var text = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        SafeFile.Write(path, text);
    }
}

/// <summary>
/// user-list.json as the workbench and the tray see it.
///
/// A file another program holds open is left as it is and not read this run.
/// A file that will not read is damage: the newest backup that reads is put
/// back, and the user is told once.
/// </summary>
public static class UserLists
{
    public static CommandSet Load(string path, Action<string, string> say)
    {
        if (!File.Exists(path)) return new();
        var name = Path.GetFileName(path);
        try
        {
            // The file is released before reading; if it is still locked the catch below holds it
            // instead.
            SafeFile.Release(path);
            return Usable(path, say);
        }
        catch (Exception ex) when (SafeFile.IsLocked(ex))
        {
            // A locked file is held and returns an empty set, so nothing this run overwrites the
            // other program's copy.
            SafeFile.Hold(path);
            say("error", $"{name} was in use and could not be read ({ex.Message}). " +
                         "It is left as it is and its changes are not saved this run.");
            return new();
        }
        catch (Exception ex)
        {
            // Only a backup that passes the same ParseUsable test is restored.
            var restored = Backups.Recover(name, Reads, Path.GetDirectoryName(path));
            if (restored is null)
            {
                say("error", $"{name} could not be read ({ex.Message}) and no backup of it reads either. " +
                             $"It is kept as {name}.unreadable and in the backups folder.");
                return new();
            }
            say("warn", $"{name} could not be read ({ex.Message}) - put back the copy from backup {restored}");
            // The file is read again after restore, so its set-aside lines are still reported and
            // cleaned.
            return Usable(path, say);
        }
    }

    // Whether a backup would give something to read, checked the same way the
    // file itself is read.
    static bool Reads(string json)
    {
        try { CommandSet.ParseUsable(json, out _); return true; }
        catch { return false; }
    }

    static CommandSet Usable(string path, Action<string, string> say)
    {
        var set = CommandSet.ParseUsable(SafeFile.ReadAllText(path), out var setAside);
        if (setAside.Count == 0) return set;

        // Cleaned up going in, with a backup taken first, so a line that was set
        // aside is not written straight back by the next unrelated save. The set
        // is kept whatever the save does.
        var name = Path.GetFileName(path);
        string? backup = null;
        try
        {
            backup = Backups.Take("before-cleanup", Path.GetDirectoryName(path));
            // The cleaned file is saved only once a backup exists, so the original is never lost
            // to the cleanup.
            if (backup is not null) set.Save(path);
        }
        catch (Exception ex)
        {
            SystemTrace.TraceWarning($"voice: a phrase list was cleaned but could not be saved, so it is cleaned again next time: {path}: {ex.GetType().Name}: {ex.Message}");
        }
        // At most five reasons are listed, then "..." stands for the rest.
        say("warn", $"{name}: kept {set.Commands.Count} entries and set aside {setAside.Count} that cannot be used - " +
                    string.Join("; ", setAside.Take(5)) + (setAside.Count > 5 ? "; ..." : "") +
                    (backup is null ? "" : ". The original is in backup " + backup + "."));
        return set;
    }
}
