using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using ZensaVio.Dispatch;
using ZensaVio.Sim;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

/// <summary>
/// The reference speed (par) a challenge is judged against, and the normalising of a run's
/// seconds to that par.
/// </summary>
public static class RacePar
{
    /// <summary>the reference the normalised seconds are written at</summary>
    public const double ReferenceKt = 100;

    /// <summary>the ratio of flown speed to par above which an attempt counts as caught faster than par</summary>
    public const double CatchOver = 1.2;

    /// <summary>above this ratio par is taken to be wrong and the flown speed is shown instead</summary>
    public const double WrongFrom = 1.5;

    /// <summary>the ratio at and beyond which the credit is back to a full par</summary>
    public const double WrongFull = 2.0;

    /// <summary>seconds of dive allowance for an entry a whole par faster than par</summary>
    public const double DiveFadeS = 13;

    /// <summary>
    /// The credit for a ratio of flown speed to par: the ratio itself up to <see cref="CatchOver"/>,
    /// a tenth of each further step up to <see cref="WrongFrom"/>, then back down to a full par at
    /// <see cref="WrongFull"/>.
    /// </summary>
    public static double Credit(double ratio)
    {
        // Up to 1.2 the credit is the ratio itself, so a run at or below that speed is normalised
        // at par plus wind.
        if (ratio <= CatchOver) return ratio;
        // This is the credit at WrongFrom, 1.2 + (1.5 - 1.2) * 0.1 = 1.23. Keeping it equal to
        // that value means the curve has no jump at 1.5; it must change if CatchOver or WrongFrom
        // changes.
        var atWrong = 1.23;
        // Between 1.2 and 1.5 only a tenth of the extra speed counts. For example, a ratio of 1.3
        // gives 1.21.
        if (ratio <= WrongFrom) return CatchOver + (ratio - CatchOver) * 0.1;
        if (ratio >= WrongFull) return 1;
        // From 1.5 to 2.0 the credit falls linearly from 1.23 to 1. For example, a ratio of 1.75
        // gives 1.115.
        return atWrong + (1 - atWrong) * (ratio - WrongFrom) / (WrongFull - WrongFrom);
    }

    /// <summary>
    /// The seconds an entry faster than par buys back, up to 30. Slower than par buys nothing.
    /// </summary>
    public static double DiveAllowanceS(double entryKt, Par? par) =>
        par is not null && double.IsFinite(entryKt) && !(entryKt <= par.Kt)
            ? Math.Min(30, DiveFadeS * (entryKt - par.Kt) / par.Kt)
            : 0;

    /// <summary>par in knots and where it came from</summary>
    public sealed record Par(double Kt, string From);

    /// <summary>a typical top speed for each kind of aircraft: the last resort when nothing better is known</summary>
    private static readonly Dictionary<string, double> KindKt = new(StringComparer.OrdinalIgnoreCase)
    {
        ["single"] = 115, ["turbosingle"] = 220, ["twin"] = 175, ["floatplane"] = 110, ["aerobatic"] = 150,
        ["biplane"] = 90, ["canard"] = 160, ["twinboom"] = 150, ["dakota"] = 150, ["trimotor"] = 110,
        ["flyingboat"] = 150, ["glider"] = 60,
        ["propliner"] = 260, ["quadprop"] = 260, ["quadregional"] = 280, ["warbird"] = 280, ["spitfire"] = 300,
        ["warbirdtwin"] = 280, ["bomberprop"] = 230,
        ["heli"] = 130, ["lightheli"] = 110, ["attackheli"] = 150, ["tandem"] = 140, ["tiltrotor"] = 250,
        ["multirotor"] = 50, ["drone"] = 150,
        ["personaljet"] = 280, ["bizjet"] = 300, ["bizjetlarge"] = 320, ["bizjettri"] = 320, ["overwing"] = 300,
        ["regional"] = 300, ["reartwin"] = 300, ["airliner"] = 320, ["widebody"] = 320, ["jumbo"] = 320,
        ["superjumbo"] = 320, ["quadjet"] = 320, ["trijet"] = 320, ["tailtrijet"] = 320, ["outsize"] = 300,
        ["awacs"] = 300,
        ["concorde"] = 400, ["attack"] = 400, ["trainerjet"] = 380,
        ["classicjet"] = 420, ["flyingwing"] = 400, ["jet"] = 500, ["twintail"] = 500, ["stealth"] = 500,
        ["delta"] = 500, ["canarddelta"] = 500, ["swingwing"] = 500, ["blackbird"] = 500,
    };

    /// <summary>the highest cruise a kind of aircraft is credited with, or null when the kind is not capped</summary>
    private static double? LowCap(string? kind)
    {
        // These caps are separate from the KindKt typical speeds. Kinds not listed here leave the
        // cruise uncapped.
        return kind switch
        {
            "jet" or "twintail" or "stealth" or "delta" or "canarddelta" or "swingwing" or "blackbird" => 550,
            "concorde" => 400,
            "attack" or "trainerjet" or "classicjet" or "flyingwing" => 420,
            "widebody" or "airliner" or "reartwin" or "regional" or "overwing" or "quadjet" or "outsize"
                or "jumbo" or "awacs" or "bizjetlarge" or "personaljet" or "bizjettri" or "trijet" or "bizjet"
                or "superjumbo" or "tailtrijet" => 340,
            _ => null,
        };
    }

    /// <summary>
    /// par: the machine's own reading if it has made one; else the speed learnt for this type,
    /// unless it lies more than a quarter above the simulator's maximum; else the simulator's
    /// cruise, capped at its maximum and at the kind's cap, raised to the listed top speed when
    /// that is higher; else the listed top speed; else the aircraft table's cruise, capped for
    /// its kind; else the typical speed of the kind.
    /// </summary>
    public static Par? For(string? type, string? kind, double? simCruiseKt, double? simMaxKt,
        IReadOnlyDictionary<string, double>? learnt, double? lastReading = null)
    {
        // A reading from this machine outranks everything else, provided it is a plausible speed.
        if (lastReading is { } read && Fine(read))
            return new(Math.Round(read), "reading");
        // Learnt readings are looked up by the trimmed, upper-cased type, so a null or blank type
        // never matches one.
        var key = (type ?? "").Trim().ToUpperInvariant();
        // A learnt value is dropped once it exceeds 1.25 times a plausible simulator maximum. For
        // example, with a maximum of 200 kt, 250 kt is accepted and 251 kt is not.
        if (key.Length > 0 && learnt is not null && learnt.TryGetValue(key, out var learned) && Fine(learned)
            // a learnt par well above the simulator's maximum is not trusted
            && !(simMaxKt is { } ceiling && Fine(ceiling) && learned > ceiling * 1.25))
            return new(Math.Round(learned), "learnt");
        // The kind cap applies to both the simulator cruise and the table cruise.
        var low = LowCap(kind);
        // the listed top speed for this airframe is the floor
        double? observed = RaceTopSpeeds.For(key) is { } top && Fine(top) ? top : null;
        // For example, a cruise of 180 with a maximum of 170 and no kind cap gives a floor of 170.
        // A listed top speed of 175 then gives a par of 175 from "list", and a listed 160 gives
        // 170 from "sim".
        if (simCruiseKt is { } sim && Fine(sim))
        {
            var floor = sim;
            if (simMaxKt is { } max && Fine(max))
                floor = Math.Min(floor, max);
            if (low is { } cap) floor = Math.Min(floor, cap);
            return observed is { } o && o > floor ? new Par(Math.Round(o), "list") : new(Math.Round(floor), "sim");
        }
        // This is reached only when the simulator gives no plausible cruise.
        if (observed is { } seen) return new(Math.Round(seen), "list");
        // The aircraft table is searched with the same upper-cased key.
        var ac = Aircraft.Find(key);
        if (ac is { CruiseKt: var cruise } && Fine(cruise))
            return new(Math.Round(low is { } lowCap ? Math.Min(cruise, lowCap) : cruise), "table");
        // Unlike the other sources, this value is not checked with Fine. A null or unknown kind
        // gives no par.
        return KindKt.TryGetValue(kind ?? "", out var kindKt) ? new Par(kindKt, "kind") : null;
    }

    /// <summary>a plausible kt figure: at least a glider's, at most a record dash</summary>
    private static bool Fine(double kt) => double.IsFinite(kt) && kt >= 20 && kt <= 2000;

    /// <summary>what the ledger keeps (normalised seconds) and what it shows (par in knots, where it came from, whether the attempt was caught faster than par)</summary>
    public sealed record Result(double BalancedS, double ParKt, string From, bool Caught);

    /// <summary>
    /// Normalises a run's seconds to <see cref="ReferenceKt"/>. With a par, the wind is taken
    /// off the flown speed (clamped to half of par); a run faster than par by more than
    /// <see cref="CatchOver"/> is credited by <see cref="Credit"/>, and one faster than
    /// <see cref="WrongFrom"/> shows the flown speed instead of par. Without a par the flown
    /// speed stands in for it.
    /// </summary>
    /// <param name="actualS">the seconds the challenge itself was flown in</param>
    /// <param name="avgKt">the speed the challenge was flown at</param>
    /// <param name="par">the par to judge against, if any</param>
    /// <param name="windKt">the head wind component in knots; a tail wind is negative</param>
    public static Result Balance(double actualS, double avgKt, Par? par, double windKt = 0)
    {
        // A non-finite or non-positive time is passed through unchanged, with no par and not
        // caught.
        if (!double.IsFinite(actualS) || actualS <= 0) return new(actualS, 0, "none", false);
        if (par is not null)
        {
            // The wind is limited to half of par, so a wild wind reading can shift the flown speed
            // by at most 50 %.
            var head = double.IsFinite(windKt) ? Math.Clamp(windKt, -par.Kt * 0.5, par.Kt * 0.5) : 0;
            // Without a usable speed through the air, the ratio is 1, so the run counts as flown
            // at par plus wind.
            var ratio = double.IsFinite(avgKt) && avgKt - head > 0 ? (avgKt - head) / par.Kt : 1;
            // For example, with a par of 100, no wind and 130 kt flown, the ratio is 1.3 and the
            // credit 1.21, so flown = 100 * 1.3 / 1.21 ≈ 107.4 kt. At or below 1.2 times par,
            // flown = par + head. A 10 kt head wind on a par of 100 gives 110.
            var flown = (par.Kt + head) * (ratio > CatchOver ? ratio / Credit(ratio) : 1);
            // Above 1.5 times par, the shown speed and source switch to the flown figure rather
            // than par.
            var straggler = ratio > WrongFrom;
            return new(
                actualS * flown / ReferenceKt,
                Math.Round(straggler ? flown : par.Kt),
                straggler ? "flown" : par.From,
                ratio > CatchOver);
        }
        // With no par, the flown speed stands in for par and the run is always marked as caught.
        return double.IsFinite(avgKt) && avgKt > 0
            ? new(actualS * avgKt / ReferenceKt, Math.Round(avgKt), "flown", true)
            : new(actualS, 0, "none", false);
    }
}

/// <summary>
/// Speed measured over a window of steady flight at full power: the true airspeed averaged
/// over the window once the aircraft's specific energy (its height plus the height its speed
/// is worth) has held steady across it.
/// </summary>
public sealed class EnergySpeed
{
    /// <summary>
    /// The window must span at least 29 s of readings (WindowS - 1) before a speed is returned.
    /// </summary>
    public const double WindowS = 30;

    /// <summary>the most the specific energy may change, in metres per second, for the window to count as steady</summary>
    public const double LevelRate = 0.5;

    /// <summary>
    /// The specific energy is altitude in metres plus v² / 2g. For example, 100 kt is 51.444 m/s,
    /// which is worth about 134.9 m of height.
    /// </summary>
    private const double G = 9.81;

    /// <summary>the aircraft is flying at full power: airborne, flaps up, spoilers in, the sim at normal rate and every engine's throttle at 95 or more</summary>
    public static bool FullPower(SimInstruments v) =>
        !v.OnGround && double.IsFinite(v.Tas) && double.IsFinite(v.Alt) && v.FlapsIndex == 0 && v.Spoilers <= 2
        && (!double.IsFinite(v.SimRate) || Math.Abs(v.SimRate - 1) <= 0.01)
        && v.Throttle.Take(double.IsFinite(v.Engines) ? Math.Clamp((int)v.Engines, 1, Math.Max(1, v.Throttle.Length)) : 1).All(t => t >= 95);
    /// <summary>
    /// The Engines count is clamped to between 1 and the number of throttles. A non-finite count
    /// checks only the first throttle.
    /// </summary>
    private const double MPerFt = 0.3048, MpsPerKt = 0.51444;

    /// <summary>beyond this gap between readings the window restarts</summary>
    private const double GapS = 5;

    /// <summary>
    /// Takes one second of flight. Returns the measured speed in knots, or null while the
    /// window is still filling or the aircraft is not flying steadily.
    /// </summary>
    /// <param name="at">the moment the reading was taken</param>
    /// <param name="kt">true airspeed</param>
    /// <param name="altFt">altitude in feet</param>
    /// <param name="fullPower">whether the aircraft is flying at full power; otherwise the window restarts</param>
    public double? Add(DateTime at, double kt, double altFt, bool fullPower)
    {
        // A pause longer than GapS between full-power readings starts a fresh window, so the
        // window never bridges a stall in the data.
        if (fullPower)
        {
            if (_q.Count > 0 && (at - _q.Last().At).TotalSeconds > GapS) _q.Clear();
        }
        else _q.Clear();
        if (!fullPower) return null;
        // Readings less than 0.9 s after the last one are ignored, which keeps the window at about
        // one sample per second.
        if (_q.Count > 0 && (at - _q.Last().At).TotalSeconds < 0.9) return null;
        var mps = kt * MpsPerKt;
        _q.Enqueue((
            at,
            kt,
            altFt * MPerFt + mps * mps / (2 * G))); // specific energy in metres of height
        while (_q.Count > 1 && (at - _q.ElementAt(1).At).TotalSeconds >= WindowS) _q.Dequeue();
        var first = _q.Peek();
        var seconds = (at - first.At).TotalSeconds;
        // The energy may change by less than 0.5 m/s on average, which is under 15 m over 30 s.
        // The negated comparison also rejects a NaN rate.
        if (seconds < WindowS - 1 || !(Math.Abs(_q.Last().E - first.E) / seconds < LevelRate)) return null;
        // The result is a plain mean of the airspeeds in the window, not a time-weighted one.
        return _q.Average(x => x.C);
    }
    private readonly Queue<(DateTime At, double C, double E)> _q = [];
    public void Clear() => _q.Clear();
}

/// <summary>flat-out readings kept in order; their top is the 90th percentile, so a single spike does not set it</summary>
public sealed class ParReadings
{
    private const int Most = 7200;

    public int Count => _sorted.Count;

    public void Add(double kt)
    {
        // Once the list is full, or for a non-finite value, the reading is dropped and the older
        // readings stay.
        if (_sorted.Count >= Most || !double.IsFinite(kt)) return;
        // BinarySearch returns the complement of the insertion point when the value is absent.
        // Either way the list stays sorted, and duplicates sit side by side.
        var index = _sorted.BinarySearch(kt);
        _sorted.Insert(index < 0 ? ~index : index, kt);
    }

    /// <summary>
    /// The index is (int)(count * 0.9). With 10 readings this is index 9, the highest. With 100
    /// readings it is index 90, so the top ten readings are ignored. With one reading it is that
    /// reading.
    /// </summary>
    public double? Top => _sorted.Count == 0 ? null : _sorted[Math.Min(_sorted.Count - 1, (int)(_sorted.Count * 0.9))];

    public void Clear() => _sorted.Clear();

    private readonly List<double> _sorted = [];
}

/// <summary>
/// A second of a run as a CSV line: the simulator's instruments, the attempt's progress and
/// the machine's reading.
/// </summary>
public static class RaceSamples
{
    public const string Header = "utc,challenge,type,state,clock,flatout,settled,lat,lon,agl,alt,tas,ias,gs,vs,bank,pitch,g,throttle1,throttle2,throttle3,throttle4,engines,flaps,spoilers,gear,rpm,proprpm,windfrom,windkt,simrate";

    /// <summary>
    /// One CSV line matching <see cref="Header"/>; the throttle is recorded for the first four
    /// engines, and values that are not finite are left empty.
    /// </summary>
    public static string Line(SimInstruments v, DateTime now, string? challenge, string type, string state,
        bool clock, double? settled)
    {
        // Engines with no throttle entry write an empty cell rather than shifting the columns.
        double T(int i) => i < v.Throttle.Length ? v.Throttle[i] : double.NaN;
        var c = ",";
        // The field order must match Header column for column. Commas in the type become spaces so
        // that the row does not gain extra columns.
        return string.Join(c,
            now.ToString("HH:mm:ss.f", CultureInfo.InvariantCulture),
            challenge,
            type.Replace(",", " "),
            state,
            clock ? 1 : 0,
            EnergySpeed.FullPower(v) ? 1 : 0,
            settled is { } s ? Num(s, "0.##") : "",
            Num(v.Lat, "0.#####"),
            Num(v.Lon, "0.#####"),
            Num(v.Agl, "0"),
            Num(v.Alt, "0"),
            Num(v.Tas, "0.##"),
            Num(v.Ias, "0.##"),
            Num(v.Gs, "0.##"),
            Num(v.Vs, "0"),
            Num(v.Bank, "0.#"),
            Num(v.Pitch, "0.#"),
            Num(v.G, "0.##"),
            Num(T(0), "0.#"), Num(T(1), "0.#"), Num(T(2), "0.#"), Num(T(3), "0.#"),
            Num(v.Engines, "0"),
            Num(v.FlapsIndex, "0"),
            Num(v.Spoilers, "0"),
            Num(v.Gear.Length == 0 ? double.NaN : v.Gear.Max()),
            Num(v.Rpm.Length > 0 ? v.Rpm[0] : double.NaN, "0"),
            Num(v.PropRpm, "0"),
            Num(v.WindFrom, "0"),
            Num(v.WindKt, "0.#"),
            Num(v.SimRate, "0.##"));
    }

    public static void Sample(SimInstruments v, DateTime now, string? challenge, string type, string state,
        bool clock, double? settled) => Write(Line(v, now, challenge, type, state, clock, settled));

    /// <summary>A note between the lines, such as the par a run is judged against.</summary>
    public static void Note(string text) => Write($"# {DateTime.UtcNow:HH:mm:ss.f} {text}");

    private static readonly object Gate = new();

    /// <summary>
    /// Values are formatted with the invariant culture, so a decimal comma can never split a CSV
    /// cell. Non-finite values become empty cells.
    /// </summary>
    internal static string Num(double d, string f = "0.##") =>
        double.IsFinite(d) ? d.ToString(f, CultureInfo.InvariantCulture) : "";

    private static void Write(string line)
    {
        // The lock serialises writers, so the header check and the append are not interleaved
        // between threads.
        lock (Gate)
        {
            try
            {
                // There is one file per UTC day, and the header is written only when that day's
                // file is first created.
                var path = Path.Combine(Settings.Dir, $"race-samples-{DateTime.UtcNow:yyyyMMdd}.csv");
                if (!File.Exists(path)) File.WriteAllText(path, Header + Environment.NewLine);
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception e) { Trace.TraceWarning($"race samples: could not be written: {e.GetType().Name}: {e.Message}"); }
        }
    }
}

/// <summary>
/// The flat-out speed read for each aircraft, kept in a file so that it outlives the session.
/// </summary>
public static class RaceReadings
{
    private const int Most = 300;

    private static Dictionary<string, double>? _kept;

    private static string PathNow => Path.Combine(Settings.Dir, "race-readings.json");

    private static Dictionary<string, double> Kept()
    {
        // The file is read once and then cached. Callers hold Gate, so the load happens only once.
        if (_kept is not null) return _kept;
        try
        {
            // A missing file, or one that deserialises to null, leaves the cache empty rather than
            // null.
            _kept = File.Exists(PathNow)
                ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(PathNow))
                : null;
        }
        catch (Exception e) { Trace.TraceWarning($"race readings: could not be read: {e.GetType().Name}: {e.Message}"); }
        // An unreadable file also ends here, so later Set calls start a fresh dictionary and
        // overwrite the file on save.
        return _kept ??= new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>the reading kept for an aircraft, if any</summary>
    public static double? For(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // A blank key never reaches the file.
        lock (Gate) return Kept().TryGetValue(key, out var kt) ? kt : null;
    }

    /// <summary>
    /// Keeps a reading for an aircraft and saves the file. A change of less than a knot is
    /// ignored, and no new aircraft is added once <see cref="Most"/> are kept.
    /// </summary>
    public static void Set(string key, double kt)
    {
        if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(kt)) return;
        lock (Gate)
        {
            var all = Kept();
            // Values are stored rounded to 0.1 kt, but a new reading must differ by a full knot to
            // replace the old one. This avoids rewriting the file for jitter.
            if (all.TryGetValue(key, out var prev) && Math.Abs(prev - kt) < 1) return;
            // Aircraft already kept can still be updated when the store is full.
            if (!all.ContainsKey(key) && all.Count >= Most) return;
            all[key] = Math.Round(kt, 1);
            Trace.TraceInformation($"race par: {key} read flat out at {kt:0.0} kt");
            RaceSamples.Note($"reading kept: {key} {kt:0.0} kt");
            // The dictionary is updated before the save, so a failed save still leaves the new
            // value in memory for the rest of the session.
            try { SafeFile.Write(PathNow, JsonSerializer.Serialize(all)); }
            catch (Exception e) { Trace.TraceWarning($"race readings: could not be saved: {e.GetType().Name}: {e.Message}"); }
        }
    }

    private static readonly object Gate = new();
}

/// <summary>
/// Top speed per aircraft type designator, in knots.
/// </summary>
public static class RaceTopSpeeds
{
    public static double? For(string icao)
    {
        if (string.IsNullOrWhiteSpace(icao)) return null;
        // The lookup trims the key and ignores case, so "c172 " finds C172.
        return Table.TryGetValue(icao.Trim(), out var kt) ? kt : null;
    }

    private static readonly Dictionary<string, int> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        // piston
        ["C152"] = 107, ["C162"] = 118, ["C172"] = 126, ["C182"] = 145, ["C72R"] = 140,
        ["C170"] = 115, ["C210"] = 165,
        ["P28A"] = 110, ["PA28"] = 110, ["P28R"] = 135, ["DA20"] = 125, ["DV20"] = 118,
        ["DA40"] = 135, ["SR20"] = 150, ["SR22"] = 172,
        ["BE36"] = 165, ["M20P"] = 160, ["M20"] = 160, ["RV10"] = 160, ["RV7"] = 170,
        ["DR40"] = 135, ["CP10"] = 130, ["TB20"] = 150, ["P2008"] = 125, ["P2010"] = 135,
        ["PA46"] = 175, ["M7"] = 125, ["GA8"] = 125,
        ["CUB"] = 75, ["PA18"] = 110, ["CC11"] = 105, ["DHC2"] = 115, ["DHC1"] = 120,
        ["DH82"] = 95, ["LA4"] = 110, ["G21"] = 170,
        ["E300"] = 185, ["EXTR"] = 185, ["E330"] = 185, ["PTS2"] = 150,
        ["BE58"] = 190, ["BE76"] = 140, ["DA42"] = 160, ["DA62"] = 170, ["PA44"] = 140,
        ["C337"] = 165, ["C310"] = 185,
        // turboprop
        ["BN2P"] = 130, ["C208"] = 175, ["C408"] = 185, ["KODI"] = 170, ["PC6T"] = 130,
        ["PC6"] = 130, ["TBM9"] = 265, ["TBM8"] = 255, ["PC12"] = 235, ["PC21"] = 330,
        ["PC7"] = 215, ["BE9L"] = 200, ["BE20"] = 240, ["B350"] = 260, ["DHC6"] = 150,
        ["B190"] = 250, ["AT72"] = 250, ["AT76"] = 250, ["AT45"] = 250, ["AT42"] = 250,
        ["DH8D"] = 285, ["SF34"] = 250, ["F50"] = 250, ["A400"] = 300, ["C130"] = 290,
        ["C17"] = 340, ["DC3"] = 185, ["DC6"] = 240, ["JU52"] = 150, ["B17"] = 225,
        ["SPIT"] = 295, ["P51"] = 320, ["P38"] = 310,
        // airliners
        ["A19N"] = 350, ["A20N"] = 350, ["A21N"] = 350, ["A319"] = 350, ["A320"] = 350,
        ["A321"] = 350, ["BCS1"] = 340, ["BCS3"] = 340, ["A332"] = 330, ["A333"] = 330,
        ["A339"] = 330, ["A343"] = 330, ["A359"] = 340, ["A35K"] = 340, ["A388"] = 340,
        ["B712"] = 340, ["B733"] = 340, ["B737"] = 340, ["B738"] = 340, ["B739"] = 340,
        ["B38M"] = 340, ["B39M"] = 340, ["B744"] = 365, ["B748"] = 365, ["B752"] = 350,
        ["B763"] = 360, ["B772"] = 330, ["B77W"] = 330, ["B77L"] = 330, ["B788"] = 330,
        ["B789"] = 330, ["B78X"] = 330, ["E170"] = 320, ["E190"] = 320, ["E195"] = 320,
        ["E290"] = 320, ["E295"] = 320, ["E135"] = 320, ["E145"] = 320, ["F100"] = 320,
        ["F70"] = 320, ["CRJ7"] = 335, ["CRJ9"] = 335, ["MD11"] = 365, ["CONC"] = 400,
        // business aircraft
        ["C25C"] = 305, ["C25B"] = 305, ["C525"] = 263, ["C510"] = 250, ["C56X"] = 260,
        ["C700"] = 305, ["C68A"] = 300, ["E55P"] = 320, ["E50P"] = 250, ["CL30"] = 320,
        ["CL35"] = 320, ["CL60"] = 320, ["GLEX"] = 340, ["GLF6"] = 340, ["GL7T"] = 340,
        ["F900"] = 350, ["F2TH"] = 350, ["LJ45"] = 305, ["HDJT"] = 260, ["VJET"] = 250,
        ["SF50"] = 250, ["EA50"] = 285,
        // military jets
        ["EUFI"] = 720, ["F16"] = 700, ["F18"] = 690, ["F18S"] = 690, ["F15"] = 720,
        ["F35"] = 700, ["T38"] = 580, ["L39"] = 350, ["MB339"] = 480,
        // helicopters
        ["R22"] = 95, ["R44"] = 110, ["R66"] = 110, ["B06"] = 115, ["B407"] = 130,
        ["B429"] = 140, ["H125"] = 135, ["AS50"] = 135, ["EC30"] = 130, ["H145"] = 135,
        ["EC45"] = 135, ["A139"] = 160, ["A169"] = 155, ["S76"] = 150, ["UH1"] = 110,
        ["AH64"] = 150, ["H60"] = 150, ["H47"] = 150,
    };
}
