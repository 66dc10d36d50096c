namespace ZensaVio.Sim;

/// <summary>
/// Whether the player's plane is on the world, as a reading the glass can
/// trust: it shows at once when the sim reports it, and leaves only after the
/// sim has reported it gone for <see cref="LeaveAfterMs"/> of wall time.
/// </summary>
public sealed class AircraftPresence
{
    // Wall time, not sim time, that the aircraft must be out before the glass drops it.
    public const long LeaveAfterMs = 3000;

    /// <summary>
    /// Wall time at which Raw fell; read only while Raw is false and Shown is true.
    /// </summary>
    long _outSinceMs;

    /// <summary>The sim's own reading as it was last reported.</summary>
    public bool Raw { get; private set; }
    /// <summary>What the glass is told — true until the aircraft has been gone for real.</summary>
    public bool Shown { get; private set; }

    /// <summary>How long the aircraft has been out behind the showing, in wall ms,
    /// or 0 while it is in or already hidden.</summary>
    public long OutForMs(long nowMs) => !Raw && Shown ? nowMs - _outSinceMs : 0;

    /// <summary>Feeds the raw reading. Only the RISE acts at once.</summary>
    public bool? Set(bool inAircraft, long nowMs)
    {
        // Only a true-to-false change restarts the out timer, so repeated false readings don't
        // push the hide back.
        var prev = Raw;
        Raw = inAircraft;
        if (inAircraft)
        {
            // Returns non-null only when Shown changes, so a caller can act on edges alone.
            if (Shown) return null;
            Shown = true;
            return true;
        }
        if (prev) _outSinceMs = nowMs;
        return null;
    }

    /// <summary>Called from the housekeeping tick. The FALL is time-based here.</summary>
    public bool? Tick(long nowMs)
    {
        // The aircraft hides once it has been continuously out for 3000 ms, e.g. out at 10,000 and
        // hidden on the first tick at or after 13,000.
        if (!Shown || Raw || nowMs - _outSinceMs < LeaveAfterMs) return null;
        Shown = false;
        return false;
    }

    /// <summary>The sim went away on any path — the instrument leaves at once.</summary>
    public bool? Drop()
    {
        Raw = false;
        if (!Shown) return null;
        Shown = false;
        return false;
    }
}
