using ZensaVio.Debrief;
using ZensaVio.Group;

namespace ZensaVio.App.Modules;

/// <summary>
/// The "your turn" light. Everyone reported lined up for a runway is placed in one
/// order, first come first kept, and leaves it once they've rolled or left.
/// </summary>
public sealed class DepartureSpacing
{
    public const double LinedUpKt = 40;
    public const double CentrelineFt = 100;
    public const double AlignDeg = 25;

    public static readonly TimeSpan EchoWait = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan SayAgain = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan Forget = TimeSpan.FromMinutes(5);     // no word from a pilot for this long forgets them
    public const double LeftAfterS = 10;

    public const string Finding = "HOLD  ·  finding your place in the queue",
        YourTurn = "YOUR TURN  ·  roll when ready";

    private readonly Dictionary<string, Entry> _queue = new(StringComparer.Ordinal);              // name → when first and last heard, aircraft ICAO, roll request order
    private readonly Dictionary<string, DateTime> _lastRolled = new(StringComparer.OrdinalIgnoreCase);   // aircraft that's just rolled, by ICAO

    private DateTime? _mine, _offSince, _reported;
    private string _myIcao = "", _said = "";
    private long _mySeq;                       // the order of my own roll request, once it's in the feed back
    private bool _flown;

    public void Reseated() { _mine = null; _mySeq = 0; _reported = null; _offSince = null; _said = ""; }

    /// <summary>A different aircraft is on the stand: start its queue afresh.</summary>
    public string? NewFlight()
    {
        _flown = false;
        return Reset();
    }

    /// <summary>Clears the queue; returns my ICAO when I was in it, so the departure can be reported.</summary>
    public string? Reset()
    {
        string? left = _mine is null ? null : _myIcao;
        _queue.Clear(); _lastRolled.Clear(); ClearMine();
        return left;
    }

    public void Watch(bool onGround)
    {
        if (!onGround) { _flown = true; }
    }

    /// <summary>Takes a departure report into the queue.</summary>
    public void Heard(DepartureNews n, DateTime now)
    {
        if (n.Mine)
        {
            if (n.Kind == "lined_up" && _mine is not null && _mySeq == 0 && n.Seq > 0 && n.Icao.Equals(_myIcao, StringComparison.OrdinalIgnoreCase))
            { _mySeq = n.Seq; }
            return;
        }
        switch (n.Kind)
        {
            case "lined_up":
                // The same name with a different aircraft starts a fresh entry; the same aircraft
                // keeps its first-heard time and its order unless a new positive one comes.
                _queue[n.Name] = _queue.TryGetValue(n.Name, out Entry? had) && had.Icao.Equals(n.Icao, StringComparison.OrdinalIgnoreCase)
                    ? had with { Seen = now, Seq = n.Seq > 0 ? n.Seq : had.Seq }
                    : new Entry(now, now, n.Icao, n.Seq);
                break;
            case "rolled":
                _queue.Remove(n.Name);
                // A rolled report with no ICAO removes the pilot but records no roll time.
                if (n.Icao.Length > 0) { _lastRolled[n.Icao] = now; }
                break;
            case "left":
                _queue.Remove(n.Name);
                break;
        }
    }

    private void ClearMine() { _mine = null; _offSince = null; _reported = null; _mySeq = 0; _myIcao = ""; _said = ""; }

    /// <summary>
    /// One look at the aircraft: lined up on the flight's departure runway it joins the queue and
    /// is told its place, the spacing left after the one before it, and its turn; off the ground it
    /// has rolled, and off the runway for <see cref="LeftAfterS"/> it has left. The report for the
    /// group, the line to show and the words to say, each null when there is none.
    /// </summary>
    public Step Tick(string icao, bool onGround, bool linedUp, bool near, TimeSpan spacing, DateTime now)
    {
        foreach (var gone in _queue.Where(q => now - q.Value.Seen > Forget).Select(q => q.Key).ToList()) _queue.Remove(gone);
        if (_mine is not { } mine)
        {
            if (!onGround || !linedUp || !near || _flown || icao.Length == 0) return new Step(null!, null!, null!);
            (_mine, _myIcao, _reported, _offSince) = (now, icao, now, null);
            return new Step("lined_up", Finding, null!);
        }
        if (!onGround) { ClearMine(); return new Step("rolled", null!, null!); }
        if (!linedUp)
        {
            // a take-off roll is off the slow lined-up state only for a moment
            _offSince ??= now;
            if ((now - _offSince.Value).TotalSeconds < LeftAfterS) return new Step(null!, null!, null!);
            ClearMine();
            return new Step("left", null!, null!);
        }
        _offSince = null;
        // Lined up again every so often, so the others' queues don't forget this one.
        string? report = null;
        if (now - _reported >= SayAgain) { report = "lined_up"; _reported = now; }
        // Ahead: the ones lined up here before, in the relay's order once it has mine, else as first heard.
        var ahead = _queue.Values.Count(e => e.Icao.Equals(_myIcao, StringComparison.OrdinalIgnoreCase)
            && (_mySeq > 0 && e.Seq > 0 ? e.Seq < _mySeq : e.At < mine));
        var left = _lastRolled.TryGetValue(_myIcao, out var rolled) ? spacing - (now - rolled) : TimeSpan.Zero;
        var (show, key, say) = _mySeq == 0 && now - mine < EchoWait ? (Finding, Finding, (string?)null)
            : ahead > 0 ? ($"HOLD  ·  number {ahead + 1} for departure, {ahead} ahead", $"ahead{ahead}", $"Hold, number {ahead + 1} for departure")
            : left > TimeSpan.Zero ? ($"HOLD  ·  {(int)left.TotalMinutes}:{left.Seconds:00} of spacing after the last departure", "spacing", "Hold for the spacing after the last departure")
            : (YourTurn, YourTurn, "Your turn, roll when ready");
        if (key == _said) say = null;
        _said = key;
        return new Step(report!, show, say!);
    }

    public static bool OnRunway(IEnumerable<(double Cs, double De, double Ce, double Br)> runways,
        double lat, double lon, double hdgTrue)
    {
        foreach (var (cs, de, ce, brg) in runways)
        {
            var (along, across, length) = LandingScore.AlongAcross(new RunwayGeo(cs, de, ce, brg), lat, lon);
            // The point must lie within 200 along either runway end and within CentrelineFt of the
            // centreline; a runway of zero or negative length is skipped.
            if (length <= 0 || along < -200 || along > length + 200 || Math.Abs(across) > CentrelineFt) { continue; }
            // Either way along the runway: a pilot who backtracks is still lined up
            double heading = Geo.Bearing(cs, de, ce, brg), delta = Math.Abs((hdgTrue - heading + 540) % 360 - 180);
            if (delta <= AlignDeg || delta >= 180 - AlignDeg) { return true; }
        }
        return false;
    }

    private sealed record Entry(DateTime At, DateTime Seen, string Icao, long Seq);

    public sealed record Step(string Report, string Show, string Say);
}
