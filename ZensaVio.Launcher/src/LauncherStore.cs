/*
 * Keeps the launcher's profiles (ordered steps that start the sim, programs or websites) and a
 * newest-first list of chosen aircraft programs, all in one launcher.json under the settings
 * folder. Load must run first: until it does, _data is empty and every read sees no profiles.
 * Reads take _gate and hand back deep copies made by a JSON round trip. Every edit is a lambda
 * passed to Change over the live data. Path and address checks run before anything enters the
 * lists, and Tidy repairs whatever was read from disk.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.Launcher;

/// The launcher's two saved things: profiles, and the sim's chosen-aircraft list.
public sealed partial class LauncherStore
{
    /// <summary>
    /// NewProfile and Duplicate refuse past MaxProfiles. AddPrograms, AddWebsite, AddSim and
    /// UndoRemove refuse past MaxSteps.
    /// </summary>
    public const int MaxProfiles = 20;
    public const int MaxSteps = 30;
    /// <summary>
    /// Update and Tidy clamp every wait into 1..600 seconds, so 0 becomes 1 and 900 becomes 600.
    /// </summary>
    public const int MaxWaitSeconds = 600;
    /// <summary>
    /// RememberChosen cuts the list's tail past this count, and Tidy keeps only the first MaxChosen
    /// entries.
    /// </summary>
    public const int MaxChosen = 30;

    /// The pseudo-folder the chosen list fills.
    public const string ChosenFolder = "Chosen by you";

    /// One step the user removed, waiting for an Undo. Kept only until the next removal.
    private (string ProfileId, LaunchStep Step, int Index)? _removed;

    private readonly string _path;
    /// <summary>
    /// Load, Snapshot, Profile and ChosenPrograms take this lock around every touch of _data.
    /// </summary>
    private readonly object _gate = new();
    private LauncherData _data = new();

    public LauncherStore(string settingsDir) => _path = Path.Combine(settingsDir, "launcher.json");

    /// <summary>
    /// Called with a level and a message; this code sends "warn" and "error".
    /// </summary>
    public event Action<string, string>? Log;
    public event Action? Changed;

    public string FilePath => _path;

    public void Load()
    {
        lock (_gate)
        {
            // A missing file is a normal first run, so the store starts empty and logs nothing.
            if (!File.Exists(_path))
            {
                _data = new LauncherData();
                return;
            }
            try
            {
                // A file holding JSON null deserializes to null and becomes empty data; Tidy then
                // fixes whatever did parse.
                _data = JsonSerializer.Deserialize<LauncherData>(File.ReadAllText(_path), Json) ?? new LauncherData();
                Tidy(_data);
            }
            catch (Exception ex)
            {
                // A launcher.json that will not read is set aside, not silently wiped.
                var set = _path + ".unreadable";
                // The move replaces any earlier .unreadable file, and a failed move is only
                // traced. An exception from Tidy also lands in this catch.
                try { File.Move(_path, set, overwrite: true); }
                catch (Exception moveEx) { Trace.TraceWarning($"launcher: launcher.json could not be set aside: {moveEx.GetType().Name}: {moveEx.Message}"); }
                Log?.Invoke("warn", $"launcher.json would not read ({ex.GetType().Name}); set aside as {Path.GetFileName(set)} and started empty");
                _data = new LauncherData();
            }
        }
    }

    /// A copy of everything, so a page never reads the live list mid-change.
    public LauncherData Snapshot()
    {
        // Serializing and deserializing gives a deep copy, so a caller that edits the result never
        // changes _data.
        lock (_gate) return JsonSerializer.Deserialize<LauncherData>(JsonSerializer.Serialize(_data, Json), Json)!;
    }

    public LaunchProfile? Profile(string id)
    {
        lock (_gate)
        {
            var p = _data.Profiles.FirstOrDefault(x => x.Id == id);
            // Gives null for an unknown id, otherwise a deep copy made the same way as in
            // Snapshot.
            return p == null ? null : JsonSerializer.Deserialize<LaunchProfile>(JsonSerializer.Serialize(p, Json), Json)!;
        }
    }

    public string? NewProfile(string name) => Change(d =>
    {
        // Gives null at the cap. Each new profile starts with one sim step, and a blank name falls
        // back to "My profile".
        if (d.Profiles.Count >= MaxProfiles) return null;
        var profile = new LaunchProfile
        {
            Id = NewId(),
            Name = UniqueName(d, CleanName(name, "My profile"), null),
            Steps = { SimStep() },
        };
        d.Profiles.Add(profile);
        return profile.Id;
    });

    public string? Duplicate(string id) => Change(d =>
    {
        int i = d.Profiles.FindIndex(x => x.Id == id);
        if (i < 0 || d.Profiles.Count >= MaxProfiles) return null;
        // The deep copy shares nothing with the original, and new profile and step ids keep id
        // lookups from matching the source.
        var copy = JsonSerializer.Deserialize<LaunchProfile>(JsonSerializer.Serialize(d.Profiles[i], Json), Json)!;
        copy.Id = NewId();
        foreach (var step in copy.Steps) step.Id = NewId();
        // The name is cut to 35 characters before " copy" is added, so it fits CleanName's 40. If
        // "Evening copy" is taken, UniqueName gives "Evening copy 2".
        copy.Name = UniqueName(d, CleanName((copy.Name.Length > 35 ? copy.Name.Substring(0, 35).Trim() : copy.Name), "My profile") + " copy", null);
        // The copy sits directly after its source in the list.
        d.Profiles.Insert(i + 1, copy);
        return copy.Id;
    });

    public bool Rename(string id, string name) => Change(d =>
    {
        var p = d.Profiles.FirstOrDefault(x => x.Id == id);
        if (p == null) return false;
        // A blank name keeps the old one. Passing p.Id lets a profile be renamed to a different
        // case of its own name without getting " 2".
        p.Name = UniqueName(d, CleanName(name, p.Name), p.Id);
        return true;
    });

    public bool DeleteProfile(string id) => Change(d =>
    {
        int n = d.Profiles.RemoveAll(x => x.Id == id);
        // A launch choice that pointed at the deleted profile is cleared to "", meaning none.
        if (d.LaunchWith == id) d.LaunchWith = "";
        return n > 0;
    });

    public bool SetLaunchWith(string id) => Change(d =>
    {
        // "" always passes and clears the choice; any other id must belong to an existing profile.
        if (id != "" && d.Profiles.All(x => x.Id != id)) return false;
        d.LaunchWith = id;
        return true;
    });

    /// Replaces a step's program (the file moved or was uninstalled), keeping every other setting.
    public bool Relocate(string profileId, string stepId, string path)
    {
        // The disk check runs before Change, so a bad path is refused without touching the data.
        if (!IsProgramPath(path)) return false;
        return Change(d =>
        {
            var step = d.Profiles.FirstOrDefault(x => x.Id == profileId)?.Steps.FirstOrDefault(x => x.Id == stepId);
            // Only program steps can be relocated; sim and website steps give false.
            if (step == null || step.Kind != "program") return false;
            step.Path = path;
            return true;
        });
    }

    public int AddPrograms(string profileId, IEnumerable<(string Name, string Path)> programs) => Change(d =>
    {
        var profile = d.Profiles.FirstOrDefault(x => x.Id == profileId);
        if (profile == null) return 0;
        int added = 0;
        foreach (var (name, path) in programs)
        {
            // Stops at the cap instead of failing, and the return value counts only the steps
            // added. Paths that fail IsProgramPath are skipped.
            if (profile.Steps.Count >= MaxSteps) break;
            if (!IsProgramPath(path)) continue;
            profile.Steps.Add(new LaunchStep
            {
                Id = NewId(), Kind = "program", Path = path, Name = CleanName(name, Path.GetFileNameWithoutExtension(path)),
                Start = profile.Steps.Count == 0 ? "after" : "wait", WaitSeconds = 5,
            });
            added++;
        }
        return added;
    });

    // --- the sim's chosen-aircraft list, newest first ---

    /// Remember one. No-op when the path is not a program that exists.
    public void RememberChosen(string name, string path)
    {
        if (!IsProgramPath(path)) return;
        Change(d =>
        {
            // Path matching ignores case, so choosing a listed program again moves it to the front
            // instead of adding a second entry.
            d.Chosen.RemoveAll(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
            d.Chosen.Insert(0, new ChosenProgram { Name = CleanName(name, Path.GetFileNameWithoutExtension(path)), Path = path });
            // With 31 entries, the one at index 30, the oldest, is dropped.
            if (d.Chosen.Count > MaxChosen) d.Chosen.RemoveRange(MaxChosen, d.Chosen.Count - MaxChosen);
            return true;
        });
    }

    public bool ForgetChosen(string path) => Change(d => d.Chosen.RemoveAll(c =>
        string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase)) > 0);

    /// The list as the manager sees it - file names, live paths, kept in order.
    public IReadOnlyList<FoundProgram> ChosenPrograms()
    {
        List<ChosenProgram> copy;
        // The entries are copied under the lock, and the File.Exists checks run afterwards outside
        // it. Entries whose file is gone are left out of the result but stay stored.
        lock (_gate) copy = _data.Chosen.Select(c => new ChosenProgram { Name = c.Name, Path = c.Path }).ToList();
        return copy.Where(c => IsProgramPath(c.Path)).Select(c => new FoundProgram(c.Name, c.Path, "", ChosenFolder)).ToList();
    }

    /// Adds a website to open.
    public bool AddWebsite(string profileId, string name, string url)
    {
        // A null address becomes "" and then fails IsWebAddress.
        url = (url ?? "").Trim();
        if (!IsWebAddress(url)) return false;
        return Change(d =>
        {
            var profile = d.Profiles.FirstOrDefault(x => x.Id == profileId);
            if (profile == null || profile.Steps.Count >= MaxSteps) return false;
            // IsWebAddress has already parsed the address, so the host normally names the step
            // when no name is given.
            var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "Website";
            profile.Steps.Add(new LaunchStep { Id = NewId(), Kind = "website", Path = url, Name = CleanName(name, host), Start = "after" });
            return true;
        });
    }

    public bool AddSim(string profileId) => Change(d =>
    {
        var profile = d.Profiles.FirstOrDefault(x => x.Id == profileId);
        // A profile holds at most one sim step, and it goes in first place.
        if (profile == null || profile.Steps.Any(s => s.Kind == "sim") || profile.Steps.Count >= MaxSteps) return false;
        profile.Steps.Insert(0, SimStep());            // the sim leads
        return true;
    });

    public bool RemoveStep(string profileId, string stepId) => Change(d =>
    {
        var profile = d.Profiles.FirstOrDefault(x => x.Id == profileId);
        int i = profile?.Steps.FindIndex(s => s.Id == stepId) ?? -1;
        if (profile == null || i < 0) return false;
        // Only the latest removal is kept, so removing a second step ends the Undo for the first.
        _removed = (profileId, profile.Steps[i], i);
        profile.Steps.RemoveAt(i);
        return true;
    });

    public bool UndoRemove(string profileId) => Change(d =>
    {
        // Undo works only in the profile the step came from.
        if (_removed is not (var pid, var step, var index) || pid != profileId) return false;
        var profile = d.Profiles.FirstOrDefault(x => x.Id == profileId);
        // Refused if the profile is full or the step id is already there.
        if (profile == null || profile.Steps.Count >= MaxSteps || profile.Steps.Any(s => s.Id == step.Id)) return false;
        if (step.Kind == "sim" && profile.Steps.Any(s => s.Kind == "sim")) return false;   // one is ever here
        // The saved index is clamped: a step removed at 4 from a profile that now has 2 steps goes
        // back at 2, the end.
        profile.Steps.Insert(Math.Min(index, profile.Steps.Count), step);
        _removed = null;
        return true;
    });

    /// A full save of one profile: the order, and each edited row.
    public bool Update(string profileId, IReadOnlyList<string> order, IEnumerable<StepEdit> edits) => Change(d =>
    {
        var profile = d.Profiles.FirstOrDefault(x => x.Id == profileId);
        if (profile == null) return false;

        // The new order is used only if it is exactly a permutation of the current step ids: same
        // count, no repeats, all known. Otherwise the order is ignored, but the edits below still
        // apply.
        if (order != null && order.Count == profile.Steps.Count && order.Distinct().Count() == order.Count
            && order.All(id => profile.Steps.Any(s => s.Id == id)))
            profile.Steps = order.Select(id => profile.Steps.First(s => s.Id == id)).ToList();

        foreach (var e in edits)
        {
            var step = profile.Steps.FirstOrDefault(x => x.Id == e.Id);
            if (step == null) continue;
            if (e.Name != null) step.Name = CleanName(e.Name, step.Name);
            if (e.On is { } on) step.On = on;
            // Start values outside Starts are ignored.
            if (e.Start != null && Starts.Contains(e.Start)) step.Start = e.Start;
            if (e.WaitSeconds is { } w) step.WaitSeconds = Math.Clamp(w, 1, MaxWaitSeconds);
            // Admin and Minimised apply only to program steps; Tidy keeps them false on the other
            // kinds.
            if (step.Kind == "program")
            {
                if (e.Admin is { } admin) step.Admin = admin;
                if (e.Minimised is { } mini) step.Minimised = mini;
            }
            // Arguments apply to program and sim steps; for websites they are dropped.
            if (step.Kind is "program" or "sim" && e.Args != null)
                step.Args = CleanArgs(e.Args);
        }
        return true;
    });

    // --- checks ---

    /// Is this a file we can run? A real .exe or a shortcut that still points at one.
    public static bool IsProgramPath(string path) => IsProgramShape(path) && File.Exists(path);

    /// The part of the check that needs no disk - rules about what `path` looks like.
    public static bool IsProgramShape(string? path)
    {
        // Any path over 400 characters is refused.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 400) return false;
        // Paths starting with \\ or // are refused, and so is any path containing a NUL character.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) || path.Contains('\0')) return false;   // UNC
        // Must start with a drive letter, a colon and a slash, as in C:\Games\tool.exe.
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] is not ('/' or '\\')) return false;
        if (!Path.IsPathFullyQualified(path)) return false;
        // The extension check ignores case, so .EXE and .Lnk pass.
        if (!ProgramExtensions.Contains(Path.GetExtension(path).ToLowerInvariant())) return false;

        // Each folder or file name is checked by its part before the first dot. C:\x\nul.txt\a.exe
        // fails on "NUL", and COM0 to COM9 and LPT0 to LPT9 fail too.
        foreach (var part in path[3..].Split('\\', '/'))
        {
            var bare = part.Split('.')[0].Trim().ToUpperInvariant();
            if (bare is "CON" or "PRN" or "AUX" or "NUL") return false;
            if (bare.Length == 4 && (bare.StartsWith("COM") || bare.StartsWith("LPT")) && char.IsAsciiDigit(bare[3])) return false;
        }
        return true;
    }

    /// A step's address: it has to be http or https, with a host.
    public static bool IsWebAddress(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
           && u.Host.Length > 0;

    // --- helpers ---

    private static LaunchStep SimStep() => new() { Id = NewId(), Kind = "sim", Name = "The sim", Start = "after" };

    public static readonly string[] Starts = { "after", "wait" };
    public static readonly string[] ProgramExtensions = { ".exe", ".lnk" };

    /// <summary>
    /// Twelve hex characters taken from the front of a new GUID.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// Clamp a name: real, one line, not too long; blank or unusable falls back.
    private static string CleanName(string? name, string fallback)
    {
        // Control characters, newlines and tabs included, are removed before trimming. After the
        // 40-character cut the text is trimmed again, so no trailing space is left.
        string clean = new((name ?? "").Where(c => !char.IsControl(c)).ToArray());
        clean = clean.Trim();
        if (clean.Length > 40) clean = clean[..40].Trim();
        return clean.Length > 0 ? clean : fallback;
    }

    private static string CleanArgs(string args)
    {
        string clean = new(args.Where(c => !char.IsControl(c)).ToArray());
        // Control characters are removed, then the text is trimmed and cut to 260 characters.
        return clean.Trim().Length <= 260 ? clean.Trim() : clean.Trim()[..260];
    }

    /// Two profiles cannot share a name; ` 2`, ` 3`, … picks one that is free.
    private static string UniqueName(LauncherData d, string name, string? selfId)
    {
        string baseName = name, candidate = name;
        // Names are compared ignoring case. If "Trip" and "Trip 2" both exist, the result is "Trip
        // 3"; selfId leaves the profile itself out of the check.
        for (int n = 2; d.Profiles.Any(p => p.Id != selfId && string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)); n++)
            candidate = $"{baseName} {n}";
        return candidate;
    }

    /// Whatever is on disk, the list is sane: no nulls, no duplicated or unusable entries.
    private static void Tidy(LauncherData d)
    {
        d.Profiles ??= new List<LaunchProfile>();
        d.Profiles.RemoveAll(p => p == null);
        foreach (var profile in d.Profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.Id)) profile.Id = NewId();
            profile.Name = CleanName(profile.Name, "My profile");
            profile.Steps ??= new List<LaunchStep>();
            // Steps of any kind other than program, website or sim are dropped.
            profile.Steps.RemoveAll(s => s == null || s.Kind is not ("program" or "website" or "sim"));
            foreach (var step in profile.Steps)
            {
                if (string.IsNullOrWhiteSpace(step.Id)) step.Id = NewId();
                step.Name = CleanName(step.Name, step.Kind == "sim" ? "The sim" : "Program");
                // A start of "menu" or "aircraft" becomes a 60-second wait.
                if (step.Start is "menu" or "aircraft") { step.Start = "wait"; step.WaitSeconds = 60; }
                // Any other unknown start value falls back to "after".
                if (!Starts.Contains(step.Start)) step.Start = "after";
                step.WaitSeconds = Math.Clamp(step.WaitSeconds, 1, MaxWaitSeconds);
                step.Path ??= "";
                // Website steps keep no arguments.
                step.Args = step.Kind is "program" or "sim" ? CleanArgs(step.Args ?? "") : "";
                if (step.Kind != "program") { step.Admin = false; step.Minimised = false; }
            }
        }
        // A launch choice naming no existing profile is reset to "", which also covers null.
        if (d.Profiles.All(p => p.Id != d.LaunchWith)) d.LaunchWith = "";

        // The chosen list holds only well-shaped program paths, each once.
        d.Chosen ??= new List<ChosenProgram>();
        // Only the path's shape is checked here, not the disk, so entries for files that have gone
        // survive Load; ChosenPrograms filters them out.
        d.Chosen.RemoveAll(c => c == null || !IsProgramShape(c.Path));
        foreach (var c in d.Chosen) c.Name = CleanName(c.Name, Path.GetFileNameWithoutExtension(c.Path));
        // Duplicates are matched ignoring case, and the first one, the newest, is kept.
        d.Chosen = d.Chosen.DistinctBy(c => c.Path.ToLowerInvariant()).Take(MaxChosen).ToList();
    }

    /// <summary>
    /// camelCase names and indented output are used for the file and for every copy made here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_data, Json));
            // The text is written to a .tmp file first, then moved over the real one, so a failed
            // write leaves the previous launcher.json whole. Failures are logged, not thrown.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { Log?.Invoke("error", "could not save launcher.json: " + ex.Message); }
    }
}

/// The outcome of opening one thing.
public readonly record struct StartResult(StartOutcome Outcome, string Message = "");
