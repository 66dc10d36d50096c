/*
 * The three steps a test can be in: waiting, sending, timed out.
 */
using System.Diagnostics.CodeAnalysis;
using VoiceLink.Input;

namespace VoiceLink.Input;

public enum TestStep
{
    Wait,
    Send,
    TimedOut,
}
