namespace VoiceLink.Speech;

/// <summary>
/// What a HOLD TO SPEAK press that heard nothing must not become.
///
/// The microphone can open receiving no sound at all, and speech never arrives
/// even though the key works. In its own file so tests reach it without opening
/// the microphone.
/// </summary>
public static class HoldAudio
{
    public const double SilentBelow = 0.001;
    public const int NoticeAfter = 3;

    /// <summary>True when a press heard nothing at all. Ordinary quiet speech is
    /// well above this.</summary>
    public static bool IsSilent(double peak) => peak >= 0 && peak < SilentBelow;

    /// <summary>What the HUD says for a rejected press: when the microphone heard
    /// nothing, naming that beats "didn't catch that", which reads as a
    /// misrecognition.</summary>
    public static string RejectedWords(double peak, string text, string mic)
        => text.Length == 0 && IsSilent(peak) ? $"Heard no sound from {mic}" : "didn’t catch that";

    /// <summary>The one log line for a silent press: the microphone, its peak,
    /// and what to check.</summary>
    public static string SilentLog(double peak, string mic)
        => $"heard no sound from {mic} (peak {peak:0.0000}) - rejected. Check the microphone picked in Voice commands, " +
           "whether another app (Wave Link, a chat or stream program) is holding it, " +
           "and the sim's own voice and microphone settings";

    /// <summary>The notice shown after NoticeAfter silent holds running. It lists
    /// the other inputs Windows reports, when there are any.</summary>
    public static string NoticeText(string mic, IReadOnlyList<string> inputs) =>
        $"The last {NoticeAfter} holds heard no sound at all from {mic}. " +
        "Another app (Wave Link, a chat program) or the sim may be taking it. " +
        (inputs.Count > 0 ? "Windows lists these inputs: " + string.Join(", ", inputs) + ". Pick another in Voice commands, or "
                          : "") +
        "check the sim's own microphone settings.";
}

/// <summary>The silent-hold counter, kept apart so it runs without a
/// microphone: the notice fires on the exact hold that reaches the limit, so a
/// longer run never posts twice.</summary>
public sealed class SilentStreak
{
    public int Run { get; private set; }

    /// <summary>Counts one hold; true on the one that reaches the limit.</summary>
    public bool Note(bool silent)
    {
        // Any press that heard sound resets the run, so only consecutive silent holds count.
        if (!silent) { Run = 0; return false; }
        Run++;
        // Equality fires once at 3; holds 4 and later return false until a sound resets the run.
        return Run == HoldAudio.NoticeAfter;
    }
}
