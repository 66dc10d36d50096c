using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// Altitude callouts, the way a coach reads them: "One thousand", "Five hundred",
/// "Minimums", "One hundred" on the way down — each once per approach — then
/// "Sink rate" when you're low and going down fast. It's advice out loud, not more
/// things to look at.
public sealed class Callouts
{
    /// What each one says. Heights are where they're spoken.
    public static readonly (double Ft, string Line)[] Heights =
        [(1000, "One thousand"), (500, "Five hundred"), (200, "Minimums"), (100, "One hundred")];

    /// <summary>
    /// Heights already called on this approach. Emptied whenever the aircraft is on the ground or
    /// above the re-arm height, so each approach calls every height again.
    /// </summary>
    private readonly HashSet<double> _said = new();
    private double _lastAgl = double.NaN;
    private DateTime _sinkSaidAt = DateTime.MinValue;

    /// Above this (AGL) the callouts re-arm and say nothing — climbing away is not
    /// another chance at the landing.
    public const double RearmAboveFt = 1200;

    /// What, if anything, to say this tick. Back above the re-arm height or on the
    /// ground, the callouts arm again, so a second approach in the same sitting gets
    /// the full calling.
    public string? Next(SimInstruments? v, DateTime now)
    {
        // A missing reading, one more than three seconds old, or a non-finite AGL says nothing and
        // leaves the previous height and the said set untouched.
        if (v is null || now - v.At > TimeSpan.FromSeconds(3) || !double.IsFinite(v.Agl))
        {
            return null;
        }
        var agl = v.Agl; var prev = _lastAgl; _lastAgl = agl;
        // Climbing away (or on the ground): start the calling over. Nothing is said.
        if (v.OnGround || agl > RearmAboveFt)
        {
            _said.Clear();
            return null;
        }
        // A crossing needs a previous height, so the first good tick after start only records one.
        // Level flight, a climb or a descent slower than 200 fpm calls nothing.
        if (!double.IsFinite(v.Vs) || v.Vs > -200 || !double.IsFinite(prev))
        {
            return null;
        }
        // Lowest first, so when one tick crosses several heights (prev 1100, agl 150) the call is
        // "Minimums" and 1000 and 500 are marked said.
        foreach (var (ft, line) in Heights.OrderBy(h => h.Ft))
        {
            // Crossed it going down: say it (once) — and count the higher ones as
            // said too, so a fast descent gets the latest callout it earned, not every
            // one back to back.
            if (prev > ft && agl <= ft && _said.Add(ft))
            {
                foreach (var (higher, _) in Heights.Where(h => h.Ft > ft))
                {
                    _said.Add(higher);
                }
                return line;
            }
        }
        // Between 50 and 1000 ft AGL and down faster than 1000 fpm, repeated at most every five
        // seconds. It is never said in the same tick as a height callout.
        if (agl <= 1000 && agl >= 50 && v.Vs < -1000 && now - _sinkSaidAt > TimeSpan.FromSeconds(5))
        {
            _sinkSaidAt = now;
            return "Sink rate";
        }
        return null;
    }
}
