using System.Text;
using VoiceLink.Config;
using VoiceLink.Speech;

namespace VoiceLink.Diagnostics;

/// <summary>The voice part of the report the pilot sends when something is wrong.</summary>
public static class ReportBuilder
{
    /// <summary>A section's title, underlined, after a blank line.</summary>
    public static void Head(StringBuilder b, string title)
    {
        b.AppendLine();
        b.AppendLine(title);
        b.AppendLine(new string('-', title.Length));
    }

    /// <summary>A file's text, read while the program may still be writing it; a line saying so
    /// when it is not there or does not read.</summary>
    public static string Read(string path)
    {
        if (!File.Exists(path)) return "(no " + Path.GetFileName(path) + ")";
        try { return SafeFile.ReadAllText(path); }
        catch (Exception ex) { return $"({Path.GetFileName(path)} could not be read: {ex.GetType().Name}: {ex.Message})"; }
    }

    /// <summary>The engine as it stands, the voice settings and profiles as saved, and the
    /// phrases waiting in Review.</summary>
    public static void AppendVoice(StringBuilder b, Status voice, Rejections review, string dir)
    {
        b.AppendLine($"listening    {(voice.Armed ? "on" : "muted")}{(voice.Listening ? ", hearing now" : "")}");
        b.AppendLine($"microphone   {voice.Mic} ({(voice.MicOk ? "open" : "not open")})");
        b.AppendLine($"push-to-talk {voice.Ptt} ({voice.Mode})");
        b.AppendLine($"in front     {voice.Foreground} ({(voice.ForegroundAllowed ? "the profile's" : "not the profile's")})");
        b.AppendLine($"profile      {voice.Profile} ({voice.ProfileId}), {voice.Phrases} phrases, model {voice.Model}");
        b.AppendLine($"held down    {(voice.Latched.Length == 0 ? "nothing" : string.Join(", ", voice.Latched))}");
        b.AppendLine($"review       {voice.Review} waiting");
        foreach (var r in review.Outstanding(voice.ProfileId).Take(20)) b.AppendLine($"  {r.Count}x \"{r.Text}\"");
        b.AppendLine("settings.json:");
        b.AppendLine(Read(Path.Combine(dir, "settings.json")).Trim());
        b.AppendLine("profiles.json:");
        b.AppendLine(Read(Path.Combine(dir, "profiles.json")).Trim());
    }

    /// <summary>The log, the rolled-over part first.</summary>
    public static void AppendLog(StringBuilder b, string dir)
    {
        var any = false;
        foreach (var name in new[] { Settings.OldLogName, Settings.LogName })
        {
            var path = Path.Combine(dir, name);
            if (!File.Exists(path)) continue;
            b.AppendLine(Read(path).TrimEnd());
            any = true;
        }
        if (!any) b.AppendLine("no log yet");
    }
}
