using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

// Which of the warnings and extras the pilot has switched on.
public sealed class WarningSwitches
{
    public bool Sink { get; set; }
    public bool Gear { get; set; }
    public bool Bank { get; set; }
    public bool Callouts { get; set; }
    public bool Mismatch { get; set; }
    public bool Fuel { get; set; }
    public bool Score { get; set; }
    public bool NeverByItself { get; set; }
    public bool Gates { get; set; } = true;
    public bool RaceSet { get; set; } = true;
    public bool RaceTicker { get; set; } = true;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Any => Sink || Gear || Bank || Callouts || Mismatch || Fuel;
}

// Low-level approach warnings: while airborne between 50 and 1000 ft AGL and descending, SINK RATE when
// coming down faster than 1000 fpm, GEAR when retractable gear is not fully down, BANK ANGLE past 30 deg.
public static class ApproachWarnings
{
    public const double BelowFt = 1000, AboveFt = 50, SinkFpm = 1000, BankDeg = 30;
    // A little below zero, so level flight does not count as descending.
    public const double DescendingFpm = -200;

    // The warnings that apply now, joined, or null when none do.
    public static string Check(SimInstruments v, WarningSwitches on, DateTime now)
    {
        // An instrument read older than 3 s produces no warning, so a stale read cannot raise one.
        if (v is null || !on.Any || v.OnGround || now - v.At > TimeSpan.FromSeconds(3)) return null;
        if (!double.IsFinite(v.Agl) || v.Agl > BelowFt || v.Agl < AboveFt) return null;
        // Still on the way down: a go-around past 1000 AGL, or level flight below it, is normal.
        if (!double.IsFinite(v.Vs) || v.Vs > DescendingFpm) return null;
        var fired = new List<string>();
        if (on.Sink && v.Vs < -SinkFpm) fired.Add("SINK RATE");
        // Any gear leg below 99 % down triggers; non-finite readings are skipped, and fixed gear
        // never warns.
        if (on.Gear && v.GearRetractable && v.Gear.Any(g => double.IsFinite(g) && g < 0.99)) fired.Add("GEAR");
        if (on.Bank && double.IsFinite(v.Bank) && Math.Abs(v.Bank) > BankDeg) fired.Add("BANK ANGLE");
        // Several warnings fire together and are joined into one string in the order sink, gear,
        // bank.
        return fired.Count > 0 ? string.Join("  ·  ", fired) : null;
    }
}
