using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using VoiceLink;
using VoiceLink.Config;
using VoiceLink.Diagnostics;
using VoiceLink.Speech;

namespace ZensaVio.App.Diagnostics;

/// <summary>
/// What the pilot sends when something is wrong. Everything in one text file: the versions,
/// the settings exactly as the app holds them, what went wrong and the log.
/// A relay URL, token, pin or join proof in the settings must never leave the machine in a report.
/// </summary>
public static class AppReport
{
    public static string Build(IReadOnlyList<(string, string)> app, Status voice, Rejections review,
        string? dir = null, (DateTime From, DateTime To)? window = null)
    {
        dir ??= Settings.Dir;
        var b = new StringBuilder();
        b.AppendLine("ZENSAVIO report"); b.AppendLine("================");
        b.AppendLine($"written      {DateTime.Now:yyyy-MM-dd HH:mm}");
        b.AppendLine($"version      {voice.Version}");
        b.AppendLine($"windows      {Environment.OSVersion.Version}");
        b.AppendLine($".net         {Environment.Version}");
        foreach (var (field, value) in app) b.AppendLine($"{field,-12} {value}");
        // The window is printed in the report so a reader knows why the errors and log below may
        // be partial.
        if (window is not null) b.AppendLine($"log window   {window.Value.From:yyyy-MM-dd HH:mm} to {window.Value.To:yyyy-MM-dd HH:mm} (when the pilot said it happened)");

        ReportBuilder.Head(b, "Errors in full");
        string ce = Path.Combine(dir, CrashLog.Name);
        if (!File.Exists(ce)) b.AppendLine("none");
        else if (window is not null)
        {
            // With a window, only crash blocks headed inside it are kept; n counts the blocks, so
            // zero prints a note instead of an empty section.
            string cut = LogWindow.CutCrashes(ReportBuilder.Read(ce), window.Value.From, window.Value.To, out int n);
            b.AppendLine(n > 0 ? cut.TrimEnd() : "none in the window");
        }
        else b.AppendLine(ReportBuilder.Read(ce).TrimEnd());

        ReportBuilder.Head(b, "App settings");
        b.AppendLine(ReportBuilder.Read(Path.Combine(dir, "zensavio.json")).Trim());
        ReportBuilder.Head(b, "Voice");
        ReportBuilder.AppendVoice(b, voice, review, dir);
        ReportBuilder.Head(b, "Log - app, group flight, sim link, overlay and voice");
        if (window is not null)
        {
            var all = new StringBuilder();
            // The old log is read before the current one so lines stay in time order for the cut.
            foreach (string name in new[] { Settings.OldLogName, Settings.LogName })
            {
                string path = Path.Combine(dir, name);
                if (File.Exists(path)) all.AppendLine(ReportBuilder.Read(path).TrimEnd());
            }
            // The cut runs over both logs joined; if nothing falls inside the window, the last 200
            // lines stand in so the report still carries a log.
            string cut = LogWindow.Cut(all.ToString(), window.Value.From, window.Value.To, out int n);
            if (n > 0) b.Append(cut);
            else
            {
                b.AppendLine($"No log lines between {window.Value.From:yyyy-MM-dd HH:mm} and {window.Value.To:yyyy-MM-dd HH:mm}. The last 200 lines instead:");
                b.Append(LogWindow.Tail(all.ToString(), 200));
            }
        }
        else ReportBuilder.AppendLog(b, dir);
        // Scrubbing runs last, over the whole report, so secrets in settings, crash text or log
        // lines are all covered by one pass.
        return Scrub(b.ToString());
    }

    /// <summary>Hides the relay address, token, pin and join proof, and names the built-in relays plainly.</summary>
    public static string Scrub(string text)
    {
        // Each pattern keeps the JSON key and replaces only the quoted value; a value that is not
        // a quoted string is not matched.
        text = Regex.Replace(text, @"(""relayUrl""\s*:\s*)""[^""]*""", "$1\"(set by hand)\"");
        text = Regex.Replace(text, @"(""token""\s*:\s*)""[^""]*""", "$1\"(hidden)\"");
        text = Regex.Replace(text, @"(""pin""\s*:\s*)""[^""]*""", "$1\"(hidden)\"");
        text = Regex.Replace(text, @"(""proof""\s*:\s*)""[^""]*""", "$1\"(hidden)\"");
        foreach (string old in new[] { "wss://relay.example", "ws://203.0.113.10:3300" })
            text = text.Replace(old, "the relay").Replace(new Uri(old).Host, "the relay");
        return text;
    }

    public static string SuggestedName() => $"zensavio-report-{DateTime.Now:yyyy-MM-dd-HHmm}.txt";
}

/// <summary>
/// Keeps the detail for errors, so a report has something to go on when the app closes the moment an error
/// appears. The stack trace goes to the file only, not the pilot's log, whose errors stay one line.
/// </summary>
public static class CrashLog
{
    public const string Name = "crash.log";
    public static event Action<string>? Recorded;

    public static void Record(string where, Exception? e)
    {
        try
        {
            // The lock keeps two threads recording at once from interleaving their entries in the
            // file.
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.Dir);
                string path = Path.Combine(Settings.Dir, Name);
                // Past 500,000 bytes the file is deleted rather than trimmed, so older entries are
                // lost and the new one starts a fresh file.
                if (File.Exists(path) && new FileInfo(path).Length > 500_000) File.Delete(path);
                File.AppendAllText(
                    path, $"---- {DateTime.Now:yyyy-MM-dd HH:mm:ss} {Engine.Version} {where} ----{Environment.NewLine}{e}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch
        {
            // an error in writing errors must not hide the error it was writing
        }
        // Listeners are called outside the lock and after the write, so a slow or reentrant
        // listener cannot block other writers.
        try { Recorded?.Invoke($"{where}: {e?.GetType().Name}: {e?.Message}"); }
        catch
        {
            // a failing listener must not break the caller
        }
    }

    private static readonly object Gate = new();
}

/// <summary>
/// The developer's log: the page's messages both ways and the sim's state, written through the
/// logger <see cref="Start"/> is given. Nothing is recorded before that.
/// </summary>
public static class DevLog
{
    /// <summary>Twenty megabytes.</summary>
    public const long RollBytes = 20_000_000;

    public const int MaxJson = 2000;
    private static Action<string, string>? _log;
    private static long _sim;

    /// <summary>Set while the developer's log is being written, so a failure raised by writing it is not
    /// written back into it. Per thread.</summary>
    [ThreadStatic]
    private static bool _inside;

    private static string? _gps;

    /// <summary>Takes the logger (level, text) everything here is written through.</summary>
    public static void Start(Action<string, string> log) => _log = log;

    /// <summary>A page-sent message and its answer. The log's own lines and the meters are left
    /// out, big payloads give only their size, and the rest is cut at <see cref="MaxJson"/>.</summary>
    public static void Message(bool fromPage, string type, string json)
    {
        if (_log is null || Skip.Contains(type)) return;
        string body = SizeOnly.Contains(type) ? $"({json.Length:N0} characters)"
            : json.Length > MaxJson ? json[..MaxJson] + $"... ({json.Length:N0} characters)" : json;
        Say($"dev: {(fromPage ? "page to app" : "app to page")}: {type} {body}");
    }

    private static readonly HashSet<string> Skip =
        new() { "app.log", "voice.level", "av.bars" };

    private static readonly HashSet<string> SizeOnly = new() { "sim.navaids", "dispatch.weatherLayer" };

    private static void Say(string text)
    {
        // The per-thread flag stops a failure raised while logging from logging itself again and
        // recursing.
        if (_inside) return;
        _inside = true;
        try { _log!("info", text); }
        finally { _inside = false; }
    }

    /// <summary>Sim state, at the rates the sim answers in.</summary>
    public static void Sim(double vs, double gs, double fuelLb, double windDir, double windKt,
        bool onGround, double weightLb)
    {
        if (_log is null) return;
        long n = Interlocked.Increment(ref _sim);
        Say(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"dev: sim {n}: {vs:0} fpm, {gs:0} kt over the ground, fuel {fuelLb:0} lb, wind {windDir:000}/{windKt:0} kt, {(onGround ? "on the ground" : "in the air")}, {weightLb:0} lb"));
    }

    /// <summary>The GPS's next waypoint and plan, written when either changes (the distance
    /// changes all the time).</summary>
    public static void Gps(string? next, bool plan, double distNm)
    {
        if (_log is null) return;
        string now = (next ?? "") + "|" + plan;
        if (now == _gps) return;
        _gps = now;
        Say(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"dev: gps: next {(string.IsNullOrEmpty(next) ? "none" : next)} at {distNm:0.0} nm, {(plan ? "flying a plan" : "no plan")}"));
    }

    public static void Position(double lat, double lon, double altFt, double hdg, double gs)
    {
        if (_log is null) return;
        Say(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"dev: position {lat:0.00000} {lon:0.00000}, {altFt:0} ft, heading {hdg:000}, {gs:0} kt"));
    }
}
