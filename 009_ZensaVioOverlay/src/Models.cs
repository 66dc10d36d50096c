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
    Practice
}

/// <summary>
/// Spoken command outcomes; None means no recognition result.
/// </summary>
public enum VoiceState
{
    None,
    Listening,
    Accepted,
    Rejected,
    Blocked
}
