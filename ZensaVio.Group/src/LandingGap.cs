namespace ZensaVio.Group;

// Two landings seconds apart at the same field aren't two crossings of the
// finish line; they're a touch and go that found the ground twice. Counting
// both is how a flow turns into points by bouncing instead of flying, so a
// second landing at the same name only counts once three minutes have passed.
public static class LandingGap
{
    public const int Seconds = 180;
    public static bool Take(IDictionary<string, long> counted, string name, long nowMs)
    {
        // Only a repeat inside 180 s is refused. Each accepted landing resets the clock for that
        // name.
        if (counted.TryGetValue(name, out long last) && (nowMs - last) < Seconds * 1000L) return false;
        counted[name] = nowMs;
        return true;
    }
}
