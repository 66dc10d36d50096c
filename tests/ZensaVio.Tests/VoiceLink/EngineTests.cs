/*
 * Each test gets a settings folder of its own from VoiceFolder. The first test saves settings and
 * one rejection, reads an Engine's log and status, and then builds the Voice and Log sections of
 * the report with ReportBuilder from a hand-made Status and the files in that folder. The second
 * test lowers the static roll-over size, so that starting an Engine moves an older log aside, and
 * checks that the report reads the old part first.
 */
using System.Text;
using VoiceLink;
using VoiceLink.Config;
using VoiceLink.Diagnostics;
using VoiceLink.Speech;

namespace ZensaVio.Tests.VoiceLink;

/// <summary>What the engine tells the App: its status, its log, and the voice part of the report.
/// Starting it needs a Windows microphone.</summary>
[Collection("VoiceLink folder")]
public class EngineTests : VoiceFolder
{
    [Fact]
    public void The_engine_reports_its_status_and_log_and_the_report_carries_both()
    {
        // 0x70 is the Windows code for F1, so the saved key is ctrl+f1 in toggle mode; the report
        // must show it that way.
        new Settings { Mic = "Headset", Mode = "toggle", Ptt = new PttKey { Vk = 0x70, Mods = ["ctrl"] } }.Save();
        var review = new Rejections();
        // SaveIfDirty writes the record, so Rejections.Load reads it back for the report, where it
        // appears lower-cased as 1x "hangar doors". The snapshot's Review count is also 1.
        review.Add("Hangar Doors", "msfs2020");
        review.SaveIfDirty();

        using (var engine = new Engine())
        {
            var logged = new List<LogLine>();
            engine.Logged += logged.Add;
            // Say raises Logged at once, and the same line is kept in engine.Log. It also reaches
            // the log file that AppendLog reads later.
            engine.Say("warn", "voice is ready but has nothing to listen for");
            Assert.Equal(("warn", "voice is ready but has nothing to listen for"), (logged[0].Level, logged[0].Text));
            Assert.Equal(logged, engine.Log);

            var status = engine.Snapshot();
            // This engine is never started. Its snapshot shows hold and no key even though toggle
            // and ctrl+f1 were saved; the saved values reach the report through Settings.Load
            // below.
            Assert.Equal((false, false, "", false, "hold"), (status.Armed, status.Listening, status.Ptt, status.MicOk, status.Mode));
            // No profiles.json is written, so the Flight Simulator 2020 profile is current and
            // both msfs2020 and msfs2024 voices are listed.
            Assert.Equal(("Flight Simulator 2020", "msfs2020", 1, 0), (status.Profile, status.ProfileId, status.Review, status.Phrases));
            Assert.Empty(status.Latched);
            Assert.Equal(["msfs2020", "msfs2024"], engine.Voices.Select(v => v.Id));
        }

        var s = Settings.Load();
        var status2 = new Status(true, false, s.Mic, true, s.PttSummary, s.Mode, "FlightSimulator.exe", true, 12, "vosk-model-small",
            ["ctrl"], "Flight Simulator 2020", "msfs2020", 1, "1.2.3");
        var b = new StringBuilder();
        // Head writes a blank line, the title and a row of dashes as long as the title: five for
        // "Voice".
        ReportBuilder.Head(b, "Voice");
        ReportBuilder.AppendVoice(b, status2, Rejections.Load(), Dir);
        ReportBuilder.Head(b, "Log");
        ReportBuilder.AppendLog(b, Dir);
        var report = b.ToString();

        Assert.StartsWith(Environment.NewLine + "Voice" + Environment.NewLine + "-----" + Environment.NewLine, report);
        Assert.Contains("push-to-talk ctrl+f1 (toggle)", report);
        Assert.Contains("held down    ctrl", report);
        Assert.Contains("  1x \"hangar doors\"", report);
        Assert.Contains("\"mic\": \"Headset\"", report);
        Assert.Contains("(no profiles.json)", report);
        // A log line is the level, two spaces, then the text.
        Assert.Contains("warn  voice is ready but has nothing to listen for", report);
    }

    [Fact]
    public void A_log_grown_past_its_limit_is_rolled_over_and_the_report_reads_both_parts()
    {
        // LogRollBytes is static, so the finally block restores it. Otherwise later tests would
        // roll over at 10 bytes.
        var was = Settings.LogRollBytes;
        Settings.LogRollBytes = 10;
        try
        {
            // These 25 bytes are over the 10-byte limit, so the engine moves them to OldLogName
            // before it writes "listening".
            File.WriteAllText(At(Settings.LogName), "the older session's lines");
            using (var engine = new Engine()) engine.Say("info", "listening");
            var b = new StringBuilder();
            ReportBuilder.AppendLog(b, Dir);
            var log = b.ToString();
            // AppendLog reads the old part before the current one, so the older line comes first.
            Assert.True(log.IndexOf("the older session's lines") < log.IndexOf("info  listening"));
            Assert.Equal("the older session's lines", File.ReadAllText(At(Settings.OldLogName)));
        }
        finally { Settings.LogRollBytes = was; }
    }
}
