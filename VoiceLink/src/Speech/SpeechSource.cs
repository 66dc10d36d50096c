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
    // The App's names: the same kinds under the names its switches use, and its own.
    Commands = ReadBack,
    Answers = Answer,
    Delivery = WingLink,
    Routines = Routine,
    CalloutZensaVio = Callout,
    ScoreZensaVio = Landing,
    Widget,
    App,
}
