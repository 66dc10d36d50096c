using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

/// <summary>
/// Keeps a flight group's simulation time together. The leader pushes its time, and
/// each message is stamped with the time it was read. A member settles at stamp plus
/// the time since it read that message, and only when it is more than two minutes off.
/// </summary>
public sealed class GroupTime
{
    // How far a clock may stand from the settled value before it's pushed or set.
    public static readonly TimeSpan ResendBeyond = TimeSpan.FromMinutes(2), SetBeyond = TimeSpan.FromMinutes(2), SendEvery = TimeSpan.FromSeconds(10),
        FalseJump = TimeSpan.FromHours(1);     // what a failed time read looks like

    private string _group = "";
    private DateTime _sentAt = DateTime.MinValue;

    /// <summary>The leader's last push and what that instant was on its clock.</summary>
    private (DateTime Sim, DateTime At)? _sent;
    /// <summary>The leader's clock and the rate it ran at, as last believed.</summary>
    private (DateTime Sim, DateTime At, double Rate)? _reading;
    private (DateTime Sim, DateTime At)? _suspect;
    private bool _flight, _due;
    private (DateTime Sim, DateTime At, bool Replay, string Group)? _leader;

    /// <summary>The sim's UTC, or null when its reading is older than three seconds or doesn't make a date.</summary>
    public static DateTime? SimUtc(SimInstruments? v, DateTime now)
    {
        // A reading more than 3 s old counts as no reading.
        if (v is null || now - v.At > TimeSpan.FromSeconds(3)) { return null; }
        if (!double.IsFinite(v.ZuluYear) || !double.IsFinite(v.ZuluMonth) || !double.IsFinite(v.ZuluDay) || !double.IsFinite(v.ZuluSec)) { return null; }
        try
        {
            // ZuluSec is clamped just under a day, so a value past midnight can't roll into the
            // next date; a bad year, month or day throws and gives null.
            return new DateTime((int)v.ZuluYear, (int)v.ZuluMonth, (int)v.ZuluDay, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Math.Clamp(v.ZuluSec, 0, 86399.999));
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// The leader's time. A jump of more than <see cref="FalseJump"/> from what the last
    /// reading and its rate predict is refused until it repeats.
    /// </summary>
    public DateTime? Checked(DateTime? simUtc, double simRate, DateTime now)
    {
        if (simUtc is not DateTime time) { return null; }                                             // nothing to read, nothing to stand by
        // A rate that is NaN, infinite, zero or negative is taken as 1.
        double rate = double.IsFinite(simRate) && simRate > 0 ? simRate : 1;
        // A reading over 10 minutes old predicts nothing, so any time is accepted after a long
        // gap.
        if (_reading is {} last && now - last.At < TimeSpan.FromMinutes(10))
        {
            // For example, last read 12:00:00 at rate 4, now 30 s later: 12:02:00 is expected.
            DateTime expectedSim = last.Sim + (now - last.At) * last.Rate;
            if ((time - expectedSim).Duration() > FalseJump)                                          // believe only a repeat of it
            {
                // A second jump that falls within 5 min of where the first suspect would have run
                // by now confirms it; otherwise the new time becomes the suspect.
                if (_suspect is not {} doubt || (time - (doubt.Sim + (now - doubt.At) * rate)).Duration() > TimeSpan.FromMinutes(5))
                { _suspect = (time, now); return null; }                                              // nothing is believed, nothing changes
            }
        }
        // An accepted time clears any suspect and becomes the basis for the next prediction.
        _suspect = null;
        _reading = (time, now, rate);
        return time;
    }

    /// <summary>
    /// Whether the leader wants to push its time again: when it joined this group, when its
    /// clock drifted more than <see cref="ResendBeyond"/> from its last push, or when it moved
    /// from the ground into the air.
    /// </summary>
    public bool LeaderShouldSend(string group, bool inFlight, DateTime? simUtc, DateTime now)
    {
        if (group.Length < 1)
        {
            _group = ""; _sent = null; _due = false; _flight = false;                                 // nothing to push, and nothing to remember of an earlier group
            return false;
        }
        if (simUtc is not DateTime time) { return false; }                                             // nothing to measure a drift against

        // A change of group drops the last push, so drift is only measured against a push made to
        // this group.
        if (group != _group) { _group = group; _sent = null; _due = true; }                           // the leader of this group has never pushed its time
        if (inFlight && !_flight) { _due = true; }
        _flight = inFlight;
        // Drift is measured against the last push carried forward in real time, so a clock running
        // faster than real time counts as drifting.
        if (_sent is var (sent, at) && (time - (sent + (now - at))).Duration() > ResendBeyond)
        { _due = true; }
        // A due push waits until SendEvery has passed since the last one, so pushes come at most
        // every 10 s.
        return _due && now - _sentAt >= SendEvery;
    }

    public void LeaderSent(DateTime sim, DateTime now) { _sent = (sim, now); _sentAt = now; _due = false; }

    /// <summary>Whether a time the leader sent is held, waiting to be set.</summary>
    public bool Waiting => _leader is not null;

    /// <summary>Remembers the leader's time, stamped with when it was heard.</summary>
    public void Heard(string group, DateTime utc, bool replay, DateTime now) => _leader = (utc, now, replay, group);

    /// <summary>A member's wish: the leader's time, when this clock is more than <see cref="SetBeyond"/> off it.</summary>
    public DateTime? MemberShouldSet(string group, bool isLeader, bool onGround, DateTime? simUtc, DateTime now)
    {
        // Any mismatch drops the record, so a stale push is never applied after the pilot leads or
        // changes group.
        if (_leader is not var (utc, at, replay, heard) || isLeader || group != heard)        // nothing recorded, this pilot's own push, or another group's
        {
            _leader = null; return null;
        }
        if (simUtc is not DateTime time) { return null; }                                             // nothing to settle now: keep the record, a time may come
        _leader = null;
        if (replay && !onGround) { return null; }                                                     // a replay's time is only taken on the ground
        // The push is advanced by the real time since it was heard, not by any sim rate.
        DateTime target = utc + (now - at);
        return (time - target).Duration() > SetBeyond ? target : null;
    }

    /// <summary>The four writes that set simulation time.</summary>
    public static IEnumerable<(string Command, uint Value)> Commands(DateTime utc) =>
    [
        ("ZULU_YEAR_SET", (uint)utc.Year), ("ZULU_DAY_SET", (uint)utc.DayOfYear), ("ZULU_MINUTES_SET", (uint)utc.Minute), ("ZULU_HOURS_SET", (uint)utc.Hour)
    ];
}
