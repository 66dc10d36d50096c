using System.Text.Json;

namespace VoiceLink.Speech;

/// <summary>One result, unpacked: what was heard, how sure, what it became, and how loud the audio was.</summary>
public sealed record Heard(string Text, float Confidence, string CommandId, string Outcome, long Ms, bool Loose = false, double Peak = -1)
{
    /// <summary>True only when there was no speech at all. This is not judged on the words alone: the words are empty whenever nothing matched closely enough to accept, so the audio level has to be silent too.</summary>
    public bool Silent => Text.Length == 0 && HoldAudio.IsSilent(Peak);
}
