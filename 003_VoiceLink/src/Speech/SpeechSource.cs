using System.Diagnostics.CodeAnalysis;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using VoiceLink.Config;
using VoiceLink.Input;

namespace VoiceLink.Speech;

/// Why something is being said.
public enum SpeechSource
{
    ReadBack,
    Answer,
    Callout,
    Landing,
    WingLink,
    Routine,
    Pause,
    Test,
}
