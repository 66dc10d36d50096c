namespace ZensaVio.Sim;

/// <summary>
/// Turns one flow's OnGround bit into lift and landing events, and airborne
/// times. A landing needs the aircraft off the ground for MinAirborneMs, and
/// MinBetweenLandingsMs past the last landing. A lift within
/// BounceLiftWithinMs of a landing counts as a bounce, and a landing less
/// than TouchAndGoMs after such a lift does not count.
///
/// Reset forgets the ground state but not the last landing.
/// </summary>
public sealed class TouchdownWatch
{
    public const long MinAirborneMs = 15000;
    public const long MinBetweenLandingsMs = 10000;
    public const long BounceLiftWithinMs = 12000;
    public const long TouchAndGoMs = 60000;

    // The asker paces its own askings; the watch only says when one is due.
    public const long AskAircraftAgainMs = 60000;

    public static bool AskAircraftAgain(long lastAskMs, long nowMs) =>
        nowMs - lastAskMs >= AskAircraftAgainMs;

    private bool? _onGround;
    private bool _leftAirborne;
    private long _airborneSinceMs;
    /// <summary>
    /// Half of MinValue keeps nowMs minus this from overflowing, so the first landing always passes
    /// the spacing and bounce checks.
    /// </summary>
    private long _lastLandingMs = long.MinValue / 2;
    private bool _liftWasBounce;

    public long LastAirborneMs { get; private set; }

    /// <summary>
    /// Whether the aircraft is on the ground, or null before the first
    /// reading.
    /// </summary>
    public bool? OnGround => _onGround;

    public void Reset() { _onGround = null; _leftAirborne = false; }

    /// <summary>
    /// The drive dropped the aircraft: forgets the ground state like Reset,
    /// but remembers whether the aircraft was airborne, so the airborne
    /// clock is not restarted by the next reading.
    /// </summary>
    public void LeftAircraft()
    {
        if (_onGround is null)
            return;
        // Only a known airborne state is carried over; unknown state leaves the flag as it was.
        _leftAirborne = _onGround == false;
        _onGround = null;
    }

    /// <summary>
    /// Returns whether the value changed, whether that change was a lift off
    /// the ground, and whether it was a landing (past all three filters).
    /// </summary>
    public (bool Changed, bool Left, bool Landed) Ground(bool onGround, long nowMs)
    {
        bool? previous = _onGround;
        _onGround = onGround;
        if (previous is null)
        {
            // First reading airborne starts the airborne clock, unless the
            // aircraft was airborne when it was left.
            if (!onGround && !_leftAirborne)
                _airborneSinceMs = nowMs;
            // The carried-over state is used once, by the first reading after the aircraft was
            // left.
            _leftAirborne = false;
            return (true, false, false);
        }
        if (previous == onGround)
            return (false, false, false);
        // A lift right after a landing is remembered as a bounce.
        if (!onGround)
        {
            _airborneSinceMs = nowMs;
            // For example, a landing at 100000 and a lift at 108000 is a bounce, while a lift at
            // 113000 is not.
            _liftWasBounce = nowMs - _lastLandingMs <= BounceLiftWithinMs;
            return (true, true, false);
        }
        // Both filters report a change but no landing, and leave the last landing and airborne
        // time untouched.
        if (nowMs - _airborneSinceMs < MinAirborneMs ||
            nowMs - _lastLandingMs < MinBetweenLandingsMs)
            return (true, false, false);
        // A landing soon after a bounce lift folds into the previous one.
        if (_liftWasBounce && nowMs - _airborneSinceMs < TouchAndGoMs)
            return (true, false, false);
        _lastLandingMs = nowMs;
        // This is only updated on counted landings, so it keeps the last counted flight's time in
        // between.
        LastAirborneMs = nowMs - _airborneSinceMs;
        return (true, false, true);
    }
}
