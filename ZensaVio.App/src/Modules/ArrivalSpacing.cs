using ZensaVio.Debrief;
using ZensaVio.Group;

namespace ZensaVio.App.Modules;

// On final, "number two behind the aircraft in front". Turn it into numbers and position reports, like the controller does:
//   "Number one."   …   "Number two, behind …, 8 miles."   …   "TOO CLOSE."
// The gap to keep is the touchdown gap already set under Course. This computes, and - like Rotated - hands the app a line to put
// in the box and one to say; the app says it, through the aircraft.
public sealed class ArrivalSpacing
{
    public const double WithinNm = 30;                 // on final: within this many nm of the destination, time to line up
    public const double LeaveNm  = 35;                 // ... or after having been, while still making that approach

    // someone counts for the queue only if they are close to THIS field
    public const double MinKt = 60;                    // ... and going far enough that where they are counts
    public const double ClearNm = 0.3;                 // how close back to "three miles" counts as clear again

    public void Reset()
    {
        _place = 0;
        _behind = "";
        _close = false;
        _in = false;
    }

    private bool _close, _in;     // too close; on final - so we say it once when we tighten, clear again, and announce arriving
    private string _behind = "";
    private DateTime _saidAt = DateTime.MinValue;
    private int _place;

    // how long a standing place is kept, when everyone is in the same order they were - so the place is given again once in a
    // while, and not every few seconds, while traffic ahead comes and goes
    public static readonly TimeSpan PlaceEvery = TimeSpan.FromSeconds(15);

    public sealed record Step(string? Show, string? Say);

    public Step Tick(double lat, double lon, bool onGround, IReadOnlyList<TrafficPilot> others,
        double destLat, double destLon, double gapNm, DateTime now)
    {
        // A gap of zero or less turns the feature off and clears the state.
        if (onGround || gapNm <= 0 || !double.IsFinite(lat) || !double.IsFinite(destLat))
        {
            Reset();
            return new Step(null, null);
        }

        double mine = Geo.Nm(lat, lon, destLat, destLon);
        // We join the queue inside 30 nm but leave it only beyond 35 nm, so hovering near 30 nm
        // doesn't toggle it on and off.
        if (mine > (_in ? LeaveNm : WithinNm))
        {
            Reset();
            return new Step(null, null);     // arriving from all over - the queue stands down until we are actually on final
        }
        _in = true;

        var others2 = others.Where(p => !p.Stale && p.Spd >= MinKt && double.IsFinite(p.Lat) && double.IsFinite(p.Lon))
            .Select(p => (p.Name, d: Geo.Nm(p.Lat, p.Lon, destLat, destLon))).Where(p => p.d <= LeaveNm).ToList();

        if (others2.Count == 0)
        {
            // _in stays set, so we keep the wider 35 nm leave limit while we are alone.
            _place = 0; _behind = ""; _close = false;
            return new Step(null, null);     // on our own - nothing ahead of us in on this runway
        }

        var ahead = others2.Where(p => p.d < mine).OrderBy(p => p.d).ToList();     // the ones already near the end of the runway
        int place = ahead.Count + 1; // "we're number four" - one more than the aircraft ahead of us
        string show;
        string? say = null;
        // A new place is announced only if at least PlaceEvery has passed since the last spoken
        // line.
        bool changed = place != _place && now - _saidAt >= PlaceEvery;

        if (ahead.Count == 0)
        {
            show = "NUMBER 1  ·  to land";
            if (changed) say = "Number one to land";
            _close = false; _behind = "";
        }
        else
        {
            // The list is sorted nearest-first, so the last entry is the farthest of those ahead,
            // the aircraft directly in front of us.
            var front = ahead[^1];
            double behind = mine - front.d;          // how far behind the one closest to the end of the runway we are
            // With a 3 nm gap, the warning starts below 3.0 nm and clears only at 3.3 nm or more.
            bool tooClose = _close ? behind < gapNm + ClearNm : behind < gapNm;   // hysteresis, so it doesn't flap back and forth at exactly the gap
            show = tooClose
                ? $"TOO CLOSE  ·  {front.Name} {behind:0.0} nm ahead, slow down"
                : $"NUMBER {place}  ·  behind {front.Name}, {behind:0.0} nm";
            if (tooClose && !_close) say = $"Too close to {front.Name}, slow down";
            else if (changed || (front.Name != _behind && now - _saidAt >= PlaceEvery)) say = $"Number {place}, behind {front.Name}";
            _close = tooClose;
            _behind = front.Name;
        }

        // The place is stored only when something is said, so a place change inside the 15 s
        // window stays pending and is announced once the window passes.
        if (say != null) { _saidAt = now; _place = place; }
        return new Step(show, say);
    }
}
