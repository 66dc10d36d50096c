/*
 * Small sealed helper classes each hold the values that one MainWindow callback needs, so a method
 * can be passed as a delegate or awaited with that state attached. Most of them keep a back
 * reference to the window in Owner and call its members. They share the window's _launchWatch
 * counter, its _recovering flag, and the waiter list and aircraft inputs guarded by _inputsLock.
 * Owner and the other fields must be set before any method runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ZensaVio.App.Modules;
using ZensaVio.Dispatch;
using ZensaVio.Health;
using ZensaVio.Group;
using ZensaVio.Debrief;
using ZensaVio.Hangar;
using ZensaVio.Launcher;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using VoiceLink.Speech;

namespace ZensaVio.App;

public partial class MainWindow
{
    private sealed class PageRebuild {
        internal MainWindow Owner;
        /// <summary>
        /// The page is always closed, but it is reopened only while the window is visible. The
        /// finally block clears _recovering whether the rebuild succeeds, fails or returns early.
        /// </summary>
        internal async Task RebuildAsync()
        {
            try {
                Owner.ClosePage();
                if (!Owner.IsVisible) return;
                await Owner.OpenPage();
            } catch (Exception x) {
                Owner._voice?.Say("error", "app: could not build the window's page again: " + x.Message);
            } finally {
                Owner._recovering = false;
            }
        }
    }
    private sealed class SimLaunch {
        internal MainWindow Owner;
        internal string id;
        internal void QueueLaunch()
        {
            // BeginInvoke queues Launch on the window's dispatcher thread and returns without
            // waiting for the launch.
            Owner.Dispatcher.BeginInvoke(new Action(Launch));
        }

        internal void Launch()
        {
            Owner.LaunchSim(id);
        }
    }
    private sealed class ChallengeReader {
        internal string code;
        internal ZensaVio.Group.ChallengeDef Read(JsonElement x) => ZensaVio.Group.Challenges.Read(x, code);
    }
    private sealed class LaunchWatch {
        internal int run;
        internal MainWindow Owner;
        internal string name;
        internal string source;
        internal async Task WatchAsync()
        {
            // The loop checks every 3 s, 30 times, so it gives up after 90 s. A sim found on the
            // third check is reported as running 9 s after the launch.
            for (int i = 0; i < 30; i++)
            {
                // ConfigureAwait(false) lets the loop continue off the UI thread, which is why the
                // notice goes back through Dispatcher.BeginInvoke.
                await Task.Delay(3000).ConfigureAwait(false);
                if (run != Owner._launchWatch) return;                 // another launch is being watched now
                string now = ZensaVio.Sim.SimService.RunningSimNow();
                if (!string.IsNullOrEmpty(now)) { Owner._voice.Say("info", $"app: {now} is running {(i + 1) * 3} s after the launch"); return; }
            }
            Owner._voice.Say("warn", $"app: {name} hadn't started 90 s after ZENSAVIO asked {source} to start it");
            Owner.Dispatcher.BeginInvoke(new Action(ShowNotStartedNotice));
        }

        internal void ShowNotStartedNotice()
        {
            // When the source contains "Store" in any letter case, the advice names the Xbox app
            // instead of the source.
            Owner.Post("hangar.notice", new { title = "Launch", level = "warn",
                message = $"Windows took the launch, but {name} hasn't started after 90 seconds. Try starting it from {(source.Contains("Store", StringComparison.OrdinalIgnoreCase) ? "the Xbox app" : source)}. If that won't start it either, look in Task Manager for a {name} left running in the background and end it, then try again." });
        }
    }
    private sealed class AircraftInputs {
        internal MainWindow Owner;
        internal string title;
        internal void OnInputs(IReadOnlyList<SimInputEvent> list)
        {
            // A null list leaves inputs null, so the stored aircraft inputs stay unchanged and
            // waiters receive null keys.
            Dictionary<string, ulong>? inputs = null;
            if (list is not null)
            {
                inputs = new Dictionary<string, ulong>(StringComparer.Ordinal);
                // TryAdd keeps the first hash when a name appears more than once.
                foreach (var e in list) inputs.TryAdd(e.Name, e.Hash);
            }

            List<Action<string, IReadOnlyList<string>?>> waiters;
            lock (Owner._inputsLock)
            {
                // The waiters are taken and cleared under the lock, so each one runs at most once.
                // They are called outside the lock, and a waiter that throws is reported without
                // stopping the rest.
                waiters = Owner._inputWaiters ?? new();
                Owner._inputWaiters = null;
                if (inputs is not null) Owner._aircraftInputs = (title, VoiceLink.Speech.AircraftMatch.KeyOf(inputs.Keys), inputs);
            }
            foreach (var a in waiters) try { a(title, inputs?.Keys.ToList()); }
                catch (Exception x) { Owner._voice.Say("warn", $"voice: something waiting on the aircraft's controls failed: {x.GetType().Name}: {x.Message}"); }
        }
    }
    private sealed class OtherLines {
        internal string message;
        /// <summary>
        /// Only the message is trimmed, not the line, so " x" counts as another line when the
        /// message is "x".
        /// </summary>
        internal bool IsOther(string l) => l.Length > 0 && !l.Equals(message.Trim(), StringComparison.Ordinal);
    }
    private sealed class MarkerFilter {
        internal MainWindow Owner;
        internal MarkerPlan was;
        /// <summary>
        /// TryPlace must accept every airport code in the plan. A plan with no airports passes,
        /// because All on an empty sequence is true.
        /// </summary>
        internal bool IsPlaceable(MarkerPlan p) =>
            p.Airports.All(c => Owner._hangar.Service.Index.TryPlace(c, out _, out _));
        /// <summary>
        /// Fits is checked against the airports of the previous plan held in was.
        /// </summary>
        internal bool FitsPrevious(MarkerPlan k) => k.Fits(was.Airports);
    }
}
