using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using VoiceLink;
using VoiceLink.Config;
using Timer = System.Threading.Timer;

namespace ZensaVio.App.Diagnostics;

/// <summary>
/// The developer's stall watch: asks the window's thread for a heartbeat four times a second and logs it
/// when the answer comes more than a second late, with the page's last message; plus a periodic line on
/// the process's memory.
/// </summary>
public sealed class DevWatch : IDisposable
{
    private readonly Dispatcher _ui;
    private readonly Action<string, string> _say;
    private readonly Func<string> _lastPageMessage;
    private readonly Timer _timer; // off the UI thread: it has to see the UI thread stopped
    private long _askedAt, _answeredAt = Environment.TickCount64;
    private int _asking;

    /// <summary>The first private-memory reading, the baseline for growth.</summary>
    private double _firstMb = -1;

    private DateTime _nextMemory = DateTime.UtcNow.AddMinutes(1);

    /// <summary>A heartbeat this late, in milliseconds, is worth a line.</summary>
    public const int LateMs = 1000;

    /// <summary>Ticks every 250 ms on the thread pool: on the UI thread it could not see a stall, so a stall would
    /// starve it as it starves everything else.</summary>
    public DevWatch(Dispatcher ui, Action<string, string> say, Func<string> lastPageMessage)
    {
        _ui = ui;
        _say = say;
        _lastPageMessage = lastPageMessage;
        _timer = new Timer(_ => Ask(), null, 250, 250);
    }

    /// <summary>One heartbeat: only one is in the air at a time, or a stalled UI thread's queue would grow
    /// by four entries every second.</summary>
    private void Ask()
    {
        long asked = Environment.TickCount64;
        // Only the caller that flips _asking from 0 to 1 posts a heartbeat; the rest return until
        // the UI thread answers and resets it.
        if (Interlocked.CompareExchange(ref _asking, 1, 0) != 0) return;
        _askedAt = asked;
        // Send priority puts the heartbeat ahead of queued work, so the measured lateness is time
        // the thread spent busy rather than time spent queued.
        _ui.BeginInvoke(DispatcherPriority.Send, new Action(() =>
        {
            // Lateness is measured from when the heartbeat was asked to when the UI thread ran it;
            // for example 1,700 ms reads as "1.7 s".
            long late = Environment.TickCount64 - _askedAt;
            _answeredAt = Environment.TickCount64;
            Interlocked.Exchange(ref _asking, 0);
            if (late > 1000)
                _say("warn", $"dev: the window's own thread was busy for {late / 1000.0:0.0} s (the window can't move, redraw or take a click meanwhile); the page's last message before it was {_lastPageMessage()}");
        }));
    }

    /// <summary>A memory line at most every ten minutes, the first a minute after start.</summary>
    public async void Memory(PageProfiler? page)
    {
        // The next time is moved forward before the await, so a second call during the heap query
        // returns instead of writing a second line.
        if (DateTime.UtcNow < _nextMemory) return;
        _nextMemory = DateTime.UtcNow.AddMinutes(10);
        using var me = System.Diagnostics.Process.GetCurrentProcess();
        double mb = me.PrivateMemorySize64 / 1048576.0;
        // The first reading becomes the baseline, so growth is measured since that reading, not
        // since the process started.
        if (_firstMb < 0) _firstMb = mb;
        double? heap = page is null ? null : await page.HeapMb();
        // The whole process beside the page's script heap.
        string line = $"dev: memory: ZENSAVIO {mb:N0} MB private ({mb - _firstMb:+#,0;-#,0;0} MB since the first reading), the page's script heap {(heap is { } h ? $"{h:N0} MB" : "not open")}";
        // More than 300 MB of growth, or a script heap over 400 MB, is worth a warning.
        bool high = mb - _firstMb > 300 || heap > 400;
        _say(high ? "warn" : "info", line + (high ? ": MORE THAN IT SHOULD BE, something may be holding on to memory" : ""));
    }

    public void Dispose() => _timer.Dispose();
}

/// <summary>
/// Forwards what libraries and the runtime write to their own trace channels into the app's log, each kind
/// of line only up to a limit per run.
/// </summary>
public sealed class LogTraceListener : TraceListener
{
    /// <summary>How many lines of one kind are logged; after that the rest of the run is counted under one notice.</summary>
    public const int PerKind = 20;

    private readonly Action<string, string, string> _log;
    private readonly ConcurrentDictionary<string, int> _seen = new();
    public int Limit { get; init; } = PerKind;
    public LogTraceListener(Action<string, string, string> log) => _log = log;

    public override void TraceEvent(TraceEventCache? cache, string source, TraceEventType type, int id, string? message) => Put(type, message ?? "");
    public override void TraceEvent(TraceEventCache? cache, string source, TraceEventType type, int id, string? format, params object?[]? args) =>
        Put(type, args is null || args.Length == 0 || format is null ? format ?? "" : string.Format(format, args));
    /// <remarks>Pieces written without a newline are not logged; WriteLine carries whole lines.</remarks>
    public override void Write(string? message) { }
    public override void WriteLine(string? message) => Put(TraceEventType.Information, message ?? "");

    /// <summary>Which part of the app a trace line belongs to, its level and words, whether it is logged, and
    /// whether it is the first one past the limit, which gets the notice.</summary>
    public (string Tag, string Level, string Text, bool Log, bool Notice) Shape(TraceEventType type, string line)
    {
        line = line.Trim();
        int dot = line.IndexOf(": ", StringComparison.Ordinal);
        // A tag is taken only from a prefix of 1 to 12 characters with no space before ": ";
        // otherwise the line is filed under "app" with its words whole.
        string tag = dot > 0 && dot <= 12 && !line[..dot].Contains(' ') ? line[..dot] : "app";
        string words = tag != "app" && dot > 0 ? line[(dot + 2)..] : line;
        int state = words.IndexOf(": ", StringComparison.Ordinal); // the words before the next ": " name the kind
        // The kind key is the tag plus the words up to the next ": ", so lines that differ only in
        // their detail count toward the same limit.
        string key = tag + ":" + (state > 0 ? words[..state] : words);
        int seen = _seen.AddOrUpdate(key, 1, (_, c) => c + 1);
        string level = type is TraceEventType.Critical or TraceEventType.Error ? "error"
                     : type == TraceEventType.Warning ? "warn" : "info";
        // With the default limit, lines 1 to 20 of a kind are logged, line 21 gets the single
        // notice, and later lines are dropped.
        return (tag, level, words, seen <= Limit, seen == Limit + 1);
    }

    private void Put(TraceEventType type, string line)
    {
        // Empty lines are dropped before counting, so they use up no kind's allowance.
        if (line.Length == 0) return;
        try
        {
            var hit = Shape(type, line);
            if (hit.Log) _log(hit.Tag, hit.Level, hit.Text);
            else if (hit.Notice)
                _log(hit.Tag, "warn", "more of these not logged this run: " + hit.Text);
        }
        catch
        {
            // a failure inside the bridge must not become another failure for it to report
        }
    }
}

/// <summary>
/// Cuts the log and the crash file to the window the pilot named. Log lines carry only the time of day, so
/// each run's heading gives the date, and a clock that jumps back crosses midnight.
/// </summary>
public static class LogWindow
{
    private static DateTime When(string stamp) =>
        DateTime.ParseExact(stamp, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public static string Cut(string log, DateTime from, DateTime to, out int kept)
    {
        var doc = new StringBuilder();
        kept = 0;
        DateTime? block = null, clock = null;
        TimeSpan last = TimeSpan.Zero;
        string? heading = null;
        bool shown = false;
        foreach (string raw in log.Split('\n'))
        {
            string l = raw.TrimEnd('\r');
            var run = Run.Match(l);
            if (run.Success)
            {
                var epoch = When(run.Groups[1].Value);
                block = epoch.Date; last = epoch.TimeOfDay; clock = epoch; heading = l; shown = false;
                if (epoch >= from && epoch <= to) { doc.AppendLine(l); shown = true; }
                continue;
            }
            var m = Stamp.Match(l);
            if (m.Success && block is { } d)
            {
                var now = new TimeSpan(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
                // a stamp more than a minute before the previous one belongs to the next day
                if (now < last - TimeSpan.FromMinutes(1)) block = d = d.AddDays(1);
                last = now; clock = d + now;
            }
            // Lines without their own stamp take the clock of the last stamped line or heading, so
            // continuation lines follow the line they belong to.
            if (clock is { } c && c >= from && c <= to && l.Length > 0)
            {
                // A run's heading is written once, just before its first kept line, even when the
                // run started before the window.
                if (!shown && heading is not null) { doc.AppendLine(heading); shown = true; }
                doc.AppendLine(l); kept++;
            }
        }
        return doc.ToString();
    }

    /// <summary>The crash blocks whose heading falls inside the window; kept counts the blocks.</summary>
    public static string CutCrashes(string crashes, DateTime from, DateTime to, out int kept)
    {
        var doc = new StringBuilder();
        kept = 0;
        bool inside = false;
        foreach (string raw in crashes.Split('\n'))
        {
            string l = raw.TrimEnd('\r');
            var head = Block.Match(l);
            if (head.Success)
            {
                var at = When(head.Groups[1].Value);
                // Lines before the first heading are never kept, and each heading decides for
                // every line up to the next one.
                inside = at >= from && at <= to;
                if (inside) kept++;
            }
            if (inside) doc.AppendLine(l);
        }
        return doc.ToString();
    }

    public static string Tail(string log, int n)
    {
        var all = log.Replace("\r", "").TrimEnd('\n').Split('\n');
        // Fewer lines than n returns them all; carriage returns are removed first so the split
        // counts lines the same for both line endings.
        return string.Join(Environment.NewLine, all.Skip(Math.Max(0, all.Length - n))) + Environment.NewLine;
    }

    private static readonly Regex Run = new(@"^---- .* started (\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}) ----", RegexOptions.Compiled);
    private static readonly Regex Block = new(@"^---- (\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}) ", RegexOptions.Compiled);
    private static readonly Regex Stamp = new(@"^(\d{2}):(\d{2}):(\d{2})\.\d{3} ", RegexOptions.Compiled);
}

/// <summary>
/// Hands unused memory back to the OS while the window is in the tray, or after a big job.
/// </summary>
public sealed class MemoryTrim : IDisposable
{
    /// <summary>How long the window stays hidden before memory is handed back: twenty seconds.</summary>
    public const int DelayMs = 20000;
    private readonly Func<bool> _mayTrim;
    private readonly Action<string, string> _log;
    private readonly int _delayMs;
    private Timer? _timer;
    private bool _done, _waiting;
    private readonly object _gate = new();

    /// <param name="mayTrim">asked the moment the timer runs out: no while busy, and the trim then waits for FlightEnded.</param>
    public MemoryTrim(Func<bool> mayTrim, Action<string, string> log, int delayMs = DelayMs)
    { _mayTrim = mayTrim; _log = log; _delayMs = delayMs; }

    /// <summary>The window was hidden.</summary>
    public void InTray() { lock (_gate) { if (!_done) Later(); } }

    /// <summary>The window came back: the pilot needs it now.</summary>
    public void Shown()
    {
        lock (_gate) { _timer?.Dispose(); _timer = null; _done = false; _waiting = false; }
    }

    /// <summary>The fetch the pilot caused just ended: a trim the busy window turned away gets its moment now, after
    /// the pilot's work, while the window is still away.</summary>
    public void FlightEnded()
    {
        lock (_gate) { if (!_done && _waiting) Later(); }
    }

    /// <summary>What the app is doing changed (a flight began or ended): a trim the busy window turned away
    /// gets its moment again, as after <see cref="FlightEnded"/>.</summary>
    public void Check() => FlightEnded();

    /// <summary>The timer ran out: hands memory back once, unless busy, in which case it waits for FlightEnded.</summary>
    public void TrimNow()
    {
        lock (_gate)
        {
            if (_done) return;
            // A busy answer leaves _done false and marks the trim as waiting, so FlightEnded can
            // restart the delay later.
            if (!_mayTrim()) { _waiting = true; return; }
            _done = true; _waiting = false;
        }
        // Hand-back runs outside the lock so a blocking full collection does not hold up Shown or
        // InTray.
        HandBack("in the tray");
    }

    /// <summary>The process's private bytes.</summary>
    public static long Committed()
    {
        using var me = System.Diagnostics.Process.GetCurrentProcess();
        return me.PrivateMemorySize64;
    }

    /// <summary>Hands memory back after a big job.</summary>
    public void AfterBigJob(string what) => HandBack("after " + what);

    private void HandBack(string when)
    {
        try
        {
            // Measured right around the compaction.
            long before = Committed();
            // CompactOnce applies to the next blocking full collection only, and the runtime then
            // sets it back, so later collections leave the large object heap uncompacted.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            long after = Committed();
            // Growth during the collection is shown as zero handed back rather than a negative
            // figure.
            _log("info", before > 0 && after > 0
                ? $"app: {when}, handed back {Math.Max(0L, before - after) / 1048576.0:0} MB the app wasn't using ({before / 1048576.0:0} MB held, now {after / 1048576.0:0} MB)"
                : "app: " + when + ", handed back the memory the app wasn't using");
        }
        catch (Exception e) { _log("warn", "app: handing back unused memory failed: " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>Starts the one-shot delay, replacing one already running.</summary>
    private void Later()
    {
        // Disposing the old timer first keeps only one delay pending, so repeated InTray calls
        // restart the twenty seconds instead of stacking.
        _timer?.Dispose();
        _timer = new Timer(_ => TrimNow(), null, _delayMs, Timeout.Infinite);
    }

    public void Dispose()
    {
        lock (_gate) { _timer?.Dispose(); _timer = null; }
    }
}
