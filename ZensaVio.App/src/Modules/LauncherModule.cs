using System.IO;
using System.Text.Json;
using System.Windows;
using ZensaVio.Launcher;
using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>
/// The launcher, wired to the window. Data and starting things are <see cref="LauncherStore"/>
/// and <see cref="LaunchRun"/>.
///
/// One run at a time. Arming another profile while one is on the air says it is busy
/// rather than fighting the first run for the same cockpit.
/// </summary>
public sealed class LauncherModule : ILaunchHost
{
    private readonly Window _owner;
    private readonly Action<string, object> _post;
    private readonly Action<string, string> _log;
    private readonly SimService _sim;

    public LauncherStore Store { get; }

    private readonly object _gate = new();
    private LaunchRun? _run;
    /// <summary>
    /// Starts at 1 so the first Push after construction sends state. Updated with Interlocked
    /// because Push and MarkDirty run on different threads.
    /// </summary>
    private volatile int _dirty = 1;
    /// <summary>
    /// Read by Start when a sim step runs. Run and StartNow set it just before they start anything.
    /// </summary>
    private string _runSim = "";

    /// <summary>What Find it has offered, so adding from the list finds the same thing.</summary>
    private IReadOnlyList<FoundProgram> _found = Array.Empty<FoundProgram>();

    public LauncherModule(Window owner, string settingsDir, Action<string, object> post,
                          Action<string, string> log, SimService sim,
                          Func<string, string, StartResult> startSim, Action<string> openUrl)
    {
        _owner = owner; _post = post; _log = log;
        _sim = sim; _startSim = startSim; _openUrl = openUrl;
        Store = new LauncherStore(settingsDir);
        Store.Log += log;
        Store.Changed += MarkDirty;
    }

    private readonly Func<string, string, StartResult> _startSim;
    private readonly Action<string> _openUrl;

    public void Start() { Store.Load(); MarkDirty(); }

    /// <summary>The sim and websites are ZENSAVIO's own steps; every other step is a
    /// program.</summary>
    public StartResult Start(LaunchStep step)
    {
        switch (step.Kind)
        {
            case "sim":
                // The sim to start comes from the last Run or StartNow, not from the step itself.
                return _startSim(_runSim, step.Args ?? "");
            // Only an address that passes IsWebAddress is opened. Any other website step is
            // refused, not handed to Programs.
            case "website" when LauncherStore.IsWebAddress(step.Path):
                _openUrl(step.Path);
                return new(StartOutcome.Started, "");
            case "website":
                return new(StartOutcome.Declined, "not a web address");
            default:
                return Programs.Start(step);
        }
    }

    public void Handle(string name, JsonElement msg)
    {
        switch (name)
        {
            case "newProfile":
                var created = Store.NewProfile(Str(msg, "name"));
                if (created != null) _post("selected", new { id = created });
                else Notice("Profiles", "That's the most profiles ZENSAVIO keeps (20).", "warn");
                break;
            case "duplicate":
                var copy = Store.Duplicate(Str(msg, "id"));
                if (copy != null) _post("selected", new { id = copy });
                else Notice("Profiles", "That's the most profiles ZENSAVIO keeps (20).", "warn");
                break;
            case "rename":
                Store.Rename(Str(msg, "id"), Str(msg, "name"));
                break;
            case "deleteProfile":
                // A profile cannot be deleted while its run is unfinished, since the run still
                // walks that profile's steps.
                if (IsRunning(Str(msg, "id")))
                {
                    Notice("Launch", "That profile is launching. Stop it first.", "warn");
                    break;
                }
                Store.DeleteProfile(Str(msg, "id"));
                break;
            // Order, names and which steps are on, saved as one so a save in between
            // cannot leave the panel drawn from a profile that is half one thing.
            case "update":
                Store.Update(Str(msg, "id"), Order(msg), Edits(msg));
                break;
            case "findPrograms":
                FindPrograms();
                break;
            case "addFound":
                AddFound(Str(msg, "id"), Strings(msg, "paths"));
                break;
            case "chooseFile":
                ChooseFile(Str(msg, "id"), null);
                break;
            case "forgetChosen":
                if (Store.ForgetChosen(Str(msg, "path"))) FindPrograms();
                break;
            case "locate":
                ChooseFile(Str(msg, "id"), Str(msg, "step"));
                break;
            case "addWebsite":
                if (!Store.AddWebsite(Str(msg, "id"), Str(msg, "name"), Str(msg, "url")))
                    Notice("Website", "That isn't a web address ZENSAVIO can open. It needs to start https://", "warn");
                break;
            case "addSim":
                Store.AddSim(Str(msg, "id"));
                break;
            case "removeStep":
                if (Store.RemoveStep(Str(msg, "id"), Str(msg, "step")))
                    _post("removed", new { id = Str(msg, "id") });
                break;
            case "undoRemove":
                Store.UndoRemove(Str(msg, "id"));
                break;
            case "launchWith":
                Store.SetLaunchWith(Str(msg, "id"));
                break;
            case "run":
                Run(Str(msg, "id"), Str(msg, "sim"), withSim: false);
                break;
            case "stop":
                // Stop goes through the gate so it cannot race Run replacing _run. With no run it
                // does nothing.
                lock (_gate) _run?.Stop();
                break;
            case "startNow":
                StartNow(Str(msg, "id"), Str(msg, "step"), Str(msg, "sim"));
                break;
        }
    }

    public void PageReady() { MarkDirty(); Push(open: true); }

    /// <summary>The programs the pilot has chosen by hand, newest first, for the routines' own program steps.</summary>
    public IReadOnlyList<FoundProgram> Chosen() => Store.ChosenPrograms();

    /// <summary>Remembers a program chosen elsewhere, so Find it lists it at the top.</summary>
    public void Remember(string name, string path) => Store.RememberChosen(name, path);

    /// <summary>Send the state while the panel is open and something has changed.</summary>
    public void Push(bool open)
    {
        // Exchange clears the flag and reads it in one step. A change marked while the snapshot is
        // built sets it again and goes out on the next Push.
        if (!open || Interlocked.Exchange(ref _dirty, 0) == 0) return;

        var data = Store.Snapshot();
        RunSnapshot? run;
        // The run's snapshot is taken under the gate because Run may swap _run from another
        // thread.
        lock (_gate) run = _run?.Snapshot();
        _post("state", new
        {
            profiles = data.Profiles.Select(p => new
            {
                id = p.Id, name = p.Name,
                steps = p.Steps.Select(s => new
                {
                    id = s.Id, kind = s.Kind, name = s.Name, path = s.Path,
                    args = s.Args, admin = s.Admin, minimised = s.Minimised,
                    on = s.On, start = s.Start, wait = s.WaitSeconds,
                    missing = s.Kind == "program" && !LauncherStore.IsProgramPath(s.Path),
                }),
            }),
            launchWith = data.LaunchWith,
            run,
        });
    }

    /// <summary>Launch with profile, from the OS tray or another instance this one handed
    /// off to. A profile that is already running is not started again.</summary>
    public bool LaunchWithProfile(string simId)
    {
        var id = Store.Snapshot().LaunchWith;
        // An empty LaunchWith means no profile is set. That is reported as false, unlike a busy
        // run, which counts as true.
        if (id.Length == 0) return false;
        return Run(id, simId, withSim: true);
    }

    public string? LaunchWithName()
    {
        var data = Store.Snapshot();
        var p = data.Profiles.FirstOrDefault(p => p.Id == data.LaunchWith);
        return p?.Name;
    }

    private bool IsRunning(string profileId)
    {
        lock (_gate) return _run is { Finished: false } r && r.ProfileId == profileId;
    }

    public string RunningProfile
    {
        get { lock (_gate) return _run is { Finished: false } r ? r.ProfileId : ""; }
    }

    private bool Run(string profileId, string simId, bool withSim)
    {
        var profile = Store.Profile(profileId);
        if (profile is null) return false;

        lock (_gate)
        {
            // A second run is refused while the first is unfinished. It returns true because the
            // request was handled, just not started.
            if (_run is { Finished: false } busy)
            {
                Notice("Launch", $"{busy.Snapshot().ProfileName} is already launching.", "warn");
                return true;
            }

            // Launch with profile runs the sim too, at the front. A profile that has
            // the sim as a step already does it once.
            if (withSim && profile.Steps.All(s => s.Kind != "sim"))
                profile.Steps.Insert(0, new LaunchStep { Id = "sim", Kind = "sim", Name = "The sim", Start = "after" });

            _runSim = simId;
            // The run is built, hooked and stored before its task starts, so its first Changed or
            // Log is never lost.
            var run = new LaunchRun(profile, this);
            run.Changed += MarkDirty;
            run.Log += _log;
            _run = run;
            // The run goes on the thread pool so Handle returns at once. Failures inside RunAsync
            // are not observed here.
            _ = Task.Run(run.RunAsync);
        }

        // This runs outside the lock so posting to the page never happens while the gate is held.
        MarkDirty();
        _post("running", new { id = profileId });
        return true;
    }

    private void StartNow(string profileId, string stepId, string simId)
    {
        var step = Store.Profile(profileId)?.Steps.FirstOrDefault(s => s.Id == stepId);
        if (step is null) return;
        _runSim = simId;
        var r = Start(step);
        // Started and AlreadyOpen log as info because they come first in StartOutcome. Every
        // later outcome logs as a warning.
        _log(r.Outcome is <= StartOutcome.AlreadyOpen ? "info" : "warn",
             $"launcher: start now {step.Name}: {r.Outcome}");
        var (notice, tone) = r.Outcome switch
        {
            StartOutcome.Started => ($"{step.Name} started.", "good"),
            StartOutcome.AlreadyOpen => ($"{step.Name} is already open, so it was left as it is.", ""),
            StartOutcome.Missing => ($"Can't find {step.Name}. Use Find it again.", "warn"),
            StartOutcome.Declined => ($"You said no in the Windows box, so {step.Name} didn't start.", "warn"),
            _ => ($"{step.Name} didn't start{(r.Message.Length > 0 ? $": {r.Message}" : "")}.", "warn"),
        };
        Notice("Launch", notice, tone);
        MarkDirty();
    }

    /// <summary>Looking needs the file system for every programs folder, which the page
    /// thread would feel. What comes back is what the list draws.</summary>
    private void FindPrograms()
    {
        _ = Task.Run(() =>
        {
            IReadOnlyList<FoundProgram> found;
            try { found = Programs.FindInStartMenu(); }
            catch (Exception ex) { _log("warn", "launcher: could not read the Start menu: " + ex.Message); found = Array.Empty<FoundProgram>(); }

            // Both groups, chosen first and in the order they were chosen, so the one
            // that was just picked is the one still on screen.
            var chosen = Store.ChosenPrograms();
            // Found entries with the same path as a chosen one are dropped, ignoring case, so each
            // program is listed once.
            found = chosen.Concat(found.Where(f => !chosen.Any(c => string.Equals(c.Path, f.Path, StringComparison.OrdinalIgnoreCase)))).ToList();

            // The list the page was shown is stored under the gate so AddFound reads the same set,
            // not a newer search.
            lock (_gate) _found = found;
            _post("found", new { programs = found.Select(p => new { name = p.Name, path = p.Path, target = p.Target, folder = p.Folder }) });
        });
    }

    private void AddFound(string profileId, IReadOnlyList<string> paths)
    {
        List<(string Name, string Path)> chosen;
        lock (_gate)
        {
            // Only paths that were actually offered are added. Unknown paths from the page are
            // ignored, and duplicates in paths add nothing extra.
            chosen = _found.Where(f => paths.Contains(f.Path, StringComparer.OrdinalIgnoreCase))
                           .Select(f => (f.Name, f.Path)).ToList();
        }
        var n = Store.AddPrograms(profileId, chosen);
        if (n > 0) _log("info", $"launcher: added {n} program{(n == 1 ? "" : "s")} from the Start menu");
    }

    /// <summary>A program ZENSAVIO has to be pointed at. A shortcut's name is the one
    /// people use, but an .exe's is the file's version information.</summary>
    private void ChooseFile(string profileId, string? stepId)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = stepId is null ? "Choose a program for Launch" : "Find the program again",
            Filter = "Programs and shortcuts (*.exe;*.lnk)|*.exe;*.lnk",
            // A shortcut is what gets launched, not what it points at.
            DereferenceLinks = false,
        };
        if (dlg.ShowDialog(_owner) != true) return;

        var path = dlg.FileName;
        if (!LauncherStore.IsProgramPath(path))
        {
            Notice("Launch", "That isn't a program ZENSAVIO can start. Choose an .exe or a shortcut.", "warn");
            return;
        }

        if (stepId is null)
        {
            // Shortcuts carry no version information, so their file name is used instead.
            var description = path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                ? null
                : System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription;
            // A description that is missing, empty or over 40 characters falls back to the file
            // name, e.g. "sim.exe" becomes "sim".
            var name = description is { Length: > 0 and <= 40 } ? description : Path.GetFileNameWithoutExtension(path);
            Store.AddPrograms(profileId, new[] { (name, path) });
            // Remembered so the next Find it lists this program at the top.
            Store.RememberChosen(name, path);
        }
        else Store.Relocate(profileId, stepId, path);
    }

    private void MarkDirty() => Interlocked.Exchange(ref _dirty, 1);

    private void Notice(string title, string text, string tone)
        => _post("notice", new { title, text, tone });

    private static string Str(JsonElement m, string n)
        => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static List<string> Strings(JsonElement m, string n)
        => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : [];

    /// <summary>The order the panel drew, or null when it sent none. null keeps the
    /// saved order, which means an older window rather than an empty one.</summary>
    private static List<string>? Order(JsonElement m)
        => m.TryGetProperty("order", out var v) && v.ValueKind == JsonValueKind.Array ? Strings(m, "order") : null;

    private static IEnumerable<StepEdit> Edits(JsonElement m)
    {
        // With no steps array there are no edits, and Update changes only the order.
        if (!m.TryGetProperty("steps", out var v) || v.ValueKind != JsonValueKind.Array) yield break;
        foreach (var s in v.EnumerateArray())
        {
            // A non-object entry is skipped without stopping the rest of the edits.
            if (s.ValueKind != JsonValueKind.Object) continue;
            yield return new StepEdit(
                Id: Opt(s, "id") ?? "",
                Name: Opt(s, "name"),
                On: OptBool(s, "on"),
                Start: Opt(s, "start"),
                WaitSeconds: OptInt(s, "waitSeconds"),
                Admin: OptBool(s, "admin"),
                Args: Opt(s, "args"),
                Minimised: OptBool(s, "minimised"));
        }
    }

    private static string? Opt(JsonElement s, string n)
        => s.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool? OptBool(JsonElement s, string n)
        => s.TryGetProperty(n, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    private static int? OptInt(JsonElement s, string n)
        => s.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
}
