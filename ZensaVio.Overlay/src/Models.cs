namespace ZensaVio.Overlay;

/// <summary>
/// Pill display states; VoiceState lacks Hidden, Idle, Muted, Practice.
/// </summary>
public enum PillState
{
    Hidden,
    Idle,
    Muted,
    Listening,
    Accepted,
    Rejected,
    Blocked,
    Practice,
    // The voice engine's own words: armed and waiting, live (listening now), a phrase heard or
    // missed, a command sent, a route dialog answered or cancelled.
    Armed,
    Live,
    Heard,
    Missed,
    Sent,
    Dialog,
    Cancel
}

/// <summary>
/// Spoken command outcomes; None means no recognition result.
/// </summary>
public enum VoiceState
{
    None,
    // Nothing to show, as the bar and the App name it.
    Idle = None,
    Off = None,
    Listening,
    Accepted,
    Rejected,
    Blocked
}
