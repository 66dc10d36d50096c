/*
 * Builds the diagnostics report from a fixed voice status and two status pairs, then checks what
 * it keeps and what it hides. Each test writes the settings file, crash log and app logs into the
 * folder that VoiceFolder's At helper points at, then calls Build, which reads them back through
 * AppReport. The first test checks that relay addresses, tokens, pins and proofs are replaced. The
 * second checks that a time window, even one that runs past midnight, trims crash entries and log
 * lines, and that the log's tail is used when nothing falls inside. The culture is forced to
 * invariant while each test runs, so dates and numbers format the same on every machine.
 */
using System.Globalization;
using VoiceLink;
using VoiceLink.Config;
using VoiceLink.Speech;
using ZensaVio.App.Config;
using ZensaVio.App.Diagnostics;
using ZensaVio.Tests.VoiceLink;

namespace ZensaVio.Tests.App.Shell;

/// <summary>The report the pilot sends: versions, settings, errors and the log in one text, with the
/// relay, tokens, pins and proofs taken out; cut to the window the pilot names when one is given.</summary>
[Collection("VoiceLink folder")]
public class ReportTests : VoiceFolder
{
    /// <summary>
    /// Kept so Dispose can put the machine's culture back; the constructor replaces it, and xUnit
    /// makes a new instance for each test.
    /// </summary>
    readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    public ReportTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Restores the culture before the base class cleans up, so later tests in the collection see
    /// the machine's own setting.
    /// </summary>
    public override void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        base.Dispose();
    }

    /// <summary>
    /// A fixed voice status; its profile names, 42 phrases and en-small model must come out
    /// together on the report's profile line.
    /// </summary>
    static readonly Status Voice = new(true, false, "USB mic", true, "ctrl+f1", "hold", "FlightSimulator2024.exe", true,
        42, "en-small", [], "Flight sim", "msfs2024", 0, "9.9.9");

    /// <summary>
    /// A null window gives the whole report, and a (from, to) pair cuts errors and log lines to it.
    /// The two name/value pairs become aligned status lines such as "sim          not running".
    /// </summary>
    static string Build((DateTime, DateTime)? window = null) =>
        AppReport.Build([("sim", "not running"), ("relay", "connected")], Voice, Rejections.Load(), null, window);

    [Fact]
    public void The_report_carries_the_settings_errors_and_log_with_the_secrets_scrubbed()
    {
        // A hand-set relay must show in the settings JSON only as "(set by hand)", while the
        // pilot's name stays readable.
        new AppSettings { RelayOverride = "ws://127.0.0.1:4000", PilotName = "Ana" }.Save();
        CrashLog.Record("window", new InvalidOperationException("the map broke"));
        // The JSON in the second line is spaced unevenly around its colons, so scrubbing has to
        // match keys however they are spaced. The addresses in the third line, one with a scheme
        // and port and one with a path, must both be replaced.
        File.WriteAllText(At(Settings.LogName), string.Join("\n",
            "---- ZensaVio 9.9.9 started 2025-01-02 10:00:00 ----",
            """10:00:01.000 info  group: joined with {"token": "t0k3n", "pin":"4321", "proof" : "pr00f"}""",
            "10:00:02.000 warn  group: could not reach ws://203.0.113.10:3300 or wss://relay.example/v2 (relay.example)"));

        string report = Build();

        Assert.StartsWith("ZENSAVIO report", report);
        Assert.Contains("version      9.9.9", report);
        Assert.Contains("sim          not running", report);
        Assert.Contains("profile      Flight sim (msfs2024), 42 phrases, model en-small", report);
        Assert.Contains("window ----", report);
        Assert.Contains("System.InvalidOperationException: the map broke", report);
        Assert.Contains("\"pilotName\": \"Ana\"", report);
        Assert.Contains("\"relayUrl\": \"(set by hand)\"", report);
        Assert.Contains("""{"token": "(hidden)", "pin":"(hidden)", "proof" : "(hidden)"}""", report);
        // Each address becomes "the relay", and a path after the host is kept, so the two stay
        // distinguishable.
        Assert.Contains("could not reach the relay or the relay/v2 (the relay)", report);
        foreach (var secret in new[] { "127.0.0.1:4000", "t0k3n", "4321", "pr00f", "203.0.113.10", "relay.example" })
            Assert.DoesNotContain(secret, report);
    }

    [Fact]
    public void A_window_keeps_only_the_errors_and_log_lines_inside_it_and_the_tail_when_none_are()
    {
        // Crash entries are dated by their header lines: the 09:00 entry falls before the window
        // and the 23:58 one inside it.
        File.WriteAllText(At(CrashLog.Name), string.Join("\n",
            "---- 2025-01-02 09:00:00 9.9.9 window ----", "System.Exception: before",
            "---- 2025-01-02 23:58:00 9.9.9 task ----", "System.Exception: inside"));
        // The older log ends hours before the window starts, so none of it may appear.
        File.WriteAllText(At(Settings.OldLogName), string.Join("\n",
            "---- ZensaVio 9.9.9 started 2025-01-02 09:00:00 ----", "09:00:01.000 info  app: early"));
        // Log lines carry only a time, so their date comes from the start header. When a time goes
        // below the one before it, the day moves on: 00:02 becomes 3 January, inside the window,
        // and 00:20 falls after its 00:05 end.
        File.WriteAllText(At(Settings.LogName), string.Join("\n",
            "---- ZensaVio 9.9.9 started 2025-01-02 23:50:00 ----",
            "23:59:00.000 info  app: before midnight", "  a line of its own",
            // The clock went back past midnight: the next day.
            "00:02:00.000 info  app: after midnight", "00:20:00.000 info  app: too late"));

        string report = Build((new DateTime(2025, 1, 2, 23, 55, 0), new DateTime(2025, 1, 3, 0, 5, 0)));

        Assert.Contains("log window   2025-01-02 23:55 to 2025-01-03 00:05", report);
        Assert.Contains("System.Exception: inside", report);
        Assert.DoesNotContain("System.Exception: before", report);
        // An indented continuation line stays with the line before it, and the start header stays
        // above the lines it dates. ReplaceLineEndings lets this check hold whatever line endings
        // the report uses.
        Assert.Contains("---- ZensaVio 9.9.9 started 2025-01-02 23:50:00 ----\n23:59:00.000 info  app: before midnight\n  a line of its own\n00:02:00.000 info  app: after midnight\n",
            report.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("early", report);
        Assert.DoesNotContain("too late", report);

        // A window two days later matches nothing. The report then says so for errors and falls
        // back to the last 200 log lines, which include the late line the first window dropped.
        string none = Build((new DateTime(2025, 1, 5, 0, 0, 0), new DateTime(2025, 1, 5, 1, 0, 0)));
        Assert.Contains("none in the window", none);
        Assert.Contains("No log lines between 2025-01-05 00:00 and 2025-01-05 01:00. The last 200 lines instead:", none);
        Assert.Contains("00:20:00.000 info  app: too late", none);
    }
}
