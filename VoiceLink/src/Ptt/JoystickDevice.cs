/*
 * Immutable records describing a joystick device and a single button event that refers to it.
 */
namespace VoiceLink.Ptt
{
    /// <summary>
    /// Record equality compares all six values, including the native handle.
    /// </summary>
    public sealed record JoystickDevice(
        IntPtr Handle,
        string Path,
        int Vid,
        int Pid,
        string Name,
        int Buttons);

    /// <summary>
    /// As a readonly record struct, each event is copied by value.
    /// </summary>
    public readonly record struct JoyButtonEvent(
        JoystickDevice Device,
        int Button,
        bool Down);
}
