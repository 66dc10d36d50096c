using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZensaVio.App.Config;
using ZensaVio.App.Diagnostics;
using VoiceLink.Config;
using VoiceLink.Input;

namespace ZensaVio.App;

/// <summary>
/// The ZENSAVIO process: the tray shell, the sim bridges, and the flying-link overlay.
/// Only one of these runs at a time. A second start hands off and exits; <c>--minimised</c>
/// is how it is started at login.
/// </summary>
public partial class App : Application
{
    /// <summary>The mutex that makes this process the one for the pilot.</summary>
    private const string InstanceName = @"Local\ZensaVio.SingleInstance";

    /// <summary>The event a started copy sets to bring the running one forward.</summary>
    private const string ShowSignal = @"Local\ZensaVio.Show";

    /// <summary>The event the installer sets to ask the running copy to close.</summary>
    public const string QuitSignal = @"Local\ZensaVio.Quit";

    /// <summary>The name the other program's process uses, to refuse it a place here too.</summary>
    private const string SiblingInstanceName = @"Local\ZensaVio.SingleInstance";

    /// <summary>What that other program listens on, for a click that asked for this one.</summary>
    private const string SiblingShowSignal = @"Local\ZensaVio.Show";

    /// <summary>The same for it: close yourself now, because an update is about to change your files.</summary>
    private const string SiblingQuitSignal = @"Local\ZensaVio.Quit";

    /// <summary>The single-instance mutex this copy holds.</summary>
    private Mutex _only;

    /// <summary>The other program's mutex, once this copy has taken it.</summary>
    private static Mutex _sibling;

    /// <summary>Asked for here, when a copy appears and the other still has the mutex.</summary>
    public static event Action SwitchRequested;

    /// <summary>
    /// Give back what this process holds before it stops running.
    /// </summary>
    /// <remarks>
    /// Releasing the other program's mutex here lets it take the mutex as soon as this
    /// copy is done with it.
    /// </remarks>
    public static void ReleaseLocks()
    {
        try { _sibling?.ReleaseMutex(); } catch (ApplicationException) { } // not ours to give back
        _sibling?.Dispose();
        _sibling = null;
    }

    /// <summary>A copy was started while this one was already running and has asked it to come forward.</summary>
    public static event Action ShowRequested;

    /// <summary>The installer asked this copy to close before it replaces the files.</summary>
    public static event Action CloseForUpdate;

    /// <summary>
    /// True when ZENSAVIO started itself at login rather than being asked for.
    /// </summary>
    /// <remarks>
    /// Read once, before the window exists: the shell reads it when the window is shown,
    /// and that comes after <see cref="Application.MainWindow"/> is set.
    /// </remarks>
    public static bool StartMinimised { get; private set; }

    /// <summary>An invitation the command line carried, for a copy that opened a link while the running one was up.</summary>
    public static string StartInvite { get; private set; }

    /// <summary>Asked for when an invitation reaches the running copy.</summary>
    public static event Action<string> InviteRequested;

    /// <summary>
    /// The invitation on a command line or in a <c>zensavio://join/</c> address.
    /// </summary>
    /// <remarks>
    /// Exactly three letters or digits, and one that arrived in any other shape arrives
    /// as nothing at all.
    /// </remarks>
    public static string InviteCode(IEnumerable<string> args)
    {
        foreach (var a in args)
        {
            // The scheme may be followed by any number of slashes. The code must be exactly three
            // letters or digits, optionally with one trailing slash, so "join/ABCD" does not
            // match.
            var m = Regex.Match(a ?? "", @"^zensavio:/*join/([A-Za-z0-9]{3})/?$", RegexOptions.IgnoreCase);
            // The first argument that matches wins, and the code is returned in uppercase whatever
            // case it arrived in.
            if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
        }

        return null;
    }

    /// <summary>Where an address in the browser leaves its invitation for the running copy.</summary>
    private static string InviteFile => Path.Combine(VoiceLink.Config.Settings.Dir, "invite.txt");

    /// <summary>When the last invitation taken was left, so each one is taken once only.</summary>
    /// <remarks>
    /// A click on the icon that asks the copy already up to step forward carries no
    /// address of its own, so it reads the one that was left for it. The thirty seconds
    /// keep yesterday's from standing in for this one.
    /// </remarks>
    private static long _inviteSeen;

    /// <summary>The invitation the browser left, if the one being asked to come forward is it.</summary>
    private static string TakeInvite()
    {
        try
        {
            if (!File.Exists(InviteFile)) return null;
            var bits = File.ReadAllText(InviteFile).Trim().Split('|');
            // The file must hold "ticks|code". A stamp no later than the last one taken is
            // skipped, so one file is never handed over twice.
            if (bits.Length != 2 || !long.TryParse(bits[0], out var left) || left <= _inviteSeen) return null;
            // The stamp is marked as seen before the age check, so a stale invitation is also
            // consumed and not looked at again.
            _inviteSeen = left;
            // This accepts invitations up to 30 seconds old in either direction, so a clock a
            // little ahead still passes.
            if (Math.Abs((DateTime.UtcNow - new DateTime(left, DateTimeKind.Utc)).TotalSeconds) > 30) return null;
            // The stored code goes back through InviteCode, so a file holding anything other than
            // three letters or digits gives null.
            return InviteCode(new[] { "zensavio://join/" + bits[1] });
        }
        catch (Exception e)
        {
            // A bad file is no invitation. What went wrong goes on the record.
            Trace.TraceWarning($"app: invite link not read: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>What went wrong putting back a backup from another computer, or null when nothing did.</summary>
    public static string RestoreProblem { get; private set; }

    /// <summary>What bringing earlier settings and a backup across had to say, for the window to show.</summary>
    public static IReadOnlyList<string> MigrationNotes { get; private set; } = Array.Empty<string>();

    /// <summary>What the run-at-login key ended up saying, after attaching to one already there.</summary>
    public static string RunKeyNote { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // This is set before anything reads Settings.Dir, which the invite file and the restore
        // both use.
        Settings.AppName = nameof(ZensaVio);
        base.OnStartup(e);
        StartMinimised = e.Args.Any(a => a.Equals("--minimised", StringComparison.OrdinalIgnoreCase));
        StartInvite = InviteCode(e.Args);

        // The mutex is created with initial ownership. Only the copy that created it gets first ==
        // true; every later copy takes the branch below.
        _only = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            // Ask the running copy to come forward. It is the one that holds the
            // microphone and the flying link; a second process could not take either.
            //
            // An invitation is left in a file first, for the running copy to pick up
            // when it comes forward.
            try
            {
                // The file is written before the show signal is set, so the running copy finds it
                // when it reacts to that signal.
                if (StartInvite is { } code)
                {
                    Directory.CreateDirectory(Settings.Dir);
                    File.WriteAllText(InviteFile, DateTime.UtcNow.Ticks + "|" + code);
                }

                if (EventWaitHandle.TryOpenExisting(ShowSignal, out var signal))
                {
                    signal.Set();
                    signal.Dispose();
                }
            }
            catch { }
            // Clearing StartupUri stops MainWindow.xaml from opening in a copy that is shutting
            // down.
            StartupUri = null;
            Shutdown();
            return;
        }
        // The listeners start only in the copy that owns the mutex, so there is never more than
        // one listener per signal.
        ListenForShowRequests();
        ListenForQuitRequests();

        // Settle an invitation that arrived with the command line: a running copy that
        // was asked to come forward must not go and repeat it afterwards.
        if (StartInvite is not null) _inviteSeen = DateTime.UtcNow.Ticks;

        // Earlier apps' settings into ZENSAVIO's own folder, once, before anything
        // reads them.
        try { MigrationNotes = Migration.RunOnce(); }
        catch (Exception ex) { MigrationNotes = new[] { $"could not bring earlier settings across: {ex.Message}" }; }

        // Put back what moving to a new computer took away, before anything reads the
        // settings, and keep whatever the result window should say.
        try
        {
            // This runs after Migration.RunOnce, so a restored backup is applied over the migrated
            // settings and not the other way round.
            var restored = MoveToNewPc.ApplyPending(Settings.Dir);
            if (restored is not null)
            {
                // A failed restore is shown as a problem and is not added to the notes, so the two
                // never show the same text.
                if (restored.Failed) RestoreProblem = restored.Text;
                else MigrationNotes = MigrationNotes.Concat(new[] { restored.Text }).ToArray();
            }
        }
        catch (Exception ex) { RestoreProblem = $"the backup could not be put back: {ex.GetType().Name}: {ex.Message}"; }

        // Check the run-at-login entry and note what it says.
        RunKeyNote = StartWithWindows.Follow();

        DispatchUnhandled();

        // A key this copy is holding must not outlive it: release everything ZENSAVIO
        // pressed when the process exits, and clear anything left pressed now.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => KeySender.ReleaseAll();
        // This runs after the crash handlers are wired, so a fault in it is recorded.
        KeySender.ReleaseAll();
    }

    /// <summary>
    /// Wait until the running copy is really gone, and settle who keeps this one.
    /// </summary>
    /// <remarks>
    /// Both ZENSAVIO and the sibling take the microphone and the flying link, so only
    /// one of them may run. NextStart asks which one keeps going.
    /// </remarks>
    private static bool TakeSiblingLock()
    {
        var siblingRunning = false;
        // If the mutex can be opened, another process holds that name. Only opening it is enough
        // to tell; it is not waited on.
        try { using (Mutex.OpenExisting(SiblingInstanceName)) siblingRunning = true; }
        catch (WaitHandleCannotBeOpenedException) { siblingRunning = false; }
        catch (UnauthorizedAccessException) { siblingRunning = true; } // it exists, ours cannot be opened

        // Whatever NextStart returns other than ThisOne means this copy gives way and takes no
        // lock.
        if (NextStart.Ask(siblingRunning, "") != NextStart.Keeps.ThisOne) return false;

        if (siblingRunning)
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(SiblingQuitSignal, out var quit))
                {
                    quit.Set();
                    quit.Dispose();
                }
            }
            catch (Exception e) { Trace.TraceWarning($"app: could not ask {"the others"} to close: {e.GetType().Name}: {e.Message}"); }
        }

        var give_up = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            // Trying to create the mutex with ownership, rather than waiting on it, avoids
            // blocking forever on a holder that never lets go.
            var held = new Mutex(true, SiblingInstanceName, out var got);
            if (got)
            {
                _sibling = held;
                return true;
            }

            held.Dispose();
            // After about 15 seconds of retries every 250 ms, which is roughly 60 tries, the pilot
            // is told and this copy does not take the lock.
            if (DateTime.UtcNow > give_up)
            {
                MessageBox.Show(" did not close. Close it from its icon by the clock, then open ZENSAVIO again.",
                                "ZENSAVIO", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            Thread.Sleep(250);
        }
    }

    private void ListenForSiblingShow()
    {
        // The event is auto-reset, so each Set wakes exactly one wait and produces one request.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, SiblingShowSignal);
        new Thread(() =>
        {
            while (true)
            {
                signal.WaitOne();
                // The wait runs on a background thread; the event is raised on the UI thread, so
                // handlers may touch the window.
                Dispatcher.BeginInvoke(() => SwitchRequested?.Invoke());
            }
        }) { IsBackground = true, Name = "zensavio-switch" }.Start();
    }

    private void ListenForShowRequests()
    {
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal);
        new Thread(() =>
        {
            while (true)
            {
                signal.WaitOne();
                Dispatcher.BeginInvoke(() =>
                {
                    ShowRequested?.Invoke();
                    // The window is brought forward before the invitation is handed over, so the
                    // invitation arrives at a visible window.
                    if (TakeInvite() is { } code) InviteRequested?.Invoke(code);
                });
            }
        }) { IsBackground = true, Name = "zensavio-show" }.Start();
    }

    /// <summary>
    /// Listens for the installer asking this copy to close before it replaces the
    /// files the copy is running from.
    /// </summary>
    private void ListenForQuitRequests()
    {
        // Creating the event under its name here means the installer's TryOpenExisting finds it
        // while this copy is running.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, QuitSignal);
        new Thread(() =>
        {
            while (true)
            {
                signal.WaitOne();
                Dispatcher.BeginInvoke(() => CloseForUpdate?.Invoke());
            }
        }) { IsBackground = true, Name = "zensavio-quit" }.Start();
    }

    private void DispatchUnhandled()
    {
        // Let go of anything the copy is holding when one of these fires: a process
        // that stops on an exception stops handling the failure but keeps the key
        // it pressed, and there is nothing after the exit to release it.
        DispatcherUnhandledException += (_, args) =>
        {
            // Keys are released first, before logging or a modal box, because either of those
            // could take a long time or fail.
            KeySender.ReleaseAll();
            CrashLog.Record("window", args.Exception);
            MessageBox.Show(
                args.Exception.Message + "\n\nThis has been written to the log. To send it in:" +
                " Settings, Log, Save report.",
                "ZENSAVIO", MessageBoxButton.OK, MessageBoxImage.Error);
            // The exception is marked handled, so the process keeps running after the message.
            args.Handled = true;
        };

        // A thread that is not the UI thread ends on an exception and says nothing.
        // This is what writes it down. There is nowhere left to show it, so this does
        // not try; it still lets go of the keys.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            KeySender.ReleaseAll();
            if (args.ExceptionObject is Exception e)
                CrashLog.Record(args.IsTerminating ? "background, closing" : "background", e);
        };

        // A task whose fault nobody observed is written down here.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            CrashLog.Record("task", args.Exception);
            // The fault is marked observed so it is not raised again.
            args.SetObserved();
        };

        // The tray is driven from Windows Forms, whose exceptions WPF's handler does
        // not see. Without this the key is left pressed and nothing is shown to the
        // pilot.
        System.Windows.Forms.Application.ThreadException += (_, args) =>
        {
            KeySender.ReleaseAll();
            CrashLog.Record("tray", args.Exception);
            MessageBox.Show(
                args.Exception.Message + "\n\nThis has been written to the log. To send it in:" +
                " Settings, Log, Save report.",
                "ZENSAVIO", MessageBoxButton.OK, MessageBoxImage.Error);
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        KeySender.ReleaseAll();
        // The mutex is disposed without a ReleaseMutex call; closing the handle as the process
        // ends is what lets a later start become the first copy.
        _only?.Dispose();
        base.OnExit(e);
    }
}
