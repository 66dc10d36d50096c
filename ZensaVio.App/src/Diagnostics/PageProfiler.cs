using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace ZensaVio.App.Diagnostics;

/// <summary>
/// Sees what the page is itself doing when it stops beating.
/// </summary>
/// <remarks>
/// The DevTools Protocol profiler is the page looking at itself. The profile runs in turns.
/// <see cref="Summarise"/> turns a turn into words: which scripts took the time, counting a busy
/// sample's leaf (what is running) and its whole stack (what is running underneath it too).
/// A turn is stopped and restarted on a schedule (<see cref="Tick"/>) rather than allowed to
/// accumulate.
/// When the page stops beating, <see cref="Stalled"/> pauses it in the debugger to read its stack,
/// lets it go again, and says what the profile saw before it froze.
/// </remarks>
public sealed class PageProfiler
{
    private readonly CoreWebView2 _core;
    private readonly Action<string, string> _say;
    private bool _running;
    private bool _busy;
    private bool _dead;       // the protocol itself stopped answering: stop asking.
    private DateTime _startedAt;
    // The pause being waited for: the first Debugger.paused event completes it.
    private TaskCompletionSource<string> _paused;
    /// <summary>
    /// The profiler's sampling interval, in microseconds.
    /// </summary>
    public const int IntervalUs = 5_000;
    private static readonly TimeSpan Restart = TimeSpan.FromSeconds(60);

    public PageProfiler(CoreWebView2 core, Action<string, string> say)
    {
        _core = core;
        _say = say;
        // A pause is a stop, so the first one that comes is it, from whichever script runtime
        // happened to be asked.
        _core.GetDevToolsProtocolEventReceiver("Debugger.paused").DevToolsProtocolEventReceived +=
            (_, e) => OnPaused(e.ParameterObjectAsJson);
    }

    private async void OnPaused(string json)
    {
        // Read once into a local, because Stalled clears _paused. A source that is absent or
        // already completed means nobody is waiting for this pause.
        var waiting = _paused;
        if (waiting is { Task.IsCompleted: false })
        {
            waiting.TrySetResult(json);
            return;
        }
        // A pause nobody is waiting for any more. Left in place the page would stay frozen in the
        // debugger, so it is let go.
        _say("warn", "dev: the page paused after the look at it had given up: letting it go");
        try { await Call("Debugger.resume", "{}", 3000); } catch (Exception x) { Trace(x); }
    }

    /// <summary>
    /// Begins a profile. Returns immediately.
    /// </summary>
    public async void Start()
    {
        // These methods are async void and can be called again before the last one finishes. _busy
        // keeps their protocol sequences from interleaving, and a call made while busy is dropped
        // rather than queued.
        if (_running || _busy || _dead) return;
        _busy = true;
        try { await Begin(); }
        catch (Exception x) { Fail("starting the profile", x); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Keeps a profile that has been running a while from growing: stops it and begins the next
    /// one at once.
    /// </summary>
    public async void Tick()
    {
        // The profile is restarted every 60 s so it stays bounded, and so does the stop payload
        // that Summarise later parses.
        if (!_running || _busy || _dead || DateTime.UtcNow - _startedAt < Restart) return;
        _busy = true;
        try
        {
            await Call("Profiler.stop", "{}", 10000);
            await Begin();
        }
        catch (Exception x) { Fail("restarting the profile", x); }
        finally { _busy = false; }
    }

    /// <summary>Reads what the page was doing and begins the next profile in the same turn.</summary>
    public async void Report(string why, double lastMs)
    {
        if (!_running || _busy || _dead) return;
        _busy = true;
        try
        {
            var stop = await Call("Profiler.stop", "{}", 10000);
            // The profile is stopped now, whatever happens below.
            _running = false;
            _say("warn", $"dev: what the page was doing ({why}): " + Summarise(stop, lastMs));
            await Begin();
        }
        catch (Exception x) { Fail("reading the profile", x); }
        finally { _busy = false; }
    }

    /// <summary>
    /// The page has stopped beating. Pauses it to see whether its own script is the thing that is
    /// stuck, lets it go again, and says what had been running the moments before it stopped.
    /// </summary>
    public async void Stalled(double sinceBeatMs)
    {
        if (_busy || _dead) return;
        _busy = true;
        try
        {
            var found = "";
            try
            {
                // RunContinuationsAsynchronously keeps the rest of Stalled from running inline
                // inside OnPaused's TrySetResult.
                _paused = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                await Call("Debugger.pause", "{}", 3000);
                // The Call returns when the pause command is accepted. The page actually stopping
                // is the Debugger.paused event, which is waited for separately for up to 3 s.
                var winner = await Task.WhenAny(_paused.Task, Task.Delay(3000));
                found = winner == _paused.Task
                    ? "its script was in: " + Stack(_paused.Task.Result)
                    : "its script engine didn't answer a pause in 3 s, so it is stuck OUTSIDE script (layout, drawing or the GPU)";
            }
            catch (TimeoutException)
            { found = "its script engine didn't answer in 3 s, so it is stuck OUTSIDE script (layout, drawing or the GPU)"; }
            finally
            {
                // A page that was paused is let go again; a pause that comes later is let go by
                // OnPaused.
                var mine = _paused; _paused = null;
                // Only a completed source shows that the page did pause, so only then is it
                // resumed here.
                if (mine is { Task.IsCompleted: true })
                    try { await Call("Debugger.resume", "{}", 3000); }
                    catch (Exception x) { Trace(x); }
            }
            _say("warn", "dev: the page is frozen and " + found);
            if (_running)
            {
                try
                {
                    var stop = await Call("Profiler.stop", "{}", 5_000);
                    _running = false;
                    // Up to 3 s more went by waiting for the pause, so the window read is the beat
                    // gap plus 3000 ms.
                    _say("warn", "dev: what the page was doing before it froze: " + Summarise(stop, sinceBeatMs + 3000));
                    await Begin();
                }
                catch (TimeoutException)
                {
                    _say("warn", "dev: the page's profile couldn't be read while it was frozen");
                    // The profile is taken as lost, and the next Start begins a fresh one.
                    _running = false;
                }
            }
        }
        catch (Exception x) { Fail("looking at the frozen page", x); }
        finally { _busy = false; }
    }

    /// <summary>
    /// The page's own heap right now, in MB, or null when there is no answer.
    /// </summary>
    public async Task<double?> HeapMb()
    {
        if (_dead) return null;
        try
        {
            using var doc = JsonDocument.Parse(await Call("Runtime.getHeapUsage", "{}", 5_000));
            // usedSize is in bytes, and 1_048_576 bytes make one MB: 52_428_800 becomes 50.0.
            return doc.RootElement.GetProperty("usedSize").GetDouble() / 1_048_576.0;
        }
        catch (Exception x) when (x is TimeoutException or JsonException or KeyNotFoundException or
                                      InvalidOperationException or ArgumentException)
        { return null; }
    }

    private async Task Begin()
    {
        // Every new profile repeats the whole setup, so Debugger.paused events keep arriving after
        // a stop.
        await Call("Debugger.enable", "{}", 5_000);
        // Pauses are not skipped, so a Debugger.pause really stops the page.
        await Call("Debugger.setSkipAllPauses", "{\"skip\":false}", 5_000);
        await Call("Profiler.enable", "{}", 5_000);
        // The interval is in microseconds: 5000 gives one sample every 5 ms.
        await Call("Profiler.setSamplingInterval", "{\"interval\":" + IntervalUs + "}", 5_000);
        await Call("Profiler.start", "{}", 5_000);
        // This is set only after every step above succeeded. A throw leaves _running as it was.
        _running = true;
        _startedAt = DateTime.UtcNow;
    }

    /// <summary>A protocol call, with a time it is not allowed to outlast.</summary>
    private async Task<string> Call(string method, string args, int ms)
    {
        var t = _core.CallDevToolsProtocolMethodAsync(method, args);
        // On timeout the protocol call is not cancelled. It may still finish later, and its result
        // is then never read.
        if (await Task.WhenAny(t, Task.Delay(ms)) != t) throw new TimeoutException(method);
        return await t;
    }

    private void Fail(string what, Exception x)
    {
        // A timeout leaves _dead unset, so Start can try again later.
        if (x is TimeoutException)
        {
            // This is its own answer worth keeping: it IS the page being stuck, so the profiler
            // is kept for the next try.
            _say("warn", $"dev: the page's profiler gave no answer {what} ({x.Message})");
            _running = false;
            return;
        }
        // Any other failure turns off every later call, HeapMb included.
        _dead = true;
        _running = false;
        _say("warn", $"dev: the page's profiler stopped {what}: {x.GetType().Name}: {x.Message}");
    }

    private static void Trace(Exception x) =>
        System.Diagnostics.Trace.TraceWarning("dev: profiler: after a pause: " + x.GetType().Name + ": " + x.Message);

    /// <summary>
    /// The call stack of a Debugger.paused event, innermost first: function, then file and line.
    /// Frames with no name are shown as (anonymous).
    /// </summary>
    public static string Stack(string pausedJson)
    {
        using var doc = JsonDocument.Parse(pausedJson);
        var out_ = new List<string>();
        // At most 16 frames are taken, which keeps the log line bounded.
        foreach (var f in doc.RootElement.GetProperty("callFrames").EnumerateArray().Take(16))
        {
            var fn = f.TryGetProperty("functionName", out var n) && n.GetString() is { Length: > 0 } s ? s : "(anonymous)";
            // lineNumber is zero-based, so one is added. A frame with no location reports line 0.
            var line = f.TryGetProperty("location", out var loc) && loc.TryGetProperty("lineNumber", out var ln) ? ln.GetInt32() + 1 : 0;
            out_.Add(fn + " " + Where(f.TryGetProperty("url", out var u) ? u.GetString() : "", line));
        }
        // Frames are listed innermost first, for example "b chat.js:3 < a chat.js:9".
        return out_.Count == 0 ? "(no script running)" : string.Join(" < ", out_);
    }

    /// <summary>
    /// A page's CPU profile, turned into the words a log line needs. Only the last
    /// <paramref name="lastMs"/> of it is read.
    /// </summary>
    public static string Summarise(string stopJson, double lastMs)
    {
        using var doc = JsonDocument.Parse(stopJson);
        var p = doc.RootElement.GetProperty("profile");
        var fn = new Dictionary<int, string>();
        // parent is built from each node's children list. The root has no entry, which ends the
        // walk up the chain.
        var parent = new Dictionary<int, int>();
        foreach (var n in p.GetProperty("nodes").EnumerateArray())
        {
            var id = n.GetProperty("id").GetInt32();
            var cf = n.GetProperty("callFrame");
            var name = cf.GetProperty("functionName").GetString() is { Length: > 0 } s ? s : "(anonymous)";
            var url = cf.GetProperty("url").GetString() ?? "";
            var col = cf.GetProperty("lineNumber").GetInt32() + 1;     // zero-based in CDP; the source names one-based.
            fn[id] = url.Length == 0 ? name : name + " " + Where(url, col);
            if (n.TryGetProperty("children", out var kids))
                foreach (var c in kids.EnumerateArray()) parent[c.GetInt32()] = id;
        }
        var samples = p.GetProperty("samples").EnumerateArray().Select(x => x.GetInt32()).ToArray();
        var deltas = p.GetProperty("timeDeltas").EnumerateArray().Select(x => x.GetDouble()).ToArray();
        var end = p.GetProperty("endTime").GetDouble();
        // Each sample's time is startTime plus all the deltas so far. Both are in microseconds.
        var t = p.GetProperty("startTime").GetDouble();
        // lastMs is converted to microseconds: 2000 ms gives from = end - 2_000_000.
        var from = end - (lastMs * 1000);
        var running = new Dictionary<string, int>();   // a function's own samples: what it was running
        var under = new Dictionary<string, int>();     // its stack's samples: what it was waiting in
        var idle = 0;
        var busy = 0;
        // Both lengths are checked, so arrays of different sizes stop at the shorter one.
        for (var i = 0; i < samples.Length && i < deltas.Length; i++)
        {
            t += deltas[i];
            if (t < from) continue;
            var name = fn.TryGetValue(samples[i], out var f) ? f : "?";
            if (name == "(idle)") { idle++; continue; }
            busy++;
            running[name] = running.GetValueOrDefault(name) + 1;
            var seen = new HashSet<string>();          // a node can repeat up the chain; count it once.
            var cur = samples[i];
            do
            {
                var nm = fn.TryGetValue(cur, out var x) ? x : "?";
                // Synthetic nodes are left out of the stack counts. (program) and (garbage
                // collector) still count as busy and appear under Running.
                if (nm != "(root)" && nm != "(program)" && nm != "(garbage collector)" && seen.Add(nm))
                    under[nm] = under.GetValueOrDefault(nm) + 1;
            } while (parent.TryGetValue(cur, out cur));
        }
        // This also covers a profile with no samples in the window, where the idle count is 0.
        if (busy == 0) return $"nothing ran in the last {lastMs / 1000:0.0} s ({idle} idle samples)";
        string E(Dictionary<string, int> d) => string.Join(", ",
            d.OrderByDescending(x => x.Value).Take(8).Select(x => $"{x.Key} {100.0 * x.Value / busy:0}%"));
        var sb = new StringBuilder();
        // Each busy sample counts as one interval, in integer arithmetic: 400 samples * 5000 /
        // 1000 = 2,000 ms. Percentages are of busy samples, so the stack figures can add up to
        // more than 100%.
        sb.Append($"{busy * IntervalUs / 1000:N0} ms busy of the last {lastMs / 1000:0.0} s ({100.0 * busy / (busy + idle):0}% busy). ");
        sb.Append("Running itself: ").Append(E(running)).Append(". Anywhere on the stack: ").Append(E(under)).Append('.');
        return sb.ToString();
    }

    // The page's script is one index.html with script blocks, each named by a sourceURL comment.
    private static List<(int first, int last, string name)> _parts = new();

    /// <summary>
    /// Reads index.html once and remembers where each script block begins and the name its
    /// `//# sourceURL=page/NAME` comment gives it, so a position the engine names in index.html
    /// can be given back as the part's own name and line number.
    /// </summary>
    public static void ReadParts(string indexHtml)
    {
        var parts = new List<(int, int, string)>();
        var start = -1;
        var n = 0;
        foreach (var line in File.ReadLines(indexHtml))
        {
            n++;
            // A block begins only at a tag at the very start of the line. A second tag before a
            // sourceURL moves the start.
            if (line.StartsWith("<script>") || line.StartsWith("<script type=\"module\">")) start = n;
            else if (line.StartsWith("//# sourceURL=page/") && start > 0)
            {
                // first and last are the one-based line numbers of the opening tag and of the
                // sourceURL line.
                parts.Add((start, n, line["//# sourceURL=page/".Length..].Trim()));
                start = -1;
            }
        }
        // The list is replaced whole, so Where reads either the old list or the new one.
        _parts = parts;
    }

    private static string Where(string url, int line)
    {
        var u = Short(url);
        // Only index.html positions are mapped. Before ReadParts has run, the list is empty and
        // file:line is shown.
        if (u == "index.html")
            foreach (var (first, last, name) in _parts)
                if (line >= first && line < last) return $"{name}:{line - first + 1}";
        return $"{u}:{line}";
    }

    private static string Short(string url)
    {
        if (string.IsNullOrEmpty(url)) return "?";
        // The query and the fragment are dropped before the name is taken.
        var i = url.IndexOfAny(new[] { '?', '#' });
        if (i >= 0) url = url[..i];
        // "page/chat.js" becomes "chat.js". Any other URL keeps only its last path segment, with a
        // trailing slash ignored.
        return url.StartsWith("page/") ? url[5..] : Path.GetFileName(url.TrimEnd('/'));
    }
}
