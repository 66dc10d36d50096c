using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZensaVio.Launcher;

/// <summary>A step as the card shows it. "waiting" is a step the go already reached that hasn't been
/// asked to start yet; "off" is one this profile says not to bother with.</summary>
public sealed record StepProgress(string Id, string Name, string Kind, string State,
                                  string Text, string At, int SecondsLeft);

public sealed record RunSnapshot(string ProfileId, string ProfileName, string StartedAt,
                                 bool Finished, bool Stopped, IReadOnlyList<StepProgress> Steps);

/// <summary>One launch: a profile, turned into an order of its own, so a Wait can take as long as
/// it takes.</summary>
public sealed class LaunchRun
{
    private readonly ILaunchHost _host;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTime> _now;
    private readonly LaunchProfile _profile;
    private readonly StepProgress[] _steps;
    private readonly DateTime _startedAt;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private bool _finished;
    private bool _stopped;

    public event Action? Changed;
    public event Action<string, string>? Log;

    public LaunchRun(LaunchProfile profile, ILaunchHost host,
                     Func<TimeSpan, CancellationToken, Task>? delay = null,
                     Func<DateTime>? now = null)
    {
        _profile = profile;
        _host    = host;
        // The delay and clock can be passed in, so tests can run countdowns without waiting in
        // real time.
        _delay   = delay ?? ((t, c) => Task.Delay(t, c));
        _now     = now   ?? (() => DateTime.Now);
        _startedAt = _now();
        // Every step gets an entry, including ones that are off, so the indexes here always match
        // profile.Steps.
        _steps = [.. profile.Steps.Select(s => new StepProgress(
            s.Id, s.Name, s.Kind,
            s.On ? "waiting" : "off",
            s.On ? WaitText(s) : "Switched off in this profile, skipped", "", 0))];
    }

    /// <summary>Asks a launch in progress to stop. Steps already started are not touched.</summary>
    public void Stop()
    {
        // The token source is disposed when a run ends, so a Stop that comes late is ignored.
        try { _stop.Cancel(); }
        catch (ObjectDisposedException) { } // fine: the run has already ended
    }

    /// <summary>Runs the steps in order. Never throws, and never leaves a step saying it is still
    /// waiting when the run is over: a step whose start can't be confirmed has to end somewhere the
    /// user can see, not stay quiet.</summary>
    public async Task RunAsync()
    {
        var token = _stop.Token;
        Log?.Invoke("info", $"launching {_profile.Name}: "
            + $"{_profile.Steps.Count(s => s.On)} of {_profile.Steps.Count} steps on");

        try
        {
            for (var i = 0; i < _profile.Steps.Count; i++)
            {
                var step = _profile.Steps[i];
                if (!step.On) continue; // a step the profile has off isn't run, and isn't waited on either

                // Checked before each step's countdown, so a Stop that comes between steps drops
                // the rest before any of them starts.
                token.ThrowIfCancellationRequested();
                // A Stop during the countdown cancels the delay, and the
                // OperationCanceledException it throws ends the whole loop.
                await WaitFor(i, step, token);

                Set(i, "starting", "Starting");
                StartResult result;
                // Start is called while no lock is held, so a host that blocks, such as one
                // showing the elevation box, does not hold up Snapshot.
                try { result = _host.Start(step); }
                catch (Exception e) { result = new StartResult(StartOutcome.Failed, e.Message); }

                // The exe there is a detached launcher, not the program, so its exit code says nothing
                // about whether the program opened.
                var at = _now().ToString("HH:mm:ss");
                switch (result.Outcome)
                {
                    case StartOutcome.Started:
                        Set(i, "started", step.Kind == "sim" ? "Started through its launcher"
                                        : step.Admin ? "Started as administrator" : "Started", 0, at);
                        break;
                    case StartOutcome.AlreadyOpen:
                        Set(i, "open", "Already open, left as it is", 0, at);
                        break;
                    case StartOutcome.Missing:
                        Set(i, "missing", "Can't find it. It may have moved or been uninstalled, so it was skipped.", 0, at);
                        break;
                    case StartOutcome.Declined:
                        Set(i, "declined", "You said no in the Windows box, so it was skipped", 0, at);
                        break;
                    default:
                        Set(i, "failed", result.Message.Length > 0 ? "Didn't start: " + result.Message : "Didn't start", 0, at);
                        break;
                }
                Log?.Invoke(result.Outcome is StartOutcome.Started or StartOutcome.AlreadyOpen ? "info" : "warn",
                    $"launcher: {step.Name}: {result.Outcome}" +
                    (result.Message.Length > 0 ? " (" + result.Message + ")" : ""));
            }
        }
        catch (OperationCanceledException)
        {
            // Steps in "starting" are left as they are, because their Start call may already have
            // gone through.
            lock (_gate)
            {
                _stopped = true;
                // Whatever hadn't been asked to start by then is dropped, rather than left as if it were
                // still about to happen. Anything already started stays.
                for (var i = 0; i < _steps.Length; i++)
                    if (_steps[i].State is "waiting" or "countdown")
                        _steps[i] = _steps[i] with { State = "stopped", Text = "Not started: launching was stopped", SecondsLeft = 0 };
            }
            Log?.Invoke("info", $"launcher: {_profile.Name} stopped; nothing that had started was closed");
        }
        finally
        {
            // Set under the gate so Finished and Snapshot never show a half-updated run.
            lock (_gate) _finished = true;
            // Once the token source is disposed, a later Stop gets ObjectDisposedException, which
            // Stop swallows.
            _stop.Dispose();
            // Raised once more after the final state, so a watcher always sees the finished or
            // stopped snapshot.
            Changed?.Invoke();
        }
    }

    public string ProfileId => _profile.Id;
    public bool Finished    { get { lock (_gate) return _finished; } }

    public RunSnapshot Snapshot()
    {
        lock (_gate)
            return new RunSnapshot(_profile.Id, _profile.Name, _startedAt.ToString("HH:mm"),
                                   _finished, _stopped, [.. _steps]);
    }

    private async Task WaitFor(int i, LaunchStep step, CancellationToken token)
    {
        if (step.Start != "wait") return;
        // A WaitSeconds of zero or less skips the countdown. For example, 3 shows "Starts in 3 s",
        // then 2, then 1, one second apart, and then the step starts.
        var left = step.WaitSeconds;
        while (left > 0)
        {
            Set(i, "countdown", $"Starts in {left} s", left);
            await _delay(TimeSpan.FromSeconds(1), token);
            left--;
        }
    }

    private static string WaitText(LaunchStep s) => s.Start == "wait"
        ? $"Starts {s.WaitSeconds} s after the step before"
        : "Starts straight after the step before";

    private void Set(int i, string state, string text, int secondsLeft = 0, string at = "")
    {
        // Records are replaced instead of changed in place, so snapshots already handed out keep
        // their values. Changed is raised outside the lock so a handler can call Snapshot.
        lock (_gate) _steps[i] = _steps[i] with { State = state, Text = text, SecondsLeft = secondsLeft, At = at };
        Changed?.Invoke();
    }
}

/// <summary>Runs a program, the way Windows runs a shortcut — including one with "run as
/// Administrator" set, which it shows to the user and waits on. Started detached and, where the
/// step asks for it, minimised. Never attaches: these are programs that must keep working after
/// this one closes, so an attached child would be killed with it.</summary>
public static class Programs
{
    /// <summary>Won't start a second copy of a program that is already open, because several of these
    /// refuse it and things quietly go wrong.</summary>
    public static StartResult Start(LaunchStep step)
    {
        // A path that is not a program counts as Missing before anything is run.
        if (!LauncherStore.IsProgramPath(step.Path)) return new StartResult(StartOutcome.Missing, "");
        if (IsOpen(step.Path))                      return new StartResult(StartOutcome.AlreadyOpen, "");

        var fromShortcut = step.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
        try
        {
            // The shortcut supplies its own icon, console colours, compatibility settings and
            // default directory, which is what launches a program the way it expects; started by
            // path instead, those go.
            var psi = new ProcessStartInfo(step.Path) { UseShellExecute = true, Arguments = step.Args };
            if (step.Admin) psi.Verb = "runas";
            if (step.Minimised) psi.WindowStyle = ProcessWindowStyle.Minimized;
            // An empty working directory lets a shortcut use its own "Start in" folder. A bare exe
            // starts in its own folder, and the root of a path gives null, which becomes "".
            psi.WorkingDirectory = fromShortcut ? "" : Path.GetDirectoryName(step.Path) ?? "";

            // The handle is disposed without waiting: the program runs detached, and an elevated
            // start may not even give a process back.
            using var process = Process.Start(psi);
            return new StartResult(StartOutcome.Started, "");
        }
        // Said No to the elevation box: a deliberate answer, to be recorded rather than retried.
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        { return new StartResult(StartOutcome.Declined, ""); }
        catch (System.ComponentModel.Win32Exception e)
            when (e.NativeErrorCode == ErrorFileNotFound || e.NativeErrorCode == ErrorPathNotFound)
        { return new StartResult(StartOutcome.Missing, ""); }
        catch (Exception e) { return new StartResult(StartOutcome.Failed, e.Message); }
    }

    /// <summary>Whether this program is already running, judged by the exe a shortcut would start.</summary>
    public static bool IsOpen(string path)
    {
        // A shortcut is judged by the exe it points at. An unreadable shortcut gives "", which
        // fails the check below and counts as not open.
        var exe = path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShellLink.Target(path) : path;
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;

        // Matches by process name only, so any running exe with the same file name counts as open,
        // wherever it lives.
        var found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
        // The Process objects are needed only for the count, so each one is disposed at once.
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    /// <summary>Shortcuts in the user's and everyone's Start menu, resolved to what they run.
    /// Recursive: apps that install more than one copy of themselves group them in subfolders,
    /// and a menu with Programs won't list a program that is sitting one folder down. That deeper
    /// search is what needs the limits below, since it follows whatever the installers put there.</summary>
    public static IReadOnlyList<FoundProgram> FindInStartMenu()
    {
        // The all-users menu is listed first, so on equal names its shortcut is the one kept. When
        // both folders resolve to the same path, they are searched only once.
        var folders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        }.Where(r => r.Length > 0 && Directory.Exists(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Windows' own programs share a folder with the real ones but aren't anyone's equipment.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var found   = new Dictionary<string, FoundProgram>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in folders)
        {
            IReadOnlyList<string> files;
            try
            {
                files = [.. Directory.EnumerateFiles(root, "*.lnk", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible    = true,
                    // Deep enough that each app in turn can have its own little group, shallow enough
                    // that nothing points the search somewhere it doesn't belong.
                    MaxRecursionDepth     = 4,
                })];
            }
            catch { continue; }

            foreach (var lnk in files)
            {
                var name = Path.GetFileNameWithoutExtension(lnk);
                // The match is by substring on the shortcut's name, so "Help" also drops a program
                // whose name only contains that word.
                if (NotPrograms.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase))) continue;

                var target = ShellLink.Target(lnk);
                if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target)) continue;
                // The backslash is added so that a folder which only begins with the Windows path,
                // such as one with an extra suffix, is not skipped.
                if (windows.Length > 0 && target.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)) continue;

                // Where the program sits inside the Start menu, for the picker to group by the way the
                // user sees it there.
                var group = Path.GetDirectoryName(Path.GetRelativePath(root, lnk)) ?? "";

                // A shortcut straight in the root gives an empty group.
                var entry = new FoundProgram(name, lnk, target, group.Length > 0 ? group : "");
                // The same program can be installed twice and listed twice; keep one, keyed by the thing
                // that actually runs, and the shorter name where the two labels differ.
                if (!found.TryGetValue(target, out var have) || name.Length < have.Name.Length) found[target] = entry;
            }
        }
        // Sorted by name for the picker, without regard to case.
        return [.. found.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)];
    }

    private static readonly string[] NotPrograms =
        ["uninstall", "readme", "read me", "help", "manual", "documentation", "website", "web site",
         "release notes", "licence", "license", "support", "changelog", "remove"];

    /// <summary>
    /// The Win32 "operation cancelled" code, given when the user says No to the elevation prompt.
    /// </summary>
    private const int ErrorCancelled       = 1223;
    private const int ErrorFileNotFound    = 2;
    private const int ErrorPathNotFound    = 3;
}

/// <summary>Reads the target of a .lnk through the Windows shell's own ShellLink, the same objects
/// Explorer uses, because a shortcut is a small binary file rather than a path.</summary>
public static class ShellLink
{
    private const uint SlgpRawPath = 4;

    public static string Target(string lnk)
    {
        object? link = null;
        try
        {
            link = new CShellLink();
            ((IPersistFile)link).Load(lnk, 0);
            var sb = new StringBuilder(1024);
            ((IShellLinkW)link).GetPath(sb, sb.Capacity, IntPtr.Zero, SlgpRawPath);
            return Environment.ExpandEnvironmentVariables(sb.ToString());
        }
        catch (Exception e)
        {
            // The caller treats a shortcut with no resolvable target as not a program, so a shortcut we
            // can't read simply isn't offered. That is the right outcome for one, but landing there
            // because of a fault is not, so say so. Logged through Trace because this class has no
            // access to the app's log.
            System.Diagnostics.Trace.TraceWarning(
                $"launcher: a shortcut could not be read: {lnk}: {e.GetType().Name}: {e.Message}");
            // An empty target fails every ".exe" check in the callers, so an unreadable shortcut
            // is never offered and is never taken to be open.
            return "";
        }
        finally { if (link != null) Marshal.FinalReleaseComObject(link); }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private sealed class CShellLink { }

    /// <summary>Only the member used here, at its vtable position after IUnknown.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        /// <summary>
        /// GetPath must stay the first member: COM calls go by vtable slot, so any method declared
        /// above it would be called in its place.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
    }

    [ComImport, Guid("0000010b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        /// <summary>
        /// GetClassID and IsDirty are declared only to hold their vtable slots, so that Load lands
        /// on its own slot; the order must match IPersist and then IPersistFile.
        /// </summary>
        void GetClassID(out Guid pClassID);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
    }
}

public sealed record FoundProgram(string Name, string Path, string Target, string Folder);
